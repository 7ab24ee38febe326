/*
 * Sends RPC calls to a remote side and reports calls seen on the connection to registered
 * listeners. For outgoing calls, each parameter is written into a pooled build buffer by a
 * streamer chosen by its type name, then handed to the RPC client; synchronous calls also read a
 * reply from a pooled extract buffer. For incoming traffic, the instance registers itself as a raw
 * listener on the client when its first listener is added, and unregisters when the listener count
 * drops to zero. Snooped calls and callbacks are decoded into two reused event objects, which the
 * base multicaster passes to callListener for each listener.
 */
using System;
using System.Collections;

using GaltaVan.Com;
using GaltaVan.Com.Rpc;
using GaltaVan.Util;
using GaltaVan.Util.Event;

namespace GaltaVan.LabAssistant.Devices.Com.Rpc
{
	public class RPCRealTimeStreamer : EventMulticaster, RawRPCListener
	{
        /// <summary>
        /// Set once by the constructor and used both to send calls and to look up functions by id
        /// when decoding snooped traffic.
        /// </summary>
        private RPCClient rpcClient;

        /// <summary>
        /// Guards start so the raw listener is added to the client only once; stop clears it so a
        /// later listener addition registers again.
        /// </summary>
        private bool listening = false;

        // this is not thread-safe, but should not break if only used by the same thread
        // who called listeners.
        private AsynchronFunctionCallEvent asynchronFunctionCallEvent = new AsynchronFunctionCallEvent();
        /// <summary>
        /// Both event objects are reused for every dispatch, and their fields are overwritten
        /// before each callListeners call, so a listener that keeps the reference will see later
        /// values.
        /// </summary>
        private SynchronFunctionCallbackEvent synchronFunctionCallbackEvent = new SynchronFunctionCallbackEvent();

        /// <summary>
        /// Only invokeSynchronFunction gives buffers back to the pools; invokeAsynchronFunction
        /// takes a build buffer and does not return it here.
        /// </summary>
        private BuildBufferPool buildBufferPool = new BuildBufferPool();
        private ExtractBufferPool extractBufferPool = new ExtractBufferPool();



        public RPCRealTimeStreamer(RPCClient rpcClient)
        {
            this.rpcClient = rpcClient;
        }

        /// <summary>
        /// The flag is set before registering, so a listenerAdded that arrives while registration
        /// is in progress does not call start again.
        /// </summary>
        private void start()
        {
            listening = true;            
            rpcClient.addRawListener(this);
        }

        private void stop()
        {
            rpcClient.removeRawListener(this);
            listening = false;
        }


        /// <summary>
        /// Invoked by the base after a listener is added; only the first addition while not
        /// listening registers with the client.
        /// </summary>
        protected override void listenerAdded(IEventListener listener)
        {
            if (!listening) start();
        }

        /// <summary>
        /// Unregisters only when no listeners remain, which resets listening so the next addition
        /// calls start again.
        /// </summary>
        protected override void listenerRemoved(IEventListener listener)
        {
            if (numListeners() == 0) stop();
        }

        /// <summary>
        /// Only this add path takes the lock on this; the start it may trigger through
        /// listenerAdded runs inside that lock.
        /// </summary>
        internal void addListener(GenericMethodRPCClientListener listener)
        {
            lock (this)
            {
                base.addListener(listener);
            }
        }

        /// <summary>
        /// This method invokes a synchronous/control RPC function call.
        /// The call is synchronized, so the result is returned after
        /// the remote call has completed.
        /// </summary>
        public object invokeSynchronFunction(RPCFunction function, object[] parameters)
        {
            // An id of 0 marks an unbound function; the check comes before any buffer is taken, so
            // nothing is written or sent.
            if (function.id == 0)
            {
                throw new RPCException("Call of unbound function");
            }
            
            // Parameters are written in order, using argumentTypes[i] for the i-th value, so
            // parameters must not be longer than argumentTypes. For example, types
            // {"int32","TStr"} with values {CInteger, string} write an Int32 and then a string.
            BuildBuffer bb = buildBufferPool.getBuildBufferSynchronized();
            string[] types = function.argumentTypes;
            for (int i = 0; i < parameters.Length; i++)
            {
                RPCParameterStreamer.Append(types[i], parameters[i], bb);
            }

            // The client fills this buffer with the reply. The reply is read only after
            // sendSynchronFuncId returns, which is why the result is available when this method
            // returns.
            ExtractBuffer eb = extractBufferPool.getExtractBufferSynchronized();

            rpcClient.sendSynchronFuncId(function.id, bb, eb);

            object returnValue = null;
            // A null returnType skips reading entirely and returns null; a "void" return type also
            // yields null, but through VoidStreamer.
            if (function.returnType != null)
            {
                returnValue = RPCParameterStreamer.read(function.returnType, eb);
            }

			extractBufferPool.returnObjectSynchronized(eb);
			buildBufferPool.returnObjectSynchronized(bb);

			return returnValue;
        }


        // this is sent asynchosly and we need no reply so no
        // extract buffer
        public void invokeAsynchronFunction(RPCFunction function, Object[] parameters)
        {
            if (function.id == 0)
            {
                throw new RPCException("Call of unbound function");
            }

            BuildBuffer bb = buildBufferPool.getBuildBufferSynchronized();
            string[] types = function.argumentTypes;
            for (int i = 0; i < parameters.Length; i++)
            {
                RPCParameterStreamer.Append(types[i], parameters[i], bb);
            }

            // The asynchronous send uses the number the client maps from the function id, not the
            // id itself, and no reply buffer is needed.
            int callerId = rpcClient.functionNumber(function.id);
            rpcClient.sendAsynchronCall(callerId, bb);
        }

        private object parseType(string type, ExtractBuffer extractBuffer)
        {
            return RPCParameterStreamer.read(type, extractBuffer);
        }

        /// <summary>
        /// Values are read one after another from the same buffer, so the array order follows the
        /// wire order of argumentTypes; an empty type list gives an empty array and reads nothing.
        /// </summary>
        private object[] parseArguments(
            string[] argumentTypes, ExtractBuffer extractBuffer)
        {
            int numArguments = argumentTypes.Length;
            object[] arguments = new object[numArguments];
            for (int i = 0; i < numArguments; i++)
            {
                arguments[i] = parseType(argumentTypes[i], extractBuffer);
            }
            return arguments;
        }

		private object[] parseArguments(RPCFunction function, ExtractBuffer extractBuffer)
        {
            return parseArguments(function.argumentTypes, extractBuffer);
        }


        #region Listener Callback
        /// <summary>
        /// These event types carry decoded call data from the snoop methods to callListener, which
        /// tells the two kinds apart by their runtime type.
        /// </summary>
        private class RPCClientFunctionCallEvent
        {
            internal RPCFunction function;
            internal Object[] arguments;
        } 
        
        private class AsynchronFunctionCallEvent : RPCClientFunctionCallEvent
        {
        }

        private class SynchronFunctionCallbackEvent : RPCClientFunctionCallEvent
        {
            internal double time;
            internal object returnValue;
        }

        /// <summary>
        /// Every listener added through this class must implement this interface, because
        /// callListener casts to it unconditionally.
        /// </summary>
        internal interface GenericMethodRPCClientListener : IEventListener
        {
            void asynchronFunctionCalled(RPCFunction function, Object[] arguments);

            void synchronFunctionCallbacked(RPCFunction function, double time,
                Object[] arguments, Object returnValue);
        }

        /// <summary>
        /// Called by the base once per listener for each event. A callback event is routed to
        /// synchronFunctionCallbacked and an asynchronous call event to asynchronFunctionCalled.
        /// Because the two event types are unrelated subclasses, exactly one branch runs, and the
        /// return value is always null.
        /// </summary>
        protected override Object callListener(IEventListener listener, Object eventObject)
        {

            GenericMethodRPCClientListener methodListener = (GenericMethodRPCClientListener)listener;
            RPCClientFunctionCallEvent callEvent = (RPCClientFunctionCallEvent)eventObject;

            RPCFunction function = callEvent.function;
            Object[] arguments = callEvent.arguments;

            if (callEvent is SynchronFunctionCallbackEvent)
            {
                SynchronFunctionCallbackEvent synchronFunctionCallbackEvent =
                    (SynchronFunctionCallbackEvent)callEvent;

                double time = synchronFunctionCallbackEvent.time;
                Object returnValue = synchronFunctionCallbackEvent.returnValue;
					 
                methodListener.synchronFunctionCallbacked(function, time,
                    arguments, returnValue);
            }

            if (callEvent is AsynchronFunctionCallEvent)
            {
                methodListener.asynchronFunctionCalled(function, arguments);
            }
            return null;
        }
        #endregion


        /// <summary>
        /// A local call carries only its arguments, with no time field. An unknown id, or a
        /// function with a negative id, is dropped silently without notifying listeners.
        /// </summary>
        public void snoopLocalCall(int idFunction, ExtractBuffer extractBuffer)
        {
            RPCFunction function = rpcClient.getFunctionWithId(idFunction);
            if (function == null || function.id < 0)
            {
                // Ooops - received unknown function call!
                return;
            }
            Object[] arguments = parseArguments(function, extractBuffer);

            asynchronFunctionCallEvent.function = function;
            asynchronFunctionCallEvent.arguments = arguments;
            callListeners(asynchronFunctionCallEvent);
        }

        /// <summary>
        /// This methods is called when the remote CallManager calls back with
        /// a function call, or a blocking method just returns.
        /// </summary>
        public void snoopCallback(int idFunction, ExtractBuffer extractBuffer)
        {
            // The callback layout is: a double time, then each argument in argumentTypes order,
            // then the return value when returnType is not null.
            try
            {
                RPCFunction function = rpcClient.getFunctionWithId(idFunction);
                if (function == null || function.id < 0)
                {
                    // Ooops - received unknown function callback!
                    return;
                }

                // An end of stream while reading the time becomes "Failed to parse callback"; a
                // short buffer while reading arguments already surfaces as "Unexpected end of
                // stream" from RPCParameterStreamer.read.
                double time = extractBuffer.readDouble();
                Object[] arguments = parseArguments(function, extractBuffer);
                Object returnValue = null;

                if (function.returnType != null)
                    returnValue = parseType(function.returnType, extractBuffer);

                synchronFunctionCallbackEvent.function = function;
                synchronFunctionCallbackEvent.arguments = arguments;
                synchronFunctionCallbackEvent.returnValue = returnValue;
                synchronFunctionCallbackEvent.time = time;

                callListeners(synchronFunctionCallbackEvent);
            }
            catch (System.IO.EndOfStreamException)
            {
                throw new RPCException("Failed to parse callback");
            }
        }


        /// <summary>
        /// Maps wire type names to streamers through a static Hashtable that the static constructor
        /// fills once. A Hashtable lookup of a missing key yields null, which Append and read turn
        /// into an "Unknown type" RPCException.
        /// </summary>
        private class RPCParameterStreamer
        {
            static Hashtable typeStreamers = new Hashtable();

            static RPCParameterStreamer()
            {
                addPrimitiveStreamers();
            }


            private interface TypeStreamer
            {
                Object read(ExtractBuffer extractBuffer);
                void Append(BuildBuffer buffer, Object _object);
            }

            /// <summary>
            /// An unknown type name throws before anything is written, so earlier parameters of the
            /// same call stay in the buffer.
            /// </summary>
            internal static void Append(string type, object value, BuildBuffer buildBuffer)
            {
                TypeStreamer typeStreamer = (TypeStreamer)typeStreamers[type];
                if (typeStreamer == null)
                {
                    throw new RPCException("Unknown type");
                }
                typeStreamer.Append(buildBuffer, value);
            }

			/// <summary>
			/// Only EndOfStreamException is translated; any other exception from a streamer passes
			/// through unchanged.
			/// </summary>
			internal static object read(string type, ExtractBuffer extractBuffer)
            {
                TypeStreamer typeStreamer = (TypeStreamer)typeStreamers[type];
                if (typeStreamer == null)
                {
                    throw new RPCException("Unknown type");
                }
					 try 
					 {		
						 object returnValue = typeStreamer.read(extractBuffer);
                         return returnValue;
					 }
					 catch (System.IO.EndOfStreamException) {
							 throw new RPCException("Unexpected end of stream");
					 }
            }

            /// <summary>
            /// Writes nothing and reads nothing, so a "void" entry consumes no bytes in either
            /// direction.
            /// </summary>
            private class VoidStreamer : TypeStreamer
            {
                #region TypeStreamer Members

                public object read(ExtractBuffer extractBuffer)
                {
                    return null;
                }

                public void Append(BuildBuffer buffer, object _object)
                {
                }

                #endregion
            }

            /// <summary>
            /// A bool takes one byte: any nonzero byte reads as true, and a CBoolean is written as
            /// 1 or 0.
            /// </summary>
            private class BoolStreamer : TypeStreamer
            {
                #region TypeStreamer Members

                public object read(ExtractBuffer extractBuffer)
                {
                    return new CBoolean(extractBuffer.readByte() != 0);
                }

                public void Append(BuildBuffer buffer, object _object)
                {
                    buffer.appendByte(((CBoolean)_object).booleanValue() ? 1 : 0);
                }

                #endregion
            }

            /// <summary>
            /// Both "int16" and "uint16" use this streamer, so unsigned 16-bit values go through
            /// the same readInt16 and appendInt16 calls, wrapped in CInteger.
            /// </summary>
            private class Int16Streamer : TypeStreamer
            {
                #region TypeStreamer Members

                public object read(ExtractBuffer extractBuffer)
                {
                    return new CInteger(extractBuffer.readInt16());
                }

                public void Append(BuildBuffer buffer, object _object)
                {
                    buffer.appendInt16(((CInteger)_object).intValue());
                }

                #endregion
            }


            /// <summary>
            /// Shared by "int32" and "uint32"; the value is carried as a CInteger in both
            /// directions.
            /// </summary>
            private class Int32Streamer : TypeStreamer
            {
                #region TypeStreamer Members

                public object read(ExtractBuffer extractBuffer)
                {
                    return new CInteger(extractBuffer.readInt32());
                }

                public void Append(BuildBuffer buffer, object _object)
                {
                    buffer.appendInt32(((CInteger)_object).intValue());
                }

                #endregion
            }

            /// <summary>
            /// Shared by "long", "ulong", "long64" and "ulong64"; each is treated as a 64-bit value
            /// wrapped in CLong.
            /// </summary>
            private class Long64Streamer : TypeStreamer
            {
                #region TypeStreamer Members

                public object read(ExtractBuffer extractBuffer)
                {
                    return new CLong(extractBuffer.readLong64());
                }

                public void Append(BuildBuffer buffer, object _object)
                {
                    buffer.appendLong64(((CLong)_object).longValue());
                }

                #endregion
            }

            private class FloatStreamer : TypeStreamer
            {
                #region TypeStreamer Members

                public object read(ExtractBuffer extractBuffer)
                {
                    return new CFloat(extractBuffer.readFloat());
                }

                public void Append(BuildBuffer buffer, object _object)
                {
                    buffer.appendFloat(((CFloat)_object).floatValue());
                }

                #endregion
            }

            private class DoubleStreamer : TypeStreamer
            {
                #region TypeStreamer Members

                public object read(ExtractBuffer extractBuffer)
                {
                    return new CDouble(extractBuffer.readDouble());
                }

                public void Append(BuildBuffer buffer, object _object)
                {
                    buffer.appendDouble(((CDouble)_object).doubleValue());
                }

                #endregion
            }

            /// <summary>
            /// Values are passed as plain strings rather than wrapper objects; the byte layout is
            /// whatever the buffer's string methods use.
            /// </summary>
            private class StringStreamer : TypeStreamer
            {
                #region TypeStreamer Members

                public object read(ExtractBuffer extractBuffer)
                {
                    return extractBuffer.readString();
                }

                public void Append(BuildBuffer buffer, object _object)
                {
                    buffer.appendString((String)_object);
                }

                #endregion
            }

            /// <summary>
            /// Eleven names map to seven streamer types, with unsigned names sharing the signed
            /// streamers. Any name not listed here, including a different casing such as "tstr", is
            /// an unknown type.
            /// </summary>
            private static void addPrimitiveStreamers()
            {
                typeStreamers["void"] = new VoidStreamer();
                typeStreamers["bool"] = new BoolStreamer();

                typeStreamers["int16"] = new Int16Streamer();
                typeStreamers["uint16"] = new Int16Streamer();
                typeStreamers["int32"] = new Int32Streamer();
                typeStreamers["uint32"] = new Int32Streamer();
                typeStreamers["long"] = new Long64Streamer();
                typeStreamers["ulong"] = new Long64Streamer();
                typeStreamers["long64"] = new Long64Streamer();
                typeStreamers["ulong64"] = new Long64Streamer();
                typeStreamers["float"] = new FloatStreamer();
                typeStreamers["double"] = new DoubleStreamer();
                typeStreamers["TStr"] = new StringStreamer();
            }
        }
    }


}
