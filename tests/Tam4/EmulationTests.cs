/*
 * Each emulation test builds an emulated bus with a mock thermostat (and mock calorimeter units
 * where needed), puts an RS485 server and an RPC connector on it, then polls the static
 * ServerDeviceManager until the subscribed server product has made a device for the emulated unit.
 * The test then drives that device or its mock and polls the device's data sets in
 * Thread.Sleep(500) steps, bounded by a count, before asserting. Setup runs in one order: type
 * registration and user manager, product subscription, thermostat started, calorimeters made on
 * it, then emulator, server and sender opened. The finally blocks undo the last four in reverse.
 * The final test builds a settings table alone and checks that a value saved under a comma culture
 * loads back.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using NUnit.Framework;
using GaltaVan.Com.Socket;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Implementations;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;
using TAM3CalorimeterInterface = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter.TAM3CalorimeterInterface;
using PeltierMode = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter.PeltierMode;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using RawDynamicsCalibrator = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter.RawDynamicsCalibrator;
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.LabAssistant.Server.MockBus;
using GaltaVan.LabAssistant.Server.Server;
using GaltaVan.Util;

namespace GaltaVan.Tests.Tam4
{
	/// <summary>
	/// The TAM4 calorimeters as the server runs them on the emulated bus (the router's nano set):
	/// the emulated calorimeter announces itself beside the emulated thermostat, the calorimeter
	/// product makes its server device, and its heat flow follows what the mock vessel gives off;
	/// an emulated multi-calorimeter unit (the router's 48-channel set) gets its device, whose
	/// channels report their heat flow; the emulated thermostat refuses a set temperature outside
	/// the range that its regulator allows; the calorimeter's Peltier regulation, forced on, sends the
	/// heatsink's DA no more than full scale.
	/// </summary>
	public class EmulationTests
	{
		/// <summary>
		/// Address at which every test creates the emulator's server end that the RS485Server
		/// listens on.
		/// </summary>
		private const int ServerAddress = 1;

		/// <summary>
		/// The mock's ids (250, 250) reappear as the device's IdDevice "250", which the poll below
		/// filters on. Each test uses its own id and thermostat value, so the filter cannot match a
		/// device from another test, should any remain in the static manager.
		/// </summary>
		[Test]
		public void TheEmulatedCalorimeterIsServedAndItsHeatFlowFollowsAHeatPulseOfItsVessel()
		{
			// Process-wide setup that each emulation test repeats before any product or device
			// exists.
			PrimitiveTypes.registerTypes();
			UserManagerProxy.InitCurrent(null);
			CalorimeterServerProduct product = new CalorimeterServerProduct();
			// Subscribing before emulator.start() puts the product in place before the bus runs,
			// so it can make the device once the calorimeter announces itself; removeSubscriber in
			// finally undoes this.
			RemoteDeviceManager.addSubscriber(product);

			BusEmulator emulator = new BusEmulator();
			MockThermostat bath = new MockThermostat(emulator.createClient(601), 601, 120);
			emulator.AddRemoteDevice(bath);
			// The thermostat is started before the calorimeter is made, because createCalorimeter
			// takes it as its bath.
			bath.start();
			MockCalorimeter mock = MockCalorimeter.createCalorimeter(emulator, 250, 250, bath);
			MockFullReactionVessel vessel = new MockFullReactionVessel(10.0);
			mock.SimulatedHeatProducer = vessel;
			RS485Server rs485Server = new RS485Server(emulator.createServer(ServerAddress), true);
			RPCConnector connector = RPCConnector.create(rs485Server);
			// Start order: emulator, then server, then the connector's sender, which is reversed
			// in finally.
			emulator.start();
			rs485Server.start();
			connector.senderOpen(true);
			try
			{
				CalorimeterServerDevice calorimeter = null;
				// Polls for at most 60 × 500 ms = 30 s and stops at the first matching device.
				for (int i = 0; i < 60 && calorimeter == null; i++)
				{
					Thread.Sleep(500);
					foreach (IServerDevice device in ServerDeviceManager.getDevices())
						if (device is CalorimeterServerDevice && device.IdDevice == "250")
							calorimeter = (CalorimeterServerDevice)device;
				}
				Assert.IsNotNull(calorimeter, "the calorimeter product made no device for the emulated calorimeter");

				TableValue signal = (TableValue)calorimeter.getPublicDataSet().getValue("signal");
				// Waits up to 120 × 500 ms = 60 s for ten rows, so the baseline comes from a
				// settled run rather than the first sample.
				for (int i = 0; i < 120 && signal.getHeight() < 10; i++)
					Thread.Sleep(500);
				Assert.Greater(signal.getHeight(), 0, "no heat flow from the emulated calorimeter");
				double baseline = LastHeatFlow(signal);

				// 0.1 J given off by the vessel over some ten seconds: the measured heat flow rises
				// by a tenth of a milliwatt and more.
				vessel.Inject(0.01);
				// Starting at the baseline makes the loop condition true, so at least one fresh
				// reading is taken.
				double heatFlow = baseline;
				// Up to 60 s for the rise to pass 1e-4 W; the assert after the loop tells a
				// timeout apart from success.
				for (int i = 0; i < 120 && heatFlow - baseline < 1e-4; i++)
				{
					Thread.Sleep(500);
					heatFlow = LastHeatFlow(signal);
				}
				Assert.Greater(heatFlow - baseline, 1e-4, "the heat pulse did not show in the heat flow");
			}
			finally
			{
				// Runs even when an assert fails, so a later test does not find this test's bus,
				// server or subscription still live.
				connector.senderOpen(false);
				rs485Server.stop();
				emulator.stop();
				RemoteDeviceManager.removeSubscriber(product);
			}
		}

		[Test]
		public void AHeaterPulseOfTheCalorimetersInterfaceOnItsExternalHeaterRaisesTheHeatFlowTowardsItsPower()
		{
			PrimitiveTypes.registerTypes();
			UserManagerProxy.InitCurrent(null);
			CalorimeterServerProduct product = new CalorimeterServerProduct();
			RemoteDeviceManager.addSubscriber(product);

			BusEmulator emulator = new BusEmulator();
			MockThermostat bath = new MockThermostat(emulator.createClient(601), 601, 123);
			emulator.AddRemoteDevice(bath);
			bath.start();
			MockCalorimeter.createCalorimeter(emulator, 252, 252, bath);
			RS485Server rs485Server = new RS485Server(emulator.createServer(ServerAddress), true);
			RPCConnector connector = RPCConnector.create(rs485Server);
			emulator.start();
			rs485Server.start();
			connector.senderOpen(true);
			try
			{
				// The assertion below covers the case where the wait ends without a matching
				// device.
				CalorimeterServerDevice calorimeter = Tam3.Tam3Emulation.WaitForDevice<CalorimeterServerDevice>(d => d.IdDevice == "252");
				Assert.IsNotNull(calorimeter, "the calorimeter product made no device for the emulated calorimeter");
				TableValue signal = (TableValue)calorimeter.getPublicDataSet().getValue("signal");
				for (int i = 0; i < 120 && signal.getHeight() < 10; i++)
					Thread.Sleep(500);
				double baseline = LastHeatFlow(signal);

				// The gain validation's pulse: 1 mW on the external heater, in the sample's side. The
				// heat flow rises towards it (the ampoule's time constant is about two minutes).
				IHeaterPulseInterface heater = new TAM3CalorimeterInterface(null, calorimeter.DeviceImpl);
				// Only the power (1e-3 W) and the external heater are checked here; the pulse is
				// ended by AbortHeaterPulse below rather than left to run.
				heater.StartHeaterPulse(1e-3, 1e9, CalibrationHeater.External, null);
				double heatFlow = baseline;
				// Ends at a rise of 2e-4 W, a fifth of the pulse's 1 mW, or after 240 × 500 ms =
				// 120 s.
				for (int i = 0; i < 240 && heatFlow - baseline < 2e-4; i++)
				{
					Thread.Sleep(500);
					heatFlow = LastHeatFlow(signal);
				}
				// Aborted before the asserts, so a failing assert does not leave the heater on for
				// the rest of the test.
				heater.AbortHeaterPulse();
				Assert.Greater(heatFlow - baseline, 2e-4, "the heat flow did not rise with the heater's power");
				// A rise below the full 1e-3 W shows the signal is still climbing towards the
				// power rather than overshooting it.
				Assert.Less(heatFlow - baseline, 1e-3);
			}
			finally
			{
				connector.senderOpen(false);
				rs485Server.stop();
				emulator.stop();
				RemoteDeviceManager.removeSubscriber(product);
			}
		}

		[Test]
		public void TheGainCalibrationOfTheCalorimetersInterfacePulsesTheSampleSideSoTheHeatFlowRises()
		{
			PrimitiveTypes.registerTypes();
			UserManagerProxy.InitCurrent(null);
			CalorimeterServerProduct product = new CalorimeterServerProduct();
			RemoteDeviceManager.addSubscriber(product);

			BusEmulator emulator = new BusEmulator();
			MockThermostat bath = new MockThermostat(emulator.createClient(601), 601, 124);
			emulator.AddRemoteDevice(bath);
			bath.start();
			MockCalorimeter.createCalorimeter(emulator, 253, 253, bath);
			RS485Server rs485Server = new RS485Server(emulator.createServer(ServerAddress), true);
			RPCConnector connector = RPCConnector.create(rs485Server);
			emulator.start();
			rs485Server.start();
			connector.senderOpen(true);
			// The calibration's baseline before its pulse shortened from two minutes, as the
			// calibration file beside the program may set it
			string ini = FF.GetCalibrationIniPath();
			// Both durations are set to 5 so the calibration reaches its pulse within the loop's
			// two minutes; the file is deleted in finally.
			File.WriteAllText(ini, "[tam4_calorimeter_integral_utop]\ninitial_baseline_duration=5\ngain_change_wait_duration=5\n");
			// Stays null until the interface is made, so finally aborts only a calibration that
			// exists.
			IHeatFlowGainCalibrationInterface gain = null;
			try
			{
				CalorimeterServerDevice calorimeter = Tam3.Tam3Emulation.WaitForDevice<CalorimeterServerDevice>(d => d.IdDevice == "253");
				Assert.IsNotNull(calorimeter, "the calorimeter product made no device for the emulated calorimeter");
				TableValue signal = (TableValue)calorimeter.getPublicDataSet().getValue("signal");
				for (int i = 0; i < 120 && signal.getHeight() < 10; i++)
					Thread.Sleep(500);
				double baseline = LastHeatFlow(signal);

				// The performance experiment's gain calibration: its pulse (0.2 mW for 30 s) integrated
				// gives the gain, which came out negative when the pulse heated the reference side B
				// (the heat flow fell by some 40 uW; a switch to the low gain and back moves it by 6).
				gain = new TAM3CalorimeterInterface(null, calorimeter.DeviceImpl);
				gain.StartHeatFlowGainCalibration();
				double heatFlow = baseline;
				// Uses the absolute change, so a fall also ends the wait. For example, a fall of
				// 40 uW ends the loop but fails the assert that follows, which checks the sign.
				for (int i = 0; i < 240 && Math.Abs(heatFlow - baseline) < 1.5e-5; i++)
				{
					Thread.Sleep(500);
					heatFlow = LastHeatFlow(signal);
				}
				Assert.Greater(heatFlow - baseline, 1.5e-5, "the heat flow did not rise with the calibration's pulse");
			}
			finally
			{
				File.Delete(ini);
				if (gain != null)
					gain.AbortHeatFlowGainCalibration();
				connector.senderOpen(false);
				rs485Server.stop();
				emulator.stop();
				RemoteDeviceManager.removeSubscriber(product);
			}
		}

		[Test]
		public void TheEmulatedMultiCalorimeterIsServedAndItsChannelsReportTheirHeatFlow()
		{
			PrimitiveTypes.registerTypes();
			UserManagerProxy.InitCurrent(null);
			MultiCalorimeterServerProduct product = new MultiCalorimeterServerProduct();
			RemoteDeviceManager.addSubscriber(product);

			BusEmulator emulator = new BusEmulator();
			MockThermostat bath = new MockThermostat(emulator.createClient(601), 601, 121);
			emulator.AddRemoteDevice(bath);
			bath.start();
			// All four units share this one temperature source, which follows the bath.
			SimulatedTemperatureSource temperatureSource = new NoisedTemperatureSource(bath, 0.001, 12 * 60 * 60);
			// Four units, with ids 610 to 613 and indexes 0 to 3; the other arguments are the same
			// for each.
			for (int i = 0; i < 4; i++)
				MockMultiCalorimeter.createCalorimeter(emulator, 610 + i, 6010, i, 12, temperatureSource);
			RS485Server rs485Server = new RS485Server(emulator.createServer(ServerAddress), true);
			RPCConnector connector = RPCConnector.create(rs485Server);
			emulator.start();
			rs485Server.start();
			connector.senderOpen(true);
			try
			{
				MultiCalorimeterServerDevice multiCalorimeter = null;
				for (int i = 0; i < 60 && multiCalorimeter == null; i++)
				{
					Thread.Sleep(500);
					foreach (IServerDevice device in ServerDeviceManager.getDevices())
						if (device is MultiCalorimeterServerDevice)
							multiCalorimeter = (MultiCalorimeterServerDevice)device;
				}
				Assert.IsNotNull(multiCalorimeter, "the configurator made no device for the emulated multi-calorimeter");

				VectorValue channels = (VectorValue)multiCalorimeter.getPublicDataSet().getValue("channels");
				// Takes the last entry of the channels vector, so the check reaches the end of
				// every channel the device built.
				TableValue signal = (TableValue)((DataSet)channels[channels.Count - 1]).getValue("signal");
				// Two rows are enough here: the test only checks that heat flow arrives and is a
				// number, not how it changes.
				for (int i = 0; i < 120 && signal.getHeight() < 2; i++)
					Thread.Sleep(500);
				Assert.Greater(signal.getHeight(), 1, "no heat flow from the last channel");
				Assert.IsFalse(double.IsNaN(LastHeatFlow(signal)));
			}
			finally
			{
				connector.senderOpen(false);
				rs485Server.stop();
				emulator.stop();
				RemoteDeviceManager.removeSubscriber(product);
			}
		}

		[Test]
		public void TheThermostatRefusesASetTemperatureOutsideItsRangeAndTakesOneInside()
		{
			PrimitiveTypes.registerTypes();
			UserManagerProxy.InitCurrent(null);
			ThermostatServerProduct product = new ThermostatServerProduct();
			RemoteDeviceManager.addSubscriber(product);

			BusEmulator emulator = new BusEmulator();
			MockThermostat bath = new MockThermostat(emulator.createClient(601), 601, 118);
			emulator.AddRemoteDevice(bath);
			bath.start();
			RS485Server rs485Server = new RS485Server(emulator.createServer(ServerAddress), true);
			RPCConnector connector = RPCConnector.create(rs485Server);
			emulator.start();
			rs485Server.start();
			connector.senderOpen(true);
			try
			{
				ThermostatServerDevice thermostat = null;
				for (int i = 0; i < 60 && thermostat == null; i++)
				{
					Thread.Sleep(500);
					foreach (IServerDevice device in ServerDeviceManager.getDevices())
						if (device is ThermostatServerDevice && device.IdDevice == "118")
							thermostat = (ThermostatServerDevice)device;
				}
				Assert.IsNotNull(thermostat, "the thermostat product made no device for the emulated thermostat");

				BathSupervisorServer supervisor = thermostat.SupervisorServer;
				// The target is read before any set, so each refused set can be checked by the
				// target staying unchanged.
				DoubleRange range = supervisor.ValidTemperatureRange;
				double target = supervisor.AbsoluteBathRegulator.getFinalTemperature();
				// With a range of, say, 5 to 90, this sends 91 and the next set sends 4; both must
				// leave the target as it was.
				supervisor.SetTargetTemperature(range.High.Value + 1.0, false, null);
				Assert.AreEqual(target, supervisor.AbsoluteBathRegulator.getFinalTemperature(), "a target above the range was taken");
				supervisor.SetTargetTemperature(range.Low.Value - 1.0, false, null);
				Assert.AreEqual(target, supervisor.AbsoluteBathRegulator.getFinalTemperature(), "a target below the range was taken");
				// The low bound itself must be taken, which shows the range includes its end.
				supervisor.SetTargetTemperature(range.Low.Value, false, null);
				Assert.AreEqual(range.Low.Value, supervisor.AbsoluteBathRegulator.getFinalTemperature(), "the lowest target was refused");
			}
			finally
			{
				connector.senderOpen(false);
				rs485Server.stop();
				emulator.stop();
				RemoteDeviceManager.removeSubscriber(product);
			}
		}

		[Test]
		public void ThePeltierRegulationKeepsItsOutputWithinTheDARange()
		{
			PrimitiveTypes.registerTypes();
			UserManagerProxy.InitCurrent(null);
			CalorimeterServerProduct product = new CalorimeterServerProduct();
			RemoteDeviceManager.addSubscriber(product);

			BusEmulator emulator = new BusEmulator();
			MockThermostat bath = new MockThermostat(emulator.createClient(601), 601, 122);
			emulator.AddRemoteDevice(bath);
			bath.start();
			MockCalorimeter mock = MockCalorimeter.createCalorimeter(emulator, 251, 251, bath);
			RS485Server rs485Server = new RS485Server(emulator.createServer(ServerAddress), true);
			RPCConnector connector = RPCConnector.create(rs485Server);
			emulator.start();
			rs485Server.start();
			connector.senderOpen(true);
			try
			{
				CalorimeterServerDevice calorimeter = null;
				for (int i = 0; i < 60 && calorimeter == null; i++)
				{
					Thread.Sleep(500);
					foreach (IServerDevice device in ServerDeviceManager.getDevices())
						if (device is CalorimeterServerDevice && device.IdDevice == "251")
							calorimeter = (CalorimeterServerDevice)device;
				}
				Assert.IsNotNull(calorimeter, "the calorimeter product made no device for the emulated calorimeter");
				// Reads a non-public property by reflection. If it is renamed, GetProperty returns
				// null and this line throws at run time rather than at compile time.
				DataSet calData = (DataSet)typeof(CalorimeterServerDevice).GetProperty("CalData", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(calorimeter, null);
				DataSet regulation = calData.getDataSet("persistentData.publicData.peltierRegulationData");

				// An output offset far beyond the DA span asks for a current the DA cannot give:
				// the regulator, forced on, sends no more than full scale.
				((FloatValue)regulation.getValue("iPeltierOutputOffset")).Set(new DoubleEx(100.0));
				((IntegerValue)regulation.getValue("mode")).Set((int)PeltierMode.FORCED_ON);
				// Reads the mock's private DA output by reflection; the same renaming hazard
				// applies.
				FieldInfo output = typeof(MockCalorimeter).GetField("peltierDAOutput", BindingFlags.NonPublic | BindingFlags.Instance);
				double sent = 0;
				// Waits up to 60 s for the first non-zero output, since the regulator only acts
				// after its mode change reaches the device.
				for (int i = 0; i < 120 && sent == 0; i++)
				{
					Thread.Sleep(500);
					sent = Convert.ToDouble(output.GetValue(mock));
				}
				Assert.AreNotEqual(0.0, sent, "the forced-on regulator sent no output");
				// Together with the next assert, the output must lie in (0.99, 1.0]: driven to
				// full scale but not beyond it.
				Assert.LessOrEqual(sent, 1.0, "the regulator sent more than the DA's full scale");
				Assert.Greater(sent, 0.99, "the regulator did not drive the DA to full scale");
			}
			finally
			{
				connector.senderOpen(false);
				rs485Server.stop();
				emulator.stop();
				RemoteDeviceManager.removeSubscriber(product);
			}
		}

		[Test]
		public void ARawDynamicsCalibrationStopsWhenItsHeaterPowerCannotBeSet()
		{
			PrimitiveTypes.registerTypes();
			UserManagerProxy.InitCurrent(null);
			CalorimeterServerProduct product = new CalorimeterServerProduct();
			RemoteDeviceManager.addSubscriber(product);

			BusEmulator emulator = new BusEmulator();
			MockThermostat bath = new MockThermostat(emulator.createClient(601), 601, 125);
			emulator.AddRemoteDevice(bath);
			bath.start();
			MockCalorimeter.createCalorimeter(emulator, 254, 254, bath);
			RS485Server rs485Server = new RS485Server(emulator.createServer(ServerAddress), true);
			RPCConnector connector = RPCConnector.create(rs485Server);
			emulator.start();
			rs485Server.start();
			connector.senderOpen(true);
			try
			{
				CalorimeterServerDevice calorimeter = Tam3.Tam3Emulation.WaitForDevice<CalorimeterServerDevice>(d => d.IdDevice == "254");
				Assert.IsNotNull(calorimeter, "the calorimeter product made no device for the emulated calorimeter");
				// The calibrator is started before the link is marked aborted, so the refusal
				// meets it mid-sequence at its power steps.
				RawDynamicsCalibrator calibrator = new RawDynamicsCalibrator(calorimeter.SupervisorServer, UserId.Empty, null);
				calibrator.Start(true, false);
				// The calorimeter's link fails, as its sender's failure marks it: each call is refused.
				typeof(RPC).GetField("abort", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(calorimeter.SupervisorServer.calorimeterRPC, true);
				// Lumps far apart pass each wait of the sequence up to the power steps.
				CalibrationLumpListener lumps = (CalibrationLumpListener)typeof(RawDynamicsCalibrator).GetField("listener", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(calibrator);
				for (int i = 1; i <= 3; i++)
					lumps.input(1e6 * i, 0, 0);
				// Checked at once, with no wait: the calibration must stop within the lump inputs
				// above.
				Assert.IsFalse(calibrator.IsActive, "the calibration went on without its heater power");
			}
			finally
			{
				connector.senderOpen(false);
				rs485Server.stop();
				emulator.stop();
				RemoteDeviceManager.removeSubscriber(product);
			}
		}

		/// <summary>
		/// Reads the last heat-flow value under lock(signal), so it agrees with any code that locks
		/// the same table instance while appending.
		/// </summary>
		private static double LastHeatFlow(TableValue signal)
		{
			lock (signal)
				return signal.getDoubleColumn("heatFlow").lastElement();
		}

		[Test]
		public void ThermostatSettingsSavedUnderACommaCultureLoadBack()
		{
			System.Data.DataSet settings = new System.Data.DataSet();
			System.Data.DataTable table = settings.Tables.Add("tamThermSettingsTable");
			// Section and Name together form the key, and Value holds the text; this is the table
			// shape that SaveValue and LoadValue work on.
			table.PrimaryKey = new[] { table.Columns.Add("Section"), table.Columns.Add("Name") };
			table.Columns.Add("Value");
			var bus = new GaltaVan.LabAssistant.Devices.Protocols.RS485.USBBusThermostat(null, null);
			System.Globalization.CultureInfo culture = Thread.CurrentThread.CurrentCulture;
			// Under de-DE the decimal separator is a comma, so 1.5 is written as "1,5" unless the
			// save is culture-invariant; loading must read it back as 1.5.
			Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
			try
			{
				bus.SaveValue(ref settings, "HtrPID", "P", 1.5);
				// The default 1.0 differs from the saved 1.5, so a load that falls back to its
				// default fails the assert.
				Assert.AreEqual(1.5, (double)bus.LoadValue(ref settings, "HtrPID", "P", 1.0));
			}
			finally
			{
				// Restores the thread's culture, so later tests on the same thread do not run
				// under de-DE.
				Thread.CurrentThread.CurrentCulture = culture;
			}
		}
	}
}
