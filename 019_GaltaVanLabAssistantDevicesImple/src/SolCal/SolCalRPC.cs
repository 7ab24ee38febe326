/*
 * Client-side proxy, built on RPCClient, for a remote unit that has stirrers, a heater and board
 * info and type records. The constructor registers every remote function this class calls and
 * every report the unit can send back, and keeps the ids returned by addFunction in the index
 * fields. Each call method packs its arguments into a pooled build buffer in the order of the
 * registered signature. It then either waits for a reply read from a pooled extract buffer, or
 * sends the call without a reply. Incoming reports reach the nested invoker classes, which unpack
 * them and hand them to each SolCalListener. The listener array is replaced, never changed in
 * place, under a lock on this object.
 */
using System;
using System.Resources;

using GaltaVan.LabAssistant.Drivers.Serial;
using GaltaVan.LabAssistant.Drivers.NetworkCore.NetworkAccessClient;
using GaltaVan.Util.ExceptionTraceSupport;
using GaltaVan.LabAssistant.Cores.Server;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Devices.Com.Sockets;
using GaltaVan.LabAssistant.Devices.Common;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.SolCal
{
	public sealed class SolCalRPC : RPCClient
	{
		/// <summary>
		/// Each index field holds the id that addFunction returned in registerFunctions, and its
		/// call method passes it to sendSynchronFunc or sendAsynchronCall, so the fields only have
		/// meaning once the constructor has run.
		/// </summary>
		int indexreadInfo;
		int indexwriteInfo;
		int indexreadType;
		int indexwriteType;
		int indexsetReportEnable;
		int indexGetStirrerPulsesPerRev;
		int indexSetStirrerPulsesPerRev;
		int indexSetStirrerPID;
		int indexSetStirrerRate;
		int indexSetStirrerApproxUnregulatedRate;
		int indexGetStirrerTick;
		int indexGetStirrerSetRate;
		int indexGetIsStirrerRegulated;
		int indexGetStirrerApproxMaxRate;
		int indexSetStirrerApproxMaxRate;
		int indexSetHeaterOutput;

		/// <summary>
		/// Copy-on-write array: add and remove build a new array and swap it in, so invokers can
		/// iterate it without taking the lock.
		/// </summary>
		SolCalListener[] listeners;

		public SolCalRPC(GaltaVan.Com.Socket.ReceiverSocket receiver, ExtensiveRPCInfo rpcInfo)
			: base(receiver, rpcInfo)
		{
			// Set before registerFunctions so an invoker registered there never iterates a null
			// array.
			this.listeners = new SolCalListener[0];
			registerFunctions();
		}

		/// <summary>
		/// Appends at the end, so listeners are called in the order they were added. There is no
		/// duplicate check: a listener added twice is called twice per report. For example, with
		/// two listeners a three-slot array is built, and the new listener goes into slot 2.
		/// </summary>
		public void addListener(SolCalListener listener) 
		{
			SolCalListener[] list;

			// Serializes add and remove so two concurrent changes cannot each copy the same old
			// array and lose the other's update; invokers do not take this lock.
			lock (this)
			{
				list = new SolCalListener[listeners.Length + 1];

				for (int i = 0; i < listeners.Length; i++)
				{
					list[i] = listeners[i];
				}

				list[listeners.Length] = listener;

				// The finished array is published in one assignment, so an invoker already in its
				// foreach keeps the old array, and a listener added during a report first hears
				// the next one.
				listeners = list;
			}
		}

		/// <summary>
		/// Works in two passes: it compacts into a full-length scratch array, then copies into an
		/// exact-size one. Example: [A, B, A] minus A leaves kept = [B, null, null] and lastgoodidx
		/// = 1, giving [B].
		/// </summary>
		public void removeListener(SolCalListener listener)
		{
			int lastgoodidx; 
		
			SolCalListener[] list;

			lock (this)
			{
				lastgoodidx = 0;
				SolCalListener[] kept = new SolCalListener[listeners.Length];

				for (int i = 0; i < listeners.Length; i++)
				{
					if (listeners[i] != listener)
					{
						// Compacts the kept entries to the front of a scratch array, before the
						// replacement is built. Every entry equal to the listener is
						// dropped, so a listener added twice is removed completely; removing an
						// unknown listener leaves the count unchanged.
						kept[lastgoodidx++] = listeners[i];
					}
				}

				// Copying only lastgoodidx entries leaves out the trailing null slots of kept, so
				// invokers never call a null listener.
				list = new SolCalListener[lastgoodidx];

				for (int i=0; i< lastgoodidx; i++)
				{
					list[i] = kept[i];
				}

				listeners = list;
			}

		}

		/// <summary>
		/// Read board info.
		/// </summary>
		public string readInfo(int board)
		{ 
		
			// The board is written as int16 to match the registered "int16 board" signature.
			// sendSynchronFunc fills the extract buffer with the reply before it returns, so the
			// build buffer can go back to the pool right after.
			GaltaVan.Com.BuildBuffer _buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			_buildBuffer.appendInt16(board);
			GaltaVan.Com.ExtractBuffer _extractBuffer = extractBufferPool.getExtractBufferSynchronized();

			sendSynchronFunc(indexreadInfo, _buildBuffer, _extractBuffer);

			buildBufferPool.returnObjectSynchronized(_buildBuffer);

			// Any exception while reading the reply becomes an RPCException with a fixed message;
			// the original exception is not attached.
			try
			{
				String ret_val = _extractBuffer.readString();

				// The extract buffer is only handed back after the string has been read out of it.
				extractBufferPool.returnObjectSynchronized(_extractBuffer);

				return ret_val;
			}
			catch (Exception)
			{
				throw new RPCException("Failed to parse response");
			}
		}

		///<summary>
		/// Write board info.
		///</summary>
		public void writeInfo(int board, string info)
		{
			// Board then info, the order registered for writeInfo. It is registered as synchronous
			// with a "void" result, so the caller waits for the unit's reply, and the extract
			// buffer is taken and returned unread.
			GaltaVan.Com.BuildBuffer _buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			_buildBuffer.appendInt16(board);
			_buildBuffer.appendString(info);
			GaltaVan.Com.ExtractBuffer _extractBuffer = extractBufferPool.getExtractBufferSynchronized();

			sendSynchronFunc(indexwriteInfo, _buildBuffer, _extractBuffer);

			buildBufferPool.returnObjectSynchronized(_buildBuffer);
			extractBufferPool.returnObjectSynchronized(_extractBuffer);
		}

		///<summary>
		/// Get board type.
		///</summary>
		public string readType(int board)
		{ 
		
			// Same shape as readInfo, sent under the readType id.
			GaltaVan.Com.BuildBuffer _buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			_buildBuffer.appendInt16(board);
			GaltaVan.Com.ExtractBuffer _extractBuffer = extractBufferPool.getExtractBufferSynchronized();

			sendSynchronFunc(indexreadType, _buildBuffer, _extractBuffer);

			buildBufferPool.returnObjectSynchronized(_buildBuffer);

			try
			{
				String ret_val = _extractBuffer.readString();

				extractBufferPool.returnObjectSynchronized(_extractBuffer);

				return ret_val;
			}
			catch (Exception)
			{
				throw new RPCException("Failed to parse response");
			}
		}

		///<summary>
		/// Set board type.
		///</summary>
		public void writeType(int board, string info)
		{
			// Same wire layout as writeInfo, sent under the writeType id.
			GaltaVan.Com.BuildBuffer _buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			_buildBuffer.appendInt16(board);
			_buildBuffer.appendString(info);
			GaltaVan.Com.ExtractBuffer _extractBuffer = extractBufferPool.getExtractBufferSynchronized();

			sendSynchronFunc(indexwriteType, _buildBuffer, _extractBuffer);

			buildBufferPool.returnObjectSynchronized(_buildBuffer);
			extractBufferPool.returnObjectSynchronized(_extractBuffer);
		}
		
		/// <summary>
		/// Enables / Disables the named report from the unit.
		/// </summary>
		public void setReportEnable(string name,Boolean enable)
		{ 
		
			// The name, then the flag, as registered. The call is asynchronous, so no extract
			// buffer is taken and the caller gets no sign of whether the report was switched.
			GaltaVan.Com.BuildBuffer _buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			_buildBuffer.appendString(name);
			_buildBuffer.appendBoolean(enable);

			sendAsynchronCall(indexsetReportEnable, _buildBuffer);

			buildBufferPool.returnObjectSynchronized(_buildBuffer);
		}

		///<summary>
		/// Get the number of pulses per stirrer revolution.
		///</summary>
		public int GetStirrerPulsesPerRev()
		{ 
			// The build buffer stays empty because the function is registered with no parameters.
			// The int16 reply is widened to int.
			GaltaVan.Com.BuildBuffer _buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			GaltaVan.Com.ExtractBuffer _extractBuffer = extractBufferPool.getExtractBufferSynchronized();

			sendSynchronFunc(indexGetStirrerPulsesPerRev, _buildBuffer, _extractBuffer);

			buildBufferPool.returnObjectSynchronized(_buildBuffer);

			try
			{
				int ret_val = _extractBuffer.readInt16();

				extractBufferPool.returnObjectSynchronized(_extractBuffer);

				return ret_val;
			}
			catch (Exception)
			{
				throw new RPCException("Failed to parse response");
			}
		}

		///<summary>
		/// Set the number of pulses per stirrer revolution.
		///</summary>
		public void SetStirrerPulsesPerRev(int numPulsesPerRevolution)
		{ 
			// Sent as int16 and without a reply, so a bad value is not reported back here.
			GaltaVan.Com.BuildBuffer _buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			_buildBuffer.appendInt16(numPulsesPerRevolution);

			sendAsynchronCall(indexSetStirrerPulsesPerRev, _buildBuffer);

			buildBufferPool.returnObjectSynchronized(_buildBuffer);
		}

		///<summary>
		/// Set the stirrer PID coefficients.
		///</summary>
		public void SetStirrerPID(float p, float i, float d)
		{ 
			// The three gains are written in p, i, d order; the unit reads them by position, so
			// swapping them would set the wrong gains.
			GaltaVan.Com.BuildBuffer _buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			_buildBuffer.appendFloat(p);
			_buildBuffer.appendFloat(i);
			_buildBuffer.appendFloat(d);

			sendAsynchronCall(indexSetStirrerPID, _buildBuffer);

			buildBufferPool.returnObjectSynchronized(_buildBuffer);
		}

		///<summary>
		/// Set the rate (revolutions per second) for the target stirrer.
		///</summary>
		public void SetStirrerRate(int index,float rps)
		{ 
		
			// The stirrer index goes first as int16, then the rate as float.
			GaltaVan.Com.BuildBuffer _buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			_buildBuffer.appendInt16(index);
			_buildBuffer.appendFloat(rps);

			sendAsynchronCall(indexSetStirrerRate, _buildBuffer);

			buildBufferPool.returnObjectSynchronized(_buildBuffer);
		}

		///<summary>
		/// Set the approximate rate of an unregulated stirrer.
		///</summary>
		public void SetStirrerApproxUnregulatedRate(int index,float approxRps)
		{ 
		
			// Same layout as SetStirrerRate, under its own id.
			GaltaVan.Com.BuildBuffer _buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			_buildBuffer.appendInt16(index);
			_buildBuffer.appendFloat(approxRps);

			sendAsynchronCall(indexSetStirrerApproxUnregulatedRate, _buildBuffer);

			buildBufferPool.returnObjectSynchronized(_buildBuffer);
		}

		///<summary>
		/// Get the tick value for the specified stirrer.
		///</summary>
		public int GetStirrerTick(int index)
		{ 
			// The reply is an int16 that is widened to int on return.
			GaltaVan.Com.BuildBuffer _buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			_buildBuffer.appendInt16(index);
			GaltaVan.Com.ExtractBuffer _extractBuffer = extractBufferPool.getExtractBufferSynchronized();

			sendSynchronFunc(indexGetStirrerTick, _buildBuffer, _extractBuffer);

			buildBufferPool.returnObjectSynchronized(_buildBuffer);

			try
			{
				int ret_val = _extractBuffer.readInt16();

				extractBufferPool.returnObjectSynchronized(_extractBuffer);

				return ret_val;
			}
			catch (Exception)
			{
				throw new RPCException("Failed to parse response");
			}
		}

		///<summary>
		/// Get the control set rate for the specified stirrer.
		///</summary>
		public float GetStirrerSetRate(int indexStirrer)
		{ 
			// The stirrer index is sent as int16; the reply is one float.
			GaltaVan.Com.BuildBuffer _buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			_buildBuffer.appendInt16(indexStirrer);
			GaltaVan.Com.ExtractBuffer _extractBuffer = extractBufferPool.getExtractBufferSynchronized();

			sendSynchronFunc(indexGetStirrerSetRate, _buildBuffer, _extractBuffer);

			buildBufferPool.returnObjectSynchronized(_buildBuffer);

			try
			{
				float ret_val = (Single)_extractBuffer.readFloat();

				extractBufferPool.returnObjectSynchronized(_extractBuffer);

				return ret_val;
			}
			catch (Exception)
			{
				throw new RPCException("Failed to parse response");
			}
		}

		///<summary>
		/// Returns true if the specified stirrer is regulated.
		///</summary>
		public bool GetIsStirrerRegulated(int indexStirrer)
		{ 
			// The reply is read as a single boolean.
			GaltaVan.Com.BuildBuffer _buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			_buildBuffer.appendInt16(indexStirrer);
			GaltaVan.Com.ExtractBuffer _extractBuffer = extractBufferPool.getExtractBufferSynchronized();

			sendSynchronFunc(indexGetIsStirrerRegulated, _buildBuffer, _extractBuffer);

			buildBufferPool.returnObjectSynchronized(_buildBuffer);

			try
			{
				Boolean ret_val = _extractBuffer.readBoolean();

				extractBufferPool.returnObjectSynchronized(_extractBuffer);

				return ret_val;
			}
			catch (Exception)
			{
				throw new RPCException("Failed to parse response");
			}
		}


		///<summary>
		/// Returns the approximate maximum rate.
		///</summary>
		public float GetStirrerApproxMaxRate()
		{ 
			// No arguments are sent; the reply is one float.
			GaltaVan.Com.BuildBuffer _buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			GaltaVan.Com.ExtractBuffer _extractBuffer = extractBufferPool.getExtractBufferSynchronized();

			sendSynchronFunc(indexGetStirrerApproxMaxRate, _buildBuffer, _extractBuffer);

			buildBufferPool.returnObjectSynchronized(_buildBuffer);

			try
			{
				float ret_val = (Single)_extractBuffer.readFloat();

				extractBufferPool.returnObjectSynchronized(_extractBuffer);

				return ret_val;
			}
			catch (Exception)
			{
				throw new RPCException("Failed to parse response");
			}
		}


		///<summary>
		/// Set the approximate maximum rate.
		///</summary>
		public void SetStirrerApproxMaxRate(float maxRate)
		{ 
			// Unlike the other setters, this one is registered as synchronous, so the caller
			// blocks until the unit replies, although nothing is read from the reply.
			GaltaVan.Com.BuildBuffer _buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			_buildBuffer.appendFloat(maxRate);
			GaltaVan.Com.ExtractBuffer _extractBuffer = extractBufferPool.getExtractBufferSynchronized();

			sendSynchronFunc(indexSetStirrerApproxMaxRate, _buildBuffer, _extractBuffer);

			buildBufferPool.returnObjectSynchronized(_buildBuffer);
			extractBufferPool.returnObjectSynchronized(_extractBuffer);
		}

		///<summary>
		/// Set the output level of the heater.
		///</summary>
		public void SetHeaterOutput(int indexAmplitude)
		{ 
			// A single int16, sent without a reply.
			GaltaVan.Com.BuildBuffer _buildBuffer = buildBufferPool.getBuildBufferSynchronized();
			_buildBuffer.appendInt16(indexAmplitude);

			sendAsynchronCall(indexSetHeaterOutput, _buildBuffer);

			buildBufferPool.returnObjectSynchronized(_buildBuffer);
		}

		/// <summary>
		/// Each parameter array lists type and name pairs, so its length is twice the parameter
		/// count: SetStirrerPID has 6 entries for three floats. SynchronRemoteFunction also carries
		/// a result type ("TStr", "int16", "float", "bool" or "void"), while
		/// AsynchronRemoteFunction has none.
		/// </summary>
		private void registerFunctions()
		{
			indexreadInfo = addFunction(new SynchronRemoteFunction("readInfo", "TStr", new String[2]{"int16", "board"}, null));
			indexwriteInfo = addFunction(new SynchronRemoteFunction("writeInfo", "void", new String[4]{"int16", "board", "TStr", "info"}, null));
			indexreadType = addFunction(new SynchronRemoteFunction("readType", "TStr", new String[2]{"int16", "board"}, null));
			indexwriteType = addFunction(new SynchronRemoteFunction("writeType", "void", new String[4]{"int16", "board", "TStr", "info"}, null));
			indexsetReportEnable = addFunction(new AsynchronRemoteFunction("setReportEnable", new String[4]{"TStr", "name", "bool", "enable"}, null));
			indexGetStirrerPulsesPerRev = addFunction(new SynchronRemoteFunction("GetStirrerPulsesPerRev", "int16", new String[0], null));
			indexSetStirrerPulsesPerRev = addFunction(new AsynchronRemoteFunction("SetStirrerPulsesPerRev", new String[2]{"int16", "numPulsesPerRevolution"}, null));
			indexSetStirrerPID = addFunction(new AsynchronRemoteFunction("SetStirrerPID", new String[6]{"float", "p", "float", "i", "float", "d"}, null));
			indexSetStirrerRate = addFunction(new AsynchronRemoteFunction("SetStirrerRate", new String[4]{"int16", "index", "float", "rps"}, null));
			indexSetStirrerApproxUnregulatedRate = addFunction(new AsynchronRemoteFunction("SetStirrerApproxUnregulatedRate", new String[4]{"int16", "index", "float", "approxRps"}, null));
			indexGetStirrerTick = addFunction(new SynchronRemoteFunction("GetStirrerTick", "int16", new String[2]{"int16", "index"}, null));
			indexGetStirrerSetRate = addFunction(new SynchronRemoteFunction("GetStirrerSetRate", "float", new String[2]{"int16", "indexStirrer"}, null));
			indexGetIsStirrerRegulated = addFunction(new SynchronRemoteFunction("GetIsStirrerRegulated", "bool", new String[2]{"int16", "indexStirrer"}, null));
			indexGetStirrerApproxMaxRate = addFunction(new SynchronRemoteFunction("GetStirrerApproxMaxRate", "float", new String[0], null));
			indexSetStirrerApproxMaxRate = addFunction(new SynchronRemoteFunction("SetStirrerApproxMaxRate", "void", new String[2]{"float", "maxRate"}, null));
			indexSetHeaterOutput = addFunction(new AsynchronRemoteFunction("SetHeaterOutput", new String[2]{"int16", "indexAmplitude"}, null));

			// Local functions are the reports the unit calls on this side. Their ids are not kept
			// because this class never sends them. Each is bound to an invoker that holds this
			// instance, and the argument layout here must match the reads in that invoker.
			addFunction(new AsynchronLocalFunction("onHeaterReadout", new String[4]{"double", "time", "double", "ad"}, new onHeaterReadoutInvoker(this), false));
			addFunction(new AsynchronLocalFunction("onBridgeSensorReadout", new String[4]{"double", "time", "double", "ad"}, new onBridgeSensorReadoutInvoker(this), false));
			addFunction(new AsynchronLocalFunction("onButtonPressed", new String[2]{"double", "time"}, new onButtonPressedInvoker(this), false));
			addFunction(new AsynchronLocalFunction("StirrerRate", new String[8]{"double", "time", "int16", "indexStirrer", "float", "rpsStirrer", "bool", "inexactRate"}, new StirrerRateInvoker(this), false));
			addFunction(new AsynchronLocalFunction("StirrerOutput", new String[6]{"double", "time", "float", "outputStirrer1", "float", "outputStirrer2"}, new StirrerOutputInvoker(this), false));
		}
		/// <summary>
		/// Reads the two doubles in registered order, time then ad, and passes them on unchanged.
		/// </summary>
		private sealed class onHeaterReadoutInvoker : AsynchronCallInvoker, Invoker
		{
			SolCalRPC owner;
			internal onHeaterReadoutInvoker(SolCalRPC owner)
			{
				this.owner=owner;
			}

			public void invoke(GaltaVan.Com.ExtractBuffer _input)
			{
				System.Double _time = (System.Double)_input.readDouble();
				System.Double _ad = (System.Double)_input.readDouble();
				// foreach reads the listeners field once, so it sees one whole array. If a
				// listener throws, the listeners after it are not called for this report.
				foreach(SolCalListener listener in owner.listeners)
				listener.onHeaterReadout(_time, _ad);
			}
		}
		/// <summary>
		/// Same layout as onHeaterReadout, time then ad, but each listener gets
		/// onBridgeSensorReadout.
		/// </summary>
		private sealed class onBridgeSensorReadoutInvoker : AsynchronCallInvoker, Invoker
		{
			SolCalRPC owner;
			internal onBridgeSensorReadoutInvoker(SolCalRPC owner)
			{
				this.owner=owner;
			}

			public void invoke(GaltaVan.Com.ExtractBuffer _input)
			{
				System.Double _time = (System.Double)_input.readDouble();
				System.Double _ad = (System.Double)_input.readDouble();
				foreach(SolCalListener listener in owner.listeners)
				listener.onBridgeSensorReadout(_time, _ad);
			}
		}
		/// <summary>
		/// Only the time stamp is sent with a button press.
		/// </summary>
		private sealed class onButtonPressedInvoker : AsynchronCallInvoker, Invoker
		{
			SolCalRPC owner;
			internal onButtonPressedInvoker(SolCalRPC owner)
			{
				this.owner=owner;
			}

			public void invoke(GaltaVan.Com.ExtractBuffer _input)
			{
				System.Double _time = (System.Double)_input.readDouble();
				foreach(SolCalListener listener in owner.listeners)
				listener.onButtonPressed(_time);
			}
		}
		/// <summary>
		/// Reads time, stirrer index, rate and the inexact flag, in the order of the StirrerRate
		/// registration.
		/// </summary>
		private sealed class StirrerRateInvoker : AsynchronCallInvoker, Invoker
		{
			SolCalRPC owner;
			internal StirrerRateInvoker(SolCalRPC owner)
			{
				this.owner=owner;
			}

			public void invoke(GaltaVan.Com.ExtractBuffer _input)
			{
				System.Double _time = (System.Double)_input.readDouble();
				// The int16 index is widened to Int32 before it is handed to the listeners.
				System.Int32 _indexStirrer = _input.readInt16();
				System.Single _rpsStirrer = (System.Single)_input.readFloat();
				System.Boolean _inexactRate = _input.readBoolean();
				foreach(SolCalListener listener in owner.listeners)
				listener.StirrerRate(_time, _indexStirrer, _rpsStirrer, _inexactRate);
			}
		}
		/// <summary>
		/// Reads the time, then the outputs of stirrer 1 and stirrer 2, both as floats, in
		/// registered order.
		/// </summary>
		private sealed class StirrerOutputInvoker : AsynchronCallInvoker, Invoker
		{
			SolCalRPC owner;
			internal StirrerOutputInvoker(SolCalRPC owner)
			{
				this.owner=owner;
			}

			public void invoke(GaltaVan.Com.ExtractBuffer _input)
			{
				System.Double _time = (System.Double)_input.readDouble();
				System.Single _outputStirrer1 = (System.Single)_input.readFloat();
				System.Single _outputStirrer2 = (System.Single)_input.readFloat();
				foreach(SolCalListener listener in owner.listeners)
				listener.StirrerOutput(_time, _outputStirrer1, _outputStirrer2);
			}
		}
	}
}
