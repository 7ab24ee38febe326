using System;

using GaltaVan.Util;

namespace GaltaVan.DataSets.Lock
{
    /// <summary>
    /// A multiset (also known as a <i>bag</i> is a container 
    /// that effectively eliminates clone objects from the set.
    /// It may contain the same obejct multiple times, but
    /// it has no default notion of the concept of equality
    /// between objects.
    /// </summary>
    /// <remarks>Several multisets share a common context
    /// that describe how the sets are synchronized and
    /// allocated.</remarks>
    public class MultiSet
    {
        /// <summary>
        /// A shared context with synchronization, used by the parameterless constructor.
        /// </summary>
        static MultiSetContext staticContext = new MultiSetContext(true);

        private MultiSetContext context;
        private Link header;

        /// <summary>
        /// Creates a new instance of a multiset, given a 
        /// multiset context.
        /// </summary>
        public MultiSet(MultiSetContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// A convenence constructor that will construct a new
        /// multiset that uses the default and thread safe multiset context.
        /// </summary>
        public MultiSet() : this(staticContext)
        {
        }

        private static bool enableDebug = false;
        
        /// <summary>
        /// Will enable or disable the debugging facilites in 
        /// a multiset. In general, you should not call this
        /// method manually, since it will then impact all running
        /// multisets in the application.
        /// </summary>
        /// <param name="enableDebug"><code>true</code> 
        /// if the debugging facilities should be enabled.</param>
        /// <remarks>The debugging facilities include a check
        /// to see if the handle passed to removeObject is actually
        /// in the set (throws <see cref="InvalidOperationException"/> otherwise).</remarks>
        public static void setEnableDebug(bool enableDebug)
        {
            MultiSet.enableDebug = enableDebug;
        }

        /// <summary>
        /// Adds a new object to the multiset, and returns
        /// a handle that later can be used to removeObject
        /// the object again or iterate the list.
        /// </summary>
        /// <param name="_object">The object that should be 
        /// added.</param>
        /// <returns>An <see cref="Handle"/> that can be used
        /// to remove the object again.</returns>
        public ObjectHandle addObject(object _object)
        {
            Link link;
            // Links come from a pool shared through the context; the synchronized calls are needed
            // when several sets use that pool from different threads.
            if(context.needsSynchronization)
            {
                link = (Link)context.linkPool.getObjectSynchronized();
            }
            else
            {
                link = (Link)context.linkPool.getObject();
            }
            // New objects are put at the head, so iteration order is newest first.
            link.next = header;
            if(header != null) header.previous = link;
            link._object = _object;
            header = link;
            return link;
        }

        private void verifyInSet(Handle handle)
        {
            Link current = header;
            while(current != null)
            {
                if(current == handle) return;
                current = current.next;
            }

            throw new InvalidOperationException("Handle not in set");
        }

        /// <summary>
        /// Removes the given object from the multiset.
        /// </summary>
        /// <param name="handle">The handle to the object
        /// that should be removed from the set. This
        /// handle must have been created by this set, otherwise
        /// the results are undefined.</param>
        public void removeObject(Handle handle)
        {
            // The membership check walks the whole list, making removal O(n); it only runs with
            // debugging on.
            if(enableDebug) verifyInSet(handle);

            Link link = (Link)handle;
            Link previous = link.previous;
            Link next = link.next;
            if(previous != null) 
            {
                previous.next = next;
                // A link's pointers are cleared before it goes back to the pool, so a reused link
                // starts unlinked.
                link.previous = null;
            }
            else
            {
                header = next;
            }
            if(next != null) 
            {
                next.previous = previous;
                link.next = null;
            }
            // Releases the reference so the pooled link does not keep the object alive.
            link._object = null;
            if(context.needsSynchronization)
            {
                context.linkPool.returnObjectSynchronized(link);
            }
            else
            {
                context.linkPool.returnObject(link);
            }
        }

        /// <summary>
        /// Counts the number of objects
        /// in the set.
        /// </summary>
        /// <remarks>This method will iterate the whole
        /// set. Do not use it in any normal setting.
        /// </remarks>
        public int Count
        {
            get
            {
                Link current = header;
                int count = 0;
                while(current != null)
                {
                    count++;
                    current = current.next;
                }
                return count;
            }
        }
        
        /// <summary>
        /// Removes all added elements from the multiset.
        /// </summary>
        /// <remarks>In case the multiset is
        /// configured to recycle handles, all the handles
        /// will be freed.
        /// </remarks>
        public void flush()
        {
            // The list is detached first, then each link is cleared and returned to the pool.
            Link current = header;
            header = null;
            Link next;
            while(current != null)
            {
                next = current.next;
                current.previous = null;
                current._object = null;
                current.next = null;
                if(context.needsSynchronization)
                {
                    context.linkPool.returnObjectSynchronized(current);
                }
                else
                {
                    context.linkPool.returnObject(current);
                }
                current = next;
            }
        }

        /// <summary>
        /// Returns the first object in the
        /// set, or <code>null</code> (as returned by
        /// isEmpty).
        /// </summary>
        /// <returns>An <see cref="ObjectHandle"/> that can
        /// be passed to (i) <see cref="getNext(Handle)"/> and
        /// to (ii) getObject to obtain the associated object
        /// or <code>null</code> if the set is empty.</returns>
        public ObjectHandle getFirst()
        {
            return header;
        }

        /// <summary>
        /// Gets the next object handle, given an object handle
        /// of the previous object.
        /// </summary>
        /// <returns>An <see cref="Handle"/> or <code>null</code></returns>
        public ObjectHandle getNext(Handle handle)
        {
            // A handle that has already been removed has next cleared, so continuing iteration
            // after removing the current handle stops early.
            return ((Link)handle).next;
        }

        /// <summary>
        /// Gets the object associated with the given object
        /// handle.
        /// </summary>
        /// <returns>An object, or <code>null</code> if the end
        /// of the set has been reached.</returns>
        public object getObject(Handle handle)
        {
            return ((Link)handle)._object;
        }

        /// <summary>
        /// Whether the set is empty.
        /// </summary>
        /// <returns><code>true</code> if contains no objects.</returns>
        public bool isEmpty()
        {
            return header == null;
        }

        private sealed class Link : ObjectHandle
        {
            public Object getObject()
            {
                return _object;
            }

            internal Link previous;
            internal object _object;
            internal Link next;
        }

        internal sealed class LinkCreator : IObjectCreator
        {
            #region IObjectCreator Members

            public object newInstance()
            {
                return new Link();
            }

            #endregion
        }
    }
}
