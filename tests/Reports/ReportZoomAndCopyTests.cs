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

		[Test]
		public void ASelectedGraphIsCopiedToTheClipboardAsAMetafile()
		{
			PrimitiveTypes.registerTypes();
			TableValue table = new TableValue();
			IDoubleVector time = table.addTimeColumn("time", "Time");
			IDoubleVector heatflow = table.addDoubleColumn("heatflow", "Heat flow", "Heat flow", "W");
			for (int i = 0; i < 5; i++)
			{
				time.Add(10.0 * i);
				heatflow.Add(0.001 * i);
			}
			ReportLayout layout = new ReportLayout();
			PaperSpaceLayoutBox box = new PaperSpaceLayoutBox();
			box.topLeft = new PointD(UnitUtil.fromMM(25), UnitUtil.fromMM(25));
			box.currentExtent = new PointD(UnitUtil.fromMM(160), UnitUtil.fromMM(80));
			box.SetIndexPage(0);
			box.HandledKey = layout.getNamingContext().getHandledName("commonGraph");
			box.SetInfo(new GraphLayoutObjectInfo(new GraphManipulator().getGraphData()));
			box.appearance = new BoxAppearance();
			layout.layoutObjects = new LayoutObject[] { box };
			ReportGenerator generator = new ReportGenerator(layout);
			generator.begin();
			generator.getGraph("commonGraph").print("Graph 1").AddTable(new ExternalValue(table), "time", "heatflow", "Sample A");
			using (ReportForm form = new ReportForm(generator.end()))
			{
				form.Size = new Size(1000, 740);
				form.Show();
				Application.DoEvents();
				form.getEditor().SetSelectedObject(form.getEditor().ReportManager.getLayoutObject(0).Key);
				Application.DoEvents();
				Clipboard.Clear();
				form.getEditor().CopySelection();
				Assert.IsTrue(Clipboard.ContainsData(DataFormats.EnhancedMetafile));
			}
		}
	}
}
