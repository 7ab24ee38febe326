using System;

using GaltaVan;
using GaltaVan.Com;
using GaltaVan.Com.Socket;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Com;

using GaltaVan.LabAssistant.Devices.Com.Rpc;
using static GaltaVan.LabAssistant.Devices.Com.Rpc.RPC;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter
{
	/// <summary>
	/// Client-side proxy for the calorimeter's remote-call interface. Synchronous functions block
	/// until the instrument replies. Asynchronous calls are sent without waiting for a reply. Some
	/// of them also carry a callback invoker, which passes the instrument's timestamped
	/// confirmation on to listeners. Local functions are messages pushed by the instrument; they
	/// are decoded here and fanned out to every registered listener.
	/// </summary>
	public sealed class TAM4CalorimeterRPC: RPCClient
	{
		/// <summary>
		/// registerFunctions runs inside the constructor, so every index field is set before any
		/// public call can use it. Calling a method before registration would send with index 0,
		/// which is the wrong function.
		/// </summary>
		public TAM4CalorimeterRPC(ReceiverSocket receiver, ExtensiveRPCInfo rpcInfo): base(receiver, rpcInfo)
		{
			registerFunctions();
		}
		/// <summary>
		/// Copy-on-write list. add and remove always assign a fresh array, so an invoker that has
		/// already read the field iterates a fixed snapshot. When the list is empty, incoming
		/// messages are still decoded but go nowhere.
		/// </summary>
		private TAM4CalorimeterListener[] listeners = new TAM4CalorimeterListener[0];
		/// <summary>
		/// Duplicates are not filtered out. A listener added twice is called twice for each
		/// message, and one removeListener call drops both entries. A null listener is stored too,
		/// and any dispatch would then fail on it.
		/// </summary>
		public void addListener(TAM4CalorimeterListener listener) {
			lock (this) {
				// The new array is one slot longer than the old one. The new listener goes last,
				// so listeners are notified in the order they were added.
				TAM4CalorimeterListener[] newListeners = new TAM4CalorimeterListener[listeners.Length+1];
				for (int n = 0; n < listeners.Length; n++) {
					newListeners[n] = listeners[n];
				}
				newListeners[listeners.Length] = listener;
				listeners = newListeners;
			}
		}
		/// <summary>
		/// Removes every entry that is reference-equal to the argument. If the listener is unknown,
		/// the count stays the same, but the array is still reallocated.
		/// </summary>
		public void removeListener(TAM4CalorimeterListener listener) {
			lock(this) {
				int k = 0;
				// Compacts the surviving entries to the front. For example, [A,B,A,C] with A
				// removed gives k=2, and the front now holds B,C.
				for (int n = 0; n < listeners.Length; n++) {
					if (listeners[n] != listener) {
						listeners[k++] = listeners[n];
					}
				}
				// Trims to exactly k entries, so the tail slots left over from compaction never
				// reach a listener.
				TAM4CalorimeterListener[] newListeners = new TAM4CalorimeterListener[k];
				for (int n = 0; n < k; n++) {
					newListeners[n] = listeners[n];
				}
				listeners = newListeners;
			}
		}


		//int16 board
		private int indexreadInfo;
		/// <summary>
		/// Blocks until the instrument answers. The board number travels as int16, so it must fit
		/// in -32768..32767.
		/// </summary>
		public string readInfo(int board) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendInt16(board);
			ExtractBuffer res = extractBufferPool.getExtractBufferSynchronized();
			// The request bytes are fully sent once this returns, so the build buffer can go back
			// to its pool before the reply is parsed.
			sendSynchronFunc(indexreadInfo, b, res);
			buildBufferPool.returnObjectSynchronized(b);
			try
            {
				// The reply must start with a TStr. Any decoding failure is rethrown as
				// RPCException, and the original exception is not attached.
				string ret = res.readString();
				// The extract buffer returns to its pool only after a successful read.
				extractBufferPool.returnObjectSynchronized(res);
				return ret;
			} catch(Exception ) {
				throw new RPCException("Failed to parse response");
			}
		}
		//int16 board, TStr info
		private int indexwriteInfo;
		/// <summary>
		/// Synchronous, so the call blocks until the instrument confirms the write, even though
		/// nothing comes back. board is sent as int16 and info as TStr, in that order.
		/// </summary>
		public void writeInfo(int board, string info) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendInt16(board);
			b.appendString(info);
			ExtractBuffer res = extractBufferPool.getExtractBufferSynchronized();
			sendSynchronFunc(indexwriteInfo, b, res);
			buildBufferPool.returnObjectSynchronized(b);
			extractBufferPool.returnObjectSynchronized(res);
		}

		//int16 board
		private int indexreadType;
		/// <summary>
		/// Same request and reply layout as readInfo, but for the type string. One int16 goes out
		/// and one TStr comes back.
		/// </summary>
		public string readType(int board) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendInt16(board);
			ExtractBuffer res = extractBufferPool.getExtractBufferSynchronized();
			sendSynchronFunc(indexreadType, b, res);
			buildBufferPool.returnObjectSynchronized(b);
			try
            {
				string ret = res.readString();
				extractBufferPool.returnObjectSynchronized(res);
				return ret;
			} catch(Exception ) {
				throw new RPCException("Failed to parse response");
			}
		}
		//int16 board, TStr info
		private int indexwriteType;
		/// <summary>
		/// Mirrors writeInfo. The int16 board is followed by the TStr, and the call blocks for the
		/// acknowledgement.
		/// </summary>
		public void writeType(int board, string info) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendInt16(board);
			b.appendString(info);
			ExtractBuffer res = extractBufferPool.getExtractBufferSynchronized();
			sendSynchronFunc(indexwriteType, b, res);
			buildBufferPool.returnObjectSynchronized(b);
			extractBufferPool.returnObjectSynchronized(res);
		}
		//int16 board, int16 offset, int16 length
		private int indexReadAdditionalData;
		/// <summary>
		/// All three arguments go out as int16, so offset and length must each fit in 16 bits. The
		/// reply is a single TStr.
		/// </summary>
		public string ReadAdditionalData(int board, int offset, int length) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendInt16(board);
			b.appendInt16(offset);
			b.appendInt16(length);
			ExtractBuffer res = extractBufferPool.getExtractBufferSynchronized();
			sendSynchronFunc(indexReadAdditionalData, b, res);
			buildBufferPool.returnObjectSynchronized(b);
			try
            {
				string ret = res.readString();
				extractBufferPool.returnObjectSynchronized(res);
				return ret;
			} catch(Exception ) {
				throw new RPCException("Failed to parse response");
			}
		}

		//int16 board, int16 length
		private int indexBeginAdditionalData;
		/// <summary>
		/// Starts a multi-call upload that continues with AddAdditionalData and ends with
		/// EndAdditionalData. All three are fire-and-forget, so no call reports whether the
		/// instrument accepted the data. ReadAdditionalData is the only way to check the result.
		/// </summary>
		public void BeginAdditionalData(int board, int length){
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendInt16(board);
			b.appendInt16(length);
			sendAsynchronCall(indexBeginAdditionalData, b);
			buildBufferPool.returnObjectSynchronized(b);
		}
		//TStr str
		private int indexAddAdditionalData;
		/// <summary>
		/// One chunk of the upload begun by BeginAdditionalData. The chunks are meaningful only
		/// between the Begin and End calls.
		/// </summary>
		public void AddAdditionalData(string str){
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendString(str);
			sendAsynchronCall(indexAddAdditionalData, b);
			buildBufferPool.returnObjectSynchronized(b);
		}
		private int indexEndAdditionalData;
		/// <summary>
		/// Sends an empty argument list. The pooled buffer is still taken, because
		/// sendAsynchronCall requires one.
		/// </summary>
		public void EndAdditionalData(){
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			sendAsynchronCall(indexEndAdditionalData, b);
			buildBufferPool.returnObjectSynchronized(b);
		}

		//bool on
		private int indexSetGreenFrontpanelLed;
		/// <summary>
		/// Fire-and-forget. No callback is registered for this function, so listeners never see a
		/// confirmation.
		/// </summary>
		public void SetGreenFrontpanelLed(bool  on) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendBoolean(on);
			sendAsynchronCall(indexSetGreenFrontpanelLed, b);
			buildBufferPool.returnObjectSynchronized(b);
		}
		//int16 counterHeater, int16 regHeater, int16 calibrationHeater, double counterPower
		private int indexSetRegulationHeater;
		/// <summary>
		/// A confirmation echo comes back through SetRegulationHeaterCallbackInvoker. The argument
		/// order here must match the registration string and that invoker's read order.
		/// </summary>
		public void SetRegulationHeater(int counterHeater, int regHeater, int calibrationHeater, double counterPower) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendInt16(counterHeater);
			b.appendInt16(regHeater);
			b.appendInt16(calibrationHeater);
			b.appendDouble(counterPower);
			sendAsynchronCall(indexSetRegulationHeater, b);
			buildBufferPool.returnObjectSynchronized(b);
		}
		//int16 input, double p, double i, double d
		private int indexSetRegulationPID;
		/// <summary>
		/// The input selector is int16, and the three gains go out as doubles in p, i, d order. No
		/// confirmation callback is registered.
		/// </summary>
		public void SetRegulationPID(int input, double p, double i, double d) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendInt16(input);
			b.appendDouble(p);
			b.appendDouble(i);
			b.appendDouble(d);
			sendAsynchronCall(indexSetRegulationPID, b);
			buildBufferPool.returnObjectSynchronized(b);
		}
		//double target
		private int indexSetRegulationTarget;
		public void SetRegulationTarget(double target) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendDouble(target);
			sendAsynchronCall(indexSetRegulationTarget, b);
			buildBufferPool.returnObjectSynchronized(b);
		}
		//TStr name, bool enable
		private int indexSetReportEnable;
		/// <summary>
		/// name is sent as TStr and then the flag. This call only switches reports on or off; the
		/// reports themselves arrive through the local functions registered at the end of
		/// registerFunctions.
		/// </summary>
		public void SetReportEnable(string name, bool enable) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendString(name);
			b.appendBoolean(enable);
			sendAsynchronCall(indexSetReportEnable, b);
			buildBufferPool.returnObjectSynchronized(b);
		}

		//uint16 mask
		private int indexSetHeaterMeasurementMask;
		/// <summary>
		/// The mask is sent as uint16, so only 0..65535 is representable. It is one bit field per
		/// measurement channel, as far as the wire type shows.
		/// </summary>
		public void SetHeaterMeasurementMask(int mask) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendUInt16(mask);
			sendAsynchronCall(indexSetHeaterMeasurementMask, b);
			buildBufferPool.returnObjectSynchronized(b);
		}
		//uint16 mask
		private int indexSetHeaterNegatedMeasurementMask;
		/// <summary>
		/// Same uint16 encoding and range as SetHeaterMeasurementMask.
		/// </summary>
		public void SetHeaterNegatedMeasurementMask(int mask) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendUInt16(mask);
			sendAsynchronCall(indexSetHeaterNegatedMeasurementMask, b);
			buildBufferPool.returnObjectSynchronized(b);
		}
		//uint16 delay
		private int indexSetHeaterMeasurementSwitchDelay;
		/// <summary>
		/// uint16 on the wire, range 0..65535.
		/// </summary>
		public void SetHeaterMeasurementSwitchDelay(int delay) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendUInt16(delay);
			sendAsynchronCall(indexSetHeaterMeasurementSwitchDelay, b);
			buildBufferPool.returnObjectSynchronized(b);
		}


		//uint16 method, double data1, double data2, double data3
		private int indexSetRegulationMethod;
		/// <summary>
		/// method is uint16. The three data values are doubles whose meaning depends on method. The
		/// echo is decoded by SetRegulationMethodCallbackInvoker.
		/// </summary>
		public void SetRegulationMethod(int method, double data1, double data2, double data3) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendUInt16(method);
			b.appendDouble(data1);
			b.appendDouble(data2);
			b.appendDouble(data3);
			sendAsynchronCall(indexSetRegulationMethod, b);
			buildBufferPool.returnObjectSynchronized(b);
		}
		//double tau, double maxFilterTau
		private int indexSetRegulationQualityFilter;
		/// <summary>
		/// Two doubles, echoed back through SetRegulationQualityFilterCallbackInvoker.
		/// </summary>
		public void SetRegulationQualityFilter(double tau, double maxFilterTau) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendDouble(tau);
			b.appendDouble(maxFilterTau);
			sendAsynchronCall(indexSetRegulationQualityFilter, b);
			buildBufferPool.returnObjectSynchronized(b);
		}
		//double tau
		private int indexSetRegulationInputFilter;
		public void SetRegulationInputFilter(double tau) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendDouble(tau);
			sendAsynchronCall(indexSetRegulationInputFilter, b);
			buildBufferPool.returnObjectSynchronized(b);
		}

		//int16 laplaceTableLength, int16 heaterDelay, float minTau, float maxTau
		private int indexSetHeaterLaplaceTransform;
		/// <summary>
		/// Two int16 values followed by two floats. The float arguments keep 32-bit precision on
		/// the wire, unlike most settings here, which are doubles.
		/// </summary>
		public void SetHeaterLaplaceTransform(int laplaceTableLength, int heaterDelay, float minTau, float maxTau) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendInt16(laplaceTableLength);
			b.appendInt16(heaterDelay);
			b.appendFloat(minTau);
			b.appendFloat(maxTau);
			sendAsynchronCall(indexSetHeaterLaplaceTransform, b);
			buildBufferPool.returnObjectSynchronized(b);
		}

		//int16 impulseLength, int16 regulationTimeOffset
		private int indexSetLaplaceTiming;
		/// <summary>
		/// Two int16 values, echoed through SetLaplaceTimingCallbackInvoker.
		/// </summary>
		public void SetLaplaceTiming(int impulseLength, int regulationTimeOffset) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendInt16(impulseLength);
			b.appendInt16(regulationTimeOffset);
			sendAsynchronCall(indexSetLaplaceTiming, b);
			buildBufferPool.returnObjectSynchronized(b);
		}
		//int16 startIndex, float data0, float data1, float data2, float data3, float data4, float data5, float data6, float data7, float data8, float data9
		private int indexFloatDataLump;
		/// <summary>
		/// Always carries exactly ten floats after the int16 startIndex. A caller with fewer values
		/// must still supply all ten arguments.
		/// </summary>
		public void FloatDataLump(int startIndex, float data0, float data1, float data2, float data3, float data4, float data5, float data6, float data7, float data8, float data9) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendInt16(startIndex);
			b.appendFloat(data0);
			b.appendFloat(data1);
			b.appendFloat(data2);
			b.appendFloat(data3);
			b.appendFloat(data4);
			b.appendFloat(data5);
			b.appendFloat(data6);
			b.appendFloat(data7);
			b.appendFloat(data8);
			b.appendFloat(data9);
			sendAsynchronCall(indexFloatDataLump, b);
			buildBufferPool.returnObjectSynchronized(b);
		}
		//bool overflow, int16 historyLength, int16 nonReducedHistory, int16 reductionHalfCount
		private int indexSetHeaterConvolution;
		/// <summary>
		/// The bool comes first, then three int16 values. This order is fixed by the registration
		/// string.
		/// </summary>
		public void SetHeaterConvolution(bool overflow, int historyLength, int nonReducedHistory, int reductionHalfCount) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendBoolean(overflow);
			b.appendInt16(historyLength);
			b.appendInt16(nonReducedHistory);
			b.appendInt16(reductionHalfCount);
			sendAsynchronCall(indexSetHeaterConvolution, b);
			buildBufferPool.returnObjectSynchronized(b);
		}




		//double offset
		private int indexSetRegulationOffset;
		public void SetRegulationOffset(double offset) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendDouble(offset);
			sendAsynchronCall(indexSetRegulationOffset, b);
			buildBufferPool.returnObjectSynchronized(b);
		}

		//int16 heater, bool enable
		private int indexSetBrezenhamEnable;
		/// <summary>
		/// heater is int16 here, while Set7849DA sends its heater as uint16. The same heater number
		/// therefore has different valid ranges depending on the call.
		/// </summary>
		public void SetBrezenhamEnable(int heater, bool enable) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendInt16(heater);
			b.appendBoolean(enable);
			sendAsynchronCall(indexSetBrezenhamEnable, b);
			buildBufferPool.returnObjectSynchronized(b);
		}
		//double da
		private int indexSetOffsetCompensation;
		public void SetOffsetCompensation(double da) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendDouble(da);
			sendAsynchronCall(indexSetOffsetCompensation, b);
			buildBufferPool.returnObjectSynchronized(b);
		}
		private int indexDisableOffsetCompensation;
		/// <summary>
		/// Sends an empty argument list. Paired with SetOffsetCompensation, which enables
		/// compensation with a value.
		/// </summary>
		public void DisableOffsetCompensation() {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			sendAsynchronCall(indexDisableOffsetCompensation, b);
			buildBufferPool.returnObjectSynchronized(b);
		}

		//double power, double time
		private int indexCalibrate;
		/// <summary>
		/// The second argument is registered as "time", but the echo is read as "duration". Both
		/// are doubles in the same position.
		/// </summary>
		public void Calibrate(double power, double time) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendDouble(power);
			b.appendDouble(time);
			sendAsynchronCall(indexCalibrate, b);
			buildBufferPool.returnObjectSynchronized(b);
		}
		private int indexResetIntegral;
		/// <summary>
		/// Sends no arguments. The instrument's timestamped echo reaches listeners through
		/// ResetIntegralCallbackInvoker.
		/// </summary>
		public void ResetIntegral() {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			sendAsynchronCall(indexResetIntegral, b);
			buildBufferPool.returnObjectSynchronized(b);
		}

		//uint16 point, bool negate
		private int indexSetHeaterFeedbackMUX;
		/// <summary>
		/// point is uint16 and negate is a bool. Both are echoed back through
		/// SetHeaterFeedbackMUXCallbackInvoker.
		/// </summary>
		public void SetHeaterFeedbackMUX(int point, bool negate) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendUInt16(point);
			b.appendBoolean(negate);
			sendAsynchronCall(indexSetHeaterFeedbackMUX, b);
			buildBufferPool.returnObjectSynchronized(b);
		}
		//double adOffset, double uToP
		private int indexSetADCoefficients;
		public void SetADCoefficients(double adOffset, double uToP) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendDouble(adOffset);
			b.appendDouble(uToP);
			sendAsynchronCall(indexSetADCoefficients, b);
			buildBufferPool.returnObjectSynchronized(b);
		}
		//double gain, double offset
		private int indexSetHeatflowCorrection;
		public void SetHeatflowCorrection(double gain, double offset) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendDouble(gain);
			b.appendDouble(offset);
			sendAsynchronCall(indexSetHeatflowCorrection, b);
			buildBufferPool.returnObjectSynchronized(b);
		}
		//int16 indexHeater, double uRefHeaterFeedback, double rRefHeaterFeedback
		private int indexSetSingleHeaterADConstants;
		/// <summary>
		/// indexHeater is int16, followed by two doubles. The echo is decoded in the same order.
		/// </summary>
		public void SetSingleHeaterADConstants(int indexHeater, double uRefHeaterFeedback, double rRefHeaterFeedback) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendInt16(indexHeater);
			b.appendDouble(uRefHeaterFeedback);
			b.appendDouble(rRefHeaterFeedback);
			sendAsynchronCall(indexSetSingleHeaterADConstants, b);
			buildBufferPool.returnObjectSynchronized(b);
		}
		//int16 heater, double resistance, double currentReference
		private int indexSetHeaterDAConstants;
		public void SetHeaterDAConstants(int heater, double resistance, double currentReference) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendInt16(heater);
			b.appendDouble(resistance);
			b.appendDouble(currentReference);
			sendAsynchronCall(indexSetHeaterDAConstants, b);
			buildBufferPool.returnObjectSynchronized(b);
		}
		//int16 heater, double gain, double offset
		private int indexSetHeaterGainAndOffset;
		public void SetHeaterGainAndOffset(int heater, double gain, double offset) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendInt16(heater);
			b.appendDouble(gain);
			b.appendDouble(offset);
			sendAsynchronCall(indexSetHeaterGainAndOffset, b);
			buildBufferPool.returnObjectSynchronized(b);
		}
		//uint16 switchDelayMS
		private int indexSetSwitchDelay;
		/// <summary>
		/// uint16 on the wire, range 0..65535. The name indicates milliseconds.
		/// </summary>
		public void SetSwitchDelay(int switchDelayMS) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendUInt16(switchDelayMS);
			sendAsynchronCall(indexSetSwitchDelay, b);
			buildBufferPool.returnObjectSynchronized(b);
		}
		//uint16 muxCode
		private int indexSetDifferentialMuxCode;
		public void SetDifferentialMuxCode(int muxCode) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendUInt16(muxCode);
			sendAsynchronCall(indexSetDifferentialMuxCode, b);
			buildBufferPool.returnObjectSynchronized(b);
		}
		//bool useDifferentialMeasurement
		private int indexSetDifferentialMeasurement;
		public void SetDifferentialMeasurement(bool useDifferentialMeasurement) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendBoolean(useDifferentialMeasurement);
			sendAsynchronCall(indexSetDifferentialMeasurement, b);
			buildBufferPool.returnObjectSynchronized(b);
		}

		//double veryLowADGain, double veryLowADOffset
		private int indexEnableVeryLowGainAB;
		/// <summary>
		/// Sends gain and offset together. DisableVeryLowGainAB turns the mode off without
		/// arguments.
		/// </summary>
		public void EnableVeryLowGainAB(double veryLowADGain, double veryLowADOffset) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendDouble(veryLowADGain);
			b.appendDouble(veryLowADOffset);
			sendAsynchronCall(indexEnableVeryLowGainAB, b);
			buildBufferPool.returnObjectSynchronized(b);
		}
		private int indexDisableVeryLowGainAB;
		public void DisableVeryLowGainAB() {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			sendAsynchronCall(indexDisableVeryLowGainAB, b);
			buildBufferPool.returnObjectSynchronized(b);
		}

		//bool hiGain, double gain, double adAdditionalOffset
		private int indexSetTwinAdGain;
		/// <summary>
		/// The bool comes before the two doubles, and the echo is decoded in that order.
		/// </summary>
		public void SetTwinAdGain(bool hiGain, double gain, double adAdditionalOffset) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendBoolean(hiGain);
			b.appendDouble(gain);
			b.appendDouble(adAdditionalOffset);
			sendAsynchronCall(indexSetTwinAdGain, b);
			buildBufferPool.returnObjectSynchronized(b);
		}
		//double regulationPower
		private int indexSetRegulationOutputOverride;
		/// <summary>
		/// One double. No confirmation callback is registered.
		/// </summary>
		public void SetRegulationOutputOverride(double regulationPower) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendDouble(regulationPower);
			sendAsynchronCall(indexSetRegulationOutputOverride, b);
			buildBufferPool.returnObjectSynchronized(b);
		}
		//int16 heater, double da
		private int indexSetDAOutputOverride;
		/// <summary>
		/// int16 heater followed by a double. Echoed through SetDAOutputOverrideCallbackInvoker.
		/// </summary>
		public void SetDAOutputOverride(int heater, double da) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendInt16(heater);
			b.appendDouble(da);
			sendAsynchronCall(indexSetDAOutputOverride, b);
			buildBufferPool.returnObjectSynchronized(b);
		}
		//double tau
		private int indexSetLaplaceRegulationTimeConstant;
		public void SetLaplaceRegulationTimeConstant(double tau) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendDouble(tau);
			sendAsynchronCall(indexSetLaplaceRegulationTimeConstant, b);
			buildBufferPool.returnObjectSynchronized(b);
		}
		//double tauRemainder, double tauDifferential, double predictionFraction
		private int indexSetLaplaceRemainderPrediction;
		public void SetLaplaceRemainderPrediction(double tauRemainder, double tauDifferential, double predictionFraction) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendDouble(tauRemainder);
			b.appendDouble(tauDifferential);
			b.appendDouble(predictionFraction);
			sendAsynchronCall(indexSetLaplaceRemainderPrediction, b);
			buildBufferPool.returnObjectSynchronized(b);
		}
		//double power, bool enable
		private int indexSetLaplaceDebugPower;
		/// <summary>
		/// power comes before enable in the payload.
		/// </summary>
		public void SetLaplaceDebugPower(double power, bool enable) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendDouble(power);
			b.appendBoolean(enable);
			sendAsynchronCall(indexSetLaplaceDebugPower, b);
			buildBufferPool.returnObjectSynchronized(b);
		}
		//float value
		private int indexsetCoolerDA;
		/// <summary>
		/// A float value, echoed through setCoolerDACallbackInvoker.
		/// </summary>
		public void setCoolerDA(float value) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendFloat(value);
			sendAsynchronCall(indexsetCoolerDA, b);
			buildBufferPool.returnObjectSynchronized(b);
		}
		//bool enable
		private int indexenableCoolerDA;
		public void enableCoolerDA(bool enable) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendBoolean(enable);
			sendAsynchronCall(indexenableCoolerDA, b);
			buildBufferPool.returnObjectSynchronized(b);
		}
		//bool enable
		private int indexSetCoolerRegModeEnable;
		public void SetCoolerRegModeEnable(bool enable) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendBoolean(enable);
			sendAsynchronCall(indexSetCoolerRegModeEnable, b);
			buildBufferPool.returnObjectSynchronized(b);
		}
		//int16 durationHeating, int16 durationWait, int16 numSamples
		private int indexSetCoolerRegTiming;
		/// <summary>
		/// Three int16 values, in the order heating duration, wait duration, sample count.
		/// </summary>
		public void SetCoolerRegTiming(int durationHeating, int durationWait, int numSamples) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendInt16(durationHeating);
			b.appendInt16(durationWait);
			b.appendInt16(numSamples);
			sendAsynchronCall(indexSetCoolerRegTiming, b);
			buildBufferPool.returnObjectSynchronized(b);
		}
		//float daZero
		private int indexSetCoolerDAZero;
		public void SetCoolerDAZero(float daZero) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendFloat(daZero);
			sendAsynchronCall(indexSetCoolerDAZero, b);
			buildBufferPool.returnObjectSynchronized(b);
		}
		//bool useNearZeroDisable
		private int indexSetCoolerNearZeroDisable;
		public void SetCoolerNearZeroDisable(bool useNearZeroDisable) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendBoolean(useNearZeroDisable);
			sendAsynchronCall(indexSetCoolerNearZeroDisable, b);
			buildBufferPool.returnObjectSynchronized(b);
		}
		//float daPeltier
		private int indexSetCoolerRegDA;
		/// <summary>
		/// A float value, echoed through SetCoolerRegDACallbackInvoker.
		/// </summary>
		public void SetCoolerRegDA(float daPeltier) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendFloat(daPeltier);
			sendAsynchronCall(indexSetCoolerRegDA, b);
			buildBufferPool.returnObjectSynchronized(b);
		}
		private int indexClear7568DA;
		/// <summary>
		/// Sends no arguments. It has a confirmation callback, unlike the other argument-free
		/// disable calls.
		/// </summary>
		public void Clear7568DA() {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			sendAsynchronCall(indexClear7568DA, b);
			buildBufferPool.returnObjectSynchronized(b);
		}
		//uint16 heater, double value
		private int indexSet7849DA;
		/// <summary>
		/// heater is uint16 here, so its range is 0..65535, not the int16 range used elsewhere.
		/// </summary>
		public void Set7849DA(int heater, double value) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendUInt16(heater);
			b.appendDouble(value);
			sendAsynchronCall(indexSet7849DA, b);
			buildBufferPool.returnObjectSynchronized(b);
		}
		//bool fullReset
		private int indexResetAD;
		public void ResetAD(bool fullReset) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendBoolean(fullReset);
			sendAsynchronCall(indexResetAD, b);
			buildBufferPool.returnObjectSynchronized(b);
		}
		//int16 board, int16 ic, int16 reg
		private int indexGetADRegister;
		/// <summary>
		/// The only synchronous call that returns a number. The reply must be an int32. Parse
		/// failures surface as RPCException, and the pooled reply buffer is not returned in that
		/// case.
		/// </summary>
		public int GetADRegister(int board, int ic, int reg) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendInt16(board);
			b.appendInt16(ic);
			b.appendInt16(reg);
			ExtractBuffer res = extractBufferPool.getExtractBufferSynchronized();
			sendSynchronFunc(indexGetADRegister, b, res);
			buildBufferPool.returnObjectSynchronized(b);
			try
            {
				int ret = res.readInt32();
				extractBufferPool.returnObjectSynchronized(res);
				return ret;
			} catch(Exception ) {
				throw new RPCException("Failed to parse response");
			}
		}
		//int16 board, int16 ic, int16 reg, int32 val
		private int indexSetADRegister;
		/// <summary>
		/// Fire-and-forget. The write can be verified only by a later GetADRegister.
		/// </summary>
		public void SetADRegister(int board, int ic, int reg, int val) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendInt16(board);
			b.appendInt16(ic);
			b.appendInt16(reg);
			b.appendInt32(val);
			sendAsynchronCall(indexSetADRegister, b);
			buildBufferPool.returnObjectSynchronized(b);
		}
		//int16 value
		private int indexSetBitMux;
		/// <summary>
		/// int16 value, echoed through SetBitMuxCallbackInvoker.
		/// </summary>
		public void SetBitMux(int value) {
			BuildBuffer b = buildBufferPool.getBuildBufferSynchronized();
			b.appendInt16(value);
			sendAsynchronCall(indexSetBitMux, b);
			buildBufferPool.returnObjectSynchronized(b);
		}
		//double time, int16 counterHeater, int16 regHeater, int16 calibrationHeater, double counterPower
		private sealed class SetRegulationHeaterCallbackInvoker: CallbackInvoker, Invoker {
			private TAM4CalorimeterRPC owner;
			internal SetRegulationHeaterCallbackInvoker(TAM4CalorimeterRPC owner) {
				this.owner = owner;
			}
			/// <summary>
			/// The time comes from the confirmation framing and is not read from the payload. The
			/// fields must be read in exactly the order the function was registered, or every later
			/// value is misaligned.
			/// </summary>
			public void invoke(double _time, ExtractBuffer _input) {
				int counterHeater = _input.readInt16();
				int regHeater = _input.readInt16();
				int calibrationHeater = _input.readInt16();
				double counterPower = _input.readDouble();
				foreach(TAM4CalorimeterListener listener in owner.listeners) {
					listener.SetRegulationHeaterCallback(_time, counterHeater, regHeater, calibrationHeater, counterPower);
				}
			}
		}
		//double time, uint16 method, double data1, double data2, double data3
		private sealed class SetRegulationMethodCallbackInvoker: CallbackInvoker, Invoker {
			private TAM4CalorimeterRPC owner;
			internal SetRegulationMethodCallbackInvoker(TAM4CalorimeterRPC owner) {
				this.owner = owner;
			}
			/// <summary>
			/// method is read as uint16, so it arrives as 0..65535. It is widened into an int
			/// without a sign change.
			/// </summary>
			public void invoke(double _time, ExtractBuffer _input) {
				int method = _input.readUInt16();
				double data1 = _input.readDouble();
				double data2 = _input.readDouble();
				double data3 = _input.readDouble();
				foreach(TAM4CalorimeterListener listener in owner.listeners) {
					listener.SetRegulationMethodCallback(_time, method, data1, data2, data3);
				}
			}
		}
		//double time, double tau, double maxFilterTau
		private sealed class SetRegulationQualityFilterCallbackInvoker: CallbackInvoker, Invoker {
			private TAM4CalorimeterRPC owner;
			internal SetRegulationQualityFilterCallbackInvoker(TAM4CalorimeterRPC owner) {
				this.owner = owner;
			}
			public void invoke(double _time, ExtractBuffer _input) {
				double tau = _input.readDouble();
				double maxFilterTau = _input.readDouble();
				foreach(TAM4CalorimeterListener listener in owner.listeners) {
					listener.SetRegulationQualityFilterCallback(_time, tau, maxFilterTau);
				}
			}
		}
		//double time, int16 laplaceTableLength, int16 heaterDelay, float minTau, float maxTau
		private sealed class SetHeaterLaplaceTransformCallbackInvoker: CallbackInvoker, Invoker {
			private TAM4CalorimeterRPC owner;
			internal SetHeaterLaplaceTransformCallbackInvoker(TAM4CalorimeterRPC owner) {
				this.owner = owner;
			}
			/// <summary>
			/// The two int16 values come before the two floats, matching the outgoing
			/// SetHeaterLaplaceTransform layout.
			/// </summary>
			public void invoke(double _time, ExtractBuffer _input) {
				int laplaceTableLength = _input.readInt16();
				int heaterDelay = _input.readInt16();
				float minTau = _input.readFloat();
				float maxTau = _input.readFloat();
				foreach(TAM4CalorimeterListener listener in owner.listeners) {
					listener.SetHeaterLaplaceTransformCallback(_time, laplaceTableLength, heaterDelay, minTau, maxTau);
				}
			}
		}
		//double time, int16 impulseLength, int16 regulationTimeOffset
		private sealed class SetLaplaceTimingCallbackInvoker: CallbackInvoker, Invoker {
			private TAM4CalorimeterRPC owner;
			internal SetLaplaceTimingCallbackInvoker(TAM4CalorimeterRPC owner) {
				this.owner = owner;
			}
			public void invoke(double _time, ExtractBuffer _input) {
				int impulseLength = _input.readInt16();
				int regulationTimeOffset = _input.readInt16();
				foreach(TAM4CalorimeterListener listener in owner.listeners) {
					listener.SetLaplaceTimingCallback(_time, impulseLength, regulationTimeOffset);
				}
			}
		}

		//double time, double power, double duration
		private sealed class CalibrateCallbackInvoker: CallbackInvoker, Invoker {
			private TAM4CalorimeterRPC owner;
			internal CalibrateCallbackInvoker(TAM4CalorimeterRPC owner) {
				this.owner = owner;
			}
			public void invoke(double _time, ExtractBuffer _input) {
				double power = _input.readDouble();
				double duration = _input.readDouble();
				foreach(TAM4CalorimeterListener listener in owner.listeners) {
					listener.CalibrateCallback(_time, power, duration);
				}
			}
		}
		//double time
		private sealed class ResetIntegralCallbackInvoker: CallbackInvoker, Invoker {
			private TAM4CalorimeterRPC owner;
			internal ResetIntegralCallbackInvoker(TAM4CalorimeterRPC owner) {
				this.owner = owner;
			}
			/// <summary>
			/// The payload is empty, so only the timestamp is forwarded.
			/// </summary>
			public void invoke(double _time, ExtractBuffer _input) {
				foreach(TAM4CalorimeterListener listener in owner.listeners) {
					listener.ResetIntegralCallback(_time);
				}
			}
		}
		//double time, uint16 point, bool negate
		private sealed class SetHeaterFeedbackMUXCallbackInvoker: CallbackInvoker, Invoker {
			private TAM4CalorimeterRPC owner;
			internal SetHeaterFeedbackMUXCallbackInvoker(TAM4CalorimeterRPC owner) {
				this.owner = owner;
			}
			public void invoke(double _time, ExtractBuffer _input) {
				int point = _input.readUInt16();
				bool negate = _input.readBoolean();
				foreach(TAM4CalorimeterListener listener in owner.listeners) {
					listener.SetHeaterFeedbackMUXCallback(_time, point, negate);
				}
			}
		}
		//double time, double adOffset, double uToP
		private sealed class SetADCoefficientsCallbackInvoker: CallbackInvoker, Invoker {
			private TAM4CalorimeterRPC owner;
			internal SetADCoefficientsCallbackInvoker(TAM4CalorimeterRPC owner) {
				this.owner = owner;
			}
			public void invoke(double _time, ExtractBuffer _input) {
				double adOffset = _input.readDouble();
				double uToP = _input.readDouble();
				foreach(TAM4CalorimeterListener listener in owner.listeners) {
					listener.SetADCoefficientsCallback(_time, adOffset, uToP);
				}
			}
		}
		//double time, double gain, double offset
		private sealed class SetHeatflowCorrectionCallbackInvoker: CallbackInvoker, Invoker {
			private TAM4CalorimeterRPC owner;
			internal SetHeatflowCorrectionCallbackInvoker(TAM4CalorimeterRPC owner) {
				this.owner = owner;
			}
			public void invoke(double _time, ExtractBuffer _input) {
				double gain = _input.readDouble();
				double offset = _input.readDouble();
				foreach(TAM4CalorimeterListener listener in owner.listeners) {
					listener.SetHeatflowCorrectionCallback(_time, gain, offset);
				}
			}
		}
		//double time, int16 indexHeater, double uRefHeaterFeedback, double rRefHeaterFeedback
		private sealed class SetSingleHeaterADConstantsCallbackInvoker: CallbackInvoker, Invoker {
			private TAM4CalorimeterRPC owner;
			internal SetSingleHeaterADConstantsCallbackInvoker(TAM4CalorimeterRPC owner) {
				this.owner = owner;
			}
			public void invoke(double _time, ExtractBuffer _input) {
				int indexHeater = _input.readInt16();
				double uRefHeaterFeedback = _input.readDouble();
				double rRefHeaterFeedback = _input.readDouble();
				foreach(TAM4CalorimeterListener listener in owner.listeners) {
					listener.SetSingleHeaterADConstantsCallback(_time, indexHeater, uRefHeaterFeedback, rRefHeaterFeedback);
				}
			}
		}
		//double time, int16 heater, double resistance, double currentReference
		private sealed class SetHeaterDAConstantsCallbackInvoker: CallbackInvoker, Invoker {
			private TAM4CalorimeterRPC owner;
			internal SetHeaterDAConstantsCallbackInvoker(TAM4CalorimeterRPC owner) {
				this.owner = owner;
			}
			public void invoke(double _time, ExtractBuffer _input) {
				int heater = _input.readInt16();
				double resistance = _input.readDouble();
				double currentReference = _input.readDouble();
				foreach(TAM4CalorimeterListener listener in owner.listeners) {
					listener.SetHeaterDAConstantsCallback(_time, heater, resistance, currentReference);
				}
			}
		}
		//double time, int16 heater, double gain, double offset
		private sealed class SetHeaterGainAndOffsetCallbackInvoker: CallbackInvoker, Invoker {
			private TAM4CalorimeterRPC owner;
			internal SetHeaterGainAndOffsetCallbackInvoker(TAM4CalorimeterRPC owner) {
				this.owner = owner;
			}
			public void invoke(double _time, ExtractBuffer _input) {
				int heater = _input.readInt16();
				double gain = _input.readDouble();
				double offset = _input.readDouble();
				foreach(TAM4CalorimeterListener listener in owner.listeners) {
					listener.SetHeaterGainAndOffsetCallback(_time, heater, gain, offset);
				}
			}
		}
		//double time, bool useDifferentialMeasurement
		private sealed class SetDifferentialMeasurementCallbackInvoker: CallbackInvoker, Invoker {
			private TAM4CalorimeterRPC owner;
			internal SetDifferentialMeasurementCallbackInvoker(TAM4CalorimeterRPC owner) {
				this.owner = owner;
			}
			public void invoke(double _time, ExtractBuffer _input) {
				bool useDifferentialMeasurement = _input.readBoolean();
				foreach(TAM4CalorimeterListener listener in owner.listeners) {
					listener.SetDifferentialMeasurementCallback(_time, useDifferentialMeasurement);
				}
			}
		}
		//double time, bool hiGain, double gain, double adAdditionalOffset
		private sealed class SetTwinAdGainCallbackInvoker: CallbackInvoker, Invoker {
			private TAM4CalorimeterRPC owner;
			internal SetTwinAdGainCallbackInvoker(TAM4CalorimeterRPC owner) {
				this.owner = owner;
			}
			public void invoke(double _time, ExtractBuffer _input) {
				bool hiGain = _input.readBoolean();
				double gain = _input.readDouble();
				double adAdditionalOffset = _input.readDouble();
				foreach(TAM4CalorimeterListener listener in owner.listeners) {
					listener.SetTwinAdGainCallback(_time, hiGain, gain, adAdditionalOffset);
				}
			}
		}
		//double time, int16 heater, double da
		private sealed class SetDAOutputOverrideCallbackInvoker: CallbackInvoker, Invoker {
			private TAM4CalorimeterRPC owner;
			internal SetDAOutputOverrideCallbackInvoker(TAM4CalorimeterRPC owner) {
				this.owner = owner;
			}
			public void invoke(double _time, ExtractBuffer _input) {
				int heater = _input.readInt16();
				double da = _input.readDouble();
				foreach(TAM4CalorimeterListener listener in owner.listeners) {
					listener.SetDAOutputOverrideCallback(_time, heater, da);
				}
			}
		}

		//double time, float value
		private sealed class setCoolerDACallbackInvoker: CallbackInvoker, Invoker {
			private TAM4CalorimeterRPC owner;
			internal setCoolerDACallbackInvoker(TAM4CalorimeterRPC owner) {
				this.owner = owner;
			}
			public void invoke(double _time, ExtractBuffer _input) {
				float value = _input.readFloat();
				foreach(TAM4CalorimeterListener listener in owner.listeners) {
					listener.setCoolerDACallback(_time, value);
				}
			}
		}
		//double time, bool enable
		private sealed class enableCoolerDACallbackInvoker: CallbackInvoker, Invoker {
			private TAM4CalorimeterRPC owner;
			internal enableCoolerDACallbackInvoker(TAM4CalorimeterRPC owner) {
				this.owner = owner;
			}
			public void invoke(double _time, ExtractBuffer _input) {
				bool enable = _input.readBoolean();
				foreach(TAM4CalorimeterListener listener in owner.listeners) {
					listener.enableCoolerDACallback(_time, enable);
				}
			}
		}

		//double time, float daPeltier
		private sealed class SetCoolerRegDACallbackInvoker: CallbackInvoker, Invoker {
			private TAM4CalorimeterRPC owner;
			internal SetCoolerRegDACallbackInvoker(TAM4CalorimeterRPC owner) {
				this.owner = owner;
			}
			public void invoke(double _time, ExtractBuffer _input) {
				float daPeltier = _input.readFloat();
				foreach(TAM4CalorimeterListener listener in owner.listeners) {
					listener.SetCoolerRegDACallback(_time, daPeltier);
				}
			}
		}
		//double time
		private sealed class Clear7568DACallbackInvoker: CallbackInvoker, Invoker {
			private TAM4CalorimeterRPC owner;
			internal Clear7568DACallbackInvoker(TAM4CalorimeterRPC owner) {
				this.owner = owner;
			}
			/// <summary>
			/// The payload is empty, so only the timestamp is forwarded.
			/// </summary>
			public void invoke(double _time, ExtractBuffer _input) {
				foreach(TAM4CalorimeterListener listener in owner.listeners) {
					listener.Clear7568DACallback(_time);
				}
			}
		}
		//double time, uint16 heater, double value
		private sealed class Set7849DACallbackInvoker: CallbackInvoker, Invoker {
			private TAM4CalorimeterRPC owner;
			internal Set7849DACallbackInvoker(TAM4CalorimeterRPC owner) {
				this.owner = owner;
			}
			public void invoke(double _time, ExtractBuffer _input) {
				int heater = _input.readUInt16();
				double value = _input.readDouble();
				foreach(TAM4CalorimeterListener listener in owner.listeners) {
					listener.Set7849DACallback(_time, heater, value);
				}
			}
		}
		//double time, bool fullReset
		private sealed class ResetADCallbackInvoker: CallbackInvoker, Invoker {
			private TAM4CalorimeterRPC owner;
			internal ResetADCallbackInvoker(TAM4CalorimeterRPC owner) {
				this.owner = owner;
			}
			public void invoke(double _time, ExtractBuffer _input) {
				bool fullReset = _input.readBoolean();
				foreach(TAM4CalorimeterListener listener in owner.listeners) {
					listener.ResetADCallback(_time, fullReset);
				}
			}
		}
		//double time, int16 value
		private sealed class SetBitMuxCallbackInvoker: CallbackInvoker, Invoker {
			private TAM4CalorimeterRPC owner;
			internal SetBitMuxCallbackInvoker(TAM4CalorimeterRPC owner) {
				this.owner = owner;
			}
			public void invoke(double _time, ExtractBuffer _input) {
				int value = _input.readInt16();
				foreach(TAM4CalorimeterListener listener in owner.listeners) {
					listener.SetBitMuxCallback(_time, value);
				}
			}
		}
		//double time, double ad, double power, double heat
		private sealed class TwinRawInvoker: AsynchronCallInvoker, Invoker {
			private TAM4CalorimeterRPC owner;
			internal TwinRawInvoker(TAM4CalorimeterRPC owner) {
				this.owner = owner;
			}
			/// <summary>
			/// Incoming report. Unlike the callback invokers, the timestamp is the first double of
			/// the payload itself.
			/// </summary>
			public void invoke(GaltaVan.Com.ExtractBuffer _input) {
				double time = _input.readDouble();
				double ad = _input.readDouble();
				double power = _input.readDouble();
				double heat = _input.readDouble();
				foreach(TAM4CalorimeterListener listener in owner.listeners) {
					listener.TwinRaw(time, ad, power, heat);
				}
			}
		}
		//double time, double powerA, double powerB
		private sealed class TwinSeparateRawInvoker: AsynchronCallInvoker, Invoker {
			private TAM4CalorimeterRPC owner;
			internal TwinSeparateRawInvoker(TAM4CalorimeterRPC owner) {
				this.owner = owner;
			}
			public void invoke(GaltaVan.Com.ExtractBuffer _input) {
				double time = _input.readDouble();
				double powerA = _input.readDouble();
				double powerB = _input.readDouble();
				foreach(TAM4CalorimeterListener listener in owner.listeners) {
					listener.TwinSeparateRaw(time, powerA, powerB);
				}
			}
		}
		//double time, double ad
		private sealed class TwinHeaterFeedbackInvoker: AsynchronCallInvoker, Invoker {
			private TAM4CalorimeterRPC owner;
			internal TwinHeaterFeedbackInvoker(TAM4CalorimeterRPC owner) {
				this.owner = owner;
			}
			public void invoke(GaltaVan.Com.ExtractBuffer _input) {
				double time = _input.readDouble();
				double ad = _input.readDouble();
				foreach(TAM4CalorimeterListener listener in owner.listeners) {
					listener.TwinHeaterFeedback(time, ad);
				}
			}
		}

		//double time, double duration
		private sealed class CalibrationDataInvoker: AsynchronCallInvoker, Invoker {
			private TAM4CalorimeterRPC owner;
			internal CalibrationDataInvoker(TAM4CalorimeterRPC owner) {
				this.owner = owner;
			}
			public void invoke(GaltaVan.Com.ExtractBuffer _input) {
				double time = _input.readDouble();
				double duration = _input.readDouble();
				foreach(TAM4CalorimeterListener listener in owner.listeners) {
					listener.CalibrationData(time, duration);
				}
			}
		}
		//double time, double da, double outputPower, double pRegulationInput, double correctedFeedback
		private sealed class RegulationInvoker: AsynchronCallInvoker, Invoker {
			private TAM4CalorimeterRPC owner;
			internal RegulationInvoker(TAM4CalorimeterRPC owner) {
				this.owner = owner;
			}
			/// <summary>
			/// Five doubles. time comes first, and the rest are forwarded in arrival order.
			/// </summary>
			public void invoke(GaltaVan.Com.ExtractBuffer _input) {
				double time = _input.readDouble();
				double da = _input.readDouble();
				double outputPower = _input.readDouble();
				double pRegulationInput = _input.readDouble();
				double correctedFeedback = _input.readDouble();
				foreach(TAM4CalorimeterListener listener in owner.listeners) {
					listener.Regulation(time, da, outputPower, pRegulationInput, correctedFeedback);
				}
			}
		}
		//double time, double p, double i, double d, double pOutput, double iOutput, double target
		private sealed class RegulationPIDStateInvoker: AsynchronCallInvoker, Invoker {
			private TAM4CalorimeterRPC owner;
			internal RegulationPIDStateInvoker(TAM4CalorimeterRPC owner) {
				this.owner = owner;
			}
			public void invoke(GaltaVan.Com.ExtractBuffer _input) {
				double time = _input.readDouble();
				double p = _input.readDouble();
				double i = _input.readDouble();
				double d = _input.readDouble();
				double pOutput = _input.readDouble();
				double iOutput = _input.readDouble();
				double target = _input.readDouble();
				foreach(TAM4CalorimeterListener listener in owner.listeners) {
					listener.RegulationPIDState(time, p, i, d, pOutput, iOutput, target);
				}
			}
		}
		//double time, double mean, double stdDev, double errorGain
		private sealed class RegulationQualityInvoker: AsynchronCallInvoker, Invoker {
			private TAM4CalorimeterRPC owner;
			internal RegulationQualityInvoker(TAM4CalorimeterRPC owner) {
				this.owner = owner;
			}
			public void invoke(GaltaVan.Com.ExtractBuffer _input) {
				double time = _input.readDouble();
				double mean = _input.readDouble();
				double stdDev = _input.readDouble();
				double errorGain = _input.readDouble();
				foreach(TAM4CalorimeterListener listener in owner.listeners) {
					listener.RegulationQuality(time, mean, stdDev, errorGain);
				}
			}
		}

		//double time, float uAInternal, float uAExternal, float uBInternal, float uBExternal, float uX, float iRefA, float iRefB, float iRefX, float uRef
		private sealed class HeaterMeasurementInvoker: AsynchronCallInvoker, Invoker {
			private TAM4CalorimeterRPC owner;
			internal HeaterMeasurementInvoker(TAM4CalorimeterRPC owner) {
				this.owner = owner;
			}
			/// <summary>
			/// One double time followed by nine floats. The read order fixes which float becomes
			/// which argument.
			/// </summary>
			public void invoke(GaltaVan.Com.ExtractBuffer _input) {
				double time = _input.readDouble();
				float uAInternal = _input.readFloat();
				float uAExternal = _input.readFloat();
				float uBInternal = _input.readFloat();
				float uBExternal = _input.readFloat();
				float uX = _input.readFloat();
				float iRefA = _input.readFloat();
				float iRefB = _input.readFloat();
				float iRefX = _input.readFloat();
				float uRef = _input.readFloat();
				foreach(TAM4CalorimeterListener listener in owner.listeners) {
					listener.HeaterMeasurement(time, uAInternal, uAExternal, uBInternal, uBExternal, uX, iRefA, iRefB, iRefX, uRef);
				}
			}
		}
		//double time, float uPeltier
		private sealed class PeltierADInvoker: AsynchronCallInvoker, Invoker {
			private TAM4CalorimeterRPC owner;
			internal PeltierADInvoker(TAM4CalorimeterRPC owner) {
				this.owner = owner;
			}
			public void invoke(GaltaVan.Com.ExtractBuffer _input) {
				double time = _input.readDouble();
				float uPeltier = _input.readFloat();
				foreach(TAM4CalorimeterListener listener in owner.listeners) {
					listener.PeltierAD(time, uPeltier);
				}
			}
		}
		//double time, float uPressureSensor
		private sealed class PressureSensorADInvoker: AsynchronCallInvoker, Invoker {
			private TAM4CalorimeterRPC owner;
			internal PressureSensorADInvoker(TAM4CalorimeterRPC owner) {
				this.owner = owner;
			}
			public void invoke(GaltaVan.Com.ExtractBuffer _input) {
				double time = _input.readDouble();
				float uPressureSensor = _input.readFloat();
				foreach(TAM4CalorimeterListener listener in owner.listeners) {
					listener.PressureSensorAD(time, uPressureSensor);
				}
			}
		}
		//double time, float uAmpoulePressureSensor
		private sealed class AmpoulePressureSensorADInvoker: AsynchronCallInvoker, Invoker {
			private TAM4CalorimeterRPC owner;
			internal AmpoulePressureSensorADInvoker(TAM4CalorimeterRPC owner) {
				this.owner = owner;
			}
			public void invoke(GaltaVan.Com.ExtractBuffer _input) {
				double time = _input.readDouble();
				float uAmpoulePressureSensor = _input.readFloat();
				foreach(TAM4CalorimeterListener listener in owner.listeners) {
					listener.AmpoulePressureSensorAD(time, uAmpoulePressureSensor);
				}
			}
		}
		//double time, float aOut, float bOut, float xOut
		private sealed class TwinHeaterOutputInvoker: AsynchronCallInvoker, Invoker {
			private TAM4CalorimeterRPC owner;
			internal TwinHeaterOutputInvoker(TAM4CalorimeterRPC owner) {
				this.owner = owner;
			}
			public void invoke(GaltaVan.Com.ExtractBuffer _input) {
				double time = _input.readDouble();
				float aOut = _input.readFloat();
				float bOut = _input.readFloat();
				float xOut = _input.readFloat();
				foreach(TAM4CalorimeterListener listener in owner.listeners) {
					listener.TwinHeaterOutput(time, aOut, bOut, xOut);
				}
			}
		}
		//  double time
		//  float pRaw0
		//  float pHeat0
		//  float pRaw1
		//  float pHeat1
		//  float pRaw2
		//  float pHeat2
		//  float pRaw3
		//  float pHeat3
		//  float pRaw4
		//  float pHeat4
		//  float pRaw5
		//  float pHeat5
		//  float pRaw6
		//  float pHeat6
		//  float pRaw7
		//  float pHeat7
		//  float pRaw8
		//  float pHeat8
		//  float pRaw9
		//  float pHeat9
		private sealed class CalibrationLumpInvoker: AsynchronCallInvoker, Invoker {
			private TAM4CalorimeterRPC owner;
			internal CalibrationLumpInvoker(TAM4CalorimeterRPC owner) {
				this.owner = owner;
			}
			/// <summary>
			/// One double time followed by ten interleaved float pairs: raw, then heat, for each of
			/// indices 0..9. That is 20 floats in total, and reading them out of order would swap
			/// raw and heat values.
			/// </summary>
			public void invoke(GaltaVan.Com.ExtractBuffer _input) {
				double time = _input.readDouble();
				float pRaw0 = _input.readFloat();
				float pHeat0 = _input.readFloat();
				float pRaw1 = _input.readFloat();
				float pHeat1 = _input.readFloat();
				float pRaw2 = _input.readFloat();
				float pHeat2 = _input.readFloat();
				float pRaw3 = _input.readFloat();
				float pHeat3 = _input.readFloat();
				float pRaw4 = _input.readFloat();
				float pHeat4 = _input.readFloat();
				float pRaw5 = _input.readFloat();
				float pHeat5 = _input.readFloat();
				float pRaw6 = _input.readFloat();
				float pHeat6 = _input.readFloat();
				float pRaw7 = _input.readFloat();
				float pHeat7 = _input.readFloat();
				float pRaw8 = _input.readFloat();
				float pHeat8 = _input.readFloat();
				float pRaw9 = _input.readFloat();
				float pHeat9 = _input.readFloat();
				foreach(TAM4CalorimeterListener listener in owner.listeners) {
					listener.CalibrationLump(time, pRaw0, pHeat0, pRaw1, pHeat1, pRaw2, pHeat2, pRaw3, pHeat3, pRaw4, pHeat4, pRaw5, pHeat5, pRaw6, pHeat6, pRaw7, pHeat7, pRaw8, pHeat8, pRaw9, pHeat9);
				}
			}
		}
		//double time, double pHeaterEst, double pRemainder, double pEstHeaterFuture
		private sealed class LaplaceRegulationInvoker: AsynchronCallInvoker, Invoker {
			private TAM4CalorimeterRPC owner;
			internal LaplaceRegulationInvoker(TAM4CalorimeterRPC owner) {
				this.owner = owner;
			}
			public void invoke(GaltaVan.Com.ExtractBuffer _input) {
				double time = _input.readDouble();
				double pHeaterEst = _input.readDouble();
				double pRemainder = _input.readDouble();
				double pEstHeaterFuture = _input.readDouble();
				foreach(TAM4CalorimeterListener listener in owner.listeners) {
					listener.LaplaceRegulation(time, pHeaterEst, pRemainder, pEstHeaterFuture);
				}
			}
		}
		/// <summary>
		/// Registers every function with the base client. The returned index is what the send
		/// methods use to address the function. Names and type strings must match the instrument
		/// side exactly, because they describe the wire layout that the append and read calls
		/// follow. Local functions do not keep their index, because incoming messages are
		/// dispatched through their invokers.
		/// </summary>
		private void registerFunctions() {
			//Function: readInfo
			//Params   : int16 board
			//Returns  : TStr
			indexreadInfo = addFunction(new SynchronRemoteFunction("readInfo", "TStr", new string[]{ "int16", "board" }));
			//Function: writeInfo
			//Params   : int16 board, TStr info
			//Returns  : void
			indexwriteInfo = addFunction(new SynchronRemoteFunction("writeInfo", "void", new string[]{ "int16", "board", "TStr", "info" }));
			//Function: readType
			//Params   : int16 board
			//Returns  : TStr
			indexreadType = addFunction(new SynchronRemoteFunction("readType", "TStr", new string[]{ "int16", "board" }));
			//Function: writeType
			//Params   : int16 board, TStr info
			//Returns  : void
			indexwriteType = addFunction(new SynchronRemoteFunction("writeType", "void", new string[]{ "int16", "board", "TStr", "info" }));
			//Function: ReadAdditionalData
			//Params   : int16 board, int16 offset, int16 length
			//Returns  : TStr
			indexReadAdditionalData = addFunction(new SynchronRemoteFunction("ReadAdditionalData", "TStr", new string[]{ "int16", "board", "int16", "offset", "int16", "length" }));

			//Function : BeginAdditionalData
			//Params   : int16 board, int16 length
			//Returns  : void
			indexBeginAdditionalData = addFunction(new AsynchronRemoteFunction("BeginAdditionalData", new string[]{ "int16", "board", "int16", "length" }));
			//Function : AddAdditionalData
			//Params   : TStr str
			//Returns  : void
			indexAddAdditionalData = addFunction(new AsynchronRemoteFunction("AddAdditionalData", new string[]{ "TStr", "str" }));
			//Function : EndAdditionalData
			indexEndAdditionalData = addFunction(new AsynchronRemoteFunction("EndAdditionalData", new string[]{ }));

			//Function : SetGreenFrontpanelLed
			//Params   : bool on
			//Returns  : void
			indexSetGreenFrontpanelLed = addFunction(new AsynchronRemoteFunction("SetGreenFrontpanelLed", new string[]{ "bool", "on" }));
			//Function : SetRegulationHeater
			//Params   : int16 counterHeater, int16 regHeater, int16 calibrationHeater, double counterPower
			//Returns  : void
			indexSetRegulationHeater = addFunction(new AsynchronRemoteFunction("SetRegulationHeater", new string[]{ "int16", "counterHeater", "int16", "regHeater", "int16", "calibrationHeater", "double", "counterPower" }, new SetRegulationHeaterCallbackInvoker(this)));
			//Function : SetRegulationPID
			//Params   : int16 input, double p, double i, double d
			//Returns  : void
			indexSetRegulationPID = addFunction(new AsynchronRemoteFunction("SetRegulationPID", new string[]{ "int16", "input", "double", "p", "double", "i", "double", "d" }));
			//Function : SetRegulationTarget
			//Params   : double target
			//Returns  : void
			indexSetRegulationTarget = addFunction(new AsynchronRemoteFunction("SetRegulationTarget", new string[]{ "double", "target" }));
			//Function : SetReportEnable
			//Params   : TStr name, bool enable
			//Returns  : void
			indexSetReportEnable = addFunction(new AsynchronRemoteFunction("SetReportEnable", new string[]{ "TStr", "name", "bool", "enable" }));

			//Function : SetHeaterMeasurementMask
			//Params   : uint16 mask
			//Returns  : void
			indexSetHeaterMeasurementMask = addFunction(new AsynchronRemoteFunction("SetHeaterMeasurementMask", new string[]{ "uint16", "mask" }));
			//Function : SetHeaterNegatedMeasurementMask
			//Params   : uint16 mask
			//Returns  : void
			indexSetHeaterNegatedMeasurementMask = addFunction(new AsynchronRemoteFunction("SetHeaterNegatedMeasurementMask", new string[]{ "uint16", "mask" }));
			//Function : SetHeaterMeasurementSwitchDelay
			//Params   : uint16 delay
			//Returns  : void
			indexSetHeaterMeasurementSwitchDelay = addFunction(new AsynchronRemoteFunction("SetHeaterMeasurementSwitchDelay", new string[]{ "uint16", "delay" }));

			//Function : SetRegulationMethod
			//Params   : uint16 method, double data1, double data2, double data3
			//Returns  : void
			indexSetRegulationMethod = addFunction(new AsynchronRemoteFunction("SetRegulationMethod", new string[]{ "uint16", "method", "double", "data1", "double", "data2", "double", "data3" }, new SetRegulationMethodCallbackInvoker(this)));
			//Function : SetRegulationQualityFilter
			//Params   : double tau, double maxFilterTau
			//Returns  : void
			indexSetRegulationQualityFilter = addFunction(new AsynchronRemoteFunction("SetRegulationQualityFilter", new string[]{ "double", "tau", "double", "maxFilterTau" }, new SetRegulationQualityFilterCallbackInvoker(this)));
			//Function : SetRegulationInputFilter
			//Params   : double tau
			//Returns  : void
			indexSetRegulationInputFilter = addFunction(new AsynchronRemoteFunction("SetRegulationInputFilter", new string[]{ "double", "tau" }));

			//Function : SetHeaterLaplaceTransform
			//Params   : int16 laplaceTableLength, int16 heaterDelay, float minTau, float maxTau
			//Returns  : void
			indexSetHeaterLaplaceTransform = addFunction(new AsynchronRemoteFunction("SetHeaterLaplaceTransform", new string[]{ "int16", "laplaceTableLength", "int16", "heaterDelay", "float", "minTau", "float", "maxTau" }, new SetHeaterLaplaceTransformCallbackInvoker(this)));
			//Function : SetLaplaceTiming
			//Params   : int16 impulseLength, int16 regulationTimeOffset
			//Returns  : void
			indexSetLaplaceTiming = addFunction(new AsynchronRemoteFunction("SetLaplaceTiming", new string[]{ "int16", "impulseLength", "int16", "regulationTimeOffset" }, new SetLaplaceTimingCallbackInvoker(this)));
			//Function : FloatDataLump
			//Params   : int16 startIndex, float data0, float data1, float data2, float data3, float data4, float data5, float data6, float data7, float data8, float data9
			//Returns  : void
			indexFloatDataLump = addFunction(new AsynchronRemoteFunction("FloatDataLump", new string[]{ "int16", "startIndex", "float", "data0", "float", "data1", "float", "data2", "float", "data3", "float", "data4", "float", "data5", "float", "data6", "float", "data7", "float", "data8", "float", "data9" }));
			//Function : SetHeaterConvolution
			//Params   : bool overflow, int16 historyLength, int16 nonReducedHistory, int16 reductionHalfCount
			//Returns  : void
			indexSetHeaterConvolution = addFunction(new AsynchronRemoteFunction("SetHeaterConvolution", new string[]{ "bool", "overflow", "int16", "historyLength", "int16", "nonReducedHistory", "int16", "reductionHalfCount" }));

			//Function : SetRegulationOffset
			//Params   : double offset
			//Returns  : void
			indexSetRegulationOffset = addFunction(new AsynchronRemoteFunction("SetRegulationOffset", new string[]{ "double", "offset" }));

			//Function : SetBrezenhamEnable
			//Params   : int16 heater, bool enable
			//Returns  : void
			indexSetBrezenhamEnable = addFunction(new AsynchronRemoteFunction("SetBrezenhamEnable", new string[]{ "int16", "heater", "bool", "enable" }));
			//Function : SetOffsetCompensation
			//Params   : double da
			//Returns  : void
			indexSetOffsetCompensation = addFunction(new AsynchronRemoteFunction("SetOffsetCompensation", new string[]{ "double", "da" }));
			//Function : DisableOffsetCompensation
			indexDisableOffsetCompensation = addFunction(new AsynchronRemoteFunction("DisableOffsetCompensation", new string[]{ }));

			//Function : Calibrate
			//Params   : double power, double time
			//Returns  : void
			indexCalibrate = addFunction(new AsynchronRemoteFunction("Calibrate", new string[]{ "double", "power", "double", "time" }, new CalibrateCallbackInvoker(this)));
			//Function : ResetIntegral
			indexResetIntegral = addFunction(new AsynchronRemoteFunction("ResetIntegral", new string[]{ }, new ResetIntegralCallbackInvoker(this)));

			//Function : SetHeaterFeedbackMUX
			//Params   : uint16 point, bool negate
			//Returns  : void
			indexSetHeaterFeedbackMUX = addFunction(new AsynchronRemoteFunction("SetHeaterFeedbackMUX", new string[]{ "uint16", "point", "bool", "negate" }, new SetHeaterFeedbackMUXCallbackInvoker(this)));
			//Function : SetADCoefficients
			//Params   : double adOffset, double uToP
			//Returns  : void
			indexSetADCoefficients = addFunction(new AsynchronRemoteFunction("SetADCoefficients", new string[]{ "double", "adOffset", "double", "uToP" }, new SetADCoefficientsCallbackInvoker(this)));
			//Function : SetHeatflowCorrection
			//Params   : double gain, double offset
			//Returns  : void
			indexSetHeatflowCorrection = addFunction(new AsynchronRemoteFunction("SetHeatflowCorrection", new string[]{ "double", "gain", "double", "offset" }, new SetHeatflowCorrectionCallbackInvoker(this)));
			//Function : SetSingleHeaterADConstants
			//Params   : int16 indexHeater, double uRefHeaterFeedback, double rRefHeaterFeedback
			//Returns  : void
			indexSetSingleHeaterADConstants = addFunction(new AsynchronRemoteFunction("SetSingleHeaterADConstants", new string[]{ "int16", "indexHeater", "double", "uRefHeaterFeedback", "double", "rRefHeaterFeedback" }, new SetSingleHeaterADConstantsCallbackInvoker(this)));
			//Function : SetHeaterDAConstants
			//Params   : int16 heater, double resistance, double currentReference
			//Returns  : void
			indexSetHeaterDAConstants = addFunction(new AsynchronRemoteFunction("SetHeaterDAConstants", new string[]{ "int16", "heater", "double", "resistance", "double", "currentReference" }, new SetHeaterDAConstantsCallbackInvoker(this)));
			//Function : SetHeaterGainAndOffset
			//Params   : int16 heater, double gain, double offset
			//Returns  : void
			indexSetHeaterGainAndOffset = addFunction(new AsynchronRemoteFunction("SetHeaterGainAndOffset", new string[]{ "int16", "heater", "double", "gain", "double", "offset" }, new SetHeaterGainAndOffsetCallbackInvoker(this)));
			//Function : SetSwitchDelay
			//Params   : uint16 switchDelayMS
			//Returns  : void
			indexSetSwitchDelay = addFunction(new AsynchronRemoteFunction("SetSwitchDelay", new string[]{ "uint16", "switchDelayMS" }));
			//Function : SetDifferentialMuxCode
			//Params   : uint16 muxCode
			//Returns  : void
			indexSetDifferentialMuxCode = addFunction(new AsynchronRemoteFunction("SetDifferentialMuxCode", new string[]{ "uint16", "muxCode" }));
			//Function : SetDifferentialMeasurement
			//Params   : bool useDifferentialMeasurement
			//Returns  : void
			indexSetDifferentialMeasurement = addFunction(new AsynchronRemoteFunction("SetDifferentialMeasurement", new string[]{ "bool", "useDifferentialMeasurement" }, new SetDifferentialMeasurementCallbackInvoker(this)));

			//Function : EnableVeryLowGainAB
			//Params   : double veryLowADGain, double veryLowADOffset
			//Returns  : void
			indexEnableVeryLowGainAB = addFunction(new AsynchronRemoteFunction("EnableVeryLowGainAB", new string[]{ "double", "veryLowADGain", "double", "veryLowADOffset" }));

			//Function : DisableVeryLowGainAB
			indexDisableVeryLowGainAB = addFunction(new AsynchronRemoteFunction("DisableVeryLowGainAB", new string[]{ }));

			//Function : SetTwinAdGain
			//Params   : bool hiGain, double gain, double adAdditionalOffset
			//Returns  : void
			indexSetTwinAdGain = addFunction(new AsynchronRemoteFunction("SetTwinAdGain", new string[]{ "bool", "hiGain", "double", "gain", "double", "adAdditionalOffset" }, new SetTwinAdGainCallbackInvoker(this)));
			//Function : SetRegulationOutputOverride
			//Params   : double regulationPower
			//Returns  : void
			indexSetRegulationOutputOverride = addFunction(new AsynchronRemoteFunction("SetRegulationOutputOverride", new string[]{ "double", "regulationPower" }));
			//Function : SetDAOutputOverride
			//Params   : int16 heater, double da
			//Returns  : void
			indexSetDAOutputOverride = addFunction(new AsynchronRemoteFunction("SetDAOutputOverride", new string[]{ "int16", "heater", "double", "da" }, new SetDAOutputOverrideCallbackInvoker(this)));
			//Function : SetLaplaceRegulationTimeConstant
			//Params   : double tau
			//Returns  : void
			indexSetLaplaceRegulationTimeConstant = addFunction(new AsynchronRemoteFunction("SetLaplaceRegulationTimeConstant", new string[]{ "double", "tau" }));
			//Function : SetLaplaceRemainderPrediction
			//Params   : double tauRemainder, double tauDifferential, double predictionFraction
			//Returns  : void
			indexSetLaplaceRemainderPrediction = addFunction(new AsynchronRemoteFunction("SetLaplaceRemainderPrediction", new string[]{ "double", "tauRemainder", "double", "tauDifferential", "double", "predictionFraction" }));
			//Function : SetLaplaceDebugPower
			//Params   : double power, bool enable
			//Returns  : void
			indexSetLaplaceDebugPower = addFunction(new AsynchronRemoteFunction("SetLaplaceDebugPower", new string[]{ "double", "power", "bool", "enable" }));
			//Function : setCoolerDA
			//Params   : float value
			//Returns  : void
			indexsetCoolerDA = addFunction(new AsynchronRemoteFunction("setCoolerDA", new string[]{ "float", "value" }, new setCoolerDACallbackInvoker(this)));
			//Function : enableCoolerDA
			//Params   : bool enable
			//Returns  : void
			indexenableCoolerDA = addFunction(new AsynchronRemoteFunction("enableCoolerDA", new string[]{ "bool", "enable" }, new enableCoolerDACallbackInvoker(this)));
			//Function : SetCoolerRegModeEnable
			//Params   : bool enable
			//Returns  : void
			indexSetCoolerRegModeEnable = addFunction(new AsynchronRemoteFunction("SetCoolerRegModeEnable", new string[]{ "bool", "enable" }));
			//Function : SetCoolerRegTiming
			//Params   : int16 durationHeating, int16 durationWait, int16 numSamples
			//Returns  : void
			indexSetCoolerRegTiming = addFunction(new AsynchronRemoteFunction("SetCoolerRegTiming", new string[]{ "int16", "durationHeating", "int16", "durationWait", "int16", "numSamples" }));
			//Function : SetCoolerDAZero
			//Params   : float daZero
			//Returns  : void
			indexSetCoolerDAZero = addFunction(new AsynchronRemoteFunction("SetCoolerDAZero", new string[]{ "float", "daZero" }));
			//Function : SetCoolerNearZeroDisable
			//Params   : bool useNearZeroDisable
			//Returns  : void
			indexSetCoolerNearZeroDisable = addFunction(new AsynchronRemoteFunction("SetCoolerNearZeroDisable", new string[]{ "bool", "useNearZeroDisable" }));
			//Function : SetCoolerRegDA
			//Params   : float daPeltier
			//Returns  : void
			indexSetCoolerRegDA = addFunction(new AsynchronRemoteFunction("SetCoolerRegDA", new string[]{ "float", "daPeltier" }, new SetCoolerRegDACallbackInvoker(this)));
			//Function : Clear7568DA
			indexClear7568DA = addFunction(new AsynchronRemoteFunction("Clear7568DA", new string[]{ }, new Clear7568DACallbackInvoker(this)));
			//Function : Set7849DA
			//Params   : uint16 heater, double value
			//Returns  : void
			indexSet7849DA = addFunction(new AsynchronRemoteFunction("Set7849DA", new string[]{ "uint16", "heater", "double", "value" }, new Set7849DACallbackInvoker(this)));
			//Function : ResetAD
			//Params   : bool fullReset
			//Returns  : void
			indexResetAD = addFunction(new AsynchronRemoteFunction("ResetAD", new string[]{ "bool", "fullReset" }, new ResetADCallbackInvoker(this)));
			//Function : GetADRegister
			//Params   : int16 board, int16 ic, int16 reg
			//Returns  : int32
			indexGetADRegister = addFunction(new SynchronRemoteFunction("GetADRegister", "int32", new string[]{ "int16", "board", "int16", "ic", "int16", "reg" }));
			//Function : SetADRegister
			//Params   : int16 board, int16 ic, int16 reg, int32 val
			//Returns  : void
			indexSetADRegister = addFunction(new AsynchronRemoteFunction("SetADRegister", new string[]{ "int16", "board", "int16", "ic", "int16", "reg", "int32", "val" }));
			//Function : SetBitMux
			//Params   : int16 value
			//Returns  : void
			indexSetBitMux = addFunction(new AsynchronRemoteFunction("SetBitMux", new string[]{ "int16", "value" }, new SetBitMuxCallbackInvoker(this)));

			//Function: TwinRaw
			//Params:   double time, double ad, double power, double heat
			//Returns:  void
			addFunction(new AsynchronLocalFunction("TwinRaw", new string[]{ "double", "time", "double", "ad", "double", "power", "double", "heat" }, new TwinRawInvoker(this), false));
			//Function: TwinSeparateRaw
			//Params:   double time, double powerA, double powerB
			//Returns:  void
			addFunction(new AsynchronLocalFunction("TwinSeparateRaw", new string[]{ "double", "time", "double", "powerA", "double", "powerB" }, new TwinSeparateRawInvoker(this), false));
			//Function: TwinHeaterFeedback
			//Params:   double time, double ad
			//Returns:  void
			addFunction(new AsynchronLocalFunction("TwinHeaterFeedback", new string[]{ "double", "time", "double", "ad" }, new TwinHeaterFeedbackInvoker(this), false));
			//Function: CalibrationData
			//Params:   double time, double duration
			//Returns:  void
			addFunction(new AsynchronLocalFunction("CalibrationData", new string[]{ "double", "time", "double", "duration" }, new CalibrationDataInvoker(this), false));
			//Function: Regulation
			//Params:   double time, double da, double outputPower, double pRegulationInput, double correctedFeedback
			//Returns:  void
			addFunction(new AsynchronLocalFunction("Regulation", new string[]{ "double", "time", "double", "da", "double", "outputPower", "double", "pRegulationInput", "double", "correctedFeedback" }, new RegulationInvoker(this), false));
			//Function: RegulationPIDState
			//Params:   double time, double p, double i, double d, double pOutput, double iOutput, double target
			//Returns:  void
			addFunction(new AsynchronLocalFunction("RegulationPIDState", new string[]{ "double", "time", "double", "p", "double", "i", "double", "d", "double", "pOutput", "double", "iOutput", "double", "target" }, new RegulationPIDStateInvoker(this), false));
			//Function: RegulationQuality
			//Params:   double time, double mean, double stdDev, double errorGain
			//Returns:  void
			addFunction(new AsynchronLocalFunction("RegulationQuality", new string[]{ "double", "time", "double", "mean", "double", "stdDev", "double", "errorGain" }, new RegulationQualityInvoker(this), false));

			//Function: HeaterMeasurement
			//Params:   double time, float uAInternal, float uAExternal, float uBInternal, float uBExternal, float uX, float iRefA, float iRefB, float iRefX, float uRef
			//Returns:  void
			addFunction(new AsynchronLocalFunction("HeaterMeasurement", new string[]{ "double", "time", "float", "uAInternal", "float", "uAExternal", "float", "uBInternal", "float", "uBExternal", "float", "uX", "float", "iRefA", "float", "iRefB", "float", "iRefX", "float", "uRef" }, new HeaterMeasurementInvoker(this), false));
			//Function: PeltierAD
			//Params:   double time, float uPeltier
			//Returns:  void
			addFunction(new AsynchronLocalFunction("PeltierAD", new string[]{ "double", "time", "float", "uPeltier" }, new PeltierADInvoker(this), false));
			//Function: PressureSensorAD
			//Params:   double time, float uPressureSensor
			//Returns:  void
			addFunction(new AsynchronLocalFunction("PressureSensorAD", new string[]{ "double", "time", "float", "uPressureSensor" }, new PressureSensorADInvoker(this), false));
			//Function: AmpoulePressureSensorAD
			//Params:   double time, float uAmpoulePressureSensor
			//Returns:  void
			addFunction(new AsynchronLocalFunction("AmpoulePressureSensorAD", new string[]{ "double", "time", "float", "uAmpoulePressureSensor" }, new AmpoulePressureSensorADInvoker(this), false));
			//Function: TwinHeaterOutput
			//Params:   double time, float aOut, float bOut, float xOut
			//Returns:  void
			addFunction(new AsynchronLocalFunction("TwinHeaterOutput", new string[]{ "double", "time", "float", "aOut", "float", "bOut", "float", "xOut" }, new TwinHeaterOutputInvoker(this), false));
			//Function: CalibrationLump
			//Params:   double time, float pRaw0, float pHeat0, float pRaw1, float pHeat1, float pRaw2, float pHeat2, float pRaw3, float pHeat3, float pRaw4, float pHeat4, float pRaw5, float pHeat5, float pRaw6, float pHeat6, float pRaw7, float pHeat7, float pRaw8, float pHeat8, float pRaw9, float pHeat9
			//Returns:  void
			addFunction(new AsynchronLocalFunction("CalibrationLump", new string[]{ "double", "time", "float", "pRaw0", "float", "pHeat0", "float", "pRaw1", "float", "pHeat1", "float", "pRaw2", "float", "pHeat2", "float", "pRaw3", "float", "pHeat3", "float", "pRaw4", "float", "pHeat4", "float", "pRaw5", "float", "pHeat5", "float", "pRaw6", "float", "pHeat6", "float", "pRaw7", "float", "pHeat7", "float", "pRaw8", "float", "pHeat8", "float", "pRaw9", "float", "pHeat9" }, new CalibrationLumpInvoker(this), false));
			//Function: LaplaceRegulation
			//Params:   double time, double pHeaterEst, double pRemainder, double pEstHeaterFuture
			//Returns:  void
			addFunction(new AsynchronLocalFunction("LaplaceRegulation", new string[]{ "double", "time", "double", "pHeaterEst", "double", "pRemainder", "double", "pEstHeaterFuture" }, new LaplaceRegulationInvoker(this), false));
		}
	}
}
