/*
 * Discovers devices on a CompoWay RS-485 bus. A timer with interval 1000, started by Open and
 * stopped by Close, polls a batch of addresses, and each address that answers the multicast echo
 * is identified by its model number. The matching implementation type, looked up in a static
 * registry filled by RegisterDeviceType, is then built into a ServerDevice through a constructor
 * found by reflection. Once any device has been created, polling stops for good.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using GaltaVan;

using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Server;
using GaltaVan.LabAssistant.Server.Device;

using GaltaVan.Diagnostics;
using GaltaVan.Com;


namespace GaltaVan.LabAssistant.Devices.Protocols.RS485 {
	internal class CompoWayBusManager {

		private const int NumPollsPerTick = 10;

		/// <summary>
		/// Highest address in the polling cycle; the counter runs through 2 to 19, while address 1
		/// is the default that is polled on every tick.
		/// </summary>
		private const int PollAddressSpan = 19;

		private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(
			typeof(CompoWayBusManager)
		);

		internal CompoWayBusManager(
			CompoWay485Bus compoWayBus
		) {
			this.compoWayBus = compoWayBus;

			timer = new GaltaVan.Util.VanillaTimer(
				new EventHandler(timer_Tick), 1000
			);
		}

		private CompoWay485Bus compoWayBus;
		private GaltaVan.Util.VanillaTimer timer;

		internal void Open() {
			// The bus opens before the timer starts, and Close stops the timer before the bus
			// closes, so new ticks begin only while the bus is open.
			compoWayBus.Open();
			timer.Enabled = true;
		}

		internal void Close() {
			timer.Enabled = false;
			compoWayBus.Close();
		}

		private static Dictionary<string, Type> regdDeviceTypes = 
			new Dictionary<string, Type>();

		internal static void RegisterDeviceType(string modelNo, Type type) {
			// Keys are upper-cased so lookups ignore case, and registering the same model number
			// twice throws from Dictionary.Add.
			regdDeviceTypes.Add(modelNo.ToUpper(), type);
		}

		private CompoWay485Bus.Dest defaultAddress = new CompoWay485Bus.Dest(1, 0);

		private const int UnitNoMagic_DeviceSerialNo = 3;

		Dictionary<CompoWay485Bus.Dest, ServerDevice>
			serverDevices = new Dictionary<CompoWay485Bus.Dest, ServerDevice>();		

		private void PollDevice(CompoWay485Bus.Dest address) {
			// Any exception while querying an address is discarded, so the caller moves on to the
			// next responding address.
			try {
				CompoWay485Bus.ControllerAttributes attributes = 
					compoWayBus.ReadControllerAttribues(address);

				if (attributes == null) {
					return;
				}

				// Unknown models are printed to the console on every poll but reach the error log
				// only once per model number, tracked in loggedUnknowns under a lock.
				if (!regdDeviceTypes.ContainsKey(attributes.ModelNo.ToUpper())) {
					Console.WriteLine(
						"Unknown model no: " + attributes.ModelNo.ToUpper()
					);

					lock (loggedUnknowns) {
						if (!loggedUnknowns.ContainsKey(attributes.ModelNo.ToUpper())) {
							loggedUnknowns[attributes.ModelNo.ToUpper()] = true;
							dbgLogger.Error(
								string.Format("Unknown model no: \"{0}\"", attributes.ModelNo.ToUpper())
							);
						}
					}
					return;
				}

				Type implType = regdDeviceTypes[attributes.ModelNo.ToUpper()];

				// An implementation must declare a constructor taking a CompoWay485Bus, a Dest and
				// a string; without one the model is logged and skipped.
				ConstructorInfo constructorInfo = implType.GetConstructor(
					new Type[] { typeof(CompoWay485Bus), typeof(CompoWay485Bus.Dest), typeof(string) }
				);

				if (constructorInfo == null) {
					dbgLogger.Error(
						string.Format(
							"CompoWay server device implementation \"{0}\" does not implement the required constructor",
							attributes.ModelNo.ToUpper()
						),
						attributes.ModelNo.ToUpper()
					);
					return;
				}

				// Reads the serial number as a double word from Area1 at 16.
				int serialNoInt = compoWayBus.ReadDWordFromVariableArea(
					address,
					CompoWay485Bus.Area.Area1,
					CompoWay485Bus.ReadWrite.ReadWrite,
					16
				);

				String deviceSerialNo = serialNoInt.ToString();

				// When the unit reports this value and the bus receiver is an FTDI232Socket, the
				// id becomes "FTDI" plus the adapter's serial; otherwise the decimal number is
				// kept.
				if (serialNoInt == UnitNoMagic_DeviceSerialNo) {
					Server.Server.FTDI232Socket ftdiReceiver = compoWayBus.Receiver as Server.Server.FTDI232Socket;
					if (ftdiReceiver != null) {
						deviceSerialNo = "FTDI" + ftdiReceiver.SerialNo;
					}
				}

				try {
					ServerDevice serverDevice =
						(ServerDevice) constructorInfo.Invoke(
							new object[] { compoWayBus, address, deviceSerialNo }
						);

					// Storing a device by its address makes the next tick skip discovery.
					serverDevices[address] = serverDevice;

				} catch (Exception exception) {
					dbgLogger.Error(
						"Failed to create CompoWay device",
						exception
					);
				}

			} catch (Exception) {
			}
		}

		/// <summary>
		/// Next address in the 2 to 19 cycle; it starts at 2 because address 1 is the default
		/// address polled on every tick.
		/// </summary>
		int pollCounter = 2;

		private void PollForNewDevices() {
			// Polling stops once any device exists, although several devices answering in the same
			// tick can all still be created.
			if (serverDevices.Count > 0) {
				return;
			}

			List<CompoWay485Bus.Dest> addresses = new List<CompoWay485Bus.Dest>();

			if (!serverDevices.ContainsKey(defaultAddress)) {
				addresses.Add(defaultAddress);
			}

			// Poll on subsequent addresses
			for (int i = 0; i < NumPollsPerTick; i ++) {
				// Starting at 2, the first tick polls 2 to 11; the second polls 12 to 19, then
				// wraps and polls 2 and 3.
				CompoWay485Bus.Dest address = new CompoWay485Bus.Dest(
					pollCounter,
					0
				);

				if (!serverDevices.ContainsKey(address)) {
					addresses.Add(address);
				}

				pollCounter ++;
				if (pollCounter > PollAddressSpan) {
					pollCounter = 2;
				}
			}

			// Poll a batch of addresses with multicast...
			foreach (CompoWay485Bus.Dest address in compoWayBus.MultiCastEcho(
				addresses.ToArray()
			)) {
				PollDevice(address);
			}
		}

		private void timer_Tick(object sender, EventArgs e) {
			PollForNewDevices();
		}

		private static Dictionary<string, bool> loggedUnknowns = new Dictionary<string, bool>();

	}
}
