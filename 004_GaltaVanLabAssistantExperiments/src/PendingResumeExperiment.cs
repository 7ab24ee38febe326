/*
 * Holds an experiment that can be resumed after a restart until one outcome is chosen: discard, a
 * results document, or resume with an option. Construction starts device interface recreation on a
 * background thread and watches a countdown lock. An auto-resume deadline exists only while that
 * lock is unlocked, recreation has succeeded and a default resume option exists. Clients pause the
 * countdown by taking reader locks through StopCountDown. StopPending makes the outcome one-shot:
 * the first of Discard, CreateResultsDocument or Resume stops recreation, releases held locks and
 * leaves the manager's pending list; later calls do nothing.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;

using GaltaVan.Diagnostics;
using GaltaVan.DataSets;

using GaltaVan.Util;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.Experiments
{
    /// <summary>
    /// <seealso cref="ExperimentManagerImpl" />
    /// </summary>
    public class PendingResumeExperiment : ServerSponsoredMbrObject
    {
        /// <summary>
        /// Seconds from the moment the auto-resume conditions are met until the deadline.
        /// </summary>
        private const double AutoResumeWaitTime = 60;

        private Experiment experiment;
        private string restartFileName;
        private RemoteReaderWriterLock countDownLock = new RemoteReaderWriterLock();
        /// <summary>
        /// Reader locks handed out by StopCountDown, released in StopPending.
        /// </summary>
        private ArrayList acquiredLocks = new ArrayList();
        private bool isPending = true;
        private DateTime autoResumeTime;
        private bool hasAutoResumeTime;

        private bool deviceInterfacesRecreated = false;
        private bool deviceInterfacesRecreationFailed = false;
        private DeviceInterfaceRecreator recreator;

        internal PendingResumeExperiment( Experiment experiment, string restartFileName )
        {
            this.experiment = experiment;
            this.restartFileName = restartFileName;
            this.countDownLock.LockStateChanged += new LockStateEventHandler( countDownLock_LockStateChanged );

            // We can't use RecreateDeviceInterfaces(deviceSessionId) directly from the experiment manager since we want to show the resume window as soon as possible.
            recreator = new DeviceInterfaceRecreator( this );
        }

        /// <summary>
        /// Runs on every countdown lock state change and after recreation succeeds. Each qualifying
        /// run moves the deadline to 60 seconds from now; any run with a held reader lock clears
        /// it.
        /// </summary>
        private void UpdateAutoResumeTime()
        {
            lock (this)
            {
                if (countDownLock.LockState == ReaderWriterLockState.Unlocked && deviceInterfacesRecreated && HasDefaultResume) {
                    hasAutoResumeTime = true;
                    autoResumeTime = DateTime.Now + TimeSpan.FromSeconds( AutoResumeWaitTime );
                }
                else
                    hasAutoResumeTime = false;
            }
        }

        private void countDownLock_LockStateChanged( object sender, LockStateEventArgs e )
        {
            UpdateAutoResumeTime();
        }

        public string Name
        {
            get
            {
                return experiment.Name;
            }
        }

        public string Title
        {
            get
            {
                return experiment.getController().getExperimentTitle();
            }
        }

        /// <summary>
        /// Returns true only for the first caller. Clearing isPending under the lock before walking
        /// acquiredLocks stops StopCountDown from adding to the list during the loop. Each lock is
        /// taken over and then released, and the experiment is removed from the manager's pending
        /// list.
        /// </summary>
        private bool StopPending()
        {
            lock (this)
            {
                if (isPending == false)
                    return false;

                isPending = false;
                recreator.Stop();
                recreator = null;
            }

            foreach (AcquiredRemoteLock arl in acquiredLocks)
            {
                arl.TakeOwnership();
                arl.Release();
            }

            ExperimentManager.Local.RemovePendingResumeExperiment( this );
            return true;
        }

        /// <summary>
        /// Discards the experiment and deletes the restart file; does nothing if an outcome was
        /// already chosen.
        /// </summary>
        public void Discard()
        {
            if (StopPending()) {
                experiment.DiscardExperiment();
                File.Delete( restartFileName );
            }
        }

        /// <summary>
        /// Builds the results document and deletes the restart file, but only for the first outcome
        /// chosen.
        /// </summary>
        public void CreateResultsDocument()
        {
            if (StopPending()) {
                experiment.CreateResultsDocument( false );
                File.Delete( restartFileName );
            }
        }

        /// <summary>
        /// A null option skips the availability check. The restart file is passed to the controller
        /// rather than deleted here.
        /// </summary>
        public void Resume( ExperimentResumeOption option )
        {
            if (option == null || IsResumeOptionAvailable( option )) {
                if (StopPending()) {
                    experiment.getController().Resume( option, restartFileName );
                }
            }
        }


        /// <summary>
        /// Resumes with the first option flagged DefaultOption, inside a session for the
        /// experiment; if no option is flagged, nothing happens.
        /// </summary>
        internal void ResumeDefault()
        {
            using (SessionTracker.BeginSession( experiment.SessionId, SecurityContextIds.Experiment ))
            {
                ExperimentResumeOption[] options = experiment.getController().GetResumeOptions();
                if (options != null) {
                    for (int i = 0; i < options.Length; i++)
                    {
                        if (options[i].DefaultOption) {
                            Resume( options[i] );
                            break;
                        }
                    }
                }
            }
        }

        internal bool HasDefaultResume
        {
            get
            {
                ExperimentResumeOption[] options = experiment.getController().GetResumeOptions();
                if (options != null) {
                    for (int i = 0; i < options.Length; i++)
                    {
                        if (options[i].DefaultOption) {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Takes a reader lock on the countdown, which fires LockStateChanged and clears the
        /// deadline while the lock is held. Returns null once the experiment is no longer pending
        /// or when no lock was obtained.
        /// </summary>
        public AcquiredRemoteLock StopCountDown()
        {
            lock (this)
            {
                if (isPending) {
                    AcquiredRemoteLock acquiredLock = countDownLock.AcquireReaderLock();
                    if (acquiredLock != null)
                        acquiredLocks.Add( acquiredLock );
                    return acquiredLock;
                }
            }

            return null;
        }

        /// <summary>
        /// Seconds until auto-resume, floored at zero: a deadline that passed 15 seconds ago gives
        /// Max(0, -15) = 0. Undefined when no deadline is set.
        /// </summary>
        public DoubleEx GetAutoResumeTimeLeft()
        {
            lock (this)
            {
                if (hasAutoResumeTime)
                    return Math.Max( 0, (autoResumeTime - DateTime.Now).TotalSeconds );
            }

            return DoubleEx.Undefined;
        }

        public ExperimentResumeOption[] GetResumeOptions()
        {
            return experiment.getController().GetResumeOptions();
        }

        public bool IsResumeOptionAvailable( ExperimentResumeOption option )
        {
            return experiment.getController().IsResumeOptionAvailable( option );
        }

        // This class allows us to communicate the result of the device interface recreation
        sealed class DeviceInterfaceRecreator
        {
            PendingResumeExperiment owner;

            internal DeviceInterfaceRecreator( PendingResumeExperiment owner )
            {
                this.owner = owner;
                new ThreadEx( new ThreadStart( Start ) ).Start();
            }

            /// <summary>
            /// Runs on its own thread with no time limit on recreation. Success marks the owner as
            /// recreated and may set the deadline; an exception is logged and recorded on the owner
            /// instead of escaping the thread.
            /// </summary>
            private void Start()
            {
                try
                {
                    using (SessionTracker.BeginSession( owner.experiment.SessionId, SecurityContextIds.Experiment ))
                    {
                        owner.experiment.RecreateDeviceInterfaces( TimeSpan.MaxValue, null );
                        owner.deviceInterfacesRecreated = true;
                        owner.UpdateAutoResumeTime();
                    }
                }
                catch (Exception e)
                {
                    LabAssistantCore.StandardLogger.Error( "Failed to recreate device interfaces.", e );
                    owner.deviceInterfacesRecreationFailed = true;
                }
            }

            /// <summary>
            /// Asks the experiment to stop recreation; StopPending calls this.
            /// </summary>
            internal void Stop()
            {
                owner.experiment.StopDeviceInterfaceRecreation();
            }
        }
    }

    /// <summary>
    /// Customizing is -1 and Initialising is 0, so the rest count up from there: Initialised 1,
    /// Running 2, Ended 3, Reducing 4.
    /// </summary>
    public enum ExperimentState
    {
        Customizing = -1,
        Initialising = 0,
        Initialised,
        Running,
        Ended,
        Reducing
    }
}
