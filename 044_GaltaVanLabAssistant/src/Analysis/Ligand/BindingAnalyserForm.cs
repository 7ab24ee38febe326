/*
 * Drives the interactive fitting of ligand binding models to titration heat data. Each data source
 * pairs a heat/injection table with ampoule and syringe contents, and the helper shows or edits
 * either shared contents (index 0) or one source's contents (source index + 1), depending on the
 * common-settings checkbox. Calculate validates the inputs, builds a reaction model, maps every
 * unlocked constant, stoichiometry, enthalpy and concentration to a dataset path, and fits them on
 * a low-priority thread behind a modal progress dialog. When fitting finishes, the fitted values
 * are written back along those paths, error estimates and per-injection calculated heats go into
 * the results dataset, and the Done button is enabled for report generation. Model files are
 * listed from user, shared and internal folders and can be merged into, saved from or deleted from
 * the form.
 */
#region Using directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using GaltaVan.LabAssistant.Analysis.ChemModel;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Report;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Util;

using GaltaVan.DataSets;
using GaltaVan.Documents;
using GaltaVan.UI;
using GaltaVan.Util;
using GaltaVan.Util.Event;
using GaltaVan.Util.StdMath;
using GaltaVan.Util.StdMath.Optimizer;

#endregion

namespace GaltaVan.LabAssistant.Analysis.Ligand
{
	/// <summary>
	/// User interface for the ligand binding analysis program
	/// </summary>
	public class BindingAnalyserForm : System.Windows.Forms.Form, IDataSetProvider
	{
        #region Table columns

        /// <summary>
        /// Grid column indices for the source table. They match the order in which
        /// updateSourceMatrix adds columns while meh is true: ignored, injection, heat, then the
        /// "minus" separator at 3 and dilutionHeat at 4 when the dilution experiment is shown.
        /// </summary>
        const int IGNORED_COLUMN = 0;
        const int INJECTION_COLUMN = 1;
        const int ENERGY_COLUMN = 2;
        const int DILUTION_COLUMN = 4;

        #endregion

        /// <summary>
        /// Display labels for the FixVolume choices in comboBoxFixVolume. Each one carries the
        /// enum's integer value, so the combo box stores the same integer that CreateVesselModel
        /// later casts back to FixVolume.
        /// </summary>
        static readonly EnumConstant FixVolume_No = new EnumConstant((int)FixVolume.No, "No");
        static readonly EnumConstant FixVolume_Delayed = new EnumConstant((int)FixVolume.Delayed, "Delayed");
        static readonly EnumConstant FixVolume_Immediate = new EnumConstant((int)FixVolume.Immediate, "Immediate");

        static readonly EnumConstant[] fixVolumeConstants = 
        {
            FixVolume_No,
            FixVolume_Delayed,
            FixVolume_Immediate
        };

        /// <summary>
        /// Always true. It switches on the boolean "ignored" column wherever tables and grid
        /// columns are built, and the column constants above assume that this column is present.
        /// </summary>
        private static readonly bool meh = true;

		/// <summary>
		/// Root analysis data, replaced by the loaded data in the constructor. It holds
		/// useCommonSettings, dontShowComplexes, the shared "contents" (ampoule and syringe),
		/// numReactions, the "reactions" vector, the "sources" vector and temperature. Fitted
		/// values are written back into it by path strings such as "reactions[0].k".
		/// </summary>
		private DataSet analysisDataSet = new DataSet();
        /// <summary>
        /// Filled by optimizer_finished with NDF, chisq, a "parameters" vector (path, value, error)
        /// and a "sourceResults" vector of calculated tables.
        /// </summary>
        private DataSet resultsDataSet = new DataSet();
		private ReactionUIHelper helper;
		private VectorValue reactionsVector;
		private VectorValue sourceVector;
		/// <summary>
		/// Index of the source whose table the grid currently shows, or -1 when no source is shown.
		/// UpdateSelectedIndex updates it in its finally block, and buttonDeleteSource_Click
		/// adjusts it when tabs shift.
		/// </summary>
		private int selectedSourceIndex = -1;
		private TableMatrix sourceMatrix;
		/// <summary>
		/// One-column table of "-" strings shown between heat and dilution heat. It exists only
		/// while the selected source uses a dilution experiment, and Listener.sizeChanged keeps its
		/// row count equal to the grid height.
		/// </summary>
		private TableValue minusTable;
        private Listener listener;
		private bool calculationPerformed;

		private Guesser guesser;
		private RestrainedOptimizer optimizer;
		private ParameterSetter[] parameters;
        private Guesser.Input[] guessInput;
		private double[] parameterValues;
        /// <summary>
        /// Maps each ParameterSetter being fitted to the dataset path its value is written back to.
        /// startCalculation fills it, and its key enumeration order fixes the index order shared by
        /// parameters, guessInput and parameterValues.
        /// </summary>
        private IDictionary optimizedParameters;
        private BindingEvaluator evaluator;
		private Model model;
        /// <summary>
        /// These three arrays have one entry per contents set: a single entry under common
        /// settings, otherwise one per source. Sources past the end fall back to entry 0.
        /// </summary>
        private VesselModel[] vesselModels;
        private Hashtable[] initialVesselConcentrations;
        private Hashtable[] initialSyringeConcentrations;
		private LinearOptimizer linearOptimizer;
		private ThreadEx optimizerThread;
		private SimpleProgressForm optimizerForm;
		private Button buttonDeleteSource;
		private SubscriberComboBox comboBoxFixVolume;

        private LigandBindingResultsAnalyser resultsAnalyser;
        private SubscriberEdit subscriberEdit1;
        private Label label4;
        private Panel reactionPanelWrapper;

        /// <summary>
        /// Set while tabs are rebuilt programmatically, so that selecting the trailing "New
        /// source..." tab during that rebuild does not open the add-source dialog again.
        /// </summary>
        private bool isSetting = false;

        private CommandSet m_gridContextMenuCommandSet;
        private ContextUICommandListener m_contextCommandListener;
        #region Designer stuff...
        private System.Windows.Forms.Label ampouleContentsHeader;
		private System.Windows.Forms.GroupBox groupBox4;
		private System.Windows.Forms.Label startMessage;
		private System.Windows.Forms.Button getDilutionDataButton;
		private System.Windows.Forms.Button getTitrationDataButton;
		private System.Windows.Forms.Button cancelButton;
		private System.Windows.Forms.Button calculateButton;
		private System.Windows.Forms.CheckBox ampouleVolumeLocked;
		private System.Windows.Forms.Panel contentsSettingsPanel;
		private System.Windows.Forms.Panel ampoulePanel;
		private GaltaVan.UI.GridControl sourceData;
		private GaltaVan.LabAssistant.UI.SubscriberEdit constantSubtractEdit;
		private System.Windows.Forms.Label label21;
		private GaltaVan.LabAssistant.UI.SubscriberEdit defaultKEdit;
		private System.Windows.Forms.Panel reactionsPanel;
		private GaltaVan.LabAssistant.UI.SubscriberEdit defaultDeltaHEdit;
		private System.Windows.Forms.CheckBox defaultLockedKCheckbox;
		private System.Windows.Forms.Label label17;
		private GaltaVan.UI.RichTextLabel defaultKLabel;
		private System.Windows.Forms.ComboBox modelList;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.CheckBox defaultLockedDeltaHCheckbox;
		private GaltaVan.UI.RichTextLabel defaultDeltaHLabel;
		private System.Windows.Forms.GroupBox groupBox3;
		private GaltaVan.LabAssistant.UI.SubscriberEdit defaultNEdit;
		private System.Windows.Forms.GroupBox sourceDataGroup;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.Label ampouleVolumeLabel;
		private System.Windows.Forms.TabControl sourceTabs;
		private System.Windows.Forms.TabPage tabItem4;
		private System.Windows.Forms.Label syringeContentsHeader;
		private System.Windows.Forms.GroupBox contentsGroup;
		private GaltaVan.LabAssistant.UI.SubscriberEdit ampouleVolume;
		private System.Windows.Forms.Label label20;
		private System.Windows.Forms.CheckBox defaultLockedNCheckbox;
		private System.Windows.Forms.Panel contentsPanel;
		private GaltaVan.LabAssistant.Analysis.ChemModel.ReactionEdit defaultReactionEdit;
		private System.Windows.Forms.Panel syringePanel;
		private LabAssistant.UI.SubscriberCheckbox useCommonSettings;
		private System.Windows.Forms.Button saveButton;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label defaultNLabel;
        private System.Windows.Forms.Button doneButton;
		private System.ComponentModel.Container components = new System.ComponentModel.Container();
		private System.Windows.Forms.CheckBox generateReportCheckBox;
		private System.Windows.Forms.Label reportLabel;
		private System.Windows.Forms.ComboBox reportList;
		private System.Windows.Forms.Button deleteButton;
        private GaltaVan.LabAssistant.UI.SubscriberCheckbox dontShowComplexes;
        private LabAssistant.UI.SubscriberCheckbox useDilutionExperiment;
		private System.Windows.Forms.Panel constantSubtractPanel;
		private System.Windows.Forms.CheckBox checkBox1;

        #endregion  

        /// <summary>
        /// A right click on the grid opens the Paste/Clear context menu at the cursor's screen
        /// position. ContextUICommandListener handles the chosen command.
        /// </summary>
        private void sourceData_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                Point pos = sourceData.PointToScreen(e.Location);

                UICommandManager.ShowContextMenu(pos, m_gridContextMenuCommandSet,
                    m_contextCommandListener);
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
		{
			// sourceMatrix columns are removed before the designer components are disposed, so the
			// grid's bound tables are detached first.
			if( disposing )
			{
				sourceMatrix.removeAllColumns(true);
				
				if( components != null )
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Returns the analysis dataset
		/// </summary>
		public DataSet getDataSet()
		{
            // Exposed through IDataSetProvider. Report generation and model saving read this
            // dataset, which holds the fitted values after a successful calculation.
            return analysisDataSet;
        }

        /// <summary>
        /// Returns the results dataset
        /// </summary>
        public DataSet getResultsData()
        {
            return resultsDataSet;
        }

        /// <summary>
        /// The Done/Generate report button is enabled only while a finished calculation stands.
        /// optimizer_cancelled clears it again.
        /// </summary>
        private void setCalculationPerformed(bool val)
        {
            calculationPerformed = val;
            doneButton.Enabled = val;
        }

		#region Constuctor
        /// <summary>
        /// The order of construction matters. The designer controls must exist before their
        /// positions are measured for the helper. The helper must hold the contents data before
        /// buildSources adds per-source contents after it. The model list must be built before a
        /// default model can be selected. When bindingResults is null, a fresh analysis dataset is
        /// created with common settings on and an undefined temperature.
        /// </summary>
        public BindingAnalyserForm(LigandBindingResultsAnalyser resultsAnalyser, BindingAnalysisData bindingResults)
            : base()
		{
            InitializeComponent();
			DisplayStateTracker.TrackForm(this);

            this.resultsAnalyser = resultsAnalyser;

			listener = new Listener(this);
			sourceTabs.SelectedIndex = -1;
            try
            {
                DataSet contentsData;
                if (bindingResults != null)
                {
                    // Reopening earlier results reuses their datasets directly, so edits made here
                    // change the passed-in BindingAnalysisData.
                    analysisDataSet = bindingResults.analysisData;
                    resultsDataSet = bindingResults.resultsData;
                    contentsData = analysisDataSet.getDataSet("contents");
                    sourceVector = analysisDataSet.getVector("sources");
                    reactionsVector = analysisDataSet.getVector("reactions");
                }
                else
                {
                    // New analysis defaults: shared contents, complexes hidden, an ampoule volume
                    // in litres with no value yet, FixVolume.No, and empty reaction and source
                    // vectors.
                    analysisDataSet.setBoolean("useCommonSettings", true);
                    analysisDataSet.setBoolean("dontShowComplexes", true);

                    contentsData = analysisDataSet.addDataSet(null, "contents");
                    contentsData.addDataSet(null, "ampoule");
                    contentsData.setFloat("ampoule.volume", null, "l");
                    contentsData.setInteger("ampoule.fixVolume", 0); // 0 = No
                    contentsData.setBoolean("ampoule.lockedVolume", true);
                    contentsData.addDataSet(null, "syringe");

                    reactionsVector = new VectorValue();
                    analysisDataSet.setInteger("numReactions", 0);
                    analysisDataSet.addValue(reactionsVector, "reactions");

                    sourceVector = new VectorValue();
                    analysisDataSet.addValue(sourceVector, "sources");

                    // Indicate that the temperature is undefined. 
                    analysisDataSet.setFloat("temperature", DoubleEx.Undefined);
                }

                // Both the ampoule and the syringe concentration rows are laid out with the
                // ampoule controls' offsets, measured relative to ampoulePanel, so the two panels
                // line up the same way.
                ReactionUIHelper.ConcentrationData[] concentrationData = new ReactionUIHelper.ConcentrationData[2];
                int ampoulePanelLeft = ampoulePanel.Left;
                concentrationData[0] = new ReactionUIHelper.ConcentrationData(ampoulePanel, 0,
                    ampouleVolumeLabel.Left - ampoulePanelLeft,
                    ampouleVolume.Left - ampoulePanelLeft, ampouleVolume.getEditSize(),
                    ampouleVolumeLocked.Left - ampoulePanelLeft);
                concentrationData[1] = new ReactionUIHelper.ConcentrationData(syringePanel, 0,
                    ampouleVolumeLabel.Left - ampoulePanelLeft,
                    ampouleVolume.Left - ampoulePanelLeft, ampouleVolume.getEditSize(),
                    ampouleVolumeLocked.Left - ampoulePanelLeft);

				int contentsPanelLeft = this.contentsPanel.Left;
				// The helper builds its contents and reaction rows by copying the x positions and
				// sizes of the designer's template controls, taken relative to their panels, so
				// moving those template controls moves every generated row.
				helper = new ReactionUIHelper(
                    contentsPanel, 0,
                    new int[] { ampouleContentsHeader.Left - contentsPanelLeft, syringeContentsHeader.Left - contentsPanelLeft },
                    concentrationData,
                    reactionsPanel, 0, defaultReactionEdit.Left,
                    defaultReactionEdit.Size, defaultKEdit.getEditSize(),
                    defaultKLabel.Left, defaultKEdit.Left, defaultLockedKCheckbox.Left,
                    defaultDeltaHLabel.Left, defaultDeltaHEdit.Left, defaultLockedDeltaHCheckbox.Left,
                    defaultNLabel.Left, defaultNEdit.Left, defaultLockedNCheckbox.Left);

                // Hack to make sure that no controls are created for the scroll panel in the UI designer.
                // Remove all its controls.
                for (int i = reactionsPanel.Controls.Count - 1; i >= 0; --i)
                {
                    Control control = reactionsPanel.Controls[i];
                    reactionsPanel.Controls.Remove(control);
                    control.Dispose();
                }

				// The helper starts with no reactions. The reactions arrive when a model is merged
				// in modelList_selectedIndexChanged, including the default selection made further
				// down.
				MolecularReaction[] emptyReactions = new MolecularReaction[0];
				helper.setAllData(emptyReactions, reactionsVector, contentsData);
				helper.start();

				sourceMatrix = new GaltaVan.LabAssistant.UI.TableMatrix();
				sourceData.setMatrix(sourceMatrix);
				// Extracted edit state and synchronous events make table edits reach the backing
				// TableValue and fire listener callbacks such as sizeChanged at once.
				sourceMatrix.setExtractEditState(true);
				sourceMatrix.setUseSynchronousEvents(true);
                sourceData.VerticalVisible = ScrollBarVisible.Automatic;
				
				// Cell sizes are measured in the grid font against the primary monitor's DPI. With
				// a 2-pixel margin on each side, a text width of 60.3 px gives a column width of
				// ceil(64.3) = 65.
				int textMargin = 2;
				IntPtr hWnd = IntPtr.Zero; // Not associated with a window - will give DPI for primary monitor.
				Graphics g = Graphics.FromHwnd(hWnd);
				SizeF ySize = g.MeasureString("888", sourceData.Font);
				SizeF xySize = g.MeasureString("-8888.888M", sourceData.Font);
				g.Dispose();

				sourceData.RowHeaderWidth = (int)Math.Ceiling(ySize.Width + textMargin*2);
				sourceData.DefaultColWidth = (int)Math.Ceiling(xySize.Width + textMargin*2);
				sourceData.DefaultRowHeight = (int)Math.Ceiling(xySize.Height + textMargin * 2);

                // Column 3 is the narrow "minus" separator when meh is true, so it gets only the
                // width of the short row-header sample.
                int yColumn = meh ? 3 : 2;
				sourceMatrix.setColumnWidthAt(ySize.Width, yColumn);
				if( meh )
				{
					// The ignored column is made as wide as a default CheckBox is tall, which
					// leaves room for a check box cell.
					CheckBox dontIgnoreThis = new CheckBox();
					int dontIgnoreHeight = dontIgnoreThis.Height;
					sourceMatrix.setColumnWidthAt(dontIgnoreHeight, 0);
				}

				// The enum constants must be set on the combo box before it is bound to the
				// fixVolume value below, so the stored integer can be shown as its label.
				comboBoxFixVolume.setEnumConstants(fixVolumeConstants);

				try
				{
                    // The volume and fix-volume editors are first bound to the shared contents.
                    // UpdateSelectedIndex and useCommonSettings_checkedChanged rebind them to a
                    // source's contents when common settings are off.
                    ampouleVolume.SetDataSetValue(analysisDataSet.getValue("contents.ampoule.volume"));
					comboBoxFixVolume.SetDataSetValue(analysisDataSet.getValue("contents.ampoule.fixVolume"));
				}
				catch (DataSetException ex)
				{
					Unexpected.exception(ex);
				}

				buildSources();
				buildModelList();

                // For a new analysis, the first internal model whose file name starts with
                // "ligand1" is selected. Selecting it runs modelList_selectedIndexChanged, which
                // merges that model's reactions into the helper.
                if (bindingResults == null )
                {
                    foreach (string key in models.Keys)
                    {
                        ModelFile model = models[key];
                        if (model.isInternal)
                        {
                            string file = FileUtilities.getFileNameFromFilePath(model.fileName, true);
                            if (file.StartsWith("ligand1"))
                            {
                                modelList.SelectedItem = key;
                                break;
                            }
                        }
                    }
                }

				
				UpdateDeleteButton();

                // The grid's context menu offers Paste and a Delete command labelled "Clear". Both
                // are routed to ContextUICommandListener.
                m_contextCommandListener = new ContextUICommandListener(this);
                StaticCommandSet contextCommands = new StaticCommandSet();
                contextCommands.add(UICommand.PASTE);
                contextCommands.add(new CommandData(UICommand.DELETE, "Clear"));
                m_gridContextMenuCommandSet = contextCommands;
                this.sourceData.MouseDown +=new MouseEventHandler(sourceData_MouseDown);

			}
			catch (DataSetException ex)
			{
				Unexpected.exception(ex);
			}
		}
        #endregion

        #region Windows Form Designer generated code
        /// <summary>
        /// Designer-generated layout. The constructor reads the positions of the ampoule and
        /// default-reaction template controls to place generated rows, and the column constants
        /// assume the grid has no designer-defined columns.
        /// </summary>
        private void InitializeComponent()
        {
            this.ampouleContentsHeader = new System.Windows.Forms.Label();
            this.groupBox4 = new System.Windows.Forms.GroupBox();
            this.comboBoxFixVolume = new GaltaVan.LabAssistant.UI.SubscriberComboBox();
            this.ampouleVolumeLabel = new System.Windows.Forms.Label();
            this.ampouleVolume = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label20 = new System.Windows.Forms.Label();
            this.ampouleVolumeLocked = new System.Windows.Forms.CheckBox();
            this.ampoulePanel = new System.Windows.Forms.Panel();
            this.startMessage = new System.Windows.Forms.Label();
            this.getDilutionDataButton = new System.Windows.Forms.Button();
            this.getTitrationDataButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.calculateButton = new System.Windows.Forms.Button();
            this.contentsSettingsPanel = new System.Windows.Forms.Panel();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.syringePanel = new System.Windows.Forms.Panel();
            this.contentsGroup = new System.Windows.Forms.GroupBox();
            this.dontShowComplexes = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
            this.syringeContentsHeader = new System.Windows.Forms.Label();
            this.contentsPanel = new System.Windows.Forms.Panel();
            this.sourceData = new GaltaVan.UI.GridControl();
            this.constantSubtractEdit = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label21 = new System.Windows.Forms.Label();
            this.defaultKEdit = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.reactionsPanel = new System.Windows.Forms.Panel();
            this.defaultNLabel = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.defaultReactionEdit = new GaltaVan.LabAssistant.Analysis.ChemModel.ReactionEdit();
            this.defaultLockedNCheckbox = new System.Windows.Forms.CheckBox();
            this.defaultLockedKCheckbox = new System.Windows.Forms.CheckBox();
            this.defaultNEdit = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.defaultDeltaHLabel = new GaltaVan.UI.RichTextLabel();
            this.defaultLockedDeltaHCheckbox = new System.Windows.Forms.CheckBox();
            this.defaultKLabel = new GaltaVan.UI.RichTextLabel();
            this.defaultDeltaHEdit = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label17 = new System.Windows.Forms.Label();
            this.modelList = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.subscriberEdit1 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label4 = new System.Windows.Forms.Label();
            this.buttonDeleteSource = new System.Windows.Forms.Button();
            this.useCommonSettings = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
            this.sourceDataGroup = new System.Windows.Forms.GroupBox();
            this.constantSubtractPanel = new System.Windows.Forms.Panel();
            this.label5 = new System.Windows.Forms.Label();
            this.useDilutionExperiment = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
            this.sourceTabs = new System.Windows.Forms.TabControl();
            this.tabItem4 = new System.Windows.Forms.TabPage();
            this.saveButton = new System.Windows.Forms.Button();
            this.doneButton = new System.Windows.Forms.Button();
            this.generateReportCheckBox = new System.Windows.Forms.CheckBox();
            this.reportLabel = new System.Windows.Forms.Label();
            this.reportList = new System.Windows.Forms.ComboBox();
            this.deleteButton = new System.Windows.Forms.Button();
            this.checkBox1 = new System.Windows.Forms.CheckBox();
            this.reactionPanelWrapper = new System.Windows.Forms.Panel();
            this.groupBox4.SuspendLayout();
            this.contentsSettingsPanel.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.contentsGroup.SuspendLayout();
            this.reactionsPanel.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.sourceDataGroup.SuspendLayout();
            this.constantSubtractPanel.SuspendLayout();
            this.sourceTabs.SuspendLayout();
            this.reactionPanelWrapper.SuspendLayout();
            this.SuspendLayout();
            // 
            // ampouleContentsHeader
            // 
            this.ampouleContentsHeader.Location = new System.Drawing.Point(8, 20);
            this.ampouleContentsHeader.Name = "ampouleContentsHeader";
            this.ampouleContentsHeader.Size = new System.Drawing.Size(58, 13);
            this.ampouleContentsHeader.TabIndex = 0;
            this.ampouleContentsHeader.Text = "Ampoule";
            // 
            // groupBox4
            // 
            this.groupBox4.Controls.Add(this.comboBoxFixVolume);
            this.groupBox4.Controls.Add(this.ampouleVolumeLabel);
            this.groupBox4.Controls.Add(this.ampouleVolume);
            this.groupBox4.Controls.Add(this.label20);
            this.groupBox4.Controls.Add(this.ampouleVolumeLocked);
            this.groupBox4.Controls.Add(this.ampoulePanel);
            this.groupBox4.Location = new System.Drawing.Point(180, 2);
            this.groupBox4.Name = "groupBox4";
            this.groupBox4.Size = new System.Drawing.Size(282, 118);
            this.groupBox4.TabIndex = 1;
            this.groupBox4.TabStop = false;
            this.groupBox4.Text = "Ampoule";
            // 
            // comboBoxFixVolume
            // 
            this.comboBoxFixVolume.DataSetKey = null;
            this.comboBoxFixVolume.IntValue = -1;
            this.comboBoxFixVolume.Location = new System.Drawing.Point(108, 18);
            this.comboBoxFixVolume.Name = "comboBoxFixVolume";
            this.comboBoxFixVolume.ReadOnlyDefault = false;
            this.comboBoxFixVolume.Size = new System.Drawing.Size(84, 21);
            this.comboBoxFixVolume.TabIndex = 6;
            this.comboBoxFixVolume.Text = "No";
            this.comboBoxFixVolume.Undefined = false;
            this.comboBoxFixVolume.Value = "-1";
            this.comboBoxFixVolume.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Immediate;
            this.comboBoxFixVolume.WantReturn = false;
            // 
            // ampouleVolumeLabel
            // 
            this.ampouleVolumeLabel.Location = new System.Drawing.Point(10, 46);
            this.ampouleVolumeLabel.Name = "ampouleVolumeLabel";
            this.ampouleVolumeLabel.Size = new System.Drawing.Size(58, 14);
            this.ampouleVolumeLabel.TabIndex = 0;
            this.ampouleVolumeLabel.Text = "Volume:";
            // 
            // ampouleVolume
            // 
            this.ampouleVolume.AllowFocus = false;
            this.ampouleVolume.BackColor = System.Drawing.Color.Transparent;
            this.ampouleVolume.DataSetKey = null;
            this.ampouleVolume.DefaultPrefix = "m";
            this.ampouleVolume.EditColor = System.Drawing.SystemColors.Window;
            this.ampouleVolume.Format = "0.000##";
            this.ampouleVolume.Location = new System.Drawing.Point(108, 43);
            this.ampouleVolume.Name = "ampouleVolume";
            this.ampouleVolume.ReadOnlyDefault = false;
            this.ampouleVolume.Size = new System.Drawing.Size(56, 20);
            this.ampouleVolume.Subscribe = true;
            this.ampouleVolume.TabIndex = 1;
            this.ampouleVolume.TabStop = false;
            this.ampouleVolume.UsePrefix = true;
            this.ampouleVolume.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.OnValidate;
            // 
            // label20
            // 
            this.label20.Location = new System.Drawing.Point(10, 22);
            this.label20.Name = "label20";
            this.label20.Size = new System.Drawing.Size(78, 14);
            this.label20.TabIndex = 2;
            this.label20.Text = "Fix volume:";
            // 
            // ampouleVolumeLocked
            // 
            this.ampouleVolumeLocked.AutoSize = true;
            this.ampouleVolumeLocked.Location = new System.Drawing.Point(215, 43);
            this.ampouleVolumeLocked.Name = "ampouleVolumeLocked";
            this.ampouleVolumeLocked.Size = new System.Drawing.Size(62, 17);
            this.ampouleVolumeLocked.TabIndex = 4;
            this.ampouleVolumeLocked.Text = "Locked";
            this.ampouleVolumeLocked.Visible = false;
            // 
            // ampoulePanel
            // 
            this.ampoulePanel.Location = new System.Drawing.Point(2, 66);
            this.ampoulePanel.Name = "ampoulePanel";
            this.ampoulePanel.Size = new System.Drawing.Size(278, 50);
            this.ampoulePanel.TabIndex = 5;
            this.ampoulePanel.Text = "scrollPanel1";
            // 
            // startMessage
            // 
            this.startMessage.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Bold);
            this.startMessage.Location = new System.Drawing.Point(20, 66);
            this.startMessage.Name = "startMessage";
            this.startMessage.Size = new System.Drawing.Size(220, 42);
            this.startMessage.TabIndex = 5;
            this.startMessage.Text = "Press the \"New source...\" tab to add a source.";
            // 
            // getDilutionDataButton
            // 
            this.getDilutionDataButton.Location = new System.Drawing.Point(150, 200);
            this.getDilutionDataButton.Name = "getDilutionDataButton";
            this.getDilutionDataButton.Size = new System.Drawing.Size(108, 23);
            this.getDilutionDataButton.TabIndex = 0;
            this.getDilutionDataButton.Text = "Get dilution data...";
            this.getDilutionDataButton.Visible = false;
            this.getDilutionDataButton.Click += new System.EventHandler(this.getDilutionDataButton_click);
            // 
            // getTitrationDataButton
            // 
            this.getTitrationDataButton.Location = new System.Drawing.Point(6, 200);
            this.getTitrationDataButton.Name = "getTitrationDataButton";
            this.getTitrationDataButton.Size = new System.Drawing.Size(140, 23);
            this.getTitrationDataButton.TabIndex = 1;
            this.getTitrationDataButton.Text = "Get titration data...";
            this.getTitrationDataButton.Click += new System.EventHandler(this.getTitrationDataButton_click);
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(702, 482);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 1;
            this.cancelButton.Text = "Close";
            this.cancelButton.Click += new System.EventHandler(this.cancelButton_click);
            // 
            // calculateButton
            // 
            this.calculateButton.Location = new System.Drawing.Point(624, 482);
            this.calculateButton.Name = "calculateButton";
            this.calculateButton.Size = new System.Drawing.Size(75, 23);
            this.calculateButton.TabIndex = 0;
            this.calculateButton.Text = "Calculate";
            this.calculateButton.Click += new System.EventHandler(this.calculateButton_click);
            // 
            // contentsSettingsPanel
            // 
            this.contentsSettingsPanel.Controls.Add(this.groupBox2);
            this.contentsSettingsPanel.Controls.Add(this.groupBox4);
            this.contentsSettingsPanel.Controls.Add(this.contentsGroup);
            this.contentsSettingsPanel.Location = new System.Drawing.Point(328, 76);
            this.contentsSettingsPanel.Name = "contentsSettingsPanel";
            this.contentsSettingsPanel.Size = new System.Drawing.Size(468, 236);
            this.contentsSettingsPanel.TabIndex = 7;
            this.contentsSettingsPanel.Text = "panel1";
            this.contentsSettingsPanel.Visible = false;
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.syringePanel);
            this.groupBox2.Location = new System.Drawing.Point(180, 124);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(282, 94);
            this.groupBox2.TabIndex = 2;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Syringe";
            // 
            // syringePanel
            // 
            this.syringePanel.Location = new System.Drawing.Point(2, 18);
            this.syringePanel.Name = "syringePanel";
            this.syringePanel.Size = new System.Drawing.Size(278, 72);
            this.syringePanel.TabIndex = 0;
            this.syringePanel.Text = "scrollPanel1";
            // 
            // contentsGroup
            // 
            this.contentsGroup.Controls.Add(this.dontShowComplexes);
            this.contentsGroup.Controls.Add(this.ampouleContentsHeader);
            this.contentsGroup.Controls.Add(this.syringeContentsHeader);
            this.contentsGroup.Controls.Add(this.contentsPanel);
            this.contentsGroup.Location = new System.Drawing.Point(0, 2);
            this.contentsGroup.Name = "contentsGroup";
            this.contentsGroup.Size = new System.Drawing.Size(174, 216);
            this.contentsGroup.TabIndex = 0;
            this.contentsGroup.TabStop = false;
            this.contentsGroup.Text = "Ampoule and syringe contents";
            // 
            // dontShowComplexes
            // 
            this.dontShowComplexes.DataSetKey = "dontShowComplexes";
            this.dontShowComplexes.Location = new System.Drawing.Point(8, 196);
            this.dontShowComplexes.Name = "dontShowComplexes";
            this.dontShowComplexes.ReadOnlyDefault = false;
            this.dontShowComplexes.Size = new System.Drawing.Size(140, 16);
            this.dontShowComplexes.Subscribe = true;
            this.dontShowComplexes.TabIndex = 3;
            this.dontShowComplexes.Text = "Don't show complexes";
            this.dontShowComplexes.Undefined = false;
            this.dontShowComplexes.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Immediate;
            this.dontShowComplexes.CheckedChanged += new System.EventHandler(this.dontShowComplexes_checkedChanged);
            // 
            // syringeContentsHeader
            // 
            this.syringeContentsHeader.Location = new System.Drawing.Point(80, 20);
            this.syringeContentsHeader.Name = "syringeContentsHeader";
            this.syringeContentsHeader.Size = new System.Drawing.Size(58, 13);
            this.syringeContentsHeader.TabIndex = 1;
            this.syringeContentsHeader.Text = "Syringe";
            // 
            // contentsPanel
            // 
            this.contentsPanel.Location = new System.Drawing.Point(2, 38);
            this.contentsPanel.Name = "contentsPanel";
            this.contentsPanel.Size = new System.Drawing.Size(154, 154);
            this.contentsPanel.TabIndex = 2;
            this.contentsPanel.Text = "scrollPanel1";
            // 
            // sourceData
            // 
            this.sourceData.BorderStyle = GaltaVan.UI.ControlBorderStyle.FixedSingle;
            this.sourceData.DefaultColWidth = 40;
            this.sourceData.DefaultRowHeight = 16;
            this.sourceData.Location = new System.Drawing.Point(6, 34);
            this.sourceData.Name = "sourceData";
            this.sourceData.RowHeaderWidth = 18;
            this.sourceData.Size = new System.Drawing.Size(300, 162);
            this.sourceData.TabIndex = 2;
            // 
            // constantSubtractEdit
            // 
            this.constantSubtractEdit.AllowFocus = false;
            this.constantSubtractEdit.BackColor = System.Drawing.Color.Transparent;
            this.constantSubtractEdit.DataSetKey = null;
            this.constantSubtractEdit.EditColor = System.Drawing.SystemColors.Window;
            this.constantSubtractEdit.Format = "0.000##";
            this.constantSubtractEdit.Location = new System.Drawing.Point(22, 4);
            this.constantSubtractEdit.Name = "constantSubtractEdit";
            this.constantSubtractEdit.ReadOnlyDefault = false;
            this.constantSubtractEdit.Size = new System.Drawing.Size(38, 20);
            this.constantSubtractEdit.Subscribe = true;
            this.constantSubtractEdit.TabIndex = 1;
            this.constantSubtractEdit.TabStop = false;
            this.constantSubtractEdit.UsePrefix = true;
            this.constantSubtractEdit.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.OnValidate;
            // 
            // label21
            // 
            this.label21.AutoSize = true;
            this.label21.Location = new System.Drawing.Point(704, 340);
            this.label21.Name = "label21";
            this.label21.Size = new System.Drawing.Size(43, 13);
            this.label21.TabIndex = 4;
            this.label21.Text = "Locked";
            // 
            // defaultKEdit
            // 
            this.defaultKEdit.AllowFocus = false;
            this.defaultKEdit.BackColor = System.Drawing.Color.Transparent;
            this.defaultKEdit.DataSetKey = null;
            this.defaultKEdit.EditColor = System.Drawing.SystemColors.Window;
            this.defaultKEdit.Format = "#######e";
            this.defaultKEdit.Location = new System.Drawing.Point(260, 6);
            this.defaultKEdit.Name = "defaultKEdit";
            this.defaultKEdit.ParsePrefix = false;
            this.defaultKEdit.ReadOnlyDefault = false;
            this.defaultKEdit.Size = new System.Drawing.Size(72, 20);
            this.defaultKEdit.TabIndex = 1;
            this.defaultKEdit.TabStop = false;
            this.defaultKEdit.WantedUnit = "1/M";
            // 
            // reactionsPanel
            // 
            this.reactionsPanel.Controls.Add(this.defaultNLabel);
            this.reactionsPanel.Controls.Add(this.label3);
            this.reactionsPanel.Controls.Add(this.label2);
            this.reactionsPanel.Controls.Add(this.defaultReactionEdit);
            this.reactionsPanel.Controls.Add(this.defaultLockedNCheckbox);
            this.reactionsPanel.Controls.Add(this.defaultLockedKCheckbox);
            this.reactionsPanel.Controls.Add(this.defaultNEdit);
            this.reactionsPanel.Controls.Add(this.defaultDeltaHLabel);
            this.reactionsPanel.Controls.Add(this.defaultLockedDeltaHCheckbox);
            this.reactionsPanel.Controls.Add(this.defaultKLabel);
            this.reactionsPanel.Controls.Add(this.defaultDeltaHEdit);
            this.reactionsPanel.Controls.Add(this.defaultKEdit);
            this.reactionsPanel.Location = new System.Drawing.Point(0, 0);
            this.reactionsPanel.Name = "reactionsPanel";
            this.reactionsPanel.Size = new System.Drawing.Size(775, 52);
            this.reactionsPanel.TabIndex = 6;
            this.reactionsPanel.Text = "scrollPanel1";
            // 
            // defaultNLabel
            // 
            this.defaultNLabel.Location = new System.Drawing.Point(598, 9);
            this.defaultNLabel.Name = "defaultNLabel";
            this.defaultNLabel.Size = new System.Drawing.Size(10, 14);
            this.defaultNLabel.TabIndex = 11;
            this.defaultNLabel.Text = "n";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(532, 9);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(33, 13);
            this.label3.TabIndex = 9;
            this.label3.Text = "J/mol";
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(336, 9);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(34, 15);
            this.label2.TabIndex = 10;
            this.label2.Text = "1/M3";
            // 
            // defaultReactionEdit
            // 
            this.defaultReactionEdit.Font = new System.Drawing.Font("Arial", 10F);
            this.defaultReactionEdit.Location = new System.Drawing.Point(14, 6);
            this.defaultReactionEdit.Name = "defaultReactionEdit";
            this.defaultReactionEdit.Size = new System.Drawing.Size(208, 23);
            this.defaultReactionEdit.TabIndex = 8;
            this.defaultReactionEdit.Text = "reactionEdit1";
            // 
            // defaultLockedNCheckbox
            // 
            this.defaultLockedNCheckbox.Location = new System.Drawing.Point(714, 6);
            this.defaultLockedNCheckbox.Name = "defaultLockedNCheckbox";
            this.defaultLockedNCheckbox.Size = new System.Drawing.Size(26, 18);
            this.defaultLockedNCheckbox.TabIndex = 7;
            // 
            // defaultLockedKCheckbox
            // 
            this.defaultLockedKCheckbox.Location = new System.Drawing.Point(374, 6);
            this.defaultLockedKCheckbox.Name = "defaultLockedKCheckbox";
            this.defaultLockedKCheckbox.Size = new System.Drawing.Size(14, 18);
            this.defaultLockedKCheckbox.TabIndex = 6;
            // 
            // defaultNEdit
            // 
            this.defaultNEdit.AllowFocus = false;
            this.defaultNEdit.BackColor = System.Drawing.Color.Transparent;
            this.defaultNEdit.DataSetKey = null;
            this.defaultNEdit.EditColor = System.Drawing.SystemColors.Window;
            this.defaultNEdit.Format = "00000e";
            this.defaultNEdit.Location = new System.Drawing.Point(630, 6);
            this.defaultNEdit.Name = "defaultNEdit";
            this.defaultNEdit.ParsePrefix = false;
            this.defaultNEdit.ReadOnlyDefault = false;
            this.defaultNEdit.Size = new System.Drawing.Size(72, 20);
            this.defaultNEdit.TabIndex = 5;
            this.defaultNEdit.TabStop = false;
            // 
            // defaultDeltaHLabel
            // 
            this.defaultDeltaHLabel.Font = new System.Drawing.Font("Arial", 10F);
            this.defaultDeltaHLabel.Location = new System.Drawing.Point(418, 6);
            this.defaultDeltaHLabel.Name = "defaultDeltaHLabel";
            this.defaultDeltaHLabel.RTF = "{\\f1 D}H{\\sub 88}";
            this.defaultDeltaHLabel.Size = new System.Drawing.Size(28, 22);
            this.defaultDeltaHLabel.TabIndex = 0;
            // 
            // defaultLockedDeltaHCheckbox
            // 
            this.defaultLockedDeltaHCheckbox.Location = new System.Drawing.Point(572, 6);
            this.defaultLockedDeltaHCheckbox.Name = "defaultLockedDeltaHCheckbox";
            this.defaultLockedDeltaHCheckbox.Size = new System.Drawing.Size(14, 18);
            this.defaultLockedDeltaHCheckbox.TabIndex = 4;
            // 
            // defaultKLabel
            // 
            this.defaultKLabel.Font = new System.Drawing.Font("Arial", 10F);
            this.defaultKLabel.Location = new System.Drawing.Point(236, 6);
            this.defaultKLabel.Name = "defaultKLabel";
            this.defaultKLabel.RTF = "k{\\sub 88}";
            this.defaultKLabel.Size = new System.Drawing.Size(20, 22);
            this.defaultKLabel.TabIndex = 3;
            // 
            // defaultDeltaHEdit
            // 
            this.defaultDeltaHEdit.AllowFocus = false;
            this.defaultDeltaHEdit.BackColor = System.Drawing.Color.Transparent;
            this.defaultDeltaHEdit.DataSetKey = null;
            this.defaultDeltaHEdit.EditColor = System.Drawing.SystemColors.Window;
            this.defaultDeltaHEdit.Format = "#######e";
            this.defaultDeltaHEdit.Location = new System.Drawing.Point(456, 6);
            this.defaultDeltaHEdit.Name = "defaultDeltaHEdit";
            this.defaultDeltaHEdit.ParsePrefix = false;
            this.defaultDeltaHEdit.ReadOnlyDefault = false;
            this.defaultDeltaHEdit.Size = new System.Drawing.Size(72, 20);
            this.defaultDeltaHEdit.TabIndex = 2;
            this.defaultDeltaHEdit.TabStop = false;
            this.defaultDeltaHEdit.WantedUnit = "J/mol";
            // 
            // label17
            // 
            this.label17.Location = new System.Drawing.Point(560, 340);
            this.label17.Name = "label17";
            this.label17.Size = new System.Drawing.Size(44, 16);
            this.label17.TabIndex = 3;
            this.label17.Text = "Locked";
            // 
            // modelList
            // 
            this.modelList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.modelList.Items.AddRange(new object[] {
                "Ligand binding (M+L->ML, ligand _in syringe)",
                "Ligand binding 1",
                "Ligand binding 2",
                "Some other binding ",
                "Etc. etc."});
            this.modelList.Location = new System.Drawing.Point(92, 8);
            this.modelList.Name = "modelList";
            this.modelList.Size = new System.Drawing.Size(546, 21);
            this.modelList.TabIndex = 3;
            this.modelList.SelectedIndexChanged += new System.EventHandler(this.modelList_selectedIndexChanged);
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(366, 340);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(44, 16);
            this.label1.TabIndex = 2;
            this.label1.Text = "Locked";
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.reactionPanelWrapper);
            this.groupBox3.Controls.Add(this.subscriberEdit1);
            this.groupBox3.Controls.Add(this.label4);
            this.groupBox3.Controls.Add(this.buttonDeleteSource);
            this.groupBox3.Controls.Add(this.useCommonSettings);
            this.groupBox3.Controls.Add(this.contentsSettingsPanel);
            this.groupBox3.Controls.Add(this.sourceDataGroup);
            this.groupBox3.Controls.Add(this.label21);
            this.groupBox3.Controls.Add(this.label17);
            this.groupBox3.Controls.Add(this.label1);
            this.groupBox3.Controls.Add(this.sourceTabs);
            this.groupBox3.Controls.Add(this.startMessage);
            this.groupBox3.Location = new System.Drawing.Point(2, 10);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(808, 466);
            this.groupBox3.TabIndex = 2;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Binding model";
            // 
            // subscriberEdit1
            // 
            this.subscriberEdit1.AllowFocus = false;
            this.subscriberEdit1.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEdit1.DataSetKey = "temperature";
            this.subscriberEdit1.EditColor = System.Drawing.SystemColors.Window;
            this.subscriberEdit1.Format = "0.##";
            this.subscriberEdit1.Location = new System.Drawing.Point(86, 331);
            this.subscriberEdit1.Name = "subscriberEdit1";
            this.subscriberEdit1.ReadOnlyDefault = false;
            this.subscriberEdit1.Size = new System.Drawing.Size(56, 20);
            this.subscriberEdit1.Subscribe = true;
            this.subscriberEdit1.TabIndex = 11;
            this.subscriberEdit1.TabStop = false;
            this.subscriberEdit1.UsePrefix = true;
            this.subscriberEdit1.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.OnValidate;
            this.subscriberEdit1.WantedUnit = "°C";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(10, 334);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(70, 13);
            this.label4.TabIndex = 10;
            this.label4.Text = "Temperature:";
            // 
            // buttonDeleteSource
            // 
            this.buttonDeleteSource.Location = new System.Drawing.Point(10, 52);
            this.buttonDeleteSource.Name = "buttonDeleteSource";
            this.buttonDeleteSource.Size = new System.Drawing.Size(86, 23);
            this.buttonDeleteSource.TabIndex = 9;
            this.buttonDeleteSource.Text = "Delete source";
            this.buttonDeleteSource.Click += new System.EventHandler(this.buttonDeleteSource_Click);
            // 
            // useCommonSettings
            // 
            this.useCommonSettings.DataSetKey = "useCommonSettings";
            this.useCommonSettings.Location = new System.Drawing.Point(332, 50);
            this.useCommonSettings.Name = "useCommonSettings";
            this.useCommonSettings.ReadOnlyDefault = false;
            this.useCommonSettings.Size = new System.Drawing.Size(222, 23);
            this.useCommonSettings.TabIndex = 8;
            this.useCommonSettings.Text = "Use common settings for all sources";
            this.useCommonSettings.ThreeState = true;
            this.useCommonSettings.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Immediate;
            this.useCommonSettings.CheckStateChanged += new System.EventHandler(this.useCommonSettings_checkedChanged);
            // 
            // sourceDataGroup
            // 
            this.sourceDataGroup.Controls.Add(this.constantSubtractPanel);
            this.sourceDataGroup.Controls.Add(this.useDilutionExperiment);
            this.sourceDataGroup.Controls.Add(this.getDilutionDataButton);
            this.sourceDataGroup.Controls.Add(this.getTitrationDataButton);
            this.sourceDataGroup.Controls.Add(this.sourceData);
            this.sourceDataGroup.Location = new System.Drawing.Point(10, 78);
            this.sourceDataGroup.Name = "sourceDataGroup";
            this.sourceDataGroup.Size = new System.Drawing.Size(316, 228);
            this.sourceDataGroup.TabIndex = 1;
            this.sourceDataGroup.TabStop = false;
            this.sourceDataGroup.Visible = false;
            // 
            // constantSubtractPanel
            // 
            this.constantSubtractPanel.Controls.Add(this.constantSubtractEdit);
            this.constantSubtractPanel.Controls.Add(this.label5);
            this.constantSubtractPanel.Location = new System.Drawing.Point(222, 104);
            this.constantSubtractPanel.Name = "constantSubtractPanel";
            this.constantSubtractPanel.Size = new System.Drawing.Size(84, 30);
            this.constantSubtractPanel.TabIndex = 4;
            this.constantSubtractPanel.Text = "panel1";
            // 
            // label5
            // 
            this.label5.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold);
            this.label5.Location = new System.Drawing.Point(8, 0);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(8, 20);
            this.label5.TabIndex = 0;
            this.label5.Text = "-";
            // 
            // useDilutionExperiment
            // 
            this.useDilutionExperiment.DataSetKey = null;
            this.useDilutionExperiment.Location = new System.Drawing.Point(6, 10);
            this.useDilutionExperiment.Name = "useDilutionExperiment";
            this.useDilutionExperiment.ReadOnlyDefault = false;
            this.useDilutionExperiment.Size = new System.Drawing.Size(158, 23);
            this.useDilutionExperiment.Subscribe = true;
            this.useDilutionExperiment.TabIndex = 3;
            this.useDilutionExperiment.Text = "Use dilution experiment";
            this.useDilutionExperiment.Undefined = false;
            this.useDilutionExperiment.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Immediate;
            this.useDilutionExperiment.CheckStateChanged += new System.EventHandler(this.useDilutionExperiment_checkStateChanged);
            // 
            // sourceTabs
            // 
            this.sourceTabs.Controls.Add(this.tabItem4);
            this.sourceTabs.Location = new System.Drawing.Point(4, 20);
            this.sourceTabs.Name = "sourceTabs";
            this.sourceTabs.SelectedIndex = 0;
            this.sourceTabs.Size = new System.Drawing.Size(804, 306);
            this.sourceTabs.TabIndex = 0;
            this.sourceTabs.Text = "tabStrip1";
            this.sourceTabs.SelectedIndexChanged += new System.EventHandler(this.sourceTabs_selectedIndexChanged);
            // 
            // tabItem4
            // 
            this.tabItem4.Location = new System.Drawing.Point(4, 22);
            this.tabItem4.Name = "tabItem4";
            this.tabItem4.Size = new System.Drawing.Size(796, 280);
            this.tabItem4.TabIndex = 0;
            this.tabItem4.Text = "New source...";
            // 
            // saveButton
            // 
            this.saveButton.Location = new System.Drawing.Point(642, 8);
            this.saveButton.Name = "saveButton";
            this.saveButton.Size = new System.Drawing.Size(52, 21);
            this.saveButton.TabIndex = 4;
            this.saveButton.Text = "Save...";
            this.saveButton.Click += new System.EventHandler(this.saveButton_click);
            // 
            // doneButton
            // 
            this.doneButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.doneButton.Enabled = false;
            this.doneButton.Location = new System.Drawing.Point(512, 482);
            this.doneButton.Name = "doneButton";
            this.doneButton.Size = new System.Drawing.Size(108, 23);
            this.doneButton.TabIndex = 5;
            this.doneButton.Text = "Generate report";
            this.doneButton.Click += new System.EventHandler(this.doneButton_click);
            // 
            // generateReportCheckBox
            // 
            this.generateReportCheckBox.Checked = true;
            this.generateReportCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
            this.generateReportCheckBox.Location = new System.Drawing.Point(8, 526);
            this.generateReportCheckBox.Name = "generateReportCheckBox";
            this.generateReportCheckBox.Size = new System.Drawing.Size(156, 23);
            this.generateReportCheckBox.TabIndex = 6;
            this.generateReportCheckBox.Text = "Generate report when done";
            // 
            // reportLabel
            // 
            this.reportLabel.Enabled = false;
            this.reportLabel.Location = new System.Drawing.Point(6, 488);
            this.reportLabel.Name = "reportLabel";
            this.reportLabel.Size = new System.Drawing.Size(90, 14);
            this.reportLabel.TabIndex = 7;
            this.reportLabel.Text = "Report template";
            // 
            // reportList
            // 
            this.reportList.Enabled = false;
            this.reportList.Items.AddRange(new object[] {
                "Simple binding analysis report",
                "Extensive binding analysis report"});
            this.reportList.Location = new System.Drawing.Point(88, 484);
            this.reportList.Name = "reportList";
            this.reportList.Size = new System.Drawing.Size(212, 21);
            this.reportList.TabIndex = 8;
            this.reportList.Text = "Simple binding analysis report";
            // 
            // deleteButton
            // 
            this.deleteButton.Location = new System.Drawing.Point(696, 8);
            this.deleteButton.Name = "deleteButton";
            this.deleteButton.Size = new System.Drawing.Size(52, 21);
            this.deleteButton.TabIndex = 9;
            this.deleteButton.Text = "Delete";
            this.deleteButton.Click += new System.EventHandler(this.deleteButton_click);
            // 
            // checkBox1
            // 
            this.checkBox1.Enabled = false;
            this.checkBox1.Location = new System.Drawing.Point(308, 484);
            this.checkBox1.Name = "checkBox1";
            this.checkBox1.Size = new System.Drawing.Size(146, 20);
            this.checkBox1.TabIndex = 10;
            this.checkBox1.Text = "Overwrite current report";
            this.checkBox1.Click += new System.EventHandler(this.checkBox1_click);
            // 
            // reactionPanelWrapper
            // 
            this.reactionPanelWrapper.AutoScroll = true;
            this.reactionPanelWrapper.Controls.Add(this.reactionsPanel);
            this.reactionPanelWrapper.Location = new System.Drawing.Point(0, 356);
            this.reactionPanelWrapper.Name = "reactionPanelWrapper";
            this.reactionPanelWrapper.Size = new System.Drawing.Size(808, 100);
            this.reactionPanelWrapper.TabIndex = 11;
            // 
            // BindingAnalyserForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(814, 514);
            this.Controls.Add(this.checkBox1);
            this.Controls.Add(this.deleteButton);
            this.Controls.Add(this.reportList);
            this.Controls.Add(this.reportLabel);
            this.Controls.Add(this.generateReportCheckBox);
            this.Controls.Add(this.doneButton);
            this.Controls.Add(this.saveButton);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.calculateButton);
            this.Controls.Add(this.modelList);
            this.Controls.Add(this.groupBox3);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "BindingAnalyserForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Binding Analysis";
            this.Click += new System.EventHandler(this.BindingAnalyserForm_click);
            this.groupBox4.ResumeLayout(false);
            this.groupBox4.PerformLayout();
            this.contentsSettingsPanel.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            this.contentsGroup.ResumeLayout(false);
            this.reactionsPanel.ResumeLayout(false);
            this.reactionsPanel.PerformLayout();
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.sourceDataGroup.ResumeLayout(false);
            this.constantSubtractPanel.ResumeLayout(false);
            this.sourceTabs.ResumeLayout(false);
            this.reactionPanelWrapper.ResumeLayout(false);
            this.ResumeLayout(false);
        }
        #endregion

        #region Sources
        /// <summary>
        /// A tab count of 1 or less means only the "New source..." tab exists. In that case the
        /// start message is shown, and the contents panel appears only if common settings are on.
        /// With common settings the tab strip stops 2 px left of the contents panel. Otherwise it
        /// is widened to reach past the panel, so the panel sits inside the tab area.
        /// </summary>
        private void updateVisible()
		{
			if( sourceTabs.TabCount <= 1 )
			{
				startMessage.Visible = true;
				sourceDataGroup.Visible = false;
				contentsSettingsPanel.Visible = useCommonSettings.Checked;
			}
			else
			{
				startMessage.Visible = false;
				sourceDataGroup.Visible = true;
				contentsSettingsPanel.Visible = true;
			}
			if( useCommonSettings.Checked )
				sourceTabs.Width = contentsSettingsPanel.Left - sourceTabs.Left - 2;
			else
				sourceTabs.Width = contentsSettingsPanel.Left + contentsSettingsPanel.Width + 2;
		}


        /// <summary>
        /// Returns the only molecule the helper marks as shown in the given contents, or null when
        /// none or more than one is shown. The second shown molecule returns null immediately.
        /// </summary>
        private Molecule GetSingleMolecule(DataSet dataSet)
        {
            Molecule[] molecules = helper.extractMolecules();
            Molecule singleMolecule = null;
            for (int i = 0; i < molecules.Length; i++)
            {
                bool isShown = helper.isShown(dataSet, molecules[i]);
				if (isShown)
				{
					if (singleMolecule == null)
						singleMolecule = molecules[i];
					else
						return null;
				}
            }
            return singleMolecule;
        }

        /// <summary>
        /// Gives the concentration value that an imported experiment concentration can be written
        /// into. This works only when exactly one molecule is shown for that vessel, and otherwise
        /// returns null, so no value is set.
        /// </summary>
        private FloatValue getSingleConcentration(DataSet contentsDataSet)
        {
            Molecule singleMolecule = GetSingleMolecule(contentsDataSet);
            if (singleMolecule != null)
            {
                FloatValue concentration = helper.getMoleculeConcentrationValue(contentsDataSet, singleMolecule);
                return concentration;
            }
            else
                return null;
        }

        /// <summary>
        /// A reactant's concentration counts only if the key exists, its value carries an info
        /// dataset with an "active" flag set to true, and the value itself is valid. Any missing
        /// piece gives null rather than an exception.
        /// </summary>
        private Concentration GetReactantConcentration(DataSet reactant, string concKey)
        {
            if (!reactant.exists(concKey))
                return null;

            FloatValue value = (FloatValue) reactant.getValue(concKey);
            DataSet concInfo = value.getInfo();
            if ( concInfo == null)
                return null;
            
            bool active = concInfo.exists("active");
            if (!active)
                return null;
            
            bool isActive = concInfo.getRawBoolean("active");
            if (!isActive)
                return null;
            
            DoubleEx concentration = value.Get();
            if (!concentration.Valid) 
                return null;

            string unitString = value.Unit;
            Unit unit = Unit.Create(unitString);

            return new Concentration(concentration.Value, unit);
        }

        /// <summary>
        /// Only molar concentration ("concMolarity") is read from experiment reactant data.
        /// </summary>
        private Concentration GetReactantConcentration(DataSet reactant)
        {
            Concentration moleConcentration = GetReactantConcentration(reactant, "concMolarity");
            if (moleConcentration != null)
                return moleConcentration;
            return null;
        }

        /// <summary>
        /// Picks one reactant from the experiment's vessel data. A lone reactant is used directly.
        /// Otherwise a reactant whose name matches the single shown molecule wins. Failing that,
        /// the one reactant with an active valid concentration is used. When two or more reactants
        /// have concentrations and none matches by name, the result is null. For example, reactants
        /// [A (no concentration), B (1 mM)] with no name match give B.
        /// </summary>
        private Concentration GetSingleExpInfoConcentration(DataSet ampouleInfo, DataSet contentsDataSet)
        {
            try
            {
                if (!ampouleInfo.exists("reactants"))
                    return null;

                VectorValue expInfoReactants = ampouleInfo.getVector("reactants");
                int reactantIndex = -1;

                if (expInfoReactants.Count == 1)
                {
                    reactantIndex = 0;
                }
                else
                {
                    Molecule ampouleMolecule = GetSingleMolecule(contentsDataSet);
                    string reactantString = null;
                    if (ampouleMolecule != null)
                    {
                        reactantString = ReactionText.createMoleculeText(ampouleMolecule, true);
                    }
                    
                    bool moreThanOne = false;
                    int candidateIndex = -1;
                    // The loop stops at the first name match. Reactants before that match have
                    // already been counted as candidates, but reactantIndex then takes priority
                    // over the candidate.
                    for (int i = 0; i < expInfoReactants.Count; i++)
                    {
                        DataSet reactant = (DataSet)expInfoReactants[i];

                        string name = reactant.getString("name");
                        if (reactantString != null && string.Equals(name,reactantString))
                        {
                            reactantIndex = i;
                            break;
                        }

                        Concentration concentration = GetReactantConcentration(reactant);
                        if (concentration != null)
                        {
                            if (candidateIndex >= 0)
                                moreThanOne = true;
                            candidateIndex = i;
                        }
                    }
                    if (reactantIndex < 0 && !moreThanOne)
                    {
                        reactantIndex = candidateIndex;
                    }
                }

                if (reactantIndex < 0)
                    return null;
                
                DataSet expInfoReactant = (DataSet)expInfoReactants[reactantIndex];
                Concentration values = GetReactantConcentration(expInfoReactant);
                
                return values;
            }
            catch (DataSetException)
            {
                return null;
            }
        }

        /// <summary>
        /// The fix-volume mode for a newly imported source. Under common settings it is the shared
        /// value. Otherwise the first source that holds a value wins. FixVolume.No is the fallback.
        /// </summary>
        private FixVolume GetPreferredFixVolume()
        {
            bool useCommonSettings = this.useCommonSettings.Checked;
            if (useCommonSettings)
            {
                DataSet analysisData = analysisDataSet.getDataSet("contents");
                CInteger commonValue = analysisData.getInteger("ampoule.fixVolume");
                if (commonValue != null)
                {
                    return (FixVolume)commonValue.intValue();
                }
            }
            else
            {
                for (int sourceIndex = 0; sourceIndex < sourceVector.Count; ++sourceIndex)
                {
                    DataSet source = (DataSet)sourceVector[sourceIndex];
                    
                    CInteger sourceValue = source.getInteger("ampoule.fixVolume");
                    if (sourceValue != null)
                        return (FixVolume)sourceValue.intValue();
                }
            }
            return FixVolume.No;
        }

        /// <summary>
        /// Sets the analysis temperature only when all sources with a valid temperature agree. For
        /// example, 25 and 25 give 25, while 25 and 30 leave the current value untouched. Sources
        /// without a temperature are skipped.
        /// </summary>
        private void UpdateTemperature()
        {
            DoubleEx temperature = DoubleEx.Undefined;
            for (int sourceIndex = 0; sourceIndex < sourceVector.Count; ++sourceIndex)
            {
                DataSet source = (DataSet)sourceVector[sourceIndex];
                DoubleEx sourceTemp = DoubleEx.Undefined;
                if (source.isDefined("temperature"))
                    sourceTemp = source.GetFloat("temperature");

                if (sourceTemp.Valid)
                {
                    if (temperature.Valid)
                    {
                        if (sourceTemp.Value != temperature.Value)
                        {
                            // Multiple temperatures. Don't change anything. 
                            return;
                        }

                    }

                    temperature = sourceTemp;
                }
            }

            if (temperature.Valid)
                analysisDataSet.setFloat("temperature", temperature);
        }

        /// <summary>
        /// Copies an imported experiment's ampoule volume, bath temperature and single-reactant
        /// concentrations into the new source's contents. Per-source values are always overwritten,
        /// even with Undefined. Shared values are filled only where they are still empty or
        /// invalid, so the first import seeds the common settings and later imports do not change
        /// them.
        /// </summary>
        private void extractExpInfo(DataSet expInfo, DataSet commonContents, DataSet contents, DataSet source)
        {
            if (expInfo != null)
            {
                DoubleEx ampouleVolume = DoubleEx.Undefined;
                if (expInfo.exists("samples.ampoule.volume"))
                {
                    ampouleVolume = expInfo.GetFloat("samples.ampoule.volume");
                }
            
				// The shared volume value is cloned so the per-source copy keeps its unit and
				// metadata but holds its own number.
				FloatValue contentsVolume = (FloatValue)commonContents.getValue("ampoule.volume").Clone();
                contentsVolume.Set(ampouleVolume);
                contents.replaceValue(contentsVolume, "ampoule.volume", null);
                if (commonContents.getFloat("ampoule.volume") == null)
                    commonContents.setFloat("ampoule.volume", ampouleVolume);

                // The preferred mode is read before this source's own value is set, so it reflects
                // the shared setting or an earlier source.
                FixVolume preferredFixVolume = GetPreferredFixVolume();
                contents.setInteger("ampoule.fixVolume", (int)preferredFixVolume);

                DoubleEx temperature = DoubleEx.Undefined;
                FloatValue bathTemperature = expInfo.getValueWeak("general.bathTemperature") as FloatValue;
                if (bathTemperature != null)
                    temperature = bathTemperature.Get();
                source.setFloat("temperature", temperature);

                Concentration ampouleConcentration = null;
                if (expInfo.exists("samples.ampoule"))
                {
                    ampouleConcentration = GetSingleExpInfoConcentration(
                        expInfo.getDataSet("samples.ampoule"), 
                        contents.getDataSet("ampoule.molecules"));
                }
                DoubleEx ampouleConcValue =
                    (ampouleConcentration != null) ? new DoubleEx(ampouleConcentration.Value) : DoubleEx.Undefined;
                FloatValue contentsConcentration =
                    getSingleConcentration(contents.getDataSet("ampoule.molecules"));
                if (contentsConcentration != null)
                    contentsConcentration.Set(ampouleConcValue);

                FloatValue commonConcentration =
                    getSingleConcentration(commonContents.getDataSet("ampoule.molecules"));
                if (commonConcentration != null)
                {
                    DoubleEx concentration = commonConcentration.Get();
                    if (!concentration.Valid)
                        commonConcentration.Set(ampouleConcValue);
                }

                Concentration syringeConcentration = null;
                if (expInfo.exists("samples.syringe"))
                {
                    syringeConcentration = GetSingleExpInfoConcentration(
                        expInfo.getDataSet("samples.syringe"),
                        contents.getDataSet("syringe.molecules"));
                }

                DoubleEx syringeConcValue =
                    (syringeConcentration != null) ? new DoubleEx(syringeConcentration.Value) : DoubleEx.Undefined;
                contentsConcentration =
                    getSingleConcentration(contents.getDataSet("syringe.molecules"));
                if (contentsConcentration != null)
                    contentsConcentration.Set(syringeConcValue);

                commonConcentration =
                    getSingleConcentration(commonContents.getDataSet("syringe.molecules"));
                if (commonConcentration != null)
                {
                    DoubleEx concentration = commonConcentration.Get();
                    if (!concentration.Valid)
                        commonConcentration.Set(syringeConcValue);
                }
            }
        }
        #endregion

        /// <summary>
        /// Imports a new source through GetBindingDataForm and returns false on cancel or on a
        /// dataset error. The new source gets a table of ignored/heat/injection/dilutionHeat
        /// columns, a copy of the trimmed contents, a zero constant subtraction and no dilution
        /// experiment. Its tab is then inserted just before "New source..." and selected.
        /// </summary>
        internal bool AddNewSource()
        {
            GetBindingDataForm getBindingDataForm = new GetBindingDataForm(true);
            if (BaseUIProvider.ShowDialog(getBindingDataForm) == DialogResult.OK)
            {
                try
                {
                    TableValue table = new TableValue();
                    // The columns are created under a write lock. The imported numbers go into the
                    // table's edit state as extra cells, with the table height at 0, rather than
                    // straight into the columns.
                    using (AcquiredLock lck = table.Lock(LockType.WRITE))
                    {
                        IBoolVector ignoredColumn = null;
                        if (meh)
                            ignoredColumn = table.addBooleanColumn("ignored", "");
						IDoubleVector energyColumn = table.addDoubleColumn(
                            "heat", 
							LabAssistantResources.GetDefaultString("heat"),
							"Heat", "J");
                        table.addDoubleColumn("injection", 
							LabAssistantResources.GetDefaultString("injection"), 
							"Volume", "l");
                        table.addDoubleColumn("dilutionHeat", 
							LabAssistantResources.GetDefaultString("dilutionHeat"), 
							"Heat", 
							"J");
						TableMatrix.EditState editState = new TableMatrix.EditState();
						editState.setTableHeight(0);
						// energyLength is the longer of the two imported series. For example, 20
						// heats and 21 injections give 21 false ignored flags, so every imported
						// row starts as not ignored.
						int energyLength = 0;
						double[] energies = getBindingDataForm.getEnergies();
						if (energies != null)
						{
							editState.addColumnExtraCells("heat", energies);
							if (energies.Length > energyLength)
								energyLength = energies.Length;
						}
						double[] injections = getBindingDataForm.getInjections();
						if (injections != null)
						{
							editState.addColumnExtraCells("injection", injections);
							if (injections.Length > energyLength)
								energyLength = injections.Length;
						}
						if (meh)
							editState.addColumnExtraCells("ignored", new bool[energyLength]);

						table.createInfo().addValue(editState.getDataSet(), "editState");
                        if (meh)
                        {
                            while (ignoredColumn.Count < energyColumn.Count)
                                ignoredColumn.Add(false);
                        }
                    }
                    DataSet sourceDataSet = new DataSet();
                    AbstractFile file = getBindingDataForm.getSourceFile();
                    // The source file is stored in serialisable form. buildSources recreates it
                    // with AbstractFileConverter.CreateFile to name the tab when the analysis is
                    // reopened.
                    sourceDataSet.replaceValue(AbstractFileConverter.CreateDataSet(file), "sourceFile");

                    sourceDataSet.setFloat("constantSubtract", 0.0, "J");
                    sourceDataSet.setBoolean("useDilutionExperiment", false);
                    DataSet analysisDataSet = this.analysisDataSet.getDataSet("contents");
                    // Contents index 0 is the shared contents, so each new source starts from a
                    // trimmed copy of the common settings.
                    DataSet contentsDataSet = helper.getTrimmedContentsData(0,true);
                    sourceDataSet.addValue(contentsDataSet, "contents");
                    // Put the table, not a copy of it, into the dataset. 
                    sourceDataSet.addValue(table, "energiesAndInjections");
                    // The source must be in sourceVector before the tab is selected, because the
                    // selection handler looks up the source by tab index.
                    sourceVector.Add(sourceDataSet);

                    extractExpInfo(getBindingDataForm.getExperimentInfo(), analysisDataSet, contentsDataSet, sourceDataSet);

                    UpdateTemperature();

                    helper.addContentsData(contentsDataSet);

                    TabPage tabPage = new TabPage(file.NameWithoutExtension);

                    // Insert the new tab page before the "New source..." tab page. 
                    int newIndex = sourceTabs.TabCount - 1;
                    // The tab pages are rebuilt so "New source..." stays last. With 2 sources the
                    // pages [S0, S1, New] become [S0, S1, S2, New], and newIndex is 2.
                    TabPage[] tabPages = new TabPage[sourceTabs.TabCount + 1];
                    tabPages[sourceTabs.TabCount] = sourceTabs.TabPages[sourceTabs.TabCount - 1];
                    for (int i = 0; i < newIndex; ++i)
                    {
                        tabPages[i] = sourceTabs.TabPages[i];
                    }
                    tabPages[newIndex] = tabPage;
                    // isSetting stops the selection change caused by Clear/AddRange from starting
                    // another import. The explicit UpdateSelectedIndex call then loads the new
                    // source into the grid.
                    bool oldSetting = isSetting;
                    this.isSetting = true;
                    sourceTabs.TabPages.Clear();
                    sourceTabs.TabPages.AddRange(tabPages);
                    sourceTabs.SelectedTab = sourceTabs.TabPages[newIndex];
                    
                    UpdateSelectedIndex();
                    UpdateDeleteButton();

                    this.isSetting = oldSetting;
                    }
                catch (DataSetException ex)
                {
                    Unexpected.exception(ex);
                    return false;
                }
                updateVisible();
                return true;
            }
            return false;
        }

        #region Calculating

        /// <summary>
        /// Drops the per-run optimizer objects after a run ends. The model, evaluator and vessel
        /// data stay in place.
        /// </summary>
        private void resetOptimizerData()
        {
            optimizer = null;
            optimizerThread = null;
            optimizerForm = null;
            parameters = null;
            parameterValues = null;
            optimizedParameters = null;
        }

        /// <summary>
        /// Decides how one molecule enters a vessel's initial state. A shown and locked molecule
        /// uses its entered concentration. A shown and unlocked one becomes a new fitted parameter
        /// whose write-back path is dataSetKey + ".concentration" + name. A molecule that is not
        /// shown starts at 0.
        /// </summary>
        private void addInitialConcentrations(IDictionary initialConcentrations, IDictionary optimizedParameters,
            Molecule molecule, DataSet moleculeData, string dataSetKey, ModelBuilder builder)
		{
			Substance substance = builder.convertMolecule(molecule);
			string nameMolecule = ReactionText.createMoleculeText(molecule,false);
			if (moleculeData.getBoolean("show" + nameMolecule).booleanValue())
			{
                string concentrationKey = "concentration" + nameMolecule;
				CDouble concentration = moleculeData.getFloat(concentrationKey);
				if (moleculeData.getBoolean("locked" + nameMolecule).booleanValue())
				{
                    initialConcentrations[substance] = concentration;
				}
				else
				{
					SettableParameter concentrationParameter = new SettableParameter();
					optimizedParameters[concentrationParameter] = dataSetKey + '.' + concentrationKey;
                    initialConcentrations[substance] = concentrationParameter;
				}
			}
			else
			{
                initialConcentrations[substance] = new CDouble(0);
			}
		}

		/// <summary>
		/// Total injected volume of a source, found by summing its injection column. For example,
		/// 20 injections of 10 µl give 2e-4 l.
		/// </summary>
		private double SumInjectedVolume(int si)
		{
			DataSet source = (DataSet)sourceVector[si];
			TableValue energyTable = source.getTable("energiesAndInjections");
			IDoubleVector volumeVec = energyTable.getDoubleColumn("injection");
			double sum = 0;
			for (int i = 0; i < volumeVec.Count; i++)
				sum += volumeVec[i];
			return sum;
		}

		private double GetMaxInjectedVolume()
		{
			double maxVolume = 0;
			for (int si = 0; si < sourceVector.Count; si++)
			{
				double sum = SumInjectedVolume(si);
				if (sum >= maxVolume)
					maxVolume = sum;
			}
			return maxVolume;
		}

        /// <summary>
        /// The largest amount of the molecule available in any source, taking the larger of ampoule
        /// concentration × ampoule volume and syringe concentration × total injected volume. For
        /// example, 1e-3 M × 1.4e-3 l = 1.4e-6 mol in the ampoule against 1e-2 M × 2.8e-4 l =
        /// 2.8e-6 mol in the syringe gives 2.8e-6. Molecules that are not shown count as
        /// concentration 0.
        /// </summary>
        private double GetMoleculeMaxMole(Molecule molecule)
        {
            string nameMolecule = ReactionText.createMoleculeText(molecule,false);
            string showKey = "show" + nameMolecule;
            string concentrationKey = "concentration" + nameMolecule;
			bool useCommonSettings = this.useCommonSettings.Checked;
			double maxMole = 0;
			for (int sourceIndex = 0; sourceIndex < sourceVector.Count; ++sourceIndex)
			{
				string contents;
				if (useCommonSettings)
				{
					contents = "contents";
				}
				else
				{
					contents = "sources[" + sourceIndex + "].contents";
				}
				DataSet ampouleData = analysisDataSet.getDataSet(contents + ".ampoule");
				DataSet syringeData = analysisDataSet.getDataSet(contents + ".syringe");

				double ampouleConc = 0;
				if (ampouleData.getRawBoolean("molecules." + showKey))
					ampouleConc = ampouleData.getRawFloat("molecules." + concentrationKey);
				double ampouleVol = ampouleData.getRawFloat("volume");
				double ampouleMole = ampouleConc * ampouleVol;

				double injVolume = SumInjectedVolume(sourceIndex);
				double syringeConc = 0;

				if (syringeData.getRawBoolean("molecules." + showKey))
					syringeConc = syringeData.getRawFloat("molecules." + concentrationKey);
				double syringeMole = injVolume * syringeConc;

				double maxMoleLocal = Math.Max(ampouleMole, syringeMole);
				if (maxMoleLocal > maxMole)
					maxMole = maxMoleLocal;
			}
			return maxMole;
        }

		/// <summary>
		/// The largest such amount among the other molecules, which excludes the molecule by
		/// reference identity. GetGuess uses it to scale a concentration search range.
		/// </summary>
		double GetMaxMoleExcept(Molecule excludeMolecule)
		{
			Molecule[] molecules = helper.extractMolecules();
			double maxMole = 0;
			for (int moleculeIndex = 0; moleculeIndex < molecules.Length; ++moleculeIndex)
			{
				Molecule molecule = molecules[moleculeIndex];
				if ( ! object.ReferenceEquals(molecule,excludeMolecule) )
				{
					double m = GetMoleculeMaxMole(molecule);
					if (m > maxMole)
						maxMole = m;
				}
			}
			return maxMole;
		}

        /// <summary>
        /// Finds a molecule by its text name. An unknown name throws ArgumentException, which
        /// startCalculation does not catch.
        /// </summary>
        private Molecule GetMolecule(string nameMolecule)
        {
            Molecule[] molecules = helper.extractMolecules();
            foreach (Molecule molecule in molecules)
            {
                string candidate = ReactionText.createMoleculeText(molecule,false);
                if (nameMolecule.Equals(candidate))
                {
                    return molecule;
                }
            }
            throw new ArgumentException("Unknown molecule");
        }

		/// <summary>
		/// Chooses a log-scale search range for each fitted parameter from the last key of its
		/// path: k and deltaH get 1 to 1e8, n gets 0.5 to 5, and concentrations get a range centred
		/// on an estimate. Any other key throws.
		/// </summary>
		private Guesser.Input GetGuess(string pathOptimizedParameter)
		{
			string lastKey = ValuePathDiver.GetLastKey(pathOptimizedParameter);
            if (lastKey.Equals("k"))
            {
                return new Guesser.ExponentialRange(1, 1e8);
            }
            else if (lastKey.Equals("n"))
            {
                return new Guesser.ExponentialRange(0.5, 5);
            }
			else if (lastKey.StartsWith("concentration"))
			{
				// For a path such as "sources[2].contents.syringe.molecules.concentrationL",
				// contentsPath becomes "sources[2].contents", and the name after "concentration"
				// identifies the molecule.
				bool isSyringe = (pathOptimizedParameter.IndexOf("syringe") >= 0);
				int indexContents = pathOptimizedParameter.IndexOf("contents");
				string contentsPath = pathOptimizedParameter.Substring(0, indexContents + "contents".Length);
				double volume = analysisDataSet.getRawFloat(contentsPath + ".ampoule.volume");

				string nameMolecule = lastKey.Substring("concentration".Length);
				Molecule molecule = GetMolecule(nameMolecule);
				double maxMole = GetMaxMoleExcept(molecule);
				double maxVolume;
				
				if (isSyringe)
				{
					bool useCommonSettings = this.useCommonSettings.Checked;
					if (useCommonSettings)
					{
						maxVolume = GetMaxInjectedVolume();
					}
					else
					{
						// Under per-source settings the source index is parsed from the path:
						// "sources[2]..." gives "2]...", the bracket sits at position 1, and the
						// parsed index is 2.
						string sourceStringInPath = pathOptimizedParameter.Substring("sources[".Length);
						int posBracket = sourceStringInPath.IndexOf("]");
						string sourceIndexString = sourceStringInPath.Substring(0, posBracket);
						int sourceIndex = int.Parse(sourceIndexString);
						maxVolume = SumInjectedVolume(sourceIndex);
					}
				}
				else 
				{
					maxVolume = volume;
				}

				// The estimate is the other molecules' largest amount divided by the relevant
				// volume. For example, 1e-6 mol / 1e-3 l = 1e-3 M gives a range of 1e-6 to 1. A
				// zero, infinite or NaN estimate is replaced by 0.001.
				double estimateConcentration = maxMole / maxVolume;
				if (estimateConcentration == 0.0 || double.IsInfinity(estimateConcentration) ||
                    double.IsNaN(estimateConcentration))
					estimateConcentration = 0.001;
				return new Guesser.ExponentialRange(estimateConcentration * 0.001, estimateConcentration * 1000);
			}
            else if (lastKey.Equals("deltaH"))
            {
                return new Guesser.ExponentialRange(1, 1e8);
            }
            else
            {
                throw new NotImplementedException("Didn't think of this");
            }
		}

        /// <summary>
        /// Maps the fix-volume setting to a vessel model. No gives a LargeVesselModel. Delayed and
        /// Immediate give a FilledSystemVesselModel with first argument 0 or 1. Any other value
        /// throws ArgumentException.
        /// </summary>
        internal static VesselModel CreateVesselModel(FixVolume fixVolume, double volume)
        {
            switch (fixVolume)
            {
                case FixVolume.No:
                    return new LargeVesselModel(volume);
                    
                case FixVolume.Delayed:
                    return new FilledSystemVesselModel(0, volume);

                case FixVolume.Immediate:
                    return new FilledSystemVesselModel(1, volume);
                
                default:
                    throw new ArgumentException("Unknown vessel model");
            }
        }

        /// <summary>
        /// Subtracts row by row: a raw heat of 10 µJ with 1.5 µJ dilution heat gives 8.5 µJ. The
        /// dilution column is indexed for every raw row.
        /// </summary>
        private IDoubleVector SubtractDilutionExperiment(IDoubleVector rawHeatVec, IDoubleVector dilutionHeatVec)
        {
            ArrayDoubleVector result = new ArrayDoubleVector();
            for (int i = 0; i < rawHeatVec.Count; i++)
            {
                double explicitDilutionHeat = dilutionHeatVec[i];
                double heat = rawHeatVec[i] - explicitDilutionHeat;
                result.Add(heat);
            }
            return result;
        }

        /// <summary>
        /// Subtracts the same constant from every row. For example, heats [10, 8] µJ with 0.5 µJ
        /// give [9.5, 7.5].
        /// </summary>
        private IDoubleVector SubtractDilutionConstant(IDoubleVector rawHeatVec, double dilutionConstant)
        {
            ArrayDoubleVector result = new ArrayDoubleVector();
            for (int i = 0; i < rawHeatVec.Count; i++)
            {
                double heat = rawHeatVec[i] - dilutionConstant;
                result.Add(heat);
            }
            return result;
        }

        /// <summary>
        /// Returns new vectors, so the stored heat column is never altered. The dilution experiment
        /// is used when the source's flag is set, and otherwise the constant subtraction applies.
        /// </summary>
        private IDoubleVector GetCorrectedEnergyVec(DataSet sourceData)
        {
            TableValue energyTable = sourceData.getTable("energiesAndInjections");
            IDoubleVector rawEnergyVec = energyTable.getDoubleColumn("heat");
            IDoubleVector energyVec;

            if (sourceData.getRawBoolean("useDilutionExperiment"))
            {
                IDoubleVector dilutionHeatVec = energyTable.getDoubleColumn("dilutionHeat");
                energyVec = SubtractDilutionExperiment(rawEnergyVec, dilutionHeatVec);
            }
            else
            {
                double dilutionConstant = sourceData.getRawFloat("constantSubtract");
                energyVec = SubtractDilutionConstant(rawEnergyVec, dilutionConstant);
            }

            return energyVec;
        }

		/// <summary>
		/// Sets up the binding model and starts optimizing the reaction parameters in a background thread. 
		/// </summary>
		private bool startCalculation()
		{
			try
			{
				bool useCommonSettings = this.useCommonSettings.Checked;
				MolecularReaction[] reactions = helper.getReactions();
				ModelBuilder modelBuilder = new ModelBuilder();
                optimizedParameters = new Hashtable();
                VectorValue reactionsVector = analysisDataSet.getVector("reactions");

                // Each reaction's k, and its n when the reaction has a variable molecule count, is
                // either fixed from the locked value or registered for fitting under
                // "reactions[j].k" or "reactions[j].n". The reaction vector is indexed in the same
                // order as helper.getReactions().
                analysisDataSet.setInteger("numReactions", reactions.Length);
				for (int j = 0; j < reactions.Length; j++)
				{
					MolecularReaction reaction = reactions[j];
					ParameterSetter constant = modelBuilder.addReaction(reaction);
                    DataSet reactionDataSet = (DataSet)reactionsVector[j];
                    if (reactionDataSet.getBoolean("lockedK").booleanValue())
					{
                        constant.Set(reactionDataSet.getFloat("k").doubleValue());
					}
					else
					{
                        optimizedParameters[constant] = "reactions[" + j + "].k";
					}

					VariableCount moleculeCount = ReactionUIHelper.FindVariableMoleculeCount(reaction);
					if (moleculeCount != null)
					{
						ParameterSetter count = modelBuilder.getCountParameter(moleculeCount);
						if (reactionDataSet.getRawBoolean("lockedN"))
						{
							count.Set(reactionDataSet.getRawFloat("n"));
						}
						else
						{
							optimizedParameters[count] = "reactions[" + j + "].n";
						}
					}
				}
				model = modelBuilder.getModel();
				evaluator = new BindingEvaluator(model);

				// Under common settings one contents set and one vessel model serve every source.
				// Otherwise each source has its own.
				int countSource = (useCommonSettings) ? 1 : sourceVector.Count;
                initialVesselConcentrations = new Hashtable[countSource];
                initialSyringeConcentrations = new Hashtable[countSource];
				vesselModels = new VesselModel[countSource];

				Molecule[] molecules = helper.extractMolecules();
				for (int i = 0; i < countSource; ++i)
				{
                    initialVesselConcentrations[i] = new Hashtable();
                    initialSyringeConcentrations[i] = new Hashtable();
                    string contents;
					if (useCommonSettings)
					{
						contents = "contents";
					}
					else
					{
						contents = "sources[" + i + "].contents";
					}
					DataSet ampouleData = analysisDataSet.getDataSet(contents + ".ampoule");
					DataSet syringeData = analysisDataSet.getDataSet(contents + ".syringe");

					for (int j = 0; j < molecules.Length; ++j)
					{
						Molecule molecule = molecules[j];
                        addInitialConcentrations(initialVesselConcentrations[i], optimizedParameters,
                            molecule, ampouleData.getDataSet("molecules"),
                            contents + ".ampoule.molecules", modelBuilder);
                        addInitialConcentrations(initialSyringeConcentrations[i], optimizedParameters,
                            molecule, syringeData.getDataSet("molecules"),
                            contents + ".syringe.molecules", modelBuilder);
					}

					double ampouleVol = ampouleData.getRawFloat("volume");
					FixVolume fixVolume = (FixVolume)ampouleData.getRawInteger("fixVolume");
                    vesselModels[i] = CreateVesselModel(fixVolume, ampouleVol);
				}
				// Every source adds one titration result built from its corrected heats,
				// injections and ignored flags. A table with no ignored column counts as all rows
				// used.
				for (int i = 0; i < sourceVector.Count; ++i)
				{
					DataSet sourceData = (DataSet)sourceVector[i];
					TableValue energyTable = sourceData.getTable("energiesAndInjections");
                    IDoubleVector energyVec = GetCorrectedEnergyVec(sourceData);

					IDoubleVector injectionVec = energyTable.getDoubleColumn("injection");
					IBoolVector ignoredColumn = null;
					if (energyTable.hasColumn("ignored"))
						ignoredColumn = energyTable.getBooleanColumn("ignored");
					TitrationResult titrationResult = new TitrationResult(injectionVec.ToArray(), energyVec.ToArray(),
						(ignoredColumn != null) ? ignoredColumn.ToArray() : new bool[energyVec.Count]);
					int vesselIndex = i >= vesselModels.Length ? 0 : i;
					evaluator.addTitrationResult(titrationResult, vesselModels[vesselIndex],
                        initialVesselConcentrations[vesselIndex], initialSyringeConcentrations[vesselIndex]);
				}

				// adding parameters for deltaH
				linearOptimizer = new LinearOptimizer(evaluator.getLinearEquationSet());
				// The enthalpies are linear parameters of the LinearOptimizer. The setter at index
				// i belongs to reaction i and is either fixed from the locked value or fitted
				// under "reactions[i].deltaH".
				for (int i = 0; i < reactions.Length; i++)
				{
					ParameterSetter deltaH = linearOptimizer.getParameterSetter(i);
                    DataSet reactionDataSet = (DataSet)reactionsVector[i];
                    if (reactionDataSet.getBoolean("lockedDeltaH").booleanValue())
					{
                        deltaH.Set(reactionDataSet.getFloat("deltaH").doubleValue());
					}
					else
					{
						optimizedParameters[deltaH] = "reactions[" + i + "].deltaH";
					}
				}
				
				parameters = new ParameterSetter[optimizedParameters.Count];
				guessInput = new Guesser.Input[optimizedParameters.Count];
				parameterValues = new double[optimizedParameters.Count];

				int index = 0;
				// The three arrays are filled in the map's key order, so parameters[i],
				// guessInput[i] and parameterValues[i] refer to the same quantity, and
				// optimizer_finished depends on that alignment.
				foreach (ParameterSetter parameter in optimizedParameters.Keys)
				{
					parameters[index] = parameter;
					string optimizedParameter = (string)optimizedParameters[parameter];
					Guesser.Input guess = GetGuess(optimizedParameter);
					guessInput[index] = guess;
					++index;
				}
				guesser = new Guesser(linearOptimizer,parameters);
				optimizer = new RestrainedOptimizer(linearOptimizer,parameters);
                // Progress reports go to the form's Listener through a MainThreadListener, and
                // Listener.parameterState ignores them. The worker runs at lowest priority, and
                // the caller then shows the progress dialog tied to this thread.
                optimizer.addListener(new MainThreadListener(listener));
                optimizerThread = new ThreadEx(new System.Threading.ThreadStart(this.optimizerRun));
				optimizerThread.Priority = System.Threading.ThreadPriority.Lowest;
				optimizerThread.Start();

				return true;
			}
			catch (DataSetException ex)
			{
				Unexpected.exception(ex);
			}

			return false;
		}
		#endregion

		#region Validate calculation 
		
		/// <summary>
		/// Reports a missing concentration for a shown molecule and returns whether the molecule is
		/// fixed. Molecules that are not shown, and shown locked ones, return true. A shown
		/// unlocked molecule returns false, which the caller counts as adjustable. sourceName null
		/// selects the common-settings wording.
		/// </summary>
		private bool validateMolecule(Molecule molecule, DataSet data, string dataName, string sourceName,
            List<string> errors)
        {
			data = data.getDataSet("molecules");
			string nameMolecule = ReactionText.createMoleculeText(molecule,false);
            string showKey = "show" + nameMolecule;
            if (data.getBoolean(showKey).booleanValue())
			{
				CDouble concentration = data.getFloat("concentration" + nameMolecule);
				if (concentration == null)
				{
					string message;
					if (sourceName == null)
					{
						string format = LabAssistantResources.GetDefaultString("ba_noCommonConcentrationEntered");
						message = string.Format(format, nameMolecule, dataName);
					}
					else
					{
						string format = LabAssistantResources.GetDefaultString("ba_noSourceConcentrationEntered");
						message = string.Format(format, nameMolecule, dataName, sourceName);
					}
					errors.Add(message);
				}
				
				return data.getBoolean("locked" + nameMolecule).booleanValue();
			}
			else
			{
				return true;
			}
		}

		/// <summary>
		/// Validate the starting parameters for the calculations
		/// </summary>
		private int validateCalculation(List<string> errors)
		{
			// Counts adjustable parameters while gathering error messages. Each unlocked k, deltaH
			// or variable n, and each shown unlocked concentration per vessel and contents set,
			// adds one. A dataset exception is reported and the count so far is returned.
			int adjustableCount = 0;
			try
			{
				MolecularReaction[] reactions = helper.getReactions();
				for (int i = 0; i < reactions.Length; i++)
				{
					MolecularReaction reaction = reactions[i];
					if (reactions[i] == null)
					{
						string format = LabAssistantResources.GetDefaultString("ba_invalidReaction");
						string message = string.Format(format, helper.getReactionText(i));
						errors.Add(message);
					}
					else
					{
                        DataSet reactionDataSet = (DataSet)reactionsVector[i];
                        if (reactionDataSet.getBoolean("lockedK").booleanValue())
						{
							if (reactionDataSet.getFloat("k") == null)
							{
								string format = LabAssistantResources.GetDefaultString("ba_reactionParamNotEntered");
								string message = string.Format(format,
									"k",
									LabAssistant.Analysis.ChemModel.ReactionText.createReactionRTF(reactions[i]));
								errors.Add(message);
							}
						}
						else
						{
							++adjustableCount;
						}
						
						if (reactionDataSet.getBoolean("lockedDeltaH").booleanValue())
						{
							if (reactionDataSet.getFloat("deltaH") == null)
							{
								string format = LabAssistantResources.GetDefaultString("ba_reactionParamNotEntered");
								string message = string.Format(format,
									"{\\f1 D}H",
									LabAssistant.Analysis.ChemModel.ReactionText.createReactionRTF(reactions[i]));
								errors.Add(message);
							}
						}
						else
						{
							++adjustableCount;
						}
						
						if (ReactionUIHelper.HasVariableMoleculeCount(reaction))
						{
							if (reactionDataSet.getBoolean("lockedN").booleanValue())
							{
								if (reactionDataSet.getFloat("n") == null)
								{
									string format = LabAssistantResources.GetDefaultString("ba_reactionParamNotEntered");
									string message = string.Format(format,
										"n",
										LabAssistant.Analysis.ChemModel.ReactionText.createReactionRTF(reactions[i]));
									errors.Add(message);
								}
							}
							else
							{
								++adjustableCount;
							}
						}
					}
				}
				// Check that the necessary molecule concentrations are present
				Molecule[] molecules = helper.extractMolecules();
				bool useCommonSettings = this.useCommonSettings.Checked;
				int contentsCount = (useCommonSettings) ? 1 : sourceVector.Count;

				for (int contentsIndex = 0; contentsIndex < contentsCount; ++contentsIndex)
				{
					DataSet ampouleData;
					DataSet syringeData;
					if (useCommonSettings)
					{
                        ampouleData = analysisDataSet.getDataSet("contents.ampoule");
                        syringeData = analysisDataSet.getDataSet("contents.syringe");
					}
					else
					{
                        ampouleData = ((DataSet)sourceVector[contentsIndex]).getDataSet("contents.ampoule");
                        syringeData = ((DataSet)sourceVector[contentsIndex]).getDataSet("contents.syringe");
					}
                    // Every contents set needs an ampoule volume. Per-source messages name the
                    // tab, whose index equals the source index.
                    if (ampouleData.getFloat("volume") == null)
					{
						string message;
						if (useCommonSettings)
						{
							message = LabAssistantResources.GetDefaultString("ba_noCommonVolumeEntered");
						}
						else
						{
							string format = LabAssistantResources.GetDefaultString("ba_noSourceVolumeEntered");
							message = string.Format(format, sourceTabs.TabPages[contentsIndex].Text);
						}
						errors.Add(message);
					}

					for (int moleculeIndex = 0; moleculeIndex < molecules.Length; ++moleculeIndex)
					{
						Molecule molecule = molecules[moleculeIndex];
						
						if (!validateMolecule(molecule, ampouleData,
                            LabAssistantResources.GetDefaultString("ampoule"),
							(useCommonSettings) ? null : sourceTabs.TabPages[contentsIndex].Text, errors))
						{
							++adjustableCount;
						}
						if (!validateMolecule(molecule, syringeData,
                            LabAssistantResources.GetDefaultString("syringe"),
							(useCommonSettings) ? null : sourceTabs.TabPages[contentsIndex].Text, errors))
						{
							++adjustableCount;
						}
					}
				}

				// Check for too little data compared to the number of adjustable parameters.
                int ignoredCount = 0;
                // The row counts of all source tables are summed. With 3 rows and 5 adjustable
                // parameters, 3 + 1 < 5 adds the too-little-data error, while 4 adjustable
                // parameters would pass.
                for (int sourceIndex = 0; sourceIndex < sourceVector.Count; ++sourceIndex)
                {
                    DataSet sourceData = (DataSet) sourceVector[sourceIndex];
                    TableValue energyTable = sourceData.getTable("energiesAndInjections");
                    ignoredCount += energyTable.getHeight();
                }
                if (ignoredCount + 1 < adjustableCount)
                {
                    string message = LabAssistantResources.GetDefaultString("ba_tooLittleData");
                    errors.Add(message);
                }
			}
			catch (DataSetException ex)
			{
				Unexpected.exception(ex);
			}
			return adjustableCount;
		}

		#endregion

		#region Model List

		/// <summary>
		/// Model title to file. The first folder that provides a title keeps it.
		/// </summary>
		private Dictionary<string, ModelFile> models = new Dictionary<string, ModelFile>();

		private class ModelFile
		{
			internal string fileName;
			internal HeadedValue headedValue;
			internal bool isInternal;

			internal ModelFile(string fileName, HeadedValue headedValue, bool isInternal)
			{
				this.fileName = fileName;
				this.headedValue = headedValue;
				this.isInternal = isInternal;
			}
		}

        /// <summary>
        /// Adds every readable *.binding file in the folder, titled by its "title" header or else
        /// by its path. Unreadable files are skipped, duplicate titles keep the earlier entry, and
        /// a missing folder or any other failure leaves the list as it is.
        /// </summary>
        private void addModelFolder(string appDataFolder, bool isInternal)
        {
            try
            {
                if (!Directory.Exists(appDataFolder))
                {
                    return;
                }

                string[] modelFiles = Directory.GetFiles(appDataFolder, "*.binding");
                for (int i = 0; i < modelFiles.Length; i++)
                {
                    try
                    {
                        string fileName = modelFiles[i];
                        HeadedValue.ReadHeadedValue readHeadedValue =
                            HeadedValue.readHeadedValue(fileName, null);
                        if (readHeadedValue == null)
                        {
                            continue;
                        }

                        HeadedValue headedValue = readHeadedValue.HeadedValue;

                        string title;
                        Value titleValue = headedValue.GetHeaderValue("title");
                        if (titleValue != null)
                        {
                            title = ((StringValue)titleValue).Get();
                        }
                        else
                        {
                            title = modelFiles[i];
                        }

                        if (!models.ContainsKey(title))
                        {
                            models[title] = new ModelFile(fileName, headedValue, isInternal);
                        }
                    }
                    catch (IOException)
                    {
                    }
                    catch (DataSetException)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void buildModelList()
        {
            models.Clear();
            modelList.Items.Clear();

            // Folders are scanned in the order user, shared, then internal, so a user or shared
            // model shadows an internal model with the same title. Only the internal folder marks
            // its models as internal.
            addModelFolder(LabAssistantSettings.ApplicationDataFolder + "\\Binding", false);
            string sharedApplicationDataFolder = LabAssistantSettings.SharedApplicationDataFolder;
            if (sharedApplicationDataFolder != null)
            {
                addModelFolder(sharedApplicationDataFolder + "\\Binding", false);
            }
            addModelFolder(LabAssistantSettings.InternalApplicationDataFolder + "\\Binding", true);

            modelList.Sorted = true;
            foreach (string name in models.Keys)
            {
                modelList.Items.Add(name);
            }
        }
		#endregion
        
        #region Other

        /// <summary>
        /// Header text written into saved binding model files by saveButton_click.
        /// </summary>
        public const string bindingModelFileHeader = "Lab Assistant Binding Model";

		/// <summary>
		/// Recreates a tab for every stored source in order, always just before "New source...",
		/// and registers each source's contents with the helper so helper index i + 1 belongs to
		/// source i. Setting SelectedIndex to -1 and then 0 forces a selection change onto the
		/// first source.
		/// </summary>
		private void buildSources()
		{
			try
			{
				for( int i = 0; i < sourceVector.Count; ++i )
				{
					DataSet sourceDataSet = (DataSet)sourceVector[i];
                    DataSet contentsDataSet = sourceDataSet.getDataSet("contents");
					helper.addContentsData(contentsDataSet);

					AbstractFile file = AbstractFileConverter.CreateFile(sourceDataSet.getValue("sourceFile"));
					TabPage tabPage = new TabPage(file.NameWithoutExtension);
					TabPage[] tabPages = new TabPage[sourceTabs.TabCount + 1];
					tabPages[sourceTabs.TabCount] = sourceTabs.TabPages[sourceTabs.TabCount-1];
					int newIndex = sourceTabs.TabCount-1;
					for( int j = 0; j < newIndex; ++j )
					{
						tabPages[j] = sourceTabs.TabPages[j];
					}
					tabPages[newIndex] = tabPage;
					sourceTabs.TabPages.Clear();
					sourceTabs.TabPages.AddRange(tabPages);
				}

				if( sourceVector.Count > 0 )
				{
					sourceTabs.SelectedIndex = -1;
					sourceTabs.SelectedIndex = 0;
					UpdateSelectedIndex();
				}
			}
			catch( DataSetException ex )
			{
				Unexpected.exception(ex);
			}
		}

		/// <summary>
		/// Rebuilds the grid columns for one source. The matrix listener is detached during the
		/// rebuild so intermediate changes do not trigger sizeChanged. The pending edit state is
		/// saved first, and without dilution data the hidden dilutionHeat column gets 0 as its
		/// default value.
		/// </summary>
		private void updateSourceMatrix(int sourceIndex)
		{
			sourceData.startUpdate();
            DataSet sourceDataSet = (DataSet)sourceVector[sourceIndex];
            TableValue energyTable = sourceDataSet.getTable("energiesAndInjections");
			sourceMatrix.updateTableEditState();
			sourceMatrix.RemoveMatrixListener(listener);
			sourceMatrix.removeAllColumns(true);
			if( meh )
			{
				sourceMatrix.addColumn(energyTable, "ignored", false);
			}
			sourceMatrix.addColumn(energyTable, "injection", (string)null, false, Prefix.MICRO);
            sourceMatrix.addColumn(energyTable, "heat", (string)null, false, Prefix.MICRO);
			
			CBoolean useDilutionExperiment = sourceDataSet.getBoolean("useDilutionExperiment");
            if (useDilutionExperiment.booleanValue())
			{
				if (minusTable == null)
				{
					minusTable = new TableValue();
					minusTable.addStringColumn("minus");
				}
				// The "minus" column comes from a separate display-only table rather than from the
				// source table.
				sourceMatrix.addColumn(minusTable, "minus" ,"");
                sourceMatrix.addColumn(energyTable, "dilutionHeat", (string)null, false,
					Prefix.MICRO);
			}
			else
			{
                sourceMatrix.setColumnDefaultValue(energyTable, "dilutionHeat", new CDouble(0));
				if (minusTable != null)
					minusTable = null;
			}
			sourceMatrix.AddMatrixListener(listener);
			sourceData.trimColumnHeaders();
			sourceData.trim();
			sourceData.endUpdate();

            // The constant-subtraction editor is shown only when no dilution experiment is used,
            // matching the choice made in GetCorrectedEnergyVec.
            constantSubtractPanel.Visible = !useDilutionExperiment.booleanValue();
		}

		/// <summary>
		/// Only works when a source is selected. It shows the dilution import button when the
		/// dilution experiment is on, then rebuilds the grid columns.
		/// </summary>
		private void updateDilution()
		{
			if (selectedSourceIndex < 0)
				return;

			try
			{
				getDilutionDataButton.Visible = useDilutionExperiment.Checked;
				updateSourceMatrix(selectedSourceIndex);
			}
			catch( DataSetException ex )
			{
				Unexpected.exception(ex);
			}
		}

		/// <summary>
		/// Receives both optimizer progress and grid matrix events. Only sizeChanged does work: it
		/// resizes the separator column and fills the ignored flags of rows added at the end.
		/// </summary>
		private class Listener : OptimizerListener, IMatrixListener
		{
			private BindingAnalyserForm owner;

			internal Listener(BindingAnalyserForm owner)
			{
				this.owner = owner;
			}

			public void parameterState(double[] parameters)
			{
				// Empty
			}

			public void sizeChanged()
			{
				// The height is read under the matrix lock, and the lock is released before the
				// minus table is locked.
				owner.sourceMatrix.Lock();
				int count = owner.sourceMatrix.getSize().Height;
				owner.sourceMatrix.Unlock();
				if (owner.minusTable != null)
				{
					using (AcquiredLock lck = owner.minusTable.Lock(LockType.WRITE))
					{
						try
						{
							StringVector strColumn = owner.minusTable.getStringColumn("minus");
							if (strColumn.Count > count)
							{
								// The separator column is trimmed or padded with "-" until it has
								// exactly as many rows as the grid. For example, 12 rows against a
								// grid of 10 drop two entries.
								while (strColumn.Count > count)
								{
									strColumn.RemoveAt(strColumn.Count - 1);
								}
							}
							else
							{
								for (int i = strColumn.Count; i < count; ++i)
								{
									strColumn.Add("-");
								}
							}
						}
						catch (DataSetException ex)
						{
							Unexpected.exception(ex);
						}
					}
				}

                owner.PadIgnores();
			}

			public void dataChanged(int startRow, int startColumn, int nRows, int nColumns)
			{
				// Empty
			}

			public void rowHeaderChanged(int startRow, int nRows)
			{
				// Empty
			}

			public void columnHeaderChanged(int startColumn, int nColumns)
			{
				// Empty
			}
		}
		#endregion

        #region Event handling
		/// <summary>
		/// Runs on the worker thread. It guesses starting values from the search ranges, optimises
		/// from them, and then marshals the result to the UI thread with Invoke, which blocks until
		/// the handler returns. An interrupt, or any other exception, leads to the cancelled
		/// handler.
		/// </summary>
		private void optimizerRun()
		{
			try
			{
				parameterValues = guesser.guess(guessInput);

				optimizer.optimize(parameterValues);
				Invoke(new EventHandler(optimizer_finished));
			}
			catch (System.Threading.ThreadInterruptedException)
			{
				Invoke(new EventHandler(optimizer_cancelled));
			}
			catch( Exception ex )
			{
				Unexpected.exception(ex);
				Invoke(new EventHandler(optimizer_cancelled));
			}
		}
		

		/// <summary>
		/// Runs on the UI thread. It writes each fitted value to its path, estimates errors, and
		/// records NDF, chisq and per-parameter path/value/error. For each source it then computes
		/// calculated heats together with vessel weight and volume after each injection. The
		/// progress dialog is closed and the Done button enabled even if writing failed with a
		/// dataset exception.
		/// </summary>
		private void optimizer_finished(System.Object source, System.EventArgs e)
		{
			try
			{
				AcquiredLock lck = analysisDataSet.Lock(LockType.WRITE);
				try
				{
					// Writing by path updates the bound editors, so the fitted k, n, deltaH and
					// concentrations appear in the form.
					for (int index = 0; index < parameters.Length; ++index)
					{
						ParameterSetter parameter = parameters[index];
						string key = (string)optimizedParameters[parameter];
						analysisDataSet.setFloat(key, parameterValues[index]);
					}
				}
				finally
				{
					lck.Unlock();
				}
                
                ErrorEstimator errorEstimator = new ErrorEstimator(linearOptimizer,parameters);
                ErrorEstimator.ErrorEstimate errorEstimate = errorEstimator.estimateError(parameterValues);
                lck = resultsDataSet.Lock(LockType.WRITE);

                try
                {
                    resultsDataSet.setInteger("NDF", errorEstimate.getNDF());
                    resultsDataSet.setFloat("chisq",errorEstimate.getCHISQ());

                    VectorValue parameterVector = DataSetUtil.addVector(resultsDataSet, 
                        "parameters");
                    parameterVector.Clear();
                    
                    for (int parameterIndex = 0; parameterIndex < parameters.Length; ++parameterIndex)
                    {
                        string key = (string)optimizedParameters[parameters[parameterIndex]];
                        DataSet parameterDataSet = new DataSet();
                        parameterDataSet.setString("path", key);
                        parameterDataSet.setFloat("value", parameterValues[parameterIndex]);
                        parameterDataSet.setFloat("error", errorEstimate.getEstimatedError(parameterIndex));
                        parameterVector.Add(parameterDataSet);
                    }

                    // Enthalpies are read after the write-back, so they include fitted values as
                    // well as locked ones.
                    int reactionsLength = model.reactions.Length;
                    double[] deltaH = new double[reactionsLength];
                    VectorValue reactionsVector = analysisDataSet.getVector("reactions");
                    for (int reactionIndex = 0; reactionIndex < reactionsLength; ++reactionIndex)
                    {
                        DataSet reactionData = (DataSet)reactionsVector[reactionIndex];
                        deltaH[reactionIndex] = reactionData.getRawFloat("deltaH");
                    }
                    
                    VectorValue sourceResultsVector = DataSetUtil.addVector(resultsDataSet,
                        "sourceResults");
                    sourceResultsVector.Clear();
                    for (int sourceIndex = 0; sourceIndex < sourceVector.Count; ++sourceIndex)
                    {
                        DataSet sourceEntry = (DataSet)sourceVector[sourceIndex];
                        TableValue energyTable = sourceEntry.getTable("energiesAndInjections");
                        IDoubleVector injectionVec = energyTable.getDoubleColumn("injection");

                        DataSet sourceResultsData = new DataSet();
                        sourceResultsVector.Add(sourceResultsData);

                        TableValue calculatedTable = sourceResultsData.newTable("calculated");
                        IDoubleVector calculatedEnergy = calculatedTable.addDoubleColumn(
                            "qCalculated", null, "Heat",
                            "J");
                        IDoubleVector calculatedWeight = calculatedTable.addDoubleColumn(
                            "weight", null);
                        IDoubleVector vesselVolume = calculatedTable.addDoubleColumn(
                            "vesselVolume", null, "Volume",
                            "l");

                        Titration titration = new Titration(injectionVec.ToArray());
                        // Under common settings every source uses vessel model 0 with the shared
                        // initial concentrations.
                        int vesselModelIndex = (sourceIndex >= vesselModels.Length) ? 0 : sourceIndex;
                        TitrationQCalculator calculator = new TitrationQCalculator(
                            vesselModels[vesselModelIndex],
                            initialVesselConcentrations[vesselModelIndex],
                            initialSyringeConcentrations[vesselModelIndex],
                            model, deltaH);
                        
                        double[] calculatedEnergies = calculator.calculateEnergies(titration);

                        VesselModel chemV = vesselModels[vesselModelIndex];
                        // The vessel model is reset and then injected row by row, so each stored
                        // weight and volume reflects the state after that injection.
                        chemV.reset();
                        for (int i = 0; i < calculatedEnergies.Length; i++)
                        {
                            calculatedEnergy.Add(calculatedEnergies[i]);
                            chemV.inject(injectionVec[i]);
                            calculatedWeight.Add(chemV.VesselWeight);
                            vesselVolume.Add(chemV.VesselVolume);
                        }
                    }
                }
                finally
                {
                    lck.Unlock();
                }
            }
            catch (System.Threading.ThreadInterruptedException ex)
			{
				Unexpected.exception(ex);
			}
			catch (DataSetException ex)
			{
				Unexpected.exception(ex);
			}
			// Closing the progress dialog returns control from ShowDialog in
			// calculateButton_click.
			optimizerForm.ForceClose();
			setCalculationPerformed(true);
			resetOptimizerData();
		}

		/// <summary>
		/// A cancelled or failed run disables the Done button, so no report can be generated from
		/// stale or partial results.
		/// </summary>
		private void optimizer_cancelled(object source, System.EventArgs e)
		{
			optimizerForm.ForceClose();
			setCalculationPerformed(false);
			resetOptimizerData();
		}

		private void edit2_textChanged(object source, System.EventArgs e)
		{
		}

		private void XGrid1_enter(object source, System.EventArgs e)
		{
		}

		private void groupBox3_enter(object source, System.EventArgs e)
		{
		}

		private void dontShowComplexes_checkedChanged(object source, System.EventArgs e)
		{
		    helper.ShowComplexes(!dontShowComplexes.Checked);
		}

		/// <summary>
		/// Reacts to a tab selection. Selecting the last tab ("New source...") imports a source
		/// unless isSetting is on, and a cancelled import restores the previous tab. Any other tab
		/// binds the dilution controls and the grid to that source and, without common settings,
		/// points the helper at contents index + 1. The finally block records the new index even on
		/// error. When an import succeeds, the captured index already equals the inserted tab's
		/// index.
		/// </summary>
		private void UpdateSelectedIndex()
		{
			int newSelectedSourceIndex = sourceTabs.SelectedIndex;
			try
			{
                if (newSelectedSourceIndex < 0)
                    return;
                
				if (newSelectedSourceIndex == sourceTabs.TabCount - 1)
				{
                    if (isSetting) // We do not want to add a new source while populating. 
                        return;
					if (!AddNewSource())
					{
						newSelectedSourceIndex = selectedSourceIndex;
						sourceTabs.SelectedIndex = newSelectedSourceIndex;
					}
				}
				else
				{
                    DataSet sourceData = (DataSet)sourceVector[newSelectedSourceIndex];
                    this.constantSubtractEdit.SetDataSetValue(sourceData.getValue("constantSubtract"));
                    this.useDilutionExperiment.SetDataSetValue(sourceData.getValue("useDilutionExperiment"));
					
                    // Before the grid switches away from another source, its pending edit state is
                    // saved into that source's table.
                    if (selectedSourceIndex >= 0 && selectedSourceIndex != newSelectedSourceIndex)
                    {
                        DataSet oldSource = (DataSet)sourceVector[selectedSourceIndex];
                        oldSource.getTable("energiesAndInjections");
                        sourceMatrix.updateTableEditState();
                    }
					updateSourceMatrix(newSelectedSourceIndex);
					
					if (!useCommonSettings.Checked)
					{
						helper.setContentsIndex(newSelectedSourceIndex + 1);
                        ampouleVolume.SetDataSetValue(sourceData.getValue("contents.ampoule.volume"));
                        comboBoxFixVolume.SetDataSetValue(sourceData.getValue("contents.ampoule.fixVolume"));
					}
				}
			}
			catch (DataSetException ex)
			{
				Unexpected.exception(ex);
			}
			finally
			{
                selectedSourceIndex = newSelectedSourceIndex;
			}
		}

		private void sourceTabs_selectedIndexChanged(object source, System.EventArgs e)
		{
		    UpdateSelectedIndex();
			UpdateDeleteButton();
		}

		/// <summary>
		/// Switches the helper and the volume editors between the shared contents (index 0) and the
		/// selected source's contents. When common settings are turned off while no source tab is
		/// selected, the helper is left unchanged.
		/// </summary>
		private void useCommonSettings_checkedChanged(object source, System.EventArgs e)
		{
			updateVisible();
			try
			{
				if (useCommonSettings.Checked)
				{
					helper.setContentsIndex(0);
                    ampouleVolume.SetDataSetValue(analysisDataSet.getValue("contents.ampoule.volume"));
                    comboBoxFixVolume.SetDataSetValue(analysisDataSet.getValue("contents.ampoule.fixVolume"));
				}
				else
				{
					int index = sourceTabs.SelectedIndex;
					if (index < 0 || index >= sourceTabs.TabCount - 1)
						return;
					DataSet sourceData = (DataSet)sourceVector[index];
					helper.setContentsIndex(index + 1);
                    ampouleVolume.SetDataSetValue(sourceData.getValue("contents.ampoule.volume"));
                    comboBoxFixVolume.SetDataSetValue(sourceData.getValue("contents.ampoule.fixVolume"));
				}
			}
			catch (DataSetException ex)
			{
				Unexpected.exception(ex);
			}
		}

		/// <summary>
		/// Runs the calculation only when validation produces no messages. The progress dialog is
		/// modal and tied to the worker thread, and it returns once optimizer_finished or
		/// optimizer_cancelled closes it, after which the cursor is restored.
		/// </summary>
		private void calculateButton_click(object source, System.EventArgs e)
		{
			List<string> errors = new List<string>();
			validateCalculation(errors);
			if (errors.Count > 0)
			{
				using (BindingCalculationErrorForm calcError = new BindingCalculationErrorForm(errors.ToArray()))
				{
					BaseUIProvider.ShowDialog(calcError);
				}
			}
			else
			{
				if (startCalculation())
				{
					// Wait for the calculation thread to finish
					System.Windows.Forms.Cursor oldCursor = this.Cursor;
					this.Cursor = System.Windows.Forms.Cursors.WaitCursor;
					optimizerForm = new SimpleProgressForm(
                        LabAssistantResources.GetDefaultString("ba_calculationTitle"), optimizerThread);
					optimizerForm.Owner = this;
					optimizerForm.setContinuousProgress(true);
					BaseUIProvider.ShowDialog(optimizerForm);
					this.Cursor = oldCursor; 
				}
			}
		}

		private void generateReportCheckBox_checkedChanged(object source, System.EventArgs e)
		{
			bool isChecked = generateReportCheckBox.Checked;
			reportLabel.Enabled = isChecked;
			reportList.Enabled = isChecked;
		}
		
		/// <summary>
		/// Saves the helper's trimmed analysis data, plus the complexes flag, as a headed binding
		/// model. The dialog is pre-filled with the selected model's file, title and language. The
		/// list is then rebuilt, and the saved title is reselected if it appears there.
		/// </summary>
		private void saveButton_click(object source, System.EventArgs e)
		{
			if (modelList.SelectedItem == null)
				return;
			ModelFile model = models[(string)modelList.SelectedItem];
			string title = null;
			string language = null; 
			try
			{
				Value titleValue = model.headedValue.GetHeaderValue("title");
				if (titleValue != null)
				{
					title = ((StringValue)titleValue).Get();
				}
				Value languageValue = model.headedValue.GetHeaderValue("language");
				if (languageValue != null)
				{
					language = ((StringValue)languageValue).Get();
				}
			}
			catch (DataSetException ex)
			{
				Unexpected.exception(ex);
			}

			SaveBindingModelForm form = new SaveBindingModelForm(model.fileName, title, language, model.isInternal);
			if (BaseUIProvider.ShowDialog(form) == DialogResult.OK)
			{
				string path = form.getFilePath();
				if (path != null)
				{
					DataSet analysisData = helper.getTrimmedAnalysisData(true);
					analysisData.setBoolean("dontShowComplexes", dontShowComplexes.Checked);
					HeadedValue headedValue = new HeadedValue(analysisData);
					headedValue.SetHeaderValue("title", new StringValue(form.Title));
					string lang = form.getLanguage();
					if (lang != null)
					{
						headedValue.SetHeaderValue("language", new StringValue(lang));
					}
					try
					{
						string bindingFolder = FileUtilities.getFolderPathFromFilePath(path);
						FileUtilities.ValidateFolderPath(bindingFolder, true);
						HeadedValue.writeHeadedValue(path, headedValue, bindingModelFileHeader, false);
					}
					catch (IOException ex)
					{
						MessageBox.Show("Failed to write binding model: " + ex.Message);
					}
					buildModelList();
					if (modelList.Items.IndexOf(form.Title) >= 0)
					{
						modelList.SelectedItem = form.Title;
					}
				}
			}
		}

		/// <summary>
		/// Merges the chosen model's reactions and contents into the helper and takes its
		/// dontShowComplexes flag. Internal models can be deleted only at expert user level.
		/// </summary>
		private void modelList_selectedIndexChanged(object source, System.EventArgs e)
		{
            if (modelList.SelectedItem == null)
                return;
            ModelFile model = models[(string)modelList.SelectedItem];
            DataSet modelAnalysisData = model.headedValue.Value;

			try
			{
				helper.mergeModels(modelAnalysisData.getVector("reactions"), modelAnalysisData.getDataSet("contents"));
				analysisDataSet.setBoolean("dontShowComplexes",
                    modelAnalysisData.getBoolean("dontShowComplexes"));
			}
			catch (DataSetException ex)
			{
				Unexpected.exception(ex);
			}
			deleteButton.Enabled = ! model.isInternal || (LabAssistantSettings.UserLevel >= LabAssistantSettings.UserLevelExpert); 
		}

		/// <summary>
		/// Deletes the model file, rebuilds the list and selects the previous position. Deleting
		/// index 3 selects 2, and deleting index 0 stays at 0.
		/// </summary>
		private void deleteButton_click(object source, System.EventArgs e)
		{
			if (modelList.SelectedItem == null)
				return;
			int index = modelList.SelectedIndex;
            ModelFile model = models[(string)modelList.SelectedItem];
			try
			{
				System.IO.File.Delete(model.fileName);
			}
			catch (System.Exception)
			{
				/* This is not a severe error. */
			}
			buildModelList();
			modelList.SelectedIndex = Math.Max(index - 1, 0);
		}

		private void useDilutionExperiment_checkStateChanged(object source, System.EventArgs e)
		{
			updateDilution();
		}

		/// <summary>
		/// Loads dilution heats into grid column 4. This column exists only while the dilution
		/// experiment is shown, which is also the only time this button is visible.
		/// </summary>
		private void getDilutionDataButton_click(object source, System.EventArgs e)
		{
			GetDilutionDataForm getDilutionDataForm = new GetDilutionDataForm();
			if (BaseUIProvider.ShowDialog(getDilutionDataForm) == DialogResult.OK)
			{
				double[] dilutionEnergies = getDilutionDataForm.getDilutionEnergies();
				CDouble[] cDilution = new CDouble[dilutionEnergies.Length];
				for (int i=0;i<cDilution.Length;i++)
					cDilution[i] = new CDouble(dilutionEnergies[i]);
				sourceData.clearColumn(DILUTION_COLUMN);
				sourceData.setColumnData(DILUTION_COLUMN, 0, CellType.DOUBLE, cDilution);
			}
		}

		/// <summary>
		/// Replaces the selected source's heat and injection cells with newly imported data, then
		/// refreshes its volume, temperature and concentrations from the experiment information.
		/// The grid edits go through the matrix into the source table.
		/// </summary>
		private void getTitrationDataButton_click(object source, System.EventArgs e)
		{
			GetBindingDataForm getBindingDataForm = new GetBindingDataForm(true);
			if (BaseUIProvider.ShowDialog(getBindingDataForm) == DialogResult.OK)
			{
				try
				{
					sourceData.clearColumn(ENERGY_COLUMN);
					sourceData.clearColumn(INJECTION_COLUMN);

					double[] trtEnergies = getBindingDataForm.getEnergies();
					CDouble[] energies = new CDouble[trtEnergies.Length];
					for (int i=0;i<energies.Length;i++)
						energies[i] = new CDouble(trtEnergies[i]);
					sourceData.setColumnData(ENERGY_COLUMN, 0, CellType.DOUBLE, energies);
			
					double[] trtInjections = getBindingDataForm.getInjections();
					CDouble[] injections = new CDouble[trtInjections.Length];
					for (int i=0;i<injections.Length;i++)
						injections[i] = new CDouble(trtInjections[i]);
					sourceData.setColumnData(INJECTION_COLUMN, 0, CellType.DOUBLE, injections);

                    DataSet analysisData = analysisDataSet.getDataSet("contents");
                    DataSet sourceEntry = (DataSet)sourceVector[selectedSourceIndex];
                    DataSet contents = sourceEntry.getDataSet("contents");
                    extractExpInfo(getBindingDataForm.getExperimentInfo(), analysisData, contents, sourceEntry);
				}
				catch (DataSetException ex)
				{
					Unexpected.exception(ex);
				}
			}
		}

		/// <summary>
		/// The button's DialogResult is OK, so the dialog closes after this handler. A report is
		/// built from this form only when the checkbox is ticked, and any failure is reported
		/// rather than thrown.
		/// </summary>
		private void doneButton_click(object source, System.EventArgs e)
		{
            if (generateReportCheckBox.Checked)
            {
                try
                {
                    ReportDocument document = resultsAnalyser.generateReport(this);
                    document.SetAnalysisForm(this);
                    BaseUIProvider.DocumentFormShower.ShowDocumentForm(new ReportForm(document));
                }
                catch (System.Exception ex)
                {
                    Unexpected.exception(ex);
                }
            }
		}

		private void cancelButton_click(object source, System.EventArgs e)
		{
            this.Close();
		}

		private void checkBox1_click(object source, System.EventArgs e)
		{
		}

		private void BindingAnalyserForm_click(object source, System.EventArgs e)
		{
		
		}

        /// <summary>
        /// Handles the grid context menu. Paste reads clipboard text, preferring CSV, then plain
        /// text, then Unicode, and fills two columns as volume and heat or, failing that, one
        /// column as heat. Clear empties every row.
        /// </summary>
        private class ContextUICommandListener : IUICommandListener
        {
            private readonly BindingAnalyserForm m_owner;

            internal ContextUICommandListener(BindingAnalyserForm owner)
            {
                m_owner = owner;

            }

            #region Implementation of IUICommandListener

            public bool processCommand(UICommand cmd, CommandState cmdState)
            {
                if (cmd == UICommand.PASTE)
                {
                    string data = null;
                    if (Clipboard.ContainsText(TextDataFormat.CommaSeparatedValue))
                    {
                        data = Clipboard.GetText(TextDataFormat.CommaSeparatedValue);
                    }
                    if (Clipboard.ContainsText(TextDataFormat.Text))
                    {
                        if (data == null || data.Length == 0)
                        {
                            data = Clipboard.GetText(TextDataFormat.Text);
                        }
                    }
                    if (Clipboard.ContainsText(TextDataFormat.UnicodeText))
                    {
                        if (data == null || data.Length == 0)
                        {
                            data = Clipboard.GetText(TextDataFormat.UnicodeText);
                        }
                    }
                    if (data != null)
                    {
                        // A paste that parses into two numeric columns wins. Only when that yields
                        // no rows is a single heat column tried, and unparseable text changes
                        // nothing but still counts as handled.
                        Array[] columns = CSVParser.ParseCSVToArrays(data);
                        double[,] volumeQ = CSVParser.GetDoubleColumns(
                            columns, 2, true);
                        if (volumeQ != null && volumeQ.GetLength(0) > 0)
                        {
                            m_owner.SetTableVolumeAndQ(volumeQ);
                        }
                        else
                        {
                            double[,] q = CSVParser.GetDoubleColumns(
                                columns, 1, true);
                            if (q != null && q.GetLength(0) > 0)
                            {
                                m_owner.SetTableQ(q);
                            }
                        }
                    }
                    return true;
                }
                if (cmd == UICommand.DELETE)
                {
                    m_owner.ClearTable();
                    return true;
                }
                return false;
            }

            public bool updateCommand(UICommand cmd, CommandUpdater cu)
            {
                if (cmd == UICommand.PASTE)
                {
                    // Paste is enabled whenever any of the three text formats is on the clipboard,
                    // even if the text later fails to parse.
                    cu.Enabled = Clipboard.ContainsText(TextDataFormat.CommaSeparatedValue)
                        || Clipboard.ContainsText(TextDataFormat.Text)
                        || Clipboard.ContainsText(TextDataFormat.UnicodeText);
                    return true;
                }
                if (cmd == UICommand.DELETE)
                {
                    cu.Enabled = true;
                    return true;
                }
                return false;
            }

            #endregion
        }

        /// <summary>
        /// A molar concentration value read from experiment data, together with its unit.
        /// </summary>
        private class Concentration
        {
            private double concentration;
            private Unit unit;

            internal Concentration(double concentration, Unit unit)
            {
                this.concentration = concentration;
                this.unit = unit;
            }

            internal double Value
            {
                get { return concentration; }
            }

            internal Unit Unit
            {
                get { return unit; }
            }
        }

		/// <summary>
		/// Removes the selected source only when at least two sources exist, so one always remains.
		/// A neighbour is selected first, preferring the previous tab. When the first source is
		/// removed, the next one is selected and then shifts down to index 0.
		/// </summary>
		private void buttonDeleteSource_Click(object sender, EventArgs e)
		{
			int indexSelected = sourceTabs.SelectedIndex;
			if (indexSelected < 0 || indexSelected >= sourceTabs.TabPages.Count - 1)
			{
				return;
			}

			if (sourceTabs.TabPages.Count > 2)
			{
				int indexRemoved = indexSelected - 1;
				if (indexRemoved < 0)
				{
					indexRemoved = indexSelected + 1;
				}
				sourceTabs.SelectedIndex = indexRemoved;
				sourceVector.RemoveAt(indexSelected);
				// The source now shown moves down one place when the first one is removed.
				if (indexRemoved > indexSelected)
				{
					--selectedSourceIndex;
				}
				sourceTabs.TabPages.RemoveAt(indexSelected);
			}
		}

		/// <summary>
		/// Enabled only for a selected source tab while at least two sources exist. The tab count
		/// includes "New source...", so it must exceed 2.
		/// </summary>
		private void UpdateDeleteButton()
		{
			bool enableDelete = false;
			int currentIndex = sourceTabs.SelectedIndex;
			if (currentIndex >= 0 && currentIndex < sourceTabs.TabPages.Count - 1 && sourceTabs.TabPages.Count > 2)
			{
				enableDelete = true;
			}
			buttonDeleteSource.Enabled = enableDelete;
		}
		
		/// <summary>
		/// A null or NaN value is written as an empty cell. Each cell write is one
		/// startEdit/endEdit pair on the matrix.
		/// </summary>
		private void SetDoubleCell(int indexColumn, int indexRow, double? value)
		{
			CDouble dVal = null;
			if (value != null && !double.IsNaN(value.Value))
			{
				dVal = new CDouble(value.Value);
			}

			sourceMatrix.startEdit(indexColumn, indexRow);
			SimpleGridCell cell = new SimpleGridCell(CellType.DOUBLE, dVal);
			sourceMatrix.endEdit(cell);
		}
        
		/// <summary>
		/// Returns null for a missing cell or an empty one, otherwise the stored double.
		/// </summary>
		private double? GetDoubleCell(int indexColumn, int indexRow)
		{
			IGridCell cell = sourceMatrix.elementAt(indexColumn, indexRow);
			if (cell == null)
				return null;
			if (cell.getData() == null)
				return null;
			CDouble d = (CDouble)cell.getData();
			return CDouble.ToNullable(d);
		}

		/// <summary>
		/// A null value clears the boolean cell.
		/// </summary>
		private void SetBoolCell(int indexColumn, int indexRow, bool? value)
		{
			CBoolean bVal = CBoolean.FromNullable(value);

			sourceMatrix.startEdit(indexColumn, indexRow);
			SimpleGridCell cell = new SimpleGridCell(CellType.BOOLEAN, bVal);
			sourceMatrix.endEdit(cell);
		}

		private void SetVolume(int indexRow, double? volume)
		{
			SetDoubleCell(INJECTION_COLUMN, indexRow, volume);
		}

		private double? GetVolume(int indexRow)
		{
			return GetDoubleCell(INJECTION_COLUMN, indexRow);
		}

		private void SetHeat(int indexRow, double? heat)
		{
			SetDoubleCell(ENERGY_COLUMN, indexRow, heat);
		}

        private void SetIgnore(int indexRow, bool? ignore)
        {
            SetBoolCell(IGNORED_COLUMN, indexRow, ignore);
        }

        /// <summary>
        /// Finds the last row whose ignored cell has a value and sets ignored to false on every row
        /// after it. With a height of 10 and rows 0–6 filled, rows 7–9 become false.
        /// </summary>
        private void PadIgnores()
        {
            sourceMatrix.Lock();
            try
            {
				int height = sourceMatrix.getSize().Height;
				int i = height;
				for (; i > 0; i--)
                {
					IGridCell cell = sourceMatrix.elementAt(
						IGNORED_COLUMN, i - 1);
					if (cell != null && cell.getData() != null)
						break;
				}
				// rows from i onwards haven't got values, set ignored to false.
				for (; i < height; i++)
					SetIgnore(i, false);
			}
			finally
			{
				sourceMatrix.Unlock();
			}
        }

        /// <summary>
        /// Writes pasted rows from the top as volume and heat pairs marked not ignored, then clears
        /// every remaining row below them. Pasting 5 rows into a 12-row table empties rows 5–11.
        /// </summary>
        private void SetTableVolumeAndQ(double[,] volQList)
        {
			sourceMatrix.Lock();
			try
			{
				int count = volQList.GetLength(0);
                for (int i = 0; i < count; i++)
                {
                    SetIgnore(i, false);
                    SetVolume(i, volQList[i,0]);
                    SetHeat(i, volQList[i,1]);
				}
                int sheetCount = sourceMatrix.getSize().Height;
                for (int i = count; i < sheetCount; ++i)
                {
                    SetIgnore(i, null);
                    SetVolume(i, null);
                    SetHeat(i, null);
                }
			}
			finally
			{
				sourceMatrix.Unlock();
			}
		}

        /// <summary>
        /// Writes pasted heats from the top and keeps existing volumes. An empty volume cell takes
        /// the nearest volume above it. With volumes [10 µl, empty, empty], rows 1 and 2 get 10 µl.
        /// Rows past the pasted data are cleared.
        /// </summary>
        private void SetTableQ(double[,] energyList)
        {
			sourceMatrix.Lock();
			try
			{
				int count = energyList.GetLength(0);
                double? prevVol = null;
                for (int i = 0; i < count; i++)
                {
                    SetIgnore(i, false);
                    SetHeat(i, energyList[i,0]);
					double? vol = GetVolume(i);
					if (vol != null)
						prevVol = vol;
					if (prevVol != null)
						SetVolume(i, prevVol);
				}
                int sheetCount = sourceMatrix.getSize().Height;
                for (int i = count; i < sheetCount; ++i)
                {
                    SetIgnore(i, null);
                    SetVolume(i, null);
                    SetHeat(i, null);
                }
			}
			finally
			{
				sourceMatrix.Unlock();
			}
		}

        /// <summary>
        /// Empties the ignored, volume and heat cells of every row under the matrix lock. The row
        /// count itself is left unchanged.
        /// </summary>
        private void ClearTable()
        {
			sourceMatrix.Lock();
			try
			{
                int sheetCount = sourceMatrix.getSize().Height;
                for (int i = 0; i < sheetCount; ++i)
                {
                    SetIgnore(i, null);
                    SetVolume(i, null);
                    SetHeat(i, null);
                }
			}
			finally
			{
				sourceMatrix.Unlock();
			}
		}

        #endregion
	}
}
