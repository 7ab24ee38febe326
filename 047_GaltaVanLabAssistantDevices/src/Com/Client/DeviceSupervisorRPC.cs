/*
 * Client-side proxy for a remote device supervisor. At construction it registers five remote
 * functions with the base RPC client and keeps the returned indices to address later calls. The
 * three getters borrow a build buffer and an extract buffer from the pools, make a synchronous
 * call and read one string reply. The two setters send a string asynchronously and read no reply.
 * Incoming setName and setShortName callbacks are decoded by the nested invokers and passed on to
 * the registered listeners, whose array is replaced under a lock rather than edited in place.
 */
using System;
using GaltaVan.Com;
using GaltaVan.Com.Socket;
using GaltaVan.LabAssistant.Devices.Com.Rpc;

namespace GaltaVan.LabAssistant.Devices.Com.Client {
    public sealed class DeviceSupervisorRPC : RPCClient {
        /// <summary>
        /// Handles the setName callback registered in registerFunctions, reading from the owner's
        /// current listener array.
        /// </summary>
        private sealed class setNameCallbackInvoker : RPC.CallbackInvoker {
            private DeviceSupervisorRPC owner;

            internal setNameCallbackInvoker(DeviceSupervisorRPC owner) {
                this.owner = owner;
            }

            /// <summary>
            /// Reads exactly one string from the callback payload and passes it with the call time
            /// to each listener in registration order. foreach reads owner.listeners once, so a
            /// listener added or removed during the loop only takes part from the next callback on.
            /// </summary>
            public void invoke(double _time, ExtractBuffer _input) {
                String name = _input.readString();
                foreach (DeviceSupervisorListener l in owner.listeners) {
                    l.setNameCallback(_time, name);
                }
            }
        }

        /// <summary>
        /// Same as setNameCallbackInvoker, but forwards to setShortNameCallback.
        /// </summary>
        private sealed class setShortNameCallbackInvoker : RPC.CallbackInvoker {
            private DeviceSupervisorRPC owner;

            internal setShortNameCallbackInvoker(DeviceSupervisorRPC owner) {
                this.owner = owner;
            }

            public void invoke(double _time, ExtractBuffer _input) {
                String name = _input.readString();
                foreach (DeviceSupervisorListener l in owner.listeners) {
                    l.setShortNameCallback(_time, name);
                }
            }
        }

        /// <summary>
        /// Indices returned by addFunction in registerFunctions; each public call passes its index
        /// so the base client addresses the matching remote function. They stay 0 until
        /// registerFunctions has run.
        /// </summary>
        private int indexgetIdDevice;
        private int indexsetName;
        private int indexgetName;
        private int indexsetShortName;
        private int indexgetShortName;

        /// <summary>
        /// Starts empty rather than null, so callbacks that arrive before any addListener loop zero
        /// times.
        /// </summary>
        private DeviceSupervisorListener[] listeners = new DeviceSupervisorListener[0];

        public DeviceSupervisorRPC(ReceiverSocket receiver, ExtensiveRPCInfo rpcInfo) : base(receiver, rpcInfo) {

            // Must run in the constructor, before any call, so that the index fields hold the
            // registered indices.
            registerFunctions();
        }

        public void addListener(DeviceSupervisorListener listener) {
            lock (this) {
                // Copies into an array one longer and appends; the same listener may be added
                // twice and is then called twice per callback.
                DeviceSupervisorListener[] newListeners = new DeviceSupervisorListener[listeners.Length + 1];
                for (int i = 0; i < listeners.Length; i++) {
                    newListeners[i] = listeners[i];
                }
                newListeners[listeners.Length] = listener;
                listeners = newListeners;
            }
        }

        public void removeListener(DeviceSupervisorListener listener) {
            lock (this) {
                int removeCount = 0;
                DeviceSupervisorListener[] kept = new DeviceSupervisorListener[listeners.Length];
                // Removes every occurrence by compacting into a scratch array, so the array
                // that callbacks may be reading is not edited before it is swapped out.
                for (int i = 0; i < listeners.Length; i++) {
                    if (listeners[i] != listener) {
                        kept[removeCount++] = listeners[i];
                    }
                }
                // Example: removing A from [A, B, A] gives kept = [B, null, null] and removeCount
                // = 1, so the new array is [B]. removeCount counts the entries kept, not the ones
                // removed.
                DeviceSupervisorListener[] newListeners = new DeviceSupervisorListener[removeCount];
                for (int i = 0;i < removeCount;i++) {
                    newListeners[i] = kept[i];
                }
                listeners = newListeners;
            }
        }

        /// <summary>
        /// calls remote procedure getIdDevice
        /// returns the device id string
        /// </summary>
        public String getIdDevice() {
            BuildBuffer _input = buildBufferPool.getBuildBufferSynchronized();
            ExtractBuffer _output = extractBufferPool.getExtractBufferSynchronized();
            // Passes _output to receive the reply; the input buffer goes back to its pool as soon
            // as the call returns, and the output buffer only after its string has been read.
            sendSynchronFunc(indexgetIdDevice, _input, _output);
            buildBufferPool.returnObjectSynchronized(_input);
            try {
                String v = _output.readString();
                extractBufferPool.returnObjectSynchronized(_output);
                return v;
            } catch (Exception) {
                throw new RPCException("Failed to parse response");
            }
        }

        /// <summary>
        /// calls remote procedure setName
        /// </summary>
        public void setName(String name) {
            BuildBuffer buildBuffer = buildBufferPool.getBuildBufferSynchronized();
            buildBuffer.appendString(name);
            // Asynchronous: no reply is read, so the buffer goes back to the pool right after
            // sending.
            sendAsynchronCall(indexsetName, buildBuffer);
            buildBufferPool.returnObjectSynchronized(buildBuffer);
        }

        /// <summary>
        /// calls remote procedure getName
        /// returns the name
        /// </summary>
        public String getName() {
            BuildBuffer _input = buildBufferPool.getBuildBufferSynchronized();
            ExtractBuffer _output = extractBufferPool.getExtractBufferSynchronized();
            sendSynchronFunc(indexgetName, _input, _output);
            buildBufferPool.returnObjectSynchronized(_input);
            try {
                String v = _output.readString();
                extractBufferPool.returnObjectSynchronized(_output);
                return v;
            } catch (Exception) {
                throw new RPCException("Failed to parse response");
            }
        }

        /// <summary>
        /// calls remote procedure setShortName
        /// </summary>
        public void setShortName(String name) {
            BuildBuffer buildBuffer = buildBufferPool.getBuildBufferSynchronized();
            buildBuffer.appendString(name);
            sendAsynchronCall(indexsetShortName, buildBuffer);
            buildBufferPool.returnObjectSynchronized(buildBuffer);
        }

        /// <summary>
        /// calls remote procedure getShortName
        /// returns the short name
        /// </summary>
        public String getShortName() {
            BuildBuffer _input = buildBufferPool.getBuildBufferSynchronized();
            ExtractBuffer _output = extractBufferPool.getExtractBufferSynchronized();
            sendSynchronFunc(indexgetShortName, _input, _output);
            buildBufferPool.returnObjectSynchronized(_input);
            try {
                String v = _output.readString();
                extractBufferPool.returnObjectSynchronized(_output);
                return v;
            } catch (Exception) {
                throw new RPCException("Failed to parse response");
            }
        }

        private void registerFunctions() {
            // Synchronous functions declare the return type TStr, no parameters and no callback
            // invoker.
            indexgetIdDevice = addFunction(new RPC.SynchronRemoteFunction(
                "getIdDevice",
                "TStr",
                new String[] { },
                null));

            // Asynchronous functions declare their parameter as a type/name pair and get the
            // invoker that handles the callback of the same name.
            indexsetName = addFunction(new RPC.AsynchronRemoteFunction(
                "setName",
                new String[] { "TStr", "name" },
                new setNameCallbackInvoker(this)));

            indexgetName = addFunction(new RPC.SynchronRemoteFunction(
                "getName",
                "TStr",
                new String[] { },
                null));

            indexsetShortName = addFunction(new RPC.AsynchronRemoteFunction(
                "setShortName",
                new String[] { "TStr", "name" },
                new setShortNameCallbackInvoker(this)));

            indexgetShortName = addFunction(new RPC.SynchronRemoteFunction(
                "getShortName",
                "TStr",
                new String[] { },
                null));

        }
    }
}
