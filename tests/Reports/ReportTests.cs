/*
 * Exercises reports end to end: built from a layout, generated, saved and read back, opened in the
 * report editor, drawn to bitmaps, and edited through the graph dialog's pages. Layouts come from
 * ResultsLayout, which places a text box "text" above a graph box "commonGraph" through AddBox,
 * and tables come from HeatFlow. Each generation calls the ReportGenerator in the order begin,
 * print into named boxes, then end, which returns the document. Editor tests show a ReportForm,
 * pump pending messages with DoEvents, and drive the editor through Mouse, which calls its
 * protected mouse handlers by reflection. Find and Shown locate controls in dialog pages and bind
 * them, and the static Documents retriever holds the document root shared by the tests that need
 * one.
 */
using System.Drawing;
using System.IO;
using GaltaVan.DataSets;
using GaltaVan.Documents;
using GaltaVan.LabAssistant.Report;
using GaltaVan.LabAssistant.Report.Generator;
using GaltaVan.LabAssistant.Report.Graph;
using GaltaVan.UI;
using GaltaVan.Util;
using NUnit.Framework;
using Assert = NUnit.Framework.Assert;

namespace GaltaVan.Tests.Reports
{
	/// <summary>
	/// Has no instance state. The one shared value is the static Documents retriever, whose root
	/// the column-page test replaces on each run.
	/// </summary>
	public class ReportTests
	{
		/// <summary>A box of the layout, as the editor makes it, on the first page.</summary>
		static PaperSpaceLayoutBox AddBox(ReportLayout layout, string name, LayoutObjectInfo info, double top)
		{
			PaperSpaceLayoutBox box = new PaperSpaceLayoutBox();
			// Sizes are kept in layout units converted from millimetres: the box spans 25 to 185
			// mm across and 40 mm down from the given top, so a top of 80 covers 80 to 120 mm.
			box.topLeft = new PointD(UnitUtil.fromMM(25), UnitUtil.fromMM(top));
			box.currentExtent = new PointD(UnitUtil.fromMM(160), UnitUtil.fromMM(40));
			box.SetIndexPage(0);
			// The key is a handled name from the layout's own naming context, so the generator and
			// flow dependencies can find the box by this name.
			box.HandledKey = layout.getNamingContext().getHandledName(name);
			box.SetInfo(info);
			box.appearance = new BoxAppearance();
			// The array is replaced by one with the box appended, so boxes stand in the order
			// AddBox is called; the tests rely on this when they read index 0 as the text and 1 as
			// the graph.
			layout.layoutObjects = ArrayUtilities.Add(layout.layoutObjects, box);
			return box;
		}

		/// <summary>The layout that a results report is generated from: a text box "text" above a
		/// graph "commonGraph".</summary>
		static ReportLayout ResultsLayout()
		{
			ReportLayout layout = new ReportLayout();
			RTFLabelLayoutObjectInfo text = new RTFLabelLayoutObjectInfo();
			text.defaultFont = new FontDescr(new Font("Times New Roman", 12));
			text.rtfLabel = " ";
			// The text box spans 25 to 65 mm down, so the graph box added at 80 mm starts 15 mm
			// below it on the same page.
			AddBox(layout, "text", text, 25);
			// The graph box takes the graph data of a fresh GraphManipulator, that is, a graph
			// with no plots yet.
			AddBox(layout, "commonGraph", new GraphLayoutObjectInfo(new GraphManipulator().getGraphData()), 80);
			return layout;
		}

		static TableValue HeatFlow()
		{
			// Registered before the table is built, as every test here that builds value tables
			// does first.
			PrimitiveTypes.registerTypes();
			TableValue table = new TableValue();
			IDoubleVector time = table.addTimeColumn("time", "Time");
			IDoubleVector heatflow = table.addDoubleColumn("heatflow", "Heat flow", "Heat flow", "W");
			// Five rows: times 0, 10, 20, 30 and 40, with heat flows 0 to 0.004 W in steps of
			// 0.001, so the time span is 40.
			for (int i = 0; i < 5; i++)
			{
				time.Add(10.0 * i);
				heatflow.Add(0.001 * i);
			}
			return table;
		}

		[Test]
		public void ReportGeneratedFromATableIsSavedAndReadBack()
		{
			DataSet results = new DataSet();
			results.addValue(HeatFlow(), "heatflow");
			ReportGenerator generator = new ReportGenerator(ResultsLayout());
			// The generator is used in a fixed order: begin, then printing into the boxes looked
			// up by name, then end, which returns the finished document.
			generator.begin();
			generator.getRTF("text").print(@"{\rtf1 Sample A}");
			GraphInterface graph = generator.getGraph("commonGraph").print("Graph 1");
			// AddTable returns the id of the new plot, which is kept to find the same plot in the
			// graph read back from disk.
			string plotId = graph.AddTable(new ExternalValue(results.getValue("heatflow")), "time", "heatflow", "Sample A");
			ReportDocument document = generator.end();

			// A new GUID in the name keeps runs from writing over one another's files; the
			// extension is the one used for report files.
			string path = Path.Combine(Path.GetTempPath(), "report-" + System.Guid.NewGuid() + ".larpt");
			try
			{
				document.SaveAs(new DiskFile(path), document.Writer);
				// Registering the reader lets DocumentManager find a reader for the file when it
				// is read back by document type.
				DocumentManager.RegisterReader(typeof(LabAssistantReportFileReader));
				ReportDocument read = (ReportDocument) DocumentManager.ReadDocument(new DiskFile(path), typeof(ReportDocument));

				LayoutObject[] objects = read.getReportLayout().layoutObjects;
				Assert.AreEqual(2, objects.Length);
				StringAssert.Contains("Sample A", ((RTFLabelLayoutObjectInfo) objects[0].Info).rtfLabel);
				// The read graph data is wrapped in a manipulator so the plot can be looked up by
				// the id AddTable returned.
				GraphManipulator readGraph = new GraphManipulator(((GraphLayoutObjectInfo) objects[1].Info).getGraphData());
				DataSet plot = readGraph.getPlotData(plotId);
				Assert.AreEqual("time", plot.getString("xColumn"));
				Assert.AreEqual("heatflow", plot.getString("yColumn"));
				Assert.AreEqual(0, ((PaperSpaceLayoutBox) objects[1]).IndexPage.Value, "the graph stays on the first page below the text");
			}
			finally
			{
				// Runs whether the asserts pass or throw, so no temporary report is left behind.
				File.Delete(path);
			}
		}

		[Test]
		public void ABoxThatFlowsPastThePageBottomGoesToTheNextPage()
		{
			ReportLayout layout = ResultsLayout();
			PaperSpaceLayoutBox graphBox = (PaperSpaceLayoutBox) layout.layoutObjects[1];
			// The graph box starts 80 mm down; at 240 mm high it would end 320 mm down, so it
			// cannot stay on the first page.
			graphBox.currentExtent.Y = UnitUtil.fromMM(240);
			DataSet generationData = new DataSet();
			// Makes the graph flow after the text box with a 5 mm gap, stored as one entry of the
			// flowDependencies vector in the box's generation data.
			generationData.newVector("flowDependencies").Add(
				new FlowDependency(layout.layoutObjects[0].HandledKey, (int) UnitUtil.fromMM(5), false).toDataSet());
			// The dependency's name is looked up in the naming context of the thread, as when a layout is read.
			NamingThreadContext.getThreadContext().beginContext(layout.getNamingContext());
			graphBox.generationData = new InitialBoxGenerationData(generationData);
			// Ending the context at once takes the layout's naming context off the thread again,
			// so it does not stay in effect for later code on this thread.
			NamingThreadContext.getThreadContext().endContext();

			ReportGenerator generator = new ReportGenerator(layout);
			generator.begin();
			generator.getRTF("text").print(@"{\rtf1 Sample A}");
			generator.getGraph("commonGraph").print("Graph 1");
			// The generated layout, not the input one, carries the page each box ended up on and
			// the page count.
			ReportLayout generated = generator.end().getReportLayout();

			PaperSpaceLayoutBox text = (PaperSpaceLayoutBox) generated.layoutObjects[0];
			PaperSpaceLayoutBox graph = (PaperSpaceLayoutBox) generated.layoutObjects[1];
			Assert.AreEqual(0, text.IndexPage.Value);
			Assert.AreEqual(1, graph.IndexPage.Value, "240 mm below the text do not fit on the first page");
			// After moving to the next page, the box's top is placed at the paper's top margin
			// rather than kept at its old offset.
			Assert.AreEqual(generated.PaperInfo.topLeftMargin.Y, graph.topLeft.Y, 1e-9, "it starts at the top margin");
			Assert.AreEqual(2, generated.nPages);
		}

		static void Mouse(System.Windows.Forms.Control control, string handler, int x, int y)
		{
			// Calls the protected handler of Control named by handler, such as OnMouseDown, with a
			// left-button event at x, y in the control's pixels, as a real mouse event would reach
			// it.
			typeof(System.Windows.Forms.Control).GetMethod(handler, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
				.Invoke(control, new object[] { new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.Left, 1, x, y, 0) });
			// Processes the messages the handler queued before the next step of the gesture runs.
			System.Windows.Forms.Application.DoEvents();
		}

		[Test]
		public void ABoxDraggedNearATabSnapsToItAndTheMoveIsUndoneAndRedone()
		{
			using (ReportForm form = new ReportForm(new ReportDocument(new ReportLayout(), new ReportData())))
			{
				form.Show();
				// Lets the shown form create its handles and lay itself out before the editor is
				// used.
				System.Windows.Forms.Application.DoEvents();
				ReportEditor editor = form.getEditor();
				// Puts the editor in select mode, the mode in which the press and drag below move
				// the box.
				editor.CommandListener.processCommand(ReportCommand.SELECT_MODE, null);
				// The new text box is layout object 0, the only object in the empty layout.
				editor.addRTFElement(@"{\rtf1 Sample A}");
				PaperSpaceLayoutBox box = (PaperSpaceLayoutBox) editor.ReportManager.getLayoutObject(0);
				double left = box.topLeft.X;
				// A tab 20 mm right of the box's left edge; the drag below moves the box just past
				// it.
				double tab = left + UnitUtil.fromMM(20);
				editor.ReportManager.addTab(new Tab(tab), true);

				TransformXY transform = editor.getTransformXY();
				// Screen pixel coordinates of the box's centre, where the press grabs it.
				int x = (int) transform.TransformX(left + box.currentExtent.X / 2), y = (int) transform.TransformY(box.topLeft.Y + box.currentExtent.Y / 2);
				// 20 mm converted to pixels, rounded, plus 3 pixels, so the drop lands 3 pixels
				// past the tab; if 20 mm were 76 pixels, dx would be 79.
				int dx = (int) System.Math.Round(transform.ScaleX(UnitUtil.fromMM(20))) + 3;
				Mouse(editor, "OnMouseDown", x, y);
				// A halfway move first, so the editor sees the gesture as a drag before the final
				// position.
				Mouse(editor, "OnMouseMove", x + dx / 2, y);
				Mouse(editor, "OnMouseMove", x + dx, y);
				Mouse(editor, "OnMouseUp", x + dx, y);
				// The box ends exactly on the tab despite the 3 extra pixels, showing that the
				// drop snapped to it.
				Assert.AreEqual(tab, box.topLeft.X, 1e-9, "dropped 3 pixels past the tab, the box snaps onto it");

				editor.undo();
				// The box is fetched from the manager again rather than through the earlier
				// reference, so the check holds whatever object undo puts in place.
				Assert.AreEqual(left, ((PaperSpaceLayoutBox) editor.ReportManager.getLayoutObject(0)).topLeft.X, 1e-9);
				editor.redo();
				Assert.AreEqual(tab, ((PaperSpaceLayoutBox) editor.ReportManager.getLayoutObject(0)).topLeft.X, 1e-9);
			}
		}

		/// <summary>Drags the first box by the given millimetres to the right, from its middle, and lets go;
		/// returns where its left edge lands.</summary>
		static double DragFirstBox(ReportEditor editor, double mm)
		{
			// The reference taken here is read again after the drop, so the value returned is
			// where this same box object lands.
			PaperSpaceLayoutBox box = (PaperSpaceLayoutBox) editor.ReportManager.getLayoutObject(0);
			TransformXY transform = editor.getTransformXY();
			int x = (int) transform.TransformX(box.topLeft.X + box.currentExtent.X / 2), y = (int) transform.TransformY(box.topLeft.Y + box.currentExtent.Y / 2);
			// The distance in pixels, rounded; unlike the snapping test no extra pixels are added,
			// and no tab is set in the tests that call this.
			int dx = (int) System.Math.Round(transform.ScaleX(UnitUtil.fromMM(mm)));
			Mouse(editor, "OnMouseDown", x, y);
			Mouse(editor, "OnMouseMove", x + dx / 2, y);
			Mouse(editor, "OnMouseMove", x + dx, y);
			Mouse(editor, "OnMouseUp", x + dx, y);
			return box.topLeft.X;
		}

		static double FirstBoxLeft(ReportEditor editor)
		{
			// Reads object 0 from the manager each time, so it sees whatever object undo or redo
			// has put there.
			return ((PaperSpaceLayoutBox) editor.ReportManager.getLayoutObject(0)).topLeft.X;
		}

		[Test]
		public void EachDragOfABoxIsUndoneAndRedoneOnItsOwnAndARedoneDragIsUndoneAgain()
		{
			using (ReportForm form = new ReportForm(new ReportDocument(new ReportLayout(), new ReportData())))
			{
				form.Show();
				System.Windows.Forms.Application.DoEvents();
				ReportEditor editor = form.getEditor();
				editor.CommandListener.processCommand(ReportCommand.SELECT_MODE, null);
				editor.addRTFElement(@"{\rtf1 Sample A}");
				double start = FirstBoxLeft(editor);
				// Two drags of 20 mm each give three positions: start, first and second, each
				// further right.
				double first = DragFirstBox(editor, 20);
				double second = DragFirstBox(editor, 20);
				Assert.Greater(first, start);
				Assert.Greater(second, first);

				// Traced: second, undo to first, undo to start, redo to first, redo to second,
				// undo to first; every step moves by exactly one drag.
				editor.undo();
				Assert.AreEqual(first, FirstBoxLeft(editor), 1e-9, "the second drag alone is undone");
				editor.undo();
				Assert.AreEqual(start, FirstBoxLeft(editor), 1e-9);
				editor.redo();
				Assert.AreEqual(first, FirstBoxLeft(editor), 1e-9, "the first drag alone is redone");
				editor.redo();
				Assert.AreEqual(second, FirstBoxLeft(editor), 1e-9);
				editor.undo();
				Assert.AreEqual(first, FirstBoxLeft(editor), 1e-9, "a redone drag is undone again");
			}
		}

		[Test]
		public void ADragAfterARedoIsUndoneOnItsOwn()
		{
			using (ReportForm form = new ReportForm(new ReportDocument(new ReportLayout(), new ReportData())))
			{
				form.Show();
				System.Windows.Forms.Application.DoEvents();
				ReportEditor editor = form.getEditor();
				editor.CommandListener.processCommand(ReportCommand.SELECT_MODE, null);
				editor.addRTFElement(@"{\rtf1 Sample A}");
				double first = DragFirstBox(editor, 20);
				// Undo then redo returns the box to first, so the next drag starts from a redone
				// position.
				editor.undo();
				editor.redo();
				Assert.AreEqual(first, FirstBoxLeft(editor), 1e-9);
				double second = DragFirstBox(editor, 20);
				Assert.Greater(second, first);

				// The drag made after the redo is undone by itself, leaving the box at first
				// rather than at the start.
				editor.undo();
				Assert.AreEqual(first, FirstBoxLeft(editor), 1e-9, "undo goes back to the redone place, not past it");
			}
		}

		[Test]
		public void AResultsReportIsGeneratedFromAResultsFilesDataSet()
		{
			// A results file as an experiment leaves it: experiment info, a sample and a data series.
			PrimitiveTypes.registerTypes();
			GaltaVan.LabAssistant.Security.UserManagerProxy.InitCurrent(null);
			DataSet results = new DataSet();
			DataSet experiment = results.addDataSet(null, "experimentInfo", "Experiment info");
			// The end time is 40 after the start, the same span as the table's times, 0 to 40.
			experiment.setTime("startTime", "Start time", 1.7e9);
			experiment.setTime("endTime", "End time", 1.7e9 + 40);
			DataSet administrative = experiment.addDataSet(null, "administrative", "Administrative");
			// All three administrative fields get the same text; the test checks only the sample's
			// name.
			foreach (string field in new string[] { "operator", "project", "subProject" })
				administrative.setString(field, field, "Amino acids");
			// The sample's name, Glycine, is the text the generated report is expected to contain.
			experiment.addDataSet(null, "samples", "Samples").addDataSet(null, "A", "Sample A").setString("name", "Name", "Glycine");
			// Two value columns: the plots derived from the table share one name here.
			TableValue series = HeatFlow();
			// A second value column with five equal temperatures, one per row of the heat flow
			// table.
			IDoubleVector temperature = series.addDoubleColumn("temperature", "Temperature", "Temperature", "C");
			for (int i = 0; i < 5; i++)
				temperature.Add(25);
			// Stored under dataSeries with the label "Heat flow A", the name the single plot is
			// expected to carry.
			results.addDataSet(null, "dataSeries", "Data series").addValue(series, "heatflowA", "Heat flow A");
			string path = Path.Combine(Path.GetTempPath(), "results-" + System.Guid.NewGuid() + ".rslt");
			// The results report's layout ships in the program's data folder, where the program finds it.
			string layoutFolder = Path.Combine(GaltaVan.LabAssistant.Core.LabAssistantSettings.InternalApplicationDataFolder, "Results");
			// The layout file kept with the project, found relative to the folder the test
			// assembly runs from.
			string shipped = Path.Combine(Path.GetDirectoryName(typeof(ReportTests).Assembly.Location), "../../../../Application data/Results/Results.lot");
			// Does nothing if the folder already exists.
			Directory.CreateDirectory(layoutFolder);
			// Where setup.sh made the project's own data folder the program's, the layout is there already (copied onto itself, Mono empties it).
			if (Path.GetFullPath(shipped) != Path.GetFullPath(Path.Combine(layoutFolder, "Results.lot")))
				File.Copy(shipped, Path.Combine(layoutFolder, "Results.lot"), true);
			try
			{
				// The results are saved and read back through the results file writer and reader,
				// so the report is built from what a results file holds.
				new GaltaVan.LabAssistant.Results.ResultsDocument(results).SaveAs(new DiskFile(path), new GaltaVan.LabAssistant.Results.LabAssistantResultsFileWriter());
				GaltaVan.LabAssistant.Results.ResultsDocument read = (GaltaVan.LabAssistant.Results.ResultsDocument)
					new GaltaVan.LabAssistant.Results.LabAssistantResultsFileReader().ReadDocument(new DiskFile(path));
				GaltaVan.LabAssistant.Results.ResultsReportBuilder builder = new GaltaVan.LabAssistant.Results.ResultsReportBuilder(read);
				// The client's "resultsReport" command: the wizard's choices, as it opens.
				using (GaltaVan.LabAssistant.Results.ResultsReportWizardForm wizard = new GaltaVan.LabAssistant.Results.ResultsReportWizardForm(builder.Options))
				{
					// The wizard is not shown; its settings are read as it stands when opened, the
					// choices its command would start with.
					ReportDocument report = builder.generateReport(wizard.getSettings(), wizard.getSampleAndGraphSettings());
					string text = "", names = "";
					int plots = 0;
					// Joins the RTF of every text box and counts and names the plots of every
					// graph box across the generated layout.
					foreach (LayoutObject box in report.getReportLayout().layoutObjects)
					{
						if (box.Info is RTFLabelLayoutObjectInfo)
							text += ((RTFLabelLayoutObjectInfo) box.Info).rtfLabel;
						else if (box.Info is GraphLayoutObjectInfo)
						{
							// Each entry of data.plots is one plot, so size adds the plot count
							// and each entry's name is appended with a ";"; one plot named "Heat
							// flow A" gives "Heat flow A;".
							DataSet plotsData = ((GraphLayoutObjectInfo) box.Info).getGraphData().getDataSet("data.plots");
							plots += plotsData.size();
							foreach (string key in plotsData.getKeys())
								names += plotsData.getDataSet(key).getString("name") + ";";
						}
					}
					StringAssert.Contains("Glycine", text, "the sample's name is in the report's text");
					Assert.AreEqual(1, plots, "the data series is plotted in the report's graph, once");
					Assert.AreEqual("Heat flow A;", names, "the plot is named by its data series, as the report builds its name");
				}
			}
			finally
			{
				File.Delete(path);
			}
		}

		/// <summary>The rows and right edge of the dark pixels of a bitmap.</summary>
		static int[] Ink(Bitmap bitmap)
		{
			// Each value stays -1 if no pixel is dark, as in a blank white bitmap.
			int top = -1, bottom = -1, right = -1;
			// Rows are scanned from the top, so top is the first row with a dark pixel, bottom the
			// last, and right the largest dark column in any row; dark means a red channel below
			// 128.
			for (int y = 0; y < bitmap.Height; y++)
				for (int x = 0; x < bitmap.Width; x++)
					if (bitmap.GetPixel(x, y).R < 128)
					{
						if (top < 0) top = y;
						bottom = y;
						right = System.Math.Max(right, x);
					}
			return new int[] { top, bottom, right };
		}

		[Test]
		public void ATextBoxIsDrawnAtItsFontSizeAndWrapsAtTheBoxWidth()
		{
			// As the editor draws a text box: the box in millimetres, the page unit millimetres.
			GaltaVan.UI.RichTexts.RtfParser parser = new GaltaVan.UI.RichTexts.RtfParser(@"{\rtf1 HH HH HH HH}");
			// Text without its own font is drawn in 36 pt Times New Roman.
			parser.DefaultFont = new Font("Times New Roman", 36);
			// One area draws into both bitmaps; only its layout rectangle changes between them.
			GaltaVan.UI.RichTexts.RichTextArea area = new GaltaVan.UI.RichTexts.RichTextArea(new GaltaVan.UI.RichTexts.RichTextCore(parser.GetDocumentText()));
			using (Bitmap line = new Bitmap(600, 300))
			using (Bitmap wrapped = new Bitmap(600, 300))
			{
				// Both bitmaps are created the same way, so the resolution read from either serves
				// for the pixel sums below.
				float dpi = 0;
				foreach (Bitmap bitmap in new Bitmap[] { line, wrapped })
					using (Graphics g = Graphics.FromImage(bitmap))
					{
						g.Clear(Color.White);
						dpi = g.DpiY;
						// With millimetres as page unit, the rectangles below are in millimetres:
						// the text starts 10 mm right and 10 mm down.
						g.PageUnit = GraphicsUnit.Millimeter;
						// The first bitmap gets a 150 mm wide box, wide enough for one line; the
						// second a 45 mm box, which makes the text wrap; the height is unbounded
						// in both.
						area.LayoutRectangle = new RectangleF(10, 10, bitmap == line ? 150 : 45, float.PositiveInfinity);
						// The area is drawn for the part of the page 150 by 80 mm in size.
						area.Draw(new GaltaVan.Drawing.HybridGraphics(g, GaltaVan.Drawing.GraphicsType.Any), new RectangleF(0, 0, 150, 80));
					}
				int[] ink = Ink(line);
				// 36 pt is half an inch, so at 96 dpi it is 48 pixels and a capital is taken as
				// 0.66 of that, about 31.7 pixels; mm is pixels per millimetre, about 3.78 at 96
				// dpi.
				float capHeight = 36 / 72f * dpi * 0.66f, mm = dpi / 25.4f;
				// The ink's height is compared with the capital height within a fifth of it, about
				// 6.3 pixels at 96 dpi.
				Assert.AreEqual(capHeight, ink[1] - ink[0] + 1, capHeight / 5, "a 36 pt capital is about 0.66 of 36 pt high");
				// Half a capital is taken off the ink's top row before comparing with 10 mm,
				// within one capital's height.
				Assert.AreEqual(10 * mm, ink[0] - capHeight * 0.5f, capHeight, "its top stands 10 mm down");
				int[] wrappedInk = Ink(wrapped);
				// The box runs from 10 to 55 mm, so no ink may stand right of 55 mm.
				Assert.LessOrEqual(wrappedInk[2], 55 * mm, "the text stays in the 45 mm box");
				// Ink reaching past 40 mm, more than 30 mm from the box's left edge, shows that
				// two words share the first line.
				Assert.Greater(wrappedInk[2], 40 * mm, "two 18 mm words fit on a line");
				// Ink taller than two and a half capitals means the text took more than one line.
				Assert.Greater(wrappedInk[1] - wrappedInk[0], 2.5f * capHeight, "and the rest goes on the next");
			}
		}

		/// <summary>A layout of a text box "text" that flows on into the boxes named after it, each
		/// box with the name of the box before it; the boxes stand in the layout in the order given.</summary>
		static ReportLayout TextChain(params string[] namesAndBoxesBefore)
		{
			ReportLayout layout = ResultsLayout();
			// Keeps only the text box of the results layout, dropping the graph.
			layout.layoutObjects = new LayoutObject[] { layout.layoutObjects[0] };
			// Arguments come in pairs of a box's name and the name of the box it follows;
			// ("second", "first", "first", "text") adds "second" at 70 mm and then "first" at 120
			// mm, so a box can stand before the one it follows.
			for (int i = 0; i < namesAndBoxesBefore.Length; i += 2)
				AddBox(layout, namesAndBoxesBefore[i], new RTFSlaveInfo(layout.getNamingContext().getHandledName(namesAndBoxesBefore[i + 1])), 70 + 25 * i);
			return layout;
		}

		[Test]
		public void AReportOpensWhateverOrderTheBoxesOfAFlowingTextStandIn()
		{
			// The second chain puts "third" between its other two boxes, so neither chain stands
			// in flow order.
			foreach (ReportLayout layout in new ReportLayout[] {
				TextChain("second", "first", "first", "text"),
				TextChain("second", "first", "third", "second", "first", "text") })
				using (ReportForm form = new ReportForm(new ReportDocument(layout, new ReportData())))
				{
					form.Show();
					System.Windows.Forms.Application.DoEvents();
					// The editor keeps every box of the layout, none dropped while the chain is
					// resolved.
					Assert.AreEqual(layout.layoutObjects.Length, form.getEditor().ReportManager.getNumLayoutObjects());
				}
		}

		[Test]
		public void WhenTheLastBoxOfAFlowingTextIsDeletedTheBoxBeforeItTrimsToTheText()
		{
			using (ReportForm form = new ReportForm(new ReportDocument(TextChain("next", "text"), new ReportData())))
			{
				form.Show();
				System.Windows.Forms.Application.DoEvents();
				ReportEditor editor = form.getEditor();
				PaperSpaceLayoutBox text = (PaperSpaceLayoutBox) editor.ReportManager.getLayoutObject(0);
				// While the text still flows on into "next", the first box keeps the 40 mm height
				// AddBox gave it.
				Assert.AreEqual(UnitUtil.fromMM(40), text.currentExtent.Y, 1e-9, "the text goes on in the next box, so this one keeps its height");
				editor.SetSelectedObject("next");
				editor.deleteObject();
				// Trimming object 0 after the delete makes the text box, now last in its chain,
				// fit its height to the text.
				editor.TrimElement(0);
				Assert.Less(text.currentExtent.Y, UnitUtil.fromMM(10), "now the last box, it takes the height of its one line");
			}
		}

		[Test]
		public void ATextBoxWithItsHeightTrimOffKeepsItsHeight()
		{
			ReportLayout layout = ResultsLayout();
			((RTFLabelLayoutObjectInfo) layout.layoutObjects[0].Info).yTrim = false;
			ReportGenerator generator = new ReportGenerator(layout);
			generator.begin();
			generator.getRTF("text").print(@"{\rtf1 Sample A}");
			generator.getGraph("commonGraph").print("Graph 1");
			PaperSpaceLayoutBox text = (PaperSpaceLayoutBox) generator.end().getReportLayout().layoutObjects[0];
			// The generated text box is narrowed from 160 mm to less than 40 mm, the width of its
			// short text.
			Assert.Less(text.currentExtent.X, UnitUtil.fromMM(40), "its width is trimmed to the text");
			// With trimming of the height turned off, the box stays at the 40 mm height AddBox
			// gave it.
			Assert.AreEqual(UnitUtil.fromMM(40), text.currentExtent.Y, 1e-9);
		}

		[Test]
		public void AtTheToPageZoomTheBoxesDrawTheirTextAndGraph()
		{
			DataSet results = new DataSet();
			results.addValue(HeatFlow(), "heatflow");
			ReportGenerator generator = new ReportGenerator(ResultsLayout());
			generator.begin();
			generator.getRTF("text").print(@"{\rtf1 Sample A}");
			generator.getGraph("commonGraph").print("Graph 1").AddTable(new ExternalValue(results.getValue("heatflow")), "time", "heatflow", "Sample A");
			using (ReportForm form = new ReportForm(generator.end()))
			{
				// A fixed window size, so the page-fit zoom gives the same scale on each run.
				form.Size = new Size(1000, 740);
				form.Show();
				System.Windows.Forms.Application.DoEvents();
				ReportEditor editor = form.getEditor();
				// As the zoom box of the tool bar hands on its "toPage" item.
				object toPage = typeof(ReportCommand).GetField("zoomSetToPage", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
				// Sends the zoom command with a combo box state holding that item, as choosing it
				// from the tool bar would.
				editor.CommandListener.processCommand(ReportCommand.ZOOM_SET, new ComboBoxCommandState(ReportCommand.ZOOM_SET, toPage));
				// Lets the zoom take effect before the transform is read and the editor drawn.
				System.Windows.Forms.Application.DoEvents();
				TransformXY transform = editor.getTransformXY();
				using (Bitmap bitmap = new Bitmap(editor.Width, editor.Height))
				{
					// Draws the whole editor into the bitmap so its pixels can be counted.
					editor.DrawToBitmap(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
					for (int i = 0; i < 2; i++)
					{
						PaperSpaceLayoutBox box = (PaperSpaceLayoutBox) editor.ReportManager.getLayoutObject(i);
						// Left and top are moved 2 pixels in and right and bottom 2 pixels in, so
						// the box's own outline is not counted as ink.
						int left = (int) transform.TransformX(box.topLeft.X) + 2, top = (int) transform.TransformY(box.topLeft.Y) + 2;
						int right = (int) transform.TransformX(box.topLeft.X + box.currentExtent.X) - 2, bottom = (int) transform.TransformY(box.topLeft.Y + box.currentExtent.Y) - 2;
						int ink = 0;
						for (int y = top; y < bottom; y++)
							for (int x = left; x < right; x++)
								if (bitmap.GetPixel(x, y).R < 128)
									ink++;
						// More than 20 dark pixels inside the box show that its content was drawn.
						Assert.Greater(ink, 20, (i == 0 ? "the text" : "the graph") + " is drawn inside its box, not only the box's outline");
						int edge = 0;
						// Checks the three columns from one pixel left to one pixel right of the
						// box's edge, since left is the edge plus 2; more than half the rows must
						// be dark there.
						for (int y = top; y < bottom; y++)
							if (bitmap.GetPixel(left - 3, y).R < 128 || bitmap.GetPixel(left - 2, y).R < 128 || bitmap.GetPixel(left - 1, y).R < 128)
								edge++;
						Assert.Greater(edge, (bottom - top) / 2, "the box's edge stands at its left side, after its graph too");
					}
				}
			}
		}

		[Test]
		public void AGraphDrawnInAPageUnitOtherThanPixelsHasItsTickTextsAtItsAxis()
		{
			// As a report's graph is printed: in the page's unit (millimetres there, points here,
			// two pixels each), not in pixels as on screen.
			using (GaltaVan.UI.Plots.PlotControl plot = GaltaVan.Tests.UI.PlotCommandTests.MakePlot())
			using (Bitmap bitmap = new Bitmap(400, 300))
			{
				// At 144 dpi a point is 144 / 72 = 2 pixels, so the 200 by 150 point rectangle
				// below fills the 400 by 300 bitmap.
				bitmap.SetResolution(144, 144);
				using (Graphics g = Graphics.FromImage(bitmap))
				{
					g.Clear(Color.White);
					// The plot is drawn in points, with the print graphics type.
					g.PageUnit = GraphicsUnit.Point;
					plot.getPlot().draw(new GaltaVan.Drawing.HybridGraphics(g, GaltaVan.Drawing.GraphicsType.Print), new Rectangle(0, 0, 200, 150));
				}
				// The plot area's bottom in points doubled gives its pixel row, and 12 pixels more
				// leave the ticks out; if the bottom were at 120 pt, counting would start at row
				// 252.
				int below = 2 * plot.getPlot().PlotPartArea.Bottom + 12, ink = 0;
				for (int y = below; y < bitmap.Height; y++)
					for (int x = 0; x < bitmap.Width; x++)
						if (bitmap.GetPixel(x, y).R < 128)
							ink++;
				Assert.Greater(ink, 20, "the x axis' tick texts stand below its ticks, in the page's unit");
			}
		}

		[Test]
		public void AReportGraphCountsItsTimesFromTheirOrigin()
		{
			// An experiment's table names its time origin in its info; a table without one counts
			// from its first row.
			foreach (bool withOrigin in new bool[] { true, false })
			{
				DataSet results = new DataSet();
				TableValue table = new TableValue();
				IDoubleVector time = table.addTimeColumn("time", "Time");
				IDoubleVector heatflow = table.addDoubleColumn("heatflow", "Heat flow", "Heat flow", "W");
				for (int i = 0; i < 5; i++)
				{
					// Times start at 1.7e9 and step by 10, spanning 40; with an origin, the origin
					// lies 100 before the first time.
					time.Add(1.7e9 + 10 * i);
					heatflow.Add(0.001 * i);
				}
				if (withOrigin)
					table.createInfo().setTime("timeOrigin", "Time origin", 1.7e9 - 100);
				results.addValue(table, "heatflow");
				ReportGenerator generator = new ReportGenerator(ResultsLayout());
				generator.begin();
				generator.getGraph("commonGraph").print("Graph 1").AddTable(new ExternalValue(results.getValue("heatflow")), "time", "heatflow", "Sample A");
				// The view is built from the generated graph box, object 1 of the layout.
				GraphViewElement view = new GraphViewElement((LayoutBox) generator.end().getReportLayout().layoutObjects[1]);
				// Autoscaling runs before the axis range is read, so the range follows the data.
				view.Plot.updateAutoscale();
				GaltaVan.UI.Plots.ScalarAxis x = null;
				// Takes the plot's X axis; if several are X, the last one found is used.
				foreach (GaltaVan.UI.Plots.Axis axis in view.Plot.getAxes())
					if (axis.AxisType == GaltaVan.UI.Plots.AxisType.X)
						x = (GaltaVan.UI.Plots.ScalarAxis) axis;
				Assert.AreEqual(GaltaVan.UI.Plots.AxisUnitType.RELATIVE_TIME, x.UnitType);
				// The first time counts as 100 from the origin, or 0 when counted from the first
				// row, and the data spans 40 after it, so the range must begin within 20 before
				// that and end 40 to 60 after it.
				double first = withOrigin ? 100 : 0;
				Assert.That(x.AxisRange.From, Is.InRange(first - 20, first), "the time axis shows the data's times from their origin");
				Assert.That(x.AxisRange.To, Is.InRange(first + 40, first + 60));
			}
		}

		[Test]
		public void AReportGraphsXAxisDrawsItsTickTexts()
		{
			// The x axis as a report's graph data builds it: the data's bottom line, texts shown.
			GraphManipulator graph = new GraphManipulator();
			// The axis id from getAxis is used to fetch the axis data the report's graph stores
			// for that axis.
			ReportAxisData axisData = graph.getAxisData(graph.getAxis(GaltaVan.UI.Plots.AxisType.X, "Heat flow", "W", null, false));
			GaltaVan.UI.Plots.ScalarAxis x = (GaltaVan.UI.Plots.ScalarAxis) new ScalarAxisType(0).createAxis(axisData);
			using (GaltaVan.UI.Plots.PlotControl plot = new GaltaVan.UI.Plots.PlotControl())
			{
				plot.Size = new Size(400, 300);
				plot.getPlot().addAxis(x);
				plot.addPlotPart(new GaltaVan.Tests.UI.PlotCommandTests.RangePart(x, plot.getDefaultYAxis()));
				GaltaVan.Tests.UI.PlotCommandTests.Draw(plot);
				int found = 0;
				// Counts the drawn texts that are tick texts of this x axis; more than one must be
				// drawn.
				foreach (GaltaVan.UI.Plots.DrawnPlotText text in plot.getPlot().getDrawnPlotTexts())
				{
					GaltaVan.UI.Plots.TickTextObjectId id = text.getPlotTextObjectId() as GaltaVan.UI.Plots.TickTextObjectId;
					if (id != null && id.getAxis() == x)
						found++;
				}
				Assert.Greater(found, 1, "the x axis draws its tick texts");
				// At the report's zoom (the graph's pixels an inch), half as many pixels draw half
				// as large texts.
				float[] heights = new float[2];
				for (int i = 0; i < 2; i++)
				{
					// The scale is 96 pixels an inch on the first pass and 48 on the second, since
					// 96 / 2 is integer division.
					plot.getPlot().GraphicsScale = GaltaVan.Drawing.GraphicsScale.FromPixel(96 / (i + 1));
					GaltaVan.Tests.UI.PlotCommandTests.Draw(plot);
					// Keeps the height of the last tick text drawn on each pass.
					foreach (GaltaVan.UI.Plots.DrawnPlotText text in plot.getPlot().getDrawnPlotTexts())
						if (text.getPlotTextObjectId() is GaltaVan.UI.Plots.TickTextObjectId)
							heights[i] = text.Rectangle.Height;
				}
				// The second height must be half the first, within an eighth of the first.
				Assert.AreEqual(heights[0] / 2, heights[1], heights[0] / 8, "the tick texts follow the zoom");
			}
		}

		[Test]
		public void TheGraphDialogsAxisPageEditsTheRangeOfAManuallyScaledAxis()
		{
			// An axis that the graph keeps at a manual range, as its axes store the rescale mode.
			GraphManipulator graph = new GraphManipulator();
			string id = graph.getAxis(GaltaVan.UI.Plots.AxisType.X, "Heat flow", "W", null, false);
			DataSet axisData = graph.getAxisData(id).AxisData;
			// Sets the axis to keep a manual range, with no autoscaling.
			new ScalarAxisType(0).setRescale(axisData, GaltaVan.UI.Plots.StandardAutoscale.NONE);
			using (ScalarAxisPropertiesForm page = new ScalarAxisPropertiesForm())
			{
				page.setGraphManipulator(graph);
				page.setDataSet(new DataSet[] { axisData }, new string[] { id });
				GaltaVan.LabAssistant.UI.SubscriberEdit to = (GaltaVan.LabAssistant.UI.SubscriberEdit) page.Controls.Find("range2Edit", true)[0];
				// The range edit is bound to scaling.rangeTo, the key of a manual range.
				Assert.AreEqual("scaling.rangeTo", to.DataSetKey, "the page reads the axis as manually scaled and edits its range");
				Assert.AreNotEqual(GaltaVan.LabAssistant.UI.ValueTransfer.None, to.ValueTransfer, "an edit writes itself: the dialog has no other way to take it");
			}
		}

		[Test]
		public void TheSaveDialogListsTheFolderOnItsDiskPageAndSavesTheTypedName()
		{
			string folder = Path.Combine(Path.GetTempPath(), "reports-" + System.Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			// An empty report file, the one entry the folder's list should show.
			File.WriteAllText(Path.Combine(folder, "old.larpt"), "");
			bool listed = false;
			System.EventHandler idle = null;
			// Runs at each idle moment until a visible modal form appears, then drives it once;
			// the handler removes itself first so it does not run again.
			idle = delegate
			{
				System.Windows.Forms.Form form = null;
				foreach (System.Windows.Forms.Form open in System.Windows.Forms.Application.OpenForms)
					if (open.Visible && open.Modal)
						form = open;
				if (form == null)
					return;
				System.Windows.Forms.Application.Idle -= idle;
				// The folder is typed into the text box found inside the control of that name.
				System.Windows.Forms.TextBox folderEdit = Find<System.Windows.Forms.TextBox>(form, "stc32");
				folderEdit.Text = folder;
				((System.Windows.Forms.Button) form.AcceptButton).PerformClick();
				System.Windows.Forms.ListView list = Find<System.Windows.Forms.ListView>(form, "stc32");
				// True only if the list is enabled and holds exactly one item, old.larpt.
				listed = list.Enabled && list.Items.Count == 1 && list.Items[0].Text == "old.larpt";
				// The first combo box edit anywhere in the dialog, where the file's name is typed.
				DevExpress.XtraEditors.ComboBoxEdit name = Find<DevExpress.XtraEditors.ComboBoxEdit>(form, null);
				name.Text = "first";
				Assert.IsTrue(name.Enabled, "the file name can be typed");
				((System.Windows.Forms.Button) form.AcceptButton).PerformClick();
				// If the dialog is still open, Cancel closes it, so ShowDialog returns and the OK
				// check fails instead of waiting.
				if (form.DialogResult == System.Windows.Forms.DialogResult.None)
					form.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			};
			System.Windows.Forms.Application.Idle += idle;
			try
			{
				using (GaltaVan.LabAssistant.ResultsDb.UI.SaveDbFileDialog dialog = new GaltaVan.LabAssistant.ResultsDb.UI.SaveDbFileDialog())
				{
					dialog.Filter = "Lab Assistant Report Files|*.larpt";
					dialog.FilterIndex = 1;
					// Adds the filter's extension to the typed name, so "first" becomes
					// first.larpt.
					dialog.AlwaysAddExtension = true;
					Assert.AreEqual(System.Windows.Forms.DialogResult.OK, dialog.ShowDialog(null));
					Assert.IsTrue(listed, "the disk page lists the typed folder's report");
					Assert.AreEqual(Path.Combine(folder, "first.larpt"), ((DiskFile) dialog.File).FullName);
				}
			}
			finally
			{
				// Removes the handler again in case it never ran; removing a handler not
				// subscribed does nothing.
				System.Windows.Forms.Application.Idle -= idle;
				Directory.Delete(folder, true);
			}
		}

		[Test]
		public void TheGraphDialogsPlotPagesWriteTheirEditsToThePlot()
		{
			PrimitiveTypes.registerTypes();
			// A new area plot: the name page's and the area page's values, as its plot type makes them.
			DataSet area = new DataSet();
			// Each plot type fills its data set with the values a new plot of that type starts
			// with.
			ReportPlotType.Area.initializeDataSet(area, null);
			DataSet function = new DataSet();
			ReportPlotType.Function.initializeDataSet(function, null);
			using (NamePropertiesForm names = new NamePropertiesForm())
			using (AreaPropertiesForm colours = new AreaPropertiesForm())
			using (FunctionPropertiesForm line = new FunctionPropertiesForm())
			{
				names.setDataSet(new DataSet[] { area }, new string[] { "plot1" });
				colours.setDataSet(new DataSet[] { area }, new string[] { "plot1" });
				line.setDataSet(new DataSet[] { function }, new string[] { "plot2" });
				// Shown binds the check box to the area plot's data set before it is changed.
				GaltaVan.LabAssistant.UI.SubscriberCheckbox file = (GaltaVan.LabAssistant.UI.SubscriberCheckbox) Shown(names, "checkboxFilename");
				file.CheckState = System.Windows.Forms.CheckState.Checked;
				// The data set holds the new value right after the check box changes.
				Assert.IsTrue(area.getRawBoolean("nameAssembly.includeFileName"), "the name page's box writes itself: the dialog has no other way to take it");
				((GaltaVan.LabAssistant.UI.SubscriberColorPicker) Shown(colours, "subscriberColorPicker5")).Color = Color.Green;
				Assert.AreEqual(Color.Green.ToArgb(), area.getRawInteger("appearance.color"), "the area page's colour writes itself");
				Assert.AreEqual(127, Find<FormattedEdit>(Shown(colours, "colorComponentPicker1"), null).Value, "the area page shows a new area's transparency (alpha 128)");
				Assert.AreEqual(1, Find<FormattedEdit>(Shown(line, "lineWidthPicker"), null).Value, "a function's line of 20 twentieths of a point shows as 1 pt");
			}
		}

		[Test]
		public void TheGraphDialogsColumnPageKeepsAPlotsColumnsWhenAnotherPlotOfAnotherTableIsChosen()
		{
			PrimitiveTypes.registerTypes();
			GaltaVan.LabAssistant.Security.UserManagerProxy.InitCurrent(null);
			DataSet results = new DataSet();
			results.addDataSet(null, "dataSeries", "Data series").addValue(HeatFlow(), "heatflowA", "Heat flow A");
			TableValue temperatures = new TableValue();
			temperatures.addTimeColumn("time", "Time").Add(0);
			temperatures.addDoubleColumn("temperature", "Temperature", "Temperature", "C").Add(25);
			results.getDataSet("dataSeries").addValue(temperatures, "temperatureA", "Temperature A");
			string path = Path.Combine(Path.GetTempPath(), "results-" + System.Guid.NewGuid() + ".rslt");
			try
			{
				new GaltaVan.LabAssistant.Results.ResultsDocument(results).SaveAs(new DiskFile(path), new GaltaVan.LabAssistant.Results.LabAssistantResultsFileWriter());
				DataSetDocument read = (DataSetDocument) new GaltaVan.LabAssistant.Results.LabAssistantResultsFileReader().ReadDocument(new DiskFile(path));
				RootReference root = DocumentRootReference.GetRootReference(read, false);
				// The retriever is initialised with the shared Documents once, on the first run;
				// later runs only replace its root.
				if (Documents.root == null)
					GaltaVan.LabAssistant.UI.RootReferencesRetriever.Init(Documents);
				Documents.root = root;
				// Two plots, each of a column from a different table of the same document.
				DataSet heatFlowPlot = Plot(root, "dataSeries.heatflowA", "heatflow");
				DataSet temperaturePlot = Plot(root, "dataSeries.temperatureA", "temperature");
				using (LineScatterPropertiesForm pages = new LineScatterPropertiesForm())
				{
					pages.setGraphManipulator(new GraphManipulator());
					pages.setDataSet(new DataSet[] { heatFlowPlot }, new string[] { "plot1" });
					// Handing the page the second plot must leave the first plot's data unchanged,
					// which the asserts after the page is disposed check.
					pages.setDataSet(new DataSet[] { temperaturePlot }, new string[] { "plot2" });
				}
				Assert.AreEqual("heatflow", heatFlowPlot.getString("yColumn"), "the first plot keeps its column");
				Assert.AreEqual("temperature", temperaturePlot.getString("yColumn"));
			}
			finally
			{
				File.Delete(path);
			}
		}

		[Test]
		public void TheGraphDialogsSymbolPageStepsTheSizeTheWayOfItsArrowAndShowsAnotherPlotChosen()
		{
			PrimitiveTypes.registerTypes();
			DataSet first = new DataSet();
			ReportPlotType.LINE_SCATTER.initializeDataSet(first, null);
			// The first plot's symbol is 80 by 80.
			first.setInteger("symbol.width", 80);
			first.setInteger("symbol.height", 80);
			DataSet second = new DataSet();
			ReportPlotType.LINE_SCATTER.initializeDataSet(second, null);
			second.setInteger("symbol.type", 3);
			using (SymbolPropertiesControl page = new SymbolPropertiesControl())
			{
				page.SetDataSet(null, new DataSet[] { first });
				((IDisplayStateListener) page).OnShow();
				GaltaVan.LabAssistant.UI.SubscriberEdit size = (GaltaVan.LabAssistant.UI.SubscriberEdit) Shown(page, "sizeEdit");
				((System.Windows.Forms.DomainUpDown) page.Controls.Find("upDownSize", true)[0]).UpButton();
				// One step of the up arrow takes the size from 80 to 100.
				Assert.AreEqual(100, size.Value, "the up arrow makes the symbol larger");
				page.SetDataSet(null, new DataSet[] { second });
				Assert.AreEqual(3, ((SymbolComboBox) page.Controls.Find("symbolComboBox", true)[0]).SelectedSymbolType, "the page shows the symbol of the plot now chosen");
			}
		}

		[Test]
		public void APlotsAssembledNameFollowsItsColumnOnceItsTableWasChosen()
		{
			PrimitiveTypes.registerTypes();
			GaltaVan.LabAssistant.Security.UserManagerProxy.InitCurrent(null);
			DataSet results = new DataSet();
			results.addDataSet(null, "dataSeries", "Data series").addValue(HeatFlow(), "heatflowA", "Heat flow A");
			RootReference root = DocumentRootReference.GetRootReference(new GaltaVan.LabAssistant.Results.ResultsDocument(results), false);
			// The dispatcher's main-thread invoker is saved so it can be restored afterwards.
			System.ComponentModel.ISynchronizeInvoke saved = DelegateDispatcher.MainThreadInvoker;
			using (System.Windows.Forms.Control mainThread = new System.Windows.Forms.Control())
			{
				// Creating the control gives it a handle, so it can run delegates on this thread.
				mainThread.CreateControl();
				DelegateDispatcher.MainThreadInvoker = mainThread;
				try
				{
					GraphManipulator graph = new GraphManipulator();
					// The name updater watches the graph until it is disposed at the end of the
					// using block.
					using (new PlotNameUpdater(graph))
					{
						// A new plot as the graph dialog adds it: its table is chosen afterwards.
						DataSet plot = new DataSet();
						ReportPlotType.LINE_SCATTER.initializeDataSet(plot, null);
						plot.setBoolean("nameAssembly.useAssembledName", true);
						plot.setBoolean("nameAssembly.includeCurveName", true);
						plot.setString("xColumn", "time");
						plot.setString("yColumn", "heatflow");
						// The plot is added before its source is set, as the existing comment
						// above describes.
						string id = graph.addPlotData(plot);
						((ExternalValue) plot.getValue("source")).Set(new ExternalValue(root, "dataSeries.heatflowA", false, false));
						// Lets any work passed to the main-thread control run before the name is
						// read.
						System.Windows.Forms.Application.DoEvents();
						StringAssert.Contains("Heat flow", plot.getString("name"));
						plot.setString("yColumn", "time");
						System.Windows.Forms.Application.DoEvents();
						StringAssert.Contains("Time", plot.getString("name"), "the name follows the plot's column");
					}
				}
				finally
				{
					// Restored in finally, so later tests see the invoker as it was.
					DelegateDispatcher.MainThreadInvoker = saved;
				}
			}
		}

		/// <summary>A line/scatter plot of a column of a data series of the document.</summary>
		static DataSet Plot(RootReference root, string series, string column)
		{
			DataSet plot = new DataSet();
			ReportPlotType.LINE_SCATTER.initializeDataSet(plot, null);
			// The plot's source refers to the series by its path in the document's root.
			plot.replaceValue(new ExternalValue(root, series, false, false), "source");
			plot.setString("xColumn", "time");
			plot.setString("yColumn", column);
			return plot;
		}

		[Test]
		public void ALegendThatWasNeverEditedIsDisposed()
		{
			ReportLayout layout = new ReportLayout();
			// The test passes if disposing a view of a legend box never edited throws nothing.
			new LegendViewElement(AddBox(layout, "legend", new LegendLayoutObjectInfo(), 25)).Dispose();
		}

		[Test]
		public void ADataObjectIsAddedToAReportMadeFromALayoutOnly()
		{
			ReportLayout layout = new ReportLayout();
			LowLevelReportManager manager = new LowLevelReportManager(layout);
			DataObject data = new DataObject();
			// The data object's name is a handled name from the layout's context, so the manager
			// can find it by the plain name "data".
			data.name = layout.getNamingContext().getHandledName("data");
			manager.addDataObject(data);
			Assert.AreSame(data, manager.findDataObject("data"));
			Assert.AreEqual(1, manager.getNumDataObjects());
		}

		/// <summary>The number of digits that a report prints of a value with its error.</summary>
		class Digits : ReportBuilder
		{
			/// <summary>
			/// Reaches the protected static GetNumInterestingDigits of ReportBuilder through this
			/// subclass.
			/// </summary>
			internal static int Of(double val, double error) { return GetNumInterestingDigits(val, error); }
		}

		[Test]
		public void AValueWithAnErrorOfZeroIsPrintedWithAllItsDigits()
		{
			// 1234 with an error of 2 gives 4 digits, and with an error of 0, 6 digits.
			Assert.AreEqual(4, Digits.Of(1234, 2));
			Assert.AreEqual(6, Digits.Of(1234, 0));
		}

		/// <summary>The open documents, as the client lists them to a plot's data page.</summary>
		class OpenDocuments : GaltaVan.LabAssistant.UI.RootReferencesRetriever
		{
			internal RootReference root;
			/// <summary>
			/// Lists the one document root set by a test, and no experiment or device roots.
			/// </summary>
			public override RootReference[] GetDocumentRootReferences() { return new RootReference[] { root }; }
			public override RootReference[] GetExperimentRootReferences() { return new RootReference[0]; }
			public override RootReference[] GetDeviceRootReferences() { return new RootReference[0]; }
		}
		/// <summary>
		/// Static, so every test and every run shares this one retriever.
		/// </summary>
		static readonly OpenDocuments Documents = new OpenDocuments();

		/// <summary>The subscriber control named so in the page, shown: bound to the page's plots.</summary>
		static System.Windows.Forms.Control Shown(System.Windows.Forms.Control page, string name)
		{
			// Searches the page and all its descendants; the first control with the name is used,
			// and an index error is thrown if none has it.
			System.Windows.Forms.Control control = page.Controls.Find(name, true)[0];
			((IDisplayStateListener) control).OnShow();
			return control;
		}

		/// <summary>The first control of type T in <paramref name="parent"/>, inside a control named
		/// <paramref name="within"/> where one is given.</summary>
		static T Find<T>(System.Windows.Forms.Control parent, string within) where T : System.Windows.Forms.Control
		{
			// Depth first: once the control named within is entered, within becomes null for its
			// descendants, so the first T inside it matches; a T outside it is skipped but still
			// searched through.
			foreach (System.Windows.Forms.Control c in parent.Controls)
			{
				if (c is T && within == null)
					return (T) c;
				// The named control itself is not returned even if it is a T, since within is
				// still set when it is checked; only its descendants match.
				T found = Find<T>(c, within == c.Name ? null : within);
				if (found != null)
					return found;
			}
			// No T found, or no control with the given name.
			return null;
		}
	}
}
