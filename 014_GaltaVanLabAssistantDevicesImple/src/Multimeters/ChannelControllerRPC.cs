/*
 * Client-side proxy for a remote channel controller reached over the RPC layer. The constructor
 * registers each outgoing call and one incoming notification, keeping the index that addFunction
 * returns for each outgoing call. Each setter packs its arguments into a pooled BuildBuffer in the
 * order given by the type/name pairs at registration, then sends it without waiting for an answer.
 * GetIdDevice instead waits for the reply and reads it back. Incoming OnSampleRead messages are
 * decoded by a nested invoker and passed to the listener array, which add and remove replace under
 * a lock instead of editing it in place.
 */
using GaltaVan.Com.Socket;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using static GaltaVan.LabAssistant.Devices.Com.Rpc.RPC;
using System;
using GaltaVan.Com;

namespace GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters
{
	public sealed class ChannelControllerRPC : RPCClient {
		public ChannelControllerRPC (ReceiverSocket receiver, ExtensiveRPCInfo rpcInfo) : base(receiver, rpcInfo) {
			// Runs after the base constructor, so the index fields are set before any public call
			// method can read them.
			registerFunctions();
		}
		
		/// <summary>
		/// Builds an array one slot longer and swaps the field, so an invoke already looping over
		/// the old array is unaffected. Adding the same listener twice leaves two entries, and that
		/// listener is notified twice per sample.
		/// </summary>
		public void addListener (ChannelControllerListener listener) {
			lock (this) {
				ChannelControllerListener[] newListeners = new ChannelControllerListener[listeners.Length + 1];
				for (int i = 0; i < listeners.Length; i++) {
					newListeners[i] = listeners[i];
				}
				newListeners[listeners.Length] = listener;
				listeners = newListeners;
			}
		}
		
		public void removeListener (ChannelControllerListener listener) {
			lock (this) {
				int tempListenerCount = 0;
				// Sized for the case where nothing is removed. Every entry that differs under !=
				// from the argument is kept, so one call drops all copies of a listener added
				// twice. An unknown listener leaves the contents unchanged.
				ChannelControllerListener[] kept = new ChannelControllerListener[listeners.Length];
				for (int i = 0; i < listeners.Length ; i++) {
					if (listeners[i] != listener) {
						// This writes into a scratch array, not the one an invoker may be
						// iterating right now.
						kept[tempListenerCount++] = listeners[i];
					}
				}
				// Trimmed copy, so the published array never carries trailing null slots that the
				// invoker's foreach would try to call.
				ChannelControllerListener[] newListeners = new ChannelControllerListener[tempListenerCount];
				for (int i = 0; i < tempListenerCount ; i++) {
					newListeners[i] = kept[i];
				}
				listeners = newListeners;
			}
		}
		
		public void setChannelName (Int32 channel, string name) {
			// Append order must match the registered descriptor for setChannelName (int32 channel,
			// then TStr name); changing either side alone misaligns the remote decoding.
			BuildBuffer bb = buildBufferPool.getBuildBufferSynchronized();
			
			bb.appendInt32 (channel);
			bb.appendString (name);
			
			sendAsynchronCall (indexsetChannelName, bb);
		}
		
		public void setChannelFunction (Int32 channel, string function, double range, double resolution) {
			BuildBuffer bb = buildBufferPool.getBuildBufferSynchronized();
			
			bb.appendInt32 (channel);
			bb.appendString (function);
			bb.appendDouble (range);
			bb.appendDouble (resolution);
			
			sendAsynchronCall (indexsetChannelFunction, bb);
		}
		
		public void setChannelScaling (Int32 channel, double gain, double offset, string unit) {
			BuildBuffer bb = buildBufferPool.getBuildBufferSynchronized();
			
			bb.appendInt32 (channel);
			bb.appendDouble (gain);
			bb.appendDouble (offset);
			bb.appendString (unit);
			
			sendAsynchronCall (indexsetChannelScaling, bb);
		}
		
		public void setChannelScalingEnabled (Int32 channel, bool enabled) {
			BuildBuffer bb = buildBufferPool.getBuildBufferSynchronized();
			
			bb.appendInt32 (channel);
			bb.appendBoolean(enabled);
			
			sendAsynchronCall (indexsetChannelScalingEnabled, bb);
		}
		
		public void setChannelDelay (Int32 channel, double delay) {
			BuildBuffer bb = buildBufferPool.getBuildBufferSynchronized();
			
			bb.appendInt32 (channel);
			bb.appendDouble (delay);
			
			sendAsynchronCall (indexsetChannelDelay, bb);
		}
		
		public void setScanInclude (Int32 channel, bool include) {
			BuildBuffer bb = buildBufferPool.getBuildBufferSynchronized();
			
			bb.appendInt32 (channel);
			bb.appendBoolean (include);
			
			sendAsynchronCall (indexsetScanInclude, bb);
		}

		public void setScanAlways (bool enable) {
			BuildBuffer bb = buildBufferPool.getBuildBufferSynchronized();
			
			bb.appendBoolean (enable);
			
			sendAsynchronCall (indexsetScanAlways,bb);
		}
		
		public void setTrigTimer (double trigTimer) {
			BuildBuffer bb = buildBufferPool.getBuildBufferSynchronized();
			
			bb.appendDouble (trigTimer);
			
			sendAsynchronCall (indexsetTrigTimer, bb);
		}
		
		public void restartScan () {
			BuildBuffer bb = buildBufferPool.getBuildBufferSynchronized();
			
			// No arguments are appended, which matches the empty parameter list registered for
			// restartScan.
			sendAsynchronCall (indexrestartScan, bb);
		}
		
		
		/// <summary>
		/// Unlike the setters, this waits in sendSynchronFunc for the reply to be placed in
		/// ebuffer. It then reads the single TStr declared as the return type. Any read failure is
		/// rethrown as RPCException, and the original exception is not kept.
		/// </summary>
		public string GetIdDevice () {
			BuildBuffer bb = buildBufferPool.getBuildBufferSynchronized();
			ExtractBuffer ebuffer = extractBufferPool.getExtractBufferSynchronized();
		
			sendSynchronFunc (indexGetIdDevice, bb, ebuffer);

			try {
				string result = ebuffer.readString();
				
				return result;
			} catch (Exception ) {
				throw new RPCException("Failed to parse response");
			}
		}
		
		/// <summary>
		/// Starts as an empty array rather than null, so the loops in addListener, removeListener
		/// and the invoker work before any listener exists.
		/// </summary>
		private ChannelControllerListener[] listeners = new ChannelControllerListener[0];
		
		private int indexsetChannelName;
		private int indexsetChannelFunction;
		private int indexsetChannelScaling;
		private int indexsetChannelScalingEnabled;
		private int indexsetChannelDelay;
		private int indexsetScanInclude;
		private int indexsetScanAlways;
		private int indexsetTrigTimer;
		private int indexrestartScan;
		private int indexGetIdDevice;
		
		private void registerFunctions () {
			// Each descriptor is a function name plus flat type/name pairs. For example,
			// setChannelScaling is int32 channel, double gain, double offset, TStr unit, and the
			// matching setter must append its values in that same order.
			indexsetChannelName = addFunction (new AsynchronRemoteFunction ("setChannelName", new string[] {"int32","channel","TStr","name"}, null));
		
			indexsetChannelFunction = addFunction (new AsynchronRemoteFunction ("setChannelFunction", new string[] {"int32","channel","TStr","function","double","range","double","resolution"}, null));
		
			indexsetChannelScaling = addFunction (new AsynchronRemoteFunction ("setChannelScaling", new string[] {"int32","channel","double","gain","double","offset","TStr","unit"}, null));
		
			indexsetChannelScalingEnabled = addFunction (new AsynchronRemoteFunction ("setChannelScalingEnabled", new string[] {"int32","channel","bool","enabled"}, null));
		
			indexsetChannelDelay = addFunction (new AsynchronRemoteFunction ("setChannelDelay", new string[] {"int32","channel","double","delay"}, null));
		
			indexsetScanInclude = addFunction (new AsynchronRemoteFunction ("setScanInclude", new string[] {"int32","channel","bool","include"}, null));

			indexsetScanAlways = addFunction (new AsynchronRemoteFunction ("setScanAlways", new string[] {"bool","enable"}, null));

			indexsetTrigTimer = addFunction (new AsynchronRemoteFunction ("setTrigTimer", new string[] {"double","trigTimer"}, null));
		
			indexrestartScan = addFunction (new AsynchronRemoteFunction ("restartScan", new string[] {}, null));
			
			// The only incoming (local) function. Its index is not kept because nothing here sends
			// it; the invoker handles calls as they arrive.
			addFunction (new AsynchronLocalFunction ("OnSampleRead", new string[] {"double","time","int32","channel","double","value"}, new OnSampleReadInvoker (this), false));
			
			indexGetIdDevice = addFunction (new SynchronRemoteFunction ("GetIdDevice", "TStr", new string[] {}, null));
		}

		private sealed class OnSampleReadInvoker : AsynchronCallInvoker {
			private ChannelControllerRPC owner;
			
			internal OnSampleReadInvoker (ChannelControllerRPC _owner) {
				owner = _owner;
			}
			
			public void invoke (ExtractBuffer _input) {
				// Reads must follow the registered order: time, channel, value. The foreach reads
				// owner.listeners once, so listeners added or removed meanwhile take effect from
				// the next sample.
				double extracted_time =_input.readDouble();
				Int32 extracted_channel =_input.readInt32();
				double extracted_value =_input.readDouble();
			
				foreach (ChannelControllerListener listener in owner.listeners) {
					listener.OnSampleRead (extracted_time, extracted_channel, extracted_value);
				}
			}
		}
	}
}
