using System;
using System.IO;
using System.Reflection;
using System.Threading;
using NUnit.Framework;
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.Documents;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Experiments.Controllers;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Server;
using GaltaVan.LabAssistant.Server.Server;
using GaltaVan.LabAssistant.Analysis.TableAlgebra;
using GaltaVan.Tests.Tam3;

namespace GaltaVan.Tests.Experiments
{
	/// <summary>
	/// An experiment on the server's instruments: the server (an application domain of its own,
	/// started as the router starts it, on ports of the test's own at 127.0.0.1) serves the emulated
	/// TAM3 calorimeter 6000; a generic experiment made there with the calorimeter runs, collects the
	/// calorimeter's heat flow, ends, and the server writes its results file.
	/// </summary>
	public class ServerExperimentTests
	{
		private const string CalorimeterId = "6000";
		private AppDomain server;
		// The server's objects live in its domain, as in its process.
		private static Tam3Emulation emulation;
		private static InetServerGateway gateway;
		private static DataSetClientConnector dataSetConnector;

		[Test]
		public void AnExperimentOnTheServersCalorimeterCollectsItsHeatFlowAndWritesItsResultsFile()
		{
			string folder = Path.Combine(Path.GetTempPath(), "experiment-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			try
			{
				RunOnServer("ExperimentServer", folder, RunExperiment);
				string[] results = Directory.GetFiles(folder);
				Assert.AreEqual(1, results.Length, "the server wrote no results file");
				Assert.Greater(new FileInfo(results[0]).Length, 0);
			}
			finally
			{
				// The domain stays loaded, as the TAM3 tests' does: Mono's unload aborts its timers'
				// thread and can take the test host down with it.
				Directory.Delete(folder, true);
			}
		}

		[Test]
		public void AWizardWaitingForItsStartPlotsItsCalorimetersHistory()
		{
			RunOnServer("WaitingWizardServer", Path.GetTempPath(), WaitForStart);
		}

		/// <summary>The job in a server started in a domain of its own, on free ports, its pending
		/// results in the folder; the server is stopped after it.</summary>
		private void RunOnServer(string name, string folder, CrossAppDomainDelegate job)
		{
			server = CreateDomain(name);
			server.SetData("port", Stubs.GenuineChannelsTests.FreePort());
			server.SetData("socketsPort", Stubs.GenuineChannelsTests.FreePort());
			server.SetData("folder", folder);
			server.SetData("serverId", Guid.NewGuid().ToString());
			server.DoCallBack(StartServer);
			try
			{
				server.DoCallBack(job);
			}
			finally
			{
				server.DoCallBack(StopServer);
			}
		}

		private static AppDomain CreateDomain(string name)
		{
			return AppDomain.CreateDomain(name, null, AppDomain.CurrentDomain.SetupInformation);
		}

		private static object Data(string name)
		{
			return AppDomain.CurrentDomain.GetData(name);
		}

		/// <summary>
		/// As the server's start does (ServerBase.startRouter, Router), on the test's ports: the
		/// remoting channel, the value types, the binary sockets, the local connection info and the
		/// service provider; its pending results folder is the test's.
		/// </summary>
		private static void StartServer()
		{
			int port = (int)Data("port");
			// The server's values carry its id as their host, as the router sets it.
			ValueServerManager.IdHost = new ServerId((string)Data("serverId")).ToString();
			LabAssistantCore.Init(ApplicationType.Server);
			LabAssistantCore.InitRemotingServer(port);
			LabAssistantCore.InitRemotingClient();
			// The folders are read once, then the pending results folder is the test's.
			string pending = LabAssistantSettings.PendingDownloadResultsFolder;
			typeof(LabAssistantSettings).GetField("pendingDownloadResultsFolder", BindingFlags.Static | BindingFlags.NonPublic)
				.SetValue(null, (string)Data("folder"));
			emulation = new Tam3Emulation();
			LabAssistantCommonAddOn.Initialize();
			PolynomialBaselineDefinition.registerType();
			TableSectionsValue.registerType();
			DeviceRootValue.RegisterType();
			TableCalculator.RegisterFunctions();
			// The gateway of the binary sockets, which serves the clients' data set stream.
			BinarySocketsProvider.Init((int)Data("socketsPort"));
			gateway = new InetServerGateway((int)Data("socketsPort"));
			dataSetConnector = new DataSetClientConnector(gateway);
			DeviceManager.Local.InitSecurity(RouterSettings.ServerAcoId);
			ExperimentManager.Local.InitSecurity();
			TableAlgebraImplRegistrator.RegisterAlgebraImplementations();
			ServerConnectionInfo.InitLocalServerConnectionInfo(
				new TcpServerConnectionInfo("Experiment server", new ServerId((string)Data("serverId")), "127.0.0.1", port));
			DeviceAndExperimentServerServiceProvider.Create();
			gateway.open(true);
			dataSetConnector.start();
			DeviceAndExperimentServerServiceProvider.Start();

			MockCalorimeter.createCalorimeter(emulation.Emulator, 600, 6000, emulation.Thermostat);
			emulation.Start();
			Assert.IsNotNull(Tam3Emulation.WaitForDevice<CalorimeterServerDevice>(d => d.IdDevice == CalorimeterId),
				"the calorimeter product made no device for the emulated calorimeter");
		}

		private static void StopServer()
		{
			dataSetConnector.shutDown();
			gateway.open(false);
			emulation.Dispose();
			LabAssistantCore.CleanupRemotingClient();
		}

		/// <summary>The calorimeter's interface, as the client's device list makes it.</summary>
		private static DeviceInterface CalorimeterInterface()
		{
			ServerConnection connection = ServerConnector.Connect(ServerConnectionInfo.Local, ExperimentManager.WantedServices);
			// The device manager's entry is first a placeholder, as the client lists a device that
			// still connects; the interface is made once the calorimeter's device stands in it.
			DeviceInterface calorimeterInterface = null;
			for (int i = 0; i < 60 && calorimeterInterface == null; i++)
			{
				if (i > 0)
					Thread.Sleep(500);
				Device calorimeter = DeviceManager.Local.GetDeviceWithId(CalorimeterId);
				if (calorimeter != null)
					calorimeterInterface = DeviceInterfaceManager.CreateDeviceInterface(connection, calorimeter,
						IdPrimaryDeviceInterface.Id, "calorimeter", new DeviceCapabilityId[0], DeviceInterfaceLockType.Read);
			}
			Assert.IsNotNull(calorimeterInterface, "no calorimeter interface");
			return calorimeterInterface;
		}

		/// <summary>
		/// A calorimetric wizard with the calorimeter, initialised and not yet started (its initial
		/// baseline wait): its client cache hands the wait page's plot the calorimeter's history,
		/// as the experiment's own signal table collects from the start on.
		/// </summary>
		private static void WaitForStart()
		{
			DeviceInterface calorimeterInterface = CalorimeterInterface();
			AmpouleWizard wizard = (AmpouleWizard)ExperimentControllerFactory.CreateController(typeof(AmpouleWizard), null, null, false, false);
			Experiment experiment = wizard.Experiment;
			// As the calorimeter page adds the chosen calorimeter, in the experiment's context.
			using (SessionTracker.BeginSession(experiment.SessionId, SecurityContextIds.Experiment))
				experiment.AddDeviceInterface(calorimeterInterface, false, false, DeviceInterfaceLockType.Read, "calorimeter");
			experiment.GoStateInitialised();
			TableValue history = (TableValue)calorimeterInterface.getHistory("signal");
			for (int i = 0; i < 60 && history.getHeight() < 3; i++)
				Thread.Sleep(500);

			ExperimentControllerClientManager.RegisterController(typeof(AmpouleWizardInfo));
			IShowSignalsProvider cache = (IShowSignalsProvider)ExperimentControllerClientManager.GetClientCache(wizard);
			Assert.AreEqual(ExperimentState.Initialised, ((ExperimentControllerClientCache)cache).ExperimentState);
			Assert.GreaterOrEqual(cache.GetSignalTables()[0].getHeight(), 3, "the wait page's plot has no rows");
		}

		/// <summary>
		/// The experiment as the server runs it: made by its controller, the calorimeter added
		/// through the controller's device adder (as the client's experiment window adds devices),
		/// its results file chosen, started; the calorimeter's histories are collected into its
		/// results until it is ended, and its results document is written.
		/// </summary>
		private static void RunExperiment()
		{
			DeviceInterface calorimeterInterface = CalorimeterInterface();

			ExperimentController controller = ExperimentControllerFactory.CreateController(typeof(SingleResultsGenericExperimentController), null, null, false, false);
			Experiment experiment = controller.Experiment;
			AdditionalDevicesData added = new AdditionalDevicesData();
			added.DeviceInterfaceRecreationDatas = new ValueMarshaller[] { new ValueMarshaller(DeviceInterfaceManager.getRecreationData(calorimeterInterface)) };
			added.WantedLock = DeviceInterfaceLockType.Read;
			DeviceInterfaceAdder adder = controller.GetDeviceInterfaceAdder();
			ManualResetEvent addDone = new ManualResetEvent(false);
			bool addFailed = false;
			adder.AddDevicesFinished.Add(delegate { addDone.Set(); });
			adder.AddDevicesFailed.Add(delegate { addFailed = true; addDone.Set(); });
			adder.BeginAddAdditionalDevices(added);
			Assert.IsTrue(addDone.WaitOne(60000) && !addFailed, "the calorimeter was not added to the experiment");
			Assert.AreEqual(1, experiment.GetDeviceInterfaceEntries().Length);

			experiment.SetFile(new DiskFile("Calorimeter run.lad"), Guid.Empty, "test", true);
			experiment.StartExperiment();
			Assert.AreEqual(ExperimentState.Running, experiment.ExperimentState);
			// The calorimeter's heat flow history is collected into the experiment's data series.
			TableValue signal = null;
			for (int i = 0; i < 60 && (signal == null || signal.getHeight() < 3); i++)
			{
				Thread.Sleep(500);
				signal = experiment.ResultsData.getValueWeak("dataSeries.signal" + CalorimeterId) as TableValue;
			}
			Assert.IsNotNull(signal, "the experiment holds no history of the calorimeter");
			Assert.GreaterOrEqual(signal.getHeight(), 3, "the calorimeter's samples were not collected");
			experiment.EndExperiment(false);
			Assert.AreEqual(ExperimentState.Ended, experiment.ExperimentState);
			// As the calorimetric wizards do at their end: the results document, in the server's
			// folder of results that wait for their client.
			experiment.CreateResultsDocument(false);
		}

	}
}
