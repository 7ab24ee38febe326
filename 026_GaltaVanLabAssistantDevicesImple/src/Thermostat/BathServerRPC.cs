/*
 * Connects a remote peer to device-control operations over an RPC channel, in both directions. The
 * abstract methods are the operations the peer can call; nested invoker classes decode each call's
 * arguments from an ExtractBuffer and forward them to those methods. The concrete report methods
 * go the other way: each borrows a BuildBuffer from the shared pool, appends its values in
 * registered order and sends them by an index stored at registration. The constructor hands the
 * receiver socket to RPCServer and then runs registerFunctions, which links names, typed parameter
 * lists and invokers, so no call can be routed or sent before registration.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
    using System;

    using GaltaVan.Com.Socket;
    using GaltaVan.LabAssistant.Devices.Com.Rpc;
    using static GaltaVan.LabAssistant.Devices.Com.Rpc.RPC;
    using GaltaVan.Com;


    /// <summary>
    /// Subclasses provide the behaviour by overriding the abstract methods. The base constructor
    /// registers the functions before any subclass constructor body runs, so registration reads no
    /// subclass state.
    /// </summary>
    public abstract class BathServerRPC : RPCServer
    {
        // Functions.
        public BathServerRPC(ReceiverSocket receiver) : base(receiver) { registerFunctions(); }
        /// <summary>
        /// Synchronous: readInfoInvoker appends the returned string to the reply. board travels as
        /// an int16, so only values in −32768..32767 can reach an override.
        /// </summary>
        public abstract String readInfo(int board);
        /// <summary>
        /// Registered as synchronous with a void return type, so the caller gets a reply slot but
        /// writeInfoInvoker puts no payload into it.
        /// </summary>
        public abstract void writeInfo(int board, String info);
        /// <summary>
        /// Same int16-in, string-out shape as readInfo, served through readTypeInvoker.
        /// </summary>
        public abstract String readType(int board);
        /// <summary>
        /// The info string is read after the int16 board, the same order as writeInfo.
        /// </summary>
        public abstract void writeType(int board, String info);
        /// <summary>
        /// Takes no arguments, so its invoker reads nothing from the input buffer and only appends
        /// the returned string.
        /// </summary>
        public abstract String readInternalData();
        /// <summary>
        /// Asynchronous: the name string is decoded before the boolean, so a caller must send them
        /// in that order.
        /// </summary>
        public abstract void setReportEnable(String name, bool enable);
        /// <summary>
        /// The parameter list always has ten float slots after the int16 start index, so a caller
        /// sends all ten values even when it has fewer to set.
        /// </summary>
        public abstract void setLumpEntriesFloat(int startIndex, float data0, float data1, float data2, float data3, float data4, float data5, float data6, float data7, float data8, float data9);
        /// <summary>
        /// Same fixed shape as the float variant, but each of the ten values is a 32-bit integer on
        /// the wire.
        /// </summary>
        public abstract void setLumpEntriesInt32(int startIndex, int data0, int data1, int data2, int data3, int data4, int data5, int data6, int data7, int data8, int data9);
        /// <summary>
        /// The data parameters are ints here, yet each is decoded from an int16 slot, so only
        /// −32768..32767 can arrive through the RPC path.
        /// </summary>
        public abstract void setLumpEntriesInt16(int startIndex, int data0, int data1, int data2, int data3, int data4, int data5, int data6, int data7, int data8, int data9);
        /// <summary>
        /// One boolean argument; the invoker has no reply buffer.
        /// </summary>
        public abstract void setOutputInhibit(bool inhibit);
        /// <summary>
        /// No arguments at all, registered with an empty parameter list.
        /// </summary>
        public abstract void resetRestartCondition();
        /// <summary>
        /// All four values arrive as int16 slots in the order fixdecShift, convolutionLength,
        /// nonReducedHistory, reductionHalfCount.
        /// </summary>
        public abstract void setRegulationPostConvolution(int fixdecShift, int convolutionLength, int nonReducedHistory, int reductionHalfCount);
        /// <summary>
        /// Receives a single double; slipRegulationPostTarget has the identical payload and differs
        /// only in which override runs.
        /// </summary>
        public abstract void setRegulationPostTarget(double postDetectorTargetOffset);
        /// <summary>
        /// Same one-double payload as setRegulationPostTarget, dispatched by its own registration
        /// name.
        /// </summary>
        public abstract void slipRegulationPostTarget(double postDetectorTargetOffset);
        /// <summary>
        /// Three floats followed by a boolean; the reads in setRegulationPostPIDInvoker follow
        /// exactly this order.
        /// </summary>
        public abstract void setRegulationPostPID(float p, float i, float d, bool resetIntegral);
        public abstract void setPostRegulatorIntegralClamping(bool enable);
        /// <summary>
        /// A float offset; onRegulationDAOffsetSet sends a float of the same type back out together
        /// with a time.
        /// </summary>
        public abstract void setRegulationOffset(float daOffset);
        /// <summary>
        /// A float output value; disableRegulationOverride is a separate call with no arguments.
        /// </summary>
        public abstract void setRegulationOverride(float daOutput);
        public abstract void disableRegulationOverride();
        /// <summary>
        /// Two floats, daOutput first, then duration; onHeaterPulse reports a matching float pair
        /// outward.
        /// </summary>
        public abstract void addRegulationPulse(float daOutput, float duration);
        public abstract void enableRtDynamicsCalibration(bool enable);
        public abstract void enableFineHeaterRegulation(bool enable);
        /// <summary>
        /// Receives a float, while the outgoing fineHeaterDA report carries its value as a double.
        /// </summary>
        public abstract void setFineHeaterDA(float da);
        public abstract void setFineHeaterMaxDA(float maxDA);
        public abstract void setAdditionalHeaterDA(float da);
        public abstract void setTimeSlotSharingEnabled(bool enabled);
		/// <summary>
		/// Registered with its final flag set to true, as are setPeltierCooler,
		/// setPtAutoCalibration and setPtMultiplexEnable; what that flag changes is decided inside
		/// AsynchronLocalFunction.
		/// </summary>
		public abstract void setPostDetectorRtGain(bool hi, double gain, double adOffset);
		public abstract void setOilflowPump(bool on);
		/// <summary>
		/// Both arguments arrive as int16 slots, output first.
		/// </summary>
		public abstract void setOverflowPWM(int output, int maxCount);
		/// <summary>
		/// The duration arrives as an int16, so it is limited to −32768..32767.
		/// </summary>
		public abstract void addOverflowSquirt(int milliseconds);
		/// <summary>
		/// A float followed by a boolean; this registration also carries the true final flag.
		/// </summary>
		public abstract void setPeltierCooler(float da, bool relayState);
		public abstract void setPeltierCoolerFan(float da);
		/// <summary>
		/// The index arrives through an int16 slot.
		/// </summary>
		public abstract void setPlatinumCurrent(int  index);
		/// <summary>
		/// The mask travels in a signed int16 slot, so its highest bit is the sign bit of that
		/// slot.
		/// </summary>
		public abstract void SetPtSlaveAdMask(int mask);
		public abstract void enableInternalBoxNtcRegulator(bool enable); 
		/// <summary>
		/// Three floats p, i, d with no trailing boolean, unlike setRegulationPostPID.
		/// </summary>
		public abstract void setBoxNtcRegulatorPID(float p, float i, float d);

		/// <summary>
		/// Outgoing report. board is appended as a signed int16, while most other reports use
		/// uint16 for their integer values; the two booleans follow in the order reset, timeout.
		/// </summary>
		public void adFailure(double time, int board, bool reset, bool timeout)
        {
            // Borrowed from the pool that every report method in this class uses. It is held only
            // for the length of this call.
            BuildBuffer _buildBuffer = buildBufferPool.getBuildBufferSynchronized();
            _buildBuffer.appendDouble(time);
            _buildBuffer.appendInt16(board);
            _buildBuffer.appendBoolean(reset);
            _buildBuffer.appendBoolean(timeout);
            // indexadFailure was set by addFunction in registerFunctions. The appended values must
            // keep the order and types of the registered list (double, int16, bool, bool), or the
            // receiver decodes each following field from the wrong position.
            sendAsynchronCall(indexadFailure, _buildBuffer);
            // Handed back only after the send has returned, so no other borrower can get this
            // buffer while this call is still filling or sending it.
            buildBufferPool.returnObjectSynchronized(_buildBuffer);
        }
        /// <summary>
        /// Smallest report: one double and no time value.
        /// </summary>
        public void mainLoopRate(double rate)
        {
            BuildBuffer _buildBuffer = buildBufferPool.getBuildBufferSynchronized();
            _buildBuffer.appendDouble(rate);
            sendAsynchronCall(indexmainLoopRate, _buildBuffer);
            buildBufferPool.returnObjectSynchronized(_buildBuffer);
        }
        /// <summary>
        /// fine and pre are ints but occupy uint16 slots, so 0..65535 is the range the wire
        /// carries. The wire order is time, fine, pre, bathReady, preNotReady.
        /// </summary>
        public void blackBoxData(double time, int fine, int pre, bool bathReady, bool preNotReady)
        {
            BuildBuffer _buildBuffer = buildBufferPool.getBuildBufferSynchronized();
            _buildBuffer.appendDouble(time);
            _buildBuffer.appendUInt16(fine);
            _buildBuffer.appendUInt16(pre);
            _buildBuffer.appendBoolean(bathReady);
            _buildBuffer.appendBoolean(preNotReady);
            sendAsynchronCall(indexblackBoxData, _buildBuffer);
            buildBufferPool.returnObjectSynchronized(_buildBuffer);
        }
        /// <summary>
        /// Six uint16 values after the time, fuse1 first, matching the descriptor list registered
        /// under indexfuseData.
        /// </summary>
        public void fuseData(double time, int fuse1, int fuse2, int fuse3, int fuse4, int fuse5, int fuse6)
        {
            BuildBuffer _buildBuffer = buildBufferPool.getBuildBufferSynchronized();
            _buildBuffer.appendDouble(time);
            _buildBuffer.appendUInt16(fuse1);
            _buildBuffer.appendUInt16(fuse2);
            _buildBuffer.appendUInt16(fuse3);
            _buildBuffer.appendUInt16(fuse4);
            _buildBuffer.appendUInt16(fuse5);
            _buildBuffer.appendUInt16(fuse6);
            sendAsynchronCall(indexfuseData, _buildBuffer);
            buildBufferPool.returnObjectSynchronized(_buildBuffer);
        }
        /// <summary>
        /// Four aux values and then cpuTemp, all as uint16 after the time.
        /// </summary>
        public void auxData(double time, int aux1, int aux2, int aux3, int aux4, int cpuTemp)
        {
            BuildBuffer _buildBuffer = buildBufferPool.getBuildBufferSynchronized();
            _buildBuffer.appendDouble(time);
            _buildBuffer.appendUInt16(aux1);
            _buildBuffer.appendUInt16(aux2);
            _buildBuffer.appendUInt16(aux3);
            _buildBuffer.appendUInt16(aux4);
            _buildBuffer.appendUInt16(cpuTemp);
            sendAsynchronCall(indexauxData, _buildBuffer);
            buildBufferPool.returnObjectSynchronized(_buildBuffer);
        }
        /// <summary>
        /// The four values are named ad0, ad2, ad3 and ad4, and the registered descriptors use the
        /// same names. They go out as uint16 in that order.
        /// </summary>
        public void analogInData(double time, int ad0, int ad2, int ad3, int ad4)
        {
            BuildBuffer _buildBuffer = buildBufferPool.getBuildBufferSynchronized();
            _buildBuffer.appendDouble(time);
            _buildBuffer.appendUInt16(ad0);
            _buildBuffer.appendUInt16(ad2);
            _buildBuffer.appendUInt16(ad3);
            _buildBuffer.appendUInt16(ad4);
            sendAsynchronCall(indexanalogInData, _buildBuffer);
            buildBufferPool.returnObjectSynchronized(_buildBuffer);
        }
        /// <summary>
        /// Eight uint16 values after the time; the slot count is fixed, so callers always supply
        /// all eight.
        /// </summary>
        public void fanRateData(double time, int fanRate0, int fanRate1, int fanRate2, int fanRate3, int fanRate4, int fanRate5, int fanRate6, int fanRate7)
        {
            BuildBuffer _buildBuffer = buildBufferPool.getBuildBufferSynchronized();
            _buildBuffer.appendDouble(time);
            _buildBuffer.appendUInt16(fanRate0);
            _buildBuffer.appendUInt16(fanRate1);
            _buildBuffer.appendUInt16(fanRate2);
            _buildBuffer.appendUInt16(fanRate3);
            _buildBuffer.appendUInt16(fanRate4);
            _buildBuffer.appendUInt16(fanRate5);
            _buildBuffer.appendUInt16(fanRate6);
            _buildBuffer.appendUInt16(fanRate7);
            sendAsynchronCall(indexfanRateData, _buildBuffer);
            buildBufferPool.returnObjectSynchronized(_buildBuffer);
        }
        /// <summary>
        /// A single uint16 slot after the time, so the value must fit in 0..65535.
        /// </summary>
        public void fanStateData(double time, int fanStateBits)
        {
            BuildBuffer _buildBuffer = buildBufferPool.getBuildBufferSynchronized();
            _buildBuffer.appendDouble(time);
            _buildBuffer.appendUInt16(fanStateBits);
            sendAsynchronCall(indexfanStateData, _buildBuffer);
            buildBufferPool.returnObjectSynchronized(_buildBuffer);
        }
        /// <summary>
        /// One uint16 value after the time.
        /// </summary>
        public void tankTopAD(double time, int rtAD)
        {
            BuildBuffer _buildBuffer = buildBufferPool.getBuildBufferSynchronized();
            _buildBuffer.appendDouble(time);
            _buildBuffer.appendUInt16(rtAD);
            sendAsynchronCall(indextankTopAD, _buildBuffer);
            buildBufferPool.returnObjectSynchronized(_buildBuffer);
        }
        /// <summary>
        /// Mixed payload: for ntcAd 1200 and output 0.5f the buffer holds the double time, then
        /// uint16 1200, then float 0.5, in the order the descriptor "double time", "uint16 ntcAd",
        /// "float output" declares.
        /// </summary>
        public void boxHeaterDA(double time, int ntcAd, float output)
        {
            BuildBuffer _buildBuffer = buildBufferPool.getBuildBufferSynchronized();
            _buildBuffer.appendDouble(time);
            _buildBuffer.appendUInt16(ntcAd);
            _buildBuffer.appendFloat(output);
            sendAsynchronCall(indexboxHeaterDA, _buildBuffer);
            buildBufferPool.returnObjectSynchronized(_buildBuffer);
        }
        /// <summary>
        /// Three doubles: time, ad and u.
        /// </summary>
        public void postDetectorRt(double time, double ad, double u)
        {
            BuildBuffer _buildBuffer = buildBufferPool.getBuildBufferSynchronized();
            _buildBuffer.appendDouble(time);
            _buildBuffer.appendDouble(ad);
            _buildBuffer.appendDouble(u);
            sendAsynchronCall(indexpostDetectorRt, _buildBuffer);
            buildBufferPool.returnObjectSynchronized(_buildBuffer);
        }
        /// <summary>
        /// Same three-double shape as postDetectorRt, sent under its own index.
        /// </summary>
        public void ptAd(double time, double ad, double rawAD)
        {
            BuildBuffer _buildBuffer = buildBufferPool.getBuildBufferSynchronized();
            _buildBuffer.appendDouble(time);
            _buildBuffer.appendDouble(ad);
            _buildBuffer.appendDouble(rawAD);
            sendAsynchronCall(indexptAd, _buildBuffer);
            buildBufferPool.returnObjectSynchronized(_buildBuffer);
        }
        /// <summary>
        /// Four doubles after the time, ad1 through ad4 in order.
        /// </summary>
        public void secondaryPtAd(double time, double ad1, double ad2, double ad3, double ad4)
        {
            BuildBuffer _buildBuffer = buildBufferPool.getBuildBufferSynchronized();
            _buildBuffer.appendDouble(time);
            _buildBuffer.appendDouble(ad1);
            _buildBuffer.appendDouble(ad2);
            _buildBuffer.appendDouble(ad3);
            _buildBuffer.appendDouble(ad4);
            sendAsynchronCall(indexsecondaryPtAd, _buildBuffer);
            buildBufferPool.returnObjectSynchronized(_buildBuffer);
        }
        /// <summary>
        /// Two doubles after the time, ref1AD first.
        /// </summary>
        public void ptReference(double time, double ref1AD, double ref2AD)
        {
            BuildBuffer _buildBuffer = buildBufferPool.getBuildBufferSynchronized();
            _buildBuffer.appendDouble(time);
            _buildBuffer.appendDouble(ref1AD);
            _buildBuffer.appendDouble(ref2AD);
            sendAsynchronCall(indexptReference, _buildBuffer);
            buildBufferPool.returnObjectSynchronized(_buildBuffer);
        }
        /// <summary>
        /// The value goes out as a double here, while setFineHeaterDA takes its input as a float.
        /// </summary>
        public void fineHeaterDA(double time, double da)
        {
            BuildBuffer _buildBuffer = buildBufferPool.getBuildBufferSynchronized();
            _buildBuffer.appendDouble(time);
            _buildBuffer.appendDouble(da);
            sendAsynchronCall(indexfineHeaterDA, _buildBuffer);
            buildBufferPool.returnObjectSynchronized(_buildBuffer);
        }
        /// <summary>
        /// The leading value is named timeStart rather than time; the two float values follow, in
        /// the order daOutput, actualDuration.
        /// </summary>
        public void onHeaterPulse(double timeStart, float daOutput, float actualDuration)
        {
            BuildBuffer _buildBuffer = buildBufferPool.getBuildBufferSynchronized();
            _buildBuffer.appendDouble(timeStart);
            _buildBuffer.appendFloat(daOutput);
            _buildBuffer.appendFloat(actualDuration);
            sendAsynchronCall(indexonHeaterPulse, _buildBuffer);
            buildBufferPool.returnObjectSynchronized(_buildBuffer);
        }
        /// <summary>
        /// This report has no time value. The six counters go out as signed int16, so each count
        /// must stay within 0..32767 to read back as the same non-negative number.
        /// </summary>
        public void ComErrorReport(int nStrayBytes, int nInterruptedPackets, int nDiscardedPackets, int nBad485Checksums, int nBadTransporterChecksums, int nMissedPackets)
        {
            BuildBuffer _buildBuffer = buildBufferPool.getBuildBufferSynchronized();
            _buildBuffer.appendInt16(nStrayBytes);
            _buildBuffer.appendInt16(nInterruptedPackets);
            _buildBuffer.appendInt16(nDiscardedPackets);
            _buildBuffer.appendInt16(nBad485Checksums);
            _buildBuffer.appendInt16(nBadTransporterChecksums);
            _buildBuffer.appendInt16(nMissedPackets);
            sendAsynchronCall(indexComErrorReport, _buildBuffer);
            buildBufferPool.returnObjectSynchronized(_buildBuffer);
        }
        /// <summary>
        /// Eight heater/post pairs are interleaved rather than grouped. Each heater is a uint16 and
        /// each post an int32, so the wire order runs time, heater0, post0, heater1, post1 and so
        /// on to post7, which is 17 fields in all.
        /// </summary>
        public void postDetectorDynCalData(double time, int heater0, int post0, int heater1, int post1, int heater2, int post2, int heater3, int post3, int heater4, int post4, int heater5, int post5, int heater6, int post6, int heater7, int post7)
        {
            BuildBuffer _buildBuffer = buildBufferPool.getBuildBufferSynchronized();
            _buildBuffer.appendDouble(time);
            _buildBuffer.appendUInt16(heater0);
            _buildBuffer.appendInt32(post0);
            _buildBuffer.appendUInt16(heater1);
            _buildBuffer.appendInt32(post1);
            _buildBuffer.appendUInt16(heater2);
            _buildBuffer.appendInt32(post2);
            _buildBuffer.appendUInt16(heater3);
            _buildBuffer.appendInt32(post3);
            _buildBuffer.appendUInt16(heater4);
            _buildBuffer.appendInt32(post4);
            _buildBuffer.appendUInt16(heater5);
            _buildBuffer.appendInt32(post5);
            _buildBuffer.appendUInt16(heater6);
            _buildBuffer.appendInt32(post6);
            _buildBuffer.appendUInt16(heater7);
            _buildBuffer.appendInt32(post7);
            sendAsynchronCall(indexpostDetectorDynCalData, _buildBuffer);
            buildBufferPool.returnObjectSynchronized(_buildBuffer);
        }
        /// <summary>
        /// A double time and then the float offset, the same float type that setRegulationOffset
        /// receives.
        /// </summary>
        public void onRegulationDAOffsetSet(double time, float daOffset)
        {
            BuildBuffer _buildBuffer = buildBufferPool.getBuildBufferSynchronized();
            _buildBuffer.appendDouble(time);
            _buildBuffer.appendFloat(daOffset);
            sendAsynchronCall(indexonRegulationDAOffsetSet, _buildBuffer);
            buildBufferPool.returnObjectSynchronized(_buildBuffer);
        }

        /// <summary>
        /// Like the earlier local functions, registered asynchronous with one boolean argument.
        /// </summary>
        public abstract void setPumpSpeedLow(bool lo);
        public abstract void setVacuumPumpActive(bool active);
        /// <summary>
        /// Both bounds arrive as doubles, with adPtMin decoded before adPtMax.
        /// </summary>
        public abstract void setAdPtRange(double adPtMin, double adPtMax);
        /// <summary>
        /// The count arrives through an int16 slot.
        /// </summary>
        public abstract void setNumPtRangeRestarts(int numRestarts);
        /// <summary>
        /// Registered with the descriptor "double da"; the invoker decodes that one double.
        /// </summary>
        public abstract void setPostDetectorOffsetCompensation( double da );
        public abstract void disablePostDetectorOffsetCompensation();
        /// <summary>
        /// Declared as a uint16 slot and decoded with readUInt16, so the value is in 0..65535 and
        /// never negative.
        /// </summary>
        public abstract void setPostDetectorAltInputMultiplexer(int input);
		/// <summary>
		/// Uses the same uint16 decoding as setPostDetectorAltInputMultiplexer.
		/// </summary>
		public abstract void dbgSetPostDetectorBitMux( int bitmux );
        public abstract void dbgSetExternalHeater( bool on );
        public abstract void dbgSetBoxHeater( float da );
        /// <summary>
        /// One of the few synchronous debug calls: the caller waits for the returned string. length
        /// arrives as an int16.
        /// </summary>
        public abstract String dbgPeekComRcvBuffer(int length);
        /// <summary>
        /// Asynchronous, so the caller gets no reply from this call.
        /// </summary>
        public abstract void dbgShutDown(bool restart);

		/// <summary>
		/// A single boolean; ResetPtAD has the identical payload.
		/// </summary>
		public abstract void ResetRTAD(bool fullReset);
		public abstract void ResetPtAD(bool fullReset);
		/// <summary>
		/// Synchronous, with three int16 arguments and an int32 reply. For board 1, ic 2 and reg 3
		/// the invoker reads 1, 2, 3 in that order and appends the override's result as one int32.
		/// </summary>
		public abstract int  GetADRegister(int board, int ic, int reg);
		/// <summary>
		/// Asynchronous counterpart of GetADRegister: the same three int16 addresses, followed by
		/// an int32 value and no reply.
		/// </summary>
		public abstract void SetADRegister(int board, int ic, int reg, int val);
		/// <summary>
		/// Synchronous, with one int16 in and an int32 reply.
		/// </summary>
		public abstract int  GetADFailureState(int idAd);	
		/// <summary>
		/// Same int16-in, int32-out shape as GetADFailureState.
		/// </summary>
		public abstract int  GetDbgRegister(int idRegister);

		/// <summary>
		/// The four counts arrive as uint16 values in the listed order, then a double ratio and a
		/// boolean. This registration carries the true final flag.
		/// </summary>
		public abstract void setPtAutoCalibration(int nPTReports, int nPTSamples, int nRefSamples, int switchDelay, double ratio, bool polynom);
		/// <summary>
		/// Both values are int16 slots, with the window width first.
		/// </summary>
		public abstract void SetSlavePtMultiplexConfig(int _filterWindowWidth, int switchDelay);
		/// <summary>
		/// A single boolean, registered with the true final flag.
		/// </summary>
		public abstract void setPtMultiplexEnable(bool enable);

		/// <summary>
		/// Called once from the constructor. A local function is built from a name, typed parameter
		/// descriptors and the invoker that decodes them; the Synchron variants also name a return
		/// type and give their invoker a reply buffer. Remote functions pass a null invoker because
		/// this side only sends them, and the index addFunction returns is stored for the report
		/// methods. Each descriptor must match the read or append calls of its invoker or report
		/// method one for one and in order.
		/// </summary>
		private void registerFunctions()
        {
            // For synchronous functions the second argument is the return type; "TStr" corresponds
            // to the appendString call in the invoker.
            addFunction(new SynchronLocalFunction("readInfo", "TStr", new String[] { "int16 board" }, new readInfoInvoker(this), false));
            // The return type "void" still makes the call synchronous; only the payload is empty.
            addFunction(new SynchronLocalFunction("writeInfo", "void", new String[] { "int16 board", "TStr info" }, new writeInfoInvoker(this), false));
            addFunction(new SynchronLocalFunction("readType", "TStr", new String[] { "int16 board" }, new readTypeInvoker(this), false));
            addFunction(new SynchronLocalFunction("writeType", "void", new String[] { "int16 board", "TStr info" }, new writeTypeInvoker(this), false));
            // An empty descriptor array declares a call without arguments.
            addFunction(new SynchronLocalFunction("readInternalData", "TStr", new String[] {  }, new readInternalDataInvoker(this), false));
            // The first asynchronous registration: there is no return-type argument, and the
            // invoker implements only invoke(ExtractBuffer).
            addFunction(new AsynchronLocalFunction("setReportEnable", new String[] { "TStr name", "bool enable" }, new setReportEnableInvoker(this), false));
            // The list holds eleven entries, one int16 and ten floats, which matches the eleven
            // reads in setLumpEntriesFloatInvoker; changing one side alone would shift every later
            // value.
            addFunction(new AsynchronLocalFunction("setLumpEntriesFloat", new String[] { "int16 startIndex", "float data0", "float data1", "float data2", "float data3", "float data4", "float data5", "float data6", "float data7", "float data8", "float data9" }, new setLumpEntriesFloatInvoker(this), false));
            addFunction(new AsynchronLocalFunction("setLumpEntriesInt32", new String[] { "int16 startIndex", "int32 data0", "int32 data1", "int32 data2", "int32 data3", "int32 data4", "int32 data5", "int32 data6", "int32 data7", "int32 data8", "int32 data9" }, new setLumpEntriesInt32Invoker(this), false));
            // The data slots are declared "int16", which is why the invoker decodes them with
            // readInt16 even though the override takes ints.
            addFunction(new AsynchronLocalFunction("setLumpEntriesInt16", new String[] { "int16 startIndex", "int16 data0", "int16 data1", "int16 data2", "int16 data3", "int16 data4", "int16 data5", "int16 data6", "int16 data7", "int16 data8", "int16 data9" }, new setLumpEntriesInt16Invoker(this), false));
            addFunction(new AsynchronLocalFunction("setOutputInhibit", new String[] { "bool inhibit" }, new setOutputInhibitInvoker(this), false));
            addFunction(new AsynchronLocalFunction("resetRestartCondition", new String[] {  }, new resetRestartConditionInvoker(this), false));
            addFunction(new AsynchronLocalFunction("setRegulationPostConvolution", new String[] { "int16 fixdecShift", "int16 convolutionLength", "int16 nonReducedHistory", "int16 reductionHalfCount" }, new setRegulationPostConvolutionInvoker(this), false));
            addFunction(new AsynchronLocalFunction("setRegulationPostTarget", new String[] { "double postDetectorTargetOffset" }, new setRegulationPostTargetInvoker(this), false));
            addFunction(new AsynchronLocalFunction("slipRegulationPostTarget", new String[] { "double postDetectorTargetOffset" }, new slipRegulationPostTargetInvoker(this), false));
            addFunction(new AsynchronLocalFunction("setRegulationPostPID", new String[] { "float p", "float i", "float d", "bool resetIntegral" }, new setRegulationPostPIDInvoker(this), false));
            addFunction(new AsynchronLocalFunction("setPostRegulatorIntegralClamping", new String[] { "bool enable" }, new setPostRegulatorIntegralClampingInvoker(this), false));
            addFunction(new AsynchronLocalFunction("setRegulationOffset", new String[] { "float daOffset" }, new setRegulationOffsetInvoker(this), false));
            addFunction(new AsynchronLocalFunction("setRegulationOverride", new String[] { "float daOutput" }, new setRegulationOverrideInvoker(this), false));
            addFunction(new AsynchronLocalFunction("disableRegulationOverride", new String[] {  }, new disableRegulationOverrideInvoker(this), false));
            addFunction(new AsynchronLocalFunction("addRegulationPulse", new String[] { "float daOutput", "float duration" }, new addRegulationPulseInvoker(this), false));
            addFunction(new AsynchronLocalFunction("enableRtDynamicsCalibration", new String[] { "bool enable" }, new enableRtDynamicsCalibrationInvoker(this), false));
            addFunction(new AsynchronLocalFunction("enableFineHeaterRegulation", new String[] { "bool enable" }, new enableFineHeaterRegulationInvoker(this), false));
            addFunction(new AsynchronLocalFunction("setFineHeaterDA", new String[] { "float da" }, new setFineHeaterDAInvoker(this), false));
            addFunction(new AsynchronLocalFunction("setFineHeaterMaxDA", new String[] { "float maxDA" }, new setFineHeaterMaxDAInvoker(this), false));
            addFunction(new AsynchronLocalFunction("setAdditionalHeaterDA", new String[] { "float da" }, new setAdditionalHeaterDAInvoker(this), false));
            addFunction(new AsynchronLocalFunction("setTimeSlotSharingEnabled", new String[] { "bool enabled" }, new setTimeSlotSharingEnabledInvoker(this), false));
            // The final argument is true here and in three other registrations; every other local
            // registration passes false.
            addFunction(new AsynchronLocalFunction("setPostDetectorRtGain", new String[] { "bool hi", "double gain", "double adOffset" }, new setPostDetectorRtGainInvoker(this), true));
            addFunction(new AsynchronLocalFunction("setOilflowPump", new String[] { "bool on" }, new setOilflowPumpInvoker(this), false));
            addFunction(new AsynchronLocalFunction("setOverflowPWM", new String[] { "int16 output", "int16 maxCount" }, new setOverflowPWMInvoker(this), false));
            addFunction(new AsynchronLocalFunction("addOverflowSquirt", new String[] { "int16 milliseconds" }, new addOverflowSquirtInvoker(this), false));
            addFunction(new AsynchronLocalFunction("setPeltierCooler", new String[] { "float da", "bool relayState" }, new setPeltierCoolerInvoker(this), true));
            addFunction(new AsynchronLocalFunction("setPeltierCoolerFan", new String[] { "float da" }, new setPeltierCoolerFanInvoker(this), false));
            addFunction(new AsynchronLocalFunction("setPlatinumCurrent", new String[] { "int16 index" }, new setPlatinumCurrentInvoker(this), false));
            // The descriptor declares a signed int16, matching the readInt16 call in
            // SetPtSlaveAdMaskInvoker.
            addFunction(new AsynchronLocalFunction("SetPtSlaveAdMask", new String[] {"int16 mask"}, new SetPtSlaveAdMaskInvoker(this), false));
            addFunction(new AsynchronLocalFunction("enableInternalBoxNtcRegulator", new String[] {"bool enable"}, new enableInternalBoxNtcRegulatorInvoker(this), false));
            addFunction(new AsynchronLocalFunction("setBoxNtcRegulatorPID", new String[] {"float p", "float i", "float d"}, new setBoxNtcRegulatorPIDInvoker(this), false));

            addFunction(new AsynchronLocalFunction("setPumpSpeedLow", new String[] { "bool lo" }, new setPumpSpeedLowInvoker(this), false));
            addFunction(new AsynchronLocalFunction("setVacuumPumpActive", new String[] { "bool active" }, new setVacuumPumpActiveInvoker(this), false));
            // Two doubles, declared in the same min, max order the invoker reads them.
            addFunction(new AsynchronLocalFunction("setAdPtRange", new String[] { "double adPtMin", "double adPtMax" }, new setAdPtRangeInvoker(this), false));
            addFunction(new AsynchronLocalFunction("setNumPtRangeRestarts", new String[] { "int16 numRestarts" }, new setNumPtRangeRestartsInvoker(this), false));
            addFunction(new AsynchronLocalFunction("setPostDetectorOffsetCompensation", new String[] { "double da" }, new setPostDetectorOffsetCompensationInvoker(this), false));
            addFunction(new AsynchronLocalFunction("disablePostDetectorOffsetCompensation", new String[] {  }, new disablePostDetectorOffsetCompensationInvoker(this), false));
            // A "uint16" descriptor pairs with readUInt16 in the invoker; the int16 registrations
            // pair with readInt16.
            addFunction(new AsynchronLocalFunction("setPostDetectorAltInputMultiplexer", new String[] { "uint16 input" }, new setPostDetectorAltInputMultiplexerInvoker(this), false));
            addFunction(new AsynchronLocalFunction("dbgSetPostDetectorBitMux", new String[] { "uint16 bitmux" }, new dbgSetPostDetectorBitMuxInvoker(this), false));
            addFunction(new AsynchronLocalFunction("dbgSetExternalHeater", new String[] { "bool on" }, new dbgSetExternalHeaterInvoker(this), false));
            addFunction(new AsynchronLocalFunction("dbgSetBoxHeater", new String[] { "float da" }, new dbgSetBoxHeaterInvoker(this), false));
            // Registered synchronous with a "TStr" return, unlike the other dbg calls around it.
            addFunction(new SynchronLocalFunction("dbgPeekComRcvBuffer", "TStr", new String[] { "int16 length" }, new dbgPeekComRcvBufferInvoker(this), false));
            addFunction(new AsynchronLocalFunction("dbgShutDown", new String[] { "bool restart" }, new dbgShutDownInvoker(this), false));

			addFunction(new AsynchronLocalFunction("ResetRTAD", new String[] {"bool fullReset"}, new ResetRTADInvoker(this), false));
			addFunction(new AsynchronLocalFunction("ResetPtAD", new String[] {"bool fullReset"}, new ResetPtADInvoker(this), false));
			// The return type "int32" pairs with appendInt32 in GetADRegisterInvoker.
			addFunction(new SynchronLocalFunction("GetADRegister", "int32", new String[] { "int16 board", "int16 ic", "int16 reg"}, new GetADRegisterInvoker(this), false));
			addFunction(new AsynchronLocalFunction("SetADRegister", new String[] {"int16 board", "int16 ic", "int16 reg", "int32 val" }, new SetADRegisterInvoker(this), false));
			addFunction(new SynchronLocalFunction("GetADFailureState", "int32", new String[] { "int16 idAd"}, new GetADFailureStateInvoker(this), false));
			addFunction(new SynchronLocalFunction("GetDbgRegister", "int32", new String[] { "int16 idRegister" }, new GetDbgRegisterInvoker(this), false));

			// The four count slots are declared "uint16" and decoded with readUInt16, followed by
			// "double ratio" and "bool polynom".
			addFunction(new AsynchronLocalFunction("setPtAutoCalibration", new String[] {"uint16 nPTReports", "uint16 nPTSamples", "uint16 nRefSamples", "uint16 switchDelay", "double ratio", "bool polynom" }, new setPtAutoCalibrationInvoker(this), true));
			// The descriptor name "_filterWindowWidth" only labels the slot; the invoker reads it
			// by position into filterWindowWidth.
			addFunction(new AsynchronLocalFunction("SetSlavePtMultiplexConfig", new String[] {"int16 _filterWindowWidth", "int16 switchDelay"}, new SetSlavePtMultiplexConfigInvoker(this), false));
			addFunction(new AsynchronLocalFunction("setPtMultiplexEnable", new String[] {"bool enable"}, new setPtMultiplexEnableInvoker(this), true));


			// Outgoing functions have no invoker, so null is passed; the returned index is what
			// adFailure passes to sendAsynchronCall.
			indexadFailure = addFunction(new AsynchronRemoteFunction("adFailure", new String[] { "double time", "int16 board", "bool reset", "bool timeout" }, null));
            indexmainLoopRate = addFunction(new AsynchronRemoteFunction("mainLoopRate", new String[] { "double rate" }, null));
            // The two integer values are declared "uint16", which is why blackBoxData appends them
            // with appendUInt16.
            indexblackBoxData = addFunction(new AsynchronRemoteFunction("blackBoxData", new String[] { "double time", "uint16 fine", "uint16 pre", "bool bathReady", "bool preNotReady" }, null));
            indexfuseData = addFunction(new AsynchronRemoteFunction("fuseData", new String[] { "double time", "uint16 fuse1", "uint16 fuse2", "uint16 fuse3", "uint16 fuse4", "uint16 fuse5", "uint16 fuse6" }, null));
            indexauxData = addFunction(new AsynchronRemoteFunction("auxData", new String[] { "double time", "uint16 aux1", "uint16 aux2", "uint16 aux3", "uint16 aux4", "uint16 cpuTemp" }, null));
            indexanalogInData = addFunction(new AsynchronRemoteFunction("analogInData", new String[] { "double time", "uint16 ad0", "uint16 ad2", "uint16 ad3", "uint16 ad4" }, null));
            indexfanRateData = addFunction(new AsynchronRemoteFunction("fanRateData", new String[] { "double time", "uint16 fanRate0", "uint16 fanRate1", "uint16 fanRate2", "uint16 fanRate3", "uint16 fanRate4", "uint16 fanRate5", "uint16 fanRate6", "uint16 fanRate7" }, null));
            indexfanStateData = addFunction(new AsynchronRemoteFunction("fanStateData", new String[] { "double time", "uint16 fanStateBits" }, null));
            indextankTopAD = addFunction(new AsynchronRemoteFunction("tankTopAD", new String[] { "double time", "uint16 rtAD" }, null));
            // A "uint16" and then a "float" after the time, matching the append order in
            // boxHeaterDA.
            indexboxHeaterDA = addFunction(new AsynchronRemoteFunction("boxHeaterDA", new String[] { "double time", "uint16 ntcAd", "float output" }, null));
            indexpostDetectorRt = addFunction(new AsynchronRemoteFunction("postDetectorRt", new String[] { "double time", "double ad", "double u" }, null));
            indexptAd = addFunction(new AsynchronRemoteFunction("ptAd", new String[] { "double time", "double ad", "double rawAD" }, null));
            indexsecondaryPtAd = addFunction(new AsynchronRemoteFunction("secondaryPtAd", new String[] { "double time", "double ad1", "double ad2", "double ad3", "double ad4" }, null));
            indexptReference = addFunction(new AsynchronRemoteFunction("ptReference", new String[] { "double time", "double ref1AD", "double ref2AD" }, null));
            indexfineHeaterDA = addFunction(new AsynchronRemoteFunction("fineHeaterDA", new String[] { "double time", "double da" }, null));
            indexonHeaterPulse = addFunction(new AsynchronRemoteFunction("onHeaterPulse", new String[] { "double timeStart", "float daOutput", "float actualDuration" }, null));
            // Declared without a time parameter and with six int16 counters, matching
            // ComErrorReport's six appendInt16 calls.
            indexComErrorReport = addFunction(new AsynchronRemoteFunction("ComErrorReport", new String[] { "int16 nStrayBytes", "int16 nInterruptedPackets", "int16 nDiscardedPackets", "int16 nBad485Checksums", "int16 nBadTransporterChecksums", "int16 nMissedPackets" }, null));
            // The heater and post descriptors alternate, with uint16 for heaterN and int32 for
            // postN, in the same interleaved order as postDetectorDynCalData appends them.
            indexpostDetectorDynCalData = addFunction(new AsynchronRemoteFunction("postDetectorDynCalData", new String[] { "double time", "uint16 heater0", "int32 post0", "uint16 heater1", "int32 post1", "uint16 heater2", "int32 post2", "uint16 heater3", "int32 post3", "uint16 heater4", "int32 post4", "uint16 heater5", "int32 post5", "uint16 heater6", "int32 post6", "uint16 heater7", "int32 post7" }, null));
            indexonRegulationDAOffsetSet = addFunction(new AsynchronRemoteFunction("onRegulationDAOffsetSet", new String[] { "double time", "float daOffset" }, null));
        }

        /// <summary>
        /// Indexes returned by addFunction for the outgoing functions. Each is written once in
        /// registerFunctions and read only by the report method of the same name; before
        /// registration they hold the int default of 0.
        /// </summary>
        int indexadFailure;
        int indexmainLoopRate;
        int indexblackBoxData;
        int indexfuseData;
        int indexauxData;
        int indexanalogInData;
        int indexfanRateData;
        int indexfanStateData;
        int indextankTopAD;
        int indexboxHeaterDA;
        int indexpostDetectorRt;
        int indexptAd;
        int indexsecondaryPtAd;
        int indexptReference;
        int indexfineHeaterDA;
        int indexonHeaterPulse;
        int indexComErrorReport;
        int indexpostDetectorDynCalData;
        int indexonRegulationDAOffsetSet;

        /// <summary>
        /// Serves readInfo: it decodes one int16 board, calls the owner, and appends the returned
        /// string to the reply buffer.
        /// </summary>
        private sealed class readInfoInvoker : SynchronCallInvoker, Invoker
        {
            /// <summary>
            /// The server that created this invoker in registerFunctions; calls through it reach
            /// the subclass override.
            /// </summary>
            BathServerRPC owner;
            internal readInfoInvoker(BathServerRPC owner) { this.owner = owner; }
            public void invoke(ExtractBuffer _input, BuildBuffer output)
            {
                int board = _input.readInt16();
                String _return = owner.readInfo(board);
                output.appendString(_return);
            }
        }

        /// <summary>
        /// Reads board and then the info string, the same order as the "int16 board", "TStr info"
        /// descriptors; it writes nothing to output, matching the registered void return.
        /// </summary>
        private sealed class writeInfoInvoker : SynchronCallInvoker, Invoker
        {
            BathServerRPC owner;
            internal writeInfoInvoker(BathServerRPC owner) { this.owner = owner; }
            public void invoke(ExtractBuffer _input, BuildBuffer output)
            {
                int board = _input.readInt16();
                String info = _input.readString();
                owner.writeInfo(board, info);
            }
        }

        /// <summary>
        /// Same decode-call-append sequence as readInfoInvoker, dispatched to readType.
        /// </summary>
        private sealed class readTypeInvoker : SynchronCallInvoker, Invoker
        {
            BathServerRPC owner;
            internal readTypeInvoker(BathServerRPC owner) { this.owner = owner; }
            public void invoke(ExtractBuffer _input, BuildBuffer output)
            {
                int board = _input.readInt16();
                String _return = owner.readType(board);
                output.appendString(_return);
            }
        }

        /// <summary>
        /// Mirrors writeInfoInvoker: an int16 and then a string, with nothing appended to the
        /// reply.
        /// </summary>
        private sealed class writeTypeInvoker : SynchronCallInvoker, Invoker
        {
            BathServerRPC owner;
            internal writeTypeInvoker(BathServerRPC owner) { this.owner = owner; }
            public void invoke(ExtractBuffer _input, BuildBuffer output)
            {
                int board = _input.readInt16();
                String info = _input.readString();
                owner.writeType(board, info);
            }
        }

        /// <summary>
        /// Reads nothing from _input, because readInternalData is registered with an empty
        /// parameter list, and appends only the returned string.
        /// </summary>
        private sealed class readInternalDataInvoker : SynchronCallInvoker, Invoker
        {
            BathServerRPC owner;
            internal readInternalDataInvoker(BathServerRPC owner) { this.owner = owner; }
            public void invoke(ExtractBuffer _input, BuildBuffer output)
            {
                String _return = owner.readInternalData();
                output.appendString(_return);
            }
        }

        /// <summary>
        /// Asynchronous invoker: it has no output buffer, so nothing goes back to the caller. The
        /// string is decoded before the boolean.
        /// </summary>
        private sealed class setReportEnableInvoker : AsynchronCallInvoker, Invoker
        {
            BathServerRPC owner;
            internal setReportEnableInvoker(BathServerRPC owner) { this.owner = owner; }
            public void invoke(ExtractBuffer _input)
            {
                String name = _input.readString();
                bool enable = _input.readBoolean();
                owner.setReportEnable(name, enable);
            }
        }

        /// <summary>
        /// Performs eleven reads: the int16 start index and then ten floats, data0 first. All ten
        /// are forwarded, even if a caller meant to set fewer entries.
        /// </summary>
        private sealed class setLumpEntriesFloatInvoker : AsynchronCallInvoker, Invoker
        {
            BathServerRPC owner;
            internal setLumpEntriesFloatInvoker(BathServerRPC owner) { this.owner = owner; }
            public void invoke(ExtractBuffer _input)
            {
                int startIndex = _input.readInt16();
                float data0 = _input.readFloat();
                float data1 = _input.readFloat();
                float data2 = _input.readFloat();
                float data3 = _input.readFloat();
                float data4 = _input.readFloat();
                float data5 = _input.readFloat();
                float data6 = _input.readFloat();
                float data7 = _input.readFloat();
                float data8 = _input.readFloat();
                float data9 = _input.readFloat();
                owner.setLumpEntriesFloat(startIndex, data0, data1, data2, data3, data4, data5, data6, data7, data8, data9);
            }
        }

        /// <summary>
        /// Same layout as the float variant, with readInt32 for each of the ten data slots.
        /// </summary>
        private sealed class setLumpEntriesInt32Invoker : AsynchronCallInvoker, Invoker
        {
            BathServerRPC owner;
            internal setLumpEntriesInt32Invoker(BathServerRPC owner) { this.owner = owner; }
            public void invoke(ExtractBuffer _input)
            {
                int startIndex = _input.readInt16();
                int data0 = _input.readInt32();
                int data1 = _input.readInt32();
                int data2 = _input.readInt32();
                int data3 = _input.readInt32();
                int data4 = _input.readInt32();
                int data5 = _input.readInt32();
                int data6 = _input.readInt32();
                int data7 = _input.readInt32();
                int data8 = _input.readInt32();
                int data9 = _input.readInt32();
                owner.setLumpEntriesInt32(startIndex, data0, data1, data2, data3, data4, data5, data6, data7, data8, data9);
            }
        }

        /// <summary>
        /// Every one of the eleven values, including the data, is decoded with readInt16 and
        /// widened into an int for the override.
        /// </summary>
        private sealed class setLumpEntriesInt16Invoker : AsynchronCallInvoker, Invoker
        {
            BathServerRPC owner;
            internal setLumpEntriesInt16Invoker(BathServerRPC owner) { this.owner = owner; }
            public void invoke(ExtractBuffer _input)
            {
                int startIndex = _input.readInt16();
                int data0 = _input.readInt16();
                int data1 = _input.readInt16();
                int data2 = _input.readInt16();
                int data3 = _input.readInt16();
                int data4 = _input.readInt16();
                int data5 = _input.readInt16();
                int data6 = _input.readInt16();
                int data7 = _input.readInt16();
                int data8 = _input.readInt16();
                int data9 = _input.readInt16();
                owner.setLumpEntriesInt16(startIndex, data0, data1, data2, data3, data4, data5, data6, data7, data8, data9);
            }
        }

        /// <summary>
        /// Decodes a single boolean and forwards it.
        /// </summary>
        private sealed class setOutputInhibitInvoker : AsynchronCallInvoker, Invoker
        {
            BathServerRPC owner;
            internal setOutputInhibitInvoker(BathServerRPC owner) { this.owner = owner; }
            public void invoke(ExtractBuffer _input)
            {
                bool inhibit = _input.readBoolean();
                owner.setOutputInhibit(inhibit);
            }
        }

        /// <summary>
        /// Reads nothing from _input; the call itself is the whole message.
        /// </summary>
        private sealed class resetRestartConditionInvoker : AsynchronCallInvoker, Invoker
        {
            BathServerRPC owner;
            internal resetRestartConditionInvoker(BathServerRPC owner) { this.owner = owner; }
            public void invoke(ExtractBuffer _input)
            {
                owner.resetRestartCondition();
            }
        }

        /// <summary>
        /// Four int16 reads, in the order the descriptors declare them.
        /// </summary>
        private sealed class setRegulationPostConvolutionInvoker : AsynchronCallInvoker, Invoker
        {
            BathServerRPC owner;
            internal setRegulationPostConvolutionInvoker(BathServerRPC owner) { this.owner = owner; }
            public void invoke(ExtractBuffer _input)
            {
                int fixdecShift = _input.readInt16();
                int convolutionLength = _input.readInt16();
                int nonReducedHistory = _input.readInt16();
                int reductionHalfCount = _input.readInt16();
                owner.setRegulationPostConvolution(fixdecShift, convolutionLength, nonReducedHistory, reductionHalfCount);
            }
        }

        /// <summary>
        /// Decodes one double and forwards it to setRegulationPostTarget.
        /// </summary>
        private sealed class setRegulationPostTargetInvoker : AsynchronCallInvoker, Invoker
        {
            BathServerRPC owner;
            internal setRegulationPostTargetInvoker(BathServerRPC owner) { this.owner = owner; }
            public void invoke(ExtractBuffer _input)
            {
                double postDetectorTargetOffset = _input.readDouble();
                owner.setRegulationPostTarget(postDetectorTargetOffset);
            }
        }

        /// <summary>
        /// Decodes the same single double as setRegulationPostTargetInvoker but forwards it to
        /// slipRegulationPostTarget.
        /// </summary>
        private sealed class slipRegulationPostTargetInvoker : AsynchronCallInvoker, Invoker
        {
            BathServerRPC owner;
            internal slipRegulationPostTargetInvoker(BathServerRPC owner) { this.owner = owner; }
            public void invoke(ExtractBuffer _input)
            {
                double postDetectorTargetOffset = _input.readDouble();
                owner.slipRegulationPostTarget(postDetectorTargetOffset);
            }
        }

        /// <summary>
        /// Three floats and then the resetIntegral boolean; reading the boolean earlier would
        /// misalign it with the floats.
        /// </summary>
        private sealed class setRegulationPostPIDInvoker : AsynchronCallInvoker, Invoker
        {
            BathServerRPC owner;
            internal setRegulationPostPIDInvoker(BathServerRPC owner) { this.owner = owner; }
            public void invoke(ExtractBuffer _input)
            {
                float p = _input.readFloat();
                float i = _input.readFloat();
                float d = _input.readFloat();
                bool resetIntegral = _input.readBoolean();
                owner.setRegulationPostPID(p, i, d, resetIntegral);
            }
        }

        /// <summary>
        /// A single boolean, forwarded to setPostRegulatorIntegralClamping.
        /// </summary>
        private sealed class setPostRegulatorIntegralClampingInvoker : AsynchronCallInvoker, Invoker
        {
            BathServerRPC owner;
            internal setPostRegulatorIntegralClampingInvoker(BathServerRPC owner) { this.owner = owner; }
            public void invoke(ExtractBuffer _input)
            {
                bool enable = _input.readBoolean();
                owner.setPostRegulatorIntegralClamping(enable);
            }
        }

        /// <summary>
        /// One float, the DA offset.
        /// </summary>
        private sealed class setRegulationOffsetInvoker : AsynchronCallInvoker, Invoker
        {
            BathServerRPC owner;
            internal setRegulationOffsetInvoker(BathServerRPC owner) { this.owner = owner; }
            public void invoke(ExtractBuffer _input)
            {
                float daOffset = _input.readFloat();
                owner.setRegulationOffset(daOffset);
            }
        }

        /// <summary>
        /// One float, the override output; disableRegulationOverrideInvoker is the matching call
        /// with no payload.
        /// </summary>
        private sealed class setRegulationOverrideInvoker : AsynchronCallInvoker, Invoker
        {
            BathServerRPC owner;
            internal setRegulationOverrideInvoker(BathServerRPC owner) { this.owner = owner; }
            public void invoke(ExtractBuffer _input)
            {
                float daOutput = _input.readFloat();
                owner.setRegulationOverride(daOutput);
            }
        }

        /// <summary>
        /// Has no arguments to decode.
        /// </summary>
        private sealed class disableRegulationOverrideInvoker : AsynchronCallInvoker, Invoker
        {
            BathServerRPC owner;
            internal disableRegulationOverrideInvoker(BathServerRPC owner) { this.owner = owner; }
            public void invoke(ExtractBuffer _input)
            {
                owner.disableRegulationOverride();
            }
        }

        /// <summary>
        /// Two floats, with daOutput read before duration.
        /// </summary>
        private sealed class addRegulationPulseInvoker : AsynchronCallInvoker, Invoker
        {
            BathServerRPC owner;
            internal addRegulationPulseInvoker(BathServerRPC owner) { this.owner = owner; }
            public void invoke(ExtractBuffer _input)
            {
                float daOutput = _input.readFloat();
                float duration = _input.readFloat();
                owner.addRegulationPulse(daOutput, duration);
            }
        }

        /// <summary>
        /// A single boolean, forwarded to enableRtDynamicsCalibration.
        /// </summary>
        private sealed class enableRtDynamicsCalibrationInvoker : AsynchronCallInvoker, Invoker
        {
            BathServerRPC owner;
            internal enableRtDynamicsCalibrationInvoker(BathServerRPC owner) { this.owner = owner; }
            public void invoke(ExtractBuffer _input)
            {
                bool enable = _input.readBoolean();
                owner.enableRtDynamicsCalibration(enable);
            }
        }

        /// <summary>
        /// A single boolean, forwarded to enableFineHeaterRegulation.
        /// </summary>
        private sealed class enableFineHeaterRegulationInvoker : AsynchronCallInvoker, Invoker
        {
            BathServerRPC owner;
            internal enableFineHeaterRegulationInvoker(BathServerRPC owner) { this.owner = owner; }
            public void invoke(ExtractBuffer _input)
            {
                bool enable = _input.readBoolean();
                owner.enableFineHeaterRegulation(enable);
            }
        }

        /// <summary>
        /// Decodes a float, the width declared by "float da".
        /// </summary>
        private sealed class setFineHeaterDAInvoker : AsynchronCallInvoker, Invoker
        {
            BathServerRPC owner;
            internal setFineHeaterDAInvoker(BathServerRPC owner) { this.owner = owner; }
            public void invoke(ExtractBuffer _input)
            {
                float da = _input.readFloat();
                owner.setFineHeaterDA(da);
            }
        }

        /// <summary>
        /// Decodes one float upper limit and forwards it.
        /// </summary>
        private sealed class setFineHeaterMaxDAInvoker : AsynchronCallInvoker, Invoker
        {
            BathServerRPC owner;
            internal setFineHeaterMaxDAInvoker(BathServerRPC owner) { this.owner = owner; }
            public void invoke(ExtractBuffer _input)
            {
                float maxDA = _input.readFloat();
                owner.setFineHeaterMaxDA(maxDA);
            }
        }

        /// <summary>
        /// One float value, forwarded to setAdditionalHeaterDA.
        /// </summary>
        private sealed class setAdditionalHeaterDAInvoker : AsynchronCallInvoker, Invoker
        {
            BathServerRPC owner;
            internal setAdditionalHeaterDAInvoker(BathServerRPC owner) { this.owner = owner; }
            public void invoke(ExtractBuffer _input)
            {
                float da = _input.readFloat();
                owner.setAdditionalHeaterDA(da);
            }
        }

        /// <summary>
        /// A single boolean, forwarded to setTimeSlotSharingEnabled.
        /// </summary>
        private sealed class setTimeSlotSharingEnabledInvoker : AsynchronCallInvoker, Invoker
        {
            BathServerRPC owner;
            internal setTimeSlotSharingEnabledInvoker(BathServerRPC owner) { this.owner = owner; }
            public void invoke(ExtractBuffer _input)
            {
                bool enabled = _input.readBoolean();
                owner.setTimeSlotSharingEnabled(enabled);
            }
        }

        /// <summary>
        /// A boolean followed by two doubles, gain before adOffset; the registration that routes
        /// here carries the true final flag.
        /// </summary>
        private sealed class setPostDetectorRtGainInvoker : AsynchronCallInvoker, Invoker
        {
            BathServerRPC owner;
            internal setPostDetectorRtGainInvoker(BathServerRPC owner) { this.owner = owner; }
            public void invoke(ExtractBuffer _input)
            {
                bool hi = _input.readBoolean();
                double gain = _input.readDouble();
                double adOffset = _input.readDouble();
                owner.setPostDetectorRtGain(hi, gain, adOffset);
            }
        }

        /// <summary>
        /// A single boolean, forwarded to setOilflowPump.
        /// </summary>
        private sealed class setOilflowPumpInvoker : AsynchronCallInvoker, Invoker
        {
			BathServerRPC owner;
            internal setOilflowPumpInvoker(BathServerRPC owner) { this.owner = owner; }
            public void invoke(ExtractBuffer _input)
            {
                bool on = _input.readBoolean();
                owner.setOilflowPump(on);
            }
        }

        /// <summary>
        /// Two int16 reads, with output first and then maxCount.
        /// </summary>
        private sealed class setOverflowPWMInvoker : AsynchronCallInvoker, Invoker
        {
			BathServerRPC owner;
            internal setOverflowPWMInvoker(BathServerRPC owner) { this.owner = owner; }
            public void invoke(ExtractBuffer _input)
            {
                int output = _input.readInt16();
                int maxCount = _input.readInt16();
                owner.setOverflowPWM(output, maxCount);
            }
        }

        /// <summary>
        /// One int16 read, so the duration is limited to −32768..32767.
        /// </summary>
        private sealed class addOverflowSquirtInvoker : AsynchronCallInvoker, Invoker
        {
			BathServerRPC owner;
            internal addOverflowSquirtInvoker(BathServerRPC owner) { this.owner = owner; }
            public void invoke(ExtractBuffer _input)
            {
                int milliseconds = _input.readInt16();
                owner.addOverflowSquirt(milliseconds);
            }
        }

        /// <summary>
        /// A float and then a boolean, in the order the descriptors declare them.
        /// </summary>
        private sealed class setPeltierCoolerInvoker : AsynchronCallInvoker, Invoker
        {
			BathServerRPC owner;
            internal setPeltierCoolerInvoker(BathServerRPC owner) { this.owner = owner; }
            public void invoke(ExtractBuffer _input)
            {
                float da = _input.readFloat();
                bool relayState = _input.readBoolean();
                owner.setPeltierCooler(da, relayState);
            }
        }

        /// <summary>
        /// One float value, forwarded to setPeltierCoolerFan.
        /// </summary>
        private sealed class setPeltierCoolerFanInvoker : AsynchronCallInvoker, Invoker
        {
			BathServerRPC owner;
            internal setPeltierCoolerFanInvoker(BathServerRPC owner) { this.owner = owner; }
            public void invoke(ExtractBuffer _input)
            {
                float da = _input.readFloat();
                owner.setPeltierCoolerFan(da);
            }
        }

        /// <summary>
        /// One int16 index, forwarded to setPlatinumCurrent.
        /// </summary>
        private sealed class setPlatinumCurrentInvoker : AsynchronCallInvoker, Invoker
        {
			BathServerRPC owner;
            internal setPlatinumCurrentInvoker(BathServerRPC owner) { this.owner = owner; }
            public void invoke(ExtractBuffer _input)
            {
                int index = _input.readInt16();
                owner.setPlatinumCurrent(index);
            }
        }

		/// <summary>
		/// The mask is decoded with readInt16 to match its "int16 mask" descriptor.
		/// </summary>
		private sealed class SetPtSlaveAdMaskInvoker : AsynchronCallInvoker, Invoker
		{
			BathServerRPC owner;
			internal SetPtSlaveAdMaskInvoker(BathServerRPC owner) { this.owner = owner; }
			public void invoke(ExtractBuffer _input)
			{
				int mask = _input.readInt16();
				owner.SetPtSlaveAdMask(mask);
			}
		}

		/// <summary>
		/// A single boolean, forwarded to enableInternalBoxNtcRegulator.
		/// </summary>
		private sealed class enableInternalBoxNtcRegulatorInvoker : AsynchronCallInvoker, Invoker
		{
			BathServerRPC owner;
			internal enableInternalBoxNtcRegulatorInvoker(BathServerRPC owner) { this.owner = owner; }
			public void invoke(ExtractBuffer _input)
			{
				bool enable = _input.readBoolean();
				owner.enableInternalBoxNtcRegulator(enable);
			}
		}

		/// <summary>
		/// Exactly three floats and no boolean, unlike the post-regulator PID invoker.
		/// </summary>
		private sealed class setBoxNtcRegulatorPIDInvoker : AsynchronCallInvoker, Invoker
		{
			BathServerRPC owner;
			internal setBoxNtcRegulatorPIDInvoker(BathServerRPC owner) { this.owner = owner; }
			public void invoke(ExtractBuffer _input)
			{
				float p = _input.readFloat();
				float i = _input.readFloat();
				float d = _input.readFloat();
				owner.setBoxNtcRegulatorPID(p, i, d);
			}
		}

		/// <summary>
		/// A single boolean, forwarded to setPumpSpeedLow.
		/// </summary>
		private sealed class setPumpSpeedLowInvoker : AsynchronCallInvoker, Invoker
        {
            BathServerRPC owner;
            internal setPumpSpeedLowInvoker(BathServerRPC owner) { this.owner = owner; }
            public void invoke(ExtractBuffer _input)
            {
                bool lo = _input.readBoolean();
                owner.setPumpSpeedLow(lo);
            }
        }

        /// <summary>
        /// A single boolean, forwarded to setVacuumPumpActive.
        /// </summary>
        private sealed class setVacuumPumpActiveInvoker : AsynchronCallInvoker, Invoker
        {
            BathServerRPC owner;
            internal setVacuumPumpActiveInvoker(BathServerRPC owner) { this.owner = owner; }
            public void invoke(ExtractBuffer _input)
            {
                bool active = _input.readBoolean();
                owner.setVacuumPumpActive(active);
            }
        }

        /// <summary>
        /// Two doubles, with the minimum read before the maximum.
        /// </summary>
        private sealed class setAdPtRangeInvoker : AsynchronCallInvoker, Invoker
        {
            BathServerRPC owner;
            internal setAdPtRangeInvoker(BathServerRPC owner) { this.owner = owner; }
            public void invoke(ExtractBuffer _input)
            {
                double adPtMin = _input.readDouble();
                double adPtMax = _input.readDouble();
                owner.setAdPtRange(adPtMin, adPtMax);
            }
        }
		
		/// <summary>
		/// One int16 count, forwarded to setNumPtRangeRestarts.
		/// </summary>
		private sealed class setNumPtRangeRestartsInvoker : AsynchronCallInvoker, Invoker
        {
            BathServerRPC owner;
            internal setNumPtRangeRestartsInvoker(BathServerRPC owner) { this.owner = owner; }
            public void invoke(ExtractBuffer _input)
            {
                int numRestarts = _input.readInt16();
                owner.setNumPtRangeRestarts(numRestarts);
            }
        }

        /// <summary>
        /// The local name differs from the registered "double da", but decoding depends only on
        /// position and type, so one double is read and forwarded.
        /// </summary>
        private sealed class setPostDetectorOffsetCompensationInvoker : AsynchronCallInvoker, Invoker
        {
            BathServerRPC owner;
            internal setPostDetectorOffsetCompensationInvoker(BathServerRPC owner) { this.owner = owner; }
            public void invoke(ExtractBuffer _input)
            {
                double postDetectorTemperatureOffset = _input.readDouble();
                owner.setPostDetectorOffsetCompensation(postDetectorTemperatureOffset);
            }
        }

        /// <summary>
        /// Reads nothing and only calls the override.
        /// </summary>
        private sealed class disablePostDetectorOffsetCompensationInvoker : AsynchronCallInvoker, Invoker
        {
            BathServerRPC owner;
            internal disablePostDetectorOffsetCompensationInvoker(BathServerRPC owner) { this.owner = owner; }
            public void invoke(ExtractBuffer _input)
            {
                owner.disablePostDetectorOffsetCompensation();
            }
        }

        /// <summary>
        /// Uses readUInt16 to match the "uint16 input" descriptor, so the forwarded int is never
        /// negative.
        /// </summary>
        private sealed class setPostDetectorAltInputMultiplexerInvoker : AsynchronCallInvoker, Invoker
        {
            BathServerRPC owner;
            internal setPostDetectorAltInputMultiplexerInvoker(BathServerRPC owner) { this.owner = owner; }
            public void invoke(ExtractBuffer _input)
            {
                int input = _input.readUInt16();
                owner.setPostDetectorAltInputMultiplexer(input);
            }
        }

        /// <summary>
        /// Also decoded as uint16, following its "uint16 bitmux" descriptor.
        /// </summary>
        private sealed class dbgSetPostDetectorBitMuxInvoker : AsynchronCallInvoker, Invoker
        {
			BathServerRPC owner;
            internal dbgSetPostDetectorBitMuxInvoker(BathServerRPC owner) { this.owner = owner; }
            public void invoke(ExtractBuffer _input)
            {
                int bitmux = _input.readUInt16();
                owner.dbgSetPostDetectorBitMux(bitmux);
            }
        }

        /// <summary>
        /// A single boolean, forwarded to dbgSetExternalHeater.
        /// </summary>
        private sealed class dbgSetExternalHeaterInvoker : AsynchronCallInvoker, Invoker
        {
			BathServerRPC owner;
            internal dbgSetExternalHeaterInvoker(BathServerRPC owner) { this.owner = owner; }
            public void invoke(ExtractBuffer _input)
            {
                bool on = _input.readBoolean();
                owner.dbgSetExternalHeater(on);
            }
        }

        /// <summary>
        /// One float, forwarded to dbgSetBoxHeater.
        /// </summary>
        private sealed class dbgSetBoxHeaterInvoker : AsynchronCallInvoker, Invoker
        {
			BathServerRPC owner;
            internal dbgSetBoxHeaterInvoker(BathServerRPC owner) { this.owner = owner; }
            public void invoke(ExtractBuffer _input)
            {
                float da = _input.readFloat();
                owner.dbgSetBoxHeater(da);
            }
        }

        /// <summary>
        /// Synchronous debug invoker: one int16 length in, and the owner's string appended to the
        /// reply.
        /// </summary>
        private sealed class dbgPeekComRcvBufferInvoker : SynchronCallInvoker, Invoker
        {
            BathServerRPC owner;
            internal dbgPeekComRcvBufferInvoker(BathServerRPC owner) { this.owner = owner; }
            public void invoke(ExtractBuffer _input, BuildBuffer output)
            {
                int length = _input.readInt16();
                String _return = owner.dbgPeekComRcvBuffer(length);
                output.appendString(_return);
            }
        }

        /// <summary>
        /// A single boolean; since this invoker has no output buffer, the caller gets no reply.
        /// </summary>
        private sealed class dbgShutDownInvoker : AsynchronCallInvoker, Invoker
        {
            BathServerRPC owner;
            internal dbgShutDownInvoker(BathServerRPC owner) { this.owner = owner; }
            public void invoke(ExtractBuffer _input)
            {
                bool restart = _input.readBoolean();
                owner.dbgShutDown(restart);
            }
        }

		/// <summary>
		/// A single boolean fullReset, forwarded to ResetRTAD.
		/// </summary>
		private sealed class ResetRTADInvoker : AsynchronCallInvoker, Invoker
		{
			BathServerRPC owner;
			internal ResetRTADInvoker(BathServerRPC owner) { this.owner = owner; }
			public void invoke(ExtractBuffer _input)
			{
				bool fullReset = _input.readBoolean();
				owner.ResetRTAD(fullReset);
			}
		}

		/// <summary>
		/// The same one-boolean payload as ResetRTADInvoker, forwarded to ResetPtAD.
		/// </summary>
		private sealed class ResetPtADInvoker : AsynchronCallInvoker, Invoker
		{
			BathServerRPC owner;
			internal ResetPtADInvoker(BathServerRPC owner) { this.owner = owner; }
			public void invoke(ExtractBuffer _input)
			{
				bool fullReset = _input.readBoolean();
				owner.ResetPtAD(fullReset);
			}
		}

		/// <summary>
		/// Three int16 reads in board, ic, reg order, then the int32 result is appended to the
		/// reply.
		/// </summary>
		private sealed class GetADRegisterInvoker : SynchronCallInvoker, Invoker
		{
			BathServerRPC owner;
			internal GetADRegisterInvoker(BathServerRPC owner) { this.owner = owner; }
			public void invoke(ExtractBuffer _input, BuildBuffer output)
			{
				int board = _input.readInt16();
				int ic = _input.readInt16();
				int reg = _input.readInt16();
				int _return = owner.GetADRegister(board, ic, reg);
				output.appendInt32(_return);
			}
		}

		/// <summary>
		/// The three int16 address values and then an int32 value; no reply is produced.
		/// </summary>
		private sealed class SetADRegisterInvoker : AsynchronCallInvoker, Invoker
		{
			BathServerRPC owner;
			internal SetADRegisterInvoker(BathServerRPC owner) { this.owner = owner; }
			public void invoke(ExtractBuffer _input)
			{
				int board = _input.readInt16();
				int ic = _input.readInt16();
				int reg = _input.readInt16();
				int val = _input.readInt32();
				owner.SetADRegister(board, ic, reg, val);
			}
		}

		/// <summary>
		/// One int16 identifier in, and an int32 state appended to the reply.
		/// </summary>
		private sealed class GetADFailureStateInvoker : SynchronCallInvoker, Invoker
		{
			BathServerRPC owner;
			internal GetADFailureStateInvoker(BathServerRPC owner) { this.owner = owner; }
			public void invoke(ExtractBuffer _input, BuildBuffer output)
			{
				int idAd = _input.readInt16();
				int _return = owner.GetADFailureState(idAd);
				output.appendInt32(_return);
			}
		}

		/// <summary>
		/// Same shape as GetADFailureStateInvoker, forwarded to GetDbgRegister.
		/// </summary>
		private sealed class GetDbgRegisterInvoker : SynchronCallInvoker, Invoker
		{
			BathServerRPC owner;
			internal GetDbgRegisterInvoker(BathServerRPC owner) { this.owner = owner; }
			public void invoke(ExtractBuffer _input, BuildBuffer output)
			{
				int idRegister = _input.readInt16();
				int _return = owner.GetDbgRegister(idRegister);
				output.appendInt32(_return);
			}
		}

		/// <summary>
		/// Four readUInt16 calls, then a double and a boolean, matching the six descriptors
		/// registered for setPtAutoCalibration.
		/// </summary>
		private sealed class setPtAutoCalibrationInvoker : AsynchronCallInvoker, Invoker
		{
			BathServerRPC owner;
			internal setPtAutoCalibrationInvoker(BathServerRPC owner) { this.owner = owner; }
			public void invoke(ExtractBuffer _input)
			{
				int nPTReports = _input.readUInt16();
				int nPTSamples = _input.readUInt16();
				int nRefSamples = _input.readUInt16();
				int switchDelay = _input.readUInt16();
				double ratio = _input.readDouble();
				bool polynom = _input.readBoolean();
				owner.setPtAutoCalibration(nPTReports, nPTSamples, nRefSamples, switchDelay, ratio, polynom);
			}
		}

		/// <summary>
		/// Two int16 reads; the registered descriptor name "_filterWindowWidth" has no effect on
		/// decoding.
		/// </summary>
		private sealed class SetSlavePtMultiplexConfigInvoker : AsynchronCallInvoker, Invoker
		{
			BathServerRPC owner;
			internal SetSlavePtMultiplexConfigInvoker(BathServerRPC owner) { this.owner = owner; }
			public void invoke(ExtractBuffer _input)
			{
				int filterWindowWidth = _input.readInt16();
				int switchDelay = _input.readInt16();
				owner.SetSlavePtMultiplexConfig(filterWindowWidth, switchDelay);
			}
		}

		/// <summary>
		/// A single boolean, routed here by a registration that carries the true final flag.
		/// </summary>
		private sealed class setPtMultiplexEnableInvoker : AsynchronCallInvoker, Invoker
		{
			BathServerRPC owner;
			internal setPtMultiplexEnableInvoker(BathServerRPC owner) { this.owner = owner; }
			public void invoke(ExtractBuffer _input)
			{
				bool enable = _input.readBoolean();
				owner.setPtMultiplexEnable(enable);
			}
		}
	}
}
