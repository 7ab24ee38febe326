// Stand-in for the RPC server side of an instrument on the accessory box's stream bus, which these
// machines lack: the calls that its driver makes, each run under the instrument's lock, and the
// reports (a time and float values) that it sends.
using System;
using System.Collections.Generic;
using GaltaVan.Com;
using GaltaVan.Com.Socket;
using GaltaVan.LabAssistant.Devices.Com.Rpc;

namespace AccessoryBox
{
	/// <summary>
	/// Registers an instrument's remote calls and reports on an RPCServer. Each local call runs
	/// under the lock given to the constructor. A report must be registered with Report before Send
	/// can look it up by name.
	/// </summary>
	public abstract class StandInServer : RPCServer
	{
		private readonly object syncRoot;
		private readonly Dictionary<string, int> reports = new Dictionary<string, int>();

		protected StandInServer(ReceiverSocket receiver, object syncRoot) : base(receiver)
		{
			this.syncRoot = syncRoot;
		}

		protected void Report(string name, params string[] values)
		{
			string[] parameters = new string[2 + 2 * values.Length];
			parameters[0] = "double";
			parameters[1] = "time";
			for (int i = 0; i < values.Length; i++)
			{
				parameters[2 + 2 * i] = "float";
				parameters[3 + 2 * i] = values[i];
			}
			reports[name] = addFunction(new AsynchronRemoteFunction(name, parameters, null));
		}

		internal void Send(string name, double time, params double[] values)
		{
			BuildBuffer args = new BuildBuffer();
			args.appendDouble(time);
			foreach (double value in values)
				args.appendFloat((float)value);
			sendAsynchronCall(reports[name], args);
		}

		internal void Synchron(string name, string result, string[] parameters, Func<ExtractBuffer, string> call)
		{
			addFunction(new SynchronLocalFunction(name, result, parameters, new SynchronCall(this, call, result), false));
		}

		internal void Asynchron(string name, string[] parameters, Action<ExtractBuffer> call)
		{
			addFunction(new AsynchronLocalFunction(name, parameters, new AsynchronCall(this, call), false));
		}

		private class SynchronCall : SynchronCallInvoker, Invoker
		{
			private readonly StandInServer server;
			private readonly Func<ExtractBuffer, string> call;
			private readonly string result;

			internal SynchronCall(StandInServer server, Func<ExtractBuffer, string> call, string result)
			{
				this.server = server;
				this.call = call;
				this.result = result;
			}

			public void invoke(ExtractBuffer input, BuildBuffer output)
			{
				string value;
				lock (server.syncRoot)
					value = call(input);
				if (result == "TStr")
					output.appendString(value);
			}
		}

		private class AsynchronCall : AsynchronCallInvoker, Invoker
		{
			private readonly StandInServer server;
			private readonly Action<ExtractBuffer> call;

			internal AsynchronCall(StandInServer server, Action<ExtractBuffer> call)
			{
				this.server = server;
				this.call = call;
			}

			public void invoke(ExtractBuffer input)
			{
				lock (server.syncRoot)
					call(input);
			}
		}
	}
}
