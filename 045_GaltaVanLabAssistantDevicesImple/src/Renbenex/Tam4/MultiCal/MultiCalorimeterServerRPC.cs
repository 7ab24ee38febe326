/*
 * An abstract RPC server for a multi-board calorimeter device, built on the base RPCServer. The
 * constructor registers a table of named functions. Each incoming (local) function is paired with
 * a nested invoker that reads the arguments from an ExtractBuffer in the declared order and
 * forwards them to an abstract method that a subclass implements. Synchronous invokers also write
 * any return value into a BuildBuffer. Four outgoing (remote) functions are registered last, and
 * their indexes are kept so that the public readout methods can pack pooled buffers and send them
 * as asynchronous calls.
 */
using System;
using GaltaVan.Com.Socket;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal
{
    /// <summary>
    /// Subclasses provide the device behaviour by implementing the abstract methods below. This
    /// class only decodes incoming calls and encodes outgoing ones, and it holds no device state of
    /// its own.
    /// </summary>
    public abstract class MultiCalorimeterServerRPC: GaltaVan.LabAssistant.Devices.Com.Rpc.RPCServer
    {
        /// <summary>
        /// These four fields hold the indexes that addFunction returned for the remote functions,
        /// and sendAsynchronCall uses them to address each outgoing call. They stay 0 until
        /// registerFunctions runs, which the constructor does right after the base constructor.
        /// </summary>
        private int indexADReadout;
        private int indexDifferentialADReadout;
        private int indexSeparateADReadout;
        private int indexfuseData;

        /// <summary>
        /// Called by SetReportEnableInvoker with a string name and a flag. Like every void method
        /// here except WriteInfo and WriteType, it is registered as asynchronous, so the invoker
        /// produces no reply.
        /// </summary>
        public abstract void SetReportEnable(string name, bool enable);
        public abstract void selectMeasurementInput(int board, bool bHeater, int operation);
        public abstract void setDifferentialMeasurement(int board, bool useDifferentialMeasurement);
        public abstract void setLed(int board, bool on);
        public abstract void setupInputAmplifier(int board, float current, float voltage);
        public abstract void setCalibrationHeaterDA(int board, bool bHeater, int value);
        /// <summary>
        /// The mask and side arrive as unsigned 16-bit values and the twelve heater values as
        /// signed 16-bit values. All fourteen are widened to int before this call, so an
        /// implementation sees ordinary ints whose ranges still follow those wire types.
        /// </summary>
        public abstract void setHeaters(int mask, int side, int heater1, int heater2, int heater3, int heater4, int heater5, int heater6, int heater7, int heater8, int heater9, int heater10, int heater11, int heater12);
        public abstract void selectAdInput(int board, int input);
        public abstract void setSwitchDelay(int switchDelay);
        /// <summary>
        /// This is one of only two int-returning methods (the other is GetValidADsMask). Both are
        /// registered as synchronous with an int32 return, and the result is appended to the reply
        /// buffer.
        /// </summary>
        public abstract int GetADRegister(int board, int ic, int reg);
        public abstract void SetADRegister(int board, int ic, int reg, int val);
        public abstract int GetValidADsMask();
        /// <summary>
        /// ReadInfo, ReadType and ReadAdditionalData return strings that their synchronous invokers
        /// append to the reply with appendString. WriteInfo and WriteType take a string but return
        /// nothing.
        /// </summary>
        public abstract string ReadInfo(int board);
        public abstract void WriteInfo(int board, string info);
        public abstract string ReadType(int board);
        public abstract void WriteType(int board, string info);
        public abstract string ReadAdditionalData(int board, int offset, int length);
        /// <summary>
        /// BeginAdditionalData, AddAdditionalData and EndAdditionalData are forwarded as three
        /// separate asynchronous calls. This class keeps no state that links them, so any tracking
        /// of a sequence in progress, such as the board and length given to Begin, has to live in
        /// the implementation.
        /// </summary>
        public abstract void BeginAdditionalData(int board, int length);
        public abstract void AddAdditionalData(string str);
        public abstract void EndAdditionalData();
        public abstract void SetGreenFrontpanelLed(bool on);
  
        /// <summary>
        /// Calls to the base constructor run before the body, so the receiver is handed to
        /// RPCServer before any function is added to its table.
        /// </summary>
        public MultiCalorimeterServerRPC(ReceiverSocket receiver): base(receiver)
        {
            registerFunctions();
        }

        /// <summary>
        /// Every nested invoker follows the same pattern. It keeps a reference to the owning server
        /// and reads the arguments in exactly the order and types of the matching signature array
        /// in registerFunctions. Changing one side without the other shifts every later field in
        /// the buffer.
        /// </summary>
        private sealed class SetReportEnableInvoker: GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronCallInvoker
        {
            private MultiCalorimeterServerRPC owner;
            internal SetReportEnableInvoker(MultiCalorimeterServerRPC owner)
            {
                this.owner = owner;
            }
            public void invoke(GaltaVan.Com.ExtractBuffer _input)
            {
                // The string is read first and the boolean second, matching the "TStr", "bool"
                // order in the signature.
                string name = System.Convert.ToString(_input.readString());
                bool enable = _input.readBoolean();
                owner.SetReportEnable(name, enable);
            }
        }

        private sealed class selectMeasurementInputInvoker: GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronCallInvoker
        {
            private MultiCalorimeterServerRPC owner;
            internal selectMeasurementInputInvoker(MultiCalorimeterServerRPC owner)
            {
                this.owner = owner;
            }
            public void invoke(GaltaVan.Com.ExtractBuffer _input)
            {
                // Each int16 field is read as a 16-bit value and widened with Convert.ToInt32, so
                // the sign is kept. For example, a wire value of -1 arrives as -1, and the range
                // is limited to -32768 to 32767.
                int board = System.Convert.ToInt32(_input.readInt16());
                bool bHeater = _input.readBoolean();
                int operation = System.Convert.ToInt32(_input.readInt16());
                owner.selectMeasurementInput(board, bHeater, operation);
            }
        }

        private sealed class setDifferentialMeasurementInvoker: GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronCallInvoker
        {
            private MultiCalorimeterServerRPC owner;
            internal setDifferentialMeasurementInvoker(MultiCalorimeterServerRPC owner)
            {
                this.owner = owner;
            }
            public void invoke(GaltaVan.Com.ExtractBuffer _input)
            {
                int board = System.Convert.ToInt32(_input.readInt16());
                bool useDifferentialMeasurement = _input.readBoolean();
                owner.setDifferentialMeasurement(board, useDifferentialMeasurement);
            }
        }

        private sealed class setLedInvoker: GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronCallInvoker
        {
            private MultiCalorimeterServerRPC owner;
            internal setLedInvoker(MultiCalorimeterServerRPC owner)
            {
                this.owner = owner;
            }
            public void invoke(GaltaVan.Com.ExtractBuffer _input)
            {
                int board = System.Convert.ToInt32(_input.readInt16());
                bool on = _input.readBoolean();
                owner.setLed(board, on);
            }
        }

        private sealed class setupInputAmplifierInvoker: GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronCallInvoker
        {
            private MultiCalorimeterServerRPC owner;
            internal setupInputAmplifierInvoker(MultiCalorimeterServerRPC owner)
            {
                this.owner = owner;
            }
            public void invoke(GaltaVan.Com.ExtractBuffer _input)
            {
                int board = System.Convert.ToInt32(_input.readInt16());
                // The current is read before the voltage. This matches both the signature order
                // and the parameter order of setupInputAmplifier.
                float current = _input.readFloat();
                float voltage = _input.readFloat();
                owner.setupInputAmplifier(board, current, voltage);
            }
        }

        private sealed class setCalibrationHeaterDAInvoker: GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronCallInvoker
        {
            private MultiCalorimeterServerRPC owner;
            internal setCalibrationHeaterDAInvoker(MultiCalorimeterServerRPC owner)
            {
                this.owner = owner;
            }
            public void invoke(GaltaVan.Com.ExtractBuffer _input)
            {
                int board = System.Convert.ToInt32(_input.readInt16());
                bool bHeater = _input.readBoolean();
                int value = System.Convert.ToInt32(_input.readInt16());
                owner.setCalibrationHeaterDA(board, bHeater, value);
            }
        }

        private sealed class setHeatersInvoker: GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronCallInvoker
        {
            private MultiCalorimeterServerRPC owner;
            internal setHeatersInvoker(MultiCalorimeterServerRPC owner)
            {
                this.owner = owner;
            }
            public void invoke(GaltaVan.Com.ExtractBuffer _input)
            {
                // The mask and side use readUInt16, not readInt16, so all sixteen bits stay
                // non-negative after widening. For example, 0xFFFF becomes 65535 rather than -1.
                int mask = System.Convert.ToInt32(_input.readUInt16());
                int side = System.Convert.ToInt32(_input.readUInt16());
                // The twelve heater values follow the two unsigned fields as signed int16 values,
                // read strictly in order from heater1 to heater12.
                int heater1 = System.Convert.ToInt32(_input.readInt16());
                int heater2 = System.Convert.ToInt32(_input.readInt16());
                int heater3 = System.Convert.ToInt32(_input.readInt16());
                int heater4 = System.Convert.ToInt32(_input.readInt16());
                int heater5 = System.Convert.ToInt32(_input.readInt16());
                int heater6 = System.Convert.ToInt32(_input.readInt16());
                int heater7 = System.Convert.ToInt32(_input.readInt16());
                int heater8 = System.Convert.ToInt32(_input.readInt16());
                int heater9 = System.Convert.ToInt32(_input.readInt16());
                int heater10 = System.Convert.ToInt32(_input.readInt16());
                int heater11 = System.Convert.ToInt32(_input.readInt16());
                int heater12 = System.Convert.ToInt32(_input.readInt16());
                owner.setHeaters(mask, side, heater1, heater2, heater3, heater4, heater5, heater6, heater7, heater8, heater9, heater10, heater11, heater12);
            }
        }

        private sealed class selectAdInputInvoker: GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronCallInvoker
        {
            private MultiCalorimeterServerRPC owner;
            internal selectAdInputInvoker(MultiCalorimeterServerRPC owner)
            {
                this.owner = owner;
            }
            public void invoke(GaltaVan.Com.ExtractBuffer _input)
            {
                int board = System.Convert.ToInt32(_input.readInt16());
                int input = System.Convert.ToInt32(_input.readInt16());
                owner.selectAdInput(board, input);
            }
        }

        private sealed class setSwitchDelayInvoker: GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronCallInvoker
        {
            private MultiCalorimeterServerRPC owner;
            internal setSwitchDelayInvoker(MultiCalorimeterServerRPC owner)
            {
                this.owner = owner;
            }
            public void invoke(GaltaVan.Com.ExtractBuffer _input)
            {
                int switchDelay = System.Convert.ToInt32(_input.readInt16());
                owner.setSwitchDelay(switchDelay);
            }
        }

        /// <summary>
        /// Synchronous invokers also receive an output BuildBuffer. Whatever they append becomes
        /// the reply data for the caller.
        /// </summary>
        private sealed class GetADRegisterInvoker: GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.SynchronCallInvoker
        {
            private MultiCalorimeterServerRPC owner;
            internal GetADRegisterInvoker(MultiCalorimeterServerRPC owner)
            {
                this.owner = owner;
            }
            public void invoke(GaltaVan.Com.ExtractBuffer _input, GaltaVan.Com.BuildBuffer output)
            {
                int board = System.Convert.ToInt32(_input.readInt16());
                int ic = System.Convert.ToInt32(_input.readInt16());
                int reg = System.Convert.ToInt32(_input.readInt16());
                int retorno = owner.GetADRegister(board, ic, reg);
                // The int result is appended as a 32-bit value, matching the "int32" return type
                // declared at registration.
                output.appendInt32(retorno);
            }
        }

        private sealed class SetADRegisterInvoker: GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronCallInvoker
        {
            private MultiCalorimeterServerRPC owner;
            internal SetADRegisterInvoker(MultiCalorimeterServerRPC owner)
            {
                this.owner = owner;
            }
            public void invoke(GaltaVan.Com.ExtractBuffer _input)
            {
                int board = System.Convert.ToInt32(_input.readInt16());
                int ic = System.Convert.ToInt32(_input.readInt16());
                int reg = System.Convert.ToInt32(_input.readInt16());
                // val is the only argument in this class read with readInt32. It keeps the full
                // 32-bit range, while board, ic and reg are limited to 16 bits.
                int val = _input.readInt32();
                owner.SetADRegister(board, ic, reg, val);
            }
        }

        private sealed class GetValidADsMaskInvoker: GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.SynchronCallInvoker
        {
            private MultiCalorimeterServerRPC owner;
            internal GetValidADsMaskInvoker(MultiCalorimeterServerRPC owner)
            {
                this.owner = owner;
            }
            /// <summary>
            /// There are no arguments to read, so _input is left untouched and only the mask is
            /// written back.
            /// </summary>
            public void invoke(GaltaVan.Com.ExtractBuffer _input, GaltaVan.Com.BuildBuffer output)
            {
                int retorno = owner.GetValidADsMask();
                output.appendInt32(retorno);
            }
        }

        private sealed class ReadInfoInvoker: GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.SynchronCallInvoker
        {
            private MultiCalorimeterServerRPC owner;
            internal ReadInfoInvoker(MultiCalorimeterServerRPC owner)
            {
                this.owner = owner;
            }
            public void invoke(GaltaVan.Com.ExtractBuffer _input, GaltaVan.Com.BuildBuffer output)
            {
                int board = System.Convert.ToInt32(_input.readInt16());
                string retorno = owner.ReadInfo(board);
                output.appendString(retorno);
            }
        }

        /// <summary>
        /// This is registered as synchronous with a "void" return type. The invoker calls WriteInfo
        /// and appends nothing to output, so the reply carries no value. WriteTypeInvoker behaves
        /// the same way.
        /// </summary>
        private sealed class WriteInfoInvoker: GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.SynchronCallInvoker
        {
            private MultiCalorimeterServerRPC owner;
            internal WriteInfoInvoker(MultiCalorimeterServerRPC owner)
            {
                this.owner = owner;
            }
            public void invoke(GaltaVan.Com.ExtractBuffer _input, GaltaVan.Com.BuildBuffer output)
            {
                int board = System.Convert.ToInt32(_input.readInt16());
                string info = System.Convert.ToString(_input.readString());
                owner.WriteInfo(board, info);
            }
        }

        private sealed class ReadTypeInvoker: GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.SynchronCallInvoker
        {
            private MultiCalorimeterServerRPC owner;
            internal ReadTypeInvoker(MultiCalorimeterServerRPC owner)
            {
                this.owner = owner;
            }
            public void invoke(GaltaVan.Com.ExtractBuffer _input, GaltaVan.Com.BuildBuffer output)
            {
                int board = System.Convert.ToInt32(_input.readInt16());
                string retorno = owner.ReadType(board);
                output.appendString(retorno);
            }
        }

        private sealed class WriteTypeInvoker: GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.SynchronCallInvoker
        {
            private MultiCalorimeterServerRPC owner;
            internal WriteTypeInvoker(MultiCalorimeterServerRPC owner)
            {
                this.owner = owner;
            }
            public void invoke(GaltaVan.Com.ExtractBuffer _input, GaltaVan.Com.BuildBuffer output)
            {
                int board = System.Convert.ToInt32(_input.readInt16());
                string info = System.Convert.ToString(_input.readString());
                owner.WriteType(board, info);
            }
        }

        private sealed class ReadAdditionalDataInvoker: GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.SynchronCallInvoker
        {
            private MultiCalorimeterServerRPC owner;
            internal ReadAdditionalDataInvoker(MultiCalorimeterServerRPC owner)
            {
                this.owner = owner;
            }
            /// <summary>
            /// The offset and length are each read as int16, so a single request can address at
            /// most 32767 positions from the given offset.
            /// </summary>
            public void invoke(GaltaVan.Com.ExtractBuffer _input, GaltaVan.Com.BuildBuffer output)
            {
                int board = System.Convert.ToInt32(_input.readInt16());
                int offset = System.Convert.ToInt32(_input.readInt16());
                int length = System.Convert.ToInt32(_input.readInt16());
                // The string that ReadAdditionalData returns is appended to the reply unchanged.
                // Whatever the implementation returns for an out-of-range offset or length is
                // passed straight back to the caller.
                string retorno = owner.ReadAdditionalData(board, offset, length);
                output.appendString(retorno);
            }
        }

        private sealed class BeginAdditionalDataInvoker: GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronCallInvoker
        {
            private MultiCalorimeterServerRPC owner;
            internal BeginAdditionalDataInvoker(MultiCalorimeterServerRPC owner)
            {
                this.owner = owner;
            }
            public void invoke(GaltaVan.Com.ExtractBuffer _input)
            {
                int board = System.Convert.ToInt32(_input.readInt16());
                int length = System.Convert.ToInt32(_input.readInt16());
                // The board and the announced length are handed over before any AddAdditionalData
                // chunks. Only the implementation can relate later chunks to these values.
                owner.BeginAdditionalData(board, length);
            }
        }

        private sealed class AddAdditionalDataInvoker: GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronCallInvoker
        {
            private MultiCalorimeterServerRPC owner;
            internal AddAdditionalDataInvoker(MultiCalorimeterServerRPC owner)
            {
                this.owner = owner;
            }
            public void invoke(GaltaVan.Com.ExtractBuffer _input)
            {
                // Each call carries one string chunk. Order across calls depends on the sequence
                // in which the base server delivers them.
                string str = System.Convert.ToString(_input.readString());
                owner.AddAdditionalData(str);
            }
        }

        private sealed class EndAdditionalDataInvoker: GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronCallInvoker
        {
            private MultiCalorimeterServerRPC owner;
            internal EndAdditionalDataInvoker(MultiCalorimeterServerRPC owner)
            {
                this.owner = owner;
            }
            /// <summary>
            /// This call has no arguments. Its signature array is empty, so nothing is read from
            /// _input before EndAdditionalData is invoked.
            /// </summary>
            public void invoke(GaltaVan.Com.ExtractBuffer _input)
            {
                owner.EndAdditionalData();
            }
        }

        private sealed class SetGreenFrontpanelLedInvoker: GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronCallInvoker
        {
            private MultiCalorimeterServerRPC owner;
            internal SetGreenFrontpanelLedInvoker(MultiCalorimeterServerRPC owner)
            {
                this.owner = owner;
            }
            public void invoke(GaltaVan.Com.ExtractBuffer _input)
            {
                // A single boolean is the whole payload, matching the {"bool", "on"} signature.
                bool on = _input.readBoolean();
                owner.SetGreenFrontpanelLed(on);
            }
        }

        /// <summary>
        /// Sends one sample set as an asynchronous remote call: the time as a double, then ad1
        /// through ad12 as 32-bit values, in the same order as the ADReadout signature registered
        /// in registerFunctions.
        /// </summary>
        public void ADReadout(double time, int ad1, int ad2, int ad3, int ad4, int ad5, int ad6, int ad7, int ad8, int ad9, int ad10, int ad11, int ad12)
        {
            // The buffer is taken from the shared pool with a synchronized getter, so several
            // threads can produce readouts concurrently without sharing a buffer.
            GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
            _output.appendDouble(time);
            _output.appendInt32(ad1);
            _output.appendInt32(ad2);
            _output.appendInt32(ad3);
            _output.appendInt32(ad4);
            _output.appendInt32(ad5);
            _output.appendInt32(ad6);
            _output.appendInt32(ad7);
            _output.appendInt32(ad8);
            _output.appendInt32(ad9);
            _output.appendInt32(ad10);
            _output.appendInt32(ad11);
            _output.appendInt32(ad12);
            // The buffer goes back to the pool only after sendAsynchronCall has returned, so the
            // call has finished using its contents before the buffer can be handed out again.
            base.sendAsynchronCall(indexADReadout, _output);
            buildBufferPool.returnObjectSynchronized(_output);
        }

        /// <summary>
        /// This uses the same layout as ADReadout but with a 16-bit mask inserted between the time
        /// and the twelve values. A receiver decoding by the signature must skip that field before
        /// reading ad1.
        /// </summary>
        public void DifferentialADReadout(double time, int mask, int ad1, int ad2, int ad3, int ad4, int ad5, int ad6, int ad7, int ad8, int ad9, int ad10, int ad11, int ad12)
        {
            GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
            _output.appendDouble(time);
            // The mask is declared uint16, so only values from 0 to 65535 fit that field. How
            // larger ints are encoded depends on appendUInt16.
            _output.appendUInt16(mask);
            _output.appendInt32(ad1);
            _output.appendInt32(ad2);
            _output.appendInt32(ad3);
            _output.appendInt32(ad4);
            _output.appendInt32(ad5);
            _output.appendInt32(ad6);
            _output.appendInt32(ad7);
            _output.appendInt32(ad8);
            _output.appendInt32(ad9);
            _output.appendInt32(ad10);
            _output.appendInt32(ad11);
            _output.appendInt32(ad12);
            base.sendAsynchronCall(indexDifferentialADReadout, _output);
            buildBufferPool.returnObjectSynchronized(_output);
        }

        /// <summary>
        /// Carries one board's values: the time, the board as int16, then rawDiff, rawA and rawB as
        /// 32-bit values. The per-board field order is fixed by the SeparateADReadout signature.
        /// </summary>
        public void SeparateADReadout(double time, int board, int rawDiff, int rawA, int rawB)
        {
            GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
            _output.appendDouble(time);
            _output.appendInt16(board);
            _output.appendInt32(rawDiff);
            _output.appendInt32(rawA);
            _output.appendInt32(rawB);
            base.sendAsynchronCall(indexSeparateADReadout, _output);
            buildBufferPool.returnObjectSynchronized(_output);
        }

        /// <summary>
        /// After the time, all eight values, including cpuTemp, are appended as uint16 to match the
        /// fuseData signature. Callers are expected to pass values from 0 to 65535.
        /// </summary>
        public void fuseData(double time, int fuse1, int fuse2, int fuse3, int fuse4, int fuse5, int fuse6, int fuse7, int cpuTemp)
        {
            GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
            _output.appendDouble(time);
            _output.appendUInt16(fuse1);
            _output.appendUInt16(fuse2);
            _output.appendUInt16(fuse3);
            _output.appendUInt16(fuse4);
            _output.appendUInt16(fuse5);
            _output.appendUInt16(fuse6);
            _output.appendUInt16(fuse7);
            _output.appendUInt16(cpuTemp);
            base.sendAsynchronCall(indexfuseData, _output);
            buildBufferPool.returnObjectSynchronized(_output);
        }

        /// <summary>
        /// Builds the function table in a fixed sequence. First come the local functions, whose
        /// invokers decode incoming calls, then the four remote functions, whose returned indexes
        /// are stored for the send methods. This runs once, from the constructor.
        /// </summary>
        private void registerFunctions()
        {
            // Each signature array alternates a wire type name with a parameter name, so {"TStr",
            // "name", "bool", "enable"} describes two parameters. The invoker must read the same
            // types in the same order.
            base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronLocalFunction("SetReportEnable", new string[]{"TStr", "name", "bool", "enable"}, new SetReportEnableInvoker(this), false));
            base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronLocalFunction("selectMeasurementInput", new string[]{"int16", "board", "bool", "bHeater", "int16", "operation"}, new selectMeasurementInputInvoker(this), false));
            // The final constructor flag is true only for this registration and for
            // setCalibrationHeaterDA. All other local registrations pass false.
            base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronLocalFunction("setDifferentialMeasurement", new string[]{"int16", "board", "bool", "useDifferentialMeasurement"}, new setDifferentialMeasurementInvoker(this), true));
            GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronLocalFunction setLedFunction = new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronLocalFunction("setLed", new string[]{"int16", "board", "bool", "on"}, new setLedInvoker(this), false);
            base.addFunction(setLedFunction);
            base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronLocalFunction("setupInputAmplifier", new string[]{"int16", "board", "float", "current", "float", "voltage"}, new setupInputAmplifierInvoker(this), false));
            base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronLocalFunction("setCalibrationHeaterDA", new string[]{"int16", "board", "bool", "bHeater", "int16", "value"}, new setCalibrationHeaterDAInvoker(this), true));
            GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronLocalFunction setHeatersFunction = new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronLocalFunction("setHeaters", new string[]{"uint16", "mask", "uint16", "side", "int16", "heater1", "int16", "heater2", "int16", "heater3", "int16", "heater4", "int16", "heater5", "int16", "heater6", "int16", "heater7", "int16", "heater8", "int16", "heater9", "int16", "heater10", "int16", "heater11", "int16", "heater12"}, new setHeatersInvoker(this), false);
            base.addFunction(setHeatersFunction);
            base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronLocalFunction("selectAdInput", new string[]{"int16", "board", "int16", "input"}, new selectAdInputInvoker(this), false));
            base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronLocalFunction("setSwitchDelay", new string[]{"int16", "switchDelay"}, new setSwitchDelayInvoker(this), false));
            // SynchronLocalFunction also takes a return type name ("int32" here) between the
            // function name and the signature. It is paired with a SynchronCallInvoker that writes
            // the reply.
            base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.SynchronLocalFunction("GetADRegister", "int32", new string[]{"int16", "board", "int16", "ic", "int16", "reg"}, new GetADRegisterInvoker(this), false));
            base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronLocalFunction("SetADRegister", new string[]{"int16", "board", "int16", "ic", "int16", "reg", "int32", "val"}, new SetADRegisterInvoker(this), false));
            // An empty string array declares a function with no parameters. The same form is used
            // for EndAdditionalData.
            base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.SynchronLocalFunction("GetValidADsMask", "int32", new string[0], new GetValidADsMaskInvoker(this), false));
            base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.SynchronLocalFunction("ReadInfo", "TStr", new string[]{"int16", "board"}, new ReadInfoInvoker(this), false));
            base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.SynchronLocalFunction("WriteInfo", "void", new string[]{"int16", "board", "TStr", "info"}, new WriteInfoInvoker(this), false));
            base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.SynchronLocalFunction("ReadType", "TStr", new string[]{"int16", "board"}, new ReadTypeInvoker(this), false));
            base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.SynchronLocalFunction("WriteType", "void", new string[]{"int16", "board", "TStr", "info"}, new WriteTypeInvoker(this), false));
            base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.SynchronLocalFunction("ReadAdditionalData", "TStr", new string[]{"int16", "board", "int16", "offset", "int16", "length"}, new ReadAdditionalDataInvoker(this), false));
            base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronLocalFunction("BeginAdditionalData", new string[]{"int16", "board", "int16", "length"}, new BeginAdditionalDataInvoker(this), false));
            base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronLocalFunction("AddAdditionalData", new string[]{"TStr", "str"}, new AddAdditionalDataInvoker(this), false));
            base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronLocalFunction("EndAdditionalData", new string[0], new EndAdditionalDataInvoker(this), false));
            base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronLocalFunction("SetGreenFrontpanelLed", new string[]{"bool", "on"}, new SetGreenFrontpanelLedInvoker(this), false));
            // Remote functions are registered with a null invoker because they are only sent from
            // this side. The index that addFunction returns is stored in the matching field and
            // later passed to sendAsynchronCall by ADReadout.
            indexADReadout = base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronRemoteFunction("ADReadout", new string[]{"double", "time", "uint32", "ad1", "uint32", "ad2", "uint32", "ad3", "uint32", "ad4", "uint32", "ad5", "uint32", "ad6", "uint32", "ad7", "uint32", "ad8", "uint32", "ad9", "uint32", "ad10", "uint32", "ad11", "uint32", "ad12"}, null));
            indexDifferentialADReadout = base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronRemoteFunction("DifferentialADReadout", new string[]{"double", "time", "uint16", "mask", "uint32", "ad1", "uint32", "ad2", "uint32", "ad3", "uint32", "ad4", "uint32", "ad5", "uint32", "ad6", "uint32", "ad7", "uint32", "ad8", "uint32", "ad9", "uint32", "ad10", "uint32", "ad11", "uint32", "ad12"}, null));
            // The board is declared int16 here, and SeparateADReadout appends it with appendInt16,
            // so the writer and the signature agree on its width.
            indexSeparateADReadout = base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronRemoteFunction("SeparateADReadout", new string[]{"double", "time", "int16", "board", "uint32", "rawDiff", "uint32", "rawA", "uint32", "rawB"}, null));
            // fuseData is registered last. Its index is stored in indexfuseData, which the
            // fuseData method uses to send.
            indexfuseData = base.addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronRemoteFunction("fuseData", new string[]{"double", "time", "uint16", "fuse1", "uint16", "fuse2", "uint16", "fuse3", "uint16", "fuse4", "uint16", "fuse5", "uint16", "fuse6", "uint16", "fuse7", "uint16", "cpuTemp"}, null));
        }
    }
}
