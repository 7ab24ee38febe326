/*
 * Drives the report editor through a real, shown form: the zoom box parser, the scroll bar after a
 * resize at the fit-width zoom, zooming by a dragged box, snapping a dragged box to the grid,
 * removing a label that depends on a deleted plot, and copying a selected graph. EmptyReport and
 * Mouse are shared helpers. Each form sits in a using block, so the window is disposed even when
 * an assertion throws. The grid test changes paper that new layouts share, and its finally block
 * puts the margin back for later tests.
 */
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
			// A lone percent sign holds no number, so it must also give null and not a zoom value.
			Assert.IsNull(new ReportCommand.ZoomEditor().parseString("%"));
		}

		/// <summary>
		/// Sets the size before Show so the first layout uses 1000 by 740, then pumps pending
		/// messages so the editor has laid out its page before a test reads it; the caller disposes
		/// the form.
		/// </summary>
		static ReportForm EmptyReport()
		{
			ReportForm form = new ReportForm(new ReportDocument(new ReportLayout(), new ReportData()));
			form.Size = new Size(1000, 740);
			form.Show();
			Application.DoEvents();
			return form;
		}

		static void Mouse(Control control, string handler, int x, int y)
		{
			// Looks up the protected handler by name on Control, for example "OnMouseDown";
			// because the method is virtual, the editor's override runs. The event is one
			// left-button click with no wheel delta, and the pump afterwards lets any resulting
			// layout or painting finish.
			typeof(Control).GetMethod(handler, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
				.Invoke(control, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
			Application.DoEvents();
		}

		[Test]
		public void AtTheFitWidthZoomTheVerticalScrollBarStaysAfterTheWindowIsResized()
		{
			using (ReportForm form = EmptyReport())
			{
				// Growing the window from 1000 by 740 to 1100 by 800 makes the editor fit the page
				// to the new width.
				form.Size = new Size(1100, 800);
				Application.DoEvents();
				ScrollBar vertical = null;
				foreach (Control control in form.getEditor().Controls)
					if (control is VScrollBar)
						vertical = (ScrollBar) control;
				Assert.IsTrue(vertical.Visible, "the page fitted to the width is taller than the view");
			}
		}

		/// <summary>
		/// Both cases drag toward the upper left, so the release point is smaller than the press
		/// point on both axes; one drag is wider than tall and the other taller than wide.
		/// </summary>
		[TestCase(-300, -60)]
		[TestCase(-60, -300)]
		public void AZoomBoxDraggedLeftOrUpZoomsOnTheMiddleOfTheDraggedArea(int dx, int dy)
		{
			using (ReportForm form = EmptyReport())
			{
				ReportEditor editor = form.getEditor();
				// In zoom mode, press, drag and release draw a zoom box instead of selecting.
				editor.CommandListener.processCommand(ReportCommand.ZOOM_MODE, null);
				// The editor hands out its own transform, which the zoom changes.
				TransformXY before = new TransformXY();
				before.Set(editor.getTransformXY());
				// For (-300, -60) the press is at (600, 500) and the release at (300, 440), so the
				// dragged area's middle is (450, 470).
				int x = 600, y = 500;
				Mouse(editor, "OnMouseDown", x, y);
				Mouse(editor, "OnMouseMove", x + dx, y + dy);
				Mouse(editor, "OnMouseUp", x + dx, y + dy);
				TransformXY after = editor.getTransformXY();
				Assert.Greater(after.scaleX, before.scaleX * 2, "zoomed in");
				// The view's centre pixel is mapped back to the page with the new transform, then
				// into pre-zoom pixels with the old one; it must land within 2 pixels of the
				// drag's middle, e.g. 600 + (-300) / 2 = 450.
				PointD middle = after.InverseTransform(new PointD(editor.ClientSize.Width / 2.0, editor.ClientSize.Height / 2.0));
				Assert.AreEqual(x + dx / 2.0, before.TransformX(middle.X), 2, "the middle of the view is the middle of the dragged area");
				Assert.AreEqual(y + dy / 2.0, before.TransformY(middle.Y), 2);
			}
		}

		[Test]
		public void WithTheRightMarginMovedABoxSnapsToTheGridThatStartsAtTheLeftMargin()
		{
			PaperInfo paper = new ReportLayout().PaperInfo;
			double rightMargin = paper.bottomRightMargin.X;
			// The paper that a new layout shares, as the ruler leaves it when its right margin is dragged.
			paper.bottomRightMargin.X = UnitUtil.fromMM(20);
			try
			{
				using (ReportForm form = EmptyReport())
				{
					ReportEditor editor = form.getEditor();
					editor.CommandListener.processCommand(ReportCommand.SELECT_MODE, null);
					editor.addRTFElement(@"{\rtf1 Sample A}");
					PaperSpaceLayoutBox box = (PaperSpaceLayoutBox) editor.ReportManager.getLayoutObject(0);
					TransformXY transform = editor.getTransformXY();
					// The press is at the box's centre, converted from page units to client pixels
					// with the current transform.
					int x = (int) transform.TransformX(box.topLeft.X + box.currentExtent.X / 2), y = (int) transform.TransformY(box.topLeft.Y + box.currentExtent.Y / 2);
					Mouse(editor, "OnMouseDown", x, y);
					// The box is dragged 41 pixels to the right in two moves, with no vertical
					// movement, and released there.
					Mouse(editor, "OnMouseMove", x + 20, y);
					Mouse(editor, "OnMouseMove", x + 41, y);
					Mouse(editor, "OnMouseUp", x + 41, y);
					// Counts the left edge's distance from the left margin in 1/16-inch grid
					// steps: an edge 0.5 inch right of the margin gives 8. The count must be a
					// whole number to within 1e-6.
					double steps = (box.topLeft.X - paper.topLeftMargin.X) / UnitUtil.fromInch(0.0625);
					Assert.AreEqual(System.Math.Round(steps), steps, 1e-6, "the box's left edge is on a grid point");
				}
			}
			finally
			{
				paper.bottomRightMargin.X = rightMargin;
			}
		}

		[Test]
		public void ALabelOnTwoAreaPlotsIsRemovedWithTheSecondPlot()
		{
			PrimitiveTypes.registerTypes();
			TableValue table = new TableValue();
			IDoubleVector time = table.addTimeColumn("time", "Time");
			IDoubleVector heatflow = table.addDoubleColumn("heatflow", "Heat flow", "Heat flow", "W");
			// Five rows: time 0 to 40 in steps of 10, and heat flow 0 to 0.004 W.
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
			// The generator finds this empty graph box by the name "commonGraph". It spans 25 to
			// 105 mm down the page, so the label placed at 120 mm lies below it.
			box.HandledKey = layout.getNamingContext().getHandledName("commonGraph");
			box.SetInfo(new GraphLayoutObjectInfo(new GraphManipulator().getGraphData()));
			box.appearance = new BoxAppearance();
			layout.layoutObjects = new LayoutObject[] { box };
			ReportGenerator generator = new ReportGenerator(layout);
			generator.begin();
			// AddTable returns each plot's name. Both plots show the same table and differ only in
			// their label, and the names are kept to build the label's dependency paths.
			GraphInterface graph = generator.getGraph("commonGraph").print("Graph 1");
			string plotA = graph.AddTable(new ExternalValue(table), "time", "heatflow", "Sample A");
			string plotB = graph.AddTable(new ExternalValue(table), "time", "heatflow", "Sample B");
			ReportDocument document = generator.end();
			// A label on both area plots, with the dependencies that the integrator gives it.
			ReportLayout generated = document.getReportLayout();
			PaperSpaceLayoutBox label = new PaperSpaceLayoutBox();
			label.topLeft = new PointD(UnitUtil.fromMM(25), UnitUtil.fromMM(120));
			label.currentExtent = new PointD(UnitUtil.fromMM(50), UnitUtil.fromMM(10));
			label.SetIndexPage(0);
			// Taking a unique name from the generated layout's naming context keeps the label's
			// key apart from the graph's.
			label.HandledKey = generated.getNamingContext().createUniqueName("rtf");
			RTFLabelLayoutObjectInfo text = new RTFLabelLayoutObjectInfo();
			text.defaultFont = new FontDescr(new Font("Times New Roman", 12));
			text.rtfLabel = @"{\rtf1 Area}";
			label.SetInfo(text);
			label.appearance = new BoxAppearance();
			HandledName graphName = generated.layoutObjects[0].HandledKey;
			// The label depends on the graph box itself and on each plot through the path "plots."
			// plus the plot name.
			label.AddExplicitDependency(graphName);
			label.AddExplicitDependency(graphName, "plots." + plotA);
			label.AddExplicitDependency(graphName, "plots." + plotB);
			generated.layoutObjects = new LayoutObject[] { generated.layoutObjects[0], label };
			using (ReportForm form = new ReportForm(document))
			{
				form.Size = new Size(1000, 740);
				form.Show();
				Application.DoEvents();
				ReportEditor editor = form.getEditor();
				Assert.AreEqual(2, editor.ReportManager.getNumLayoutObjects());
				((GraphViewElement) editor.getEditElement(editor.getLayoutObjectInteractor(0))).RemovePlot(plotB);
				// The pump lets the removal of plot B reach the layout before the objects are
				// counted.
				Application.DoEvents();
				Assert.AreEqual(1, editor.ReportManager.getNumLayoutObjects(), "the label goes with the area plot that it names");
			}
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
				// Selects the graph, the only layout object, by its key.
				form.getEditor().SetSelectedObject(form.getEditor().ReportManager.getLayoutObject(0).Key);
				Application.DoEvents();
				// Clearing first means the metafile can only be on the clipboard because of
				// CopySelection.
				Clipboard.Clear();
				form.getEditor().CopySelection();
				Assert.IsTrue(Clipboard.ContainsData(DataFormats.EnhancedMetafile));
			}
		}
	}
}
