/*
 * Builds the dynamic "add plot to report graph" command tree and carries out the chosen command.
 * The set lists a new-report entry plus, for each shown report form, a submenu that offers a new
 * graph or any existing graph in that report. Each entry is an AddToReportGraphCommand whose
 * constructor fields pick one of three outcomes in Process: add the plot parts to an existing
 * graph, create a new graph in an existing report, or create a new report. Plot parts are filtered
 * by GraphManipulator.CouldAddPlotPart in both Update and Process, and a sample name is traced for
 * each accepted part.
 */
using System.Collections;
using System.Windows.Forms;
using GaltaVan.Core;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.UI;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.Collections;
using ApplicationException=System.ApplicationException;
using Attribute=System.Attribute;
using Clipboard=System.Windows.Forms.Clipboard;
using INameable=GaltaVan.Core.INameable;


namespace GaltaVan.LabAssistant.Report.Graph
{
	public class AddReportGraphCommandSet : DynamicCommandSet
	{
		/// <summary>
		/// Shared instance; the private constructor keeps callers from creating others, and the set
		/// is named addReportGraph.
		/// </summary>
		public static readonly AddReportGraphCommandSet AddReportGraph = new AddReportGraphCommandSet();


		private static readonly string NewReportText = "<New Report>";
		private static readonly string NewReportToolTip = "Add plot to new report";

		private static readonly string NewReportGraphText = "<New Graph>";
		private static readonly string NewReportGraphToolTip = "Add plot to new graph";

		private static readonly string AddPlotPattern = "Add plot to graph \"{0}\"";


		private AddReportGraphCommandSet()
			: base("addReportGraph")
		{
		}

		/// <summary>
		/// Rebuilt each time entries are requested, so it reflects the report forms shown at that
		/// moment. The first entry always creates a new report.
		/// </summary>
		protected override CommandData[] GetEntries()
		{
			ArrayList entries = new ArrayList();

			entries.Add(new CommandData(new AddToReportGraphCommand(false),
				NewReportText, NewReportToolTip));

			Form[] forms = BaseUIProvider.DocumentFormShower.GetShownDocumentForms();

			for (int formIndex = 0; formIndex < forms.Length; ++formIndex)
			{
				if (forms[formIndex] is ReportForm)
				{
					ReportForm reportForm = (ReportForm)forms[formIndex];
					LowLevelReportManager reportManager = reportForm.getEditor().ReportManager;

					// Each report form adds a nested command set titled with the form's caption.
					entries.Add(new CommandData(CreateReportCommandSet(
						(ReportForm) forms[formIndex]),
						forms[formIndex].Text, null));
				}
			}

			return (CommandData[])entries.ToArray(typeof(CommandData));
		}

		/// <summary>
		/// Per-report submenu: a new-graph entry, then one entry for each layout object whose Info
		/// is a GraphLayoutObjectInfo, labelled with its localized name.
		/// </summary>
		CommandSet CreateReportCommandSet(ReportForm reportForm)
		{
			ArrayList entries = new ArrayList();
			entries.Add(new CommandData(new AddToReportGraphCommand(reportForm, false),
				NewReportGraphText, NewReportGraphToolTip));

			LowLevelReportManager reportManager = reportForm.getEditor().ReportManager;

			LayoutObject[] layoutObjects = reportManager.GetLayoutObjects();
			for (int objectIndex = 0; objectIndex < layoutObjects.Length; ++objectIndex)
			{
				GraphLayoutObjectInfo graphInfo = layoutObjects[objectIndex].Info as GraphLayoutObjectInfo;
				
				if (graphInfo != null)
				{
					entries.Add(new CommandData(new AddToReportGraphCommand(reportForm,
						layoutObjects[objectIndex], false),
						layoutObjects[objectIndex].LocalizedName,
						string.Format(AddPlotPattern, layoutObjects[objectIndex].LocalizedName)));
				}
			}

			return new StaticCommandSet((CommandData[])entries.ToArray(typeof(CommandData)));
		}
	}

	/// <summary>
	/// A null reportForm means a new report; a reportForm without graphLayoutObject means a new
	/// graph in that report; both set means adding to that graph. addAll goes to the base
	/// unchanged.
	/// </summary>
	class AddToReportGraphCommand : AddPlotCommand
	{
		ReportForm reportForm = null;
		LayoutObject graphLayoutObject = null;

		internal AddToReportGraphCommand(bool addAll)
			: base(addAll)
		{
		}

		internal AddToReportGraphCommand(ReportForm reportForm, bool addAll)
			: base(addAll)
		{
			this.reportForm = reportForm;
		}

		internal AddToReportGraphCommand(ReportForm reportForm,
			LayoutObject graphLayoutObject, bool addAll)
			: base(addAll)
		{
			this.reportForm = reportForm;
			this.graphLayoutObject = graphLayoutObject;
		}

		/// <summary>
		/// Enabled when at least one plot part has info that GraphManipulator accepts; null or
		/// empty input disables it.
		/// </summary>
		public override bool Update(CommandUpdater cu, PlotPart[] plotParts)
		{
			if (plotParts != null)
			{
				for (int index = 0; index < plotParts.Length; ++index)
				{
					PlotPartInfo partInfo = plotParts[index].getPlotPartInfo();
					if (partInfo != null &&
						GraphManipulator.CouldAddPlotPart(partInfo))
					{
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Returns the key of the first legend whose GraphName equals the graph's key, or null when
		/// the report has none. Needs reportForm to be set.
		/// </summary>
		private string FindLegend(LayoutObject graphLayoutObject)
		{
			ReportEditor editor = reportForm.getEditor();

			LowLevelReportManager reportManager = editor.ReportManager;
			for (int objectIndex = 0; objectIndex < reportManager.getNumLayoutObjects(); ++objectIndex)
			{
				LayoutObject layoutObject = reportManager.getLayoutObject(objectIndex);

				LayoutObjectInfo layoutInfo = layoutObject.Info;

				if (layoutInfo is LegendLayoutObjectInfo)
				{
					LegendLayoutObjectInfo legendInfo = (LegendLayoutObjectInfo)layoutInfo;

					if (legendInfo.GraphName.Equals(graphLayoutObject.Key))
						return layoutObject.Key;
				}
			}

			return null;
		}

		/// <summary>
		/// Reverse lookup by reference identity: returns the first key whose value is the very same
		/// object as val, or null.
		/// </summary>
		private string GetHistoryKey(DataSet dataSeries, GaltaVan.DataSets.Value val)
		{
			foreach (string key in dataSeries.getKeys())
			{
				GaltaVan.DataSets.Value retrievedVal = dataSeries.getValue(key);
				if (val == retrievedVal)
					return key;
			}

			return null;
		}

		/// <summary>
		/// Traces an XY curve back to its document's samples and returns a sample name, or null at
		/// any missing link. A deviceId in the value's info decides the answer; otherwise the
		/// value's key in dataSeries is matched by suffix against the sample ids.
		/// </summary>
		private string FindSampleName(PlotPart plotPart)
		{
			if (!(plotPart is XYCurve))
				return null;

			XYCurve xyCurve = (XYCurve)plotPart;
			PlotDataArray plotArray = xyCurve.getPlotDataArray();

			if (!(plotArray is GaltaVan.LabAssistant.UI.Plots.TablePlotDataArray))
				return null;

			GaltaVan.LabAssistant.UI.Plots.TablePlotDataArray tablePlotArray = plotArray as GaltaVan.LabAssistant.UI.Plots.TablePlotDataArray;

			RootedValue val = tablePlotArray.ExternalValue;
			
			if (val == null)
				return null;

			RootReference reference = val.RootReference;
			
			if (reference == null)
				return null;

			if (!(reference is DocumentRootReference))
				return null;


			DataSet samples = null;
			try
			{
				// A failed lookup of any kind is treated as having no samples.
				samples = reference.GetValue("experimentInfo.samples") as DataSet;
			}
			catch (System.Exception)
			{
			}

			if (samples == null)
				return null;

			// Ids keep their sample order for suffix matching. Names are stored only for samples
			// that have one, so a later lookup can give null.
			ArrayList sampleIdList = new ArrayList();
			Hashtable sampleNameLookup = new Hashtable();

			string[] keys = samples.getKeys();
			for (int i = 0; i < keys.Length; ++i)
			{
				DataSet sample = samples.getDataSet(keys[i]);
				DataSet sampleInfo = sample.getInfo();

				if (sampleInfo != null &&
					sampleInfo.exists("sampleId"))
				{
					string sampleId = sampleInfo.getString("sampleId");

					if (sampleId != null)
					{
						sampleIdList.Add(sampleId);

						string sampleName = sample.getString("name");
						if (sampleName != null)
							sampleNameLookup[sampleId] = sampleName;
					}
				}
			}

			GaltaVan.DataSets.Value wrappedValue = val.Value;
			DataSet info = wrappedValue.getInfo();
			if (info != null)
			{
				// When deviceId is present, the result comes from it alone, even if that is null,
				// and the history search is not tried.
				if (info.exists("deviceId"))
				{
					string deviceId = info.getString("deviceId");
					if (deviceId != null)
					{
						string sampleName = (string)sampleNameLookup[deviceId];
						return sampleName;
					}
				}
			}

			DataSet history = null;
			try
			{
				history = reference.GetValue("dataSeries") as DataSet;
			}
			catch (System.Exception)
			{
			}

			if (history == null)
				return null;

			string historyKey = GetHistoryKey(history, wrappedValue);
			if (historyKey == null)
				return null;

			// The first id in sample order that ends the history key wins. Example: key
			// "series_S2" with ids S1, S2 returns the name stored for S2.
			for (int i = 0; i < sampleIdList.Count; ++i)
			{
				string sampleId = (string)sampleIdList[i];
				if (historyKey.EndsWith(sampleId))
				{
					string sampleName = (string)sampleNameLookup[sampleId];
					return sampleName;
				}
			}

			return null;
		}

		/// <summary>
		/// Collects the accepted plot parts into parallel lists, one slot per part. The part's name
		/// fills both the X and Y column lists, and the traced sample name, possibly null, goes
		/// into sources.
		/// </summary>
		public override bool Process(CommandState cs, PlotPart[] plotParts)
		{
			System.Collections.Generic.List<PlotPartInfo> pplist = new System.Collections.Generic.List<PlotPartInfo>();
			System.Collections.Generic.List<string> xcolumns = new System.Collections.Generic.List<string>();
			System.Collections.Generic.List<string> ycolumns = new System.Collections.Generic.List<string>();
			System.Collections.Generic.List<string> sources = new System.Collections.Generic.List<string>();

			for (int index = 0; index < plotParts.Length; ++index)
			{
				PlotPartInfo plotPartInfo = plotParts[index].getPlotPartInfo();
				if (plotPartInfo != null && 
					GraphManipulator.CouldAddPlotPart(plotPartInfo))
				{
					pplist.Add(plotPartInfo);
					xcolumns.Add(plotParts[index].getName());
					ycolumns.Add(plotParts[index].getName());
					sources.Add(FindSampleName(plotParts[index]));
				}
			}

			if (graphLayoutObject != null) 
            {
				GraphLayoutObjectInfo graphInfo = 
					graphLayoutObject.Info as GraphLayoutObjectInfo;

				// Entries from CreateReportCommandSet set graphLayoutObject only for graph layout
				// objects, so graphInfo is expected to be non-null here.
				graphInfo.AddPlotParts(pplist.ToArray(), xcolumns.ToArray(),
					ycolumns.ToArray(), sources.ToArray());

				ReportEditor reportEditor = reportForm.getEditor();

				// The graph and its legend, if there is one, are selected together for expansion;
				// the graph is then reselected alone.
				string legendKey = FindLegend(graphLayoutObject);
				if (legendKey != null)
				{
					reportEditor.SetSelectedObjects(graphLayoutObject.Key, legendKey);
				}
				else
				{
					reportEditor.SetSelectedObject(graphLayoutObject.Key);
				}

				reportEditor.setExpandSelectedObjects();
				reportEditor.SetSelectedObject(graphLayoutObject.Key);

				BaseUIProvider.DocumentFormShower.ShowDocumentForm(reportForm);
			}
			else 
            {
				if (reportForm != null) 
                {
					ReportEditor reportEditor = reportForm.getEditor();

					PaperInfo paperInfo = reportEditor.ReportManager.PaperInfo;

					// The new graph spans the page width minus the left and right margins, with a
					// 4:3 aspect. Example: extent 210 with margins 20 and 15 gives width 175 and
					// height 131.25.
					double testwidth = paperInfo.extent.X - paperInfo.topLeftMargin.X
						- paperInfo.bottomRightMargin.X;

					double width = testwidth;
					double height = width * 3 / 4;

					// Reserves flow space for the height; the returned position supplies the top Y
					// and the page for the graph.
					VerticalPosition newFlowPos = reportEditor.AllocateFlowSpace(
						height);

					RectangleD graphArea = new RectangleD(paperInfo.topLeftMargin.X,
						newFlowPos.Y, width, height);

					int indexPage = newFlowPos.IndexPage;

					LayoutObject newObject = 
						MainGraphCreator.createGraphFromPlotParts(null,
						pplist.ToArray(), graphArea, indexPage);

					// A null result from the creator adds nothing and leaves the form unshown.
					if (newObject != null) 
                    {
						newObject.LocalizedName =
							MainGraphCreator.FindUniqueGraphName(
							reportEditor.ReportManager);

						reportEditor.SetCurrentPage(indexPage);
						reportEditor.ReportManager.addLayoutObject(newObject);

						reportEditor.SetSelectedObject(newObject.Key);
						reportEditor.setExpandSelectedObjects();

						BaseUIProvider.DocumentFormShower.ShowDocumentForm(reportForm);
					}
				}
				else 
                {
					// No report form: a new report is created from the parts and their parallel
					// column and source lists.
					MainGraphCreator.createReportFromPlotParts(null, pplist.ToArray(),
						xcolumns.ToArray(), ycolumns.ToArray(), sources.ToArray());
				}
			}

			// Returns true in every branch, including when no graph was created.
			return true;
		}
	}
}
