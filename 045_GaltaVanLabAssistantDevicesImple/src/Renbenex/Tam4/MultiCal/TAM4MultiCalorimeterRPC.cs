/*
 * Client-side proxy for a remote calorimeter interface, built on an RPC client base class that
 * owns the buffer pools and send primitives. The constructor registers each remote function by
 * name and wire signature and keeps the index that addFunction returns. Each public method writes
 * its arguments into a pooled build buffer, in the order and types of that signature. It then
 * either sends an asynchronous call with no reply, or a synchronous function whose reply is parsed
 * from a pooled extract buffer. Nested invoker objects decode incoming callbacks and local calls
 * and pass the values to every registered listener. The listener array is replaced under
 * lock(this) and never changed in place, so invokers can iterate it without taking the lock.
 */
using System;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using static GaltaVan.LabAssistant.Devices.Com.Rpc.RPC;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal
{
/// <summary>
/// An client for the RPC interface TAM4MultiCalorimeter.
/// </summary>
public sealed class TAM4MultiCalorimeterRPC : RPCClient
{
	/// <summary>
	/// Each index field holds the value addFunction returned in registerFunctions, and the send
	/// calls pass it to pick the remote function; until registerFunctions has run they are all 0.
	/// </summary>
	private int indexSetReportEnable;
	private int indexselectMeasurementInput;
	private int indexsetDifferentialMeasurement;
	private int indexsetLed;
	private int indexsetupInputAmplifier;
	private int indexsetCalibrationHeaterDA;
	private int indexsetHeaters;
	private int indexselectAdInput;
	private int indexsetSwitchDelay;
	private int indexGetADRegister;
	private int indexSetADRegister;
	private int indexGetValidADsMask;
	private int indexReadInfo;
	private int indexWriteInfo;
	private int indexReadType;
	private int indexWriteType;
	private int indexReadAdditionalData;
	private int indexBeginAdditionalData;
	private int indexAddAdditionalData;
	private int indexEndAdditionalData;
	private int indexSetGreenFrontpanelLed;
	
	/// <summary>
	/// Starts as an empty array rather than null, so the invokers' foreach loops run zero times
	/// when nobody has subscribed.
	/// </summary>
	private TAM4MultiCalorimeterListener[] listeners = new TAM4MultiCalorimeterListener[0];

	
	/// <summary> 
	/// Constructs a TAM4MultiCalorimeterRPC.
	/// </summary>
	public TAM4MultiCalorimeterRPC(GaltaVan.Com.Socket.ReceiverSocket receiver, ExtensiveRPCInfo rpcInfo) 
		: base(receiver, rpcInfo)
	{
		// Runs in the constructor so every index field is set before any public call method can be
		// reached.
		registerFunctions();
	}

	/// <summary>
	/// Adds a listener to the array of listeners.
	/// </summary>
	public void addListener(TAM4MultiCalorimeterListener listener)
	{
		// The lock only orders writers against each other; the invokers read the field without
		// locking and rely on each writer publishing a fresh array.
		lock (this)
		{
			// Copy-on-write: the old array is never touched, so a loop already iterating it keeps
			// its snapshot. Nothing checks for null or duplicates, so adding the same listener
			// twice makes it receive each callback twice.
			TAM4MultiCalorimeterListener[] newListeners = new TAM4MultiCalorimeterListener[listeners.Length + 1];
			for (int i = 0; i < listeners.Length; i++)
			{
				newListeners[i] = listeners[i];
			}
			newListeners[listeners.Length] = listener;
			listeners = newListeners;
		}
	}
	/// <summary>
	/// Removes a listener from the array of listeners.
	/// </summary>
	public void removeListener(TAM4MultiCalorimeterListener listener)
	{
		lock (this)
		{
			// Removes every occurrence of the listener by reference comparison, not just the
			// first. For example, [A, B, A] minus A gives kept = [B, null, null], count = 1 and
			// the result [B]; a listener that is absent yields a new array with the same contents.
			int count = 0;
			TAM4MultiCalorimeterListener[] kept = new TAM4MultiCalorimeterListener[listeners.Length];
			for (int i = 0; i < listeners.Length; i++)
			{
				if (listeners[i] != listener)
				{
					// Compacts the kept listeners into a scratch array, so the array that invokers
					// may be iterating is left as it is.
					kept[count++] = listeners[i];
				}
			}
			// Trims the scratch array to exactly count entries, so no null slots reach the
			// invokers' foreach loops.
			TAM4MultiCalorimeterListener[] newListeners = new TAM4MultiCalorimeterListener[count];
			for (int i = 0; i < count; i++)
			{
				newListeners[i] = kept[i];
			}
			listeners = newListeners;
		}
	}
	
	/// <summary>
	/// Fire-and-forget: the name goes out as the "TStr" type and the flag as "bool", matching the
	/// signature registered for SetReportEnable, and no reply is read.
	/// </summary>
	public void SetReportEnable(string name, bool enable)
	{
		GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
		_output.appendString(name); // name
		_output.appendBoolean(enable); // enable
		sendAsynchronCall(indexSetReportEnable, _output);
		
		buildBufferPool.returnObjectSynchronized(_output);
	}

	public void selectMeasurementInput(int board, bool bHeater, int operation)
	{
		GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
		// The append order and types must match the registered signature (int16, bool, int16);
		// changing one side without the other misaligns every later field on the wire.
		_output.appendInt16(board); // board
		_output.appendBoolean(bHeater); // bHeater
		_output.appendInt16(operation); // operation
		sendAsynchronCall(indexselectMeasurementInput, _output);
		
		buildBufferPool.returnObjectSynchronized(_output);
	}

	/// <summary>
	/// The matching registration carries a callback invoker, so listeners receive
	/// setDifferentialMeasurementCallback with the same board and flag when the callback arrives.
	/// </summary>
	public void setDifferentialMeasurement(int board, bool useDifferentialMeasurement)
	{
		GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
		_output.appendInt16(board); // board
		_output.appendBoolean(useDifferentialMeasurement); // useDifferentialMeasurement
		sendAsynchronCall(indexsetDifferentialMeasurement, _output);
		
		buildBufferPool.returnObjectSynchronized(_output);
	}

	public void setLed(int board, bool on)
	{
		GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
		_output.appendInt16(board); // board
		_output.appendBoolean(on); // on
		sendAsynchronCall(indexsetLed, _output);
		
		buildBufferPool.returnObjectSynchronized(_output);
	}

	/// <summary>
	/// current and voltage are written as 32-bit floats, matching the "float" entries in the
	/// registration.
	/// </summary>
	public void setupInputAmplifier(int board, float current, float voltage)
	{
		GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
		_output.appendInt16(board); // board
		_output.appendFloat(current); // current
		_output.appendFloat(voltage); // voltage
		sendAsynchronCall(indexsetupInputAmplifier, _output);
		
		buildBufferPool.returnObjectSynchronized(_output);
	}

	/// <summary>
	/// Like setDifferentialMeasurement, this call's registration has an invoker that reports board,
	/// flag and value back to listeners as setCalibrationHeaterDACallback.
	/// </summary>
	public void setCalibrationHeaterDA(int board, bool bHeater, int value)
	{
		GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
		_output.appendInt16(board); // board
		_output.appendBoolean(bHeater); // bHeater
		_output.appendInt16(value); // value
		sendAsynchronCall(indexsetCalibrationHeaterDA, _output);
		
		buildBufferPool.returnObjectSynchronized(_output);
	}

	/// <summary>
	/// Sends fourteen values: mask and side as unsigned 16-bit, then heater1 to heater12 as signed
	/// 16-bit, matching the 28-entry name/type array registered for setHeaters.
	/// </summary>
	public void setHeaters(int mask, int side, int heater1, int heater2, int heater3, int heater4, int heater5, int heater6, int heater7, int heater8, int heater9, int heater10, int heater11, int heater12)
	{
		GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
		_output.appendUInt16(mask); // mask
		_output.appendUInt16(side); // side
		_output.appendInt16(heater1); // heater1
		_output.appendInt16(heater2); // heater2
		_output.appendInt16(heater3); // heater3
		_output.appendInt16(heater4); // heater4
		_output.appendInt16(heater5); // heater5
		_output.appendInt16(heater6); // heater6
		_output.appendInt16(heater7); // heater7
		_output.appendInt16(heater8); // heater8
		_output.appendInt16(heater9); // heater9
		_output.appendInt16(heater10); // heater10
		_output.appendInt16(heater11); // heater11
		_output.appendInt16(heater12); // heater12
		sendAsynchronCall(indexsetHeaters, _output);
		
		buildBufferPool.returnObjectSynchronized(_output);
	}

	public void selectAdInput(int board, int input)
	{
		GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
		_output.appendInt16(board); // board
		_output.appendInt16(input); // input
		sendAsynchronCall(indexselectAdInput, _output);
		
		buildBufferPool.returnObjectSynchronized(_output);
	}

	public void setSwitchDelay(int switchDelay)
	{
		GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
		_output.appendInt16(switchDelay); // switchDelay
		sendAsynchronCall(indexsetSwitchDelay, _output);
		
		buildBufferPool.returnObjectSynchronized(_output);
	}

	/// <summary>
	/// Synchronous round trip: the arguments are sent, the reply is placed in the extract buffer,
	/// and a single int32 is read from it, as declared by the "int32" return type at registration.
	/// </summary>
	public int GetADRegister(int board, int ic, int reg)
	{
		GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
		_output.appendInt16(board); // board
		_output.appendInt16(ic); // ic
		_output.appendInt16(reg); // reg
		GaltaVan.Com.ExtractBuffer _input = extractBufferPool.getExtractBufferSynchronized();
		sendSynchronFunc(indexGetADRegister, _output, _input);
		
		buildBufferPool.returnObjectSynchronized(_output);
		// Any exception while reading the reply, for example a reply too short for an int32, is
		// turned into an RPCException with a generic message.
		try
		{
			int res = _input.readInt32();
			extractBufferPool.returnObjectSynchronized(_input);
			return res;
		}
		catch (Exception) { throw new RPCException("Failed to parse response"); }
	}

	public void SetADRegister(int board, int ic, int reg, int val)
	{
		GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
		_output.appendInt16(board); // board
		_output.appendInt16(ic); // ic
		_output.appendInt16(reg); // reg
		// The register value is the only 32-bit argument here; board, ic and reg go out as int16.
		_output.appendInt32(val); // val
		sendAsynchronCall(indexSetADRegister, _output);
		
		buildBufferPool.returnObjectSynchronized(_output);
	}

	/// <summary>
	/// Takes no arguments, yet an empty build buffer is still taken from the pool, because
	/// sendSynchronFunc always needs an output buffer.
	/// </summary>
	public int GetValidADsMask()
	{
		GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
		GaltaVan.Com.ExtractBuffer _input = extractBufferPool.getExtractBufferSynchronized();
		sendSynchronFunc(indexGetValidADsMask, _output, _input);
		
		buildBufferPool.returnObjectSynchronized(_output);
		try
		{
			int res = _input.readInt32();
			extractBufferPool.returnObjectSynchronized(_input);
			return res;
		}
		catch (Exception) { throw new RPCException("Failed to parse response"); }
	}

	/// <summary>
	/// The reply is read as one string, matching the "TStr" return type registered for ReadInfo.
	/// </summary>
	public string ReadInfo(int board)
	{
		GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
		_output.appendInt16(board); // board
		GaltaVan.Com.ExtractBuffer _input = extractBufferPool.getExtractBufferSynchronized();
		sendSynchronFunc(indexReadInfo, _output, _input);
		
		buildBufferPool.returnObjectSynchronized(_output);
		try
		{
			string res = _input.readString();
			extractBufferPool.returnObjectSynchronized(_input);
			return res;
		}
		catch (Exception) { throw new RPCException("Failed to parse response"); }
	}

	/// <summary>
	/// Registered as a synchronous function returning "void", so the call still goes through the
	/// request/reply path, but the reply buffer goes back to the pool without being read.
	/// </summary>
	public void WriteInfo(int board, string info)
	{
		GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
		_output.appendInt16(board); // board
		_output.appendString(info); // info
		GaltaVan.Com.ExtractBuffer _input = extractBufferPool.getExtractBufferSynchronized();
		sendSynchronFunc(indexWriteInfo, _output, _input);
		
		buildBufferPool.returnObjectSynchronized(_output);
		extractBufferPool.returnObjectSynchronized(_input);
	}

	public string ReadType(int board)
	{
		GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
		_output.appendInt16(board); // board
		GaltaVan.Com.ExtractBuffer _input = extractBufferPool.getExtractBufferSynchronized();
		sendSynchronFunc(indexReadType, _output, _input);
		
		buildBufferPool.returnObjectSynchronized(_output);
		try
		{
			string res = _input.readString();
			extractBufferPool.returnObjectSynchronized(_input);
			return res;
		}
		catch (Exception) { throw new RPCException("Failed to parse response"); }
	}

	/// <summary>
	/// The parameter is named info but carries the type text; on the wire it is the same int16
	/// board plus TStr layout as WriteInfo.
	/// </summary>
	public void WriteType(int board, string info)
	{
		GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
		_output.appendInt16(board); // board
		_output.appendString(info); // info
		GaltaVan.Com.ExtractBuffer _input = extractBufferPool.getExtractBufferSynchronized();
		sendSynchronFunc(indexWriteType, _output, _input);
		
		buildBufferPool.returnObjectSynchronized(_output);
		extractBufferPool.returnObjectSynchronized(_input);
	}

	/// <summary>
	/// offset and length are sent as int16 and the selected data comes back as one string.
	/// </summary>
	public string ReadAdditionalData(int board, int offset, int length)
	{
		GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
		_output.appendInt16(board); // board
		_output.appendInt16(offset); // offset
		_output.appendInt16(length); // length
		GaltaVan.Com.ExtractBuffer _input = extractBufferPool.getExtractBufferSynchronized();
		sendSynchronFunc(indexReadAdditionalData, _output, _input);
		
		buildBufferPool.returnObjectSynchronized(_output);
		try
		{
			string res = _input.readString();
			extractBufferPool.returnObjectSynchronized(_input);
			return res;
		}
		catch (Exception) { throw new RPCException("Failed to parse response"); }
	}

	/// <summary>
	/// BeginAdditionalData, AddAdditionalData and EndAdditionalData are independent asynchronous
	/// calls; nothing in this class enforces their order or tracks state between them.
	/// </summary>
	public void BeginAdditionalData(int board, int length)
	{
		GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
		_output.appendInt16(board); // board
		_output.appendInt16(length); // length
		sendAsynchronCall(indexBeginAdditionalData, _output);
		
		buildBufferPool.returnObjectSynchronized(_output);
	}

	public void AddAdditionalData(string str)
	{
		GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
		_output.appendString(str); // str
		sendAsynchronCall(indexAddAdditionalData, _output);
		
		buildBufferPool.returnObjectSynchronized(_output);
	}

	/// <summary>
	/// Sends an empty argument buffer, matching the empty signature array at registration.
	/// </summary>
	public void EndAdditionalData()
	{
		GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
		sendAsynchronCall(indexEndAdditionalData, _output);
		
		buildBufferPool.returnObjectSynchronized(_output);
	}

	public void SetGreenFrontpanelLed(bool on)
	{
		GaltaVan.Com.BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
		_output.appendBoolean(on); // on
		sendAsynchronCall(indexSetGreenFrontpanelLed, _output);
		
		buildBufferPool.returnObjectSynchronized(_output);
	}

	/// <summary>
	/// Each string array alternates a wire type and a parameter name, so its length is twice the
	/// argument count. Remote functions take a callback invoker or null, and only
	/// setDifferentialMeasurement and setCalibrationHeaterDA supply one.
	/// </summary>
	private void registerFunctions()
	{
		indexSetReportEnable = addFunction(new AsynchronRemoteFunction("SetReportEnable", new string[] { "TStr", "name", "bool", "enable" }, null));
		indexselectMeasurementInput = addFunction(new AsynchronRemoteFunction("selectMeasurementInput", new string[] { "int16", "board", "bool", "bHeater", "int16", "operation" }, null));
		indexsetDifferentialMeasurement = addFunction(new AsynchronRemoteFunction("setDifferentialMeasurement", new string[] { "int16", "board", "bool", "useDifferentialMeasurement" }, new setDifferentialMeasurementCallbackInvoker(this)));
		indexsetLed = addFunction(new AsynchronRemoteFunction("setLed", new string[] { "int16", "board", "bool", "on" }, null));
		indexsetupInputAmplifier = addFunction(new AsynchronRemoteFunction("setupInputAmplifier", new string[] { "int16", "board", "float", "current", "float", "voltage" }, null));
		indexsetCalibrationHeaterDA = addFunction(new AsynchronRemoteFunction("setCalibrationHeaterDA", new string[] { "int16", "board", "bool", "bHeater", "int16", "value" }, new setCalibrationHeaterDACallbackInvoker(this)));
		indexsetHeaters = addFunction(new AsynchronRemoteFunction("setHeaters", new string[] { "uint16", "mask", "uint16", "side", "int16", "heater1", "int16", "heater2", "int16", "heater3", "int16", "heater4", "int16", "heater5", "int16", "heater6", "int16", "heater7", "int16", "heater8", "int16", "heater9", "int16", "heater10", "int16", "heater11", "int16", "heater12" }, null));
		indexselectAdInput = addFunction(new AsynchronRemoteFunction("selectAdInput", new string[] { "int16", "board", "int16", "input" }, null));
		indexsetSwitchDelay = addFunction(new AsynchronRemoteFunction("setSwitchDelay", new string[] { "int16", "switchDelay" }, null));
		// Synchronous functions also name a return type ("int32", "TStr" or "void"), which decides
		// what the matching method reads from its extract buffer.
		indexGetADRegister = addFunction(new SynchronRemoteFunction("GetADRegister", "int32", new string[] { "int16", "board", "int16", "ic", "int16", "reg" }, null));
		indexSetADRegister = addFunction(new AsynchronRemoteFunction("SetADRegister", new string[] { "int16", "board", "int16", "ic", "int16", "reg", "int32", "val" }, null));
		indexGetValidADsMask = addFunction(new SynchronRemoteFunction("GetValidADsMask", "int32", new string[] {  }, null));
		indexReadInfo = addFunction(new SynchronRemoteFunction("ReadInfo", "TStr", new string[] { "int16", "board" }, null));
		indexWriteInfo = addFunction(new SynchronRemoteFunction("WriteInfo", "void", new string[] { "int16", "board", "TStr", "info" }, null));
		indexReadType = addFunction(new SynchronRemoteFunction("ReadType", "TStr", new string[] { "int16", "board" }, null));
		indexWriteType = addFunction(new SynchronRemoteFunction("WriteType", "void", new string[] { "int16", "board", "TStr", "info" }, null));
		indexReadAdditionalData = addFunction(new SynchronRemoteFunction("ReadAdditionalData", "TStr", new string[] { "int16", "board", "int16", "offset", "int16", "length" }, null));
		indexBeginAdditionalData = addFunction(new AsynchronRemoteFunction("BeginAdditionalData", new string[] { "int16", "board", "int16", "length" }, null));
		indexAddAdditionalData = addFunction(new AsynchronRemoteFunction("AddAdditionalData", new string[] { "TStr", "str" }, null));
		indexEndAdditionalData = addFunction(new AsynchronRemoteFunction("EndAdditionalData", new string[] {  }, null));
		indexSetGreenFrontpanelLed = addFunction(new AsynchronRemoteFunction("SetGreenFrontpanelLed", new string[] { "bool", "on" }, null));
		// Local functions are those the remote side calls into this client. Their indices are not
		// stored because this class never sends them; incoming calls are routed to the given
		// invoker.
		addFunction(new AsynchronLocalFunction("ADReadout", new string[] { "double", "time", "uint32", "ad1", "uint32", "ad2", "uint32", "ad3", "uint32", "ad4", "uint32", "ad5", "uint32", "ad6", "uint32", "ad7", "uint32", "ad8", "uint32", "ad9", "uint32", "ad10", "uint32", "ad11", "uint32", "ad12" }, new ADReadoutInvoker(this), false));
		// Same twelve values as ADReadout, but with a uint16 mask between the time and the values.
		addFunction(new AsynchronLocalFunction("DifferentialADReadout", new string[] { "double", "time", "uint16", "mask", "uint32", "ad1", "uint32", "ad2", "uint32", "ad3", "uint32", "ad4", "uint32", "ad5", "uint32", "ad6", "uint32", "ad7", "uint32", "ad8", "uint32", "ad9", "uint32", "ad10", "uint32", "ad11", "uint32", "ad12" }, new DifferentialADReadoutInvoker(this), false));
		addFunction(new AsynchronLocalFunction("SeparateADReadout", new string[] { "double", "time", "int16", "board", "uint32", "rawDiff", "uint32", "rawA", "uint32", "rawB" }, new SeparateADReadoutInvoker(this), false));
		// Seven fuse values plus a CPU temperature, all uint16, after a leading double time.
		addFunction(new AsynchronLocalFunction("fuseData", new string[] { "double", "time", "uint16", "fuse1", "uint16", "fuse2", "uint16", "fuse3", "uint16", "fuse4", "uint16", "fuse5", "uint16", "fuse6", "uint16", "fuse7", "uint16", "cpuTemp" }, new fuseDataInvoker(this), false));
		
	}
	//! Invoker for the SetDifferentialMeasurement callback.
	private sealed class setDifferentialMeasurementCallbackInvoker : GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.CallbackInvoker
	{
		/// <summary>
		/// Back-reference used only to reach the owner's current listener array.
		/// </summary>
		private TAM4MultiCalorimeterRPC owner;
		//! Constructor.
		internal setDifferentialMeasurementCallbackInvoker(TAM4MultiCalorimeterRPC owner)
		{
			this.owner = owner;
		}
		/// <summary>
		/// The timestamp is passed in by the caller of invoke rather than read from the buffer,
		/// unlike the local-function invokers, which read a leading double.
		/// </summary>
		public void invoke(double _time, GaltaVan.Com.ExtractBuffer _input)
		{
			// Fields are read in the order registered for setDifferentialMeasurement: int16 board,
			// then bool.
			int _board = _input.readInt16();
			bool _useDifferentialMeasurement = _input.readBoolean();
			// Iterates whatever array the field refers to at this moment; an add or remove during
			// the loop swaps the field but leaves this iteration unchanged.
			foreach (TAM4MultiCalorimeterListener listener in owner.listeners) 
				listener.setDifferentialMeasurementCallback(_time, _board, _useDifferentialMeasurement);
		}
	}

	//! Invoker for the SetCalibrationHeaterDA callback.
	private sealed class setCalibrationHeaterDACallbackInvoker : GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.CallbackInvoker
	{
		private TAM4MultiCalorimeterRPC owner;
		//! Constructor.
		internal setCalibrationHeaterDACallbackInvoker(TAM4MultiCalorimeterRPC owner)
		{
			this.owner = owner;
		}
		public void invoke(double _time, GaltaVan.Com.ExtractBuffer _input)
		{
			// Reads int16 board, bool heater flag and int16 value, in the order they were sent by
			// setCalibrationHeaterDA.
			int _board = _input.readInt16();
			bool _bHeater = _input.readBoolean();
			int _value = _input.readInt16();
			foreach (TAM4MultiCalorimeterListener listener in owner.listeners) 
				listener.setCalibrationHeaterDACallback(_time, _board, _bHeater, _value);
		}
	}

	//! Invoker for the ADReadout callback.
	private sealed class ADReadoutInvoker : GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronCallInvoker
	{
		private TAM4MultiCalorimeterRPC owner;
		//! Constructor.
		internal ADReadoutInvoker(TAM4MultiCalorimeterRPC owner)
		{
			this.owner = owner;
		}
		public void invoke(GaltaVan.Com.ExtractBuffer _input)
		{
			// The time is the first field of the local call's payload, so it must be read before
			// the twelve readings.
			double _time = _input.readDouble();
			int _ad1 = _input.readInt32();
			int _ad2 = _input.readInt32();
			int _ad3 = _input.readInt32();
			int _ad4 = _input.readInt32();
			int _ad5 = _input.readInt32();
			int _ad6 = _input.readInt32();
			int _ad7 = _input.readInt32();
			int _ad8 = _input.readInt32();
			int _ad9 = _input.readInt32();
			int _ad10 = _input.readInt32();
			int _ad11 = _input.readInt32();
			int _ad12 = _input.readInt32();
			// Each listener receives all twelve readings in wire order as separate int arguments.
			foreach (TAM4MultiCalorimeterListener listener in owner.listeners) 
				listener.ADReadout(_time, _ad1, _ad2, _ad3, _ad4, _ad5, _ad6, _ad7, _ad8, _ad9, _ad10, _ad11, _ad12);
		}
	}

	//! Invoker for the DifferentialADReadout callback.
	private sealed class DifferentialADReadoutInvoker : GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronCallInvoker
	{
		private TAM4MultiCalorimeterRPC owner;
		//! Constructor.
		internal DifferentialADReadoutInvoker(TAM4MultiCalorimeterRPC owner)
		{
			this.owner = owner;
		}
		public void invoke(GaltaVan.Com.ExtractBuffer _input)
		{
			double _time = _input.readDouble();
			// The mask is read as unsigned 16-bit into an int, so listeners see values from 0 to
			// 65535.
			int _mask = _input.readUInt16();
			int _ad1 = _input.readInt32();
			int _ad2 = _input.readInt32();
			int _ad3 = _input.readInt32();
			int _ad4 = _input.readInt32();
			int _ad5 = _input.readInt32();
			int _ad6 = _input.readInt32();
			int _ad7 = _input.readInt32();
			int _ad8 = _input.readInt32();
			int _ad9 = _input.readInt32();
			int _ad10 = _input.readInt32();
			int _ad11 = _input.readInt32();
			int _ad12 = _input.readInt32();
			foreach (TAM4MultiCalorimeterListener listener in owner.listeners) 
				listener.DifferentialADReadout(_time, _mask, _ad1, _ad2, _ad3, _ad4, _ad5, _ad6, _ad7, _ad8, _ad9, _ad10, _ad11, _ad12);
		}
	}

	//! Invoker for the SeparateADReadout callback.
	private sealed class SeparateADReadoutInvoker : GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronCallInvoker
	{
		private TAM4MultiCalorimeterRPC owner;
		//! Constructor.
		internal SeparateADReadoutInvoker(TAM4MultiCalorimeterRPC owner)
		{
			this.owner = owner;
		}
		public void invoke(GaltaVan.Com.ExtractBuffer _input)
		{
			// Payload layout is double time, int16 board, then three 32-bit raw values, read in
			// that order.
			double _time = _input.readDouble();
			int _board = _input.readInt16();
			int _rawDiff = _input.readInt32();
			int _rawA = _input.readInt32();
			int _rawB = _input.readInt32();
			foreach (TAM4MultiCalorimeterListener listener in owner.listeners) 
				listener.SeparateADReadout(_time, _board, _rawDiff, _rawA, _rawB);
		}
	}

	//! Invoker for the fuseData callback.
	private sealed class fuseDataInvoker : GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronCallInvoker
	{
		private TAM4MultiCalorimeterRPC owner;
		//! Constructor.
		internal fuseDataInvoker(TAM4MultiCalorimeterRPC owner)
		{
			this.owner = owner;
		}
		public void invoke(GaltaVan.Com.ExtractBuffer _input)
		{
			double _time = _input.readDouble();
			// All eight trailing fields are unsigned 16-bit, so each arrives in the range 0 to
			// 65535.
			int _fuse1 = _input.readUInt16();
			int _fuse2 = _input.readUInt16();
			int _fuse3 = _input.readUInt16();
			int _fuse4 = _input.readUInt16();
			int _fuse5 = _input.readUInt16();
			int _fuse6 = _input.readUInt16();
			int _fuse7 = _input.readUInt16();
			int _cpuTemp = _input.readUInt16();
			// The temperature is passed last, after the seven fuse values, matching its position
			// on the wire.
			foreach (TAM4MultiCalorimeterListener listener in owner.listeners) 
				listener.fuseData(_time, _fuse1, _fuse2, _fuse3, _fuse4, _fuse5, _fuse6, _fuse7, _cpuTemp);
		}
	}
	
} 
}
