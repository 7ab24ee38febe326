/*
 * Keeps one process-wide list of the experiments reported by the local experiment manager and by
 * the managers of each connected server, plus their pending resume experiments, and raises events
 * when either set changes. The server tracker's set-changed event drives UpdateServerSet, which
 * builds the manager array and hands it to SetExpManagers; that method re-subscribes to the
 * managers, feeds their experiments to AddExperiment and drops entries no current manager reports.
 * An addition passes through three stages: AddExperiment records it in pendingAddEntries, a
 * thread-pool worker checks it and waits for its client cache, and AddCachedExperiment, posted to
 * the main-thread invoker, moves it into expEntries and raises ExperimentAdded or ExperimentMoved.
 * syncRoot guards both lists across these threads. After Dispose, manager updates and
 * added-reports are ignored.
 */
using System;
using System.Threading;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Experiments.Controllers;
using ArrayUtilities=GaltaVan.Util.ArrayUtilities;
using ThreadPoolEx=GaltaVan.Util.ThreadPoolEx;

namespace GaltaVan.LabAssistant.Experiments 
{
	public sealed class ExperimentTracker : IDisposable
	{
		/// <summary>
		/// Built during type initialization; the constructor attaches to the current server
		/// connection tracker, which immediately runs UpdateServerSet, so first access already
		/// starts loading experiments from the local manager and every connected server.
		/// </summary>
		private static ExperimentTracker current = new ExperimentTracker(
			GaltaVan.LabAssistant.Devices.ServerConnectionTracker.Current);

		/// <summary>
		/// Managers currently subscribed to; null only after Dispose, which SetExpManagers and
		/// ExperimentManager_ExperimentAdded take as a signal to do nothing.
		/// </summary>
		private ExperimentManager[] expManagers = new ExperimentManager[0];
		/// <summary>
		/// Pairs a listed experiment with the manager that reported it and the id read when it was
		/// queued; the id lets AddCachedExperiment recognize the same experiment arriving as a
		/// different object.
		/// </summary>
		private sealed class ExperimentEntry
		{
            internal Experiment experiment;
            internal ExperimentManager expManager;
            internal Guid experimentId;
            private ExperimentController expController = null;

            internal ExperimentEntry(ExperimentManager expManager, Experiment experiment, Guid expId )
			{
				this.experiment = experiment;
                this.expManager = expManager;
                this.experimentId = expId;
			}

            /// <summary>
            /// Fetched from the experiment on first use and cached for the life of the entry, so
            /// repeated GetExperimentController calls reuse one controller.
            /// </summary>
            internal ExperimentController Controller
            {
                get
                {
                    if ( expController == null )
                        expController = experiment.getController();

                    return expController;
                }
            }
		}

        /// <summary>
        /// A pending resume experiment with its manager and that manager's id;
        /// UpdatePendingResumeExperiments matches entries to a manager by this id, not by the
        /// manager reference.
        /// </summary>
        private sealed class PendingResumeExperimentEntry
        {
            internal PendingResumeExperiment experiment;
            internal ExperimentManager expManager;
            internal Guid expManagerId;
            /// <summary>
            /// Scratch flag for UpdatePendingResumeExperiments and SetExpManagers. It is only
            /// meaningful during one call of either method.
            /// </summary>
            internal bool inUse;

            internal PendingResumeExperimentEntry( ExperimentManager expManager, Guid expManagerId, PendingResumeExperiment experiment )
            {
                this.experiment = experiment;
                this.expManager = expManager;
                this.expManagerId = expManagerId;
            }
        }
        
        /// <summary>
        /// Experiments published to subscribers, in the order AddCachedExperiment appended them;
        /// lookups compare the experiment by reference.
        /// </summary>
        private System.Collections.Generic.List<ExperimentEntry> expEntries = new System.Collections.Generic.List<ExperimentEntry>();
        /// <summary>
        /// Entries queued by AddExperiment whose worker or main-thread step has not finished; a
        /// second report of the same object while one is in flight is dropped.
        /// </summary>
        private System.Collections.Generic.List<ExperimentEntry> pendingAddEntries = new System.Collections.Generic.List<ExperimentEntry>();

        /// <summary>
        /// Reassigned with the result of ArrayUtilities.Add or RemoveAt on every change of
        /// membership.
        /// </summary>
        private PendingResumeExperimentEntry[] pendingResumeEntries = new PendingResumeExperimentEntry[0];

        /// <summary>
        /// Guards expEntries and pendingAddEntries between pool workers and the main thread; the
        /// lock is reentrant, so callers already holding it may use IndexOfExperiment and
        /// IndexOfExperimentId.
        /// </summary>
        private object syncRoot = new object();

        public event ExperimentEventHandler ExperimentAdded;

        public event ExperimentEventHandler ExperimentRemoved;

        /// <summary>
        /// Raised after an add or a move, after a single removal from a manager report, and once
        /// after a bulk removal in SetExpManagers.
        /// </summary>
        public event System.EventHandler ExperimentSetChanged;

        public event ExperimentMovedEventHandler ExperimentMoved;

        public event System.EventHandler ResumeExperimentsChanged;
        
		private ExperimentTracker(GaltaVan.LabAssistant.Devices.ServerConnectionTracker tracker)
		{
			ServerTracker = tracker;
		}

		public static ExperimentTracker Current
		{
			get { return current; }
		}

		/// <summary>
		/// Copies references into a new array, so callers can keep the result while the list
		/// changes; it holds only published experiments, not those still pending.
		/// </summary>
		public Experiment[] GetExperiments()
		{
			var exps = new Experiment[expEntries.Count];
            for ( int i = 0; i < expEntries.Count; i++ )
                exps[i] = expEntries[i].experiment;

            return exps;
		}

        public PendingResumeExperiment[] GetPendingResumeExperiments()
        {
            PendingResumeExperiment[] pendingResumeExps = new PendingResumeExperiment[pendingResumeEntries.Length];
            for ( int i = 0; i < pendingResumeEntries.Length; i++ )
                pendingResumeExps[i] = pendingResumeEntries[i].experiment;

            return pendingResumeExps;
        }
        
        /// <summary>
        /// Reference match on the experiment object, returning null when absent; the same object
        /// reported by two managers therefore maps to one entry.
        /// </summary>
        private PendingResumeExperimentEntry GetPendingResumeEntry( PendingResumeExperiment exp )
        {
            for ( int i = 0; i < pendingResumeEntries.Length; i++ )
                if ( pendingResumeEntries[i].experiment == exp )
                    return pendingResumeEntries[i];

            return null;
        }

        /// <summary>
        /// Looks up by the ExperimentId captured when the entry was created, returning the first
        /// match or null.
        /// </summary>
        public Experiment GetExperimentWithId( Guid id )
        {
            int index;
            lock ( syncRoot )
			{
                index = IndexOfExperimentId( id );
                if ( index < 0 )
                    return null;
                else
                    return expEntries[index].experiment;
			}
        }

        /// <summary>
        /// Null when the experiment object is not listed; otherwise the entry's cached controller,
        /// created under the lock on the first call.
        /// </summary>
        public ExperimentController GetExperimentController( Experiment experiment )
        {
            int index;
            lock ( syncRoot )
			{
                index = IndexOfExperiment( experiment );
                if ( index < 0 )
                    return null;
                else
                    return expEntries[index].Controller;
			}         
        }

        public ExperimentManager GetExperimentManager( Experiment experiment )
        {
            int index;
            lock ( syncRoot )
			{
                index = IndexOfExperiment( experiment );
                if ( index < 0 )
                    return null;
                else
                    return expEntries[index].expManager;
			}         
        }

        /// <summary>
        /// Linear search returning the first index whose stored id matches, or -1.
        /// </summary>
        private int IndexOfExperimentId( Guid expId )
        {           
			lock ( syncRoot )
			{
	            for ( int i = 0; i < expEntries.Count; i++ )
	                if ( expEntries[i].experimentId == expId )
	                    return i;
	
	            return -1;            
			}
        }

        private int IndexOfExperiment( Experiment exp )
        {
			lock ( syncRoot )
			{
	            for ( int i = 0; i < expEntries.Count; i++ )
	                if ( expEntries[i].experiment == exp )
	                    return i;
	
	            return -1;
			}
        }

		/// <summary>
		/// Only queues the work; the experiment appears in expEntries later, after
		/// AddCachedExperiment runs on the main thread. Returns early when the same object is
		/// already in flight.
		/// </summary>
		private void AddExperiment( ExperimentManager expManager, Experiment exp )
        {
            ExperimentEntry newEntry = null;
            lock ( syncRoot )
			{
                foreach ( ExperimentEntry pendingEntry in pendingAddEntries )
                    if ( pendingEntry.experiment == exp )
                        return;
                
                newEntry = new ExperimentEntry( expManager, exp, exp.ExperimentId );
                pendingAddEntries.Add( newEntry );
			}

            // The entry stays in pendingAddEntries until the worker drops it or
            // AddCachedExperiment takes it over.
            ThreadPoolEx.QueueUserWorkItem(new WaitCallback(AddExperimentWorker), newEntry);
        }
		
        private void AddExperimentWorker(Object state)
        {
            ExperimentEntry entry = (ExperimentEntry)state;
            Experiment exp = entry.experiment;
            bool published = false;

            try
            {
                // Experiments for which CanView is false are never listed; the finally block then
                // clears the pending entry.
                if ( exp.CanView() )
                {
                    bool alreadyInList;
                    lock ( syncRoot )
                    {
                        alreadyInList = IndexOfExperiment( exp ) >= 0; // Experiment might have been added while we were trying to add it to the experiment manager.
                    }
                    if ( alreadyInList )
                        return;
                    
                    // Without a client cache the experiment is skipped; with one, WaitForValid
                    // blocks this pool thread, not the main thread, until the cache is ready.
                    ExperimentControllerClientCache cache = 
                        ExperimentControllerClientManager.GetClientCache( exp );
                    if ( cache != null )
                    {
                        cache.WaitForValid();

                        // Publishing is posted to the main-thread invoker and runs there
                        // asynchronously; this worker returns without waiting for it.
                        GaltaVan.Util.DelegateDispatcher.MainThreadInvoker.BeginInvoke(
                            new AddCachedExperimentInvoker(AddCachedExperiment), new object[] { entry } );
                        // Hands the entry to AddCachedExperiment, so the finally block leaves it
                        // in pendingAddEntries for that method to remove.
                        published = true;
                    }
                }
            }
            catch ( Exception ex )
            {
                // Rethrows only when ExceptionManager.UnexpectedException returns true; otherwise
                // the failure quietly ends this add.
                if ( GaltaVan.Util.ExceptionManager.UnexpectedException( ex ) )
                    throw;
            }         
            finally
            {
                // An entry that is not published (already listed, not viewable, no client cache or
                // a failure) is no longer in flight, so a later report of its experiment is not
                // dropped.
                if ( !published )
                    lock ( syncRoot )
                        pendingAddEntries.Remove( entry );
            }
        }

		delegate void AddCachedExperimentInvoker( ExperimentEntry entry );

        /// <summary>
        /// Runs on the main thread. If the same object was listed meanwhile, nothing happens.
        /// Otherwise an existing entry with the same ExperimentId is replaced and ExperimentMoved
        /// is raised, or, with no such entry, ExperimentAdded; ExperimentSetChanged follows either
        /// way. All events fire while syncRoot is held.
        /// </summary>
        private void AddCachedExperiment( ExperimentEntry entry )
        {
            lock ( syncRoot )
            {          
                pendingAddEntries.Remove( entry );
                int index = IndexOfExperiment( entry.experiment );
                    
                if ( index < 0 )
                {
                    // Searched before the Add so the new entry cannot match itself; since Add
                    // appends, oldIndex still points at the old entry. Example: list [A with id
                    // g], new B with id g gives oldIndex 0, list [A, B], then RemoveAt(0) leaves
                    // [B].
                    int oldIndex = IndexOfExperimentId( entry.experimentId );

                    expEntries.Add( entry );
                    if ( oldIndex < 0 )
                    {	
                        if ( ExperimentAdded != null )
                            ExperimentAdded?.Invoke(this, new ExperimentEventArgs(entry.experiment, entry.experimentId));
                    }
                    else
                    {
                        Experiment oldExp = expEntries[oldIndex].experiment;
                        expEntries.RemoveAt( oldIndex );

                        if ( ExperimentMoved != null )
                            ExperimentMoved?.Invoke(this, 
                                new ExperimentMovedEventArgs(entry.experiment, oldExp, entry.expManager));
                    }

                    if ( ExperimentSetChanged != null )
                        ExperimentSetChanged?.Invoke(this, System.EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Callers removing several experiments pass false and raise one ExperimentSetChanged
        /// themselves; ExperimentRemoved is raised per experiment either way. An unlisted
        /// experiment is ignored.
        /// </summary>
        private void RemoveExperiment( Experiment experiment, bool fireSetEvent )
        {
            int index = IndexOfExperiment( experiment );

            if ( index >= 0 )
            {
                ExperimentEntry entry = expEntries[index];

                expEntries.RemoveAt( index );

				if (ExperimentRemoved != null)
					ExperimentRemoved?.Invoke(this, new ExperimentEventArgs(experiment, entry.experimentId));
				    
				if ( fireSetEvent && ExperimentSetChanged != null )
					ExperimentSetChanged?.Invoke(this, System.EventArgs.Empty);
            }
		}

        /// <summary>
        /// Ignored after Dispose. Communication exceptions are swallowed without calling
        /// UnexpectedException; other exceptions rethrow when it returns true.
        /// </summary>
        private void ExperimentManager_ExperimentAdded( Object source, ExperimentEventArgs e )
        {
			if ( expManagers != null )
			{
	            try
	            {
                    AddExperiment((ExperimentManager)source, e.Experiment);
	            }
	            catch ( Exception ex )
	            {
	                if ( !GaltaVan.Util.ExceptionManager.IsCommunicationException( ex ) 
	                    && GaltaVan.Util.ExceptionManager.UnexpectedException( ex ) )
	                    throw;
	            }
			}
        }

        /// <summary>
        /// An experiment whose controller reports IsTransferred stays listed; if the same
        /// ExperimentId is later added, AddCachedExperiment replaces the entry and raises
        /// ExperimentMoved rather than a remove followed by an add.
        /// </summary>
        private void ExperimentManager_ExperimentRemoved( Object source, ExperimentEventArgs e )
        {
            int index = IndexOfExperiment( e.Experiment );
            if ( index >= 0 )
            {
                try
                {
                    if ( !e.Experiment.getController().IsTransferred )
                        RemoveExperiment( e.Experiment, true );	
                }
                catch ( Exception ex )
                {
					// Communication exceptions are ignored.

                    if ( !GaltaVan.Util.ExceptionManager.IsCommunicationException( ex ) )
                        throw;
                }
            }
        }

        /// <summary>
        /// ResumeExperimentsChanged is raised only when the manager's report changed the tracked
        /// set.
        /// </summary>
        private void ExperimentManager_ResumeExperimentsChanged( Object source, PendingResumeExperimentsEventArgs e )
        {
            if ( UpdatePendingResumeExperiments( (ExperimentManager)source, e.ExpManagerId, e.PendingResumeExperiments ) )
                if ( ResumeExperimentsChanged != null )
                    ResumeExperimentsChanged?.Invoke(this, System.EventArgs.Empty);
        }

        private bool UpdatePendingResumeExperiments( ExperimentManager expManager )
        {
            return UpdatePendingResumeExperiments( expManager, expManager.Id, null );
        }

        /// <summary>
        /// Mark and sweep limited to one manager id: clear inUse on that manager's entries, add and
        /// mark each reported experiment, then drop that manager's unmarked entries. A null
        /// resumeExps is fetched from the manager. Example: entries P and Q for manager m, report
        /// [Q, R]: R is added, P removed, result true.
        /// </summary>
        private bool UpdatePendingResumeExperiments( ExperimentManager expManager, Guid expManagerId, PendingResumeExperiment[] resumeExps )
        {
            if ( resumeExps == null )
                resumeExps = expManager.GetPendingResumeExperiments();

            bool updated = false;
            for ( int i = 0; i < pendingResumeEntries.Length; i++ )
            {
                if ( pendingResumeEntries[i].expManagerId == expManagerId )
                    pendingResumeEntries[i].inUse = false;
            }

            foreach ( PendingResumeExperiment resumeExp in resumeExps )
            {
                PendingResumeExperimentEntry existingEntry = GetPendingResumeEntry( resumeExp );
                if ( existingEntry == null )
                {
                    PendingResumeExperimentEntry entry =
                        new PendingResumeExperimentEntry( expManager, expManagerId, resumeExp );
                    pendingResumeEntries = ArrayUtilities.Add( pendingResumeEntries, entry );
                    updated = true;
                }
                
                // Looked up again because a new entry may just have been appended; marking it
                // keeps it from the sweep below.
                PendingResumeExperimentEntry entry2 = GetPendingResumeEntry( resumeExp );
                if ( entry2 != null )
                    entry2.inUse = true;
            }

            // Iterates backwards so RemoveAt never shifts an unvisited entry past the index.
            for ( int i = pendingResumeEntries.Length - 1; i >= 0; i-- )
            {
                if ( pendingResumeEntries[i].expManagerId == expManagerId && !pendingResumeEntries[i].inUse )
                {
                    pendingResumeEntries = ArrayUtilities.RemoveAt( pendingResumeEntries, i );
                    updated = true;
                }
            }

            return updated;
        }

        /// <summary>
        /// Old managers are detached one by one, each failure isolated. Every experiment a new
        /// manager reports is queued through AddExperiment and struck from oldExps; what is left
        /// belonged to no current manager and is removed at once, with a single
        /// ExperimentSetChanged at the end. Resume entries follow the same scheme through their
        /// inUse flags.
        /// </summary>
        private void SetExpManagers( ExperimentManager[] newExpManagers )
        {
            // After Dispose the tracker accepts no new managers.
            if ( expManagers == null )
                return;

            for ( int i = 0; i < expManagers.Length; i++ )
			{
                try
                {
                    expManagers[i].ExperimentAdded.Remove(
                        new ExperimentEventHandler(ExperimentManager_ExperimentAdded));
                    expManagers[i].ExperimentRemoved.Remove(
                        new ExperimentEventHandler(ExperimentManager_ExperimentRemoved));
                    expManagers[i].ResumeExperimentsChanged.Remove(
                        new PendingResumeExperimentsEventHandler(ExperimentManager_ResumeExperimentsChanged));
                }
                catch ( Exception ex )
                {
                    if ( !GaltaVan.Util.ExceptionManager.IsCommunicationException( ex ) )
                        GaltaVan.Util.ExceptionManager.UnexpectedException( ex );
                }
			}
            
            expManagers = newExpManagers;
            // Keyed by object reference through ReferenceComparer, so an experiment counts as
            // still reported only when a manager returns the same instance.
            System.Collections.Specialized.ListDictionary oldExps = 
                new System.Collections.Specialized.ListDictionary(new GaltaVan.Util.ReferenceComparer());
            foreach (ExperimentEntry entry in expEntries)
                oldExps.Add(entry.experiment, entry);

			bool expsRemoved = false;
			bool resumeExpsRemoved = false;
            // Pending resume entries that no manager marks below are treated as gone, as oldExps
            // is.
            foreach ( PendingResumeExperimentEntry resumeEntry in pendingResumeEntries )
                resumeEntry.inUse = false;
            // A manager that fails partway keeps what it already queued; experiments it had not
            // yet reported stay in oldExps and are removed below.
            for ( int mgrIndex = 0; mgrIndex < expManagers.Length; mgrIndex++ )
            {
                try
                {
                    expManagers[mgrIndex].ExperimentAdded.AddMainThread(
                        new ExperimentEventHandler(ExperimentManager_ExperimentAdded));
                    expManagers[mgrIndex].ExperimentRemoved.AddMainThread(
                        new ExperimentEventHandler(ExperimentManager_ExperimentRemoved));
                    expManagers[mgrIndex].ResumeExperimentsChanged.AddMainThread(
                        new PendingResumeExperimentsEventHandler(ExperimentManager_ResumeExperimentsChanged));
                    
                    Experiment[] exps = expManagers[mgrIndex].GetExperiments();
                    for ( int i = 0; i < exps.Length; i++ )
                    {
                        AddExperiment( expManagers[mgrIndex], exps[i] );
                        oldExps.Remove(exps[i]);
                    }
                    
                    // Each call clears and re-marks only this manager's entries, so entries of
                    // managers no longer present stay unmarked for the final sweep. The flag also
                    // turns true when an update only added entries.
                    resumeExpsRemoved |= UpdatePendingResumeExperiments( expManagers[mgrIndex] );
                }
                catch ( Exception ex )
                {
                    if ( !GaltaVan.Util.ExceptionManager.IsCommunicationException( ex ) )
                        GaltaVan.Util.ExceptionManager.UnexpectedException( ex );
                }
			}

			// Removed one at a time with the set event suppressed; ExperimentSetChanged is raised
			// once below.
			if (oldExps.Count > 0) 
			{
				expsRemoved = true;
                foreach (Experiment exp in oldExps.Keys) 
					RemoveExperiment(exp, false);
			}

            // Backward sweep dropping resume entries that no current manager marked.
            for ( int i = pendingResumeEntries.Length - 1; i >= 0; i-- )
            {
                if ( !pendingResumeEntries[i].inUse )
                {
                    pendingResumeEntries = ArrayUtilities.RemoveAt( pendingResumeEntries, i );
                    resumeExpsRemoved = true;
                }
            }

			if (expsRemoved && ExperimentSetChanged != null )
				ExperimentSetChanged?.Invoke(this, System.EventArgs.Empty);
			if (resumeExpsRemoved && ResumeExperimentsChanged != null )
				ResumeExperimentsChanged?.Invoke(this, System.EventArgs.Empty);
		}
                
        /// <summary>
        /// A connected server is skipped when its manager lookup throws:
        /// UnauthorizedAccessException and communication exceptions silently, anything else after
        /// reporting it. ExperimentManager.Local is appended last, so the array is never empty,
        /// even with no server tracker.
        /// </summary>
        private void UpdateServerSet()
        {
            System.Collections.ArrayList managerList = new System.Collections.ArrayList();
            if ( serverTracker != null )
            {
                ServerConnection[] connectedServers = serverTracker.GetConnectedServers();
                for ( int i = 0; i < connectedServers.Length; i++ )
                {
                    try
                    {
                        ExperimentManager expManager = 
                            ExperimentManager.GetExperimentManager(connectedServers[i].ConnectionInfo);

                        managerList.Add( expManager ); 
                    }
                    catch ( System.UnauthorizedAccessException ) // Logon required.
                    {
                    }
                    catch ( Exception ex )
                    {
                        if ( !GaltaVan.Util.ExceptionManager.IsCommunicationException( ex ) )
                            GaltaVan.Util.ExceptionManager.UnexpectedException( ex, true );
                    }
                }
            }

            managerList.Add( ExperimentManager.Local );

            ExperimentManager[] expManagerList =
                (ExperimentManager[])managerList.ToArray(typeof(ExperimentManager));
            SetExpManagers( expManagerList );
        }

        /// <summary>
        /// Moves the set-changed subscription from the old tracker to the new one, then rebuilds
        /// the manager set at once.
        /// </summary>
        private GaltaVan.LabAssistant.Devices.ServerConnectionTracker ServerTracker
        {
            set
            {
                if ( serverTracker != null )
                    serverTracker.ServerConnectionSetChanged -=
                        new System.EventHandler(ServerTracker_ServerConnectionSetChanged);
                serverTracker = value;
                if ( serverTracker != null )
                    serverTracker.ServerConnectionSetChanged +=
                        new System.EventHandler(ServerTracker_ServerConnectionSetChanged);

                UpdateServerSet();
            }
        }

		/// <summary>
		/// Every connection change rebuilds the whole manager set; SetExpManagers works out which
		/// experiments came and went.
		/// </summary>
		private void ServerTracker_ServerConnectionSetChanged( Object source, System.EventArgs e )
        {
            UpdateServerSet();
		}

		GaltaVan.LabAssistant.Devices.ServerConnectionTracker serverTracker;

		/// <summary>
		/// Detaches from every manager and sets expManagers to null, which stops later
		/// SetExpManagers runs and added-reports. ExperimentRemoved and then ExperimentSetChanged
		/// are raised for each listed entry in turn; a second call finds expManagers null and does
		/// nothing.
		/// </summary>
		public void Dispose()
		{
			if (expManagers != null) 
			{
				for (int i = 0; i < expManagers.Length; i++) 
				{
                    expManagers[i].ExperimentAdded.Remove(
                        new ExperimentEventHandler(ExperimentManager_ExperimentAdded));
                    expManagers[i].ExperimentRemoved.Remove(
                        new ExperimentEventHandler(ExperimentManager_ExperimentRemoved));
                    expManagers[i].ResumeExperimentsChanged.Remove(
                        new PendingResumeExperimentsEventHandler(ExperimentManager_ResumeExperimentsChanged));
                }
                expManagers = null;

                for ( int i = 0; i < expEntries.Count; i++ )
                {
                    ExperimentEntry entry = expEntries[i];

                    if (ExperimentRemoved != null)
                        ExperimentRemoved?.Invoke(this, new ExperimentEventArgs(entry.experiment, entry.experimentId));

                    if (ExperimentSetChanged != null)
                        ExperimentSetChanged?.Invoke(this, System.EventArgs.Empty);
                }
			}
		}
	}
}
