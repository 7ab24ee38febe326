/*
 * Shows a form for a calorimeter device's correction and filter time constants. Each "Set" group
 * has entry fields, and each "Current" group has subscribing read-only fields; both are bound by
 * dataset key to the same persistent values. Editing an entry field triggers
 * UpdateCorrectionButtons, which enables each "->" button only when its required fields hold
 * values. A click reads those values and passes them to the device, and any exception is handed to
 * DeviceExceptionManager. GetValue answers dataset-path lookups from the device cache.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter
{
	using System;
	using System.Drawing;
	using System.Windows.Forms;
	using GaltaVan.Util;
	using GaltaVan.DataSets;
	using GaltaVan.UI;
	using GaltaVan.LabAssistant.Core;
	using GaltaVan.LabAssistant.UI;
	using GaltaVan.LabAssistant.Devices;
	
	public class CorrectionSettingsPage : System.Windows.Forms.Form, IValueProvider
	{
		/// <summary>
		/// Looked up once in the constructor; GetValue reads from it.
		/// </summary>
		private CalorimeterDeviceCache deviceCache;
		private TAM3CalorimeterDevice device;
		private System.Windows.Forms.GroupBox groupBox20;
		private SubscriberEdit subscriberEdit26;
		private RichTextLabel richTextLabel8;
		private System.Windows.Forms.Button bnSetFeedbackTau;
		private System.Windows.Forms.GroupBox groupBox16;
		private SubscriberEdit feedbackCorrectionTau;
		private RichTextLabel richTextLabel6;
		private System.Windows.Forms.GroupBox groupBox18;
		private RichTextLabel richTextLabel4;
		private RichTextLabel richTextLabel2;
		private SubscriberEdit subscriberEdit22;
		private SubscriberEdit subscriberEdit19;
		private System.Windows.Forms.Button setCorrectionTaus;
		private System.Windows.Forms.GroupBox groupBox19;
		private RichTextLabel richTextLabel3;
		private RichTextLabel richTextLabel1;
		private SubscriberEdit correctionTau2;
		private SubscriberEdit correctionTau1;
		private System.Windows.Forms.GroupBox groupBox14;
		private SubscriberEdit subscriberEdit24;
		private System.Windows.Forms.Label label42;
		private System.Windows.Forms.Label label7;
		private SubscriberEdit subscriberEdit18;
		private System.Windows.Forms.Label label6;
		private SubscriberEdit subscriberEdit15;
		private System.Windows.Forms.Button setFilter;
		private System.Windows.Forms.GroupBox groupBox15;
		private System.Windows.Forms.Label label8;
		private SubscriberEdit filterRawCorr;
		private SubscriberEdit filterFeedback;
		private System.Windows.Forms.Label label2;
		private SubscriberEdit filterRaw;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label label1;
		private SubscriberEdit editDynCorrDiffTimeconstant;
		private SubscriberEdit subscriberEdit2;
		private System.Windows.Forms.Label label3;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public CorrectionSettingsPage(TAM3CalorimeterDevice device)
		{
			this.device = device;
			// The cast throws InvalidCastException if the manager returns a cache of another type
			// for this device.
			deviceCache = (CalorimeterDeviceCache)DeviceCacheManager.GetDeviceCache(device);
			InitializeComponent();
			// Must follow InitializeComponent, because the edit controls it reads are null until
			// created; it sets the initial enabled state of the buttons.
			UpdateCorrectionButtons();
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

		private void UpdateCorrectionButtons()
		{
			// Example: tau1+tau2 entered but tau1·tau2 left empty gives true here, so
			// setCorrectionTaus stays disabled.
			bool t1Uns = correctionTau1.Undefined || correctionTau2.Undefined;
			setCorrectionTaus.Enabled = !t1Uns;

			bool ft1Uns = feedbackCorrectionTau.Undefined;
			bnSetFeedbackTau.Enabled = !ft1Uns;

			// Only the raw and feedback fields gate this button; the corrected and differential
			// fields are checked in setFilter_Click.
			bool filterUns = filterRaw.Undefined || filterFeedback.Undefined;
			setFilter.Enabled = !filterUns;
		}

		/// <summary>
		/// Wired to TextChanged on six entry fields, so button states track every edit to them.
		/// </summary>
		private void updateCorrectionSettings(object source, EventArgs e)
		{
			UpdateCorrectionButtons();
		}

		/// <summary>
		/// Returns null for a path the cache does not hold, instead of asking the cache for it.
		/// </summary>
		public Value GetValue(string path) 
		{
			if(!deviceCache.HasValue(path))
				return null;
			return deviceCache.GetValue(path);
		}


		#region Windows Form Designer generated code
		/// <summary>
		/// This method is required for Windows Forms designer support.
		/// Do not change the method contents inside the source code editor. The Forms designer might
		/// not be able to load this method if it was changed manually.
		/// </summary>
		private void InitializeComponent()
		{
			this.groupBox20 = new System.Windows.Forms.GroupBox();
			this.subscriberEdit26 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.richTextLabel8 = new GaltaVan.UI.RichTextLabel();
			this.bnSetFeedbackTau = new System.Windows.Forms.Button();
			this.groupBox16 = new System.Windows.Forms.GroupBox();
			this.feedbackCorrectionTau = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.richTextLabel6 = new GaltaVan.UI.RichTextLabel();
			this.groupBox18 = new System.Windows.Forms.GroupBox();
			this.richTextLabel4 = new GaltaVan.UI.RichTextLabel();
			this.richTextLabel2 = new GaltaVan.UI.RichTextLabel();
			this.subscriberEdit22 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.subscriberEdit19 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.setCorrectionTaus = new System.Windows.Forms.Button();
			this.groupBox19 = new System.Windows.Forms.GroupBox();
			this.richTextLabel3 = new GaltaVan.UI.RichTextLabel();
			this.richTextLabel1 = new GaltaVan.UI.RichTextLabel();
			this.correctionTau2 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.correctionTau1 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.groupBox14 = new System.Windows.Forms.GroupBox();
			this.subscriberEdit2 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label3 = new System.Windows.Forms.Label();
			this.subscriberEdit24 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label42 = new System.Windows.Forms.Label();
			this.label7 = new System.Windows.Forms.Label();
			this.subscriberEdit18 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label6 = new System.Windows.Forms.Label();
			this.subscriberEdit15 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.setFilter = new System.Windows.Forms.Button();
			this.groupBox15 = new System.Windows.Forms.GroupBox();
			this.editDynCorrDiffTimeconstant = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label1 = new System.Windows.Forms.Label();
			this.label8 = new System.Windows.Forms.Label();
			this.filterRawCorr = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.filterFeedback = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label2 = new System.Windows.Forms.Label();
			this.filterRaw = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label4 = new System.Windows.Forms.Label();
			this.groupBox20.SuspendLayout();
			this.groupBox16.SuspendLayout();
			this.groupBox18.SuspendLayout();
			this.groupBox19.SuspendLayout();
			this.groupBox14.SuspendLayout();
			this.groupBox15.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupBox20
			// 
			this.groupBox20.Controls.Add(this.subscriberEdit26);
			this.groupBox20.Controls.Add(this.richTextLabel8);
			this.groupBox20.Location = new System.Drawing.Point(278, 94);
			this.groupBox20.Name = "groupBox20";
			this.groupBox20.Size = new System.Drawing.Size(192, 58);
			this.groupBox20.TabIndex = 12;
			this.groupBox20.TabStop = false;
			this.groupBox20.Text = "Current feedback time-constant";
			// 
			// subscriberEdit26
			// 
			this.subscriberEdit26.AllowFocus = false;
			this.subscriberEdit26.DataSetKey = "persistentData.publicData.feedbackDynamicCorrection.tau";
			this.subscriberEdit26.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit26.Format = "##.00";
			this.subscriberEdit26.Location = new System.Drawing.Point(126, 24);
			this.subscriberEdit26.Name = "subscriberEdit26";
			this.subscriberEdit26.ParsePrefix = false;
			this.subscriberEdit26.ReadOnlyDefault = false;
			this.subscriberEdit26.Size = new System.Drawing.Size(40, 20);
			this.subscriberEdit26.Subscribe = true;
			this.subscriberEdit26.TabIndex = 0;
			this.subscriberEdit26.TabStop = false;
			// 
			// richTextLabel8
			// 
			this.richTextLabel8.Location = new System.Drawing.Point(16, 24);
			this.richTextLabel8.Name = "richTextLabel8";
			this.richTextLabel8.RTF = "{\\f1 t}:";
			this.richTextLabel8.Size = new System.Drawing.Size(40, 16);
			this.richTextLabel8.TabIndex = 1;
			// 
			// bnSetFeedbackTau
			// 
			this.bnSetFeedbackTau.Location = new System.Drawing.Point(224, 114);
			this.bnSetFeedbackTau.Name = "bnSetFeedbackTau";
			this.bnSetFeedbackTau.Size = new System.Drawing.Size(34, 23);
			this.bnSetFeedbackTau.TabIndex = 15;
			this.bnSetFeedbackTau.Text = "->";
			this.bnSetFeedbackTau.Click += new System.EventHandler(this.bnSetFeedbackTau_Click);
			// 
			// groupBox16
			// 
			this.groupBox16.Controls.Add(this.feedbackCorrectionTau);
			this.groupBox16.Controls.Add(this.richTextLabel6);
			this.groupBox16.Location = new System.Drawing.Point(10, 94);
			this.groupBox16.Name = "groupBox16";
			this.groupBox16.Size = new System.Drawing.Size(192, 58);
			this.groupBox16.TabIndex = 14;
			this.groupBox16.TabStop = false;
			this.groupBox16.Text = "Set feedback time-constant";
			// 
			// feedbackCorrectionTau
			// 
			this.feedbackCorrectionTau.AllowFocus = false;
			this.feedbackCorrectionTau.DataSetKey = "persistentData.publicData.feedbackDynamicCorrection.tau";
			this.feedbackCorrectionTau.Format = "##.00";
			this.feedbackCorrectionTau.Location = new System.Drawing.Point(126, 24);
			this.feedbackCorrectionTau.Name = "feedbackCorrectionTau";
			this.feedbackCorrectionTau.ParsePrefix = false;
			this.feedbackCorrectionTau.ReadOnlyDefault = false;
			this.feedbackCorrectionTau.Size = new System.Drawing.Size(40, 20);
			this.feedbackCorrectionTau.TabIndex = 0;
			this.feedbackCorrectionTau.TabStop = false;
			this.feedbackCorrectionTau.TextChanged += new System.EventHandler(this.updateCorrectionSettings);
			// 
			// richTextLabel6
			// 
			this.richTextLabel6.Location = new System.Drawing.Point(16, 24);
			this.richTextLabel6.Name = "richTextLabel6";
			this.richTextLabel6.RTF = "{\\f1 t}:";
			this.richTextLabel6.Size = new System.Drawing.Size(40, 16);
			this.richTextLabel6.TabIndex = 1;
			// 
			// groupBox18
			// 
			this.groupBox18.Controls.Add(this.richTextLabel4);
			this.groupBox18.Controls.Add(this.richTextLabel2);
			this.groupBox18.Controls.Add(this.subscriberEdit22);
			this.groupBox18.Controls.Add(this.subscriberEdit19);
			this.groupBox18.Location = new System.Drawing.Point(278, 10);
			this.groupBox18.Name = "groupBox18";
			this.groupBox18.Size = new System.Drawing.Size(192, 80);
			this.groupBox18.TabIndex = 13;
			this.groupBox18.TabStop = false;
			this.groupBox18.Text = "Current time-constants";
			// 
			// richTextLabel4
			// 
			this.richTextLabel4.Location = new System.Drawing.Point(16, 48);
			this.richTextLabel4.Name = "richTextLabel4";
			this.richTextLabel4.RTF = "{\\f1 t}{\\sub 1}{\\f1 t}{\\sub 2}:";
			this.richTextLabel4.Size = new System.Drawing.Size(40, 16);
			this.richTextLabel4.TabIndex = 2;
			// 
			// richTextLabel2
			// 
			this.richTextLabel2.Location = new System.Drawing.Point(16, 24);
			this.richTextLabel2.Name = "richTextLabel2";
			this.richTextLabel2.RTF = "{\\f1 t}{\\sub 1}+{\\f1 t}{\\sub 2}:";
			this.richTextLabel2.Size = new System.Drawing.Size(40, 16);
			this.richTextLabel2.TabIndex = 3;
			// 
			// subscriberEdit22
			// 
			this.subscriberEdit22.AllowFocus = false;
			this.subscriberEdit22.DataSetKey = "persistentData.publicData.dynamicCorrection.tau1PlusTau2";
			this.subscriberEdit22.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit22.Format = "##.00";
			this.subscriberEdit22.Location = new System.Drawing.Point(126, 24);
			this.subscriberEdit22.Name = "subscriberEdit22";
			this.subscriberEdit22.ParsePrefix = false;
			this.subscriberEdit22.ReadOnlyDefault = false;
			this.subscriberEdit22.Size = new System.Drawing.Size(40, 20);
			this.subscriberEdit22.Subscribe = true;
			this.subscriberEdit22.TabIndex = 1;
			this.subscriberEdit22.TabStop = false;
			// 
			// subscriberEdit19
			// 
			this.subscriberEdit19.AllowFocus = false;
			this.subscriberEdit19.DataSetKey = "persistentData.publicData.dynamicCorrection.tau1MulTau2";
			this.subscriberEdit19.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit19.Format = "##.00";
			this.subscriberEdit19.Location = new System.Drawing.Point(126, 48);
			this.subscriberEdit19.Name = "subscriberEdit19";
			this.subscriberEdit19.ParsePrefix = false;
			this.subscriberEdit19.ReadOnlyDefault = false;
			this.subscriberEdit19.Size = new System.Drawing.Size(40, 20);
			this.subscriberEdit19.Subscribe = true;
			this.subscriberEdit19.TabIndex = 0;
			this.subscriberEdit19.TabStop = false;
			// 
			// setCorrectionTaus
			// 
			this.setCorrectionTaus.Location = new System.Drawing.Point(224, 42);
			this.setCorrectionTaus.Name = "setCorrectionTaus";
			this.setCorrectionTaus.Size = new System.Drawing.Size(34, 23);
			this.setCorrectionTaus.TabIndex = 17;
			this.setCorrectionTaus.Text = "->";
			this.setCorrectionTaus.Click += new System.EventHandler(this.setCorrectionTaus_Click);
			// 
			// groupBox19
			// 
			this.groupBox19.Controls.Add(this.richTextLabel3);
			this.groupBox19.Controls.Add(this.richTextLabel1);
			this.groupBox19.Controls.Add(this.correctionTau2);
			this.groupBox19.Controls.Add(this.correctionTau1);
			this.groupBox19.Location = new System.Drawing.Point(10, 10);
			this.groupBox19.Name = "groupBox19";
			this.groupBox19.Size = new System.Drawing.Size(192, 80);
			this.groupBox19.TabIndex = 16;
			this.groupBox19.TabStop = false;
			this.groupBox19.Text = "Set time-constants";
			// 
			// richTextLabel3
			// 
			this.richTextLabel3.Location = new System.Drawing.Point(16, 48);
			this.richTextLabel3.Name = "richTextLabel3";
			this.richTextLabel3.RTF = "{\\f1 t}{\\sub 1}{\\f1 t}{\\sub 2}:";
			this.richTextLabel3.Size = new System.Drawing.Size(40, 16);
			this.richTextLabel3.TabIndex = 3;
			// 
			// richTextLabel1
			// 
			this.richTextLabel1.Location = new System.Drawing.Point(16, 24);
			this.richTextLabel1.Name = "richTextLabel1";
			this.richTextLabel1.RTF = "{\\f1 t}{\\sub 1}+{\\f1 t}{\\sub 2}:";
			this.richTextLabel1.Size = new System.Drawing.Size(40, 16);
			this.richTextLabel1.TabIndex = 2;
			// 
			// correctionTau2
			// 
			this.correctionTau2.AllowFocus = false;
			this.correctionTau2.DataSetKey = "persistentData.publicData.dynamicCorrection.tau1MulTau2";
			this.correctionTau2.Format = "##.00";
			this.correctionTau2.Location = new System.Drawing.Point(126, 48);
			this.correctionTau2.Name = "correctionTau2";
			this.correctionTau2.ParsePrefix = false;
			this.correctionTau2.ReadOnlyDefault = false;
			this.correctionTau2.Size = new System.Drawing.Size(40, 20);
			this.correctionTau2.TabIndex = 0;
			this.correctionTau2.TabStop = false;
			this.correctionTau2.TextChanged += new System.EventHandler(this.updateCorrectionSettings);
			// 
			// correctionTau1
			// 
			this.correctionTau1.AllowFocus = false;
			this.correctionTau1.DataSetKey = "persistentData.publicData.dynamicCorrection.tau1PlusTau2";
			this.correctionTau1.Format = "##.00";
			this.correctionTau1.Location = new System.Drawing.Point(126, 24);
			this.correctionTau1.Name = "correctionTau1";
			this.correctionTau1.ParsePrefix = false;
			this.correctionTau1.ReadOnlyDefault = false;
			this.correctionTau1.Size = new System.Drawing.Size(40, 20);
			this.correctionTau1.TabIndex = 1;
			this.correctionTau1.TabStop = false;
			this.correctionTau1.TextChanged += new System.EventHandler(this.updateCorrectionSettings);
			// 
			// groupBox14
			// 
			this.groupBox14.Controls.Add(this.subscriberEdit2);
			this.groupBox14.Controls.Add(this.label3);
			this.groupBox14.Controls.Add(this.subscriberEdit24);
			this.groupBox14.Controls.Add(this.label42);
			this.groupBox14.Controls.Add(this.label7);
			this.groupBox14.Controls.Add(this.subscriberEdit18);
			this.groupBox14.Controls.Add(this.label6);
			this.groupBox14.Controls.Add(this.subscriberEdit15);
			this.groupBox14.Location = new System.Drawing.Point(278, 156);
			this.groupBox14.Name = "groupBox14";
			this.groupBox14.Size = new System.Drawing.Size(192, 118);
			this.groupBox14.TabIndex = 9;
			this.groupBox14.TabStop = false;
			this.groupBox14.Text = "Current filter";
			// 
			// subscriberEdit2
			// 
			this.subscriberEdit2.AllowFocus = false;
			this.subscriberEdit2.DataSetKey = "persistentData.publicData.filterData.rawCorrDiffTimeconstant";
			this.subscriberEdit2.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit2.Format = "#######e";
			this.subscriberEdit2.Location = new System.Drawing.Point(126, 40);
			this.subscriberEdit2.Name = "subscriberEdit2";
			this.subscriberEdit2.ParsePrefix = false;
			this.subscriberEdit2.ReadOnlyDefault = true;
			this.subscriberEdit2.Size = new System.Drawing.Size(40, 20);
			this.subscriberEdit2.Subscribe = true;
			this.subscriberEdit2.TabIndex = 9;
			this.subscriberEdit2.TabStop = false;
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(10, 42);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(120, 16);
			this.label3.TabIndex = 8;
			this.label3.Text = "Correction differential:";
			// 
			// subscriberEdit24
			// 
			this.subscriberEdit24.AllowFocus = false;
			this.subscriberEdit24.DataSetKey = "persistentData.publicData.filterData.rawCorrTimeconstant";
			this.subscriberEdit24.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit24.Format = "#######e";
			this.subscriberEdit24.Location = new System.Drawing.Point(126, 64);
			this.subscriberEdit24.Name = "subscriberEdit24";
			this.subscriberEdit24.ParsePrefix = false;
			this.subscriberEdit24.ReadOnlyDefault = false;
			this.subscriberEdit24.Size = new System.Drawing.Size(40, 20);
			this.subscriberEdit24.Subscribe = true;
			this.subscriberEdit24.TabIndex = 2;
			this.subscriberEdit24.TabStop = false;
			// 
			// label42
			// 
			this.label42.Location = new System.Drawing.Point(10, 66);
			this.label42.Name = "label42";
			this.label42.Size = new System.Drawing.Size(68, 16);
			this.label42.TabIndex = 0;
			this.label42.Text = "Corrected:";
			// 
			// label7
			// 
			this.label7.Location = new System.Drawing.Point(10, 18);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(36, 16);
			this.label7.TabIndex = 3;
			this.label7.Text = "Raw:";
			// 
			// subscriberEdit18
			// 
			this.subscriberEdit18.AllowFocus = false;
			this.subscriberEdit18.DataSetKey = "persistentData.publicData.filterData.rawTimeconstant";
			this.subscriberEdit18.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit18.Format = "#######e";
			this.subscriberEdit18.Location = new System.Drawing.Point(126, 16);
			this.subscriberEdit18.Name = "subscriberEdit18";
			this.subscriberEdit18.ParsePrefix = false;
			this.subscriberEdit18.ReadOnlyDefault = false;
			this.subscriberEdit18.Size = new System.Drawing.Size(40, 20);
			this.subscriberEdit18.Subscribe = true;
			this.subscriberEdit18.TabIndex = 5;
			this.subscriberEdit18.TabStop = false;
			// 
			// label6
			// 
			this.label6.Location = new System.Drawing.Point(10, 90);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(70, 16);
			this.label6.TabIndex = 1;
			this.label6.Text = "Feedback:";
			// 
			// subscriberEdit15
			// 
			this.subscriberEdit15.AllowFocus = false;
			this.subscriberEdit15.DataSetKey = "persistentData.publicData.filterData.feedbackTimeconstant";
			this.subscriberEdit15.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit15.Format = "#######e";
			this.subscriberEdit15.Location = new System.Drawing.Point(126, 88);
			this.subscriberEdit15.Name = "subscriberEdit15";
			this.subscriberEdit15.ParsePrefix = false;
			this.subscriberEdit15.ReadOnlyDefault = false;
			this.subscriberEdit15.Size = new System.Drawing.Size(40, 20);
			this.subscriberEdit15.Subscribe = true;
			this.subscriberEdit15.TabIndex = 4;
			this.subscriberEdit15.TabStop = false;
			// 
			// setFilter
			// 
			this.setFilter.Location = new System.Drawing.Point(224, 202);
			this.setFilter.Name = "setFilter";
			this.setFilter.Size = new System.Drawing.Size(34, 23);
			this.setFilter.TabIndex = 11;
			this.setFilter.Text = "->";
			this.setFilter.Click += new System.EventHandler(this.setFilter_Click);
			// 
			// groupBox15
			// 
			this.groupBox15.Controls.Add(this.editDynCorrDiffTimeconstant);
			this.groupBox15.Controls.Add(this.label1);
			this.groupBox15.Controls.Add(this.label8);
			this.groupBox15.Controls.Add(this.filterRawCorr);
			this.groupBox15.Controls.Add(this.filterFeedback);
			this.groupBox15.Controls.Add(this.label2);
			this.groupBox15.Controls.Add(this.filterRaw);
			this.groupBox15.Controls.Add(this.label4);
			this.groupBox15.Location = new System.Drawing.Point(10, 156);
			this.groupBox15.Name = "groupBox15";
			this.groupBox15.Size = new System.Drawing.Size(192, 118);
			this.groupBox15.TabIndex = 10;
			this.groupBox15.TabStop = false;
			this.groupBox15.Text = "Set filter";
			// 
			// editDynCorrDiffTimeconstant
			// 
			this.editDynCorrDiffTimeconstant.AllowFocus = false;
			this.editDynCorrDiffTimeconstant.DataSetKey = "persistentData.publicData.filterData.rawCorrDiffTimeconstant";
			this.editDynCorrDiffTimeconstant.Format = "#######e";
			this.editDynCorrDiffTimeconstant.Location = new System.Drawing.Point(126, 40);
			this.editDynCorrDiffTimeconstant.Name = "editDynCorrDiffTimeconstant";
			this.editDynCorrDiffTimeconstant.ParsePrefix = false;
			this.editDynCorrDiffTimeconstant.ReadOnlyDefault = false;
			this.editDynCorrDiffTimeconstant.Size = new System.Drawing.Size(40, 20);
			this.editDynCorrDiffTimeconstant.TabIndex = 7;
			this.editDynCorrDiffTimeconstant.TabStop = false;
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(10, 42);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(120, 16);
			this.label1.TabIndex = 6;
			this.label1.Text = "Correction differential:";
			// 
			// label8
			// 
			this.label8.Location = new System.Drawing.Point(10, 66);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(76, 16);
			this.label8.TabIndex = 0;
			this.label8.Text = "Corrected:";
			// 
			// filterRawCorr
			// 
			this.filterRawCorr.AllowFocus = false;
			this.filterRawCorr.DataSetKey = "persistentData.publicData.filterData.rawCorrTimeconstant";
			this.filterRawCorr.Format = "#######e";
			this.filterRawCorr.Location = new System.Drawing.Point(126, 64);
			this.filterRawCorr.Name = "filterRawCorr";
			this.filterRawCorr.ParsePrefix = false;
			this.filterRawCorr.ReadOnlyDefault = false;
			this.filterRawCorr.Size = new System.Drawing.Size(40, 20);
			this.filterRawCorr.TabIndex = 3;
			this.filterRawCorr.TabStop = false;
			this.filterRawCorr.TextChanged += new System.EventHandler(this.updateCorrectionSettings);
			// 
			// filterFeedback
			// 
			this.filterFeedback.AllowFocus = false;
			this.filterFeedback.DataSetKey = "persistentData.publicData.filterData.feedbackTimeconstant";
			this.filterFeedback.Format = "#######e";
			this.filterFeedback.Location = new System.Drawing.Point(126, 88);
			this.filterFeedback.Name = "filterFeedback";
			this.filterFeedback.ParsePrefix = false;
			this.filterFeedback.ReadOnlyDefault = false;
			this.filterFeedback.Size = new System.Drawing.Size(40, 20);
			this.filterFeedback.TabIndex = 4;
			this.filterFeedback.TabStop = false;
			this.filterFeedback.TextChanged += new System.EventHandler(this.updateCorrectionSettings);
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(10, 90);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(76, 16);
			this.label2.TabIndex = 1;
			this.label2.Text = "Feedback:";
			// 
			// filterRaw
			// 
			this.filterRaw.AllowFocus = false;
			this.filterRaw.DataSetKey = "persistentData.publicData.filterData.rawTimeconstant";
			this.filterRaw.Format = "#######e";
			this.filterRaw.Location = new System.Drawing.Point(126, 16);
			this.filterRaw.Name = "filterRaw";
			this.filterRaw.ParsePrefix = false;
			this.filterRaw.ReadOnlyDefault = false;
			this.filterRaw.Size = new System.Drawing.Size(40, 20);
			this.filterRaw.TabIndex = 5;
			this.filterRaw.TabStop = false;
			this.filterRaw.TextChanged += new System.EventHandler(this.updateCorrectionSettings);
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(10, 18);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(36, 16);
			this.label4.TabIndex = 2;
			this.label4.Text = "Raw:";
			// 
			// CorrectionSettingsPage
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(612, 480);
			this.Controls.Add(this.groupBox20);
			this.Controls.Add(this.bnSetFeedbackTau);
			this.Controls.Add(this.groupBox16);
			this.Controls.Add(this.groupBox18);
			this.Controls.Add(this.setCorrectionTaus);
			this.Controls.Add(this.groupBox19);
			this.Controls.Add(this.groupBox14);
			this.Controls.Add(this.setFilter);
			this.Controls.Add(this.groupBox15);
			this.Name = "CorrectionSettingsPage";
			this.Text = "CorrectionSettingsPage";
			this.groupBox20.ResumeLayout(false);
			this.groupBox16.ResumeLayout(false);
			this.groupBox18.ResumeLayout(false);
			this.groupBox19.ResumeLayout(false);
			this.groupBox14.ResumeLayout(false);
			this.groupBox15.ResumeLayout(false);
			this.ResumeLayout(false);

		}

		#endregion
		
		private void setCorrectionTaus_Click(object sender, EventArgs e)
		{
			// Rechecks the enabling rule, so a click with an empty field does nothing.
			if(correctionTau1.Undefined || correctionTau2.Undefined)
				return;

			double tau1 = correctionTau1.Value;
			double tau2 = correctionTau2.Value;
				
			try 
			{
				// Device failures are reported through DeviceExceptionManager and do not escape
				// the click handler.
				device.SetDynamicModel(tau1, tau2);			
			}
			catch (Exception ex)
			{
				DeviceExceptionManager.ActionFailed(ex);
			}
		}

		private void bnSetFeedbackTau_Click(object sender, EventArgs e)
		{
			if( feedbackCorrectionTau.Undefined)
				return;

			double tau = feedbackCorrectionTau.Value;			
		
			try 
			{
				device.SetFeedbackDynCorrTimeConstants(tau);
			}
			catch (Exception ex)
			{
				DeviceExceptionManager.ActionFailed(ex);
			}	
		}

		private void setFilter_Click(object sender, EventArgs e)
		{
			// All four entry fields must hold values here, including the two that do not gate the
			// button.
			if(filterRaw.Undefined || editDynCorrDiffTimeconstant.Undefined || filterRawCorr.Undefined || filterFeedback.Undefined  )
				return;

			double raw				= filterRaw.Value;
			double correctionDiff	= editDynCorrDiffTimeconstant.Value;
			double rawCorr			= filterRawCorr.Value;
			double feedback			= filterFeedback.Value;
			
			try 
			{
				// Written before SetFilters; if this setter throws, SetFilters is skipped and the
				// same handler reports the error.
				device.RawDynamicCorrectorDifferentiatorTimeconstant = correctionDiff;
				device.SetFilters(raw, rawCorr, feedback);
			}
			catch (Exception ex)
			{
				DeviceExceptionManager.ActionFailed(ex);
			}		
		}
	}
}
