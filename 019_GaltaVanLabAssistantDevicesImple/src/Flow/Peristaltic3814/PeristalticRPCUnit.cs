/*
 * Adapts a PeristalticRPC proxy to IPeristalticUnit. Setters narrow doubles to float and forward
 * them to the matching RPC method. Device callbacks come back through a private Listener and are
 * turned into timed events for the Multicaster. Open registers that Listener and enables all
 * reports. Listener registration is serialized on syncRoot, and the proxy's ConnectionFailed is
 * re-raised as CommunicationFailed.
 */
using System;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Util;
using GaltaVan.Util;
using GaltaVan.Util.Event;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow.Peristaltic3814 {
  internal sealed class PeristalticRPCUnit : IPeristalticUnit {
    private readonly PeristalticRPC peristalticRPC;
    private readonly Listener listener;
    private readonly Multicaster multicaster = new Multicaster();

    /// <summary>
    /// The ConnectionFailed subscription is made here, so failures are forwarded even before Open
    /// is called.
    /// </summary>
    internal PeristalticRPCUnit(PeristalticRPC peristalticRPC) {
      this.peristalticRPC = peristalticRPC;
      listener = new Listener(this);
      peristalticRPC.ConnectionFailed += new EventHandler(peristalticRPC_ConnectionFailed);
    }

    #region IPeristalticUnit Members

    public void Open() {
      // An RPCException from either call reaches the caller, so no device is started for a unit
      // whose listener or reports could not be set up.
      peristalticRPC.addListener(listener);
      peristalticRPC.setReportEnable("all", true);
    }

    public event EventHandler CommunicationFailed;
    private TrackedMonitor syncRoot = new TrackedMonitor();
    public TrackedMonitor SyncRoot => syncRoot;

    /// <summary>
    /// This unit reports 0 as its version.
    /// </summary>
    public int Version => 0;

    /// <summary>
    /// getExtensiveRPCInfo is called on every read; the slot is not cached.
    /// </summary>
    public int ModuleNumber => peristalticRPC.getExtensiveRPCInfo().slot;

    #endregion IPeristalticUnit Members

    /// <summary>
    /// RH goes to the proxy as a float, unscaled, unlike MassFlowUnit's integer thousandths.
    /// </summary>
    public void SetRH(double rh) => peristalticRPC.setRH((float)rh);

    /// <summary>
    /// No rounding, minimum time or swapping of a falling ramp happens here; all three values pass
    /// through as floats.
    /// </summary>
    public void StartRHRamp(double start, double end, double duration) => peristalticRPC.startRHRamp((float)start, (float)end, (float)duration);

    public void StopRHRamp() => peristalticRPC.stopRHRamp();

    public void SetTotalMassflow(double totalMassflow) => peristalticRPC.setTotalFlow((float)totalMassflow);

    public void SetMassflowOutput(int ch, double daOutput) {}

    /// <summary>
    /// The three indices are forwarded unchanged; SetAliteaConfig below is the two-index form.
    /// </summary>
    public void SetReferencedAliteaConfig(int indexAliteaDry, int indexAliteaSaturated, int indexAliteaReference) => peristalticRPC.setReferencedAliteaConfig(indexAliteaDry, indexAliteaSaturated, indexAliteaReference);

    public void SetAliteaConfig(int indexAliteaDry, int indexAliteaSaturated) => peristalticRPC.setAliteaConfig(indexAliteaDry, indexAliteaSaturated);

    public void SetReferenceAliteaRatio(double ratio) => peristalticRPC.setAliteaReferenceRatio((float)ratio);

    public void SetExplicitAliteaFlow(int index, double voltageOutput) => peristalticRPC.setAliteaOutput(index, (float)voltageOutput);

    public void SetAliteaInhibit(int index, bool inhibit) => peristalticRPC.setAliteaInhibit(index, inhibit);

    /// <summary>
    /// Called only from the private Listener; the float from the proxy is widened to double on the
    /// way in.
    /// </summary>
    private void ReportRH(double time, double RH) => multicaster.callListeners(new RHEvent(time, RH));

    private void ReportRampState(double time, double timeLeft) => multicaster.callListeners(new RampStateEvent(time, timeLeft));

    private void ReportRampEnded(double time, double finalRH) => multicaster.callListeners(new RampEndedEvent(time, finalRH));

    /// <summary>
    /// Adding and removing listeners take syncRoot, the same monitor exposed through SyncRoot.
    /// </summary>
    public void AddListener(IFlowUnitListener listener) {
      using (syncRoot.Lock()) {
        multicaster.addListener(listener);
      }
    }

    public void RemoveListener(IFlowUnitListener listener) {
      using (syncRoot.Lock()) {
        multicaster.removeListener(listener);
      }
    }

    public void AddListener(ImmediateListener listener) {
      using (syncRoot.Lock()) {
        multicaster.addListener(listener);
      }
    }

    public void RemoveListener(ImmediateListener listener) {
      using (syncRoot.Lock()) {
        multicaster.removeListener(listener);
      }
    }

    #region Private Instance Methods

    /// <summary>
    /// Subscribers see this unit as sender and empty args, not the proxy's original arguments.
    /// </summary>
    private void peristalticRPC_ConnectionFailed(object sender, EventArgs e) => CommunicationFailed?.Invoke(this, EventArgs.Empty);

    #endregion

    #region Sub Types

    /// <summary>
    /// Receives the proxy's callbacks and forwards each one to the matching Report method of its
    /// owner.
    /// </summary>
    private sealed class Listener : PeristalticListener {
      private readonly PeristalticRPCUnit owner;

      internal Listener(PeristalticRPCUnit owner) {
        this.owner = owner;
      }

      public void onRH(double time, float rh) => owner.ReportRH(time, rh);

      public void onRampData(double time, float timeLeft) => owner.ReportRampState(time, timeLeft);

      public void onRampEnded(double time, float finalRH) => owner.ReportRampEnded(time, finalRH);
    }

    /// <summary>
    /// Dispatches on the event's runtime type to the matching IFlowUnitListener callback. This unit
    /// has no temperature event, so only RH and ramp notifications are delivered.
    /// </summary>
    private sealed class Multicaster : EventMulticaster {
      protected override object callListener(IEventListener listener, object e) {
        var l = (IFlowUnitListener)listener;

        if (e is RHEvent) {
          l.OnRH(((RHEvent)e).time, ((RHEvent)e).rh);
        }
        if (e is RampStateEvent) {
          l.OnRampState(((RampStateEvent)e).time, ((RampStateEvent)e).timeLeft);
        }
        if (e is RampEndedEvent) {
          l.OnRampEnded(((RampEndedEvent)e).time, ((RampEndedEvent)e).finalRH);
        }

        return null;
      }

      internal void callListeners(object e) => base.callListeners(e);
    }

    /// <summary>
    /// Base for the event payloads, holding the time supplied by the proxy callback.
    /// </summary>
    private class TimedEvent {
      internal double time;

      protected TimedEvent(double time) {
        this.time = time;
      }
    }

    private sealed class RHEvent : TimedEvent {
      internal double rh;

      internal RHEvent(double time, double rh): base(time) {
        this.rh = rh;
      }
    }

    private sealed class RampStateEvent : TimedEvent {
      internal double timeLeft;

      internal RampStateEvent(double time, double timeLeft): base(time) {
        this.timeLeft = timeLeft;
      }
    }

    private sealed class RampEndedEvent : TimedEvent {
      internal double finalRH;

      internal RampEndedEvent(double time, double finalRH): base(time) {
        this.finalRH = finalRH;
      }
    }
    #endregion
  }
}
