/*
 * Acts as a client-side proxy for a calorimeter supervisor reached over the RPC layer. Public
 * methods pack their arguments into a pooled build buffer and send it by a slot index, and
 * incoming events are unpacked and fanned out to registered listeners. The constructor runs
 * registerFunctions, which stores the slot index that addFunction returns for every remote
 * function and registers the callback invokers and local event handlers. Only GetIdDevice waits
 * for and reads a reply; every other remote method sends without reading anything back. The
 * listener array is shared: the add and remove methods replace it under a lock, and the nested
 * invokers read it without locking.
 */
using System;
using GaltaVan.Com;
using GaltaVan.Com.Socket;
using GaltaVan.LabAssistant.Devices.Com.Rpc;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter
{
    #region TAM4CalorimeterSupervisor

	/// <summary>
	/// Holds two kinds of state: the listener array, and one slot index per remote function. The
	/// slot indices are fixed once the constructor has run. The listener array can change at any
	/// time through addListener and removeListener.
	/// </summary>
	public sealed class TAM4CalorimeterSupervisorRPC : RPCClient
	{
		/// <summary>
		/// Passes the socket and RPC info to RPCClient unchanged, then registers all functions.
		/// Until registerFunctions returns, every index field is still 0. Calls to the send methods
		/// therefore belong after construction has finished.
		/// </summary>
		public TAM4CalorimeterSupervisorRPC(ReceiverSocket receiver, ExtensiveRPCInfo rpcInfo)
			: base(receiver, rpcInfo)
		{
			registerFunctions();
		}

		/// <summary>
		/// Starts as an empty array rather than null, so the dispatch loops can iterate before any
		/// listener is added. The array is never changed in place: add and remove build a new array
		/// and swap the reference. That swap is what lets the invokers enumerate it without taking
		/// the lock.
		/// </summary>
		private TAM4CalorimeterSupervisorListener[] listeners = new TAM4CalorimeterSupervisorListener[0];
		/// <summary>
		/// Copies the current entries into an array one slot longer and puts the new listener last,
		/// so listeners are notified in the order they were added. There is no duplicate or null
		/// check. A listener added twice receives each event twice, and a null entry stays in the
		/// array that every dispatch loop walks. Example: [A, B] plus C gives [A, B, C].
		/// </summary>
		public void addListener(TAM4CalorimeterSupervisorListener listener)
		{
			// The lock on this serializes concurrent add and remove calls, so neither loses the
			// other's change. Without it, two adds that read the same old array would each write
			// back an array missing the other's listener.
			lock(this)
			{
				// The new array is sized one larger than the current count, leaving exactly one
				// free slot at the end.
				TAM4CalorimeterSupervisorListener[] newListeners = new TAM4CalorimeterSupervisorListener[listeners.Length+1];

				for(int i = 0; i < listeners.Length; i++)	
					newListeners[i] = listeners[i];
				newListeners[listeners.Length] = listener;

				// The finished array is published only after it is fully filled. A reader
				// therefore sees either the old array or the complete new one, never a half-filled
				// one.
				listeners = newListeners;					
			}
		}
		/// <summary>
		/// Drops every occurrence of the listener, not just the first, so one call undoes any
		/// number of duplicate adds. Removing a listener that is not present still allocates a new
		/// array with the same entries in the same order.
		/// </summary>
		public void removeListener(TAM4CalorimeterSupervisorListener listener)
		{
			lock(this)
			{
				// Compacts the kept entries to the front of a scratch array. It then copies the
				// first newCount entries into an array of exactly that length. Example: with [A,
				// B, A] and A removed, newCount is 1 and the result is [B].
				int newCount = 0;
				// The scratch array is sized to the old length, because at most every entry
				// survives.
				TAM4CalorimeterSupervisorListener[] kept = new TAM4CalorimeterSupervisorListener[listeners.Length];

				for(int i = 0; i < listeners.Length; i++)
				{
					// Entries are matched with the != operator, so unless the listener type
					// overloads it, this compares references rather than calling Equals.
					if(listeners[i] != listener)
						kept[newCount++] = listeners[i];
				}

				// The kept entries are copied into an array of exactly newCount slots. The
				// invokers iterate the whole array, so keeping the scratch array with its trailing
				// null slots would hand nulls to every dispatch loop.
				TAM4CalorimeterSupervisorListener[] newListeners = new TAM4CalorimeterSupervisorListener[newCount];
				for(int i = 0; i < newCount; i++)
					newListeners[i] = kept[i];

				listeners = newListeners;					
			}
		}

		/// <summary>
		/// Each index field holds the slot number that addFunction returned for the remote function
		/// of the same name, and the matching send method passes it to the base class to select
		/// that function. All are assigned once in registerFunctions, and nothing in this class
		/// changes them afterwards. The twelve local event handlers registered there get no field,
		/// because no method here sends to them.
		/// </summary>
		int indexGetIdDevice; 
		int indexsetMeasurementType; 
		int indexstartHeaterADCalibration; 
		int indexstartHeaterCalibration; 
		int indexstopHeaterCalibration; 
		int indexstartGainRatioCalibration; 
		int indexstopGainRatioCalibration; 
		int indexstartGainCalibration; 
		int indexstopGainCalibration; 
		int indexstartRawDynamicsCalibration; 
		int indexstopRawDynamicsCalibration; 
		int indexstartTemperatureDynamicsCalibration; 
		int indexstopTemperatureDynamicsCalibration; 
		int indexrefreshTemperatureDynamicsCalibration; 
		int indexsetDynamicModel; 
		int indexsetFeedbackDynCorrTimeConstants; 
		int indexenableGainSelector; 
		int indexsetOffset; 
		int indexdefineGain; 
		int indexstartAmplifierReset; 
		int indexstopAmplifierReset; 
		int indexenableHeatsinkRegulation; 
		int indexdbgSetPeltierSeebeck; 
		int indexdbgSetPeltierDTOverIDt; 
		int indexdbgSetPeltierPlateau; 
		int indexdbgSetPeltierDurations; 
		int indexdbgSetPeltierRegulationTau; 
		int indexdbgSetPeltierIntrinsicTau; 
		int indexdbgSetPeltierOffset; 
		int indexdbgSetPeltierOutputOffset; 
		int indexdbgSetPeltierOutputISpan; 
		int indexdbgResetSlacker; 
		int indexdbgSetSlackerTau; 
		int indexdbgSetSlackerCorrection; 
		int indexdbgEnableSlackerRegulation; 
		int indexdbgSetPeltierMethod; 
		int indexdbgSetPeltierIntegralTau; 
		int indexdbgSetPeltierPIDTau; 
		int indexStartFeedbackCalibration; 
		int indexstartStaticCalibration; 
		int indexabortStaticCalibration; 
		int indexresetAmpouleTemperatureEstimator; 
		int indexSetFilters; 
		int indexStartLaplaceCalibration; 
		int indexStartAdvancedLaplaceCalibration; 
		int indexStartSecondOrderLaplaceCalibration; 
		int indexStartRegulationCalibration; 
		int indexStartSilentRegulationCalibration; 
		int indexStartTestCalibration; 
		int indexTest; 
		int indexLoadLaplace; 

		/// <summary>
		/// The only synchronous call. It takes a build buffer and an extract buffer from the pools,
		/// sends with no arguments, and reads the reply as a single string. The build buffer goes
		/// back to its pool right after sendSynchronFunc returns and before the reply is parsed.
		/// </summary>
		public string GetIdDevice()
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			ExtractBuffer __extractBuffer = extractBufferPool.getExtractBufferSynchronized(); 

			// The build buffer is sent empty, matching the empty parameter array registered for
			// GetIdDevice. The reply is expected in __extractBuffer once this call returns.
			base.sendSynchronFunc(this.indexGetIdDevice, __buildBuffer, __extractBuffer); 

			buildBufferPool.returnObjectSynchronized(__buildBuffer); 

			try
			{
				// The reply is decoded as one string, matching the "TStr" return type given when
				// the function was registered.
				string res = __extractBuffer.readString(); 

				// The extract buffer returns to the pool only after the string has been read out
				// of it.
				extractBufferPool.returnObjectSynchronized(__extractBuffer); 

				return res; 
			}
			catch(Exception)
			{
				// Any exception from reading the string or returning the buffer is replaced by an
				// RPCException with a fixed message. The original exception is not attached, so
				// its details do not reach the caller.
				throw new RPCException("Failed to parse response"); 
			}
		}

		/// <summary>
		/// Every asynchronous method follows the same steps: take a build buffer, append the
		/// arguments in the order declared at registration, send by slot index, and return the
		/// buffer. Here the int is written with appendInt16, matching the "int16" type registered.
		/// This method does no range check, so a value outside -32768 to 32767 is passed to
		/// appendInt16 as it is.
		/// </summary>
		public void setMeasurementType(int measurementType) 
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			
			__buildBuffer.appendInt16(measurementType); 

			// Nothing is read back after this send. Listeners hear about this function through the
			// setMeasurementTypeCallbackInvoker registered with it, one of only four remote
			// functions that have an invoker.
			base.sendAsynchronCall(this.indexsetMeasurementType, __buildBuffer); 

			// Once returned to the pool, the buffer may be handed to another caller, so it must
			// not be touched after this line.
			buildBufferPool.returnObjectSynchronized(__buildBuffer); 
		}

		/// <summary>
		/// Has no arguments, so the buffer is sent empty, matching the empty type list registered
		/// for this function. The same empty-payload pattern holds for each parameterless start,
		/// stop, refresh, reset and test method below.
		/// </summary>
		public void startHeaterADCalibration() 
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			
			

			base.sendAsynchronCall(this.indexstartHeaterADCalibration, __buildBuffer); 

			buildBufferPool.returnObjectSynchronized(__buildBuffer); 
		}

		public void startHeaterCalibration() 
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			
			

			base.sendAsynchronCall(this.indexstartHeaterCalibration, __buildBuffer); 

			buildBufferPool.returnObjectSynchronized(__buildBuffer); 
		}

		/// <summary>
		/// Sends an empty payload. No listener events for heater calibration are registered in this
		/// class.
		/// </summary>
		public void stopHeaterCalibration() 
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			
			

			base.sendAsynchronCall(this.indexstopHeaterCalibration, __buildBuffer); 

			buildBufferPool.returnObjectSynchronized(__buildBuffer); 
		}

		/// <summary>
		/// Sends an empty payload. Gain-ratio progress reaches listeners through the
		/// onGainRatioCalibrationStarted, Done and Aborted handlers, not through a callback on this
		/// call.
		/// </summary>
		public void startGainRatioCalibration() 
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			
			

			base.sendAsynchronCall(this.indexstartGainRatioCalibration, __buildBuffer); 

			buildBufferPool.returnObjectSynchronized(__buildBuffer); 
		}

		public void stopGainRatioCalibration() 
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			
			

			base.sendAsynchronCall(this.indexstopGainRatioCalibration, __buildBuffer); 

			buildBufferPool.returnObjectSynchronized(__buildBuffer); 
		}

		/// <summary>
		/// Sends one boolean, matching {"bool", "tweak"}. Gain calibration events arrive separately
		/// through the onGainCalibrationStarted, Done and Aborted local functions. The remote
		/// function itself is registered without a callback invoker.
		/// </summary>
		public void startGainCalibration(bool tweak) 
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			
			__buildBuffer.appendBoolean(tweak); 

			base.sendAsynchronCall(this.indexstartGainCalibration, __buildBuffer); 

			buildBufferPool.returnObjectSynchronized(__buildBuffer); 
		}

		public void stopGainCalibration() 
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			
			

			base.sendAsynchronCall(this.indexstopGainCalibration, __buildBuffer); 

			buildBufferPool.returnObjectSynchronized(__buildBuffer); 
		}

		/// <summary>
		/// Sends one boolean, matching {"bool", "timeConstantsOnly"}. The related listener events
		/// are the three handlers whose names use the singular onRawDynamicCalibration.
		/// </summary>
		public void startRawDynamicsCalibration(bool timeConstantsOnly) 
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			
			__buildBuffer.appendBoolean(timeConstantsOnly); 

			base.sendAsynchronCall(this.indexstartRawDynamicsCalibration, __buildBuffer); 

			buildBufferPool.returnObjectSynchronized(__buildBuffer); 
		}

		public void stopRawDynamicsCalibration() 
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			
			

			base.sendAsynchronCall(this.indexstopRawDynamicsCalibration, __buildBuffer); 

			buildBufferPool.returnObjectSynchronized(__buildBuffer); 
		}

		/// <summary>
		/// Sends an empty payload. The start, stop and refresh calls for temperature dynamics
		/// calibration have no listener events registered here.
		/// </summary>
		public void startTemperatureDynamicsCalibration() 
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			
			

			base.sendAsynchronCall(this.indexstartTemperatureDynamicsCalibration, __buildBuffer); 

			buildBufferPool.returnObjectSynchronized(__buildBuffer); 
		}

		public void stopTemperatureDynamicsCalibration() 
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			
			

			base.sendAsynchronCall(this.indexstopTemperatureDynamicsCalibration, __buildBuffer); 

			buildBufferPool.returnObjectSynchronized(__buildBuffer); 
		}

		public void refreshTemperatureDynamicsCalibration() 
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			
			

			base.sendAsynchronCall(this.indexrefreshTemperatureDynamicsCalibration, __buildBuffer); 

			buildBufferPool.returnObjectSynchronized(__buildBuffer); 
		}

		/// <summary>
		/// Sends two doubles in parameter order, and the far side can only tell them apart by
		/// position. Because both are registered as double, swapping the two appends would swap the
		/// values with no type mismatch to show it. Example: setDynamicModel(30.0, 200.0) puts 30.0
		/// first, then 200.0.
		/// </summary>
		public void setDynamicModel(double tau1PlusTau2, double tau1MulTau2) 
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			
			__buildBuffer.appendDouble(tau1PlusTau2); 
			__buildBuffer.appendDouble(tau1MulTau2); 

			base.sendAsynchronCall(this.indexsetDynamicModel, __buildBuffer); 

			buildBufferPool.returnObjectSynchronized(__buildBuffer); 
		}

		/// <summary>
		/// Sends one double, matching {"double", "timeConstant"}.
		/// </summary>
		public void setFeedbackDynCorrTimeConstants(double timeConstant) 
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			
			__buildBuffer.appendDouble(timeConstant); 

			base.sendAsynchronCall(this.indexsetFeedbackDynCorrTimeConstants, __buildBuffer); 

			buildBufferPool.returnObjectSynchronized(__buildBuffer); 
		}

		/// <summary>
		/// Sends one boolean, matching {"bool", "enable"}.
		/// </summary>
		public void enableGainSelector(bool enable) 
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			
			__buildBuffer.appendBoolean(enable); 

			base.sendAsynchronCall(this.indexenableGainSelector, __buildBuffer); 

			buildBufferPool.returnObjectSynchronized(__buildBuffer); 
		}

		/// <summary>
		/// Appends a double and then a boolean, matching {"double", "offset", "bool", "relative"}.
		/// Changing this order without changing the registration would make the two disagree.
		/// Offset changes come back to listeners through onOffsetChanged, which carries both the
		/// new and the old offset.
		/// </summary>
		public void setOffset(double offset, bool relative) 
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			
			__buildBuffer.appendDouble(offset); 
			__buildBuffer.appendBoolean(relative); 

			base.sendAsynchronCall(this.indexsetOffset, __buildBuffer); 

			buildBufferPool.returnObjectSynchronized(__buildBuffer); 
		}

		/// <summary>
		/// Sends two doubles, measuredSignal first and then output. The same positional rule as
		/// setDynamicModel applies, since both are registered as double.
		/// </summary>
		public void defineGain(double measuredSignal, double output) 
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			
			__buildBuffer.appendDouble(measuredSignal); 
			__buildBuffer.appendDouble(output); 

			base.sendAsynchronCall(this.indexdefineGain, __buildBuffer); 

			buildBufferPool.returnObjectSynchronized(__buildBuffer); 
		}

		/// <summary>
		/// Sends an empty payload. The start and end of the reset reach listeners through
		/// onAmplifierResetStarted and onAmplifierResetEnded.
		/// </summary>
		public void startAmplifierReset() 
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			
			

			base.sendAsynchronCall(this.indexstartAmplifierReset, __buildBuffer); 

			buildBufferPool.returnObjectSynchronized(__buildBuffer); 
		}

		public void stopAmplifierReset() 
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			
			

			base.sendAsynchronCall(this.indexstopAmplifierReset, __buildBuffer); 

			buildBufferPool.returnObjectSynchronized(__buildBuffer); 
		}

		/// <summary>
		/// Sends one boolean, matching {"bool", "enable"}.
		/// </summary>
		public void enableHeatsinkRegulation(bool enable) 
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			
			__buildBuffer.appendBoolean(enable); 

			base.sendAsynchronCall(this.indexenableHeatsinkRegulation, __buildBuffer); 

			buildBufferPool.returnObjectSynchronized(__buildBuffer); 
		}

		/// <summary>
		/// Starts the dbg-prefixed group. Most of these send one to three doubles;
		/// dbgSetPeltierMethod sends an int16, dbgEnableSlackerRegulation sends a boolean, and
		/// dbgResetSlacker sends nothing. None of them is registered with a callback invoker.
		/// </summary>
		public void dbgSetPeltierSeebeck(double seebeck) 
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			
			__buildBuffer.appendDouble(seebeck); 

			base.sendAsynchronCall(this.indexdbgSetPeltierSeebeck, __buildBuffer); 

			buildBufferPool.returnObjectSynchronized(__buildBuffer); 
		}

		public void dbgSetPeltierDTOverIDt(double DTOverIDt) 
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			
			__buildBuffer.appendDouble(DTOverIDt); 

			base.sendAsynchronCall(this.indexdbgSetPeltierDTOverIDt, __buildBuffer); 

			buildBufferPool.returnObjectSynchronized(__buildBuffer); 
		}

		public void dbgSetPeltierPlateau(double iPeltierPlateau) 
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			
			__buildBuffer.appendDouble(iPeltierPlateau); 

			base.sendAsynchronCall(this.indexdbgSetPeltierPlateau, __buildBuffer); 

			buildBufferPool.returnObjectSynchronized(__buildBuffer); 
		}

		/// <summary>
		/// Sends three doubles in the order waitDuration, durationMeasurement, durationHeating.
		/// They are identified only by position, like the other multi-double calls.
		/// </summary>
		public void dbgSetPeltierDurations(double waitDuration, double durationMeasurement, double durationHeating) 
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			
			__buildBuffer.appendDouble(waitDuration); 
			__buildBuffer.appendDouble(durationMeasurement); 
			__buildBuffer.appendDouble(durationHeating); 

			base.sendAsynchronCall(this.indexdbgSetPeltierDurations, __buildBuffer); 

			buildBufferPool.returnObjectSynchronized(__buildBuffer); 
		}

		public void dbgSetPeltierRegulationTau(double tau) 
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			
			__buildBuffer.appendDouble(tau); 

			base.sendAsynchronCall(this.indexdbgSetPeltierRegulationTau, __buildBuffer); 

			buildBufferPool.returnObjectSynchronized(__buildBuffer); 
		}

		public void dbgSetPeltierIntrinsicTau(double tau) 
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			
			__buildBuffer.appendDouble(tau); 

			base.sendAsynchronCall(this.indexdbgSetPeltierIntrinsicTau, __buildBuffer); 

			buildBufferPool.returnObjectSynchronized(__buildBuffer); 
		}

		public void dbgSetPeltierOffset(double uOffset) 
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			
			__buildBuffer.appendDouble(uOffset); 

			base.sendAsynchronCall(this.indexdbgSetPeltierOffset, __buildBuffer); 

			buildBufferPool.returnObjectSynchronized(__buildBuffer); 
		}

		public void dbgSetPeltierOutputOffset(double iOffset) 
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			
			__buildBuffer.appendDouble(iOffset); 

			base.sendAsynchronCall(this.indexdbgSetPeltierOutputOffset, __buildBuffer); 

			buildBufferPool.returnObjectSynchronized(__buildBuffer); 
		}

		public void dbgSetPeltierOutputISpan(double iSpan) 
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			
			__buildBuffer.appendDouble(iSpan); 

			base.sendAsynchronCall(this.indexdbgSetPeltierOutputISpan, __buildBuffer); 

			buildBufferPool.returnObjectSynchronized(__buildBuffer); 
		}

		/// <summary>
		/// Sends an empty payload, matching the empty parameter array registered for
		/// dbgResetSlacker.
		/// </summary>
		public void dbgResetSlacker() 
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			
			

			base.sendAsynchronCall(this.indexdbgResetSlacker, __buildBuffer); 

			buildBufferPool.returnObjectSynchronized(__buildBuffer); 
		}

		/// <summary>
		/// Sends three doubles in the order tau, regTau, corrTau, matching the registered pairs.
		/// </summary>
		public void dbgSetSlackerTau(double tau, double regTau, double corrTau) 
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			
			__buildBuffer.appendDouble(tau); 
			__buildBuffer.appendDouble(regTau); 
			__buildBuffer.appendDouble(corrTau); 

			base.sendAsynchronCall(this.indexdbgSetSlackerTau, __buildBuffer); 

			buildBufferPool.returnObjectSynchronized(__buildBuffer); 
		}

		public void dbgSetSlackerCorrection(double corr) 
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			
			__buildBuffer.appendDouble(corr); 

			base.sendAsynchronCall(this.indexdbgSetSlackerCorrection, __buildBuffer); 

			buildBufferPool.returnObjectSynchronized(__buildBuffer); 
		}

		public void dbgEnableSlackerRegulation(bool enable) 
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			
			__buildBuffer.appendBoolean(enable); 

			base.sendAsynchronCall(this.indexdbgEnableSlackerRegulation, __buildBuffer); 

			buildBufferPool.returnObjectSynchronized(__buildBuffer); 
		}

		/// <summary>
		/// Writes the int as int16 without a range check, like setMeasurementType.
		/// </summary>
		public void dbgSetPeltierMethod(int method) 
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			
			__buildBuffer.appendInt16(method); 

			base.sendAsynchronCall(this.indexdbgSetPeltierMethod, __buildBuffer); 

			buildBufferPool.returnObjectSynchronized(__buildBuffer); 
		}

		/// <summary>
		/// The argument is sent unchanged under the registered parameter name ooICoeff.
		/// </summary>
		public void dbgSetPeltierIntegralTau(double ooICoeff) 
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			
			__buildBuffer.appendDouble(ooICoeff); 

			base.sendAsynchronCall(this.indexdbgSetPeltierIntegralTau, __buildBuffer); 

			buildBufferPool.returnObjectSynchronized(__buildBuffer); 
		}

		public void dbgSetPeltierPIDTau(double pidTau) 
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			
			__buildBuffer.appendDouble(pidTau); 

			base.sendAsynchronCall(this.indexdbgSetPeltierPIDTau, __buildBuffer); 

			buildBufferPool.returnObjectSynchronized(__buildBuffer); 
		}

		/// <summary>
		/// Sends an empty payload, with no callback invoker.
		/// </summary>
		public void StartFeedbackCalibration() 
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			
			

			base.sendAsynchronCall(this.indexStartFeedbackCalibration, __buildBuffer); 

			buildBufferPool.returnObjectSynchronized(__buildBuffer); 
		}

		/// <summary>
		/// Sends four mixed fields: int16, double, double, bool. Example: startStaticCalibration(1,
		/// 0.25, 600.0, false) writes 1 as int16, then 0.25 and 600.0 as doubles, then false.
		/// heater has no range check before appendInt16.
		/// </summary>
		public void startStaticCalibration(int heater, double power, double duration, bool brace) 
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			
			__buildBuffer.appendInt16(heater); 
			__buildBuffer.appendDouble(power); 
			__buildBuffer.appendDouble(duration); 
			__buildBuffer.appendBoolean(brace); 

			base.sendAsynchronCall(this.indexstartStaticCalibration, __buildBuffer); 

			buildBufferPool.returnObjectSynchronized(__buildBuffer); 
		}

		/// <summary>
		/// Sends an empty payload. No listener events for static calibration are registered in this
		/// class.
		/// </summary>
		public void abortStaticCalibration() 
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			
			

			base.sendAsynchronCall(this.indexabortStaticCalibration, __buildBuffer); 

			buildBufferPool.returnObjectSynchronized(__buildBuffer); 
		}

		/// <summary>
		/// Sends one boolean, matching {"bool", "fullyStable"}.
		/// </summary>
		public void resetAmpouleTemperatureEstimator(bool fullyStable) 
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			
			__buildBuffer.appendBoolean(fullyStable); 

			base.sendAsynchronCall(this.indexresetAmpouleTemperatureEstimator, __buildBuffer); 

			buildBufferPool.returnObjectSynchronized(__buildBuffer); 
		}

		/// <summary>
		/// Sends three doubles in the order rawTimeConstant, rawCorrTimeConstant,
		/// feedbackTimeConstant.
		/// </summary>
		public void SetFilters(double rawTimeConstant, double rawCorrTimeConstant, double feedbackTimeConstant) 
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			
			__buildBuffer.appendDouble(rawTimeConstant); 
			__buildBuffer.appendDouble(rawCorrTimeConstant); 
			__buildBuffer.appendDouble(feedbackTimeConstant); 

			base.sendAsynchronCall(this.indexSetFilters, __buildBuffer); 

			buildBufferPool.returnObjectSynchronized(__buildBuffer); 
		}

		/// <summary>
		/// Writes nSamples as int16 and then power as a double.
		/// StartLaplaceCalibrationCallbackInvoker reads them back in the same order. nSamples above
		/// 32767 is not checked here.
		/// </summary>
		public void StartLaplaceCalibration(int nSamples, double power) 
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			
			__buildBuffer.appendInt16(nSamples); 
			__buildBuffer.appendDouble(power); 

			base.sendAsynchronCall(this.indexStartLaplaceCalibration, __buildBuffer); 

			buildBufferPool.returnObjectSynchronized(__buildBuffer); 
		}

		/// <summary>
		/// Sends six fields: int16, double, int16, int16, float, float. The two tau bounds go out
		/// as single-precision floats, while power is a double. Example: (100, 1.5, 50, 10, 0.1f,
		/// 1000f) writes 100, 1.5, 50, 10, 0.1f and 1000f in that order. The registered invoker
		/// reads exactly this sequence back.
		/// </summary>
		public void StartAdvancedLaplaceCalibration(int nSamples, double power, int size, int heaterDelay, float minTau, float maxTau) 
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			
			__buildBuffer.appendInt16(nSamples); 
			__buildBuffer.appendDouble(power); 
			__buildBuffer.appendInt16(size); 
			__buildBuffer.appendInt16(heaterDelay); 
			__buildBuffer.appendFloat(minTau); 
			__buildBuffer.appendFloat(maxTau); 

			base.sendAsynchronCall(this.indexStartAdvancedLaplaceCalibration, __buildBuffer); 

			buildBufferPool.returnObjectSynchronized(__buildBuffer); 
		}

		/// <summary>
		/// Sends eight fields. After nSamples and power come two groups of (size, minTau, maxTau),
		/// each written as int16, float, float. Example: (100, 1.5, 20, 0.1f, 10f, 30, 10f, 1000f)
		/// sends group one (20, 0.1f, 10f) before group two (30, 10f, 1000f). The invoker reads the
		/// groups back in the same order.
		/// </summary>
		public void StartSecondOrderLaplaceCalibration(int nSamples, double power, int size1, float minTau1, float maxTau1, int size2, float minTau2, float maxTau2) 
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			
			__buildBuffer.appendInt16(nSamples); 
			__buildBuffer.appendDouble(power); 
			__buildBuffer.appendInt16(size1); 
			__buildBuffer.appendFloat(minTau1); 
			__buildBuffer.appendFloat(maxTau1); 
			__buildBuffer.appendInt16(size2); 
			__buildBuffer.appendFloat(minTau2); 
			__buildBuffer.appendFloat(maxTau2); 

			base.sendAsynchronCall(this.indexStartSecondOrderLaplaceCalibration, __buildBuffer); 

			buildBufferPool.returnObjectSynchronized(__buildBuffer); 
		}

		/// <summary>
		/// Sends an empty payload, with no callback invoker.
		/// </summary>
		public void StartRegulationCalibration() 
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			
			

			base.sendAsynchronCall(this.indexStartRegulationCalibration, __buildBuffer); 

			buildBufferPool.returnObjectSynchronized(__buildBuffer); 
		}

		/// <summary>
		/// Sends an empty payload, with no callback invoker.
		/// </summary>
		public void StartSilentRegulationCalibration() 
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			
			

			base.sendAsynchronCall(this.indexStartSilentRegulationCalibration, __buildBuffer); 

			buildBufferPool.returnObjectSynchronized(__buildBuffer); 
		}

		/// <summary>
		/// Sends an empty payload, with no callback invoker.
		/// </summary>
		public void StartTestCalibration() 
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			
			

			base.sendAsynchronCall(this.indexStartTestCalibration, __buildBuffer); 

			buildBufferPool.returnObjectSynchronized(__buildBuffer); 
		}

		/// <summary>
		/// Sends an empty payload to the remote function registered as "Test".
		/// </summary>
		public void Test() 
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			
			

			base.sendAsynchronCall(this.indexTest, __buildBuffer); 

			buildBufferPool.returnObjectSynchronized(__buildBuffer); 
		}

		/// <summary>
		/// Sends one string with appendString, matching the "TStr" type registered for name.
		/// </summary>
		public void LoadLaplace(string name) 
		{
			BuildBuffer __buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			
			__buildBuffer.appendString(name); 

			base.sendAsynchronCall(this.indexLoadLaplace, __buildBuffer); 

			buildBufferPool.returnObjectSynchronized(__buildBuffer); 
		}

		/// <summary>
		/// Runs once, from the constructor. Each remote registration passes a name, a flat type
		/// list, and either null or a CallbackInvoker. The type list alternates type and name, so
		/// {"double", "tau1PlusTau2", "double", "tau1MulTau2"} describes two parameters. Every
		/// index stored here must stay paired with the send method that uses it.
		/// </summary>
		private void registerFunctions() 
		{
			// Registers GetIdDevice as a SynchronRemoteFunction. The second argument, "TStr", is
			// its return type, followed by an empty parameter array and no invoker.
			this.indexGetIdDevice = this.addFunction(new SynchronRemoteFunction(
				"GetIdDevice", 
				"TStr", 
				new string[0], 
				null
			)); 

			// The first of the four remote functions that get a callback invoker. The invoker
			// holds this instance so it can reach the current listener array.
			this.indexsetMeasurementType = this.addFunction(new AsynchronRemoteFunction(
				"setMeasurementType", 
				new string[] { "int16", "measurementType" }, 
				new setMeasurementTypeCallbackInvoker(this)
			)); 

			// A null invoker means no listener callback is attached to this remote function.
			this.indexstartHeaterADCalibration = this.addFunction(new AsynchronRemoteFunction(
				"startHeaterADCalibration", 
				new string[0], 
				null
			)); 

			this.indexstartHeaterCalibration = this.addFunction(new AsynchronRemoteFunction(
				"startHeaterCalibration", 
				new string[0], 
				null
			)); 

			this.indexstopHeaterCalibration = this.addFunction(new AsynchronRemoteFunction(
				"stopHeaterCalibration", 
				new string[0], 
				null
			)); 

			this.indexstartGainRatioCalibration = this.addFunction(new AsynchronRemoteFunction(
				"startGainRatioCalibration", 
				new string[0], 
				null
			)); 

			this.indexstopGainRatioCalibration = this.addFunction(new AsynchronRemoteFunction(
				"stopGainRatioCalibration", 
				new string[0], 
				null
			)); 

			this.indexstartGainCalibration = this.addFunction(new AsynchronRemoteFunction(
				"startGainCalibration", 
				new string[] { "bool", "tweak" }, 
				null
			)); 

			this.indexstopGainCalibration = this.addFunction(new AsynchronRemoteFunction(
				"stopGainCalibration", 
				new string[0], 
				null
			)); 

			this.indexstartRawDynamicsCalibration = this.addFunction(new AsynchronRemoteFunction(
				"startRawDynamicsCalibration", 
				new string[] { "bool", "timeConstantsOnly" }, 
				null
			)); 

			this.indexstopRawDynamicsCalibration = this.addFunction(new AsynchronRemoteFunction(
				"stopRawDynamicsCalibration", 
				new string[0], 
				null
			)); 

			this.indexstartTemperatureDynamicsCalibration = this.addFunction(new AsynchronRemoteFunction(
				"startTemperatureDynamicsCalibration", 
				new string[0], 
				null
			)); 

			this.indexstopTemperatureDynamicsCalibration = this.addFunction(new AsynchronRemoteFunction(
				"stopTemperatureDynamicsCalibration", 
				new string[0], 
				null
			)); 

			this.indexrefreshTemperatureDynamicsCalibration = this.addFunction(new AsynchronRemoteFunction(
				"refreshTemperatureDynamicsCalibration", 
				new string[0], 
				null
			)); 

			this.indexsetDynamicModel = this.addFunction(new AsynchronRemoteFunction(
				"setDynamicModel", 
				new string[] {
					"double", "tau1PlusTau2", 
					"double", "tau1MulTau2" 
				}, 
				null
			)); 

			this.indexsetFeedbackDynCorrTimeConstants = this.addFunction(new AsynchronRemoteFunction(
				"setFeedbackDynCorrTimeConstants", 
				new string[] { "double", "timeConstant" }, 
				null
			)); 

			this.indexenableGainSelector = this.addFunction(new AsynchronRemoteFunction(
				"enableGainSelector", 
				new string[] { "bool", "enable" }, 
				null
			)); 

			this.indexsetOffset = this.addFunction(new AsynchronRemoteFunction(
				"setOffset", 
				new string[] {
					"double", "offset", 
					"bool", "relative" 
				}, 
				null
			)); 

			this.indexdefineGain = this.addFunction(new AsynchronRemoteFunction(
				"defineGain", 
				new string[] {
					"double", "measuredSignal", 
					"double", "output" 
				}, 
				null
			)); 

			this.indexstartAmplifierReset = this.addFunction(new AsynchronRemoteFunction(
				"startAmplifierReset", 
				new string[0], 
				null
			)); 

			this.indexstopAmplifierReset = this.addFunction(new AsynchronRemoteFunction(
				"stopAmplifierReset", 
				new string[0], 
				null
			)); 

			this.indexenableHeatsinkRegulation = this.addFunction(new AsynchronRemoteFunction(
				"enableHeatsinkRegulation", 
				new string[] { "bool", "enable" }, 
				null
			)); 

			this.indexdbgSetPeltierSeebeck = this.addFunction(new AsynchronRemoteFunction(
				"dbgSetPeltierSeebeck", 
				new string[] { "double", "seebeck" }, 
				null
			)); 

			this.indexdbgSetPeltierDTOverIDt = this.addFunction(new AsynchronRemoteFunction(
				"dbgSetPeltierDTOverIDt", 
				new string[] { "double", "DTOverIDt" }, 
				null
			)); 

			this.indexdbgSetPeltierPlateau = this.addFunction(new AsynchronRemoteFunction(
				"dbgSetPeltierPlateau", 
				new string[] { "double", "iPeltierPlateau" }, 
				null
			)); 

			this.indexdbgSetPeltierDurations = this.addFunction(new AsynchronRemoteFunction(
				"dbgSetPeltierDurations", 
				new string[] {
					"double", "waitDuration", 
					"double", "durationMeasurement", 
					"double", "durationHeating" 
				}, 
				null
			)); 

			this.indexdbgSetPeltierRegulationTau = this.addFunction(new AsynchronRemoteFunction(
				"dbgSetPeltierRegulationTau", 
				new string[] { "double", "tau" }, 
				null
			)); 

			this.indexdbgSetPeltierIntrinsicTau = this.addFunction(new AsynchronRemoteFunction(
				"dbgSetPeltierIntrinsicTau", 
				new string[] { "double", "tau" }, 
				null
			)); 

			this.indexdbgSetPeltierOffset = this.addFunction(new AsynchronRemoteFunction(
				"dbgSetPeltierOffset", 
				new string[] { "double", "uOffset" }, 
				null
			)); 

			this.indexdbgSetPeltierOutputOffset = this.addFunction(new AsynchronRemoteFunction(
				"dbgSetPeltierOutputOffset", 
				new string[] { "double", "iOffset" }, 
				null
			)); 

			this.indexdbgSetPeltierOutputISpan = this.addFunction(new AsynchronRemoteFunction(
				"dbgSetPeltierOutputISpan", 
				new string[] { "double", "iSpan" }, 
				null
			)); 

			this.indexdbgResetSlacker = this.addFunction(new AsynchronRemoteFunction(
				"dbgResetSlacker", 
				new string[0], 
				null
			)); 

			this.indexdbgSetSlackerTau = this.addFunction(new AsynchronRemoteFunction(
				"dbgSetSlackerTau", 
				new string[] {
					"double", "tau", 
					"double", "regTau", 
					"double", "corrTau" 
				}, 
				null
			)); 

			this.indexdbgSetSlackerCorrection = this.addFunction(new AsynchronRemoteFunction(
				"dbgSetSlackerCorrection", 
				new string[] { "double", "corr" }, 
				null
			)); 

			this.indexdbgEnableSlackerRegulation = this.addFunction(new AsynchronRemoteFunction(
				"dbgEnableSlackerRegulation", 
				new string[] { "bool", "enable" }, 
				null
			)); 

			this.indexdbgSetPeltierMethod = this.addFunction(new AsynchronRemoteFunction(
				"dbgSetPeltierMethod", 
				new string[] { "int16", "method" }, 
				null
			)); 

			this.indexdbgSetPeltierIntegralTau = this.addFunction(new AsynchronRemoteFunction(
				"dbgSetPeltierIntegralTau", 
				new string[] { "double", "ooICoeff" }, 
				null
			)); 

			this.indexdbgSetPeltierPIDTau = this.addFunction(new AsynchronRemoteFunction(
				"dbgSetPeltierPIDTau", 
				new string[] { "double", "pidTau" }, 
				null
			)); 

			this.indexStartFeedbackCalibration = this.addFunction(new AsynchronRemoteFunction(
				"StartFeedbackCalibration", 
				new string[0], 
				null
			)); 

			this.indexstartStaticCalibration = this.addFunction(new AsynchronRemoteFunction(
				"startStaticCalibration", 
				new string[] {
					"int16", "heater", 
					"double", "power", 
					"double", "duration", 
					"bool", "brace" 
				}, 
				null
			)); 

			this.indexabortStaticCalibration = this.addFunction(new AsynchronRemoteFunction(
				"abortStaticCalibration", 
				new string[0], 
				null
			)); 

			this.indexresetAmpouleTemperatureEstimator = this.addFunction(new AsynchronRemoteFunction(
				"resetAmpouleTemperatureEstimator", 
				new string[] { "bool", "fullyStable" }, 
				null
			)); 

			this.indexSetFilters = this.addFunction(new AsynchronRemoteFunction(
				"SetFilters", 
				new string[] {
					"double", "rawTimeConstant", 
					"double", "rawCorrTimeConstant", 
					"double", "feedbackTimeConstant" 
				}, 
				null
			)); 

			// Registered with StartLaplaceCalibrationCallbackInvoker. That invoker decodes the
			// int16 and double in the order listed here.
			this.indexStartLaplaceCalibration = this.addFunction(new AsynchronRemoteFunction(
				"StartLaplaceCalibration", 
				new string[] {
					"int16", "nSamples", 
					"double", "power" 
				}, 
				new StartLaplaceCalibrationCallbackInvoker(this)
			)); 

			// The six type/name pairs here must match both the appends in
			// StartAdvancedLaplaceCalibration and the reads in its invoker.
			this.indexStartAdvancedLaplaceCalibration = this.addFunction(new AsynchronRemoteFunction(
				"StartAdvancedLaplaceCalibration", 
				new string[] {
					"int16", "nSamples", 
					"double", "power", 
					"int16", "size", 
					"int16", "heaterDelay", 
					"float", "minTau", 
					"float", "maxTau" 
				}, 
				new StartAdvancedLaplaceCalibrationCallbackInvoker(this)
			)); 

			// The eight pairs here match the appends in StartSecondOrderLaplaceCalibration and the
			// reads in its invoker, field for field.
			this.indexStartSecondOrderLaplaceCalibration = this.addFunction(new AsynchronRemoteFunction(
				"StartSecondOrderLaplaceCalibration", 
				new string[] {
					"int16", "nSamples", 
					"double", "power", 
					"int16", "size1", 
					"float", "minTau1", 
					"float", "maxTau1", 
					"int16", "size2", 
					"float", "minTau2", 
					"float", "maxTau2" 
				}, 
				new StartSecondOrderLaplaceCalibrationCallbackInvoker(this)
			)); 

			this.indexStartRegulationCalibration = this.addFunction(new AsynchronRemoteFunction(
				"StartRegulationCalibration", 
				new string[0], 
				null
			)); 

			this.indexStartSilentRegulationCalibration = this.addFunction(new AsynchronRemoteFunction(
				"StartSilentRegulationCalibration", 
				new string[0], 
				null
			)); 

			this.indexStartTestCalibration = this.addFunction(new AsynchronRemoteFunction(
				"StartTestCalibration", 
				new string[0], 
				null
			)); 

			this.indexTest = this.addFunction(new AsynchronRemoteFunction(
				"Test", 
				new string[0], 
				null
			)); 

			// Declares name as "TStr", which matches the appendString call in LoadLaplace.
			this.indexLoadLaplace = this.addFunction(new AsynchronRemoteFunction(
				"LoadLaplace", 
				new string[] { "TStr", "name" }, 
				null
			)); 

			// The remaining twelve registrations are AsynchronLocalFunction handlers. Each gets an
			// event name, its parameter list, an AsynchronCallInvoker that decodes it, and false.
			// Their returned indices are not stored, because no method in this class sends to
			// them.
			this.addFunction(new AsynchronLocalFunction(
				"onGainCalibrationStarted", 
				new string[] { "double", "time" }, 
				new onGainCalibrationStartedInvoker(this), false
			)); 

			this.addFunction(new AsynchronLocalFunction(
				"onGainCalibrationDone", 
				new string[] { "double", "time" }, 
				new onGainCalibrationDoneInvoker(this), false
			)); 

			this.addFunction(new AsynchronLocalFunction(
				"onGainCalibrationAborted", 
				new string[] { "double", "time" }, 
				new onGainCalibrationAbortedInvoker(this), false
			)); 

			this.addFunction(new AsynchronLocalFunction(
				"onGainRatioCalibrationStarted", 
				new string[] { "double", "time" }, 
				new onGainRatioCalibrationStartedInvoker(this), false
			)); 

			this.addFunction(new AsynchronLocalFunction(
				"onGainRatioCalibrationDone", 
				new string[] { "double", "time" }, 
				new onGainRatioCalibrationDoneInvoker(this), false
			)); 

			this.addFunction(new AsynchronLocalFunction(
				"onGainRatioCalibrationAborted", 
				new string[] { "double", "time" }, 
				new onGainRatioCalibrationAbortedInvoker(this), false
			)); 

			// The three raw dynamic events all carry a single double named time.
			this.addFunction(new AsynchronLocalFunction(
				"onRawDynamicCalibrationStarted", 
				new string[] { "double", "time" }, 
				new onRawDynamicCalibrationStartedInvoker(this), false
			)); 

			this.addFunction(new AsynchronLocalFunction(
				"onRawDynamicCalibrationDone", 
				new string[] { "double", "time" }, 
				new onRawDynamicCalibrationDoneInvoker(this), false
			)); 

			this.addFunction(new AsynchronLocalFunction(
				"onRawDynamicCalibrationAborted", 
				new string[] { "double", "time" }, 
				new onRawDynamicCalibrationAbortedInvoker(this), false
			)); 

			// The two amplifier reset events also carry only a time.
			this.addFunction(new AsynchronLocalFunction(
				"onAmplifierResetStarted", 
				new string[] { "double", "time" }, 
				new onAmplifierResetStartedInvoker(this), false
			)); 

			this.addFunction(new AsynchronLocalFunction(
				"onAmplifierResetEnded", 
				new string[] { "double", "time" }, 
				new onAmplifierResetEndedInvoker(this), false
			)); 

			// The only local event with more than one parameter. It carries time, then newOffset,
			// then oldOffset, and onOffsetChangedInvoker reads them in that order.
			this.addFunction(new AsynchronLocalFunction(
				"onOffsetChanged", 
				new string[] {
					"double", "time", 
					"double", "newOffset", 
					"double", "oldOffset" 
				}, 
				new onOffsetChangedInvoker(this), false
			)); 

		}

		/// <summary>
		/// Is a CallbackInvoker, whose invoke receives the time as a separate argument instead of
		/// reading it from the buffer. The buffer then holds the same single int16 that
		/// setMeasurementType wrote.
		/// </summary>
		private sealed class setMeasurementTypeCallbackInvoker : CallbackInvoker
		{
			/// <summary>
			/// Back reference used only to reach the owner's current listener array at dispatch
			/// time.
			/// </summary>
			private TAM4CalorimeterSupervisorRPC owner; 

			internal setMeasurementTypeCallbackInvoker(TAM4CalorimeterSupervisorRPC owner) 
			{
				this.owner = owner; 
			}

			public void invoke(double _time, GaltaVan.Com.ExtractBuffer _input) 
			{
				// Reads the int16 back as an int, in the position setMeasurementType wrote it.
				int measurementType = _input.readInt16(); 

				// foreach evaluates owner.listeners once, so the loop walks whichever array was
				// current at that moment. A listener added or removed during dispatch takes effect
				// from the next event. An exception thrown by one listener ends the loop, and
				// later listeners miss that event.
				foreach(TAM4CalorimeterSupervisorListener _listener in this.owner.listeners)
				{
					_listener.setMeasurementTypeCallback(_time, measurementType); 
				}
			}
		}

		/// <summary>
		/// Decodes the two fields StartLaplaceCalibration sent and passes them to each listener
		/// along with the supplied time.
		/// </summary>
		private sealed class StartLaplaceCalibrationCallbackInvoker : CallbackInvoker
		{
			private TAM4CalorimeterSupervisorRPC owner; 

			internal StartLaplaceCalibrationCallbackInvoker(TAM4CalorimeterSupervisorRPC owner) 
			{
				this.owner = owner; 
			}

			public void invoke(double _time, GaltaVan.Com.ExtractBuffer _input) 
			{
				// The read order, int16 and then double, mirrors the append order in
				// StartLaplaceCalibration. Reordering either side alone would misread the payload.
				int nSamples = _input.readInt16(); 
				double power = _input.readDouble(); 

				foreach(TAM4CalorimeterSupervisorListener _listener in this.owner.listeners)
				{
					_listener.StartLaplaceCalibrationCallback(_time, nSamples, power); 
				}
			}
		}

		/// <summary>
		/// Decodes the six-field payload of StartAdvancedLaplaceCalibration and forwards it
		/// unchanged.
		/// </summary>
		private sealed class StartAdvancedLaplaceCalibrationCallbackInvoker : CallbackInvoker
		{
			private TAM4CalorimeterSupervisorRPC owner; 

			internal StartAdvancedLaplaceCalibrationCallbackInvoker(TAM4CalorimeterSupervisorRPC owner) 
			{
				this.owner = owner; 
			}

			public void invoke(double _time, GaltaVan.Com.ExtractBuffer _input) 
			{
				// Reads in the exact append order: int16, double, int16, int16, float, float.
				int nSamples = _input.readInt16(); 
				double power = _input.readDouble(); 
				int size = _input.readInt16(); 
				int heaterDelay = _input.readInt16(); 
				float minTau = _input.readFloat(); 
				float maxTau = _input.readFloat(); 

				foreach(TAM4CalorimeterSupervisorListener _listener in this.owner.listeners)
				{
					_listener.StartAdvancedLaplaceCalibrationCallback(_time, nSamples, power, size, heaterDelay, minTau, maxTau); 
				}
			}
		}

		/// <summary>
		/// Decodes the eight-field payload of StartSecondOrderLaplaceCalibration.
		/// </summary>
		private sealed class StartSecondOrderLaplaceCalibrationCallbackInvoker : CallbackInvoker
		{
			private TAM4CalorimeterSupervisorRPC owner; 

			internal StartSecondOrderLaplaceCalibrationCallbackInvoker(TAM4CalorimeterSupervisorRPC owner) 
			{
				this.owner = owner; 
			}

			public void invoke(double _time, GaltaVan.Com.ExtractBuffer _input) 
			{
				// Reads nSamples and power first, then the first (size, minTau, maxTau) group,
				// then the second, mirroring the sender.
				int nSamples = _input.readInt16(); 
				double power = _input.readDouble(); 
				int size1 = _input.readInt16(); 
				float minTau1 = _input.readFloat(); 
				float maxTau1 = _input.readFloat(); 
				int size2 = _input.readInt16(); 
				float minTau2 = _input.readFloat(); 
				float maxTau2 = _input.readFloat(); 

				foreach(TAM4CalorimeterSupervisorListener _listener in this.owner.listeners)
				{
					_listener.StartSecondOrderLaplaceCalibrationCallback(_time, nSamples, power, size1, minTau1, maxTau1, size2, minTau2, maxTau2); 
				}
			}
		}

		/// <summary>
		/// Is an AsynchronCallInvoker, whose invoke receives only the buffer. The time therefore
		/// comes out of the payload as its first double, matching the {"double", "time"}
		/// registration.
		/// </summary>
		private sealed class onGainCalibrationStartedInvoker : AsynchronCallInvoker
		{
			private TAM4CalorimeterSupervisorRPC owner; 
			internal onGainCalibrationStartedInvoker(TAM4CalorimeterSupervisorRPC owner) 
			{
				this.owner = owner; 
			}

			public void invoke(GaltaVan.Com.ExtractBuffer _input) 
			{
				// Reads the time from the buffer, because this invoker kind is not handed a time
				// argument.
				double time = _input.readDouble(); 

				foreach(TAM4CalorimeterSupervisorListener _listener in this.owner.listeners)
				{
					_listener.onGainCalibrationStarted(time); 
				}
			}
		}

		/// <summary>
		/// Has the same shape as onGainCalibrationStartedInvoker: it reads one double and forwards
		/// it to onGainCalibrationDone on each listener.
		/// </summary>
		private sealed class onGainCalibrationDoneInvoker : AsynchronCallInvoker
		{
			private TAM4CalorimeterSupervisorRPC owner; 
			internal onGainCalibrationDoneInvoker(TAM4CalorimeterSupervisorRPC owner) 
			{
				this.owner = owner; 
			}

			public void invoke(GaltaVan.Com.ExtractBuffer _input) 
			{
				double time = _input.readDouble(); 

				foreach(TAM4CalorimeterSupervisorListener _listener in this.owner.listeners)
				{
					_listener.onGainCalibrationDone(time); 
				}
			}
		}

		/// <summary>
		/// Reads one double and forwards it to onGainCalibrationAborted on each listener.
		/// </summary>
		private sealed class onGainCalibrationAbortedInvoker : AsynchronCallInvoker
		{
			private TAM4CalorimeterSupervisorRPC owner; 
			internal onGainCalibrationAbortedInvoker(TAM4CalorimeterSupervisorRPC owner) 
			{
				this.owner = owner; 
			}

			public void invoke(GaltaVan.Com.ExtractBuffer _input) 
			{
				double time = _input.readDouble(); 

				foreach(TAM4CalorimeterSupervisorListener _listener in this.owner.listeners)
				{
					_listener.onGainCalibrationAborted(time); 
				}
			}
		}

		/// <summary>
		/// Reads one double and forwards it to onGainRatioCalibrationStarted on each listener.
		/// </summary>
		private sealed class onGainRatioCalibrationStartedInvoker : AsynchronCallInvoker
		{
			private TAM4CalorimeterSupervisorRPC owner; 
			internal onGainRatioCalibrationStartedInvoker(TAM4CalorimeterSupervisorRPC owner) 
			{
				this.owner = owner; 
			}

			public void invoke(GaltaVan.Com.ExtractBuffer _input) 
			{
				double time = _input.readDouble(); 

				foreach(TAM4CalorimeterSupervisorListener _listener in this.owner.listeners)
				{
					_listener.onGainRatioCalibrationStarted(time); 
				}
			}
		}

		/// <summary>
		/// Reads one double and forwards it to onGainRatioCalibrationDone on each listener.
		/// </summary>
		private sealed class onGainRatioCalibrationDoneInvoker : AsynchronCallInvoker
		{
			private TAM4CalorimeterSupervisorRPC owner; 
			internal onGainRatioCalibrationDoneInvoker(TAM4CalorimeterSupervisorRPC owner) 
			{
				this.owner = owner; 
			}

			public void invoke(GaltaVan.Com.ExtractBuffer _input) 
			{
				double time = _input.readDouble(); 

				foreach(TAM4CalorimeterSupervisorListener _listener in this.owner.listeners)
				{
					_listener.onGainRatioCalibrationDone(time); 
				}
			}
		}

		/// <summary>
		/// Reads one double and forwards it to onGainRatioCalibrationAborted on each listener.
		/// </summary>
		private sealed class onGainRatioCalibrationAbortedInvoker : AsynchronCallInvoker
		{
			private TAM4CalorimeterSupervisorRPC owner; 
			internal onGainRatioCalibrationAbortedInvoker(TAM4CalorimeterSupervisorRPC owner) 
			{
				this.owner = owner; 
			}

			public void invoke(GaltaVan.Com.ExtractBuffer _input) 
			{
				double time = _input.readDouble(); 

				foreach(TAM4CalorimeterSupervisorListener _listener in this.owner.listeners)
				{
					_listener.onGainRatioCalibrationAborted(time); 
				}
			}
		}

		/// <summary>
		/// Reads one double and forwards it to onRawDynamicCalibrationStarted on each listener.
		/// </summary>
		private sealed class onRawDynamicCalibrationStartedInvoker : AsynchronCallInvoker
		{
			private TAM4CalorimeterSupervisorRPC owner; 
			internal onRawDynamicCalibrationStartedInvoker(TAM4CalorimeterSupervisorRPC owner) 
			{
				this.owner = owner; 
			}

			public void invoke(GaltaVan.Com.ExtractBuffer _input) 
			{
				double time = _input.readDouble(); 

				foreach(TAM4CalorimeterSupervisorListener _listener in this.owner.listeners)
				{
					_listener.onRawDynamicCalibrationStarted(time); 
				}
			}
		}

		/// <summary>
		/// Reads one double and forwards it to onRawDynamicCalibrationDone on each listener.
		/// </summary>
		private sealed class onRawDynamicCalibrationDoneInvoker : AsynchronCallInvoker
		{
			private TAM4CalorimeterSupervisorRPC owner; 
			internal onRawDynamicCalibrationDoneInvoker(TAM4CalorimeterSupervisorRPC owner) 
			{
				this.owner = owner; 
			}

			public void invoke(GaltaVan.Com.ExtractBuffer _input) 
			{
				double time = _input.readDouble(); 

				foreach(TAM4CalorimeterSupervisorListener _listener in this.owner.listeners)
				{
					_listener.onRawDynamicCalibrationDone(time); 
				}
			}
		}

		/// <summary>
		/// Reads one double and forwards it to onRawDynamicCalibrationAborted on each listener.
		/// </summary>
		private sealed class onRawDynamicCalibrationAbortedInvoker : AsynchronCallInvoker
		{
			private TAM4CalorimeterSupervisorRPC owner; 
			internal onRawDynamicCalibrationAbortedInvoker(TAM4CalorimeterSupervisorRPC owner) 
			{
				this.owner = owner; 
			}

			public void invoke(GaltaVan.Com.ExtractBuffer _input) 
			{
				double time = _input.readDouble(); 

				foreach(TAM4CalorimeterSupervisorListener _listener in this.owner.listeners)
				{
					_listener.onRawDynamicCalibrationAborted(time); 
				}
			}
		}

		/// <summary>
		/// Reads one double and forwards it to onAmplifierResetStarted on each listener.
		/// </summary>
		private sealed class onAmplifierResetStartedInvoker : AsynchronCallInvoker
		{
			private TAM4CalorimeterSupervisorRPC owner; 
			internal onAmplifierResetStartedInvoker(TAM4CalorimeterSupervisorRPC owner) 
			{
				this.owner = owner; 
			}

			public void invoke(GaltaVan.Com.ExtractBuffer _input) 
			{
				double time = _input.readDouble(); 

				foreach(TAM4CalorimeterSupervisorListener _listener in this.owner.listeners)
				{
					_listener.onAmplifierResetStarted(time); 
				}
			}
		}

		/// <summary>
		/// Reads one double and forwards it to onAmplifierResetEnded on each listener.
		/// </summary>
		private sealed class onAmplifierResetEndedInvoker : AsynchronCallInvoker
		{
			private TAM4CalorimeterSupervisorRPC owner; 
			internal onAmplifierResetEndedInvoker(TAM4CalorimeterSupervisorRPC owner) 
			{
				this.owner = owner; 
			}

			public void invoke(GaltaVan.Com.ExtractBuffer _input) 
			{
				double time = _input.readDouble(); 

				foreach(TAM4CalorimeterSupervisorListener _listener in this.owner.listeners)
				{
					_listener.onAmplifierResetEnded(time); 
				}
			}
		}

		/// <summary>
		/// Decodes the three doubles of the onOffsetChanged event and passes them to each listener
		/// in the same order they were read.
		/// </summary>
		private sealed class onOffsetChangedInvoker : AsynchronCallInvoker
		{
			private TAM4CalorimeterSupervisorRPC owner; 
			internal onOffsetChangedInvoker(TAM4CalorimeterSupervisorRPC owner) 
			{
				this.owner = owner; 
			}

			public void invoke(GaltaVan.Com.ExtractBuffer _input) 
			{
				// The three reads follow the registered order: time, newOffset, oldOffset.
				// Swapping the last two reads would silently exchange the new and old offsets,
				// since all three are doubles.
				double time = _input.readDouble(); 
				double newOffset = _input.readDouble(); 
				double oldOffset = _input.readDouble(); 

				// Iterates the array that was current when the loop started, like every other
				// dispatch loop in this class.
				foreach(TAM4CalorimeterSupervisorListener _listener in this.owner.listeners)
				{
					_listener.onOffsetChanged(time, newOffset, oldOffset); 
				}
			}
		}
    }
	#endregion 
}
