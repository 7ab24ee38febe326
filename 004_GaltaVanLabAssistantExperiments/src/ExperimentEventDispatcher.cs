/*
 * Carries experiment events between threads and across remoting. ExperimentEventDispatcher fires
 * them. ExperimentEventHandlerCollection is where callers add and remove their handlers. Each
 * handler is wrapped so the event can be delivered on the thread of an optional synchronizing
 * object. Handlers local to the dispatcher are called first, in the caller's thread. Remote
 * handlers are then started through the base dispatcher's BeginInvoke/EndInvoke hooks.
 * PendingResumeExperimentsEventArgs carries a manager's id together with its current list of
 * experiments awaiting resume.
 */
using System;

namespace GaltaVan.LabAssistant.Experiments
{
    /// <summary>
    /// Marked serializable so the arguments can be copied by value to remote handlers; the
    /// experiment and its id are held as separate values.
    /// </summary>
    [Serializable]
    public class ExperimentEventArgs : EventArgs
    {
        private Experiment experiment;
        private System.Guid m_experimentId;

        /// <summary>
        /// Stores both values as given; the id is not checked against experiment.ExperimentId.
        /// </summary>
        public ExperimentEventArgs(Experiment experiment, System.Guid experimentId)
        {
            this.experiment = experiment;
            this.m_experimentId = experimentId;

        }

        public Experiment Experiment
        {
            get { return experiment; }
        }

        public System.Guid ExperimentId
        {
            get { return m_experimentId; }
        }
    }

    [Serializable]
    public sealed class ExperimentEventHandlerCollection : GaltaVan.Util.DelegateCollection {
        internal ExperimentEventHandlerCollection( ExperimentEventDispatcher dispatcher ) : base( dispatcher ) {
        }

        /// <summary>
        /// Supplies the collection with the typed wrapper below, so each added handler is called
        /// through an ExperimentEventHandler-shaped delegate.
        /// </summary>
        protected override GaltaVan.Util.DelegateCollection.Wrapper CreateWrapper() {
            return new Wrapper();
        }

        public void Add( ExperimentEventHandler eventHandler ) {
            base.Add( eventHandler, true );
        }

        public void AddMainThread( ExperimentEventHandler eventHandler ) {
            base.AddMainThread( eventHandler, true );
        }


        public void Remove(ExperimentEventHandler eventHandler)
        {
            base.Remove (eventHandler);
        }


        private sealed class Wrapper : GaltaVan.Util.DelegateCollection.Wrapper {
            internal Wrapper() {
                // InternalHandler points back at this wrapper's own method, so a call marshalled
                // to another thread re-enters InternalEventInvoked there.
                InternalHandler =  new ExperimentEventHandler( InternalEventInvoked );
            }
            
            public void InternalEventInvoked (object source, ExperimentEventArgs e) 
            {
                // On the wrong thread the call is re-posted to the synchronizing object's thread,
                // where InvokeRequired is false and the else branch runs the real handler.
                // Asynchronous chooses between not waiting (BeginInvoke) and blocking until done
                // (Invoke).
                if( SyncInvoke != null && SyncInvoke.InvokeRequired ) 
                {
                    if( Asynchronous ) 
                    {
                        SyncInvoke.BeginInvoke (InternalHandler, new object[] {source, e});
                    }
                    else 
                    {
                        SyncInvoke.Invoke (InternalHandler, new object[] {source, e});
                    }
                }
                else 
                {                   
                    ExperimentEventHandler invoker = (ExperimentEventHandler) DestHandler;
                    if (invoker != null)
                        invoker(source, e);
                }
            }
        }
    }
    
    public sealed class ExperimentEventDispatcher : GaltaVan.Util.DelegateDispatcher
    {
        public ExperimentEventDispatcher() : base(false) {

        }

        public ExperimentEventDispatcher( bool allowSynchronous ) : base( allowSynchronous ) {

        }

        /// <summary>
        /// Created lazily under lock(this), so concurrent first reads of Collection still get one
        /// shared instance.
        /// </summary>
        ExperimentEventHandlerCollection collection;
        public ExperimentEventHandlerCollection Collection {
            get {
                lock( this ) {
                    if (collection==null)
                        collection = new ExperimentEventHandlerCollection(this);
                    return collection;
                }
            }
        }

        /// <summary>
        /// Local handlers run synchronously on the caller's thread before any remote handler is
        /// started; the { sender, e } order here is what DoBeginInvoke reads back as args[0] and
        /// args[1].
        /// </summary>
        public void Invoke(object sender, ExperimentEventArgs e)
        {
            ExperimentEventHandler eventHandler = (ExperimentEventHandler) base.LocalHandlers;
            if (eventHandler != null)
                eventHandler(sender, e);

            if (base.HasRemoteHandlers)
                base.InvokeRemoteHandlers (new object[]{sender, e});
        }

        /// <summary>
        /// Casts back to the typed delegate so its compiler-generated BeginInvoke can be used; args
        /// must hold exactly a sender and an ExperimentEventArgs.
        /// </summary>
        protected override IAsyncResult DoBeginInvoke (Delegate d, object[] args, AsyncCallback ac, Object state) {
            return ((ExperimentEventHandler)d).BeginInvoke (args[0], (ExperimentEventArgs) args[1], ac, state);
        }

        protected override void DoEndInvoke (Delegate d, IAsyncResult ar) {
            ((ExperimentEventHandler) d).EndInvoke (ar);
        }
    }   

    
    // ***************
    // PendingResume
    // ***************
    //
    [Serializable]
    public partial class PendingResumeExperimentsEventArgs : EventArgs
    {
        private System.Guid expManagerId;

        private PendingResumeExperiment[] pendingResumeExperiments;

        /// <summary>
        /// Keeps the array reference as given; ExperimentManager passes its current pending list
        /// here each time that list changes.
        /// </summary>
        public PendingResumeExperimentsEventArgs(System.Guid expManagerId, PendingResumeExperiment[] pendingResumeExperiments)
        {
            this.expManagerId = expManagerId;
            this.pendingResumeExperiments = pendingResumeExperiments;

        }

        public Guid ExpManagerId
        {
            get { return expManagerId; }
        }


        public PendingResumeExperiment[] PendingResumeExperiments
        {
            get { return pendingResumeExperiments; }
        }
    }
}
