/*
 * Exposes a calorimeter supervisor as an RPC server, so that remote clients can call it by name
 * and it can notify them of events. The constructor registers one local function per callable
 * operation. Each is backed by a small nested invoker that reads the arguments from the incoming
 * buffer in their declared order and forwards them to an abstract method, which a subclass
 * implements. It then registers the outgoing notifications and keeps the slot index that
 * addFunction returns for each one. The public on... methods write their arguments into a pooled
 * build buffer and send it through the stored index. Registration therefore has to finish before
 * any notification is sent. Only GetIdDevice is synchronous and writes a result back to the
 * caller.
 */
using GaltaVan.Com.Socket;
using GaltaVan.Com;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using static GaltaVan.LabAssistant.Devices.Com.Rpc.RPC;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter
{
	/// <summary>
	/// A concrete subclass supplies the device behaviour by implementing every abstract method
	/// below. Each is reached from its invoker when the call of the same registered name arrives.
	/// The RPC plumbing and notification sending stay in this class.
	/// </summary>
	public abstract class CalorimeterSupervisorServerRPC : RPCServer
	{
		/// <summary>
		/// Slot indices for the outgoing notifications, as returned by addFunction. They are 0
		/// until registerFunctions assigns them, and each on... method sends only through the field
		/// that matches its own name.
		/// </summary>
		int indexonGainCalibrationStarted;
		int indexonGainCalibrationDone;
		int indexonGainCalibrationAborted;
		int indexonGainRatioCalibrationStarted;
		int indexonGainRatioCalibrationDone;
		int indexonGainRatioCalibrationAborted;
		int indexonRawDynamicCalibrationStarted;
		int indexonRawDynamicCalibrationDone;
		int indexonRawDynamicCalibrationAborted;
		int indexonAmplifierResetStarted;
		int indexonAmplifierResetEnded;
		/// <summary>
		/// onOffsetChanged is the only notification with more than one argument: time, newOffset
		/// and oldOffset.
		/// </summary>
		int indexonOffsetChanged;

		/// <summary>
		/// The receiver is handed to RPCServer before registration runs. Under C# construction
		/// order, this body finishes before any subclass constructor body, so every function and
		/// notification index already exists when the subclass starts its own setup.
		/// </summary>
		public CalorimeterSupervisorServerRPC(ReceiverSocket receiver):base(receiver)
		{
			registerFunctions();
		}

		/// <summary>
		/// The only operation whose result is returned. GetIdDeviceInvoker appends this string to
		/// the reply buffer.
		/// </summary>
		public abstract string GetIdDevice();
		/// <summary>
		/// Registered with an int16 parameter, so the value always fits in 16 bits even though it
		/// is typed int here.
		/// </summary>
		public abstract void setMeasurementType(int measurementType);
		public abstract void startHeaterADCalibration();
		public abstract void startHeaterCalibration();
		public abstract void stopHeaterCalibration();
		public abstract void startGainRatioCalibration();
		public abstract void stopGainRatioCalibration();
		/// <summary>
		/// The tweak flag is read as the single boolean argument of the call.
		/// </summary>
		public abstract void startGainCalibration(bool tweak);
		public abstract void stopGainCalibration();
		/// <summary>
		/// timeConstantsOnly arrives as the call's only boolean argument.
		/// </summary>
		public abstract void startRawDynamicsCalibration(bool timeConstantsOnly);
		public abstract void stopRawDynamicsCalibration();
		public abstract void startTemperatureDynamicsCalibration();
		public abstract void stopTemperatureDynamicsCalibration();
		public abstract void refreshTemperatureDynamicsCalibration();
		/// <summary>
		/// Both values arrive as doubles, tau1PlusTau2 first and then tau1MulTau2.
		/// </summary>
		public abstract void setDynamicModel(double tau1PlusTau2, double tau1MulTau2);
		public abstract void setFeedbackDynCorrTimeConstants(double timeConstant);
		public abstract void enableGainSelector(bool enable);
		/// <summary>
		/// Arrives as a double followed by a boolean, in that order.
		/// </summary>
		public abstract void setOffset(double offset, bool relative);
		public abstract void defineGain(double measuredSignal, double output);
		public abstract void startAmplifierReset();
		public abstract void stopAmplifierReset();
		public abstract void enableHeatsinkRegulation(bool enable);
		public abstract void dbgSetPeltierSeebeck(double seebeck);
		public abstract void dbgSetPeltierDTOverIDt(double DTOverIDt);
		public abstract void dbgSetPeltierPlateau(double iPeltierPlateau);
		/// <summary>
		/// The three durations are read in the order waitDuration, durationMeasurement,
		/// durationHeating, and they must be declared in that order on the calling side.
		/// </summary>
		public abstract void dbgSetPeltierDurations(double waitDuration, double durationMeasurement, double durationHeating);
		public abstract void dbgSetPeltierRegulationTau(double tau);
		public abstract void dbgSetPeltierIntrinsicTau(double tau);
		public abstract void dbgSetPeltierOffset(double uOffset);
		public abstract void dbgSetPeltierOutputOffset(double iOffset);
		public abstract void dbgSetPeltierOutputISpan(double iSpan);
		public abstract void dbgResetSlacker();
		/// <summary>
		/// tau, regTau and corrTau arrive as three consecutive doubles in this order.
		/// </summary>
		public abstract void dbgSetSlackerTau(double tau, double regTau, double corrTau);
		public abstract void dbgSetSlackerCorrection(double corr);
		public abstract void dbgEnableSlackerRegulation(bool enable);
		public abstract void dbgSetPeltierMethod(int method);
		public abstract void dbgSetPeltierIntegralTau(double ooICoeff);
		public abstract void dbgSetPeltierPIDTau(double pidTau);
		public abstract void StartFeedbackCalibration();
		/// <summary>
		/// heater is sent as int16, then power and duration as doubles, then brace as a boolean.
		/// </summary>
		public abstract void startStaticCalibration(int heater, double power, double duration, bool brace);
		public abstract void abortStaticCalibration();
		public abstract void resetAmpouleTemperatureEstimator(bool fullyStable);
		public abstract void SetFilters(double rawTimeConstant, double rawCorrTimeConstant, double feedbackTimeConstant);
		/// <summary>
		/// nSamples arrives as int16, so it is limited to the 16-bit range, and is followed by
		/// power as a double.
		/// </summary>
		public abstract void StartLaplaceCalibration(int nSamples, double power);
		/// <summary>
		/// The wire order is int16, double, int16, int16, float, float. The two tau bounds travel
		/// as single-precision floats, not doubles.
		/// </summary>
		public abstract void StartAdvancedLaplaceCalibration(int nSamples, double power, int size, int heaterDelay, float minTau, float maxTau);
		/// <summary>
		/// Eight arguments in the order int16, double, int16, float, float, int16, float, float.
		/// The first tau range is sent complete before size2 and the second range.
		/// </summary>
		public abstract void StartSecondOrderLaplaceCalibration(int nSamples, double power, int size1, float minTau1, float maxTau1, int size2, float minTau2, float maxTau2);
		public abstract void StartRegulationCalibration();
		public abstract void StartSilentRegulationCalibration();
		public abstract void StartTestCalibration();
		public abstract void Test();
		/// <summary>
		/// name is read as a string and arrives typed TStr in the registration.
		/// </summary>
		public abstract void LoadLaplace(string name);

		/// <summary>
		/// Runs two phases in a fixed order. First come the callable functions, each paired with an
		/// invoker. Then come the notifications, whose indices are stored. In every parameter array
		/// the entries alternate as type name then parameter name. For example, {"double",
		/// "offset", "bool", "relative"} declares two parameters, and the matching invoker must
		/// read them in exactly that order. The returned index is discarded for the callable
		/// functions and kept only for notifications.
		/// </summary>
		private void registerFunctions()
		{
			// Register Calls
			addFunction(new SynchronLocalFunction("GetIdDevice", "TStr", new string[]{}, new GetIdDeviceInvoker(this), false));
			// The trailing flag is true here and for the three Laplace calibration starts, and
			// false for every other local function. Its effect is decided inside
			// AsynchronLocalFunction.
			addFunction(new AsynchronLocalFunction("setMeasurementType", new string[]{"int16", "measurementType"}, new setMeasurementTypeInvoker(this), true));
			addFunction(new AsynchronLocalFunction("startHeaterADCalibration", new string[]{}, new startHeaterADCalibrationInvoker(this), false));
			addFunction(new AsynchronLocalFunction("startHeaterCalibration", new string[]{}, new startHeaterCalibrationInvoker(this), false));
			addFunction(new AsynchronLocalFunction("stopHeaterCalibration", new string[]{}, new stopHeaterCalibrationInvoker(this), false));
			addFunction(new AsynchronLocalFunction("startGainRatioCalibration", new string[]{}, new startGainRatioCalibrationInvoker(this), false));
			addFunction(new AsynchronLocalFunction("stopGainRatioCalibration", new string[]{}, new stopGainRatioCalibrationInvoker(this), false));
			// From here on, each single-boolean call declares {"bool", name}, and its invoker
			// reads exactly one boolean.
			addFunction(new AsynchronLocalFunction("startGainCalibration", new string[]{"bool", "tweak"}, new startGainCalibrationInvoker(this), false));
			addFunction(new AsynchronLocalFunction("stopGainCalibration", new string[]{}, new stopGainCalibrationInvoker(this), false));
			addFunction(new AsynchronLocalFunction("startRawDynamicsCalibration", new string[]{"bool", "timeConstantsOnly"}, new startRawDynamicsCalibrationInvoker(this), false));
			addFunction(new AsynchronLocalFunction("stopRawDynamicsCalibration", new string[]{}, new stopRawDynamicsCalibrationInvoker(this), false));
			addFunction(new AsynchronLocalFunction("startTemperatureDynamicsCalibration", new string[]{}, new startTemperatureDynamicsCalibrationInvoker(this), false));
			addFunction(new AsynchronLocalFunction("stopTemperatureDynamicsCalibration", new string[]{}, new stopTemperatureDynamicsCalibrationInvoker(this), false));
			addFunction(new AsynchronLocalFunction("refreshTemperatureDynamicsCalibration", new string[]{}, new refreshTemperatureDynamicsCalibrationInvoker(this), false));
			// Two doubles are declared, and setDynamicModelInvoker reads them in the same order.
			addFunction(new AsynchronLocalFunction("setDynamicModel", new string[]{"double", "tau1PlusTau2", "double", "tau1MulTau2"}, new setDynamicModelInvoker(this), false));
			addFunction(new AsynchronLocalFunction("setFeedbackDynCorrTimeConstants", new string[]{"double", "timeConstant"}, new setFeedbackDynCorrTimeConstantsInvoker(this), false));
			addFunction(new AsynchronLocalFunction("enableGainSelector", new string[]{"bool", "enable"}, new enableGainSelectorInvoker(this), false));
			// The double comes before the boolean here. setOffsetInvoker depends on that order.
			addFunction(new AsynchronLocalFunction("setOffset", new string[]{"double", "offset", "bool", "relative"}, new setOffsetInvoker(this), false));
			addFunction(new AsynchronLocalFunction("defineGain", new string[]{"double", "measuredSignal", "double", "output"}, new defineGainInvoker(this), false));
			addFunction(new AsynchronLocalFunction("startAmplifierReset", new string[]{}, new startAmplifierResetInvoker(this), false));
			addFunction(new AsynchronLocalFunction("stopAmplifierReset", new string[]{}, new stopAmplifierResetInvoker(this), false));
			addFunction(new AsynchronLocalFunction("enableHeatsinkRegulation", new string[]{"bool", "enable"}, new enableHeatsinkRegulationInvoker(this), false));
			addFunction(new AsynchronLocalFunction("dbgSetPeltierSeebeck", new string[]{"double", "seebeck"}, new dbgSetPeltierSeebeckInvoker(this), false));
			addFunction(new AsynchronLocalFunction("dbgSetPeltierDTOverIDt", new string[]{"double", "DTOverIDt"}, new dbgSetPeltierDTOverIDtInvoker(this), false));
			addFunction(new AsynchronLocalFunction("dbgSetPeltierPlateau", new string[]{"double", "iPeltierPlateau"}, new dbgSetPeltierPlateauInvoker(this), false));
			// Three doubles are declared, and dbgSetPeltierDurationsInvoker reads all three before
			// calling the method.
			addFunction(new AsynchronLocalFunction("dbgSetPeltierDurations", new string[]{"double", "waitDuration", "double", "durationMeasurement", "double", "durationHeating"}, new dbgSetPeltierDurationsInvoker(this), false));
			addFunction(new AsynchronLocalFunction("dbgSetPeltierRegulationTau", new string[]{"double", "tau"}, new dbgSetPeltierRegulationTauInvoker(this), false));
			addFunction(new AsynchronLocalFunction("dbgSetPeltierIntrinsicTau", new string[]{"double", "tau"}, new dbgSetPeltierIntrinsicTauInvoker(this), false));
			addFunction(new AsynchronLocalFunction("dbgSetPeltierOffset", new string[]{"double", "uOffset"}, new dbgSetPeltierOffsetInvoker(this), false));
			addFunction(new AsynchronLocalFunction("dbgSetPeltierOutputOffset", new string[]{"double", "iOffset"}, new dbgSetPeltierOutputOffsetInvoker(this), false));
			addFunction(new AsynchronLocalFunction("dbgSetPeltierOutputISpan", new string[]{"double", "iSpan"}, new dbgSetPeltierOutputISpanInvoker(this), false));
			addFunction(new AsynchronLocalFunction("dbgResetSlacker", new string[]{}, new dbgResetSlackerInvoker(this), false));
			addFunction(new AsynchronLocalFunction("dbgSetSlackerTau", new string[]{"double", "tau", "double", "regTau", "double", "corrTau"}, new dbgSetSlackerTauInvoker(this), false));
			addFunction(new AsynchronLocalFunction("dbgSetSlackerCorrection", new string[]{"double", "corr"}, new dbgSetSlackerCorrectionInvoker(this), false));
			addFunction(new AsynchronLocalFunction("dbgEnableSlackerRegulation", new string[]{"bool", "enable"}, new dbgEnableSlackerRegulationInvoker(this), false));
			// The method selector is declared as int16, like setMeasurementType.
			addFunction(new AsynchronLocalFunction("dbgSetPeltierMethod", new string[]{"int16", "method"}, new dbgSetPeltierMethodInvoker(this), false));
			// The parameter is declared under the name ooICoeff, and that name is what the
			// registration exposes for dbgSetPeltierIntegralTau.
			addFunction(new AsynchronLocalFunction("dbgSetPeltierIntegralTau", new string[]{"double", "ooICoeff"}, new dbgSetPeltierIntegralTauInvoker(this), false));
			addFunction(new AsynchronLocalFunction("dbgSetPeltierPIDTau", new string[]{"double", "pidTau"}, new dbgSetPeltierPIDTauInvoker(this), false));
			addFunction(new AsynchronLocalFunction("StartFeedbackCalibration", new string[]{}, new StartFeedbackCalibrationInvoker(this), false));
			// Four parameters of mixed types. The order int16, double, double, bool must match the
			// reads in startStaticCalibrationInvoker exactly.
			addFunction(new AsynchronLocalFunction("startStaticCalibration", new string[]{"int16", "heater", "double", "power", "double", "duration", "bool", "brace"}, new startStaticCalibrationInvoker(this), false));
			addFunction(new AsynchronLocalFunction("abortStaticCalibration", new string[]{}, new abortStaticCalibrationInvoker(this), false));
			addFunction(new AsynchronLocalFunction("resetAmpouleTemperatureEstimator", new string[]{"bool", "fullyStable"}, new resetAmpouleTemperatureEstimatorInvoker(this), false));
			addFunction(new AsynchronLocalFunction("SetFilters", new string[]{"double", "rawTimeConstant", "double", "rawCorrTimeConstant", "double", "feedbackTimeConstant"}, new SetFiltersInvoker(this), false));
			// Both Laplace-start registrations from here carry the true trailing flag, as
			// setMeasurementType does.
			addFunction(new AsynchronLocalFunction("StartLaplaceCalibration", new string[]{"int16", "nSamples", "double", "power"}, new StartLaplaceCalibrationInvoker(this), true));
			// Six parameters are declared. heaterDelay is an int16, like nSamples and size, while
			// the tau bounds are floats.
			addFunction(new AsynchronLocalFunction("StartAdvancedLaplaceCalibration", new string[]{"int16", "nSamples", "double", "power", "int16", "size", "int16", "heaterDelay", "float", "minTau", "float", "maxTau"}, new StartAdvancedLaplaceCalibrationInvoker(this), true));
			// The longest parameter list, with eight parameters and sixteen array entries, laid
			// out as two blocks of size, minimum tau and maximum tau after nSamples and power.
			addFunction(new AsynchronLocalFunction("StartSecondOrderLaplaceCalibration", new string[]{"int16", "nSamples", "double", "power", "int16", "size1", "float", "minTau1", "float", "maxTau1", "int16", "size2", "float", "minTau2", "float", "maxTau2"}, new StartSecondOrderLaplaceCalibrationInvoker(this), true));
			addFunction(new AsynchronLocalFunction("StartRegulationCalibration", new string[]{}, new StartRegulationCalibrationInvoker(this), false));
			addFunction(new AsynchronLocalFunction("StartSilentRegulationCalibration", new string[]{}, new StartSilentRegulationCalibrationInvoker(this), false));
			addFunction(new AsynchronLocalFunction("StartTestCalibration", new string[]{}, new StartTestCalibrationInvoker(this), false));
			addFunction(new AsynchronLocalFunction("Test", new string[]{}, new TestInvoker(this), false));
			// A single TStr parameter, which LoadLaplaceInvoker reads with readString.
			addFunction(new AsynchronLocalFunction("LoadLaplace", new string[]{"TStr", "name"}, new LoadLaplaceInvoker(this), false));

			// Register asynchronous functions
			indexonGainCalibrationStarted = addFunction(new AsynchronRemoteFunction("onGainCalibrationStarted", new string[]{"double", "time"}));
			indexonGainCalibrationDone = addFunction(new AsynchronRemoteFunction("onGainCalibrationDone", new string[]{"double", "time"}));
			indexonGainCalibrationAborted = addFunction(new AsynchronRemoteFunction("onGainCalibrationAborted", new string[]{"double", "time"}));
			indexonGainRatioCalibrationStarted = addFunction(new AsynchronRemoteFunction("onGainRatioCalibrationStarted", new string[]{"double", "time"}));
			indexonGainRatioCalibrationDone = addFunction(new AsynchronRemoteFunction("onGainRatioCalibrationDone", new string[]{"double", "time"}));
			indexonGainRatioCalibrationAborted = addFunction(new AsynchronRemoteFunction("onGainRatioCalibrationAborted", new string[]{"double", "time"}));
			indexonRawDynamicCalibrationStarted = addFunction(new AsynchronRemoteFunction("onRawDynamicCalibrationStarted", new string[]{"double", "time"}));
			indexonRawDynamicCalibrationDone = addFunction(new AsynchronRemoteFunction("onRawDynamicCalibrationDone", new string[]{"double", "time"}));
			indexonRawDynamicCalibrationAborted = addFunction(new AsynchronRemoteFunction("onRawDynamicCalibrationAborted", new string[]{"double", "time"}));
			indexonAmplifierResetStarted = addFunction(new AsynchronRemoteFunction("onAmplifierResetStarted", new string[]{"double", "time"}));
			indexonAmplifierResetEnded = addFunction(new AsynchronRemoteFunction("onAmplifierResetEnded", new string[]{"double", "time"}));
			// Three doubles are declared, so onOffsetChanged must append exactly three values in
			// the order time, newOffset, oldOffset.
			indexonOffsetChanged = addFunction(new AsynchronRemoteFunction("onOffsetChanged", new string[]{"double", "time", "double", "newOffset", "double", "oldOffset"}));
		}

		/// <summary>
		/// Every notification follows the same steps: take a buffer from the pool, append the
		/// arguments in declared order, send through the stored index, then return the buffer. The
		/// buffer goes back only after sendAsynchronCall returns, so nothing may keep a reference
		/// to it past that point.
		/// </summary>
		public void onGainCalibrationStarted(double time)
		{
			// The buffer is borrowed from the shared pool and is not created per call.
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendDouble(time);
			// The index field selects which registered notification the buffer is sent as. It is
			// valid only because registerFunctions ran in the constructor.
			sendAsynchronCall(indexonGainCalibrationStarted, b);
			// Returning the buffer here makes it available to the next sender.
			buildBufferPool.returnObjectSynchronized(b);
		}

		/// <summary>
		/// Same pattern as onGainCalibrationStarted, carrying one time value through
		/// indexonGainCalibrationDone.
		/// </summary>
		public void onGainCalibrationDone(double time)
		{
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendDouble(time);
			sendAsynchronCall(indexonGainCalibrationDone, b);
			buildBufferPool.returnObjectSynchronized(b);
		}

		/// <summary>
		/// Sends the aborted notification for gain calibration, with the time as its only argument.
		/// </summary>
		public void onGainCalibrationAborted(double time)
		{
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendDouble(time);
			sendAsynchronCall(indexonGainCalibrationAborted, b);
			buildBufferPool.returnObjectSynchronized(b);
		}

		/// <summary>
		/// The gain-ratio notifications mirror the gain ones, each with its own index field.
		/// </summary>
		public void onGainRatioCalibrationStarted(double time)
		{
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendDouble(time);
			sendAsynchronCall(indexonGainRatioCalibrationStarted, b);
			buildBufferPool.returnObjectSynchronized(b);
		}

		public void onGainRatioCalibrationDone(double time)
		{
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendDouble(time);
			sendAsynchronCall(indexonGainRatioCalibrationDone, b);
			buildBufferPool.returnObjectSynchronized(b);
		}

		public void onGainRatioCalibrationAborted(double time)
		{
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendDouble(time);
			sendAsynchronCall(indexonGainRatioCalibrationAborted, b);
			buildBufferPool.returnObjectSynchronized(b);
		}

		/// <summary>
		/// The raw dynamic calibration notifications also carry only a time value.
		/// </summary>
		public void onRawDynamicCalibrationStarted(double time)
		{
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendDouble(time);
			sendAsynchronCall(indexonRawDynamicCalibrationStarted, b);
			buildBufferPool.returnObjectSynchronized(b);
		}

		public void onRawDynamicCalibrationDone(double time)
		{
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendDouble(time);
			sendAsynchronCall(indexonRawDynamicCalibrationDone, b);
			buildBufferPool.returnObjectSynchronized(b);
		}

		public void onRawDynamicCalibrationAborted(double time)
		{
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendDouble(time);
			sendAsynchronCall(indexonRawDynamicCalibrationAborted, b);
			buildBufferPool.returnObjectSynchronized(b);
		}

		/// <summary>
		/// The amplifier reset notifications pair with startAmplifierReset and stopAmplifierReset
		/// by name only. Nothing in this class calls them automatically.
		/// </summary>
		public void onAmplifierResetStarted(double time)
		{
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendDouble(time);
			sendAsynchronCall(indexonAmplifierResetStarted, b);
			buildBufferPool.returnObjectSynchronized(b);
		}

		public void onAmplifierResetEnded(double time)
		{
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendDouble(time);
			sendAsynchronCall(indexonAmplifierResetEnded, b);
			buildBufferPool.returnObjectSynchronized(b);
		}

		/// <summary>
		/// Values must be appended in the registered order. If newOffset were 2.5 and oldOffset 1.0
		/// and the two appends were swapped, the receiver would read newOffset as 1.0 and oldOffset
		/// as 2.5, because only order identifies them.
		/// </summary>
		public void onOffsetChanged(double time, double newOffset, double oldOffset)
		{
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendDouble(time);
			b.appendDouble(newOffset);
			b.appendDouble(oldOffset);
			sendAsynchronCall(indexonOffsetChanged, b);
			buildBufferPool.returnObjectSynchronized(b);
		}

		#region Invocation classes

		/// <summary>
		/// The only SynchronCallInvoker. Its invoke receives an output buffer as well as the input,
		/// so it can return a value to the caller.
		/// </summary>
		sealed class GetIdDeviceInvoker : SynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal GetIdDeviceInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			/// <summary>
			/// The input is not read because GetIdDevice declares no parameters. The subclass's
			/// string is appended as the whole reply.
			/// </summary>
			public void invoke(ExtractBuffer _input, BuildBuffer output)
			{
				string r = owner.GetIdDevice();
				output.appendString(r);
			}
		}

		/// <summary>
		/// Each asynchronous invoker stores its owning server and exposes invoke(ExtractBuffer). It
		/// returns nothing to the caller.
		/// </summary>
		sealed class setMeasurementTypeInvoker : AsynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal setMeasurementTypeInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				// Reads the single int16 declared for setMeasurementType and passes it on as an
				// int.
				int measurementType = _input.readInt16();
				owner.setMeasurementType(measurementType);
			}
		}

		/// <summary>
		/// Parameterless invokers such as this one never read _input. They only forward the call to
		/// the abstract method.
		/// </summary>
		sealed class startHeaterADCalibrationInvoker : AsynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal startHeaterADCalibrationInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				owner.startHeaterADCalibration();
			}
		}

		sealed class startHeaterCalibrationInvoker : AsynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal startHeaterCalibrationInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				owner.startHeaterCalibration();
			}
		}

		sealed class stopHeaterCalibrationInvoker : AsynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal stopHeaterCalibrationInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				owner.stopHeaterCalibration();
			}
		}

		sealed class startGainRatioCalibrationInvoker : AsynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal startGainRatioCalibrationInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				owner.startGainRatioCalibration();
			}
		}

		sealed class stopGainRatioCalibrationInvoker : AsynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal stopGainRatioCalibrationInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				owner.stopGainRatioCalibration();
			}
		}

		sealed class startGainCalibrationInvoker : AsynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal startGainCalibrationInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				// Reads the one boolean declared for startGainCalibration before calling the
				// subclass.
				bool tweak = _input.readBoolean();
				owner.startGainCalibration(tweak);
			}
		}

		sealed class stopGainCalibrationInvoker : AsynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal stopGainCalibrationInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				owner.stopGainCalibration();
			}
		}

		sealed class startRawDynamicsCalibrationInvoker : AsynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal startRawDynamicsCalibrationInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				// The boolean is read first and is the call's only argument.
				bool timeConstantsOnly = _input.readBoolean();
				owner.startRawDynamicsCalibration(timeConstantsOnly);
			}
		}

		sealed class stopRawDynamicsCalibrationInvoker : AsynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal stopRawDynamicsCalibrationInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				owner.stopRawDynamicsCalibration();
			}
		}

		sealed class startTemperatureDynamicsCalibrationInvoker : AsynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal startTemperatureDynamicsCalibrationInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				owner.startTemperatureDynamicsCalibration();
			}
		}

		sealed class stopTemperatureDynamicsCalibrationInvoker : AsynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal stopTemperatureDynamicsCalibrationInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				owner.stopTemperatureDynamicsCalibration();
			}
		}

		sealed class refreshTemperatureDynamicsCalibrationInvoker : AsynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal refreshTemperatureDynamicsCalibrationInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				owner.refreshTemperatureDynamicsCalibration();
			}
		}

		sealed class setDynamicModelInvoker : AsynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal setDynamicModelInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				// The reads follow the declaration order, tau1PlusTau2 then tau1MulTau2. Reversing
				// them would silently swap the two model values.
				double tau1PlusTau2 = _input.readDouble();
				double tau1MulTau2 = _input.readDouble();
				owner.setDynamicModel(tau1PlusTau2, tau1MulTau2);
			}
		}

		sealed class setFeedbackDynCorrTimeConstantsInvoker : AsynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal setFeedbackDynCorrTimeConstantsInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				double timeConstant = _input.readDouble();
				owner.setFeedbackDynCorrTimeConstants(timeConstant);
			}
		}

		sealed class enableGainSelectorInvoker : AsynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal enableGainSelectorInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				// Reads the single boolean that enables or disables the gain selector in the
				// subclass call.
				bool enable = _input.readBoolean();
				owner.enableGainSelector(enable);
			}
		}

		sealed class setOffsetInvoker : AsynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal setOffsetInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				// The double offset is read before the boolean relative, exactly as registered.
				// Reading the boolean first would misalign the buffer and corrupt both values.
				double offset = _input.readDouble();
				bool relative = _input.readBoolean();
				owner.setOffset(offset, relative);
			}
		}

		sealed class defineGainInvoker : AsynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal defineGainInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				// measuredSignal is read before output. Both are doubles, so a swapped order would
				// go unnoticed at runtime.
				double measuredSignal = _input.readDouble();
				double output = _input.readDouble();
				owner.defineGain(measuredSignal, output);
			}
		}

		sealed class startAmplifierResetInvoker : AsynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal startAmplifierResetInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				owner.startAmplifierReset();
			}
		}

		sealed class stopAmplifierResetInvoker : AsynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal stopAmplifierResetInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				owner.stopAmplifierReset();
			}
		}

		sealed class enableHeatsinkRegulationInvoker : AsynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal enableHeatsinkRegulationInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				// The single boolean argument is passed straight through to
				// enableHeatsinkRegulation.
				bool enable = _input.readBoolean();
				owner.enableHeatsinkRegulation(enable);
			}
		}

		sealed class dbgSetPeltierSeebeckInvoker : AsynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal dbgSetPeltierSeebeckInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				// Each of the single-double dbgSetPeltier... invokers reads one double and
				// forwards it unchanged.
				double seebeck = _input.readDouble();
				owner.dbgSetPeltierSeebeck(seebeck);
			}
		}

		sealed class dbgSetPeltierDTOverIDtInvoker : AsynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal dbgSetPeltierDTOverIDtInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				double DTOverIDt = _input.readDouble();
				owner.dbgSetPeltierDTOverIDt(DTOverIDt);
			}
		}

		sealed class dbgSetPeltierPlateauInvoker : AsynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal dbgSetPeltierPlateauInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				double iPeltierPlateau = _input.readDouble();
				owner.dbgSetPeltierPlateau(iPeltierPlateau);
			}
		}

		sealed class dbgSetPeltierDurationsInvoker : AsynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal dbgSetPeltierDurationsInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				// The three doubles are consumed in declaration order: waitDuration, then
				// durationMeasurement, then durationHeating.
				double waitDuration = _input.readDouble();
				double durationMeasurement = _input.readDouble();
				double durationHeating = _input.readDouble();
				owner.dbgSetPeltierDurations(waitDuration, durationMeasurement, durationHeating);
			}
		}

		sealed class dbgSetPeltierRegulationTauInvoker : AsynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal dbgSetPeltierRegulationTauInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				double tau = _input.readDouble();
				owner.dbgSetPeltierRegulationTau(tau);
			}
		}

		sealed class dbgSetPeltierIntrinsicTauInvoker : AsynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal dbgSetPeltierIntrinsicTauInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				double tau = _input.readDouble();
				owner.dbgSetPeltierIntrinsicTau(tau);
			}
		}

		sealed class dbgSetPeltierOffsetInvoker : AsynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal dbgSetPeltierOffsetInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				double uOffset = _input.readDouble();
				owner.dbgSetPeltierOffset(uOffset);
			}
		}

		sealed class dbgSetPeltierOutputOffsetInvoker : AsynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal dbgSetPeltierOutputOffsetInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				double iOffset = _input.readDouble();
				owner.dbgSetPeltierOutputOffset(iOffset);
			}
		}

		sealed class dbgSetPeltierOutputISpanInvoker : AsynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal dbgSetPeltierOutputISpanInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				double iSpan = _input.readDouble();
				owner.dbgSetPeltierOutputISpan(iSpan);
			}
		}

		sealed class dbgResetSlackerInvoker : AsynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal dbgResetSlackerInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				// dbgResetSlacker declares no parameters, so the input buffer is left unread.
				owner.dbgResetSlacker();
			}
		}

		sealed class dbgSetSlackerTauInvoker : AsynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal dbgSetSlackerTauInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				// tau, regTau and corrTau are read in that order, matching the three-double
				// registration.
				double tau = _input.readDouble();
				double regTau = _input.readDouble();
				double corrTau = _input.readDouble();
				owner.dbgSetSlackerTau(tau, regTau, corrTau);
			}
		}

		sealed class dbgSetSlackerCorrectionInvoker : AsynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal dbgSetSlackerCorrectionInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				double corr = _input.readDouble();
				owner.dbgSetSlackerCorrection(corr);
			}
		}

		sealed class dbgEnableSlackerRegulationInvoker : AsynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal dbgEnableSlackerRegulationInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				// One boolean, forwarded as the enable flag.
				bool enable = _input.readBoolean();
				owner.dbgEnableSlackerRegulation(enable);
			}
		}

		sealed class dbgSetPeltierMethodInvoker : AsynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal dbgSetPeltierMethodInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				// The method selector arrives as int16, like setMeasurementType, and is passed on
				// as an int.
				int method = _input.readInt16();
				owner.dbgSetPeltierMethod(method);
			}
		}

		sealed class dbgSetPeltierIntegralTauInvoker : AsynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal dbgSetPeltierIntegralTauInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				// The value declared as ooICoeff is handed unchanged to dbgSetPeltierIntegralTau.
				double ooICoeff = _input.readDouble();
				owner.dbgSetPeltierIntegralTau(ooICoeff);
			}
		}

		sealed class dbgSetPeltierPIDTauInvoker : AsynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal dbgSetPeltierPIDTauInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				double pidTau = _input.readDouble();
				owner.dbgSetPeltierPIDTau(pidTau);
			}
		}

		sealed class StartFeedbackCalibrationInvoker : AsynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal StartFeedbackCalibrationInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				owner.StartFeedbackCalibration();
			}
		}

		sealed class startStaticCalibrationInvoker : AsynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal startStaticCalibrationInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				// The reads follow the registration exactly: heater as int16, then power and
				// duration as doubles, then brace as a boolean. All four are read before the
				// subclass is called.
				int heater = _input.readInt16();
				double power = _input.readDouble();
				double duration = _input.readDouble();
				bool brace = _input.readBoolean();
				owner.startStaticCalibration(heater, power, duration, brace);
			}
		}

		sealed class abortStaticCalibrationInvoker : AsynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal abortStaticCalibrationInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				owner.abortStaticCalibration();
			}
		}

		sealed class resetAmpouleTemperatureEstimatorInvoker : AsynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal resetAmpouleTemperatureEstimatorInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				// The single boolean fullyStable is forwarded to the estimator reset.
				bool fullyStable = _input.readBoolean();
				owner.resetAmpouleTemperatureEstimator(fullyStable);
			}
		}

		sealed class SetFiltersInvoker : AsynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal SetFiltersInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				// The three filter time constants are read in the registered order, raw, raw
				// correction, then feedback.
				double rawTimeConstant = _input.readDouble();
				double rawCorrTimeConstant = _input.readDouble();
				double feedbackTimeConstant = _input.readDouble();
				owner.SetFilters(rawTimeConstant, rawCorrTimeConstant, feedbackTimeConstant);
			}
		}

		sealed class StartLaplaceCalibrationInvoker : AsynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal StartLaplaceCalibrationInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				// nSamples is read as int16 before power. This invoker's registration is one of
				// those with the true trailing flag.
				int nSamples = _input.readInt16();
				double power = _input.readDouble();
				owner.StartLaplaceCalibration(nSamples, power);
			}
		}

		sealed class StartAdvancedLaplaceCalibrationInvoker : AsynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal StartAdvancedLaplaceCalibrationInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				// The sequence is int16, double, int16, int16, float, float. A mistake here, such
				// as reading heaterDelay as a float, would shift every later read out of place.
				int nSamples = _input.readInt16();
				double power = _input.readDouble();
				int size = _input.readInt16();
				int heaterDelay = _input.readInt16();
				float minTau = _input.readFloat();
				float maxTau = _input.readFloat();
				owner.StartAdvancedLaplaceCalibration(nSamples, power, size, heaterDelay, minTau, maxTau);
			}
		}

		sealed class StartSecondOrderLaplaceCalibrationInvoker : AsynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal StartSecondOrderLaplaceCalibrationInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				// Reads eight values in the order int16, double, int16, float, float, int16,
				// float, float. For example, size1=20, minTau1=0.5 and maxTau1=50 are consumed
				// before size2, so the second tau range is read only after the complete first
				// block.
				int nSamples = _input.readInt16();
				double power = _input.readDouble();
				int size1 = _input.readInt16();
				float minTau1 = _input.readFloat();
				float maxTau1 = _input.readFloat();
				int size2 = _input.readInt16();
				float minTau2 = _input.readFloat();
				float maxTau2 = _input.readFloat();
				owner.StartSecondOrderLaplaceCalibration(nSamples, power, size1, minTau1, maxTau1, size2, minTau2, maxTau2);
			}
		}

		/// <summary>
		/// Parameterless, like the other Start...Calibration invokers that follow. Each one only
		/// forwards to its abstract method.
		/// </summary>
		sealed class StartRegulationCalibrationInvoker : AsynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal StartRegulationCalibrationInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				owner.StartRegulationCalibration();
			}
		}

		sealed class StartSilentRegulationCalibrationInvoker : AsynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal StartSilentRegulationCalibrationInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				owner.StartSilentRegulationCalibration();
			}
		}

		sealed class StartTestCalibrationInvoker : AsynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal StartTestCalibrationInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				owner.StartTestCalibration();
			}
		}

		/// <summary>
		/// Forwards the Test call, which declares no parameters, to the subclass.
		/// </summary>
		sealed class TestInvoker : AsynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal TestInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				owner.Test();
			}
		}

		sealed class LoadLaplaceInvoker : AsynchronCallInvoker, Invoker
		{
			CalorimeterSupervisorServerRPC owner;

			internal LoadLaplaceInvoker(CalorimeterSupervisorServerRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				// Reads the single TStr argument as a string and passes it to LoadLaplace without
				// any checks.
				string name = _input.readString();
				owner.LoadLaplace(name);
			}
		}

		#endregion
	}
}
