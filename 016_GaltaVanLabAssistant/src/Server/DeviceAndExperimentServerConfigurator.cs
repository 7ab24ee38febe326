namespace GaltaVan.LabAssistant.Server
{
	using System;
	using System.Collections;
	using System.Security.Permissions;

	using Microsoft.Win32;

	using GaltaVan.Diagnostics;
	using GaltaVan.LabAssistant.Security;
	using GaltaVan.LabAssistant.Core;
	using GaltaVan.LabAssistant.Server.Device;

	/// <summary>
	/// A configurator for the device and experiment server. 
	/// It implements the <see cref="IDeviceAndExperimentServerConfigurator"/>.
	/// </summary>
	[ Serializable ]
	public class DeviceAndExperimentServerConfigurator : MarshalByRefObject,
		IDeviceAndExperimentServerConfigurator
	{
		private static readonly IDetailedLogger dbgLogger = 
			LoggerManager.GetLogger( typeof( DeviceAndExperimentServerConfigurator) );

		/// The local instance of this configurator.
		private static DeviceAndExperimentServerConfigurator local;

		/// <summary>
		/// Implementation of the <see cref="IComPortProtocolChoices"/> interface. This 
		/// class makes it possible to control/ request that a particular protocol
		/// should be used for a given com port. This class also makes it possible
		/// to query what protocol is used on a specific com-port.
		/// 
		/// This class simply hides the locking semantics that is required 
		/// when requesting information/ modifying the board.
		/// This class also hides the SyncRoot property.
		/// 
		/// </summary>
		[ Serializable ]
		public class ComPortProtocolChoices : MarshalByRefObject, 
			IComPortProtocolChoices
		{
			/// <summary>
			/// The owner of this protocol choices.
			/// </summary>
			DeviceAndExperimentServerConfigurator owner;

			/// <summary>
			/// Creates a new <see cref="ComPortProtocolChoices"/>.
			/// </summary>
			/// <param name="owner">
			/// The owner of the <see cref="ComPortProtocolChoices"/> 
			/// which is created.
			/// </param>
			internal ComPortProtocolChoices(
				DeviceAndExperimentServerConfigurator owner )
			{
				this.owner = owner;
			}
			
			/// <summary>
			/// The specific com-port protocol on the specified port number.
			/// </summary>
			public ComPortProtocol this[int index] 
			{
				get
				{
					lock( owner.SyncRoot )
					{
						// Ports are checked against the live list from the port manager, so a port
						// that was unplugged since it was configured is rejected rather than read.
						int[] ports = owner.GetAvailableComPorts();
						
						if( !Contains( ports, index ) )
							throw new ArgumentException( "Unknown port" );
	
						// A port with no entry in portSettings yields null, which means no
						// protocol is selected for it.
						ProtocolData protocol = owner.portSettings[ index ] 
							as ProtocolData;
						
						if( protocol == null )
							return null;
						else
							return protocol.Handle;
					}
				}
				
				set
				{
					lock( owner.SyncRoot )
					{
						int[] ports = owner.GetAvailableComPorts();
						
						if( !Contains( ports, index ) )
							throw new ArgumentException( "Unknown port" );
	
						// A null value, or a handle whose key is not registered, resolves to no
						// protocol; the port is then cleared rather than rejected.
						ProtocolData protocol = owner.GetProtocol( value );
						
						string keyProtocol = null;
						
						if( protocol != null )
							keyProtocol = protocol.Handle.Key;
						
						// Selection comes before the registry write, so a rejected selection
						// leaves the stored setting untouched.
						owner.SelectProtocol( index , keyProtocol );
						
						// The registry write happens inside the same lock, so the stored value
						// always matches the in-memory choice at that moment.
						owner.WritePortSetting(index);
					}
				}
			}
		}

		/// <summary>
		/// A record containing all the information we know about a specific
		/// com-port protocol.
		/// </summary>
		private class ProtocolData
		{
			/// <summary>
			/// The handle (key) and displayname of this protocol.
			/// </summary>
			private ComPortProtocol protocolHandle;

			/// <summary>
			/// The portHandler this protocol is associated with, if any.
			/// </summary>
			private RegisteredPortHandler regdPortHandler;

			/// <summary>
			/// The emulator associated with this protocol, if any.
			/// </summary>
			private RegisteredPortHandler regdEmulator;

			/// <summary>
			/// Creates a new <see cref="ProtocolData"/>.
			/// </summary>
			/// <param name="protocolHandle">
			/// The handle used for <see cref="IDeviceAndExperimentServerConfigurator"/>
			/// requests associated with this protocol.
			/// </param>
			internal ProtocolData( ComPortProtocol protocolHandle )
			{
				this.protocolHandle = protocolHandle;
			}
			
			/// <summary>
			/// Gets the protocol handle of this protocol.
			/// </summary>
			internal ComPortProtocol Handle
			{
				get { return protocolHandle; }
			}
			
			/// <summary>
			/// Gets or sets the port handler associated with this protocol.
			/// This is the normal port handler that uses the registered comport.
			/// </summary>
			internal RegisteredPortHandler PortHandler
			{
				get { return regdPortHandler; }
				set { regdPortHandler = value; }
			}

			/// <summary>
			/// Gets or sets the emulator associated with this protocol.
			/// This is the emulator-based port handler used when there is no port.
			/// </summary>
			internal RegisteredPortHandler Emulator
			{
				get { return regdEmulator; }
				set { regdEmulator = value; }
			}
		}

		/// <summary>
		/// Initializes this class.
		/// </summary>
		/// <param name="portManager">
		/// The <see cref="PortManager"/> instance owned by the <see cref="StartupBase"/>.
		/// </param>
		/// <param name="factoryResetter">
		/// The <see cref="FactoryResetter"/> instance owned by the
		/// <see cref="StartupBase"/>.
		/// </param>
		internal static void Init( PortManager portManager, 
			FactoryResetter factoryResetter )
		{
			// Each call replaces the previous instance, and Local returns whichever instance was
			// created last.
			local = new DeviceAndExperimentServerConfigurator( portManager,
				factoryResetter );
		}

		/// <summary>
		/// Gets the local instance.
		/// </summary>
		internal static DeviceAndExperimentServerConfigurator Local
		{
			get { return local; }
		}

		/// <summary>
		/// Initializes security.
		/// </summary>
		/// <param name="serverSecurityId">
		/// The ACO Id to use for security.
		/// </param>
		public void InitSecurity( AcoId serverSecurityId )
		{
		}

		/// <summary>
		/// Creates a new instance of this configurator.
		/// </summary>
		/// <param name="portManager">
		/// The <see cref="PortManager"/> for this instance.
		/// </param>
		/// <param name="factoryResetter">
		/// The <see cref="FactoryResetter"/> for this instance.
		/// </param>
		private DeviceAndExperimentServerConfigurator( 
			PortManager portManager, FactoryResetter factoryResetter )
		{
			this.portManager = portManager;
			this.m_factoryResetter = factoryResetter;
			
			// The choices object shares this configurator's lock, so indexer access and direct
			// calls are serialised together.
			this.protocolChoicesIf = new ComPortProtocolChoices(this);
		}


		/// <summary>
		/// An object used as synchronization handle.
		/// </summary>
		private object syncRoot = new Object();

		/// <summary>
		/// A map from protocol key (String) to <see cref="ProtocolData"/>.
		/// NOTE: Access must be protected with syncRoot.
		/// </summary>
		private Hashtable protocols = new Hashtable();
		
		/// <summary>
		/// A map from port number to a <see cref="ProtocolData"/>.
		/// NOTE: Access must be protected with syncRoot.
		/// </summary>
		private Hashtable portSettings = new Hashtable();
		
		/// <summary>
		/// A map from port number to a <see cref="PortName"/>.
		/// NOTE: Access must be protected with syncRoot.
		/// </summary>
		private Hashtable portNames = new Hashtable();

		/// <summary>
		/// The registered com-port manager, for managing various substitutions 
		/// of the com-port handlers.
		/// </summary>
		private readonly PortManager portManager;
		
		/// <summary>
		/// A reference to the object that knows how to set the connected devices
		/// into a predefined state.
		/// </summary>
		private readonly FactoryResetter m_factoryResetter;

		/// <summary>
		/// Gets the synchronization handle to use when accessing 
		/// this object's members.
		/// </summary>
		private object SyncRoot
		{
			get { return syncRoot; }
		}
		
		
		/// <summary>
		/// Gets the protocol with the specified key.
		/// </summary>
		/// <param name="key">The key of the protocol to get.</param>
		/// <returns>Return the protocol data, or null.</returns>
		private ProtocolData GetProtocol( string key )
		{
			lock( SyncRoot ) 
			{
				if( key == null )
					return null;
				return (ProtocolData) protocols[key];
			}
		}
		
		/// <summary>
		/// A null handle yields null without a lookup, because the Hashtable indexer throws on a
		/// null key.
		/// </summary>
		private ProtocolData GetProtocol( ComPortProtocol handle )
		{
			lock( SyncRoot )
			{
				if( handle == null )
					return null;
				return GetProtocol( handle.Key );
			}
		}
		
		/// <summary>
		/// Select a specified protocol for a specified com-port.
		/// </summary>
		/// <param name="comPort">A com-port.</param>
		/// <param name="keyProtocol">The key of the protocol.</param>
		internal void SelectProtocol( int comPort , string keyProtocol )
		{
			lock( SyncRoot )
			{
				int[] ports = GetAvailableComPorts();
				
				// Unknown ports throw here; callers that must not fail use SelectProtocol_Safe
				// instead.
				if( !Contains( ports, comPort ) )
					throw new ArgumentException( "Unknown port" );
				
				ProtocolData newProtocol = GetProtocol( keyProtocol );
				
				RegisteredPortHandler regdPortHandler = null;
				if( newProtocol != null )
				{
					// A protocol with only an emulator registered has a null PortHandler, so the
					// port is recorded as using it while no handler is attached.
					portSettings[comPort] = newProtocol;
					regdPortHandler = newProtocol.PortHandler;
				}
				else
				{
					portSettings.Remove( comPort );
				}
				
				// Passing a null handler detaches whatever handler the port had before.
				portManager.SelectHandler( new ComPortHandle( comPort ),
					regdPortHandler );
			}
		}
		
		/// <summary>
		/// 
		/// Use this method to try to select a specifie protocol on an 
		/// installed com port. Any failure is logged.
		/// 
		/// </summary>
		/// <param name="comPort">A com-port.</param>
		/// <param name="keyProtocol">The key of the protocol.</param>
		internal void SelectProtocol_Safe( int comPort , string keyProtocol )
		{
			try
			{
				SelectProtocol( comPort, keyProtocol );
			}
			catch( Exception e )
			{
				// Ports are 0-based internally and 1-based in names, so port 0 is logged as COM1.
				dbgLogger.Error( "Failed to select protocol \"" + keyProtocol + "\" for COM" + (comPort + 1), e );
			}
		}
		
	    /// <summary>
	    /// Reads the comport/protocol binding of ALL com ports as specified 
	    /// in the registry.
	    /// </summary>
		private void ReadPortSettings()
		{
			lock( SyncRoot )
			{
				// The port list is taken once, before the loop, so every registry entry is checked
				// against the same snapshot.
				int[] ports = GetAvailableComPorts();
				
				RegistryKey key = 
					Registry.LocalMachine.OpenSubKey(
					@"Software\GaltaVan\LabAssistant\Router\ComPorts", false );
				try
				{
					// A missing key means nothing was ever saved; the current settings are kept as
					// they are.
					if( key == null )
						return;

					foreach(string valueName in key.GetValueNames())
					{
						try
						{
							// Value names are matched case-insensitively, so both "Com3" and
							// "COM3" are accepted.
							if(!valueName.ToUpper().StartsWith("COM")) continue;
							
							string indexString = valueName.Substring(3);
							
							// A value named "COM3" maps to index 2. A non-numeric suffix throws
							// and is logged by the outer catch.
							int index = Int32.Parse(indexString) - 1;
							
							try
							{
								if(!Contains(ports, index))
									throw new ArgumentException("Illegal ComPort");
								
								// An empty or unknown protocol key clears the port. A value that
								// is not a string throws and is logged as a failure to open the
								// port.
								string keyProtocol = (string) key.GetValue( valueName );
								ProtocolData protocol = GetProtocol( keyProtocol );
								
								if( protocol != null )
								    portSettings[ index ] = protocol;
								else
									portSettings.Remove( index );
								
								// This call reassigns portSettings and also attaches the handler
								// to the port manager; the assignment just above only updates the
								// map.
								SelectProtocol(index, keyProtocol);
							}
							catch( Exception e )
							{
								LabAssistantCore.StandardLogger.Error( "Failed to open port: " + (index+1), e );
							}
						}
						catch( Exception e_pc )
						{
							LabAssistantCore.StandardLogger.Error( "Failed to parse registry COM-port setting: \"" + valueName + "\"", e_pc );
						}
					}
				}
				finally
				{
					if(key != null) key.Close();
				}
			}
		}
		
		private void WritePortSetting(int comPort)
		{
			lock( SyncRoot )
			{
				// CreateSubKey opens the key or creates it if it is missing, so the first save
				// also works.
				RegistryKey key = 
					Registry.LocalMachine.CreateSubKey(
					@"Software\GaltaVan\LabAssistant\Router\ComPorts" );
				try
				{
					ProtocolData protocol = (ProtocolData) portSettings[comPort];

					// A cleared port is saved as an empty string rather than deleted. On read, the
					// empty key finds no protocol and the port is cleared again.
					string protocolKey = "";
					if( protocol != null )
						protocolKey = protocol.Handle.Key;
					
					// The index is converted back to a 1-based name, so index 2 is saved as
					// "Com3".
					string name = string.Format( "Com{0}", ( comPort + 1 ) );
				
					key.SetValue( name, protocolKey );
				}
				finally
				{
					if(key != null) key.Close();
				}
			}
		}
		
	    /// <summary>
	    /// Reads the registry for names assigned to our com-ports.
	    /// They are stored in the key-path: 
	    /// HKLM\Software\GaltaVan\LabAssistant\Router\ComPortNames
	    /// </summary>
		private void ReadPortNames()
		{
			lock( SyncRoot )
			{
				RegistryKey key = 
					Registry.LocalMachine.OpenSubKey(
					@"Software\GaltaVan\LabAssistant\Router\ComPortNames", false );
				
				try
				{
					if( key == null )
						return;

					foreach(string valueName in key.GetValueNames())
					{
						try
						{
							if(!valueName.ToUpper().StartsWith("COM")) continue;
							
							string indexString = valueName.Substring(3);
							int portNo = Int32.Parse(indexString) - 1;
							string name = (string) key.GetValue( valueName );
							
							// Names read from the registry are always stored as non-advanced. The
							// port number is not checked against the available ports.
							portNames[ portNo ] = new PortName(false,name);
						}
						catch( Exception e_pc )
						{
							LabAssistantCore.StandardLogger.Error( "Failed to parse registry COM-port name: \"" + valueName + "\"", e_pc );
						}
					}
				}
				finally
				{
					if(key != null) key.Close();
				}
			}
		}
		
		/// <summary>
		/// 
		/// Registers a com-port protocol for the specified handle.
		///  
		/// </summary>
		/// <param name="key">The key of the protocol.</param>
		/// <param name="regdPortHandler">RegisteredPortHandler.</param>
		/// <param name="displayName">The display name of the protocol.
		/// </param>
		internal void RegisterProtocol( string key , 
			RegisteredPortHandler regdPortHandler, string displayName )
		{
			lock( SyncRoot )
			{

				ProtocolData protocol = GetProtocol( key );
				if( protocol == null )
				{
					ComPortProtocol protocolHandle =
						new ComPortProtocol( key , displayName );
					
					protocol = new ProtocolData( protocolHandle );
					
					// An entry may first be created by RegisterEmulator; in that case the display
					// name passed here is ignored.
					protocols[ key ] = protocol;
				}

				// Only a second port handler for the same key is rejected; adding an emulator to
				// the same key is allowed.
				if(protocol.PortHandler != null) throw new ArgumentException("Protocol has already been registered");
				
				protocol.PortHandler = regdPortHandler;
			}
		}
		
		/// <summary>
		/// 
		/// Registers an emulator for the protocol with the specified key.
		/// 
		/// </summary>
		/// <param name="key">The key of the emulator.</param>
		/// <param name="regdEmulator">RegisteredPortHandler.</param>
		/// <param name="displayName">The display name of the protocol.
		/// </param>
		internal void RegisterEmulator( string key, 
			RegisteredPortHandler regdEmulator, string displayName )
		{
			lock( SyncRoot )
			{

				ProtocolData protocol = GetProtocol( key );
				if( protocol == null )
				{
					ComPortProtocol protocolHandle =
						new ComPortProtocol( key, displayName );
					
					protocol = new ProtocolData( protocolHandle );

					protocols[ key ] = protocol;
				}

				// Only a second emulator for the same key is rejected; the protocol's port handler
				// is left unchanged.
				if(protocol.Emulator != null) throw new ArgumentException("Emulator has already been registered");

				protocol.Emulator = regdEmulator;
			}
		}
		
		/// <summary>
		/// Removes an array index.
		/// </summary>
		/// <param name="array">An array.</param>
		/// <param name="index">The index to remove.</param>
		/// <returns>Return the array with the specified index removed.
		/// </returns>
        static int[] RemoveAt(int[] array, int index)
        {
            // The index must be inside the array. Example: removing index 1 from {4,7,9} copies 4
            // and then 9, giving {4,9}.
            int[] retVal = new int[ array.Length - 1 ];
            Array.Copy( array , 0 , retVal , 0 , index );
            Array.Copy( array , index + 1,  retVal , index , retVal.Length - index );
            return retVal;
        }
        
        /// <summary>
        /// Transfers the deprecated comport settings stored in the registry.
        /// </summary>
        /// <param name="oldKey">The registry value for the deprecated settings.
        /// Please note that this value is relative to the LabAssistant router
        /// key, i.e. HKLM\Software\GaltaVan\LabAssistant\Router.  It should
        /// thus NOT be given as relative to HKLM\Software\GaltaVan.</param>
        /// <param name="keyProtocol">The key of the protocol that should be
        /// used for deprecated comports.</param>
        /// <param name="transfer">True if we should TRANSFER the settings from
        /// the depreceated setting to this new setting, false if we simply
        /// INSPECT the settings without modifying them.</param>
		internal void ReadDeprecatedPortSettings( string oldKey, 
			string keyProtocol, bool transfer )
		{
            lock(SyncRoot)
            {
				ProtocolData protocol = GetProtocol( keyProtocol );
				if( protocol == null )
					throw new ArgumentException
						( "Unknown protocol: " + "\"" + keyProtocol + "\"" );
		
				ComPortProtocol protocolHandle = protocol.Handle;

				RegistryKey router = Registry.LocalMachine.OpenSubKey
					(@"Software\GaltaVan\LabAssistant\Router" , true );
				try
				{
					if( router == null )
						return;
						
					object val = router.GetValue( oldKey );
					if( val == null ) return;
	
					// The stored value holds a set of 1-based port numbers, in which 0 stands for
					// the emulator.
					int[] ports = 
						ServerBase.ParseRegistryIntSet
						(
						val,
						new ServerBase.IntEnum( "e" , 0 )
						);
				
					// Entries are removed from the copy, so comparing its length with the original
					// shows whether anything changed.
					int[] newSetting = (int[])ports.Clone();

					// The loop walks backwards so that RemoveAt does not shift the entries still
					// to be visited.
					for(int i = newSetting.Length; --i >= 0;)
					{
						// Stored numbers are 1-based, so a stored 0 becomes -1 and takes the
						// emulator branch.
						int comPort = newSetting[i]-1;
						if(comPort >= 0)
						{
							if(transfer)
							{
								try
								{
									// Going through ComPortSettings also saves the setting to the
									// new registry key. The port is dropped from the old set only
									// if that succeeds.
									ComPortSettings[comPort] = protocolHandle;
									newSetting = RemoveAt(newSetting,i);
								}
								catch(ArgumentException ex)
								{
									LabAssistantCore.StandardLogger.Error
										("Failed to transfer deprecated port: " + (comPort + 1), ex);
								}
							}
							else
							{
								// Inspect mode applies the protocol in memory only, and an unknown
								// port throws out of this method.
								SelectProtocol(comPort, keyProtocol);
							}
						}
						else
						{
							// Com-port 0 = does not exist = emulator
							
							RegisteredPortHandler emulator = protocol.Emulator;
							if(emulator != null)
							{
								// The emulator is attached to handle 255, which is outside the
								// range used for real ports here.
								portManager.SelectHandler(new ComPortHandle(255), emulator);
							}
						}
					}

					if(transfer)
					{
						// The old value is rewritten only when at least one port was transferred.
						if(newSetting.Length != ports.Length)
						{
							if(newSetting.Length == 0)
							{
								// The value is deleted once every port has moved. An emulator
								// entry (0) is never removed, so its value always remains.
								router.DeleteValue(oldKey);
							}
							else
							{
								ServerBase.WriteRegistryIntSet
									( 
									router , oldKey, newSetting, 
									new ServerBase.IntEnum( "e" , 0 )
									);
							}
						}
					}
				}
				finally
				{
					if(router != null) router.Close();
				}
            }
		}
		
	    /// <summary>
	    /// Reads the registry settings.
	    /// </summary>
		internal void ReadRegistry()
		{
			// Port settings are read before names; both steps need protocols to be registered
			// first so that their keys resolve.
			ReadPortSettings();
			ReadPortNames();
		}
		#region IDeviceAndExperimentServerConfigurator implementation

		/// <summary>
		/// Retrives ALL possible com-port protocols that can be used.
		/// </summary>
		/// <returns>One <see cref="ComPortProtocol"/> for each protocol.</returns>
		public ComPortProtocol[] GetAvailableComPortProtocols()
		{
			lock( SyncRoot )
			{
				ComPortProtocol[] retVal = 
					new ComPortProtocol[ protocols.Count ];
					
				int i = 0 ;
				// Hashtable order is unspecified, so the order of the returned protocols can vary
				// between calls.
				foreach( ProtocolData pd in protocols.Values )
				{
					retVal[ i++ ] = pd.Handle;
				}
				return retVal;
			}
		}

        /// <summary>
        /// Registers a port name.
        /// </summary>
        /// <param name="comPort">The comport (0-based) to register
        /// the name for.</param>
        /// <param name="name">The name.</param>
        /// <param name="isAdvanced">True if this is an "advanced"
        /// name, false if it is a "basic" name.</param>
        internal void RegisterPortName(int comPort, string name, bool isAdvanced)
        {
			lock( SyncRoot )
			{
				portNames[ comPort ] = new PortName( isAdvanced, name );
			}
		}

		/// <summary>
		/// Gets the name of a com-port.
		/// </summary>
		/// <param name="comPort">A com-port.</param>
		/// <returns>Returns the name of the specified port.</returns>
		public PortName GetPortName( int comPort )
		{
			lock( SyncRoot )
			{
				// Returns null for a port that has no name.
				return (PortName) portNames[ comPort ]; 
			}
		}

		/// <summary>
		/// Gets the available com-ports.
		/// </summary>
		/// <returns>Returns ALL available com-ports.</returns>
		public int[] GetAvailableComPorts() 
		{
			lock( SyncRoot )
			{
				return portManager.GetAvailableComPorts();
			}
		}
		
		/// <summary>
		/// Determines if an array contains a specific value.
		/// </summary>
		/// <param name="array">An array.</param>
		/// <param name="val">A value.</param>
		/// <returns>Returns if the specified array contains the specified value.
		/// </returns>
		static bool Contains(int[] array, int val)
		{
			for( int i = 0 ; i < array.Length ; i++ )
			{
				// Linear scan; the port lists are short.
				if( array[i] == val ) return true;
			}
			return false;
		}

		/// The com-port protocol for ALL the com-ports.
		private ComPortProtocolChoices protocolChoicesIf;

		/// <summary>
		/// Gets the <see cref="IComPortProtocolChoices"/>.
		/// </summary>
		public IComPortProtocolChoices ComPortSettings
		{
			get { return protocolChoicesIf; }
		}

		/// <summary>
		/// Request all com-ports to try to retry to connect.
		/// </summary>
		public void RetryConnect()
		{
			lock( SyncRoot )
			{
				// The lock is held while the port manager retries, so configuration calls wait
				// until it returns.
				portManager.Retry();
			}
		}

		/// <summary>
		/// The <see cref="IMultiCalConfigurator"/> which acts as a proxy the 
		/// server instance.
		/// </summary>
		public IMultiCalConfigurator MultiCalorimeterConfigurator 
		{
			get 
			{ 
				return 
					GaltaVan.LabAssistant.Devices.Implementations.Renbenex.
					Tam4.MultiCal.Configurator.MultiCalConfiguratorImpl.Instance; 
			}
		}
		
		/// <summary>
		/// Performs the factory set.
		/// </summary>
		public void PerformFactorySet()
		{
			// No lock is taken here; the resetter is responsible for its own synchronisation.
			m_factoryResetter.PerformFactorySet();
		}

		/// <summary>
		/// Perform the factory reset.
		/// </summary>
		public void PerformFactoryReset()
		{
			m_factoryResetter.PerformFactoryReset();
		}
		
		#endregion
	}
}
