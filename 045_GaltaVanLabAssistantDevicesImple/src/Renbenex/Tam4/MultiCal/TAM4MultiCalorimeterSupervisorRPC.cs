/*
 * Acts as the client-side proxy for a remote multi-calorimeter supervisor, built on the RPC client
 * base. The constructor passes the socket receiver and RPC description to the base, then registers
 * each remote function by name and wire signature, keeping the returned index in a field that the
 * matching outgoing method hands back to the base when it sends. Outgoing methods pack their
 * arguments into a pooled build buffer in signature order; synchronous ones also take a pooled
 * extract buffer and parse one result from it, while asynchronous ones return without reading a
 * reply. Incoming event calls are registered as local functions whose invoker objects unpack the
 * arguments and forward them to every listener in the current listener array.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal {
    /// <summary>
    /// The class's state is the index table filled by registerFunctions and the listener array. The
    /// index fields start at 0 and are set only in registerFunctions, which the constructor calls,
    /// so every outgoing method relies on construction having finished.
    /// </summary>
    public sealed class TAM4MultiCalorimeterSupervisorRPC: GaltaVan.LabAssistant.Devices.Com.Rpc.RPCClient {
        /// <summary>
        /// Each index field holds the number that base.addFunction returned for one remote
        /// function. The outgoing method of the same name passes it to sendSynchronFunc or
        /// sendAsynchronCall to say which function is called. Nothing writes these fields after
        /// registerFunctions.
        /// </summary>
        private int indexreadCalorimeterInfo;
        private int indexwriteCalorimeterInfo;
        private int indexStartFullHeaterCalibration;
        private int indexAbortHeaterCalibration;
        private int indexstartTemperatureDynamicsCalibration;
        private int indexstopTemperatureDynamicsCalibration;
        private int indexstartGainCalibration;
        private int indexstopGainCalibration;
        private int indexStartStaticCalibration;
        private int indexStopStaticCalibration;
        private int indexGetIdDevice;
        private int indexReverseLookupCalorimeter;
        private int indexLookupCalorimeter;
        private int indexGetCalorimeterEnabled;
        private int indexGetEnabled;
        private int indexAssignCalorimeter;
        private int indexSwapCalorimeters;
        private int indexSetCalorimeterEnabled;
        private int indexsetMeasurementType;
        private int indexsetFeedbackCounterPower;
        private int indexsetDAData;
        private int indexsetCalorimeterFlip;
        private int indexsetupInputAmplifier;
        private int indexselectAdInput;
        private int indexsetOffset;
        private int indexdefineGain;
        private int indexsetFilter;
        private int indexgetHeaterOutput;
        private int indexuploadCalibrationDataToFlash;
        private int indexdownloadCalibrationDataFromFlash;
        /// <summary>
        /// The array is replaced, never changed in place: addListener and removeListener build a
        /// new array under lock(this) and swap the reference in. Invokers loop over it with
        /// foreach, so they keep iterating the array they started with. It starts empty, so an
        /// event that arrives before any listener is added is read and then goes nowhere.
        /// </summary>
        private TAM4MultiCalorimeterSupervisorListener[] listeners = new TAM4MultiCalorimeterSupervisorListener[0];
        /// <summary>
        /// C# runs the base constructor first, so registerFunctions runs against an initialised
        /// base; until it returns, every index field is still 0.
        /// </summary>
        public TAM4MultiCalorimeterSupervisorRPC(GaltaVan.Com.Socket.ReceiverSocket receiver, GaltaVan.LabAssistant.Devices.Com.Rpc.ExtensiveRPCInfo rpcInfo)
                : base(receiver, rpcInfo) {
            registerFunctions();
        }
        /// <summary>
        /// Copies the current array into one a slot longer and puts the new listener last, so
        /// listeners are notified in the order they were added. There is no duplicate or null
        /// check: a listener added twice is called twice for each event, and a null entry makes the
        /// next event's foreach call throw NullReferenceException.
        /// </summary>
        public void addListener(TAM4MultiCalorimeterSupervisorListener listener) {
            TAM4MultiCalorimeterSupervisorListener[] tmp;
            int i;
            // Both add and remove lock on this, so two concurrent changes cannot each copy the
            // same old array and lose one of the updates.
            lock(this) {
                tmp = new TAM4MultiCalorimeterSupervisorListener[listeners.Length + 1];
                for(i = 0; i < listeners.Length; i++) {
                    tmp[i] = listeners[i];
                }
                tmp[listeners.Length] = listener;
                listeners = tmp;
            }
        }
        /// <summary>
        /// Removes every entry that is the same reference as the argument, not only the first.
        /// Example: with [A, B, A], removing A keeps only B, so pos ends at 1 and the new array has
        /// length 1. Removing a listener that is not present yields a copy of the same length.
        /// </summary>
        public void removeListener(TAM4MultiCalorimeterSupervisorListener listener) {
            int i;
            int pos;
            TAM4MultiCalorimeterSupervisorListener[] tmp;
            lock(this) {
                pos = 0;
                // kept is sized for the case where nothing matches; the copy below trims it to pos
                // entries.
                TAM4MultiCalorimeterSupervisorListener[] kept = new TAM4MultiCalorimeterSupervisorListener[listeners.Length];
                for(i = 0; i < listeners.Length; i++) {
                    // Compacts the kept entries to the front of a new array. pos ends up as
                    // the count of entries that remain.
                    if(listeners[i] != (listener)) kept[pos++] = listeners[i];
                }
                // Trimming to exactly pos entries keeps the array length equal to the listener
                // count, which addListener relies on when it appends at listeners.Length.
                tmp = new TAM4MultiCalorimeterSupervisorListener[pos];
                for(i = 0; i < pos; i++) {
                    tmp[i] = kept[i];
                }
                listeners = tmp;
            }
        }
        /// <summary>
        /// This is a synchronous call. The index goes out as int16, as the registration declares,
        /// so values are expected to fit from -32768 to 32767. sendSynchronFunc fills _input with
        /// the reply, and one string is read from it because the declared return type is TStr.
        /// </summary>
        public string readCalorimeterInfo(int indexCalorimeter) {
            GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
            _output.appendInt16(indexCalorimeter);
            GaltaVan.Com.ExtractBuffer _input = extractBufferPool.getExtractBufferSynchronized();
            base.sendSynchronFunc(indexreadCalorimeterInfo, _output, _input);
            // The build buffer goes back to the pool as soon as the send is done, before the reply
            // is parsed, since nothing reads it afterwards.
            buildBufferPool.returnObjectSynchronized(_output);
            // Any exception while reading the reply, for example from a short or malformed buffer,
            // is replaced by an RPCException with a fixed message. Callers therefore see one
            // exception type for a bad response, and the original exception is not attached as the
            // inner exception.
            try {
                string result = _input.readString();
                // The extract buffer is returned only after the value has been copied out of it,
                // so the result does not depend on a buffer the pool may hand to another call.
                extractBufferPool.returnObjectSynchronized(_input);
                return result;
            }
            catch(System.Exception) {
                throw new GaltaVan.LabAssistant.Devices.Com.Rpc.RPCException("Failed to parse response");
            }
        }
        /// <summary>
        /// sendAsynchronCall takes only the build buffer, so no reply is awaited and the remote
        /// outcome is not reported here. The int16 index is appended before the TStr info, matching
        /// the registration in registerFunctions.
        /// </summary>
        public void writeCalorimeterInfo(int indexCalorimeter, string info) {
            GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
            _output.appendInt16(indexCalorimeter);
            _output.appendString(info);
            base.sendAsynchronCall(indexwriteCalorimeterInfo, _output);
            buildBufferPool.returnObjectSynchronized(_output);
        }
        /// <summary>
        /// A call with no arguments still takes a buffer from the pool and sends it empty, because
        /// the remote signature lists no parameters.
        /// </summary>
        public void StartFullHeaterCalibration() {
            GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
            base.sendAsynchronCall(indexStartFullHeaterCalibration, _output);
            buildBufferPool.returnObjectSynchronized(_output);
        }
        /// <summary>
        /// The abort uses the same empty-buffer pattern and its own index, separate from the start
        /// call's.
        /// </summary>
        public void AbortHeaterCalibration() {
            GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
            base.sendAsynchronCall(indexAbortHeaterCalibration, _output);
            buildBufferPool.returnObjectSynchronized(_output);
        }
        /// <summary>
        /// Start and stop for temperature dynamics calibration are separate remote functions with
        /// their own indices, and neither sends a calorimeter index.
        /// </summary>
        public void startTemperatureDynamicsCalibration() {
            GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
            base.sendAsynchronCall(indexstartTemperatureDynamicsCalibration, _output);
            buildBufferPool.returnObjectSynchronized(_output);
        }
        public void stopTemperatureDynamicsCalibration() {
            GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
            base.sendAsynchronCall(indexstopTemperatureDynamicsCalibration, _output);
            buildBufferPool.returnObjectSynchronized(_output);
        }
        /// <summary>
        /// Sends the index as int16 and then the two flags as bool, bothSides before tweak. Both
        /// flags share a wire type, so swapping the two appends would swap their meaning on the
        /// remote side without any error.
        /// </summary>
        public void startGainCalibration(int indexCalorimeter, bool bothSides, bool tweak) {
            GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
            _output.appendInt16(indexCalorimeter);
            _output.appendBoolean(bothSides);
            _output.appendBoolean(tweak);
            base.sendAsynchronCall(indexstartGainCalibration, _output);
            buildBufferPool.returnObjectSynchronized(_output);
        }
        /// <summary>
        /// Sends only the single int16 index, the same shape as StopStaticCalibration and the two
        /// flash calls.
        /// </summary>
        public void stopGainCalibration(int indexCalorimeter) {
            GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
            _output.appendInt16(indexCalorimeter);
            base.sendAsynchronCall(indexstopGainCalibration, _output);
            buildBufferPool.returnObjectSynchronized(_output);
        }
        /// <summary>
        /// side goes out as int16 while power and duration go out as doubles. setDAData, by
        /// contrast, picks its side with a bool.
        /// </summary>
        public void StartStaticCalibration(int indexCalorimeter, int side, double power, double duration) {
            GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
            _output.appendInt16(indexCalorimeter);
            _output.appendInt16(side);
            _output.appendDouble(power);
            _output.appendDouble(duration);
            base.sendAsynchronCall(indexStartStaticCalibration, _output);
            buildBufferPool.returnObjectSynchronized(_output);
        }
        public void StopStaticCalibration(int indexCalorimeter) {
            GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
            _output.appendInt16(indexCalorimeter);
            base.sendAsynchronCall(indexStopStaticCalibration, _output);
            buildBufferPool.returnObjectSynchronized(_output);
        }
        /// <summary>
        /// The request is empty, but the build buffer is still acquired and passed so the base has
        /// a payload to send with the call index. The reply is read as one string.
        /// </summary>
        public string GetIdDevice() {
            GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
            GaltaVan.Com.ExtractBuffer _input = extractBufferPool.getExtractBufferSynchronized();
            base.sendSynchronFunc(indexGetIdDevice, _output, _input);
            buildBufferPool.returnObjectSynchronized(_output);
            try {
                string result = _input.readString();
                extractBufferPool.returnObjectSynchronized(_input);
                return result;
            }
            catch(System.Exception) {
                throw new GaltaVan.LabAssistant.Devices.Com.Rpc.RPCException("Failed to parse response");
            }
        }
        /// <summary>
        /// The reply is read with readInt32 because the registration declares an int32 result,
        /// wider than the int16 index sent out. The read width has to follow the declared return
        /// type.
        /// </summary>
        public int ReverseLookupCalorimeter(int indexCalorimeter) {
            GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
            _output.appendInt16(indexCalorimeter);
            GaltaVan.Com.ExtractBuffer _input = extractBufferPool.getExtractBufferSynchronized();
            base.sendSynchronFunc(indexReverseLookupCalorimeter, _output, _input);
            buildBufferPool.returnObjectSynchronized(_output);
            try {
                int result = _input.readInt32();
                extractBufferPool.returnObjectSynchronized(_input);
                return result;
            }
            catch(System.Exception) {
                throw new GaltaVan.LabAssistant.Devices.Com.Rpc.RPCException("Failed to parse response");
            }
        }
        /// <summary>
        /// Sends indexRPC and indexAd as two int16 values and reads an int16 reply, which the int
        /// return type widens. ReverseLookupCalorimeter, by contrast, sends one index and gets an
        /// int32 back.
        /// </summary>
        public int LookupCalorimeter(int indexRPC, int indexAd) {
            GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
            _output.appendInt16(indexRPC);
            _output.appendInt16(indexAd);
            GaltaVan.Com.ExtractBuffer _input = extractBufferPool.getExtractBufferSynchronized();
            base.sendSynchronFunc(indexLookupCalorimeter, _output, _input);
            buildBufferPool.returnObjectSynchronized(_output);
            try {
                int result = _input.readInt16();
                extractBufferPool.returnObjectSynchronized(_input);
                return result;
            }
            catch(System.Exception) {
                throw new GaltaVan.LabAssistant.Devices.Com.Rpc.RPCException("Failed to parse response");
            }
        }
        /// <summary>
        /// Reads one boolean reply for a single calorimeter index. GetEnabled below asks the same
        /// kind of question keyed by the indexRPC and indexAd pair.
        /// </summary>
        public bool GetCalorimeterEnabled(int indexCalorimeter) {
            GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
            _output.appendInt16(indexCalorimeter);
            GaltaVan.Com.ExtractBuffer _input = extractBufferPool.getExtractBufferSynchronized();
            base.sendSynchronFunc(indexGetCalorimeterEnabled, _output, _input);
            buildBufferPool.returnObjectSynchronized(_output);
            try {
                bool result = _input.readBoolean();
                extractBufferPool.returnObjectSynchronized(_input);
                return result;
            }
            catch(System.Exception) {
                throw new GaltaVan.LabAssistant.Devices.Com.Rpc.RPCException("Failed to parse response");
            }
        }
        /// <summary>
        /// The pair goes out in the order indexRPC then indexAd, the same order LookupCalorimeter
        /// uses.
        /// </summary>
        public bool GetEnabled(int indexRPC, int indexAd) {
            GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
            _output.appendInt16(indexRPC);
            _output.appendInt16(indexAd);
            GaltaVan.Com.ExtractBuffer _input = extractBufferPool.getExtractBufferSynchronized();
            base.sendSynchronFunc(indexGetEnabled, _output, _input);
            buildBufferPool.returnObjectSynchronized(_output);
            try {
                bool result = _input.readBoolean();
                extractBufferPool.returnObjectSynchronized(_input);
                return result;
            }
            catch(System.Exception) {
                throw new GaltaVan.LabAssistant.Devices.Com.Rpc.RPCException("Failed to parse response");
            }
        }
        /// <summary>
        /// Registered as synchronous with return type void, so it goes through sendSynchronFunc
        /// with an extract buffer, like the getters, yet nothing is read back. Arguments go out as
        /// board, ad, calorimeter, while the OnCalorimeterAssign event reports the same three
        /// values in the order calorimeter, board, ad.
        /// </summary>
        public void AssignCalorimeter(int indexBoard, int indexAd, int indexCalorimeter) {
            GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
            _output.appendInt16(indexBoard);
            _output.appendInt16(indexAd);
            _output.appendInt16(indexCalorimeter);
            GaltaVan.Com.ExtractBuffer _input = extractBufferPool.getExtractBufferSynchronized();
            base.sendSynchronFunc(indexAssignCalorimeter, _output, _input);
            buildBufferPool.returnObjectSynchronized(_output);
            // The extract buffer is returned straight away because no result is parsed, which is
            // also why there is no try block or RPCException wrapping here.
            extractBufferPool.returnObjectSynchronized(_input);
        }
        /// <summary>
        /// This is asynchronous, and the two indices go out in argument order as two int16 values.
        /// </summary>
        public void SwapCalorimeters(int indexCalorimeter1, int indexCalorimeter2) {
            GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
            _output.appendInt16(indexCalorimeter1);
            _output.appendInt16(indexCalorimeter2);
            base.sendAsynchronCall(indexSwapCalorimeters, _output);
            buildBufferPool.returnObjectSynchronized(_output);
        }
        /// <summary>
        /// Sends the index as int16 and the flag as bool and reads no reply. GetCalorimeterEnabled
        /// is the synchronous call that reads a flag back for an index.
        /// </summary>
        public void SetCalorimeterEnabled(int indexCalorimeter, bool enabled) {
            GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
            _output.appendInt16(indexCalorimeter);
            _output.appendBoolean(enabled);
            base.sendAsynchronCall(indexSetCalorimeterEnabled, _output);
            buildBufferPool.returnObjectSynchronized(_output);
        }
        /// <summary>
        /// measurementType is an int passed through as int16; it is not checked here and goes out
        /// as given.
        /// </summary>
        public void setMeasurementType(int indexCalorimeter, int measurementType) {
            GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
            _output.appendInt16(indexCalorimeter);
            _output.appendInt16(measurementType);
            base.sendAsynchronCall(indexsetMeasurementType, _output);
            buildBufferPool.returnObjectSynchronized(_output);
        }
        /// <summary>
        /// Sends the index as int16, then power as a 64-bit double; like every asynchronous call
        /// here, it reads no reply.
        /// </summary>
        public void setFeedbackCounterPower(int indexCalorimeter, double power) {
            GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
            _output.appendInt16(indexCalorimeter);
            _output.appendDouble(power);
            base.sendAsynchronCall(indexsetFeedbackCounterPower, _output);
            buildBufferPool.returnObjectSynchronized(_output);
        }
        /// <summary>
        /// Sends five fields in fixed order: the int16 index, bSide as bool, then resistance,
        /// daSpan and timeCalibration as doubles. The three doubles share a wire type, so their
        /// position is the only thing that tells the remote side which is which.
        /// </summary>
        public void setDAData(int indexCalorimeter, bool bSide, double resistance, double daSpan, double timeCalibration) {
            GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
            _output.appendInt16(indexCalorimeter);
            _output.appendBoolean(bSide);
            _output.appendDouble(resistance);
            _output.appendDouble(daSpan);
            _output.appendDouble(timeCalibration);
            base.sendAsynchronCall(indexsetDAData, _output);
            buildBufferPool.returnObjectSynchronized(_output);
        }
        /// <summary>
        /// The two flip flags are both bool and are told apart only by position, heater first and
        /// detector second.
        /// </summary>
        public void setCalorimeterFlip(int indexCalorimeter, bool isHeaterABFlipped, bool isDetectorABFlipped) {
            GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
            _output.appendInt16(indexCalorimeter);
            _output.appendBoolean(isHeaterABFlipped);
            _output.appendBoolean(isDetectorABFlipped);
            base.sendAsynchronCall(indexsetCalorimeterFlip, _output);
            buildBufferPool.returnObjectSynchronized(_output);
        }
        /// <summary>
        /// current and voltage are C# floats sent with appendFloat, matching the float entries in
        /// the registration. They are the only single-precision values this class sends.
        /// updateDataset follows them as a bool.
        /// </summary>
        public void setupInputAmplifier(int indexCalorimeter, float current, float voltage, bool updateDataset) {
            GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
            _output.appendInt16(indexCalorimeter);
            _output.appendFloat(current);
            _output.appendFloat(voltage);
            _output.appendBoolean(updateDataset);
            base.sendAsynchronCall(indexsetupInputAmplifier, _output);
            buildBufferPool.returnObjectSynchronized(_output);
        }
        /// <summary>
        /// input is an int sent as int16, after the calorimeter index.
        /// </summary>
        public void selectAdInput(int indexCalorimeter, int input) {
            GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
            _output.appendInt16(indexCalorimeter);
            _output.appendInt16(input);
            base.sendAsynchronCall(indexselectAdInput, _output);
            buildBufferPool.returnObjectSynchronized(_output);
        }
        /// <summary>
        /// relative is appended after the offset value as the third field, so both an absolute and
        /// a relative request have the same layout.
        /// </summary>
        public void setOffset(int indexCalorimeter, double offset, bool relative) {
            GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
            _output.appendInt16(indexCalorimeter);
            _output.appendDouble(offset);
            _output.appendBoolean(relative);
            base.sendAsynchronCall(indexsetOffset, _output);
            buildBufferPool.returnObjectSynchronized(_output);
        }
        /// <summary>
        /// measuredSignal precedes output on the wire, and both are doubles.
        /// </summary>
        public void defineGain(int indexCalorimeter, double measuredSignal, double output) {
            GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
            _output.appendInt16(indexCalorimeter);
            _output.appendDouble(measuredSignal);
            _output.appendDouble(output);
            base.sendAsynchronCall(indexdefineGain, _output);
            buildBufferPool.returnObjectSynchronized(_output);
        }
        /// <summary>
        /// Sends one double and no calorimeter index.
        /// </summary>
        public void setFilter(double timeConstant) {
            GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
            _output.appendDouble(timeConstant);
            base.sendAsynchronCall(indexsetFilter, _output);
            buildBufferPool.returnObjectSynchronized(_output);
        }
        /// <summary>
        /// mask is a 64-bit long sent with appendLong64, matching the "long" entry in the
        /// registration; it is the only 64-bit integer this class sends. The reply is parsed as a
        /// single double.
        /// </summary>
        public double getHeaterOutput(long mask) {
            GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
            _output.appendLong64(mask);
            GaltaVan.Com.ExtractBuffer _input = extractBufferPool.getExtractBufferSynchronized();
            base.sendSynchronFunc(indexgetHeaterOutput, _output, _input);
            buildBufferPool.returnObjectSynchronized(_output);
            try {
                double result = _input.readDouble();
                extractBufferPool.returnObjectSynchronized(_input);
                return result;
            }
            catch(System.Exception) {
                throw new GaltaVan.LabAssistant.Devices.Com.Rpc.RPCException("Failed to parse response");
            }
        }
        /// <summary>
        /// Sends only the index and reads no reply. An incoming event with an index, a success flag
        /// and a message, such as onUploadToFlash, can only reach callers through the listeners.
        /// </summary>
        public void uploadCalibrationDataToFlash(int indexCalorimeter) {
            GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
            _output.appendInt16(indexCalorimeter);
            base.sendAsynchronCall(indexuploadCalibrationDataToFlash, _output);
            buildBufferPool.returnObjectSynchronized(_output);
        }
        /// <summary>
        /// This has the same shape as the upload call: an int16 index, an asynchronous send and no
        /// reply read here.
        /// </summary>
        public void downloadCalibrationDataFromFlash(int indexCalorimeter) {
            GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
            _output.appendInt16(indexCalorimeter);
            base.sendAsynchronCall(indexdownloadCalibrationDataFromFlash, _output);
            buildBufferPool.returnObjectSynchronized(_output);
        }
        /// <summary>
        /// Unpacks the incoming OutputPowerSet call. It reads time first, unlike the other events,
        /// which lead with the index, then the index, the heater flag and an int16 value, exactly
        /// as declared in registerFunctions. The reads consume the buffer in sequence, so another
        /// order would assign bytes to the wrong fields.
        /// </summary>
        private class OutputPowerSetInvoker : GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronCallInvoker, GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.Invoker {
            /// <summary>
            /// Back-reference to the client; it is used only to reach the client's listener array
            /// at the time of each event.
            /// </summary>
            private TAM4MultiCalorimeterSupervisorRPC owner;
            internal OutputPowerSetInvoker(TAM4MultiCalorimeterSupervisorRPC owner) {
                this.owner = owner;
            }
            /// <summary>
            /// There is no try block. An exception from a short buffer, or from any listener,
            /// leaves invoke, and listeners after the failing one are not called for that event.
            /// </summary>
            public void invoke(GaltaVan.Com.ExtractBuffer _input) {
                double time;
                int indexCalorimeter;
                bool bHeater;
                int value;
                time = _input.readDouble();
                indexCalorimeter = _input.readInt16();
                bHeater = _input.readBoolean();
                value = _input.readInt16();
                // foreach reads owner.listeners once, so a listener added or removed during the
                // loop takes effect from the next event.
                foreach(TAM4MultiCalorimeterSupervisorListener _listener in owner.listeners) {
                    _listener.OutputPowerSet(time, indexCalorimeter, bHeater, value);
                }
            }
        }
        /// <summary>
        /// Unpacks AdCalibrationDone, which carries only indexAd as int16 and no calorimeter index.
        /// </summary>
        private class AdCalibrationDoneInvoker : GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronCallInvoker, GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.Invoker {
            private TAM4MultiCalorimeterSupervisorRPC owner;
            internal AdCalibrationDoneInvoker(TAM4MultiCalorimeterSupervisorRPC owner) {
                this.owner = owner;
            }
            public void invoke(GaltaVan.Com.ExtractBuffer _input) {
                int indexAd;
                indexAd = _input.readInt16();
                // An event that arrives while the array is empty is still read from the buffer;
                // the loop then simply calls no one.
                foreach(TAM4MultiCalorimeterSupervisorListener _listener in owner.listeners) {
                    _listener.AdCalibrationDone(indexAd);
                }
            }
        }
        /// <summary>
        /// Unpacks StaticCalibrationDone: the int16 index first, then duration and energy as
        /// doubles, which are told apart only by position.
        /// </summary>
        private class StaticCalibrationDoneInvoker : GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronCallInvoker, GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.Invoker {
            private TAM4MultiCalorimeterSupervisorRPC owner;
            internal StaticCalibrationDoneInvoker(TAM4MultiCalorimeterSupervisorRPC owner) {
                this.owner = owner;
            }
            public void invoke(GaltaVan.Com.ExtractBuffer _input) {
                int indexCalorimeter;
                double duration;
                double energy;
                indexCalorimeter = _input.readInt16();
                duration = _input.readDouble();
                energy = _input.readDouble();
                foreach(TAM4MultiCalorimeterSupervisorListener _listener in owner.listeners) {
                    _listener.StaticCalibrationDone(indexCalorimeter, duration, energy);
                }
            }
        }
        /// <summary>
        /// Unpacks OnCalorimeterAssign, whose layout is calorimeter, board, ad. That is a different
        /// order from the arguments AssignCalorimeter sends, so the reads here follow this event's
        /// own registration.
        /// </summary>
        private class OnCalorimeterAssignInvoker : GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronCallInvoker, GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.Invoker {
            private TAM4MultiCalorimeterSupervisorRPC owner;
            internal OnCalorimeterAssignInvoker(TAM4MultiCalorimeterSupervisorRPC owner) {
                this.owner = owner;
            }
            public void invoke(GaltaVan.Com.ExtractBuffer _input) {
                int indexCalorimeter;
                int indexBoard;
                int indexAd;
                indexCalorimeter = _input.readInt16();
                indexBoard = _input.readInt16();
                indexAd = _input.readInt16();
                foreach(TAM4MultiCalorimeterSupervisorListener _listener in owner.listeners) {
                    _listener.OnCalorimeterAssign(indexCalorimeter, indexBoard, indexAd);
                }
            }
        }
        /// <summary>
        /// Reads the index, the time, then the new offset before the old one. Listeners get both
        /// values, so they can compare them without keeping the previous offset themselves.
        /// </summary>
        private class onOffsetChangedInvoker : GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronCallInvoker, GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.Invoker {
            private TAM4MultiCalorimeterSupervisorRPC owner;
            internal onOffsetChangedInvoker(TAM4MultiCalorimeterSupervisorRPC owner) {
                this.owner = owner;
            }
            public void invoke(GaltaVan.Com.ExtractBuffer _input) {
                int indexCalorimeter;
                double time;
                double newOffset;
                double oldOffset;
                indexCalorimeter = _input.readInt16();
                time = _input.readDouble();
                newOffset = _input.readDouble();
                oldOffset = _input.readDouble();
                foreach(TAM4MultiCalorimeterSupervisorListener _listener in owner.listeners) {
                    _listener.onOffsetChanged(indexCalorimeter, time, newOffset, oldOffset);
                }
            }
        }
        /// <summary>
        /// After the index and the time, the wire order is new gain, new offset, old gain, old
        /// offset, grouped by new and old rather than by quantity. All five values after the index
        /// are doubles, so the reads must follow this exact sequence.
        /// </summary>
        private class onGainAndOffsetChangedInvoker : GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronCallInvoker, GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.Invoker {
            private TAM4MultiCalorimeterSupervisorRPC owner;
            internal onGainAndOffsetChangedInvoker(TAM4MultiCalorimeterSupervisorRPC owner) {
                this.owner = owner;
            }
            public void invoke(GaltaVan.Com.ExtractBuffer _input) {
                int indexCalorimeter;
                double time;
                double newGain;
                double newOffset;
                double oldGain;
                double oldOffset;
                indexCalorimeter = _input.readInt16();
                time = _input.readDouble();
                newGain = _input.readDouble();
                newOffset = _input.readDouble();
                oldGain = _input.readDouble();
                oldOffset = _input.readDouble();
                foreach(TAM4MultiCalorimeterSupervisorListener _listener in owner.listeners) {
                    _listener.onGainAndOffsetChanged(indexCalorimeter, time, newGain, newOffset, oldGain, oldOffset);
                }
            }
        }
        /// <summary>
        /// The layout is an int16 index, a bool succeeded and a TStr message read with readString,
        /// the same as onDownloadFromFlash; only the listener method differs.
        /// </summary>
        private class onUploadToFlashInvoker : GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronCallInvoker, GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.Invoker {
            private TAM4MultiCalorimeterSupervisorRPC owner;
            internal onUploadToFlashInvoker(TAM4MultiCalorimeterSupervisorRPC owner) {
                this.owner = owner;
            }
            public void invoke(GaltaVan.Com.ExtractBuffer _input) {
                int indexCalorimeter;
                bool succeeded;
                string message;
                indexCalorimeter = _input.readInt16();
                succeeded = _input.readBoolean();
                message = _input.readString();
                foreach(TAM4MultiCalorimeterSupervisorListener _listener in owner.listeners) {
                    _listener.onUploadToFlash(indexCalorimeter, succeeded, message);
                }
            }
        }
        /// <summary>
        /// This mirrors onUploadToFlashInvoker field for field and forwards to onDownloadFromFlash
        /// instead.
        /// </summary>
        private class onDownloadFromFlashInvoker : GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronCallInvoker, GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.Invoker {
            private TAM4MultiCalorimeterSupervisorRPC owner;
            internal onDownloadFromFlashInvoker(TAM4MultiCalorimeterSupervisorRPC owner) {
                this.owner = owner;
            }
            public void invoke(GaltaVan.Com.ExtractBuffer _input) {
                int indexCalorimeter;
                bool succeeded;
                string message;
                indexCalorimeter = _input.readInt16();
                succeeded = _input.readBoolean();
                message = _input.readString();
                foreach(TAM4MultiCalorimeterSupervisorListener _listener in owner.listeners) {
                    _listener.onDownloadFromFlash(indexCalorimeter, succeeded, message);
                }
            }
        }
        /// <summary>
        /// Each entry names a function and lists its parameters as alternating type and name
        /// strings, so an array of length 2n describes n parameters. The matching outgoing method
        /// must append exactly these types in this order. Synchronous entries take the return type
        /// as their second argument, and that type decides which read call parses the reply. The
        /// index returned by addFunction is kept for sending.
        /// </summary>
        private void registerFunctions() {
            indexreadCalorimeterInfo = base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.SynchronRemoteFunction("readCalorimeterInfo", "TStr", new string[] {
                        "int16",
                        "indexCalorimeter"}, null));
            indexwriteCalorimeterInfo = base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronRemoteFunction("writeCalorimeterInfo", new string[] {
                        "int16",
                        "indexCalorimeter",
                        "TStr",
                        "info"}, null));
            // An empty parameter array describes a call with no arguments, and the matching
            // methods send an empty buffer.
            indexStartFullHeaterCalibration = base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronRemoteFunction("StartFullHeaterCalibration", new string[] {
                    }, null));
            indexAbortHeaterCalibration = base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronRemoteFunction("AbortHeaterCalibration", new string[] {
                    }, null));
            indexstartTemperatureDynamicsCalibration = base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronRemoteFunction("startTemperatureDynamicsCalibration", new string[] {
                    }, null));
            indexstopTemperatureDynamicsCalibration = base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronRemoteFunction("stopTemperatureDynamicsCalibration", new string[] {
                    }, null));
            indexstartGainCalibration = base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronRemoteFunction("startGainCalibration", new string[] {
                        "int16",
                        "indexCalorimeter",
                        "bool",
                        "bothSides",
                        "bool",
                        "tweak"}, null));
            indexstopGainCalibration = base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronRemoteFunction("stopGainCalibration", new string[] {
                        "int16",
                        "indexCalorimeter"}, null));
            indexStartStaticCalibration = base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronRemoteFunction("StartStaticCalibration", new string[] {
                        "int16",
                        "indexCalorimeter",
                        "int16",
                        "side",
                        "double",
                        "power",
                        "double",
                        "duration"}, null));
            indexStopStaticCalibration = base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronRemoteFunction("StopStaticCalibration", new string[] {
                        "int16",
                        "indexCalorimeter"}, null));
            indexGetIdDevice = base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.SynchronRemoteFunction("GetIdDevice", "TStr", new string[] {
                    }, null));
            // This declares an int32 return, while LookupCalorimeter declares int16; each method's
            // read call follows its own string.
            indexReverseLookupCalorimeter = base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.SynchronRemoteFunction("ReverseLookupCalorimeter", "int32", new string[] {
                        "int16",
                        "indexCalorimeter"}, null));
            indexLookupCalorimeter = base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.SynchronRemoteFunction("LookupCalorimeter", "int16", new string[] {
                        "int16",
                        "indexRPC",
                        "int16",
                        "indexAd"}, null));
            indexGetCalorimeterEnabled = base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.SynchronRemoteFunction("GetCalorimeterEnabled", "bool", new string[] {
                        "int16",
                        "indexCalorimeter"}, null));
            indexGetEnabled = base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.SynchronRemoteFunction("GetEnabled", "bool", new string[] {
                        "int16",
                        "indexRPC",
                        "int16",
                        "indexAd"}, null));
            // Declared synchronous with a void return, which is why AssignCalorimeter uses
            // sendSynchronFunc but parses nothing.
            indexAssignCalorimeter = base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.SynchronRemoteFunction("AssignCalorimeter", "void", new string[] {
                        "int16",
                        "indexBoard",
                        "int16",
                        "indexAd",
                        "int16",
                        "indexCalorimeter"}, null));
            indexSwapCalorimeters = base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronRemoteFunction("SwapCalorimeters", new string[] {
                        "int16",
                        "indexCalorimeter1",
                        "int16",
                        "indexCalorimeter2"}, null));
            indexSetCalorimeterEnabled = base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronRemoteFunction("SetCalorimeterEnabled", new string[] {
                        "int16",
                        "indexCalorimeter",
                        "bool",
                        "enabled"}, null));
            indexsetMeasurementType = base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronRemoteFunction("setMeasurementType", new string[] {
                        "int16",
                        "indexCalorimeter",
                        "int16",
                        "measurementType"}, null));
            indexsetFeedbackCounterPower = base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronRemoteFunction("setFeedbackCounterPower", new string[] {
                        "int16",
                        "indexCalorimeter",
                        "double",
                        "power"}, null));
            indexsetDAData = base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronRemoteFunction("setDAData", new string[] {
                        "int16",
                        "indexCalorimeter",
                        "bool",
                        "bSide",
                        "double",
                        "resistance",
                        "double",
                        "daSpan",
                        "double",
                        "timeCalibration"}, null));
            indexsetCalorimeterFlip = base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronRemoteFunction("setCalorimeterFlip", new string[] {
                        "int16",
                        "indexCalorimeter",
                        "bool",
                        "isHeaterABFlipped",
                        "bool",
                        "isDetectorABFlipped"}, null));
            indexsetupInputAmplifier = base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronRemoteFunction("setupInputAmplifier", new string[] {
                        "int16",
                        "indexCalorimeter",
                        "float",
                        "current",
                        "float",
                        "voltage",
                        "bool",
                        "updateDataset"}, null));
            indexselectAdInput = base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronRemoteFunction("selectAdInput", new string[] {
                        "int16",
                        "indexCalorimeter",
                        "int16",
                        "input"}, null));
            indexsetOffset = base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronRemoteFunction("setOffset", new string[] {
                        "int16",
                        "indexCalorimeter",
                        "double",
                        "offset",
                        "bool",
                        "relative"}, null));
            indexdefineGain = base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronRemoteFunction("defineGain", new string[] {
                        "int16",
                        "indexCalorimeter",
                        "double",
                        "measuredSignal",
                        "double",
                        "output"}, null));
            indexsetFilter = base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronRemoteFunction("setFilter", new string[] {
                        "double",
                        "timeConstant"}, null));
            // "long" is the type name paired with appendLong64 on the sending side, next to the
            // int16 and int32 names used elsewhere.
            indexgetHeaterOutput = base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.SynchronRemoteFunction("getHeaterOutput", "double", new string[] {
                        "long",
                        "mask"}, null));
            indexuploadCalibrationDataToFlash = base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronRemoteFunction("uploadCalibrationDataToFlash", new string[] {
                        "int16",
                        "indexCalorimeter"}, null));
            indexdownloadCalibrationDataFromFlash = base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronRemoteFunction("downloadCalibrationDataFromFlash", new string[] {
                        "int16",
                        "indexCalorimeter"}, null));
            // From here on the entries are local functions, each built with an invoker instance
            // bound to this client that does the unpacking. Their returned indices are not stored
            // because this class never sends them. Every local registration passes the same
            // trailing false.
            base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronLocalFunction("OutputPowerSet", new string[] {
                        "double",
                        "time",
                        "int16",
                        "indexCalorimeter",
                        "bool",
                        "bHeater",
                        "int16",
                        "value"}, new OutputPowerSetInvoker(this), false));
            // The single int16 entry here is the whole payload read by AdCalibrationDoneInvoker.
            base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronLocalFunction("AdCalibrationDone", new string[] {
                        "int16",
                        "indexAd"}, new AdCalibrationDoneInvoker(this), false));
            base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronLocalFunction("StaticCalibrationDone", new string[] {
                        "int16",
                        "indexCalorimeter",
                        "double",
                        "duration",
                        "double",
                        "energy"}, new StaticCalibrationDoneInvoker(this), false));
            base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronLocalFunction("OnCalorimeterAssign", new string[] {
                        "int16",
                        "indexCalorimeter",
                        "int16",
                        "indexBoard",
                        "int16",
                        "indexAd"}, new OnCalorimeterAssignInvoker(this), false));
            base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronLocalFunction("onOffsetChanged", new string[] {
                        "int16",
                        "indexCalorimeter",
                        "double",
                        "time",
                        "double",
                        "newOffset",
                        "double",
                        "oldOffset"}, new onOffsetChangedInvoker(this), false));
            // The type list holds six entries after the int16 index pair, and the invoker reads
            // one double for each of the five doubles plus the time, in this order.
            base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronLocalFunction("onGainAndOffsetChanged", new string[] {
                        "int16",
                        "indexCalorimeter",
                        "double",
                        "time",
                        "double",
                        "newGain",
                        "double",
                        "newOffset",
                        "double",
                        "oldGain",
                        "double",
                        "oldOffset"}, new onGainAndOffsetChangedInvoker(this), false));
            // TStr is the type name used for strings here; the invoker reads it with readString,
            // just as the synchronous string getters do.
            base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronLocalFunction("onUploadToFlash", new string[] {
                        "int16",
                        "indexCalorimeter",
                        "bool",
                        "succeeded",
                        "TStr",
                        "message"}, new onUploadToFlashInvoker(this), false));
            base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronLocalFunction("onDownloadFromFlash", new string[] {
                        "int16",
                        "indexCalorimeter",
                        "bool",
                        "succeeded",
                        "TStr",
                        "message"}, new onDownloadFromFlashInvoker(this), false));
        }
    }
}
