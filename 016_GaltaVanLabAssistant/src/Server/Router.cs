/*
 * Router builds and runs the lab server process. The constructor calls Init, which loads add-on
 * packages, sets the value-server host id, sets up the configurator and security, and calls
 * InitPorts. InitPorts registers every serial, USB and emulated port handler with the shared
 * PortManager and the configurator, then selects ports from the ServerBase settings. run() starts
 * the sub-servers, blocks standby and polls a flag until stop() sets it, then tears everything
 * down in a fixed order. A negative RS485 port entry switches on emulation: a mock token bus, and
 * for some device sets an emulated accessory box, both sharing cached simulated vessels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Runtime.Remoting;
using System.Security.Principal;
using System.Threading;
using GaltaVan;
using GaltaVan.Util;
using GaltaVan.DataSets;
using static GaltaVan.DataSets.ValueServer;
using GaltaVan.DataSets.Lock;
using GaltaVan.Com.Socket;
using GaltaVan.WinInterop;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.ResultsDb;
using GaltaVan.LabAssistant.Server;
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.LabAssistant.Server.Server;
using GaltaVan.LabAssistant.Server.MockBus;
using GaltaVan.LabAssistant.Paths;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Experiments.Containers;
using GaltaVan.LabAssistant.Experiments.Conducted;
using GaltaVan.LabAssistant.Experiments.Implementations;
using GaltaVan.LabAssistant.Devices.Common;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.PingServer;
using GaltaVan.LabAssistant.Util.DataSets;
using GaltaVan.Diagnostics;


namespace GaltaVan.LabAssistant.Server
{
    public partial class Router
    {
        /// <summary>
        /// One logger shared by every Router instance and used for startup checkpoints, shutdown
        /// steps and swallowed errors.
        /// </summary>
        private static IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(Router));

        /// <summary>
        /// Owns every registered handler and opened port; InitPorts fills it, StartSubServers opens
        /// it and StopSubServers closes it.
        /// </summary>
        private PortManager portManager = new PortManager();
        /// <summary>
        /// Both monitors are created in InitPorts with the same portManager, so the handlers they
        /// are given are handlers from that manager.
        /// </summary>
        private FTDIPortMonitor ftdiPortMonitor;
        private USBPortMonitor usbPortMonitor;

        /// <summary>
        /// Registrations returned by portManager; a field stays null when its PortHandlerManager
        /// source was not set, and later steps test several of them for null before use.
        /// </summary>
        private RegisteredPortHandler regdRS485PortHandler;
        private RegisteredPortHandler regdRS485EmulationHandler;
        private RegisteredPortHandler regdAccBox9600PortHandler;
        private RegisteredPortHandler regdAccBox57600PortHandler;
        private RegisteredPortHandler regdAccBoxAutodetectPortHandler;
        private RegisteredPortHandler regdDigBoxPortHandler;
        private RegisteredPortHandler regdSCPIPortHandler;
        private RegisteredPortHandler regdSCPI2400PortHandler;
        private RegisteredPortHandler regdSCPIAutodetectPortHandler;
        private RegisteredPortHandler regdGrantPrethermostatHandler;
        private RegisteredPortHandler regdHaakePrethermostatHandler;
        private RegisteredPortHandler regdAutodetectPortHandler;
        private RegisteredPortHandler regdCompoWay485PortHandler;
        private RegisteredPortHandler regdPicoADC16PortHandler;
        private RegisteredPortHandler regdUsbPortHandler;


        private InetServerGateway serverGateway;
        private DataSetClientConnector datasetClientConnector;
        /// <summary>
        /// Set at the end of StartSubServers and released in StopSubServers; it can be null if
        /// shutdown runs before registration.
        /// </summary>
        private PingServer.AcquiredResource pingServerReg;
        private Saver saver;
        FactoryResetter m_factoryResetter;

        private SystemMonitor systemMonitor;
        private DebugPipeWriter m_debugPipeWriter;

        /// <summary>
        /// Simulated vessels keyed by device address, created lazily by GetSimulatedVessel so the
        /// mock bus and the mock accessory box get the same vessel for the same key.
        /// </summary>
        private Dictionary<int, Devices.Implementations.Renbenex.Tam3.Calorimeter.ISimulatedVessel> vesselCache = new Dictionary<int, Devices.Implementations.Renbenex.Tam3.Calorimeter.ISimulatedVessel>();

        /// <summary>
        /// Set by stop() and polled by run() every 200 ms; once true, run() leaves its loop and
        /// shuts the sub-servers down.
        /// </summary>
        bool isTerminating = false;

        /// <summary>
        /// All setup runs here, so a constructed Router has its handlers, gateway and services
        /// created but not started; run() starts them.
        /// </summary>
        internal Router(string[] args)
        {
            Init(args);
        }

        /// <summary>
        /// The out flag reports whether any RS485 entry asked for emulation; Init uses it to pick
        /// the server type in the display name.
        /// </summary>
        private void InitPorts(out bool hasEmulator)
        {
            // the serial port monitor
            ftdiPortMonitor = new FTDIPortMonitor(portManager);

            // Given a USB handler further down, but that is only done when
            // PortHandlerManager.UsbPortHandler is set.
            usbPortMonitor = new USBPortMonitor(portManager);

            // register system defined serial port handlers:
            //   register port handler 'RS485'
            regdRS485PortHandler = portManager.AddHandler(null, new RS485PortHandler(), "RS485");
            // The emulation handler keeps this Router so that opening a port can build a mock bus
            // through CreateMockBus.
            regdRS485EmulationHandler = portManager.AddHandler(null, new RS485EmulationHandler(this), "Emulated RS485");


            //   register port handler 'AccBox'
            if (PortHandlerManager.AccBoxPortHandler != null)
            {
                // The same AccBox handler is wrapped twice at fixed speeds, 9600 and 57600, so
                // each speed is a separate registration.
                regdAccBox9600PortHandler = portManager.AddHandler(null, new RS232FixSpeedPortHandler(PortHandlerManager.AccBoxPortHandler, 9600), "AccBox:9600");
                regdAccBox57600PortHandler = portManager.AddHandler(null, new RS232FixSpeedPortHandler(PortHandlerManager.AccBoxPortHandler, 57600), "AccBox:57600");
                // The autodetect entry lists the 57600 registration before the 9600 one.
                regdAccBoxAutodetectPortHandler = portManager.AddMultiProtocolHandler(null, new RegisteredPortHandler[] {regdAccBox57600PortHandler, regdAccBox9600PortHandler}, "AccBox:Autodetect" );
            }
            else
            {
                dbgLogger.Error("AccBoxHandler has not been set");
            }

            //   register port handler 'DigBox'
            if (PortHandlerManager.DigBoxPortHandler != null)
            {
                regdDigBoxPortHandler = portManager.AddHandler(null, PortHandlerManager.DigBoxPortHandler, "DigBox");
            }

            //   register port handler 'SCPI'
            if (PortHandlerManager.SCPIPortHandler != null)
            {
                regdSCPIPortHandler = portManager.AddHandler(null, new RS232FixSpeedPortHandler(PortHandlerManager.SCPIPortHandler, 9600), "SCPI:9600");
                regdSCPI2400PortHandler = portManager.AddHandler(null, new RS232FixSpeedPortHandler(PortHandlerManager.SCPIPortHandler, 2400), "SCPI:2400");
                regdSCPIAutodetectPortHandler = portManager.AddMultiProtocolHandler(null, new RegisteredPortHandler[] {regdSCPIPortHandler, regdSCPI2400PortHandler}, "SCPI:Autodetect");
            }
            else
            {
                dbgLogger.Error("SCPIPortHandler has not been set");
            }

            //   register port handler 'GrantPrethermostat'
            if (PortHandlerManager.GrantPrethermostatPortHandler != null)
            {
                regdGrantPrethermostatHandler = portManager.AddHandler(null, PortHandlerManager.GrantPrethermostatPortHandler, "GrantPrethermostat");
            }

            // register port handler 'Haake Prethermostat'
            if (PortHandlerManager.HaakePrethermostatPortHandler != null)
            {
                regdHaakePrethermostatHandler = portManager.AddHandler(null, PortHandlerManager.HaakePrethermostatPortHandler, "HaakePrethermostat");                
            }

            //   register port handler 'CompoWay 485'
            if (PortHandlerManager.CompoWay485PortHandler != null)
            {
                regdCompoWay485PortHandler = portManager.AddHandler(null, PortHandlerManager.CompoWay485PortHandler, "CompoWay 485 Bus" );
            }

            //   register port handler 'PicoADC16'
            if (PortHandlerManager.PicoADC16PortHandler != null)
            {
                regdPicoADC16PortHandler = portManager.AddHandler(null, PortHandlerManager.PicoADC16PortHandler, "PicoADC16");
            }


            // 'AccBox' and 'SCPI' are the supported protocols for auto-detection purposes

            if ( regdAccBox9600PortHandler != null || regdSCPI2400PortHandler != null )
            {
                // The shared autodetect entry lists both AccBox speeds and then both SCPI speeds;
                // it is created when either family was registered, so entries of the missing
                // family are null here.
                regdAutodetectPortHandler = portManager.AddMultiProtocolHandler(null, new RegisteredPortHandler[] {
                    regdAccBox57600PortHandler,
                    regdAccBox9600PortHandler,
                    regdSCPIPortHandler,
                    regdSCPI2400PortHandler
                }, "Autodetect");
            }


            // register all protocol handles known in the settings

            DeviceAndExperimentServerConfigurator config = DeviceAndExperimentServerConfigurator.Local;

            // The first argument is the protocol name that SelectProtocol_Safe uses below, so a
            // name must match exactly here and there ("RS485", "AccBox", "SCPI" and so on).
            config.RegisterProtocol("RS485", regdRS485PortHandler, "RS485");
            config.RegisterEmulator("RS485", regdRS485EmulationHandler, "RS485");
            config.RegisterProtocol("AccBox", regdAccBoxAutodetectPortHandler, "AccBox");
            config.RegisterProtocol("SCPI", regdSCPIAutodetectPortHandler, "SCPI");
            config.RegisterProtocol("GrantPrethermostat", regdGrantPrethermostatHandler, "Grant Prethermostat");
            config.RegisterProtocol("HaakePrethermostat", regdHaakePrethermostatHandler, "Haake Prethermostat");

            // PicoADC16 is offered as a selectable protocol, under the display name "TAM Air",
            // only when FoolProve is false; its handler is registered with portManager either way.
            if (!LabAssistantSettings.FoolProve)
            {
                config.RegisterProtocol("PicoADC16", regdPicoADC16PortHandler, "TAM Air");
            }

            config.RegisterProtocol("Autodetect", regdAutodetectPortHandler, "Autodetect");

            // check registry for persistent settings
            config.ReadRegistry();


            // if there are keys 'RpcPorts', 'AccBoxPorts', 'ScpiPorts' or 'AutodetectPorts'
            // but not 'RS485', 'AccBox', 'SCPI' or 'Autodetect', then copy the former keys to
            // the latter.
            config.ReadDeprecatedPortSettings("RpcPorts",      "RS485",      true);
            config.ReadDeprecatedPortSettings("AccBoxPorts",   "AccBox",     true);
            config.ReadDeprecatedPortSettings("ScpiPorts",     "SCPI",       true);
            config.ReadDeprecatedPortSettings("AutodetectPorts", "Autodetect", true);


            // mock devices are got into the port list below

            // register the known USB ports for the accessory box at the FTDIPortMonitor instance:
            if (regdAccBoxAutodetectPortHandler != null)
            {
                // An FTDI device reported under this name is handed to the AccBox autodetect
                // registration, so both speeds are tried on it.
                ftdiPortMonitor.RegisterPortHandler("TM Accessory Box", regdAccBoxAutodetectPortHandler);
            }

            // register the known USB ports for the CompoWay 485 bus at the FTDIPortMonitor instance:
            if (regdCompoWay485PortHandler != null)
            {
                // Three device names map to the one CompoWay 485 registration; the names are
                // matched as given, so the two spellings are kept as separate entries.
                ftdiPortMonitor.RegisterPortHandler("USB TO RS-422/485 ADAPTER", regdCompoWay485PortHandler);
                ftdiPortMonitor.RegisterPortHandler("USB to RS-422/485 Adapter", regdCompoWay485PortHandler);
                ftdiPortMonitor.RegisterPortHandler("US232B", regdCompoWay485PortHandler);
            }

            // This is a second AddHandler call with the same source handler and name, and the
            // field now holds the newer registration; the FTDI names above keep the first one.
            if (PortHandlerManager.CompoWay485PortHandler != null)
            {
                regdCompoWay485PortHandler = portManager.AddHandler(null, PortHandlerManager.CompoWay485PortHandler, "CompoWay 485 Bus");
            }

            // register port handlers for all known UsbPortHandlers
            if (PortHandlerManager.UsbPortHandler != null)
            {
                regdUsbPortHandler = portManager.AddHandler(null, PortHandlerManager.UsbPortHandler, "USB Bus");
                // A null result skips the USB monitor registration, so no USB port is then routed
                // to this handler.
                if (regdUsbPortHandler != null)
                {
                    usbPortMonitor.RegisterPortHandler(
                        "USB",
                        regdUsbPortHandler                        
                        );
                }
            }


            // select the port handles specified in the registry

            hasEmulator = false;

            // Each entry is a COM port number; a negative entry does not select a port and instead
            // turns emulation on.
            IntVector rs485Ports = ServerBase.getRS485Ports();
            for (int i = 0; i < rs485Ports.Count; i++)
            {
                int com = rs485Ports[i];

                if (com >= 0)
                {
                    config.SelectProtocol_Safe(com, "RS485");
                }
                else
                {
                    // Every negative entry selects the emulation handler on ComPortHandle 255, so
                    // two negative entries use the same handle number.
                    hasEmulator = true;
                    portManager.SelectHandler_Safe(new ComPortHandle(255), regdRS485EmulationHandler);
                }
            }

            // start emulation if we need to

            if (hasEmulator)
            {
                // Only the 2By6Plus2 and SingleNano device sets also get an emulated accessory
                // box, on the 57600 AccBox registration; the other sets get only the mock bus.
                switch (ServerBase.EmulationDeviceSetConfig)
                {
                    case EmulationDeviceSetConfig._2By6Plus2:
                    case EmulationDeviceSetConfig._SingleNano:
                        portManager.SelectHandler_Safe( 
                            new EmulatedAccBoxPortHandle(this), regdAccBox57600PortHandler );
                        break;
                }
            }

            // AccBox, SCPI, Grant, Haake and autodetect ports go through the configurator by
            // protocol name, which resolves the registration made above.
            IntVector accBoxPorts = ServerBase.getAccBoxPorts();
            for (int i = 0; i < accBoxPorts.Count; i++)
            {
                int com = accBoxPorts[i];

                config.SelectProtocol_Safe(com, "AccBox");                
            }

            // DigBox ports are selected straight on portManager with a ComPortHandle, since
            // "DigBox" is not registered as a protocol with the configurator.
            IntVector digBoxPorts = ServerBase.getDigBoxPorts();
            for (int i = 0; i < digBoxPorts.Count; i++)
            {
                int com = digBoxPorts[i];

                portManager.SelectHandler_Safe(new ComPortHandle(com), regdDigBoxPortHandler);
            }

            IntVector scpiPorts = ServerBase.getSCPIPorts();
            for (int i = 0; i < scpiPorts.Count; i++)
            {
                int com = scpiPorts[i];

                config.SelectProtocol_Safe(com, "SCPI");                
            }

            IntVector grantPrethermostatPorts = ServerBase.getGrantPrethermostatPorts();
            for (int i = 0; i < grantPrethermostatPorts.Count; i++)
            {
                int com = grantPrethermostatPorts[i];

                config.SelectProtocol_Safe(com, "GrantPrethermostat");                
            }

            foreach (int com in ServerBase.HaakePrethermostatPorts)
            {
                config.SelectProtocol_Safe(com, "HaakePrethermostat");
            }

            IntVector autodetectPorts = ServerBase.getAutodetectPorts();
            for (int i = 0; i < autodetectPorts.Count; i++)
            {
                int com = autodetectPorts[i];

                config.SelectProtocol_Safe(com, "Autodetect");
            }
        }        

        /// <summary>
        /// Order matters: add-ons load before their singletons are used, the configurator is
        /// initialized before InitSecurity and InitPorts use it, and the gateway exists before the
        /// connector that takes it.
        /// </summary>
        void Init(string[] args)
        {
            dbgLogger.Info("router checkpoint 9");

            /*
             *  Load add-on packages from well known locations.
             *  Must be done before configuring the singleton variables
             *  in C# classes that reside in add-ons.
             */
            LabAssistantCore.LoadAndInitAddOnPackages( );

            dbgLogger.Info("router checkpoint 10");


            // set IdHost value up in the static singleton in DataSetsModule
            System.Guid systemGuid = RouterSettings.getSystemGuid();
            // The system GUID string becomes the static host id that the data-set value server
            // uses.
            ValueServerManager.IdHost = systemGuid.ToString();

            NativeDebugImplementation.Start();

            dbgLogger.Info("router checkpoint 11");


            m_factoryResetter = new FactoryResetter(this);


            // Must come before any use of DeviceAndExperimentServerConfigurator.Local, which both
            // the security step and InitPorts rely on.
            DeviceAndExperimentServerConfigurator.Init(portManager, m_factoryResetter);

            try
            {
                // A failure to set up security is logged, and startup still continues without it.
                DeviceAndExperimentServerConfigurator.Local.InitSecurity(RouterSettings.ServerAcoId);
            }
            catch (System.Exception ex)
            {
                dbgLogger.Error("Failed to initialize security: " + ex.ToString());
            }


            // Filled by InitPorts and read only to pick "TAM III Emulator" or "TAM III" below.
            bool hasEmulator = false;
            InitPorts(out hasEmulator);


            int gatewayPort;
            // A negative configured port falls back to 27200; for example -1 gives 27200, while
            // 27300 is used as given.
            gatewayPort = (ServerBase.gatewayPort >= 0) ? ServerBase.gatewayPort : 27200;
            // open gateway:
            serverGateway = new GaltaVan.LabAssistant.Server.Server.InetServerGateway(gatewayPort);


            // startup of user defined packages
            LabAssistantCore.StartupAddOnPackages(args);

            dbgLogger.Info("Creating DataSetClientConnector");
            // The connector is built on the gateway just created, and is started in
            // StartSubServers after the gateway opens.
            datasetClientConnector = new DataSetClientConnector(serverGateway);

            dbgLogger.Info("Initializing DeviceAndExperiment service provider");

            DeviceAndExperimentServerServiceProvider.Create();

            // serverType is combined with a {0} placeholder and handed to
            // CreateDefaultDisplayName, so emulation shows in the advertised name.
            string serverType = 
                hasEmulator ? "TAM III Emulator" : "TAM III";

            string displayName =  
                ServiceProvider.CreateDefaultDisplayName(serverType + " - {0}");                
        

            DeviceAndExperimentServerServiceProvider.DisplayName = displayName;
            
            // The Saver keeps this Router; it is also exposed through the Saver property.
            saver = new Saver(this);

            systemMonitor = new SystemMonitor();
            m_debugPipeWriter = new DebugPipeWriter();
        }


        // only starts the subservers, inits are made in the constructor
        void StartSubServers()
        {
            // start all registered device and experiment containers
            ContainerManager.start();

            // open the server gateway:
            dbgLogger.Info("Open serverGateway");
            // Containers are started first so that they exist before the gateway opens and port
            // handlers start to run.
            serverGateway.open(true);

            // open the port manager, it will call all port handlers 
            // registered
            dbgLogger.Info("Open portManager");
            // Opening the port manager opens the ports selected in InitPorts, including the
            // emulated RS485 and AccBox handles.
            portManager.Open();

            // open the serial port monitor
            dbgLogger.Info("Open ftdiPortMonitor");
            ftdiPortMonitor.Open();

            // start the DataSetClientConnector:
            dbgLogger.Info("Starting datasetClientConnector");
            datasetClientConnector.start();

            saver.start();

            systemMonitor.Start();

            m_debugPipeWriter.Start();

            // Device and Experiment
            dbgLogger.Info("Starting DeviceAndExperiment service provider");

            // The service provider starts only after ports, connector and saver run, and
            // interrupted experiments load only after it has started.
            DeviceAndExperimentServerServiceProvider.Start();


            // Load interrupted experiments
            dbgLogger.Info("Loading interrupted experiments");

            ExperimentManager.LoadInterruptedExperiments();


            // no error checking since the Watchdog registry values for TAM Air (which 
            // is the one who uses the DisableWatchdog value) are not in the registry at all
            // for other products.
            dbgLogger.Info("Checking disable watchdog");

            // The current system control can be null, in which case only
            // ServerBase.DisableWatchdog decides.
            WatchDog.SystemControl systemControl = WatchDog.SystemControl.Current;
            bool disableWatchdog = false;
            if (systemControl != null)
            {
                disableWatchdog = systemControl.GetDisableWatchdog();
            }


            // disable the watchdog?
            Devices.Implementations.Renbenex.Tam3.Thermostat.ThermostatWatchdog.DisableWatchdog =
                (ServerBase.DisableWatchdog ? true : disableWatchdog);


            dbgLogger.Info("Registering to ping server");
            // Registration with the ping server is the last start step, so other servers see this
            // one only after everything else is up.
            pingServerReg = 
                PingServer.PingServer.PersistentlyRegisterServiceProvider(ServerBase.RemotingPort);

            dbgLogger.Info("Router .ctor end");
        }

        /// <summary>
        /// Teardown runs roughly in reverse of startup; the existing comments mark the orders the
        /// later calls depend on.
        /// </summary>
        void StopSubServers()
        {
            m_debugPipeWriter.Stop();
            systemMonitor.Stop();

            // let other tams know
            try
            {
                // Any exception from releasing the ping registration is swallowed, so the
                // remaining shutdown steps still run.
                if (pingServerReg != null)
                {
                    pingServerReg.Release();
                }
            }
            catch (Exception)
            {
            }

            // stop the saver
            saver.stop();

            // stop the dataset client connector
            datasetClientConnector.shutDown();

            // turn off scanning of the serial ports
            ftdiPortMonitor.Close();

            // first close all known ports (this causes the serial connection handler threads to finish)
            portManager.Close();

            // then stop the worker threads of the mock remote devices
            MockRemoteDevice.StopAll();

            // Add-on packages are shut down after ports and mock devices have stopped but before
            // the containers.
            LabAssistantCore.ShutDownAddOnPackages();

            // the container manager needs to be stopped before the remote devices are shut down
            ContainerManager.stop();

            // shut down all remote devices properly while the audit results can still be recorded.
            ServerDeviceManager.ShutDownDevices();

            NativeDebugImplementation.Stop();

            // close the gateway:
            dbgLogger.Info("serverGateway.open( false )");
            // open(false) closes the gateway that StartSubServers opened with open(true).
            serverGateway.open(false);

            dbgLogger.Info("resultsFileManager.stop");

            dbgLogger.Info("RemoveDeviceManager.shutdown");
            RemoteDeviceManager.shutdown();

            // From here on, process-wide static services are shut down, each once, as the last
            // steps.
            GaltaVan.LabAssistant.Util.HugeHistory.SectoredFileSystemManager.Shutdown();

            ClientWriteTokenManager.killProcess();
            ThreadLinkSocket.killProcess();
            BottomFemaleSocket.KillProcess();
            ValueClient.killProcess();
            ValueServerManager.KillProcess();
            GroupLogger.Shutdown();
        }

        /// <summary>
        /// Gives nested and internal code access to the Saver built in Init.
        /// </summary>
        internal Saver Saver
        {
            get { return saver; }
        }




        /// <summary>
        /// Lazy lookup: the first call for a key creates a mock reaction vessel and every later
        /// call returns that same instance; key 250 is used by both the SingleNano calorimeter and
        /// the mock pump.
        /// </summary>
        private Devices.Implementations.Renbenex.Tam3.Calorimeter.ISimulatedVessel GetSimulatedVessel(int key)
        {
 
            Devices.Implementations.Renbenex.Tam3.Calorimeter.ISimulatedVessel vessel;
            // Holding the lock around the check and the insert keeps two callers from creating two
            // vessels for one key.
            lock (vesselCache)
            {
                if (!vesselCache.ContainsKey(key))
                {
                    var v = new Devices.Implementations.Renbenex.Tam3.Calorimeter.MockFullReactionVessel(10.000000000000002);
                    vesselCache[key] = v;
                }
                vessel = vesselCache[key];
            }
            return vessel;
        }

        /// <summary>
        /// Builds a new bus emulator each time it is called, with a thermostat at address 601 plus
        /// the calorimeters of the configured device set.
        /// </summary>
        private GaltaVan.LabAssistant.Server.MockBus.BusEmulator CreateMockBus()
        {
            BusEmulator emulator = new BusEmulator();

            EmulationDeviceSetConfig config = ServerBase.EmulationDeviceSetConfig;

            // The temperature source is on address 119, 120, 121, ..
            int temperatureSourceOffset = 118 + (int)config;
            TokenBus clientBus = emulator.createClient(601);
            Devices.Implementations.Renbenex.Tam3.Thermostat.MockThermostat thermostat =
             new Devices.Implementations.Renbenex.Tam3.Thermostat.MockThermostat( clientBus, 601, temperatureSourceOffset );
            emulator.AddRemoteDevice(thermostat);
            thermostat.start();

            // One noise source, built on the thermostat, is shared by all multi-calorimeters
            // created below.
            Devices.Implementations.SimulatedTemperatureSource temperatureSource = new Devices.Implementations.Renbenex.Tam4.MultiCal.NoisedTemperatureSource(thermostat, 0.001, 12 * 60 * 60);

            switch (config)
            {
                case EmulationDeviceSetConfig._48Channel:
                    {
                        // Creates four multi-calorimeters at addresses 610 to 613, passing index 0
                        // to 3 and the same 6010 to each.
                        for (int i = 0; i < 4; ++i)
                        {
                            Devices.Implementations.Renbenex.Tam4.MultiCal.MockMultiCalorimeter.createCalorimeter(emulator, 610 + i, 6010, i, 12, temperatureSource);
                        }
                    }
                    break;
                case EmulationDeviceSetConfig._2By6Plus2:
                    {
                        // The two single calorimeters use the thermostat directly, while the twin
                        // calorimeter at 604 uses the noised temperature source.
                        Devices.Implementations.Renbenex.Tam4.Calorimeter.MockCalorimeter.createCalorimeter(emulator, 600, 6000, thermostat);
                        Devices.Implementations.Renbenex.Tam4.Calorimeter.MockCalorimeter.createCalorimeter(emulator, 602, 8010, thermostat);
                        Devices.Implementations.Renbenex.Tam4.MultiCal.MockMultiCalorimeter.createTwinCalorimeter(emulator, 604, 6004, 6005, temperatureSource);
                    }
                    break;
                case EmulationDeviceSetConfig._SingleNano:
                    {
                        // The SingleNano calorimeter at 250 gets the cached vessel for key 250 as
                        // its heat producer, shared with the mock pump built in CreateMockAccBox.
                        Devices.Implementations.Renbenex.Tam4.Calorimeter.MockCalorimeter cal = Devices.Implementations.Renbenex.Tam4.Calorimeter.MockCalorimeter.createCalorimeter(emulator, 250, 250, thermostat);
                        // attach a mock vessel
                        Devices.Implementations.Renbenex.Tam3.Calorimeter.ISimulatedVessel vessel = GetSimulatedVessel(250);
                        cal.SimulatedHeatProducer = vessel;
                    }
                    break;

                // This set has only the thermostat added above.
                case EmulationDeviceSetConfig._LoneThermostat:
                    break;
            }


            return emulator; 
        }

        /// <summary>
        /// Each call creates a new accessory box emulator with one mock pump, tied to the cached
        /// vessel 250 so that pump and calorimeter act on the same vessel.
        /// </summary>
        private Devices.Implementations.Renbenex.Accessories.AccBoxEmulator CreateMockAccBox()
        {
            Devices.Implementations.Renbenex.Accessories.AccBoxEmulator mockAccBox =
                new Devices.Implementations.Renbenex.Accessories.AccBoxEmulator();

            // Vessel for the pump - calorimeter pair with address 250
            Devices.Implementations.Renbenex.Tam3.Calorimeter.ISimulatedVessel vessel =
                GetSimulatedVessel(250);

            Devices.Implementations.Renbenex.Accessories.LundPump.MockLundPump.CreatePump(mockAccBox,
                                                                                               205,   // Pump address (N.B. pump's temperature is determined by pairs parent thermostat
                                                                                               5,      // MCU parent address
                                                                                               vessel);

   
            return mockAccBox;
        }


        /// <summary>
        /// Called from run() on the thread that then loops until shutdown, so the execution state
        /// set here holds while that thread runs.
        /// </summary>
        private void BlockStandby()
        {
            // Do not allow server computer to suspend or hibernate while running sub servers
            try
            {
                // ES_CONTINUOUS keeps the flag in force after the call, and ES_SYSTEM_REQUIRED
                // stops the system from going idle into sleep.
                Kernel.SetThreadExecutionState(Kernel.EXECUTION_STATE.ES_CONTINUOUS |
                    Kernel.EXECUTION_STATE.ES_SYSTEM_REQUIRED);
            }
            catch (Exception ex)
            {
                // Failure only logs a warning; the server keeps running without the standby block.
                dbgLogger.Warn("Failed to set thread execution state to Continuous|SystemRequired", ex);
            }
        }

        // should never return.  - only returns when the server is dying via stop()
        internal void run()
        {
            // Sub-servers are started here, not in the constructor, so a Router can be built
            // before anything opens.
            StartSubServers();
            BlockStandby();

            try
            {
                // Polls every 200 ms, so after stop() the shutdown starts within about one poll
                // interval.
                while (!isTerminating)
                {
                    Thread.Sleep(200);
                }
            }
            catch (ThreadInterruptedException)
            {
            }

            dbgLogger.Info("Router.run shutting down");
            StopSubServers();
            dbgLogger.Info("Router.run done");
        }

        /// <summary>
        /// Only sets flags and logs; shutdown itself runs on the thread inside run().
        /// </summary>
        internal void stop()
        {
            isTerminating = true;
            // Also publishes the terminating state through the router status service.
            RouterStatusServiceImpl.IsTerminating_Internal = true;
            dbgLogger.Info("Shutting down");
        }

        /// <summary>
        /// Opens a real RS485 session on the COM number taken from the handle.
        /// </summary>
        private class RS485PortHandler : IRS232PortHandler
        {
            public IHandledRS232PortSession OpenPort(IPortHandle portHandle)
            {
                // Any handle that is not a ComPortHandle is rejected with an IOException.
                if (!(portHandle is GaltaVan.LabAssistant.Server.Device.ComPortHandle))
                {
                    throw new IOException("Unknown type of PortHandle");
                }
                int comPort = ((GaltaVan.LabAssistant.Server.Device.ComPortHandle)portHandle).ComPort;
                return new RS485PortSession(comPort);
            }

        }

        /// <summary>
        /// Ignores the handle it is given and builds a fresh mock bus for each opened port.
        /// </summary>
        private class RS485EmulationHandler : IRS232PortHandler
        {
            Router owner;
            
            internal RS485EmulationHandler(Router owner)
            {
                this.owner = owner;
            }

            public IHandledRS232PortSession OpenPort(IPortHandle portHandle)
            {
                // Each open creates a new emulator; only the vessels in vesselCache are shared
                // between openings.
                GaltaVan.LabAssistant.Server.MockBus.BusEmulator emulator = owner.CreateMockBus();
                return new RS485EmulatorSession(emulator);
            }

        }


        /// <summary>
        /// Port handle for the emulated accessory box; it is selected in InitPorts for the
        /// 2By6Plus2 and SingleNano device sets.
        /// </summary>
        private class EmulatedAccBoxPortHandle : IEmulatedBinaryPortHandle
        {
            readonly Router m_owner;

            internal EmulatedAccBoxPortHandle( Router owner )
            {
                m_owner = owner;
            }

            public GaltaVan.Com.Socket.ReceiverSocket CreateSocket()
            {
                Devices.Implementations.Renbenex.Accessories.AccBoxEmulator mockAccBox =
                    m_owner.CreateMockAccBox();
                // The emulator is opened before its socket is returned, so the caller gets a
                // socket that is already live.
                mockAccBox.Open();
                return mockAccBox.EmulatedSerialPortSocket;
            }
        }


        /// <summary>
        /// Holds its owning Router; no other member is shown.
        /// </summary>
        class USBPortHandle : IUSBPortHandle
        {
            private Router _owner;

            internal USBPortHandle(Router owner)
            {
                _owner = owner;
            }

        }
    }
}
