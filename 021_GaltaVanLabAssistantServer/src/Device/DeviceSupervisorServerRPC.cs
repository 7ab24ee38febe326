/*
 * Declares the server side of the device supervisor RPC interface: the constructor registers five
 * named functions with the RPCServer base, each bound to a small invoker that holds the owning
 * instance. When a request arrives, a synchronous invoker calls the matching abstract getter and
 * appends its string to the reply buffer, while an asynchronous one reads a string argument from
 * the input buffer and passes it to the matching setter. Subclasses supply the five abstract
 * methods.
 */
using GaltaVan.Com;
using GaltaVan.Com.Socket;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using static GaltaVan.LabAssistant.Devices.Com.Rpc.RPC;
using GaltaVan.LabAssistant.Util;

namespace GaltaVan.LabAssistant.Server.Device
{
    /**
	 * Device server remote procedure call interface for the
	 * DeviceSupervisor device implementation.
	 */
    public abstract class DeviceSupervisorServerRPC : RPCServer
    {
        public DeviceSupervisorServerRPC(ReceiverSocket receiver) : base(receiver)
        {
            // Runs inside the base constructor chain, before any subclass constructor body; it
            // only builds invokers, so the abstract methods are not reached until a call is
            // dispatched.
            registerFunctions();
        }

        public abstract string getIdDevice();


        public abstract void setName(string name);


        public abstract string getName();


        public abstract void setShortName(string name);


        public abstract string getShortName();

        private void registerFunctions()
        {
            // Getters are registered as synchronous with return type "TStr" and no arguments,
            // setters as asynchronous with one argument given as a type then name pair, "TStr" and
            // "name".
            addFunction(new SynchronLocalFunction("getIdDevice", "TStr", new string[] {
                    }, new getIdDeviceInvoker(this), false));
            addFunction(new AsynchronLocalFunction("setName", new string[] {
                        "TStr", "name"}, new setNameInvoker(this), true));
            addFunction(new SynchronLocalFunction("getName", "TStr", new string[] {
                        }, new getNameInvoker(this), false));
            addFunction(new AsynchronLocalFunction("setShortName", new string[] {
                        "TStr", "name"}, new setShortNameInvoker(this), true));
            addFunction(new SynchronLocalFunction("getShortName", "TStr", new string[] {
                        }, new getShortNameInvoker(this), false));
        }

        private sealed class getIdDeviceInvoker : SynchronCallInvoker
        {
            internal getIdDeviceInvoker(DeviceSupervisorServerRPC owner)
            {
                this.owner = owner;
            }


            /// <summary>
            /// The input buffer is not read since getIdDevice takes no arguments; the returned
            /// string is the only value written to the output.
            /// </summary>
            public void invoke(ExtractBuffer _input, BuildBuffer output)
            {
                string retVal = owner.getIdDevice();
                output.appendString(retVal);
            }

            private DeviceSupervisorServerRPC owner;
        }

        private sealed class setNameInvoker : AsynchronCallInvoker
        {
            internal setNameInvoker(DeviceSupervisorServerRPC owner)
            {
                this.owner = owner;
            }


            public void invoke(ExtractBuffer _input)
            {
                // Reads exactly one string, matching the single TStr argument registered for
                // setName; an asynchronous invoker has no output buffer, so nothing is sent back.
                string name_ = _input.readString();
                owner.setName(name_);
            }

            private DeviceSupervisorServerRPC owner;
        }

        private sealed class getNameInvoker : SynchronCallInvoker
        {
            internal getNameInvoker(DeviceSupervisorServerRPC owner)
            {
                this.owner = owner;
            }


            public void invoke(ExtractBuffer _input, BuildBuffer output)
            {
                string retVal = owner.getName();
                output.appendString(retVal);
            }

            private DeviceSupervisorServerRPC owner;
        }

        private sealed class setShortNameInvoker : AsynchronCallInvoker
        {
            internal setShortNameInvoker(DeviceSupervisorServerRPC owner)
            {
                this.owner = owner;
            }


            public void invoke(ExtractBuffer _input)
            {
                string name_ = _input.readString();
                owner.setShortName(name_);
            }

            private DeviceSupervisorServerRPC owner;
        }

        private sealed class getShortNameInvoker : SynchronCallInvoker
        {
            internal getShortNameInvoker(DeviceSupervisorServerRPC owner)
            {
                this.owner = owner;
            }


            public void invoke(ExtractBuffer _input, BuildBuffer output)
            {
                string retVal = owner.getShortName();
                output.appendString(retVal);
            }

            private DeviceSupervisorServerRPC owner;
        }
    }
}
