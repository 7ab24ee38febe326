/*
 * Exposes a multimeter channel controller over RPC. The constructor registers nine incoming
 * asynchronous commands, one synchronous query and one outgoing notification with the RPCServer
 * base. When a call arrives, its invoker reads the arguments from the ExtractBuffer in the order
 * of the descriptor pairs and calls the matching abstract method, which a subclass implements. In
 * the other direction, OnSampleRead packs a sample and sends it through the function index saved
 * at registration. The descriptor order, the invoker read order and the abstract signatures must
 * stay in step for the wire format to match.
 */
using System;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using static GaltaVan.LabAssistant.Devices.Com.Rpc.RPC;
using GaltaVan.Com;
using GaltaVan.Com.Socket;

namespace GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters
{
	public abstract class ChannelControllerServerRPC : RPCServer
	{
		/// <summary>
		/// Index that addFunction returned for the remote OnSampleRead function. OnSampleRead uses
		/// it to address outgoing calls, so it only holds a meaningful value after
		/// registerFunctions has run.
		/// </summary>
		private int indexOnSampleRead;

	    public abstract void setChannelName(int channel, string name);

        public abstract void setChannelFunction(int channel, string function, double range, double resolution);

        public abstract void setChannelScaling(int channel, double gain, double offset, string unit);

	    public abstract void setChannelScalingEnabled(int channel, bool enabled);

	    public abstract void setChannelDelay(int channel, double delay);

	    public abstract void setScanInclude(int channel, bool include);

        public abstract void setScanAlways(bool enable);

        public abstract void setTrigTimer(double trigTimer);

        public abstract void restartScan();

        public abstract string GetIdDevice();

        /// <summary>
        /// Registration runs right after the base constructor, so the function table and
        /// indexOnSampleRead are filled by the time construction returns.
        /// </summary>
        public ChannelControllerServerRPC(ReceiverSocket receiver) : base(receiver)
        {
            registerFunctions();
        }

        /// <summary>
        /// Appends time, channel and value to a pooled buffer in the order the OnSampleRead
        /// descriptor declares (double, int32, double). It then queues the buffer as an
        /// asynchronous call, so no reply is awaited.
        /// </summary>
        public void OnSampleRead(double time, int channel, double value)
        {
            BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
            _output.appendDouble(time);
            _output.appendInt32(channel);
            _output.appendDouble(value);
            sendAsynchronCall(indexOnSampleRead, _output);
        }

        /// <summary>
        /// Each block builds a descriptor of alternating type and name strings, then adds a
        /// function that pairs a name with an invoker that decodes those parameters. Local
        /// functions are served by this object; the single remote function only describes what this
        /// side sends.
        /// </summary>
        private void registerFunctions()
        {
			{
				// An int32 followed by a string, which setChannelNameInvoker reads back in the
				// same order.
				string[] p = new String[]{
					"int32", "channel",
					"TStr", "name"
				};
				addFunction(new AsynchronLocalFunction("setChannelName", p, new setChannelNameInvoker(this), false));
			}

			{
				string[] p = new String[]{
					"int32", "channel",
					"TStr", "function",
					"double", "range",
					"double", "resolution"
				};
				addFunction(new AsynchronLocalFunction("setChannelFunction", p, new setChannelFunctionInvoker(this), false));
			}

			{
				string[] p = new String[]{
					"int32", "channel",
					"double", "gain",
					"double", "offset",
					"TStr", "unit"
				};
                addFunction(new AsynchronLocalFunction("setChannelScaling", p, new setChannelScalingInvoker(this), false));
			}

			{
				string[] p = new String[]{
					"int32", "channel",
					"bool", "enabled",
				};
                addFunction(new AsynchronLocalFunction("setChannelScalingEnabled", p, new setChannelScalingEnabledInvoker(this), false));
			}

			{
				string[] p = new String[]{
					"int32", "channel",
					"double", "delay",
				};
                addFunction(new AsynchronLocalFunction("setChannelDelay", p, new setChannelDelayInvoker(this), false));
			}

			{
				string[] p = new String[]{
					"int32", "channel",
					"bool", "include"
				};
				addFunction(new AsynchronLocalFunction("setScanInclude", p, new setScanIncludeInvoker(this), false));
			}

			{
				string[] p = new String[]{
					"bool", "enable"
				};
				addFunction(new AsynchronLocalFunction("setScanAlways", p, new setScanAlwaysInvoker(this), false));
			}

			{
				string[] p = new String[]{
					"double", "trigTimer"
				};
				addFunction(new AsynchronLocalFunction("setTrigTimer", p, new setTrigTimerInvoker(this), false));
			}

			{
				// An empty descriptor means restartScan carries no arguments.
				string[] p = new String[]{
				};
				addFunction(new AsynchronLocalFunction("restartScan", p, new restartScanInvoker(this), false));
			}

			{
				string[] p = new String[]{
					"double", "time",
					"int32", "channel",
					"double", "value"
				};
				// A remote function gets no invoker (null). Keeping its returned index is what
				// lets OnSampleRead target it later.
				indexOnSampleRead = addFunction(new AsynchronRemoteFunction("OnSampleRead", p, null));
			}

			{
				string[] p = new String[]{
				};
				// Synchronous, so the caller waits for the "TStr" return value that
				// GetIdDeviceInvoker writes into the output buffer.
				addFunction(new SynchronLocalFunction("GetIdDevice", "TStr", p, new GetIdDeviceInvoker(this), false));
			}
        }

		/// <summary>
		/// Decodes an int32 channel and a string name in descriptor order and forwards them to the
		/// owning server. The other asynchronous invokers below follow the same pattern with their
		/// own argument lists.
		/// </summary>
		private sealed class setChannelNameInvoker : AsynchronCallInvoker, Invoker
		{
		    public void invoke(ExtractBuffer _input)
			{
				int p0 = _input.readInt32();
				System.String p1 = _input.readString();
				owner.setChannelName(p0, p1);
			}
			internal setChannelNameInvoker(ChannelControllerServerRPC owner)
			{
				this.owner = owner;
			}
			private ChannelControllerServerRPC owner;
		}

		/// <summary>
		/// Reads channel, function name, range and resolution in fixed positions. Reading them in
		/// any other order would decode the stream into wrong values.
		/// </summary>
		private sealed class setChannelFunctionInvoker : AsynchronCallInvoker, Invoker
		{
		    public void invoke(ExtractBuffer _input)
			{
				int p0 = _input.readInt32();
				System.String p1 = _input.readString();
				double p2 = _input.readDouble();
				double p3 = _input.readDouble();
				owner.setChannelFunction(p0, p1, p2, p3);
			}
			internal setChannelFunctionInvoker(ChannelControllerServerRPC owner)
			{
				this.owner = owner;
			}
			private ChannelControllerServerRPC owner;
		}

		/// <summary>
		/// Here the string unit comes last, after gain and offset, unlike setChannelFunction, where
		/// the string is second.
		/// </summary>
		private sealed class setChannelScalingInvoker : AsynchronCallInvoker, Invoker
		{
            public void invoke(ExtractBuffer _input)
			{
				int p0 = _input.readInt32();
				double p1 = _input.readDouble();
				double p2 = _input.readDouble();
				System.String p3 = _input.readString();
				owner.setChannelScaling(p0, p1, p2, p3);
			}
			internal setChannelScalingInvoker(ChannelControllerServerRPC owner)
			{
				this.owner = owner;
			}
			private ChannelControllerServerRPC owner;
		}

        private sealed class setChannelScalingEnabledInvoker : AsynchronCallInvoker, Invoker
        {
            public void invoke(ExtractBuffer _input)
            {
                int p0 = _input.readInt32();
                bool p1 = _input.readBoolean();
                owner.setChannelScalingEnabled(p0, p1);
            }
            internal setChannelScalingEnabledInvoker(ChannelControllerServerRPC owner)
            {
                this.owner = owner;
            }
            private ChannelControllerServerRPC owner;
        }

        private sealed class setChannelDelayInvoker : AsynchronCallInvoker, Invoker
        {
            public void invoke(ExtractBuffer _input)
            {
                int p0 = _input.readInt32();
                double p1 = _input.readDouble();
                owner.setChannelDelay(p0, p1);
            }
            internal setChannelDelayInvoker(ChannelControllerServerRPC owner)
            {
                this.owner = owner;
            }
            private ChannelControllerServerRPC owner;
        }


		private sealed class setScanIncludeInvoker : AsynchronCallInvoker, Invoker
		{
            public void invoke(ExtractBuffer _input)
			{
				int p0 = _input.readInt32();
				bool p1 = _input.readBoolean();
				owner.setScanInclude(p0, p1);
			}
			internal setScanIncludeInvoker(ChannelControllerServerRPC owner)
			{
				this.owner = owner;
			}
			private ChannelControllerServerRPC owner;
		}

		private sealed class setScanAlwaysInvoker : AsynchronCallInvoker, Invoker
		{
            public void invoke(ExtractBuffer _input)
			{
				bool p0 = _input.readBoolean();
				owner.setScanAlways(p0);
			}
			internal setScanAlwaysInvoker(ChannelControllerServerRPC owner)
			{
				this.owner = owner;
			}
			private ChannelControllerServerRPC owner;
		}

        private sealed class setTrigTimerInvoker : AsynchronCallInvoker, Invoker
		{
            public void invoke(ExtractBuffer _input)
			{
				double p0 = _input.readDouble();
				owner.setTrigTimer(p0);
			}
			internal setTrigTimerInvoker(ChannelControllerServerRPC owner)
			{
				this.owner = owner;
			}
			private ChannelControllerServerRPC owner;
		}

        /// <summary>
        /// No arguments are read; the input buffer is ignored.
        /// </summary>
        private sealed class restartScanInvoker : AsynchronCallInvoker, Invoker
		{
            public void invoke(ExtractBuffer _input)
			{
				owner.restartScan();
			}
			internal restartScanInvoker(ChannelControllerServerRPC owner)
			{
				this.owner = owner;
			}
			private ChannelControllerServerRPC owner;
        }

        /// <summary>
        /// Unlike the asynchronous invokers, this one also receives an output buffer and fills it
        /// with the result that goes back to the caller.
        /// </summary>
        private sealed class GetIdDeviceInvoker : SynchronCallInvoker, Invoker
		{
            public void invoke(ExtractBuffer _input, BuildBuffer output)
			{
				System.String result = owner.GetIdDevice();
				output.appendString(result);
			}
			internal GetIdDeviceInvoker(ChannelControllerServerRPC owner)
			{
				this.owner = owner;
			}
			private ChannelControllerServerRPC owner;
		}
	}
}
