/*
 * Acts as a client-side proxy for a remote mass-flow controller over the RPC layer. The
 * constructor registers each remote function with the base RPCClient by name and signature and
 * stores the index it gets back. Each public method writes its arguments into a pooled BuildBuffer
 * and sends it under that index. Read and write calls wait for a reply through sendSynchronFunc,
 * while setters, mode switches and ramp commands go out through sendAsynchronCall without a reply.
 * Incoming events are registered as local functions whose invokers decode the payload and pass it
 * to every listener in a copy-on-write array that is swapped under lock(this).
 */
using System;
using GaltaVan.Com;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using static GaltaVan.LabAssistant.Devices.Com.Rpc.RPC;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow.MassFlow3811
{
	public sealed class MassFlowRPC : RPCClient
	{
		// Variables
		private int indexreadInfo;
		/// <summary>
		/// Each index field holds the handle addFunction returned in registerFunctions and stays at
		/// its default of zero until that call.
		/// </summary>
		private int indexwriteInfo;
		private int indexreadType;
		private int indexwriteType;
		private int indexsetReportEnable;
		private int indexsetModeFlowswitch;
		private int indexsetModeMassflow;
		private int indexsetRH;
		private int indexstartRHRamp;
		private int indexstopRHRamp;
		private int indexsetVaporPressure;
		private int indexsetTotalMassflow;
		private int indexsetFlowswitchInterval;
		private int indexsetTargetTemperature;
		private int indexsetTemperaturePID;
		private int indexsetMassflowOutput;
		/// <summary>
		/// Starts empty rather than null, so the invokers' foreach loops work when no listener is
		/// registered. It is never changed in place, only replaced by addListener and
		/// removeListener.
		/// </summary>
		private MassFlowListener[] listeners = new MassFlowListener[0];

		//Constructor 
		public MassFlowRPC(GaltaVan.Com.Socket.ReceiverSocket receiver, ExtensiveRPCInfo rpcInfo)
			: base(receiver, rpcInfo)
		{
			// Every public method sends under one of the index fields, and this call is what fills
			// them in.
			registerFunctions();
		}

		// Functions
		public void addListener(MassFlowListener listener) {lock(this){
			// Builds an array one longer, copies the existing listeners, then swaps the reference,
			// so an invoker already looping keeps the old array. Adding the same listener twice
			// stores it twice, e.g. [A] becomes [A, A], and it is then called twice per event.
			MassFlowListener[] temp = new MassFlowListener[listeners.Length+1];
			for (int i=0;i<listeners.Length;i++) {
				temp[i] = listeners[i];
			}
			temp[listeners.Length] = listener;
			listeners = temp;
		}}
		
		public void removeListener(MassFlowListener listener) {lock(this){
			// Drops every matching entry, not just the first. With [A, B, A], removing A leaves
			// kept holding [B] and newSize at 1. Removing a listener that is absent produces an
			// equal copy.
			int newSize = 0;
			MassFlowListener[] kept = new MassFlowListener[listeners.Length];
			for (int i=0;i<listeners.Length;i++) {
				if (listeners[i] != listener) {
					// This compacts into a scratch array, so an invoker iterating the live
					// array at the same moment sees no shifted entries.
					kept[newSize++] = listeners[i];
				}
			}
			// Trimmed to exactly newSize, so invokers never see the trailing null slots left in
			// kept.
			MassFlowListener[] temp = new MassFlowListener[newSize];
			for (int i=0;i<newSize;i++) {
				temp[i] = kept[i];
			}
			// A single reference assignment publishes the result, so a reader outside the lock
			// sees either the old array or the new one.
			listeners = temp;
		}}
		
		public string readInfo(int board)
		{
			// Synchronous round trip. board goes out as int16, sendSynchronFunc fills _input with
			// the reply, and the reply is read as one string.
			BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
			_output.appendInt16(board);
			ExtractBuffer _input = extractBufferPool.getExtractBufferSynchronized();
			sendSynchronFunc(indexreadInfo, _output,_input);
			// The output buffer goes back to the pool right after the call, before parsing,
			// because only _input is needed from here on.
			buildBufferPool.returnObjectSynchronized(_output);
			
			// Any exception while reading the reply reaches the caller as an RPCException with a
			// fixed message.
			try {
				string info = _input.readString();
				extractBufferPool.returnObjectSynchronized(_input);
				return info;
			} catch (Exception ex) {
				throw new RPCException("Failed to parse response");
			}
		}
		
		/// <summary>
		/// The payload order is int16 board and then TStr info, as in the registered signature. The
		/// reply carries no value, but the call still waits for it in _input.
		/// </summary>
		public void writeInfo(int board,string info)
		{
			BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
			_output.appendInt16(board);
			_output.appendString(info);
			ExtractBuffer _input = extractBufferPool.getExtractBufferSynchronized();
			sendSynchronFunc(indexwriteInfo, _output,_input);
			buildBufferPool.returnObjectSynchronized(_output);
			extractBufferPool.returnObjectSynchronized(_input);
		}
		
		/// <summary>
		/// Same round trip as readInfo, sent under the readType index.
		/// </summary>
		public string readType(int board)
		{
			BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
			_output.appendInt16(board);
			ExtractBuffer _input = extractBufferPool.getExtractBufferSynchronized();
			sendSynchronFunc(indexreadType, _output,_input);
			buildBufferPool.returnObjectSynchronized(_output);
			
			try {
				string info = _input.readString();
				extractBufferPool.returnObjectSynchronized(_input);
				return info;
			} catch (Exception ex) {
				throw new RPCException("Failed to parse response");
			}
		}
		
		/// <summary>
		/// Same as writeInfo, sent under the writeType index.
		/// </summary>
		public void writeType(int board,string info)
		{
			BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
			_output.appendInt16(board);
			_output.appendString(info);
			ExtractBuffer _input = extractBufferPool.getExtractBufferSynchronized();
			sendSynchronFunc(indexwriteType, _output,_input);
			buildBufferPool.returnObjectSynchronized(_output);
			extractBufferPool.returnObjectSynchronized(_input);
		}
		
		/// <summary>
		/// Asynchronous. sendAsynchronCall takes only the output buffer, so no reply buffer is
		/// borrowed and nothing is read back.
		/// </summary>
		public void setReportEnable(string name,bool enable)
		{
			BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
			_output.appendString(name);
			_output.appendBoolean(enable);
			sendAsynchronCall(indexsetReportEnable, _output);
			buildBufferPool.returnObjectSynchronized(_output);

		}
		
		public void setModeFlowswitch(int indexMassflow)
		{
			BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
			_output.appendInt16(indexMassflow);
			sendAsynchronCall(indexsetModeFlowswitch, _output);
			buildBufferPool.returnObjectSynchronized(_output);

		}
		
		/// <summary>
		/// The dry index comes before the saturated one, matching the order of the registered int16
		/// pair.
		/// </summary>
		public void setModeMassflow(int indexDryMassflow,int indexSaturatedMassflow)
		{
			BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
			_output.appendInt16(indexDryMassflow);
			_output.appendInt16(indexSaturatedMassflow);
			sendAsynchronCall(indexsetModeMassflow, _output);
			buildBufferPool.returnObjectSynchronized(_output);

		}
		
		/// <summary>
		/// rh is sent as a float exactly as given, with no range check here.
		/// </summary>
		public void setRH(float rh)
		{
			BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
			_output.appendFloat(rh);
			sendAsynchronCall(indexsetRH, _output);
			buildBufferPool.returnObjectSynchronized(_output);

		}
		
		/// <summary>
		/// Three floats in the order start, end, duration, which the registered signature expects.
		/// </summary>
		public void startRHRamp(float start,float end,float duration)
		{
			BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
			_output.appendFloat(start);
			_output.appendFloat(end);
			_output.appendFloat(duration);
			sendAsynchronCall(indexstartRHRamp, _output);
			buildBufferPool.returnObjectSynchronized(_output);

		}
		
		public void stopRHRamp()
		{
			// Takes no arguments, but a pooled buffer is still taken, left empty, sent and
			// returned.
			BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
			sendAsynchronCall(indexstopRHRamp, _output);
			buildBufferPool.returnObjectSynchronized(_output);

		}
		
		public void setVaporPressure(float vaporPressureOverP0)
		{
			BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
			_output.appendFloat(vaporPressureOverP0);
			sendAsynchronCall(indexsetVaporPressure, _output);
			buildBufferPool.returnObjectSynchronized(_output);

		}
		
		public void setTotalMassflow(float totalMassflow)
		{
			BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
			_output.appendFloat(totalMassflow);
			sendAsynchronCall(indexsetTotalMassflow, _output);
			buildBufferPool.returnObjectSynchronized(_output);

		}
		
		public void setFlowswitchInterval(float interval)
		{
			BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
			_output.appendFloat(interval);
			sendAsynchronCall(indexsetFlowswitchInterval, _output);
			buildBufferPool.returnObjectSynchronized(_output);

		}
		
		public void setTargetTemperature(float temperature)
		{
			BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
			_output.appendFloat(temperature);
			sendAsynchronCall(indexsetTargetTemperature, _output);
			buildBufferPool.returnObjectSynchronized(_output);

		}
		
		public void setTemperaturePID(float p,float i,float d)
		{
			BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
			_output.appendFloat(p);
			_output.appendFloat(i);
			_output.appendFloat(d);
			sendAsynchronCall(indexsetTemperaturePID, _output);
			buildBufferPool.returnObjectSynchronized(_output);

		}
		
		/// <summary>
		/// ch goes out through appendInt16 ahead of the float, following the registered int16 and
		/// float pair.
		/// </summary>
		public void setMassflowOutput(int ch,float daOutput)
		{
			BuildBuffer _output = buildBufferPool.getBuildBufferSynchronized();
			_output.appendInt16(ch);
			_output.appendFloat(daOutput);
			sendAsynchronCall(indexsetMassflowOutput, _output);
			buildBufferPool.returnObjectSynchronized(_output);

		}
		
		/// <summary>
		/// Registers the remote functions first and the local event handlers after them. Each type
		/// array alternates a type and a parameter name, e.g. {"int16","board","TStr","info"}
		/// describes two parameters. These arrays must match what the public methods append and
		/// what the invokers read.
		/// </summary>
		private void registerFunctions()
		{
			// Register remote functions
			this.indexreadInfo = addFunction(new SynchronRemoteFunction("readInfo",
                    "TStr", new string[] {"int16","board"},null));
			this.indexwriteInfo = addFunction(new SynchronRemoteFunction("writeInfo",
                    "void", new string[] {"int16","board","TStr","info"},null));
			this.indexreadType = addFunction(new SynchronRemoteFunction("readType",
                    "TStr", new string[] {"int16","board"},null));
			this.indexwriteType = addFunction(new SynchronRemoteFunction("writeType",
                    "void", new string[] {"int16","board","TStr","info"},null));
			this.indexsetReportEnable = addFunction(new AsynchronRemoteFunction("setReportEnable",
                    new string[] {"TStr","name","bool","enable"},null));
			this.indexsetModeFlowswitch = addFunction(new AsynchronRemoteFunction("setModeFlowswitch",
                    new string[] {"int16","indexMassflow"},null));
			this.indexsetModeMassflow = addFunction(new AsynchronRemoteFunction("setModeMassflow",
                    new string[] {"int16","indexDryMassflow","int16","indexSaturatedMassflow"},null));
			this.indexsetRH = addFunction(new AsynchronRemoteFunction("setRH",
                    new string[] {"float","rh"},null));
			this.indexstartRHRamp = addFunction(new AsynchronRemoteFunction("startRHRamp",
                    new string[] {"float","start","float","end","float","duration"},null));
			this.indexstopRHRamp = addFunction(new AsynchronRemoteFunction("stopRHRamp",
                    new string[] {},null));
			this.indexsetVaporPressure = addFunction(new AsynchronRemoteFunction("setVaporPressure",
                    new string[] {"float","vaporPressureOverP0"},null));
			this.indexsetTotalMassflow = addFunction(new AsynchronRemoteFunction("setTotalMassflow",
                    new string[] {"float","totalMassflow"},null));
			this.indexsetFlowswitchInterval = addFunction(new AsynchronRemoteFunction("setFlowswitchInterval",
                    new string[] {"float","interval"},null));
			this.indexsetTargetTemperature = addFunction(new AsynchronRemoteFunction("setTargetTemperature",
                    new string[] {"float","temperature"},null));
			this.indexsetTemperaturePID = addFunction(new AsynchronRemoteFunction("setTemperaturePID",
                    new string[] {"float","p","float","i","float","d"},null));
			this.indexsetMassflowOutput = addFunction(new AsynchronRemoteFunction("setMassflowOutput",
                    new string[] {"int16","ch","float","daOutput"},null));

			// Register local functions

			string fname = "onTemperature";
			// Local functions are the events the remote side calls into. Their indices are not
			// kept, and each one gets its own invoker bound to this instance.
			string[] eventArray = new string[]{"double","time","float","temperature"};
			AsynchronCallInvoker caller = new onTemperatureInvoker(this);
			addFunction(new AsynchronLocalFunction(fname,eventArray,caller,false));
			fname = "onRH";
			eventArray = new string[]{"double","time","float","rh"};
			caller = new onRHInvoker(this);
			addFunction(new AsynchronLocalFunction(fname,eventArray,caller,false));
			fname = "OnMeasuredFlow";
			// This event carries two flow values, so its array lists three parameters: time, flow1
			// and flow2.
			eventArray = new string[]{"double","time","float","flow1","float","flow2"};
			caller = new OnMeasuredFlowInvoker(this);
			addFunction(new AsynchronLocalFunction(fname,eventArray,caller,false));
			fname = "onRampData";
			eventArray = new string[]{"double","time","float","timeLeft"};
			caller = new onRampDataInvoker(this);
			addFunction(new AsynchronLocalFunction(fname,eventArray,caller,false));
			fname = "onRampEnded";
			eventArray = new string[]{"double","time","float","finalRH"};
			caller = new onRampEndedInvoker(this);
			addFunction(new AsynchronLocalFunction(fname,eventArray,caller,false));

		}
		/// <summary>
		/// Reads time as a double and then temperature as a float, in registered order, and calls
		/// each listener. A listener that throws stops delivery to the listeners after it.
		/// </summary>
		private sealed class onTemperatureInvoker : AsynchronCallInvoker {
			private MassFlowRPC owner;
			internal onTemperatureInvoker(MassFlowRPC owner) {
				this.owner = owner;
			}
			public void invoke(ExtractBuffer _input)
			{
				double time = _input.readDouble();
				float temperature = _input.readFloat();
				// owner.listeners is read once when the loop starts, so an add or remove during
				// delivery only takes effect from the next event.
				foreach (MassFlowListener listener in owner.listeners) {
					listener.onTemperature(time,temperature);
				}
			}
		}
		/// <summary>
		/// Same pattern as the temperature invoker, forwarding time and rh.
		/// </summary>
		private sealed class onRHInvoker : AsynchronCallInvoker {
			private MassFlowRPC owner;
			internal onRHInvoker(MassFlowRPC owner) {
				this.owner = owner;
			}
			public void invoke(ExtractBuffer _input)
			{
				double time = _input.readDouble();
				float rh = _input.readFloat();
				foreach (MassFlowListener listener in owner.listeners) {
					listener.onRH(time,rh);
				}
			}
		}
		/// <summary>
		/// Reads two floats after the time, flow1 before flow2, matching the registered array.
		/// </summary>
		private sealed class OnMeasuredFlowInvoker : AsynchronCallInvoker {
			private MassFlowRPC owner;
			internal OnMeasuredFlowInvoker(MassFlowRPC owner) {
				this.owner = owner;
			}
			public void invoke(ExtractBuffer _input)
			{
				double time = _input.readDouble();
				float flow1 = _input.readFloat();
				float flow2 = _input.readFloat();
				foreach (MassFlowListener listener in owner.listeners) {
					listener.OnMeasuredFlow(time,flow1,flow2);
				}
			}
		}
		/// <summary>
		/// Forwards time and the remaining ramp time to each listener.
		/// </summary>
		private sealed class onRampDataInvoker : AsynchronCallInvoker {
			private MassFlowRPC owner;
			internal onRampDataInvoker(MassFlowRPC owner) {
				this.owner = owner;
			}
			public void invoke(ExtractBuffer _input)
			{
				double time = _input.readDouble();
				float timeLeft = _input.readFloat();
				foreach (MassFlowListener listener in owner.listeners) {
					listener.onRampData(time,timeLeft);
				}
			}
		}
		/// <summary>
		/// Forwards time and the final RH reported when a ramp ends.
		/// </summary>
		private sealed class onRampEndedInvoker : AsynchronCallInvoker {
			private MassFlowRPC owner;
			internal onRampEndedInvoker(MassFlowRPC owner) {
				this.owner = owner;
			}
			public void invoke(ExtractBuffer _input)
			{
				double time = _input.readDouble();
				float finalRH = _input.readFloat();
				foreach (MassFlowListener listener in owner.listeners) {
					listener.onRampEnded(time,finalRH);
				}
			}
		}

	}
}
