using System;
using System.Collections.Generic;

using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Pumps;
using GaltaVan.Diagnostics;
using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.LundPump
{
    /// <summary>
    /// Base client model for the Lund syringe pump; it exposes pump and stirrer commands and raises
    /// limit, position, action and dispense events through the protected dispatchers.
    /// </summary>
    public abstract class LundPumpDevice : ServedDevice
    {
        #region Variables
        private DataSet pumpData;
        #endregion

        #region Constructor
        protected LundPumpDevice(IServerDeviceBase serverDevice, DataSet pumpData) : base( serverDevice )
        {
            this.pumpData = pumpData;
        }
        #endregion

        #region Properties
        protected DataSet PumpData
        {
            get { return pumpData; }
        }

        protected override DataSet PublicData
        {
            // PublicData is the "histories" subset, while HasValue and GetValue below use paths
            // from the root of the pump data set.
            get { return pumpData.getDataSet("histories"); }
        }

        public override string IdDeviceType
        {
            // The type id is the full name of this abstract base, so every subclass reports the
            // same device type.
            get { return typeof( LundPumpDevice ).ToString(); }
        }

        public override DeviceCategory Category
        {
            get { return DeviceCategory.Accessory; }
        }

        public override CalibrationState CalibrationState
        {
            // The pump always reports itself as calibrated, so no calibration step is expected for
            // it.
            get { return CalibrationState.Calibrated; }
        }
        #endregion

        #region Events
        public PumpPositionEventHandlerCollection UpperLimitReached
        {
            get { return upperLimitReached.Collection; }
        }

        public PumpPositionEventHandlerCollection LowerLimitReached
        {
            get { return lowerLimitReached.Collection; }
        }

        public TimedPumpPositionEventHandlerCollection PositionReport
        {
            get { return positionReport.Collection; }
        }

        public EventHandlerCollection ButtonPressed
        {
            get { return buttonPressed.Collection; }
        }

        public PumpActionEventHandlerCollection ActionStarted
        {
            get { return actionStarted.Collection; }
        }

        public PumpActionEventHandlerCollection ActionStopped
        {
            get { return actionStopped.Collection; }
        }

	    public TimedPumpVolumeEventHandlerCollection DispenseStarted
        {
            get { return dispenseStarted.Collection; }
        }

	    public TimedPumpVolumeEventHandlerCollection DispenseEnded
        {
            get { return dispenseEnded.Collection; }
        }

        public AbsTimeEventHandlerCollection DispenseFailed
        {
            get { return dispenseFailed.Collection; }
        }

        /// <summary>
        /// Each dispatcher is created with synchronous invoke turned off, as the parameterless
        /// constructors pass false.
        /// </summary>
        protected PumpPositionEventDispatcher upperLimitReached = new PumpPositionEventDispatcher();
        protected PumpPositionEventDispatcher lowerLimitReached = new PumpPositionEventDispatcher();
        protected TimedPumpPositionEventDispatcher positionReport = new TimedPumpPositionEventDispatcher();
        protected EventDispatcher buttonPressed = new EventDispatcher();
        protected PumpActionEventDispatcher actionStarted = new PumpActionEventDispatcher();
        protected PumpActionEventDispatcher actionStopped = new PumpActionEventDispatcher();
        protected TimedPumpVolumeEventDispatcher dispenseStarted = new TimedPumpVolumeEventDispatcher();
        protected TimedPumpVolumeEventDispatcher dispenseEnded = new TimedPumpVolumeEventDispatcher();
        protected AbsTimeEventDispatcher dispenseFailed = new AbsTimeEventDispatcher();
        #endregion

        #region Actions
        /// <summary>Get the current action</summary>
        /// <returns>The current action.</returns>
        public abstract LundPumpAction GetCurrentAction();

        /// <summary>Convert a volume to steps using the current syringe volume</summary>
        /// <param name="injVol">The volume.</param>
        /// <returns>The number of steps corresponsing to the volume.</returns>
        public abstract int VolumeToSteps(double injVol);

        /// <summary>Convert a number of steps to a volume using the current syringe volume</summary>
        /// <param name="steps">The number of steps</param>
        /// <returns>The corresponding volume</returns>
        public abstract double StepsToVolume(int steps);

        /// <summary>Get/set thread pitch.</summary>
        /// <exception cref="GaltaVan.LabAssistant.DeviceException">If the unit is no longer connected.</exception>
        public abstract double ThreadPitch
        {
            get;
            set;
        }

        /// <summary>Info about whether the thread pitch can be set.</summary>
        /// <exception cref="GaltaVan.LabAssistant.DeviceException">If the unit is no longer connected.</exception>
        public abstract bool CanSetThreadPitch
        {
            get;
        }

        /// <summary>Start dispensing a volume</summary>
        /// <param name="volume">The volume.</param>
        /// <param name="duration">The duration.</param>
        /// <exception cref="System.ArgumentException">If the either <code>volume</code> or <code>duration</code> is negative.</exception>
        /// <exception cref="GaltaVan.LabAssistant.Device.DeviceStateException">If the device is not available for this client.</exception>
        /// <exception cref="GaltaVan.LabAssistant.DeviceException">If the unit is no longer connected.</exception>
        public abstract void Dispense(double volume, double duration);

        /// <summary>Stop dispensing or regulating</summary>
        /// <exception cref="GaltaVan.LabAssistant.Device.DeviceStateException">If the device is not available for this client.</exception>
        /// <exception cref="GaltaVan.LabAssistant.DeviceException">If the unit is no longer connected.</exception>
        public abstract void Stop();

        /// <summary>Calculate the exact value of a volume</summary>
        /// <param name="volume">The volume.</param>
        /// <returns>The exact value.</returns>
        public abstract double CalculateExactDispenseVolume(double volume);

        /// <summary>Calculate the exact new duration based on remaining volume</summary>
        /// <param name="volume">The remaining volume.</param>
        /// <param name="duration">The new duration.</param>
        public abstract double CalculateExactDispenseDuration(double volume, double duration);

        /// <summary>Start FastForward</summary>
        /// <exception cref="GaltaVan.LabAssistant.Device.DeviceStateException">If the device is not available for this client.</exception>
        /// <exception cref="GaltaVan.LabAssistant.DeviceException">If the unit is no longer connected.</exception>
        public abstract void FastForward();

        /// <summary>Start FastBackward.</summary>
        /// <exception cref="GaltaVan.LabAssistant.Device.DeviceStateException">If the device is not available for this client.</exception>
        /// <exception cref="GaltaVan.LabAssistant.DeviceException">If the unit is no longer connected.</exception>
        public abstract void FastBackward();

        /// <summary>Toggle FastForward</summary>
        /// <exception cref="GaltaVan.LabAssistant.Device.DeviceStateException">If the device is not available for this client.</exception>
        /// <exception cref="GaltaVan.LabAssistant.DeviceException">If the unit is no longer connected.</exception>
        public abstract void ToggleFastForward();

        /// <summary>Toggle FastBackward</summary>
        /// <exception cref="GaltaVan.LabAssistant.Device.DeviceStateException">If the device is not available for this client.</exception>
        /// <exception cref="GaltaVan.LabAssistant.DeviceException">If the unit is no longer connected.</exception>
        public abstract void ToggleFastBackward();

        /// <summary>Start SlowForward</summary>
        /// <exception cref="GaltaVan.LabAssistant.Device.DeviceStateException">If the device is not available for this client.</exception>
        /// <exception cref="GaltaVan.LabAssistant.DeviceException">If the unit is no longer connected.</exception>
        public abstract void SlowForward();

        /// <summary>Start SlowBackward.</summary>
        /// <exception cref="GaltaVan.LabAssistant.Device.DeviceStateException">If the device is not available for this client.</exception>
        /// <exception cref="GaltaVan.LabAssistant.DeviceException">If the unit is no longer connected.</exception>
        public abstract void SlowBackward();

        /// <summary>Toggle SlowForward</summary>
        /// <exception cref="GaltaVan.LabAssistant.Device.DeviceStateException">If the device is not available for this client.</exception>
        /// <exception cref="GaltaVan.LabAssistant.DeviceException">If the unit is no longer connected.</exception>
        public abstract void ToggleSlowForward();

        /// <summary>Toggle SlowBackward</summary>
        /// <exception cref="GaltaVan.LabAssistant.Device.DeviceStateException">If the device is not available for this client.</exception>
        /// <exception cref="GaltaVan.LabAssistant.DeviceException">If the unit is no longer connected.</exception>
        public abstract void ToggleSlowBackward();
        #endregion

        #region Other

        /// <summary>Get the version of the pump</summary>
        public abstract int GetVersion();

        /// <summary>Set syringe volume</summary>
        /// <exception cref="GaltaVan.LabAssistant.Device.DeviceStateException">If the device is not available for this client.</exception>
        /// <exception cref="GaltaVan.LabAssistant.DeviceException">If the unit is no longer connected.</exception>
        public abstract void SetSyringeVolume(double volume);

        /// <summary>Set syringe length</summary>
        /// <exception cref="GaltaVan.LabAssistant.Device.DeviceStateException">If the device is not available for this client.</exception>
        /// <exception cref="GaltaVan.LabAssistant.DeviceException">If the unit is no longer connected.</exception>
        public abstract void SetSyringeLength(double length);

        /// <summary>Get whether the device supports stirrers.</summary>
        public abstract bool HasStirrers
        {
            get;
        }

	    /// <summary>Get/set approximate max stirrer rate</summary>
        /// <exception cref="GaltaVan.LabAssistant.DeviceException">If the unit is no longer connected.</exception>
        public abstract double ApproxMaxStirrerRate
        {
            get;
            set;
        }

	    /// <summary>Get/set stirrer pulses per revolution</summary>
        /// <exception cref="GaltaVan.LabAssistant.DeviceException">If the unit is no longer connected.</exception>
        public abstract int StirrerPulsesPerRev
        {
            get;
            set;
        }

	    /// <summary>Get stirrer regulation preference</summary>
        /// <param name="indexStirrer">The index of the stirrer.</param>
        /// <returns>True if the stirrer will be regulated, otherwise false.</returns>
        public abstract bool GetStirrerRegulationPreference(int indexStirrer);
	
	    /// <summary>Set stirrer regulation preference</summary>
	    /// <param name="indexStirrer">The index of the stirrer.</param>
        /// <param name="regulated">True to regulate the rate up to a specified maximum rate, otherwise false.</param>
	    public abstract void SetStirrerRegulationPreference(int indexStirrer, bool regulated);

        /// <summary>Set stirrer rate (using stirrer default regulation setting)</summary>
        /// <param name="indexStirrer">The index of the stirrer.</param>
        /// <param name="rate">The the stirrer rate.</param>
        public abstract void SetStirrerRate(int indexStirrer, double rate);

	    /// <summary>Set stirrer rate</summary>
        /// <param name="indexStirrer">The index of the stirrer.</param>
        /// <param name="rate">The the stirrer rate (RPM)</param>
        /// <param name="regulated">True to regulate the rate up to a specified maximum rate, otherwise false.</param>
        public abstract void SetStirrerRate(int indexStirrer, double rate, bool regulated);

        #endregion

        #region UtilityMethods
        public bool HasValue(string path)
        {
            return pumpData.exists(path);
        }

        public Value GetValue( string path )
        {
            return pumpData.getValue(path);
        }
        #endregion
    }

    #region EventArgs
    [Serializable()]
    public class PumpPositionEventArgs : EventArgs
    {
        private int position;

        public PumpPositionEventArgs( int position )
        {
            this.position = position;
        }

        public int Position
        {
            get { return position; }
        }
    }

    /// <summary>
    /// Dispatches pump position events to local handlers and then to remote ones; the same pattern
    /// is repeated for each event args type below.
    /// </summary>
    public sealed class PumpPositionEventDispatcher : DelegateDispatcher
    {
        public PumpPositionEventDispatcher() : base( false ) {}
        public PumpPositionEventDispatcher( bool allowSynchronous ) : base( allowSynchronous ) {}

        private PumpPositionEventHandlerCollection collection;

        public PumpPositionEventHandlerCollection Collection
        {
            get
            {
                // The lock makes the lazy creation happen once, so all subscribers share one
                // collection even when threads race on the first access.
                lock (this)
                {
                    if (collection == null) collection = new PumpPositionEventHandlerCollection(this);
                    return collection;
                }
            }
        }


        #region Invoke

        /// <summary>Invokes all subscribing listeners of the event.</summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event args.</param>
        public void Invoke(object sender, PumpPositionEventArgs e)
        {
            // Local handlers run on the calling thread before any remote handler is invoked, so a
            // throwing local handler stops the remote dispatch.
            PumpPositionEventHandler handler = (PumpPositionEventHandler)LocalHandlers;
            if (handler != null) handler(sender, e);

            if (HasRemoteHandlers) InvokeRemoteHandlers(new object[] { sender, e });
        }

        protected override IAsyncResult DoBeginInvoke(Delegate d, object[] args, AsyncCallback ac, object state)
        {
            // args must hold the sender at index 0 and the event args at index 1, as Invoke passes
            // them to the remote handlers.
            return ((PumpPositionEventHandler)d).BeginInvoke(args[0], (PumpPositionEventArgs)args[1], ac, state);
        }

        protected override void DoEndInvoke(Delegate d, IAsyncResult ar)
        {
            ((PumpPositionEventHandler)d).EndInvoke(ar);
        }
        #endregion
    }

    /// <summary>
    /// Handler collection for pump position events; Add and AddMainThread pass true to the base,
    /// and AddMainThread can marshal calls to the main thread through SyncInvoke.
    /// </summary>
    [Serializable()]
    public sealed class PumpPositionEventHandlerCollection : DelegateCollection
    {
        internal PumpPositionEventHandlerCollection(PumpPositionEventDispatcher dispatcher) : base(dispatcher) { }

        private sealed class Wrapper : DelegateCollection.Wrapper
        {
            internal Wrapper()
            {
                InternalHandler = new PumpPositionEventHandler(this.InternalEventInvoked);
            }

            /// <summary>Internal handler that is registered with the event sender. Will forward the call</summary>
            /// <param name="source">The event source.</param>
            /// <param name="e">The event args.</param>
            public void InternalEventInvoked(object source, PumpPositionEventArgs e)
            {
                // When called off the target thread, the call is sent back through SyncInvoke into
                // InternalHandler and runs again on the right thread, where InvokeRequired is
                // false and the handler is reached.
                if (SyncInvoke != null && SyncInvoke.InvokeRequired)
                {
                    // The asynchronous path does not wait for the handler, so any exception it
                    // throws does not reach the event source.
                    if (Asynchronous)
                        SyncInvoke.BeginInvoke(InternalHandler, new object[] { source, e });
                    else
                        SyncInvoke.Invoke(InternalHandler, new object[] { source, e });
                    // The return keeps the handler from also running on the wrong thread after the
                    // marshalled call.
                    return;
                }

                // DestHandler is read once into a local, so a handler removed at the same moment
                // cannot turn it null between the check and the call.
                PumpPositionEventHandler destHandler = (PumpPositionEventHandler)DestHandler;
                if (destHandler != null) destHandler(source, e);
            }
        }


        protected override DelegateCollection.Wrapper CreateWrapper()
        {
 	        return new Wrapper();
        }

        public void Add(PumpPositionEventHandler eventHandler)
        {
            base.Add(eventHandler, true);
        }

        public void AddMainThread(PumpPositionEventHandler eventHandler)
        {
            base.AddMainThread(eventHandler, true);
        }

        public void Remove(PumpPositionEventHandler eventHandler)
        {
            base.Remove(eventHandler);
        }
    }

    [Serializable()]
    public class TimedPumpPositionEventArgs : EventArgs
    {
        private int position;
        private AbsTime time;

        public TimedPumpPositionEventArgs( int position, AbsTime time )
        {
            this.position = position;
            this.time = time;
        }

        public int Position
        {
            get { return position; }
        }

        public AbsTime Time
        {
            get { return time; }
        }
    }

    /// <summary>
    /// Same dispatch pattern as PumpPositionEventDispatcher, for position reports that carry a
    /// timestamp.
    /// </summary>
    public sealed class TimedPumpPositionEventDispatcher : DelegateDispatcher
    {
        public TimedPumpPositionEventDispatcher() : base( false ) {}
        public TimedPumpPositionEventDispatcher( bool allowSynchronous ) : base( allowSynchronous ) {}

        private TimedPumpPositionEventHandlerCollection collection;

        public TimedPumpPositionEventHandlerCollection Collection
        {
            get
            {
                // The lock makes the lazy creation happen once, so every subscriber gets the same
                // collection.
                lock (this)
                {
                    if (collection == null) collection = new TimedPumpPositionEventHandlerCollection(this);
                    return collection;
                }
            }
        }


        #region Invoke

        /// <summary>Invokes all subscribing listeners of the event.</summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event args.</param>
        public void Invoke(object sender, TimedPumpPositionEventArgs e)
        {
            TimedPumpPositionEventHandler handler = (TimedPumpPositionEventHandler)LocalHandlers;
            if (handler != null) handler(sender, e);

            if (HasRemoteHandlers) InvokeRemoteHandlers(new object[] { sender, e });
        }

        protected override IAsyncResult DoBeginInvoke(Delegate d, object[] args, AsyncCallback ac, object state)
        {
            return ((TimedPumpPositionEventHandler)d).BeginInvoke(args[0], (TimedPumpPositionEventArgs)args[1], ac, state);
        }

        protected override void DoEndInvoke(Delegate d, IAsyncResult ar)
        {
            ((TimedPumpPositionEventHandler)d).EndInvoke(ar);
        }
        #endregion
    }

    /// <summary>
    /// Same marshalling wrapper as PumpPositionEventHandlerCollection, for timed position events.
    /// </summary>
    [Serializable()]
    public sealed class TimedPumpPositionEventHandlerCollection : DelegateCollection
    {
        internal TimedPumpPositionEventHandlerCollection(TimedPumpPositionEventDispatcher dispatcher) : base(dispatcher) { }

        private sealed class Wrapper : DelegateCollection.Wrapper
        {
            internal Wrapper()
            {
                InternalHandler = new TimedPumpPositionEventHandler(this.InternalEventInvoked);
            }

            /// <summary>Internal handler that is registered with the event sender. Will forward the call</summary>
            /// <param name="source">The event source.</param>
            /// <param name="e">The event args.</param>
            public void InternalEventInvoked(object source, TimedPumpPositionEventArgs e)
            {
                // Calls off the target thread are re-sent through SyncInvoke and return, so the
                // handler only ever runs on the sync thread.
                if (SyncInvoke != null && SyncInvoke.InvokeRequired)
                {
                    if (Asynchronous)
                        SyncInvoke.BeginInvoke(InternalHandler, new object[] { source, e });
                    else
                        SyncInvoke.Invoke(InternalHandler, new object[] { source, e });
                    return;
                }

                TimedPumpPositionEventHandler destHandler = (TimedPumpPositionEventHandler)DestHandler;
                if (destHandler != null) destHandler(source, e);
            }
        }


        protected override DelegateCollection.Wrapper CreateWrapper()
        {
 	        return new Wrapper();
        }

        public void Add(TimedPumpPositionEventHandler eventHandler)
        {
            base.Add(eventHandler, true);
        }

        public void AddMainThread(TimedPumpPositionEventHandler eventHandler)
        {
            base.AddMainThread(eventHandler, true);
        }

        public void Remove(TimedPumpPositionEventHandler eventHandler)
        {
            base.Remove(eventHandler);
        }
    }

    [Serializable()]
    public class PumpActionEventArgs : EventArgs
    {
        private LundPumpAction action;

        public PumpActionEventArgs( LundPumpAction action )
        {
            this.action = action;
        }

        public LundPumpAction Action
        {
            get { return action; }
        }
    }

    /// <summary>
    /// Same dispatch pattern, for action start and stop events carrying a LundPumpAction.
    /// </summary>
    public sealed class PumpActionEventDispatcher : DelegateDispatcher
    {
        public PumpActionEventDispatcher() : base( false ) {}
        public PumpActionEventDispatcher( bool allowSynchronous ) : base( allowSynchronous ) {}

        private PumpActionEventHandlerCollection collection;

        public PumpActionEventHandlerCollection Collection
        {
            get
            {
                // The lock makes the lazy creation happen once, so every subscriber gets the same
                // collection.
                lock (this)
                {
                    if (collection == null) collection = new PumpActionEventHandlerCollection(this);
                    return collection;
                }
            }
        }


        #region Invoke

        /// <summary>Invokes all subscribing listeners of the event.</summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event args.</param>
        public void Invoke(object sender, PumpActionEventArgs e)
        {
            PumpActionEventHandler handler = (PumpActionEventHandler)LocalHandlers;
            if (handler != null) handler(sender, e);

            if (HasRemoteHandlers) InvokeRemoteHandlers(new object[] { sender, e });
        }

        protected override IAsyncResult DoBeginInvoke(Delegate d, object[] args, AsyncCallback ac, object state)
        {
            return ((PumpActionEventHandler)d).BeginInvoke(args[0], (PumpActionEventArgs)args[1], ac, state);
        }

        protected override void DoEndInvoke(Delegate d, IAsyncResult ar)
        {
            ((PumpActionEventHandler)d).EndInvoke(ar);
        }
        #endregion
    }

    /// <summary>
    /// Same marshalling wrapper as PumpPositionEventHandlerCollection, for pump action events.
    /// </summary>
    [Serializable()]
    public sealed class PumpActionEventHandlerCollection : DelegateCollection
    {
        internal PumpActionEventHandlerCollection(PumpActionEventDispatcher dispatcher) : base(dispatcher) { }

        private sealed class Wrapper : DelegateCollection.Wrapper
        {
            internal Wrapper()
            {
                InternalHandler = new PumpActionEventHandler(this.InternalEventInvoked);
            }

            /// <summary>Internal handler that is registered with the event sender. Will forward the call</summary>
            /// <param name="source">The event source.</param>
            /// <param name="e">The event args.</param>
            public void InternalEventInvoked(object source, PumpActionEventArgs e)
            {
                // Calls off the target thread are re-sent through SyncInvoke and return, so the
                // handler only ever runs on the sync thread.
                if (SyncInvoke != null && SyncInvoke.InvokeRequired)
                {
                    if (Asynchronous)
                        SyncInvoke.BeginInvoke(InternalHandler, new object[] { source, e });
                    else
                        SyncInvoke.Invoke(InternalHandler, new object[] { source, e });
                    return;
                }

                PumpActionEventHandler destHandler = (PumpActionEventHandler)DestHandler;
                if (destHandler != null) destHandler(source, e);
            }
        }


        protected override DelegateCollection.Wrapper CreateWrapper()
        {
 	        return new Wrapper();
        }

        public void Add(PumpActionEventHandler eventHandler)
        {
            base.Add(eventHandler, true);
        }

        public void AddMainThread(PumpActionEventHandler eventHandler)
        {
            base.AddMainThread(eventHandler, true);
        }

        public void Remove(PumpActionEventHandler eventHandler)
        {
            base.Remove(eventHandler);
        }
    }

    /// <summary>
    /// Volume and duration of a dispense, serializable so they can be sent with remote events.
    /// </summary>
    [Serializable()]
    public class PumpVolumeEventArgs : EventArgs
    {
        private double volume;
        private double duration;

        public PumpVolumeEventArgs( double volume, double duration )
        {
            this.volume = volume;
            this.duration = duration;
        }

        public double Volume
        {
            get { return volume; }
        }

        public double Duration
        {
            get { return duration; }
        }
    }
    #endregion

}
