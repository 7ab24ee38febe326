/*
 * Each case runs in its own application domain and builds a server device over an instrument port
 * talking to a simulated meter. Connect waits until both the device's channel controller and the
 * matching client device exist, then attaches a Samples listener that collects every reading the
 * poller delivers. The cases either wait for readings through Samples, or swap in a meter subclass
 * that garbles answers or records the commands it is sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NUnit.Framework;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters;
using GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters.HP34401a;
using GaltaVan.LabAssistant.Security;
using SerialInstruments;

namespace GaltaVan.Tests.Accessories
{
	/// <summary>
	/// The HP 34401A through its SCPI driver: the server device configures the meter and polls its
	/// readings, which reach the channel controller; a client's range command reaches the meter.
	/// Each case runs in an application domain of its own, unloaded after it, as the meter's
	/// poller runs until the meter is lost.
	/// </summary>
	public class MultimeterTests
	{
		/// <summary>
		/// OnSampleRead is called from the poller's thread and the test thread reads through
		/// WaitFor and All, so every access to the list is made under its lock.
		/// </summary>
		private class Samples : ChannelControllerListener
		{
			private readonly List<double> values = new List<double>();

			public void OnSampleRead(double time, int channel, double value)
			{
				lock (values)
				{
					values.Add(value);
					Monitor.PulseAll(values);
				}
			}

			/// <summary>Waits for the first reading that matches.</summary>
			internal double WaitFor(Func<double, bool> match, int index)
			{
				DateTime end = DateTime.Now.AddSeconds(20);
				lock (values)
				{
					for (;;)
					{
						for (; index < values.Count; index++)
							if (match(values[index]))
								return values[index];
						Assert.Less(DateTime.Now, end, "no such reading came");
						Monitor.Wait(values, 500);
					}
				}
			}

			internal double[] All
			{
				get { lock (values) return values.ToArray(); }
			}
		}

		/// <summary>A meter whose every other answer to READ? is not a number.</summary>
		private class GarblingMeter : Multimeter34401A
		{
			private int reads;

			public override string Answer(string command)
			{
				if (command == "READ?" && ++reads % 2 == 0)
					return "+2.5E+0#\u00ff";
				return base.Answer(command);
			}
		}

		/// <summary>A meter that keeps every command it is sent.</summary>
		private class RecordingMeter : Multimeter34401A
		{
			private readonly List<string> commands = new List<string>();

			internal string[] Commands
			{
				get { lock (commands) return commands.ToArray(); }
			}

			public override string Answer(string command)
			{
				lock (commands)
					commands.Add(command);
				return base.Answer(command);
			}
		}

		private static void RunAlone(CrossAppDomainDelegate test)
		{
			AppDomain domain = AppDomain.CreateDomain("Multimeter", null, AppDomain.CurrentDomain.SetupInformation);
			try
			{
				domain.DoCallBack(test);
			}
			finally
			{
				AppDomain.Unload(domain);
			}
		}

		private static Samples Connect(Multimeter34401A meter, out HP34401Device client)
		{
			PrimitiveTypes.registerTypes();
			UserManagerProxy.InitCurrent(null);
			new HP34401AServerProduct();
			HP34401AServerDevice device = new HP34401AServerDevice(new InstrumentPort(meter));
			DateTime end = DateTime.Now.AddSeconds(20);
			// Ends only when both exist; client is assigned by the second test, which runs only
			// once the channel controller is there, so it is always set when the loop exits.
			while (device.getChannelControllerRPC() == null || (client = DeviceManager.Local.GetDevices().OfType<HP34401Device>().FirstOrDefault()) == null)
			{
				Assert.Less(DateTime.Now, end, "the meter did not start");
				Thread.Sleep(100);
			}
			Samples samples = new Samples();
			// The listener is attached after the device started, so readings from before that
			// point are not seen.
			device.getChannelControllerRPC().addListener(samples);
			return samples;
		}

		[Test]
		public void ReadingsArriveAndFollowTheRangeTheClientSets()
		{
			RunAlone(ReadingsFollowRange);
		}

		private static void ReadingsFollowRange()
		{
			HP34401Device client;
			Samples samples = Connect(new Multimeter34401A(), out client);
			double reading = samples.WaitFor(v => true, 0);
			Assert.AreEqual(2.5, reading, 0.1);

			// Readings from before the range change are skipped by starting WaitFor after them.
			int seen = samples.All.Length;
			client.SetChannelFunction(0, "VOLT:DC", 1.0, 0.001);
			client.RestartScan();
			// With a 1.0 range below the 2.5 the meter reads, the reading expected is the
			// over-range value 9.9E37; any reading above 1e30 is accepted as it.
			Assert.AreEqual(9.9E37, samples.WaitFor(v => v > 1e30, seen), 1e30);
		}

		[Test]
		public void AReadingThatIsNoNumberIsDroppedAndPollingGoesOn()
		{
			RunAlone(GarbledReadingsDropped);
		}

		private static void GarbledReadingsDropped()
		{
			HP34401Device client;
			Samples samples = Connect(new GarblingMeter(), out client);
			// Four readings must arrive, which needs polling to go past the garbled answers; each
			// stored reading must then be near 2.5, so no garbled one was stored.
			samples.WaitFor(v => true, 3);
			foreach (double value in samples.All)
				Assert.AreEqual(2.5, value, 0.1);
		}

		[Test]
		public void NoIntegrationTimeIsSentForFunctionsThatHaveNone()
		{
			RunAlone(NoNplcWithoutIntegration);
		}

		private static void NoNplcWithoutIntegration()
		{
			HP34401Device client;
			RecordingMeter meter = new RecordingMeter();
			Connect(meter, out client);
			// Frequency and continuity take NaN as range; only the DC voltage function, sent last,
			// may produce an NPLC command.
			client.SetChannelFunction(0, "FREQ", double.NaN, 10);
			client.SetChannelFunction(0, "CONT", double.NaN, 10);
			client.SetChannelFunction(0, "VOLT:DC", 1.0, 10);
			DateTime end = DateTime.Now.AddSeconds(20);
			// Commands are sent asynchronously, so the test waits for the last function's command
			// before counting NPLC commands.
			while (!meter.Commands.Contains("SENSE:VOLT:NPLC 10"))
			{
				Assert.Less(DateTime.Now, end, "the meter did not get the last function");
				Thread.Sleep(100);
			}
			CollectionAssert.AreEqual(new[] { "SENSE:VOLT:NPLC 10" }, meter.Commands.Where(c => c.Contains("NPLC")));
		}
	}
}
