/*
 * Wraps a mass-flow RPC connection as a flow unit. Commands such as mode, RH, ramp, massflow and
 * temperature settings go straight to the RPC object, with their doubles narrowed to float. Device
 * reports travel the other way. After Open registers the inner Listener and enables all reports,
 * each RPC callback reaches a private Report method. That method packs the values into a small
 * timed event object and hands it to the Multicaster, which unpacks it for the registered
 * listeners. Listener registration is guarded by the TrackedMonitor exposed as SyncRoot. A
 * connection failure on the RPC side is raised again as CommunicationFailed, with this unit as
 * sender.
 */
using System;
using System.Threading;
using GaltaVan.Util;
using GaltaVan.Util.Event;
using GaltaVan;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Devices.Com.Rpc;


namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow.MassFlow3811
{
	internal sealed class MassFlowRPCUnit : IMassFlowUnit, IFlowUnit, IHeatedUnit, IVaporPressureAwareUnit
	{
		/// <summary>
		/// RPC proxy that takes the commands and feeds reports back through the listener; it is set
		/// once by the constructor.
		/// </summary>
		private MassFlowRPC massFlowRPC;
		/// <summary>
		/// Lock taken by the AddListener and RemoveListener overloads, and exposed to callers
		/// through SyncRoot.
		/// </summary>
		private TrackedMonitor syncRoot = new TrackedMonitor ();
		/// <summary>
		/// Created in the constructor but attached to the RPC object only by Open, so no report
		/// reaches listeners before Open has run.
		/// </summary>
		private MassFlowRPCUnit.Listener listener;
		private MassFlowRPCUnit.Multicaster multicaster = new MassFlowRPCUnit.Multicaster ();

		/// <summary>
		/// Adapter from the RPC callback interface to the owner's private Report methods; the float
		/// arguments widen to double on the way.
		/// </summary>
		private class Listener : MassFlowListener
		{

			private MassFlowRPCUnit owner;

			internal Listener(MassFlowRPCUnit owner)
			{
				this.owner = owner;
			}
			public virtual void onTemperature(double time, float temperature)
			{
				owner.ReportTemperature(time, temperature);
			}


			public virtual void onRH(double time, float rh)
			{

				owner.ReportRH(time, rh);
			}


			public virtual void OnMeasuredFlow(double time, float flow1, float flow2)
			{

				owner.ReportMeasuredFlow(time, flow1, flow2);
			}

			public virtual void onRampData(double time, float timeLeft)
			{
				owner.ReportRampState(time, timeLeft);
			}

			public virtual void onRampEnded(double time, float finalRH)
			{
				owner.ReportRampEnded(time, finalRH);
			}
		}

		private class Multicaster : EventMulticaster
		{
			/// <summary>
			/// Receives one listener and one event. Each is-test is separate, so an event is
			/// delivered only through the branch that matches its concrete type, and the method
			/// returns null in every case.
			/// </summary>
			protected override System.Object callListener(IEventListener listener, System.Object e)
			{
				// Only listeners implementing IFlowUnitListener are dispatched to; one registered
				// through the ImmediateListener overload without it receives nothing here.
				IFlowUnitListener iListener = listener as IFlowUnitListener;
				if (iListener == null)
				{
					return null;
				}

				// Temperature events go only to listeners that also implement
				// IHeatedFlowUnitListener; plain flow listeners skip them without error.
				if (e is MassFlowRPCUnit.TemperatureEvent && iListener is IHeatedFlowUnitListener)
				{
					((IHeatedFlowUnitListener)iListener).OnTemperature(((TemperatureEvent)e).time, ((MassFlowRPCUnit.TemperatureEvent)e).temperature);
				}
				if (e is MassFlowRPCUnit.RHEvent)
				{
					iListener.OnRH(((MassFlowRPCUnit.RHEvent)e).time, ((MassFlowRPCUnit.RHEvent)e).rh);
				}
				if (e is MassFlowRPCUnit.RampStateEvent)
				{

					iListener.OnRampState(((MassFlowRPCUnit.RampStateEvent)e).time, ((MassFlowRPCUnit.RampStateEvent)e).timeLeft);
				}
				if (e is MassFlowRPCUnit.RampEndedEvent)
				{

					iListener.OnRampEnded(((MassFlowRPCUnit.RampEndedEvent)e).time, ((MassFlowRPCUnit.RampEndedEvent)e).finalRH);
				}
				if (e is MassFlowRPCUnit.MeasuredFlowEvent)
				{
					MassFlowRPCUnit.MeasuredFlowEvent mfe = (MassFlowRPCUnit.MeasuredFlowEvent)e;
					iListener.OnMeasuredFlow(mfe.time, mfe.Flow1, mfe.Flow2);
				}
				return null;
			}

			/// <summary>
			/// Lets the enclosing class start dispatch of an event through the base class's
			/// callListeners.
			/// </summary>
			internal void callListeners(object e)
			{
				base.callListeners(e);
			}
		}

		/// <summary>
		/// Common base for the event payloads, holding the timestamp passed in by the RPC callback.
		/// </summary>
		private class TimedEvent
		{
			internal double time;

			protected TimedEvent(double time)
			{
				this.time = time;
			}
		}

		/// <summary>
		/// Only the connection-failure handler is hooked here; data reports start flowing once Open
		/// has added the listener.
		/// </summary>
		internal MassFlowRPCUnit(MassFlowRPC massFlowRPC)
		{
			this.massFlowRPC = massFlowRPC;
			listener = new Listener(this);
			massFlowRPC.ConnectionFailed += massFlowRPC_ConnectionFailed;
		}

		public void Open()
		{
			try
			{
				massFlowRPC.addListener(listener);
				massFlowRPC.setReportEnable("all", true);
			}
			catch (RPCException)
			{
			}
		}

		private void massFlowRPC_ConnectionFailed(object sender, EventArgs e)
		{
			// Copying the delegate to a local keeps the null check and the call on the same
			// snapshot. A handler removed from another thread between the two cannot then cause a
			// null invocation.
			EventHandler handler = CommunicationFailed;
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}
		# region IFlowUnit Members

		public TrackedMonitor SyncRoot
		{
			get { return syncRoot; }
		}

		public int Version
		{
			get
			{
				// Each read of Version or ModuleNumber calls getExtensiveRPCInfo again; nothing is
				// cached here.
				ExtensiveRPCInfo info = massFlowRPC.getExtensiveRPCInfo();
				return info.version;
			}
		}

		public int ModuleNumber
		{
			get { return massFlowRPC.getExtensiveRPCInfo().slot; }
		}
		# endregion
		# region IMassFlowUnit Members
		/// Sets the device to flowswitch mode and select which alitea to let pass through
		/// param indexMassflow 	The alitea to let pass
		public void SetModeFlowswitch(int indexMassflow)
		{
			massFlowRPC.setModeFlowswitch(indexMassflow);
		}

		/// Sets the device to massflow mode and selects which aliteas to use
		/// param indexDryMassflow 	The alitea to represent dry
		/// param indexSaturatedMassflow 	The alitea to represent saturated
		public void SetModeMassflow(int indexDryMassflow, int indexSaturatedMassflow)
		{
			massFlowRPC.setModeMassflow(indexDryMassflow, indexSaturatedMassflow);
		}

		/// Directly sets the RH to produce (%)
		public void SetRH(double rh)
		{
			// The double is narrowed to float for the RPC call, so a value such as 0.1 reaches the
			// device only at float precision; the setters below do the same.
			massFlowRPC.setRH((float)rh);
		}

		/// Starts a ramp from start % to end % over duration seconds.
		public void StartRHRamp(double start, double end, double duration)
		{
			massFlowRPC.startRHRamp((float)start, (float)end, (float)duration);
		}

		/// Stop any ratio ramp and leave the RH as-is.
		public void StopRHRamp()
		{
			massFlowRPC.stopRHRamp();
		}

		/// Sets the vapor pressure to calculate rh from.
		public void SetVaporPressure(double vaporPressureOverP0)
		{
			massFlowRPC.setVaporPressure((float)vaporPressureOverP0);
		}

		/// Sets the total massflow through both channels
		public void SetTotalMassflow(double totalMassflow)
		{
			massFlowRPC.setTotalMassflow((float)totalMassflow);
		}

		/// Sets the flowswitch interval
		public void SetFlowswitchInterval(double interval)
		{
			massFlowRPC.setFlowswitchInterval((float)interval);
		}
		#endregion
		# region IHeatedUnit Members
		public void SetTargetTemperature(double temperature)
		{
			massFlowRPC.setTargetTemperature((float)temperature);
		}

		public void SetTemperaturePID(double p, double i, double d)
		{
			massFlowRPC.setTemperaturePID((float)p, (float)i, (float)d);
		}
		# endregion

		# region IMassFlowUnit Members


		public void SetMassflowOutput(int ch, double daOutput)
		{
			massFlowRPC.setMassflowOutput(ch, (float)daOutput);
		}

		# endregion





		# region Reporter methods from here on


		/// <summary>
		/// The Report methods run on the thread of the RPC callback and do not take syncRoot; only
		/// listener registration is locked.
		/// </summary>
		private void ReportTemperature(double time, double temperature)
		{
			multicaster.callListeners(new TemperatureEvent(time, temperature));
		}

		private void ReportRH(double time, double RH)
		{
			multicaster.callListeners(new RHEvent(time, RH));
		}

		private void ReportMeasuredFlow(double time, double flow1, double flow2)
		{
			multicaster.callListeners(new MeasuredFlowEvent(time, flow1, flow2));
		}

		private void ReportRampState(double time, double timeLeft)
		{
			multicaster.callListeners(new RampStateEvent(time, timeLeft));
		}

		private void ReportRampEnded(double time, double finalRH)
		{
			multicaster.callListeners(new RampEndedEvent(time, finalRH));
		}

		# endregion

		private class TemperatureEvent : TimedEvent
		{
			internal double temperature;

			internal TemperatureEvent(double time, double temperature)
				: base(time)
			{
				this.temperature = temperature;
			}
		}

		private class RHEvent : TimedEvent
		{
			internal double rh;

			internal RHEvent(double time, double rh)
				: base(time)
			{
				this.rh = rh;
			}
		}

		private class MeasuredFlowEvent : TimedEvent
		{
			internal readonly double Flow1;
			internal readonly double Flow2;

			internal MeasuredFlowEvent(double time, double flow1, double flow2)
				: base(time)
			{
				Flow1 = flow1;
				Flow2 = flow2;
			}
		}

		private class RampStateEvent : TimedEvent
		{
			internal double timeLeft;

			internal RampStateEvent(double time, double timeLeft)
				: base(time)
			{
				this.timeLeft = timeLeft;
			}
		}

		private class RampEndedEvent : TimedEvent
		{
			internal double finalRH;

			internal RampEndedEvent(double time, double finalRH)
				: base(time)
			{
				this.finalRH = finalRH;
			}
		}


		#region IFlowUnit Members

		/// <summary>
		/// Registration goes through syncRoot, so it cannot interleave with other code that holds
		/// the same monitor through SyncRoot.
		/// </summary>
		public void AddListener(IFlowUnitListener listener)
		{
			using (TrackedMonitorLock tmLock = syncRoot.Lock())
			{
				multicaster.addListener(listener);
			}
		}

		public void RemoveListener(IFlowUnitListener listener)
		{
			using (TrackedMonitorLock tmLock = syncRoot.Lock())
			{
				multicaster.removeListener(listener);
			}
		}

		#endregion
		#region IEventProvider Members

		public event EventHandler CommunicationFailed;

		/// <summary>
		/// Shares the same multicaster and lock as the IFlowUnitListener overloads above.
		/// </summary>
		public void AddListener(ImmediateListener listener)
		{
			using (TrackedMonitorLock tmLock = syncRoot.Lock())
			{
				multicaster.addListener(listener);
			}
		}

		public void RemoveListener(ImmediateListener listener)
		{
			using (TrackedMonitorLock tmLock = syncRoot.Lock())
			{
				multicaster.removeListener(listener);
			}
		}

		#endregion
	}
}
