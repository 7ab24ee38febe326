using NUnit.Framework;
using GaltaVan.UI;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal;

namespace GaltaVan.Tests.Tam3
{
	/// <summary>
	/// The multi-calorimeter's channel box (MultiCalControl) before a device is assigned.
	/// </summary>
	public class MultiCalControlTests
	{
		[Test]
		public void SingleSelectionKeepsTheFirstOfTheChannelsPickedBeforeADevice()
		{
			using (MultiCalControl control = new MultiCalControl())
			{
				control.setSelectedIndices(new[] { 2, 5 });
				control.SelectionMode = ElementSelectionMode.Single;
				Assert.AreEqual(2, control.SelectedIndex);
			}
		}
	}
}
