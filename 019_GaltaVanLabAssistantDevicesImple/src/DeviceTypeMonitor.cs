/*
 * Tracks the units of one tag on an AccBoxSocket through a monitor socket. The first packet seen
 * for a slot builds an AccBoxUnit by reflection on the given unit class, bound to its own
 * connection, and stores it in a 16-entry slot array. Later packets refresh that slot's
 * last-packet time, which killSilentUnits compares with a timeout to drop quiet units and raise
 * disconnect events. A unit's communication failure also clears its slot. Slot and timing state is
 * guarded by lock(this), which the nested ConnectedDevice shares by locking its owner.
 */
using System;
using System.IO.Ports;
using System.Collections;
using GaltaVan.Diagnostics;
using GaltaVan.Util;
using GaltaVan.Util.Event;
using GaltaVan.Com;
using GaltaVan.Com.Socket;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories {
	/// <summary>
	/// Handles detection and reporting of devices of a common type over sockets.
	/// </summary>
	public class DeviceTypeMonitor : ChainedSenderSocket
	{
		private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(DeviceTypeMonitor));

        /// <summary>
        /// Grace period in which MayHaveConnectedUnits stays true after construction or the last
        /// disconnect, even with every slot empty.
        /// </summary>
        private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(3.0);

		private const int NUMBER_OF_SLOTS = 16;

		private class Multicaster : EventMulticaster {
			protected override object callListener(IEventListener listener, object eventObject) {
				return null;
			}

			internal void InternalCallListeners(object _object) {
				this.callListeners(_object);
			}
		}

		private class ConnectEvent {
			internal ConnectedDevice device;
		}

		private class DisconnectEvent {
			internal ConnectedDevice device;
		}

		private class ConnectedDevice {
			private DeviceTypeMonitor owner;
			private int index;
			internal AccBoxUnit unit;
			internal int reportCounter = 0;  
			internal double timeOfLastPacket = 0.0;

			internal ConnectedDevice(DeviceTypeMonitor owner, int index, AccBoxUnit unit) {
				this.owner = owner;
				this.index = index;
				this.unit = unit;
				this.AddListeners();
			}

			private void AddListeners() {
				unit.CommunicationFailed += new EventHandler( unit_CommunicationFailed );
				unit.UnitReplaced += new AccBoxUnitHandler( unit_Replaced );
			}

			private void RemoveListeners() {
				unit.CommunicationFailed -= new EventHandler( unit_CommunicationFailed );
				unit.UnitReplaced -= new AccBoxUnitHandler( unit_Replaced );
			}

			private void unit_CommunicationFailed(object sender, EventArgs e) {
				RemoveListeners();
				lock( owner ) {
					// Clears the slot only if it still holds this device, so a newer device in the
					// same index is left alone; unlike killUnit, no DisconnectEvent is raised.
					if( owner.connectedDevices[index] == this ) {
						owner.DisconnectDevice( index );
					}
				}
			}

			/// <summary>
			/// Moves the event subscriptions to the replacement unit so that failures of the new
			/// unit still clear this slot.
			/// </summary>
			private void unit_Replaced(object sender, AccBoxUnitEventArgs e) {
				RemoveListeners();
				unit = e.Unit;
				AddListeners();
			}
		}

		private class SubscriberInfo {
			internal Hashtable reportedDevices = new Hashtable();
		}

		private AccBoxSocket accBoxSocket;
		private char tag;
		private Type unitClass;
		private ConnectedDevice[] connectedDevices = new ConnectedDevice[NUMBER_OF_SLOTS];
		private Multicaster multicaster = new Multicaster();
		private int reportCounterCookie = 1;
		private Hashtable subscriberInfoTable = new Hashtable();
		private bool hasHadUnits = false;

		private TickCount tickLastLifeSign;

		/// <summary>
		/// The base sender wraps the monitor socket that accBoxSocket creates for the tag; starting
		/// the life-sign tick now gives a new monitor the three-second grace period.
		/// </summary>
		public DeviceTypeMonitor(
            AccBoxSocket accBoxSocket,
            char tag,
            Type unitClass )
						: base( accBoxSocket.CreateMonitor( tag ) )
		{
			this.accBoxSocket = accBoxSocket;
			this.tag = tag;
			this.unitClass = unitClass;
			this.tickLastLifeSign = TickCount.Now;
			senderOpen(true);
		}

		public void queryUnits() {
			dbgLogger.Info( "Querying units '" + tag + "'" );
			BuildBuffer buildBuffer = new BuildBuffer();
			buildBuffer.appendByte( 38 );
			relayForwardPacket( buildBuffer.toPacket(), 0 );
		}

		internal bool MayHaveConnectedUnits {
            get {
                lock( this ) {
                    for( int i = 0; i < connectedDevices.Length; i++ ) {
                        if( connectedDevices[i] != null ) {
                            return true;
                        }
                    }
                    // With all slots empty, this stays true for three seconds after the last life
                    // sign; for example, one second after a disconnect it stays true for two more
                    // seconds.
                    return ( TickCount.Now - this.tickLastLifeSign ) < ConnectTimeout;
                }
            }
		}

		internal bool HasHadUnits {
            get {
                lock( this ) {
                    return hasHadUnits;
                }
            }
		}

		private void killUnit( int index ) {
			tickLastLifeSign = TickCount.Now;
			DisconnectEvent disconnectEvent = new DisconnectEvent();
			lock( this ) {
				// The slot is read and cleared under the lock, but listeners are called only after
				// the lock is released.
				disconnectEvent.device = connectedDevices[index];
				connectedDevices[index] = null;
			}
			multicaster.InternalCallListeners( disconnectEvent );
		}

		public void killSilentUnits( double timeout ) {
			// Cutoff time: with the clock at 100.0 and a timeout of 5.0, every occupied slot whose
			// last packet is older than 95.0 is killed.
			double timeMinus = AbsTime.GetDoubleAbsoluteTime() - timeout;
			for( int i = 0; i < NUMBER_OF_SLOTS; i ++ ) {
				ConnectedDevice device = connectedDevices[i];
				if( ( device != null ) && ( device.timeOfLastPacket < timeMinus ) ) {
					killUnit( i );
				}
			}
		}

		private AccBoxUnit construct( ReceiverSocket socket, AccBoxUnitInfo accBoxUnitInfo ) {
			try {
                Type[] types = new Type[]{
                    typeof(ReceiverSocket), typeof(AccBoxUnitInfo)
                };
				// Needs a public constructor taking (ReceiverSocket, AccBoxUnitInfo); without one,
				// or if construction or the cast throws, null is returned and the caller leaves
				// the slot empty.
				System.Reflection.ConstructorInfo construct = unitClass.GetConstructor( types );
                if( construct == null ) {
                    return null;
                }

                object[] args = new object[]{ socket, accBoxUnitInfo };
                object newObject = construct.Invoke( args );
				AccBoxUnit unit = (AccBoxUnit)newObject;
				return unit;
			} catch( Exception exception ) {
				Unexpected.exception( exception );
				return null;
			}
		}

		private void ConnectDevice( int index, Packet packet ) {
            dbgLogger.Info( "DeviceTypeMonitor.connectDevice - tag: '" + tag + "'" );
			ReceiverSocket socket = accBoxSocket.CreateConnection( tag, index );
			AccBoxUnitInfo accBoxUnitInfo = new AccBoxUnitInfo ( index, tag, accBoxSocket.AccBoxInfo );
            AccBoxUnit unit = construct( socket, accBoxUnitInfo );
            // Leaving the slot null means the next packet for this index tries to construct the
            // unit again.
            if( unit == null ) {
                return;
            }
            ConnectedDevice device;
			// The device is stored under the lock, while open and initialize run outside it.
			lock( this ) {
				device = new ConnectedDevice( this, index, unit );
				device.reportCounter = reportCounterCookie - 1;
				connectedDevices[index] = device;
				hasHadUnits = true;
			}
			unit.open();
			unit.initialize();
		}

		private void reportDevice( int index ) {
			ConnectedDevice device = connectedDevices[index];
			if( device == null ) {
				return;
			}
			lock( this ) {
				// Fires at most one ConnectEvent per device for each cookie value; ConnectDevice
				// sets the counter one below the cookie so the first packet reports the device.
				if( device.reportCounter == reportCounterCookie ) {
					return;
				}
				device.reportCounter = reportCounterCookie;
			}
			ConnectEvent connectEvent = new ConnectEvent();
			connectEvent.device = device;
			multicaster.InternalCallListeners( connectEvent );
		}

		private void DisconnectDevice( int index ) {
			lock( this ) {
				tickLastLifeSign = TickCount.Now;
				connectedDevices[index] = null;
			}
		}

		private void resetTimeout( int index ) {
			ConnectedDevice device = connectedDevices[index];
			if( device != null ) {
				device.timeOfLastPacket = AbsTime.GetDoubleAbsoluteTime();
			}
		}

		public override void receiveBackwardPacket( Packet packet, int index ) {
			// Indexes 17 to 31 fold onto slots 1 to 15, so 20 becomes 4; 16 is not folded.
			if( ( index > NUMBER_OF_SLOTS ) && ( index < ( NUMBER_OF_SLOTS * 2 ) ) ) {
				index -= NUMBER_OF_SLOTS;
			}
			// Only slots 1 to 15 are used; 0, 16 and anything outside the range are dropped.
			if( ( index <= 0 ) || ( index >= NUMBER_OF_SLOTS ) ) {
				return;
			}
			// The first packet for an empty slot creates its unit; if construction failed,
			// reportDevice and resetTimeout find the slot null and do nothing.
			if( connectedDevices[index] == null ) {
				ConnectDevice( index, packet );
			}
			reportDevice( index );
			resetTimeout( index );
		}

		public override void senderFailed() {
		}

	}
}
