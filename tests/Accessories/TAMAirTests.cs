extern alias tamairserver;

using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using NUnit.Framework;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir;
using GaltaVan.LabAssistant.Security;
using GaltaVan.Util;

namespace GaltaVan.Tests.Accessories
{
	/// <summary>
	/// The TAM Air calorimeter as the server runs it: the TAM Air server add-on polls for data
	/// loggers, finds the logger's stand-in (stubs/Instruments/PicoHRDL) and makes the calorimeter's
	/// server device, whose poller reads the channels' voltages; a channel's heat flow is its
	/// differential voltage times the calorimeter's voltage to power factor (7.6 W/V at first).
	/// </summary>
	public class TAMAirTests
	{
		[DllImport("PicoHRDL")]
		private static extern void HRDLEmulationSetVoltage(short channel, double volts);

		[Test]
		public void AChannelsHeatFlowFollowsItsSignal()
		{
			AppDomain domain = AppDomain.CreateDomain("TAMAir", null, AppDomain.CurrentDomain.SetupInformation);
			try
			{
				domain.DoCallBack(HeatFlowFollowsSignal);
			}
			finally
			{
				AppDomain.Unload(domain);
			}
		}

		/// <summary>The heat flow, NaN while it has no value yet.</summary>
		private static double Watts(FloatValue heatFlow)
		{
			DoubleEx value = heatFlow.Get();
			return value.Valid ? value.Value : double.NaN;
		}

		private static void HeatFlowFollowsSignal()
		{
			PrimitiveTypes.registerTypes();
			UserManagerProxy.InitCurrent(null);
			HRDLEmulationSetVoltage(1, 200e-6);
			tamairserver::LabAssistantServerAddOn.Initialize();
			try
			{
				TAMAirDevice calorimeter = null;
				DateTime end = DateTime.Now.AddSeconds(30);
				while ((calorimeter = DeviceManager.Local.GetDevices().OfType<TAMAirDevice>().FirstOrDefault()) == null)
				{
					Assert.Less(DateTime.Now, end, "the add-on made no calorimeter for the data logger");
					Thread.Sleep(200);
				}
				Assert.AreEqual(8, calorimeter.NumCalorimeters);
				FloatValue heatFlow = calorimeter.GetCurrentSignal(0);
				end = DateTime.Now.AddSeconds(30);
				while (!(Math.Abs(Watts(heatFlow) - 7.6 * 200e-6) < 1e-4))
				{
					Assert.Less(DateTime.Now, end, "channel 1's heat flow is " + Watts(heatFlow) + " W");
					Thread.Sleep(200);
				}
			}
			finally
			{
				tamairserver::LabAssistantServerAddOn.ShutDown();
			}
		}
	}
}
