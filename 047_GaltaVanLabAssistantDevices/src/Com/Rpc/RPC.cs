/*
 * Implements remote procedure calls over a chained socket. Functions are kept in a list whose
 * index is the local function number. Each function carries a wire id: a negative system id, an id
 * of 4096 plus the index assigned on the server, or an id bound on the client. Outgoing calls are
 * framed as the packed function id, then a transaction id for synchronous calls, then the
 * parameter packet; a synchronous caller blocks on a pooled WaitSlot until the peer's response or
 * failure packet wakes it. Incoming packets pass through the nested Sender, which looks up the
 * function by id, runs local handlers, replies, emits callback packets and passes callbacks from
 * the other side to remote-function invokers. A socket failure aborts the object, wakes every
 * waiting caller and raises ConnectionFailed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using GaltaVan.Util;
using GaltaVan.Util.Event;
using GaltaVan.Com;
using GaltaVan.Com.Socket;
using GaltaVan.Diagnostics;

namespace GaltaVan.LabAssistant.Devices.Com.Rpc
{
    #region RPC

    /// <summary>
    /// <para>Remote Procedure Calls over sockets.</para>
    ///
    /// <para>RPC implements remote procedure calls. This means that you can
    /// use the socket connection to call methods in an object that resides on the
    /// other end of the connection.</para>
    /// </summary>
	public partial class RPC {
		#region Constructors

		/// <summary>
		/// Wires the Sender to the receiver socket and creates the WaitSlot pool, whose factory
		/// hands out slots with increasing transaction ids. It then registers the system functions:
		/// a server registers only the failure handler, and a client also registers the response
		/// handler.
		/// </summary>
		public RPC( ReceiverSocket receiver, bool isServer ) {
			this.isServer = isServer;
			sender = new Sender( this, receiver );

			waitSlotPool = new ObjectPool( new CreateObjectHandler( CreateWaitSlot ) );

			addSystemFunctions();
		}
		#endregion // Constructors

		#region Public methods

		#region RPC methods

		/// <summary>
		/// Enumerates the registered RPCFunction objects in function-number order, with the system
		/// functions first.
		/// </summary>
		public System.Collections.IEnumerator enumerateFunctions() {
			return functions.GetEnumerator();
		}

		/// <summary>
		/// True only when the name is registered and yields a non-negative id. On a client, an
		/// unbound function (id 0) gives -1 and so false, and "__failedTransaction" gives its id -2
		/// and so also false. On a server, asking assigns the id 4096 + index as a side effect.
		/// </summary>
		public bool implements( String functionName ) {
			return identifyFunction( functionName ) >= 0;
		}


		#endregion // RPC methods

        #region Raw methods

        /// <summary>
        /// Adds a <see cref="RawRPCListener"/>. Such a listener will always be called with the parameters and
        /// result emitted or received. This can be used to implement a client/server-generic algorithm
        /// for analyzing or multicasting RPC communication with multiple peers using RPC.
        /// </summary>
        /// <param name="listener">The listener.</param>
        public void addRawListener(RawRPCListener listener) {
            rawMulticaster.addListener(listener);
        }
        
		/// <summary>
		/// Removes the <see cref="RawRPCListener"/> from the list of listeners.
		/// </summary>
		/// <param name="listener">The listener.</param>
        public void removeRawListener(RawRPCListener listener)
        {
            rawMulticaster.removeListener(listener);
        }

        /// <summary>
        /// Raw multicaster. Multicasts raw RPC events to the raw listeners.
        /// </summary>
        class RawMulticaster : EventMulticaster {
            /// <summary>
            /// Each listener gets its own ExtractBuffer filled from input.toPacket(), so it reads
            /// the call data from that buffer and not from the one being dispatched; the buffer is
            /// disposed when the listener returns. An RPCException is reported through Unexpected
            /// and does not propagate out of callListener.
            /// </summary>
            protected override Object callListener(IEventListener listener, Object eventObject) {
                try {
                    RawRPCListener i = (RawRPCListener)listener;
                    RawEvent revent = (RawEvent)eventObject;
                    int idFunction = revent.idFunction;
                    ExtractBuffer input = revent.extractBuffer;
                    using (ExtractBuffer eb = ExtractBufferPool.StaticGetExtractBuffer()) {
                        eb.Acquire(input.toPacket());
                        // The event's runtime type picks the snoop method; a plain RawEvent
                        // triggers neither.
                        if (revent is RawLocalCallEvent)
                            i.snoopLocalCall(idFunction, eb);
                        if (revent is RawCallbackEvent)
                            i.snoopCallback(idFunction, eb);
                    }
                }
                catch (RPCException e) {
                    Unexpected.exception(e);
                }
                return null;
            }

            /// <summary>
            /// Multicasts info about a local call.
            /// </summary>
            /// <param name="idFunction">The id function.</param>
            /// <param name="extractBuffer">The extract buffer.</param>
            internal void multicastLocalCall(int idFunction, ExtractBuffer extractBuffer) {
                // A single event instance is reused for every local call, and its fields are
                // overwritten before the listeners run.
                rawLocalCallEvent.idFunction = idFunction;
                rawLocalCallEvent.extractBuffer = extractBuffer;
                callListeners(rawLocalCallEvent);
            }

            /// <summary>
            /// Multicasts info about a callback.
            /// </summary>
            /// <param name="idFunction">The id function.</param>
            /// <param name="extractBuffer">The extract buffer.</param>
            internal void multicastCallback(int idFunction, ExtractBuffer extractBuffer) {
                // A single event instance is likewise reused for every callback.
                rawCallbackEvent.idFunction = idFunction;
                rawCallbackEvent.extractBuffer = extractBuffer;
                callListeners(rawCallbackEvent);
            }


            RawLocalCallEvent rawLocalCallEvent = new RawLocalCallEvent();
            RawCallbackEvent rawCallbackEvent = new RawCallbackEvent();

            ExtractBufferPool extractBufferPool = new ExtractBufferPool();
        }

        class RawEvent : ICloneable {
            #region ICloneable Members

            /// <summary>
            /// Gives a RawEvent holding the same id and a new ExtractBuffer constructed from the
            /// current one, not tied to the reused event instance.
            /// </summary>
            public object Clone() {
                return new RawEvent { idFunction = idFunction, extractBuffer = new ExtractBuffer(extractBuffer) };
            }

            #endregion

            internal int idFunction;
            internal ExtractBuffer extractBuffer;
        }

        class RawLocalCallEvent : RawEvent {
        }

        class RawCallbackEvent : RawEvent {
        }
        #endregion // Raw methods

        /// <summary>
        /// Builds a name-to-id table from functions with positive ids only, so system functions
        /// (negative) and unbound ones (0) are skipped. For example, server functions at indices 2
        /// and 5 that were already identified appear with the ids 4098 and 4101.
        /// </summary>
        internal FunctionIdDatabase getFunctionIdDatabase() {
            FunctionIdDatabase dict = new FunctionIdDatabase();
            for( int i = 0; i < functions.Count; ++i ) {
                RPCFunction function = getFunctionAt(i);
                if( function.id > 0 ) {
                    dict.addFunction( function.name, function.id );
                }
            }
            return dict;
        }


        public interface SynchronResponseInvoker : Invoker {
            void invoke(ExtractBuffer input);
        };

        /// <summary>
        /// Base for functions handled on this side. When isCallbacked is set and the handler
        /// returns, a callback packet repeating the call's parameters is relayed with handle 0.
        /// Synchronous functions always do this and add the result data; asynchronous ones do it
        /// only on a server.
        /// </summary>
        public class LocalFunction : RPCFunction {
            #region Constructors

            public LocalFunction() {
            }

            public LocalFunction( String name, String[] arguments, bool isCallbacked )
                : base( name, arguments ) {
                this.isCallbacked = isCallbacked;
            }

            public LocalFunction( String name, String returnType, String[] arguments, bool isCallbacked )
                : base( name, returnType, arguments ) {
                this.isCallbacked = isCallbacked;
            }
            #endregion // Constructors

            internal bool isCallbacked;
        };
        #region Local functions

        /// <summary>
        /// invoke reads the parameters from input and writes its result into output, and that
        /// output becomes the payload of the response packet.
        /// </summary>
        public interface SynchronCallInvoker : Invoker {
            void invoke( ExtractBuffer input, BuildBuffer output );
        };
        /// <summary>
        /// Asynchronous handlers get only the input, and no response packet is built for them.
        /// </summary>
        public interface AsynchronCallInvoker : Invoker {
            void invoke( ExtractBuffer input );
        };

        public class SynchronLocalFunction : LocalFunction {
            #region Constructors

            public SynchronLocalFunction( String name, String returnType, String[] arguments, SynchronCallInvoker invoker, bool isCallbacked )
                : base( name, returnType, arguments, isCallbacked ) {
                this.invoker = invoker;
            }
            #endregion // Constructors

            internal SynchronCallInvoker invoker;
        };
        protected class AsynchronLocalFunction : LocalFunction {
            #region Constructors

            public AsynchronLocalFunction( String name, String[] arguments, AsynchronCallInvoker invoker, bool isCallbacked )
                : base( name, arguments, isCallbacked ) {
                this.invoker = invoker;
            }
            #endregion // Constructors

            internal AsynchronCallInvoker invoker;
        };
        #endregion // Local functions


        #region Remote functions

        /// <summary>
        /// Receives callbacks from the other side. time is the double read first from the callback
        /// packet, which the sending side fills with the elapsed time since its timeStart, and
        /// input holds the rest of the packet.
        /// </summary>
        public interface CallbackInvoker : Invoker {
            void invoke(double time, ExtractBuffer input);
        };
        /// <summary>
        /// Declares a function executed by the other end. Outgoing calls use its function number,
        /// and incoming packets carrying its id are treated as callbacks for callbackInvoker. A
        /// null callbackInvoker means such callbacks are ignored.
        /// </summary>
        public class RemoteFunction : RPCFunction {
            #region Constructors

            public RemoteFunction() {
            }

            public RemoteFunction( String name, String returnType, String[] arguments, CallbackInvoker invoker )
                : base( name, returnType, arguments ) {
                callbackInvoker = invoker;
            }
            #endregion // Constructors

            internal CallbackInvoker callbackInvoker;
        };

        public class SynchronRemoteFunction : RemoteFunction {
            #region Constructors

            public SynchronRemoteFunction() {
            }


            public SynchronRemoteFunction( String name, String returnType, String[] arguments, CallbackInvoker callbackInvoker )
                : base( name, returnType, arguments, callbackInvoker ) {
            }

            /// <summary>
            /// A function whose callbacks nobody handles.
            /// </summary>
            public SynchronRemoteFunction( String name, String returnType, String[] arguments )
                : base( name, returnType, arguments, null ) {
            }
            #endregion // Constructors
        };
        public class AsynchronRemoteFunction : RemoteFunction {
            #region Constructors

            public AsynchronRemoteFunction() {
            }

            /// <summary>
            /// Asynchronous remote functions have no return type, so null is passed up as
            /// returnType.
            /// </summary>
            public AsynchronRemoteFunction( String name, String[] arguments, CallbackInvoker callbackInvoker )
                : base( name, null, arguments, callbackInvoker ) {
            }

            public AsynchronRemoteFunction( String name, String[] arguments )
                : base( name, null, arguments, null ) {
            }
            #endregion // Constructors
        };
        #endregion // Remote functions

        private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(RPC));

		/// <summary>
		/// The system functions get fixed negative ids, which cannot collide with server-assigned
		/// ids (4096 and up) or with the unbound marker 0. Only a client sends synchronous calls
		/// and so only it receives responses; the failure handler is registered on both sides.
		/// </summary>
		protected void addSystemFunctions() {
			AsynchronLocalFunction failedTransaction = new AsynchronLocalFunction( "__failedTransaction", new String[]{"", ""}, new FailedTransaction( this ), false );
			failedTransaction.id = IDFUNCTIONFAIL;
			addSystemFunction( failedTransaction );

			if( !isServer ) {
				AsynchronLocalFunction transactionResponse = new AsynchronLocalFunction( "__transactionResponse", new String[]{"", ""}, new TransactionResponse( this ), false );
				transactionResponse.id = IDFUNCTIONRESPONSE;
				addSystemFunction( transactionResponse );
			}
		}

		protected RPCFunction getFunctionAt( int index ) {
			return (RPCFunction)functions[index];
		}

		/// <summary>
		/// Lenient id lookup used by identifyFunction. It returns an existing id. On a server it
		/// assigns 4096 + index on first use, so index 7 becomes 4103. On a client it returns -1
		/// for an unbound function instead of throwing.
		/// </summary>
		private int getFunctionIdWeak(int functionNumber) {
			RPCFunction function = getFunctionAt( functionNumber );
			if( function.id != 0 ) {
				return function.id;
			} else {
				if( isServer ) {
					int returnvalue = 4096 + functionNumber;
					function.id = returnvalue;
					return returnvalue;
				} else
					return -1;
			}
		}

        /// <summary>
        /// Same id rule as getFunctionIdWeak, but an unbound function on a client throws, so no
        /// call is framed here with id 0 or -1 from that case.
        /// </summary>
        private int getFunctionId(int functionNumber) {
            RPCFunction function = getFunctionAt(functionNumber);
            if (function.id != 0) {
                return function.id;
            }
            else {
                if (isServer) {
                    int returnvalue = 4096 + functionNumber;
                    function.id = returnvalue;
                    return returnvalue;
                }
                else
                    throw new RPCException("RPC Call of unbound function \"" + function.name + "\"");
            }
        }


        /// <summary>
        /// Maps a wire id back to a function number. A server first tries id - 4096 as a direct
        /// index; for example, 4103 gives 7 when at least 8 functions exist. Otherwise, and for
        /// every client or negative id, it scans for the first function with that id. -1 means
        /// unknown.
        /// </summary>
        internal int functionNumber( int idFunction ) {
            if( isServer && idFunction >= 4096 ) {
                int index = idFunction - 4096;
                if( index < functions.Count ) {
                    return index;
                }
            }

            for( int i = 0; i < functions.Count; ++i ) {
                RPCFunction function = getFunctionAt( i );
                if( function.id == idFunction ) {
                    return i;
                }
            }
            return -1;
        }

        internal RPCFunction getFunctionWithId( int idFunction ) {
            int index = functionNumber( idFunction );
            if( index < 0 ) {
                return null;
            } else {
                return getFunctionAt( index );
            }
        }

        /// <summary>
        /// Appends without touching the id, so the caller sets it beforehand, as addSystemFunctions
        /// does.
        /// </summary>
        public void addSystemFunction( RPCFunction function ) {
            functions.Add( function );
        }

        /// <summary>
        /// Returns the index the new entry gets, which is the function number later passed to
        /// sendAsynchronCall or sendSynchronFunc.
        /// </summary>
        protected int addFunction( RPCFunction function ) {
            int returnvalue = functions.Count;
            functions.Add( function );
            return returnvalue;
        }

        /// <summary>
        /// Next transaction id handed to a newly created WaitSlot, advanced only inside
        /// CreateWaitSlot under transactionCounterSyncRoot.
        /// </summary>
        int transactionCounter = 1;
        Object transactionCounterSyncRoot = new Object();

        
        /// <summary>
        /// State of one outstanding synchronous call. The id is fixed for the slot's lifetime, so a
        /// pooled slot reused for a later call sends the same transaction id again. handingResponse
        /// marks that a response or failure has claimed the slot, recipientBuffer receives the
        /// answer payload, and failReason holds the peer's error text.
        /// </summary>
        private class WaitSlot {
            internal int idTransaction;
            internal bool handingResponse;

            internal ExtractBuffer recipientBuffer;
            internal String failReason;
            internal EventSemaphore waitEvent = new EventSemaphore();

            static int transactionCounter = 1;
            static Object staticSyncRoot = new Object();

            internal WaitSlot( int _idTransaction ) {
                idTransaction = _idTransaction;
            }
        };

        /// <summary>
        /// Pool factory: new slots receive 1, 2, 3 and so on, and the counter only grows, so no two
        /// slots created here share an id.
        /// </summary>
        Object CreateWaitSlot() {
            lock( transactionCounterSyncRoot ) {
                int savedTransactionCounter = transactionCounter++;
                return new WaitSlot( savedTransactionCounter );
            }
        }

        RawMulticaster rawMulticaster = new RawMulticaster();

        /// <summary>
        /// Maps transaction id to WaitSlot for calls awaiting an answer; it is read and changed
        /// under lock(this), and senderFailed takes the same lock via lock(owner).
        /// </summary>
        IntHashtable pendingWaitSlots = new IntHashtable();


        /// <summary>
        /// Returns null and logs when the id is not pending, for example when a response arrives
        /// after awaitAnswer has already removed the slot.
        /// </summary>
        private WaitSlot GetWaitSlotWithId( int idTransaction ) {
            WaitSlot waitSlot;
            lock( this ) {
                waitSlot = (WaitSlot)pendingWaitSlots[ idTransaction ];
                if( waitSlot == null ) {
                    dbgLogger.Error( "Could not find the wanted transactionId" );
                    return null;
                }
                return waitSlot;
            }
        }

        /// <summary>
        /// Caller-side variant that throws instead of returning null.
        /// </summary>
        private WaitSlot GetWaitSlotForUser( int idTransaction ) {
            WaitSlot waitSlot = GetWaitSlotWithId( idTransaction );
            if( waitSlot == null )
                throw new RPCException( "Could not find the wanted transactionId" );
            return waitSlot;
        }

        /// <summary>
        /// Lets exactly one response claim a slot. The first response or failure sets
        /// handingResponse, and a second one for the same transaction is logged and dropped. The
        /// nested lock(this) inside GetWaitSlotWithId is re-entrant, so it does not block.
        /// </summary>
        private WaitSlot GetWaitSlotForResponse( int idTransaction ) {
            lock( this ) {
                WaitSlot waitSlot = GetWaitSlotWithId( idTransaction );
                if( waitSlot == null ) {
                    return null;
                }
                if( waitSlot.handingResponse ) {
                    dbgLogger.Error( "Two responses for the same transaction?" );
                    return null;
                }
                waitSlot.handingResponse = true; // Mark this WaitSlot busy!
                return waitSlot;
            }
        }

        /// <summary>
        /// Takes a slot from the pool and resets its per-call state before publishing it in
        /// pendingWaitSlots. This keeps a stale flag, fail text or signalled event from an earlier
        /// call from affecting this one.
        /// </summary>
        private int allocateTransaction(ExtractBuffer answerOutput) {
            lock( this ) {
                WaitSlot waitSlot = (WaitSlot)waitSlotPool.getObject();
                waitSlot.recipientBuffer = answerOutput;
                waitSlot.handingResponse = false;
                waitSlot.waitEvent.clear();
                waitSlot.failReason = null;
                int idTransaction = waitSlot.idTransaction;
                pendingWaitSlots[ idTransaction ] = waitSlot;
                return idTransaction;
            }
        }

        #endregion // Public methods



        #region Utility methods

        /// <summary>
        /// Gets the function name.
        /// </summary>
        /// <param name="functionNumber">The function number.</param>
        /// <returns></returns>
        public String getFunctionName( int functionNumber ) {
            // Out-of-range numbers give a descriptive text instead of throwing, and a null name
            // gives a placeholder.
            if( functionNumber < 0 || functionNumber >= functions.Count ) {
                return "Illegal function call";
            }

            string name = getFunctionAt( functionNumber ).name;
            if( name == null )
                return "__UnknownFunctionName";
            return name;
        }

        private bool isFunctionRemote( int functionNumber ) {
            if( functionNumber < 0 || functionNumber >= functions.Count ) {
                return false;
            }
            return getFunctionAt( functionNumber ) is RemoteFunction;
        }

        /// <summary>
        /// Only the function's name is produced, and parameterBuffer is not read.
        /// </summary>
        private String functionCallToString( int functionNumber, ExtractBuffer parameterBuffer ) {
            if( functionNumber < 0 || functionNumber >= functions.Count ) {
                return "Illegal function call";
            }
            StringBuilder sb = new StringBuilder();
            sb.Append( getFunctionName( functionNumber ) );
            return sb.ToString();
        }

        private String functionCallbackToString( int functionNumber, ExtractBuffer parameters ) {
            return "Not implemented";
        }


        /// <summary>
        /// Matches names by linear scan, so with duplicate names the lowest index wins. An
        /// RPCException is reported through Unexpected and results in -1.
        /// </summary>
        protected int identifyFunction(String functionName) {
            try {
                for ( int i = 0; i < functions.Count; i++ )
                    if ( functionName.Equals( getFunctionAt( i ).name ) ) {
                        return getFunctionIdWeak( i );
                    }
            }
            catch ( RPCException e ) {
                Unexpected.exception( e );
            }
            return -1;
        }

        /// <summary>
        /// Blocks until waitEvent is set by a response, a failure or senderFailed. Under the lock
        /// it then removes the slot from pendingWaitSlots, and returns the slot to the pool only if
        /// a response or failure claimed it. Results: a stored failReason becomes an RPCException
        /// with the peer's text; an unclaimed slot, as after senderFailed, gives "Response was not
        /// given"; otherwise the answer is in recipientBuffer. A thread interrupt during the wait
        /// surfaces as an RPCException.
        /// </summary>
        internal void awaitAnswer(int idTransaction) {
            try {
                WaitSlot waitSlot = GetWaitSlotForUser( idTransaction );

                waitSlot.waitEvent.await(  );

                bool waitSlotWasUsed;
                String failReason;
                lock( this ) {
                    waitSlotWasUsed = waitSlot.handingResponse;
                    pendingWaitSlots.Remove( idTransaction );
                    if( waitSlotWasUsed ) {
                        waitSlotPool.returnObject( waitSlot );
                    }
                    if( waitSlot.failReason != null ) {
                        failReason = waitSlot.failReason;
                        waitSlot.failReason = null;
                        throw new RPCException( failReason );
                    }

                    if( !waitSlotWasUsed )
                        throw new RPCException( "Response was not given" );
                }
            }
            catch ( ThreadInterruptedException ) {
                throw new RPCException( "Transaction was interrupted" );
            }
        }

        #endregion Utillity methods

        #region Call functions

        /// <summary>
        /// Frame: packed function id, then the parameter packet, relayed with handle 0; no
        /// transaction id and no answer. It refuses once abort is set, and getFunctionId throws for
        /// a function left unbound on a client.
        /// </summary>
        public void sendAsynchronCall(int funcNumber, BuildBuffer parameters) {
            if ( abort ) {
                throw new RPCException( "Aborted" );
            }

            BuildBuffer fullPacket = buildBufferPool.getBuildBufferSynchronized();
            int idFunction = getFunctionId(funcNumber);
            fullPacket.appendPackedInt( idFunction );
            using ( Packet packet = parameters.toPacket() ) {
                fullPacket.appendPacket( packet );
            }
            using ( Packet packet = fullPacket.toPacket() ) {
                sender.relayForwardPacket( packet, 0 );
            }
            buildBufferPool.returnObjectSynchronized( fullPacket );
        }

        /// <summary>
        /// The transaction is registered before sending, so a response that arrives at once already
        /// finds its WaitSlot. Frame: packed function id, packed transaction id, parameter packet.
        /// The returned id is what awaitAnswer needs. A server may not call synchronously.
        /// </summary>
        internal int initiateSynchronFuncId(int idFunction, BuildBuffer parameters, ExtractBuffer answer) {
            if ( isServer ) {
                throw new RPCException( "Server cannot call Synchron functions" );
            }

            if( abort ) {
                throw new RPCException( "Aborted" );
            }

            BuildBuffer fullPacket  = buildBufferPool.getBuildBufferSynchronized();
            fullPacket.appendPackedInt( idFunction );

            int idTransaction    = allocateTransaction( answer );
            fullPacket.appendPackedInt( idTransaction );

            using( Packet packet = parameters.toPacket() ) {
                fullPacket.appendPacket( packet );
            }

            using( Packet packet = fullPacket.toPacket() ) {
                sender.relayForwardPacket( packet, 0 );
            }

            buildBufferPool.returnObjectSynchronized(fullPacket );

            return idTransaction;
        }

        internal void sendSynchronFuncId(int idFunction, BuildBuffer parameters, ExtractBuffer answer) {
            // Id 0 marks an unbound function, which is rejected before any transaction is
            // allocated.
            if( idFunction == 0 ) {
                throw new RPCException( "Call of unbound function" );
            }

			int idTransaction = initiateSynchronFuncId(idFunction, parameters, answer);
			awaitAnswer(idTransaction);
        }

        /// <summary>
        /// Blocking call by function number: it resolves the id, sends, and waits, and on return
        /// answer holds the result payload.
        /// </summary>
        public void sendSynchronFunc(int funcNumber, BuildBuffer parameters, ExtractBuffer answer) {
            if( isServer ) {
                throw new RPCException( "Server cannot call Synchron functions" );
            }

            sendSynchronFuncId( getFunctionId( funcNumber ), parameters, answer );
        }

        #endregion // Call functions

        private class TransactionResponse : AsynchronCallInvoker {
			RPC owner;
			internal TransactionResponse( RPC owner ) {
				this.owner = owner;
			}
			/// <summary>
			/// Client handler for IDFUNCTIONRESPONSE packets, which hold the transaction id and
			/// then the result payload. The remainder is acquired into the waiting caller's
			/// recipientBuffer before the event is set. An unparsable id, or an unknown or already
			/// answered transaction, is logged and dropped.
			/// </summary>
			public void invoke( ExtractBuffer answer ) {
				int idTransaction = 0;
				try {
					idTransaction = answer.readPackedInt( );
				} catch( Exception e ) {
					dbgLogger.Error( "Failed to parse idTransaction", e );
					return;
				}

				WaitSlot waitSlot = owner.GetWaitSlotForResponse( idTransaction );
				if( waitSlot != null ) {
					Packet packet = answer.toPacket( );
					waitSlot.recipientBuffer.Acquire( packet );
					waitSlot.waitEvent.Set(  );
				} else {
					dbgLogger.Warn("Response to unknown transaction: " + idTransaction);
				}
			}
		};

        private class FailedTransaction : AsynchronCallInvoker
        {
            RPC owner;
            internal FailedTransaction( RPC owner ) {
                this.owner = owner;
            }

            /// <summary>
            /// Handler for IDFUNCTIONFAIL packets, which hold the transaction id and then the error
            /// text produced by the peer's handler. The text is printed to the console and stored
            /// as failReason before the caller is woken, and awaitAnswer then throws it.
            /// </summary>
            public void invoke( ExtractBuffer answer ) {
                int idTransaction = 0;
                try {
                    idTransaction = answer.readPackedInt( );
                } catch( Exception e ) {
                    dbgLogger.Error( "Failed to parse idTransaction", e );
                    return;
                }

                String errorString = answer.readString( );
                Console.WriteLine( "FailedTransaction " + idTransaction + ": " + errorString );

                WaitSlot waitSlot = owner.GetWaitSlotForResponse( idTransaction );
                if( waitSlot != null ) {
                    waitSlot.failReason = errorString;
                    waitSlot.waitEvent.Set(  );
                }
			}
		};

        /// <summary>
        /// Threshold after which monitorTimer_Tick starts counting a running invocation as overdue.
        /// </summary>
        private static readonly TimeSpan MaxDurationInvoke = TimeSpan.FromSeconds( 10 );

        /// <summary>
        /// Receiving half of the RPC: it gets backward packets from the socket, dispatches them and
        /// relays replies forward. The monitor fields record which local function is running and
        /// since when, and they are shared with the timer callback under monitorSyncRoot.
        /// </summary>
        class Sender : ChainedSenderSocket {
            protected RPC owner;
            TickCount tickInvokeStart;
            LocalFunction fnBeingInvoked;
            bool invokedFnBeenReported;
            int invokedFnTimeoutCount;
            VanillaTimer monitorTimer;
            Object monitorSyncRoot = new Object();

            internal Sender( RPC owner, ReceiverSocket receiver ) : base( receiver ) {
                this.owner = owner;

                monitorTimer = new VanillaTimer(this.monitorTimer_Tick, 1000);
            }

            public override void senderOpen( bool open ) {
                base.senderOpen( open );
                // The long-running-handler timer is enabled only while the sender is open.
                monitorTimer.Enabled = open;
            }

            static int nPackets = 0;

            HangDetector hd_invokeSynchLocal = new HangDetector();
            HangDetector hd_invokeAsynchLocal = new HangDetector();
            HangDetector hd_invokeRemote = new HangDetector();

            /// <summary>
            /// The whole dispatch runs under lock(this), so packets are handled one at a time and
            /// the shared receiveBuffer is never used by two dispatches at once. After abort,
            /// packets are dropped. Exceptions that escape the inner handlers go to Unexpected
            /// instead of back to the socket.
            /// </summary>
            public override void receiveBackwardPacket( Packet packet, int hCaller ) {
                lock( this ) {
                    if( owner.abort ) {
                        return;
                    }

                    try {
                        owner.receiveBuffer.setInput( packet );
                        int idFunction = 0;
                        idFunction = owner.receiveBuffer.readPackedInt();
                        int functionNumber = owner.functionNumber( idFunction );
                        // On a closed client only negative system ids get through, so responses
                        // and failures still reach callers that are waiting.
                        if( idFunction >= 0 && !owner.isServer && !owner.connected ) {
                            // The connection is no longer established
                            return;
                        }
                        // An unknown id is dropped silently on a client, while on a server it
                        // throws and the outer catch reports it.
                        if( functionNumber < 0 ) {
                            if( !owner.isServer ) {
                                // Spurious server data not understood by the client -- this is possible because of user-logout
                                // or socket logout. We discard the CB data silently!
                                if( !owner.connected ) {
                                    return;
                                }
                                return;
                            } else {
                                throw new RPCException( "Unknown function with id #" + idFunction + " called by client and could not execute on server." );
                            }
                        }
                        RPCFunction function = owner.getFunctionAt( functionNumber );
                        if( function is LocalFunction ) {
                            // Raw listeners are notified after the function id has been read,
                            // before the transaction id or parameters are consumed.
                            owner.rawMulticaster.multicastLocalCall( idFunction, owner.receiveBuffer );
                            if( function is SynchronLocalFunction ) {
                                SynchronLocalFunction sFunc = (SynchronLocalFunction)function;
                                // A synchronous call carries the transaction id right after the
                                // function id. It is read before invoking, so the invoker sees
                                // only the parameters.
                                int idTransaction = owner.receiveBuffer.readPackedInt();

                                BuildBuffer responsePacket = owner.buildBufferPool.getBuildBufferSynchronized();
                                BuildBuffer callbackedData = owner.buildBufferPool.getBuildBufferSynchronized();
                                ExtractBuffer extractCallbackedData = ExtractBufferPool.StaticGetExtractBuffer();

                                // We cannot use the owner.receiveBuffer here, since it should be returned without
                                // delay to the packet pool, with previousBuf removed
                                extractCallbackedData.Acquire(owner.receiveBuffer.toPacket());
                                try {
                                    // Records the start of the invocation for monitorTimer_Tick,
                                    // resetting the report flag and the overdue count.
                                    lock(monitorSyncRoot) {
                                        tickInvokeStart = TickCount.Now;
                                        fnBeingInvoked = sFunc;
                                        invokedFnBeenReported = false;
                                        invokedFnTimeoutCount = 0;
                                    }
                                    BuildBuffer dataBuffer = owner.buildBufferPool.getBuildBufferSynchronized();
                                    using (HangDetector.Commence h = hd_invokeSynchLocal.CommenceDetection(sFunc.name))
                                    {
                                        // Call the function invoker, passing it the local buffers as arguments.
                                        sFunc.invoker.invoke( owner.receiveBuffer, dataBuffer );
                                    }
                                    // Clearing fnBeingInvoked stops the timer from counting, and
                                    // if a warning was already logged, the completion is logged
                                    // too.
                                    lock(monitorSyncRoot) {
                                        fnBeingInvoked = null;
                                        if (invokedFnBeenReported)
                                            dbgLogger.Warn(String.Format("Invoke of \"{0}\" eventually completed", sFunc.name));
                                    }

                                    // Produce the response packet
                                    responsePacket.appendPackedInt(IDFUNCTIONRESPONSE);
                                    // Response frame: IDFUNCTIONRESPONSE, transaction id, result
                                    // payload, which is the layout TransactionResponse reads on
                                    // the caller's side.
                                    responsePacket.appendPackedInt(idTransaction);
                                    using (Packet p = dataBuffer.toPacket())
                                        responsePacket.appendPacket(p);
                                    // Callback frame: function id, elapsed time since timeStart as
                                    // a double, the original parameters, then the result data. A
                                    // RemoteFunction on the other side reads the double and passes
                                    // the rest to its callbackInvoker.
                                    if (sFunc.isCallbacked) {
                                        // Prepare the data to be uses for the possible callback
                                        callbackedData.appendPackedInt(idFunction);
                                        callbackedData.appendDouble(AbsTime.GetDoubleAbsoluteTime() - owner.timeStart.ToDouble());
                                        using( Packet p = extractCallbackedData.toPacket() )
                                            callbackedData.appendPacket(p);
                                        using( Packet p = dataBuffer.toPacket() )
                                            callbackedData.appendPacket(p);
                                    }
                                } catch (System.Exception e) {
                                    // flush drops any partially written response. The failure
                                    // frame is IDFUNCTIONFAIL, transaction id, then the exception
                                    // text, matching what FailedTransaction reads.
                                    responsePacket.flush();
                                    responsePacket.appendPackedInt(IDFUNCTIONFAIL);
                                    responsePacket.appendPackedInt(idTransaction);
                                    responsePacket.appendString(e.ToString());
                                    fnBeingInvoked = null;

                                    dbgLogger.Warn(String.Format("Handler \"{0}\" of an incoming RPC call threw an exception.", sFunc.name), e);
                                }

                                // The reply goes back through hCaller, the handle the call arrived
                                // with, while the callback is relayed with handle 0.
                                using(Packet p = responsePacket.toPacket())
                                    relayForwardPacket(p, hCaller);

                                // callbackedData is non-empty only for a callbacked function whose
                                // invoker returned normally, because a throwing invoker skips the
                                // block that fills it.
                                if (callbackedData.size() > 0)
                                    using(Packet p = callbackedData.toPacket())
                                        relayForwardPacket(p, 0);

                                extractCallbackedData.Dispose();

                                owner.buildBufferPool.returnObjectSynchronized(responsePacket);
                                owner.buildBufferPool.returnObjectSynchronized(callbackedData);
                            }
                            if (function is AsynchronLocalFunction) {
                                AsynchronLocalFunction aFunc = (AsynchronLocalFunction)function;
                                // Same rule as for the incoming id: on a closed client only
                                // negative system functions keep running, so responses and
                                // failures are still handled.
                                if (aFunc.id >= 0 && !owner.isServer && !owner.connected) {
                                    // The connection is no longer established
                                    return;
                                }
                                // Captures the parameters before the invoker consumes
                                // receiveBuffer, so a callback can repeat them.
                                ExtractBuffer previousBuf = owner.extractBufferPool.getExtractBufferSynchronized();
                                previousBuf.Acquire(owner.receiveBuffer.toPacket());
                                try {
                                    lock (monitorSyncRoot) {
                                        tickInvokeStart = TickCount.Now;
                                        fnBeingInvoked = aFunc;
                                        invokedFnBeenReported = false;
                                        invokedFnTimeoutCount = 0;
                                    }
                                    // Call the function invoker, passing it the local buffers as arguments.
                                    using( HangDetector.Commence h = this.hd_invokeAsynchLocal.CommenceDetection(aFunc.name) )
                                        aFunc.invoker.invoke( owner.receiveBuffer);
                                    lock (monitorSyncRoot) {
                                        fnBeingInvoked = null;
                                        if( invokedFnBeenReported )
                                            dbgLogger.Warn(String.Format("Invoke of \"{0}\" eventually completed", aFunc.name));
                                    }
                                    // We cannot use the owner.receiveBuffer here, since it should be returned without
                                    // delay to the packet pool, with previousBuf removed
                                    if (owner.isServer && aFunc.isCallbacked) {
                                        BuildBuffer callbackBuffer = owner.buildBufferPool.getBuildBufferSynchronized();
                                        callbackBuffer.appendPackedInt(idFunction);
                                        callbackBuffer.appendDouble(AbsTime.GetDoubleAbsoluteTime() - owner.timeStart.ToDouble());
                                        using(Packet p = previousBuf.toPacket())
                                            callbackBuffer.appendPacket(p);
                                        using( Packet p = callbackBuffer.toPacket() )
                                            relayForwardPacket(p, 0);
                                        owner.buildBufferPool.returnObjectSynchronized(callbackBuffer);
                                    }
                                }catch(System.Exception e) {
                                    dbgLogger.Warn("Caught exception when processing asynchron local function", e);
                                    fnBeingInvoked = null;
                                }
                                owner.extractBufferPool.returnObjectSynchronized(previousBuf);
                            }
                        }
                        // An incoming id belonging to a RemoteFunction is a callback from the
                        // peer. It is ignored while not connected, and the double time is read
                        // before the invoker gets the rest of the buffer.
                        if (function is RemoteFunction) {
                            RemoteFunction rFunction = (RemoteFunction)function;
                            if (!owner.connected) {
                                return;
                            }
                            if (rFunction.callbackInvoker != null) {
                                owner.rawMulticaster.multicastCallback( idFunction, owner.receiveBuffer );
                                try {
                                    double time = owner.receiveBuffer.readDouble();
                                    using( HangDetector.Commence h = hd_invokeRemote.CommenceDetection(rFunction.name) )
                                        rFunction.callbackInvoker.invoke(time, owner.receiveBuffer);
                                }catch(System.Exception e) {
                                    dbgLogger.Error("Caught exception when processing remote function callback", e);
                                }
                            }
                        }
                    }catch(System.Exception e) {
						Unexpected.exception(e);
                    }
                }
            }

            /// <summary>
            /// Acts only once, because abort stays set and blocks new calls and further dispatch.
            /// Pending slots are copied under lock(owner) and their events set afterwards, so each
            /// waiter wakes. Unless a response or failure had already claimed its slot, awaitAnswer
            /// then throws "Response was not given". Finally the connection is closed and
            /// ConnectionFailed is raised.
            /// </summary>
            public override void senderFailed() {
                lock( this ) {
                    if( owner.abort ) {
                        return;
                    }
                    owner.abort = true;

                    List<WaitSlot> waitSlots = new List<WaitSlot>();
                    lock( owner ) {
                        foreach( WaitSlot waitSlot in owner.pendingWaitSlots.Values )
                        {
                            waitSlots.Add( waitSlot );
                        }
                    }
                    for( int i = 0; i < waitSlots.Count; ++i ) {
                        waitSlots[ i ].waitEvent.Set(  );
                    }
                    owner.connectionFailed();
                }
            }

            /// <summary>
            /// Each timer tick while an invocation is more than MaxDurationInvoke old raises the
            /// overdue count, which starts at 0 per invocation. The warning is logged once, on the
            /// sixth such tick (count 6 &gt; 5), and the "stuck" error on the tick where the count
            /// equals 60.
            /// </summary>
            private void monitorTimer_Tick(object sender, EventArgs e)
            {
                lock (monitorSyncRoot) {
                    if (fnBeingInvoked != null) {
                        TimeSpan invokedElapsed = TickCount.Now - tickInvokeStart;

                        if (invokedElapsed > MaxDurationInvoke) {
                            invokedFnTimeoutCount++;
                            if (invokedFnTimeoutCount > 5 && !invokedFnBeenReported) {
                                invokedFnBeenReported = true;
                                dbgLogger.Warn(String.Format("Handler \"{0}\" of an incoming RPC call has taken more than 10 seconds to process the call",
                                    fnBeingInvoked.name));
                            }
                            if (invokedFnTimeoutCount == 60)
                                dbgLogger.Error(String.Format("Handler \"{0}\" of an incoming RPC seems to be stuck.", fnBeingInvoked.name));
                        }
                    }
                }
            }
        }

        ConnectMulticaster connectMulticaster = new ConnectMulticaster();
        class ConnectMulticaster : EventMulticaster {
            /// <summary>
            /// Each listener is removed before it is called, so a registration triggers its
            /// connected() call only once.
            /// </summary>
            protected override Object callListener(IEventListener listener, Object eventObject) {
                ConnectListener clisten = (ConnectListener)listener;
                removeListener( listener );
                clisten.connected(  );
                return null;
            }

            /// <summary>
            /// Exposes the base callListeners to the enclosing RPC.
            /// </summary>
            internal void callListeners( Object _event ) {
                base.callListeners( _event );
            }
        }

        /// <summary>
        /// Registration order defines the function numbers, and the system functions are added in
        /// the constructor, so they occupy the lowest indices.
        /// </summary>
        protected ArrayList functions = new ArrayList();
        protected BuildBufferPool buildBufferPool = new BuildBufferPool();
        protected ExtractBufferPool extractBufferPool = new ExtractBufferPool();

        protected AbsTime timeStart = AbsTime.Now;
        /// <summary>
        /// Shared input buffer for every incoming packet, used only inside the Sender's locked
        /// dispatch.
        /// </summary>
        ExtractBuffer receiveBuffer = new ExtractBuffer();

        /// <summary>
        /// Reserved negative ids for system functions, kept apart from 0 (unbound) and from
        /// server-assigned ids of 4096 and up.
        /// </summary>
        protected const int IDFUNCTIONRESPONSE = -1;
        protected const int IDFUNCTIONFAIL = -2;
        protected const int IDCONNECTFUNCTION = -3;

        bool isServer;
        Sender sender;

        ObjectPool waitSlotPool;

        /// <summary>
        /// connected is toggled by open and close, while abort is set by senderFailed and is not
        /// cleared anywhere here.
        /// </summary>
        bool connected = false;
        bool abort = false;

        /// <summary>
        /// If already connected, listeners still registered are called at once; listeners already
        /// notified were removed by ConnectMulticaster, so they are not called again.
        /// </summary>
        public void addConnectListener(ConnectListener listener) {
            connectMulticaster.addListener( listener );
            if( connected ) {
                connectMulticaster.callListeners( null );
            }
        }

        /// <summary>
        /// Hook run by a client during open, before connected is set; this version does nothing.
        /// </summary>
        protected virtual void connectFunctions() {
        }

        /// <summary>
        /// Does nothing if already connected. It opens the sender, which also starts the timer, and
        /// on a client runs connectFunctions before setting connected. Because a client drops
        /// non-system packets while not connected, user packets are processed only after
        /// connectFunctions has returned. Connect listeners are notified last.
        /// </summary>
        public virtual void open() {
            if ( connected ) {
                return;
            }

			 sender .senderOpen( true );

			if( !isServer ) {
				connectFunctions(  );
			}

			connected = true;
            connectMulticaster.callListeners( null );
        }

        /// <summary>
        /// connected is cleared before the sender is closed, so dispatch on a client starts
        /// dropping user packets first.
        /// </summary>
        public virtual void close() {
            if ( !connected ) {
                return;
            }

            connected = false;
             sender .senderOpen( false );
        }


        private static TraceSwitch rpcSwitch = new TraceSwitch(  "RpcSwitch",  "Traces RPC messages"  );



        /// <summary>
        /// Closes the connection, then raises ConnectionFailed if any handler is attached.
        /// </summary>
        protected virtual void connectionFailed() {
            close(  );
            if( h != null ) {
                h( this, EventArgs.Empty );
            }
        }

        /// <summary>
        /// Backing delegate for the ConnectionFailed event.
        /// </summary>
        EventHandler h;

        public event EventHandler ConnectionFailed
        {
            add{ h += value; }
            remove{ h -= value; }
        }
    }
    #endregion // RPC
}
