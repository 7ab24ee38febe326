/*
 * Exposes a thermostat bath supervisor as an RPC server. Incoming calls from a peer are decoded
 * and routed to abstract methods that a subclass implements, and outgoing event notifications are
 * encoded and sent back to the peer. The constructor registers the functions with the RPCServer
 * base. Each local function pairs a wire name and a flat type/name parameter list with a small
 * invoker object, which reads arguments from an ExtractBuffer in that exact order and calls the
 * matching abstract method. Remote functions are registered with a null invoker; the index
 * addFunction returns is stored in a private field that the matching On* method passes to
 * sendAsynchronCall after filling a pooled BuildBuffer.
 */
using System;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using static GaltaVan.LabAssistant.Devices.Com.Rpc.RPC;
using GaltaVan.Com;
using GaltaVan.Com.Socket;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat {
/// <summary>
/// Subclasses supply the device behaviour by overriding the abstract methods. This class only
/// decodes, dispatches and encodes events, and its own fields are just the remote function indexes.
/// </summary>
public abstract class BathSupervisorServerRPC : RPCServer {
			
	
   
	/// <summary>
	/// Served synchronously: GetIdDeviceInvoker appends the returned string to the reply buffer,
	/// and registerFunctions declares the return type as TStr.
	/// </summary>
	public abstract string GetIdDevice();
	
	/// <summary>
	/// The four rangeCal methods arrive as separate wire calls, and nothing here enforces an order
	/// among begin, append, add and end-and-execute. Any sequencing between them is up to the
	/// implementation.
	/// </summary>
	public abstract void rangeCalBeginDescription();
	
	public abstract void rangeCalAppendBeginDescription();
	
	/// <summary>
	/// Receives one double read from the call payload, once per incoming rangeCalAddTemperature
	/// call.
	/// </summary>
	public abstract void rangeCalAddTemperature(double temperature);
	
	public abstract void rangeCalEndDescriptionAndExecute();
	
	public abstract void stopTemperatureRangeCalibration();
	
	public abstract void startEstimatorCalibration();
	
	public abstract void stopEstimatorCalibration();
	
	/// <summary>
	/// startADReset and abortADReset are independent asynchronous calls. Nothing in this class
	/// checks that an abort follows a start.
	/// </summary>
	public abstract void startADReset();
	
	public abstract void abortADReset();
	
	/// <summary>
	/// Registered with the final addFunction flag set to true, as are startLinearScan,
	/// startHarmonicOscillation and setOverflowPump. Every other local function passes false.
	/// </summary>
	public abstract void setTargetTemperature(double temperature);
	
	/// <summary>
	/// The arguments arrive as two doubles, temperature first and then duration, and the invoker
	/// reads them in that order.
	/// </summary>
	public abstract void startLinearScan(double temperature, double duration);
	
	public abstract void startHarmonicOscillation(double period, double amplitude);
	
	public abstract void setOverflowPump(bool on);
	
	public abstract void calibrateToMeasuredTemperature(double measuredTemperature);
	
	public abstract void enableRtPtCoupling(bool enabled);
	
	public abstract void enableLocalRegulator(bool enabled);
	
	public abstract void enableRegulationTraining(bool enabled);
	
	public abstract void cancelRegulationTraining();
	
	public abstract void setBeNice(bool nice);
	
	public abstract void setCouplerTau(double tau);
	
	/// <summary>
	/// Gains arrive as three doubles in p, i, d order. Changing either the read order in the
	/// invoker or the declared order in registerFunctions would hand the values to the wrong terms
	/// without any error.
	/// </summary>
	public abstract void setLocalRegulatorPID(double p, double i, double d);
	
	public abstract void setStdDevTau(double tau);
	
	/// <summary>
	/// Each dbg-prefixed setter takes one bool, read by its invoker with readBoolean, and is
	/// registered like the other asynchronous calls.
	/// </summary>
	public abstract void dbgSetNoiseEnable(bool enable);
	
	public abstract void dbgSetPtRtCouplerEnable(bool enable);
	
	public abstract void dbgSetEstimatorTrainingEnable(bool enable);
	
	public abstract void dbgSetRegulatorTrainingEnable(bool enable);
	
	public abstract void dbgTrigSoftCouplerReset();
	
	public abstract void setDriftOverride(bool enable);
	
	public abstract void setDriftGain(bool hi);
	
	/// <summary>
	/// All four flags are booleans read in the listed order, so every call carries the full set and
	/// none can be left out.
	/// </summary>
	public abstract void checkDrift(bool checkpoint, bool calculateUOffset, bool setRT, bool setSetPoint);
	
	public abstract void setDriftConstants(double seebeck, double tau);
	
	/// <summary>
	/// Takes one double followed by three booleans. setRT and setSetPoint are the same two flags
	/// that also appear in checkDrift.
	/// </summary>
	public abstract void setDriftUOffset(double uOffset, bool updateCheckpoint, bool setRT, bool setSetPoint);
	
	public abstract void setDriftDiffCouplerEnable(bool enable);
	
	public abstract void setDriftDiffCouplerTau(double tau);
	
	/// <summary>
	/// mode is declared as int16 on the wire and read with readInt16. An implementation therefore
	/// only ever sees values from -32768 to 32767, even though the parameter is an int; the same
	/// holds for every int mode, index or method parameter below.
	/// </summary>
	public abstract void dbgSetGainMode(int mode);
	
	public abstract void dbgTrigCoolerRegulatorMode(int mode);
	
	public abstract void dbgTrigAbsRegulatorMode(int mode);
	
	/// <summary>
	/// One of the three synchronous calls. The index arrives as int16, and the double result goes
	/// into the reply buffer.
	/// </summary>
	public abstract double hackGetPtCalibrationTemperature(int index);
	
	public abstract double hackGetPtCalibrationAD(int index);
	
	public abstract void hackRemovePtCalibrationPoint(int index);
	
	public abstract void dbgTestHeatflowCalibration();
	
	public abstract void dbgSampleHeatflow(bool isothermal);
	
	/// <summary>
	/// method arrives as int16, like the other int parameters here.
	/// </summary>
	public abstract void StartImpulseCalibration(int method);
	
	
	/// <summary>
	/// Registration runs after the base constructor has taken the receiver socket, and it is what
	/// assigns the index fields used by the On* senders. Until it completes, those fields hold
	/// their default of zero.
	/// </summary>
	public BathSupervisorServerRPC(ReceiverSocket receiver): base(receiver) {
		registerFunctions();
	}

    
	/// <summary>
	/// Sends time and then temperature, matching the double, double signature registered under
	/// OnTargetTemperatureReached. The buffer goes back to the pool right after sendAsynchronCall,
	/// so nothing may use b after that line.
	/// </summary>
	public void OnTargetTemperatureReached(double time, double temperature) {
		// Borrowed from the shared pool rather than allocated. Each On* method pairs this get with
		// the returnObjectSynchronized call at its end.
		BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
		b.appendDouble(time);
		b.appendDouble(temperature);
		// The index selects which registered remote function this payload belongs to;
		// registerFunctions stored it.
		sendAsynchronCall(indexOnTargetTemperatureReached, b);
		buildBufferPool.returnObjectSynchronized(b);
	}
	/// <summary>
	/// Set from addFunction's return value during construction, and holds the registration slot of
	/// the OnTargetTemperatureReached remote function.
	/// </summary>
	private int indexOnTargetTemperatureReached;
	
	
	
	/// <summary>
	/// Four doubles in the order time, startTemperature, duration, endTemperature. The append order
	/// here is the wire layout and must follow the registration list.
	/// </summary>
	public void OnScanStarted(double time, double startTemperature, double duration, double endTemperature) {
		BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
		b.appendDouble(time);
		b.appendDouble(startTemperature);
		b.appendDouble(duration);
		b.appendDouble(endTemperature);
		sendAsynchronCall(indexOnScanStarted, b);
		buildBufferPool.returnObjectSynchronized(b);
	}
	private int indexOnScanStarted;
	
	
	
	/// <summary>
	/// Same four-double layout as OnScanStarted, but it carries dTdt, finalTemperature and timeLeft
	/// after the timestamp.
	/// </summary>
	public void OnScanData(double time, double dTdt, double finalTemperature, double timeLeft) {
		BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
		b.appendDouble(time);
		b.appendDouble(dTdt);
		b.appendDouble(finalTemperature);
		b.appendDouble(timeLeft);
		sendAsynchronCall(indexOnScanData, b);
		buildBufferPool.returnObjectSynchronized(b);
	}
	private int indexOnScanData;
	
	
	
	/// <summary>
	/// Two doubles, time and finalTemperature, in the order declared for OnScanEnded.
	/// </summary>
	public void OnScanEnded(double time, double finalTemperature) {
		BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
		b.appendDouble(time);
		b.appendDouble(finalTemperature);
		sendAsynchronCall(indexOnScanEnded, b);
		buildBufferPool.returnObjectSynchronized(b);
	}
	private int indexOnScanEnded;
	
	
	
	/// <summary>
	/// The smallest payload: a single double timestamp.
	/// </summary>
	public void OnScanAborted(double time) {
		BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
		b.appendDouble(time);
		sendAsynchronCall(indexOnScanAborted, b);
		buildBufferPool.returnObjectSynchronized(b);
	}
	private int indexOnScanAborted;
	
	
	
	/// <summary>
	/// cpuT and filtCpuT are sent as a pair after the timestamp, all three as doubles.
	/// </summary>
	public void OnCpuTemp(double time, double cpuT, double filtCpuT) {
		BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
		b.appendDouble(time);
		b.appendDouble(cpuT);
		b.appendDouble(filtCpuT);
		sendAsynchronCall(indexOnCpuTemp, b);
		buildBufferPool.returnObjectSynchronized(b);
	}
	private int indexOnCpuTemp;
	
	
	
	/// <summary>
	/// Unlike the other events, this one carries no time value: just seebeck and then tau, both
	/// doubles, matching the OnResetResults registration.
	/// </summary>
	public void OnResetResults(double seebeck, double tau) {
		BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
		b.appendDouble(seebeck);
		b.appendDouble(tau);
		sendAsynchronCall(indexOnResetResults, b);
		buildBufferPool.returnObjectSynchronized(b);
	}
	private int indexOnResetResults;
	
	
	
	/// <summary>
	/// Sends a timestamp and then adOffset, both as doubles.
	/// </summary>
	public void OnFineHeaterRtAdOffset(double time, double adOffset) {
		BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
		b.appendDouble(time);
		b.appendDouble(adOffset);
		sendAsynchronCall(indexOnFineHeaterRtAdOffset, b);
		buildBufferPool.returnObjectSynchronized(b);
	}
	private int indexOnFineHeaterRtAdOffset;
	
	
	
	/// <summary>
	/// The payload is nine values: one double timestamp followed by eight int32 readings, estAd0
	/// through estAd7. The registration declares these as int32, so appending them at another width
	/// would no longer match the declared types.
	/// </summary>
	public void OnEstimatedPostDetectorAd(double time, int estAd0, int estAd1, int estAd2, int estAd3, int estAd4, int estAd5, int estAd6, int estAd7) {
		BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
		b.appendDouble(time);
		b.appendInt32(estAd0);
		b.appendInt32(estAd1);
		b.appendInt32(estAd2);
		b.appendInt32(estAd3);
		b.appendInt32(estAd4);
		b.appendInt32(estAd5);
		b.appendInt32(estAd6);
		b.appendInt32(estAd7);
		sendAsynchronCall(indexOnEstimatedPostDetectorAd, b);
		buildBufferPool.returnObjectSynchronized(b);
	}
	private int indexOnEstimatedPostDetectorAd;
	
	
	
	/// <summary>
	/// Same shape as OnEstimatedPostDetectorAd, but the eight heat values are floats, appended with
	/// appendFloat to match the float entries in the registration.
	/// </summary>
	public void OnRegulationDa(double time, float heat0, float heat1, float heat2, float heat3, float heat4, float heat5, float heat6, float heat7) {
		BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
		b.appendDouble(time);
		b.appendFloat(heat0);
		b.appendFloat(heat1);
		b.appendFloat(heat2);
		b.appendFloat(heat3);
		b.appendFloat(heat4);
		b.appendFloat(heat5);
		b.appendFloat(heat6);
		b.appendFloat(heat7);
		sendAsynchronCall(indexOnRegulationDa, b);
		buildBufferPool.returnObjectSynchronized(b);
	}
	private int indexOnRegulationDa;
	
	
	
	/// <summary>
	/// Same type layout as OnEstimatedPostDetectorAd: a double followed by eight int32 values.
	/// </summary>
	public void OnSimulatedPost(double time, int simAd0, int simAd1, int simAd2, int simAd3, int simAd4, int simAd5, int simAd6, int simAd7) {
		BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
		b.appendDouble(time);
		b.appendInt32(simAd0);
		b.appendInt32(simAd1);
		b.appendInt32(simAd2);
		b.appendInt32(simAd3);
		b.appendInt32(simAd4);
		b.appendInt32(simAd5);
		b.appendInt32(simAd6);
		b.appendInt32(simAd7);
		sendAsynchronCall(indexOnSimulatedPost, b);
		buildBufferPool.returnObjectSynchronized(b);
	}
	private int indexOnSimulatedPost;
	
	
	
	/// <summary>
	/// The registered wire name is onRegulationFailure with a lowercase first letter, and the index
	/// field uses the same spelling. In the registration, it is that string, not the C# method
	/// name, that names the function.
	/// </summary>
	public void onRegulationFailure(double time) {
		BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
		b.appendDouble(time);
		sendAsynchronCall(indexonRegulationFailure, b);
		buildBufferPool.returnObjectSynchronized(b);
	}
	private int indexonRegulationFailure;
	

	/// <summary>
	/// Synchronous invoker: it reads nothing from _input and writes GetIdDevice's string into
	/// output as the reply.
	/// </summary>
	private sealed class GetIdDeviceInvoker :  SynchronCallInvoker {
		private BathSupervisorServerRPC owner;

        internal GetIdDeviceInvoker(BathSupervisorServerRPC owner) {
			this.owner = owner;
		}
	
		public void invoke(ExtractBuffer _input, BuildBuffer output) {
			String _ret = 
			owner.GetIdDevice();
			output.appendString(_ret);
		}
	}
	
	/// <summary>
	/// Asynchronous invokers like this one receive only the input buffer and produce no reply. For
	/// parameterless calls, _input is not read at all.
	/// </summary>
	private sealed class rangeCalBeginDescriptionInvoker :  AsynchronCallInvoker {
		private BathSupervisorServerRPC owner;

        internal rangeCalBeginDescriptionInvoker(BathSupervisorServerRPC owner) {
			this.owner = owner;
		}
	
		public void invoke(ExtractBuffer _input) {
			
			owner.rangeCalBeginDescription();
		}
	}
	
	private sealed class rangeCalAppendBeginDescriptionInvoker :  AsynchronCallInvoker {
		private BathSupervisorServerRPC owner;

        internal rangeCalAppendBeginDescriptionInvoker(BathSupervisorServerRPC owner) {
			this.owner = owner;
		}
	
		public void invoke(ExtractBuffer _input) {
			
			owner.rangeCalAppendBeginDescription();
		}
	}
	
	/// <summary>
	/// Reads exactly one double before dispatching, matching the single double declared for
	/// rangeCalAddTemperature.
	/// </summary>
	private sealed class rangeCalAddTemperatureInvoker :  AsynchronCallInvoker {
		private BathSupervisorServerRPC owner;

        internal rangeCalAddTemperatureInvoker(BathSupervisorServerRPC owner) {
			this.owner = owner;
		}
	
		public void invoke(ExtractBuffer _input) {
			double temperature = _input.readDouble();
			owner.rangeCalAddTemperature(temperature);
		}
	}
	
	private sealed class rangeCalEndDescriptionAndExecuteInvoker :  AsynchronCallInvoker {
		private BathSupervisorServerRPC owner;

        internal rangeCalEndDescriptionAndExecuteInvoker(BathSupervisorServerRPC owner) {
			this.owner = owner;
		}
	
		public void invoke(ExtractBuffer _input) {
			
			owner.rangeCalEndDescriptionAndExecute();
		}
	}
	
	private sealed class stopTemperatureRangeCalibrationInvoker :  AsynchronCallInvoker {
		private BathSupervisorServerRPC owner;

        internal stopTemperatureRangeCalibrationInvoker(BathSupervisorServerRPC owner) {
			this.owner = owner;
		}
	
		public void invoke(ExtractBuffer _input) {
			
			owner.stopTemperatureRangeCalibration();
		}
	}
	
	private sealed class startEstimatorCalibrationInvoker :  AsynchronCallInvoker {
		private BathSupervisorServerRPC owner;

        internal startEstimatorCalibrationInvoker(BathSupervisorServerRPC owner) {
			this.owner = owner;
		}
	
		public void invoke(ExtractBuffer _input) {
			
			owner.startEstimatorCalibration();
		}
	}
	
	private sealed class stopEstimatorCalibrationInvoker :  AsynchronCallInvoker {
		private BathSupervisorServerRPC owner;

        internal stopEstimatorCalibrationInvoker(BathSupervisorServerRPC owner) {
			this.owner = owner;
		}
	
		public void invoke(ExtractBuffer _input) {
			
			owner.stopEstimatorCalibration();
		}
	}
	
	private sealed class startADResetInvoker :  AsynchronCallInvoker {
		private BathSupervisorServerRPC owner;

        internal startADResetInvoker(BathSupervisorServerRPC owner) {
			this.owner = owner;
		}
	
		public void invoke(ExtractBuffer _input) {
			
			owner.startADReset();
		}
	}
	
	private sealed class abortADResetInvoker :  AsynchronCallInvoker {
		private BathSupervisorServerRPC owner;

        internal abortADResetInvoker(BathSupervisorServerRPC owner) {
			this.owner = owner;
		}
	
		public void invoke(ExtractBuffer _input) {
			
			owner.abortADReset();
		}
	}
	
	private sealed class setTargetTemperatureInvoker :  AsynchronCallInvoker {
		private BathSupervisorServerRPC owner;

        internal setTargetTemperatureInvoker(BathSupervisorServerRPC owner) {
			this.owner = owner;
		}
	
		public void invoke(ExtractBuffer _input) {
			double temperature = _input.readDouble();
			owner.setTargetTemperature(temperature);
		}
	}
	
	private sealed class startLinearScanInvoker :  AsynchronCallInvoker {
		private BathSupervisorServerRPC owner;

        internal startLinearScanInvoker(BathSupervisorServerRPC owner) {
			this.owner = owner;
		}
	
		/// <summary>
		/// Reads temperature before duration, mirroring the declared parameter list. Each read is a
		/// separate statement, so the order in which the buffer is consumed is fixed.
		/// </summary>
		public void invoke(ExtractBuffer _input) {
			double temperature = _input.readDouble();
			double duration = _input.readDouble();
			owner.startLinearScan(temperature, duration);
		}
	}
	
	private sealed class startHarmonicOscillationInvoker :  AsynchronCallInvoker {
		private BathSupervisorServerRPC owner;

        internal startHarmonicOscillationInvoker(BathSupervisorServerRPC owner) {
			this.owner = owner;
		}
	
		public void invoke(ExtractBuffer _input) {
			double period = _input.readDouble();
			double amplitude = _input.readDouble();
			owner.startHarmonicOscillation(period, amplitude);
		}
	}
	
	private sealed class setOverflowPumpInvoker :  AsynchronCallInvoker {
		private BathSupervisorServerRPC owner;

        internal setOverflowPumpInvoker(BathSupervisorServerRPC owner) {
			this.owner = owner;
		}
	
		/// <summary>
		/// Parameters declared as bool are read with readBoolean.
		/// </summary>
		public void invoke(ExtractBuffer _input) {
			bool on = _input.readBoolean();
			owner.setOverflowPump(on);
		}
	}
	
	private sealed class calibrateToMeasuredTemperatureInvoker :  AsynchronCallInvoker {
		private BathSupervisorServerRPC owner;

        internal calibrateToMeasuredTemperatureInvoker(BathSupervisorServerRPC owner) {
			this.owner = owner;
		}
	
		public void invoke(ExtractBuffer _input) {
			double measuredTemperature = _input.readDouble();
			owner.calibrateToMeasuredTemperature(measuredTemperature);
		}
	}
	
	private sealed class enableRtPtCouplingInvoker :  AsynchronCallInvoker {
		private BathSupervisorServerRPC owner;

        internal enableRtPtCouplingInvoker(BathSupervisorServerRPC owner) {
			this.owner = owner;
		}
	
		public void invoke(ExtractBuffer _input) {
			bool enabled = _input.readBoolean();
			owner.enableRtPtCoupling(enabled);
		}
	}
	
	private sealed class enableLocalRegulatorInvoker :  AsynchronCallInvoker {
		private BathSupervisorServerRPC owner;

        internal enableLocalRegulatorInvoker(BathSupervisorServerRPC owner) {
			this.owner = owner;
		}
	
		public void invoke(ExtractBuffer _input) {
			bool enabled = _input.readBoolean();
			owner.enableLocalRegulator(enabled);
		}
	}
	
	private sealed class enableRegulationTrainingInvoker :  AsynchronCallInvoker {
		private BathSupervisorServerRPC owner;

        internal enableRegulationTrainingInvoker(BathSupervisorServerRPC owner) {
			this.owner = owner;
		}
	
		public void invoke(ExtractBuffer _input) {
			bool enabled = _input.readBoolean();
			owner.enableRegulationTraining(enabled);
		}
	}
	
	private sealed class cancelRegulationTrainingInvoker :  AsynchronCallInvoker {
		private BathSupervisorServerRPC owner;

        internal cancelRegulationTrainingInvoker(BathSupervisorServerRPC owner) {
			this.owner = owner;
		}
	
		public void invoke(ExtractBuffer _input) {
			
			owner.cancelRegulationTraining();
		}
	}
	
	private sealed class setBeNiceInvoker :  AsynchronCallInvoker {
		private BathSupervisorServerRPC owner;

        internal setBeNiceInvoker(BathSupervisorServerRPC owner) {
			this.owner = owner;
		}
	
		public void invoke(ExtractBuffer _input) {
			bool nice = _input.readBoolean();
			owner.setBeNice(nice);
		}
	}
	
	private sealed class setCouplerTauInvoker :  AsynchronCallInvoker {
		private BathSupervisorServerRPC owner;

        internal setCouplerTauInvoker(BathSupervisorServerRPC owner) {
			this.owner = owner;
		}
	
		public void invoke(ExtractBuffer _input) {
			double tau = _input.readDouble();
			owner.setCouplerTau(tau);
		}
	}
	
	private sealed class setLocalRegulatorPIDInvoker :  AsynchronCallInvoker {
		private BathSupervisorServerRPC owner;

        internal setLocalRegulatorPIDInvoker(BathSupervisorServerRPC owner) {
			this.owner = owner;
		}
	
		/// <summary>
		/// p, i and d are read into locals one statement at a time, so the buffer is consumed in
		/// the declared order before the single dispatch.
		/// </summary>
		public void invoke(ExtractBuffer _input) {
			double p = _input.readDouble();
			double i = _input.readDouble();
			double d = _input.readDouble();
			owner.setLocalRegulatorPID(p, i, d);
		}
	}
	
	private sealed class setStdDevTauInvoker :  AsynchronCallInvoker {
		private BathSupervisorServerRPC owner;

        internal setStdDevTauInvoker(BathSupervisorServerRPC owner) {
			this.owner = owner;
		}
	
		public void invoke(ExtractBuffer _input) {
			double tau = _input.readDouble();
			owner.setStdDevTau(tau);
		}
	}
	
	private sealed class dbgSetNoiseEnableInvoker :  AsynchronCallInvoker {
		private BathSupervisorServerRPC owner;

        internal dbgSetNoiseEnableInvoker(BathSupervisorServerRPC owner) {
			this.owner = owner;
		}
	
		public void invoke(ExtractBuffer _input) {
			bool enable = _input.readBoolean();
			owner.dbgSetNoiseEnable(enable);
		}
	}
	
	private sealed class dbgSetPtRtCouplerEnableInvoker :  AsynchronCallInvoker {
		private BathSupervisorServerRPC owner;

        internal dbgSetPtRtCouplerEnableInvoker(BathSupervisorServerRPC owner) {
			this.owner = owner;
		}
	
		public void invoke(ExtractBuffer _input) {
			bool enable = _input.readBoolean();
			owner.dbgSetPtRtCouplerEnable(enable);
		}
	}
	
	private sealed class dbgSetEstimatorTrainingEnableInvoker :  AsynchronCallInvoker {
		private BathSupervisorServerRPC owner;

        internal dbgSetEstimatorTrainingEnableInvoker(BathSupervisorServerRPC owner) {
			this.owner = owner;
		}
	
		public void invoke(ExtractBuffer _input) {
			bool enable = _input.readBoolean();
			owner.dbgSetEstimatorTrainingEnable(enable);
		}
	}
	
	private sealed class dbgSetRegulatorTrainingEnableInvoker :  AsynchronCallInvoker {
		private BathSupervisorServerRPC owner;

        internal dbgSetRegulatorTrainingEnableInvoker(BathSupervisorServerRPC owner) {
			this.owner = owner;
		}
	
		public void invoke(ExtractBuffer _input) {
			bool enable = _input.readBoolean();
			owner.dbgSetRegulatorTrainingEnable(enable);
		}
	}
	
	private sealed class dbgTrigSoftCouplerResetInvoker :  AsynchronCallInvoker {
		private BathSupervisorServerRPC owner;

        internal dbgTrigSoftCouplerResetInvoker(BathSupervisorServerRPC owner) {
			this.owner = owner;
		}
	
		public void invoke(ExtractBuffer _input) {
			
			owner.dbgTrigSoftCouplerReset();
		}
	}
	
	private sealed class setDriftOverrideInvoker :  AsynchronCallInvoker {
		private BathSupervisorServerRPC owner;

        internal setDriftOverrideInvoker(BathSupervisorServerRPC owner) {
			this.owner = owner;
		}
	
		public void invoke(ExtractBuffer _input) {
			bool enable = _input.readBoolean();
			owner.setDriftOverride(enable);
		}
	}
	
	private sealed class setDriftGainInvoker :  AsynchronCallInvoker {
		private BathSupervisorServerRPC owner;

        internal setDriftGainInvoker(BathSupervisorServerRPC owner) {
			this.owner = owner;
		}
	
		public void invoke(ExtractBuffer _input) {
			bool hi = _input.readBoolean();
			owner.setDriftGain(hi);
		}
	}
	
	private sealed class checkDriftInvoker :  AsynchronCallInvoker {
		private BathSupervisorServerRPC owner;

        internal checkDriftInvoker(BathSupervisorServerRPC owner) {
			this.owner = owner;
		}
	
		/// <summary>
		/// Four readBoolean calls in the declared order: checkpoint, calculateUOffset, setRT,
		/// setSetPoint.
		/// </summary>
		public void invoke(ExtractBuffer _input) {
			bool checkpoint = _input.readBoolean();
			bool calculateUOffset = _input.readBoolean();
			bool setRT = _input.readBoolean();
			bool setSetPoint = _input.readBoolean();
			owner.checkDrift(checkpoint, calculateUOffset, setRT, setSetPoint);
		}
	}
	
	private sealed class setDriftConstantsInvoker :  AsynchronCallInvoker {
		private BathSupervisorServerRPC owner;

        internal setDriftConstantsInvoker(BathSupervisorServerRPC owner) {
			this.owner = owner;
		}
	
		public void invoke(ExtractBuffer _input) {
			double seebeck = _input.readDouble();
			double tau = _input.readDouble();
			owner.setDriftConstants(seebeck, tau);
		}
	}
	
	private sealed class setDriftUOffsetInvoker :  AsynchronCallInvoker {
		private BathSupervisorServerRPC owner;

        internal setDriftUOffsetInvoker(BathSupervisorServerRPC owner) {
			this.owner = owner;
		}
	
		/// <summary>
		/// The double is read first and then the three booleans, following the setDriftUOffset
		/// declaration.
		/// </summary>
		public void invoke(ExtractBuffer _input) {
			double uOffset = _input.readDouble();
			bool updateCheckpoint = _input.readBoolean();
			bool setRT = _input.readBoolean();
			bool setSetPoint = _input.readBoolean();
			owner.setDriftUOffset(uOffset, updateCheckpoint, setRT, setSetPoint);
		}
	}
	
	private sealed class setDriftDiffCouplerEnableInvoker :  AsynchronCallInvoker {
		private BathSupervisorServerRPC owner;

        internal setDriftDiffCouplerEnableInvoker(BathSupervisorServerRPC owner) {
			this.owner = owner;
		}
	
		public void invoke(ExtractBuffer _input) {
			bool enable = _input.readBoolean();
			owner.setDriftDiffCouplerEnable(enable);
		}
	}
	
	private sealed class setDriftDiffCouplerTauInvoker :  AsynchronCallInvoker {
		private BathSupervisorServerRPC owner;

        internal setDriftDiffCouplerTauInvoker(BathSupervisorServerRPC owner) {
			this.owner = owner;
		}
	
		public void invoke(ExtractBuffer _input) {
			double tau = _input.readDouble();
			owner.setDriftDiffCouplerTau(tau);
		}
	}
	
	private sealed class dbgSetGainModeInvoker :  AsynchronCallInvoker {
		private BathSupervisorServerRPC owner;

        internal dbgSetGainModeInvoker(BathSupervisorServerRPC owner) {
			this.owner = owner;
		}
	
		public void invoke(ExtractBuffer _input) {
			// The readInt16 result widens to int. Values outside the 16-bit range cannot be
			// expressed in this parameter.
			int mode = _input.readInt16();
			owner.dbgSetGainMode(mode);
		}
	}
	
	private sealed class dbgTrigCoolerRegulatorModeInvoker :  AsynchronCallInvoker {
		private BathSupervisorServerRPC owner;

        internal dbgTrigCoolerRegulatorModeInvoker(BathSupervisorServerRPC owner) {
			this.owner = owner;
		}
	
		public void invoke(ExtractBuffer _input) {
			int mode = _input.readInt16();
			owner.dbgTrigCoolerRegulatorMode(mode);
		}
	}
	
	private sealed class dbgTrigAbsRegulatorModeInvoker :  AsynchronCallInvoker {
		private BathSupervisorServerRPC owner;

        internal dbgTrigAbsRegulatorModeInvoker(BathSupervisorServerRPC owner) {
			this.owner = owner;
		}
	
		public void invoke(ExtractBuffer _input) {
			int mode = _input.readInt16();
			owner.dbgTrigAbsRegulatorMode(mode);
		}
	}
	
	private sealed class hackGetPtCalibrationTemperatureInvoker :  SynchronCallInvoker {
		private BathSupervisorServerRPC owner;

        internal hackGetPtCalibrationTemperatureInvoker(BathSupervisorServerRPC owner) {
			this.owner = owner;
		}
	
		/// <summary>
		/// Reads the int16 index, calls the implementation and writes its double return into output
		/// as the synchronous reply.
		/// </summary>
		public void invoke(ExtractBuffer _input, BuildBuffer output) {
			int index = _input.readInt16();
			double _ret = 
			owner.hackGetPtCalibrationTemperature(index);
			output.appendDouble(_ret);
		}
	}
	
	private sealed class hackGetPtCalibrationADInvoker :  SynchronCallInvoker {
		private BathSupervisorServerRPC owner;

        internal hackGetPtCalibrationADInvoker(BathSupervisorServerRPC owner) {
			this.owner = owner;
		}
	
		public void invoke(ExtractBuffer _input, BuildBuffer output) {
			int index = _input.readInt16();
			double _ret = 
			owner.hackGetPtCalibrationAD(index);
			output.appendDouble(_ret);
		}
	}
	
	private sealed class hackRemovePtCalibrationPointInvoker :  AsynchronCallInvoker {
		private BathSupervisorServerRPC owner;

        internal hackRemovePtCalibrationPointInvoker(BathSupervisorServerRPC owner) {
			this.owner = owner;
		}
	
		/// <summary>
		/// Asynchronous even though it takes an index: unlike the two getters above it, nothing is
		/// returned to the caller.
		/// </summary>
		public void invoke(ExtractBuffer _input) {
			int index = _input.readInt16();
			owner.hackRemovePtCalibrationPoint(index);
		}
	}
	
	private sealed class dbgTestHeatflowCalibrationInvoker :  AsynchronCallInvoker {
		private BathSupervisorServerRPC owner;

        internal dbgTestHeatflowCalibrationInvoker(BathSupervisorServerRPC owner) {
			this.owner = owner;
		}
	
		public void invoke(ExtractBuffer _input) {
			
			owner.dbgTestHeatflowCalibration();
		}
	}
	
	private sealed class dbgSampleHeatflowInvoker :  AsynchronCallInvoker {
		private BathSupervisorServerRPC owner;

        internal dbgSampleHeatflowInvoker(BathSupervisorServerRPC owner) {
			this.owner = owner;
		}
	
		public void invoke(ExtractBuffer _input) {
			bool isothermal = _input.readBoolean();
			owner.dbgSampleHeatflow(isothermal);
		}
	}
	
	private sealed class StartImpulseCalibrationInvoker :  AsynchronCallInvoker {
		private BathSupervisorServerRPC owner;

        internal StartImpulseCalibrationInvoker(BathSupervisorServerRPC owner) {
			this.owner = owner;
		}
	
		public void invoke(ExtractBuffer _input) {
			// Same int16 read as the other mode and index parameters.
			int method = _input.readInt16();
			owner.StartImpulseCalibration(method);
		}
	}
	


	/// <summary>
	/// Local functions are registered first and remote ones after them. Only the remote
	/// registrations keep addFunction's return value, because only the On* senders need an index to
	/// address a call. Parameter arrays alternate type and name, so an array of "double",
	/// "temperature" declares one parameter.
	/// </summary>
	private void registerFunctions() {
		
		// SynchronLocalFunction takes a return type string after the name: TStr here, and double
		// for the two calibration getters further down.
		addFunction(new SynchronLocalFunction("GetIdDevice", "TStr", new string[] {
				}, new GetIdDeviceInvoker(this), false));
		
		addFunction(new AsynchronLocalFunction("rangeCalBeginDescription", new string[] {
				}, new rangeCalBeginDescriptionInvoker(this), false));
		
		addFunction(new AsynchronLocalFunction("rangeCalAppendBeginDescription", new string[] {
				}, new rangeCalAppendBeginDescriptionInvoker(this), false));
		
		addFunction(new AsynchronLocalFunction("rangeCalAddTemperature", new string[] {
			"double", "temperature"}, 
			new rangeCalAddTemperatureInvoker(this), false));
		
		addFunction(new AsynchronLocalFunction("rangeCalEndDescriptionAndExecute", new string[] {
				}, new rangeCalEndDescriptionAndExecuteInvoker(this), false));
		
		addFunction(new AsynchronLocalFunction("stopTemperatureRangeCalibration", new string[] {
				}, new stopTemperatureRangeCalibrationInvoker(this), false));
		
		addFunction(new AsynchronLocalFunction("startEstimatorCalibration", new string[] {
				}, new startEstimatorCalibrationInvoker(this), false));
		
		addFunction(new AsynchronLocalFunction("stopEstimatorCalibration", new string[] {
				}, new stopEstimatorCalibrationInvoker(this), false));
		
		addFunction(new AsynchronLocalFunction("startADReset", new string[] {
				}, new startADResetInvoker(this), false));
		
		addFunction(new AsynchronLocalFunction("abortADReset", new string[] {
				}, new abortADResetInvoker(this), false));
		
		// The final argument is true here and in the next three registrations, and false for every
		// other local function.
		addFunction(new AsynchronLocalFunction("setTargetTemperature", new string[] {
			"double", "temperature"}, 
			new setTargetTemperatureInvoker(this), true));
		
		addFunction(new AsynchronLocalFunction("startLinearScan", new string[] {
			"double", "temperature", "double", "duration"}, 
			new startLinearScanInvoker(this), true));
		
		addFunction(new AsynchronLocalFunction("startHarmonicOscillation", new string[] {
			"double", "period", "double", "amplitude"}, 
			new startHarmonicOscillationInvoker(this), true));
		
		addFunction(new AsynchronLocalFunction("setOverflowPump", new string[] {
			"bool", "on"}, 
			new setOverflowPumpInvoker(this), true));
		
		addFunction(new AsynchronLocalFunction("calibrateToMeasuredTemperature", new string[] {
			"double", "measuredTemperature"}, 
			new calibrateToMeasuredTemperatureInvoker(this), false));
		
		addFunction(new AsynchronLocalFunction("enableRtPtCoupling", new string[] {
			"bool", "enabled"}, 
			new enableRtPtCouplingInvoker(this), false));
		
		addFunction(new AsynchronLocalFunction("enableLocalRegulator", new string[] {
			"bool", "enabled"}, 
			new enableLocalRegulatorInvoker(this), false));
		
		addFunction(new AsynchronLocalFunction("enableRegulationTraining", new string[] {
			"bool", "enabled"}, 
			new enableRegulationTrainingInvoker(this), false));
		
		addFunction(new AsynchronLocalFunction("cancelRegulationTraining", new string[] {
				}, new cancelRegulationTrainingInvoker(this), false));
		
		addFunction(new AsynchronLocalFunction("setBeNice", new string[] {
			"bool", "nice"}, 
			new setBeNiceInvoker(this), false));
		
		addFunction(new AsynchronLocalFunction("setCouplerTau", new string[] {
			"double", "tau"}, 
			new setCouplerTauInvoker(this), false));
		
		addFunction(new AsynchronLocalFunction("setLocalRegulatorPID", new string[] {
			"double", "p", 
			"double", "i", 
			"double", "d"}, 
			new setLocalRegulatorPIDInvoker(this), false));
		
		addFunction(new AsynchronLocalFunction("setStdDevTau", new string[] {
			"double", "tau"}, 
			new setStdDevTauInvoker(this), false));
		
		addFunction(new AsynchronLocalFunction("dbgSetNoiseEnable", new string[] {
			"bool", "enable"}, 
			new dbgSetNoiseEnableInvoker(this), false));
		
		addFunction(new AsynchronLocalFunction("dbgSetPtRtCouplerEnable", new string[] {
			"bool", "enable"}, 
			new dbgSetPtRtCouplerEnableInvoker(this), false));
		
		addFunction(new AsynchronLocalFunction("dbgSetEstimatorTrainingEnable", new string[] {
			"bool", "enable"}, 
			new dbgSetEstimatorTrainingEnableInvoker(this), false));
		
		addFunction(new AsynchronLocalFunction("dbgSetRegulatorTrainingEnable", new string[] {
			"bool", "enable"}, 
			new dbgSetRegulatorTrainingEnableInvoker(this), false));
		
		addFunction(new AsynchronLocalFunction("dbgTrigSoftCouplerReset", new string[] {
				}, new dbgTrigSoftCouplerResetInvoker(this), false));
		
		addFunction(new AsynchronLocalFunction("setDriftOverride", new string[] {
			"bool", "enable"}, 
			new setDriftOverrideInvoker(this), false));
		
		addFunction(new AsynchronLocalFunction("setDriftGain", new string[] {
			"bool", "hi"}, 
			new setDriftGainInvoker(this), false));
		
		addFunction(new AsynchronLocalFunction("checkDrift", new string[] {
			"bool", "checkpoint", 
			"bool", "calculateUOffset", 
			"bool", "setRT", 
			"bool", "setSetPoint"}, 
			new checkDriftInvoker(this), false));
		
		addFunction(new AsynchronLocalFunction("setDriftConstants", new string[] {
			"double", "seebeck", 
			"double", "tau"}, 
			new setDriftConstantsInvoker(this), false));
		
		addFunction(new AsynchronLocalFunction("setDriftUOffset", new string[] {
			"double", "uOffset", 
			"bool", "updateCheckpoint", 
			"bool", "setRT", 
			"bool", "setSetPoint"}, 
			new setDriftUOffsetInvoker(this), false));
		
		addFunction(new AsynchronLocalFunction("setDriftDiffCouplerEnable", new string[] {
			"bool", "enable"}, 
			new setDriftDiffCouplerEnableInvoker(this), false));
		
		addFunction(new AsynchronLocalFunction("setDriftDiffCouplerTau", new string[] {
			"double", "tau"}, 
			new setDriftDiffCouplerTauInvoker(this), false));
		
		addFunction(new AsynchronLocalFunction("dbgSetGainMode", new string[] {
			"int16", "mode"}, 
			new dbgSetGainModeInvoker(this), false));
		
		addFunction(new AsynchronLocalFunction("dbgTrigCoolerRegulatorMode", new string[] {
			"int16", "mode"}, 
			new dbgTrigCoolerRegulatorModeInvoker(this), false));
		
		addFunction(new AsynchronLocalFunction("dbgTrigAbsRegulatorMode", new string[] {
			"int16", "mode"}, 
			new dbgTrigAbsRegulatorModeInvoker(this), false));
		
		addFunction(new SynchronLocalFunction("hackGetPtCalibrationTemperature", "double", new string[] {
			"int16", "index"}, 
			new hackGetPtCalibrationTemperatureInvoker(this), false));
		
		addFunction(new SynchronLocalFunction("hackGetPtCalibrationAD", "double", new string[] {
			"int16", "index"}, 
			new hackGetPtCalibrationADInvoker(this), false));
		
		addFunction(new AsynchronLocalFunction("hackRemovePtCalibrationPoint", new string[] {
			"int16", "index"}, 
			new hackRemovePtCalibrationPointInvoker(this), false));
		
		addFunction(new AsynchronLocalFunction("dbgTestHeatflowCalibration", new string[] {
				}, new dbgTestHeatflowCalibrationInvoker(this), false));
		
		addFunction(new AsynchronLocalFunction("dbgSampleHeatflow", new string[] {
			"bool", "isothermal"}, 
			new dbgSampleHeatflowInvoker(this), false));
		
		addFunction(new AsynchronLocalFunction("StartImpulseCalibration", new string[] {
			"int16", "method"}, 
			new StartImpulseCalibrationInvoker(this), false));
	// AsynchronRemoteFunction entries pass null where local ones pass an invoker. Each remote
	// declaration's types and order must match what the corresponding On* method appends; for
	// example, this one is two doubles, time then temperature.
	indexOnTargetTemperatureReached = addFunction(new AsynchronRemoteFunction("OnTargetTemperatureReached", new string[] {
			"double", "time", 
			"double", "temperature"}, null));
	indexOnScanStarted = addFunction(new AsynchronRemoteFunction("OnScanStarted", new string[] {
			"double", "time", 
			"double", "startTemperature", 
			"double", "duration", 
			"double", "endTemperature"}, null));
	indexOnScanData = addFunction(new AsynchronRemoteFunction("OnScanData", new string[] {
			"double", "time", 
			"double", "dTdt", 
			"double", "finalTemperature", 
			"double", "timeLeft"}, null));
	indexOnScanEnded = addFunction(new AsynchronRemoteFunction("OnScanEnded", new string[] {
			"double", "time", 
			"double", "finalTemperature"}, null));
	indexOnScanAborted = addFunction(new AsynchronRemoteFunction("OnScanAborted", new string[] {
			"double", "time"}, null));
	indexOnCpuTemp = addFunction(new AsynchronRemoteFunction("OnCpuTemp", new string[] {
			"double", "time", 
			"double", "cpuT", 
			"double", "filtCpuT"}, null));
	indexOnResetResults = addFunction(new AsynchronRemoteFunction("OnResetResults", new string[] {
			"double", "seebeck", 
			"double", "tau"}, null));
	indexOnFineHeaterRtAdOffset = addFunction(new AsynchronRemoteFunction("OnFineHeaterRtAdOffset", new string[] {
			"double", "time", 
			"double", "adOffset"}, null));
	// Declares a double followed by eight int32 parameters, the same layout that
	// OnEstimatedPostDetectorAd writes.
	indexOnEstimatedPostDetectorAd = addFunction(new AsynchronRemoteFunction("OnEstimatedPostDetectorAd", new string[] {
			"double", "time", 
			"int32", "estAd0", 
			"int32", "estAd1", 
			"int32", "estAd2", 
			"int32", "estAd3", 
			"int32", "estAd4", 
			"int32", "estAd5", 
			"int32", "estAd6", 
			"int32", "estAd7"}, null));
	// The float entries here correspond to the appendFloat calls in OnRegulationDa.
	indexOnRegulationDa = addFunction(new AsynchronRemoteFunction("OnRegulationDa", new string[] {
			"double", "time", 
			"float", "heat0", 
			"float", "heat1", 
			"float", "heat2", 
			"float", "heat3", 
			"float", "heat4", 
			"float", "heat5", 
			"float", "heat6", 
			"float", "heat7"}, null));
	indexOnSimulatedPost = addFunction(new AsynchronRemoteFunction("OnSimulatedPost", new string[] {
			"double", "time", 
			"int32", "simAd0", 
			"int32", "simAd1", 
			"int32", "simAd2", 
			"int32", "simAd3", 
			"int32", "simAd4", 
			"int32", "simAd5", 
			"int32", "simAd6", 
			"int32", "simAd7"}, null));
	// Registered last. indexonRegulationFailure receives whatever index addFunction returns for
	// it, and onRegulationFailure uses that index when sending.
	indexonRegulationFailure = addFunction(new AsynchronRemoteFunction("onRegulationFailure", new string[] {
			"double", "time"}, null));	
	}
}

}
