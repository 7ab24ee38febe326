using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal;
using NUnit.Framework;

namespace GaltaVan.Tests.Tam4
{
	/// <summary>The client's windows of the TAM4 instruments (run under Xvfb).</summary>
	public class ClientTests
	{
		[Test]
		public void TheMultiCalorimetersChannelBoxIsMadeWithItsEditBoxPlaced()
		{
			// The multi-calorimeter's window holds this box; it makes its edit box in its own
			// constructor, after its base lays it out.
			using (MultiCalControl channels = new MultiCalControl())
			{
				channels.CreateControl();
				Assert.AreEqual(1, channels.Controls.Count, "the channel box holds no edit box");
				Assert.IsTrue(channels.ClientRectangle.Contains(channels.Controls[0].Bounds), "the edit box is not placed in the box");
			}
		}
	}
}
