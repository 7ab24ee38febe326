using System;
using NUnit.Framework;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat;
using GaltaVan.Util;

namespace GaltaVan.Tests.Tam3
{
	/// <summary>
	/// The TAM3 thermostat as the server runs it on the emulated bus: the emulated thermostat
	/// announces itself, the thermostat product makes its server device, and the device's bath
	/// supervisor regulates the emulated bath to the target temperature it is given.
	/// </summary>
	public class ThermostatTests
	{
		[Test]
		public void TheEmulatedThermostatIsServedAndReachesANewTargetTemperature()
		{
			using (Tam3Emulation emulation = new Tam3Emulation())
			{
				emulation.Start();
				ThermostatServerDevice thermostat = Tam3Emulation.WaitForDevice<ThermostatServerDevice>(d => true);
				Assert.IsNotNull(thermostat, "the thermostat product made no device for the emulated thermostat");
				Assert.AreEqual(Tam3Emulation.TemperatureSourceId.ToString(), thermostat.IdDevice);

				BathMeasurer measurer = thermostat.SupervisorServer.BathMeasurer;
				Func<double> bath = () => measurer.getBathTemperature(AbsTime.Undefined);
				double temperature = Tam3Emulation.WaitFor(bath, t => !double.IsNaN(t), 30);
				double target = Math.Round(temperature, 2) + 0.03;
				thermostat.SupervisorServer.SetTargetTemperature(target, false, null);

				temperature = Tam3Emulation.WaitFor(bath, t => Math.Abs(t - target) < 0.005, 180);
				Assert.AreEqual(target, temperature, 0.005, "the bath did not reach its new target");
			}
		}
	}
}
