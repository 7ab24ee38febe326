/*
 * Wraps a remote regulator's function table in typed C# methods and turns the reports it sends
 * back into listener calls. The constructor hands the receiver and RPC info to the base client,
 * then registerFunctions declares each remote function, local function and callback by name and by
 * a typed parameter list, and stores each id that addFunction returns in an index field. Each
 * public method writes its arguments into a pooled build buffer in the declared order and sends
 * them under that id. Methods that return a value use the synchronous path and read the result
 * from a pooled extract buffer; the others send an asynchronous call. Incoming calls are decoded
 * by nested invoker classes, which pass the values to every entry of a listeners array that
 * addListener and removeListener replace under a lock.
 */
using System;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat {
	public sealed class TAM4BathRegulatorRPC: GaltaVan.LabAssistant.Devices.Com.Rpc.RPCClient {


		/// <summary>
		/// Each index field holds the function id that addFunction returned for the remote function
		/// of the same name in registerFunctions, and the matching public method passes it to
		/// sendSynchronFunc or sendAsynchronCall. The fields keep their default of 0 until
		/// registerFunctions has run, so the constructor's call to it is what makes them
		/// meaningful.
		/// </summary>
		private int indexreadInfo;


		private int indexwriteInfo;


		/// <summary>
		/// Set by registerFunctions for the synchronous readType function, whose reply is read as a
		/// string.
		/// </summary>
		private int indexreadType;


		private int indexwriteType;


		/// <summary>
		/// Id of the parameterless synchronous readInternalData function; the request it sends
		/// carries no fields.
		/// </summary>
		private int indexreadInternalData;


		/// <summary>
		/// Id of setReportEnable, which sends a string name followed by a bool.
		/// </summary>
		private int indexsetReportEnable;


		private int indexsetLumpEntriesFloat;


		private int indexsetLumpEntriesInt32;


		private int indexsetLumpEntriesInt16;


		private int indexsetOutputInhibit;


		private int indexresetRestartCondition;


		/// <summary>
		/// Id of setRegulationPostConvolution, whose four arguments are all declared int16.
		/// </summary>
		private int indexsetRegulationPostConvolution;


		/// <summary>
		/// setRegulationPostTarget and slipRegulationPostTarget below send the same single double,
		/// so only these two separate ids tell the receiver which operation is meant.
		/// </summary>
		private int indexsetRegulationPostTarget;


		private int indexslipRegulationPostTarget;


		private int indexsetRegulationPostPID;


		private int indexsetPostRegulatorIntegralClamping;


		/// <summary>
		/// The fields from here down to indexsetPtMultiplexEnable are all filled by asynchronous
		/// registrations except indexdbgPeekComRcvBuffer, indexGetADRegister,
		/// indexGetADFailureState and indexGetDbgRegister, which are synchronous and have a typed
		/// reply.
		/// </summary>
		private int indexsetRegulationOffset;


		private int indexsetRegulationOverride;


		private int indexdisableRegulationOverride;


		private int indexaddRegulationPulse;


		private int indexenableRtDynamicsCalibration;


		private int indexenableFineHeaterRegulation;


		private int indexsetFineHeaterDA;


		private int indexsetFineHeaterMaxDA;


		private int indexsetAdditionalHeaterDA;


		private int indexsetTimeSlotSharingEnabled;


		private int indexsetPostDetectorRtGain;


		private int indexsetOilflowPump;


		private int indexsetOverflowPWM;


		private int indexaddOverflowSquirt;


		private int indexsetPeltierCooler;


		private int indexsetPeltierCoolerFan;


		private int indexsetPlatinumCurrent;


		private int indexSetPtSlaveAdMask;


		private int indexenableInternalBoxNtcRegulator;


		private int indexsetBoxNtcRegulatorPID;


		private int indexsetPumpSpeedLow;


		private int indexsetVacuumPumpActive;


		private int indexsetAdPtRange;


		private int indexsetNumPtRangeRestarts;


		private int indexsetPostDetectorOffsetCompensation;


		private int indexdisablePostDetectorOffsetCompensation;


		private int indexsetPostDetectorAltInputMultiplexer;


		private int indexdbgSetPostDetectorBitMux;


		private int indexdbgSetExternalHeater;


		private int indexdbgSetBoxHeater;


		/// <summary>
		/// Id of the synchronous dbgPeekComRcvBuffer function, the only debug function here that
		/// returns a value.
		/// </summary>
		private int indexdbgPeekComRcvBuffer;


		private int indexdbgShutDown;


		/// <summary>
		/// ResetRTAD and everything registered after it are added at the end of registerFunctions,
		/// after the local report functions, but are stored and used in the same way as the earlier
		/// ids.
		/// </summary>
		private int indexResetRTAD;


		private int indexResetPtAD;


		/// <summary>
		/// Id of GetADRegister, declared in registerFunctions with an int32 return type that the
		/// method reads with readInt32.
		/// </summary>
		private int indexGetADRegister;


		private int indexSetADRegister;


		private int indexGetADFailureState;


		private int indexGetDbgRegister;


		private int indexsetPtAutoCalibration;


		private int indexSetSlavePtMultiplexConfig;


		/// <summary>
		/// Id of setPtMultiplexEnable, one of four remote functions registered with a callback
		/// invoker rather than null.
		/// </summary>
		private int indexsetPtMultiplexEnable;






		/// <summary>
		/// Creates the client over the given receiver and RPC info, then registers the whole
		/// function table so every index field is set before any public method can be called on the
		/// new object.
		/// </summary>
		public TAM4BathRegulatorRPC(
			GaltaVan.Com.Socket.ReceiverSocket receiver,
			GaltaVan.LabAssistant.Devices.Com.Rpc.ExtensiveRPCInfo rpcInfo)
			: base(receiver, rpcInfo) {
			// Must run after the base constructor, because addFunction is a base member; without
			// it every index field would stay 0 and no incoming report would reach an invoker.
			registerFunctions();
		}




		/// <summary>
		/// Starts as an empty array rather than null, so an invoker that fires before any listener
		/// is added loops zero times. The array is never changed in place; addListener and
		/// removeListener build a new one and assign it, so an invoker that already read the old
		/// array keeps iterating that one.
		/// </summary>
		private TAM4BathRegulatorListener[] listeners = 
			new TAM4BathRegulatorListener[0];




		/// <summary>
		/// Appends a listener by copying the current array into one that is one element longer.
		/// Duplicates are not checked, so a listener added twice is called twice for each event;
		/// null is not rejected either.
		/// </summary>
		public void addListener(TAM4BathRegulatorListener listener) {
			// Locks the instance so that concurrent add and remove calls do not both copy the same
			// old array and lose one change; the invokers read the field without this lock.
			lock (this) {
				// With 2 listeners already registered this allocates length 3, copies indexes 0
				// and 1, and places the new listener at index 2.
				TAM4BathRegulatorListener[] listenersCopy = 
					new TAM4BathRegulatorListener[listeners.Length + 1];
				for (int i = 0; i < listeners.Length; i++) {
					listenersCopy[i] = listeners[i];
				}
				listenersCopy[listeners.Length] = listener;
				// The new array is assigned only after it is fully filled, so a reader sees either
				// the old list or the complete new one.
				listeners = listenersCopy;
			}
		}




		/// <summary>
		/// Removes every entry that compares equal to the argument with !=, so a listener that was
		/// added twice is removed entirely in one call. If no entry matches, the result is a new
		/// array with the same entries in the same order.
		/// </summary>
		public void removeListener(TAM4BathRegulatorListener listener) {
			lock (this) {
				int j = 0;
				// Sized to the full current length because nothing is known about the number of
				// matches until the loop ends.
				TAM4BathRegulatorListener[] kept = new TAM4BathRegulatorListener[listeners.Length];
				for (int i = 0; i < listeners.Length; i++) {
					if (listeners[i] != listener) {
						// Compacts the remaining listeners toward the front of a scratch array,
						// keeping their order. j counts the survivors, for example 3 entries with
						// one match gives j = 2.
						kept[j++] = listeners[i];
					}
				}
				// Trims to exactly the survivors: for 3 entries with one match, j is 2 and the new
				// array has length 2. Removing the only listener leaves an empty array, not null.
				TAM4BathRegulatorListener[] listenersCopy = 
					new TAM4BathRegulatorListener[j];
				for (int i = 0; i < j; i++) {
					listenersCopy[i] = kept[i];
				}
				// Swapped in under the same lock as addListener, so the two methods never
				// interleave their copies.
				listeners = listenersCopy;
			}
		}




		/// <summary>
		/// Sends board as an int16 and returns the string the remote readInfo function replies
		/// with. The board value must fit the 16-bit field declared for it in registerFunctions.
		/// </summary>
		public string readInfo(int board) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendInt16(board);
			GaltaVan.Com.ExtractBuffer eBuff = 
				extractBufferPool.getExtractBufferSynchronized();
			// The reply lands in eBuff; the build buffer is handed back to its pool right after
			// the send because it is not needed for parsing.
			sendSynchronFunc(indexreadInfo, buff, eBuff);
			buildBufferPool.returnObjectSynchronized(buff);
			try {
				// Only the read of the reply is inside the try, so a failure inside
				// sendSynchronFunc propagates as thrown, while a reply that cannot be read as a
				// string surfaces as an RPCException.
				string _retObj = eBuff.readString();
				extractBufferPool.returnObjectSynchronized(eBuff);
				return _retObj;
			}
			catch (Exception) {
				// The original exception is not attached, so the caller sees only this message.
				throw new 
					GaltaVan.LabAssistant.Devices.Com.Rpc.RPCException(
					"Failed to parse response");
			}
		}




		/// <summary>
		/// Sends an int16 board followed by the string. writeInfo is registered as synchronous with
		/// a void return, so this method takes an extract buffer for the call but never reads from
		/// it before returning it to the pool.
		/// </summary>
		public void writeInfo(int board, string info) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendInt16(board);
			buff.appendString(info);
			GaltaVan.Com.ExtractBuffer eBuff = 
				extractBufferPool.getExtractBufferSynchronized();
			sendSynchronFunc(indexwriteInfo, buff, eBuff);
			buildBufferPool.returnObjectSynchronized(buff);
			extractBufferPool.returnObjectSynchronized(eBuff);
		}




		/// <summary>
		/// Same request shape and reply handling as readInfo, but addressed to the readType
		/// function id.
		/// </summary>
		public string readType(int board) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendInt16(board);
			GaltaVan.Com.ExtractBuffer eBuff = 
				extractBufferPool.getExtractBufferSynchronized();
			sendSynchronFunc(indexreadType, buff, eBuff);
			buildBufferPool.returnObjectSynchronized(buff);
			try {
				string _retObj = eBuff.readString();
				extractBufferPool.returnObjectSynchronized(eBuff);
				return _retObj;
			}
			catch (Exception) {
				throw new 
					GaltaVan.LabAssistant.Devices.Com.Rpc.RPCException(
					"Failed to parse response");
			}
		}




		/// <summary>
		/// Same payload layout as writeInfo (int16 board, then string) sent under the writeType id;
		/// the string parameter keeps the name info.
		/// </summary>
		public void writeType(int board, string info) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendInt16(board);
			buff.appendString(info);
			GaltaVan.Com.ExtractBuffer eBuff = 
				extractBufferPool.getExtractBufferSynchronized();
			sendSynchronFunc(indexwriteType, buff, eBuff);
			buildBufferPool.returnObjectSynchronized(buff);
			extractBufferPool.returnObjectSynchronized(eBuff);
		}




		/// <summary>
		/// The request buffer is taken and sent empty because readInternalData is declared with no
		/// parameters; only the string reply carries data.
		/// </summary>
		public string readInternalData() {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			GaltaVan.Com.ExtractBuffer eBuff = 
				extractBufferPool.getExtractBufferSynchronized();
			sendSynchronFunc(indexreadInternalData, buff, eBuff);
			buildBufferPool.returnObjectSynchronized(buff);
			try {
				string _retObj = eBuff.readString();
				extractBufferPool.returnObjectSynchronized(eBuff);
				return _retObj;
			}
			catch (Exception) {
				throw new 
					GaltaVan.LabAssistant.Devices.Com.Rpc.RPCException(
					"Failed to parse response");
			}
		}




		/// <summary>
		/// Fire-and-forget call: no extract buffer is taken because nothing is read back. Field
		/// order is the string name, then the bool, matching the registration.
		/// </summary>
		public void setReportEnable(string name, bool enable) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendString(name);
			buff.appendBoolean(enable);
			// The build buffer goes back to the pool only after sendAsynchronCall returns, so the
			// send has finished using it by then.
			sendAsynchronCall(indexsetReportEnable, buff);
			buildBufferPool.returnObjectSynchronized(buff);
		}




		/// <summary>
		/// Sends a fixed block of exactly ten floats after the int16 start index, so writing fewer
		/// entries still needs all ten values. For startIndex 20 the payload is 20 followed by
		/// data0 through data9, in that order.
		/// </summary>
		public void setLumpEntriesFloat(int startIndex, float data0, float data1, 
			float data2, float data3, float data4, float data5, float data6, 
			float data7, float data8, float data9) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendInt16(startIndex);
			buff.appendFloat(data0);
			buff.appendFloat(data1);
			buff.appendFloat(data2);
			buff.appendFloat(data3);
			buff.appendFloat(data4);
			buff.appendFloat(data5);
			buff.appendFloat(data6);
			buff.appendFloat(data7);
			buff.appendFloat(data8);
			buff.appendFloat(data9);
			sendAsynchronCall(indexsetLumpEntriesFloat, buff);
			buildBufferPool.returnObjectSynchronized(buff);
		}




		/// <summary>
		/// Same block layout as setLumpEntriesFloat, but each of the ten values goes out as an
		/// int32.
		/// </summary>
		public void setLumpEntriesInt32(int startIndex, int data0, int data1, 
			int data2, int data3, int data4, int data5, int data6, int data7, 
			int data8, int data9) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendInt16(startIndex);
			buff.appendInt32(data0);
			buff.appendInt32(data1);
			buff.appendInt32(data2);
			buff.appendInt32(data3);
			buff.appendInt32(data4);
			buff.appendInt32(data5);
			buff.appendInt32(data6);
			buff.appendInt32(data7);
			buff.appendInt32(data8);
			buff.appendInt32(data9);
			sendAsynchronCall(indexsetLumpEntriesInt32, buff);
			buildBufferPool.returnObjectSynchronized(buff);
		}




		/// <summary>
		/// Takes int arguments but writes both the start index and all ten values as int16, so each
		/// must fit 16 bits to match the declared parameter types.
		/// </summary>
		public void setLumpEntriesInt16(int startIndex, int data0, int data1, 
			int data2, int data3, int data4, int data5, int data6, int data7, 
			int data8, int data9) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendInt16(startIndex);
			buff.appendInt16(data0);
			buff.appendInt16(data1);
			buff.appendInt16(data2);
			buff.appendInt16(data3);
			buff.appendInt16(data4);
			buff.appendInt16(data5);
			buff.appendInt16(data6);
			buff.appendInt16(data7);
			buff.appendInt16(data8);
			buff.appendInt16(data9);
			sendAsynchronCall(indexsetLumpEntriesInt16, buff);
			buildBufferPool.returnObjectSynchronized(buff);
		}




		/// <summary>
		/// Sends a single bool under the setOutputInhibit id.
		/// </summary>
		public void setOutputInhibit(bool inhibit) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendBoolean(inhibit);
			sendAsynchronCall(indexsetOutputInhibit, buff);
			buildBufferPool.returnObjectSynchronized(buff);
		}




		/// <summary>
		/// No arguments: the pooled buffer is still taken and sent, empty, because every
		/// asynchronous call goes through a build buffer.
		/// </summary>
		public void resetRestartCondition() {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			sendAsynchronCall(indexresetRestartCondition, buff);
			buildBufferPool.returnObjectSynchronized(buff);
		}




		/// <summary>
		/// Writes the four values in signature order as int16 fields; reordering these appends
		/// would silently swap them on the receiving side, since the payload carries no names.
		/// </summary>
		public void setRegulationPostConvolution(int fixdecShift, int 
			convolutionLength, int nonReducedHistory, int reductionHalfCount) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendInt16(fixdecShift);
			buff.appendInt16(convolutionLength);
			buff.appendInt16(nonReducedHistory);
			buff.appendInt16(reductionHalfCount);
			sendAsynchronCall(indexsetRegulationPostConvolution, buff);
			buildBufferPool.returnObjectSynchronized(buff);
		}




		/// <summary>
		/// Sends one double. slipRegulationPostTarget below builds an identical payload and differs
		/// only in its function id.
		/// </summary>
		public void setRegulationPostTarget(double postDetectorTargetOffset) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendDouble(postDetectorTargetOffset);
			sendAsynchronCall(indexsetRegulationPostTarget, buff);
			buildBufferPool.returnObjectSynchronized(buff);
		}




		public void slipRegulationPostTarget(double postDetectorTargetOffset) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendDouble(postDetectorTargetOffset);
			sendAsynchronCall(indexslipRegulationPostTarget, buff);
			buildBufferPool.returnObjectSynchronized(buff);
		}




		/// <summary>
		/// Sends the three gains as floats and then the resetIntegral flag; the order p, i, d,
		/// resetIntegral matches the registration.
		/// </summary>
		public void setRegulationPostPID(float p, float i, float d, bool 
			resetIntegral) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendFloat(p);
			buff.appendFloat(i);
			buff.appendFloat(d);
			buff.appendBoolean(resetIntegral);
			sendAsynchronCall(indexsetRegulationPostPID, buff);
			buildBufferPool.returnObjectSynchronized(buff);
		}




		public void setPostRegulatorIntegralClamping(bool enable) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendBoolean(enable);
			sendAsynchronCall(indexsetPostRegulatorIntegralClamping, buff);
			buildBufferPool.returnObjectSynchronized(buff);
		}




		/// <summary>
		/// Sends a single float under the setRegulationOffset id.
		/// </summary>
		public void setRegulationOffset(float daOffset) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendFloat(daOffset);
			sendAsynchronCall(indexsetRegulationOffset, buff);
			buildBufferPool.returnObjectSynchronized(buff);
		}




		/// <summary>
		/// Sends one float under the setRegulationOverride id; disableRegulationOverride below is
		/// its parameterless counterpart.
		/// </summary>
		public void setRegulationOverride(float daOutput) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendFloat(daOutput);
			sendAsynchronCall(indexsetRegulationOverride, buff);
			buildBufferPool.returnObjectSynchronized(buff);
		}




		/// <summary>
		/// Sends an empty request, like resetRestartCondition.
		/// </summary>
		public void disableRegulationOverride() {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			sendAsynchronCall(indexdisableRegulationOverride, buff);
			buildBufferPool.returnObjectSynchronized(buff);
		}




		/// <summary>
		/// Sends daOutput then duration as floats; the onHeaterPulse report registered later
		/// carries a float daOutput and an actualDuration back.
		/// </summary>
		public void addRegulationPulse(float daOutput, float duration) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendFloat(daOutput);
			buff.appendFloat(duration);
			sendAsynchronCall(indexaddRegulationPulse, buff);
			buildBufferPool.returnObjectSynchronized(buff);
		}




		/// <summary>
		/// One bool under the enableRtDynamicsCalibration id; the postDetectorDynCalData report is
		/// handled separately by its own invoker.
		/// </summary>
		public void enableRtDynamicsCalibration(bool enable) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendBoolean(enable);
			sendAsynchronCall(indexenableRtDynamicsCalibration, buff);
			buildBufferPool.returnObjectSynchronized(buff);
		}




		public void enableFineHeaterRegulation(bool enable) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendBoolean(enable);
			sendAsynchronCall(indexenableFineHeaterRegulation, buff);
			buildBufferPool.returnObjectSynchronized(buff);
		}




		/// <summary>
		/// setFineHeaterDA, setFineHeaterMaxDA and setAdditionalHeaterDA each send a single float
		/// and differ only by function id.
		/// </summary>
		public void setFineHeaterDA(float da) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendFloat(da);
			sendAsynchronCall(indexsetFineHeaterDA, buff);
			buildBufferPool.returnObjectSynchronized(buff);
		}




		public void setFineHeaterMaxDA(float maxDA) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendFloat(maxDA);
			sendAsynchronCall(indexsetFineHeaterMaxDA, buff);
			buildBufferPool.returnObjectSynchronized(buff);
		}




		public void setAdditionalHeaterDA(float da) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendFloat(da);
			sendAsynchronCall(indexsetAdditionalHeaterDA, buff);
			buildBufferPool.returnObjectSynchronized(buff);
		}




		/// <summary>
		/// One bool under the setTimeSlotSharingEnabled id.
		/// </summary>
		public void setTimeSlotSharingEnabled(bool enabled) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendBoolean(enabled);
			sendAsynchronCall(indexsetTimeSlotSharingEnabled, buff);
			buildBufferPool.returnObjectSynchronized(buff);
		}




		/// <summary>
		/// Sends the bool first, then gain and adOffset as doubles. This function is registered
		/// with setPostDetectorRtGainCallbackInvoker, which decodes a payload of the same three
		/// types.
		/// </summary>
		public void setPostDetectorRtGain(bool hi, double gain, double adOffset) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendBoolean(hi);
			buff.appendDouble(gain);
			buff.appendDouble(adOffset);
			sendAsynchronCall(indexsetPostDetectorRtGain, buff);
			buildBufferPool.returnObjectSynchronized(buff);
		}




		/// <summary>
		/// setOilflowPump sends one bool.
		/// </summary>
		public void setOilflowPump(bool on) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendBoolean(on);
			sendAsynchronCall(indexsetOilflowPump, buff);
			buildBufferPool.returnObjectSynchronized(buff);
		}




		/// <summary>
		/// Both ints are written as int16, output first and maxCount second.
		/// </summary>
		public void setOverflowPWM(int output, int maxCount) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendInt16(output);
			buff.appendInt16(maxCount);
			sendAsynchronCall(indexsetOverflowPWM, buff);
			buildBufferPool.returnObjectSynchronized(buff);
		}




		/// <summary>
		/// The duration is sent as an int16, so it must fit the 16-bit field declared in
		/// registerFunctions.
		/// </summary>
		public void addOverflowSquirt(int milliseconds) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendInt16(milliseconds);
			sendAsynchronCall(indexaddOverflowSquirt, buff);
			buildBufferPool.returnObjectSynchronized(buff);
		}




		/// <summary>
		/// Sends the float and then the relay bool; registered with
		/// setPeltierCoolerCallbackInvoker, which reads them back in the same order.
		/// </summary>
		public void setPeltierCooler(float da, bool relayState) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendFloat(da);
			buff.appendBoolean(relayState);
			sendAsynchronCall(indexsetPeltierCooler, buff);
			buildBufferPool.returnObjectSynchronized(buff);
		}




		/// <summary>
		/// One float under the setPeltierCoolerFan id.
		/// </summary>
		public void setPeltierCoolerFan(float da) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendFloat(da);
			sendAsynchronCall(indexsetPeltierCoolerFan, buff);
			buildBufferPool.returnObjectSynchronized(buff);
		}




		/// <summary>
		/// The index is sent as an int16.
		/// </summary>
		public void setPlatinumCurrent(int index) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendInt16(index);
			sendAsynchronCall(indexsetPlatinumCurrent, buff);
			buildBufferPool.returnObjectSynchronized(buff);
		}




		/// <summary>
		/// The mask is written with appendInt16, matching the int16 type declared for it.
		/// </summary>
		public void SetPtSlaveAdMask(int mask) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendInt16(mask);
			sendAsynchronCall(indexSetPtSlaveAdMask, buff);
			buildBufferPool.returnObjectSynchronized(buff);
		}




		/// <summary>
		/// One bool under the enableInternalBoxNtcRegulator id.
		/// </summary>
		public void enableInternalBoxNtcRegulator(bool enable) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendBoolean(enable);
			sendAsynchronCall(indexenableInternalBoxNtcRegulator, buff);
			buildBufferPool.returnObjectSynchronized(buff);
		}




		/// <summary>
		/// Three floats in p, i, d order; unlike setRegulationPostPID there is no reset flag.
		/// </summary>
		public void setBoxNtcRegulatorPID(float p, float i, float d) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendFloat(p);
			buff.appendFloat(i);
			buff.appendFloat(d);
			sendAsynchronCall(indexsetBoxNtcRegulatorPID, buff);
			buildBufferPool.returnObjectSynchronized(buff);
		}




		/// <summary>
		/// setPumpSpeedLow and setVacuumPumpActive each send one bool.
		/// </summary>
		public void setPumpSpeedLow(bool lo) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendBoolean(lo);
			sendAsynchronCall(indexsetPumpSpeedLow, buff);
			buildBufferPool.returnObjectSynchronized(buff);
		}




		public void setVacuumPumpActive(bool active) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendBoolean(active);
			sendAsynchronCall(indexsetVacuumPumpActive, buff);
			buildBufferPool.returnObjectSynchronized(buff);
		}




		/// <summary>
		/// Sends the minimum then the maximum as doubles; nothing here checks that min is below
		/// max.
		/// </summary>
		public void setAdPtRange(double adPtMin, double adPtMax) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendDouble(adPtMin);
			buff.appendDouble(adPtMax);
			sendAsynchronCall(indexsetAdPtRange, buff);
			buildBufferPool.returnObjectSynchronized(buff);
		}




		/// <summary>
		/// The restart count is sent as an int16.
		/// </summary>
		public void setNumPtRangeRestarts(int numRestarts) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendInt16(numRestarts);
			sendAsynchronCall(indexsetNumPtRangeRestarts, buff);
			buildBufferPool.returnObjectSynchronized(buff);
		}




		/// <summary>
		/// Sends one double; disablePostDetectorOffsetCompensation below sends an empty request
		/// under its own id.
		/// </summary>
		public void setPostDetectorOffsetCompensation(double da) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendDouble(da);
			sendAsynchronCall(indexsetPostDetectorOffsetCompensation, buff);
			buildBufferPool.returnObjectSynchronized(buff);
		}




		public void disablePostDetectorOffsetCompensation() {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			sendAsynchronCall(indexdisablePostDetectorOffsetCompensation, buff);
			buildBufferPool.returnObjectSynchronized(buff);
		}




		/// <summary>
		/// Written with appendUInt16 to match the uint16 declared for this parameter, so the value
		/// must lie in 0 to 65535 to be carried as given.
		/// </summary>
		public void setPostDetectorAltInputMultiplexer(int input) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendUInt16(input);
			sendAsynchronCall(indexsetPostDetectorAltInputMultiplexer, buff);
			buildBufferPool.returnObjectSynchronized(buff);
		}




		/// <summary>
		/// Also sent as a uint16, like the alternate input selector above.
		/// </summary>
		public void dbgSetPostDetectorBitMux(int bitmux) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendUInt16(bitmux);
			sendAsynchronCall(indexdbgSetPostDetectorBitMux, buff);
			buildBufferPool.returnObjectSynchronized(buff);
		}




		/// <summary>
		/// One bool under the dbgSetExternalHeater id.
		/// </summary>
		public void dbgSetExternalHeater(bool on) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendBoolean(on);
			sendAsynchronCall(indexdbgSetExternalHeater, buff);
			buildBufferPool.returnObjectSynchronized(buff);
		}




		/// <summary>
		/// One float under the dbgSetBoxHeater id.
		/// </summary>
		public void dbgSetBoxHeater(float da) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendFloat(da);
			sendAsynchronCall(indexdbgSetBoxHeater, buff);
			buildBufferPool.returnObjectSynchronized(buff);
		}




		/// <summary>
		/// Asks for a given length as an int16 and returns the reply as a string; parsing failures
		/// become the same RPCException as in readInfo.
		/// </summary>
		public string dbgPeekComRcvBuffer(int length) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendInt16(length);
			GaltaVan.Com.ExtractBuffer eBuff = 
				extractBufferPool.getExtractBufferSynchronized();
			sendSynchronFunc(indexdbgPeekComRcvBuffer, buff, eBuff);
			buildBufferPool.returnObjectSynchronized(buff);
			try {
				string _retObj = eBuff.readString();
				extractBufferPool.returnObjectSynchronized(eBuff);
				return _retObj;
			}
			catch (Exception) {
				throw new 
					GaltaVan.LabAssistant.Devices.Com.Rpc.RPCException(
					"Failed to parse response");
			}
		}




		/// <summary>
		/// Sends the restart flag asynchronously, so this method returns without reading anything
		/// back.
		/// </summary>
		public void dbgShutDown(bool restart) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendBoolean(restart);
			sendAsynchronCall(indexdbgShutDown, buff);
			buildBufferPool.returnObjectSynchronized(buff);
		}




		/// <summary>
		/// ResetRTAD and ResetPtAD send the same single bool and differ only in the function id
		/// they use.
		/// </summary>
		public void ResetRTAD(bool fullReset) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendBoolean(fullReset);
			sendAsynchronCall(indexResetRTAD, buff);
			buildBufferPool.returnObjectSynchronized(buff);
		}




		public void ResetPtAD(bool fullReset) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendBoolean(fullReset);
			sendAsynchronCall(indexResetPtAD, buff);
			buildBufferPool.returnObjectSynchronized(buff);
		}




		/// <summary>
		/// Addresses a register by three int16 fields (board, ic, reg) and returns the int32 reply
		/// read with readInt32.
		/// </summary>
		public int GetADRegister(int board, int ic, int reg) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendInt16(board);
			buff.appendInt16(ic);
			buff.appendInt16(reg);
			GaltaVan.Com.ExtractBuffer eBuff = 
				extractBufferPool.getExtractBufferSynchronized();
			sendSynchronFunc(indexGetADRegister, buff, eBuff);
			buildBufferPool.returnObjectSynchronized(buff);
			// As in the string getters, a reply that cannot be read as an int32 is reported as an
			// RPCException.
			try {
				int _retObj = eBuff.readInt32();
				extractBufferPool.returnObjectSynchronized(eBuff);
				return _retObj;
			}
			catch (Exception) {
				throw new 
					GaltaVan.LabAssistant.Devices.Com.Rpc.RPCException(
					"Failed to parse response");
			}
		}




		/// <summary>
		/// Same three int16 address fields as GetADRegister followed by the int32 value, but sent
		/// asynchronously, so no reply is read.
		/// </summary>
		public void SetADRegister(int board, int ic, int reg, int val) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendInt16(board);
			buff.appendInt16(ic);
			buff.appendInt16(reg);
			buff.appendInt32(val);
			sendAsynchronCall(indexSetADRegister, buff);
			buildBufferPool.returnObjectSynchronized(buff);
		}




		/// <summary>
		/// Sends the id as an int16 and returns the int32 reply.
		/// </summary>
		public int GetADFailureState(int idAd) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendInt16(idAd);
			GaltaVan.Com.ExtractBuffer eBuff = 
				extractBufferPool.getExtractBufferSynchronized();
			sendSynchronFunc(indexGetADFailureState, buff, eBuff);
			buildBufferPool.returnObjectSynchronized(buff);
			try {
				int _retObj = eBuff.readInt32();
				extractBufferPool.returnObjectSynchronized(eBuff);
				return _retObj;
			}
			catch (Exception) {
				throw new 
					GaltaVan.LabAssistant.Devices.Com.Rpc.RPCException(
					"Failed to parse response");
			}
		}




		/// <summary>
		/// Same shape as GetADFailureState: one int16 in, one int32 out, under the GetDbgRegister
		/// id.
		/// </summary>
		public int GetDbgRegister(int idRegister) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendInt16(idRegister);
			GaltaVan.Com.ExtractBuffer eBuff = 
				extractBufferPool.getExtractBufferSynchronized();
			sendSynchronFunc(indexGetDbgRegister, buff, eBuff);
			buildBufferPool.returnObjectSynchronized(buff);
			try {
				int _retObj = eBuff.readInt32();
				extractBufferPool.returnObjectSynchronized(eBuff);
				return _retObj;
			}
			catch (Exception) {
				throw new 
					GaltaVan.LabAssistant.Devices.Com.Rpc.RPCException(
					"Failed to parse response");
			}
		}




		/// <summary>
		/// The four counts are written as uint16, then ratio as a double and the polynom flag as a
		/// bool. setPtAutoCalibrationCallbackInvoker decodes exactly this layout.
		/// </summary>
		public void setPtAutoCalibration(int nPTReports, int nPTSamples, int 
			nRefSamples, int switchDelay, double ratio, bool polynom) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendUInt16(nPTReports);
			buff.appendUInt16(nPTSamples);
			buff.appendUInt16(nRefSamples);
			buff.appendUInt16(switchDelay);
			buff.appendDouble(ratio);
			buff.appendBoolean(polynom);
			sendAsynchronCall(indexsetPtAutoCalibration, buff);
			buildBufferPool.returnObjectSynchronized(buff);
		}




		/// <summary>
		/// Both values are sent as int16; the first parameter keeps its leading underscore in the
		/// registration as well.
		/// </summary>
		public void SetSlavePtMultiplexConfig(int _filterWindowWidth, int 
			switchDelay) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendInt16(_filterWindowWidth);
			buff.appendInt16(switchDelay);
			sendAsynchronCall(indexSetSlavePtMultiplexConfig, buff);
			buildBufferPool.returnObjectSynchronized(buff);
		}




		/// <summary>
		/// One bool; registered with setPtMultiplexEnableCallbackInvoker.
		/// </summary>
		public void setPtMultiplexEnable(bool enable) {
			GaltaVan.Com.BuildBuffer buff = 
				buildBufferPool.getBuildBufferSynchronized();
			buff.appendBoolean(enable);
			sendAsynchronCall(indexsetPtMultiplexEnable, buff);
			buildBufferPool.returnObjectSynchronized(buff);
		}




		/// <summary>
		/// Builds the function table in one pass. Each parameter array alternates a wire type and a
		/// parameter name, and the public method or invoker for that function must append or read
		/// the fields in exactly that order and with the matching typed call. Remote functions
		/// store their id in an index field; the local report functions only hand over an invoker,
		/// since nothing here sends them.
		/// </summary>
		private void registerFunctions() {
			// A synchronous remote function takes its name, its return type, its parameters and,
			// here, null for the invoker. TStr is the return type that the string getters read
			// with readString.
			indexreadInfo = addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.
				RPC.SynchronRemoteFunction("readInfo", "TStr", new 
				string[] {
							"int16",
							"board"}, null));
			// Declared synchronous with a void return, which is why writeInfo uses
			// sendSynchronFunc and an extract buffer.
			indexwriteInfo = addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.
				RPC.SynchronRemoteFunction("writeInfo", "void", new string[] 
				{
							"int16",
							"board",
							"TStr",
							"info"}, null));
			indexreadType = addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.
				RPC.SynchronRemoteFunction("readType", "TStr", new 
				string[] {
							"int16",
							"board"}, null));
			indexwriteType = addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.
				RPC.SynchronRemoteFunction("writeType", "void", new string[] 
				{
							"int16",
							"board",
							"TStr",
							"info"}, null));
			// new string[0] declares a function with no parameters; the matching method sends an
			// empty build buffer.
			indexreadInternalData = addFunction(new GaltaVan.LabAssistant.Devices.
				Com.Rpc.RPC.SynchronRemoteFunction("readInternalData", "TStr", 
				new string[0], null));
			// Asynchronous remote functions take no return type. The last argument is the callback
			// invoker, or null when no callback is handled for the function.
			indexsetReportEnable = addFunction(new GaltaVan.LabAssistant.Devices.Com
				.Rpc.RPC.AsynchronRemoteFunction("setReportEnable", new 
				string[] {
							"TStr",
							"name",
							"bool",
							"enable"}, null));
			// The ten data fields must match the ten appendFloat calls in setLumpEntriesFloat, one
			// for one and in the same order.
			indexsetLumpEntriesFloat = addFunction(new GaltaVan.LabAssistant.Devices
				.Com.Rpc.RPC.AsynchronRemoteFunction("setLumpEntriesFloat", 
				new string[] {
							"int16",
							"startIndex",
							"float",
							"data0",
							"float",
							"data1",
							"float",
							"data2",
							"float",
							"data3",
							"float",
							"data4",
							"float",
							"data5",
							"float",
							"data6",
							"float",
							"data7",
							"float",
							"data8",
							"float",
							"data9"}, null));
			indexsetLumpEntriesInt32 = addFunction(new GaltaVan.LabAssistant.Devices
				.Com.Rpc.RPC.AsynchronRemoteFunction("setLumpEntriesInt32", 
				new string[] {
							"int16",
							"startIndex",
							"int32",
							"data0",
							"int32",
							"data1",
							"int32",
							"data2",
							"int32",
							"data3",
							"int32",
							"data4",
							"int32",
							"data5",
							"int32",
							"data6",
							"int32",
							"data7",
							"int32",
							"data8",
							"int32",
							"data9"}, null));
			indexsetLumpEntriesInt16 = addFunction(new GaltaVan.LabAssistant.Devices
				.Com.Rpc.RPC.AsynchronRemoteFunction("setLumpEntriesInt16", 
				new string[] {
							"int16",
							"startIndex",
							"int16",
							"data0",
							"int16",
							"data1",
							"int16",
							"data2",
							"int16",
							"data3",
							"int16",
							"data4",
							"int16",
							"data5",
							"int16",
							"data6",
							"int16",
							"data7",
							"int16",
							"data8",
							"int16",
							"data9"}, null));
			indexsetOutputInhibit = addFunction(new GaltaVan.LabAssistant.Devices.Com
				.Rpc.RPC.AsynchronRemoteFunction("setOutputInhibit", new 
				string[] {
							"bool",
							"inhibit"}, null));
			indexresetRestartCondition = addFunction(new GaltaVan.LabAssistant.
				Devices.Com.Rpc.RPC.AsynchronRemoteFunction("resetRestartCondition", 
				new string[0], null));
			indexsetRegulationPostConvolution = addFunction(new GaltaVan.
				LabAssistant.Devices.Com.Rpc.RPC.AsynchronRemoteFunction(
				"setRegulationPostConvolution", new string[] {
							"int16",
							"fixdecShift",
							"int16",
							"convolutionLength",
							"int16",
							"nonReducedHistory",
							"int16",
							"reductionHalfCount"}, null));
			indexsetRegulationPostTarget = addFunction(new GaltaVan.LabAssistant.
				Devices.Com.Rpc.RPC.AsynchronRemoteFunction("setRegulationPostTarget", 
				new string[] {
							"double",
							"postDetectorTargetOffset"}, null));
			indexslipRegulationPostTarget = addFunction(new GaltaVan.LabAssistant.
				Devices.Com.Rpc.RPC.AsynchronRemoteFunction("slipRegulationPostTarget", 
				new string[] {
							"double",
							"postDetectorTargetOffset"}, null));
			indexsetRegulationPostPID = addFunction(new GaltaVan.LabAssistant.
				Devices.Com.Rpc.RPC.AsynchronRemoteFunction("setRegulationPostPID", 
				new string[] {
							"float",
							"p",
							"float",
							"i",
							"float",
							"d",
							"bool",
							"resetIntegral"}, null));
			indexsetPostRegulatorIntegralClamping = addFunction(new GaltaVan.
				LabAssistant.Devices.Com.Rpc.RPC.AsynchronRemoteFunction(
				"setPostRegulatorIntegralClamping", new string[] {
							"bool",
							"enable"}, null));
			indexsetRegulationOffset = addFunction(new GaltaVan.LabAssistant.Devices.
				Com.Rpc.RPC.AsynchronRemoteFunction("setRegulationOffset", 
				new string[] {
							"float",
							"daOffset"}, null));
			indexsetRegulationOverride = addFunction(new GaltaVan.LabAssistant.
				Devices.Com.Rpc.RPC.AsynchronRemoteFunction("setRegulationOverride", 
				new string[] {
							"float",
							"daOutput"}, null));
			indexdisableRegulationOverride = addFunction(new GaltaVan.LabAssistant.
				Devices.Com.Rpc.RPC.AsynchronRemoteFunction("disableRegulationOverride", 
				new string[0], null));
			indexaddRegulationPulse = addFunction(new GaltaVan.LabAssistant.Devices.
				Com.Rpc.RPC.AsynchronRemoteFunction("addRegulationPulse", 
				new string[] {
							"float",
							"daOutput",
							"float",
							"duration"}, null));
			indexenableRtDynamicsCalibration = addFunction(new GaltaVan.LabAssistant.
				Devices.Com.Rpc.RPC.AsynchronRemoteFunction("enableRtDynamicsCalibration", 
				new string[] {
							"bool",
							"enable"}, null));
			indexenableFineHeaterRegulation = addFunction(new GaltaVan.LabAssistant.
				Devices.Com.Rpc.RPC.AsynchronRemoteFunction("enableFineHeaterRegulation", 
				new string[] {
							"bool",
							"enable"}, null));
			indexsetFineHeaterDA = addFunction(new GaltaVan.LabAssistant.Devices.Com.
				Rpc.RPC.AsynchronRemoteFunction("setFineHeaterDA", new 
				string[] {
							"float",
							"da"}, null));
			indexsetFineHeaterMaxDA = addFunction(new GaltaVan.LabAssistant.Devices.
				Com.Rpc.RPC.AsynchronRemoteFunction("setFineHeaterMaxDA", 
				new string[] {
							"float",
							"maxDA"}, null));
			indexsetAdditionalHeaterDA = addFunction(new GaltaVan.LabAssistant.
				Devices.Com.Rpc.RPC.AsynchronRemoteFunction("setAdditionalHeaterDA", 
				new string[] {
							"float",
							"da"}, null));
			indexsetTimeSlotSharingEnabled = addFunction(new GaltaVan.LabAssistant.
				Devices.Com.Rpc.RPC.AsynchronRemoteFunction("setTimeSlotSharingEnabled", 
				new string[] {
							"bool",
							"enabled"}, null));
			// Registered with a callback invoker, so a callback for this function is decoded as a
			// bool and two doubles and passed to every listener.
			indexsetPostDetectorRtGain = addFunction(new GaltaVan.LabAssistant.
				Devices.Com.Rpc.RPC.AsynchronRemoteFunction("setPostDetectorRtGain", 
				new string[] {
							"bool",
							"hi",
							"double",
							"gain",
							"double",
							"adOffset"}, new setPostDetectorRtGainCallbackInvoker(this)));
			indexsetOilflowPump = addFunction(new GaltaVan.LabAssistant.Devices.Com.
				Rpc.RPC.AsynchronRemoteFunction("setOilflowPump", new 
				string[] {
							"bool",
							"on"}, null));
			indexsetOverflowPWM = addFunction(new GaltaVan.LabAssistant.Devices.Com.
				Rpc.RPC.AsynchronRemoteFunction("setOverflowPWM", new string[] 
				{
							"int16",
							"output",
							"int16",
							"maxCount"}, null));
			indexaddOverflowSquirt = addFunction(new GaltaVan.LabAssistant.Devices.
				Com.Rpc.RPC.AsynchronRemoteFunction("addOverflowSquirt", new 
				string[] {
							"int16",
							"milliseconds"}, null));
			// Its callback invoker reads a float and then a bool, matching the two fields declared
			// here.
			indexsetPeltierCooler = addFunction(new GaltaVan.LabAssistant.Devices.
				Com.Rpc.RPC.AsynchronRemoteFunction("setPeltierCooler", new 
				string[] {
							"float",
							"da",
							"bool",
							"relayState"}, new setPeltierCoolerCallbackInvoker(this)));
			indexsetPeltierCoolerFan = addFunction(new GaltaVan.LabAssistant.Devices.
				Com.Rpc.RPC.AsynchronRemoteFunction("setPeltierCoolerFan", 
				new string[] {
							"float",
							"da"}, null));
			indexsetPlatinumCurrent = addFunction(new GaltaVan.LabAssistant.Devices.
				Com.Rpc.RPC.AsynchronRemoteFunction("setPlatinumCurrent", new 
				string[] {
							"int16",
							"index"}, null));
			indexSetPtSlaveAdMask = addFunction(new GaltaVan.LabAssistant.Devices.
				Com.Rpc.RPC.AsynchronRemoteFunction("SetPtSlaveAdMask", new 
				string[] {
							"int16",
							"mask"}, null));
			indexenableInternalBoxNtcRegulator = addFunction(new GaltaVan.
				LabAssistant.Devices.Com.Rpc.RPC.AsynchronRemoteFunction(
				"enableInternalBoxNtcRegulator", new string[] {
							"bool",
							"enable"}, null));
			indexsetBoxNtcRegulatorPID = addFunction(new GaltaVan.LabAssistant.Devices
				.Com.Rpc.RPC.AsynchronRemoteFunction("setBoxNtcRegulatorPID", 
				new string[] {
							"float",
							"p",
							"float",
							"i",
							"float",
							"d"}, null));
			indexsetPumpSpeedLow = addFunction(new GaltaVan.LabAssistant.Devices.Com.
				Rpc.RPC.AsynchronRemoteFunction("setPumpSpeedLow", new 
				string[] {
							"bool",
							"lo"}, null));
			indexsetVacuumPumpActive = addFunction(new GaltaVan.LabAssistant.
				Devices.Com.Rpc.RPC.AsynchronRemoteFunction("setVacuumPumpActive", 
				new string[] {
							"bool",
							"active"}, null));
			indexsetAdPtRange = addFunction(new GaltaVan.LabAssistant.Devices.Com.
				Rpc.RPC.AsynchronRemoteFunction("setAdPtRange", new string[] {
							"double",
							"adPtMin",
							"double",
							"adPtMax"}, null));
			indexsetNumPtRangeRestarts = addFunction(new GaltaVan.LabAssistant.
				Devices.Com.Rpc.RPC.AsynchronRemoteFunction("setNumPtRangeRestarts", 
				new string[] {
							"int16",
							"numRestarts"}, null));
			indexsetPostDetectorOffsetCompensation = addFunction(new GaltaVan.
				LabAssistant.Devices.Com.Rpc.RPC.AsynchronRemoteFunction(
				"setPostDetectorOffsetCompensation", new string[] {
							"double",
							"da"}, null));
			indexdisablePostDetectorOffsetCompensation = addFunction(new GaltaVan.
				LabAssistant.Devices.Com.Rpc.RPC.AsynchronRemoteFunction(
				"disablePostDetectorOffsetCompensation", new string[0], null));
			// Declared uint16, which is why setPostDetectorAltInputMultiplexer writes with
			// appendUInt16 instead of appendInt16.
			indexsetPostDetectorAltInputMultiplexer = addFunction(new GaltaVan.
				LabAssistant.Devices.Com.Rpc.RPC.AsynchronRemoteFunction(
				"setPostDetectorAltInputMultiplexer", new string[] {
							"uint16",
							"input"}, null));
			indexdbgSetPostDetectorBitMux = addFunction(new GaltaVan.LabAssistant.
				Devices.Com.Rpc.RPC.AsynchronRemoteFunction("dbgSetPostDetectorBitMux", 
				new string[] {
							"uint16",
							"bitmux"}, null));
			indexdbgSetExternalHeater = addFunction(new GaltaVan.LabAssistant.
				Devices.Com.Rpc.RPC.AsynchronRemoteFunction("dbgSetExternalHeater", 
				new string[] {
							"bool",
							"on"}, null));
			indexdbgSetBoxHeater = addFunction(new GaltaVan.LabAssistant.Devices.Com.
				Rpc.RPC.AsynchronRemoteFunction("dbgSetBoxHeater", new 
				string[] {
							"float",
							"da"}, null));
			// The only debug function registered as synchronous; its TStr reply is what
			// dbgPeekComRcvBuffer returns.
			indexdbgPeekComRcvBuffer = addFunction(new GaltaVan.LabAssistant.Devices
				.Com.Rpc.RPC.SynchronRemoteFunction("dbgPeekComRcvBuffer", "TStr", 
				new string[] {
							"int16",
							"length"}, null));
			indexdbgShutDown = addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.
				RPC.AsynchronRemoteFunction("dbgShutDown", new string[] {
							"bool",
							"restart"}, null));
			// Local functions are the ones the remote side calls into this client. Their return
			// value is not stored, because nothing sends them; the invoker given here reads the
			// declared fields and passes them to the listeners.
			addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.
				AsynchronLocalFunction("adFailure", new string[] {
							"double",
							"time",
							"int16",
							"board",
							"bool",
							"reset",
							"bool",
							"timeout"}, new adFailureInvoker(this), false));
			// mainLoopRate declares no time field, so its invoker reads only the rate.
			addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.
				AsynchronLocalFunction("mainLoopRate", new string[] {
							"double",
							"rate"}, new mainLoopRateInvoker(this), false));
			// fine and pre are declared uint16 and read into ints by blackBoxDataInvoker, giving
			// values from 0 to 65535.
			addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.
				AsynchronLocalFunction("blackBoxData", new string[] {
							"double",
							"time",
							"uint16",
							"fine",
							"uint16",
							"pre",
							"bool",
							"bathReady",
							"bool",
							"preNotReady"}, new blackBoxDataInvoker(this), false));
			addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.
				AsynchronLocalFunction("fuseData", new string[] {
							"double",
							"time",
							"uint16",
							"fuse1",
							"uint16",
							"fuse2",
							"uint16",
							"fuse3",
							"uint16",
							"fuse4",
							"uint16",
							"fuse5",
							"uint16",
							"fuse6"}, new fuseDataInvoker(this), false));
			addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.
				AsynchronLocalFunction("auxData", new string[] {
							"double",
							"time",
							"uint16",
							"aux1",
							"uint16",
							"aux2",
							"uint16",
							"aux3",
							"uint16",
							"aux4",
							"uint16",
							"cpuTemp"}, new auxDataInvoker(this), false));
			addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.
				AsynchronLocalFunction("analogInData", new string[] {
							"double",
							"time",
							"uint16",
							"ad0",
							"uint16",
							"ad2",
							"uint16",
							"ad3",
							"uint16",
							"ad4"}, new analogInDataInvoker(this), false));
			addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.
				AsynchronLocalFunction("fanRateData", new string[] {
							"double",
							"time",
							"uint16",
							"fanRate0",
							"uint16",
							"fanRate1",
							"uint16",
							"fanRate2",
							"uint16",
							"fanRate3",
							"uint16",
							"fanRate4",
							"uint16",
							"fanRate5",
							"uint16",
							"fanRate6",
							"uint16",
							"fanRate7"}, new fanRateDataInvoker(this), false));
			addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.
				AsynchronLocalFunction("fanStateData", new string[] {
							"double",
							"time",
							"uint16",
							"fanStateBits"}, new fanStateDataInvoker(this), false));
			addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.
				AsynchronLocalFunction("tankTopAD", new string[] {
							"double",
							"time",
							"uint16",
							"rtAD"}, new tankTopADInvoker(this), false));
			addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.
				AsynchronLocalFunction("boxHeaterDA", new string[] {
							"double",
							"time",
							"uint16",
							"ntcAd",
							"float",
							"output"}, new boxHeaterDAInvoker(this), false));
			// postDetectorRt, ptAd, secondaryPtAd, ptReference and fineHeaterDA all start with a
			// double time followed by doubles.
			addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.
				AsynchronLocalFunction("postDetectorRt", new string[] {
							"double",
							"time",
							"double",
							"ad",
							"double",
							"u"}, new postDetectorRtInvoker(this), false));
			addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.
				AsynchronLocalFunction("ptAd", new string[] {
							"double",
							"time",
							"double",
							"ad",
							"double",
							"rawAD"}, new ptAdInvoker(this), false));
			addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.
				AsynchronLocalFunction("secondaryPtAd", new string[] {
							"double",
							"time",
							"double",
							"ad1",
							"double",
							"ad2",
							"double",
							"ad3",
							"double",
							"ad4"}, new secondaryPtAdInvoker(this), false));
			addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.
				AsynchronLocalFunction("ptReference", new string[] {
							"double",
							"time",
							"double",
							"ref1AD",
							"double",
							"ref2AD"}, new ptReferenceInvoker(this), false));
			addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.
				AsynchronLocalFunction("fineHeaterDA", new string[] {
							"double",
							"time",
							"double",
							"da"}, new fineHeaterDAInvoker(this), false));
			// The first field is named timeStart, but onHeaterPulseInvoker reads it into _time and
			// passes it in the same time position as the other reports.
			addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.
				AsynchronLocalFunction("onHeaterPulse", new string[] {
							"double",
							"timeStart",
							"float",
							"daOutput",
							"float",
							"actualDuration"}, new onHeaterPulseInvoker(this), false));
			// ComErrorReport carries six int16 counters and, unlike most reports here, no time
			// field.
			addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.
				AsynchronLocalFunction("ComErrorReport", new string[] {
							"int16",
							"nStrayBytes",
							"int16",
							"nInterruptedPackets",
							"int16",
							"nDiscardedPackets",
							"int16",
							"nBad485Checksums",
							"int16",
							"nBadTransporterChecksums",
							"int16",
							"nMissedPackets"}, new ComErrorReportInvoker(this), false));
			// The fields alternate uint16 heater and int32 post values for eight pairs;
			// postDetectorDynCalDataInvoker must read them in this interleaved order.
			addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.
				AsynchronLocalFunction("postDetectorDynCalData", new string[] {
							"double",
							"time",
							"uint16",
							"heater0",
							"int32",
							"post0",
							"uint16",
							"heater1",
							"int32",
							"post1",
							"uint16",
							"heater2",
							"int32",
							"post2",
							"uint16",
							"heater3",
							"int32",
							"post3",
							"uint16",
							"heater4",
							"int32",
							"post4",
							"uint16",
							"heater5",
							"int32",
							"post5",
							"uint16",
							"heater6",
							"int32",
							"post6",
							"uint16",
							"heater7",
							"int32",
							"post7"}, new 
				postDetectorDynCalDataInvoker(this), false));
			addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.
				AsynchronLocalFunction("onRegulationDAOffsetSet", new string[] {
							"double",
							"time",
							"float",
							"daOffset"}, new onRegulationDAOffsetSetInvoker(this), false));
			// The remaining remote functions are added after the local ones; their ids still go to
			// their index fields as before.
			indexResetRTAD = addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.
				RPC.AsynchronRemoteFunction("ResetRTAD", new string[] {
							"bool",
							"fullReset"}, null));
			indexResetPtAD = addFunction(new GaltaVan.LabAssistant.Devices.Com.Rpc.
				RPC.AsynchronRemoteFunction("ResetPtAD", new string[] {
							"bool",
							"fullReset"}, null));
			// Declares an int32 return, which GetADRegister reads with readInt32.
			indexGetADRegister = addFunction(new GaltaVan.LabAssistant.Devices.Com.
				Rpc.RPC.SynchronRemoteFunction("GetADRegister", "int32", new 
				string[] {
							"int16",
							"board",
							"int16",
							"ic",
							"int16",
							"reg"}, null));
			indexSetADRegister = addFunction(new GaltaVan.LabAssistant.Devices.Com.
				Rpc.RPC.AsynchronRemoteFunction("SetADRegister", new string[] 
				{
							"int16",
							"board",
							"int16",
							"ic",
							"int16",
							"reg",
							"int32",
							"val"}, null));
			indexGetADFailureState = addFunction(new GaltaVan.LabAssistant.Devices.
				Com.Rpc.RPC.SynchronRemoteFunction("GetADFailureState", "int32", 
				 new string[] {
							"int16",
							"idAd"}, null));
			indexGetDbgRegister = addFunction(new GaltaVan.LabAssistant.Devices.Com.
				Rpc.RPC.SynchronRemoteFunction("GetDbgRegister", "int32", new 
				string[] {
							"int16",
							"idRegister"}, null));
			// The last argument wires this function to setPtAutoCalibrationCallbackInvoker, whose
			// reads follow the six declared types in order.
			indexsetPtAutoCalibration = addFunction(new GaltaVan.LabAssistant.
				Devices.Com.Rpc.RPC.AsynchronRemoteFunction("setPtAutoCalibration", 
				new string[] {
							"uint16",
							"nPTReports",
							"uint16",
							"nPTSamples",
							"uint16",
							"nRefSamples",
							"uint16",
							"switchDelay",
							"double",
							"ratio",
							"bool",
							"polynom"}, new setPtAutoCalibrationCallbackInvoker(this)));
			indexSetSlavePtMultiplexConfig = addFunction(new GaltaVan.LabAssistant.
				Devices.Com.Rpc.RPC.AsynchronRemoteFunction("SetSlavePtMultiplexConfig", 
				new string[] {
							"int16",
							"_filterWindowWidth",
							"int16",
							"switchDelay"}, null));
			indexsetPtMultiplexEnable = addFunction(new GaltaVan.LabAssistant.
				Devices.Com.Rpc.RPC.AsynchronRemoteFunction("setPtMultiplexEnable", 
				new string[] {
							"bool",
							"enable"}, new setPtMultiplexEnableCallbackInvoker(this)));
		}






		/// <summary>
		/// Handles callbacks for setPostDetectorRtGain: it reads the same three fields that method
		/// sends, a bool and two doubles, and passes them with the supplied time to each listener.
		/// </summary>
		private sealed class setPostDetectorRtGainCallbackInvoker: 
			GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.CallbackInvoker, 
			GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.Invoker
		{
			/// <summary>
			/// Back-reference used only to reach the owner's current listeners array.
			/// </summary>
			private TAM4BathRegulatorRPC owner;


			internal setPostDetectorRtGainCallbackInvoker(TAM4BathRegulatorRPC 
				owner) {
				this.owner = owner;
			}




			/// <summary>
			/// Unlike the report invokers, the time arrives as a separate argument and is not read
			/// from the buffer.
			/// </summary>
			public void invoke(double _time, GaltaVan.Com.ExtractBuffer _input)
			{
				bool hi = _input.readBoolean();
				double gain = _input.readDouble();
				double adOffset = _input.readDouble();
				// Reads owner.listeners once when the loop starts, so listeners added or removed
				// during the loop affect only the next callback.
				foreach (TAM4BathRegulatorListener _listener in owner.listeners) {
					_listener.setPostDetectorRtGainCallback(_time, hi, gain, 
						adOffset);
				}
			}
		}






		/// <summary>
		/// Decodes a float and then a bool, the layout setPeltierCooler sends, and passes them with
		/// the time to each listener.
		/// </summary>
		private sealed class setPeltierCoolerCallbackInvoker: 
			GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.CallbackInvoker, 
			GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.Invoker
		{
			private TAM4BathRegulatorRPC owner;


			internal setPeltierCoolerCallbackInvoker(TAM4BathRegulatorRPC owner) {
				this.owner = owner;
			}




			public void invoke(double _time, GaltaVan.Com.ExtractBuffer _input)
			{
				float da = _input.readFloat();
				bool relayState = _input.readBoolean();
				foreach (TAM4BathRegulatorListener _listener in owner.listeners) {
					_listener.setPeltierCoolerCallback(_time, da, relayState);
				}
			}
		}






		/// <summary>
		/// Decodes the six setPtAutoCalibration fields in their sent order: four uint16 counts, a
		/// double ratio and a bool.
		/// </summary>
		private sealed class setPtAutoCalibrationCallbackInvoker: 
			GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.CallbackInvoker, 
			GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.Invoker
		{
			private TAM4BathRegulatorRPC owner;


			internal 
				setPtAutoCalibrationCallbackInvoker(TAM4BathRegulatorRPC owner) {
				this.owner = owner;
			}




			public void invoke(double _time, GaltaVan.Com.ExtractBuffer _input)
			{
				// The uint16 values are kept in ints, so they stay non-negative.
				int nPTReports = _input.readUInt16();
				int nPTSamples = _input.readUInt16();
				int nRefSamples = _input.readUInt16();
				int switchDelay = _input.readUInt16();
				double ratio = _input.readDouble();
				bool polynom = _input.readBoolean();
				foreach (TAM4BathRegulatorListener _listener in owner.listeners) {
					_listener.setPtAutoCalibrationCallback(_time, nPTReports, 
						nPTSamples, nRefSamples, switchDelay, ratio, polynom);
				}
			}
		}






		/// <summary>
		/// Decodes the single bool that setPtMultiplexEnable sends and passes it with the time to
		/// each listener.
		/// </summary>
		private sealed class setPtMultiplexEnableCallbackInvoker: 
			GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.CallbackInvoker, 
			GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.Invoker
		{
			private TAM4BathRegulatorRPC owner;


			internal setPtMultiplexEnableCallbackInvoker(TAM4BathRegulatorRPC 
				owner) {
				this.owner = owner;
			}




			public void invoke(double _time, GaltaVan.Com.ExtractBuffer _input)
			{
				bool enable = _input.readBoolean();
				foreach (TAM4BathRegulatorListener _listener in owner.listeners) {
					_listener.setPtMultiplexEnableCallback(_time, enable);
				}
			}
		}






		/// <summary>
		/// Handles the incoming adFailure report; here the time is the first double in the buffer,
		/// followed by an int16 board and two bools.
		/// </summary>
		private sealed class adFailureInvoker: 
			GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronCallInvoker, 
			GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.Invoker
		{
			private TAM4BathRegulatorRPC owner;


			internal adFailureInvoker(TAM4BathRegulatorRPC owner) {
				this.owner = owner;
			}




			public void invoke(GaltaVan.Com.ExtractBuffer _input)
			{
				// Reads must follow the registered order double, int16, bool, bool; reading them
				// in any other order would misinterpret every later field.
				double _time = _input.readDouble();
				int board = _input.readInt16();
				bool reset = _input.readBoolean();
				bool timeout = _input.readBoolean();
				foreach (TAM4BathRegulatorListener _listener in owner.listeners) {
					_listener.adFailure(_time, board, reset, timeout);
				}
			}
		}






		/// <summary>
		/// Handles mainLoopRate, whose payload is a single double with no time field.
		/// </summary>
		private sealed class mainLoopRateInvoker: 
			GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronCallInvoker, 
			GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.Invoker
		{
			private TAM4BathRegulatorRPC owner;


			internal mainLoopRateInvoker(TAM4BathRegulatorRPC owner) {
				this.owner = owner;
			}




			public void invoke(GaltaVan.Com.ExtractBuffer _input)
			{
				double rate = _input.readDouble();
				foreach (TAM4BathRegulatorListener _listener in owner.listeners) {
					_listener.mainLoopRate(rate);
				}
			}
		}






		/// <summary>
		/// Decodes blackBoxData: the time, two uint16 values and two bools.
		/// </summary>
		private sealed class blackBoxDataInvoker: 
			GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronCallInvoker, 
			GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.Invoker
		{
			private TAM4BathRegulatorRPC owner;


			internal blackBoxDataInvoker(TAM4BathRegulatorRPC owner) {
				this.owner = owner;
			}




			public void invoke(GaltaVan.Com.ExtractBuffer _input)
			{
				double _time = _input.readDouble();
				int fine = _input.readUInt16();
				int pre = _input.readUInt16();
				bool bathReady = _input.readBoolean();
				bool preNotReady = _input.readBoolean();
				foreach (TAM4BathRegulatorListener _listener in owner.listeners) {
					_listener.blackBoxData(_time, fine, pre, bathReady, 
						preNotReady);
				}
			}
		}






		/// <summary>
		/// Decodes fuseData: the time and six uint16 values, passed in order fuse1 through fuse6.
		/// </summary>
		private sealed class fuseDataInvoker: 
			GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronCallInvoker, 
			GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.Invoker
		{
			private TAM4BathRegulatorRPC owner;


			internal fuseDataInvoker(TAM4BathRegulatorRPC owner) {
				this.owner = owner;
			}




			public void invoke(GaltaVan.Com.ExtractBuffer _input)
			{
				double _time = _input.readDouble();
				int fuse1 = _input.readUInt16();
				int fuse2 = _input.readUInt16();
				int fuse3 = _input.readUInt16();
				int fuse4 = _input.readUInt16();
				int fuse5 = _input.readUInt16();
				int fuse6 = _input.readUInt16();
				foreach (TAM4BathRegulatorListener _listener in owner.listeners) {
					_listener.fuseData(_time, fuse1, fuse2, fuse3, fuse4, 
						fuse5, fuse6);
				}
			}
		}






		/// <summary>
		/// Decodes auxData: the time, four uint16 aux values and a uint16 cpuTemp, in that order.
		/// </summary>
		private sealed class auxDataInvoker: 
			GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronCallInvoker, 
			GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.Invoker
		{
			private TAM4BathRegulatorRPC owner;


			internal auxDataInvoker(TAM4BathRegulatorRPC owner) {
				this.owner = owner;
			}




			public void invoke(GaltaVan.Com.ExtractBuffer _input)
			{
				double _time = _input.readDouble();
				int aux1 = _input.readUInt16();
				int aux2 = _input.readUInt16();
				int aux3 = _input.readUInt16();
				int aux4 = _input.readUInt16();
				int cpuTemp = _input.readUInt16();
				foreach (TAM4BathRegulatorListener _listener in owner.listeners) {
					_listener.auxData(_time, aux1, aux2, aux3, aux4, cpuTemp);
				}
			}
		}






		/// <summary>
		/// Decodes analogInData; the four uint16 fields are named ad0, ad2, ad3 and ad4 in the
		/// registration and are read in that order.
		/// </summary>
		private sealed class analogInDataInvoker: 
			GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronCallInvoker, 
			GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.Invoker
		{
			private TAM4BathRegulatorRPC owner;


			internal analogInDataInvoker(TAM4BathRegulatorRPC owner) {
				this.owner = owner;
			}




			public void invoke(GaltaVan.Com.ExtractBuffer _input)
			{
				double _time = _input.readDouble();
				int ad0 = _input.readUInt16();
				int ad2 = _input.readUInt16();
				int ad3 = _input.readUInt16();
				int ad4 = _input.readUInt16();
				foreach (TAM4BathRegulatorListener _listener in owner.listeners) {
					_listener.analogInData(_time, ad0, ad2, ad3, ad4);
				}
			}
		}






		/// <summary>
		/// Decodes fanRateData: the time and eight uint16 rates, fanRate0 through fanRate7.
		/// </summary>
		private sealed class fanRateDataInvoker: 
			GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronCallInvoker, 
			GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.Invoker
		{
			private TAM4BathRegulatorRPC owner;


			internal fanRateDataInvoker(TAM4BathRegulatorRPC owner) {
				this.owner = owner;
			}




			public void invoke(GaltaVan.Com.ExtractBuffer _input)
			{
				double _time = _input.readDouble();
				int fanRate0 = _input.readUInt16();
				int fanRate1 = _input.readUInt16();
				int fanRate2 = _input.readUInt16();
				int fanRate3 = _input.readUInt16();
				int fanRate4 = _input.readUInt16();
				int fanRate5 = _input.readUInt16();
				int fanRate6 = _input.readUInt16();
				int fanRate7 = _input.readUInt16();
				foreach (TAM4BathRegulatorListener _listener in owner.listeners) {
					_listener.fanRateData(_time, fanRate0, fanRate1, fanRate2, 
						fanRate3, fanRate4, fanRate5, fanRate6, fanRate7);
				}
			}
		}






		/// <summary>
		/// Decodes fanStateData: the time and one uint16 passed on unchanged as fanStateBits.
		/// </summary>
		private sealed class fanStateDataInvoker: 
			GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronCallInvoker, 
			GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.Invoker
		{
			private TAM4BathRegulatorRPC owner;


			internal fanStateDataInvoker(TAM4BathRegulatorRPC owner) {
				this.owner = owner;
			}




			public void invoke(GaltaVan.Com.ExtractBuffer _input)
			{
				double _time = _input.readDouble();
				int fanStateBits = _input.readUInt16();
				foreach (TAM4BathRegulatorListener _listener in owner.listeners) {
					_listener.fanStateData(_time, fanStateBits);
				}
			}
		}






		/// <summary>
		/// Decodes tankTopAD: the time and one uint16 reading.
		/// </summary>
		private sealed class tankTopADInvoker: 
			GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronCallInvoker, 
			GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.Invoker
		{
			private TAM4BathRegulatorRPC owner;


			internal tankTopADInvoker(TAM4BathRegulatorRPC owner) {
				this.owner = owner;
			}




			public void invoke(GaltaVan.Com.ExtractBuffer _input)
			{
				double _time = _input.readDouble();
				int rtAD = _input.readUInt16();
				foreach (TAM4BathRegulatorListener _listener in owner.listeners) {
					_listener.tankTopAD(_time, rtAD);
				}
			}
		}






		/// <summary>
		/// Decodes boxHeaterDA: the time, a uint16 reading and a float output, in that order.
		/// </summary>
		private sealed class boxHeaterDAInvoker: 
			GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronCallInvoker, 
			GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.Invoker
		{
			private TAM4BathRegulatorRPC owner;


			internal boxHeaterDAInvoker(TAM4BathRegulatorRPC owner) {
				this.owner = owner;
			}




			public void invoke(GaltaVan.Com.ExtractBuffer _input)
			{
				double _time = _input.readDouble();
				int ntcAd = _input.readUInt16();
				float output = _input.readFloat();
				foreach (TAM4BathRegulatorListener _listener in owner.listeners) {
					_listener.boxHeaterDA(_time, ntcAd, output);
				}
			}
		}






		/// <summary>
		/// Decodes postDetectorRt: three doubles, the first being the time.
		/// </summary>
		private sealed class postDetectorRtInvoker: 
			GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronCallInvoker, 
			GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.Invoker
		{
			private TAM4BathRegulatorRPC owner;


			internal postDetectorRtInvoker(TAM4BathRegulatorRPC owner) {
				this.owner = owner;
			}




			public void invoke(GaltaVan.Com.ExtractBuffer _input)
			{
				double _time = _input.readDouble();
				double ad = _input.readDouble();
				double u = _input.readDouble();
				foreach (TAM4BathRegulatorListener _listener in owner.listeners) {
					_listener.postDetectorRt(_time, ad, u);
				}
			}
		}






		/// <summary>
		/// Decodes ptAd: the time followed by two doubles, ad then rawAD.
		/// </summary>
		private sealed class ptAdInvoker: 
			GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronCallInvoker, 
			GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.Invoker
		{
			private TAM4BathRegulatorRPC owner;


			internal ptAdInvoker(TAM4BathRegulatorRPC owner) {
				this.owner = owner;
			}




			public void invoke(GaltaVan.Com.ExtractBuffer _input)
			{
				double _time = _input.readDouble();
				double ad = _input.readDouble();
				double rawAD = _input.readDouble();
				foreach (TAM4BathRegulatorListener _listener in owner.listeners) {
					_listener.ptAd(_time, ad, rawAD);
				}
			}
		}






		/// <summary>
		/// Decodes secondaryPtAd: the time and four doubles, ad1 through ad4.
		/// </summary>
		private sealed class secondaryPtAdInvoker: 
			GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronCallInvoker, 
			GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.Invoker
		{
			private TAM4BathRegulatorRPC owner;


			internal secondaryPtAdInvoker(TAM4BathRegulatorRPC owner) {
				this.owner = owner;
			}




			public void invoke(GaltaVan.Com.ExtractBuffer _input)
			{
				double _time = _input.readDouble();
				double ad1 = _input.readDouble();
				double ad2 = _input.readDouble();
				double ad3 = _input.readDouble();
				double ad4 = _input.readDouble();
				foreach (TAM4BathRegulatorListener _listener in owner.listeners) {
					_listener.secondaryPtAd(_time, ad1, ad2, ad3, ad4);
				}
			}
		}






		/// <summary>
		/// Decodes ptReference: the time and two doubles, ref1AD then ref2AD.
		/// </summary>
		private sealed class ptReferenceInvoker: 
			GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronCallInvoker, 
			GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.Invoker
		{
			private TAM4BathRegulatorRPC owner;


			internal ptReferenceInvoker(TAM4BathRegulatorRPC owner) {
				this.owner = owner;
			}




			public void invoke(GaltaVan.Com.ExtractBuffer _input)
			{
				double _time = _input.readDouble();
				double ref1AD = _input.readDouble();
				double ref2AD = _input.readDouble();
				foreach (TAM4BathRegulatorListener _listener in owner.listeners) {
					_listener.ptReference(_time, ref1AD, ref2AD);
				}
			}
		}






		/// <summary>
		/// Decodes fineHeaterDA: the time and a double; setFineHeaterDA, by contrast, sends a
		/// float.
		/// </summary>
		private sealed class fineHeaterDAInvoker: 
			GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronCallInvoker, 
			GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.Invoker
		{
			private TAM4BathRegulatorRPC owner;


			internal fineHeaterDAInvoker(TAM4BathRegulatorRPC owner) {
				this.owner = owner;
			}




			public void invoke(GaltaVan.Com.ExtractBuffer _input)
			{
				double _time = _input.readDouble();
				double da = _input.readDouble();
				foreach (TAM4BathRegulatorListener _listener in owner.listeners) {
					_listener.fineHeaterDA(_time, da);
				}
			}
		}






		/// <summary>
		/// Decodes onHeaterPulse: the timeStart double, then the float output and the float actual
		/// duration.
		/// </summary>
		private sealed class onHeaterPulseInvoker: 
			GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronCallInvoker, 
			GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.Invoker
		{
			private TAM4BathRegulatorRPC owner;


			internal onHeaterPulseInvoker(TAM4BathRegulatorRPC owner) {
				this.owner = owner;
			}




			public void invoke(GaltaVan.Com.ExtractBuffer _input)
			{
				double _time = _input.readDouble();
				float daOutput = _input.readFloat();
				float actualDuration = _input.readFloat();
				foreach (TAM4BathRegulatorListener _listener in owner.listeners) {
					_listener.onHeaterPulse(_time, daOutput, actualDuration);
				}
			}
		}






		/// <summary>
		/// Decodes ComErrorReport: six int16 counters read in registration order, with no time
		/// field to read first.
		/// </summary>
		private sealed class ComErrorReportInvoker: 
			GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronCallInvoker, 
			GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.Invoker
		{
			private TAM4BathRegulatorRPC owner;


			internal ComErrorReportInvoker(TAM4BathRegulatorRPC owner) {
				this.owner = owner;
			}




			public void invoke(GaltaVan.Com.ExtractBuffer _input)
			{
				int nStrayBytes = _input.readInt16();
				int nInterruptedPackets = _input.readInt16();
				int nDiscardedPackets = _input.readInt16();
				int nBad485Checksums = _input.readInt16();
				int nBadTransporterChecksums = _input.readInt16();
				int nMissedPackets = _input.readInt16();
				foreach (TAM4BathRegulatorListener _listener in owner.listeners) {
					_listener.ComErrorReport(nStrayBytes, nInterruptedPackets, 
						nDiscardedPackets, nBad485Checksums, 
						nBadTransporterChecksums, nMissedPackets);
				}
			}
		}






		/// <summary>
		/// Decodes postDetectorDynCalData by reading eight pairs of a uint16 heater value and an
		/// int32 post value after the time.
		/// </summary>
		private sealed class postDetectorDynCalDataInvoker: 
			GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronCallInvoker, 
			GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.Invoker
		{
			private TAM4BathRegulatorRPC owner;


			internal postDetectorDynCalDataInvoker(TAM4BathRegulatorRPC owner) {
				this.owner = owner;
			}




			public void invoke(GaltaVan.Com.ExtractBuffer _input)
			{
				// Seventeen reads in total: one double and then 8 pairs; the pairing must match
				// the interleaved registration, not a grouped layout.
				double _time = _input.readDouble();
				int heater0 = _input.readUInt16();
				int post0 = _input.readInt32();
				int heater1 = _input.readUInt16();
				int post1 = _input.readInt32();
				int heater2 = _input.readUInt16();
				int post2 = _input.readInt32();
				int heater3 = _input.readUInt16();
				int post3 = _input.readInt32();
				int heater4 = _input.readUInt16();
				int post4 = _input.readInt32();
				int heater5 = _input.readUInt16();
				int post5 = _input.readInt32();
				int heater6 = _input.readUInt16();
				int post6 = _input.readInt32();
				int heater7 = _input.readUInt16();
				int post7 = _input.readInt32();
				foreach (TAM4BathRegulatorListener _listener in owner.listeners) {
					_listener.postDetectorDynCalData(_time, heater0, post0, 
						heater1, post1, heater2, post2, heater3, post3, heater4, 
						post4, heater5, post5, heater6, post6, heater7, post7);
				}
			}
		}






		/// <summary>
		/// Decodes onRegulationDAOffsetSet: the time and the float offset, passed to each listener.
		/// </summary>
		private sealed class onRegulationDAOffsetSetInvoker: 
			GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.AsynchronCallInvoker, 
			GaltaVan.LabAssistant.Devices.Com.Rpc.RPC.Invoker
		{
			private TAM4BathRegulatorRPC owner;


			internal 
				onRegulationDAOffsetSetInvoker(TAM4BathRegulatorRPC owner) {
				this.owner = owner;
			}




			public void invoke(GaltaVan.Com.ExtractBuffer _input)
			{
				double _time = _input.readDouble();
				float daOffset = _input.readFloat();
				foreach (TAM4BathRegulatorListener _listener in owner.listeners) {
					_listener.onRegulationDAOffsetSet(_time, daOffset);
				}
			}
		}
	}
}
