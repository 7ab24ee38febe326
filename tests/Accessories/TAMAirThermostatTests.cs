/*
 * Checks, in an application domain of its own that is unloaded afterwards, that the server's
 * thermostat device finds a simulated controller on a CompoWay bus and follows a target
 * temperature. ControllerPort is the socket under the bus: it gathers the bytes the bus sends into
 * frames, hands each finished frame to the controller and relays the controller's answer back up.
 * The test registers the types, the user manager and the add-on before the bus manager opens. It
 * then waits for the device and its first temperature, sets 35 °C and waits for a rise, and
 * finally sets 120 °C. Teardown closes the bus before shutting the add-on down.
 */
extern alias tamairserver;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NUnit.Framework;
using GaltaVan.Com;
using GaltaVan.Com.Socket;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAirThermostat;
using GaltaVan.LabAssistant.Devices.Protocols.RS485;
using GaltaVan.LabAssistant.Security;
using GaltaVan.Util;
using SerialInstruments;

namespace GaltaVan.Tests.Accessories
{
	/// <summary>
	/// The TAM Air thermostat on its CompoWay bus, as the server opens the bus on the controller's
	/// port: the bus manager finds the controller (its stand-in, CompoWayThermostat) by its model,
	/// makes the thermostat's device, and the target temperature a client sets reaches the
	/// controller, whose temperature follows it; a target above the settable range is refused.
	/// </summary>
	public class TAMAirThermostatTests
	{
		/// <summary>The serial line to the controller: whole frames (STX ... ETX, BCC) go to it.</summary>
		private class ControllerPort : ReceiverSocket
		{
			private readonly CompoWayThermostat controller;
			/// <summary>
			/// Bytes of the frame being received, from its STX up to and including its check byte.
			/// </summary>
			private readonly List<byte> frame = new List<byte>();
			/// <summary>
			/// True when the previous byte was the ETX, so the current byte is the block check
			/// character.
			/// </summary>
			private bool bccNext;

			public ControllerPort(CompoWayThermostat controller)
			{
				this.controller = controller;
			}

			public override void receiveForwardPacket(Packet packet, int hTarget)
			{
				for (int i = packet.start; i < packet.end; i++)
				{
					byte b = packet.Data[i];
					// An STX starts a new frame and drops any partial bytes, except when it
					// arrives as the check byte, whose value may be 0x02.
					if (b == 0x02 && !bccNext)
						frame.Clear();
					frame.Add(b);
					if (bccNext)
					{
						// The frame is complete with its check byte; a null answer means nothing
						// is sent back.
						byte[] answer = controller.AnswerFrame(frame.ToArray());
						frame.Clear();
						if (answer != null)
							relayBackwardPacket(new UnmanagedPacket(answer), hTarget);
					}
					// This is set only after the byte has been handled, so a check byte equal to
					// 0x03 does not arm another one: for STX … ETX 0x03, the ETX sets it and the
					// 0x03 clears it.
					bccNext = !bccNext && b == 0x03;
				}
			}

			public override bool isSuccessfullyConnected()
			{
				// Always reports a connection, so the bus uses the port at once.
				return true;
			}
		}

		[Test]
		public void TheThermostatFollowsTheTargetAClientSetsAndRefusesOneOutOfRange()
		{
			AppDomain domain = AppDomain.CreateDomain("TAMAirThermostat", null, AppDomain.CurrentDomain.SetupInformation);
			try
			{
				domain.DoCallBack(ThermostatFollowsTarget);
			}
			finally
			{
				AppDomain.Unload(domain);
			}
		}

		private static double Read(TAMAirThermostatDevice thermostat, string path)
		{
			DoubleEx value = ((FloatValue)thermostat.GetValue(path)).Get();
			return value.Valid ? value.Value : double.NaN;
		}

		private static void ThermostatFollowsTarget()
		{
			PrimitiveTypes.registerTypes();
			UserManagerProxy.InitCurrent(null);
			tamairserver::LabAssistantServerAddOn.Initialize();
			CompoWayBusManager manager = new CompoWayBusManager(new CompoWay485Bus(new ControllerPort(new CompoWayThermostat())));
			manager.Open();
			try
			{
				TAMAirThermostatDevice thermostat;
				DateTime end = DateTime.Now.AddSeconds(30);
				while ((thermostat = DeviceManager.Local.GetDevices().OfType<TAMAirThermostatDevice>().FirstOrDefault()) == null)
				{
					Assert.Less(DateTime.Now, end, "the bus manager made no thermostat for the controller");
					Thread.Sleep(200);
				}
				const string temperature = "volatileData.publicData.stateData.temperature";
				end = DateTime.Now.AddSeconds(20);
				// The value reads as NaN until the device has polled a first temperature.
				while (double.IsNaN(Read(thermostat, temperature)))
				{
					Assert.Less(DateTime.Now, end, "the thermostat reported no temperature");
					Thread.Sleep(200);
				}
				double start = Read(thermostat, temperature);

				thermostat.SetTargetTemperature(35);
				// The target is read back without waiting, so setting it must store it straight
				// away.
				Assert.AreEqual(35, Read(thermostat, "persistentData.publicData.targetTemperature"), 1e-9);
				end = DateTime.Now.AddSeconds(30);
				// The condition is negated so that a NaN reading keeps the loop waiting rather
				// than ending it.
				while (!(Read(thermostat, temperature) > start + 0.2))
				{
					Assert.Less(DateTime.Now, end, "the temperature stays at " + Read(thermostat, temperature) + " °C");
					Thread.Sleep(200);
				}

				thermostat.SetTargetTemperature(120);
				// Asking for 120 °C leaves the stored target at the 35 °C set before.
				Assert.AreEqual(35, Read(thermostat, "persistentData.publicData.targetTemperature"), 1e-9);
			}
			finally
			{
				manager.Close();
				tamairserver::LabAssistantServerAddOn.ShutDown();
			}
		}
	}
}
