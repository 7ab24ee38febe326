/*
 * Acts as the client-side remote procedure proxy for a pump with attached stirrers. The
 * constructor calls registerFunctions, which registers every remote function and stores the index
 * addFunction returns for it. Each public method takes a pooled BuildBuffer and appends its
 * arguments in the order given in that function's type list. It then sends the buffer under the
 * stored index and returns it to the pool. Asynchronous calls return after sending, while
 * synchronous ones also read a typed result from a pooled ExtractBuffer. Calls arriving from the
 * remote side go to private invoker classes, which read their fields in registered order and pass
 * them to each entry of the listeners array.
 */
using System;
using System.Security;

using GaltaVan.Com;
using GaltaVan.Com.Socket;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using static GaltaVan.LabAssistant.Devices.Com.Rpc.RPC;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.LundPump
{
	/// <summary>
	/// This class provides rmeote procedure call abilities which are
	/// used in remote access scenarios.
	/// </summary>
	public sealed class LundPumpRPC : RPCClient
	{

	// Properties, declarations, and constructor.
		private int indexsetReportEnable;
		/// <summary>
		/// Each index field holds the value addFunction returned in registerFunctions. They stay at
		/// the int default of zero until the constructor has run.
		/// </summary>
		private int indexStopPump;
		private int indexMovePump;
		private int indexMovePumpIndefinitely;
		private int indexGetThreadPitch;
		private int indexSetThreadPitch;
		private int indexGetStirrerPulsesPerRev;
		private int indexSetStirrerPulsesPerRev;
		private int indexSetStirrerPID;
		private int indexSetStirrerRate;
		private int indexSetStirrerApproxUnregulatedRate;
		private int indexGetStirrerTick;
		private int indexGetStirrerSetRate;
		private int indexGetIsStirrerRegulated;
		private int indexGetStirrerApproxMaxRate;
		private int indexSetStirrerApproxMaxRate;
		private int indexReadInfo;
		private int indexWriteInfo;
		private int indexReadType;
		private int indexWriteType;
		/// <summary>
		/// Starts as an empty array rather than null, so the invokers can loop over it before any
		/// listener is added. addListener and removeListener replace this array with a new one
		/// instead of changing it in place.
		/// </summary>
		private LundPumpListener[] listeners = new LundPumpListener[0];

		/// <summary>
		/// Registration happens inside the constructor, so every index field is set before any
		/// public method can send with it.
		/// </summary>
		public LundPumpRPC(ReceiverSocket receiver, ExtensiveRPCInfo rpcInfo)
			 : base(receiver, rpcInfo)
		{
			registerFunctions();
		}

	// Function to add and remove callback object listeners
		public void addListener(LundPumpListener listener)
		{
			// The lock keeps two concurrent adds or removes from each copying the same old array
			// and losing one another's change.
			lock (this)
			{
				// Copy-on-write growth: with two listeners, a length-3 array is made, slots 0 and
				// 1 are copied and the new listener goes into slot 2. The field is assigned only
				// once the array is complete.
				LundPumpListener[] newList = new LundPumpListener[listeners.Length + 1];
				for (int i = 0; i < listeners.Length; i++)
					newList[i] = listeners[i];
				// Duplicates are not checked, so a listener added twice receives every event
				// twice.
				newList[listeners.Length] = listener;
				listeners = newList;
			}
		}
		public void removeListener(LundPumpListener listener)
		{
			lock (this)
			{
				// Every entry that compares equal under != is dropped, not only the first. For
				// example, [A, B, A] minus A leaves kept = [B, null, null] with count 1.
				int count = 0;
				LundPumpListener[] kept = new LundPumpListener[listeners.Length];
				for (int i = 0; i < listeners.Length; i++)
					if (listeners[i] != listener)
						kept[count++] = listeners[i];
				// Trims the oversized kept array to count entries, giving [B] in the example. A
				// listener that was never added produces an equal copy of the old list.
				LundPumpListener[] newList = new LundPumpListener[count];
				for (int i = 0; i < count; i++)
					newList[i] = kept[i];
				listeners = newList;
			}
		}

	// Asynchronous remote functions.
		public void setReportEnable(string name, bool enable)
		{
			// The buffer comes from a shared pool and goes back after sending. The appends must
			// follow the TStr-then-bool layout registered for setReportEnable.
			BuildBuffer _buffer = buildBufferPool.getBuildBufferSynchronized();
			_buffer.appendString(name);
			_buffer.appendBoolean(enable);

			sendAsynchronCall(indexsetReportEnable, _buffer);
			buildBufferPool.returnObjectSynchronized(_buffer);
		}

		public void StopPump()
		{
			BuildBuffer _buffer = buildBufferPool.getBuildBufferSynchronized();

			// StopPump has no parameters, so it sends an empty pooled buffer.
			sendAsynchronCall(indexStopPump, _buffer);
			buildBufferPool.returnObjectSynchronized(_buffer);
		}

		public void MovePump(int nTicks, float timePerMM)
		{
			BuildBuffer _buffer = buildBufferPool.getBuildBufferSynchronized();
			// nTicks is written as int32, matching its registration. The other int parameters in
			// this class are written as int16.
			_buffer.appendInt32(nTicks);
			_buffer.appendFloat(timePerMM);

			sendAsynchronCall(indexMovePump, _buffer);
			buildBufferPool.returnObjectSynchronized(_buffer);
		}

		public void MovePumpIndefinitely(int direction, float timePerMM)
		{
			BuildBuffer _buffer = buildBufferPool.getBuildBufferSynchronized();
			// direction is written as int16 to match the "int16" entry for MovePumpIndefinitely.
			_buffer.appendInt16(direction);
			_buffer.appendFloat(timePerMM);

			sendAsynchronCall(indexMovePumpIndefinitely, _buffer);
			buildBufferPool.returnObjectSynchronized(_buffer);
		}

		public void SetStirrerPulsesPerRev(int numPulsesPerRevolution)
		{
			BuildBuffer _buffer = buildBufferPool.getBuildBufferSynchronized();
			// The count is sent as int16, as registered for SetStirrerPulsesPerRev.
			_buffer.appendInt16(numPulsesPerRevolution);

			sendAsynchronCall(indexSetStirrerPulsesPerRev, _buffer);
			buildBufferPool.returnObjectSynchronized(_buffer);
		}

		public void SetStirrerPID(float p, float i, float d)
		{
			BuildBuffer _buffer = buildBufferPool.getBuildBufferSynchronized();
			// The remote side expects the three gains in exactly p, i, d order.
			_buffer.appendFloat(p);
			_buffer.appendFloat(i);
			_buffer.appendFloat(d);

			sendAsynchronCall(indexSetStirrerPID, _buffer);
			buildBufferPool.returnObjectSynchronized(_buffer);
		}

		public void SetStirrerRate(int index, float rps)
		{
			BuildBuffer _buffer = buildBufferPool.getBuildBufferSynchronized();
			// The stirrer index goes first as int16, then the rate as float.
			_buffer.appendInt16(index);
			_buffer.appendFloat(rps);

			sendAsynchronCall(indexSetStirrerRate, _buffer);
			buildBufferPool.returnObjectSynchronized(_buffer);
		}

		public void SetStirrerApproxUnregulatedRate(int index, float approxRps)
		{
			BuildBuffer _buffer = buildBufferPool.getBuildBufferSynchronized();
			// Uses the same index-then-float layout as SetStirrerRate, but under its own
			// registered index.
			_buffer.appendInt16(index);
			_buffer.appendFloat(approxRps);

			sendAsynchronCall(indexSetStirrerApproxUnregulatedRate, _buffer);
			buildBufferPool.returnObjectSynchronized(_buffer);
		}

		public void WriteInfo(int board, string info)
		{
			BuildBuffer _buffer = buildBufferPool.getBuildBufferSynchronized();
			// WriteInfo and WriteType share the int16 board plus TStr layout and differ only in
			// their function index.
			_buffer.appendInt16(board);
			_buffer.appendString(info);

			sendAsynchronCall(indexWriteInfo, _buffer);
			buildBufferPool.returnObjectSynchronized(_buffer);
		}

		public void WriteType(int board, string info)
		{
			BuildBuffer _buffer = buildBufferPool.getBuildBufferSynchronized();
			_buffer.appendInt16(board);
			_buffer.appendString(info);

			sendAsynchronCall(indexWriteType, _buffer);
			buildBufferPool.returnObjectSynchronized(_buffer);
		}

	// Synchronous remote functions.
		public float GetThreadPitch()
		{
			// Synchronous pattern: both buffers come from their pools and the call waits for the
			// remote reply. Any exception while reading the reply is rethrown as an RPCException
			// with a fixed message.
			BuildBuffer _buffer = buildBufferPool.getBuildBufferSynchronized();
			ExtractBuffer _xbuf = extractBufferPool.getExtractBufferSynchronized();

			sendSynchronFunc(indexGetThreadPitch, _buffer, _xbuf);
			// The request buffer is no longer needed once the call returns, so it goes back before
			// the reply is read.
			buildBufferPool.returnObjectSynchronized(_buffer);

			try
			{
				// Read as float to match the "float" return type registered for GetThreadPitch.
				float _r = _xbuf.readFloat();
				extractBufferPool.returnObjectSynchronized(_xbuf);
				return _r;
			}
			catch (Exception _e)
			{
				throw new RPCException("Failed to parse response");
			}
		}

		/// <summary>
		/// Registered as synchronous with a "void" return, so the call still waits for the remote
		/// side. The reply buffer goes back to the pool without being read.
		/// </summary>
		public void SetThreadPitch(float revsPerMM)
		{
			BuildBuffer _buffer = buildBufferPool.getBuildBufferSynchronized();
			_buffer.appendFloat(revsPerMM);
			ExtractBuffer _xbuf = extractBufferPool.getExtractBufferSynchronized();

			sendSynchronFunc(indexSetThreadPitch, _buffer, _xbuf);
			buildBufferPool.returnObjectSynchronized(_buffer);
			extractBufferPool.returnObjectSynchronized(_xbuf);
		}

		public int GetStirrerPulsesPerRev()
		{
			BuildBuffer _buffer = buildBufferPool.getBuildBufferSynchronized();
			ExtractBuffer _xbuf = extractBufferPool.getExtractBufferSynchronized();

			sendSynchronFunc(indexGetStirrerPulsesPerRev, _buffer, _xbuf);
			buildBufferPool.returnObjectSynchronized(_buffer);

			try
			{
				// The reply is registered as int16 and widened into the int return value.
				int _r = _xbuf.readInt16();
				extractBufferPool.returnObjectSynchronized(_xbuf);
				return  _r;
			}
			catch (Exception _e)
			{
				throw new RPCException("Failed to parse response");
			}
		}

		public int GetStirrerTick(int index)
		{
			BuildBuffer _buffer = buildBufferPool.getBuildBufferSynchronized();
			// The stirrer index is sent as int16, and the tick count comes back as int16.
			_buffer.appendInt16(index);
			ExtractBuffer _xbuf = extractBufferPool.getExtractBufferSynchronized();

			sendSynchronFunc(indexGetStirrerTick, _buffer, _xbuf);
			buildBufferPool.returnObjectSynchronized(_buffer);

			try
			{
				int _r = _xbuf.readInt16();
				extractBufferPool.returnObjectSynchronized(_xbuf);
				return  _r;
			}
			catch (Exception _e)
			{
				throw new RPCException("Failed to parse response");
			}
		}

		public float GetStirrerSetRate(int indexStirrer)
		{
			BuildBuffer _buffer = buildBufferPool.getBuildBufferSynchronized();
			// The reply is a float, read exactly as the registration at GetStirrerSetRate
			// declares.
			_buffer.appendInt16(indexStirrer);
			ExtractBuffer _xbuf = extractBufferPool.getExtractBufferSynchronized();

			sendSynchronFunc(indexGetStirrerSetRate, _buffer, _xbuf);
			buildBufferPool.returnObjectSynchronized(_buffer);

			try
			{
				float _r = _xbuf.readFloat();
				extractBufferPool.returnObjectSynchronized(_xbuf);
				return _r;
			}
			catch (Exception _e)
			{
				throw new RPCException("Failed to parse response");
			}
		}

		public bool GetIsStirrerRegulated(int indexStirrer)
		{
			BuildBuffer _buffer = buildBufferPool.getBuildBufferSynchronized();
			// One int16 index is sent, and one boolean is read back.
			_buffer.appendInt16(indexStirrer);
			ExtractBuffer _xbuf = extractBufferPool.getExtractBufferSynchronized();

			sendSynchronFunc(indexGetIsStirrerRegulated, _buffer, _xbuf);
			buildBufferPool.returnObjectSynchronized(_buffer);

			try
			{
				bool _r = _xbuf.readBoolean();
				extractBufferPool.returnObjectSynchronized(_xbuf);
				return _r;
			}
			catch (Exception _e)
			{
				throw new RPCException("Failed to parse response");
			}
		}

		public float GetStirrerApproxMaxRate()
		{
			// No arguments are sent; the reply holds a single float.
			BuildBuffer _buffer = buildBufferPool.getBuildBufferSynchronized();
			ExtractBuffer _xbuf = extractBufferPool.getExtractBufferSynchronized();

			sendSynchronFunc(indexGetStirrerApproxMaxRate, _buffer, _xbuf);
			buildBufferPool.returnObjectSynchronized(_buffer);

			try
			{
				float _r = _xbuf.readFloat();
				extractBufferPool.returnObjectSynchronized(_xbuf);
				return _r;
			}
			catch (Exception _e)
			{
				throw new RPCException("Failed to parse response");
			}
		}

		public void SetStirrerApproxMaxRate(float maxRate)
		{
			// Like SetThreadPitch, this is a synchronous void call whose reply carries nothing to
			// read.
			BuildBuffer _buffer = buildBufferPool.getBuildBufferSynchronized();
			_buffer.appendFloat(maxRate);
			ExtractBuffer _xbuf = extractBufferPool.getExtractBufferSynchronized();

			sendSynchronFunc(indexSetStirrerApproxMaxRate, _buffer, _xbuf);
			buildBufferPool.returnObjectSynchronized(_buffer);
			extractBufferPool.returnObjectSynchronized(_xbuf);
		}

		public string ReadInfo(int board)
		{
			BuildBuffer _buffer = buildBufferPool.getBuildBufferSynchronized();
			// Board is sent as int16, and the reply is a TStr read with readString.
			_buffer.appendInt16(board);
			ExtractBuffer _xbuf = extractBufferPool.getExtractBufferSynchronized();

			sendSynchronFunc(indexReadInfo, _buffer, _xbuf);
			buildBufferPool.returnObjectSynchronized(_buffer);

			try
			{
				string _r = _xbuf.readString();
				extractBufferPool.returnObjectSynchronized(_xbuf);
				return  _r;
			}
			catch (Exception _e)
			{
				throw new RPCException("Failed to parse response");
			}
		}

		public string ReadType(int board)
		{
			BuildBuffer _buffer = buildBufferPool.getBuildBufferSynchronized();
			// Same exchange as ReadInfo, registered under a separate index.
			_buffer.appendInt16(board);
			ExtractBuffer _xbuf = extractBufferPool.getExtractBufferSynchronized();

			sendSynchronFunc(indexReadType, _buffer, _xbuf);
			buildBufferPool.returnObjectSynchronized(_buffer);

			try
			{
				string _r = _xbuf.readString();
				extractBufferPool.returnObjectSynchronized(_xbuf);
				return  _r;
			}
			catch (Exception _e)
			{
				throw new RPCException("Failed to parse response");
			}
		}

	// Function registrations
		private void registerFunctions()
		{
			// Each type array alternates a type name with a parameter name. Synchronous functions
			// also pass a return type name before the array. The order of these entries must match
			// the order of appends and reads in the matching methods and invokers.
			indexsetReportEnable = addFunction(new AsynchronRemoteFunction("setReportEnable", new string[] { "TStr", "name", "bool", "enable" }, null));
			indexStopPump = addFunction(new AsynchronRemoteFunction("StopPump", new string[] { }, null));
			// MovePump is the only outgoing function with a callback invoker. Its callback is
			// handled by MovePumpCallbackInvoker, which reads nTicks and timePerMM back in that
			// order.
			indexMovePump = addFunction(new AsynchronRemoteFunction("MovePump", new string[] { "int32", "nTicks", "float", "timePerMM" }, new MovePumpCallbackInvoker(this)));
			indexMovePumpIndefinitely = addFunction(new AsynchronRemoteFunction("MovePumpIndefinitely", new string[] { "int16", "direction", "float", "timePerMM" }, null));
			indexGetThreadPitch = addFunction(new SynchronRemoteFunction("GetThreadPitch", "float", new string[] { }, null));
			indexSetThreadPitch = addFunction(new SynchronRemoteFunction("SetThreadPitch", "void", new string[] { "float", "revsPerMM" }, null));
			indexGetStirrerPulsesPerRev = addFunction(new SynchronRemoteFunction("GetStirrerPulsesPerRev", "int16", new string[] { }, null));
			indexSetStirrerPulsesPerRev = addFunction(new AsynchronRemoteFunction("SetStirrerPulsesPerRev", new string[] { "int16", "numPulsesPerRevolution" }, null));
			indexSetStirrerPID = addFunction(new AsynchronRemoteFunction("SetStirrerPID", new string[] { "float", "p", "float", "i", "float", "d" }, null));
			indexSetStirrerRate = addFunction(new AsynchronRemoteFunction("SetStirrerRate", new string[] { "int16", "index", "float", "rps" }, null));
			indexSetStirrerApproxUnregulatedRate = addFunction(new AsynchronRemoteFunction("SetStirrerApproxUnregulatedRate", new string[] { "int16", "index", "float", "approxRps" }, null));
			indexGetStirrerTick = addFunction(new SynchronRemoteFunction("GetStirrerTick", "int16", new string[] {"int16", "index" }, null));
			indexGetStirrerSetRate = addFunction(new SynchronRemoteFunction("GetStirrerSetRate", "float", new string[] {"int16", "indexStirrer" }, null));
			indexGetIsStirrerRegulated = addFunction(new SynchronRemoteFunction("GetIsStirrerRegulated", "bool", new string[] {"int16", "indexStirrer" }, null));
			indexGetStirrerApproxMaxRate = addFunction(new SynchronRemoteFunction("GetStirrerApproxMaxRate", "float", new string[] { }, null));
			indexSetStirrerApproxMaxRate = addFunction(new SynchronRemoteFunction("SetStirrerApproxMaxRate", "void", new string[] { "float", "maxRate" }, null));
			indexReadInfo = addFunction(new SynchronRemoteFunction("ReadInfo", "TStr", new string[] { "int16", "board" }, null));
			indexWriteInfo = addFunction(new AsynchronRemoteFunction("WriteInfo", new string[] { "int16", "board", "TStr", "info" }, null));
			indexReadType = addFunction(new SynchronRemoteFunction("ReadType", "TStr", new string[] { "int16", "board" }, null));
			indexWriteType = addFunction(new AsynchronRemoteFunction("WriteType", new string[] { "int16", "board", "TStr", "info" }, null));
			// These local functions are calls the remote side makes into this client. Their
			// returned indexes are not stored, because nothing in this class sends them.
			addFunction(new AsynchronLocalFunction("UserIntervention", new string[] { "int16", "motion" }, new UserInterventionInvoker(this), false));
			addFunction(new AsynchronLocalFunction("PumpMovement", new string[] { "int16", "direction" }, new PumpMovementInvoker(this), false));
			addFunction(new AsynchronLocalFunction("PumpLimitReached", new string[] { "bool", "upperLimit", "int32", "position" }, new PumpLimitReachedInvoker(this), false));
			addFunction(new AsynchronLocalFunction("PumpPosition", new string[] { "double", "time", "int32", "position" }, new PumpPositionInvoker(this), false));
			addFunction(new AsynchronLocalFunction("MoveCompleted", new string[] { "double", "time", "int32", "nTicks" }, new MoveCompletedInvoker(this), false));
			addFunction(new AsynchronLocalFunction("MoveAborted", new string[] { "double", "time" }, new MoveAbortedInvoker(this), false));
			// StirrerRateInvoker reads these four values in exactly this order.
			addFunction(new AsynchronLocalFunction("StirrerRate", new string[] { "double", "time", "int16", "indexStirrer", "float", "rpsStirrer", "bool", "inexactRate" }, new StirrerRateInvoker(this), false));
			addFunction(new AsynchronLocalFunction("StirrerOutput", new string[] { "double", "time", "float", "outputStirrer1", "float", "outputStirrer2" }, new StirrerOutputInvoker(this), false));
			// Six int16 counters, read in this order by ComErrorReportInvoker.
			addFunction(new AsynchronLocalFunction("ComErrorReport", new string[] { "int16", "nStrayBytes", "int16", "nInterruptedPackets", "int16", "nDiscardedPackets", "int16", "nBad485Checksums", "int16", "nBadTransporterChecksums", "int16", "nMissedPackets" }, new ComErrorReportInvoker(this), false));
		}


		/// <summary>
		/// Receives the time as a separate argument and reads the rest of its payload in the order
		/// MovePump wrote it.
		/// </summary>
		private sealed class MovePumpCallbackInvoker : CallbackInvoker
		{
			private LundPumpRPC owner;

			internal MovePumpCallbackInvoker(LundPumpRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(double _time, ExtractBuffer _input)
			{
				int nTicks = _input.readInt32();
				float timePerMM = _input.readFloat();

				// The loop reads owner.listeners once, without locking. A concurrent add or remove
				// swaps in a new array, and the swap does not affect an iteration already under
				// way.
				foreach (LundPumpListener listener in owner.listeners)
				{
					listener.MovePumpCallback(_time, nTicks, timePerMM);
				}
			}
		}


		/// <summary>
		/// Reads one int16 motion value and passes it to each listener.
		/// </summary>
		private sealed class UserInterventionInvoker : AsynchronCallInvoker
		{
			private LundPumpRPC owner;

			internal UserInterventionInvoker(LundPumpRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				int motion = _input.readInt16();

				foreach (LundPumpListener listener in owner.listeners)
				{
					listener.UserIntervention(motion);
				}
			}
		}


		/// <summary>
		/// Reads one int16 direction and passes it to each listener.
		/// </summary>
		private sealed class PumpMovementInvoker : AsynchronCallInvoker
		{
			private LundPumpRPC owner;

			internal PumpMovementInvoker(LundPumpRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				int direction = _input.readInt16();

				foreach (LundPumpListener listener in owner.listeners)
				{
					listener.PumpMovement(direction);
				}
			}
		}


		private sealed class PumpLimitReachedInvoker : AsynchronCallInvoker
		{
			private LundPumpRPC owner;

			internal PumpLimitReachedInvoker(LundPumpRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				// upperLimit must be read before position to match the bool-then-int32
				// registration.
				bool upperLimit = _input.readBoolean();
				int position = _input.readInt32();

				foreach (LundPumpListener listener in owner.listeners)
				{
					listener.PumpLimitReached(upperLimit, position);
				}
			}
		}


		private sealed class PumpPositionInvoker : AsynchronCallInvoker
		{
			private LundPumpRPC owner;

			internal PumpPositionInvoker(LundPumpRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				// Time comes as a double in the payload here, not as a separate argument as in
				// MovePumpCallbackInvoker.
				double time = _input.readDouble();
				int position = _input.readInt32();

				foreach (LundPumpListener listener in owner.listeners)
				{
					listener.PumpPosition(time, position);
				}
			}
		}


		private sealed class MoveCompletedInvoker : AsynchronCallInvoker
		{
			private LundPumpRPC owner;

			internal MoveCompletedInvoker(LundPumpRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				// nTicks is int32 here, the same width MovePump uses when sending it.
				double time = _input.readDouble();
				int nTicks = _input.readInt32();

				foreach (LundPumpListener listener in owner.listeners)
				{
					listener.MoveCompleted(time, nTicks);
				}
			}
		}


		private sealed class MoveAbortedInvoker : AsynchronCallInvoker
		{
			private LundPumpRPC owner;

			internal MoveAbortedInvoker(LundPumpRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				// The payload holds only the time of the abort.
				double time = _input.readDouble();

				foreach (LundPumpListener listener in owner.listeners)
				{
					listener.MoveAborted(time);
				}
			}
		}


		private sealed class StirrerRateInvoker : AsynchronCallInvoker
		{
			private LundPumpRPC owner;

			internal StirrerRateInvoker(LundPumpRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				// The stirrer index is read as int16 and widened to int before being passed on.
				double time = _input.readDouble();
				int indexStirrer = _input.readInt16();
				float rpsStirrer = _input.readFloat();
				bool inexactRate = _input.readBoolean();

				foreach (LundPumpListener listener in owner.listeners)
				{
					listener.StirrerRate(time, indexStirrer, rpsStirrer, inexactRate);
				}
			}
		}


		private sealed class StirrerOutputInvoker : AsynchronCallInvoker
		{
			private LundPumpRPC owner;

			internal StirrerOutputInvoker(LundPumpRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				double time = _input.readDouble();
				// Exactly two output values are read, one for each of the two stirrers.
				float outputStirrer1 = _input.readFloat();
				float outputStirrer2 = _input.readFloat();

				foreach (LundPumpListener listener in owner.listeners)
				{
					listener.StirrerOutput(time, outputStirrer1, outputStirrer2);
				}
			}
		}


		private sealed class ComErrorReportInvoker : AsynchronCallInvoker
		{
			private LundPumpRPC owner;

			internal ComErrorReportInvoker(LundPumpRPC owner)
			{
				this.owner = owner;
			}

			public void invoke(ExtractBuffer _input)
			{
				// The six counters must be read in the same order as their registration, or each
				// one would land in the wrong parameter.
				int nStrayBytes = _input.readInt16();
				int nInterruptedPackets = _input.readInt16();
				int nDiscardedPackets = _input.readInt16();
				int nBad485Checksums = _input.readInt16();
				int nBadTransporterChecksums = _input.readInt16();
				int nMissedPackets = _input.readInt16();

				foreach (LundPumpListener listener in owner.listeners)
				{
					listener.ComErrorReport(nStrayBytes, nInterruptedPackets, nDiscardedPackets, nBad485Checksums, nBadTransporterChecksums, nMissedPackets);
				}
			}
		}

	}
}
