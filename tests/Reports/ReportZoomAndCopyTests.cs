using System.Drawing;
using System.Windows.Forms;
using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.LabAssistant.Report;
using GaltaVan.LabAssistant.Report.Generator;
using GaltaVan.LabAssistant.Report.Graph;
using GaltaVan.Util;
using NUnit.Framework;
using Assert = NUnit.Framework.Assert;

namespace GaltaVan.Tests.Reports
{
	public class ReportZoomAndCopyTests
	{
		[Test]
		public void AZoomBoxLeftEmptyIsRefusedAsAZoomOutOfRange()
		{
			// What the zoom box holds when its filter took out every typed character.
			Assert.IsNull(new ReportCommand.ZoomEditor().parseString(""));
			Assert.IsNull(new ReportCommand.ZoomEditor().parseString("%"));
		}
	}
}
