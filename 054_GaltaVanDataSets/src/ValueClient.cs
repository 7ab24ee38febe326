/*
 * Tracks, for one multiplexed connection, every value a client fetches or uploads, keyed by
 * ValueID, and drives the protocol for both directions. getValue registers a PendingValue, opens a
 * ClientChannel over the shared multiplexer and, at top level, waits until every value fetched by
 * nested calls in the same batch is live. It then runs their read-complete hook together and turns
 * their entries into weak references. uploadValue asks the server for ids through the Sender,
 * whose receive path matches replies by temporary id, then opens channels, uploads data and
 * instantiates. start must run before use, and stop undoes it in reverse order.
 */
using System ;
using System.Collections ;
using System.Threading ;
using System.IO ;

using GaltaVan.Util ;
using GaltaVan.Com ;
using GaltaVan.Com.Socket ;

namespace GaltaVan.DataSets
{
	/// <summary> This class sets up the infrastructure used by  all
	/// ClientChannels that share the same multiplexer. 
	/// (All ClientChannels need more than just a socket to be wired up properly). 
	/// </summary>
	
	public class ValueClient
	{
		/// <summary>
		/// Shared by all instances; the Sender takes a buffer from it for each outgoing packet.
		/// </summary>
		private static BuildBufferPool buildBufferPool = new BuildBufferPool();
		/// <summary>
		/// Runs GetValueDelayed retrievals off the caller's thread, for all instances.
		/// </summary>
		private static SimpleThreadPool threadPool = new SimpleThreadPool(0, true);

		private HandleValueClient handle;
		private ManagedMultiplexerSocket multiplexer;

		internal readonly GaltaVan.DataSets.Lock.ClientWriteTokenManager ClientWriteTokenManager;
	    
		private Sender sender;

		private ClientReadContext clientReadContext;
		private ClientChannel.DeltaUploader deltaUploader;

		private bool isLocal;

		private bool isReadonly;
		
		private ValueServer valueServer;

		private string name;

		private bool hasFailed;

		/// <summary>
		/// Each ValueID maps to a PendingValue while a fetch or creation is in progress, or to a
		/// WeakReference once settled, so this table alone never keeps a settled value alive.
		/// </summary>
		private readonly Hashtable valueRefs = new Hashtable();
		private readonly Hashtable postponies = new Hashtable();
		/// <summary>
		/// Holds an entry from the id request until the server's type 3 reply removes it.
		/// </summary>
		private readonly Hashtable pendingAssignsByTmpId = new Hashtable();
		/// <summary>
		/// Holds an entry until uploadValue's third pass removes it; getUploadedValueID reads it.
		/// </summary>
		private readonly Hashtable pendingAssignsByValue = new Hashtable();

		/// <summary>
		/// Filled by orderHit and emptied by the killer timer.
		/// </summary>
		private readonly ArrayList hitList = new ArrayList();

		static ValueClient()
		{
			threadPool.Name = "ValueClient";
		}

		internal ValueClient(HandleValueClient handle, ReceiverSocket receiver)
		{
			this.handle = handle;
			multiplexer = new ManagedMultiplexerSocket(receiver, 10, 28*64*1024*1024);

			deltaUploader = ClientChannel.createUploader(this);

			// Lock traffic and control traffic get separate sub-sockets of the one multiplexer;
			// the ClientChannels share it too.
			ReceiverSocket lockSocket = multiplexer.openSocket(2);
			ClientWriteTokenManager = new GaltaVan.DataSets.Lock.ClientWriteTokenManager(lockSocket);
			
			ReceiverSocket senderSocket = multiplexer.openSocket(3);
			sender = new Sender(this, senderSocket);
			clientReadContext = new ClientReadContext (this);

			m_lockMarshaller = new LockMarshaller();
		}

		/// <summary>
		/// A local client has a null handle, so NotifyFailure reports nothing for it, and getValue
		/// takes the value straight from valueServer.
		/// </summary>
		internal ValueClient(ReceiverSocket receiver, ValueServer valueServer) : this(null, receiver)
		{
			isLocal = true;

			this.valueServer = valueServer;

			isReadonly = false;
		}
		/// <summary>
		/// The multiplexer is opened before the lock manager and the sender that use its sockets.
		/// </summary>
		public void start()
		{
			multiplexer.open(true);
			ClientWriteTokenManager.open();
			sender.senderOpen(true);

			cleanerTimer = new VanillaTimer(new EventHandler(cleanerTimer_Tick), 1000);
			cleanerTimer.SyncRootObject = this;
			cleanerTimer.Enabled = true;

			killerTimer = new VanillaTimer(new EventHandler(killerTimer_Tick), 1000);
			killerTimer.SyncRootObject = this;
			killerTimer.Enabled = true;

			// Only a local client sends the type 4 packet at start.
			if(isLocal){
				sender.TellServerToGreetUs();
			}
		}

		/// <summary>
		/// Must follow start, which creates both timers.
		/// </summary>
		public void stop()
		{
			cleanerTimer.Enabled = false;
			cleanerTimer = null;
			killerTimer.Enabled = false;
			killerTimer = null;

			sender.senderOpen(false);
			ClientWriteTokenManager.close();
			multiplexer.open(false);
		}

		private static bool shouldKillProcess = false;

		private VanillaTimer cleanerTimer;
		private VanillaTimer killerTimer;

		private ChannelLink clientChannelList;
		
		
		/// <summary>
		/// The flag is static and is never reset here: once set, the timer ticks of every instance
		/// in the process return without work.
		/// </summary>
		public static void killProcess()
		{
			shouldKillProcess = true;
		}
		
		/// <summary>
		/// Also names the lock manager and the marshaller thread; for example, name "A" gives the
		/// thread name "AMarshaller".
		/// </summary>
		public string Name
		{
			get
			{
				return name;
			}
			set
			{
				name = value;
				ClientWriteTokenManager.Name = name;
				m_lockMarshaller.NameThread = name + "Marshaller";
			}
		}

		/// <summary>
		/// Runs once under the lock. It signals both events of every PendingValue so blocked
		/// getValue callers wake up, see hasFailed and throw DataSetDisconnectedException. The
		/// failure callback is queued to a pool thread so it runs outside this lock.
		/// </summary>
		private void Fail()
		{
			lock (this){
				if(hasFailed){
					return;
				}

				hasFailed = true;
				
				foreach(ValueID id in valueRefs.Keys)
				{
					object oRef = valueRefs[id];
					if(oRef is PendingValue){
						PendingValue pendingValue = (PendingValue)oRef;
						pendingValue.eventCreated.SetLasting();
						pendingValue.eventLive.SetLasting();
					}
				}
				ThreadPoolEx.QueueUserWorkItem(new WaitCallback(NotifyFailure));
			}
		}

		private void NotifyFailure(object state)
		{
			if(this.handle != null)
			{
				ValueClientManager.NotifyValueClientFailed(this.handle);
			}
		}

		internal ReadContext ReadContext
		{
			get
			{
				return clientReadContext;
			}
		}
    
		internal bool IsReadonly
		{
			get
			{
				return isReadonly;
			}
		}
		
		internal ClientChannel.DeltaUploader DeltaUploader
		{
			get
			{
				return deltaUploader;
			}
		}

		internal LockMarshaller LockMarshaller
		{
			get
			{
				return m_lockMarshaller;
			}
		}

		/// <summary>
		/// Ids are gathered first and removed afterwards, because removing from a Hashtable while
		/// enumerating its Keys throws.
		/// </summary>
		private void collectGarbage()
		{
			ArrayList killIds = new ArrayList() ;
			lock(this){
				foreach(ValueID id in valueRefs.Keys){
					object oRef = valueRefs[id];
					if(oRef is WeakReference){
						WeakReference wRef = (WeakReference)oRef ;
						if(! wRef.IsAlive){
							killIds.Add(id);
						}
					}
				}
				for(int i = 0; i < killIds.Count; i ++ ){
					valueRefs.Remove((ValueID)killIds[i]);
				}
			}
		}

		internal bool IsLocal
		{
			get {
				return isLocal ;
			}
		}

		internal ValueServer ValueServer
		{
			get {
				return valueServer ;
			}
		}

		/// <summary>
		/// Prunes dead weak entries first, so a client holding only collected values counts as
		/// empty.
		/// </summary>
		internal bool IsEmpty
		{
			get {
				collectGarbage() ;
				if(valueRefs.Count > 0){
					return false;
				}
				if(postponies.Count > 0){
					return false;
				}
				if(pendingAssignsByTmpId.Count > 0){
					return false;
				}
				if(pendingAssignsByValue.Count > 0){
					return false;
				}
				if(hitList.Count > 0){
					return false;
				}
				return true;
			}
		}
		
		/// <summary>
		/// If a fetch is waiting on this id, fills its PendingValue and signals creation. If a live
		/// value is already registered, throws; a dead weak entry counts as absent. Otherwise
		/// registers the value, creates its channel and adds an already signalled PendingValue to
		/// this thread's active GetContext, so its read-complete hook runs with that batch. This
		/// requires a GetContext to be active on the thread, as it is inside getValue.
		/// </summary>
		internal void valueCreated(Value value, ValueID id)
		{
			ClientChannel clientChannel = null;
			lock (this){
				object oRef = valueRefs[id];
				if(oRef is PendingValue){
					PendingValue pendingValue = (PendingValue)oRef;
					pendingValue.value = value;
					pendingValue.eventCreated.SetLasting();
					
					return;
				}
				if(oRef is WeakReference){
					WeakReference wRef = (WeakReference)oRef;
					Value existingValue = (Value)wRef.Target;
					if(existingValue != null){
						if(existingValue == value){
							throw new System.InvalidOperationException("Value registered twice?");
						} else {
							throw new System.InvalidOperationException("Value already registered for that id");
						}
					}
					oRef = null;
				}
				WeakReference weakRef = new WeakReference(value);
				valueRefs[id] = weakRef;
				clientChannel = new ClientChannel(multiplexer, id, value, this, ClientWriteTokenManager);
				clientChannelList = new ChannelLink(clientChannel, clientChannelList);
				PendingValue pendValue = new PendingValue();
				pendValue.id = id;
				pendValue.value = value;
				pendValue.eventCreated.SetLasting();
				pendValue.eventLive.SetLasting();
				GetContext getContext = ValueClient.activeGetContext;
				getContext.postponedWaits.AddPendingValue(pendValue);
			}
			// The channel is opened outside the lock.
			openClientChannel(id, clientChannel, false);
		}

		/// <summary>
		/// Unlike valueCreated, this does not signal eventLive on a waiting PendingValue; it
		/// replaces the entry with a weak reference.
		/// </summary>
		internal void shortcutLocalValue(Value value, ValueID id)
		{
			lock(this){
				object oRef = valueRefs[id];
				if(oRef is PendingValue){
					PendingValue pendigValue = (PendingValue)oRef ;
					pendigValue.value = value ;
					pendigValue.eventCreated.SetLasting();
				}
				buildWeakReference(id, value);
			}
		}

		/// <summary>
		/// Remove then Add replaces whatever entry the id had. The channel's strong reference is
		/// cleared afterwards, so from then on only outside holders keep the value alive.
		/// </summary>
		private void buildWeakReference(ValueID id, Value value)
		{
			WeakReference weakRef;
			lock (this){
				weakRef = new WeakReference(value);
				valueRefs.Remove(id);
				valueRefs.Add(id, weakRef);
			}
			ClientChannel clientChannel = value.getClientChannel();
			if(clientChannel != null){
				clientChannel.clearStrongReference();
			}
		}

		/// <summary>
		/// Removes only settled entries; a PendingValue for the id stays, so waiting fetches keep
		/// their entry.
		/// </summary>
		internal void deassociate(ValueID id, ClientChannel clientChannel)
		{
			lock (this){
				object o = valueRefs[id];
				if(o is WeakReference){
					valueRefs.Remove(id);
				}
			}
		}
		
		private void openClientChannel(ValueID id, ClientChannel clientChannel, bool clientCreated)
		{
			CreationContext creationContext = new CreationContext();
			creationContext.valueClient = this;
			clientChannel.open(creationContext, id, clientCreated);
		}

		/// <summary>
		/// The server is told which sub-socket the channel listens on.
		/// </summary>
		internal void tellServerToOpenChannel(ValueID id, ClientChannel clientChannel, bool clientCreated)
		{
			sender.transmitOpenChannel(id, clientChannel.IdSocket, clientCreated);
		}

		/// <summary>
		/// Holds each thread's current GetContext. It is non-null while a getValue call is in
		/// progress on that thread, so nested calls join the outer call's batch; the top-level call
		/// sets it and clears it.
		/// </summary>
		[ThreadStatic()]
		private static GetContext activeGetContext = null;

		/// <summary>
		/// Returns a live value at once. Otherwise it reuses or creates the PendingValue, and only
		/// the thread that created it opens the channel. It then waits for eventCreated and
		/// rechecks for failure, because Fail also signals that event.
		/// </summary>
		private Value getValue(ValueID id, GetContext getContext)
		{
			PendingValue pendingValue;
			bool wasCreated = false;
			lock (this){
				object oRef = valueRefs[id];
				if(oRef is WeakReference){
					WeakReference weakRef = (WeakReference)oRef;
					Value value = (Value)weakRef.Target;
					if(value != null){
						return value;
					}
					valueRefs.Remove(id);
					oRef = null;
				}
				if(hasFailed)
				{
					throw new DataSetDisconnectedException();
				}
				if(oRef == null) {
					PendingValue pendValue = new PendingValue();
					pendValue.id = id;
					valueRefs.Add(id, pendValue);
					wasCreated = true;
					oRef = pendValue;
				}
				pendingValue = (PendingValue)oRef;
				bool shouldAdd = true;
				// The PendingValue belongs to another batch. If that batch is finished, this
				// context only waits for its initialization; if not, that batch absorbs this
				// context, so both complete together.
				if(!wasCreated && pendingValue.postponedWaitHandler != getContext.postponedWaits)
				{
					shouldAdd = false;
					if(pendingValue.postponedWaitHandler.IsDone)
					{
						getContext.postponedWaits.AddNotYetInitializedValue(pendingValue);
					}
					else
					{
						pendingValue.postponedWaitHandler.AddContext(getContext);
					}
				}

				if(shouldAdd)
				{
					getContext.postponedWaits.AddPendingValue(pendingValue);
				}
			} //Release lock
			// The local case gets the value from the server and signals creation here. The remote
			// case leaves eventCreated to be set elsewhere, such as valueCreated.
			if (wasCreated) 
			{
				if(isLocal){
					Value value = valueServer.getValue(id);
					ClientChannel clientChannel = new ClientChannel(multiplexer, id, value, this, ClientWriteTokenManager);
					pendingValue.value = value;
					pendingValue.eventCreated.SetLasting();
					lock(this){ clientChannelList = new ChannelLink(clientChannel, clientChannelList); }
					openClientChannel(id, clientChannel, false);
				} else {
					ClientChannel clientChannel = new ClientChannel(multiplexer, id, this, ClientWriteTokenManager);
					lock(this){ clientChannelList = new ChannelLink(clientChannel, clientChannelList); }
					openClientChannel(id, clientChannel, false);
				}
				// Live is signalled only after the channel is open.
				pendingValue.eventLive.SetLasting();
			}
			pendingValue.eventCreated.await();
			Value returnValue = pendingValue.value;
			// The wake-up may come from Fail, so failure is checked before the value is trusted. A
			// null value without failure is reported as an internal error.
			lock (this) 
			{
				if(hasFailed)
				{
					throw new DataSetDisconnectedException();
				}
				if(returnValue == null)
				{
					throw new InternalErrorException("Value == null?");
				}
			}
			return returnValue;
		}

		/// <summary>
		/// A top-level call creates the thread's GetContext and a PostponedWaits batch. A remote
		/// thread that is not an uploader also holds a major block on the write-token manager until
		/// the call ends.
		/// </summary>
		public Value getValue(ValueID id)
		{
			lock(this){
				object oRef = valueRefs[id];
				if(oRef is WeakReference){
					WeakReference weakRef = (WeakReference)oRef ;
					Value existingValue = (Value)weakRef.Target ;
					if(existingValue != null){
						return existingValue ;
					} else {
						Console.WriteLine("Weak thrown away");
					}
				}
				if(hasFailed)
				{
					throw new DataSetDisconnectedException();
				}
			}

			GetContext getContext = activeGetContext;
			bool topLevel = false;
			bool majorBlock = false;

			if(getContext == null){
				getContext = new GetContext();
				activeGetContext = getContext;
				PostponedWaits waits = new PostponedWaits(this);
				waits.AddContext(activeGetContext);
				topLevel = true;
				getContext.isUploader = ClientChannel.IsThreadUploader;
				if(!getContext.isUploader && !this.isLocal){
					this.ClientWriteTokenManager.AddMajorBlock(this);
					majorBlock = true;
				}
			}

			Value value = null;
			try{
				try{
					value = getValue(id, getContext);
				} finally {
					// Marked done and pulsed even on exception, so WaitTillAllContextsDone in
					// other threads is not left waiting on this context.
					if(topLevel){
						lock(this){
							getContext.isDone = true;
							Monitor.PulseAll(this);
						}
					}
				}

				// Only the top level waits: first for every merged context, then for live and
				// initialization. A nested call can therefore return a value whose read completion
				// is still pending.
				if(topLevel){
					PostponedWaits waits = getContext.postponedWaits;
					waits.WaitTillAllContextsDone();
					waits.awaitLiveEvents();
				}
			} finally {
				// Clearing the thread's context makes the next call on this thread top-level
				// again.
				if(topLevel){
					if(majorBlock){
						this.ClientWriteTokenManager.RemoveMajorBlock(this);
					}
					activeGetContext = null;
				}
			}

			return value;
		}

		/// <summary>
		/// A live value is wrapped at once. Otherwise a pool thread fetches it under the caller's
		/// GetContext, so the fetch joins the caller's batch.
		/// </summary>
		internal DelayedValue GetValueDelayed(ValueID id)
		{
			lock(this){
				object oRef = valueRefs[id];
				if(oRef is WeakReference){
					WeakReference weakRef = (WeakReference)oRef ;
					Value existingValue = (Value)weakRef.Target ;
					if(existingValue != null){
						return new DelayedValue(existingValue);
					}
				}
			}
			ValueRetriever valueRetriever = new ValueRetriever(this, id, activeGetContext);
			threadPool.QueueUserWorkItem(new WaitCallback(valueRetriever.Retrieve));
			return new DelayedValue(valueRetriever);
		}

		/// <summary>
		/// Returns null if the value is not being uploaded, or if the server has not yet answered,
		/// since the id is set only on the reply.
		/// </summary>
		internal ValueID getUploadedValueID(Value value)
		{
			PendingIdAssign pAssign = (PendingIdAssign)pendingAssignsByValue[value] ;
			if(pAssign == null){
				return null;
			} else {
				return pAssign.id;
			}
		}

		/// <summary>
		/// Values that already have a channel, or that are already pending, are skipped; this stops
		/// repeats when the graph shares children. Temporary ids count up per client from 1. The
		/// request is sent outside the lock, then the children are visited depth-first.
		/// </summary>
		private void recursivelyAcquireIds(Value value, PostponedIdAssigns idAssigns)
		{
			int tmpId;
			lock(this){
				if(value.HasClientChannel){
					return;
				}
				PendingIdAssign pAssign = (PendingIdAssign)pendingAssignsByValue[value];
				if(pAssign != null){
					return;
				}
				pAssign = new PendingIdAssign();
				pAssign.value = value;
				tmpId = ++temporaryIdCounter ;
				pendingAssignsByTmpId.Add(tmpId, pAssign);
				pendingAssignsByValue.Add(value, pAssign);
				idAssigns.addPendingAssign(pAssign);
			}
			sender.transmitAllocateId(tmpId);
			Value[] values = value.getChildValues();
			if(values != null){
				for(int i = 0; i < values.Length; i ++ )
				{
					Value childValue = values[i];
					recursivelyAcquireIds(childValue, idAssigns);
				}
			}
		}

		/// <summary>
		/// Each phase finishes for all collected values before the next starts: wait for ids (this
		/// also records weak references), open the channels as client-created, upload the data,
		/// drop the by-value entries, then instantiate. The root's channel id is returned as a new
		/// ValueID.
		/// </summary>
		internal ValueID uploadValue(Value value)
		{
			PostponedIdAssigns idAssigns = new PostponedIdAssigns(this);
			recursivelyAcquireIds(value, idAssigns);
			idAssigns.awaitAssignEvents();
			
			PendingIdAssign[] pendingIdAssigns = idAssigns.Assigns;
			for(int i = 0; i < pendingIdAssigns.Length; i ++ ){
				PendingIdAssign pAssign = pendingIdAssigns[i];
				ClientChannel clientChannel = new ClientChannel(multiplexer, pAssign.id, pAssign.value, this, ClientWriteTokenManager);
				openClientChannel(pAssign.id, clientChannel, true);
			}
			for( int i = 0; i < pendingIdAssigns.Length; i ++ ){
				PendingIdAssign pAssign = pendingIdAssigns[i];
				ClientChannel clientChannel = pAssign.value.getClientChannel();
				clientChannel.uploadValueData();
			}
			for( int i = 0; i < pendingIdAssigns.Length; i ++ ){
				PendingIdAssign pAssign = pendingIdAssigns[i];
				lock(this){ pendingAssignsByValue.Remove(pAssign.value); }
			}
			for( int i = 0; i < pendingIdAssigns.Length; i ++ ){
				PendingIdAssign pAssign = pendingIdAssigns[i];
				Value actualValue = pAssign.value;
				ClientChannel clientChannel = actualValue.getClientChannel();
				clientChannel.transmitInstanciate();
			}
			ValueID returnId = new ValueID(value.getClientChannel().Id);
			return returnId;
		}

		private int temporaryIdCounter = 0;

		private Thread receiverThread;
		/// <summary>
		/// Polls once per second until the first incoming packet records the receiving thread.
		/// </summary>
		internal Thread ReceiverThread {
			get {
				Thread returnValue;
				lock(this){
					while(receiverThread == null){
						Monitor.Wait(this, TimeSpan.FromSeconds(1));
					}
					returnValue = receiverThread;
				}
				return returnValue;
			}
		}

        /// <summary>
        /// Each outgoing message is a type byte followed by its fields, relayed forward with handle
        /// 0.
        /// </summary>
        private class Sender : ChainedSenderSocket
		{
			private ValueClient owner;
			
			internal Sender(ValueClient owner, ReceiverSocket receiver) : base(receiver)
			{
				this.owner = owner;
			}

			internal void TellServerToGreetUs()
			{
				using(BuildBuffer buffer = ValueClient.buildBufferPool.getBuildBufferSynchronized())
				{
					buffer.appendByte(4);
					relayForwardPacket(buffer.toPacketAndFlush(), 0);
				}
			}

			/// <summary>
			/// Type 1 carries the value id, the channel's sub-socket and the client-created flag,
			/// in that order.
			/// </summary>
			internal void transmitOpenChannel(ValueID id, int idSocket, bool clientCreated)
			{
				using(BuildBuffer buffer = ValueClient.buildBufferPool.getBuildBufferSynchronized())
				{
					buffer.appendByte(1);
					buffer.appendInt32(id.Id);
					buffer.appendInt32(idSocket);
					buffer.appendBoolean(clientCreated);
					relayForwardPacket(buffer.toPacketAndFlush(), 0);
				}
			}

			/// <summary>
			/// Type 2 carries only the temporary id; the answer comes back as type 3.
			/// </summary>
			internal void transmitAllocateId(int temporaryId)
			{
				using(BuildBuffer buffer = ValueClient.buildBufferPool.getBuildBufferSynchronized())
				{
					buffer.appendByte(2);
					buffer.appendInt32(temporaryId);
					relayForwardPacket(buffer.toPacketAndFlush(), 0);
				}
			}

			/// <summary>
			/// Type 5 sets read-only from its low bit. Type 3 pairs a temporary id with the real id
			/// and wakes awaitAssignEvents. Other types are ignored. A truncated packet is passed
			/// to Unexpected.exception, and the buffer is disposed in every case.
			/// </summary>
			public override void receiveBackwardPacket(Packet packet, int hFrom)
			{
				if(owner.receiverThread == null){
					lock(this){
						owner.receiverThread = Thread.CurrentThread;
						Monitor.PulseAll(this);
					}
				}
				ExtractBuffer eBuffer = ExtractBufferPool.StaticGetExtractBuffer();
				eBuffer.setInput(packet);
				try{
					int type = eBuffer.readByte();
					switch(type){
						case 5:
						{
							byte readOnlyFlag = eBuffer.readByte();
							// For example, a flag of 3 makes the client read-only, and 2 does not.
							owner.isReadonly = ((readOnlyFlag & 1) != 0);
							break;
						}
						case 3:
						{
							int tmpId = eBuffer.readInt32();
							int realId = eBuffer.readInt32();
							PendingIdAssign pAssign;
							lock(owner){
								pAssign = (PendingIdAssign) owner.pendingAssignsByTmpId[tmpId];
								owner.pendingAssignsByTmpId.Remove(tmpId);
							}
							pAssign.id = new ValueID(realId);
							pAssign.eventAssigned.SetLasting();
							break;
						}
						default :
							break;
					}
				} catch(EndOfStreamException e){
					Unexpected.exception(e);
				} finally {
					eBuffer.Dispose();
				}
			}

			/// <summary>
			/// A sender failure fails the whole client.
			/// </summary>
			public override void senderFailed()
			{
				owner.Fail();
			}
		}

		/// <summary>
		/// Runs getValue on a pool thread under the caller's context and restores the thread's
		/// previous context, since pool threads are reused. The Value getter blocks until a value
		/// or an exception arrives, and rethrows the exception on the reader's thread.
		/// </summary>
		private class ValueRetriever : IValueRetriever
		{
			private ValueClient owner;
			private ValueID id;
			private GetContext getContext;
			private Value actualValue;
			private Exception caughtException;

			internal ValueRetriever(ValueClient owner, ValueID id, GetContext getContext)
			{
				this.owner = owner;
				this.id = id;
				this.getContext = getContext;
			}

			internal void Retrieve(object state)
			{
				GetContext oldContext = activeGetContext;

				try
				{
					activeGetContext = getContext;
					actualValue = owner.getValue(id);
					lock(this){
						Monitor.PulseAll(this);
					}
				} 
				catch(Exception e)
				{
					lock(this){
						caughtException = e;
						Monitor.PulseAll(this);
					}
				}
				finally
				{
					activeGetContext = oldContext;
				}

			}

			public Value Value
			{
				get {
					Value returnValue;
					lock(this)
					{
						while(actualValue == null && caughtException == null)
						{
							Monitor.Wait(this);
						}
						if(caughtException != null)
						{
							throw caughtException;
						}
						returnValue = actualValue;
					}
					return returnValue;
				}
			}
		}

		/// <summary>
		/// isDone is set when its top-level getValue ends; postponedWaits is the batch it currently
		/// belongs to and changes when batches merge.
		/// </summary>
		private class GetContext
		{
			internal PostponedWaits postponedWaits;
			internal bool isDone = false;
			internal bool isUploader = false;
		}

		/// <summary>
		/// eventCreated is signalled once value is set, eventLive once the channel is open, and
		/// isInitialized after the read-complete hook; isInitialized is guarded by a lock on the
		/// instance.
		/// </summary>
		private class PendingValue
		{
			internal Value value;
			internal ValueID id;
			internal bool isInitialized = false;
			internal EventSemaphore eventCreated = new EventSemaphore();
			internal EventSemaphore eventLive = new EventSemaphore();
			internal PostponedWaits postponedWaitHandler;
		}

		/// <summary>
		/// A batch: pendingValues complete together, notYetInitializedValues belong to finished
		/// batches and are only waited for, and every GetContext in getContexts must be done before
		/// the batch is.
		/// </summary>
		private class PostponedWaits
		{
			private ValueClient owner;
			private bool isDone = false;
			
			private ArrayList pendingValues = new ArrayList();

			private ArrayList notYetInitializedValues = new ArrayList();

			private ArrayList getContexts = new ArrayList();

			internal PostponedWaits(ValueClient owner)
			{
				this.owner = owner;
			}

			/// <summary>
			/// Moves the context's previous batch into this one. Each handler is cleared first so
			/// that AddPendingValue assigns it here; the context then points to this batch.
			/// </summary>
			internal void AddContext(GetContext context)
			{
				lock(owner)
				{
					getContexts.Add(context);
					if(context.postponedWaits != null)
					{
						PostponedWaits waits = context.postponedWaits;
						for(int i = 0; i < waits.pendingValues.Count; i ++)
						{
							PendingValue pendingValue = (PendingValue)context.postponedWaits.pendingValues[i];
							pendingValue.postponedWaitHandler = null;
							AddPendingValue(pendingValue);
						}
						for(int i = 0; i < waits.notYetInitializedValues.Count; i ++)
						{
							PendingValue pendingValue = (PendingValue)context.postponedWaits.notYetInitializedValues[i];
							AddNotYetInitializedValue(pendingValue);
						}
					}
					context.postponedWaits = this;
				}
			}

			internal bool IsDone
			{
				get
				{
					return isDone;
				}
			}

			/// <summary>
			/// Wakes on PulseAll or every second and checks for failure each round. Once this is
			/// done, later fetches treat this batch's values as waiting only for initialization.
			/// </summary>
			internal void WaitTillAllContextsDone()
			{
				while(true)
				{
					lock(owner)
					{
						if(owner.hasFailed)
						{
							throw new DataSetDisconnectedException();
						}
						bool allDone = true;
						for(int i = 0; i < getContexts.Count; i ++)
						{
							GetContext context = (GetContext)getContexts[i];
							if(!context.isDone)
							{
								allDone = false;
								break;
							}
						}
						if(allDone)
						{
							isDone = true;
							break;
						}
						Monitor.Wait(owner, TimeSpan.FromSeconds(1));
					}
				}
			}

			/// <summary>
			/// The reference check keeps a PendingValue from being added twice; the batch that adds
			/// it becomes its handler.
			/// </summary>
			internal void AddPendingValue(PendingValue pendingValue)
			{
				lock(owner)
				{
					bool shouldAdd = true;
					for(int i = 0; i < pendingValues.Count; i ++){
						if(pendingValues[i] == pendingValue){
							shouldAdd = false;
							break;
						}
					}
					if(shouldAdd)
					{
						pendingValues.Add(pendingValue);
						pendingValue.postponedWaitHandler = this;
					}
				}
			}

			internal void AddNotYetInitializedValue(PendingValue pendingValue)
			{
				lock(owner)
				{
					notYetInitializedValues.Add(pendingValue);
				}
			}
			
			/// <summary>
			/// Order matters. First it waits for values owned by other batches to be initialized,
			/// then for its own values to go live. It builds a map of all batch values so each
			/// read-complete hook can resolve its neighbours, runs each hook once under the value's
			/// lock, and finally turns the entries into weak references.
			/// </summary>
			internal void awaitLiveEvents()
			{
				for(int i = 0; i < notYetInitializedValues.Count; i ++)
				{
					PendingValue pendingValue = (PendingValue)notYetInitializedValues[i];
					lock(pendingValue)
					{
						while(!pendingValue.isInitialized)
						{
							if(owner.hasFailed)
							{
								throw new DataSetDisconnectedException();
							}
							Monitor.Wait(pendingValue, TimeSpan.FromSeconds(1));
						}
					}
				}
				for(int i = 0; i < pendingValues.Count; i ++){
					PendingValue pendingValue = (PendingValue)pendingValues[i];
					pendingValue.eventLive.await();
				}
				lock(owner)
				{
					if(owner.hasFailed)
					{
						throw new DataSetDisconnectedException();
					}
				}
				Hashtable neighbors = new Hashtable();
				for(int i = 0; i < pendingValues.Count; i ++){
					PendingValue pendingValue = (PendingValue)pendingValues[i];
					neighbors.Add(pendingValue.value, pendingValue.value);
				}

				for(int i = 0; i < pendingValues.Count; i ++){
					PendingValue pendingValue = (PendingValue)pendingValues[i];
					lock(pendingValue)
					{
						if(!pendingValue.isInitialized)
						{
							pendingValue.value.InternalOnReadComplete_Meh(neighbors);
							pendingValue.isInitialized = true;
							Monitor.PulseAll(pendingValue);
						}
					}
				}

				for(int i = 0; i < pendingValues.Count; i ++){
					PendingValue pendingValue = (PendingValue)pendingValues[i];
					owner.buildWeakReference(pendingValue.id, pendingValue.value);
				}
			}
		}


		/// <summary>
		/// Filled by recursivelyAcquireIds; id and eventAssigned are set by the Sender on the
		/// server's reply.
		/// </summary>
		private class PendingIdAssign
		{
			internal Value value;
			internal ValueID id;
			internal EventSemaphore eventAssigned = new EventSemaphore();
		}

		private class PostponedIdAssigns
		{
			private ValueClient owner;
			private ArrayList pendingAssigns = new ArrayList();
			
			internal PostponedIdAssigns(ValueClient owner)
			{
				this.owner = owner;
			}

			internal void addPendingAssign(PendingIdAssign pendingAssign)
			{
				pendingAssigns.Add(pendingAssign);
			}

			/// <summary>
			/// Waits in insertion order; each answered assign gets a weak entry under its real id
			/// right away.
			/// </summary>
			internal void awaitAssignEvents()
			{
				for(int i = 0; i < pendingAssigns.Count; i ++){
					PendingIdAssign idAssign = (PendingIdAssign)pendingAssigns[i];
					idAssign.eventAssigned.await();
					owner.buildWeakReference(idAssign.id, idAssign.value);
				}
			}

			internal PendingIdAssign[] Assigns
			{
				get {
					// Returns a snapshot array in the order the ids were requested.
					return (PendingIdAssign[])pendingAssigns.ToArray(typeof(PendingIdAssign));
				}
			}
		}

		private class ClientReadContext : ReadContext
		{
			private ValueClient owner;
		
			internal ClientReadContext(ValueClient owner){
				this.owner = owner;
			}


			/// <summary>
			/// Every sub-context is tied to this client; the key is not used.
			/// </summary>
			protected override CreationContext createSubContext(string key)
			{
				CreationContext subContext = new CreationContext();
				subContext.valueClient = owner;
				return subContext;
			}
		}

        private LockMarshaller m_lockMarshaller;

		/// <summary>
		/// A singly linked list with the newest channel first, changed only under lock(this).
		/// </summary>
		private class ChannelLink
		{
			internal ClientChannel clientChannel;
			internal ChannelLink next;
				
			internal ChannelLink(ClientChannel clientChannel, ChannelLink next)
			{
				this.clientChannel = clientChannel;
				this.next = next;
			}
		}

		/// <summary>
		/// The countdown starts at 0, so the first tick sweeps. The next ten ticks count 10 down to
		/// 1, and the one after sweeps again: one sweep per eleven ticks.
		/// </summary>
		private void cleanerTimer_Tick(object sender, EventArgs e)
		{
			lock(this){
				if(shouldKillProcess)
				{
					return;
				}
				if(cleanerCountdown <= 0)
				{
					ChannelLink prev = null;
					ChannelLink current = clientChannelList;
					while(current != null)
					{
						ClientChannel clientChannel = current.clientChannel;
						// A failing channel is unlinked by joining prev to the next link, or by
						// moving the head; prev stays where it is.
						if(!clientChannel.checkReference())
						{
							current = current.next;
							if(prev != null){
								prev.next = current;
							} else {
								clientChannelList = current;
							}
						}
						else
						{
							prev = current;
							current = prev.next;
						}
					}
					cleanerCountdown = 10;
				} else 
				{
					cleanerCountdown--;
				}
			}
		}

		private int cleanerCountdown = 0;

		private void killerTimer_Tick(object sender, EventArgs e)
		{
			lock(this){
				if(shouldKillProcess)
				{
					return;
				}

				// Shuts down the queued channels newest first, then clears the list, all under the
				// lock, so orderHit cannot add during the sweep.
				int i = hitList.Count ;
				while((--i) >= 0){			
					ClientChannel clientChannel = (ClientChannel) hitList[i];
					clientChannel.shutdown();
				}
				hitList.Clear();
			}
		}

		/// <summary>
		/// Shutdown is deferred to the next killer tick.
		/// </summary>
		internal void orderHit(ClientChannel clientChannel)
		{
			lock(this){
				hitList.Add(clientChannel);
				Monitor.PulseAll(this);
			}
		}


	}


    
}
