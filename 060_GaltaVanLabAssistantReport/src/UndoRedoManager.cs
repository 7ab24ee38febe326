/*
 * Keeps undo and redo histories for report edits. Editing code records each change with addDeed.
 * Code between beginGroup and endGroup is collected and stored as one combined step. undo and redo
 * pop an action and run its undoer while a flag is set, so the opposite action that the undoer
 * records goes into the other buffer. Both histories are fixed-size UndoBuffer rings that drop
 * their oldest entry when full.
 */
using System;
using System.Collections;

namespace GaltaVan.LabAssistant.Report
{
    public class UndoRedoManager
    {
        public delegate void AddUndoableDeedHandler( UndoableAction deed);
        private UndoBuffer undoBuffer = new UndoBuffer();
        private UndoBuffer redoBuffer = new UndoBuffer();

        /// <summary>
        /// Called for each fresh recorded action, including each one inside a group, and again for
        /// the action endGroup finally adds; it is not called for actions recorded during undo or
        /// redo.
        /// </summary>
        public AddUndoableDeedHandler OnAddUndoableDeed;

        /// <summary>
        /// Nesting count of open groups; actions are only collected, not stored, while it is above
        /// zero.
        /// </summary>
        private int groupDepth;
        private ArrayList groupActions = new ArrayList();
        private GroupActionUndoer groupUndoer = new GroupActionUndoer();
        private bool isUndoing;
        private bool isRedoing;

        public UndoRedoManager()
        {

        }

        /// <summary>
        /// Resizes both buffers, which also empties both histories.
        /// </summary>
        public void setHistoryLength( int historyLength )
        {
            undoBuffer.setHistoryLength( historyLength );
            redoBuffer.setHistoryLength( historyLength );
        }

        /// <summary>
        /// Actions recorded while a redo runs go to the undo buffer, and while an undo runs they go to the
        /// redo buffer, so reversing an action records its opposite. Any new user action clears the
        /// redo history.
        /// </summary>
        public void addDeed( UndoableAction action )
        {
            // Returns early in both replay cases, so neither the callback nor the redo flush
            // happens while undoing or redoing.
            if( isRedoing )
            {
                undoBuffer.addDeed( action );
                return;
            }
            if( isUndoing ){
                redoBuffer.addDeed( action );
                return;
            }
            if( OnAddUndoableDeed != null )
            {
                OnAddUndoableDeed( action );
            }
            if( groupDepth > 0 )
            {
                groupActions.Add( action );
            }
            else
            {
                undoBuffer.addDeed( action );
            }
            redoBuffer.flush();
        }
        public void addDeed( Undoer undoer )
        {
            UndoableAction action = new UndoableAction( undoer, null );
            addDeed( action );
        }


        /// <summary>
        /// Undoes a group's actions in reverse of the order they were recorded, so later changes
        /// are unwound first.
        /// </summary>
        private class GroupActionUndoer: Undoer
        {
            public void undo( object data )
            {
                UndoableAction[] actions = (UndoableAction[])data;
                int i = actions.Length;
                while( --i >= 0 )
                {
                    UndoableAction act = actions[i];
                    act.undoer.undo( act.data );
                }
            }
        }
        /// <summary>
        /// Lets callers write using (manager.beginGroup()) so endGroup runs even if the grouped
        /// code throws.
        /// </summary>
        private class GroupHandle: IDisposable
        {
            private UndoRedoManager owner;

            internal GroupHandle( UndoRedoManager owner )
            {
                this.owner = owner;
            }
            public void Dispose()
            {
                owner.endGroup();
            }
        }

        public IDisposable beginGroup()
        {
            groupDepth++;
            return new GroupHandle( this );
        }
        /// <summary>
        /// Only the outermost endGroup stores anything. An empty group stores nothing. A single
        /// action is stored as itself. Two or more are copied into an array and wrapped with the
        /// shared group undoer. Because the depth is already zero, addDeed stores the result
        /// directly and flushes redo.
        /// </summary>
        public void endGroup()
        {
            groupDepth--;
            if( groupDepth > 0 )
            {
                return;
            }
            if( groupActions.Count == 0 )
            {
                return;
            }
            if( groupActions.Count == 1 )
            {
                addDeed( (UndoableAction)groupActions[0] );
            }else{
                UndoableAction[] actions = new UndoableAction[ groupActions.Count ];
                for( int i=0; i < actions.Length; i++)
                {
                    actions[i] = (UndoableAction)groupActions[i];
                }
                addDeed( new UndoableAction( groupUndoer, actions ) );
            }
            groupActions.Clear();
        }

        /// <summary>
        /// Looks in whichever buffer addDeed would write to right now, so the answer follows the
        /// undo, redo or group state.
        /// </summary>
        public UndoableAction peekLastDeed()
        {
            if( isRedoing )
            {
                return (UndoableAction)undoBuffer.peekLastDeed();
            }
            if( isUndoing )
            {
                return (UndoableAction)redoBuffer.peekLastDeed();
            }
            if( groupDepth > 0 )
            {
                if( groupActions.Count == 0 )
                {
                    return null;
                }else{
                    return (UndoableAction)groupActions[0];
                }
            }
            return (UndoableAction)undoBuffer.peekLastDeed();
        }

        public bool canUndo()
        {
            return undoBuffer.Count > 0;
        }
        public void undo()
        {
            isUndoing = true;
            UndoableAction action = (UndoableAction)undoBuffer.popLastDeed();
            if( action != null )
            {
                action.undoer.undo( action.data );
            }
            isUndoing = false;
        }

        public bool canRedo()
        {
            return redoBuffer.Count > 0;
        }
        /// <summary>
        /// Redo entries were recorded by undoers while undoing, so running their undo replays the
        /// original change.
        /// </summary>
        public void redo()
        {
            isRedoing = true;
            UndoableAction action = (UndoableAction)redoBuffer.popLastDeed();
            if( action != null )
            {
                action.undoer.undo( action.data );
            }
            isRedoing = false;
        }
    }
    /// <summary>
    /// A ring buffer of the most recent deeds. head is the next slot to write and length counts the
    /// live entries, up to the array size. Example with size 3: adding A, B, C, D leaves [D, B, C]
    /// with head 1 and length 3. Pops then return D, C, B, and then null, because A was
    /// overwritten.
    /// </summary>
    public class UndoBuffer
    {
        private const int DEFAULT_HISTORY_LENGTH = 40;
        private object[] deeds;
        private int head;
        private int length;

        /// <summary>
        /// Creates a new undo buffer with the specified history length.
        /// </summary>
        /// <param name="historyLength">The maximum number of undo levels this 
        /// buffer should provide.</param>
        public UndoBuffer( int historyLength )
        {
            deeds = new object[ historyLength ];
        }
        /// <summary>
        /// Creates a new udo buffer with the default history length.
        /// </summary>
        public UndoBuffer() : this( DEFAULT_HISTORY_LENGTH )
        {
        }

        /// <summary>
        /// Sets the history length to the specified number of undo levels. Any 
        /// data in the buffer will be discarded.
        /// </summary>
        /// <param name="historyLength">The maximum number of undo levels this 
        /// buffer should provide.</param>
        public void setHistoryLength( int historyLength )
        {
            // A size of zero or less keeps the current array; in every case the buffer is emptied.
            if( deeds == null || ( historyLength > 0 && deeds.Length != historyLength ) )
            {
                deeds = new object[ historyLength ];
            }
            head = length = 0;
        }

        /// <summary>
        /// Adds the specified user defined to this buffer.
        /// </summary>
        /// <param name="deed">A user defined object that this buffer should store.</param>
        public void addDeed( object deed )
        {
            deeds[ head ] = deed;
            ++head;
            if( head >= deeds.Length )
            {
                head = 0;
            }
            // Once full, length stays at the capacity while head keeps overwriting the oldest
            // slot.
            if( length < deeds.Length )
            {
                ++length;
            }
        }
        /// <summary>
        /// Resets only the counters; later adds write over the old slots.
        /// </summary>
        public void flush()
        {
            head = 0;
            length = 0;
        }
        public int Count
        {
            get{return length;}
        }
        public Object peekLastDeed()
        {
            if( length == 0 )
            {
                return null;
            }
            // The newest deed sits just before head, and index -1 wraps to the last slot.
            int i = head - 1;
            if( i < 0 )
            {
                i += deeds.Length;
            }
            return deeds[i];
        }
        public Object popLastDeed()
        {
            if( length == 0 )
            {
                return null;
            }
            --length;
            --head;
            if( head < 0 )
            {
                head += deeds.Length;
            }
            return deeds[head];
        }
    }


}
