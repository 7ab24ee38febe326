/*
 * A client for a thermostat bath supervisor that sends typed calls over an RPC connection and
 * passes incoming events on to registered listeners. The constructor registers every remote
 * function with the RPCClient base. It saves the returned indices, and the public methods later
 * use them to pick the remote function. Each outgoing call borrows a BuildBuffer from a pool,
 * appends its arguments in the registered order, sends the call and returns the buffer. Incoming
 * calls and callbacks are decoded by nested invoker classes, which read fields in the declared
 * order and pass them to each listener. The listener array is shared state, replaced under a lock
 * whenever it changes.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat {
	using System;
	using GaltaVan.Com;
	using GaltaVan.Com.Socket;
	using GaltaVan.LabAssistant.Devices.Com.Rpc;
	using RPC=GaltaVan.LabAssistant.Devices.Com.Rpc.RPC;
	
	public sealed class TAM4BathSupervisorRPC : RPCClient
	{
		/// <summary>
		/// Each index field holds the value addFunction returns in registerFunctions. The field is
		/// written once in the constructor and is then passed to sendSynchronFunc or
		/// sendAsynchronCall to pick the remote function.
		/// </summary>
		private int indexGetIdDevice;
		private int indexrangeCalBeginDescription;
		private int indexrangeCalAppendBeginDescription;
		private int indexrangeCalAddTemperature;
		private int indexrangeCalEndDescriptionAndExecute;
		private int indexstopTemperatureRangeCalibration;
		private int indexstartEstimatorCalibration;
		private int indexstopEstimatorCalibration;
		private int indexstartADReset;
		private int indexabortADReset;
		private int indexsetTargetTemperature;
		private int indexstartLinearScan;
		private int indexstartHarmonicOscillation;
		private int indexsetOverflowPump;
		private int indexcalibrateToMeasuredTemperature;
		private int indexenableRtPtCoupling;
		private int indexenableLocalRegulator;
		private int indexenableRegulationTraining;
		private int indexcancelRegulationTraining;
		private int indexsetBeNice;
		private int indexsetCouplerTau;
		private int indexsetLocalRegulatorPID;
		private int indexsetStdDevTau;
		private int indexdbgSetNoiseEnable;
		private int indexdbgSetPtRtCouplerEnable;
		private int indexdbgSetEstimatorTrainingEnable;
		private int indexdbgSetRegulatorTrainingEnable;
		private int indexdbgTrigSoftCouplerReset;
		private int indexsetDriftOverride;
		private int indexsetDriftGain;
		private int indexcheckDrift;
		private int indexsetDriftConstants;
		private int indexsetDriftUOffset;
		private int indexsetDriftDiffCouplerEnable;
		private int indexsetDriftDiffCouplerTau;
		private int indexdbgSetGainMode;
		private int indexdbgTrigCoolerRegulatorMode;
		private int indexdbgTrigAbsRegulatorMode;
		private int indexhackGetPtCalibrationTemperature;
		private int indexhackGetPtCalibrationAD;
		private int indexhackRemovePtCalibrationPoint;
		private int indexdbgTestHeatflowCalibration;
		private int indexdbgSampleHeatflow;
		private int indexStartImpulseCalibration;

		/// <summary>
		/// Starts as an empty array rather than null, so the dispatch loops run zero times before
		/// any listener is added. Each add or remove swaps in a new array and never changes the old
		/// one, so a reader holding the old reference sees a stable list.
		/// </summary>
		private TAM4BathSupervisorListener[] listeners=new TAM4BathSupervisorListener[0];

		/// <summary>
		/// The base constructor runs first and gets the socket and RPC info. registerFunctions then
		/// fills every index field, so all public call methods work as soon as construction
		/// returns.
		/// </summary>
		public TAM4BathSupervisorRPC(ReceiverSocket receiver, ExtensiveRPCInfo rpcInfo) : base(receiver, rpcInfo)
		{
			registerFunctions();
		}

		/// <summary>
		/// Duplicates are not checked. Adding the same listener twice makes it receive each event
		/// twice, until one removeListener call clears both entries.
		/// </summary>
		public void addListener(TAM4BathSupervisorListener listener)
		{
			// addListener and removeListener lock the same object, so two concurrent changes
			// cannot both copy the old array and lose one of the updates.
			lock(this)
			{
				// Copy-on-write: the array is grown by one. For example, with 2 listeners the new
				// array has length 3, slots 0 and 1 hold the old entries and slot 2 gets the new
				// one.
				TAM4BathSupervisorListener[] temp = new TAM4BathSupervisorListener[listeners.Length + 1];
				for(int i = 0; i < listeners.Length; i++)
					temp[i] = listeners[i];
				temp[listeners.Length] = listener;
				// The new array is published only after it is fully built, so an invoker reading
				// listeners without the lock never sees a half-filled array.
				listeners = temp;
			}
		}

		/// <summary>
		/// Every entry that compares equal with != is dropped, not just the first one. Removing a
		/// listener that is not present still builds a new array with the same contents.
		/// </summary>
		public void removeListener(TAM4BathSupervisorListener listener)
		{
			lock(this)
			{
				int tempPos = 0, i;
				TAM4BathSupervisorListener[] temp;
				// The scratch array is sized to the current length, because in the worst case
				// nothing matches and every entry is kept.
				TAM4BathSupervisorListener[] kept = new TAM4BathSupervisorListener[listeners.Length];
				// Compacts the kept entries to the front of a scratch array. tempPos
				// ends as the number of entries kept, for example 3 entries with one match leaves
				// tempPos at 2.
				for(i=0;i<listeners.Length;i++)
					if(listeners[i]!=listener)
						kept[tempPos++]=listeners[i];
				// The result is trimmed to exactly tempPos entries. Publishing the scratch array
				// instead would leave null slots at the end, and the dispatch loops would call
				// into them.
				temp = new TAM4BathSupervisorListener[tempPos];
				for(i=0;i<tempPos;i++)
					temp[i]=kept[i];
				listeners=temp;
			}
		}

		/// <summary>
		/// A synchronous call with no arguments. It is registered with result type "TStr" and
		/// returns the string read from the reply buffer.
		/// </summary>
		public string GetIdDevice()
		{

			// The build buffer stays empty because the call has no arguments, but sendSynchronFunc
			// still needs one.
			BuildBuffer __buffer = buildBufferPool.getBuildBufferSynchronized();

			ExtractBuffer __exBuffer = extractBufferPool.getExtractBufferSynchronized();
			// The reply is read from __exBuffer right after this call, so this call is where the
			// response lands in that buffer.
			sendSynchronFunc(indexGetIdDevice, __buffer, __exBuffer);
			// The build buffer goes back to its pool as soon as the call is sent. Only the extract
			// buffer is needed to decode the result.
			buildBufferPool.returnObjectSynchronized(__buffer);
			try
			{
				string __returnValue = __exBuffer.readString();
				// The extract buffer is returned only after the value has been read out of it,
				// because reading from a buffer already handed back could see another call's data.
				extractBufferPool.returnObjectSynchronized(__exBuffer);
				return __returnValue;
			}
			catch(Exception)
			{
				// Any exception from the read is replaced by an RPCException with a fixed message.
				// The original exception is not attached.
				throw new RPCException("Failed to parse response");
			}
		}

		/// <summary>
		/// This class keeps no state between the range calibration calls. Begin, append,
		/// add-temperature and end-and-execute are sent as separate one-way calls in whatever order
		/// the caller issues them.
		/// </summary>
		public void rangeCalBeginDescription()
		{

			BuildBuffer __buffer = buildBufferPool.getBuildBufferSynchronized();
			// A one-way call: no extract buffer is taken and nothing is read back. An empty build
			// buffer matches the empty parameter list registered for this function.
			sendAsynchronCall(indexrangeCalBeginDescription, __buffer);
			buildBufferPool.returnObjectSynchronized(__buffer);
		}

		public void rangeCalAppendBeginDescription()
		{

			BuildBuffer __buffer = buildBufferPool.getBuildBufferSynchronized();
			sendAsynchronCall(indexrangeCalAppendBeginDescription, __buffer);
			buildBufferPool.returnObjectSynchronized(__buffer);
		}

		/// <summary>
		/// Appends one double, matching the registered signature {"double", "temperature"}. The
		/// caller can invoke it repeatedly between the begin and end calls to send several
		/// temperatures.
		/// </summary>
		public void rangeCalAddTemperature(double temperature)
		{

			BuildBuffer __buffer = buildBufferPool.getBuildBufferSynchronized();
			// Only the value travels. The parameter name in the registration is metadata, so the
			// position in the buffer is what the remote side sees.
			__buffer.appendDouble(temperature);
			sendAsynchronCall(indexrangeCalAddTemperature, __buffer);
			buildBufferPool.returnObjectSynchronized(__buffer);
		}

		public void rangeCalEndDescriptionAndExecute()
		{

			BuildBuffer __buffer = buildBufferPool.getBuildBufferSynchronized();
			sendAsynchronCall(indexrangeCalEndDescriptionAndExecute, __buffer);
			buildBufferPool.returnObjectSynchronized(__buffer);
		}

		public void stopTemperatureRangeCalibration()
		{

			BuildBuffer __buffer = buildBufferPool.getBuildBufferSynchronized();
			sendAsynchronCall(indexstopTemperatureRangeCalibration, __buffer);
			buildBufferPool.returnObjectSynchronized(__buffer);
		}

		public void startEstimatorCalibration()
		{

			BuildBuffer __buffer = buildBufferPool.getBuildBufferSynchronized();
			sendAsynchronCall(indexstartEstimatorCalibration, __buffer);
			buildBufferPool.returnObjectSynchronized(__buffer);
		}

		public void stopEstimatorCalibration()
		{

			BuildBuffer __buffer = buildBufferPool.getBuildBufferSynchronized();
			sendAsynchronCall(indexstopEstimatorCalibration, __buffer);
			buildBufferPool.returnObjectSynchronized(__buffer);
		}

		public void startADReset()
		{

			BuildBuffer __buffer = buildBufferPool.getBuildBufferSynchronized();
			sendAsynchronCall(indexstartADReset, __buffer);
			buildBufferPool.returnObjectSynchronized(__buffer);
		}

		public void abortADReset()
		{

			BuildBuffer __buffer = buildBufferPool.getBuildBufferSynchronized();
			sendAsynchronCall(indexabortADReset, __buffer);
			buildBufferPool.returnObjectSynchronized(__buffer);
		}

		/// <summary>
		/// Besides the one-way send, this function's registration carries
		/// setTargetTemperatureCallbackInvoker. Listeners can therefore get a
		/// setTargetTemperatureCallback with the same temperature plus a time value.
		/// </summary>
		public void setTargetTemperature(double temperature)
		{

			BuildBuffer __buffer = buildBufferPool.getBuildBufferSynchronized();
			__buffer.appendDouble(temperature);
			sendAsynchronCall(indexsetTargetTemperature, __buffer);
			buildBufferPool.returnObjectSynchronized(__buffer);
		}

		/// <summary>
		/// Arguments are appended in the registered order, temperature then duration. Swapping the
		/// two appendDouble lines would silently swap the values on the remote side, because both
		/// have the same type.
		/// </summary>
		public void startLinearScan(double temperature, double duration)
		{

			BuildBuffer __buffer = buildBufferPool.getBuildBufferSynchronized();
			__buffer.appendDouble(temperature);
			__buffer.appendDouble(duration);
			sendAsynchronCall(indexstartLinearScan, __buffer);
			buildBufferPool.returnObjectSynchronized(__buffer);
		}

		/// <summary>
		/// Period is appended before amplitude, matching the registration and the order
		/// startHarmonicOscillationCallbackInvoker reads them back.
		/// </summary>
		public void startHarmonicOscillation(double period, double amplitude)
		{

			BuildBuffer __buffer = buildBufferPool.getBuildBufferSynchronized();
			__buffer.appendDouble(period);
			__buffer.appendDouble(amplitude);
			sendAsynchronCall(indexstartHarmonicOscillation, __buffer);
			buildBufferPool.returnObjectSynchronized(__buffer);
		}

		/// <summary>
		/// A single boolean, echoed back to listeners through setOverflowPumpCallbackInvoker once
		/// the callback arrives.
		/// </summary>
		public void setOverflowPump(bool on)
		{

			BuildBuffer __buffer = buildBufferPool.getBuildBufferSynchronized();
			__buffer.appendBoolean(on);
			sendAsynchronCall(indexsetOverflowPump, __buffer);
			buildBufferPool.returnObjectSynchronized(__buffer);
		}

		/// <summary>
		/// A one-way call with one double. No reply or callback is registered for it, so the caller
		/// gets no confirmation through this class.
		/// </summary>
		public void calibrateToMeasuredTemperature(double measuredTemperature)
		{

			BuildBuffer __buffer = buildBufferPool.getBuildBufferSynchronized();
			__buffer.appendDouble(measuredTemperature);
			sendAsynchronCall(indexcalibrateToMeasuredTemperature, __buffer);
			buildBufferPool.returnObjectSynchronized(__buffer);
		}

		/// <summary>
		/// One of several single-boolean calls. Each differs only in the index passed to
		/// sendAsynchronCall, so a copied body must use its own index field or it reaches the wrong
		/// function.
		/// </summary>
		public void enableRtPtCoupling(bool enabled)
		{

			BuildBuffer __buffer = buildBufferPool.getBuildBufferSynchronized();
			__buffer.appendBoolean(enabled);
			sendAsynchronCall(indexenableRtPtCoupling, __buffer);
			buildBufferPool.returnObjectSynchronized(__buffer);
		}

		public void enableLocalRegulator(bool enabled)
		{

			BuildBuffer __buffer = buildBufferPool.getBuildBufferSynchronized();
			__buffer.appendBoolean(enabled);
			sendAsynchronCall(indexenableLocalRegulator, __buffer);
			buildBufferPool.returnObjectSynchronized(__buffer);
		}

		public void enableRegulationTraining(bool enabled)
		{

			BuildBuffer __buffer = buildBufferPool.getBuildBufferSynchronized();
			__buffer.appendBoolean(enabled);
			sendAsynchronCall(indexenableRegulationTraining, __buffer);
			buildBufferPool.returnObjectSynchronized(__buffer);
		}

		public void cancelRegulationTraining()
		{

			BuildBuffer __buffer = buildBufferPool.getBuildBufferSynchronized();
			sendAsynchronCall(indexcancelRegulationTraining, __buffer);
			buildBufferPool.returnObjectSynchronized(__buffer);
		}

		/// <summary>
		/// Registered as {"bool", "nice"}. The boolean is the only payload.
		/// </summary>
		public void setBeNice(bool nice)
		{

			BuildBuffer __buffer = buildBufferPool.getBuildBufferSynchronized();
			__buffer.appendBoolean(nice);
			sendAsynchronCall(indexsetBeNice, __buffer);
			buildBufferPool.returnObjectSynchronized(__buffer);
		}

		/// <summary>
		/// Sends one double. setStdDevTau and setDriftDiffCouplerTau have the same layout but
		/// different indices.
		/// </summary>
		public void setCouplerTau(double tau)
		{

			BuildBuffer __buffer = buildBufferPool.getBuildBufferSynchronized();
			__buffer.appendDouble(tau);
			sendAsynchronCall(indexsetCouplerTau, __buffer);
			buildBufferPool.returnObjectSynchronized(__buffer);
		}

		/// <summary>
		/// Three doubles in the order p, i, d. The registration lists them in that order, and the
		/// remote side matches them by position.
		/// </summary>
		public void setLocalRegulatorPID(double p, double i, double d)
		{

			BuildBuffer __buffer = buildBufferPool.getBuildBufferSynchronized();
			__buffer.appendDouble(p);
			__buffer.appendDouble(i);
			__buffer.appendDouble(d);
			sendAsynchronCall(indexsetLocalRegulatorPID, __buffer);
			buildBufferPool.returnObjectSynchronized(__buffer);
		}

		public void setStdDevTau(double tau)
		{

			BuildBuffer __buffer = buildBufferPool.getBuildBufferSynchronized();
			__buffer.appendDouble(tau);
			sendAsynchronCall(indexsetStdDevTau, __buffer);
			buildBufferPool.returnObjectSynchronized(__buffer);
		}

		/// <summary>
		/// The dbg-prefixed calls have the same one-way shape as the others. Nothing in this class
		/// treats them differently.
		/// </summary>
		public void dbgSetNoiseEnable(bool enable)
		{

			BuildBuffer __buffer = buildBufferPool.getBuildBufferSynchronized();
			__buffer.appendBoolean(enable);
			sendAsynchronCall(indexdbgSetNoiseEnable, __buffer);
			buildBufferPool.returnObjectSynchronized(__buffer);
		}

		public void dbgSetPtRtCouplerEnable(bool enable)
		{

			BuildBuffer __buffer = buildBufferPool.getBuildBufferSynchronized();
			__buffer.appendBoolean(enable);
			sendAsynchronCall(indexdbgSetPtRtCouplerEnable, __buffer);
			buildBufferPool.returnObjectSynchronized(__buffer);
		}

		public void dbgSetEstimatorTrainingEnable(bool enable)
		{

			BuildBuffer __buffer = buildBufferPool.getBuildBufferSynchronized();
			__buffer.appendBoolean(enable);
			sendAsynchronCall(indexdbgSetEstimatorTrainingEnable, __buffer);
			buildBufferPool.returnObjectSynchronized(__buffer);
		}

		public void dbgSetRegulatorTrainingEnable(bool enable)
		{

			BuildBuffer __buffer = buildBufferPool.getBuildBufferSynchronized();
			__buffer.appendBoolean(enable);
			sendAsynchronCall(indexdbgSetRegulatorTrainingEnable, __buffer);
			buildBufferPool.returnObjectSynchronized(__buffer);
		}

		/// <summary>
		/// No arguments, so the empty buffer matches the empty parameter list.
		/// </summary>
		public void dbgTrigSoftCouplerReset()
		{

			BuildBuffer __buffer = buildBufferPool.getBuildBufferSynchronized();
			sendAsynchronCall(indexdbgTrigSoftCouplerReset, __buffer);
			buildBufferPool.returnObjectSynchronized(__buffer);
		}

		public void setDriftOverride(bool enable)
		{

			BuildBuffer __buffer = buildBufferPool.getBuildBufferSynchronized();
			__buffer.appendBoolean(enable);
			sendAsynchronCall(indexsetDriftOverride, __buffer);
			buildBufferPool.returnObjectSynchronized(__buffer);
		}

		/// <summary>
		/// The boolean is sent as is. Its meaning is decided by the remote function.
		/// </summary>
		public void setDriftGain(bool hi)
		{

			BuildBuffer __buffer = buildBufferPool.getBuildBufferSynchronized();
			__buffer.appendBoolean(hi);
			sendAsynchronCall(indexsetDriftGain, __buffer);
			buildBufferPool.returnObjectSynchronized(__buffer);
		}

		/// <summary>
		/// Four booleans in the fixed order checkpoint, calculateUOffset, setRT, setSetPoint. Since
		/// all have the same type, a reordering would not fail and would change which flags are
		/// set.
		/// </summary>
		public void checkDrift(bool checkpoint, bool calculateUOffset, bool setRT, bool setSetPoint)
		{

			BuildBuffer __buffer = buildBufferPool.getBuildBufferSynchronized();
			__buffer.appendBoolean(checkpoint);
			__buffer.appendBoolean(calculateUOffset);
			__buffer.appendBoolean(setRT);
			__buffer.appendBoolean(setSetPoint);
			sendAsynchronCall(indexcheckDrift, __buffer);
			buildBufferPool.returnObjectSynchronized(__buffer);
		}

		/// <summary>
		/// Two doubles, seebeck then tau. OnResetResults later delivers a pair with the same names
		/// in the same order.
		/// </summary>
		public void setDriftConstants(double seebeck, double tau)
		{

			BuildBuffer __buffer = buildBufferPool.getBuildBufferSynchronized();
			__buffer.appendDouble(seebeck);
			__buffer.appendDouble(tau);
			sendAsynchronCall(indexsetDriftConstants, __buffer);
			buildBufferPool.returnObjectSynchronized(__buffer);
		}

		/// <summary>
		/// A mixed layout: one double followed by three booleans. The appends must keep this
		/// sequence to match the registered type list {"double", "bool", "bool", "bool"}.
		/// </summary>
		public void setDriftUOffset(double uOffset, bool updateCheckpoint, bool setRT, bool setSetPoint)
		{

			BuildBuffer __buffer = buildBufferPool.getBuildBufferSynchronized();
			__buffer.appendDouble(uOffset);
			__buffer.appendBoolean(updateCheckpoint);
			__buffer.appendBoolean(setRT);
			__buffer.appendBoolean(setSetPoint);
			sendAsynchronCall(indexsetDriftUOffset, __buffer);
			buildBufferPool.returnObjectSynchronized(__buffer);
		}

		public void setDriftDiffCouplerEnable(bool enable)
		{

			BuildBuffer __buffer = buildBufferPool.getBuildBufferSynchronized();
			__buffer.appendBoolean(enable);
			sendAsynchronCall(indexsetDriftDiffCouplerEnable, __buffer);
			buildBufferPool.returnObjectSynchronized(__buffer);
		}

		public void setDriftDiffCouplerTau(double tau)
		{

			BuildBuffer __buffer = buildBufferPool.getBuildBufferSynchronized();
			__buffer.appendDouble(tau);
			sendAsynchronCall(indexsetDriftDiffCouplerTau, __buffer);
			buildBufferPool.returnObjectSynchronized(__buffer);
		}

		/// <summary>
		/// The C# parameter is an int, but it is appended with appendInt16 and registered as
		/// "int16". Callers should keep mode within -32768 to 32767.
		/// </summary>
		public void dbgSetGainMode(int mode)
		{

			BuildBuffer __buffer = buildBufferPool.getBuildBufferSynchronized();
			__buffer.appendInt16(mode);
			sendAsynchronCall(indexdbgSetGainMode, __buffer);
			buildBufferPool.returnObjectSynchronized(__buffer);
		}

		/// <summary>
		/// Same int16 layout as dbgSetGainMode. Only the target index differs.
		/// </summary>
		public void dbgTrigCoolerRegulatorMode(int mode)
		{

			BuildBuffer __buffer = buildBufferPool.getBuildBufferSynchronized();
			__buffer.appendInt16(mode);
			sendAsynchronCall(indexdbgTrigCoolerRegulatorMode, __buffer);
			buildBufferPool.returnObjectSynchronized(__buffer);
		}

		public void dbgTrigAbsRegulatorMode(int mode)
		{

			BuildBuffer __buffer = buildBufferPool.getBuildBufferSynchronized();
			__buffer.appendInt16(mode);
			sendAsynchronCall(indexdbgTrigAbsRegulatorMode, __buffer);
			buildBufferPool.returnObjectSynchronized(__buffer);
		}

		/// <summary>
		/// A synchronous call with an int16 argument and a double result. It follows the same
		/// buffer sequence as GetIdDevice: build, send, return the build buffer, read, then return
		/// the extract buffer.
		/// </summary>
		public double hackGetPtCalibrationTemperature(int index)
		{

			BuildBuffer __buffer = buildBufferPool.getBuildBufferSynchronized();
			// The index argument is appended before the extract buffer is taken, so the build
			// buffer is complete by the time sendSynchronFunc sends it.
			__buffer.appendInt16(index);
			ExtractBuffer __exBuffer = extractBufferPool.getExtractBufferSynchronized();
			sendSynchronFunc(indexhackGetPtCalibrationTemperature, __buffer, __exBuffer);
			buildBufferPool.returnObjectSynchronized(__buffer);
			try
			{
				double __returnValue = __exBuffer.readDouble();
				extractBufferPool.returnObjectSynchronized(__exBuffer);
				return __returnValue;
			}
			catch(Exception)
			{
				// A failed read surfaces as RPCException("Failed to parse response"), the same as
				// in the other synchronous methods.
				throw new RPCException("Failed to parse response");
			}
		}

		/// <summary>
		/// The same layout as hackGetPtCalibrationTemperature: int16 index in, double out. Only the
		/// remote function index differs.
		/// </summary>
		public double hackGetPtCalibrationAD(int index)
		{

			BuildBuffer __buffer = buildBufferPool.getBuildBufferSynchronized();
			__buffer.appendInt16(index);
			ExtractBuffer __exBuffer = extractBufferPool.getExtractBufferSynchronized();
			sendSynchronFunc(indexhackGetPtCalibrationAD, __buffer, __exBuffer);
			buildBufferPool.returnObjectSynchronized(__buffer);
			try
			{
				double __returnValue = __exBuffer.readDouble();
				extractBufferPool.returnObjectSynchronized(__exBuffer);
				return __returnValue;
			}
			catch(Exception)
			{
				throw new RPCException("Failed to parse response");
			}
		}

		/// <summary>
		/// Sends the same int16 index as the two getters above but as a one-way call, so nothing
		/// confirms the removal to the caller.
		/// </summary>
		public void hackRemovePtCalibrationPoint(int index)
		{

			BuildBuffer __buffer = buildBufferPool.getBuildBufferSynchronized();
			__buffer.appendInt16(index);
			sendAsynchronCall(indexhackRemovePtCalibrationPoint, __buffer);
			buildBufferPool.returnObjectSynchronized(__buffer);
		}

		public void dbgTestHeatflowCalibration()
		{

			BuildBuffer __buffer = buildBufferPool.getBuildBufferSynchronized();
			sendAsynchronCall(indexdbgTestHeatflowCalibration, __buffer);
			buildBufferPool.returnObjectSynchronized(__buffer);
		}

		/// <summary>
		/// One boolean. The registration adds no callback, so listeners get nothing back for this
		/// call.
		/// </summary>
		public void dbgSampleHeatflow(bool isothermal)
		{

			BuildBuffer __buffer = buildBufferPool.getBuildBufferSynchronized();
			__buffer.appendBoolean(isothermal);
			sendAsynchronCall(indexdbgSampleHeatflow, __buffer);
			buildBufferPool.returnObjectSynchronized(__buffer);
		}

		/// <summary>
		/// The int method value is sent as int16, so the same 16-bit range applies as for the dbg
		/// mode calls.
		/// </summary>
		public void StartImpulseCalibration(int method)
		{

			BuildBuffer __buffer = buildBufferPool.getBuildBufferSynchronized();
			__buffer.appendInt16(method);
			sendAsynchronCall(indexStartImpulseCalibration, __buffer);
			buildBufferPool.returnObjectSynchronized(__buffer);
		}

		/// <summary>
		/// Attached to the setTargetTemperature registration. When the callback arrives, invoke
		/// gets a time value and a buffer holding the call's original argument. It reads that
		/// argument back and passes both to each listener.
		/// </summary>
		private sealed class setTargetTemperatureCallbackInvoker : RPC.CallbackInvoker
		{
			private TAM4BathSupervisorRPC owner;

			internal setTargetTemperatureCallbackInvoker(TAM4BathSupervisorRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(double _time, ExtractBuffer _input)
			{
				double temperature = _input.readDouble();
				// foreach on an array evaluates owner.listeners once. A listener added or removed
				// while this loop runs takes effect from the next event, not partway through this
				// one.
				foreach(TAM4BathSupervisorListener listener in owner.listeners)
					listener.setTargetTemperatureCallback(_time, temperature);
			}
		}

		/// <summary>
		/// Reads temperature then duration, the same order startLinearScan appended them. The time
		/// value comes from the caller of invoke, not from the buffer.
		/// </summary>
		private sealed class startLinearScanCallbackInvoker : RPC.CallbackInvoker
		{
			private TAM4BathSupervisorRPC owner;

			internal startLinearScanCallbackInvoker(TAM4BathSupervisorRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(double _time, ExtractBuffer _input)
			{
				double temperature = _input.readDouble();
				double duration = _input.readDouble();
				foreach(TAM4BathSupervisorListener listener in owner.listeners)
					listener.startLinearScanCallback(_time, temperature, duration);
			}
		}

		/// <summary>
		/// Decodes period then amplitude for startHarmonicOscillationCallback, mirroring the order
		/// in which startHarmonicOscillation wrote them.
		/// </summary>
		private sealed class startHarmonicOscillationCallbackInvoker : RPC.CallbackInvoker
		{
			private TAM4BathSupervisorRPC owner;

			internal startHarmonicOscillationCallbackInvoker(TAM4BathSupervisorRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(double _time, ExtractBuffer _input)
			{
				double period = _input.readDouble();
				double amplitude = _input.readDouble();
				foreach(TAM4BathSupervisorListener listener in owner.listeners)
					listener.startHarmonicOscillationCallback(_time, period, amplitude);
			}
		}

		/// <summary>
		/// Reads one boolean and passes it with the time value to setOverflowPumpCallback.
		/// </summary>
		private sealed class setOverflowPumpCallbackInvoker : RPC.CallbackInvoker
		{
			private TAM4BathSupervisorRPC owner;

			internal setOverflowPumpCallbackInvoker(TAM4BathSupervisorRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(double _time, ExtractBuffer _input)
			{
				bool on = _input.readBoolean();
				foreach(TAM4BathSupervisorListener listener in owner.listeners)
					listener.setOverflowPumpCallback(_time, on);
			}
		}
		/// <summary>
		/// Handles a call the remote side makes on this client, registered as
		/// AsynchronLocalFunction "OnTargetTemperatureReached". Unlike the callback invokers, the
		/// time is the first field in the buffer.
		/// </summary>
		private sealed class OnTargetTemperatureReachedInvoker : RPC.AsynchronCallInvoker
		{
			private TAM4BathSupervisorRPC owner;

			internal OnTargetTemperatureReachedInvoker(TAM4BathSupervisorRPC owner )
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				// Fields are read one after another, so the read order must follow the registered
				// type list. Reading temperature first here would return the time value as the
				// temperature.
				double time = _input.readDouble();
				double temperature = _input.readDouble();
				foreach(TAM4BathSupervisorListener listener in owner.listeners)
					listener.OnTargetTemperatureReached(time, temperature);
			}
		}

		/// <summary>
		/// Reads four doubles: time, startTemperature, duration, endTemperature. This matches the
		/// four entries registered for OnScanStarted.
		/// </summary>
		private sealed class OnScanStartedInvoker : RPC.AsynchronCallInvoker
		{
			private TAM4BathSupervisorRPC owner;

			internal OnScanStartedInvoker(TAM4BathSupervisorRPC owner )
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				double time = _input.readDouble();
				double startTemperature = _input.readDouble();
				double duration = _input.readDouble();
				double endTemperature = _input.readDouble();
				foreach(TAM4BathSupervisorListener listener in owner.listeners)
					listener.OnScanStarted(time, startTemperature, duration, endTemperature);
			}
		}

		/// <summary>
		/// Decodes time, dTdt, finalTemperature and timeLeft in the registered order, then forwards
		/// them to OnScanData.
		/// </summary>
		private sealed class OnScanDataInvoker : RPC.AsynchronCallInvoker
		{
			private TAM4BathSupervisorRPC owner;

			internal OnScanDataInvoker(TAM4BathSupervisorRPC owner )
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				double time = _input.readDouble();
				double dTdt = _input.readDouble();
				double finalTemperature = _input.readDouble();
				double timeLeft = _input.readDouble();
				foreach(TAM4BathSupervisorListener listener in owner.listeners)
					listener.OnScanData(time, dTdt, finalTemperature, timeLeft);
			}
		}

		/// <summary>
		/// Two doubles, time then finalTemperature, forwarded to OnScanEnded.
		/// </summary>
		private sealed class OnScanEndedInvoker : RPC.AsynchronCallInvoker
		{
			private TAM4BathSupervisorRPC owner;

			internal OnScanEndedInvoker(TAM4BathSupervisorRPC owner )
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				double time = _input.readDouble();
				double finalTemperature = _input.readDouble();
				foreach(TAM4BathSupervisorListener listener in owner.listeners)
					listener.OnScanEnded(time, finalTemperature);
			}
		}

		/// <summary>
		/// Carries only a time value. OnScanAborted gets no temperature.
		/// </summary>
		private sealed class OnScanAbortedInvoker : RPC.AsynchronCallInvoker
		{
			private TAM4BathSupervisorRPC owner;

			internal OnScanAbortedInvoker(TAM4BathSupervisorRPC owner )
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				double time = _input.readDouble();
				foreach(TAM4BathSupervisorListener listener in owner.listeners)
					listener.OnScanAborted(time);
			}
		}

		/// <summary>
		/// Reads time, cpuT and filtCpuT as three doubles and forwards them to OnCpuTemp in that
		/// order.
		/// </summary>
		private sealed class OnCpuTempInvoker : RPC.AsynchronCallInvoker
		{
			private TAM4BathSupervisorRPC owner;

			internal OnCpuTempInvoker(TAM4BathSupervisorRPC owner )
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				double time = _input.readDouble();
				double cpuT = _input.readDouble();
				double filtCpuT = _input.readDouble();
				foreach(TAM4BathSupervisorListener listener in owner.listeners)
					listener.OnCpuTemp(time, cpuT, filtCpuT);
			}
		}

		/// <summary>
		/// The only local function with no time field. The first double read is seebeck and the
		/// second is tau, as registered for OnResetResults.
		/// </summary>
		private sealed class OnResetResultsInvoker : RPC.AsynchronCallInvoker
		{
			private TAM4BathSupervisorRPC owner;

			internal OnResetResultsInvoker(TAM4BathSupervisorRPC owner )
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				double seebeck = _input.readDouble();
				double tau = _input.readDouble();
				foreach(TAM4BathSupervisorListener listener in owner.listeners)
					listener.OnResetResults(seebeck, tau);
			}
		}

		/// <summary>
		/// Two doubles, time then adOffset, forwarded to OnFineHeaterRtAdOffset.
		/// </summary>
		private sealed class OnFineHeaterRtAdOffsetInvoker : RPC.AsynchronCallInvoker
		{
			private TAM4BathSupervisorRPC owner;

			internal OnFineHeaterRtAdOffsetInvoker(TAM4BathSupervisorRPC owner )
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				double time = _input.readDouble();
				double adOffset = _input.readDouble();
				foreach(TAM4BathSupervisorListener listener in owner.listeners)
					listener.OnFineHeaterRtAdOffset(time, adOffset);
			}
		}

		/// <summary>
		/// After the double time come eight int32 values read in order 0 to 7. The registration
		/// declares "int32", so readInt32 must be used for them, not readInt16.
		/// </summary>
		private sealed class OnEstimatedPostDetectorAdInvoker : RPC.AsynchronCallInvoker
		{
			private TAM4BathSupervisorRPC owner;

			internal OnEstimatedPostDetectorAdInvoker(TAM4BathSupervisorRPC owner )
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				double time = _input.readDouble();
				int estAd0 = _input.readInt32();
				int estAd1 = _input.readInt32();
				int estAd2 = _input.readInt32();
				int estAd3 = _input.readInt32();
				int estAd4 = _input.readInt32();
				int estAd5 = _input.readInt32();
				int estAd6 = _input.readInt32();
				int estAd7 = _input.readInt32();
				foreach(TAM4BathSupervisorListener listener in owner.listeners)
					listener.OnEstimatedPostDetectorAd(time, estAd0, estAd1, estAd2, estAd3, estAd4, estAd5, estAd6, estAd7);
			}
		}

		/// <summary>
		/// Eight floats follow the time value. The registration declares "float", so the readFloat
		/// calls must not be changed to readDouble, or the fields after the first would be
		/// misaligned.
		/// </summary>
		private sealed class OnRegulationDaInvoker : RPC.AsynchronCallInvoker
		{
			private TAM4BathSupervisorRPC owner;

			internal OnRegulationDaInvoker(TAM4BathSupervisorRPC owner )
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				double time = _input.readDouble();
				float heat0 = _input.readFloat();
				float heat1 = _input.readFloat();
				float heat2 = _input.readFloat();
				float heat3 = _input.readFloat();
				float heat4 = _input.readFloat();
				float heat5 = _input.readFloat();
				float heat6 = _input.readFloat();
				float heat7 = _input.readFloat();
				foreach(TAM4BathSupervisorListener listener in owner.listeners)
					listener.OnRegulationDa(time, heat0, heat1, heat2, heat3, heat4, heat5, heat6, heat7);
			}
		}

		/// <summary>
		/// Same shape as OnEstimatedPostDetectorAd: a time value and eight int32 values, forwarded
		/// to OnSimulatedPost.
		/// </summary>
		private sealed class OnSimulatedPostInvoker : RPC.AsynchronCallInvoker
		{
			private TAM4BathSupervisorRPC owner;

			internal OnSimulatedPostInvoker(TAM4BathSupervisorRPC owner )
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				double time = _input.readDouble();
				int simAd0 = _input.readInt32();
				int simAd1 = _input.readInt32();
				int simAd2 = _input.readInt32();
				int simAd3 = _input.readInt32();
				int simAd4 = _input.readInt32();
				int simAd5 = _input.readInt32();
				int simAd6 = _input.readInt32();
				int simAd7 = _input.readInt32();
				foreach(TAM4BathSupervisorListener listener in owner.listeners)
					listener.OnSimulatedPost(time, simAd0, simAd1, simAd2, simAd3, simAd4, simAd5, simAd6, simAd7);
			}
		}

		/// <summary>
		/// Reads only the time value and calls onRegulationFailure, under that lower-case name, on
		/// each listener.
		/// </summary>
		private sealed class onRegulationFailureInvoker : RPC.AsynchronCallInvoker
		{
			private TAM4BathSupervisorRPC owner;

			internal onRegulationFailureInvoker(TAM4BathSupervisorRPC owner )
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				double time = _input.readDouble();
				foreach(TAM4BathSupervisorListener listener in owner.listeners)
					listener.onRegulationFailure(time);
			}
		}
		/// <summary>
		/// Registers every function with the RPCClient base. Each entry has a name, a result type
		/// for synchronous functions, and a flat array of alternating type and parameter name, for
		/// example {"double", "temperature", "double", "duration"}. Indices are kept only for
		/// remote functions, because this class never sends the local ones. Those local ones are
		/// found by name when the remote side calls them.
		/// </summary>
		private void registerFunctions () {
			// SynchronRemoteFunction takes a result type string before the parameter list. Here
			// "TStr" pairs with the readString in GetIdDevice.
			indexGetIdDevice = addFunction(new RPC.SynchronRemoteFunction("GetIdDevice", "TStr"
				, new string[]{}));
			indexrangeCalBeginDescription = addFunction(new RPC.AsynchronRemoteFunction("rangeCalBeginDescription"
				, new string[]{}));
			indexrangeCalAppendBeginDescription = addFunction(new RPC.AsynchronRemoteFunction("rangeCalAppendBeginDescription"
				, new string[]{}));
			indexrangeCalAddTemperature = addFunction(new RPC.AsynchronRemoteFunction("rangeCalAddTemperature"
				, new string[]{"double", "temperature"}));
			indexrangeCalEndDescriptionAndExecute = addFunction(new RPC.AsynchronRemoteFunction("rangeCalEndDescriptionAndExecute"
				, new string[]{}));
			indexstopTemperatureRangeCalibration = addFunction(new RPC.AsynchronRemoteFunction("stopTemperatureRangeCalibration"
				, new string[]{}));
			indexstartEstimatorCalibration = addFunction(new RPC.AsynchronRemoteFunction("startEstimatorCalibration"
				, new string[]{}));
			indexstopEstimatorCalibration = addFunction(new RPC.AsynchronRemoteFunction("stopEstimatorCalibration"
				, new string[]{}));
			indexstartADReset = addFunction(new RPC.AsynchronRemoteFunction("startADReset"
				, new string[]{}));
			indexabortADReset = addFunction(new RPC.AsynchronRemoteFunction("abortADReset"
				, new string[]{}));
			// The extra third argument attaches a callback invoker to this remote function. Only
			// setTargetTemperature, startLinearScan, startHarmonicOscillation and setOverflowPump
			// are registered this way.
			indexsetTargetTemperature = addFunction(new RPC.AsynchronRemoteFunction("setTargetTemperature"
				, new string[]{"double", "temperature"}
				, new setTargetTemperatureCallbackInvoker(this)));
			indexstartLinearScan = addFunction(new RPC.AsynchronRemoteFunction("startLinearScan"
				, new string[]{"double", "temperature", "double", "duration"}
				, new startLinearScanCallbackInvoker(this)));
			indexstartHarmonicOscillation = addFunction(new RPC.AsynchronRemoteFunction("startHarmonicOscillation"
				, new string[]{"double", "period", "double", "amplitude"}
				, new startHarmonicOscillationCallbackInvoker(this)));
			indexsetOverflowPump = addFunction(new RPC.AsynchronRemoteFunction("setOverflowPump"
				, new string[]{"bool", "on"}
				, new setOverflowPumpCallbackInvoker(this)));
			indexcalibrateToMeasuredTemperature = addFunction(new RPC.AsynchronRemoteFunction("calibrateToMeasuredTemperature"
				, new string[]{"double", "measuredTemperature"}));
			indexenableRtPtCoupling = addFunction(new RPC.AsynchronRemoteFunction("enableRtPtCoupling"
				, new string[]{"bool", "enabled"}));
			indexenableLocalRegulator = addFunction(new RPC.AsynchronRemoteFunction("enableLocalRegulator"
				, new string[]{"bool", "enabled"}));
			indexenableRegulationTraining = addFunction(new RPC.AsynchronRemoteFunction("enableRegulationTraining"
				, new string[]{"bool", "enabled"}));
			indexcancelRegulationTraining = addFunction(new RPC.AsynchronRemoteFunction("cancelRegulationTraining"
				, new string[]{}));
			indexsetBeNice = addFunction(new RPC.AsynchronRemoteFunction("setBeNice"
				, new string[]{"bool", "nice"}));
			indexsetCouplerTau = addFunction(new RPC.AsynchronRemoteFunction("setCouplerTau"
				, new string[]{"double", "tau"}));
			indexsetLocalRegulatorPID = addFunction(new RPC.AsynchronRemoteFunction("setLocalRegulatorPID"
				, new string[]{"double", "p", "double", "i", "double", "d"}));
			indexsetStdDevTau = addFunction(new RPC.AsynchronRemoteFunction("setStdDevTau"
				, new string[]{"double", "tau"}));
			indexdbgSetNoiseEnable = addFunction(new RPC.AsynchronRemoteFunction("dbgSetNoiseEnable"
				, new string[]{"bool", "enable"}));
			indexdbgSetPtRtCouplerEnable = addFunction(new RPC.AsynchronRemoteFunction("dbgSetPtRtCouplerEnable"
				, new string[]{"bool", "enable"}));
			indexdbgSetEstimatorTrainingEnable = addFunction(new RPC.AsynchronRemoteFunction("dbgSetEstimatorTrainingEnable"
				, new string[]{"bool", "enable"}));
			indexdbgSetRegulatorTrainingEnable = addFunction(new RPC.AsynchronRemoteFunction("dbgSetRegulatorTrainingEnable"
				, new string[]{"bool", "enable"}));
			indexdbgTrigSoftCouplerReset = addFunction(new RPC.AsynchronRemoteFunction("dbgTrigSoftCouplerReset"
				, new string[]{}));
			indexsetDriftOverride = addFunction(new RPC.AsynchronRemoteFunction("setDriftOverride"
				, new string[]{"bool", "enable"}));
			indexsetDriftGain = addFunction(new RPC.AsynchronRemoteFunction("setDriftGain"
				, new string[]{"bool", "hi"}));
			indexcheckDrift = addFunction(new RPC.AsynchronRemoteFunction("checkDrift"
				, new string[]{"bool", "checkpoint", "bool", "calculateUOffset", "bool", "setRT", "bool", "setSetPoint"}));
			indexsetDriftConstants = addFunction(new RPC.AsynchronRemoteFunction("setDriftConstants"
				, new string[]{"double", "seebeck", "double", "tau"}));
			indexsetDriftUOffset = addFunction(new RPC.AsynchronRemoteFunction("setDriftUOffset"
				, new string[]{"double", "uOffset", "bool", "updateCheckpoint", "bool", "setRT", "bool", "setSetPoint"}));
			indexsetDriftDiffCouplerEnable = addFunction(new RPC.AsynchronRemoteFunction("setDriftDiffCouplerEnable"
				, new string[]{"bool", "enable"}));
			indexsetDriftDiffCouplerTau = addFunction(new RPC.AsynchronRemoteFunction("setDriftDiffCouplerTau"
				, new string[]{"double", "tau"}));
			indexdbgSetGainMode = addFunction(new RPC.AsynchronRemoteFunction("dbgSetGainMode"
				, new string[]{"int16", "mode"}));
			indexdbgTrigCoolerRegulatorMode = addFunction(new RPC.AsynchronRemoteFunction("dbgTrigCoolerRegulatorMode"
				, new string[]{"int16", "mode"}));
			indexdbgTrigAbsRegulatorMode = addFunction(new RPC.AsynchronRemoteFunction("dbgTrigAbsRegulatorMode"
				, new string[]{"int16", "mode"}));
			// The result type "double" here matches the readDouble in
			// hackGetPtCalibrationTemperature, and the "int16" parameter matches its appendInt16.
			indexhackGetPtCalibrationTemperature = addFunction(new RPC.SynchronRemoteFunction("hackGetPtCalibrationTemperature"
				, "double", new string[]{"int16", "index"}));
			indexhackGetPtCalibrationAD = addFunction(new RPC.SynchronRemoteFunction("hackGetPtCalibrationAD"
				, "double", new string[]{"int16", "index"}));
			indexhackRemovePtCalibrationPoint = addFunction(new RPC.AsynchronRemoteFunction("hackRemovePtCalibrationPoint"
				, new string[]{"int16", "index"}));
			indexdbgTestHeatflowCalibration = addFunction(new RPC.AsynchronRemoteFunction("dbgTestHeatflowCalibration"
				, new string[]{}));
			indexdbgSampleHeatflow = addFunction(new RPC.AsynchronRemoteFunction("dbgSampleHeatflow"
				, new string[]{"bool", "isothermal"}));
			indexStartImpulseCalibration = addFunction(new RPC.AsynchronRemoteFunction("StartImpulseCalibration"
				, new string[]{"int16", "method"}));


			// Local functions are registered after the remote ones. Their parameter lists must
			// match the read order in the corresponding invoker. Each passes false as its last
			// argument.
			addFunction(new RPC.AsynchronLocalFunction("OnTargetTemperatureReached"
				, new string[]{"double", "time"
				, "double", "temperature"}
				, new OnTargetTemperatureReachedInvoker(this), false));
			addFunction(new RPC.AsynchronLocalFunction("OnScanStarted"
				, new string[]{"double", "time"
				, "double", "startTemperature"
				, "double", "duration"
				, "double", "endTemperature"}
				, new OnScanStartedInvoker(this), false));
			addFunction(new RPC.AsynchronLocalFunction("OnScanData"
				, new string[]{"double", "time"
				, "double", "dTdt"
				, "double", "finalTemperature"
				, "double", "timeLeft"}
				, new OnScanDataInvoker(this), false));
			addFunction(new RPC.AsynchronLocalFunction("OnScanEnded"
				, new string[]{"double", "time"
				, "double", "finalTemperature"}
				, new OnScanEndedInvoker(this), false));
			addFunction(new RPC.AsynchronLocalFunction("OnScanAborted"
				, new string[]{"double", "time"}
				, new OnScanAbortedInvoker(this), false));
			addFunction(new RPC.AsynchronLocalFunction("OnCpuTemp"
				, new string[]{"double", "time"
				, "double", "cpuT"
				, "double", "filtCpuT"}
				, new OnCpuTempInvoker(this), false));
			addFunction(new RPC.AsynchronLocalFunction("OnResetResults"
				, new string[]{"double", "seebeck"
				, "double", "tau"}
				, new OnResetResultsInvoker(this), false));
			addFunction(new RPC.AsynchronLocalFunction("OnFineHeaterRtAdOffset"
				, new string[]{"double", "time"
				, "double", "adOffset"}
				, new OnFineHeaterRtAdOffsetInvoker(this), false));
			// Nine entries, one double and eight int32. Changing a type here without changing
			// OnEstimatedPostDetectorAdInvoker would break the match between the declared layout
			// and what is read.
			addFunction(new RPC.AsynchronLocalFunction("OnEstimatedPostDetectorAd"
				, new string[]{"double", "time"
				, "int32", "estAd0"
				, "int32", "estAd1"
				, "int32", "estAd2"
				, "int32", "estAd3"
				, "int32", "estAd4"
				, "int32", "estAd5"
				, "int32", "estAd6"
				, "int32", "estAd7"}
				, new OnEstimatedPostDetectorAdInvoker(this), false));
			// The eight heat entries are declared "float", matching the readFloat calls in
			// OnRegulationDaInvoker.
			addFunction(new RPC.AsynchronLocalFunction("OnRegulationDa"
				, new string[]{"double", "time"
				, "float", "heat0"
				, "float", "heat1"
				, "float", "heat2"
				, "float", "heat3"
				, "float", "heat4"
				, "float", "heat5"
				, "float", "heat6"
				, "float", "heat7"}
				, new OnRegulationDaInvoker(this), false));
			addFunction(new RPC.AsynchronLocalFunction("OnSimulatedPost"
				, new string[]{"double", "time"
				, "int32", "simAd0"
				, "int32", "simAd1"
				, "int32", "simAd2"
				, "int32", "simAd3"
				, "int32", "simAd4"
				, "int32", "simAd5"
				, "int32", "simAd6"
				, "int32", "simAd7"}
				, new OnSimulatedPostInvoker(this), false));
			// The final registration, also taking a single double time value, paired with
			// onRegulationFailureInvoker.
			addFunction(new RPC.AsynchronLocalFunction("onRegulationFailure"
				, new string[]{"double", "time"}
				, new onRegulationFailureInvoker(this), false));

		}

	}
}
