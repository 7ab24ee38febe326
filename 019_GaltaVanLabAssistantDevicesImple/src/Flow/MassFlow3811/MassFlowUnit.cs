/*
 * Drives a mass-flow humidity unit over a ReceiverSocket with single-character primitive commands,
 * and turns the unit's integer replies into timed events for registered listeners. Setters scale
 * doubles to integers before sending: RH is multiplied by 1000 and temperature by 10. Replies are
 * divided by the same factors in processIntegerCommand, wrapped in private event objects and
 * handed to the shared Multicaster. The Multicaster casts each listener and calls the matching
 * callback. Listener registration is serialized on SyncRoot, and the base class's
 * CommunicationFailed is re-raised with this unit as sender.
 */
using System;
using GaltaVan.Com.Socket;
using GaltaVan.LabAssistant.Util;
using GaltaVan.Util;
using GaltaVan.Util.Event;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow.MassFlow3811 {
  internal sealed class MassFlowUnit : AccBoxUnit, IMassFlowUnit {

    /// <summary>
    /// Subscribing here means a base communication failure reaches this unit's own
    /// CommunicationFailed subscribers from construction onward.
    /// </summary>
    internal MassFlowUnit(ReceiverSocket receiver, int identifier, int version): base(receiver, identifier, version) {
      base.CommunicationFailed += new EventHandler(base_CommunicationFailed);
    }


    #region IMassFlowUnit Members

    /// <summary>
    /// The link is opened before initialize runs, so the startup commands go out on the opened
    /// connection.
    /// </summary>
    public void Open() {
      open();
      initialize();
    }

    /// <summary>
    /// The unit answers the 'A' and 'Q' requests later; those replies arrive through
    /// processIntegerCommand as the first RH and temperature events.
    /// </summary>
    public override void initialize() {
      base.initialize();
      sendPrimitiveCommand('&');

      sendPrimitiveCommand('C', 1);
      // Report current RH
      sendPrimitiveCommand('A');
      // Report current temperature
      sendPrimitiveCommand('Q');
    }

    public event EventHandler CommunicationFailed = null;

    public int ModuleNumber => Identifier;

    #endregion IMassFlowUnit Members

    /// <summary>
    /// Flowswitch mode is 'M' with 0; SetModeMassflow below selects the other mode with 'M' and 1.
    /// </summary>
    public void SetModeFlowswitch(int indexMassflow) => sendPrimitiveCommand('M', 0);

    public void SetModeMassflow(int indexDryMassflow, int indexSaturatedMassflow) => sendPrimitiveCommand('M', 1);

    /// <summary>
    /// First sends the same bare 'A' request initialize uses, then 'A' with the scaled target. For
    /// example, rh 0.455 is sent as 455.
    /// </summary>
    public void SetRH(double rh) {
      sendPrimitiveCommand('A');
      sendPrimitiveCommand('A', (int)Math.Round((rh * 1000.0)));
    }

    public void StartRHRamp(double start, double end, double duration) {
      // The duration is divided by 60 and rounded, with a floor of 2. For example, 600 gives 10
      // and 30 gives 2. Math.Round rounds halves to even, so 150 gives 2 as well.
      int time = Math.Max((int)Math.Round((duration / 60.0)), 2);
      // For versions 0x201 through 0x204, a falling ramp is sent as a rising one with a negative
      // time. For example, start 0.8, end 0.2 and duration 600 become S 200, E 800 and D -10.
      // Other versions get start and end as given.
      if (Version >= 0x201 && Version <= 0x204) {
        if (end < start) {
          double dTemp = end;
          end = start;
          start = dTemp;
          time = -time;
        }
      }

      int istart = (int)Math.Round((start * 1000.0));
      int iend = (int)Math.Round((end * 1000.0));
      // The check runs after scaling, so targets closer than about 0.0005 round to the same
      // integer and are rejected. For example, 0.5 and 0.5004 both become 500.
      if (istart == iend) {
        throw new ArgumentException("Start must differ by at least 0.1% from end");
      }

      // Start, end and time go out in one batch, in the order S, E, D.
      using (BeginBatch()) {
        sendPrimitiveCommand('S', istart);
        sendPrimitiveCommand('E', iend);
        sendPrimitiveCommand('D', time);
      }
    }

    public void StopRHRamp() => sendPrimitiveCommand('I', 0);

    public void SetVaporPressure(double vaporPressureOverP0) => sendPrimitiveCommand('v', vaporPressureOverP0);

    public void SetTotalMassflow(double totalMassflow) => sendPrimitiveCommand('f', totalMassflow);

    public void SetFlowswitchInterval(double interval) { }

    /// <summary>
    /// The setpoint is sent in tenths, the same scale as 'Q' replies; for example, 25.3 becomes
    /// 253.
    /// </summary>
    public void SetTargetTemperature(double temperature) => sendPrimitiveCommand('T', (int)Math.Round((temperature * 10.0)));

    /// <summary>
    /// Each gain is narrowed to float and widened back, so the unit receives only float precision.
    /// </summary>
    public void SetTemperaturePID(double p, double i, double d) {
      using (BeginBatch()) {
        sendPrimitiveCommand('p', (double)(float)p);
        sendPrimitiveCommand('i', (double)(float)i);
        sendPrimitiveCommand('d', (double)(float)d);
      }
    }

    public void SetMassflowOutput(int ch, double daOutput) { }

    private void ReportTemperature(double time, double temperature) => multicaster.callListeners(new TemperatureEvent(time, temperature));

    private void ReportRH(double time, double RH) => multicaster.callListeners(new RHEvent(time, RH));

    private void ReportRampState(double time, double timeLeft) => multicaster.callListeners(new RampStateEvent(time, timeLeft));

    private void ReportRampEnded(double time, double finalRH) => multicaster.callListeners(new RampEndedEvent(time, finalRH));

    /// <summary>
    /// Every event raised here carries time 0. 'Q' is divided by 10 and 'A' by 1000; for example, A
    /// 455 reports RH 0.455. 'D' raises a ramp-ended event with NaN final RH only when its value is
    /// 0. 'q' is swallowed, and any other character goes to the base class.
    /// </summary>
    protected override void processIntegerCommand(char ch, int value) {
      double serverTime = 0;
      switch (ch) {
        case 'Q':
          ReportTemperature(serverTime, value / 10.0);
          break;
        case 'A':
          ReportRH(serverTime, value / 1000.0);
          break;
        case 'D':
          if (value == 0) {
            ReportRampEnded(serverTime, double.NaN);
          }
          break;
        case 'q':
          break;
        default:
          base.processIntegerCommand(ch, value);
          break;
      }
    }

    protected override void processFloatCommand(char ch, float value) => base.processFloatCommand(ch, value);

    protected override void processCommand(char ch, GaltaVan.Com.Packet packet) => base.processCommand(ch, packet);

    /// <summary>
    /// Both AddListener overloads put listeners into the same multicaster, under the same SyncRoot
    /// lock as removal.
    /// </summary>
    public void AddListener(IFlowUnitListener listener) {
      using (SyncRoot.Lock()) {
        multicaster.addListener(listener);
      }
    }

    public void RemoveListener(IFlowUnitListener listener) {
      using (SyncRoot.Lock()) {
        multicaster.removeListener(listener);
      }
    }

    public void AddListener(ImmediateListener listener) {
      using (SyncRoot.Lock()) {
        multicaster.addListener(listener);
      }
    }

    public void RemoveListener(ImmediateListener listener) {
      using (SyncRoot.Lock()) {
        multicaster.removeListener(listener);
      }
    }

    #region Private Instance Methods

    /// <summary>
    /// The null-conditional invoke makes a failure with no subscribers a no-op.
    /// </summary>
    private void base_CommunicationFailed(object sender, EventArgs e) {
      CommunicationFailed?.Invoke(this, e);
    }

    #endregion

    #region Sub

    /// <summary>
    /// Dispatches on the event's runtime type. Temperature events reach only listeners that also
    /// implement IHeatedFlowUnitListener, while every listener gets RH, ramp-state and ramp-ended
    /// events. Returns null in all cases.
    /// </summary>
    private sealed class Multicaster : EventMulticaster {
      protected override object callListener(IEventListener listener, object e) {
        var l = (IFlowUnitListener)listener;

        if (e is TemperatureEvent) {
          if (l is IHeatedFlowUnitListener temperatureListener) temperatureListener.OnTemperature(((TemperatureEvent)e).time, ((TemperatureEvent)e).temperature);
        }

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

      /// <summary>
      /// Exposes the protected base callListeners to the outer class's Report methods.
      /// </summary>
      internal void callListeners(object e) => base.callListeners(e);
    }

    /// <summary>
    /// Base for the event payloads, holding the time each one is stamped with.
    /// </summary>
    private class TimedEvent {
      internal double time;

      protected TimedEvent(double time) {
        this.time = time;
      }
    }

    private sealed class TemperatureEvent : TimedEvent {
      internal double temperature;

      internal TemperatureEvent(double time, double temperature) : base(time) {
        this.temperature = temperature;
      }
    }

    private sealed class RHEvent : TimedEvent {
      internal double rh;

      internal RHEvent(double time, double rh) : base(time) {
        this.rh = rh;
      }
    }

    private sealed class RampStateEvent : TimedEvent {
      internal double timeLeft;

      internal RampStateEvent(double time, double timeLeft) : base(time) {
        this.timeLeft = timeLeft;
      }
    }

    private sealed class RampEndedEvent : TimedEvent {
      internal double finalRH;

      internal RampEndedEvent(double time, double finalRH) : base(time) {
        this.finalRH = finalRH;
      }
    }
    #endregion

    /// <summary>
    /// Shared by the Report methods and the listener add and remove calls.
    /// </summary>
    private readonly Multicaster multicaster = new Multicaster();
  }
}
