/*
 * Edits one graph's layout box, axes and plots through a GraphManipulator in a dialog with three
 * main tabs. Choosing items in the plot or axis lists stores parallel id and DataSet arrays. The
 * nested tab control is then rebuilt from property-editor forms, whose pages are extracted once
 * per form type and cached. Only pages shared by all selected items are shown, and each editor
 * receives the selected data sets. Re-entry flags mute list and combo events while the code
 * changes selection itself. The constructor makes this form the UICommandManager active form;
 * Dispose restores the previous one and detaches value-change handlers.
 */
using System;
using System.Reflection;
using System.Runtime;
using System.Drawing;
using System.Collections;
using System.Windows.Forms;
using System.ComponentModel;

using GaltaVan;
using GaltaVan.DataSets;
using GaltaVan.Drawing;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.DataSets;

using GaltaVan.Util;

using GaltaVan.UI.Plots;
using GaltaVan.UI;

namespace GaltaVan.LabAssistant.Report.Graph
{
	public class GraphPropertiesForm : Form
	{
		/// <summary>
		/// Parallel arrays: selectedAxisIds[n] is the key in axesData of selectedAxisDatas[n].
		/// setSelectedAxes keeps them the same length.
		/// </summary>
		private string[] selectedAxisIds = new string[0];
		private DataSet[] selectedAxisDatas = new DataSet[0];

		/// <summary>
		/// Parallel arrays for plots, filled by setSelectedPlots from plotsData in the same way as
		/// the axis pair.
		/// </summary>
		private string[] selectedPlotIds = new string[0];
		private DataSet[] selectedPlotDatas = new DataSet[0];

		private RootReference internalRootReference;

		/// <summary>
		/// Cache of PropertyPages, one per editor form type, filled lazily by getPropertyPages so
		/// each editor form is built only once per dialog.
		/// </summary>
		private ArrayList propertyPages = new ArrayList();

		private DataSet layoutBoxData;
		private DataSet axesData;
		private DataSet plotsData;

		/// <summary>
		/// Set while code changes list box selection, so the SelectedIndexChanged handlers return
		/// early instead of feeding the selection back into setSelectedAxes or setSelectedPlots.
		/// </summary>
		private bool updatingSelectedAxes = false;
		private bool updatingSelectedPlots = false;
		/// <summary>
		/// Set while UpdatePlotTypeCombo moves the combo, so plotTypeComboBox_SelectedIndexChanged
		/// does not treat that as a user choice and reinitialize plot data.
		/// </summary>
		private bool updatingPlotTypeCombo = false;

        private BoxPropertiesControl boxPropertiesControl;
        private SubscriberColorPicker colorPickerPlotArea;
        private SubscriberCheckbox checkboxOpaquePlotArea;
        private GraphManipulator graphManipulator;
        private TabControl mainTabControl;
        private TabPage backgroundPage;
        private TabPage plotsPage;
        private TabPage axesPage;
        private GaltaVan.UI.RefreshableListBox xAxesListBox;
        private Panel panel5;
        private Label label46;
        private Label label28;
        private ComboBox plotTypeComboBox;
        private Panel panel2;
        private Button removePlotButton;
        private Panel panel3;
        private Button okButton;
        private Button cancelButton;
        private Button helpButton;
        private Label label26;
        private Panel panel4;
        private GaltaVan.UI.RefreshableListBox plotsListBox;
        private Button newPlotButton;
        private TabControl axisTabControl;
        private Button newXAxisButton;
        private Button newYAxisButton;
        private Button removeAxisButton;
        private TabControl plotTabControl;
        private Label label1;
        private SubscriberCheckbox cbShow;
		private GaltaVan.UI.RefreshableListBox yAxesListBox;

		private System.ComponentModel.Container components = new System.ComponentModel.Container();

		public GraphPropertiesForm(DataSet layoutBoxData, 
			GraphManipulator graphManipulator, RootReference internalRootReference)
		{
			// The designer controls must exist before anything below touches the list boxes, tab
			// controls or subscriber controls.
			InitializeComponent();
			DisplayStateTracker.TrackForm(this);

			this.layoutBoxData = layoutBoxData;
			this.graphManipulator = graphManipulator;
			plotsData = graphManipulator.getPlotsData();
			axesData = graphManipulator.getAxesData();
			this.internalRootReference = internalRootReference;

			// The previous active form is kept so Dispose can restore it when this dialog goes
			// away.
			oldActiveForm = UICommandManager.ActiveForm;
			UICommandManager.ActiveForm = this;

            // The box control edits only the layout box data set. Its interior preview is drawn by
            // boxProperties_OnPaintInterior with the plot-area colour.
            boxPropertiesControl.SetDataSets(new DataSet[] { layoutBoxData });

            boxPropertiesControl.PaintInterior += new PaintInteriorHandler(boxProperties_OnPaintInterior);

			// Both lists are filled before any selection is set, because updateSelectedPlots and
			// updateSelectedAxes select rows by matching entry ids among existing items.
			initPlotsListBox();
			initAxesListBox();

			// The first plot and the first axis in key order start out selected. With no plots or
			// axes, the selection arrays stay empty.
			if(plotsData.Count > 0)
			{
				string plotId = plotsData.getKeys()[0];
				setSelectedPlot(plotId);
			}

			if(axesData.Count > 0)
			{
				string axisId = axesData.getKeys()[0];

				setSelectedAxis(axisId);
			}

			DataSet appearanceData = graphManipulator.getAppearanceData();
			Value plotAreaFillColorValue = appearanceData.getValue("plotAreaFillColor");

            // The picker is bound directly to the appearance value plotAreaFillColor. The opaque
            // checkbox is forced on and disabled, so the user cannot change it here.
            colorPickerPlotArea.SetDataSetValue(plotAreaFillColorValue);
            checkboxOpaquePlotArea.Checked = true;
            this.checkboxOpaquePlotArea.Enabled = false;
		}

        /// <summary>
        /// Removes the Background tab for callers that do not want layout box editing. The
        /// remaining Axes and Plots tabs keep working.
        /// </summary>
        internal void HideLayoutBoxProperties()
        {
            mainTabControl.Controls.Remove(this.backgroundPage);
        }

		/// <summary>
		/// Walks the data set depth first: every ExternalValue is told to auto-update its
		/// referenced value, and nested DataSets are searched recursively. A DataSetException on
		/// one key is reported and the loop goes on with the next key.
		/// </summary>
		private void updateExternalValues(DataSet dataSet)
		{
			string[] valueKeys = dataSet.getKeys();

			for(int n = 0; n < valueKeys.Length; n++)
			{
				try
				{
					Value value = dataSet.getValue(valueKeys[n]);

					if(value is ExternalValue)
					{
						((ExternalValue)value).AutoUpdateReferencedValue(true);
					}
					else if(value is DataSet)
					{
						updateExternalValues((DataSet)value);
					}
				}
				catch(DataSetException e)
				{
					Unexpected.exception(e);
				}
			}
		}
        ContainerControl oldActiveForm;

        /// <summary>
        /// Base disposal runs first. After it, the previous active form is restored and the
        /// handlers added by setSelectedPlots and setSelectedAxes are removed from the data still
        /// selected. This keeps the data values from holding references back to this form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                UICommandManager.ActiveForm = oldActiveForm;
                for (int i = 0; i < selectedPlotDatas.Length; i++)
                {
                    selectedPlotDatas[i].getValue("name").ValueChanged.Remove(this.NameChanged);
                }
                for (int i = 0; i < selectedAxisDatas.Length; i++)
                {
                    selectedAxisDatas[i].getValue("scaling").ValueChanged
                        .Remove(this.AxisNameDataChanged);
                    selectedAxisDatas[i].getValue("quantityAndUnit").ValueChanged
                        .Remove(this.AxisNameDataChanged);
                }
                if (components != null)
                {
                    components.Dispose();
                }
            }
        }

		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed(e);
		}


		/// <summary>
		/// Linear scan using string equality. The selection is small, so no lookup table is kept.
		/// </summary>
		private bool isAxisSelected(string axisId)
		{
			for(int n = 0; n < selectedAxisIds.Length; n++)
			{
				if(selectedAxisIds[n].Equals(axisId))
				{
					return true;
				}
			}

			return false;
		}

		private bool isPlotSelected(string plotId)
		{
			for(int n = 0; n < selectedPlotIds.Length; n++)
			{
				if(selectedPlotIds[n].Equals(plotId))
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// List box item for one axis. It holds the axis id and data so the selection handlers can
		/// map selected rows back to axis ids.
		/// </summary>
		private class AxisListEntry
		{
			internal DataSet axisData;
			internal string id;

			private GraphPropertiesForm owner;

			internal AxisListEntry(GraphPropertiesForm owner, 
				DataSet axisData, string id)
			{
				this.owner = owner;
				this.axisData = axisData;
				this.id = id;
			}

			public override string ToString() 
			{
				// The name is asked for again on every call, so RefreshStrings on the list boxes
				// shows renamed axes without rebuilding the items.
				string name = owner.graphManipulator.getAxisName(id, false);

				return name;
			}
		}

		/// <summary>
		/// Rebuilds both axis lists from axesData and reselects rows whose ids are still in
		/// selectedAxisIds. The flag stops those SetSelected calls from firing the selection
		/// handler.
		/// </summary>
		public void initAxesListBox()
		{
			updatingSelectedAxes = true;

			try
			{
				xAxesListBox.Items.Clear();
				yAxesListBox.Items.Clear();

				if(axesData != null)
				{
					// Separate counters give each axis its row index in its own list. The
					// enumeration position mixes both kinds: with keys a(x), b(y), c(x), axis c is
					// row 1 of the x list.
					int xListCnt = 0;
					int yListCnt = 0;

					// Two passes over the same keys put axisType 0 entries in the x list and
					// axisType 1 entries in the y list, each in key order. Any other axisType is
					// listed in neither.
					for(KeyEnumerator enumeration = axesData.enumerateKeys(); 
						enumeration.hasMoreKeys(); )
					{
						string axisId = enumeration.nextKey();
						DataSet axisData = axesData.getDataSet(axisId);

						if(axisData.getRawInteger("axisType") == 0)
						{
							xAxesListBox.Items.Add(
								new AxisListEntry(this, axisData, axisId));

							if(isAxisSelected(axisId))
							{
								xAxesListBox.SetSelected(xListCnt, true);
							}

							xListCnt++;
						}
					}

					for(KeyEnumerator enumeration = axesData.enumerateKeys(); 
						enumeration.hasMoreKeys(); )
					{
						string axisId = enumeration.nextKey();
						DataSet axisData = axesData.getDataSet(axisId);

						if(axisData.getRawInteger("axisType") == 1)
						{
							yAxesListBox.Items.Add(
								new AxisListEntry(this, axisData, axisId));

							if(isAxisSelected(axisId))
							{
								yAxesListBox.SetSelected(yListCnt, true);
							}

							yListCnt++;
						}
					}
				}
			}
			catch(DataSetException e)
			{
				Unexpected.exception(e);
			}
			updatingSelectedAxes = false;
		}

		/// <summary>
		/// List box item for one plot. Its display text is the plot's name converted from RTF to
		/// plain text.
		/// </summary>
		private class PlotListEntry
		{
			internal DataSet plotData;
			internal string id;

            private string cacheName;
            private string cachedPlainText;

			internal PlotListEntry(DataSet plotData, string id)
			{
				this.plotData = plotData;
				this.id = id;
			}

			public override string ToString() 
			{
				try
				{
				    string name = plotData.getString("name");
                    // The RTF conversion is cached and redone only when the raw name string
                    // differs from the last one converted, so repeated list repaints stay cheap.
                    if (!String.Equals(name, cacheName))
                    {
                        cacheName = name;
                        cachedPlainText = RichText.convertRTFtoPlainText(name);
                    }
                    return cachedPlainText;
				}
				catch(DataSetException e)
				{
					// If the name cannot be read, the error is reported and null is returned as
					// the display text.
					Unexpected.exception(e);
					return null;
				}
			}
		}



		/// <summary>
		/// Rebuilds the plot list from plotsData in key order without reselecting rows. Callers
		/// follow it with setSelectedPlot or setSelectedPlots to restore a selection.
		/// </summary>
		public void initPlotsListBox()
		{
			updatingSelectedPlots = true;

			try
			{
				plotsListBox.Items.Clear();
				
				if(plotsData != null)
				{
					for(KeyEnumerator enumeration = plotsData.enumerateKeys(); 
						enumeration.hasMoreKeys(); )
					{
						string plotId = enumeration.nextKey();
						DataSet plotDataSet = plotsData.getDataSet(plotId);

						plotsListBox.Items.Add(
							new PlotListEntry(plotDataSet, plotId));
					}
				}

			}
			catch(DataSetException e)
			{
				Unexpected.exception(e);
			}
			
			// Plot types are added only on the first call, so repeated calls do not duplicate
			// combo entries.
			ReportPlotType[] plotTypes = ReportPlotType.getPlotTypes();

			if(plotTypeComboBox.Items.Count == 0)
			{
				for(int n = 0; n < plotTypes.Length; n++)
				{
					plotTypeComboBox.Items.Add(new PlotTypeEntry(plotTypes[n]));
				}
			}
			
			updatingSelectedPlots = false;
		}
		


		/// <summary>
		/// Combo item for one ReportPlotType. It keeps the type object so the handler can compare
		/// types by reference.
		/// </summary>
		private class PlotTypeEntry
		{
			private ReportPlotType plotType;

			internal PlotTypeEntry(ReportPlotType plotType)
			{
				this.plotType = plotType;
			}

			internal ReportPlotType PlotType
			{
				get
				{
					return plotType;
				}
			}

			public override string ToString() 
			{
				return plotType.getName();
			}
		}

		/// <summary>
		/// Builds the editor form through its parameterless constructor and moves its controls into
		/// TabPages this dialog can host. Any exception, including a form that is not a
		/// SubPropertiesEditor, makes the method return null.
		/// </summary>
		private PropertyPages extractPropertyPages(Type formClass)
		{
			try
			{
				ConstructorInfo ctor = formClass.GetConstructor(new Type[0]);
				if(ctor == null)
				{
					throw new ArgumentException("No default constructor");
				}

				Form form = (Form)ctor.Invoke(new object[0]);

				TabPage[] pages;

				// A form whose only child is a TabControl gives up each of its pages. Any other
				// form has all of its controls wrapped into one page titled with the form's Text.
				if(form.Controls.Count == 1 && 
					(form.Controls[0] is TabControl))
				{
                    TabControl tabControl = (TabControl)form.Controls[0];
					pages = new TabPage[tabControl.Controls.Count];

					// The loop runs from the last page to the first, so removing page n never
					// shifts the lower indices that are still to be read; pages keeps the original
					// order.
					for(int n = tabControl.Controls.Count - 1; n >= 0; n--)
					{
						pages[n] = (TabPage)tabControl.Controls[n];

						tabControl.TabPages.Remove(pages[n]);
                        ExtractedControlsTracker.controlsExtracted(form, pages[n]);
					}
				}
				else
				{
					pages = new TabPage[1];

					pages[0] = new TabPage(form.Text);
					Control[] pageControls = new Control[form.Controls.Count];
					form.Controls.CopyTo(pageControls, 0);

					pages[0].Controls.AddRange(pageControls);
                    ExtractedControlsTracker.controlsExtracted(form, pages[0]);
				}

				((SubPropertiesEditor)form).setGraphManipulator(graphManipulator);
				((SubPropertiesEditor)form).setInternalRootReference(internalRootReference);

				return new PropertyPages(formClass, (SubPropertiesEditor)form, pages);
			}
			catch(Exception)
			{
			}

			return null;
		}

		/// <summary>
		/// Returns the cached PropertyPages for this form type or extracts and caches them. Because
		/// the same TabPage objects come back every time, SetPages can detect an unchanged page set
		/// by reference.
		/// </summary>
		private PropertyPages getPropertyPages(Type formClass)
		{

			for(int n = 0; n < propertyPages.Count; n++)
			{
				PropertyPages pages = (PropertyPages)propertyPages[n];

				if(pages.formClass == formClass)
				{
					return pages;
				}

			}

			PropertyPages extractedPage = extractPropertyPages(formClass);

			propertyPages.Add(extractedPage);

			return extractedPage;
		}

		/// <summary>
		/// Pairs an editor instance with the TabPages taken from it, keyed by the editor's form
		/// type.
		/// </summary>
		private class PropertyPages
		{
			internal Type formClass;
			internal SubPropertiesEditor dsContainer;
			internal TabPage[] pages;

			internal PropertyPages(Type formClass, 
				SubPropertiesEditor dsContainer, TabPage[] pages) 
			{
				this.formClass = formClass;
				this.dsContainer = dsContainer;
				this.pages = pages;
			}
		}


		/// <summary>
		/// Assigns the provider to every ISubscriberControl in the tree, depth first, including
		/// ctrl itself.
		/// </summary>
		private void setDataSetRecursive(Control ctrl, IMultiValueProvider provider)
		{
			if(ctrl is ISubscriberControl)
			{
				((ISubscriberControl)ctrl).MultiValueProvider = provider;
			}

			for(int n = 0; n < ctrl.Controls.Count; n++)
			{
				setDataSetRecursive(ctrl.Controls[n], provider);
			}
		}


        /// <summary>
        /// Shows the plot type shared by all selected plots, or a blank combo when they differ or
        /// nothing is selected. Example: types LineScatter, LineScatter select that entry;
        /// LineScatter plus another type clears the combo.
        /// </summary>
        private void UpdatePlotTypeCombo()
        {
            ReportPlotType selectedType = null;
            bool first = false;
            //find appropriate plot type
            for(int n = 0; n < selectedPlotDatas.Length; n++)
			{
				PlotType plotType = (PlotType)selectedPlotDatas[n].getRawInteger("plotType");
                ReportPlotType col2D = ReportPlotType.getPlotTypeWithId(plotType);

                if (!first)
                {
                    selectedType = col2D;
                    first = true;
                }
                else
                {
                    if (col2D != selectedType)
                    {
                        selectedType = null;
                        first = false;
                        break;
                    }
                }
			}

            // The flag keeps the SelectedIndex changes below from reaching
            // plotTypeComboBox_SelectedIndexChanged as a user choice.
            updatingPlotTypeCombo = true;

            bool found = false;
            if (selectedType != null)
            {
                for (int i = 0; i < plotTypeComboBox.Items.Count; i++)
                {
                    if (((PlotTypeEntry)plotTypeComboBox.Items[i]).PlotType == selectedType)
                    {
                        plotTypeComboBox.SelectedIndex = i;
                        found = true;
                        break;
                    }
                }
            }

            if (!found)
            {
                plotTypeComboBox.Text = "";
                plotTypeComboBox.SelectedIndex = -1;
            }

            updatingPlotTypeCombo = false;
        }

        /// <summary>
        /// Binds the three-state Show checkbox to the "show" boolean of each selected plot, one
        /// value per plot. The values are obtained through DataSetUtil.addBooleanValue with default
        /// true.
        /// </summary>
        void UpdateShowCheckBox(DataSet[] plotDatas)
        {
            Value[] dsValues = new Value[plotDatas.Length];

            for (int i = 0; i < plotDatas.Length; i++)
            {
                DataSet plotData = plotDatas[i];
                BooleanValue showValue = DataSetUtil.addBooleanValue(plotData, "show", true);

                dsValues[i] = showValue;
            }

            this.cbShow.SetDataSetValues(dsValues);
        }

		/// <summary>
		/// Returns the editor pages common to every selected plot, in the order the first plot's
		/// type lists them. Example: first type lists [P, Q, R] and second lists [Q, R, S]; P is
		/// nulled, hiddenPages becomes 1, and the result holds the cached pages for Q and R. With
		/// no selection the result is empty.
		/// </summary>
		private PropertyPages[] getPlotPropertyPages()
		{
			if(selectedPlotIds.Length > 0)
			{
				try
				{
					PlotType plotType = (PlotType)selectedPlotDatas[0].getRawInteger("plotType");
					
					ReportPlotType col2D = ReportPlotType.getPlotTypeWithId(plotType);

					Type[] pageFormClasses = col2D.getPropertyPages();
					int hiddenPages = 0;

					for(int n = 1; n < selectedPlotDatas.Length; n++)
					{
						plotType = (PlotType)selectedPlotDatas[n].getRawInteger("plotType");
					
						col2D = ReportPlotType.getPlotTypeWithId(plotType);

						Type[] pageFormClasses2 = col2D.getPropertyPages();

						for(int i = 0; i < pageFormClasses.Length; i++)
						{
							if(pageFormClasses[i] != null)
							{
								int j = 0;
								for(; j < pageFormClasses2.Length; j++)
								{
									if(pageFormClasses2[j] == pageFormClasses[i])
									{
										break;
									}
								}

								// The inner loop reached the end without a match, so this page
								// form is missing for plot n. It is nulled so later plots skip it,
								// and it is counted so the result array can be sized exactly.
								if(j >= pageFormClasses2.Length)
								{
									pageFormClasses[i] = null;
									hiddenPages++;
								}
							}
						}
					}


					PropertyPages[] pages = 
						new PropertyPages[pageFormClasses.Length - hiddenPages];

					int index = 0;
					for(int n = 0; n < pageFormClasses.Length; n++)
					{
						if(pageFormClasses[n] != null)
						{
							pages[index++] = getPropertyPages(pageFormClasses[n]);
						}
					}

					return pages;
				}
				catch(DataSetException e)
				{
					Unexpected.exception(e);
				}
			}

			return new PropertyPages[0];
		}


		/// <summary>
		/// Same intersection as getPlotPropertyPages, driven by each selected axis's axisType
		/// through ReportAxisType.
		/// </summary>
		private PropertyPages[] getAxisPropertyPages()
		{
			if(selectedAxisIds.Length > 0)
			{
				try
				{
					int axisType = selectedAxisDatas[0].getRawInteger("axisType");

					ReportAxisType axisTypeObject;  
					axisTypeObject = ReportAxisType.getAxisTypeWithId(axisType);

					Type[] pageFormClasses = axisTypeObject.getPropertyPages();
					int hiddenPages = 0;

					for(int n = 1; n < selectedAxisDatas.Length; n++)
					{
						axisType = selectedAxisDatas[n].getRawInteger("axisType");

						axisTypeObject = ReportAxisType.getAxisTypeWithId(axisType);

						Type[] pageFormClasses2 = axisTypeObject.getPropertyPages();

						for(int i = 0; i < pageFormClasses.Length; i++)
						{
							if(pageFormClasses[i] != null )
							{
								int j = 0;
								for(; j < pageFormClasses2.Length; j++)
								{
									if(pageFormClasses2[j] == pageFormClasses[i])
									{
										break;
									}
								}

								if(j >= pageFormClasses2.Length)
								{
									pageFormClasses[i] = null;
									hiddenPages++;
								}
							}
						}
					}

					PropertyPages[] pages = new PropertyPages[
						pageFormClasses.Length - hiddenPages];

					int index = 0;
					for(int n = 0; n < pageFormClasses.Length; n++)
					{
						if(pageFormClasses[n] != null)
						{
							pages[index++] = getPropertyPages(pageFormClasses[n]);
						}
					}

					return pages;
				}
				catch(DataSetException e)
				{
					Unexpected.exception(e);
				}
			}

			return new PropertyPages[0];
		}

        void RefreshAxesListBox()
        {
            this.xAxesListBox.RefreshStrings();
            this.yAxesListBox.RefreshStrings();
        }

        void RefreshPlotsListBox()
        {
            this.plotsListBox.RefreshStrings();
        }

        /// <summary>
        /// Returns false and leaves the control alone when it already holds exactly these pages in
        /// this order, which avoids flicker. When it returns true, the control has been hidden and
        /// its layout suspended; the caller must call ResumeLayout and set Visible afterwards.
        /// </summary>
        bool SetPages(TabControl tabControl, ArrayList newPages)
        {
            if (tabControl.TabPages.Count == newPages.Count)
            {
                bool equals = true;
                for (int i = 0; i < newPages.Count; i++)
                {
                    if (tabControl.TabPages[i] != newPages[i])
                    {
                        equals = false;
                        break;
                    }
                }

                if (equals)
                {
                    return false;
                }
            }

            tabControl.Visible = false;
            tabControl.SuspendLayout();

            tabControl.TabPages.Clear();

            for (int i = 0; i < newPages.Count; i++)
            {
                tabControl.TabPages.Add((TabPage)newPages[i]);
            }

            return true;
        }


		/// <summary>
		/// Brings the plot list selection, type combo, editor pages and Show checkbox in line with
		/// selectedPlotIds. The currently open editor tab is kept when it is still among the new
		/// pages.
		/// </summary>
		private void updateSelectedPlots()
		{
			updatingSelectedPlots = true;
			
			for(int n = 0; n < plotsListBox.Items.Count; n++)
			{
				PlotListEntry entry = (PlotListEntry)plotsListBox.Items[n];

				plotsListBox.SetSelected(n, isPlotSelected(entry.id));
			}
			
			updatingSelectedPlots = false;

            UpdatePlotTypeCombo();

            PropertyPages[] newPropertyPages = getPlotPropertyPages();

            TabPage selectedTab = plotTabControl.Controls.Count > 0 ?  plotTabControl.SelectedTab : null;

            // Editors receive a copy because setSelectedPlots reuses the selectedPlotDatas array
            // when the selection size is unchanged, and that would overwrite the elements under an
            // editor.
            DataSet[] dataSets = (DataSet[])this.selectedPlotDatas.Clone();
            ArrayList pages = new ArrayList();

            for (int i = 0; i < newPropertyPages.Length; i++)
            {
                PropertyPages pps = newPropertyPages[i];

                pps.dsContainer.setDataSet(dataSets, selectedPlotIds);

                for (int j = 0; j < pps.pages.Length; j++)
                {
                    TabPage tp = pps.pages[j];

                    // Two editors can return the same TabPage object, and each page may be added
                    // to the tab control only once.
                    bool alreadyContainsTabPage = pages.Contains(tp);
                    if (!alreadyContainsTabPage)
                    {
                        pages.Add(tp);
                    }
                }
            }

            // Checked before SetPages clears the tabs, while selectedTab still refers to a page
            // object that may be put back.
            bool containsSelectedTab = pages.Contains(selectedTab);

            bool pagesHaveChanged = SetPages(this.plotTabControl, pages);

            // Called after the editors have their data sets, so each subscriber control fetches
            // values for the new selection.
            this.UpdateDataSetsRecursive(plotTabControl);
            UpdateShowCheckBox(dataSets);

            if (selectedTab != null && containsSelectedTab != false)
            {
                plotTabControl.SelectedTab = selectedTab;
            }
            else
            {
                showPlotSubProperties(0);
            }

            if (pagesHaveChanged)
            {
                plotTabControl.ResumeLayout();
                plotTabControl.Visible = true;
            }
        }

        /// <summary>
        /// Gives every ISubscriberControl in the tree the values stored under its DataSetKey, one
        /// per data set, through DataSetUtil.GetValues. Children are visited even below a
        /// subscriber control.
        /// </summary>
        void UpdateDataSetsRecursive(Control ctrl, DataSet[] dataSets)
        {
            if (ctrl is ISubscriberControl)
            {
                ISubscriberControl subscriberControl = (ISubscriberControl)ctrl;

                string key = subscriberControl.DataSetKey;

                Value[] values = DataSetUtil.GetValues(dataSets, key);

                subscriberControl.SetDataSetValues(values);
            }


            for (int i = 0; i < ctrl.Controls.Count; i++)
            {
                UpdateDataSetsRecursive(ctrl.Controls[i], dataSets);
            }
        }

        /// <summary>
        /// Makes every subscriber control in the tree fetch its values again. A visible
        /// IDisplayStateListener that is not a subscriber is hidden and then shown, which makes it
        /// rebuild its display.
        /// </summary>
        void UpdateDataSetsRecursive(Control ctrl)
        {
            bool updated = false;
            if (ctrl is ISubscriberControl)
            {
                ISubscriberControl subscriberControl = (ISubscriberControl)ctrl;
                subscriberControl.FetchValues();
                updated = true;
            }

            for (int i = 0; i < ctrl.Controls.Count; i++)
            {
                UpdateDataSetsRecursive(ctrl.Controls[i]);
            }

            if (!updated)
            {
                if ((ctrl is IDisplayStateListener) && DisplayStateTracker.IsVisible(ctrl))
                {
                    IDisplayStateListener listener = (IDisplayStateListener)ctrl;
                    listener.OnHide();
                    listener.OnShow();
                }
            }
        }

		/// <summary>
		/// Axis counterpart of updateSelectedPlots. It has no type combo or Show checkbox, and a
		/// DataSetException from reading axis types is reported rather than thrown.
		/// </summary>
		private void updateSelectedAxes()
		{
			updatingSelectedAxes = true;
			for(int n = 0; n < xAxesListBox.Items.Count; n++)
			{
				AxisListEntry entry = (AxisListEntry)xAxesListBox.Items[n];

				xAxesListBox.SetSelected(n, isAxisSelected(entry.id));
			}
			
			for(int n = 0; n < yAxesListBox.Items.Count; n++)
			{
				AxisListEntry entry = (AxisListEntry)yAxesListBox.Items[n];

				yAxesListBox.SetSelected(n, isAxisSelected(entry.id));
			}

			updatingSelectedAxes = false;

            try
            {
                PropertyPages[] newPropertyPages = getAxisPropertyPages();

                TabPage selectedTab = axisTabControl.Controls.Count > 0 ? axisTabControl.SelectedTab : null;

                DataSet[] dataSets = (DataSet[])this.selectedAxisDatas.Clone();
                ArrayList pages = new ArrayList();

                for (int i = 0; i < newPropertyPages.Length; i++)
                {
                    PropertyPages pps = newPropertyPages[i];

                    pps.dsContainer.setDataSet(dataSets, selectedAxisIds);

                    for (int j = 0; j < pps.pages.Length; j++)
                    {
                        TabPage tp = pps.pages[j];

                        bool alreadyContainsTabPage = pages.Contains(tp);
                        if (!alreadyContainsTabPage)
                        {
                            pages.Add(tp);
                        }
                    }
                }

                bool containsSelectedTab = pages.Contains(selectedTab);

                bool pagesHaveChanged = SetPages(this.axisTabControl, pages);

                this.UpdateDataSetsRecursive(axisTabControl);

                if (selectedTab != null && containsSelectedTab != false)
                {
                    axisTabControl.SelectedTab = selectedTab;
                }
                else
                {
                    showAxisSubProperties(0);
                }

                if (pagesHaveChanged)
                {
                    axisTabControl.ResumeLayout();
                    axisTabControl.Visible = true;
                }


            }
            catch (DataSetException e)
            {

                Unexpected.exception(e);
            }
        }

        /// <summary>
        /// Registered on each selected axis's scaling and quantityAndUnit values, so axis names in
        /// both lists are redrawn when these change.
        /// </summary>
        private void AxisNameDataChanged(object source, ValueChangedEventArgs e)
        {
            this.RefreshAxesListBox();
        }

        private void NameChanged(object source, ValueChangedEventArgs e)
        {
            this.RefreshPlotsListBox();
        }

		/// <summary>
		/// Replaces the plot selection. Handlers go off the old data and onto the new, so the list
		/// redraws renamed plots. An id not found in plotsData raises ArgumentException.
		/// </summary>
		public void setSelectedPlots(string[] selectedPlotIds)
		{
            for (int i = 0; i < selectedPlotDatas.Length; i++)
            {
                selectedPlotDatas[i].getValue("name").ValueChanged.Remove(this.NameChanged);
            }

			// The array is reused when the size matches and replaced otherwise. This is why
			// updateSelectedPlots hands editors a clone.
			if(selectedPlotDatas.Length != selectedPlotIds.Length)
			{
				selectedPlotDatas = new DataSet[selectedPlotIds.Length];
			}

            this.selectedPlotIds = selectedPlotIds;

			try
			{
				for(int n = 0; n < selectedPlotIds.Length; n++)
				{
                    this.selectedPlotDatas[n] = plotsData.getDataSet(selectedPlotIds[n]);
                    this.selectedPlotDatas[n].getValue("name").ValueChanged.Add(this.NameChanged);
				}
			}
			catch(DataSetException)
			{
				throw new ArgumentException("Unknown plotId supplied to setSelectedAxes");
			}

			updateSelectedPlots();
        }

		/// <summary>
		/// A null id clears the selection. Any other id selects that plot alone.
		/// </summary>
		public void setSelectedPlot(string selectedPlotId)
		{
            if (selectedPlotId == null)
            {
                this.setSelectedPlots(new string[0]);
            }
            else
            {
                this.setSelectedPlots(new string[] { selectedPlotId });
            }
		}

		/// <summary>
		/// Replaces the axis selection like setSelectedPlots, but listens to two values per axis
		/// instead of the name, and then refreshes lists and pages through updateSelectedAxes.
		/// </summary>
		public void setSelectedAxes(string[] selectedAxisIds)
		{
			{
                for (int i = 0; i < selectedAxisDatas.Length; i++)
                {
                    selectedAxisDatas[i].getValue("scaling").ValueChanged
                        .Remove(this.AxisNameDataChanged);
                    selectedAxisDatas[i].getValue("quantityAndUnit").ValueChanged
                        .Remove(this.AxisNameDataChanged);
                }

                if (selectedAxisDatas.Length != selectedAxisIds.Length)
				{
					selectedAxisDatas = new DataSet[selectedAxisIds.Length];
				}

                this.selectedAxisIds = selectedAxisIds;

				try
				{
					for(int n = 0; n < selectedAxisIds.Length; n++)
					{
						selectedAxisDatas[n] = axesData.getDataSet(selectedAxisIds[n]);
                        selectedAxisDatas[n].getValue("scaling").ValueChanged
                            .Add(this.AxisNameDataChanged);
                        selectedAxisDatas[n].getValue("quantityAndUnit").ValueChanged
                            .Add(this.AxisNameDataChanged);
                    }
				}
                catch (DataSetException)
				{
					throw new ArgumentException("Unknown axisId supplied to setSelectedAxes");
				}

				updateSelectedAxes();
			}
		}

		public void setSelectedAxis(string selectedAxisId)
		{
            setSelectedAxes(new string[] { selectedAxisId });
		}

        /// <summary>
        /// Switches to the Axes tab and opens the nested tab that an editor reports for the given
        /// sub-property number. The index is flattened across editors: if the first editor has 2
        /// pages and the second returns index 1, SelectedIndex becomes 3. If no editor claims the
        /// number, the nested selection is not changed.
        /// </summary>
        public void showAxisSubProperties(int axisProperties)
        {
            mainTabControl.SelectedTab = this.axesPage;

            PropertyPages[] pageList = getAxisPropertyPages();
            int pageCountIndex = 0;

            for (int n = 0; n < pageList.Length; n++)
            {
                int index = pageList[n].dsContainer.getSubPropertiesIndex(axisProperties);
                if (index >= 0)
                {
                    this.axisTabControl.SelectedIndex = pageCountIndex + index;
                    return;
                }

                pageCountIndex += pageList[n].pages.Length;
            }
        }

		/// <summary>
		/// Same flattened page search as showAxisSubProperties, over the plot editors and
		/// plotTabControl.
		/// </summary>
		public void showPlotSubProperties(int plotProperties)
		{
            mainTabControl.SelectedTab = this.plotsPage;

            PropertyPages[] pageList = getPlotPropertyPages();
            int pageCountIndex = 0;

            for (int n = 0; n < pageList.Length; n++)
            {
                int index = pageList[n].dsContainer.getSubPropertiesIndex(plotProperties);
                if (index >= 0)
                {
                    this.plotTabControl.SelectedIndex = pageCountIndex + index;
                    return;
                }

                pageCountIndex += pageList[n].pages.Length;
            }
		}

        /// <summary>
        /// Plot and axis pages are rebuilt whenever their main tab is opened, so the editors show
        /// the current data.
        /// </summary>
        private void mainTabControl_selectedIndexChanged(object source, EventArgs e)
        {
            if (mainTabControl.SelectedTab == plotsPage)
            {
                updateSelectedPlots();
            }
            else if (mainTabControl.SelectedTab == axesPage)
            {
                updateSelectedAxes();
            }
        }

		private void plotsListBox_selectedIndexChanged(object source, EventArgs e)
		{
			// avoid recursion when user changes form
			if(updatingSelectedPlots)
				return;
			
			// Collects the ids of all selected rows in list order and passes them on as the new
			// plot selection.
			ArrayList selectedPlots = new ArrayList();
			
			for(int n = 0; n < plotsListBox.Items.Count; n++)
			{
				if(plotsListBox.GetSelected(n))
				{
					PlotListEntry entry = 
						(PlotListEntry)plotsListBox.Items[n];

					selectedPlots.Add(entry.id);
				}
			}

			string[] selectedPlotsArray = new string[selectedPlots.Count];
			selectedPlots.CopyTo(selectedPlotsArray);

			setSelectedPlots(selectedPlotsArray);
		}

		private void axesListBox_selectedIndexChanged(object source, EventArgs e)
		{
			// avoid recursion when user changes form
			if(updatingSelectedAxes)
				return;
			
			// Set here because clearing the other list below fires this handler again for that
			// list.
			updatingSelectedAxes = true;

			ArrayList selectedAxes = new ArrayList();

			// Without Ctrl, a click in one axis list clears the other, so axes from both lists can
			// be selected together only with Ctrl held.
			if((Control.ModifierKeys & Keys.Control) == 0)
			{
				if(source == xAxesListBox)
				{
					yAxesListBox.SelectedIndex = -1;
				}
				else
				{
					xAxesListBox.SelectedIndex = -1;
				}
			}

			for(int n = 0; n < xAxesListBox.Items.Count; n++)
			{
				if(xAxesListBox.GetSelected(n))
				{
					AxisListEntry entry = (AxisListEntry)xAxesListBox.Items[n];
					selectedAxes.Add(entry.id);
				}
			}

			for(int n = 0; n < yAxesListBox.Items.Count; n++)
			{
				if(yAxesListBox.GetSelected(n))
				{
					AxisListEntry entry = (AxisListEntry)yAxesListBox.Items[n];
					selectedAxes.Add(entry.id);
				}
			}

			string[] selectedAxesArray = new string[selectedAxes.Count];
			selectedAxes.CopyTo(selectedAxesArray);

			// Cleared before setSelectedAxes, which sets and clears the flag again around its own
			// SetSelected calls.
			updatingSelectedAxes = false;
			setSelectedAxes(selectedAxesArray);
		}


		/// <summary>
		/// Converts the predefined plot the user chose into a new data set and adds it through the
		/// manipulator. It then rebuilds both lists, selects the new plot and opens its
		/// sub-properties page number 2. A cancelled dialog or a null choice changes nothing.
		/// </summary>
		private void newPlotButton_click(object source, EventArgs e)
		{
			NewPlotForm form = new NewPlotForm();

			if(BaseUIProvider.ShowDialog(form) == DialogResult.OK)
			{
				PredefinedPlot plot = form.getSelectedPlot();

				if(plot != null)
				{
					DataSet plotProperties = new DataSet();
			
					plot.convert(graphManipulator, plotProperties);
					
					string plotId = 
						graphManipulator.addPlotData(plotProperties);

					initPlotsListBox();
					initAxesListBox();

					setSelectedPlot(plotId);
					showPlotSubProperties(2);
				}
			}
		}

		private void removePlotButton_click(object source, EventArgs e)
		{
			// Removal changes no rows until initPlotsListBox rebuilds the list, so the loop
			// indices stay valid while every selected plot is removed.
			updatingSelectedPlots = true;
			int focusIndex = -1;
			for(int n = 0; n < plotsListBox.Items.Count; n++)
			{
				if(plotsListBox.GetSelected(n))
				{
					PlotListEntry entry = 
						(PlotListEntry)plotsListBox.Items[n];

					graphManipulator.removePlot(entry.id);

					if(focusIndex < 0)
						focusIndex = n;
				}
			}
			updatingSelectedPlots = false;

			initPlotsListBox();

			// Focus goes to the row at the first removed position, moved back to the last row when
			// that is past the end. Example: 5 plots with rows 3 and 4 removed leave 3 rows, so
			// row 2 is selected. If no plots are left, setSelectedPlot(null) clears the selection.
			if(focusIndex >= 0)
			{
				if(focusIndex >= plotsListBox.Items.Count)
					focusIndex = plotsListBox.Items.Count - 1;

				string newFocusId =
					focusIndex >= 0 ?
					((PlotListEntry)plotsListBox.Items[focusIndex]).id :
					null;

				setSelectedPlot(newFocusId);
			}
		}

        /// <summary>
        /// Fills a preview of the plot area inside the box preview with the picker's colour, inset
        /// by fixed margins in millimetres.
        /// </summary>
        private void boxProperties_OnPaintInterior(object sender, PaintInteriorEventArgs e)
        {
            // Position, size in mm
            const float pcLeft = 25f;
            const float pcTop = 7f;
            const float pcBottom = 13f;
            const float pcRight = 7f;

            HybridGraphics g = e.Graphics;
            RectangleF interiorRect = e.InteriorRect;

            Color plotAreaColor = colorPickerPlotArea.Color;

            float dpi = g.DpiX;

            // Pixels per millimetre: at 96 dpi this is 96 / 25.4 ≈ 3.78, so the 25 mm left margin
            // becomes about 94.5 pixels.
            float mmdpi = dpi / 25.4f;

            float preview_left = interiorRect.Left + pcLeft * mmdpi;
            float preview_top = interiorRect.Top + pcTop * mmdpi;
            float preview_right = interiorRect.Right - pcRight * mmdpi;
            float preview_bottom = interiorRect.Bottom - pcBottom * mmdpi;
            RectangleF previewArea = new RectangleF(preview_left, preview_top, preview_right - preview_left, preview_bottom - preview_top);
            using (HybridBrush brush = new HybridSolidBrush(plotAreaColor))
            {
                g.FillRectangle(brush, previewArea);
            }
        }

        /// <summary>
        /// Designer layout: the Background, Axes and Plots tabs; multi-select list boxes for x
        /// axes, y axes and plots; and the event handlers that drive the selection logic above.
        /// </summary>
        private void InitializeComponent()
        {
            this.mainTabControl = new System.Windows.Forms.TabControl();
            this.backgroundPage = new System.Windows.Forms.TabPage();
            this.colorPickerPlotArea = new GaltaVan.LabAssistant.UI.SubscriberColorPicker();
            this.checkboxOpaquePlotArea = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
            this.boxPropertiesControl = new BoxPropertiesControl();
            this.axesPage = new System.Windows.Forms.TabPage();
            this.axisTabControl = new System.Windows.Forms.TabControl();
            this.panel2 = new System.Windows.Forms.Panel();
            this.yAxesListBox = new GaltaVan.UI.RefreshableListBox();
            this.label1 = new System.Windows.Forms.Label();
            this.removeAxisButton = new System.Windows.Forms.Button();
            this.newYAxisButton = new System.Windows.Forms.Button();
            this.newXAxisButton = new System.Windows.Forms.Button();
            this.xAxesListBox = new GaltaVan.UI.RefreshableListBox();
            this.label26 = new System.Windows.Forms.Label();
            this.plotsPage = new System.Windows.Forms.TabPage();
            this.panel5 = new System.Windows.Forms.Panel();
            this.cbShow = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
            this.plotTabControl = new System.Windows.Forms.TabControl();
            this.label28 = new System.Windows.Forms.Label();
            this.plotTypeComboBox = new System.Windows.Forms.ComboBox();
            this.panel4 = new System.Windows.Forms.Panel();
            this.newPlotButton = new System.Windows.Forms.Button();
            this.label46 = new System.Windows.Forms.Label();
            this.removePlotButton = new System.Windows.Forms.Button();
            this.plotsListBox = new GaltaVan.UI.RefreshableListBox();
            this.panel3 = new System.Windows.Forms.Panel();
            this.helpButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.okButton = new System.Windows.Forms.Button();
            this.mainTabControl.SuspendLayout();
            this.backgroundPage.SuspendLayout();
            this.axesPage.SuspendLayout();
            this.panel2.SuspendLayout();
            this.plotsPage.SuspendLayout();
            this.panel5.SuspendLayout();
            this.panel4.SuspendLayout();
            this.panel3.SuspendLayout();
            this.SuspendLayout();
            // 
            // mainTabControl
            // 
            this.mainTabControl.Controls.Add(this.backgroundPage);
            this.mainTabControl.Controls.Add(this.axesPage);
            this.mainTabControl.Controls.Add(this.plotsPage);
            this.mainTabControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mainTabControl.Location = new System.Drawing.Point(0, 0);
            this.mainTabControl.Name = "mainTabControl";
            this.mainTabControl.SelectedIndex = 0;
            this.mainTabControl.Size = new System.Drawing.Size(660, 346);
            this.mainTabControl.TabIndex = 0;
            this.mainTabControl.Text = "tabControl1";
            this.mainTabControl.SelectedIndexChanged += new System.EventHandler(this.mainTabControl_selectedIndexChanged);
            // 
            // backgroundPage
            // 
            this.backgroundPage.Controls.Add(this.colorPickerPlotArea);
            this.backgroundPage.Controls.Add(this.checkboxOpaquePlotArea);
            this.backgroundPage.Controls.Add(this.boxPropertiesControl);
            this.backgroundPage.Location = new System.Drawing.Point(4, 22);
            this.backgroundPage.Name = "backgroundPage";
            this.backgroundPage.Size = new System.Drawing.Size(652, 320);
            this.backgroundPage.TabIndex = 0;
            this.backgroundPage.Text = "Background";
            // 
            // colorPickerPlotArea
            // 
            this.colorPickerPlotArea.BackColor = System.Drawing.SystemColors.Window;
            this.colorPickerPlotArea.BorderStyle = GaltaVan.UI.ControlBorderStyle.Solid3DSingle;
            this.colorPickerPlotArea.Color = System.Drawing.Color.Orange;
            this.colorPickerPlotArea.DataSetKey = "backgroundColor";
            this.colorPickerPlotArea.Location = new System.Drawing.Point(178, 198);
            this.colorPickerPlotArea.Name = "colorPickerPlotArea";
            this.colorPickerPlotArea.ReadOnlyDefault = false;
            this.colorPickerPlotArea.Size = new System.Drawing.Size(112, 21);
            this.colorPickerPlotArea.Subscribe = true;
            this.colorPickerPlotArea.TabIndex = 8;
            this.colorPickerPlotArea.Text = "subscriberColorPicker1";
            this.colorPickerPlotArea.Undefined = false;
            this.colorPickerPlotArea.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Up;
            this.colorPickerPlotArea.ColorChanged += new System.EventHandler(this.colorPickerPlotArea_ColorChanged);
            // 
            // checkboxOpaquePlotArea
            // 
            this.checkboxOpaquePlotArea.DataSetKey = "isOpaque";
            this.checkboxOpaquePlotArea.Location = new System.Drawing.Point(18, 198);
            this.checkboxOpaquePlotArea.Name = "checkboxOpaquePlotArea";
            this.checkboxOpaquePlotArea.ReadOnlyDefault = false;
            this.checkboxOpaquePlotArea.Size = new System.Drawing.Size(150, 23);
            this.checkboxOpaquePlotArea.TabIndex = 7;
            this.checkboxOpaquePlotArea.Text = "Opaque plot background";
            this.checkboxOpaquePlotArea.Undefined = false;
            this.checkboxOpaquePlotArea.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Up;
            // 
            // boxPropertiesControl
            // 
            this.boxPropertiesControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.boxPropertiesControl.Location = new System.Drawing.Point(0, 0);
            this.boxPropertiesControl.Name = "boxPropertiesControl";
            this.boxPropertiesControl.Size = new System.Drawing.Size(652, 320);
            this.boxPropertiesControl.TabIndex = 9;
            // 
            // axesPage
            // 
            this.axesPage.Controls.Add(this.axisTabControl);
            this.axesPage.Controls.Add(this.panel2);
            this.axesPage.Location = new System.Drawing.Point(4, 22);
            this.axesPage.Name = "axesPage";
            this.axesPage.Size = new System.Drawing.Size(652, 320);
            this.axesPage.TabIndex = 1;
            this.axesPage.Text = "Axes";
            // 
            // axisTabControl
            // 
            this.axisTabControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.axisTabControl.Location = new System.Drawing.Point(140, 0);
            this.axisTabControl.Name = "axisTabControl";
            this.axisTabControl.SelectedIndex = 0;
            this.axisTabControl.Size = new System.Drawing.Size(512, 320);
            this.axisTabControl.TabIndex = 0;
            this.axisTabControl.Text = "tabControl1";
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.yAxesListBox);
            this.panel2.Controls.Add(this.label1);
            this.panel2.Controls.Add(this.removeAxisButton);
            this.panel2.Controls.Add(this.newYAxisButton);
            this.panel2.Controls.Add(this.newXAxisButton);
            this.panel2.Controls.Add(this.xAxesListBox);
            this.panel2.Controls.Add(this.label26);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Left;
            this.panel2.Location = new System.Drawing.Point(0, 0);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(140, 320);
            this.panel2.TabIndex = 1;
            this.panel2.Text = "panel2";
            // 
            // yAxesListBox
            // 
            this.yAxesListBox.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this.yAxesListBox.Location = new System.Drawing.Point(4, 124);
            this.yAxesListBox.Name = "yAxesListBox";
            this.yAxesListBox.SelectionMode = System.Windows.Forms.SelectionMode.MultiExtended;
            this.yAxesListBox.Size = new System.Drawing.Size(130, 69);
            this.yAxesListBox.TabIndex = 0;
            this.yAxesListBox.SelectedIndexChanged += new System.EventHandler(this.axesListBox_selectedIndexChanged);
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(4, 106);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(114, 16);
            this.label1.TabIndex = 5;
            this.label1.Text = "Choose y-axis/axes:";
            // 
            // removeAxisButton
            // 
            this.removeAxisButton.Location = new System.Drawing.Point(6, 260);
            this.removeAxisButton.Name = "removeAxisButton";
            this.removeAxisButton.Size = new System.Drawing.Size(128, 23);
            this.removeAxisButton.TabIndex = 2;
            this.removeAxisButton.Text = "Remove axis";
            this.removeAxisButton.Click += new System.EventHandler(this.removeAxisButton_Click);
            // 
            // newYAxisButton
            // 
            this.newYAxisButton.Location = new System.Drawing.Point(6, 232);
            this.newYAxisButton.Name = "newYAxisButton";
            this.newYAxisButton.Size = new System.Drawing.Size(128, 23);
            this.newYAxisButton.TabIndex = 3;
            this.newYAxisButton.Text = "New y-axis";
            this.newYAxisButton.Click += new System.EventHandler(this.newYAxisButton_Click);
            // 
            // newXAxisButton
            // 
            this.newXAxisButton.Location = new System.Drawing.Point(6, 204);
            this.newXAxisButton.Name = "newXAxisButton";
            this.newXAxisButton.Size = new System.Drawing.Size(128, 23);
            this.newXAxisButton.TabIndex = 4;
            this.newXAxisButton.Text = "New x-axis";
            this.newXAxisButton.Click += new System.EventHandler(this.newXAxisButton_Click);
            // 
            // xAxesListBox
            // 
            this.xAxesListBox.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this.xAxesListBox.Location = new System.Drawing.Point(4, 24);
            this.xAxesListBox.Name = "xAxesListBox";
            this.xAxesListBox.SelectionMode = System.Windows.Forms.SelectionMode.MultiExtended;
            this.xAxesListBox.Size = new System.Drawing.Size(130, 69);
            this.xAxesListBox.TabIndex = 1;
            this.xAxesListBox.SelectedIndexChanged += new System.EventHandler(this.axesListBox_selectedIndexChanged);
            // 
            // label26
            // 
            this.label26.Location = new System.Drawing.Point(4, 6);
            this.label26.Name = "label26";
            this.label26.Size = new System.Drawing.Size(112, 16);
            this.label26.TabIndex = 6;
            this.label26.Text = "Choose x-axis/axes:";
            // 
            // plotsPage
            // 
            this.plotsPage.Controls.Add(this.panel5);
            this.plotsPage.Controls.Add(this.panel4);
            this.plotsPage.Location = new System.Drawing.Point(4, 22);
            this.plotsPage.Name = "plotsPage";
            this.plotsPage.Size = new System.Drawing.Size(652, 320);
            this.plotsPage.TabIndex = 2;
            this.plotsPage.Text = "Plots";
            // 
            // panel5
            // 
            this.panel5.Controls.Add(this.cbShow);
            this.panel5.Controls.Add(this.plotTabControl);
            this.panel5.Controls.Add(this.label28);
            this.panel5.Controls.Add(this.plotTypeComboBox);
            this.panel5.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel5.Location = new System.Drawing.Point(140, 0);
            this.panel5.Name = "panel5";
            this.panel5.Size = new System.Drawing.Size(512, 320);
            this.panel5.TabIndex = 1;
            this.panel5.Text = "panel5";
            // 
            // cbShow
            // 
            this.cbShow.AutoSize = true;
            this.cbShow.DataSetKey = "show";
            this.cbShow.Location = new System.Drawing.Point(272, 13);
            this.cbShow.Name = "cbShow";
            this.cbShow.ReadOnlyDefault = false;
            this.cbShow.Size = new System.Drawing.Size(53, 17);
            this.cbShow.Subscribe = true;
            this.cbShow.TabIndex = 3;
            this.cbShow.Text = "Show";
            this.cbShow.ThreeState = true;
            this.cbShow.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Up;
            // 
            // plotTabControl
            // 
            this.plotTabControl.Location = new System.Drawing.Point(0, 38);
            this.plotTabControl.Name = "plotTabControl";
            this.plotTabControl.SelectedIndex = 0;
            this.plotTabControl.Size = new System.Drawing.Size(512, 278);
            this.plotTabControl.TabIndex = 2;
            this.plotTabControl.Text = "tabControl3";
            // 
            // label28
            // 
            this.label28.Location = new System.Drawing.Point(10, 12);
            this.label28.Name = "label28";
            this.label28.Size = new System.Drawing.Size(68, 18);
            this.label28.TabIndex = 0;
            this.label28.Text = "Plot type:";
            // 
            // plotTypeComboBox
            // 
            this.plotTypeComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.plotTypeComboBox.Location = new System.Drawing.Point(122, 10);
            this.plotTypeComboBox.Name = "plotTypeComboBox";
            this.plotTypeComboBox.Size = new System.Drawing.Size(128, 21);
            this.plotTypeComboBox.TabIndex = 1;
            this.plotTypeComboBox.SelectedIndexChanged += new System.EventHandler(this.plotTypeComboBox_SelectedIndexChanged);
            // 
            // panel4
            // 
            this.panel4.Controls.Add(this.newPlotButton);
            this.panel4.Controls.Add(this.label46);
            this.panel4.Controls.Add(this.removePlotButton);
            this.panel4.Controls.Add(this.plotsListBox);
            this.panel4.Dock = System.Windows.Forms.DockStyle.Left;
            this.panel4.Location = new System.Drawing.Point(0, 0);
            this.panel4.Name = "panel4";
            this.panel4.Size = new System.Drawing.Size(140, 320);
            this.panel4.TabIndex = 0;
            this.panel4.Text = "panel4";
            // 
            // newPlotButton
            // 
            this.newPlotButton.Location = new System.Drawing.Point(6, 230);
            this.newPlotButton.Name = "newPlotButton";
            this.newPlotButton.Size = new System.Drawing.Size(128, 23);
            this.newPlotButton.TabIndex = 3;
            this.newPlotButton.Text = "New plot...";
            this.newPlotButton.Click += new System.EventHandler(this.newPlotButton_click);
            // 
            // label46
            // 
            this.label46.Location = new System.Drawing.Point(4, 6);
            this.label46.Name = "label46";
            this.label46.Size = new System.Drawing.Size(100, 16);
            this.label46.TabIndex = 1;
            this.label46.Text = "Choose plot(s):";
            // 
            // removePlotButton
            // 
            this.removePlotButton.Location = new System.Drawing.Point(6, 258);
            this.removePlotButton.Name = "removePlotButton";
            this.removePlotButton.Size = new System.Drawing.Size(128, 23);
            this.removePlotButton.TabIndex = 2;
            this.removePlotButton.Text = "Remove plot";
            this.removePlotButton.Click += new System.EventHandler(this.removePlotButton_click);
            // 
            // plotsListBox
            // 
            this.plotsListBox.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this.plotsListBox.Location = new System.Drawing.Point(4, 22);
            this.plotsListBox.Name = "plotsListBox";
            this.plotsListBox.SelectionMode = System.Windows.Forms.SelectionMode.MultiExtended;
            this.plotsListBox.Size = new System.Drawing.Size(130, 199);
            this.plotsListBox.TabIndex = 0;
            this.plotsListBox.SelectedIndexChanged += new System.EventHandler(this.plotsListBox_selectedIndexChanged);
            // 
            // panel3
            // 
            this.panel3.Controls.Add(this.helpButton);
            this.panel3.Controls.Add(this.cancelButton);
            this.panel3.Controls.Add(this.okButton);
            this.panel3.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel3.Location = new System.Drawing.Point(0, 346);
            this.panel3.Name = "panel3";
            this.panel3.Size = new System.Drawing.Size(660, 44);
            this.panel3.TabIndex = 1;
            this.panel3.Text = "panel3";
            // 
            // helpButton
            // 
            this.helpButton.Location = new System.Drawing.Point(576, 10);
            this.helpButton.Name = "helpButton";
            this.helpButton.Size = new System.Drawing.Size(75, 23);
            this.helpButton.TabIndex = 2;
            this.helpButton.Text = "Help";
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(496, 10);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 1;
            this.cancelButton.Text = "Cancel";
            // 
            // okButton
            // 
            this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.okButton.Location = new System.Drawing.Point(416, 10);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 23);
            this.okButton.TabIndex = 0;
            this.okButton.Text = "OK";
            // 
            // GraphPropertiesForm
            // 
            this.AcceptButton = this.okButton;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(660, 390);
            this.Controls.Add(this.mainTabControl);
            this.Controls.Add(this.panel3);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(666, 422);
            this.Name = "GraphPropertiesForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Graph Properties";
            this.mainTabControl.ResumeLayout(false);
            this.backgroundPage.ResumeLayout(false);
            this.axesPage.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            this.plotsPage.ResumeLayout(false);
            this.panel5.ResumeLayout(false);
            this.panel5.PerformLayout();
            this.panel4.ResumeLayout(false);
            this.panel3.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        /// <summary>
        /// Applies a type chosen by the user to every selected plot whose type differs, then
        /// rebuilds the plot pages. An empty combo selection just shows the shared type again.
        /// </summary>
        private void plotTypeComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (this.updatingPlotTypeCombo == false)
            {
                PlotTypeEntry newPlotTypeEntry = (PlotTypeEntry)plotTypeComboBox.SelectedItem;
                if (newPlotTypeEntry == null)
                {
                    this.UpdatePlotTypeCombo();
                    return;
                }

                ReportPlotType newPlotType = newPlotTypeEntry.PlotType;
                for (int n = 0; n < selectedPlotDatas.Length; n++)
                {
                    DataSet plotDataSet = selectedPlotDatas[n];
                    PlotType plotType = (PlotType)plotDataSet.getRawInteger("plotType");

                    ReportPlotType col2D = ReportPlotType.getPlotTypeWithId(plotType);
                    if (col2D != newPlotType)
                    {
                        DataSet template = null;
                        PlotTemplateMatcher templateMatcher;

                        // Only a LineScatter target looks for an existing plot to use as a
                        // template. Every other type is initialized with a null template.
                        PlotType newPlotTypeId = newPlotType.getId();

                        if (newPlotTypeId == PlotType.LineScatter)
                        {
                            templateMatcher = new LineScatterTemplateMatcher(true, false);
                            template = graphManipulator.findTemplatePlotData(templateMatcher);
                        }

                        newPlotType.initializeDataSet(plotDataSet, template);
                    }
                }

                this.updateSelectedPlots();
            }
        }

        private void colorPickerPlotArea_ColorChanged(object sender, EventArgs e)
        {
            // Redraws the box preview so the plot-area fill follows the picker right away.
            boxPropertiesControl.InvalidatePreview();
        }

        private void removeAxisButton_Click(object sender, EventArgs e)
        {
            if (selectedAxisIds.Length == 0)
            {
                return;
            }

            // Nothing is removed while the manipulator reports the selected axes as used by a
            // plot; a message is shown instead.
            bool axisInUse = this.graphManipulator.isPlotUsingAxis(this.selectedAxisIds);

            if (axisInUse)
            {
                LabAssistantMessage.Show(this, "axisInUse", new Object[0], MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
                return;
            }

            // The flag is held during removal so any selection events raised meanwhile are
            // ignored.
            updatingSelectedAxes = true;
            foreach (string axisId in selectedAxisIds)
            {                
                this.graphManipulator.RemoveAxis(axisId);
            }
            updatingSelectedAxes = false;
            initAxesListBox();

            // After removal, the first x axis is selected, or the first y axis when no x axis
            // remains. With no axes left, no new selection is made.
            string firstSelectedId = null;
            if (xAxesListBox.Items.Count > 0)
            {
                firstSelectedId = ((AxisListEntry)this.xAxesListBox.Items[0]).id;
            }
            else if (yAxesListBox.Items.Count > 0)
            {
                firstSelectedId = ((AxisListEntry)this.yAxesListBox.Items[0]).id;
            }

            if (firstSelectedId != null)
            {
                setSelectedAxis(firstSelectedId);
            }
        }

        /// <summary>
        /// Creates an x axis, rebuilds the lists so it has a row, selects it alone and opens its
        /// sub-properties page number 0.
        /// </summary>
        private void newXAxisButton_Click(object sender, EventArgs e)
        {
            string newAxisId = this.graphManipulator.createAxis(GaltaVan.UI.Plots.AxisType.X, null, null, false);

            initAxesListBox();

            this.setSelectedAxis(newAxisId);
            this.showAxisSubProperties(0);
        }

        /// <summary>
        /// Same as newXAxisButton_Click for a y axis.
        /// </summary>
        private void newYAxisButton_Click(object sender, EventArgs e)
        {
            string newAxisId = this.graphManipulator.createAxis(GaltaVan.UI.Plots.AxisType.Y, null, null, false);

            initAxesListBox();

            this.setSelectedAxis(newAxisId);
            this.showAxisSubProperties(0);
        }
    }
}
