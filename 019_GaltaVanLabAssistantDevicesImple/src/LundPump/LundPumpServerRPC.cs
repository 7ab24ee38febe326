/*
 * Serves a pump-and-stirrer controller over an RPC link in both directions. The constructor
 * registers twenty named local functions. Each is paired with a small invoker that reads arguments
 * from an ExtractBuffer in wire order and calls the matching abstract method a subclass
 * implements; synchronous invokers also write the result into a BuildBuffer. The same registration
 * declares nine remote functions and keeps the index addFunction returns for each in a field. The
 * public notification methods at the end use those indices to serialize and send their arguments
 * through pooled buffers. For every function, the type strings in its registration and the read or
 * append order in its invoker or sender must agree.
 */
using GaltaVan.LabAssistant.Devices.Com;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.Com.Socket;
using GaltaVan.Com;
using GaltaVan;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.LundPump{
	/// <summary>
	/// A subclass supplies the device behaviour by implementing every abstract method; the invokers
	/// call them with arguments that are already decoded.
	/// </summary>
	public abstract class LundPumpServerRPC : RPCServer{
		/// <summary>
		/// Registration runs right after the base constructor receives the socket, so every
		/// function and index field is set before any derived constructor body runs.
		/// </summary>
		public LundPumpServerRPC(ReceiverSocket receiver):base(receiver){
			registerFunctions();
		}
		
		/// <summary>
		/// Each abstract method is reached only through its invoker below. Int parameters that
		/// registerFunctions types as "int16" are filled with readInt16, not readInt32.
		/// </summary>
		public abstract void	setReportEnable (string name,bool enable);
		public abstract void	StopPump ();
		public abstract void	MovePump (int nTicks,float timePerMM);
		public abstract void	MovePumpIndefinitely (int direction,float timePerMM);
		public abstract float	GetThreadPitch ();
		public abstract void	SetThreadPitch (float revsPerMM);
		public abstract int	GetStirrerPulsesPerRev ();
		public abstract void	SetStirrerPulsesPerRev (int numPulsesPerRevolution);
		public abstract void	SetStirrerPID (float p,float i,float d);
		public abstract void	SetStirrerRate (int index,float rps);
		public abstract void	SetStirrerApproxUnregulatedRate (int index,float approxRps);
		public abstract int	GetStirrerTick (int index);
		public abstract float	GetStirrerSetRate (int indexStirrer);
		public abstract bool	GetIsStirrerRegulated (int indexStirrer);
		public abstract float	GetStirrerApproxMaxRate ();
		public abstract void	SetStirrerApproxMaxRate (float maxRate);
		public abstract string	ReadInfo (int board);
		public abstract void	WriteInfo (int board,string info);
		public abstract string	ReadType (int board);
		public abstract void	WriteType (int board,string info);
		/// <summary>
		/// Asynchronous invokers get no output buffer, so nothing they do is written back to the
		/// caller.
		/// </summary>
		private class setReportEnableInvoker:RPC.AsynchronCallInvoker,RPC.Invoker
		{
			LundPumpServerRPC owner;
			internal setReportEnableInvoker(LundPumpServerRPC owner)
			{
				this.owner=owner;
			}
			/// <summary>
			/// Reads a string and then a boolean, matching the "TStr","name","bool","enable"
			/// descriptor; swapping the two reads would misparse the message.
			/// </summary>
			public void invoke(ExtractBuffer _input)
			{
				string name=_input.readString();
				bool enable=_input.readBoolean();
				owner.setReportEnable(name,enable);
			}	
		}
		private class StopPumpInvoker:RPC.AsynchronCallInvoker,RPC.Invoker
		{
			LundPumpServerRPC owner;
			internal StopPumpInvoker(LundPumpServerRPC owner)
			{
				this.owner=owner;
			}
			/// <summary>
			/// The descriptor for StopPump is empty, so nothing is read from the input buffer.
			/// </summary>
			public void invoke(ExtractBuffer _input)
			{
				owner.StopPump();
			}	
		}
		private class MovePumpInvoker:RPC.AsynchronCallInvoker,RPC.Invoker
		{
			LundPumpServerRPC owner;
			internal MovePumpInvoker(LundPumpServerRPC owner)
			{
				this.owner=owner;
			}
			/// <summary>
			/// Reads a 32-bit tick count and then a float, in the same order as the "int32" and
			/// "float" entries of the MovePump registration.
			/// </summary>
			public void invoke(ExtractBuffer _input)
			{
				int nTicks=_input.readInt32();
				float timePerMM=_input.readFloat();
				owner.MovePump(nTicks,timePerMM);
			}	
		}
		private class MovePumpIndefinitelyInvoker:RPC.AsynchronCallInvoker,RPC.Invoker
		{
			LundPumpServerRPC owner;
			internal MovePumpIndefinitelyInvoker(LundPumpServerRPC owner)
			{
				this.owner=owner;
			}
			public void invoke(ExtractBuffer _input)
			{
				// Direction is read as 16 bits into an int, matching the "int16" type in its
				// registration.
				int direction=_input.readInt16();
				float timePerMM=_input.readFloat();
				owner.MovePumpIndefinitely(direction,timePerMM);
			}	
		}
		/// <summary>
		/// Synchronous invokers receive an output buffer; whatever they append is the reply, and
		/// its type must match the return type given at registration ("float" here).
		/// </summary>
		private class GetThreadPitchInvoker:RPC.SynchronCallInvoker,RPC.Invoker
		{
			LundPumpServerRPC owner;
			internal GetThreadPitchInvoker(LundPumpServerRPC owner)
			{
				this.owner=owner;
			}
			public void invoke(ExtractBuffer _input,BuildBuffer output)
			{
				float _ref=owner.GetThreadPitch();
				output.appendFloat(_ref);
			}	
		}
		private class SetThreadPitchInvoker:RPC.SynchronCallInvoker,RPC.Invoker
		{
			LundPumpServerRPC owner;
			internal SetThreadPitchInvoker(LundPumpServerRPC owner)
			{
				this.owner=owner;
			}
			/// <summary>
			/// Registered as synchronous with return type "void", so it appends nothing to output.
			/// </summary>
			public void invoke(ExtractBuffer _input,BuildBuffer output)
			{
				float revsPerMM=_input.readFloat();
				owner.SetThreadPitch(revsPerMM);
			}	
		}
		private class GetStirrerPulsesPerRevInvoker:RPC.SynchronCallInvoker,RPC.Invoker
		{
			LundPumpServerRPC owner;
			internal GetStirrerPulsesPerRevInvoker(LundPumpServerRPC owner)
			{
				this.owner=owner;
			}
			public void invoke(ExtractBuffer _input,BuildBuffer output)
			{
				// The int result is appended as Int16 because the registration declares the return
				// type "int16".
				int _ref=owner.GetStirrerPulsesPerRev();
				output.appendInt16(_ref);
			}	
		}
		private class SetStirrerPulsesPerRevInvoker:RPC.AsynchronCallInvoker,RPC.Invoker
		{
			LundPumpServerRPC owner;
			internal SetStirrerPulsesPerRevInvoker(LundPumpServerRPC owner)
			{
				this.owner=owner;
			}
			public void invoke(ExtractBuffer _input)
			{
				// Read as int16 per the registration, although the abstract setter takes an int.
				int numPulsesPerRevolution=_input.readInt16();
				owner.SetStirrerPulsesPerRev(numPulsesPerRevolution);
			}	
		}
		private class SetStirrerPIDInvoker:RPC.AsynchronCallInvoker,RPC.Invoker
		{
			LundPumpServerRPC owner;
			internal SetStirrerPIDInvoker(LundPumpServerRPC owner)
			{
				this.owner=owner;
			}
			public void invoke(ExtractBuffer _input)
			{
				// The three gains arrive in p, i, d order, the same order as the six-entry
				// descriptor.
				float p=_input.readFloat();
				float i=_input.readFloat();
				float d=_input.readFloat();
				owner.SetStirrerPID(p,i,d);
			}	
		}
		private class SetStirrerRateInvoker:RPC.AsynchronCallInvoker,RPC.Invoker
		{
			LundPumpServerRPC owner;
			internal SetStirrerRateInvoker(LundPumpServerRPC owner)
			{
				this.owner=owner;
			}
			public void invoke(ExtractBuffer _input)
			{
				// The stirrer index comes first, then the rate, as in the
				// "int16","index","float","rps" descriptor.
				int index=_input.readInt16();
				float rps=_input.readFloat();
				owner.SetStirrerRate(index,rps);
			}	
		}
		private class SetStirrerApproxUnregulatedRateInvoker:RPC.AsynchronCallInvoker,RPC.Invoker
		{
			LundPumpServerRPC owner;
			internal SetStirrerApproxUnregulatedRateInvoker(LundPumpServerRPC owner)
			{
				this.owner=owner;
			}
			public void invoke(ExtractBuffer _input)
			{
				// Same layout as SetStirrerRate: a 16-bit stirrer index followed by a float rate.
				int index=_input.readInt16();
				float approxRps=_input.readFloat();
				owner.SetStirrerApproxUnregulatedRate(index,approxRps);
			}	
		}
		private class GetStirrerTickInvoker:RPC.SynchronCallInvoker,RPC.Invoker
		{
			LundPumpServerRPC owner;
			internal GetStirrerTickInvoker(LundPumpServerRPC owner)
			{
				this.owner=owner;
			}
			public void invoke(ExtractBuffer _input,BuildBuffer output)
			{
				// Both the requested index and the returned tick count travel as int16, as the
				// registration declares.
				int index=_input.readInt16();
				int _ref=owner.GetStirrerTick(index);
				output.appendInt16(_ref);
			}	
		}
		private class GetStirrerSetRateInvoker:RPC.SynchronCallInvoker,RPC.Invoker
		{
			LundPumpServerRPC owner;
			internal GetStirrerSetRateInvoker(LundPumpServerRPC owner)
			{
				this.owner=owner;
			}
			public void invoke(ExtractBuffer _input,BuildBuffer output)
			{
				// Reads the stirrer index as int16 and replies with the float set rate.
				int indexStirrer=_input.readInt16();
				float _ref=owner.GetStirrerSetRate(indexStirrer);
				output.appendFloat(_ref);
			}	
		}
		private class GetIsStirrerRegulatedInvoker:RPC.SynchronCallInvoker,RPC.Invoker
		{
			LundPumpServerRPC owner;
			internal GetIsStirrerRegulatedInvoker(LundPumpServerRPC owner)
			{
				this.owner=owner;
			}
			public void invoke(ExtractBuffer _input,BuildBuffer output)
			{
				// Reads the stirrer index as int16; the reply is a single boolean, matching the
				// "bool" return type.
				int indexStirrer=_input.readInt16();
				bool _ref=owner.GetIsStirrerRegulated(indexStirrer);
				output.appendBoolean(_ref);
			}	
		}
		private class GetStirrerApproxMaxRateInvoker:RPC.SynchronCallInvoker,RPC.Invoker
		{
			LundPumpServerRPC owner;
			internal GetStirrerApproxMaxRateInvoker(LundPumpServerRPC owner)
			{
				this.owner=owner;
			}
			public void invoke(ExtractBuffer _input,BuildBuffer output)
			{
				// Takes no arguments and replies with a float, matching its empty descriptor and
				// "float" return type.
				float _ref=owner.GetStirrerApproxMaxRate();
				output.appendFloat(_ref);
			}	
		}
		private class SetStirrerApproxMaxRateInvoker:RPC.SynchronCallInvoker,RPC.Invoker
		{
			LundPumpServerRPC owner;
			internal SetStirrerApproxMaxRateInvoker(LundPumpServerRPC owner)
			{
				this.owner=owner;
			}
			/// <summary>
			/// Synchronous with return type "void", like SetThreadPitch, so only the float argument
			/// is read and nothing is appended.
			/// </summary>
			public void invoke(ExtractBuffer _input,BuildBuffer output)
			{
				float maxRate=_input.readFloat();
				owner.SetStirrerApproxMaxRate(maxRate);
			}	
		}
		private class ReadInfoInvoker:RPC.SynchronCallInvoker,RPC.Invoker
		{
			LundPumpServerRPC owner;
			internal ReadInfoInvoker(LundPumpServerRPC owner)
			{
				this.owner=owner;
			}
			public void invoke(ExtractBuffer _input,BuildBuffer output)
			{
				// The board number is read as int16, and the string reply matches the "TStr"
				// return type.
				int board=_input.readInt16();
				string _ref=owner.ReadInfo(board);
				output.appendString(_ref);
			}	
		}
		private class WriteInfoInvoker:RPC.AsynchronCallInvoker,RPC.Invoker
		{
			LundPumpServerRPC owner;
			internal WriteInfoInvoker(LundPumpServerRPC owner)
			{
				this.owner=owner;
			}
			public void invoke(ExtractBuffer _input)
			{
				// Board first, then the string, matching the "int16","board","TStr","info"
				// descriptor.
				int board=_input.readInt16();
				string info=_input.readString();
				owner.WriteInfo(board,info);
			}	
		}
		private class ReadTypeInvoker:RPC.SynchronCallInvoker,RPC.Invoker
		{
			LundPumpServerRPC owner;
			internal ReadTypeInvoker(LundPumpServerRPC owner)
			{
				this.owner=owner;
			}
			public void invoke(ExtractBuffer _input,BuildBuffer output)
			{
				// Same request shape as ReadInfo: an int16 board number in, a string out.
				int board=_input.readInt16();
				string _ref=owner.ReadType(board);
				output.appendString(_ref);
			}	
		}
		private class WriteTypeInvoker:RPC.AsynchronCallInvoker,RPC.Invoker
		{
			LundPumpServerRPC owner;
			internal WriteTypeInvoker(LundPumpServerRPC owner)
			{
				this.owner=owner;
			}
			public void invoke(ExtractBuffer _input)
			{
				// Same wire layout as WriteInfo; only the abstract method called differs.
				int board=_input.readInt16();
				string info=_input.readString();
				owner.WriteType(board,info);
			}	
		}
		/// <summary>
		/// Each descriptor array alternates type and name, so its length is twice the parameter
		/// count. For example, SetStirrerPID has three parameters and six entries, and
		/// ComErrorReport has six parameters and twelve. Synchronous entries also name a return
		/// type before the descriptor.
		/// </summary>
		private void registerFunctions(){
			addFunction(new RPC.AsynchronLocalFunction("setReportEnable",new string[4]{"TStr","name","bool","enable"},new setReportEnableInvoker(this),false));
			addFunction(new RPC.AsynchronLocalFunction("StopPump",new string[0]{},new StopPumpInvoker(this),false));
			// MovePump is the only registration that passes true as the final argument; every
			// other local function passes false.
			addFunction(new RPC.AsynchronLocalFunction("MovePump",new string[4]{"int32","nTicks","float","timePerMM"},new MovePumpInvoker(this),true));
			addFunction(new RPC.AsynchronLocalFunction("MovePumpIndefinitely",new string[4]{"int16","direction","float","timePerMM"},new MovePumpIndefinitelyInvoker(this),false));
			addFunction(new RPC.SynchronLocalFunction("GetThreadPitch","float",new string[0]{},new GetThreadPitchInvoker(this),false));
			addFunction(new RPC.SynchronLocalFunction("SetThreadPitch","void",new string[2]{"float","revsPerMM"},new SetThreadPitchInvoker(this),false));
			addFunction(new RPC.SynchronLocalFunction("GetStirrerPulsesPerRev","int16",new string[0]{},new GetStirrerPulsesPerRevInvoker(this),false));
			addFunction(new RPC.AsynchronLocalFunction("SetStirrerPulsesPerRev",new string[2]{"int16","numPulsesPerRevolution"},new SetStirrerPulsesPerRevInvoker(this),false));
			addFunction(new RPC.AsynchronLocalFunction("SetStirrerPID",new string[6]{"float","p","float","i","float","d"},new SetStirrerPIDInvoker(this),false));
			addFunction(new RPC.AsynchronLocalFunction("SetStirrerRate",new string[4]{"int16","index","float","rps"},new SetStirrerRateInvoker(this),false));
			addFunction(new RPC.AsynchronLocalFunction("SetStirrerApproxUnregulatedRate",new string[4]{"int16","index","float","approxRps"},new SetStirrerApproxUnregulatedRateInvoker(this),false));
			addFunction(new RPC.SynchronLocalFunction("GetStirrerTick","int16",new string[2]{"int16","index"},new GetStirrerTickInvoker(this),false));
			addFunction(new RPC.SynchronLocalFunction("GetStirrerSetRate","float",new string[2]{"int16","indexStirrer"},new GetStirrerSetRateInvoker(this),false));
			addFunction(new RPC.SynchronLocalFunction("GetIsStirrerRegulated","bool",new string[2]{"int16","indexStirrer"},new GetIsStirrerRegulatedInvoker(this),false));
			addFunction(new RPC.SynchronLocalFunction("GetStirrerApproxMaxRate","float",new string[0]{},new GetStirrerApproxMaxRateInvoker(this),false));
			addFunction(new RPC.SynchronLocalFunction("SetStirrerApproxMaxRate","void",new string[2]{"float","maxRate"},new SetStirrerApproxMaxRateInvoker(this),false));
			addFunction(new RPC.SynchronLocalFunction("ReadInfo","TStr",new string[2]{"int16","board"},new ReadInfoInvoker(this),false));
			addFunction(new RPC.AsynchronLocalFunction("WriteInfo",new string[4]{"int16","board","TStr","info"},new WriteInfoInvoker(this),false));
			addFunction(new RPC.SynchronLocalFunction("ReadType","TStr",new string[2]{"int16","board"},new ReadTypeInvoker(this),false));
			addFunction(new RPC.AsynchronLocalFunction("WriteType",new string[4]{"int16","board","TStr","info"},new WriteTypeInvoker(this),false));
			// Remote functions are registered with a null invoker. The index addFunction returns
			// is stored so the sender methods below can address the call.
			indexUserIntervention=addFunction(new RPC.AsynchronRemoteFunction("UserIntervention",new string[2]{"int16","motion"},null));
			indexPumpMovement=addFunction(new RPC.AsynchronRemoteFunction("PumpMovement",new string[2]{"int16","direction"},null));
			indexPumpLimitReached=addFunction(new RPC.AsynchronRemoteFunction("PumpLimitReached",new string[4]{"bool","upperLimit","int32","position"},null));
			indexPumpPosition=addFunction(new RPC.AsynchronRemoteFunction("PumpPosition",new string[4]{"double","time","int32","position"},null));
			indexMoveCompleted=addFunction(new RPC.AsynchronRemoteFunction("MoveCompleted",new string[4]{"double","time","int32","nTicks"},null));
			indexMoveAborted=addFunction(new RPC.AsynchronRemoteFunction("MoveAborted",new string[2]{"double","time"},null));
			// The order time, indexStirrer, rpsStirrer, inexactRate must stay identical to the
			// append order in StirrerRate.
			indexStirrerRate=addFunction(new RPC.AsynchronRemoteFunction("StirrerRate",new string[8]{"double","time","int16","indexStirrer","float","rpsStirrer","bool","inexactRate"},null));
			indexStirrerOutput=addFunction(new RPC.AsynchronRemoteFunction("StirrerOutput",new string[6]{"double","time","float","outputStirrer1","float","outputStirrer2"},null));
			indexComErrorReport=addFunction(new RPC.AsynchronRemoteFunction("ComErrorReport",new string[12]{"int16","nStrayBytes","int16","nInterruptedPackets","int16","nDiscardedPackets","int16","nBad485Checksums","int16","nBadTransporterChecksums","int16","nMissedPackets"},null));
		}
		/// <summary>
		/// These indices are written once in registerFunctions and then only read by the matching
		/// sender methods.
		/// </summary>
		int indexUserIntervention;
		int indexPumpMovement;
		int indexPumpLimitReached;
		int indexPumpPosition;
		int indexMoveCompleted;
		int indexMoveAborted;
		int indexStirrerRate;
		int indexStirrerOutput;
		int indexComErrorReport;
		/// <summary>
		/// Every sender follows the same sequence: take a buffer from the pool, append arguments in
		/// descriptor order, send it by stored index, then return the buffer. The buffer goes back
		/// to the pool only after sendAsynchronCall returns.
		/// </summary>
		public void UserIntervention(int motion){
			BuildBuffer args=buildBufferPool.getBuildBufferSynchronized();
			args.appendInt16(motion);
			sendAsynchronCall(indexUserIntervention,args);
			buildBufferPool.returnObjectSynchronized(args);
		}

		/// <summary>
		/// The direction is appended as Int16, matching the "int16" type registered for
		/// PumpMovement.
		/// </summary>
		public void PumpMovement(int direction){
			BuildBuffer args=buildBufferPool.getBuildBufferSynchronized();
			args.appendInt16(direction);
			sendAsynchronCall(indexPumpMovement,args);
			buildBufferPool.returnObjectSynchronized(args);
		}

		/// <summary>
		/// Boolean then 32-bit position, matching the four-entry PumpLimitReached descriptor.
		/// </summary>
		public void PumpLimitReached(bool upperLimit,int position){
			BuildBuffer args=buildBufferPool.getBuildBufferSynchronized();
			args.appendBoolean(upperLimit);
			args.appendInt32(position);
			sendAsynchronCall(indexPumpLimitReached,args);
			buildBufferPool.returnObjectSynchronized(args);
		}

		/// <summary>
		/// Time is sent as a double ahead of the int32 position, as declared for PumpPosition.
		/// </summary>
		public void PumpPosition(double time,int position){
			BuildBuffer args=buildBufferPool.getBuildBufferSynchronized();
			args.appendDouble(time);
			args.appendInt32(position);
			sendAsynchronCall(indexPumpPosition,args);
			buildBufferPool.returnObjectSynchronized(args);
		}

		/// <summary>
		/// Same layout as PumpPosition: a double time followed by an int32 tick count.
		/// </summary>
		public void MoveCompleted(double time,int nTicks){
			BuildBuffer args=buildBufferPool.getBuildBufferSynchronized();
			args.appendDouble(time);
			args.appendInt32(nTicks);
			sendAsynchronCall(indexMoveCompleted,args);
			buildBufferPool.returnObjectSynchronized(args);
		}

		/// <summary>
		/// The only argument is a double time, matching the two-entry MoveAborted descriptor.
		/// </summary>
		public void MoveAborted(double time){
			BuildBuffer args=buildBufferPool.getBuildBufferSynchronized();
			args.appendDouble(time);
			sendAsynchronCall(indexMoveAborted,args);
			buildBufferPool.returnObjectSynchronized(args);
		}

		/// <summary>
		/// Four values are appended in registered order: double time, int16 stirrer index, float
		/// rate, and boolean flag.
		/// </summary>
		public void StirrerRate(double time,int indexStirrer,float rpsStirrer,bool inexactRate){
			BuildBuffer args=buildBufferPool.getBuildBufferSynchronized();
			args.appendDouble(time);
			args.appendInt16(indexStirrer);
			args.appendFloat(rpsStirrer);
			args.appendBoolean(inexactRate);
			sendAsynchronCall(indexStirrerRate,args);
			buildBufferPool.returnObjectSynchronized(args);
		}

		/// <summary>
		/// Both stirrer outputs are sent as floats after the time, so a receiver reads exactly two
		/// outputs per message.
		/// </summary>
		public void StirrerOutput(double time,float outputStirrer1,float outputStirrer2){
			BuildBuffer args=buildBufferPool.getBuildBufferSynchronized();
			args.appendDouble(time);
			args.appendFloat(outputStirrer1);
			args.appendFloat(outputStirrer2);
			sendAsynchronCall(indexStirrerOutput,args);
			buildBufferPool.returnObjectSynchronized(args);
		}

		/// <summary>
		/// Six counters, each appended as Int16 in the order of the twelve-entry ComErrorReport
		/// descriptor; reordering them here without changing the registration would mislabel the
		/// counts.
		/// </summary>
		public void ComErrorReport(int nStrayBytes,int nInterruptedPackets,int nDiscardedPackets,int nBad485Checksums,int nBadTransporterChecksums,int nMissedPackets){
			BuildBuffer args=buildBufferPool.getBuildBufferSynchronized();
			args.appendInt16(nStrayBytes);
			args.appendInt16(nInterruptedPackets);
			args.appendInt16(nDiscardedPackets);
			args.appendInt16(nBad485Checksums);
			args.appendInt16(nBadTransporterChecksums);
			args.appendInt16(nMissedPackets);
			sendAsynchronCall(indexComErrorReport,args);
			buildBufferPool.returnObjectSynchronized(args);
		}

	}
}
