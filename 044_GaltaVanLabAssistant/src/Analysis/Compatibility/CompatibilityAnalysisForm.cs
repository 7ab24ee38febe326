/*
 * Collects mixtures for a compatibility analysis and turns them into a report. Each mixture has a
 * measured signal, a list of components with their own signals and amounts, and normalization
 * settings. Each mixture gets its own tab, but one shared mixturePanel is laid over the tab area,
 * and UpdateMixturePanel refills it for whichever mixture is selected. Grid rows are
 * ComponentRecord wrappers that write straight into the mixture's Components and ComponentAmounts
 * arrays. The mixtures, singleComponents and signalCollection fields feed the grid's combo boxes.
 * "Generate report" runs ValidateInput, shows any errors as RTF, and otherwise builds
 * CompatibilityReportSettings from the check boxes and opens the generated report.
 */
namespace GaltaVan.LabAssistant.Analysis.Compatibility
{
	using System;
	using System.Collections;
	using System.Drawing;
	using System.Text;
	using System.Windows.Forms;
	using DevExpress.XtraGrid.Columns;
	using DevExpress.XtraGrid.Views.Grid;
	using DevExpress.XtraGrid.Views.Base;
	using DevExpress.XtraGrid;
	using DevExpress.XtraEditors.Repository;
	using DevExpress.XtraEditors.ViewInfo;
	using DevExpress.XtraEditors.Controls;
	using DevExpress.XtraEditors;
	using Label = System.Windows.Forms.Label;
	using GaltaVan.Util;
	using GaltaVan.UI;
	using GaltaVan.LabAssistant.UI;
	using GaltaVan.LabAssistant.Core;
	using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry;
    using GaltaVan.LabAssistant.Report;

    public class CompatibilityAnalysisForm : TopLevelForm, IDisplayStateListener
	{
		private Button cancelButton;
		private Button calculateButton;
		private GroupBox groupBox1;
		private CheckBox checkBox1;
		private ComboBox reportList;
		private Label reportLabel;
		private RepositoryItemComboBox repositoryCbComponent;
		private RepositoryItemComboBox repositoryCbComponentSignal;
		private PersistentRepository persistentRepository;
		private Button bnAddMixture;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		private RepositoryItemTextEdit repositoryItemTextEdit1;
		private DevExpress.XtraGrid.GridControl gridControl;
		private GridView gridView;
		private GridColumn gcComponent;
		private GridColumn gcSignal;
		private GridColumn gcQuantity;
		private GridColumn gcComponentAmount;
		/// <summary>
		/// Narrow blank column between the two amount columns; the custom-draw handlers paint it
		/// with the grid background.
		/// </summary>
		private GridColumn gridColumn4;
		private GridColumn gcMixtureAmount;
		private GroupBox groupBox3;
		private Label valueLabel;
		private ComboBox normalizeList;
		private Label label16;
		private Label unitLabel;
		private FormattedEdit valueEdit;
		private TextBox unitEdit;
		private Label label5;
		private Label combinedColumnListLabel;
		/// <summary>
		/// Tab page i shows mixtures[i]. The first mixture reuses the designer's mixturePage, so
		/// the tab count and the array length move together.
		/// </summary>
		private CompatibilityMixture[] mixtures = new CompatibilityMixture[0];
		/// <summary>
		/// Components offered in the grid's component combo. A non-empty component appears once
		/// here, judged by Equals; empty ones are added without that check.
		/// </summary>
		private ArrayList singleComponents = new ArrayList();
		private Panel mixturePanel;
		private TabControl tabControl;
		private TabPage mixturePage;
		private Label label1;
		/// <summary>
		/// Results document kept after the first browse, so later add and select dialogs start from
		/// it instead of asking again.
		/// </summary>
		private Results.ResultsDocument lastResultsFile = null;
		private DevExpress.XtraEditors.ComboBoxEdit cbMixtureSignal;
		/// <summary>
		/// Every distinct signal added so far, compared with SameSignal. It also supplies the
		/// display names of SignalValue items.
		/// </summary>
		private AnalysisSignalCollection signalCollection = new AnalysisSignalCollection();
		private CheckBox cbIncludeInteractionCurve;
		private CheckBox cbNormalizeInteractionSignals;
		private CheckBox cbNormalizeComponentSignals;
		private CheckBox cbNormalizeMixtureSignals;
		private CheckBox cbIncludeInteractionGraph;
		private CheckBox cbIncludeMixtureGraphs;
		private CheckBox cbIncludeComponentsGraph;
		/// <summary>
		/// Spin range is 2 to 100 (designer). Its TextChanged resizes the current mixture's
		/// component arrays.
		/// </summary>
		private SpinEdit seNumComponents;
        /// <summary>
        /// Mixture shown in the panel, or null when there is none. It changes only at the end of
        /// UpdateMixturePanel.
        /// </summary>
        private CompatibilityMixture currentMixture = null;
        /// <summary>
        /// True while UpdateMixturePanel writes into the controls. The TextChanged handlers then
        /// skip their work, because currentMixture still points to the previous mixture, which they
        /// would otherwise rename or resize.
        /// </summary>
        private bool updatingMixture;
        private RepositoryItemComboBox repositoryCbAmountUnit;
        /// <summary>
        /// Top-left of mixturePage's client area in form coordinates, measured once. Point.Empty
        /// means it has not been measured yet.
        /// </summary>
        private Point panelTopLeft = Point.Empty;
        /// <summary>
        /// Binds the shared normalize controls to the displayed mixture's NormalizeData. It is
        /// rebuilt on every panel refresh and runs only while the form is shown.
        /// </summary>
        private GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.NormalizeEditor normalizeEditor;
        private Label label2;
        private TextBox tbMixtureName;
        private Button bnRemoveMixture;

        public CompatibilityAnalysisForm()
		{
			//
			// Required for Windows Form Designer support
			//
			
			InitializeComponent();
			
            // Registers the form with DisplayStateTracker; as an IDisplayStateListener it receives
            // OnShow and OnHide.
            DisplayStateTracker.TrackForm(this);

            // Runs after InitializeComponent, so this overrides the designer's ColumnAutoWidth =
            // false.
            gridView.OptionsView.ColumnAutoWidth = true;
            gridView.OptionsCustomization.AllowSort = false;

            ((RepositoryItemComboBox)this.gcComponent.ColumnEdit).SelectedIndexChanged += new EventHandler(cbComponent_SelectedItemChanged);
            // Offers each DefaultAmountUnits entry in the amount-unit combo, in the same order.
            object[] amountUnitItems = new object[CompatibilityAnalyser.DefaultAmountUnits.Length];
            for (int i = 0; i < CompatibilityAnalyser.DefaultAmountUnits.Length; i++)
            {
                QuantifiedUnit quantifiedUnit = CompatibilityAnalyser.DefaultAmountUnits[i];
                amountUnitItems[i] = quantifiedUnit;
            }
            this.repositoryCbAmountUnit.Items.AddRange(amountUnitItems);
        }

		/// <summary>
		/// Builds an RTF fragment that lists every problem, grouped by mixture. An empty string
		/// means the input can go to the report generator.
		/// </summary>
		private string ValidateInput()
        {
			StringBuilder errorList = new StringBuilder();

			// Each mixture collects its own errors first, so a heading is written only for
			// mixtures that have at least one problem.
			for (int i = 0; i < mixtures.Length; i++)
			{
				StringBuilder mixtureErrorList = new StringBuilder();

				CompatibilityMixture mixture = mixtures[i];
				// With no mixture signal, the range, reaction-start and normalization checks are
				// all skipped for this mixture.
				if (mixture.Signal == null)
				{
					mixtureErrorList.Append(String.Format("No signal defined for mixture: {0}\\line ", mixture.Name));
				}
				else
				{
					Range signalRange = mixture.Signal.Range;
					if (!signalRange.IsValid)
					{
						mixtureErrorList.Append(String.Format("Signal range of mixture {0} is not defined.\\line ", mixture.Name));
					}

					AbsTime reactionStart = mixture.Signal.ReactionStart;
					if (!reactionStart.Valid)
					{
						mixtureErrorList.Append(String.Format("Reaction start of mixture {0} is not defined.\\line ", mixture.Name));
					}

				    // Normalization data is needed only if mixture or interaction signals are to
				    // be normalized. A missing NormalizeData or NormalizeUnit gives the same
				    // message as an undefined value.
				    if (cbNormalizeMixtureSignals.Checked || cbNormalizeInteractionSignals.Checked)
				    {
				        if (mixture.Signal.NormalizeData != null 
                            && mixture.Signal.NormalizeData.NormalizeUnit != null)
				        {
				            DoubleEx value = mixture.Signal.NormalizeData.NormalizeValue;
				            if (!value.Valid)
				            {
				                mixtureErrorList.Append(String.Format("Normalization value of mixture {0} is not defined.\\line ", mixture.Name));
				            }
				        }
				        else
                        {
                            mixtureErrorList.Append(String.Format("Normalization value of mixture {0} is not defined.\\line ", mixture.Name));
                        }
				    }
				}

				for (int componentIndex = 0; componentIndex < mixture.Components.Length; componentIndex++)
				{
					CompatibilityComponent component = mixture.Components[componentIndex];
					if (component.Signal == null)
					{
						mixtureErrorList.Append(String.Format("No signal defined for component: {0}\\line ", component.Name));
					}
					else
					{
						if (!component.Signal.Range.IsValid)
						{
							mixtureErrorList.Append(String.Format("Signal range of component {0} is not defined.\\line ", component.Name));
						}

						if (!component.Signal.ReactionStart.Valid)
						{
							mixtureErrorList.Append(String.Format("Reaction start of component {0} is not defined.\\line ", component.Name));
						}
					}

                    // Amounts must be defined and positive. For example, an undefined amount
                    // reports "Missing", while 0 or -1 reports "Invalid".
                    DoubleEx amount = component.Amount;
				    if (!amount.Valid)
				    {
                        mixtureErrorList.Append(String.Format("Missing amount of component {0}.\\line ", component.Name));
				    }
				    else if (component.Amount.Value <= 0)
				    {
				        mixtureErrorList.Append(String.Format("Invalid amount of component {0}.\\line ", component.Name));
				    }

				    // ComponentAmounts is indexed in step with Components;
				    // seNumComponents_ValueChanged resizes both to the same length.
				    if (!mixture.ComponentAmounts[componentIndex].Valid)
				    {
                        mixtureErrorList.Append(String.Format("Missing mixture amount of component {0}.\\line ", component.Name));
				    }
				    else if (mixture.ComponentAmounts[componentIndex].Value <= 0)
				    {
				        mixtureErrorList.Append(String.Format("Invalid mixture amount of component {0}.\\line ", component.Name));
				    }
				}

				if (mixtureErrorList.Length > 0)
				{
					// RTF hanging indent: the left indent is 500 twips and the first line is -500,
					// so the heading starts at the margin and the wrapped error lines sit indented
					// beneath it.
					errorList.Append(String.Format("\\li500\\fi-500 Mixture: {0}\\line ", mixture.Name));
					errorList.Append(mixtureErrorList.ToString());
					// \par closes the mixture's paragraph, so the next mixture starts a new block.
					errorList.Append("\\par ");
				}
			}

			return errorList.ToString();
		}

        /// <summary>
        /// Loads one mixture into the shared panel, or hides the panel when mixture is null.
        /// </summary>
        private void UpdateMixturePanel(CompatibilityMixture mixture)
        {
            // The old editor is stopped before anything else, so it stops driving the shared
            // normalize controls for the previous mixture's data.
            if (this.normalizeEditor != null)
            {
                this.normalizeEditor.Stop();
                this.normalizeEditor = null;
            }

            updatingMixture = true;

            if (mixture != null)
            {
                tbMixtureName.Text = mixture.Name;
                tabControl.SelectedTab.Text = mixture.Name;

                // One record per component slot. The records read and write the mixture directly,
                // so grid edits need no copy-back.
                ComponentRecord[] records = new ComponentRecord[mixture.Components.Length];
                for (int i = 0; i < records.Length; i++)
                {
                    ComponentRecord record = new ComponentRecord(this, mixture, i);
                    records[i] = record;
                }

				this.gridControl.DataSource = records;
                // Selects the combo item whose signal is the same object as the mixture's. If none
                // matches, the previous selection stays.
                for (int i = 0; i < this.cbMixtureSignal.Properties.Items.Count; i++)
                {
                    if (((SignalValue)cbMixtureSignal.Properties.Items[i]).Signal == mixture.Signal)
                    {
                        this.cbMixtureSignal.SelectedIndex = i;
                        break;
                    }
                }
                // This fires seNumComponents' TextChanged, which returns at once because
                // updatingMixture is set.
                this.seNumComponents.Text = mixture.Components.Length.ToString();

                // The panel is a child of the form, not of the tab page. Its position is therefore
                // converted once from the page (through screen coordinates) into form coordinates,
                // and one panel serves every tab.
                if (panelTopLeft == Point.Empty)
                {
                    panelTopLeft = this.PointToClient(mixturePage.PointToScreen(new Point(0, 0)));
                }

                mixturePanel.Bounds = new Rectangle(panelTopLeft, mixturePage.Size);
                mixturePanel.Visible = true;

			    if (mixture.Signal.NormalizeData != null)
			    {
                    normalizeEditor = new GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.NormalizeEditor(mixture.Signal.NormalizeData,
                        normalizeList, valueLabel, valueEdit, unitLabel, unitEdit);
                    // Created while hidden, the editor waits until OnShow starts it.
                    if (this.shown)
                    {
                        normalizeEditor.Start();
                    }
                }
            }
            else
            {
                mixturePanel.Visible = false;
			    // Clearing resets the remaining tab's caption to the default resource text.
			    mixturePage.Text = LabAssistantResources.GetDefaultString("mixture");
            }
            // Assigned only after every control is filled, while the guard flag is still set.
            currentMixture = mixture;
            updatingMixture = false;
        }

        /// <summary>
        /// Ensures the mixture's signal has NormalizeData, creating an empty SampleInfo when
        /// needed. Existing NormalizeData is left as it is. The mixture must have a signal.
        /// </summary>
        private void PadNormalizeData(CompatibilityMixture mixture)
        {
            if (mixture.Signal.NormalizeData != null)
            {
                return;
            }

            AmpouleAnalysisSignal signal = mixture.Signal;

            GaltaVan.DataSets.DataSet sampleInfo = signal.SampleInfo;
            if (sampleInfo == null)
            {
                sampleInfo = new GaltaVan.DataSets.DataSet();
                signal.SampleInfo = sampleInfo;
            }

            NormalizeData normalizeData = new NormalizeData(sampleInfo, null);
            signal.NormalizeData = normalizeData;
        }

        private void PadNormalizeData(CompatibilityMixture[] mixtures)
        {
            for (int i = 0; i < mixtures.Length; i++)
            {
                PadNormalizeData(mixtures[i]);
            }
        }

		/// <summary>
		/// Adds one tab per new mixture and shows the first new one. Normalize data is padded
		/// first, so UpdateMixturePanel builds an editor for every mixture.
		/// </summary>
		private void AddMixtures(CompatibilityMixture[] newMixtures)
		{
            if (newMixtures.Length == 0)
            {
                return;
            }

            PadNormalizeData(newMixtures);

            TabPage[] tabPages = new TabPage[newMixtures.Length];
            int firstNewPage = 0;
            // Before any mixture exists, the designer's mixturePage already sits in the tab
            // control and is reused for newMixtures[0]. The add loop then starts at 1, e.g. 3 new
            // mixtures on an empty form give 1 reused page and 2 new pages.
            if (mixtures.Length == 0)
            {
                tabPages[0] = mixturePage;
                tabPages[0].Text = newMixtures[0].Name;
                firstNewPage = 1;
            }
            
            for (int i = firstNewPage; i < newMixtures.Length; i++)
            {
                tabPages[i] = new TabPage();
                tabPages[i].Text = newMixtures[i].Name;
            }

            // The array grows before a tab is selected, so the SelectedIndexChanged handler can
            // index the new mixture.
            mixtures = ArrayUtilities.AddRange(mixtures, newMixtures);

            tabControl.SuspendLayout();
            for (int i = firstNewPage; i < tabPages.Length; i++)
            {
                tabControl.TabPages.Add(tabPages[i]);
            }
            tabControl.ResumeLayout(true);

            // Changing the selected tab fires SelectedIndexChanged, which refreshes the panel.
            // When the reused page is already selected no event fires, so the panel is refreshed
            // directly.
            if (tabControl.SelectedTab != tabPages[0])
            {
                tabControl.SelectedTab = tabPages[0];
            }
            else
            {
                UpdateMixturePanel(newMixtures[0]);
            }
		}

        /// <summary>
        /// Tab pages hold no per-mixture controls, so the last page is dropped and the remaining
        /// captions are shifted. For example, removing B from A, B, C leaves tabs A, C and shows
        /// index 1 (C); removing C gives index 2 &gt;= 2, so B is shown.
        /// </summary>
        private void RemoveMixtureAt(int index)
        {
            this.mixtures = ArrayUtilities.RemoveAt(this.mixtures, index);

            if (tabControl.TabPages.Count > 1)
            {
                tabControl.SuspendLayout();
                tabControl.TabPages.RemoveAt(tabControl.TabPages.Count - 1);
                tabControl.ResumeLayout(true);
                for (int i = 0; i < mixtures.Length; i++)
                {
                    tabControl.TabPages[i].Text = mixtures[i].Name;
                }

                if (index >= mixtures.Length)
                {
                    index -= 1;
                }
                UpdateMixturePanel(this.mixtures[index]);
            }
            else
            {
                UpdateMixturePanel(null);
            }
        }

		/// <summary>
		/// Registers components for the grid's component combo, skipping any non-empty one that
		/// equals a non-empty entry already listed. Entries added earlier in the same call count
		/// too, because they go into singleComponents immediately.
		/// </summary>
		private void AddSingleComponents(CompatibilityComponent[] newSingleComponents)
		{
            ArrayList list = new ArrayList();
			for (int i = 0; i < newSingleComponents.Length; i++)
			{
				CompatibilityComponent newComponent = newSingleComponents[i];
				bool found = false;

                if (!newComponent.IsEmpty)
                {
                    for (int j = 0; j < singleComponents.Count && !found; j++)
                    {
                        CompatibilityComponent existingComponent = (CompatibilityComponent)singleComponents[j];
                        if (!existingComponent.IsEmpty && existingComponent.Equals(newComponent))
                        {
                            found = true;
                        }
                    }
                }

				if (!found)
				{
					singleComponents.Add(newComponent);
                    list.Add(newComponent);
				}
			}

		    // Only the components accepted in this call are appended, so existing combo items are
		    // not duplicated.
		    RepositoryItemComboBox combo = (RepositoryItemComboBox)this.gcComponent.ColumnEdit;
            combo.Items.AddRange(list.ToArray());
		}

        /// <summary>
        /// Single-item form of AddSingleComponents. The item is wrapped in a ComboBoxItem whose
        /// Value is the component. ComponentRecord calls this only for empty components, which
        /// always pass the duplicate check.
        /// </summary>
        private void AddSingleComponent(CompatibilityComponent newComponent)
        {
            bool found = false;

            if (!newComponent.IsEmpty)
            {
                for (int j = 0; j < singleComponents.Count && !found; j++)
                {
                    CompatibilityComponent existingComponent = (CompatibilityComponent)singleComponents[j];
                    if (!existingComponent.IsEmpty && existingComponent.Equals(newComponent))
                    {
                        found = true;
                    }
                }
            }

            if (!found)
            {
                singleComponents.Add(newComponent);
                DevExpress.XtraEditors.Controls.ComboBoxItem item = new DevExpress.XtraEditors.Controls.ComboBoxItem(newComponent);
                item.Value = newComponent;
                RepositoryItemComboBox combo = (RepositoryItemComboBox)this.gcComponent.ColumnEdit;
                combo.Items.Add(item);
            }
        }

        /// <summary>
        /// Adds signals not yet known by SameSignal. Each new signal goes into signalCollection
        /// and, wrapped in SignalValue, into both the grid's signal combo and the mixture signal
        /// combo. Both lists therefore hold the same items in the same order.
        /// </summary>
        private void AddSignals(AmpouleAnalysisSignal[] newSignals)
        {
            ArrayList list = new ArrayList();

            for (int i = 0; i < newSignals.Length; i++)
            {
                AmpouleAnalysisSignal newSignal = newSignals[i];
                bool found = false;
                for (int j = 0; j < signalCollection.Count && !found; j++)
                {
                    AnalysisSignal existingSignal = signalCollection[j];
                    if (existingSignal.SameSignal(newSignal))
                    {
                        found = true;
                    }
                }

                if (!found)
                {
                    signalCollection.Add(newSignal);
                    SignalValue signalValue = new SignalValue(signalCollection, newSignal);
                    list.Add(signalValue);
                }
            }

            RepositoryItemComboBox combo = (RepositoryItemComboBox)this.gcSignal.ColumnEdit;
            combo.Items.AddRange(list.ToArray());
            cbMixtureSignal.Properties.Items.AddRange(list.ToArray());
        }

        /// <summary>
        /// Opens the signal picker for either the mixture signal (signalRow &lt; 0, reading
        /// signalsCombo) or one grid row (reading that row's Signal cell). The chosen signal is
        /// then written back to the mixture or the row.
        /// </summary>
        private void SelectSignal(bool mixture, DevExpress.XtraEditors.ComboBoxEdit signalsCombo, int signalRow)
        {
			AmpouleAnalysisSignal currentSignal = null;
            if (signalRow < 0)
            {
                if (signalsCombo.SelectedItem != null)
                {
                    currentSignal = ((SignalValue)signalsCombo.SelectedItem).Signal;
                }
            }
            else
            {
                currentSignal = ((SignalValue) gridView.GetRowCellValue(signalRow, this.gcSignal)).Signal;
            }
			// A results document is requested only when no signal is chosen yet. If none has been
			// opened in this form by the end, no picker is shown.
			if (currentSignal == null && this.lastResultsFile == null)
			{
				this.lastResultsFile = (Results.ResultsDocument)BaseUIProvider.DocumentBrowser.BrowseAndOpenDocument(this, 
					new Type[]{typeof(Results.ResultsDocument)}, "ResultsBrowser");
			}
            
            if (this.lastResultsFile != null)
            {
                SelectCompatibilitySignalForm selectSignalForm = new SelectCompatibilitySignalForm(mixture, this.signalCollection.ToArray());
                try
                {
                    // An existing signal is preselected; otherwise the picker opens on the last
                    // results document.
                    if (currentSignal != null)
                    {
                        selectSignalForm.SetSelectedSignal(currentSignal);
                    }
                    else
                    {
                        selectSignalForm.ResultsFile = lastResultsFile;
                    }
                

                    if (selectSignalForm.ShowDialog(this) == DialogResult.OK)
                    {
                        lastResultsFile = selectSignalForm.ResultsFile;

                        // All signals from the picker are registered before the search, so the
                        // selected one has a matching combo item.
                        this.AddSignals(selectSignalForm.GetAllSignals());
                        AmpouleAnalysisSignal selectedSignal = selectSignalForm.GetSelectedSignal();
                        for (int i = 0; i < signalsCombo.Properties.Items.Count; i++)
                        {
                            SignalValue signalValue = (SignalValue)signalsCombo.Properties.Items[i];
                            if (signalValue.Signal.SameSignal(selectedSignal))
                            {
                                if (signalRow < 0)
                                {
                                    // Mixture path: assigning the signal also pads its normalize
                                    // data and refreshes the panel, which builds a normalize
                                    // editor for the new signal.
                                    signalsCombo.SelectedIndex = i;
                                    if (currentMixture != null)
                                    {
                                        currentMixture.Signal = signalValue.Signal;
                                        PadNormalizeData(currentMixture);
                                        UpdateMixturePanel(currentMixture);
                                    }
                                    break;
                                }
                                else
                                {
                                    // Grid path: the value goes through the row's
                                    // ComponentRecord.Signal setter.
                                    this.gridView.SetRowCellValue(signalRow, gcSignal, (SignalValue)signalsCombo.Properties.Items[i]);
                                    break;
                                }
                            }
                        }
                    }
                }
                finally
                {
                    if (selectSignalForm != null)
                    {
                        selectSignalForm.Dispose();
                    }
                }
            }
        }

        /// <summary>
		/// Clean up any resources being used.
		/// </summary>
        protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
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
            this.components = new System.ComponentModel.Container();
            this.bnAddMixture = new System.Windows.Forms.Button();
            this.tabControl = new System.Windows.Forms.TabControl();
            this.mixturePage = new System.Windows.Forms.TabPage();
            this.label1 = new System.Windows.Forms.Label();
            this.persistentRepository = new DevExpress.XtraEditors.Repository.PersistentRepository(this.components);
            this.repositoryCbComponent = new DevExpress.XtraEditors.Repository.RepositoryItemComboBox();
            this.repositoryCbComponentSignal = new DevExpress.XtraEditors.Repository.RepositoryItemComboBox();
            this.repositoryItemTextEdit1 = new DevExpress.XtraEditors.Repository.RepositoryItemTextEdit();
            this.repositoryCbAmountUnit = new DevExpress.XtraEditors.Repository.RepositoryItemComboBox();
            this.cancelButton = new System.Windows.Forms.Button();
            this.calculateButton = new System.Windows.Forms.Button();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.cbIncludeInteractionCurve = new System.Windows.Forms.CheckBox();
            this.cbNormalizeInteractionSignals = new System.Windows.Forms.CheckBox();
            this.cbNormalizeComponentSignals = new System.Windows.Forms.CheckBox();
            this.cbNormalizeMixtureSignals = new System.Windows.Forms.CheckBox();
            this.cbIncludeInteractionGraph = new System.Windows.Forms.CheckBox();
            this.cbIncludeMixtureGraphs = new System.Windows.Forms.CheckBox();
            this.cbIncludeComponentsGraph = new System.Windows.Forms.CheckBox();
            this.checkBox1 = new System.Windows.Forms.CheckBox();
            this.reportList = new System.Windows.Forms.ComboBox();
            this.reportLabel = new System.Windows.Forms.Label();
            this.mixturePanel = new System.Windows.Forms.Panel();
            this.tbMixtureName = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.cbMixtureSignal = new DevExpress.XtraEditors.ComboBoxEdit();
            this.gridControl = new DevExpress.XtraGrid.GridControl();
            this.gridView = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.gcComponent = new DevExpress.XtraGrid.Columns.GridColumn();
            this.gcSignal = new DevExpress.XtraGrid.Columns.GridColumn();
            this.gcQuantity = new DevExpress.XtraGrid.Columns.GridColumn();
            this.gcComponentAmount = new DevExpress.XtraGrid.Columns.GridColumn();
            this.gridColumn4 = new DevExpress.XtraGrid.Columns.GridColumn();
            this.gcMixtureAmount = new DevExpress.XtraGrid.Columns.GridColumn();
            this.seNumComponents = new DevExpress.XtraEditors.SpinEdit();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.valueLabel = new System.Windows.Forms.Label();
            this.normalizeList = new System.Windows.Forms.ComboBox();
            this.label16 = new System.Windows.Forms.Label();
            this.unitLabel = new System.Windows.Forms.Label();
            this.valueEdit = new GaltaVan.UI.FormattedEdit();
            this.unitEdit = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.combinedColumnListLabel = new System.Windows.Forms.Label();
            this.bnRemoveMixture = new System.Windows.Forms.Button();
            this.tabControl.SuspendLayout();
            this.mixturePage.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryCbComponent)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryCbComponentSignal)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryItemTextEdit1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryCbAmountUnit)).BeginInit();
            this.groupBox1.SuspendLayout();
            this.mixturePanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cbMixtureSignal.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridControl)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridView)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.seNumComponents.Properties)).BeginInit();
            this.groupBox3.SuspendLayout();
            this.SuspendLayout();
            // 
            // bnAddMixture
            // 
            this.bnAddMixture.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.bnAddMixture.Location = new System.Drawing.Point(560, 32);
            this.bnAddMixture.Name = "bnAddMixture";
            this.bnAddMixture.Size = new System.Drawing.Size(98, 22);
            this.bnAddMixture.TabIndex = 2;
            this.bnAddMixture.Text = "Add mixture";
            this.bnAddMixture.Click += new System.EventHandler(this.bnAddMixture_Click);
            // 
            // tabControl
            // 
            this.tabControl.Controls.Add(this.mixturePage);
            this.tabControl.Location = new System.Drawing.Point(10, 10);
            this.tabControl.Name = "tabControl";
            this.tabControl.SelectedIndex = 0;
            this.tabControl.Size = new System.Drawing.Size(542, 368);
            this.tabControl.TabIndex = 0;
            this.tabControl.SelectedIndexChanged += new System.EventHandler(this.tabControl_SelectedIndexChanged);
            // 
            // mixturePage
            // 
            this.mixturePage.Controls.Add(this.label1);
            this.mixturePage.Location = new System.Drawing.Point(4, 22);
            this.mixturePage.Name = "mixturePage";
            this.mixturePage.Size = new System.Drawing.Size(534, 342);
            this.mixturePage.TabIndex = 0;
            this.mixturePage.Text = "Mixture";
            // 
            // label1
            // 
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(10, 10);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(384, 23);
            this.label1.TabIndex = 0;
            this.label1.Tag = "";
            this.label1.Text = "Click \"Add mixture\" to add mixture for compatibility analysis";
            // 
            // persistentRepository
            // 
            this.persistentRepository.Items.AddRange(new DevExpress.XtraEditors.Repository.RepositoryItem[] {
            this.repositoryCbComponent,
            this.repositoryCbComponentSignal,
            this.repositoryItemTextEdit1,
            this.repositoryCbAmountUnit});
            // 
            // repositoryCbComponent
            // 
            this.repositoryCbComponent.AllowFocused = false;
            this.repositoryCbComponent.AutoHeight = false;
            this.repositoryCbComponent.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.repositoryCbComponent.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.repositoryCbComponent.ButtonsStyle = DevExpress.XtraEditors.Controls.BorderStyles.HotFlat;
            this.repositoryCbComponent.CycleOnDblClick = false;
            this.repositoryCbComponent.Name = "repositoryCbComponent";
            // 
            // repositoryCbComponentSignal
            // 
            this.repositoryCbComponentSignal.ActionButtonIndex = 1;
            this.repositoryCbComponentSignal.AllowFocused = false;
            this.repositoryCbComponentSignal.AutoHeight = false;
            this.repositoryCbComponentSignal.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.repositoryCbComponentSignal.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton("bnComponentSignal", DevExpress.XtraEditors.Controls.ButtonPredefines.Ellipsis),
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.repositoryCbComponentSignal.CycleOnDblClick = false;
            this.repositoryCbComponentSignal.Name = "repositoryCbComponentSignal";
            this.repositoryCbComponentSignal.ShowDropDown = DevExpress.XtraEditors.Controls.ShowDropDown.DoubleClick;
            this.repositoryCbComponentSignal.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this.repositoryCbComponentSignal.ButtonClick += new DevExpress.XtraEditors.Controls.ButtonPressedEventHandler(this.repositoryCbComponentSignal_ButtonClick);
            // 
            // repositoryItemTextEdit1
            // 
            this.repositoryItemTextEdit1.AllowFocused = false;
            this.repositoryItemTextEdit1.AutoHeight = false;
            this.repositoryItemTextEdit1.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.repositoryItemTextEdit1.Name = "repositoryItemTextEdit1";
            // 
            // repositoryCbAmountUnit
            // 
            this.repositoryCbAmountUnit.AllowFocused = false;
            this.repositoryCbAmountUnit.AutoHeight = false;
            this.repositoryCbAmountUnit.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.repositoryCbAmountUnit.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.repositoryCbAmountUnit.ButtonsStyle = DevExpress.XtraEditors.Controls.BorderStyles.HotFlat;
            this.repositoryCbAmountUnit.Name = "repositoryCbAmountUnit";
            this.repositoryCbAmountUnit.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.cancelButton.Location = new System.Drawing.Point(560, 482);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(100, 23);
            this.cancelButton.TabIndex = 5;
            this.cancelButton.Text = "Cancel";
            // 
            // calculateButton
            // 
            this.calculateButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.calculateButton.Location = new System.Drawing.Point(560, 454);
            this.calculateButton.Name = "calculateButton";
            this.calculateButton.Size = new System.Drawing.Size(100, 23);
            this.calculateButton.TabIndex = 4;
            this.calculateButton.Text = "Generate report";
            this.calculateButton.Click += new System.EventHandler(this.calculateButton_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.cbIncludeInteractionCurve);
            this.groupBox1.Controls.Add(this.cbNormalizeInteractionSignals);
            this.groupBox1.Controls.Add(this.cbNormalizeComponentSignals);
            this.groupBox1.Controls.Add(this.cbNormalizeMixtureSignals);
            this.groupBox1.Controls.Add(this.cbIncludeInteractionGraph);
            this.groupBox1.Controls.Add(this.cbIncludeMixtureGraphs);
            this.groupBox1.Controls.Add(this.cbIncludeComponentsGraph);
            this.groupBox1.Controls.Add(this.checkBox1);
            this.groupBox1.Controls.Add(this.reportList);
            this.groupBox1.Controls.Add(this.reportLabel);
            this.groupBox1.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.groupBox1.Location = new System.Drawing.Point(10, 382);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(542, 124);
            this.groupBox1.TabIndex = 1;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Report settings";
            this.groupBox1.Enter += new System.EventHandler(this.groupBox1_Enter);
            // 
            // cbIncludeInteractionCurve
            // 
            this.cbIncludeInteractionCurve.Checked = true;
            this.cbIncludeInteractionCurve.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbIncludeInteractionCurve.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.cbIncludeInteractionCurve.Location = new System.Drawing.Point(30, 62);
            this.cbIncludeInteractionCurve.Name = "cbIncludeInteractionCurve";
            this.cbIncludeInteractionCurve.Size = new System.Drawing.Size(148, 16);
            this.cbIncludeInteractionCurve.TabIndex = 6;
            this.cbIncludeInteractionCurve.Text = "Include interaction curve";
            // 
            // cbNormalizeInteractionSignals
            // 
            this.cbNormalizeInteractionSignals.Checked = true;
            this.cbNormalizeInteractionSignals.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbNormalizeInteractionSignals.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.cbNormalizeInteractionSignals.Location = new System.Drawing.Point(382, 42);
            this.cbNormalizeInteractionSignals.Name = "cbNormalizeInteractionSignals";
            this.cbNormalizeInteractionSignals.Size = new System.Drawing.Size(146, 16);
            this.cbNormalizeInteractionSignals.TabIndex = 5;
            this.cbNormalizeInteractionSignals.Text = "Use normalized signals";
            // 
            // cbNormalizeComponentSignals
            // 
            this.cbNormalizeComponentSignals.Checked = true;
            this.cbNormalizeComponentSignals.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbNormalizeComponentSignals.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.cbNormalizeComponentSignals.Location = new System.Drawing.Point(196, 42);
            this.cbNormalizeComponentSignals.Name = "cbNormalizeComponentSignals";
            this.cbNormalizeComponentSignals.Size = new System.Drawing.Size(144, 16);
            this.cbNormalizeComponentSignals.TabIndex = 4;
            this.cbNormalizeComponentSignals.Text = "Use normalized signals";
            // 
            // cbNormalizeMixtureSignals
            // 
            this.cbNormalizeMixtureSignals.Checked = true;
            this.cbNormalizeMixtureSignals.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbNormalizeMixtureSignals.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.cbNormalizeMixtureSignals.Location = new System.Drawing.Point(30, 42);
            this.cbNormalizeMixtureSignals.Name = "cbNormalizeMixtureSignals";
            this.cbNormalizeMixtureSignals.Size = new System.Drawing.Size(142, 16);
            this.cbNormalizeMixtureSignals.TabIndex = 3;
            this.cbNormalizeMixtureSignals.Text = "Use normalized signals";
            this.cbNormalizeMixtureSignals.CheckedChanged += new System.EventHandler(this.checkBox5_CheckedChanged);
            // 
            // cbIncludeInteractionGraph
            // 
            this.cbIncludeInteractionGraph.Checked = true;
            this.cbIncludeInteractionGraph.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbIncludeInteractionGraph.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.cbIncludeInteractionGraph.Location = new System.Drawing.Point(364, 22);
            this.cbIncludeInteractionGraph.Name = "cbIncludeInteractionGraph";
            this.cbIncludeInteractionGraph.Size = new System.Drawing.Size(148, 16);
            this.cbIncludeInteractionGraph.TabIndex = 2;
            this.cbIncludeInteractionGraph.Text = "Include interaction graph";
            // 
            // cbIncludeMixtureGraphs
            // 
            this.cbIncludeMixtureGraphs.Checked = true;
            this.cbIncludeMixtureGraphs.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbIncludeMixtureGraphs.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.cbIncludeMixtureGraphs.Location = new System.Drawing.Point(10, 22);
            this.cbIncludeMixtureGraphs.Name = "cbIncludeMixtureGraphs";
            this.cbIncludeMixtureGraphs.Size = new System.Drawing.Size(142, 16);
            this.cbIncludeMixtureGraphs.TabIndex = 0;
            this.cbIncludeMixtureGraphs.Text = "Include mixture graphs";
            // 
            // cbIncludeComponentsGraph
            // 
            this.cbIncludeComponentsGraph.Checked = true;
            this.cbIncludeComponentsGraph.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbIncludeComponentsGraph.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.cbIncludeComponentsGraph.Location = new System.Drawing.Point(178, 22);
            this.cbIncludeComponentsGraph.Name = "cbIncludeComponentsGraph";
            this.cbIncludeComponentsGraph.Size = new System.Drawing.Size(170, 16);
            this.cbIncludeComponentsGraph.TabIndex = 1;
            this.cbIncludeComponentsGraph.Text = "Include components graph";
            // 
            // checkBox1
            // 
            this.checkBox1.Enabled = false;
            this.checkBox1.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.checkBox1.Location = new System.Drawing.Point(294, 92);
            this.checkBox1.Name = "checkBox1";
            this.checkBox1.Size = new System.Drawing.Size(144, 16);
            this.checkBox1.TabIndex = 9;
            this.checkBox1.Text = "Overwrite current report";
            // 
            // reportList
            // 
            this.reportList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.reportList.Enabled = false;
            this.reportList.Items.AddRange(new object[] {
            "Simple compatibility analysis report",
            "Extensive compatibility analysis report"});
            this.reportList.Location = new System.Drawing.Point(98, 90);
            this.reportList.Name = "reportList";
            this.reportList.Size = new System.Drawing.Size(188, 21);
            this.reportList.TabIndex = 8;
            // 
            // reportLabel
            // 
            this.reportLabel.Enabled = false;
            this.reportLabel.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.reportLabel.Location = new System.Drawing.Point(8, 94);
            this.reportLabel.Name = "reportLabel";
            this.reportLabel.Size = new System.Drawing.Size(90, 14);
            this.reportLabel.TabIndex = 7;
            this.reportLabel.Text = "Report template:";
            // 
            // mixturePanel
            // 
            this.mixturePanel.Controls.Add(this.tbMixtureName);
            this.mixturePanel.Controls.Add(this.label2);
            this.mixturePanel.Controls.Add(this.cbMixtureSignal);
            this.mixturePanel.Controls.Add(this.gridControl);
            this.mixturePanel.Controls.Add(this.seNumComponents);
            this.mixturePanel.Controls.Add(this.groupBox3);
            this.mixturePanel.Controls.Add(this.label5);
            this.mixturePanel.Controls.Add(this.combinedColumnListLabel);
            this.mixturePanel.Location = new System.Drawing.Point(14, 32);
            this.mixturePanel.Name = "mixturePanel";
            this.mixturePanel.Size = new System.Drawing.Size(534, 342);
            this.mixturePanel.TabIndex = 6;
            this.mixturePanel.Visible = false;
            // 
            // tbMixtureName
            // 
            this.tbMixtureName.Location = new System.Drawing.Point(161, 18);
            this.tbMixtureName.Name = "tbMixtureName";
            this.tbMixtureName.Size = new System.Drawing.Size(269, 20);
            this.tbMixtureName.TabIndex = 1;
            this.tbMixtureName.TextChanged += new System.EventHandler(this.tbMixtureName_TextChanged);
            // 
            // label2
            // 
            this.label2.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.label2.Location = new System.Drawing.Point(10, 22);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(150, 14);
            this.label2.TabIndex = 0;
            this.label2.Text = "Mixture name:";
            // 
            // cbMixtureSignal
            // 
            this.cbMixtureSignal.Properties.ActionButtonIndex = 1;
            this.cbMixtureSignal.Location = new System.Drawing.Point(161, 42);
            this.cbMixtureSignal.Name = "cbMixtureSignal";
            this.cbMixtureSignal.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(),
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.cbMixtureSignal.Properties.CycleOnDblClick = false;
            this.cbMixtureSignal.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this.cbMixtureSignal.Size = new System.Drawing.Size(269, 20);
            this.cbMixtureSignal.TabIndex = 3;
            this.cbMixtureSignal.ButtonClick += new DevExpress.XtraEditors.Controls.ButtonPressedEventHandler(this.cbMixtureSignal_ButtonClick);
            // 
            // gridControl
            // 
            this.gridControl.EmbeddedNavigator.Name = "";
            this.gridControl.ExternalRepository = this.persistentRepository;
            this.gridControl.Location = new System.Drawing.Point(9, 94);
            this.gridControl.MainView = this.gridView;
            this.gridControl.Name = "gridControl";
            this.gridControl.Size = new System.Drawing.Size(516, 157);
            this.gridControl.Styles.AddReplace("RightColumn", new DevExpress.Utils.ViewStyle("RightColumn", "", new System.Drawing.Font("Microsoft Sans Serif", 8F), "", DevExpress.Utils.StyleOptions.StyleEnabled | DevExpress.Utils.StyleOptions.UseHorzAlignment | DevExpress.Utils.StyleOptions.UseVertAlignment, true, false, false, DevExpress.Utils.HorzAlignment.Far, DevExpress.Utils.VertAlignment.Default, null, System.Drawing.SystemColors.Window, System.Drawing.SystemColors.WindowText));
            this.gridControl.Styles.AddReplace("Hidden", new DevExpress.Utils.ViewStyle("Hidden", "", new System.Drawing.Font("Microsoft Sans Serif", 8F), "", DevExpress.Utils.StyleOptions.StyleEnabled | DevExpress.Utils.StyleOptions.UseBackColor | DevExpress.Utils.StyleOptions.UseDrawEndEllipsis | DevExpress.Utils.StyleOptions.UseDrawFocusRect | DevExpress.Utils.StyleOptions.UseFont | DevExpress.Utils.StyleOptions.UseForeColor | DevExpress.Utils.StyleOptions.UseHorzAlignment | DevExpress.Utils.StyleOptions.UseImage | DevExpress.Utils.StyleOptions.UseVertAlignment | DevExpress.Utils.StyleOptions.UseWordWrap, true, false, false, DevExpress.Utils.HorzAlignment.Default, DevExpress.Utils.VertAlignment.Default, null, System.Drawing.SystemColors.ControlLightLight, System.Drawing.SystemColors.ControlLightLight));
            this.gridControl.TabIndex = 6;
            this.gridControl.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.gridView});
            // 
            // gridView
            // 
            this.gridView.Appearance.HeaderPanel.Options.UseTextOptions = true;
            this.gridView.Appearance.HeaderPanel.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.gridView.Appearance.HeaderPanel.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.gridView.ColumnPanelRowHeight = 50;
            this.gridView.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] {
            this.gcComponent,
            this.gcSignal,
            this.gcQuantity,
            this.gcComponentAmount,
            this.gridColumn4,
            this.gcMixtureAmount});
            this.gridView.GridControl = this.gridControl;
            this.gridView.Name = "gridView";
            this.gridView.OptionsView.ColumnAutoWidth = false;
            this.gridView.OptionsView.ShowDetailButtons = false;
            this.gridView.OptionsView.ShowFilterPanel = false;
            this.gridView.OptionsView.ShowGroupPanel = false;
            this.gridView.OptionsView.ShowIndicator = false;
            this.gridView.ShowButtonMode = DevExpress.XtraGrid.Views.Base.ShowButtonModeEnum.ShowOnlyInEditor;
            // 
            // gcComponent
            // 
            this.gcComponent.Caption = "Component";
            this.gcComponent.ColumnEdit = this.repositoryCbComponent;
            this.gcComponent.FieldName = "Name";
            this.gcComponent.Name = "gcComponent";
            this.gcComponent.OptionsColumn.AllowGroup = DevExpress.Utils.DefaultBoolean.False;
            this.gcComponent.OptionsColumn.AllowMove = false;
            this.gcComponent.OptionsColumn.AllowSize = false;
            this.gcComponent.OptionsColumn.AllowSort = DevExpress.Utils.DefaultBoolean.False;
            this.gcComponent.OptionsColumn.ShowInCustomizationForm = false;
            this.gcComponent.OptionsFilter.AllowFilter = false;
            this.gcComponent.Visible = true;
            this.gcComponent.VisibleIndex = 0;
            this.gcComponent.Width = 100;
            // 
            // gcSignal
            // 
            this.gcSignal.Caption = "Individual component measurement signal";
            this.gcSignal.ColumnEdit = this.repositoryCbComponentSignal;
            this.gcSignal.FieldName = "Signal";
            this.gcSignal.Name = "gcSignal";
            this.gcSignal.OptionsColumn.AllowGroup = DevExpress.Utils.DefaultBoolean.False;
            this.gcSignal.OptionsColumn.AllowMove = false;
            this.gcSignal.OptionsColumn.AllowSize = false;
            this.gcSignal.OptionsColumn.AllowSort = DevExpress.Utils.DefaultBoolean.False;
            this.gcSignal.OptionsColumn.ShowInCustomizationForm = false;
            this.gcSignal.OptionsFilter.AllowFilter = false;
            this.gcSignal.Visible = true;
            this.gcSignal.VisibleIndex = 1;
            this.gcSignal.Width = 150;
            // 
            // gcQuantity
            // 
            this.gcQuantity.Caption = "Amount quantity";
            this.gcQuantity.ColumnEdit = this.repositoryCbAmountUnit;
            this.gcQuantity.FieldName = "AmountQuantity";
            this.gcQuantity.Name = "gcQuantity";
            this.gcQuantity.OptionsColumn.AllowGroup = DevExpress.Utils.DefaultBoolean.False;
            this.gcQuantity.OptionsColumn.AllowMove = false;
            this.gcQuantity.OptionsColumn.AllowSize = false;
            this.gcQuantity.OptionsColumn.AllowSort = DevExpress.Utils.DefaultBoolean.False;
            this.gcQuantity.OptionsColumn.ShowInCustomizationForm = false;
            this.gcQuantity.OptionsFilter.AllowFilter = false;
            this.gcQuantity.Visible = true;
            this.gcQuantity.VisibleIndex = 2;
            // 
            // gcComponentAmount
            // 
            this.gcComponentAmount.AppearanceCell.Options.UseTextOptions = true;
            this.gcComponentAmount.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            this.gcComponentAmount.Caption = "Individual component amount";
            this.gcComponentAmount.ColumnEdit = this.repositoryItemTextEdit1;
            this.gcComponentAmount.FieldName = "Amount";
            this.gcComponentAmount.Name = "gcComponentAmount";
            this.gcComponentAmount.OptionsColumn.AllowGroup = DevExpress.Utils.DefaultBoolean.False;
            this.gcComponentAmount.OptionsColumn.AllowMove = false;
            this.gcComponentAmount.OptionsColumn.AllowSize = false;
            this.gcComponentAmount.OptionsColumn.AllowSort = DevExpress.Utils.DefaultBoolean.False;
            this.gcComponentAmount.OptionsColumn.ShowInCustomizationForm = false;
            this.gcComponentAmount.OptionsFilter.AllowFilter = false;
            this.gcComponentAmount.Visible = true;
            this.gcComponentAmount.VisibleIndex = 3;
            this.gcComponentAmount.Width = 98;
            // 
            // gridColumn4
            // 
            this.gridColumn4.AppearanceCell.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.gridColumn4.AppearanceCell.ForeColor = System.Drawing.SystemColors.ControlLightLight;
            this.gridColumn4.AppearanceCell.Options.UseBackColor = true;
            this.gridColumn4.AppearanceCell.Options.UseForeColor = true;
            this.gridColumn4.Name = "gridColumn4";
            this.gridColumn4.OptionsColumn.AllowFocus = false;
            this.gridColumn4.OptionsColumn.AllowGroup = DevExpress.Utils.DefaultBoolean.False;
            this.gridColumn4.OptionsColumn.AllowMove = false;
            this.gridColumn4.OptionsColumn.AllowSize = false;
            this.gridColumn4.OptionsColumn.AllowSort = DevExpress.Utils.DefaultBoolean.False;
            this.gridColumn4.OptionsColumn.ShowInCustomizationForm = false;
            this.gridColumn4.OptionsFilter.AllowFilter = false;
            this.gridColumn4.Visible = true;
            this.gridColumn4.VisibleIndex = 4;
            this.gridColumn4.Width = 20;
            // 
            // gcMixtureAmount
            // 
            this.gcMixtureAmount.AppearanceCell.Options.UseTextOptions = true;
            this.gcMixtureAmount.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            this.gcMixtureAmount.Caption = "Amount in mixture";
            this.gcMixtureAmount.FieldName = "MixtureAmount";
            this.gcMixtureAmount.Name = "gcMixtureAmount";
            this.gcMixtureAmount.Visible = true;
            this.gcMixtureAmount.VisibleIndex = 5;
            this.gcMixtureAmount.Width = 80;
            // 
            // seNumComponents
            // 
            this.seNumComponents.EditValue = new decimal(new int[] {
            2,
            0,
            0,
            0});
            this.seNumComponents.Location = new System.Drawing.Point(161, 68);
            this.seNumComponents.Name = "seNumComponents";
            this.seNumComponents.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton()});
            this.seNumComponents.Properties.MaxValue = new decimal(new int[] {
            100,
            0,
            0,
            0});
            this.seNumComponents.Properties.MinValue = new decimal(new int[] {
            2,
            0,
            0,
            0});
            this.seNumComponents.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this.seNumComponents.Size = new System.Drawing.Size(75, 20);
            this.seNumComponents.TabIndex = 5;
            this.seNumComponents.TextChanged += new System.EventHandler(this.seNumComponents_ValueChanged);
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.valueLabel);
            this.groupBox3.Controls.Add(this.normalizeList);
            this.groupBox3.Controls.Add(this.label16);
            this.groupBox3.Controls.Add(this.unitLabel);
            this.groupBox3.Controls.Add(this.valueEdit);
            this.groupBox3.Controls.Add(this.unitEdit);
            this.groupBox3.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.groupBox3.Location = new System.Drawing.Point(11, 260);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(410, 76);
            this.groupBox3.TabIndex = 7;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Normalized mixture signal";
            // 
            // valueLabel
            // 
            this.valueLabel.Enabled = false;
            this.valueLabel.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.valueLabel.Location = new System.Drawing.Point(180, 50);
            this.valueLabel.Name = "valueLabel";
            this.valueLabel.Size = new System.Drawing.Size(50, 14);
            this.valueLabel.TabIndex = 2;
            this.valueLabel.Text = "Value:";
            this.valueLabel.UseMnemonic = false;
            // 
            // normalizeList
            // 
            this.normalizeList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.normalizeList.Items.AddRange(new object[] {
            "Total sample mass",
            "Mass of component - Unnamed component 1",
            "Mass of component - Rubber",
            "Volume of component - Oil ",
            "Specified value and unit"});
            this.normalizeList.Location = new System.Drawing.Point(116, 20);
            this.normalizeList.Name = "normalizeList";
            this.normalizeList.Size = new System.Drawing.Size(282, 21);
            this.normalizeList.TabIndex = 1;
            // 
            // label16
            // 
            this.label16.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.label16.Location = new System.Drawing.Point(10, 24);
            this.label16.Name = "label16";
            this.label16.Size = new System.Drawing.Size(102, 14);
            this.label16.TabIndex = 0;
            this.label16.Text = "Normalize using:";
            // 
            // unitLabel
            // 
            this.unitLabel.Enabled = false;
            this.unitLabel.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.unitLabel.Location = new System.Drawing.Point(288, 50);
            this.unitLabel.Name = "unitLabel";
            this.unitLabel.Size = new System.Drawing.Size(42, 14);
            this.unitLabel.TabIndex = 4;
            this.unitLabel.Text = "Unit:";
            this.unitLabel.TextAlign = System.Drawing.ContentAlignment.TopRight;
            this.unitLabel.UseMnemonic = false;
            // 
            // valueEdit
            // 
            this.valueEdit.BackColor = System.Drawing.Color.Transparent;
            this.valueEdit.EditColor = System.Drawing.SystemColors.Window;
            this.valueEdit.Location = new System.Drawing.Point(236, 46);
            this.valueEdit.Name = "valueEdit";
            this.valueEdit.ParsePrefix = false;
            this.valueEdit.Size = new System.Drawing.Size(50, 20);
            this.valueEdit.TabIndex = 3;
            this.valueEdit.Value = 0;
            // 
            // unitEdit
            // 
            this.unitEdit.Location = new System.Drawing.Point(342, 46);
            this.unitEdit.Name = "unitEdit";
            this.unitEdit.Size = new System.Drawing.Size(54, 20);
            this.unitEdit.TabIndex = 5;
            // 
            // label5
            // 
            this.label5.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.label5.Location = new System.Drawing.Point(9, 72);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(122, 16);
            this.label5.TabIndex = 4;
            this.label5.Text = "Number of components";
            // 
            // combinedColumnListLabel
            // 
            this.combinedColumnListLabel.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.combinedColumnListLabel.Location = new System.Drawing.Point(9, 44);
            this.combinedColumnListLabel.Name = "combinedColumnListLabel";
            this.combinedColumnListLabel.Size = new System.Drawing.Size(150, 14);
            this.combinedColumnListLabel.TabIndex = 2;
            this.combinedColumnListLabel.Text = "Mixture measurement signal:";
            // 
            // bnRemoveMixture
            // 
            this.bnRemoveMixture.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.bnRemoveMixture.Location = new System.Drawing.Point(560, 58);
            this.bnRemoveMixture.Name = "bnRemoveMixture";
            this.bnRemoveMixture.Size = new System.Drawing.Size(98, 22);
            this.bnRemoveMixture.TabIndex = 3;
            this.bnRemoveMixture.Text = "Remove mixture";
            this.bnRemoveMixture.Click += new System.EventHandler(this.bnRemoveMixture_Click);
            // 
            // CompatibilityAnalysisForm
            // 
            this.AcceptButton = this.calculateButton;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(668, 512);
            this.Controls.Add(this.bnRemoveMixture);
            this.Controls.Add(this.bnAddMixture);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.calculateButton);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.mixturePanel);
            this.Controls.Add(this.tabControl);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CompatibilityAnalysisForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Compatibility Analysis";
            this.tabControl.ResumeLayout(false);
            this.mixturePage.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.repositoryCbComponent)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryCbComponentSignal)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryItemTextEdit1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryCbAmountUnit)).EndInit();
            this.groupBox1.ResumeLayout(false);
            this.mixturePanel.ResumeLayout(false);
            this.mixturePanel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cbMixtureSignal.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridControl)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridView)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.seNumComponents.Properties)).EndInit();
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.ResumeLayout(false);

        }
		#endregion

        private void checkBox5_CheckedChanged(object sender, EventArgs e)
        {
        }

		/// <summary>
		/// Combo item wrapping a signal. ToString gives the name known to the collection, and
		/// Signal may be null for a component without one.
		/// </summary>
		private class SignalValue
		{
            internal AnalysisSignalCollection SignalCollection;
			internal AmpouleAnalysisSignal Signal;

            internal SignalValue(AnalysisSignalCollection signalCollection, AmpouleAnalysisSignal signal)
			{
                this.SignalCollection = signalCollection;
			    this.Signal = signal;
			}

		    public override string ToString()
		    {
                return this.SignalCollection.GetSignalName(Signal);
		    }
		}

		/// <summary>
		/// Row object for the grid. Columns bind to its public properties by FieldName, and each
		/// property reads or writes slot componentIndex of the mixture's arrays.
		/// </summary>
		private class ComponentRecord
		{
            private CompatibilityMixture mixture;
            private int componentIndex;
            private CompatibilityAnalysisForm owner;

            internal ComponentRecord(CompatibilityAnalysisForm owner, CompatibilityMixture mixture, int componentIndex)
            {
                this.owner = owner;
                this.mixture = mixture;
                this.componentIndex = componentIndex;
            }

            private CompatibilityComponent Component
            {
                get
                {
                    return mixture.Components[componentIndex];
                }

                // Replaces the element in the mixture's own array, so the change survives the
                // record being rebuilt.
                set
                {
                    mixture.Components[componentIndex] = value;
                }
            }

            public object Name
            {
                get
                {
                    return this.Component.FullName;
                }
                // Typed text renames the component in place. Any other value is cast to
                // CompatibilityComponent and stored as that same object, so two mixtures can hold
                // one component instance.
                set
                {
                    if (value is string)
                    {
                        // An empty component is registered before its first edit, so it becomes
                        // selectable in other rows.
                        if (this.Component.IsEmpty)
                        {
                            owner.AddSingleComponent(this.Component);
                        }
                        this.Component.FullName = (string)value;
                    }
                    else
                    {
                        this.Component = (CompatibilityComponent)value;
                    }
                }
            }

            public SignalValue Signal
            {
                get
                {
                    // Builds a new wrapper on each read; the wrapped signal is null when the
                    // component has none.
                    return new SignalValue(owner.signalCollection, this.Component.Signal);
                }
                set
                {
                    if (this.Component.IsEmpty)
                    {
                        owner.AddSingleComponent(this.Component);
                    }
                    this.Component.Signal = value.Signal;
                }
            }

            public QuantifiedUnit AmountQuantity
            {
                get
                {
                    return this.Component.AmountUnit;
                }
                set
                {
                    this.Component.AmountUnit = value;
                }
            }

            public string Amount
            {
                get
                {
                    if (!this.Component.Amount.Valid)
                    {
                        // With no amount, the cell shows just the unit symbol.
                        return this.Component.AmountUnit.Unit.GetSymbolString(true);
                    }
                    else
                    {
                        return NumberConvert.DoubleToString(
                            this.Component.Amount.Value, "######. p", this.Component.AmountUnit.Unit)
                            + this.Component.AmountUnit.Unit.GetSymbolString(false);
                    }
                }
                // Text is parsed in the component's unit; a null or unparsable value leaves the
                // amount undefined. A non-null value first registers an empty component.
                set
                {
                    if (value != null)
                    {
                        if (Component.IsEmpty)
                        {
                            owner.AddSingleComponent(Component);
                        }
                        ExtDouble val = new ExtDouble();
                        NumberConvert.StringToDouble(value, 1, val, this.Component.AmountUnit.Unit);

                        if (!val.isUndefined())
                        {
                            this.Component.Amount = val.getDouble();
                        }
                        else
                        {
                            this.Component.Amount = DoubleEx.Undefined;
                        }
                    }
                    else
                    {
                        this.Component.Amount = DoubleEx.Undefined;
                    }
                }
            }

            /// <summary>
            /// Stored on the mixture, not the component. A component shared by two mixtures has one
            /// individual amount but a separate amount in each mixture. It is still parsed and
            /// shown in the component's unit.
            /// </summary>
            public string MixtureAmount
            {
                get
                {
                    if (!mixture.ComponentAmounts[componentIndex].Valid)
                    {
                        return this.Component.AmountUnit.Unit.GetSymbolString(true);
                    }
                    else
                    {
                        return NumberConvert.DoubleToString(
                            mixture.ComponentAmounts[componentIndex].Value, "######. p", this.Component.AmountUnit.Unit)
                            + this.Component.AmountUnit.Unit.GetSymbolString(false);
                    }
                }
                set
                {
                    // Empty text clears the amount instead of parsing.
                    if (value == null || value.Length == 0)
                    {
                        mixture.ComponentAmounts[componentIndex] = DoubleEx.Undefined;
                    }
                    else
                    {
                        ExtDouble val = new ExtDouble();
                        NumberConvert.StringToDouble(value, 1, val, this.Component.AmountUnit.Unit);

                        if (!val.isUndefined())
                        {
                            mixture.ComponentAmounts[componentIndex] = val.getDouble();
                        }
                        else
                        {
                            mixture.ComponentAmounts[componentIndex] = DoubleEx.Undefined;
                        }
                    }
                }
            }
		}

        private void cbComponent_SelectedItemChanged(object source, EventArgs e)
	    {
	        System.Console.Write("Selected item changed: ");
	        System.Console.WriteLine(((ComboBoxEdit)source).SelectedItem);
            // Closing the editor as soon as an item is picked commits the component to the row
            // without waiting for the cell to lose focus.
            this.gridControl.DefaultView.CloseEditor();
	    }

        /// <summary>
        /// Fills the spacer column with the grid background and marks it handled, so nothing else
        /// is drawn there.
        /// </summary>
        private void gridView_CustomDrawColumnHeader(object sender, ColumnHeaderCustomDrawEventArgs e)
        {
            if (e.Column == this.gridColumn4)
            {
                e.Graphics.FillRectangle(new SolidBrush(this.gridControl.BackColor), e.Bounds);
                e.Handled = true;
            }
        }

        private void gridView_CustomDrawCell(object sender, RowCellCustomDrawEventArgs e)
        {
            if (e.Column == this.gridColumn4)
            {
                e.Graphics.FillRectangle(new SolidBrush(this.gridControl.BackColor), e.Bounds);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Opens a results document if none is open yet, then asks AddMixtureForm for mixtures. The
        /// current mixtures' signals are passed in as the existing ones.
        /// </summary>
        private void bnAddMixture_Click(object sender, EventArgs e)
        {
			if (lastResultsFile == null)
			{
				lastResultsFile = (Results.ResultsDocument)BaseUIProvider.DocumentBrowser.BrowseAndOpenDocument(this, 
					new Type[]{typeof(Results.ResultsDocument)}, "ResultsBrowser");
			}
            
            if (lastResultsFile != null)
            {
                AmpouleAnalysisSignal[] existingSignals = new AmpouleAnalysisSignal[this.mixtures.Length];
                for (int i = 0; i < existingSignals.Length; i++)
                {
                    existingSignals[i] = this.mixtures[i].Signal;
                }

                AddMixtureForm addMixtureForm = new AddMixtureForm(this.signalCollection.ToArray(), existingSignals);
                try
                {
                    addMixtureForm.ResultsFile = lastResultsFile;

                    if (addMixtureForm.ShowDialog(this) == DialogResult.OK)
                    {
                        this.lastResultsFile = addMixtureForm.ResultsFile;

                        // Components and signals are registered before the mixtures, so the combos
                        // already hold them when AddMixtures refreshes the panel.
                        CompatibilityComponent[] addedComponents = addMixtureForm.GetSingleComponents();
                        this.AddSingleComponents(addedComponents);

                        AddSignals(addMixtureForm.GetSignals());

                        CompatibilityMixture[] selectedMixtures = addMixtureForm.GetSelectedMixtures();
                        this.AddMixtures(selectedMixtures);
                    }
                }
                finally
                {
                    if (addMixtureForm != null)
                    {
                        addMixtureForm.Dispose();
                    }
                }
            }
        }

        private void tabControl_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Tab index equals mixture index; with no mixtures the single placeholder tab has
            // nothing to show.
            if (mixtures.Length > 0)
            {
                CompatibilityMixture currentMixture = mixtures[this.tabControl.SelectedIndex];
                this.UpdateMixturePanel(currentMixture);
            }
        }

        private void repositoryCbComponentSignal_ButtonClick(object sender, DevExpress.XtraEditors.Controls.ButtonPressedEventArgs e)
        {
            // Only the button tagged "bnComponentSignal" opens the picker; the dropdown button
            // keeps its normal behavior.
            if (object.Equals(e.Button.Tag, "bnComponentSignal"))
            {
                DevExpress.XtraEditors.ComboBoxEdit cbIndividualSignal = (DevExpress.XtraEditors.ComboBoxEdit)sender;
                SelectSignal(false, cbIndividualSignal, this.gridView.FocusedRowHandle);
            }
        }

        private void cbMixtureSignal_ButtonClick(object sender, ButtonPressedEventArgs e)
        {
            // Button 0 opens the picker; button 1 is the dropdown (ActionButtonIndex).
            if (cbMixtureSignal.Properties.Buttons.IndexOf(e.Button) == 0)
            {
                SelectSignal(true, cbMixtureSignal, -1);
            }
        }

        private void calculateButton_Click(object sender, EventArgs e)
        {
            try
            {
                string errors = ValidateInput();

                // Errors keep the form open so the user can correct them.
                if (errors.Length > 0)
                {
                    using (AnalysisErrorForm errorForm = new AnalysisErrorForm())
                    {
                        errorForm.ErrorRtf = errors;
                        errorForm.ShowDialog(this);
                    }
                    return;
                }

                CompatibilityReportSettings settings = new CompatibilityReportSettings();
                settings.IncludeMixtureGraphs = this.cbIncludeMixtureGraphs.Checked;
                settings.NormalizeMixtureSignals = this.cbNormalizeMixtureSignals.Checked;
                settings.IncludeInteractionCurve = this.cbIncludeInteractionCurve.Checked;
                settings.IncludeComponentsGraph = this.cbIncludeComponentsGraph.Checked;
                settings.NormalizeComponentSignals = this.cbNormalizeComponentSignals.Checked;
                settings.IncludeInteractionGraph = this.cbIncludeInteractionGraph.Checked;
                settings.NormalizeInteractionSignals = this.cbNormalizeInteractionSignals.Checked;

                CompatibilityReportGenerator reportGenerator = new CompatibilityReportGenerator();
                GaltaVan.LabAssistant.Report.ReportDocument reportDocument = reportGenerator.GenerateReport(this.mixtures, settings);
                // Without a report the form stays open and no result is set.
                if (reportDocument == null)
                {
                    return;
                }
                BaseUIProvider.DocumentFormShower.ShowDocumentForm(
                    new ReportForm(reportDocument));

                // OK is set only after the report form has been handed to the shower.
                this.DialogResult = System.Windows.Forms.DialogResult.OK;
            }
            catch (Exception ex)
            {
                // Any exception is passed to Unexpected.exception and the form stays open.
                Unexpected.exception(ex);
            }
        }

        /// <summary>
        /// Wired to TextChanged. It resizes the current mixture to the spin value (2 to 100) and
        /// rebuilds the grid.
        /// </summary>
        private void seNumComponents_ValueChanged(object sender, EventArgs e)
        {
            if (updatingMixture)
            {
                return;
            }

            if (currentMixture != null)
            {
                int oldComponentCount = currentMixture.Components.Length;
                int newComponentCount = int.Parse(this.seNumComponents.Text);
                currentMixture.Components =
                    MemUtilities.realloc(currentMixture.Components,
                    newComponentCount);

                // Only slots from the old count upward get new empty components; the earlier slots
                // keep their entries from realloc.
                for (int i = oldComponentCount; i < newComponentCount; i++)
                {
                    currentMixture.Components[i] = new CompatibilityComponent();
                }
            
                // Keeps the first min(old, new) mixture amounts. For example, going from 3 to 2
                // keeps [0] and [1]; going from 2 to 4 leaves [2] and [3] at the DoubleEx default.
                DoubleEx[] newAmounts = new DoubleEx[newComponentCount];
                for (int i = 0; i < Math.Min(oldComponentCount, newComponentCount); i++)
                {
                    newAmounts[i] = currentMixture.ComponentAmounts[i];
                }
                currentMixture.ComponentAmounts = newAmounts;

                this.UpdateMixturePanel(currentMixture);
            }
        }

        private void bnRemoveMixture_Click(object sender, EventArgs e)
        {
            if (mixtures.Length > 0)
            {
                this.RemoveMixtureAt(this.tabControl.SelectedIndex);
            }
        }

        private void groupBox1_Enter(object sender, EventArgs e)
        {
        
        }

        /// <summary>
        /// True between OnShow and OnHide; UpdateMixturePanel starts a new normalize editor only
        /// when this is set.
        /// </summary>
        private bool shown;

        public void OnShow()
        {
            shown = true;
            if (normalizeEditor != null)
            {
                normalizeEditor.Start();
            }
        }

        public void OnHide()
        {
            if (normalizeEditor != null)
            {
                normalizeEditor.Stop();
            }
            shown = false;
        }

        /// <summary>
        /// User typing renames the current mixture and its tab live; changes made during a panel
        /// refresh are ignored.
        /// </summary>
        private void tbMixtureName_TextChanged(object sender, EventArgs e)
        {
            if (!updatingMixture)
            {
                if (currentMixture != null)
                {
                    currentMixture.Name = tbMixtureName.Text;
                    tabControl.SelectedTab.Text = tbMixtureName.Text;
                }
            }
        }
    }
}
