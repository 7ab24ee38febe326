/*
 * Runs a three-page report wizard that collects which report sections, samples, data series and
 * plots to include, then returns them as settings objects. The constructor builds one GraphChoice
 * from the exposed options, fills the sample list with every sample checked, and opens on the info
 * page. Next and Previous choose pages from CurrentPageId and skip the sample page unless
 * NeedSamplePage holds. On the curve page the user keeps a list of graphs, each a GraphChoice
 * whose CurveChoice and PlotChoice objects hold the check states, and updatePlotSet writes the
 * plot list's checks back into those objects before any switch. Finish saves the last plot checks
 * and closes with OK, after which getSettings and getSampleAndGraphSettings read the result.
 */
namespace GaltaVan.LabAssistant.Results
{
	using System;

	using System.Drawing;
	using System.Collections;
	using System.ComponentModel;
	using System.Windows.Forms;

	using GaltaVan.LabAssistant.Core;
	using System.Collections.Generic;


	/// <summary>
	/// Overrides the WizardForm navigation members; the three pages are the wizardPage fields built
	/// in InitializeComponent.
	/// </summary>
	public class ResultsReportWizardForm : GaltaVan.LabAssistant.UI.WizardForm
	{
		// Which page each page has
		enum PageId
		{
			/// <summary>
			/// These numbers must match the Id each WizardPage gets in InitializeComponent (0, 1
			/// and 2), because CurrentPageId casts SelectedPage.Id straight to this enum; none
			/// stands for no page selected yet.
			/// </summary>
			none	= -1,
			infoSelection	  = 0,
			sampleSelection   = 1,
			curveSelection    = 2
		}
		
		// Public

        public ResultsReportWizardForm(ResultsReportBuilder.ReportOptions options)
        {
			// Kept for the whole dialog; GraphChoice, the enables, the navigation properties and
			// the getters all read options.ExposeOptions again each time.
			this.options = options;

			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

            // Must exist before updateCurveSet and the later calls, which all reach the graph
            // through CurrentGraphChoice; the wizard starts with a single graph at index 0.
            graphChoices = new GraphChoice[1];
            graphChoices[0] = new GraphChoice(options);
            indexCurrentGraphChoice = 0;

			// Defaults
			this.checkedListBoxSampleInfos.Items.Clear();
			this.checkedListBoxPlots.Items.Clear();
			// Starts from the builder's default settings, masked by what the options expose, then
			// greys out unavailable sections; the data series list is filled for graph 0 with
			// every curve checked, since CurveChoice starts checked.
			setSettings(ResultsReportBuilder.DefaultReportSettings, options);
			updateEnables();
			updateCurveSet(CurrentGraphChoice);


			//
			// Set up choice lists with all choices
			//
			ExpInfoExposer.ExposeOptions expOptions = options.ExposeOptions;

			// Adds one SampleChoice per exposed sample info, all checked, in index order; the
			// select and clear buttons on the sample page rely on this order and count.
			for (int sampleInfoIndex = 0; sampleInfoIndex < expOptions.NumSampleInfos; sampleInfoIndex ++)
			{
				ExpInfoExposer.SampleInfo	sampleInfo	= expOptions.GetSampleInfo(sampleInfoIndex);
				SampleChoice				sampleChoice = new SampleChoice(sampleInfo);
				
				checkedListBoxSampleInfos.Items.Add(sampleChoice, true);
			}

			// Opens the info page, then fills the graph combo; setting its SelectedIndex there
			// raises SelectedIndexChanged, which reloads the curve and plot lists for graph 0. The
			// last call builds the plot list from the checked curves. ItemCheck events raised
			// meanwhile do nothing because the form is not yet created.
			Start();
			updateGraphSet();
			updatePlotSet(CurrentGraphChoice);
        }

		/// <summary>
		/// Disables a section box and greys its text with the inactive caption color, so the user
		/// cannot check a section the options do not expose.
		/// </summary>
		private	void		setEnabled(CheckBox checkBox, bool enabled)
		{
			checkBox.Enabled		= enabled;
			checkBox.ForeColor		= enabled ? SystemColors.ControlText : SystemColors.InactiveCaption;
		}
		/// <summary>
		/// Graph being edited on the curve page; the add, remove and combo handlers keep
		/// indexCurrentGraphChoice inside graphChoices.
		/// </summary>
		private GraphChoice CurrentGraphChoice { get { return graphChoices[indexCurrentGraphChoice]; } }

        // Wizard Form overrides
        // =====================

		public override void		Start()
		{
			// Always begins on the section page.
			SelectedPage	= wizardPageInfo;
		}

		/// <summary>
		/// The sample page is shown only when sample info is both requested and exposed, and
		/// samples cannot be taken from the graphs. Example: Sample Info checked and exposed,
		/// Graphs checked and AreSamplesMatched true gives false, so getSampleAndGraphSettings
		/// derives sample keys from the checked curves; with Graphs unchecked it gives true.
		/// </summary>
		private bool					NeedSamplePage
		{
			get
			{
                ExpInfoExposer.ExposeOptions expOptions = options.ExposeOptions;

                bool samplesInSummary = checkBoxSampleInfo.Checked && expOptions.SampleInfo;
                if (!samplesInSummary)
                    return false;


                bool samplesInGraphs = checkBoxGraphs.Checked && expOptions.AreSamplesMatched;
                return !samplesInGraphs;
			}
		}

		public override void		Next()
		{
			ExpInfoExposer.ExposeOptions expOptions = options.ExposeOptions;

			bool samplesInfoInGraphs	= checkBoxGraphs.Checked && expOptions.Graphs;
			bool samplesInSummary		= checkBoxSampleInfo.Checked && expOptions.SampleInfo;

			GaltaVan.LabAssistant.UI.WizardPage		nextPage	= null;
			
            // From the info page the sample page is skipped when NeedSamplePage is false; the
            // curve page has no next page, so nextPage stays null and the selection is left as it
            // is.
            switch (CurrentPageId)
            {
				case PageId.infoSelection:
					if (NeedSamplePage)
						nextPage		= wizardPageSample;
					else
						nextPage		= wizardPageCurve;
					break;

				case PageId.sampleSelection:
					nextPage			= wizardPageCurve;
					break;

				case PageId.curveSelection:
					break;
            }

			if (nextPage != null)
				SelectedPage		= nextPage;
		}

		public override void		Previous()
		{
			GaltaVan.LabAssistant.UI.WizardPage		nextPage	= null;

			// Mirrors Next: going back from the curve page lands on the sample page only if Next
			// would have passed through it, using the same NeedSamplePage test on the current
			// checkboxes.
			switch (CurrentPageId)
			{
				case PageId.sampleSelection:
					nextPage		= wizardPageInfo;
					break;

				case PageId.curveSelection:
					if (NeedSamplePage)
						nextPage		= wizardPageSample;
					else
						nextPage		= wizardPageInfo;
					break;
			}
			
			if (nextPage != null)
				SelectedPage	= nextPage;
		}

		public override void		Finish()
		{
			// getSampleAndGraphSettings reads isChecked from the PlotChoice objects, and only
			// updatePlotSet copies the plot list's checks into them, so the shown graph's checks
			// are saved here before closing.
			updatePlotSet(CurrentGraphChoice);
			DialogResult				= DialogResult.OK;
			Close();
		}

		PageId				CurrentPageId
		{
			get
			{
				// none covers the time before Start selects a page.
				if (SelectedPage == null)
					return PageId.none;
				else
					return (PageId)SelectedPage.Id;
			}
		}

		// Wizard Form overrides


        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public override bool IsFirstPage
        {
            get { return CurrentPageId == PageId.infoSelection; }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public override bool IsLastPage
        {
            get
            {
                ExpInfoExposer.ExposeOptions expOptions = options.ExposeOptions;

                // The info page is last only when neither sample info nor graphs will be included,
                // leaving nothing to pick later; the sample page is last when graphs are not
                // included; the curve page, or no page, is always last. Example: only Summary
                // checked on the info page gives true, so Finish is offered there.
                bool somethingChecked = false;
                bool graphsInfoInGraphs = checkBoxGraphs.Checked && expOptions.Graphs;
                bool samplesInSummary = checkBoxSampleInfo.Checked && expOptions.SampleInfo;

                switch (CurrentPageId)
                {
                    case PageId.infoSelection:
                        somethingChecked = samplesInSummary || graphsInfoInGraphs;
                        return !somethingChecked;

                    case PageId.sampleSelection:
                        return !graphsInfoInGraphs;

                    default:
                        return true;
                }
            }

        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public override bool NextEnabled
        {
            // Next and Finish are always opposite, both derived from IsLastPage, so exactly one of
            // them is enabled on any page.
            get { return !IsLastPage; }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public override bool PreviousEnabled
        {
            get
            {
                // Back is off only on the first page; the none case returns true as well.
                PageId pageId = CurrentPageId;
                switch (pageId)
                {
                    case PageId.infoSelection:
                        return false;
                    case PageId.sampleSelection:
                    case PageId.curveSelection:
                        return true;
                    default:
                        return true;
                }
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public override bool FinishEnabled
        {
            get { return IsLastPage ; }
        }

		// Other functions
		private void	updateEnables()
		{
			ExpInfoExposer.ExposeOptions expOptions = options.ExposeOptions;

			bool graphsInfoInGraphs	= checkBoxGraphs.Checked && expOptions.Graphs;

			// Each section box follows whether the options expose it; its check state is not
			// changed here, that is done by setSettings.
			setEnabled(checkBoxSummary,						expOptions.Summary);
			setEnabled(checkBoxGeneralExperimentInfo,		expOptions.GeneralExperimentInfo);	
			setEnabled(checkBoxSampleInfo,					expOptions.SampleInfo);
			setEnabled(checkBoxAdministrative,				expOptions.Administrative);
			setEnabled(checkBoxWizardSettings,				expOptions.WizardSettings);
			setEnabled(checkBoxDevices,						expOptions.Devices);
			setEnabled(this.checkBoxGraphs,					expOptions.Graphs);
			
			// Removal is possible only while two or more graphs exist, so the remove button cannot
			// empty graphChoices and CurrentGraphChoice keeps an element.
			buttonRemoveGraph.Enabled = graphChoices.Length > 1;

			bool samplesInSummary		= checkBoxSampleInfo.Checked && expOptions.SampleInfo;

			PageId	pageId				= PageId.none;

			if (SelectedPage != null)
				pageId = (PageId)SelectedPage.Id;
		}

		#region Graph panel stuff

		private void updateGraphSet()
		{
			int numGraphChoices		= graphChoices.Length;

			// The combo is rebuilt only when the graph count changed, as after add or remove; each
			// entry is the resource format string filled with the one-based position and the
			// total, e.g. with three graphs the second entry gets "2" and "3".
			if (numGraphChoices != comboBoxSelectedGraph.Items.Count)
			{
				comboBoxSelectedGraph.Items.Clear();
				string graphOfAll		= LabAssistantResources.GetDefaultString("resultsReportGraphOfAll");

				for (int graphChoiceIndex = 0; graphChoiceIndex < graphChoices.Length; graphChoiceIndex ++)
				{
					string graphChoice = String.Format(graphOfAll, (graphChoiceIndex + 1).ToString(), numGraphChoices.ToString());
					comboBoxSelectedGraph.Items.Add(graphChoice);
				}

				// Setting the index on the freshly cleared combo raises SelectedIndexChanged,
				// which reloads the curve and plot lists for that graph.
				comboBoxSelectedGraph.SelectedIndex			= indexCurrentGraphChoice;
			}
		}

		private void			updateCurveSet(GraphChoice graphChoice)
		{
			// Rebuilds the data series list from CurrentGraphChoice in curveChoices order,
			// restoring each curve's saved check; list positions therefore equal curveChoices
			// indexes, which updatePlotSet and the select all buttons depend on.
			GraphChoice		curGC = CurrentGraphChoice;

			checkedListBoxDataSeries.Items.Clear();

			for (int curveChoiceIndex = 0; curveChoiceIndex < CurrentGraphChoice.curveChoices.Length; curveChoiceIndex ++)
			{
				checkedListBoxDataSeries.Items.Add(curGC.curveChoices[curveChoiceIndex], 
					curGC.curveChoices[curveChoiceIndex].isChecked);
			}
		}


		/// <summary>
		/// The save phase writes the list's checks into the PlotChoice objects currently listed,
		/// whatever graph is passed, which is why callers run it before switching graphs. The
		/// rebuild phase collects the plots of graphChoice's checked curves, each object once, in
		/// order of first appearance.
		/// </summary>
		private	void			updatePlotSet(GraphChoice graphChoice)
		{
			// Save previous plot choices
			for (int plotIndex = 0; plotIndex < this.checkedListBoxPlots.Items.Count; plotIndex ++)
			{
				// Clearing every listed plot first and then setting only the checked ones makes
				// isChecked equal the list state exactly, including plots the user unchecked.
				PlotChoice		plotChoice = (PlotChoice)checkedListBoxPlots.Items[plotIndex];
				plotChoice.isChecked = false;
			}

			CheckedListBox.CheckedItemCollection	checkedItems = checkedListBoxPlots.CheckedItems;
			for (int plotIndex = 0; plotIndex < checkedItems.Count; plotIndex ++)
			{
				PlotChoice		plotChoice = (PlotChoice)checkedItems[plotIndex];
				plotChoice.isChecked = true;
			}



			// Update set of possible plots
			ArrayList		newPlotSet			= new ArrayList();

			// Example: curve A with plots X and Y and curve B with plots Y and Z, both checked,
			// give X, Y, Z; a graph shares one PlotChoice per plot name, so Y appears once and its
			// check applies to both curves. Contains compares references, since PlotChoice does
			// not override Equals.
			for (int curveChoiceIndex = 0; curveChoiceIndex < graphChoice.curveChoices.Length; curveChoiceIndex ++)
			{
				CurveChoice		curveChoice	= graphChoice.curveChoices[curveChoiceIndex];

				if (curveChoice.isChecked)
				{
					// Re-applies the check mark of each checked curve at its matching index in the
					// data series list.
					checkedListBoxDataSeries.SetItemChecked(curveChoiceIndex, curveChoice.isChecked);

					for (int plotChoiceIndex = 0; plotChoiceIndex < curveChoice.plotChoices.Length; plotChoiceIndex ++)
					{
						PlotChoice		plotChoice	= curveChoice.plotChoices[plotChoiceIndex];
						if (!newPlotSet.Contains(plotChoice))
							newPlotSet.Add(plotChoice);

					}
				}
			}

			bool		needsUpdate			= false;
			
			// The list is rebuilt only when the new set differs by count or by any object at the
			// same position; references are compared, so switching to another graph, with its own
			// PlotChoice objects, forces a rebuild unless both sets are empty.
			if (newPlotSet.Count == currentPlotSet.Count)
			{
				for (int plotIndex = 0; plotIndex < newPlotSet.Count; plotIndex ++)
				{
					if (newPlotSet[plotIndex] != currentPlotSet[plotIndex])
					{
						needsUpdate	= true;
						break;
					}
				}
			}
			else
				needsUpdate		= true;

			if (!needsUpdate)
				return;

			currentPlotSet		= newPlotSet;

			// Update plot list
			this.checkedListBoxPlots.Items.Clear();

			// Items are added with the check state saved in each PlotChoice, so returning to a
			// graph restores its plot checks.
			for (int plotChoiceIndex = 0; plotChoiceIndex < newPlotSet.Count; plotChoiceIndex ++)
			{
				PlotChoice	plotChoice = (PlotChoice)newPlotSet[plotChoiceIndex];
				checkedListBoxPlots.Items.Add(plotChoice, plotChoice.isChecked);
			}
		}
		#endregion

		/// <summary>
		/// Each report section is checked only when the settings ask for it and the options expose
		/// it, so an unavailable section starts unchecked; the hide empty and tables boxes take the
		/// settings as they are.
		/// </summary>
		public void						setSettings(ResultsReportBuilder.ReportSettings settings, ResultsReportBuilder.ReportOptions options)
		{
			ExpInfoExposer.ExposeOptions expOptions = options.ExposeOptions;

			checkBoxSummary.Checked						= settings.includeSummary			&& expOptions.Summary;
			checkBoxGeneralExperimentInfo.Checked		= settings.includeGeneralExperimentInfo	&& expOptions.GeneralExperimentInfo;
			checkBoxSampleInfo.Checked					= settings.includeSampleInfo			&& expOptions.SampleInfo;
			checkBoxAdministrative.Checked				= settings.includeAdministrative		&& expOptions.Administrative;
			checkBoxDevices.Checked						= settings.includeDevices				&& expOptions.Devices;
			checkBoxWizardSettings.Checked				= settings.includeWizardSettings		&& expOptions.WizardSettings;
			checkBoxGraphs.Checked						= settings.includeGraphs				&& expOptions.Graphs;
			checkBoxHideEmpty.Checked					= settings.hideEmptyFields;
			checkBoxUseTables.Checked					= settings.useTables;
        }

		/// <summary>
		/// Linear search by Key through the exposed curves; returns the first match, or null when
		/// no curve has that key.
		/// </summary>
		private ExpInfoExposer.Curve		FindCurve(string key)
		{
			ExpInfoExposer.ExposeOptions	expOptions = options.ExposeOptions;

			for (int curveIndex = 0; curveIndex < expOptions.NumCurves; curveIndex ++)
			{
				if (key.Equals(expOptions.GetCurve(curveIndex).Key))
					return expOptions.GetCurve(curveIndex);
			}

			return null;		// no found
		}

		/// <summary>
		/// Copies each box's state as is; unavailable sections stay false because setSettings
		/// leaves them unchecked and setEnabled keeps the user from checking them.
		/// </summary>
		public ResultsReportBuilder.ReportSettings	getSettings()
		{
			ResultsReportBuilder.ReportSettings		settings	= new ResultsReportBuilder.ReportSettings();

			settings.includeSummary					= checkBoxSummary.Checked;
			settings.includeGeneralExperimentInfo	= checkBoxGeneralExperimentInfo.Checked;
			settings.includeSampleInfo				= checkBoxSampleInfo.Checked;
			settings.includeAdministrative			= checkBoxAdministrative.Checked;
			settings.includeDevices					= checkBoxDevices.Checked;
			settings.includeWizardSettings			= checkBoxWizardSettings.Checked;
			settings.includeGraphs					= checkBoxGraphs.Checked;
			settings.hideEmptyFields				= checkBoxHideEmpty.Checked;
			settings.useTables						= checkBoxUseTables.Checked;

			return settings;
		}

		public ResultsReportBuilder.SampleAndGraphSettings	getSampleAndGraphSettings()
		{
			ResultsReportBuilder.SampleAndGraphSettings		setting	= new ResultsReportBuilder.SampleAndGraphSettings();

			// Samples are chosen one of three ways: with the sample page shown, its checked
			// entries are used in list order; otherwise, with Sample Info checked, they are
			// derived from the devices of the checked curves; otherwise sampleKeys is not set
			// here.
			if (NeedSamplePage)
			{
				CheckedListBox.CheckedItemCollection	checkedItems = checkedListBoxSampleInfos.CheckedItems;
				setting.sampleKeys		= new string[checkedItems.Count];

				for (int index = 0; index < checkedItems.Count; index ++)
				{
					SampleChoice			sampleChoice = (SampleChoice)checkedItems[index];
					setting.sampleKeys[index]	= sampleChoice.sampleInfo.key;
				}
			}
			else if (checkBoxSampleInfo.Checked)
			{
				// Across all graphs, each distinct non-null device interface id of a checked curve
				// is recorded once in the hashtable, and the key of the first sample info with
				// that id is added. Example: two checked curves on device D and one on E give at
				// most two keys; a device with no matching sample adds none.
				Hashtable				deviceHashTable		= new Hashtable();			
				ArrayList				sampleKeys			= new ArrayList();

				for (int graphChoiceIndex = 0; graphChoiceIndex < graphChoices.Length; graphChoiceIndex ++)
				{
					GraphChoice			graphChoice			= graphChoices[graphChoiceIndex];
					
					for (int curveChoiceIndex = 0; curveChoiceIndex < graphChoice.curveChoices.Length; curveChoiceIndex ++)
					{
						CurveChoice			curveChoice			= graphChoice.curveChoices[curveChoiceIndex];
						if (curveChoice.isChecked)
						{
							string				idDeviceInterface	= curveChoice.curve.IdDeviceInterface;
							if (idDeviceInterface != null && deviceHashTable[idDeviceInterface] == null)
							{
								deviceHashTable.Add(idDeviceInterface, idDeviceInterface);

								for (int sampleInfoIndex=0; sampleInfoIndex < options.ExposeOptions.NumSampleInfos; sampleInfoIndex ++)
								{
									ExpInfoExposer.SampleInfo		sampleInfo	= options.ExposeOptions.GetSampleInfo(sampleInfoIndex);

									if (idDeviceInterface.Equals(sampleInfo.idDeviceInterface))
									{
										sampleKeys.Add(sampleInfo.key);
										break;
									}
								}
							}
						}
					}
				}

				setting.sampleKeys		= (string[])GaltaVan.Util.ArrayUtilities.toArray(sampleKeys, typeof(string));
			}

			// One GraphSetting per graph in graphChoices order, holding a CurveSetting for each
			// checked curve; a curve's plots are its checked PlotChoice objects mapped back to the
			// exposed Plot of the same localized name.
			setting.graphs				= new ResultsReportBuilder.GraphSetting[graphChoices.Length];
	
			for (int graphChoiceIndex = 0; graphChoiceIndex < graphChoices.Length; graphChoiceIndex ++)
			{
				GraphChoice					graphChoice		= graphChoices[graphChoiceIndex];
				ResultsReportBuilder.GraphSetting	graphSetting	= new ResultsReportBuilder.GraphSetting();

				setting.graphs[graphChoiceIndex]	= graphSetting;

                ArrayList curveSettingList = new ArrayList();

				for (int curveChoiceIndex = 0; curveChoiceIndex < graphChoice.curveChoices.Length; curveChoiceIndex ++)
				{
					CurveChoice						curveChoice		= graphChoice.curveChoices[curveChoiceIndex];

					if (curveChoice.isChecked)
					{
						// add plots here
						ResultsReportBuilder.CurveSetting	curveSetting	= new ResultsReportBuilder.CurveSetting();
						curveSetting.curveKey					= curveChoice.curve.Key;

						ExpInfoExposer.Curve				curve			= FindCurve(curveChoice.curve.Key);
                        
                        ArrayList plotSettingList = new ArrayList();


						for (int plotIndex = 0; plotIndex < curveChoice.plotChoices.Length; plotIndex ++)
						{
							if (curveChoice.plotChoices[plotIndex].isChecked)
							{
								string	plotName	= curveChoice.plotChoices[plotIndex].localizedName;
								ExpInfoExposer.Plot	foundPlot	= null;

								// Takes the first exposed plot whose localized name equals the
								// choice's name; since plot choices are shared by name within a
								// graph, one check selects the same-named plot on every checked
								// curve that has it.
								for (int exposedPlotIndex = 0; exposedPlotIndex < curve.NumPlots; exposedPlotIndex ++)
								{
									if (plotName.Equals(curve.GetPlot(exposedPlotIndex).LocalizedName))
									{
										foundPlot	= curve.GetPlot(exposedPlotIndex);
										break;
									}
								}

								plotSettingList.Add(foundPlot);
							}
						}

                        curveSetting.plots = (ExpInfoExposer.Plot[])GaltaVan.Util.ArrayUtilities.toArray(plotSettingList, typeof(ExpInfoExposer.Plot));
						curveSettingList.Add(curveSetting);
					}
				}

                graphSetting.curves = (ResultsReportBuilder.CurveSetting[])GaltaVan.Util.ArrayUtilities.toArray(curveSettingList, typeof(ResultsReportBuilder.CurveSetting));
			}

			return setting;
		}

		#region ChoiceBoxClasses
		/// <summary>
		/// Sample list item wrapping one exposed sample info; the list shows it through ToString as
		/// the localized name, and getSampleAndGraphSettings reads its key.
		/// </summary>
		class SampleChoice
		{
			internal ExpInfoExposer.SampleInfo		sampleInfo;
			internal			SampleChoice(ExpInfoExposer.SampleInfo sampleInfo)
			{
				this.sampleInfo = sampleInfo;
			}

			public override string					ToString()
			{
				return sampleInfo.localizedName;
			}


		}


		/// <summary>
		/// One plot name within one graph; shared by every curve of that graph that has a plot with
		/// this localized name, so isChecked is one flag for all of them.
		/// </summary>
		class PlotChoice
		{
			internal string				localizedName;
			internal bool				isChecked;

			internal					PlotChoice(string localizedName)
			{
				this.localizedName		= localizedName;
			}

			public override string ToString()
			{
				return localizedName;
			}

		}

		/// <summary>
		/// One curve within one graph; isChecked starts true, so a new graph begins with every data
		/// series selected, and GraphChoice fills plotChoices in the curve's plot order.
		/// </summary>
		class CurveChoice
		{
			internal ExpInfoExposer.Curve	curve;
			internal PlotChoice[]			plotChoices;

			internal bool					isChecked = true;

			internal						CurveChoice(ExpInfoExposer.Curve curve)
			{
				this.curve					= curve;
				plotChoices					= new PlotChoice[curve.NumPlots];
			}
			public override string ToString()
			{
				return curve.LocalizedName;
			}

		}

		/// <summary>
		/// Holds its own set of curve and plot choices for one graph, so each graph keeps separate
		/// checks.
		/// </summary>
		class GraphChoice
		{
			internal CurveChoice[]			curveChoices;		
			internal ArrayList				plotChoices			= new ArrayList();

			internal GraphChoice(ResultsReportBuilder.ReportOptions reportOptions)
			{
				ExpInfoExposer.ExposeOptions expOptions = reportOptions.ExposeOptions;

				this.curveChoices				= new CurveChoice[expOptions.NumCurves];

				for (int curveIndex = 0; curveIndex < curveChoices.Length; curveIndex ++)
					curveChoices[curveIndex]	= new CurveChoice(expOptions.GetCurve(curveIndex));


				for (int curveIndex = 0; curveIndex < curveChoices.Length; curveIndex ++)
				{
					ExpInfoExposer.Curve	expCurve		= expOptions.GetCurve(curveIndex);
					CurveChoice				curveChoice		= curveChoices[curveIndex];

					for (int plotIndex = 0; plotIndex < expCurve.NumPlots; plotIndex ++)
					{
						ExpInfoExposer.Plot		expPlot			= expCurve.GetPlot(plotIndex);

						// find from hashtable;
						PlotChoice				plotChoice		= (PlotChoice)plotHashtable[expPlot.LocalizedName];
						// Reuses the PlotChoice already made for this name in this graph, so the
						// plot list shows each name once; a name starts checked if it is the
						// default plot of any curve and is not unchecked here.
						if (plotChoice == null)
						{
							plotChoice					= new PlotChoice(expPlot.LocalizedName);
							plotHashtable.Add(expPlot.LocalizedName, plotChoice);
						}

						// set default in checked boxes
						if (expPlot == expCurve.DefaultPlot)
							plotChoice.isChecked		= true;

						curveChoice.plotChoices[plotIndex]	= plotChoice;
					}
				}
			}
			/// <summary>
			/// As a field initializer it is created before the constructor body runs, despite being
			/// declared after it; it belongs to one GraphChoice, so graphs never share PlotChoice
			/// objects.
			/// </summary>
			private Hashtable				plotHashtable		= new Hashtable();

		}

		#endregion


		// Variables

		// page -dependent values
		private	ResultsReportBuilder.ReportOptions					options;
		/// <summary>
		/// Plot choices now shown in checkedListBoxPlots, in list order; updatePlotSet compares
		/// against it to skip needless rebuilds, and it starts empty to match the cleared list.
		/// </summary>
		ArrayList													currentPlotSet		= new ArrayList();
		/// <summary>
		/// All graphs the user has set up, in combo order; starts with one and grows or shrinks
		/// through the add and remove buttons.
		/// </summary>
		GraphChoice[]												graphChoices;		
		int															indexCurrentGraphChoice;


		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.CheckBox checkBoxGraphs;
		private System.Windows.Forms.CheckBox checkBoxDevices;
		private System.Windows.Forms.CheckBox checkBoxWizardSettings;
		private System.Windows.Forms.CheckBox checkBoxAdministrative;
		private System.Windows.Forms.CheckBox checkBoxSampleInfo;
		private System.Windows.Forms.CheckBox checkBoxGeneralExperimentInfo;
		private System.Windows.Forms.CheckBox checkBoxSummary;
		private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button buttonSelectAllSamples;
        private System.Windows.Forms.Button buttonDeselectAllSamples;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label4;
        private System.ComponentModel.Container components = null;

        private System.Windows.Forms.CheckedListBox checkedListBoxSampleInfos;
        private System.Windows.Forms.CheckedListBox checkedListBoxDataSeries;
        private System.Windows.Forms.CheckedListBox checkedListBoxPlots;
        
        private GaltaVan.LabAssistant.UI.WizardPage wizardPageInfo;
        private GaltaVan.LabAssistant.UI.WizardPage wizardPageSample;
        private GaltaVan.LabAssistant.UI.WizardPage wizardPageCurve;
        private System.Windows.Forms.Button buttonRemoveGraph;
        private System.Windows.Forms.Button buttonAddGraph;
        private System.Windows.Forms.ComboBox comboBoxSelectedGraph;
        private System.Windows.Forms.Button buttonDeselectAllCurves;
        private System.Windows.Forms.Button buttonSelectAllCurves;
        private System.Windows.Forms.CheckBox checkBoxHideEmpty;
        private System.Windows.Forms.CheckBox checkBoxUseTables;
        #region Windows Form Designer generated code
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.wizardPageInfo = new GaltaVan.LabAssistant.UI.WizardPage();
            this.checkBoxUseTables = new System.Windows.Forms.CheckBox();
            this.checkBoxHideEmpty = new System.Windows.Forms.CheckBox();
            this.label2 = new System.Windows.Forms.Label();
            this.checkBoxGraphs = new System.Windows.Forms.CheckBox();
            this.checkBoxDevices = new System.Windows.Forms.CheckBox();
            this.checkBoxWizardSettings = new System.Windows.Forms.CheckBox();
            this.checkBoxAdministrative = new System.Windows.Forms.CheckBox();
            this.checkBoxSampleInfo = new System.Windows.Forms.CheckBox();
            this.checkBoxGeneralExperimentInfo = new System.Windows.Forms.CheckBox();
            this.checkBoxSummary = new System.Windows.Forms.CheckBox();
            this.wizardPageSample = new GaltaVan.LabAssistant.UI.WizardPage();
            this.buttonDeselectAllSamples = new System.Windows.Forms.Button();
            this.buttonSelectAllSamples = new System.Windows.Forms.Button();
            this.checkedListBoxSampleInfos = new System.Windows.Forms.CheckedListBox();
            this.label1 = new System.Windows.Forms.Label();
            this.wizardPageCurve = new GaltaVan.LabAssistant.UI.WizardPage();
            this.buttonRemoveGraph = new System.Windows.Forms.Button();
            this.buttonAddGraph = new System.Windows.Forms.Button();
            this.comboBoxSelectedGraph = new System.Windows.Forms.ComboBox();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.checkedListBoxPlots = new System.Windows.Forms.CheckedListBox();
            this.label4 = new System.Windows.Forms.Label();
            this.buttonDeselectAllCurves = new System.Windows.Forms.Button();
            this.buttonSelectAllCurves = new System.Windows.Forms.Button();
            this.checkedListBoxDataSeries = new System.Windows.Forms.CheckedListBox();
            this.label3 = new System.Windows.Forms.Label();
            this.wizardPageInfo.SuspendLayout();
            this.wizardPageSample.SuspendLayout();
            this.wizardPageCurve.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // wizardPageInfo
            // 
            this.wizardPageInfo.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.checkBoxUseTables,
            this.checkBoxHideEmpty,
            this.label2,
            this.checkBoxGraphs,
            this.checkBoxDevices,
            this.checkBoxWizardSettings,
            this.checkBoxAdministrative,
            this.checkBoxSampleInfo,
            this.checkBoxGeneralExperimentInfo,
            this.checkBoxSummary});
            this.wizardPageInfo.Id = 0;
            this.wizardPageInfo.Name = "wizardPageInfo";
            this.wizardPageInfo.Size = new System.Drawing.Size(488, 295);
            this.wizardPageInfo.TabIndex = 4;
            this.wizardPageInfo.Visible = false;
            // 
            // checkBoxUseTables
            // 
            this.checkBoxUseTables.Location = new System.Drawing.Point(20, 228);
            this.checkBoxUseTables.Name = "checkBoxUseTables";
            this.checkBoxUseTables.Size = new System.Drawing.Size(430, 24);
            this.checkBoxUseTables.TabIndex = 29;
            this.checkBoxUseTables.Text = "Present data in tables when applicable";
            // 
            // checkBoxHideEmpty
            // 
            this.checkBoxHideEmpty.Location = new System.Drawing.Point(20, 206);
            this.checkBoxHideEmpty.Name = "checkBoxHideEmpty";
            this.checkBoxHideEmpty.Size = new System.Drawing.Size(430, 24);
            this.checkBoxHideEmpty.TabIndex = 28;
            this.checkBoxHideEmpty.Text = "Hide empty fields";
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(10, 12);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(200, 14);
            this.label2.TabIndex = 27;
            this.label2.Text = "Select information to include:";
            // 
            // checkBoxGraphs
            // 
            this.checkBoxGraphs.Location = new System.Drawing.Point(20, 158);
            this.checkBoxGraphs.Name = "checkBoxGraphs";
            this.checkBoxGraphs.Size = new System.Drawing.Size(64, 24);
            this.checkBoxGraphs.TabIndex = 26;
            this.checkBoxGraphs.Text = "Graphs";
            this.checkBoxGraphs.CheckedChanged += new System.EventHandler(this.checkBoxGraphs_CheckedChanged);
            // 
            // checkBoxDevices
            // 
            this.checkBoxDevices.ForeColor = System.Drawing.SystemColors.ControlText;
            this.checkBoxDevices.Location = new System.Drawing.Point(20, 136);
            this.checkBoxDevices.Name = "checkBoxDevices";
            this.checkBoxDevices.Size = new System.Drawing.Size(388, 24);
            this.checkBoxDevices.TabIndex = 25;
            this.checkBoxDevices.Text = "Devices";
            // 
            // checkBoxWizardSettings
            // 
            this.checkBoxWizardSettings.Location = new System.Drawing.Point(20, 114);
            this.checkBoxWizardSettings.Name = "checkBoxWizardSettings";
            this.checkBoxWizardSettings.Size = new System.Drawing.Size(388, 24);
            this.checkBoxWizardSettings.TabIndex = 24;
            this.checkBoxWizardSettings.Text = "Wizard Settings";
            // 
            // checkBoxAdministrative
            // 
            this.checkBoxAdministrative.Location = new System.Drawing.Point(20, 92);
            this.checkBoxAdministrative.Name = "checkBoxAdministrative";
            this.checkBoxAdministrative.Size = new System.Drawing.Size(388, 24);
            this.checkBoxAdministrative.TabIndex = 23;
            this.checkBoxAdministrative.Text = "Administrative";
            // 
            // checkBoxSampleInfo
            // 
            this.checkBoxSampleInfo.Location = new System.Drawing.Point(20, 70);
            this.checkBoxSampleInfo.Name = "checkBoxSampleInfo";
            this.checkBoxSampleInfo.Size = new System.Drawing.Size(388, 24);
            this.checkBoxSampleInfo.TabIndex = 22;
            this.checkBoxSampleInfo.Text = "Sample Info";
            this.checkBoxSampleInfo.CheckedChanged += new System.EventHandler(this.checkBoxSampleInfo_CheckedChanged);
            // 
            // checkBoxGeneralExperimentInfo
            // 
            this.checkBoxGeneralExperimentInfo.Location = new System.Drawing.Point(20, 48);
            this.checkBoxGeneralExperimentInfo.Name = "checkBoxGeneralExperimentInfo";
            this.checkBoxGeneralExperimentInfo.Size = new System.Drawing.Size(260, 24);
            this.checkBoxGeneralExperimentInfo.TabIndex = 21;
            this.checkBoxGeneralExperimentInfo.Text = "General Experiment Info";
            // 
            // checkBoxSummary
            // 
            this.checkBoxSummary.Location = new System.Drawing.Point(20, 28);
            this.checkBoxSummary.Name = "checkBoxSummary";
            this.checkBoxSummary.Size = new System.Drawing.Size(260, 24);
            this.checkBoxSummary.TabIndex = 20;
            this.checkBoxSummary.Text = "Summary";
            // 
            // wizardPageSample
            // 
            this.wizardPageSample.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.buttonDeselectAllSamples,
            this.buttonSelectAllSamples,
            this.checkedListBoxSampleInfos,
            this.label1});
            this.wizardPageSample.Id = 1;
            this.wizardPageSample.Name = "wizardPageSample";
            this.wizardPageSample.Size = new System.Drawing.Size(488, 295);
            this.wizardPageSample.TabIndex = 5;
            this.wizardPageSample.Visible = false;
            // 
            // buttonDeselectAllSamples
            // 
            this.buttonDeselectAllSamples.Location = new System.Drawing.Point(302, 132);
            this.buttonDeselectAllSamples.Name = "buttonDeselectAllSamples";
            this.buttonDeselectAllSamples.Size = new System.Drawing.Size(92, 23);
            this.buttonDeselectAllSamples.TabIndex = 3;
            this.buttonDeselectAllSamples.Text = "Clear selection";
            this.buttonDeselectAllSamples.Click += new System.EventHandler(this.buttonDeselectAllSamples_Click);
            // 
            // buttonSelectAllSamples
            // 
            this.buttonSelectAllSamples.Location = new System.Drawing.Point(302, 100);
            this.buttonSelectAllSamples.Name = "buttonSelectAllSamples";
            this.buttonSelectAllSamples.Size = new System.Drawing.Size(92, 23);
            this.buttonSelectAllSamples.TabIndex = 2;
            this.buttonSelectAllSamples.Text = "Select all";
            this.buttonSelectAllSamples.Click += new System.EventHandler(this.buttonSelectAllSamples_Click);
            // 
            // checkedListBoxSampleInfos
            // 
            this.checkedListBoxSampleInfos.CheckOnClick = true;
            this.checkedListBoxSampleInfos.Location = new System.Drawing.Point(20, 32);
            this.checkedListBoxSampleInfos.Name = "checkedListBoxSampleInfos";
            this.checkedListBoxSampleInfos.Size = new System.Drawing.Size(268, 199);
            this.checkedListBoxSampleInfos.TabIndex = 1;
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(10, 12);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(224, 14);
            this.label1.TabIndex = 0;
            this.label1.Text = "Select sample information to include";
            // 
            // wizardPageCurve
            // 
            this.wizardPageCurve.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.buttonRemoveGraph,
            this.buttonAddGraph,
            this.comboBoxSelectedGraph,
            this.groupBox1});
            this.wizardPageCurve.Id = 2;
            this.wizardPageCurve.Name = "wizardPageCurve";
            this.wizardPageCurve.Size = new System.Drawing.Size(488, 295);
            this.wizardPageCurve.TabIndex = 6;
            this.wizardPageCurve.Visible = false;
            // 
            // buttonRemoveGraph
            // 
            this.buttonRemoveGraph.Location = new System.Drawing.Point(166, 8);
            this.buttonRemoveGraph.Name = "buttonRemoveGraph";
            this.buttonRemoveGraph.Size = new System.Drawing.Size(20, 22);
            this.buttonRemoveGraph.TabIndex = 11;
            this.buttonRemoveGraph.Text = "-";
            this.buttonRemoveGraph.Click += new System.EventHandler(this.buttonRemoveGraph_Click);
            // 
            // buttonAddGraph
            // 
            this.buttonAddGraph.Location = new System.Drawing.Point(140, 8);
            this.buttonAddGraph.Name = "buttonAddGraph";
            this.buttonAddGraph.Size = new System.Drawing.Size(20, 22);
            this.buttonAddGraph.TabIndex = 10;
            this.buttonAddGraph.Text = "+";
            this.buttonAddGraph.Click += new System.EventHandler(this.buttonAddGraph_Click);
            // 
            // comboBoxSelectedGraph
            // 
            this.comboBoxSelectedGraph.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxSelectedGraph.Location = new System.Drawing.Point(62, 8);
            this.comboBoxSelectedGraph.Name = "comboBoxSelectedGraph";
            this.comboBoxSelectedGraph.Size = new System.Drawing.Size(70, 21);
            this.comboBoxSelectedGraph.TabIndex = 9;
            this.comboBoxSelectedGraph.SelectedIndexChanged += new System.EventHandler(this.comboBoxSelectedGraph_SelectedIndexChanged);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.checkedListBoxPlots,
            this.label4,
            this.buttonDeselectAllCurves,
            this.buttonSelectAllCurves,
            this.checkedListBoxDataSeries,
            this.label3});
            this.groupBox1.Location = new System.Drawing.Point(14, 12);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(430, 274);
            this.groupBox1.TabIndex = 8;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Graph:";
            // 
            // checkedListBoxPlots
            // 
            this.checkedListBoxPlots.CheckOnClick = true;
            this.checkedListBoxPlots.Location = new System.Drawing.Point(24, 182);
            this.checkedListBoxPlots.Name = "checkedListBoxPlots";
            this.checkedListBoxPlots.Size = new System.Drawing.Size(268, 79);
            this.checkedListBoxPlots.TabIndex = 13;
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(14, 164);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(128, 16);
            this.label4.TabIndex = 12;
            this.label4.Text = "Select plots to include";
            // 
            // buttonDeselectAllCurves
            // 
            this.buttonDeselectAllCurves.Location = new System.Drawing.Point(306, 110);
            this.buttonDeselectAllCurves.Name = "buttonDeselectAllCurves";
            this.buttonDeselectAllCurves.Size = new System.Drawing.Size(92, 23);
            this.buttonDeselectAllCurves.TabIndex = 11;
            this.buttonDeselectAllCurves.Text = "Clear selection";
            this.buttonDeselectAllCurves.Click += new System.EventHandler(this.buttonDeselectAllCurves_Click);
            // 
            // buttonSelectAllCurves
            // 
            this.buttonSelectAllCurves.Location = new System.Drawing.Point(306, 78);
            this.buttonSelectAllCurves.Name = "buttonSelectAllCurves";
            this.buttonSelectAllCurves.Size = new System.Drawing.Size(92, 23);
            this.buttonSelectAllCurves.TabIndex = 10;
            this.buttonSelectAllCurves.Text = "Select all";
            this.buttonSelectAllCurves.Click += new System.EventHandler(this.buttonSelectAllCurves_Click);
            // 
            // checkedListBoxDataSeries
            // 
            this.checkedListBoxDataSeries.CheckOnClick = true;
            this.checkedListBoxDataSeries.Location = new System.Drawing.Point(24, 48);
            this.checkedListBoxDataSeries.Name = "checkedListBoxDataSeries";
            this.checkedListBoxDataSeries.Size = new System.Drawing.Size(268, 109);
            this.checkedListBoxDataSeries.TabIndex = 9;
            this.checkedListBoxDataSeries.SelectedValueChanged += new System.EventHandler(this.checkedListBoxDataSeries_SelectedValueChanged);
            this.checkedListBoxDataSeries.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.checkedListBoxDataSeries_ItemCheck);
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(14, 28);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(224, 14);
            this.label3.TabIndex = 8;
            this.label3.Text = "Select data series to include";
            // 
            // ResultsReportWizardForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(488, 335);
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.wizardPageInfo,
            this.wizardPageSample,
            this.wizardPageCurve});
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ResultsReportWizardForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Results Report";
            this.Load += new System.EventHandler(this.ResultsReportWizardForm_Load);
            this.wizardPageInfo.ResumeLayout(false);
            this.wizardPageSample.ResumeLayout(false);
            this.wizardPageCurve.ResumeLayout(false);
            this.groupBox1.ResumeLayout(false);
            this.ResumeLayout(false);

        }
		#endregion
		#endregion

		private void ResultsReportWizardForm_Load(object sender, System.EventArgs e)
		{
		
		}

		/// <summary>
		/// Copies the data series list's checks into the current graph's CurveChoice objects,
		/// clearing all first so unchecked rows are recorded, then refreshes the plot list for the
		/// new set of curves.
		/// </summary>
		private void retrieveChecksAndUpdatePlotSet()
		{
			GraphChoice		graphChoice = CurrentGraphChoice;
			for (int curveChoiceIndex = 0; curveChoiceIndex < graphChoice.curveChoices.Length; curveChoiceIndex ++)
				graphChoice.curveChoices[curveChoiceIndex].isChecked		= false;
			CheckedListBox.CheckedItemCollection checkedItems		= checkedListBoxDataSeries.CheckedItems;
			for (int curveChoiceIndex = 0; curveChoiceIndex < checkedItems.Count; curveChoiceIndex ++)
			{
				CurveChoice			curveChoice = (CurveChoice)checkedItems[curveChoiceIndex];
				curveChoice.isChecked = true;
			}

			updatePlotSet(CurrentGraphChoice);

		}

		private void checkedListBoxDataSeries_SelectedValueChanged(object sender, System.EventArgs e)
		{
		}

		private void checkBoxSampleInfo_CheckedChanged(object sender, System.EventArgs e)
		{
			// IsLastPage, and with it NextEnabled and FinishEnabled, depends on this box and on
			// Graphs, so the wizard buttons are refreshed on each change.
			UpdateWizardButtons();

		}

		private void checkBoxGraphs_CheckedChanged(object sender, System.EventArgs e)
		{
			this.UpdateWizardButtons();
		}

		private void comboBoxSelectedGraph_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// Saves the plot checks of the graph being left before the index moves; an index
			// outside graphChoices, such as -1 with nothing selected, is then ignored.
			updatePlotSet(CurrentGraphChoice);

			int		newIndex			= comboBoxSelectedGraph.SelectedIndex;
			if (newIndex < 0 || newIndex >= graphChoices.Length)
				return;

			indexCurrentGraphChoice		= newIndex;

			// Loads the new graph's curves, then its plots, and refreshes the remove button.
			updateCurveSet(CurrentGraphChoice);
			updatePlotSet(CurrentGraphChoice);

			updateEnables();
			
		}

		private void buttonAddGraph_Click(object sender, System.EventArgs e)
		{
			// First update plot that were being edited...
			updatePlotSet(CurrentGraphChoice);

			// The new graph goes at the end and becomes current; e.g. with two graphs it gets
			// index 2 and the combo shows three entries. It starts with all curves and their
			// default plots checked.
			int			newGraphIndex	= graphChoices.Length;

			GraphChoice	graphChoice		= new GraphChoice(options);
			graphChoices				= GaltaVan.Util.ArrayUtilities.Add(graphChoices, graphChoice );
			indexCurrentGraphChoice		= newGraphIndex;

			updateGraphSet();
			updateCurveSet(CurrentGraphChoice);
			updatePlotSet(CurrentGraphChoice);

			updateEnables();
		}

		private void buttonRemoveGraph_Click(object sender, System.EventArgs e)
		{
			updatePlotSet(CurrentGraphChoice);

			// Removes the shown graph and keeps the index in range: removing index 2 of three
			// leaves two graphs and moves to index 1; removing a middle graph shows the one that
			// followed it.
			graphChoices				= GaltaVan.Util.ArrayUtilities.RemoveAt(graphChoices, indexCurrentGraphChoice);
			if (indexCurrentGraphChoice >= graphChoices.Length)
				indexCurrentGraphChoice	= graphChoices.Length - 1;

			updateGraphSet();
			updateCurveSet(CurrentGraphChoice);
			updatePlotSet(CurrentGraphChoice);

			updateEnables();
		}

		private void buttonSelectAllCurves_Click(object sender, System.EventArgs e)
		{
			GraphChoice		graphChoice			= CurrentGraphChoice;
			// NumCurves equals the number of rows in the data series list, since updateCurveSet
			// adds one row per curve choice; the choice objects are set directly too, so any
			// deferred ItemCheck update queued by these calls reads the same state.
			for (int curveChoiceIndex = 0; curveChoiceIndex < options.ExposeOptions.NumCurves; curveChoiceIndex ++)
			{
				checkedListBoxDataSeries.SetItemChecked(curveChoiceIndex, true);
				graphChoice.curveChoices[curveChoiceIndex].isChecked = true;
			}
			updatePlotSet(CurrentGraphChoice);
		}

		private void buttonDeselectAllCurves_Click(object sender, System.EventArgs e)
		{
			GraphChoice		graphChoice					= CurrentGraphChoice;
			for (int curveChoiceIndex = 0; curveChoiceIndex < options.ExposeOptions.NumCurves; curveChoiceIndex ++)
			{
				checkedListBoxDataSeries.SetItemChecked(curveChoiceIndex, false);
				graphChoice.curveChoices[curveChoiceIndex].isChecked = false;
			}
			updatePlotSet(CurrentGraphChoice);
		}

		private void buttonSelectAllSamples_Click(object sender, System.EventArgs e)
		{
			// Index order matches the constructor, which added one row per sample info.
			for (int sampleInfoIndex = 0; sampleInfoIndex < this.options.ExposeOptions.NumSampleInfos; sampleInfoIndex ++)
			{
				checkedListBoxSampleInfos.SetItemChecked(sampleInfoIndex, true);	
			}
		}

		private void buttonDeselectAllSamples_Click(object sender, System.EventArgs e)
		{
			for (int sampleInfoIndex = 0; sampleInfoIndex < this.options.ExposeOptions.NumSampleInfos; sampleInfoIndex ++)
			{
				checkedListBoxSampleInfos.SetItemChecked(sampleInfoIndex, false);	
			}
		}

		private void checkedListBoxDataSeries_ItemCheck(object sender, System.Windows.Forms.ItemCheckEventArgs e)
		{
			// ItemCheck fires before the list applies the new check, so CheckedItems still holds
			// the old state here; BeginInvoke runs retrieveChecksAndUpdatePlotSet after the change
			// is applied. The Created test skips this while the form is being built, when it has
			// no window to post to.
			if (this.Created)
				BeginInvoke(new System.Windows.Forms.MethodInvoker(retrieveChecksAndUpdatePlotSet), new object[0]);	
		}
	}
}
