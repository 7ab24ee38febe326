/*
 * Simulates a titration binding experiment in a dialog: the user picks a stored binding model,
 * edits reactions and the ampoule and syringe contents, and a plot shows simulated heat per
 * injected volume against the volume ratio. Edits reach DataChanged, which clears the plot and
 * posts PerformUpdateCalculation. That method validates the shared analysisDataSet, and
 * startCalculation builds a Model, initial-concentration tables and a VesselModel from it. In
 * fixed mode the curves are drawn at once. In adaptive mode a CalculationThread computes injection
 * volumes off the UI thread and hands them back through BeginInvoke to CalculationFinished, which
 * stores the array returned by getInjections.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;

using GaltaVan.Util.StdMath;
using GaltaVan.Util;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.LabAssistant.Analysis.ChemModel;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Util;
using GaltaVan.Util.StdMath.Optimizer;
using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.Analysis.Ligand
{
	/// <summary>
	/// DisplayStateTracker registers the form in the constructor. OnShow and OnHide toggle isShown,
	/// which decides whether an edit actually posts a recalculation.
	/// </summary>
	public class BindingSimulationForm : System.Windows.Forms.Form, IDataSetProvider, IDisplayStateListener
	{
		/// <summary>
		/// Every setting lives here under dotted keys such as "contents.ampoule.volume",
		/// "reactions" and "dontShowComplexes". When the constructor gets a non-null data set, that
		/// instance replaces this one, so the caller's data set is the one edited.
		/// </summary>
		private DataSet analysisDataSet = new DataSet();

		internal enum FormStyle {OkCancel, Done};
		private FormStyle formStyle;
		/// <summary>
		/// The setter applies the style at once through UpdateFormStyle. The constructor also calls
		/// it, with formStyle still at its default OkCancel.
		/// </summary>
		internal FormStyle Style
		{
			get {return formStyle;}
			set
			{
				formStyle = value;
				UpdateFormStyle();
			}
		}

		/// <summary>
		/// The combo box stores these integer codes in "contents.ampoule.fixVolume".
		/// GetPreferredFixVolume and startCalculation cast the stored integer straight to
		/// FixVolume, so the codes have to line up with FixVolume.No, Delayed and Immediate. A code
		/// with no match reaches the default branch of CreateVesselModel, which throws.
		/// </summary>
		private static readonly EnumConstant FixVolume_No = new EnumConstant(0, "No");
		private static readonly EnumConstant FixVolume_Delayed = new EnumConstant(1, "Delayed");
		private static readonly EnumConstant FixVolume_Immediate = new EnumConstant(2, "Immediate");
		private static readonly EnumConstant[] fixVolumeConstants = 
					new EnumConstant[]
					{
						FixVolume_No,
						FixVolume_Delayed,
						FixVolume_Immediate
					};
		/// <summary>
		/// Describes one loaded ".binding" file: its path, its parsed header and value, and whether
		/// it came from the internal folder. IsInternal controls whether the delete button is
		/// enabled, and it is passed on to the save dialog.
		/// </summary>
		private sealed class ModelFile
		{
			private string fileName;
			internal string Filename
			{
				get {return fileName;}
			}
			
			private HeadedValue headedValue;
			internal HeadedValue HeadedValue
			{
				get {return headedValue;}
			}

			private bool isInternal;
			internal bool IsInternal
			{
				get {return isInternal;}
			}

			internal ModelFile(string fileName, HeadedValue headedValue, bool isInternal)
			{
				this.fileName = fileName;
				this.headedValue = headedValue;
				this.isInternal = isInternal;
			}
		}

		/// <summary>
		/// Keyed by the file's "title" header, or by its full path when there is no title.
		/// addModelFolder never overwrites a key, so among equal titles the first folder scanned
		/// wins.
		/// </summary>
		private Dictionary<string, ModelFile> models = new Dictionary<string, ModelFile>();

		private ReactionUIHelper helper;
		private VectorValue reactionsVector;
		/// <summary>
		/// Rebuilt on every startCalculation. It maps each SettableParameter created for an
		/// unlocked concentration to that concentration's dotted data set key.
		/// </summary>
		private IDictionary optimizedParameters;
		/// <summary>
		/// Holds only the most recent adaptive run. startCalculation aborts the previous one before
		/// creating the next, so at most one run can still deliver results.
		/// </summary>
		private CalculationThread calculationThread;
		/// <summary>
		/// Set only by CalculationFinished. It stays null until a calculation completes and is then
		/// returned unchanged by getInjections.
		/// </summary>
		private double[] injectionArray;

		private bool isShown;
		private System.Windows.Forms.Panel reactionPanelWrapper;
		private bool pendingUpdateCalculation;
		private Label ampouleContentsHeader;
		private GroupBox groupBox4;
		private Button cancelButton;
		private Button okButton;
		private Label totalVolumeLabel;
		private Panel contentsSettingsPanel;
		private Panel ampoulePanel;
		private SubscriberComboBox comboBoxFixVolume;
		private SubscriberEdit defaultKEdit;
		private Panel reactionsPanel;
		private SubscriberEdit defaultDeltaHEdit;
		private RichTextLabel defaultKLabel;
		private System.Windows.Forms.ComboBox modelList;
		private RichTextLabel defaultDeltaHLabel;
		private GroupBox groupBox3;
		private SubscriberEdit defaultNEdit;
		private GroupBox groupBox2;
		private Label ampouleVolumeLabel;
		private Label syringeContentsHeader;
		private GroupBox contentsGroup;
		private SubscriberEdit ampouleVolume;
		private Label label20;
		private Panel contentsPanel;
		private ReactionEdit defaultReactionEdit;
		private Panel syringePanel;
		private Button saveButton;
		private Label label2;
		private Label label3;
		private Label defaultNLabel;
		private FormattedEdit totalVolumeEdit;
		private Button deleteButton;
		private SubscriberCheckbox dontShowComplexes;
		private GroupBox groupBox1;
		private PlotControl plotControl;
		private FormattedEdit numInjectionsEdit;
		private FormattedEdit injVolumeEdit;
		private RadioButton useFixedButton;
		private RadioButton useAdaptiveButton;
		private Label injVolumeLabel;
		private Label numInjectionsLabel;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private Container components = new Container();

		/// <summary>
		/// InitializeComponent must run first, because the steps below read control positions and
		/// sizes from the designer layout. The defaults are 250e-6 l (250 µl) of total syringe
		/// volume and 10e-6 l (10 µl) per fixed injection.
		/// </summary>
		public BindingSimulationForm(DataSet inputAnalysisData)
		{
			InitializeComponent();
			DisplayStateTracker.TrackForm(this);
			if (inputAnalysisData != null)
				analysisDataSet = inputAnalysisData;
			totalVolumeEdit.Value = 250e-6;
			injVolumeEdit.Value = 10e-6;
			plotControl.Enabled = false;
			UpdateFormStyle();
			// Contents
			DataSetUtil.addBooleanValue(analysisDataSet, "useCommonSettings", true);
			DataSetUtil.addBooleanValue(analysisDataSet, "dontShowComplexes", true);
			DataSet contentsConfig = DataSetUtil.addDataSet(analysisDataSet, "contents");
			DataSet ampouleConfig = DataSetUtil.addDataSet(contentsConfig, "ampoule");
			DataSetUtil.addFloatValue(ampouleConfig, "volume", "l");
			DataSetUtil.addIntegerValue(ampouleConfig, "fixVolume", 0);
			contentsConfig.setBoolean("ampoule.lockedVolume", true);
			DataSetUtil.addDataSet(contentsConfig, "syringe");

			reactionsVector = DataSetUtil.addVector(analysisDataSet, "reactions");
			DataSetUtil.addIntegerValue(analysisDataSet, "numReactions", 0);
			// helper

			ReactionUIHelper.ConcentrationData[] cdatas = new ReactionUIHelper.ConcentrationData[2];
			// Column positions are passed relative to each panel's left edge. The syringe column
			// reuses the ampoule label and edit offsets so that both columns line up. For example,
			// ampouleVolumeLabel at 10 and ampoulePanel at 2 give offset 8, and ampouleVolume at
			// 108 gives 106.
			int off = ampoulePanel.Left;
			cdatas[0] = new ReactionUIHelper.ConcentrationData(ampoulePanel, 0,
				ampouleVolumeLabel.Left - off, ampouleVolume.Left - off, ampouleVolume.getEditSize());
			cdatas[1] = new ReactionUIHelper.ConcentrationData(syringePanel, 0,
				ampouleVolumeLabel.Left - off, ampouleVolume.Left - off, ampouleVolume.getEditSize());
			// The contents headers sit at 8 and 110 and contentsPanel at 2, so the helper places
			// the ampoule and syringe columns at 6 and 108.
			off = contentsPanel.Left;
			// The designer's sample reaction row (reaction edit, k, ΔH and n fields) acts only as
			// a layout template. The helper copies its positions and sizes for every row it
			// builds.
			helper = new ReactionUIHelper(contentsPanel, 0, 
				new int[]{ampouleContentsHeader.Left - off, 
							 syringeContentsHeader.Left - off}, cdatas,
				reactionsPanel, 0,
				defaultReactionEdit.Left,
				defaultReactionEdit.Size,
				defaultKEdit.getEditSize(),
				defaultKLabel.Left, defaultKEdit.Left,
				defaultDeltaHLabel.Left, defaultDeltaHEdit.Left,
				defaultNLabel.Left, defaultNEdit.Left);
			helper.addOnReactionDataChanged(new EventHandler(this.DataChanged));
			// Once their positions are captured, the template controls are disposed so that only
			// helper-built rows stay in reactionsPanel. The loop runs from the end because
			// disposing a child removes it from Controls, which would shift forward indices.
			int n = reactionsPanel.Controls.Count;
			while (--n >= 0) 
				reactionsPanel.Controls[n].Dispose();

			// The helper starts with no reactions and is bound to reactionsVector and the contents
			// data set. A model selected later merges its data into these.
			MolecularReaction[] reactions = new MolecularReaction[0];
			helper.setAllData(reactions, 
				reactionsVector,
				contentsConfig);
			helper.start();

			// combo fixVolume
			comboBoxFixVolume.setEnumConstants(fixVolumeConstants);

			// Binds the ampoule volume edit and the fix-volume combo to the data set values, so
			// edits write straight into analysisDataSet.
			ampouleVolume.SetDataSetValue(analysisDataSet.getValue("contents.ampoule.volume"));
			comboBoxFixVolume.SetDataSetValue(analysisDataSet.getValue("contents.ampoule.fixVolume"));

			// Selecting the first internal model whose file name starts with "ligand1" raises
			// modelList_selectedIndexChanged, which merges the model into the helper. Because
			// isShown is still false, no calculation is posted yet; OnShow runs the first one.
			buildModelList();
			foreach (string modelName in models.Keys)
			{
				ModelFile theModel = models[modelName];
				if (theModel.IsInternal)
				{
					string fileName = FileUtilities.getFileNameFromFilePath(theModel.Filename, true);
					if (fileName.StartsWith("ligand1"))
					{
						modelList.SelectedItem = modelName;
						break;
					}
				}
			}

			// PlotControl
			plotControl.getDefaultXAxis().setStandardAutoscale(StandardAutoscale.Plus);
			{
				FontDescr axisTextFont = new FontDescr("Times New Roman", 8f);
				FontDescr typeFont = new FontDescr("Times New Roman", 8f);
				FontDescr tickFont = new FontDescr("Times New Roman", 8f);
				{
					ScalarAxis xaxis = plotControl.getDefaultXAxis();
					{
						{
							ScalarAxis yaxis = plotControl.getDefaultYAxis();
							xaxis.setAxisTextFont(axisTextFont);
							xaxis.setTypeNUnitFont(typeFont);
							xaxis.setTickFont(tickFont);
							yaxis.setAxisTextFont(axisTextFont);
							yaxis.setTypeNUnitFont(typeFont);
							yaxis.setTickFont(tickFont);
							UpdateAxes(true);
						}
					}
				}
			}
		}

		/// <summary>
		/// Uses a fresh, empty DataSet, because null leaves the field initializer's instance in
		/// place.
		/// </summary>
		public BindingSimulationForm() : this(null)
		{
		}

		/// <summary>
		/// OkCancel shows both buttons. Done hides OK and renames Cancel, so the form can only be
		/// closed with DialogResult.Cancel.
		/// </summary>
		private void UpdateFormStyle()
		{
			switch (formStyle)
			{
				case FormStyle.OkCancel:
					okButton.Visible = true;
					cancelButton.Visible = true;
					cancelButton.Text = "Cancel";
					break;
				case FormStyle.Done:
					okButton.Visible = false;
					cancelButton.Visible = true;
					cancelButton.Text = "Done";
					break;
			}
		}


		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
					components.Dispose();
			}
			base.Dispose(disposing);
		}


		#region Component Designer generated code
		/// <summary>
		/// Designer layout. The placeholder entries in modelList are cleared by buildModelList.
		/// useAdaptiveButton starts checked while the fixed-injection fields start disabled, which
		/// matches adaptive mode. Most value edits are wired to DataChanged, so any change triggers
		/// a recalculation.
		/// </summary>
		private void InitializeComponent()
		{
			this.ampouleContentsHeader = new System.Windows.Forms.Label();
			this.groupBox4 = new System.Windows.Forms.GroupBox();
			this.ampouleVolumeLabel = new System.Windows.Forms.Label();
			this.ampouleVolume = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label20 = new System.Windows.Forms.Label();
			this.comboBoxFixVolume = new GaltaVan.LabAssistant.UI.SubscriberComboBox();
			this.ampoulePanel = new System.Windows.Forms.Panel();
			this.cancelButton = new System.Windows.Forms.Button();
			this.okButton = new System.Windows.Forms.Button();
			this.totalVolumeLabel = new System.Windows.Forms.Label();
			this.contentsSettingsPanel = new System.Windows.Forms.Panel();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.totalVolumeEdit = new GaltaVan.UI.FormattedEdit();
			this.numInjectionsEdit = new GaltaVan.UI.FormattedEdit();
			this.injVolumeEdit = new GaltaVan.UI.FormattedEdit();
			this.useFixedButton = new System.Windows.Forms.RadioButton();
			this.useAdaptiveButton = new System.Windows.Forms.RadioButton();
			this.injVolumeLabel = new System.Windows.Forms.Label();
			this.numInjectionsLabel = new System.Windows.Forms.Label();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.syringePanel = new System.Windows.Forms.Panel();
			this.contentsGroup = new System.Windows.Forms.GroupBox();
			this.dontShowComplexes = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
			this.syringeContentsHeader = new System.Windows.Forms.Label();
			this.contentsPanel = new System.Windows.Forms.Panel();
			this.defaultKEdit = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.reactionsPanel = new System.Windows.Forms.Panel();
			this.defaultNLabel = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.defaultReactionEdit = new GaltaVan.LabAssistant.Analysis.ChemModel.ReactionEdit();
			this.defaultNEdit = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.defaultDeltaHLabel = new GaltaVan.UI.RichTextLabel();
			this.defaultKLabel = new GaltaVan.UI.RichTextLabel();
			this.defaultDeltaHEdit = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.modelList = new System.Windows.Forms.ComboBox();
			this.groupBox3 = new System.Windows.Forms.GroupBox();
			plotControl = new GaltaVan.UI.Plots.PlotControl();
			this.saveButton = new System.Windows.Forms.Button();
			this.deleteButton = new System.Windows.Forms.Button();
			this.reactionPanelWrapper = new System.Windows.Forms.Panel();
			this.groupBox4.SuspendLayout();
			this.contentsSettingsPanel.SuspendLayout();
			this.groupBox1.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.contentsGroup.SuspendLayout();
			this.reactionsPanel.SuspendLayout();
			this.groupBox3.SuspendLayout();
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
			this.groupBox4.Controls.AddRange(new System.Windows.Forms.Control[] {
																					 this.ampouleVolumeLabel,
																					 this.ampouleVolume,
																					 this.label20,
																					 this.comboBoxFixVolume,
																					 this.ampoulePanel});
			this.groupBox4.Location = new System.Drawing.Point(222, 4);
			this.groupBox4.Name = "groupBox4";
			this.groupBox4.Size = new System.Drawing.Size(238, 174);
			this.groupBox4.TabIndex = 1;
			this.groupBox4.TabStop = false;
			this.groupBox4.Text = "Ampoule";
			// 
			// ampouleVolumeLabel
			// 
			this.ampouleVolumeLabel.Location = new System.Drawing.Point(10, 46);
			this.ampouleVolumeLabel.Name = "ampouleVolumeLabel";
			this.ampouleVolumeLabel.Size = new System.Drawing.Size(62, 14);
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
			this.ampouleVolume.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.WeakToStrong;
			this.ampouleVolume.TextChanged += new System.EventHandler(this.DataChanged);
			// 
			// label20
			// 
			this.label20.Location = new System.Drawing.Point(10, 22);
			this.label20.Name = "label20";
			this.label20.Size = new System.Drawing.Size(78, 14);
			this.label20.TabIndex = 2;
			this.label20.Text = "Fix volume:";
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
			this.comboBoxFixVolume.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.WeakToStrong;
			this.comboBoxFixVolume.WantReturn = false;
			this.comboBoxFixVolume.SelectedIndexChanged += new System.EventHandler(this.DataChanged);
			// 
			// ampoulePanel
			// 
			this.ampoulePanel.Location = new System.Drawing.Point(2, 66);
			this.ampoulePanel.Name = "ampoulePanel";
			this.ampoulePanel.Size = new System.Drawing.Size(234, 106);
			this.ampoulePanel.TabIndex = 4;
			this.ampoulePanel.Text = "scrollPanel1";
			// 
			// cancelButton
			// 
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(666, 482);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(75, 23);
			this.cancelButton.TabIndex = 1;
			this.cancelButton.Text = "Cancel";
			// 
			// okButton
			// 
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton.Location = new System.Drawing.Point(588, 482);
			this.okButton.Name = "okButton";
			this.okButton.Size = new System.Drawing.Size(75, 23);
			this.okButton.TabIndex = 0;
			this.okButton.Text = "OK";
			// 
			// totalVolumeLabel
			// 
			this.totalVolumeLabel.Location = new System.Drawing.Point(24, 108);
			this.totalVolumeLabel.Name = "totalVolumeLabel";
			this.totalVolumeLabel.Size = new System.Drawing.Size(126, 18);
			this.totalVolumeLabel.TabIndex = 6;
			this.totalVolumeLabel.Text = "Total volume in syringe:";
			// 
			// contentsSettingsPanel
			// 
			this.contentsSettingsPanel.Controls.AddRange(new System.Windows.Forms.Control[] {
																								 this.groupBox1,
																								 this.groupBox2,
																								 this.groupBox4,
																								 this.contentsGroup});
			this.contentsSettingsPanel.Location = new System.Drawing.Point(6, 26);
			this.contentsSettingsPanel.Name = "contentsSettingsPanel";
			this.contentsSettingsPanel.Size = new System.Drawing.Size(464, 326);
			this.contentsSettingsPanel.TabIndex = 1;
			this.contentsSettingsPanel.Text = "panel1";
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.AddRange(new System.Windows.Forms.Control[] {
																					this.totalVolumeEdit,
																					this.totalVolumeLabel,
																					this.numInjectionsEdit,
																					this.injVolumeEdit,
																					this.useFixedButton,
																					this.useAdaptiveButton,
																					this.injVolumeLabel,
																					this.numInjectionsLabel});
			this.groupBox1.Location = new System.Drawing.Point(4, 4);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(216, 142);
			this.groupBox1.TabIndex = 3;
			this.groupBox1.TabStop = false;
			// 
			// totalVolumeEdit
			// 
			this.totalVolumeEdit.BackColor = System.Drawing.Color.Transparent;
			this.totalVolumeEdit.DefaultPrefix = "µ";
			this.totalVolumeEdit.EditColor = System.Drawing.SystemColors.Window;
			this.totalVolumeEdit.Format = "#.###";
			this.totalVolumeEdit.Location = new System.Drawing.Point(138, 106);
			this.totalVolumeEdit.Name = "totalVolumeEdit";
			this.totalVolumeEdit.Size = new System.Drawing.Size(54, 20);
			this.totalVolumeEdit.TabIndex = 7;
			this.totalVolumeEdit.UsePrefix = true;
			this.totalVolumeEdit.ValueUnit = "l";
			this.totalVolumeEdit.WantedUnit = "l";
			this.totalVolumeEdit.TextChanged += new System.EventHandler(this.DataChanged);
			// 
			// numInjectionsEdit
			// 
			this.numInjectionsEdit.BackColor = System.Drawing.Color.Transparent;
			this.numInjectionsEdit.EditColor = System.Drawing.SystemColors.Window;
			this.numInjectionsEdit.Enabled = false;
			this.numInjectionsEdit.Format = "#";
			this.numInjectionsEdit.Location = new System.Drawing.Point(140, 38);
			this.numInjectionsEdit.Name = "numInjectionsEdit";
			this.numInjectionsEdit.ParsePrefix = false;
			this.numInjectionsEdit.Size = new System.Drawing.Size(54, 20);
			this.numInjectionsEdit.TabIndex = 2;
			this.numInjectionsEdit.Value = 12;
			this.numInjectionsEdit.TextChanged += new System.EventHandler(this.DataChanged);
			// 
			// injVolumeEdit
			// 
			this.injVolumeEdit.BackColor = System.Drawing.Color.Transparent;
			this.injVolumeEdit.EditColor = System.Drawing.SystemColors.Window;
			this.injVolumeEdit.Enabled = false;
			this.injVolumeEdit.Format = "#.###";
			this.injVolumeEdit.Location = new System.Drawing.Point(140, 60);
			this.injVolumeEdit.Name = "injVolumeEdit";
			this.injVolumeEdit.Size = new System.Drawing.Size(54, 20);
			this.injVolumeEdit.TabIndex = 4;
			this.injVolumeEdit.UsePrefix = true;
			this.injVolumeEdit.WantedUnit = "l";
			this.injVolumeEdit.TextChanged += new System.EventHandler(this.DataChanged);
			// 
			// useFixedButton
			// 
			this.useFixedButton.Location = new System.Drawing.Point(8, 14);
			this.useFixedButton.Name = "useFixedButton";
			this.useFixedButton.Size = new System.Drawing.Size(180, 26);
			this.useFixedButton.TabIndex = 0;
			this.useFixedButton.Text = "Use fixed injection volumes";
			this.useFixedButton.CheckedChanged += new System.EventHandler(this.useFixedButton_checkedChanged);
			// 
			// useAdaptiveButton
			// 
			this.useAdaptiveButton.Checked = true;
			this.useAdaptiveButton.Location = new System.Drawing.Point(6, 82);
			this.useAdaptiveButton.Name = "useAdaptiveButton";
			this.useAdaptiveButton.Size = new System.Drawing.Size(198, 26);
			this.useAdaptiveButton.TabIndex = 5;
			this.useAdaptiveButton.TabStop = true;
			this.useAdaptiveButton.Text = "Use adaptive injection volumes";
			this.useAdaptiveButton.CheckedChanged += new System.EventHandler(this.useAdaptiveButton_checkedChanged);
			// 
			// injVolumeLabel
			// 
			this.injVolumeLabel.Enabled = false;
			this.injVolumeLabel.Location = new System.Drawing.Point(26, 62);
			this.injVolumeLabel.Name = "injVolumeLabel";
			this.injVolumeLabel.Size = new System.Drawing.Size(110, 18);
			this.injVolumeLabel.TabIndex = 3;
			this.injVolumeLabel.Text = "Injection volume:";
			// 
			// numInjectionsLabel
			// 
			this.numInjectionsLabel.Enabled = false;
			this.numInjectionsLabel.Location = new System.Drawing.Point(26, 40);
			this.numInjectionsLabel.Name = "numInjectionsLabel";
			this.numInjectionsLabel.Size = new System.Drawing.Size(110, 18);
			this.numInjectionsLabel.TabIndex = 1;
			this.numInjectionsLabel.Text = "Number of injections:";
			// 
			// groupBox2
			// 
			this.groupBox2.Controls.AddRange(new System.Windows.Forms.Control[] {
																					this.syringePanel});
			this.groupBox2.Location = new System.Drawing.Point(222, 180);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(238, 138);
			this.groupBox2.TabIndex = 2;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Syringe";
			// 
			// syringePanel
			// 
			this.syringePanel.Location = new System.Drawing.Point(2, 18);
			this.syringePanel.Name = "syringePanel";
			this.syringePanel.Size = new System.Drawing.Size(234, 116);
			this.syringePanel.TabIndex = 0;
			this.syringePanel.Text = "scrollPanel1";
			// 
			// contentsGroup
			// 
			this.contentsGroup.Controls.AddRange(new System.Windows.Forms.Control[] {
																						this.dontShowComplexes,
																						this.ampouleContentsHeader,
																						this.syringeContentsHeader,
																						this.contentsPanel});
			this.contentsGroup.Location = new System.Drawing.Point(4, 148);
			this.contentsGroup.Name = "contentsGroup";
			this.contentsGroup.Size = new System.Drawing.Size(216, 170);
			this.contentsGroup.TabIndex = 0;
			this.contentsGroup.TabStop = false;
			this.contentsGroup.Text = "Ampoule and syringe contents";
			// 
			// dontShowComplexes
			// 
			this.dontShowComplexes.DataSetKey = "dontShowComplexes";
			this.dontShowComplexes.Location = new System.Drawing.Point(6, 148);
			this.dontShowComplexes.Name = "dontShowComplexes";
			this.dontShowComplexes.ReadOnlyDefault = false;
			this.dontShowComplexes.Size = new System.Drawing.Size(140, 16);
			this.dontShowComplexes.Subscribe = true;
			this.dontShowComplexes.TabIndex = 3;
			this.dontShowComplexes.Text = "Don\'t show complexes";
			this.dontShowComplexes.Undefined = false;
			this.dontShowComplexes.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.WeakToStrong;
			this.dontShowComplexes.CheckedChanged += new System.EventHandler(this.dontShowComplexes_checkedChanged);
			// 
			// syringeContentsHeader
			// 
			this.syringeContentsHeader.Location = new System.Drawing.Point(110, 20);
			this.syringeContentsHeader.Name = "syringeContentsHeader";
			this.syringeContentsHeader.Size = new System.Drawing.Size(58, 13);
			this.syringeContentsHeader.TabIndex = 1;
			this.syringeContentsHeader.Text = "Syringe";
			// 
			// contentsPanel
			// 
			this.contentsPanel.AutoScroll = true;
			this.contentsPanel.Location = new System.Drawing.Point(2, 34);
			this.contentsPanel.Name = "contentsPanel";
			this.contentsPanel.Size = new System.Drawing.Size(210, 106);
			this.contentsPanel.TabIndex = 2;
			this.contentsPanel.Text = "scrollPanel1";
			// 
			// defaultKEdit
			// 
			this.defaultKEdit.AllowFocus = false;
			this.defaultKEdit.BackColor = System.Drawing.Color.Transparent;
			this.defaultKEdit.DataSetKey = null;
			this.defaultKEdit.EditColor = System.Drawing.SystemColors.Window;
			this.defaultKEdit.Format = "#######e";
			this.defaultKEdit.Location = new System.Drawing.Point(256, 6);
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
			this.reactionsPanel.Controls.AddRange(new System.Windows.Forms.Control[] {
																						 this.defaultNLabel,
																						 this.label3,
																						 this.label2,
																						 this.defaultReactionEdit,
																						 this.defaultNEdit,
																						 this.defaultDeltaHLabel,
																						 this.defaultKLabel,
																						 this.defaultDeltaHEdit,
																						 this.defaultKEdit});
			this.reactionsPanel.Location = new System.Drawing.Point(0, 0);
			this.reactionsPanel.Name = "reactionsPanel";
			this.reactionsPanel.Size = new System.Drawing.Size(694, 108);
			this.reactionsPanel.TabIndex = 0;
			this.reactionsPanel.Text = "scrollPanel1";
			// 
			// defaultNLabel
			// 
			this.defaultNLabel.Location = new System.Drawing.Point(542, 8);
			this.defaultNLabel.Name = "defaultNLabel";
			this.defaultNLabel.Size = new System.Drawing.Size(10, 14);
			this.defaultNLabel.TabIndex = 8;
			this.defaultNLabel.Text = "n";
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(496, 8);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(28, 23);
			this.label3.TabIndex = 6;
			this.label3.Text = "J/mol";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(332, 10);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(28, 22);
			this.label2.TabIndex = 7;
			this.label2.Text = "1/M3";
			// 
			// defaultReactionEdit
			// 
			this.defaultReactionEdit.Font = new System.Drawing.Font("Arial", 10F);
			this.defaultReactionEdit.Location = new System.Drawing.Point(14, 6);
			this.defaultReactionEdit.Name = "defaultReactionEdit";
			this.defaultReactionEdit.Size = new System.Drawing.Size(208, 23);
			this.defaultReactionEdit.TabIndex = 5;
			this.defaultReactionEdit.Text = "reactionEdit1";
			// 
			// defaultNEdit
			// 
			this.defaultNEdit.AllowFocus = false;
			this.defaultNEdit.BackColor = System.Drawing.Color.Transparent;
			this.defaultNEdit.DataSetKey = null;
			this.defaultNEdit.EditColor = System.Drawing.SystemColors.Window;
			this.defaultNEdit.Format = "00000e";
			this.defaultNEdit.Location = new System.Drawing.Point(556, 6);
			this.defaultNEdit.Name = "defaultNEdit";
			this.defaultNEdit.ParsePrefix = false;
			this.defaultNEdit.ReadOnlyDefault = false;
			this.defaultNEdit.Size = new System.Drawing.Size(72, 20);
			this.defaultNEdit.TabIndex = 4;
			this.defaultNEdit.TabStop = false;
			// 
			// defaultDeltaHLabel
			// 
			this.defaultDeltaHLabel.Font = new System.Drawing.Font("Arial", 10F);
			this.defaultDeltaHLabel.Location = new System.Drawing.Point(380, 8);
			this.defaultDeltaHLabel.Name = "defaultDeltaHLabel";
			this.defaultDeltaHLabel.RTF = "{\\f1 D}H{\\sub 88}";
			this.defaultDeltaHLabel.Size = new System.Drawing.Size(28, 22);
			this.defaultDeltaHLabel.TabIndex = 0;
			// 
			// defaultKLabel
			// 
			this.defaultKLabel.Font = new System.Drawing.Font("Arial", 10F);
			this.defaultKLabel.Location = new System.Drawing.Point(232, 8);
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
			this.defaultDeltaHEdit.Format = "0.000##";
			this.defaultDeltaHEdit.Location = new System.Drawing.Point(418, 6);
			this.defaultDeltaHEdit.Name = "defaultDeltaHEdit";
			this.defaultDeltaHEdit.ReadOnlyDefault = false;
			this.defaultDeltaHEdit.Size = new System.Drawing.Size(72, 20);
			this.defaultDeltaHEdit.TabIndex = 2;
			this.defaultDeltaHEdit.TabStop = false;
			this.defaultDeltaHEdit.UsePrefix = true;
			this.defaultDeltaHEdit.WantedUnit = "J/mol";
			// 
			// modelList
			// 
			this.modelList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.modelList.Items.AddRange(new object[] {
														   "Ligand binding (M+L->ML, ligand in syringe)",
														   "Ligand binding 1",
														   "Ligand binding 2",
														   "Some other binding ",
														   "Etc. etc."});
			this.modelList.Location = new System.Drawing.Point(92, 8);
			this.modelList.Name = "modelList";
			this.modelList.Size = new System.Drawing.Size(536, 21);
			this.modelList.TabIndex = 3;
			this.modelList.SelectedIndexChanged += new System.EventHandler(this.modelList_selectedIndexChanged);
			// 
			// groupBox3
			// 
			this.groupBox3.AllowDrop = true;
			this.groupBox3.Controls.AddRange(new System.Windows.Forms.Control[] {
																					this.reactionPanelWrapper,
																					plotControl,
																					this.contentsSettingsPanel});
			this.groupBox3.Location = new System.Drawing.Point(2, 10);
			this.groupBox3.Name = "groupBox3";
			this.groupBox3.Size = new System.Drawing.Size(740, 468);
			this.groupBox3.TabIndex = 2;
			this.groupBox3.TabStop = false;
			this.groupBox3.Text = "Binding model";
			// 
			// plotControl
			// 
			plotControl.BackColor = System.Drawing.Color.Black;
			plotControl.BoundingRectColor = System.Drawing.Color.White;
			plotControl.Location = new System.Drawing.Point(470, 34);
			plotControl.MajorGridLineColor = System.Drawing.Color.Green;
			plotControl.MajorTickColor = System.Drawing.Color.White;
			plotControl.MinorGridLineColor = System.Drawing.Color.Green;
			plotControl.MinorTickColor = System.Drawing.Color.White;
			plotControl.Name = "plotControl";
			plotControl.PlotMode = GaltaVan.UI.Plots.StandardPlotMode.ZoomXY;
			plotControl.Size = new System.Drawing.Size(266, 310);
			plotControl.TabIndex = 2;
			plotControl.TickTextColor = System.Drawing.Color.White;
			plotControl.ZoomDirection = GaltaVan.UI.Plots.ZoomDirection.XY;
			plotControl.ZoomRectColor = System.Drawing.Color.White;
			// 
			// saveButton
			// 
			this.saveButton.Location = new System.Drawing.Point(630, 8);
			this.saveButton.Name = "saveButton";
			this.saveButton.Size = new System.Drawing.Size(52, 21);
			this.saveButton.TabIndex = 4;
			this.saveButton.Text = "Save...";
			this.saveButton.Click += new System.EventHandler(this.saveButton_click);
			// 
			// deleteButton
			// 
			this.deleteButton.Location = new System.Drawing.Point(684, 8);
			this.deleteButton.Name = "deleteButton";
			this.deleteButton.Size = new System.Drawing.Size(52, 21);
			this.deleteButton.TabIndex = 5;
			this.deleteButton.Text = "Delete";
			this.deleteButton.Click += new System.EventHandler(this.deleteButton_click);
			// 
			// reactionPanelWrapper
			// 
			this.reactionPanelWrapper.AutoScroll = true;
			this.reactionPanelWrapper.Controls.AddRange(new System.Windows.Forms.Control[] {
																							   this.reactionsPanel});
			this.reactionPanelWrapper.Location = new System.Drawing.Point(0, 352);
			this.reactionPanelWrapper.Name = "reactionPanelWrapper";
			this.reactionPanelWrapper.Size = new System.Drawing.Size(734, 108);
			this.reactionPanelWrapper.TabIndex = 3;
			// 
			// BindingSimulationForm
			// 
			this.AcceptButton = this.okButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(744, 514);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.deleteButton,
																		  this.saveButton,
																		  this.cancelButton,
																		  this.okButton,
																		  this.modelList,
																		  this.groupBox3});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "BindingSimulationForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Binding Simulation";
			this.groupBox4.ResumeLayout(false);
			this.contentsSettingsPanel.ResumeLayout(false);
			this.groupBox1.ResumeLayout(false);
			this.groupBox2.ResumeLayout(false);
			this.contentsGroup.ResumeLayout(false);
			this.reactionsPanel.ResumeLayout(false);
			this.groupBox3.ResumeLayout(false);
			this.reactionPanelWrapper.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion
		/// <summary>
		/// Runs the calculation synchronously instead of posting it, so the plot is built as soon
		/// as the form becomes visible.
		/// </summary>
		public void OnShow()
		{
			isShown = true;
			pendingUpdateCalculation = false;
			PerformUpdateCalculation();
		}

		/// <summary>
		/// While hidden, edits still clear the plot and disable OK, but nothing is recalculated
		/// until OnShow.
		/// </summary>
		public void OnHide()
		{
			isShown = false;
		}

		/// <summary>
		/// Reads and writes the data set value that the ampouleVolume edit is bound to, not the
		/// control itself.
		/// </summary>
		public DoubleEx AmpouleVolume
		{
			get {return analysisDataSet.GetFloat("contents.ampoule.volume");}
			set {analysisDataSet.setFloat("contents.ampoule.volume", value);}
		}
		/// <summary>
		/// Only meaningful when exactly one molecule is shown in the ampoule. Otherwise the getter
		/// returns Undefined and the setter does nothing.
		/// </summary>
		public DoubleEx AmpouleConcentration
		{
			get
			{
				DataSet contents = analysisDataSet.getDataSet("contents");
				FloatValue fvalue = getSingleConcentration(contents.getDataSet("ampoule.molecules"));
				if (fvalue != null)
					return fvalue.Get();
				return DoubleEx.Undefined;
			}
			set
			{
				DataSet contents = analysisDataSet.getDataSet("contents");
				FloatValue fvalue = getSingleConcentration(contents.getDataSet("ampoule.molecules"));
				if (fvalue != null)
					fvalue.Set(value);
			}
		}
		/// <summary>
		/// Same rule as AmpouleConcentration, applied to the syringe molecules.
		/// </summary>
		public DoubleEx SyringeConcentration
		{
			get
			{
				DataSet contents = analysisDataSet.getDataSet("contents");
				FloatValue fvalue = getSingleConcentration(contents.getDataSet("syringe.molecules"));
				if (fvalue != null)
					return fvalue.Get();
				return DoubleEx.Undefined;
			}
			set
			{
				DataSet contents = analysisDataSet.getDataSet("contents");
				FloatValue fvalue = getSingleConcentration(contents.getDataSet("syringe.molecules"));
				if (fvalue != null)
					fvalue.Set(value);
			}
		}
		/// <summary>
		/// Unlike the other volume and concentration properties, this one goes through the
		/// totalVolumeEdit control rather than the data set.
		/// </summary>
		public DoubleEx SyringeVolume
		{	
			get {return totalVolumeEdit.ValueEx;}
			set {totalVolumeEdit.ValueEx = value;}
		}

		/// <summary>
		/// Returns the injections of the last completed calculation, or null if none has finished
		/// yet.
		/// </summary>
		public double[] getInjections()
		{
			return injectionArray;
		}

		#region IDataSetProvider members
		public DataSet getDataSet()
		{
			return analysisDataSet;
		}

		 /// <summary>
		 /// Gets the analysis dataSet.
		 /// </summary>
		 /// <returns>Analysis dataSet.</returns>
		public DataSet AnalysisDataSet
		{
			get
			{
				return analysisDataSet;
			}
		}

		#endregion

		#region UI code
		private void updateVisible()
		{}

		/// <summary>
		/// Returns a molecule only when exactly one of the helper's molecules is shown in the data
		/// set. It returns null both when none is shown and as soon as a second shown molecule
		/// appears. For example, with A shown alone the result is A; with A and B shown it is null.
		/// </summary>
		private Molecule GetSingleMolecule(DataSet dataSet)
		{
			Molecule[] molecules = helper.extractMolecules();
			Molecule found = null;
			for (int i = 0; i < molecules.Length; i++)
				if (helper.isShown(dataSet, molecules[i]))
				{
					if (found == null)
						found = molecules[i];
					else
						return null;
				}
			return found;
		}

		/// <summary>
		/// Null when there isn't exactly one shown molecule. Otherwise returns the helper's
		/// concentration value object, so a Set on it writes into the data set.
		/// </summary>
		private FloatValue getSingleConcentration(DataSet contentsDataSet)
		{
			Molecule found = GetSingleMolecule(contentsDataSet);
			if (found == null)
				return null;
			return helper.getMoleculeConcentrationValue(contentsDataSet, found);
		}

		private class Concentration
		{
			private double concentration;
			internal double Value
			{
				get {return concentration;}
			}

			private Unit unit;
			internal Unit Unit
			{
				get {return unit;}
			}

			internal Concentration(double concentration, Unit unit)
			{
				this.concentration = concentration;
				this.unit = unit;
			}
		}

		/// <summary>
		/// Yields a concentration only when the key exists, its info data set has an "active" flag
		/// that is true, and the value is valid. Any other case returns null. The unit name is
		/// turned into a Unit next to the raw number.
		/// </summary>
		private Concentration GetReactantConcentration(DataSet reactant, string concKey)
		{
			if (!reactant.exists(concKey))
				return null;

			FloatValue fvalue = (FloatValue) reactant.getValue(concKey);
			DataSet info = fvalue.getInfo();
			if (info == null)
				return null;
			if (!info.exists("active"))
				return null;
			if (!info.getRawBoolean("active"))
				return null;
			DoubleEx value = fvalue.Get();
			if (!value.Valid)
				return null;
			string unitName = fvalue.Unit;
			Unit unit = Unit.Create(unitName);
			return new Concentration(value.Value, unit);
		}

		/// <summary>
		/// Only the "concMolarity" key is looked at.
		/// </summary>
		private Concentration GetReactantConcentration(DataSet reactant)
		{
			Concentration conc = GetReactantConcentration(reactant, "concMolarity");
			if (conc != null)
				return conc;
			return null;
		}

		/// <param name="ampouleInfo">may not be null</param>
		/// <param name="contentsDataSet">may not be null</param> 
		private Concentration GetSingleExpInfoConcentration(DataSet ampouleInfo, DataSet contentsDataSet)
		{
			try
			{
				if (!ampouleInfo.exists("reactants"))
					return null;

				VectorValue reactants = ampouleInfo.getVector("reactants");
				int index = -1;
				if (reactants.Count == 1)
					index = 0;
				else
				{
					Molecule molecule = GetSingleMolecule(contentsDataSet);
					string moleculeText = null;
					if (molecule != null)
					{
						moleculeText = ReactionText.createMoleculeText(molecule, true);
					}
					// check of a correct reactant is specified in exp info
					// use preceding reactants with correct concentration if not
					bool foundBad = false;
					int foundCorrect = -1;
					for (int i = 0; i < reactants.Count; i++)
					{
						DataSet reactant = (DataSet) reactants[i];
						string reactantName = reactant.getString("name");
						if (moleculeText != null && string.Equals(reactantName, moleculeText))
						{
							index = i;
							break;
						}
						

						Concentration conc = GetReactantConcentration(reactant);
						if (conc != null)
						{
							if (foundCorrect >= 0)
								foundBad = true;
							foundCorrect = i;
						}
					}
					// For example, with reactants [X without a concentration, Y with one] and no
					// name match, foundCorrect is 1 and Y is used. Adding a Z with a concentration
					// sets foundBad, and the result becomes null.
					if (index < 0 && !foundBad)
						index = foundCorrect;
				}
				if (index < 0)
					return null;

				DataSet theReactant = (DataSet) reactants[index];
				Concentration conc2 = GetReactantConcentration(theReactant);
				return conc2;
			}
			catch (DataSetException)
			{
				return null;
			}
		}

		/// <summary>
		/// Falls back to No when "ampoule.fixVolume" is missing from the common contents.
		/// </summary>
		private FixVolume GetPreferredFixVolume()
		{
			DataSet contentsDataSet = analysisDataSet.getDataSet("contents");
			CInteger fixVolume = contentsDataSet.getInteger("ampoule.fixVolume");
			if (fixVolume != null)
				return (FixVolume) fixVolume.intValue();
			return FixVolume.No; 
		}

		/// <summary>
		/// Copies experiment values into two places with different rules. The trimmed contents
		/// always get the experiment's ampoule volume and single concentrations, and Undefined
		/// where the experiment has none. The common contents are filled only where their own value
		/// is null or invalid, so values the user typed are kept. A null expInfo changes nothing.
		/// </summary>
		private void extractExpInfo(DataSet expInfo, DataSet commonContents, DataSet contents)
		{
			if (expInfo != null)
			{
				DoubleEx expAmpouleVolume = DoubleEx.Undefined;
				if (expInfo.exists("samples.ampoule.volume"))
					expAmpouleVolume = expInfo.GetFloat("samples.ampoule.volume");
				// The cloned common value is given the experiment volume, Undefined when absent,
				// and then stored under "ampoule.volume" in the trimmed contents.
				FloatValue ampouleVolumeValue = (FloatValue) commonContents.getValue("ampoule.volume").Clone();
				ampouleVolumeValue.Set(expAmpouleVolume);
				contents.replaceValue(ampouleVolumeValue, "ampoule.volume", null);
				if (commonContents.getFloat("ampoule.volume") == null)
					commonContents.setFloat("ampoule.volume", expAmpouleVolume);
				
				// The trimmed contents take the fix-volume choice from the common settings, never
				// from the experiment.
				FixVolume fixMethod = GetPreferredFixVolume();
				contents.setInteger("ampoule.fixVolume", (int) fixMethod);
				Concentration ampConc = null;
				if (expInfo.exists("samples.ampoule"))
					ampConc = GetSingleExpInfoConcentration(expInfo.getDataSet("samples.ampoule"),
						contents.getDataSet("ampoule.molecules"));
				DoubleEx ampConcExp = ampConc != null ? new DoubleEx(ampConc.Value) : DoubleEx.Undefined;

                
				// The concentration is written only when exactly one molecule is shown; with
				// several or none there is no single value to set.
				FloatValue existing = getSingleConcentration(contents.getDataSet("ampoule.molecules"));
				if (existing != null)
					existing.Set(ampConcExp);
				existing = getSingleConcentration(commonContents.getDataSet("ampoule.molecules"));
				if (existing != null)
				{
					DoubleEx existingValue = existing.Get();
					if (!existingValue.Valid)
						existing.Set(ampConcExp);
				}
				
				Concentration syrConc = null;
				if (expInfo.exists("samples.syringe"))
					syrConc = GetSingleExpInfoConcentration(expInfo.getDataSet("samples.syringe"),
						contents.getDataSet("syringe.molecules"));
				DoubleEx syrConcExp = syrConc != null ? new DoubleEx(syrConc.Value) : DoubleEx.Undefined;

				existing = getSingleConcentration(contents.getDataSet("syringe.molecules"));
				if (existing != null)
					existing.Set(syrConcExp);
				existing = getSingleConcentration(commonContents.getDataSet("syringe.molecules"));
				if (existing != null)
				{
					if (!existing.Get().Valid)
						existing.Set(syrConcExp);
				}
			}
		}

		/// <summary>
		/// Both data sets come from this form's state: the common "contents" and the helper's
		/// trimmed contents data.
		/// </summary>
		public void ExtractExpInfo(DataSet expInfo)
		{
			DataSet commonContents = analysisDataSet.getDataSet("contents");
			DataSet contentsWithoutInvisibles = helper.getTrimmedContentsData(0, true);

			extractExpInfo(expInfo, commonContents, contentsWithoutInvisibles);
		}

		public void TransferToExpInfo(DataSet expInfo)
		{
			DataSet commonContents = analysisDataSet.getDataSet("contents");
			DataSet contentsWithoutInvisibles = helper.getTrimmedContentsData(0, true);

			// The volume is written back only when the experiment already has that key and the
			// common volume is valid, so an Undefined volume never overwrites experiment data.
			if (expInfo.exists("samples.ampoule.volume"))
			{
				DoubleEx commonVolume = commonContents.GetFloat("ampoule.volume");
				if (commonVolume.Valid)
					expInfo.setFloat("samples.ampoule.volume", commonVolume);
			}
			if (expInfo.exists("samples.ampoule.concentration"))
			{
				FloatValue singleAmpouleConc = getSingleConcentration(contentsWithoutInvisibles.getDataSet("ampoule.molecules"));
				if (singleAmpouleConc != null)
				{
					DoubleEx conc = singleAmpouleConc.Get(); 
				}
			}
			if (expInfo.exists("samples.syringe.concentration"))
			{
				FloatValue singleSyringeConc = getSingleConcentration(contentsWithoutInvisibles.getDataSet("syringe.molecules"));
				if (singleSyringeConc != null)
				{
					DoubleEx conc = singleSyringeConc.Get(); 
				}
			}
		}

		/// <summary>
		/// Produces one entry per molecule per vessel. A hidden molecule gets a constant 0.0. A
		/// shown molecule that is locked gets its stored value. A shown molecule that is unlocked
		/// gets a SettableParameter, recorded in optimizedParameters under its key. For a molecule
		/// whose text is M in the ampoule, the keys are "showM", "lockedM" and
		/// "contents.ampoule.molecules.concentrationM".
		/// </summary>
		private void addInitialConcentrations(
			IDictionary initialConcentrations, 
			IDictionary optimizedParameters,
			Molecule molecule, DataSet moleculeData, string dataSetKey,
			ModelBuilder builder)
		{
			Substance substance = builder.convertMolecule(molecule);
			string moleculeText = ReactionText.createMoleculeText(molecule, false);
			string showKey = "show" + moleculeText;
			bool shown = moleculeData.getBoolean(showKey).booleanValue();
			if (shown)
			{
				string concString = "concentration" + moleculeText;
				CDouble concValue = moleculeData.getFloat(concString);
				bool isLocked = moleculeData.getBoolean("locked"+moleculeText).booleanValue();
				{
					if (isLocked)
					{
						initialConcentrations[substance] = concValue;
					}
					else
					{
						SettableParameter param = new SettableParameter();
						optimizedParameters[param] = dataSetKey + '.' + concString;
						initialConcentrations[substance] = param;
					}
				}
			}
			else
				initialConcentrations[substance] = new CDouble(0.0);				
		}

		/// <summary>
		/// Delayed and Immediate both build a FilledSystemVesselModel and differ only in its first
		/// argument. No builds a LargeVesselModel of the ampoule volume.
		/// </summary>
		private VesselModel CreateVesselModel(FixVolume fixVolume, double volume)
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
		/// Holds parallel arrays in which X[i] and Y[i] describe injection i.
		/// </summary>
		private class XYSamples
		{
			private double[] x;
			public double[] X
			{
				get {return x;}
			}

			private double[] y;
			public double[] Y
			{
				get {return y;}
			}

			internal XYSamples(double[] x, double[] y)
			{
				this.x = x;
				this.y = y;
			}


		}

		/// <summary>
		/// X is the midpoint of the injected weight before and after each injection, where the
		/// weight is 1 − VesselWeight. If the weights after two injections are 0.1 and 0.2, X is
		/// 0.05 and 0.15. Y sums −ΔH × conc[i][r] / volume[i] over the reactions. For example, ΔH
		/// −40000, conc 2e-9 and volume 1e-5 give 8.
		/// </summary>
		private XYSamples simulateSystem(
			double[] injectionArray, 
			Model model, 
			VesselModel vesselModel,
			Hashtable initialVesselConcentrations, Hashtable initialSyringeConcentrations, 
			MolecularReaction[] reactions, VectorValue reactionVector,
			bool genericYAxis)
		{
			int nInjections = injectionArray.Length;
			Titration titration = new Titration(injectionArray);
			TitrationCalculator calculator = new TitrationCalculator(titration, vesselModel, new NumericConstant(0), initialVesselConcentrations,
				initialSyringeConcentrations, model);
			// One VesselModel instance serves every simulation of a run, so it must be reset
			// before injections are replayed; otherwise weights would continue from the previous
			// call.
			vesselModel.reset();
			double[] numberArray = new double[nInjections];
			double prevWeight = 0; 
			for (int i = 0; i < injectionArray.Length; i++)
			{
				vesselModel.inject(injectionArray[i]);
				double vesselWeight = vesselModel.VesselWeight;
				double weight = 1 - vesselWeight;
				double number = (weight+prevWeight)/2;
				numberArray[i] = number;
				prevWeight = weight;
			}

			double[] heatArray = new double[nInjections];

			double[][] concArray = calculator.calculateEquilibriumShift();

			for (int r = 0; r < reactions.Length; r++)
			{
				DataSet reaction = (DataSet) reactionVector[r];
				DoubleEx deltaH = reaction.GetFloat("deltaH");
				// A missing ΔH is allowed only for a single reaction on a generic y axis, where −1
				// yields a curve of the right shape with no physical scale. In every other case it
				// aborts with CalculationFailedException.
				double deltaHValue = 0;
				if (deltaH.Valid)
					deltaHValue = deltaH.Value;
				else if (reactions.Length == 1 && genericYAxis)
					deltaHValue = -1;
				else
					throw new CalculationFailedException("Missing dH");
				for (int i = 0; i < heatArray.Length; i++)
				{
					// Each reaction adds its heat to heatArray, so with several reactions the
					// total heat is kept.
					heatArray[i] += -deltaHValue * concArray[i][r] / injectionArray[i];
				}
			}
			XYSamples samples = new XYSamples(numberArray, heatArray);
			return samples;
		}

		/// <summary>
		/// Wraps the simulated samples as a curve on the plot's default axes. The caller still has
		/// to add it to the plot.
		/// </summary>
		private XYCurve calculateCurve(
			double[] injectionArray, 
			Model model, 
			VesselModel vesselModel,
			Hashtable initialVesselConcentrations, Hashtable initialSyringeConcentrations, 
			MolecularReaction[] reactions, VectorValue reactionVector,
			bool genericYAxis)
		{
			XYSamples samples = simulateSystem(injectionArray, model, 
				vesselModel, initialVesselConcentrations,
				initialSyringeConcentrations, reactions,
				reactionVector, genericYAxis);
			ArrayPlotDataArray pda = new ArrayPlotDataArray(samples.X, samples.Y);
			

			XYCurve curve = new XYCurve(plotControl.getDefaultXAxis(), plotControl.getDefaultYAxis(), pda);
			return curve;
		}

		/// <summary>
		/// Simulates nInjections identical injections of injectionVolume each.
		/// </summary>
		private XYCurve calculateCurve(
			int nInjections, 
			double injectionVolume, 
			Model model, 
			VesselModel vesselModel,
			Hashtable initialVesselConcentrations, Hashtable initialSyringeConcentrations, 
			MolecularReaction[] reactions, VectorValue reactionVector,
			bool genericYAxis)
		{
			double[] injectionArray = new double[nInjections];
			for (int i = 0; i < nInjections; i++)
				injectionArray[i] = injectionVolume;

			return calculateCurve(injectionArray, model, 
				vesselModel, initialVesselConcentrations,
				initialSyringeConcentrations, reactions,
				reactionVector, genericYAxis);
		}


		/// <summary>
		/// Linear interpolation that returns the x at which the line through the two points reaches
		/// yCut. For example, (0,10) and (2,20) with yCut 15 give 1.
		/// </summary>
		private static double intersect(double yCut, 
			double x1, double y1,
			double x2, double y2)
		{
			return x1 + (yCut - y1) * (x2 - x1) / (y2 - y1);
		}

		/// <summary>
		/// Clamps to the first or last sample outside the range and blends the two neighbours
		/// inside it. For example, index 2.25 gives 0.75·a[2] + 0.25·a[3].
		/// </summary>
		private static double getInterpolatedSample(double index, double[] array)
		{
			if (index < 0)
				return array[0];
			else if (index >= array.Length-1)
				return array[array.Length-1];
			else
			{
				int i = (int) index;
				double weight = index - i;
				return array[i]*(1-weight) + array[i+1]*weight;
			}
		}

		/// <summary>
		/// x and y belong to the trial injection; dx and dy belong to the small probe injection
		/// simulated right after it.
		/// </summary>
		private class Step
		{
			internal double x;
			internal double X
			{
				get {return x;}
			}
			internal double y;
			internal double Y
			{
				get {return y;}
			}
			internal double dx;
			internal double DX
			{
				get {return dx;}
			}
			internal double dy;
			internal double DY
			{
				get {return dy;}
			}

			internal Step(double x, double y, double dx, double dy)
			{
				this.x = x;
				this.y = y;
				this.dx = dx;
				this.dy = dy;
			}
		}

		/// <summary>
		/// Replays all injections accepted so far, then the trial injection, then a probe
		/// injection, and returns the last two points. Each call re-simulates from the start, so
		/// the cost grows with the number of accepted injections.
		/// </summary>
		private Step simulateStep(
			IDoubleVector injections, 
			double lastInjection, 
			double dInjection, 
			Model model, 
			VesselModel vesselModel,
			Hashtable initialVesselConcentrations, Hashtable initialSyringeConcentrations, 
			MolecularReaction[] reactions, VectorValue reactionVector,
			bool genericYAxis)
		{
			int count = injections.Count;
			double[] stepInjections = new double[count + 2];
			int n = count;
			while (--n >= 0)
				stepInjections[n] = injections[n];
			stepInjections[count] = lastInjection;
			stepInjections[count + 1] = dInjection;

			XYSamples samples = simulateSystem(stepInjections, model, 
				vesselModel, initialVesselConcentrations,
				initialSyringeConcentrations, reactions,
				reactionVector, genericYAxis);
			Step step = new Step(samples.X[count], samples.Y[count],
				samples.X[count + 1], samples.Y[count + 1]);
			return step;
		}

		/// <summary>
		/// Holds the inputs of one adaptive run. Abort is called from the UI thread, and
		/// shouldAbort is volatile so the worker sees it; AbortQuerierImpl passes the flag into
		/// CalculateAdaptiveVolumes.
		/// </summary>
		private sealed class CalculationThread
		{
			private BindingSimulationForm owner;
			private double syringeVolume;
			private Model model;
			private VesselModel vesselModel;
			private Hashtable initialVesselConcentrations;
			private Hashtable initialSyringeConcentrations;
			private MolecularReaction[] reactions;
			private VectorValue reactionVector;

			private AbortQuerierImpl abortQuerier;
			private volatile bool shouldAbort; 
			internal void Abort()
			{
				shouldAbort = true;
			}

			private bool genericYAxis;

			internal CalculationThread(
				BindingSimulationForm owner, 
				double syringeVolume, 
				Model model, 
				VesselModel vesselModel,
				Hashtable initialVesselConcentrations, 
				Hashtable initialSyringeConcentrations, 
				MolecularReaction[] reactions, 
				VectorValue reactionVector,
				bool genericYAxis)
			{
				this.owner = owner;
				this.syringeVolume = syringeVolume;
				this.model = model;
				this.vesselModel = vesselModel;
				this.initialVesselConcentrations = initialVesselConcentrations;
				this.initialSyringeConcentrations = initialSyringeConcentrations;
				this.reactions = reactions;
				this.reactionVector = reactionVector;
				this.genericYAxis = genericYAxis;
				abortQuerier = new AbortQuerierImpl(this);
			}

			internal void Start()
			{
 				ThreadEx thread = new ThreadEx(new ThreadStart(Run));
				thread.Name = "Ligand Calculation";
				thread.Start();
			}

			private class AbortQuerierImpl : IAbortQuerier
			{
				private CalculationThread owner;
				public bool ShouldAbort
				{
					get {return owner.shouldAbort;}
				}

				internal AbortQuerierImpl(CalculationThread owner)
				{
					this.owner = owner;
				}

			}

			private double[] injectionArray;
			/// <summary>
			/// Runs at lowest priority. Aborted or failed runs end quietly, and other exceptions go
			/// to Unexpected.exception. A successful result is written to the injectionArray field
			/// before BeginInvoke posts CalculationDone to the form's thread.
			/// </summary>
			private void Run()
			{
				try
				{
					Thread.CurrentThread.Priority = ThreadPriority.Lowest;
					try
					{
						injectionArray = owner.CalculateAdaptiveVolumes(syringeVolume, 
							model, vesselModel, 
							initialVesselConcentrations, 
							initialSyringeConcentrations,
							reactions, reactionVector, 
							false, abortQuerier, genericYAxis);
						if (!abortQuerier.ShouldAbort)
							owner.BeginInvoke(new EventHandler(this.CalculationDone), new object[]{owner, EventArgs.Empty});
					}
					catch (CalculationAbortedException)
					{}
					catch (CalculationFailedException)
					{}
				}
				catch (Exception e)
				{
					Unexpected.exception(e);
				}
			}

			/// <summary>
			/// Checks the flag again on the UI thread, because a newer startCalculation may have
			/// aborted this run after the post was queued; without this check, stale results would
			/// be plotted.
			/// </summary>
			private void CalculationDone(object source, EventArgs e)
			{
				if (abortQuerier.ShouldAbort)
					return;
				owner.CalculationFinished(injectionArray, 
					model, vesselModel,
					initialVesselConcentrations,
					initialSyringeConcentrations,
					reactions, reactionVector, genericYAxis);
			}
		}


		/// <summary>
		/// A null querier means the run cannot be aborted.
		/// </summary>
		private static bool ShouldAbort(IAbortQuerier abortQuerier)
		{
			if (abortQuerier == null)
				return false;
			return abortQuerier.ShouldAbort;
		}

		private static void CheckAbort(IAbortQuerier abortQuerier)
		{
			if (ShouldAbort(abortQuerier))
				throw new CalculationAbortedException();
		}

		/// <summary>
		/// Phase one simulates 1000 equal injections, takes the y range, and places bands at 10%
		/// from the top (height1) and from the bottom (height2). Scanning backward from the end,
		/// the first change of band sets next, the ratio where the curve crosses, and sets volume
		/// to the index × 1.1 / 1000 share of the syringe, capped at the syringe volume. For
		/// example, a crossing at index 400 with 250e-6 l gives 1.1e-4 l. If there is no change,
		/// volume stays at the full syringe and next stays 0.
		/// </summary>
		private double[] CalculateAdaptiveVolumes(double syringeVolume, 
			Model model, 
			VesselModel vesselModel,
			Hashtable initialVesselConcentrations, Hashtable initialSyringeConcentrations, 
			MolecularReaction[] reactions, VectorValue reactionVector,
			bool recursed, IAbortQuerier abortQuerier, bool genericYAxis)
		{
			const int nInit = 1000;
			double[] initialVolumes = new double[nInit];
			double initSampleSyringeVolume = syringeVolume / nInit;
			for (int i = 0 ; i < nInit; i++)
				initialVolumes[i] = initSampleSyringeVolume;

			XYSamples initialResult = simulateSystem(initialVolumes, model, 
				vesselModel, initialVesselConcentrations,
				initialSyringeConcentrations, reactions, reactionVector, genericYAxis);
			double minValue = initialResult.Y[0];
			double maxValue = minValue;
			int i0;

			for (i0 = 1; i0 < nInit; i0++)
			{
				double value = initialResult.Y[i0];
				minValue = Math.Min(minValue, value);
				maxValue = Math.Max(maxValue, value);
			}

			
			const double d1 = 0.1;
			double height1 = maxValue - (maxValue-minValue)*d1;
			double height2 = minValue + (maxValue-minValue)*d1;

			const double overFlow = 0.1;
			int prev = 0;
			double next = 0;
			double volume = syringeVolume;
			for (i0 = nInit; --i0 >= 0; )
			{
				double value = initialResult.Y[i0];
				int state = 0;
				if (value < height2)
					state = -1;
				if (value > height1)
					state = 1;
				// The last sample seeds prev, so a change can only appear at i0 < 999, and i0+1 is
				// always a valid index.
				if (i0 == nInit-1)
					prev = state;
				if (state != prev)
				{
					double heightHigh = height1;
					// Cuts at the lower band when the tail is below it or the curve steps from the
					// middle into the low band; otherwise it cuts at the upper band.
					if (prev == -1 || (prev == 0 && state == -1))
						heightHigh = height2;
					next = intersect(heightHigh, 
						initialResult.X[i0], initialResult.Y[i0],
						initialResult.X[i0+1], initialResult.Y[i0+1]);
					double index = intersect(heightHigh, i0, initialResult.Y[i0],
						i0+1, initialResult.Y[i0+1]);
					volume = syringeVolume*index*(1 + overFlow) / nInit;
					if (volume > syringeVolume)
					{
						volume = syringeVolume;
						break;
					}
					else
						break;
				}
				else
					prev = state;
			}

			CheckAbort(abortQuerier);

			// Runs once more, with recursed set to true, using twice the found volume as the
			// syringe volume. For example, 10e-6 found from 250e-6 reruns with 20e-6.
			if (volume < syringeVolume*0.1 && !recursed)
				// in this case, no volume has been found, try a bigger syringe 
				return CalculateAdaptiveVolumes(volume*2, model, vesselModel, initialVesselConcentrations,
					initialSyringeConcentrations, reactions, reactionVector, true, abortQuerier, genericYAxis);
				
			// tolY is a tenth of the band span, so 8% of the y range. Trial steps start at a tenth
			// of the usable volume, and the probe injection is a thousandth of a step.
			const int maxN1 = 10;
			const int maxN2 = 10;
			double tolY = (height1-height2) / maxN2;
			double deltaX = volume / maxN1;
			double deltaX2 = deltaX / 1000;

			IDoubleVector injections = new ArrayDoubleVector();

			int doneCounter = 0;
			while (true)
			{
				CheckAbort(abortQuerier);

				Step start = simulateStep(injections, deltaX2, deltaX2, 
					model, vesselModel, initialVesselConcentrations,
					initialSyringeConcentrations,
					reactions, reactionVector, genericYAxis);

				double dX = deltaX;
				Step newStep = simulateStep(injections, dX, deltaX2, 
					model, vesselModel, initialVesselConcentrations,
					initialSyringeConcentrations,
					reactions, reactionVector, genericYAxis);

				Step step = newStep;

				// Compares the larger of the trial and probe heights against the probe height at
				// the current position. A step is accepted once the heat changes by no more than
				// about tolY.
				double remainingDifference = Math.Abs(Math.Max(step.dy, step.y)-start.dy);
				if (remainingDifference > tolY)
				{
					double dXMax = deltaX;
					double dXMin = 0;
					// binary search for dX
					for (int i = 0; i < 5; i++)
					{
						CheckAbort(abortQuerier);

						double newDX = dX * tolY / remainingDifference;
						if (newDX >= dXMax || newDX <= dXMin)
							newDX =(dXMin+dXMax) / 2;
						dX = newDX;
						step = simulateStep(injections, dX, deltaX2, 
							model, vesselModel, initialVesselConcentrations,
							initialSyringeConcentrations,
							reactions, reactionVector, genericYAxis);
						remainingDifference = Math.Abs(Math.Max(step.dy, step.y)-start.dy);
						if (remainingDifference < tolY)
							dXMin = dX;
						if (remainingDifference > tolY)
							dXMax = dX;
					}
				}
				injections.Add(dX);
				// A run is capped at 51 injections. It also ends after the third accepted step
				// that reaches next; the counter is never reset, so those steps need not be
				// consecutive.
				if (injections.Count > 50)
					break;
				if (step.X >= next)
				{
					doneCounter++;
					if (doneCounter >= 3)
						break;
				}
			}
			return injections.ToArray();
		}

		/// <summary>
		/// Builds nInjections copies of injectionVolume; zero injections gives an empty array.
		/// </summary>
		private double[] createInjectionArray(int nInjections, double injectionVolume)
		{
			double[] injectionArray = new double[nInjections];
			for (int i = 0; i < nInjections; i++)
				injectionArray[i] = injectionVolume;
			return injectionArray;
		}

		/// <summary>
		/// The generic y axis hides ticks and units, because y is scaled by the placeholder ΔH of
		/// −1. Otherwise y is heat per volume in J/l. The x axis is always the ratio in l/l.
		/// </summary>
		private void UpdateAxes(bool genericYAxis)
		{
			ScalarAxis yAxis = plotControl.getDefaultYAxis();
			if (genericYAxis)
			{
				yAxis.setTypeNUnit(null, null, 0);
				yAxis.setAxisText(null);
				plotControl.setDrawTickTexts(false, yAxis);
				plotControl.setDrawTicks(false, yAxis);
			}
			else
			{
				yAxis.setAxisText(null);
				yAxis.setTypeNUnit("Heat/Volume", "J/l", 8);
				plotControl.setDrawTickTexts(true, yAxis);
				plotControl.setDrawTicks(true, yAxis);
			}
			ScalarAxis xAxis = plotControl.getDefaultXAxis();
			xAxis.setTypeNUnit("Ratio", "l/l", 8);
			plotControl.setDrawTickTexts(true, xAxis);
			plotControl.setDrawTicks(true, xAxis);
		}

		/// <summary>
		/// Plots the actual injections as unconnected markers, then a 100-injection constant-volume
		/// curve that covers the same total volume, for example 100 × 1.2e-6 l when the injections
		/// sum to 120e-6 l. Only on success are the injections stored and OK enabled.
		/// </summary>
		private void CalculationFinished(
			double[] injectionArray, 
			Model model, 
			VesselModel vesselModel,
			Hashtable initialVesselConcentrations, Hashtable initialSyringeConcentrations, 
			MolecularReaction[] reactions, VectorValue reactionVector,
			bool genericYAxis)
		{
			try
			{
				UpdateAxes(genericYAxis);
				XYCurve curve = calculateCurve(injectionArray, 
					model, vesselModel, initialVesselConcentrations,
					initialSyringeConcentrations, reactions, 
					reactionVector, genericYAxis);
				curve.curveAppearance.dataConnect = 0;
				curve.curveAppearance.symbol = new DataSymbol(5, new Size(4,4),
					new PenDescr(Color.White, 1,
					GraphicsUnit.Point), Color.Transparent);

				plotControl.addPlotPart(curve);
				int nSamples = 100;
				double totalVolume = 0;
				for (int i = 0; i < injectionArray.Length; i++)
					totalVolume += injectionArray[i];
				XYCurve curveCont = calculateCurve(nSamples, totalVolume / nSamples, model,
					vesselModel, initialVesselConcentrations,
					initialSyringeConcentrations, reactions, 
					reactionVector, genericYAxis);
				plotControl.addPlotPart(curveCont);
				plotControl.updatePlot();
				this.injectionArray = injectionArray;
				okButton.Enabled = true;
			}
			catch (CalculationFailedException)
			{}
			catch(DataSetException e)
			{
				Unexpected.exception(e);
			}
		}

		#region UI

		/// <summary>
		/// Aborts any earlier adaptive run before building new inputs. Reaction i of the helper is
		/// paired with entry i of the "reactions" vector, so that vector must hold at least as many
		/// entries. Returns false only when a DataSetException is caught.
		/// </summary>
		private bool startCalculation()
		{
			try
			{
				if (calculationThread != null)
					calculationThread.Abort();
				calculationThread = null;

				MolecularReaction[] reactions = helper.getReactions();
				// model

				ModelBuilder modelBuilder = new ModelBuilder();
				optimizedParameters = new Hashtable();
				VectorValue treactionsVector = analysisDataSet.getVector("reactions");
				for (int rIndex = 0; rIndex < reactions.Length; rIndex++)
				{
					MolecularReaction theReaction = reactions[rIndex];
					ParameterSetter kSetter = modelBuilder.addReaction(theReaction);
					DataSet reaction = (DataSet) treactionsVector[rIndex];
					kSetter.Set(reaction.getRawFloat("k"));
					
					VariableCount vCount = ReactionUIHelper.FindVariableMoleculeCount(theReaction);
					if (vCount != null)
					{
						// n defaults to 1 when the reaction has no "n" value or it is invalid.
						double nValue = 1;
						FloatValue nVariant = reaction.getValueWeak("n") as FloatValue;
						{
							if (nVariant != null)
							{
								DoubleEx val = reaction.GetFloat("n");
								if (val.Valid)
									nValue = val.Value;
							}
						}
						ParameterSetter nSetter = modelBuilder.getCountParameter(vCount);
						nSetter.Set(nValue);
					}
				}

				
				// The y axis is generic only when there is exactly one reaction and its ΔH is
				// invalid, which matches the fallback in simulateSystem.
				bool genericYAxis = false;
				if (reactions.Length == 1)
				{
					DataSet reaction = (DataSet) treactionsVector[0];
					DoubleEx deltaHValue = reaction.GetFloat("deltaH");
					if (!deltaHValue.Valid)
						genericYAxis = true;
				}

			
				// ampoule
				Molecule[] molecules = helper.extractMolecules();
				// model
				Hashtable ampouleInitialConcentrations = new Hashtable();
				Hashtable syringeInitialConcentrations = new Hashtable();
				DataSet ampoule = analysisDataSet.getDataSet("contents.ampoule");

				DataSet syringe = analysisDataSet.getDataSet("contents.syringe");
				string prefix = "contents";

				for (int i = 0; i < molecules.Length; i++)
				{
					Molecule molecule = molecules[i];
					addInitialConcentrations(ampouleInitialConcentrations, optimizedParameters,
						molecule, ampoule.getDataSet("molecules"), prefix+".ampoule.molecules", modelBuilder);
					addInitialConcentrations(syringeInitialConcentrations, optimizedParameters,
						molecule, syringe.getDataSet("molecules"), prefix+".syringe.molecules", modelBuilder);
				}
				double vesselVolume = ampoule.getRawFloat("volume");
				FixVolume fixMethod = (FixVolume) ampoule.getRawInteger("fixVolume");
				VesselModel vesselModel = CreateVesselModel(fixMethod, vesselVolume);

				Model model = modelBuilder.getModel();
				bool adaptive = useAdaptiveButton.Checked;
				if (adaptive)
				{
					double totalSyringeVolume = totalVolumeEdit.Value;
					calculationThread = new CalculationThread(this, totalSyringeVolume,
						model, vesselModel, ampouleInitialConcentrations,
						syringeInitialConcentrations, reactions, treactionsVector, genericYAxis);
					calculationThread.Start();
				}
				else
				{
					// The cast truncates, so 12.7 becomes 12 injections.
					int nInjections = (int) numInjectionsEdit.Value;
					double injVolume = injVolumeEdit.Value;
					double[] injArray = createInjectionArray(nInjections, injVolume);
					CalculationFinished(injArray, model, vesselModel,
						ampouleInitialConcentrations,
						syringeInitialConcentrations, reactions, 
						treactionsVector, genericYAxis);
				}

				return true;
			}
			catch (DataSetException e)
			{
				Unexpected.exception(e);
			}
			return false;
		}


		#endregion

		/// <summary>
		/// Fails only for a molecule that is shown but has no concentration; hidden molecules need
		/// none.
		/// </summary>
		private bool validateMolecule(Molecule molecule, DataSet data)
		{
			data = data.getDataSet("molecules");
			string molText = ReactionText.createMoleculeText(molecule, false);
			string showKey = "show" + molText;
			string concKey = "concentration" + molText;
			if (data.getBoolean(showKey).booleanValue() && 
				data.getFloat(concKey) == null)
				return false;
			return true;
		}

		/// <summary>
		/// The rules checked are: each reaction exists and has k; ΔH is required only when there is
		/// more than one reaction; n, when present, must be set; the ampoule volume must be set;
		/// and every shown molecule needs a concentration in both vessels.
		/// </summary>
		private bool validateCalculation()
		{
			try
			{
				MolecularReaction[] reactions = helper.getReactions();
				for (int i = 0; i < reactions.Length; i++)
				{
					if (reactions[i] == null)
						return false;
					DataSet reaction = (DataSet) reactionsVector[i];
					if (reaction.getFloat("k") == null)
						return false;
					if (reactions.Length > 1 && reaction.getFloat("deltaH") == null)
						return false;
					if (reaction.exists("n") && reaction.getFloat("n") == null)
						return false;
				}

				Molecule[] molecules = helper.extractMolecules();
				DataSet ampoule = analysisDataSet.getDataSet("contents.ampoule");
				DataSet syringe = analysisDataSet.getDataSet("contents.syringe");
				if (ampoule.getFloat("volume") == null)
					return false;
				for (int i = 0; i < molecules.Length; i++)
				{
					Molecule molecule = molecules[i];
					if (!validateMolecule(molecule, ampoule))
						return false;
					if (!validateMolecule(molecule, syringe))
						return false;
				}
			}
			catch (DataSetException e)
			{
				Unexpected.exception(e);
			}
			return true;
		}
		#endregion

		/// <summary>
		/// A missing folder adds nothing. Files that return no value, or that throw IO or data set
		/// errors, are skipped one by one. Any other exception ends the scan of this folder without
		/// adding the remaining files.
		/// </summary>
		private void addModelFolder(string appDataFolder, bool isInternal)
		{
			try
			{
				if (!System.IO.Directory.Exists(appDataFolder))
					return;

				string[] fileArray = System.IO.Directory.GetFiles(appDataFolder, "*.binding");
				for (int i = 0; i < fileArray.Length; i++)
				{
					try
					{
						string fileName = fileArray[i];
						HeadedValue.ReadHeadedValue readValue = HeadedValue.readHeadedValue(fileName, null);
						if (readValue == null)
							continue;
						HeadedValue headedValue = readValue.HeadedValue;
						string title;
						Value titleValue = headedValue.GetHeaderValue("title");
						if (titleValue != null)
							title = ((StringValue) titleValue).Get();
						else
							title = fileArray[i];
						if (!models.ContainsKey(title))
						{
							models[title] = new ModelFile(fileName, headedValue, isInternal);
						}
					}
					catch (System.IO.IOException)
					{
					}
					catch (DataSetException)
					{
					}
				}
			}
			catch (Exception)
			{
				// an exception here is not unlikely: invalid user-supplied files in some folder
			}

		}
		/// <summary>
		/// The scan order is the user folder, then the shared folder if there is one, then the
		/// internal folder. Because the first title wins, user models override shared and internal
		/// models that have the same title.
		/// </summary>
		private void buildModelList()
		{
			models.Clear();
			modelList.Items.Clear();
			
			addModelFolder(LabAssistantSettings.ApplicationDataFolder + "\\Binding", false);
			string sharedAppDataFolder = LabAssistantSettings.SharedApplicationDataFolder;
			if (sharedAppDataFolder != null)
				addModelFolder(sharedAppDataFolder + "\\Binding", false);

			addModelFolder(LabAssistantSettings.InternalApplicationDataFolder + "\\Binding", true);

			modelList.Sorted = true;
			foreach (string modelName in models.Keys)
			{
				modelList.Items.Add(modelName);
			}
		}


		/// <summary>
		/// Passes the inverted checkbox state to the helper's complex display.
		/// </summary>
		private void dontShowComplexes_checkedChanged(object source, EventArgs e)
		{
			helper.ShowComplexes(!dontShowComplexes.Checked);
		}

		/// <summary>
		/// The dialog is prefilled from the selected model, so nothing happens when no model is
		/// selected. The saved file holds the helper's trimmed analysis data plus
		/// dontShowComplexes, a title header and an optional language header. The list is rebuilt
		/// even after a failed write, and the saved title is reselected if it appears.
		/// </summary>
		private void saveButton_click(object source, EventArgs e)
		{
			string theName = (string) modelList.SelectedItem;
			if (theName == null)
				return;
			ModelFile model = models[theName];
			string currentTitle = null;
			string currentLanguage = null;
			try
			{
				StringValue currentTitleValue = model.HeadedValue.GetHeaderValue("title") as StringValue;
				if (currentTitleValue != null)
					currentTitle = currentTitleValue.Get();
				StringValue currentLanguageValue = model.HeadedValue.GetHeaderValue("language") as StringValue;
				if (currentLanguageValue != null)
					currentLanguage = currentLanguageValue.Get();
			}
			catch (DataSetException exc)
			{
				GaltaVan.Util.Unexpected.exception(exc);
			}
			SaveBindingModelForm form = new SaveBindingModelForm(model.Filename,
				currentTitle, currentLanguage, model.IsInternal);
			if (form.ShowDialog() == DialogResult.OK)
			{
				string path = form.getFilePath();
				if (path != null)
				{
					DataSet contentsDataSet = helper.getTrimmedAnalysisData(true);
					contentsDataSet.setBoolean("dontShowComplexes", dontShowComplexes.Checked);
					HeadedValue toSave = new HeadedValue(contentsDataSet);
					toSave.SetHeaderValue("title", new StringValue(form.Title));

					string language = form.getLanguage();
					if (language != null)
						toSave.SetHeaderValue("language", new StringValue(language));
					try
					{
						string fileFolder = FileUtilities.getFolderPathFromFilePath(path);
						FileUtilities.ValidateFolderPath(fileFolder, true);
						HeadedValue.writeHeadedValue(path, toSave, "Lab Assistant Binding Model", false);
					}
					catch (System.IO.IOException ex)
					{
						MessageBox.Show("Failed to write binding model: " + ex.ToString());
					}
					buildModelList();
					if (modelList.Items.IndexOf(form.Title) >= 0)
						modelList.SelectedItem = form.Title;
				}
			}
		}

		/// <summary>
		/// Merges the chosen model's reactions and contents into the helper and copies its
		/// dontShowComplexes flag. Internal models can be deleted only at Researcher level or
		/// above. Finally a recalculation is scheduled.
		/// </summary>
		private void modelList_selectedIndexChanged(object source, EventArgs e)
		{
			string theName = (string) modelList.SelectedItem;
			ModelFile model = models[theName];
			DataSet modelData = model.HeadedValue.Value;
			helper.mergeModels(modelData.getVector("reactions"),
				modelData.getDataSet("contents"));
			analysisDataSet.setBoolean("dontShowComplexes", 
				modelData.getBoolean("dontShowComplexes"));
			deleteButton.Enabled = !model.IsInternal || LabAssistantSettings.UserLevel >= UserLevel.Researcher;
			TrigPerformUpdateCalculation();
		}

		/// <summary>
		/// The file goes to the recycle bin and the list is rebuilt. The entry just above the old
		/// position is then selected, for example index 3 leads to 2 and index 0 stays 0; because
		/// the list is re-sorted, this may be a different model.
		/// </summary>
		private void deleteButton_click(object source, EventArgs e)
		{
			int index = modelList.SelectedIndex;
			if (modelList.SelectedItem == null)
				return;
			ModelFile theModel = models[(string) modelList.SelectedItem];
			FileUtilities.recycledFileDelete(theModel.Filename);
			buildModelList();
			if (modelList.Items.Count > 0)
				modelList.SelectedIndex = Math.Max(index-1,0);
		}

		/// <summary>
		/// Adaptive mode enables only the total syringe volume; fixed mode enables only the
		/// injection count and volume.
		/// </summary>
		private void updateInjectionFields(bool adaptive)
		{
			totalVolumeEdit.Enabled = adaptive;
			totalVolumeLabel.Enabled = adaptive;
			injVolumeEdit.Enabled = !adaptive;
			injVolumeLabel.Enabled = !adaptive;
			numInjectionsEdit.Enabled = !adaptive;
			numInjectionsLabel.Enabled = !adaptive;
		}

		private void calculateButton_click(object source, EventArgs e)
		{
			if (validateCalculation())
				startCalculation();
		}

		/// <summary>
		/// Clears the plot first, so a failed validation leaves an empty plot.
		/// </summary>
		private void PerformUpdateCalculation()
		{
			pendingUpdateCalculation = false;
			plotControl.removeAllPlotParts();
			if (validateCalculation())
				startCalculation();
		}

		/// <summary>
		/// Clears the plot and disables OK at once, so stale results are never accepted. The
		/// calculation is posted with BeginInvoke and runs after the current event finishes, and
		/// only while the form is shown.
		/// </summary>
		private void TrigPerformUpdateCalculation()
		{
			plotControl.removeAllPlotParts();
			okButton.Enabled = false;
			if (isShown && !pendingUpdateCalculation)
			{
				BeginInvoke(new ThreadStart(this.PerformUpdateCalculation));
			}
		}

		private void DataChanged(object source, EventArgs e)
		{
			TrigPerformUpdateCalculation();
		}

		/// <summary>
		/// Toggling the radio pair raises both handlers. Each computes the same adaptive state, and
		/// each schedules a recalculation.
		/// </summary>
		private void useAdaptiveButton_checkedChanged(object source, EventArgs e)
		{
			updateInjectionFields(useAdaptiveButton.Checked);
			DataChanged(source, e);
		}

		private void useFixedButton_checkedChanged(object source, EventArgs e)
		{
			updateInjectionFields(!useFixedButton.Checked);
			DataChanged(source, e);
		}
	}
}
