using NUnit.Framework;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter;

namespace GaltaVan.Tests.Tam3
{
	/// <summary>
	/// A calorimeter channel in the TAM3 thermostat, as the server's emulation sets it up (the
	/// emulated calorimeter at address 600, device 6000, in the emulated bath): the calorimeter
	/// product of the TAM3 add-on makes its server device, whose supervisor follows the channel's
	/// heat flow signal.
	/// </summary>
	public class CalorimeterTests
	{
		[Test]
		public void TheEmulatedCalorimeterChannelsSignalIsRead()
		{
			using (Tam3Emulation emulation = new Tam3Emulation())
			{
				MockCalorimeter.createCalorimeter(emulation.Emulator, 600, 6000, emulation.Thermostat);
				emulation.Start();
				CalorimeterServerDevice calorimeter = Tam3Emulation.WaitForDevice<CalorimeterServerDevice>(d => d.IdDevice == "6000");
				Assert.IsNotNull(calorimeter, "the calorimeter product made no device for the emulated calorimeter");

				double signal = Tam3Emulation.WaitFor(() => calorimeter.currentSignalValue.Get().ToNullable() ?? double.NaN, s => !double.IsNaN(s), 120);
				Assert.IsFalse(double.IsNaN(signal), "no heat flow signal was read from the channel");
				Assert.Less(System.Math.Abs(signal), 1e-3, "an empty channel's heat flow is near zero");
			}
		}
	}
}
