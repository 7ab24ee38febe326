/*
 * Client side of a remote procedure interface to a flow accessory. The constructor registers every
 * remote and local function and stores each returned index. The public methods pack their
 * arguments into a pooled build buffer and send them under that index. readInfo, writeInfo,
 * readType and writeType wait for a reply, and the others send without one. Three local functions
 * decode incoming onRH, onRampData and onRampEnded calls and pass them to the listener array,
 * which addListener and removeListener replace as a whole under a lock.
 */
using System;
using System.Runtime;
using GaltaVan.Com;
using GaltaVan.Com.Socket;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using static GaltaVan.LabAssistant.Devices.Com.Rpc.RPC;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Products;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow.Peristaltic3814 {
	public sealed class PeristalticRPC : RPCClient {
		/// <summary>
		/// Starts empty so the invokers can loop over it before any listener is added. It is only
		/// ever replaced and never changed in place, so a loop over a reference already fetched
		/// stays consistent.
		/// </summary>
		private PeristalticListener[] listeners = {};

		/// <summary>
		/// These hold the indexes returned by addFunction in registerFunctions. Each send method
		/// passes its own index, so they must be set before any call, and the constructor sees to
		/// that.
		/// </summary>
		int indexreadInfo;
		int indexwriteInfo;
		int indexreadType;
		int indexwriteType;
		int indexsetReportEnable;
		int indexsetReferencedAliteaConfig;
		int indexsetAliteaConfig;
		int indexsetAliteaReferenceRatio;
		int indexsetRH;
		int indexstartRHRamp;
		int indexstopRHRamp;
		int indexsetTotalFlow;
		int indexsetAliteaOutput;
		int indexsetAliteaInhibit;

		public PeristalticRPC( ReceiverSocket receiver, ExtensiveRPCInfo rpcInfo ) : base( receiver, rpcInfo ) {
			registerFunctions();
		}

		/// <summary>
		/// Appends copy-on-write: with two listeners, a new array of three gets both entries plus
		/// the new one, and then the field is swapped. A listener added twice receives each event
		/// twice.
		/// </summary>
		public void addListener( PeristalticListener listener ) {
			lock ( this ) {
				PeristalticListener[] new_listeners = new PeristalticListener[listeners.Length + 1];
				for ( int i = 0; i < listeners.Length; ++i ) {
					new_listeners[i] = listeners[i];
				}
				new_listeners[listeners.Length] = listener;
				listeners = new_listeners;
			}
		}

		/// <summary>
		/// Removes every entry equal to the given reference, so all duplicates go, and if nothing
		/// matches the result is an equal copy. With three listeners and one match, no_elements
		/// ends at 2 and a new array of two replaces the field.
		/// </summary>
		public void removeListener( PeristalticListener listener ) {
			lock ( this ) {
				int no_elements = 0;
				PeristalticListener[] kept = new PeristalticListener[listeners.Length];
				for ( int i = 0; i < listeners.Length; ++i ) {
					if ( listeners[i] != listener ) {
						// Compacts into a scratch array, so invokers iterating the live one see
						// no shifted or repeated entry.
						kept[no_elements++] = listeners[i];
					}
				}
				PeristalticListener[] new_listeners = new PeristalticListener[no_elements];
				for ( int i = 0; i < no_elements; ++i ) {
					new_listeners[i] = kept[i];
				}
				listeners = new_listeners;
			}
		}

		/** Read info such as manufacturer and serialnumber from accessory.
		 * @param board 0 = Communication interface, 1-4 Accessory
		 */
		public string readInfo( int board ) {
			// The board goes out as a 16-bit value. The input buffer returns to its pool once the
			// synchronous call is done, and the reply string is read before the output buffer
			// returns to its pool.
			BuildBuffer input = buildBufferPool.getBuildBufferSynchronized();
			input.appendInt16( board );
			ExtractBuffer output = extractBufferPool.getExtractBufferSynchronized();
			// Waits until the reply has filled output.
			sendSynchronFunc( this.indexreadInfo, input, output );
			buildBufferPool.returnObjectSynchronized( input );
			try {
				string retval = output.readString();
				extractBufferPool.returnObjectSynchronized( output );
				return retval;
			} catch ( Exception ) {
				throw new RPCException( "Failed to parse response" );
			}
		}

		/// <summary>
		/// Appends board and then info, in the order the writeInfo signature declares. No value
		/// comes back, but the call still waits for the reply.
		/// </summary>
		public void writeInfo( int board, string info ) {
			BuildBuffer input = buildBufferPool.getBuildBufferSynchronized();
			input.appendInt16( board );
			input.appendString( info );
			ExtractBuffer output = extractBufferPool.getExtractBufferSynchronized();
			sendSynchronFunc( this.indexwriteInfo, input, output );
			buildBufferPool.returnObjectSynchronized( input );
			extractBufferPool.returnObjectSynchronized( output );
		}

		/** Read type such as PidMfc from accessory.
		 * @param board 0 = Communication interface, 1-4 Accessory
		 */
		public string readType( int board ) {
			BuildBuffer input = buildBufferPool.getBuildBufferSynchronized();
			input.appendInt16( board );
			ExtractBuffer output = extractBufferPool.getExtractBufferSynchronized();
			sendSynchronFunc( this.indexreadType, input, output );
			buildBufferPool.returnObjectSynchronized( input );
			try {
				string retval = output.readString();
				extractBufferPool.returnObjectSynchronized( output );
				return retval;
			} catch ( Exception ) {
				throw new RPCException( "Failed to parse response" );
			}
		}

		/// <summary>
		/// Works the same way as writeInfo, but is sent under the writeType index.
		/// </summary>
		public void writeType( int board, string info ) {
			BuildBuffer input = buildBufferPool.getBuildBufferSynchronized();
			input.appendInt16( board );
			input.appendString( info );
			ExtractBuffer output = extractBufferPool.getExtractBufferSynchronized();
			sendSynchronFunc( this.indexwriteType, input, output );
			buildBufferPool.returnObjectSynchronized( input );
			extractBufferPool.returnObjectSynchronized( output );
		}

		/** Enable/Disable report. */
		public void setReportEnable( string name, bool enable ) {
			// No output buffer is taken, because sendAsynchronCall returns without a reply.
			BuildBuffer input = buildBufferPool.getBuildBufferSynchronized();
			input.appendString( name );
			input.appendBoolean( enable );
			sendAsynchronCall( this.indexsetReportEnable, input );
			buildBufferPool.returnObjectSynchronized( input );
		}

		/** Set referenced calibration which works on different system */
		public void setReferencedAliteaConfig( int indexDry, int indexSaturated, int indexReference ) {
			// The three indexes each go out as 16-bit values, in the declared order: dry,
			// saturated, reference.
			BuildBuffer input = buildBufferPool.getBuildBufferSynchronized();
			input.appendInt16( indexDry );
			input.appendInt16( indexSaturated );
			input.appendInt16( indexReference );
			sendAsynchronCall( this.indexsetReferencedAliteaConfig, input );
			buildBufferPool.returnObjectSynchronized( input );
		}

		/** Set unreferenced calibration which contains references */
		public void setAliteaConfig( int indexDry, int indexSaturated ) {
			BuildBuffer input = buildBufferPool.getBuildBufferSynchronized();
			input.appendInt16( indexDry );
			input.appendInt16( indexSaturated );
			sendAsynchronCall( this.indexsetAliteaConfig, input );
			buildBufferPool.returnObjectSynchronized( input );
		}

		/** Set the ratio between voltage and reference voltage, 0 - 1.0. */
		public void setAliteaReferenceRatio( float ratio ) {
			// The ratio is appended just as given, so callers must keep it within the 0 to 1.0
			// range stated above.
			BuildBuffer input = buildBufferPool.getBuildBufferSynchronized();
			input.appendFloat( ratio );
			sendAsynchronCall( this.indexsetAliteaReferenceRatio, input );
			buildBufferPool.returnObjectSynchronized( input );
		}

		/** Set humidity setpoint in percent RH. Aliteas with referenced calibration works on different system. */
		public void setRH( float rh ) {
			BuildBuffer input = buildBufferPool.getBuildBufferSynchronized();
			input.appendFloat( rh );
			sendAsynchronCall( this.indexsetRH, input );
			buildBufferPool.returnObjectSynchronized( input );
		}

		/** Start humidity ramp. Aliteas with referenced calibration works on different system.
		 * @param start is the setpoint to start.
		 * @param end is the setpoint to end. */
		public void startRHRamp( float start, float end, float duration ) {
			// Appends start, end and duration as three floats in that order, matching the
			// startRHRamp signature. Swapping two of them would change what the accessory
			// receives.
			BuildBuffer input = buildBufferPool.getBuildBufferSynchronized();
			input.appendFloat( start );
			input.appendFloat( end );
			input.appendFloat( duration );
			sendAsynchronCall( this.indexstartRHRamp, input );
			buildBufferPool.returnObjectSynchronized( input );
		}

		public void stopRHRamp() {
			// No arguments are appended, but a buffer is still taken and returned because
			// sendAsynchronCall needs one.
			BuildBuffer input = buildBufferPool.getBuildBufferSynchronized();
			sendAsynchronCall( this.indexstopRHRamp, input );
			buildBufferPool.returnObjectSynchronized( input );
		}

		public void setTotalFlow( float totalFlow ) {
			BuildBuffer input = buildBufferPool.getBuildBufferSynchronized();
			input.appendFloat( totalFlow );
			sendAsynchronCall( this.indexsetTotalFlow, input );
			buildBufferPool.returnObjectSynchronized( input );
		}

		/** Set an Alitea output channel.
		 * @param ch either 1 or 2.
		 * @param voltageOutput new voltage between 0.0 and digital-to-analog reference voltage. */
		public void setAliteaOutput( int ch, float voltageOutput ) {
			// The channel goes out as a 16-bit value, followed by the voltage as a float.
			BuildBuffer input = buildBufferPool.getBuildBufferSynchronized();
			input.appendInt16( ch );
			input.appendFloat( voltageOutput );
			sendAsynchronCall( this.indexsetAliteaOutput, input );
			buildBufferPool.returnObjectSynchronized( input );
		}

		/** Inhibit an Alitea output channel.
		 * @param ch either 1 or 2.
		 * @param inhibit true = inhibiting channel */
		public void setAliteaInhibit( int ch, bool inhibit ) {
			BuildBuffer input = buildBufferPool.getBuildBufferSynchronized();
			input.appendInt16( ch );
			input.appendBoolean( inhibit );
			sendAsynchronCall( this.indexsetAliteaInhibit, input );
			buildBufferPool.returnObjectSynchronized( input );
		}

		/// <summary>
		/// Each remote signature lists type and name pairs in the same order that the matching
		/// method appends its values. The value addFunction returns is the index that the send
		/// methods use.
		/// </summary>
		void registerFunctions() {
			/** Read info such as manufacturer and serialnumber from accessory.
			 * @param board 0 = Communication interface, 1-4 Accessory */
			indexreadInfo = addFunction( new SynchronRemoteFunction( "readInfo", "TStr", new string[]{ "int16", "board" } ) );
			/** Set info such as Name for accessory.
			 * @param board 0 = Communication interface, 1-4 Accessory */
			indexwriteInfo = addFunction( new SynchronRemoteFunction( "writeInfo", "void", new string[]{ "int16", "board", "TStr", "info" } ) );

			indexreadType = addFunction( new SynchronRemoteFunction( "readType", "TStr", new string[]{ "int16", "board" } ) );
			indexwriteType = addFunction( new SynchronRemoteFunction( "writeType", "void", new string[]{ "int16", "board", "TStr", "info" } ) );

			indexsetReportEnable = addFunction( new AsynchronRemoteFunction( "setReportEnable", new string[]{ "TStr", "name", "bool", "enable" } ) );
			indexsetReferencedAliteaConfig = addFunction( new AsynchronRemoteFunction( "setReferencedAliteaConfig", new string[]{ "int16", "indexDry", "int16", "indexSaturated", "int16", "indexReference" } ) );
			indexsetAliteaConfig = addFunction( new AsynchronRemoteFunction( "setAliteaConfig", new string[]{ "int16", "indexDry", "int16", "indexSaturated" } ) );
			indexsetAliteaReferenceRatio = addFunction( new AsynchronRemoteFunction( "setAliteaReferenceRatio", new string[]{ "float", "ratio" } ) );
			indexsetRH = addFunction( new AsynchronRemoteFunction( "setRH", new string[]{ "float", "rh" } ) );
			indexstartRHRamp = addFunction( new AsynchronRemoteFunction( "startRHRamp", new string[]{ "float", "start", "float", "end", "float", "duration" } ) );
			indexstopRHRamp = addFunction( new AsynchronRemoteFunction( "stopRHRamp", new string[0] ) );
			indexsetTotalFlow = addFunction( new AsynchronRemoteFunction( "setTotalFlow", new string[]{ "float", "totalFlow" } ) );
			indexsetAliteaOutput = addFunction( new AsynchronRemoteFunction( "setAliteaOutput", new string[]{ "int16", "ch", "float", "voltageOutput" } ) );
			indexsetAliteaInhibit = addFunction( new AsynchronRemoteFunction( "setAliteaInhibit", new string[]{ "int16", "ch", "bool", "inhibit" } ) );

			// The local functions receive calls from the accessory. Each invoker reads a double
			// time and then a float, the order these signatures declare.
			addFunction( new AsynchronLocalFunction( "onRH", new string[]{ "double", "time", "float", "rh" }, new onRHInvoker( this ), false ) );

			addFunction( new AsynchronLocalFunction( "onRampData", new string[]{ "double", "time", "float", "timeLeft" }, new onRampDataInvoker( this ), false ) );

			addFunction( new AsynchronLocalFunction( "onRampEnded", new string[]{ "double", "time", "float", "finalRH" }, new onRampEndedInvoker( this ), false ) );
		}

		/// <summary>
		/// Decodes an onRH call and passes it to each listener in the array that is current when
		/// the loop starts. A listener added during the loop is first called on the next event.
		/// </summary>
		sealed class onRHInvoker : AsynchronCallInvoker, Invoker {
			PeristalticRPC owner;

			internal onRHInvoker( PeristalticRPC owner ) {
				this.owner = owner;
			}

			public void invoke( ExtractBuffer _input ) {
				double time = _input.readDouble();
				float rh = _input.readFloat();
				foreach ( PeristalticListener listener in owner.listeners ) {
					listener.onRH( time, rh );
				}
			}
		}

		/// <summary>
		/// Decodes an onRampData call in the same way and passes the time and the time left to each
		/// listener.
		/// </summary>
		sealed class onRampDataInvoker : AsynchronCallInvoker, Invoker {
			PeristalticRPC owner;

			internal onRampDataInvoker( PeristalticRPC owner ) {
				this.owner = owner;
			}

			public void invoke( ExtractBuffer _input ) {
				double time = _input.readDouble();
				float timeLeft = _input.readFloat();
				foreach ( PeristalticListener listener in owner.listeners ) {
					listener.onRampData( time, timeLeft );
				}
			}
		}

		/// <summary>
		/// Decodes an onRampEnded call in the same way and passes the time and the final RH to each
		/// listener.
		/// </summary>
		sealed class onRampEndedInvoker : AsynchronCallInvoker, Invoker {
			PeristalticRPC owner;

			internal onRampEndedInvoker( PeristalticRPC owner ) {
				this.owner = owner;
			}

			public void invoke( ExtractBuffer _input ) {
				double time = _input.readDouble();
				float finalRH = _input.readFloat();
				foreach ( PeristalticListener listener in owner.listeners ) {
					listener.onRampEnded( time, finalRH );
				}
			}
		}
	}
}
