extern alias tam3client;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using NUnit.Framework;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Common;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.Configurator;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal.Configurator;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter;
using MultiCalorimeterDevice = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.MultiCalorimeterDevice;
using MultiCalorimeterControlForm = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.MultiCalorimeterControlForm;
using MultiCalControl = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.MultiCalControl;
using MultiCalorimeterPlotSettings = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.MultiCalorimeterPlotSettings;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal;
using GaltaVan.LabAssistant.Server.Device;

namespace GaltaVan.Tests.Tam3
{
	/// <summary>
	/// The TAM3 instruments as the server's emulation sets them up, on one emulated bus as the
	/// server runs them: the emulated thermostat, and the emulated calorimeter at address 600
	/// (device 6000) in its bath. The TAM3 add-on's products make their server devices; the
	/// thermostat's bath supervisor regulates the bath to the target temperature it is given, and
	/// the calorimeter's supervisor follows the channel's heat flow signal. The client side runs
	/// in the same process: the TAM3 client add-on registers the instruments' windows (their
	/// tabs), the client's thermostat device sets the temperature, and the calorimeter's pressure
	/// calibration wizard sets the server's pressure sensor calibration.
	/// </summary>
	public class EmulationTests
	{
		// The emulation, the server and the client run in an application domain of their own, as
		// they would in their processes, with a registry and a data folder of their own: no other
		// test's devices, registrations, settings or device files meet them. The domain stays
		// loaded: Mono's unload aborts its timers' thread and can take the test host down with it.
		private AppDomain domain;
		private string folder;
		private static Tam3Emulation emulation;

		[OneTimeSetUp]
		public void StartEmulation()
		{
			folder = Path.Combine(Path.GetTempPath(), "tam3-" + Guid.NewGuid().ToString("N"));
			domain = GaltaVan.Tests.Server.PrivateRegistry.CreateDomain("Tam3", folder);
			domain.SetData("folder", folder);
			domain.DoCallBack(Start);
		}

		[OneTimeTearDown]
		public void StopEmulation()
		{
			domain.DoCallBack(Stop);
			Directory.Delete(folder, true);
		}

		private static void Start()
		{
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\GaltaVan\LabAssistant\Folders"))
				foreach (string name in new[] { "CommonApplicationData", "InternalApplicationData" })
					key.SetValue(name, AppDomain.CurrentDomain.GetData("folder"));
			// The emulation's multi-calorimeter configuration: the 48-channel unit 6010 is one device.
			string router = Path.Combine((string)AppDomain.CurrentDomain.GetData("folder"), "Router");
			Directory.CreateDirectory(router);
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../Application data/Emulation/MiniCalConfig.dat"), Path.Combine(router, "MiniCalConfig.dat"));
			emulation = new Tam3Emulation();
			MockCalorimeter.createCalorimeter(emulation.Emulator, 600, 6000, emulation.Thermostat);
			// The emulated multi-calorimeters are served by the TAM4 add-on's product.
			RemoteDeviceManager.addSubscriber(new GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal.MultiCalorimeterServerProduct());
			for (int i = 0; i < 4; i++)
				MockMultiCalorimeter.createCalorimeter(emulation.Emulator, 610 + i, 6010, i, 12, emulation.Thermostat);
			emulation.Start();
			// The client makes its plot commands at start, then loads its add-ons.
			GaltaVan.LabAssistant.UI.Plots.PlotCalculationsManager.InitCommands();
			tam3client::LabAssistantClientAddOn.Initialize();
		}

		private static void Stop()
		{
			emulation.Dispose();
		}

		[Test]
		public void TheClientShowsTheThermostatAndSetsATemperatureThatTheBathReaches()
		{
			domain.DoCallBack(TheClientShowsTheThermostatAndSetsATemperatureThatTheBathReachesRun);
		}

		private static void TheClientShowsTheThermostatAndSetsATemperatureThatTheBathReachesRun()
		{
			ThermostatServerDevice server = Tam3Emulation.WaitForDevice<ThermostatServerDevice>(d => true);
			Assert.IsNotNull(server, "the thermostat product made no device for the emulated thermostat");
			Assert.AreEqual(Tam3Emulation.TemperatureSourceId.ToString(), server.IdDevice);
			TAM3ThermostatDevice thermostat = DeviceManager.Local.GetDevices().OfType<TAM3ThermostatDevice>().FirstOrDefault();
			Assert.IsNotNull(thermostat, "the client sees no TAM3 thermostat");

			using (DeviceForm form = DeviceUIManager.CreateDeviceControlForm(DeviceCacheManager.GetDeviceCache(thermostat)))
				Assert.IsInstanceOf<TAM3ThermostatControlForm>(form.Controls.Cast<object>().Single(), "the thermostat's tab holds no TAM3 thermostat window");

			Func<double> bath = () => thermostat.GetCurrentTemperatureValue().Get().ToNullable() ?? double.NaN;
			double temperature = Tam3Emulation.WaitFor(bath, t => !double.IsNaN(t), 30);
			double target = Math.Round(temperature, 2) + 0.03;
			thermostat.SetTemperature(target, false, null);

			temperature = Tam3Emulation.WaitFor(bath, t => Math.Abs(t - target) < 0.005, 180);
			Assert.AreEqual(target, temperature, 0.005, "the bath did not reach its new target");
		}

		[Test]
		public void TheEmulatedCalorimeterChannelsSignalIsRead()
		{
			domain.DoCallBack(TheEmulatedCalorimeterChannelsSignalIsReadRun);
		}

		private static void TheEmulatedCalorimeterChannelsSignalIsReadRun()
		{
			CalorimeterServerDevice calorimeter = Tam3Emulation.WaitForDevice<CalorimeterServerDevice>(d => d.IdDevice == "6000");
			Assert.IsNotNull(calorimeter, "the calorimeter product made no device for the emulated calorimeter");

			double signal = Tam3Emulation.WaitFor(() => calorimeter.currentSignalValue.Get().ToNullable() ?? double.NaN, s => !double.IsNaN(s), 120);
			Assert.IsFalse(double.IsNaN(signal), "no heat flow signal was read from the channel");
			Assert.Less(Math.Abs(signal), 1e-3, "an empty channel's heat flow is near zero");

			TAM3CalorimeterDevice client = DeviceManager.Local.GetDevices().OfType<TAM3CalorimeterDevice>().FirstOrDefault();
			Assert.IsNotNull(client, "the client sees no calorimeter");
			using (DeviceForm form = DeviceUIManager.CreateDeviceControlForm(DeviceCacheManager.GetDeviceCache(client)))
				Assert.IsInstanceOf<TAM3CalorimeterControlForm>(form.Controls.Cast<object>().Single(), "the calorimeter's tab holds no TAM3 calorimeter window");

			// The signal stability box: each entry sets the level that its label names.
			using (CalorimeterDeviceInterfaceControl control = new CalorimeterDeviceInterfaceControl(new DeviceInterface[] { new TAM3CalorimeterInterface(null, client) }, null))
			{
				ComboBox stability = (ComboBox)control.Controls.Find("signalStabilityCombo", true).Single();
				Dictionary<string, object> levels = stability.Items.Cast<object>().Take(3).ToDictionary(entry => entry.ToString(),
					entry => entry.GetType().GetProperty("Level", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(entry, null));
				Assert.AreEqual(SignalConditionsLevel.TightSignalConditions, levels["tight"]);
				Assert.AreEqual(SignalConditionsLevel.LooseSignalConditions, levels["loose"]);
			}
		}

		[Test]
		public void ThePressureCalibrationWizardRefusesAPressureThatIsNoNumberAndCalibratesFromTheSheet()
		{
			domain.DoCallBack(ThePressureCalibrationWizardRefusesAPressureThatIsNoNumberAndCalibratesFromTheSheetRun);
		}

		private static void ThePressureCalibrationWizardRefusesAPressureThatIsNoNumberAndCalibratesFromTheSheetRun()
		{
			CalorimeterServerDevice server = Tam3Emulation.WaitForDevice<CalorimeterServerDevice>(d => d.IdDevice == "6000");
			Assert.IsNotNull(server, "no calorimeter device");
			TAM3CalorimeterDevice calorimeter = DeviceManager.Local.GetDevices().OfType<TAM3CalorimeterDevice>().First();
			using (PressureCalibrationWizard wizard = new PressureCalibrationWizard(calorimeter, PressureCalibrationWizard.PressureSensor.Calorimeter))
			{
				((System.Windows.Forms.RadioButton)wizard.Controls.Find("radioSpecifyVoltages", true).Single()).Checked = true;
				wizard.Next();
				wizard.editSheetPA.Text = "0";
				wizard.editSheetUA.Text = "1";
				wizard.editSheetPB.Text = "one bar";
				wizard.editSheetUB.Text = "3";
				Assert.IsFalse(wizard.FinishEnabled, "the sheet page took a pressure that is no number");

				wizard.editSheetPB.Text = "1";
				Assert.IsTrue(wizard.FinishEnabled);
				wizard.Finish();
			}
			// The server's calorimeter takes the line through the sheet's points, its voltages halved
			// (0.5 V at 0 bar, 1.5 V at 1 bar).
			Assert.IsTrue(calorimeter.HasPressureSensor);
			Func<double> uOneBar = () => server.CalData.getRawFloat("persistentData.publicData.pressureSensor.uOneBar");
			Assert.AreEqual(1.5, Tam3Emulation.WaitFor(uOneBar, u => Math.Abs(u - 1.5) < 1e-9, 10), 1e-9);
			Assert.AreEqual(0.5, server.CalData.getRawFloat("persistentData.publicData.pressureSensor.uZeroBar"), 1e-9);
		}

		[Test]
		public void ThePressureCalibrationWizardRefusesTwoEqualPressures()
		{
			domain.DoCallBack(ThePressureCalibrationWizardRefusesTwoEqualPressuresRun);
		}

		private static void ThePressureCalibrationWizardRefusesTwoEqualPressuresRun()
		{
			Assert.IsNotNull(Tam3Emulation.WaitForDevice<CalorimeterServerDevice>(d => d.IdDevice == "6000"), "no calorimeter device");
			TAM3CalorimeterDevice calorimeter = DeviceManager.Local.GetDevices().OfType<TAM3CalorimeterDevice>().First();
			using (PressureCalibrationWizard wizard = new PressureCalibrationWizard(calorimeter, PressureCalibrationWizard.PressureSensor.Calorimeter))
			{
				((System.Windows.Forms.RadioButton)wizard.Controls.Find("radioSpecifyVoltages", true).Single()).Checked = true;
				wizard.Next();
				wizard.editSheetPA.Text = "1";
				wizard.editSheetUA.Text = "1";
				wizard.editSheetPB.Text = "1";
				wizard.editSheetUB.Text = "3";
				// The line through two points at one pressure has no finite slope.
				Assert.IsFalse(wizard.FinishEnabled, "the sheet page took two equal pressures");
			}
		}

		[Test]
		public void TheCalorimetersInterfaceSelectsSeparateOrOnlyDifferentialMeasurement()
		{
			domain.DoCallBack(TheCalorimetersInterfaceSelectsSeparateOrOnlyDifferentialMeasurementRun);
		}

		private static void TheCalorimetersInterfaceSelectsSeparateOrOnlyDifferentialMeasurementRun()
		{
			CalorimeterServerDevice server = Tam3Emulation.WaitForDevice<CalorimeterServerDevice>(d => d.IdDevice == "6000");
			Assert.IsNotNull(server, "no calorimeter device");
			IDefineNonDifferentialMeasurementInterface measurement = new TAM3CalorimeterInterface(null, server.DeviceImpl);
			// The server's flag is true for "Measure A-B" alone, as the calorimeter's settings page shows it.
			Func<double> differential = () => server.CalData.getRawBoolean("persistentData.publicData.differentialMeasurement") ? 1 : 0;
			measurement.SelectNonDifferentialMeasurement(NonDifferentialMeasurement.SeparateAndDifferential);
			Assert.IsTrue(Tam3Emulation.WaitFor(differential, d => d == 0, 10) == 0, "A and B are not measured separately");
			measurement.SelectNonDifferentialMeasurement(NonDifferentialMeasurement.OnlyDifferential);
			Assert.IsTrue(Tam3Emulation.WaitFor(differential, d => d == 1, 10) == 1, "A-B is not measured alone");
		}

		[Test]
		public void TheClientShowsTheMultiCalorimetersWindow()
		{
			domain.DoCallBack(TheClientShowsTheMultiCalorimetersWindowRun);
		}

		private static void TheClientShowsTheMultiCalorimetersWindowRun()
		{
			Assert.IsNotNull(Tam3Emulation.WaitForDevice<MultiCalorimeterServerDevice>(d => d.IdDevice == "6010"), "no device for the emulated multi-calorimeter");
			MultiCalorimeterDevice multiCalorimeter = null;
			for (int i = 0; i < 60 && multiCalorimeter == null; i++, System.Threading.Thread.Sleep(500))
				multiCalorimeter = DeviceManager.Local.GetDevices().OfType<MultiCalorimeterDevice>().FirstOrDefault();
			Assert.IsNotNull(multiCalorimeter, "the client sees no multi-calorimeter");
			using (DeviceForm form = DeviceUIManager.CreateDeviceControlForm(DeviceCacheManager.GetDeviceCache(multiCalorimeter)))
			{
				Assert.IsInstanceOf<MultiCalorimeterControlForm>(form.Controls.Cast<object>().Single(), "the multi-calorimeter's tab holds no multi-calorimeter window");
				// The overview's channel box holds the channels its picture shows selected (the plotted ones).
				MultiCalControl channels = (MultiCalControl)form.Controls[0].Controls.Find("plotCalorimeterSelector", true).Single(c => c.Parent.Parent.Name == "infoPage");
				CollectionAssert.AreEqual(MultiCalorimeterPlotSettings.GetPlotSettings(multiCalorimeter).getShowPlots(), channels.getSelectedIndices());
				CollectionAssert.IsNotEmpty(channels.getSelectedIndices());
			}
		}

		[Test]
		public void TheConfiguratorConfiguresAMultiCalorimeterWithAChannelAdded()
		{
			domain.DoCallBack(TheConfiguratorConfiguresAMultiCalorimeterWithAChannelAddedRun);
		}

		private static void TheConfiguratorConfiguresAMultiCalorimeterWithAChannelAddedRun()
		{
			// The server's configurator; the configuration that the test makes stays in memory.
			MultiCalConfiguratorImpl configurator = MultiCalConfiguratorImpl.Instance;
			configurator.InhibitSave();
			MiniCalHardwareId channel = new MiniCalHardwareId(6010, 3);
			using (MultiCalConfigurationForm form = new MultiCalConfigurationForm(configurator))
			{
				form.AddDevicePage(new MiniCalDeviceConfig("7001", MiniCalGrouping.Unit, new MiniCalHardwareIdList(new[] { channel })));
				form.Commit();
			}
			MiniCalDeviceConfig config = configurator.DeviceConfigs.Single(c => c.DeviceId == "7001");
			Assert.AreEqual(MiniCalGrouping.Unit, config.Grouping);
			Assert.AreEqual(new[] { channel }, config.IdList.ToArray());
		}
	}
}
