/*
 * Drives a bath thermostat through a hosted ActiveX control that lives on its own STA thread
 * running a Windows Forms message loop. That thread creates and configures the control, starts a
 * poller thread and registers the instance with PreThermostatManager. The poller reads the probe
 * temperature about once a second under the static lock shared with the manager and raises
 * TemperatureRead. Dispose waits for startup, unregisters, stops the poller through eventTerminate
 * and ends the message loop by posting WM_QUIT.
 */
using IPreThermostat = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat.IPreThermostat;
using PreThermostatAlarm = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat.PreThermostatAlarm;
using SingleDataEventHandler = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat.SingleDataEventHandler;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat;
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat.Grant {
    using System;

    using GaltaVan.LabAssistant.Util;
    using GaltaVan.Util;

    class GrantBathControl : IPreThermostat, IDisposable {
        #region instance
        #region data

        /// <summary>
        /// Win32 quit message. Posting it to the pump thread makes Application.Run return.
        /// </summary>
        private const int WM_QUIT = 0x0012;

        int comPort;
        /// <summary>
        /// Stays undefined when no valid baud rate is given, in which case the control's own
        /// setting is left alone.
        /// </summary>
        IntEx baudrateIntCode;

        AxBATHCONTROLLib.AxBathControl axBathControl;
        ThreadEx msgPumpThread;
        /// <summary>
        /// OS thread id of the pump thread, needed by PostThreadMessage in Dispose.
        /// </summary>
        int idMsgPumpThread;

        bool isConnected;
        /// <summary>
        /// Cache of the last known target, used to skip redundant sends. The poller clears it when
        /// a read fails, so the next set resends.
        /// </summary>
        DoubleEx currentTargetTemperature;

        EventSemaphore eventTerminate = new EventSemaphore(false);
        EventSemaphore eventMsgPumpTerminated = new EventSemaphore(false);
        EventSemaphore eventPollerTerminated = new EventSemaphore(false);
        /// <summary>
        /// Set just before the message loop starts, so Dispose knows idMsgPumpThread is ready.
        /// </summary>
        bool startedRunning;
        /// <summary>
        /// Read and written under syncRoot. The poller and the property accessors stop using the
        /// control once it is set.
        /// </summary>
        bool shouldTerminate;

        bool isPollerStarted;

        public event SingleDataEventHandler TemperatureRead;
        #endregion // data

        #region construction

        /// <summary>
        /// Only 9600 baud is accepted, mapped to control code 3; any other valid rate throws
        /// ArgumentException. The constructor returns before the control exists, because creation
        /// happens on the STA pump thread.
        /// </summary>
        public GrantBathControl(int comPort, IntEx baudrate) {
            this.comPort = comPort;
            if (baudrate.Valid) {
                ushort idBaudrate;
                int baudrateI = baudrate.Value;
                switch (baudrateI) {
                    case 9600:
                        idBaudrate = 3;
                        break;
                    default:
                        throw new ArgumentException("The given baudrate is not currently handled");
                }
                baudrateIntCode = idBaudrate;
            }

            msgPumpThread = new ThreadEx(CreateAndRunControl);
            msgPumpThread.Name = "GrantBathControl MessagePump";
            msgPumpThread.Thread.SetApartmentState(System.Threading.ApartmentState.STA);
            msgPumpThread.Start();
        }

        /// <summary>
        /// Creates the and run control.
        /// </summary>
        private void CreateAndRunControl() {
            try {
                idMsgPumpThread = (int)WinInterop.Kernel.GetCurrentThreadId();

                // The control is placed in a parent panel inside BeginInit/EndInit so it is sited
                // before its port settings are applied.
                System.Windows.Forms.Panel panel = new System.Windows.Forms.Panel();
                axBathControl = new AxBATHCONTROLLib.AxBathControl();
                ((System.ComponentModel.ISupportInitialize)(axBathControl)).BeginInit();
                panel.Controls.Add(axBathControl);
                ((System.ComponentModel.ISupportInitialize)(axBathControl)).EndInit();
                axBathControl.ComPort = (short)comPort;
                if (baudrateIntCode.Valid) {
                    axBathControl.BaudRate = baudrateIntCode.Value;
                }
                // The poller starts only after the control is configured, since it calls
                // GetTemperatures right away.
                ThreadEx pollerThread = new ThreadEx(RunPoller);
                pollerThread.Name = "GrantBathControl Poller";
                pollerThread.Start();

                isPollerStarted = true;
                using (syncRoot.Lock()) {
                    PreThermostatManager.AddPreThermostat(this);
                }
                // Application.Run blocks this thread until WM_QUIT arrives. The control and panel
                // are then disposed on the thread that created them.
                startedRunning = true;
                System.Windows.Forms.Application.Run();
                axBathControl.Dispose();
                panel.Dispose();
            } finally {
                // Signalled even if creation throws, so Dispose does not wait forever.
                eventMsgPumpTerminated.SetLasting();
            }
        }


        #endregion // construction

        #region IDisposable Members

        public void Dispose() {
            // Polls each second until the pump has either started or ended, so the thread id below
            // is valid.
            while (!startedRunning && !eventMsgPumpTerminated.IsSet) {
                System.Threading.Thread.Sleep(1000);
            }

            // The flag is set under the same lock the poller and accessors take, so none of them
            // touches the control afterward.
            using (syncRoot.Lock()) {
                PreThermostatManager.RemovePreThermostat(this);
                shouldTerminate = true;
            }
            // Wakes the poller from its one-second wait.
            eventTerminate.SetLasting();
            WinInterop.User.PostThreadMessage(idMsgPumpThread, WM_QUIT, 
                IntPtr.Zero, IntPtr.Zero);
            // Waits for the poller only if it was started, then for the pump thread.
            if (isPollerStarted) {
                eventPollerTerminated.@await();
            }
            eventMsgPumpTerminated.@await();
        }
        #endregion

        #region IPreThermostat Members

        internal static GaltaVan.LabAssistant.Util.TrackedMonitor StaticSyncRoot {
            get {
                return syncRoot;
            }
        }

        public bool IsConnected {
            get {
                return isConnected;
            }
        }

        public DoubleEx BathTemperature {
            get {
                DoubleEx ret;
                // Reads the control's ProbeTemperature directly under the lock; the poller is what
                // calls GetTemperatures.
                using (syncRoot.Lock()) {
                    if (shouldTerminate) {
                        throw new ObjectDisposedException("GrantBathControl");
                    }
                    ret = axBathControl.ProbeTemperature;
                }
                return ret;
            }
        }

        public DoubleEx TargetTemperature {
            get {
                DoubleEx ret;
                using (syncRoot.Lock()) {
                    if (shouldTerminate) {
                        throw new ObjectDisposedException("GrantBathControl");
                    }
                    // A failed query yields Undefined. A valid target refreshes the cache.
                    bool getTemperaturesSucceded = axBathControl.GetTemperatures();
                    if (!getTemperaturesSucceded) {
                        ret = DoubleEx.Undefined;
                    } else {
                        double targetTemperature = axBathControl.TargetTemperature;
                        if (targetTemperature.IsValid()) {
                            currentTargetTemperature = targetTemperature; 
                        }
                        ret = targetTemperature;
                    }
                }
                return ret;
            }
            set {
                // A cheap check without the lock, repeated under the lock because the poller may
                // have cleared the cache in between.
                if (currentTargetTemperature.Valid &&
                    currentTargetTemperature.Value == value) {
                    return;
                }
                using (syncRoot.Lock()) {
                    if (currentTargetTemperature.Valid &&
                        currentTargetTemperature.Value == value) {
                        
                        return;
                    }
                    if (shouldTerminate) {
                        throw new ObjectDisposedException("GrantBathControl");
                    }
                    // The control's property and the cache are updated before SendTemperatures
                    // pushes the values to the bath.
                    axBathControl.TargetTemperature = value.Value;
                    currentTargetTemperature = value;
                    axBathControl.SendTemperatures();
                }
            }
        }

        public PreThermostatAlarm AlarmState {
            // Reports no alarm in every state.
            get { return PreThermostatAlarm.None; }
        }

        public void Reset() {
        }

        #endregion // IPreThermostat Members

        #region helpers

        private void ReportTemperatures( AbsTime time, double probeTemp) {
            // The handler is copied to a local so an unsubscribe between the null check and the
            // call cannot break the call. It runs on the poller thread, outside the lock.
            SingleDataEventHandler handler = TemperatureRead;
            if (handler != null) {
                SingleDataEventArgs args =
                    new GaltaVan.LabAssistant.Util.SingleDataEventArgs(time, probeTemp);
                handler(this, args);
            }
        }

        /// <summary>
        /// Runs the poller.
        /// </summary>
        private void RunPoller() {
            // Each pass queries the control under the lock and timestamps a successful read.
            // Connection state and the event are handled outside the lock.
            try{ 
                while (!shouldTerminate) {
                    bool success;
                    AbsTime time = AbsTime.Undefined;
                    double probeTemperature = 0;
                    using (syncRoot.Lock()) {
                        // Re-checked under the lock because Dispose sets the flag while holding
                        // it.
                        if (shouldTerminate) {
                            break;
                        }
                        success = axBathControl.GetTemperatures();
                        if (success) {
                            time = AbsTime.Now;
                            probeTemperature = axBathControl.ProbeTemperature;
                        } else {
                            currentTargetTemperature = DoubleEx.Undefined;
                        }
                    }
                    // Connection state follows only the latest poll.
                    isConnected = success;
                    if (success) {
                        ReportTemperatures(time, probeTemperature);
                    }
                    // Waits up to one second between polls, ending sooner once Dispose sets
                    // eventTerminate.
                    eventTerminate.@await(1000);
                }
            } finally {
                eventPollerTerminated.SetLasting();
            }
        }
        #endregion
        #endregion // instance

        #region data

        /// <summary>
        /// Taken from PreThermostatManager, so one monitor guards manager registration and every
        /// instance's use of its control.
        /// </summary>
        static readonly Util.TrackedMonitor syncRoot = PreThermostatManager.StaticSyncRoot;
        #endregion // data
    }
}
