using System;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Threading;
using NUnit.Framework;
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Implementations.Hart.Thermometers.Hart1522;
using GaltaVan.LabAssistant.Security;
using SerialInstruments;

namespace GaltaVan.Tests.Accessories
{
	/// <summary>
	/// The Hart 1522 through its driver: the server device polls the probe ("t"), and its readings
	/// reach the client's device and the temperature history. Each case runs in an application
	/// domain of its own, unloaded after it, as the poller runs until the thermometer is lost.
	/// </summary>
	public class ThermometerTests
	{
		/// <summary>A thermometer whose every other answer has no unit after the number.</summary>
		private class UnitlessThermometer : Thermometer1522
		{
			private int reads;

			public override string Answer(string command)
			{
				if (command == "t" && ++reads % 2 == 0)
					return "t: 99.9";
				return base.Answer(command);
			}
		}

		private static void RunAlone(CrossAppDomainDelegate test)
		{
			AppDomain domain = AppDomain.CreateDomain("Thermometer", null, AppDomain.CurrentDomain.SetupInformation);
			try
			{
				domain.DoCallBack(test);
			}
			finally
			{
				AppDomain.Unload(domain);
			}
		}

		/// <summary>Starts the driver on the thermometer; the history once it holds this many readings.</summary>
		private static double[] Readings(Instrument thermometer, int count, out Hart1522Device client)
		{
			PrimitiveTypes.registerTypes();
			UserManagerProxy.InitCurrent(null);
			new Hart1522ServerDevice(new InstrumentPort(thermometer));
			DateTime end = DateTime.Now.AddSeconds(20);
			for (;;)
			{
				client = DeviceManager.Local.GetDevices().OfType<Hart1522Device>().FirstOrDefault();
				if (client != null)
				{
					TableValue history = (TableValue)client.GetHistory("temperature");
					if (history.getHeight() >= count)
					{
						IDoubleVector column = history.getDoubleColumn("temperature");
						return Enumerable.Range(0, history.getHeight()).Select(i => column[i]).ToArray();
					}
				}
				Assert.Less(DateTime.Now, end, "no readings came");
				Thread.Sleep(100);
			}
		}

		[Test]
		public void TheProbeTemperatureReachesTheClient()
		{
			RunAlone(ProbeTemperatureReachesClient);
		}

		private static void ProbeTemperatureReachesClient()
		{
			Hart1522Device client;
			Assert.AreEqual(25, Readings(new Thermometer1522(), 3, out client)[0], 0.5);
			DateTime end = DateTime.Now.AddSeconds(10);
			while (double.IsNaN(client.ReadCurrentTemperature()))
			{
				Assert.Less(DateTime.Now, end, "the current temperature was not set");
				Thread.Sleep(100);
			}
			Assert.AreEqual(25, client.ReadCurrentTemperature(), 0.5);
		}

		/// <summary>
		/// Clients get the device from the server's device manager long after it was made, and may
		/// leave it unused for longer than a lease: it stays theirs while the manager holds it.
		/// </summary>
		[Test]
		public void TheDeviceOutlivesItsLeaseUntilTheServerRemovesIt()
		{
			RunAlone(DeviceOutlivesLease);
		}

		private static void DeviceOutlivesLease()
		{
			LifetimeServices.LeaseTime = LifetimeServices.RenewOnCallTime = LifetimeServices.SponsorshipTimeout = TimeSpan.FromSeconds(1);
			LifetimeServices.LeaseManagerPollTime = TimeSpan.FromMilliseconds(100);
			Hart1522Device client;
			Readings(new Thermometer1522(), 1, out client);
			RemotingServices.Marshal(client);
			ILease lease = (ILease)RemotingServices.GetLifetimeService(client);
			Thread.Sleep(3000);
			Assert.AreEqual(LeaseState.Active, lease.CurrentState);
			DeviceManager.Local.RemoveDevice(client);
			DateTime end = DateTime.Now.AddSeconds(10);
			while (lease.CurrentState != LeaseState.Expired)
			{
				Assert.Less(DateTime.Now, end, "the removed device's lease did not end");
				Thread.Sleep(100);
			}
		}

		[Test]
		public void AReadingWithoutItsUnitIsDroppedAndPollingGoesOn()
		{
			RunAlone(UnitlessReadingsDropped);
		}

		private static void UnitlessReadingsDropped()
		{
			Hart1522Device client;
			foreach (double value in Readings(new UnitlessThermometer(), 4, out client))
				Assert.AreEqual(25, value, 0.5);
		}
	}
}
