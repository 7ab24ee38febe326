using System;
using System.Windows.Forms;
using System.IO;

using GaltaVan.Documents;
using GaltaVan.DataSets;
using GaltaVan.Drawing;
using GaltaVan.UI;

using GaltaVan.LabAssistant.Analysis;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Report;
using GaltaVan.LabAssistant.UI;

namespace GaltaVan.LabAssistant.Report.Graph {

	/// <summary>
	/// Manages the main graph, <see cref="ReportLayout.mainGraph"/>.
	/// </summary>
	public class MainGraphCreator {
        /// <param name="templateName">The name or path to what should be parsed by
        /// <see cref="GaltaVan.DataSets.HeadedValue.readHeadedValue(String, String)"/>
        /// If null, returns null.</param>
		public static ReportLayout loadMainGraphTemplate(String templateName) {
            // A null name returns null rather than throwing; createReportFromTable relies on this
            // to show its own message when the template path is not found.
            if (templateName == null) return null;

            // Only DataSetException is turned into an IOException here, so callers that catch
            // IOException also handle malformed templates; other exceptions pass through
            // unchanged.
            try {
                // Get the headed value
                GaltaVan.DataSets.HeadedValue.ReadHeadedValue rhv = GaltaVan.DataSets.HeadedValue.readHeadedValue(templateName, 
                    "Lab Assistant Report Layout");
                GaltaVan.DataSets.DataSet layoutData = rhv.HeadedValue.Value;
                GaltaVan.DataSets.DataSet mainGraphData = layoutData.getDataSet("layout");
                ReportLayout reportLayout = new ReportLayout(mainGraphData);
                return reportLayout;
            }
            catch (GaltaVan.DataSets.DataSetException e) {
                throw new IOException("Template file " + templateName+" has an internal error");
            }
        }

		/// <summary>
		/// If several graphs have the key "mainGraph", the last one wins, because the loop keeps
		/// overwriting the index. Throws instead of returning -1, so callers never see a negative
		/// index.
		/// </summary>
		private static int findMainGraphObject(ReportLayout reportLayout) {
			int mainGraphObjectIndex = -1;
			// We look for a graph with the key "mainGraph".
			for (int i = 0; i < reportLayout.layoutObjects.Length; i++) {
				LayoutObject currObject = reportLayout.layoutObjects[i];
				LayoutObjectInfo info = currObject.Info;
				if (info is GraphLayoutObjectInfo && 
					currObject.Key.Equals("mainGraph")) {
					mainGraphObjectIndex = i;
				}
			}
			if (mainGraphObjectIndex < 0) {
				// No graph was found: probably very invalid parameters.
				throw new DataSetException("Main Graph Layout had no graph");
			}
			return mainGraphObjectIndex;
		}

		/// <returns>The newly constructed <see cref="GraphManipulator"/> for the new graph</returns>
		public static GraphManipulator CreateMainGraphObject(ReportLayout reportLayout) {
			// A missing main graph becomes a null return, not an exception, because the
			// DataSetException from findMainGraphObject is swallowed here.
			try {
				int mainGraphObjectIndex = findMainGraphObject(reportLayout);
				// This test is always true, since findMainGraphObject throws rather than return a
				// negative index.
				if (mainGraphObjectIndex>=0) {
					LayoutObject mainGraphObject = reportLayout.layoutObjects[mainGraphObjectIndex];
					GraphLayoutObjectInfo graphInfo = (GraphLayoutObjectInfo)(mainGraphObject.Info);
					return new GraphManipulator(graphInfo.getGraphData());
				}
			}
			catch (GaltaVan.DataSets.DataSetException) {
			}
			return null;
		}

		/// <summary>
		/// Create an instance of <see cref="GraphManipulator"/> tied to a graph layout object in a report layout.
		/// This sets the plot data in that graph layout object to the plot data in the resulting instance of 
		/// GraphManipulator.
		/// </summary>
		/// <param name="graphLayoutObject">the graph layout object to manipulate</param>
		/// <returns>the resulting instance of GraphManipulator</returns>
		public static GraphManipulator CreateGraphManipulator(LayoutObject graphLayoutObject) {
			// The cast throws InvalidCastException if the object does not hold graph info; the
			// caller must pass a graph layout object.
			GraphLayoutObjectInfo graphInfo = (GraphLayoutObjectInfo)(graphLayoutObject.Info);
			return new GraphManipulator(graphInfo.getGraphData());		
		}

		// Tells the user that a plot type should be chosen.
		// Always returns null.
		public static PredefinedPlot getPredefinedPlotFromUser() {
			// The message text is shown as it stands and no choice is collected, so every caller
			// that falls through to here gets null and gives up.
			MessageBox.Show("Här ska det frågas efter vilken plot som ska användas", "TAM", MessageBoxButtons.OK);
			return null;
		}

		/// <summary>
		/// Locates the PredefinedPlot best matching the supplied PlotPartInfo.
		/// Tries to locate a matching PredefinedPlot, if none is found prompts
		/// the user.
		/// </summary>
		/// <param name="plotPartInfo">The PlotPartInfo to match</param>
		/// <returns>The PredefinedPlot best matching the supplied PlotPartInfo</returns>
		internal static PredefinedPlot locatePredefinedPlot(GaltaVan.UI.Plots.PlotPartInfo plotPartInfo) {
			if (plotPartInfo is GaltaVan.UI.Plots.XYCurveInfo) {
				GaltaVan.UI.Plots.XYCurveInfo curveInfo = (GaltaVan.UI.Plots.XYCurveInfo) plotPartInfo;
				// A symbol of type None counts as no symbol, the same as a null symbol.
				bool hasSymbol = ((curveInfo.curveAppearance.symbol!=null) &&
					(curveInfo.curveAppearance.symbol.Type != GaltaVan.UI.Plots.SymbolType.None));
				bool hasConnect = (curveInfo.curveAppearance.dataConnect != GaltaVan.UI.Plots.DataConnect.None);
				// Connected without symbols gives LINE, connected with symbols gives LINE_SCATTER,
				// symbols alone give SCATTER. A curve with neither falls through to the user
				// prompt.
				if (hasConnect && !hasSymbol)
					return PredefinedPlots.LINE;
				else if (hasConnect) {
					if (hasSymbol) 
						return PredefinedPlots.LINE_SCATTER;
					}
				else  {
					if (hasSymbol) 
						return PredefinedPlots.SCATTER;
				}
			}
			// Only the first plot part decides the style for the whole graph, because both callers
			// pass plotPartInfos[0].
			if (plotPartInfo is GaltaVan.UI.Plots.EventPlotPartInfo) {
				GaltaVan.UI.Plots.EventPlotPartInfo eventpPlotPartInfo = (GaltaVan.UI.Plots.EventPlotPartInfo) plotPartInfo;
				return PredefinedPlots.Event;
			}

			return getPredefinedPlotFromUser();
		}

		/// <summary>
		/// Locates the PredefinedPlot best matching the supplied table and columns.
		/// </summary>
		/// <param name="table">a table</param>
		/// <param name="selectedColumns">a list of columns</param>
		/// <returns>The PredefinedPlot best matching the supplied table and columns.</returns>
		private static PredefinedPlot locatePredefinedPlot(GaltaVan.DataSets.TableValue table, string[] selectedColumns) {
			// Any explicit column selection skips automatic detection and goes straight to the
			// prompt. Only an empty selection, meaning all columns, is inspected.
			if (selectedColumns.Length > 0)  {
				return getPredefinedPlotFromUser();
			}

			GaltaVan.LabAssistant.DataSets.PredefinedValuePlot.PlotInfo info = 
				GaltaVan.LabAssistant.DataSets.PredefinedValuePlot.getDefaultPlotInfo(table, true);

			if (info != null) {
				GaltaVan.UI.Plots.PlotType plotType = info.plotType;

				switch(plotType) {
					case GaltaVan.UI.Plots.PlotType.LineScatter:
						{
							// Assumes the default plot info for a Curve is always LineScatterInfo;
							// any other subtype throws InvalidCastException here.
							bool showLine = ((GaltaVan.LabAssistant.DataSets.PredefinedValuePlot.LineScatterInfo) info).showLine;
							bool showSymbol =((GaltaVan.LabAssistant.DataSets.PredefinedValuePlot.LineScatterInfo) info).showSymbol;
							if (showLine && !showSymbol)
								return PredefinedPlots.LINE;
							else if (showLine) {
								if (showSymbol) 
									return PredefinedPlots.LINE_SCATTER;
							}
							else if (showSymbol) 
								return PredefinedPlots.SCATTER;
						}
						break;
				}
			}
			return getPredefinedPlotFromUser();
		}

		/// <summary>
		/// Finds a name for a new graph
		/// </summary>
		/// <param name="reportManager">the report manager whose layout objects are checked</param>
		/// <returns>A name "Graph <i>n</i>" not already in use by the layout objects of the specified report manager</returns>
		public static String FindUniqueGraphName(LowLevelReportManager reportManager) {
			// Names are numbered from 1 and the first gap is taken. With "Graph 1" and "Graph 3"
			// in use, the result is "Graph 2". The loop always ends, because a finite list cannot
			// hold every number.
			LayoutObject[] layoutObjects = reportManager.GetLayoutObjects();
			int i = 1;
			while (true) {
				String name = "Graph "+i;
				bool nameInUse = false;
				for (int j=0; j<layoutObjects.Length; j++) {
					if (name.Equals(layoutObjects[j].LocalizedName)) {
						nameInUse = true;
						break;
					}
				}
				if (!nameInUse) return name;
				i++;
			}
		}

		/// <returns>the key of the legend with <see cref="LegendLayoutObjectInfo.GraphName"/> to be the key 
		/// of the specified <paramref name="graphLayoutObject"/>, or <c>null</c> if no such legend was found.</returns>
		private static String FindLegend(LowLevelReportManager reportManager, LayoutObject graphLayoutObject) {
			// Returns the first legend whose GraphName matches the graph key. A legend with a null
			// GraphName would throw on Equals.
			for (int i=0; i<reportManager.getNumLayoutObjects() ; i++) {
				LayoutObject layoutObject = reportManager.getLayoutObject(i);
				LayoutObjectInfo info = layoutObject.Info;
				if (info is LegendLayoutObjectInfo) {
					LegendLayoutObjectInfo legendInfo = (LegendLayoutObjectInfo) info;
					if (legendInfo.GraphName.Equals(graphLayoutObject.Key)) {
						return layoutObject.Key;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Creates a new graph from a <see cref="GaltaVan.UI.Plots.PlotPartInfo"/>.
		/// </summary>
		/// <param name="predefinedPlot">The PredefinedPlot to use, or null if no PredefinedPlot matches
		/// the supplied plotPartInfos.</param>
		/// <param name="plotPartInfos">The PlotPartInfos, from which graph plot data should be extracted.</param>
		/// <param name="specifiedNames">The names used as the plot names of the plot data, one
		/// for each plot part info.</param>
		/// <param name="tableNames">The names of the tables of each specified plot part info.</param>
		/// <param name="sampleNames">The names of the samples (may be null).</param>
		/// <returns><c>true</c> if successfull, <c>false</c> otherwise.</returns>
		public static bool createReportFromPlotParts(PredefinedPlot predefinedPlot, 
			GaltaVan.UI.Plots.PlotPartInfo[] plotPartInfos, 
			String[] specifiedNames, String[] tableNames, String[] sampleNames) {
			// With no plot parts there is nothing to match a style against, so no report is
			// created.
			if (plotPartInfos.Length == 0) return false;

			if (predefinedPlot == null) predefinedPlot =  locatePredefinedPlot(plotPartInfos[0]);

			if (predefinedPlot == null) return false;
	
			String templateName = predefinedPlot.getTemplateName();

            try{
				// A null path means the template file is absent. This is reported to the user
				// instead of being passed on to loadMainGraphTemplate, which would return null.
				String path = GaltaVan.LabAssistant.Core.LabAssistantSettings.GetApplicationDataFile(@"Templates\" + templateName +".rtmpl");

				if (path == null) {
					MessageBox.Show(BaseUIProvider.MainForm, 
						LabAssistantResources.GetDefaultString("mgc_TemplateNotFound"), 
						LabAssistantCore.ApplicationName,
						MessageBoxButtons.OK, MessageBoxIcon.Error);
					return false;
				}

                ReportLayout reportLayout = loadMainGraphTemplate(path);

				int mainGraphObjectIndex = findMainGraphObject(reportLayout);	

				LayoutObject mainGraphObject = reportLayout.layoutObjects[mainGraphObjectIndex];

				// Find a unique name for the graph.
				mainGraphObject.LocalizedName = FindUniqueGraphName(new LowLevelReportManager(reportLayout));
																						 																																																																																																									
				GraphLayoutObjectInfo graphInfo = (GraphLayoutObjectInfo)
					(mainGraphObject.Info);

				// specifiedNames must have at least as many entries as plotPartInfos. Parts that
				// give no plot data are skipped silently.
				using (GraphManipulator graphManip = new GraphManipulator(graphInfo.getGraphData())) {
					// Add the plot to the graph.
					for (int i=0; i<plotPartInfos.Length; i++) {
						// convert runs before addPlotData, so the style is applied to the data
						// before it joins the graph.
						GaltaVan.DataSets.DataSet plotData = graphManip.getPlotDataFromPlotPart(plotPartInfos[i], specifiedNames[i]);
						if (plotData != null) {
							predefinedPlot.convert(graphManip, plotData);
							graphManip.addPlotData(plotData);
						}
					}
				}

				// The plot manipulation should now be over, now start GUI management.
				GaltaVan.LabAssistant.Report.ReportDocument reportDocument = new  
					GaltaVan.LabAssistant.Report.ReportDocument(reportLayout,new GaltaVan.LabAssistant.Report.ReportData());

				GaltaVan.LabAssistant.Report.ReportForm reportForm = new 
					GaltaVan.LabAssistant.Report.ReportForm(reportDocument);

				ReportEditor reportEditor = reportForm.getEditor();
				// The selection is set both before and after the expand call, keeping the main
				// graph selected whatever setExpandSelectedObjects does to the selection.
				reportEditor.SetSelectedObject(mainGraphObject.Key);					

				reportEditor.setExpandSelectedObjects();
				reportEditor.SetSelectedObject(mainGraphObject.Key);					

				GaltaVan.LabAssistant.UI.BaseUIProvider.DocumentFormShower.ShowDocumentForm(reportForm);

				return true;
			}
			catch (GaltaVan.DataSets.DataSetException e) {
			}	
			catch (System.IO.IOException e) {
			}
			// Both template read errors and layout errors end here with the same generic message.
			MessageBox.Show(BaseUIProvider.MainForm, 
				LabAssistantResources.GetDefaultString("mgc_TemplateError"), 
				LabAssistantCore.ApplicationName,
				MessageBoxButtons.OK, MessageBoxIcon.Error);
			return false;
		}

		/// <summary>
		/// Creates a new graph layout object from a <see cref="GaltaVan.UI.Plots.PlotPartInfo"/>.
		/// </summary>
		/// <param name="predefinedPlot">The PredefinedPlot to use, or null if no PredefinedPlot matches
		/// the supplied plotPartInfos.</param>
		/// <param name="plotPartInfos">The PlotPartInfos, from which graph plot data should be extracted.</param>
		/// <param name="graphRect">The position and size of the new graph.</param>
		/// <param name="indexPage">The page index of the new graph.</param>
		/// <returns>The new graph layout object, or <c>null</c> if none could be created.</returns>
		public static LayoutObject createGraphFromPlotParts(PredefinedPlot predefinedPlot, 
			GaltaVan.UI.Plots.PlotPartInfo[] plotPartInfos, RectangleD graphRect, int indexPage) {
			// This method is based on createReportFromPlotParts.
			if (plotPartInfos.Length == 0) return null;

			if (predefinedPlot == null) predefinedPlot =  locatePredefinedPlot(plotPartInfos[0]);

			if (predefinedPlot == null) return null;

			// Declared outside the try so the finally block can always dispose it, even though the
			// created layout object already holds its graph data.
			GraphManipulator graphManip = null;

			try {
				String templateName = predefinedPlot.getTemplateName();

				// Any template failure is swallowed, and the code falls back to an empty
				// GraphManipulator, so a graph is still produced without the template.
				try {
	                String path = GaltaVan.LabAssistant.Core.LabAssistantSettings.GetApplicationDataFile(@"Templates\" + templateName +".rtmpl");

	                if (path != null) {
	                    ReportLayout reportLayout = loadMainGraphTemplate(path);

	                    int mainGraphObjectIndex = findMainGraphObject(reportLayout);	

					    if (mainGraphObjectIndex >= 0) {
						    LayoutObject mainGraphObject = reportLayout.layoutObjects[mainGraphObjectIndex];
						
						    GraphLayoutObjectInfo graphInfo = (GraphLayoutObjectInfo)
							    (mainGraphObject.Info);

						    graphManip = new GraphManipulator(graphInfo.getGraphData());
					    }
	                }
				}
				catch (Exception) {
				}
			    if (graphManip == null) {
				    graphManip = new GraphManipulator();
			    }
			    // Add the plot to the graph.
			    for (int i=0; i<plotPartInfos.Length; i++) {
				    // Plot names are fixed to "???" here; this method takes no name array.
				    GaltaVan.DataSets.DataSet plotData = graphManip.getPlotDataFromPlotPart(plotPartInfos[i], "???");
				    if (plotData != null) {
					    predefinedPlot.convert(graphManip, plotData);
					    graphManip.addPlotData(plotData);
				    }
			    }

			    // The plot manipulation should now be over, now start creating layout object.
			    PaperSpaceLayoutBox graphLayoutObj = new PaperSpaceLayoutBox();

			    graphLayoutObj.topLeft = new PointD(graphRect.X, graphRect.Y);
			    graphLayoutObj.currentExtent = new PointD(graphRect.Width, graphRect.Height);

			    // The graph data is read out before the finally block disposes graphManip.
			    graphLayoutObj.SetInfo(new GraphLayoutObjectInfo(graphManip.getGraphData()));
			    
			    graphLayoutObj.appearance = new BoxAppearance();
			    // The embedded graph box is drawn without an edge, unlike the default
			    // BoxAppearance.
			    graphLayoutObj.appearance.hasEdge = false;

				graphLayoutObj.SetIndexPage(indexPage);

                return graphLayoutObj;
            }
			finally {
				if (graphManip != null) graphManip.Dispose();
			}
		}

		/// <summary>
		/// Provides a new graph based on the supplied table.
		/// </summary>
		/// <param name="predefinedPlot">
		/// The PredefinedPlot used to create the graph from the table, 
		/// or <c>null</c>. If <c>null</c>, a suitable PredefinedPlot is located, or
		/// the user is prompted.
		/// </param>
		/// <param name="tableReference">The reference to the table.</param>
		/// <param name="table">The table to create a graph from.</param>
		/// <param name="selectedColumns">The colums of the table to be in the graph. If an empty
		/// array is provided all columns are included.</param>
		/// <returns><c>true</c> if successfull, <c>false</c> otherwise.</returns>
		public static bool createReportFromTable(PredefinedPlot predefinedPlot, GaltaVan.DataSets.ExternalValue tableReference, 
			GaltaVan.DataSets.TableValue table, String[] selectedColumns) {
			// An explicit column selection makes locatePredefinedPlot prompt the user, which at
			// present returns null and ends this method with false.
			if (predefinedPlot == null) predefinedPlot =  locatePredefinedPlot(table, selectedColumns);

			if (predefinedPlot == null) return false;

			String templateName = predefinedPlot.getTemplateName();


			try{
				String path = GaltaVan.LabAssistant.Core.LabAssistantSettings.GetApplicationDataFile(@"Templates\" + templateName +".rtmpl");
				
				ReportLayout reportLayout = loadMainGraphTemplate(path);
				// This null check only catches a null path, because loadMainGraphTemplate returns
				// null only for a null name.
				if (reportLayout == null) {
					MessageBox.Show("Kunde inte skapa plot, fel i rapport template?");
					return false;
				}

				int mainGraphObjectIndex = findMainGraphObject(reportLayout);	

				LayoutObject mainGraphObject = reportLayout.layoutObjects[mainGraphObjectIndex];
					
				GraphLayoutObjectInfo graphInfo = (GraphLayoutObjectInfo)
					(mainGraphObject.Info);

				using (GraphManipulator graphManip = new GraphManipulator(graphInfo.getGraphData())) {
					predefinedPlot.createFromTable(graphManip, tableReference, table, selectedColumns);
				}

				GaltaVan.LabAssistant.Report.ReportDocument reportDocument = new  
					GaltaVan.LabAssistant.Report.ReportDocument(reportLayout,new GaltaVan.LabAssistant.Report.ReportData());

				GaltaVan.LabAssistant.Report.ReportForm reportForm = new 
					GaltaVan.LabAssistant.Report.ReportForm(reportDocument);

				ReportEditor reportEditor = reportForm.getEditor();
				// The legend is looked up through the editor's report manager, so it sees the
				// layout the form actually uses. If a legend is found, it is selected together
				// with the graph.
				String legendKey = FindLegend(reportEditor.ReportManager, mainGraphObject);
				if (legendKey != null) {
					reportEditor.SetSelectedObjects(mainGraphObject.Key, legendKey);
				} else {
					reportEditor.SetSelectedObject(mainGraphObject.Key);					
				}

				reportEditor.setExpandSelectedObjects();
				reportEditor.SetSelectedObject(mainGraphObject.Key);					

				GaltaVan.LabAssistant.UI.BaseUIProvider.DocumentFormShower.ShowDocumentForm(reportForm);

				return true;

			}
			catch (GaltaVan.DataSets.DataSetException e) {
			}	
			catch (System.IO.IOException e) {
			}	

			MessageBox.Show("Kunde inte skapa plot, fel i rapport template?");
			return false;

		}

        /// <summary>
        /// Holds a report document and its plot name together; nothing in this file sets or reads
        /// these fields.
        /// </summary>
        public class ReportDocumentAndData {
			/**
			 * Placeholder for the document, and its analysis data.
			 */
            public GaltaVan.LabAssistant.Report.ReportDocument reportDocument;
			public String plotName;
		}
	} //End of class MainGraphCreator

}//End of namespace GaltaVan.LabAssistant.Report.Graph
