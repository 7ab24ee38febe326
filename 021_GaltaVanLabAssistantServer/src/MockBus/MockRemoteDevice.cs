/*
 * Simulates a remote device at a given address on a TokenBus. The constructor builds an
 * RS485Client and a RouterConnector, and hands the connector a ServerCreator whose connect and
 * disconnect open or close an RPC server of the configured type. start starts both, adds the
 * device to a static list and queues RunStart on a pool thread. RunStart runs the initialize hook,
 * then creates an idle timer on the shared scheduler whose handler calls idle. stop waits for that
 * setup before disabling the timer and stopping the connector and client.
 */
namespace GaltaVan.LabAssistant.Server.MockBus
{
	using System;
	using System.Collections.Generic;
	using System.Threading;
	using GaltaVan.LabAssistant;
	using GaltaVan.LabAssistant.Exec;
	using GaltaVan.Com;
	using GaltaVan.Com.Socket;
	using GaltaVan.Util;
	using GaltaVan.LabAssistant.Server.Server;
	using GaltaVan.LabAssistant.Devices.Com.Rpc;

	// *********************************************************************
	#region MockRemoteDevice class
	public class MockRemoteDevice
	{
		#region Fields
		protected bool _shouldTerminate = false;
		protected EventSemaphore _eventInitialized = new EventSemaphore();
		private volatile bool _started = false;

		/// <summary>
		/// Shared by every device: the absolute time seen by the last GetSimulatedTime call (null
		/// before the first call) and the simulated time accumulated so far.
		/// </summary>
		static Double? s_absTimeLastSimTime = null;
		static Double s_timeLastSimTime = 0.0;

		static readonly Object s_staticSyncRoot = new Object();
		private Type _typeRPCServer;
		private ServerCreator _mockDeviceInterface;
		private RS485Client _rs485Client;
		private RouterConnector _routerConnector;

		/// <summary>
		/// Read by RunStart after initialize returns; a later change does not alter the timer
		/// already created.
		/// </summary>
		private TimeSpan _idleInterval = TimeSpan.FromMilliseconds(100);
		private static TimerScheduler _scheduler = new TimerScheduler();
		private ScheduledTimer _idleTimer;

		private RPCServer _rpcServer;

		private static List<MockRemoteDevice> s_mockDevices = new List<MockRemoteDevice>();
		#endregion Fields
		#region Constructors

		public MockRemoteDevice(
			TokenBus bus,
			int ourAddress,
			Type typeRPCServer,
			ExtensiveRPCInfo deviceRPCInfo
		)
		{
			_typeRPCServer = typeRPCServer;
			_mockDeviceInterface = new ServerCreator(this);

			_rs485Client = new RS485Client( bus, ourAddress );

			_routerConnector = new RouterConnector(
				bus,
				ourAddress,
				_mockDeviceInterface,
				deviceRPCInfo
			);

		}

		#endregion Constructors
		#region Properties

		protected TimeSpan IdleInterval
		{
			get { return _idleInterval; }
			set { _idleInterval = value; }
		}

		#endregion Properties
		#region Methods

		/// <summary>
		/// Simulated time advances by the real elapsed time, capped at 100.0 per call. If the
		/// previous call was at 10.0 and this one is at 350.0, it advances by 100.0, not 340.0. The
		/// first call sees a zero delta and returns the current absolute time.
		/// </summary>
		protected static SimTime GetSimulatedTime()
		{
			lock (s_staticSyncRoot)
			{
				Double currAbsTime = AbsTime.GetDoubleAbsoluteTime();
				if (s_absTimeLastSimTime == null)
				{
					s_absTimeLastSimTime = currAbsTime;
					s_timeLastSimTime = currAbsTime;
				}

				Double deltaT = currAbsTime - s_absTimeLastSimTime.Value;
				if (deltaT > 100.0)
					deltaT = 100.0;

				s_absTimeLastSimTime = currAbsTime;
				s_timeLastSimTime += deltaT;

				return new SimTime( s_timeLastSimTime );
			}
		}

		protected virtual void initialize()
		{
		}

		protected virtual void idle()
		{
		}

		void idleTimer_Work(object sender, EventArgs e)
		{
			idle();
		}

		void RunStart(Object state)
		{
			try
			{
				initialize();

				_idleTimer = new ScheduledTimer(_scheduler,
					new EventHandler( this.idleTimer_Work), (int) _idleInterval.TotalMilliseconds);
				_idleTimer.Enabled = true;
			}
			finally
			{
				// Set in finally so that stop, which waits on this event, is released even if
				// initialize throws.
				_eventInitialized.SetLasting();
			}
		}

		public virtual void start()
		{
			_rs485Client.start();
			_routerConnector.start();

			// Set before RunStart is queued, so any stop from here on waits for its setup to
			// finish.
			_started = true;
			ThreadPoolEx.QueueUserWorkItem( new WaitCallback(  RunStart ) );

			lock (s_mockDevices)
			{
				s_mockDevices.Add( this );
			}
		}

		/// <summary>
		/// Blocks until RunStart has completed, if started, so the idle timer, when created, is disabled.
		/// Devices are never removed from s_mockDevices.
		/// </summary>
		public virtual void stop()
		{
			_shouldTerminate = true;
			if (_started)
				_eventInitialized.await();

			if (_idleTimer != null)
				_idleTimer.Enabled = false;

			_routerConnector.stop();
			_rs485Client.stop();
		}

		public static void StopAll()
		{
			foreach( MockRemoteDevice device in s_mockDevices.ToArray() )
				device.stop();
		}


		/// <summary>
		/// The RPC server type needs a public constructor taking (MockRemoteDevice,
		/// ReceiverSocket). A missing constructor, a failed cast or a failing open is passed to
		/// Unexpected.exception rather than thrown to the caller of connect.
		/// </summary>
		protected virtual void createRPCServer( ReceiverSocket receiver )
		{
			try 
			{
				Type[] ctorParamTypes = {typeof(MockRemoteDevice), typeof(ReceiverSocket)};
				System.Reflection.ConstructorInfo ctor = _typeRPCServer.GetConstructor( ctorParamTypes );

				if (ctor == null)
 					throw new Exception( "No approriate constructor" );

				Object[] ctorParams = { this, receiver };
				Object res = ctor.Invoke(ctorParams);

				_rpcServer = (RPCServer) res;
				_rpcServer.open();
			}
			catch (Exception e)
			{
				Unexpected.exception( e );
			}
		}
              
		protected virtual void disconnectRPCServer()
		{
			// Clearing the field makes a repeated disconnect do nothing.
			if (_rpcServer != null)
			{
				_rpcServer.close();
				_rpcServer = null;
			}
		}
		#endregion Methods

		#region Subclasses

		// *********************************************************************
		#region ServerCreator class
		class ServerCreator : MockDeviceInterface
		{
			MockRemoteDevice _owner;

			internal ServerCreator( MockRemoteDevice owner )
			{
				this._owner = owner;
			}

			public void connect( ReceiverSocket receiver )
			{
				_owner.createRPCServer( receiver );
			}

			public void disconnect()
			{
				_owner.disconnectRPCServer();
			}

		}
		#endregion ServerCreator class
		#endregion Subclasses

	}
	#endregion MockRemoteDevice class

	// *********************************************************************
	public struct SimTime
	{
		public Double Value;

		public SimTime( Double value )
		{
			this.Value = value;
		}
	}
}
