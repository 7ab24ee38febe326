/*
 * Builds a Windows Forms page for a TAM3 calorimeter device where the user edits three groups of
 * regulation values and sends them to the device: the plain PID terms, two quality tau filter
 * values, and the alert PID, meek PID, brace i-inhibit and twitch threshold parameters. Each group
 * has an editable block on the left (x = 10) and a matching block of SubscriberEdit controls on
 * the right (x = 244) bound to the same data-set keys, with a "->" button between them (x = 202)
 * that sends the left values. The constructor stores the device, fetches its
 * CalorimeterDeviceCache, builds the controls and then sets the enabled state of two of the
 * buttons. TextChanged events from the editable quality tau and regulation parameter fields re-run
 * that check as the user types. The page also implements IValueProvider, answering path lookups
 * from the device cache.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan;
using GaltaVan.UI;
using GaltaVan.DataSets;
using GaltaVan.Util;

using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter
{
	/// <summary>
	/// A Form that also implements IValueProvider, so it can be handed to anything that resolves
	/// data-set paths to values through GetValue. Its state is the device, the device's cache and
	/// the controls that InitializeComponent builds.
	/// </summary>
	public class AdvancedRegulationSettingsPage  : Form ,IValueProvider
	{
		/// <summary>
		/// Device the page acts on: bnSetPlainPID_Click calls SetPlainPID on it, and
		/// setAdvancedRegulation_Click fetches the regulation filter data set from it.
		/// </summary>
		private TAM3CalorimeterDevice device;
		/// <summary>
		/// Cache that DeviceCacheManager returns for the device, cast to CalorimeterDeviceCache in
		/// the constructor; GetValue answers every lookup from it.
		/// </summary>
		private CalorimeterDeviceCache deviceCache;
		/// <summary>
		/// Right-hand group showing the current regulation parameters, holding nested boxes that
		/// repeat groupBox2's layout with Control-colored, subscribed edits.
		/// </summary>
		private GroupBox groupBox5;
		private SubscriberEdit subscriberEdit1;
		private GroupBox groupBox13;
		private SubscriberEdit subscriberEdit4;
		private Label label14;
		private SubscriberEdit subscriberEdit5;
		private Label label17;
		private SubscriberEdit subscriberEdit6;
		private Label label18;
		private GroupBox groupBox26;
		private SubscriberEdit subscriberEdit9;
		private Label label19;
		private SubscriberEdit subscriberEdit10;
		private SubscriberEdit subscriberEdit11;
		private SubscriberEdit subscriberEdit12;
		private Label label24;
		private Label label25;
		private Label label36;
		private Label label37;
		private GroupBox groupBox28;
		private SubscriberEdit subscriberEdit23;
		private Label label38;
		private SubscriberEdit subscriberEdit25;
		private SubscriberEdit subscriberEdit27;
		private SubscriberEdit subscriberEdit28;
		private Label label39;
		private Label label40;
		private Label label41;
		/// <summary>
		/// "-&gt;" button that sends the twelve left-hand regulation parameter fields;
		/// UpdateAdvRegButtons enables it only while AreRegParsDefined is true.
		/// </summary>
		private Button buttonSetRegPars;
		/// <summary>
		/// Left-hand group with the editable regulation parameters; each of its twelve edits raises
		/// TextChanged into updateAdvRegSettings.
		/// </summary>
		private GroupBox groupBox2;
		private SubscriberEdit regBraceIInhibit;
		private GroupBox groupBox3;
		private SubscriberEdit regThresholdsPeak;
		private Label label13;
		private SubscriberEdit regThresholdsStdDev;
		private Label label12;
		private SubscriberEdit regThresholdsMean;
		private Label label1;
		private GroupBox groupBox27;
		private SubscriberEdit regMeekPidFilter;
		private Label label55;
		private SubscriberEdit regMeekPidI;
		private SubscriberEdit regMeekPidD;
		private SubscriberEdit regMeekPidP;
		private Label label59;
		private Label label60;
		private Label label61;
		private Label label54;
		private GroupBox groupBox25;
		private SubscriberEdit regAlertPidFilter;
		private Label label52;
		private SubscriberEdit regAlertPidI;
		private SubscriberEdit regAlertPidD;
		private SubscriberEdit regAlertPidP;
		private Label label11;
		private Label label10;
		private Label label9;
		/// <summary>
		/// Right-hand group showing the current quality tau and quality peak tau through subscribed
		/// edits bound to the regulationFilterData keys.
		/// </summary>
		private GroupBox groupBox1;
		private SubscriberEdit subscriberEdit2;
		private Label label5;
		private SubscriberEdit subscriberEdit3;
		private Label label3;
		/// <summary>
		/// "-&gt;" button that writes qualityTau and qualityPeakTau into the device's
		/// regulationFilterData set; it is enabled only while both fields are defined.
		/// </summary>
		private Button setAdvancedRegulation;
		/// <summary>
		/// Left-hand group with the two editable quality fields, both wired to
		/// updateAdvRegSettings.
		/// </summary>
		private GroupBox groupBox17;
		private SubscriberEdit qualityPeakTau;
		private Label label57;
		private SubscriberEdit qualityTau;
		private Label label56;
		/// <summary>
		/// Left-hand group with the editable plain PID P, I, D and filter fields; none of them is
		/// wired to a TextChanged handler.
		/// </summary>
		private GroupBox groupBox4;
		private SubscriberEdit editPlainFilter;
		private Label label2;
		private SubscriberEdit editPlainI;
		private SubscriberEdit editPlainD;
		private SubscriberEdit editPlainP;
		private Label label4;
		private Label label6;
		private Label label7;
		/// <summary>
		/// "-&gt;" button that sends the plain PID fields through device.SetPlainPID; no code on
		/// this page changes its Enabled state.
		/// </summary>
		private Button bnSetPlainPID;
		/// <summary>
		/// Right-hand group showing the current plain PID values from the plainPID keys.
		/// </summary>
		private GroupBox groupBox6;
		private SubscriberEdit subscriberEdit15;
		private Label label8;
		private SubscriberEdit subscriberEdit16;
		private SubscriberEdit subscriberEdit17;
		private SubscriberEdit subscriberEdit18;
		private Label label15;
		private Label label16;
		private Label label20;
		/// <summary>
		/// Container that Dispose releases when it is not null; InitializeComponent does not assign
		/// it, so the null check in Dispose matters.
		/// </summary>
		private System.ComponentModel.Container components = null;


		/// <summary>
		/// Order matters: the cache is looked up first, InitializeComponent then creates the
		/// controls, and only then can UpdateAdvRegButtons read their Undefined flags. Calling it
		/// earlier would hit null fields. If the manager returns a cache of another type, the cast
		/// throws InvalidCastException and the page is not built.
		/// </summary>
		public AdvancedRegulationSettingsPage ( TAM3CalorimeterDevice device )
		{
			this.device = device;
			// The cast to CalorimeterDeviceCache is explicit, so this line throws if the manager's
			// cache for this device has another runtime type.
			deviceCache = (CalorimeterDeviceCache) DeviceCacheManager.GetDeviceCache( device );
			InitializeComponent();
			// Sets the initial enabled state of both guarded buttons, because TextChanged has not
			// fired yet for the values the edits start with.
			UpdateAdvRegButtons();
		}

		/// <summary>
		/// Standard Form dispose pattern: managed resources (the components container) are released
		/// only when disposing is true, that is, from an explicit Dispose call. The base Form
		/// dispose runs in both cases.
		/// </summary>
		protected override void Dispose ( bool disposing )
		{
			if ( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}


		
		/// <summary>
		/// True only when none of the twelve regulation parameter edits reports Undefined. The
		/// checks run group by group (alert PID, meek PID, brace i-inhibit, thresholds), and the
		/// first group with an undefined field returns false. For example, with every field filled
		/// except regThresholdsPeak, the first three checks pass and the fourth returns false.
		/// UpdateAdvRegButtons uses this to enable buttonSetRegPars, and buttonSetRegPars_Click
		/// uses it as a guard.
		/// </summary>
		private bool AreRegParsDefined
		{
			get
			{
				if	(	 regAlertPidP.Undefined 
						|| regAlertPidI.Undefined 
						|| regAlertPidD.Undefined 
						|| regAlertPidFilter.Undefined
					)
					return false;

				// Meek PID fields, checked with the same four-term pattern as the alert PID fields
				// above.
				if	(	 regMeekPidP.Undefined 
						|| regMeekPidI.Undefined 
						|| regMeekPidD.Undefined 
						|| regMeekPidFilter.Undefined
					)
					return false;

				// The single brace i-inhibit field is checked on its own.
				if ( regBraceIInhibit.Undefined )
					return false;

				// The three twitch threshold fields are checked last; reaching the return below
				// means all twelve fields are defined.
				if	(	 regThresholdsMean.Undefined 
						|| regThresholdsStdDev.Undefined 
						|| regThresholdsPeak.Undefined 
					)
					return false;

				return true;
			}
		}


		/// <summary>
		/// Sets the Enabled state of the two guarded "-&gt;" buttons from the current Undefined
		/// flags. It runs once from the constructor and again from updateAdvRegSettings on each
		/// TextChanged of the wired fields. bnSetPlainPID is not touched here.
		/// </summary>
		private void UpdateAdvRegButtons ()
		{
			// Update the advanced regulation settings button
			bool advRegUndef =	   qualityTau.Undefined
								|| qualityPeakTau.Undefined
								;
			// Enabled only when both quality fields are defined. If either one is undefined,
			// advRegUndef is true and the button is disabled.
			setAdvancedRegulation.Enabled = ! advRegUndef;

			// Update the regulation parameter button
			bool regParUndef = AreRegParsDefined;
			// regParUndef holds AreRegParsDefined unchanged, so it is true exactly when all twelve
			// fields are defined, and the button is enabled in that case. One empty threshold
			// makes it false and disables the button.
			buttonSetRegPars.Enabled = regParUndef;
		}


		/// <summary>
		/// Shared TextChanged handler for the fourteen wired editable fields (twelve regulation
		/// parameters plus the two quality fields). It ignores its arguments and re-evaluates both
		/// buttons.
		/// </summary>
		private void updateAdvRegSettings ( object source, System.EventArgs e )
		{
			UpdateAdvRegButtons();
		}


		/// <summary>
		/// IValueProvider lookup that reads only the device cache and never queries the device. It
		/// returns the cached Value when HasValue reports the path, and null otherwise, so callers
		/// must handle null for paths not yet cached.
		/// </summary>
		public GaltaVan.DataSets.Value GetValue ( string path )
		{
			if ( deviceCache.HasValue( path ) )
				return deviceCache.GetValue( path );
			else
				return null;
		}


		/// <summary>
		/// Builds the whole page. It creates every control, suspends layout on each group box and
		/// on the form, sets positions, bindings and handlers group by group, adds children to
		/// their parents, then resumes layout. The left-hand edits use SystemColors.Window as their
		/// edit color and the right-hand mirrors use SystemColors.Control; both sides share
		/// DataSetKey strings.
		/// </summary>
		private void InitializeComponent ()
		{
			// Every control is created before any is configured, so the Controls.Add calls further
			// down always refer to objects that already exist.
			this.groupBox5 = new System.Windows.Forms.GroupBox();
			this.subscriberEdit1 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.groupBox13 = new System.Windows.Forms.GroupBox();
			this.subscriberEdit4 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label14 = new System.Windows.Forms.Label();
			this.subscriberEdit5 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label17 = new System.Windows.Forms.Label();
			this.subscriberEdit6 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label18 = new System.Windows.Forms.Label();
			this.groupBox26 = new System.Windows.Forms.GroupBox();
			this.subscriberEdit9 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label19 = new System.Windows.Forms.Label();
			this.subscriberEdit10 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.subscriberEdit11 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.subscriberEdit12 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label24 = new System.Windows.Forms.Label();
			this.label25 = new System.Windows.Forms.Label();
			this.label36 = new System.Windows.Forms.Label();
			this.label37 = new System.Windows.Forms.Label();
			this.groupBox28 = new System.Windows.Forms.GroupBox();
			this.subscriberEdit23 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label38 = new System.Windows.Forms.Label();
			this.subscriberEdit25 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.subscriberEdit27 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.subscriberEdit28 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label39 = new System.Windows.Forms.Label();
			this.label40 = new System.Windows.Forms.Label();
			this.label41 = new System.Windows.Forms.Label();
			this.buttonSetRegPars = new System.Windows.Forms.Button();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.regBraceIInhibit = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.groupBox3 = new System.Windows.Forms.GroupBox();
			this.regThresholdsPeak = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label13 = new System.Windows.Forms.Label();
			this.regThresholdsStdDev = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label12 = new System.Windows.Forms.Label();
			this.regThresholdsMean = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label1 = new System.Windows.Forms.Label();
			this.groupBox27 = new System.Windows.Forms.GroupBox();
			this.regMeekPidFilter = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label55 = new System.Windows.Forms.Label();
			this.regMeekPidI = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.regMeekPidD = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.regMeekPidP = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label59 = new System.Windows.Forms.Label();
			this.label60 = new System.Windows.Forms.Label();
			this.label61 = new System.Windows.Forms.Label();
			this.label54 = new System.Windows.Forms.Label();
			this.groupBox25 = new System.Windows.Forms.GroupBox();
			this.regAlertPidFilter = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label52 = new System.Windows.Forms.Label();
			this.regAlertPidI = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.regAlertPidD = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.regAlertPidP = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label11 = new System.Windows.Forms.Label();
			this.label10 = new System.Windows.Forms.Label();
			this.label9 = new System.Windows.Forms.Label();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.subscriberEdit2 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label5 = new System.Windows.Forms.Label();
			this.subscriberEdit3 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label3 = new System.Windows.Forms.Label();
			this.setAdvancedRegulation = new System.Windows.Forms.Button();
			this.groupBox17 = new System.Windows.Forms.GroupBox();
			this.qualityPeakTau = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label57 = new System.Windows.Forms.Label();
			this.qualityTau = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label56 = new System.Windows.Forms.Label();
			this.groupBox4 = new System.Windows.Forms.GroupBox();
			this.editPlainFilter = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label2 = new System.Windows.Forms.Label();
			this.editPlainI = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.editPlainD = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.editPlainP = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label4 = new System.Windows.Forms.Label();
			this.label6 = new System.Windows.Forms.Label();
			this.label7 = new System.Windows.Forms.Label();
			this.bnSetPlainPID = new System.Windows.Forms.Button();
			this.groupBox6 = new System.Windows.Forms.GroupBox();
			this.subscriberEdit15 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label8 = new System.Windows.Forms.Label();
			this.subscriberEdit16 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.subscriberEdit17 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.subscriberEdit18 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label15 = new System.Windows.Forms.Label();
			this.label16 = new System.Windows.Forms.Label();
			this.label20 = new System.Windows.Forms.Label();
			// Layout is suspended on all twelve group boxes and on the form while properties are
			// set in bulk; each call is matched by a ResumeLayout(false) at the end.
			this.groupBox5.SuspendLayout();
			this.groupBox13.SuspendLayout();
			this.groupBox26.SuspendLayout();
			this.groupBox28.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.groupBox3.SuspendLayout();
			this.groupBox27.SuspendLayout();
			this.groupBox25.SuspendLayout();
			this.groupBox1.SuspendLayout();
			this.groupBox17.SuspendLayout();
			this.groupBox4.SuspendLayout();
			this.groupBox6.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupBox5
			// 
			this.groupBox5.Controls.Add(this.subscriberEdit1);
			// The nested boxes in groupBox5 take the same inner coordinates as those in groupBox2
			// (alert PID at y 18, meek PID at 90, brace label at 166, thresholds at 184), so the
			// two columns line up row by row.
			this.groupBox5.Controls.Add(this.groupBox13);
			this.groupBox5.Controls.Add(this.groupBox26);
			this.groupBox5.Controls.Add(this.label37);
			this.groupBox5.Controls.Add(this.groupBox28);
			// x = 244 places this block in the right-hand column, level with groupBox2 at x = 10
			// and y = 168.
			this.groupBox5.Location = new System.Drawing.Point(244, 168);
			this.groupBox5.Name = "groupBox5";
			this.groupBox5.Size = new System.Drawing.Size(184, 284);
			this.groupBox5.TabIndex = 13;
			this.groupBox5.TabStop = false;
			this.groupBox5.Text = "Set regulation parameters";
			// 
			// subscriberEdit1
			// 
			this.subscriberEdit1.AllowFocus = false;
			this.subscriberEdit1.BackColor = System.Drawing.Color.Transparent;
			// Same key as regBraceIInhibit. This mirror has Subscribe set and uses the Control
			// edit color, while its editable twin uses Window.
			this.subscriberEdit1.DataSetKey = "persistentData.publicData.regulationData.braceIInhibitTau";
			this.subscriberEdit1.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit1.Format = "#######e";
			this.subscriberEdit1.Location = new System.Drawing.Point(108, 164);
			this.subscriberEdit1.Name = "subscriberEdit1";
			this.subscriberEdit1.ParsePrefix = false;
			this.subscriberEdit1.ReadOnlyDefault = false;
			this.subscriberEdit1.Size = new System.Drawing.Size(46, 20);
			this.subscriberEdit1.Subscribe = true;
			this.subscriberEdit1.TabIndex = 11;
			this.subscriberEdit1.TabStop = false;
			// The brace i-inhibit value is shown in unit "s", like the filter fields.
			this.subscriberEdit1.WantedUnit = "s";
			// 
			// groupBox13
			// 
			this.groupBox13.Controls.Add(this.subscriberEdit4);
			this.groupBox13.Controls.Add(this.label14);
			this.groupBox13.Controls.Add(this.subscriberEdit5);
			this.groupBox13.Controls.Add(this.label17);
			this.groupBox13.Controls.Add(this.subscriberEdit6);
			this.groupBox13.Controls.Add(this.label18);
			this.groupBox13.Location = new System.Drawing.Point(10, 184);
			this.groupBox13.Name = "groupBox13";
			this.groupBox13.Size = new System.Drawing.Size(166, 92);
			this.groupBox13.TabIndex = 10;
			this.groupBox13.TabStop = false;
			this.groupBox13.Text = "Twitch thresholds";
			// 
			// subscriberEdit4
			// 
			this.subscriberEdit4.AllowFocus = false;
			this.subscriberEdit4.BackColor = System.Drawing.Color.Transparent;
			// The threshold mirrors use unit "W" with UsePrefix, unlike the tau and PID fields,
			// which set ParsePrefix to false.
			this.subscriberEdit4.DataSetKey = "persistentData.publicData.regulationData.thresholds.peak";
			this.subscriberEdit4.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit4.Format = "#######e";
			this.subscriberEdit4.Location = new System.Drawing.Point(92, 64);
			this.subscriberEdit4.Name = "subscriberEdit4";
			this.subscriberEdit4.ReadOnlyDefault = false;
			this.subscriberEdit4.Size = new System.Drawing.Size(46, 20);
			this.subscriberEdit4.Subscribe = true;
			this.subscriberEdit4.TabIndex = 10;
			this.subscriberEdit4.TabStop = false;
			this.subscriberEdit4.UsePrefix = true;
			this.subscriberEdit4.WantedUnit = "W";
			// 
			// label14
			// 
			this.label14.Location = new System.Drawing.Point(12, 66);
			this.label14.Name = "label14";
			this.label14.Size = new System.Drawing.Size(46, 14);
			this.label14.TabIndex = 9;
			this.label14.Text = "Peak:";
			// 
			// subscriberEdit5
			// 
			this.subscriberEdit5.AllowFocus = false;
			this.subscriberEdit5.BackColor = System.Drawing.Color.Transparent;
			// Standard deviation threshold mirror; same unit settings as the peak and mean
			// mirrors.
			this.subscriberEdit5.DataSetKey = "persistentData.publicData.regulationData.thresholds.stdDev";
			this.subscriberEdit5.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit5.Format = "#######e";
			this.subscriberEdit5.Location = new System.Drawing.Point(92, 40);
			this.subscriberEdit5.Name = "subscriberEdit5";
			this.subscriberEdit5.ReadOnlyDefault = false;
			this.subscriberEdit5.Size = new System.Drawing.Size(46, 20);
			this.subscriberEdit5.Subscribe = true;
			this.subscriberEdit5.TabIndex = 8;
			this.subscriberEdit5.TabStop = false;
			this.subscriberEdit5.UsePrefix = true;
			this.subscriberEdit5.WantedUnit = "W";
			// 
			// label17
			// 
			this.label17.Location = new System.Drawing.Point(12, 44);
			this.label17.Name = "label17";
			this.label17.Size = new System.Drawing.Size(46, 14);
			this.label17.TabIndex = 7;
			this.label17.Text = "Std dev:";
			// 
			// subscriberEdit6
			// 
			this.subscriberEdit6.AllowFocus = false;
			this.subscriberEdit6.BackColor = System.Drawing.Color.Transparent;
			// Mean threshold mirror; it sits at the top of the threshold box (y 16), above std dev
			// (40) and peak (64).
			this.subscriberEdit6.DataSetKey = "persistentData.publicData.regulationData.thresholds.mean";
			this.subscriberEdit6.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit6.Format = "#######e";
			this.subscriberEdit6.Location = new System.Drawing.Point(92, 16);
			this.subscriberEdit6.Name = "subscriberEdit6";
			this.subscriberEdit6.ReadOnlyDefault = false;
			this.subscriberEdit6.Size = new System.Drawing.Size(46, 20);
			this.subscriberEdit6.Subscribe = true;
			this.subscriberEdit6.TabIndex = 6;
			this.subscriberEdit6.TabStop = false;
			this.subscriberEdit6.UsePrefix = true;
			this.subscriberEdit6.WantedUnit = "W";
			// 
			// label18
			// 
			this.label18.Location = new System.Drawing.Point(12, 18);
			this.label18.Name = "label18";
			this.label18.Size = new System.Drawing.Size(46, 14);
			this.label18.TabIndex = 0;
			this.label18.Text = "Mean:";
			// 
			// groupBox26
			// 
			this.groupBox26.Controls.Add(this.subscriberEdit9);
			this.groupBox26.Controls.Add(this.label19);
			this.groupBox26.Controls.Add(this.subscriberEdit10);
			this.groupBox26.Controls.Add(this.subscriberEdit11);
			this.groupBox26.Controls.Add(this.subscriberEdit12);
			this.groupBox26.Controls.Add(this.label24);
			this.groupBox26.Controls.Add(this.label25);
			this.groupBox26.Controls.Add(this.label36);
			this.groupBox26.Location = new System.Drawing.Point(10, 90);
			this.groupBox26.Name = "groupBox26";
			this.groupBox26.Size = new System.Drawing.Size(166, 68);
			this.groupBox26.TabIndex = 9;
			this.groupBox26.TabStop = false;
			this.groupBox26.Text = "Meek PID";
			// 
			// subscriberEdit9
			// 
			this.subscriberEdit9.AllowFocus = false;
			this.subscriberEdit9.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit9.DataSetKey = "persistentData.publicData.regulationData.meekPID.filter";
			this.subscriberEdit9.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit9.Format = "#######e";
			this.subscriberEdit9.Location = new System.Drawing.Point(38, 42);
			this.subscriberEdit9.Name = "subscriberEdit9";
			this.subscriberEdit9.ParsePrefix = false;
			this.subscriberEdit9.ReadOnlyDefault = false;
			this.subscriberEdit9.Size = new System.Drawing.Size(54, 20);
			this.subscriberEdit9.Subscribe = true;
			this.subscriberEdit9.TabIndex = 13;
			this.subscriberEdit9.TabStop = false;
			this.subscriberEdit9.WantedUnit = "s";
			// 
			// label19
			// 
			this.label19.Location = new System.Drawing.Point(8, 46);
			this.label19.Name = "label19";
			this.label19.Size = new System.Drawing.Size(36, 14);
			this.label19.TabIndex = 12;
			this.label19.Text = "Filter:";
			// 
			// subscriberEdit10
			// 
			this.subscriberEdit10.AllowFocus = false;
			this.subscriberEdit10.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit10.DataSetKey = "persistentData.publicData.regulationData.meekPID.i";
			this.subscriberEdit10.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit10.Format = "#######e";
			this.subscriberEdit10.Location = new System.Drawing.Point(72, 18);
			this.subscriberEdit10.Name = "subscriberEdit10";
			this.subscriberEdit10.ParsePrefix = false;
			this.subscriberEdit10.ReadOnlyDefault = false;
			this.subscriberEdit10.Size = new System.Drawing.Size(34, 20);
			this.subscriberEdit10.Subscribe = true;
			this.subscriberEdit10.TabIndex = 9;
			this.subscriberEdit10.TabStop = false;
			// 
			// subscriberEdit11
			// 
			this.subscriberEdit11.AllowFocus = false;
			this.subscriberEdit11.BackColor = System.Drawing.Color.Transparent;
			// Meek PID D mirror, bound to the meekPID.d key.
			this.subscriberEdit11.DataSetKey = "persistentData.publicData.regulationData.meekPID.d";
			this.subscriberEdit11.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit11.Format = "#######e";
			this.subscriberEdit11.Location = new System.Drawing.Point(122, 18);
			this.subscriberEdit11.Name = "subscriberEdit11";
			this.subscriberEdit11.ParsePrefix = false;
			this.subscriberEdit11.ReadOnlyDefault = false;
			this.subscriberEdit11.Size = new System.Drawing.Size(34, 20);
			this.subscriberEdit11.Subscribe = true;
			this.subscriberEdit11.TabIndex = 10;
			this.subscriberEdit11.TabStop = false;
			// 
			// subscriberEdit12
			// 
			this.subscriberEdit12.AllowFocus = false;
			this.subscriberEdit12.BackColor = System.Drawing.Color.Transparent;
			// Meek PID P mirror, bound to the meekPID.p key.
			this.subscriberEdit12.DataSetKey = "persistentData.publicData.regulationData.meekPID.p";
			this.subscriberEdit12.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit12.Format = "#######e";
			this.subscriberEdit12.Location = new System.Drawing.Point(22, 18);
			this.subscriberEdit12.Name = "subscriberEdit12";
			this.subscriberEdit12.ParsePrefix = false;
			this.subscriberEdit12.ReadOnlyDefault = false;
			this.subscriberEdit12.Size = new System.Drawing.Size(34, 20);
			this.subscriberEdit12.Subscribe = true;
			this.subscriberEdit12.TabIndex = 11;
			this.subscriberEdit12.TabStop = false;
			// 
			// label24
			// 
			this.label24.Location = new System.Drawing.Point(108, 21);
			this.label24.Name = "label24";
			this.label24.Size = new System.Drawing.Size(16, 14);
			this.label24.TabIndex = 8;
			this.label24.Text = "D:";
			// 
			// label25
			// 
			this.label25.Location = new System.Drawing.Point(62, 21);
			this.label25.Name = "label25";
			this.label25.Size = new System.Drawing.Size(12, 14);
			this.label25.TabIndex = 7;
			this.label25.Text = "I:";
			// 
			// label36
			// 
			this.label36.Location = new System.Drawing.Point(8, 21);
			this.label36.Name = "label36";
			this.label36.Size = new System.Drawing.Size(16, 14);
			this.label36.TabIndex = 6;
			this.label36.Text = "P:";
			// 
			// label37
			// 
			this.label37.Location = new System.Drawing.Point(10, 166);
			this.label37.Name = "label37";
			this.label37.Size = new System.Drawing.Size(82, 16);
			this.label37.TabIndex = 8;
			this.label37.Text = "Brace i-inhibit:";
			// 
			// groupBox28
			// 
			this.groupBox28.Controls.Add(this.subscriberEdit23);
			this.groupBox28.Controls.Add(this.label38);
			this.groupBox28.Controls.Add(this.subscriberEdit25);
			this.groupBox28.Controls.Add(this.subscriberEdit27);
			this.groupBox28.Controls.Add(this.subscriberEdit28);
			this.groupBox28.Controls.Add(this.label39);
			this.groupBox28.Controls.Add(this.label40);
			this.groupBox28.Controls.Add(this.label41);
			// The alert PID box is the topmost block inside each regulation parameter group.
			this.groupBox28.Location = new System.Drawing.Point(10, 18);
			this.groupBox28.Name = "groupBox28";
			this.groupBox28.Size = new System.Drawing.Size(166, 68);
			this.groupBox28.TabIndex = 6;
			this.groupBox28.TabStop = false;
			this.groupBox28.Text = "Alert PID";
			// 
			// subscriberEdit23
			// 
			this.subscriberEdit23.AllowFocus = false;
			this.subscriberEdit23.BackColor = System.Drawing.Color.Transparent;
			// Alert PID filter mirror, bound to the same key as regAlertPidFilter.
			this.subscriberEdit23.DataSetKey = "persistentData.publicData.regulationData.alertPID.filter";
			this.subscriberEdit23.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit23.Format = "#######e";
			this.subscriberEdit23.Location = new System.Drawing.Point(38, 42);
			this.subscriberEdit23.Name = "subscriberEdit23";
			this.subscriberEdit23.ParsePrefix = false;
			this.subscriberEdit23.ReadOnlyDefault = false;
			this.subscriberEdit23.Size = new System.Drawing.Size(54, 20);
			this.subscriberEdit23.Subscribe = true;
			this.subscriberEdit23.TabIndex = 13;
			this.subscriberEdit23.TabStop = false;
			this.subscriberEdit23.WantedUnit = "s";
			// 
			// label38
			// 
			this.label38.Location = new System.Drawing.Point(8, 46);
			this.label38.Name = "label38";
			this.label38.Size = new System.Drawing.Size(36, 14);
			this.label38.TabIndex = 12;
			this.label38.Text = "Filter:";
			// 
			// subscriberEdit25
			// 
			this.subscriberEdit25.AllowFocus = false;
			this.subscriberEdit25.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit25.DataSetKey = "persistentData.publicData.regulationData.alertPID.i";
			this.subscriberEdit25.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit25.Format = "#######e";
			this.subscriberEdit25.Location = new System.Drawing.Point(72, 18);
			this.subscriberEdit25.Name = "subscriberEdit25";
			this.subscriberEdit25.ParsePrefix = false;
			this.subscriberEdit25.ReadOnlyDefault = false;
			this.subscriberEdit25.Size = new System.Drawing.Size(34, 20);
			this.subscriberEdit25.Subscribe = true;
			this.subscriberEdit25.TabIndex = 9;
			this.subscriberEdit25.TabStop = false;
			// 
			// subscriberEdit27
			// 
			this.subscriberEdit27.AllowFocus = false;
			this.subscriberEdit27.BackColor = System.Drawing.Color.Transparent;
			// Alert PID D mirror, bound to the alertPID.d key.
			this.subscriberEdit27.DataSetKey = "persistentData.publicData.regulationData.alertPID.d";
			this.subscriberEdit27.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit27.Format = "#######e";
			this.subscriberEdit27.Location = new System.Drawing.Point(122, 18);
			this.subscriberEdit27.Name = "subscriberEdit27";
			this.subscriberEdit27.ParsePrefix = false;
			this.subscriberEdit27.ReadOnlyDefault = false;
			this.subscriberEdit27.Size = new System.Drawing.Size(34, 20);
			this.subscriberEdit27.Subscribe = true;
			this.subscriberEdit27.TabIndex = 10;
			this.subscriberEdit27.TabStop = false;
			// 
			// subscriberEdit28
			// 
			this.subscriberEdit28.AllowFocus = false;
			this.subscriberEdit28.BackColor = System.Drawing.Color.Transparent;
			// Alert PID P mirror, bound to the alertPID.p key.
			this.subscriberEdit28.DataSetKey = "persistentData.publicData.regulationData.alertPID.p";
			this.subscriberEdit28.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit28.Format = "#######e";
			this.subscriberEdit28.Location = new System.Drawing.Point(22, 18);
			this.subscriberEdit28.Name = "subscriberEdit28";
			this.subscriberEdit28.ParsePrefix = false;
			this.subscriberEdit28.ReadOnlyDefault = false;
			this.subscriberEdit28.Size = new System.Drawing.Size(34, 20);
			this.subscriberEdit28.Subscribe = true;
			this.subscriberEdit28.TabIndex = 11;
			this.subscriberEdit28.TabStop = false;
			// 
			// label39
			// 
			this.label39.Location = new System.Drawing.Point(108, 21);
			this.label39.Name = "label39";
			this.label39.Size = new System.Drawing.Size(16, 14);
			this.label39.TabIndex = 8;
			this.label39.Text = "D:";
			// 
			// label40
			// 
			this.label40.Location = new System.Drawing.Point(62, 21);
			this.label40.Name = "label40";
			this.label40.Size = new System.Drawing.Size(12, 14);
			this.label40.TabIndex = 7;
			this.label40.Text = "I:";
			// 
			// label41
			// 
			this.label41.Location = new System.Drawing.Point(8, 21);
			this.label41.Name = "label41";
			this.label41.Size = new System.Drawing.Size(16, 14);
			this.label41.TabIndex = 6;
			this.label41.Text = "P:";
			// 
			// buttonSetRegPars
			// 
			this.buttonSetRegPars.Location = new System.Drawing.Point(202, 280);
			this.buttonSetRegPars.Name = "buttonSetRegPars";
			this.buttonSetRegPars.Size = new System.Drawing.Size(34, 23);
			this.buttonSetRegPars.TabIndex = 12;
			this.buttonSetRegPars.Text = "->";
			// Clicking runs buttonSetRegPars_Click, which repeats the AreRegParsDefined check
			// before transferring anything.
			this.buttonSetRegPars.Click += new System.EventHandler(this.buttonSetRegPars_Click);
			// 
			// groupBox2
			// 
			this.groupBox2.Controls.Add(this.regBraceIInhibit);
			this.groupBox2.Controls.Add(this.groupBox3);
			this.groupBox2.Controls.Add(this.groupBox27);
			this.groupBox2.Controls.Add(this.label54);
			this.groupBox2.Controls.Add(this.groupBox25);
			this.groupBox2.Location = new System.Drawing.Point(10, 168);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(184, 284);
			this.groupBox2.TabIndex = 11;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Set regulation parameters";
			// 
			// regBraceIInhibit
			// 
			this.regBraceIInhibit.AllowFocus = false;
			this.regBraceIInhibit.BackColor = System.Drawing.Color.Transparent;
			// Editable brace i-inhibit field. Its DataSetKey is also the target of
			// TransferToDataSet in buttonSetRegPars_Click.
			this.regBraceIInhibit.DataSetKey = "persistentData.publicData.regulationData.braceIInhibitTau";
			this.regBraceIInhibit.EditColor = System.Drawing.SystemColors.Window;
			this.regBraceIInhibit.Format = "#######e";
			this.regBraceIInhibit.Location = new System.Drawing.Point(108, 164);
			this.regBraceIInhibit.Name = "regBraceIInhibit";
			this.regBraceIInhibit.ParsePrefix = false;
			this.regBraceIInhibit.ReadOnlyDefault = false;
			this.regBraceIInhibit.Size = new System.Drawing.Size(46, 20);
			this.regBraceIInhibit.Subscribe = true;
			this.regBraceIInhibit.TabIndex = 11;
			this.regBraceIInhibit.TabStop = false;
			this.regBraceIInhibit.WantedUnit = "s";
			// Every edit here re-runs UpdateAdvRegButtons, so the send button follows the
			// Undefined state as the user types.
			this.regBraceIInhibit.TextChanged += new System.EventHandler(this.updateAdvRegSettings);
			// 
			// groupBox3
			// 
			this.groupBox3.Controls.Add(this.regThresholdsPeak);
			this.groupBox3.Controls.Add(this.label13);
			this.groupBox3.Controls.Add(this.regThresholdsStdDev);
			this.groupBox3.Controls.Add(this.label12);
			this.groupBox3.Controls.Add(this.regThresholdsMean);
			this.groupBox3.Controls.Add(this.label1);
			this.groupBox3.Location = new System.Drawing.Point(10, 184);
			this.groupBox3.Name = "groupBox3";
			this.groupBox3.Size = new System.Drawing.Size(166, 92);
			this.groupBox3.TabIndex = 10;
			this.groupBox3.TabStop = false;
			this.groupBox3.Text = "Twitch thresholds";
			// 
			// regThresholdsPeak
			// 
			this.regThresholdsPeak.AllowFocus = false;
			this.regThresholdsPeak.BackColor = System.Drawing.Color.Transparent;
			// Editable peak threshold; its key and unit settings match subscriberEdit4 on the
			// right.
			this.regThresholdsPeak.DataSetKey = "persistentData.publicData.regulationData.thresholds.peak";
			this.regThresholdsPeak.EditColor = System.Drawing.SystemColors.Window;
			this.regThresholdsPeak.Format = "#######e";
			this.regThresholdsPeak.Location = new System.Drawing.Point(92, 64);
			this.regThresholdsPeak.Name = "regThresholdsPeak";
			this.regThresholdsPeak.ReadOnlyDefault = false;
			this.regThresholdsPeak.Size = new System.Drawing.Size(46, 20);
			this.regThresholdsPeak.Subscribe = true;
			this.regThresholdsPeak.TabIndex = 10;
			this.regThresholdsPeak.TabStop = false;
			this.regThresholdsPeak.UsePrefix = true;
			this.regThresholdsPeak.WantedUnit = "W";
			// Wired like the other regulation parameter fields so that clearing this field
			// disables buttonSetRegPars.
			this.regThresholdsPeak.TextChanged += new System.EventHandler(this.updateAdvRegSettings);
			// 
			// label13
			// 
			this.label13.Location = new System.Drawing.Point(12, 66);
			this.label13.Name = "label13";
			this.label13.Size = new System.Drawing.Size(46, 14);
			this.label13.TabIndex = 9;
			this.label13.Text = "Peak:";
			// 
			// regThresholdsStdDev
			// 
			this.regThresholdsStdDev.AllowFocus = false;
			this.regThresholdsStdDev.BackColor = System.Drawing.Color.Transparent;
			// Editable standard deviation threshold, in unit "W" with UsePrefix.
			this.regThresholdsStdDev.DataSetKey = "persistentData.publicData.regulationData.thresholds.stdDev";
			this.regThresholdsStdDev.EditColor = System.Drawing.SystemColors.Window;
			this.regThresholdsStdDev.Format = "#######e";
			this.regThresholdsStdDev.Location = new System.Drawing.Point(92, 40);
			this.regThresholdsStdDev.Name = "regThresholdsStdDev";
			this.regThresholdsStdDev.ReadOnlyDefault = false;
			this.regThresholdsStdDev.Size = new System.Drawing.Size(46, 20);
			this.regThresholdsStdDev.Subscribe = true;
			this.regThresholdsStdDev.TabIndex = 8;
			this.regThresholdsStdDev.TabStop = false;
			this.regThresholdsStdDev.UsePrefix = true;
			this.regThresholdsStdDev.WantedUnit = "W";
			// TextChanged re-evaluates both buttons, not just the regulation parameter button.
			this.regThresholdsStdDev.TextChanged += new System.EventHandler(this.updateAdvRegSettings);
			// 
			// label12
			// 
			this.label12.Location = new System.Drawing.Point(12, 44);
			this.label12.Name = "label12";
			this.label12.Size = new System.Drawing.Size(46, 14);
			this.label12.TabIndex = 7;
			this.label12.Text = "Std dev:";
			// 
			// regThresholdsMean
			// 
			this.regThresholdsMean.AllowFocus = false;
			this.regThresholdsMean.BackColor = System.Drawing.Color.Transparent;
			// Editable mean threshold; it is the tenth field transferred in
			// buttonSetRegPars_Click.
			this.regThresholdsMean.DataSetKey = "persistentData.publicData.regulationData.thresholds.mean";
			this.regThresholdsMean.EditColor = System.Drawing.SystemColors.Window;
			this.regThresholdsMean.Format = "#######e";
			this.regThresholdsMean.Location = new System.Drawing.Point(92, 16);
			this.regThresholdsMean.Name = "regThresholdsMean";
			this.regThresholdsMean.ReadOnlyDefault = false;
			this.regThresholdsMean.Size = new System.Drawing.Size(46, 20);
			this.regThresholdsMean.Subscribe = true;
			this.regThresholdsMean.TabIndex = 6;
			this.regThresholdsMean.TabStop = false;
			this.regThresholdsMean.UsePrefix = true;
			this.regThresholdsMean.WantedUnit = "W";
			// Same re-evaluation hook as the other threshold fields.
			this.regThresholdsMean.TextChanged += new System.EventHandler(this.updateAdvRegSettings);
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(12, 18);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(46, 14);
			this.label1.TabIndex = 0;
			this.label1.Text = "Mean:";
			// 
			// groupBox27
			// 
			this.groupBox27.Controls.Add(this.regMeekPidFilter);
			this.groupBox27.Controls.Add(this.label55);
			this.groupBox27.Controls.Add(this.regMeekPidI);
			this.groupBox27.Controls.Add(this.regMeekPidD);
			this.groupBox27.Controls.Add(this.regMeekPidP);
			this.groupBox27.Controls.Add(this.label59);
			this.groupBox27.Controls.Add(this.label60);
			this.groupBox27.Controls.Add(this.label61);
			this.groupBox27.Location = new System.Drawing.Point(10, 90);
			this.groupBox27.Name = "groupBox27";
			this.groupBox27.Size = new System.Drawing.Size(166, 68);
			this.groupBox27.TabIndex = 9;
			this.groupBox27.TabStop = false;
			this.groupBox27.Text = "Meek PID";
			// 
			// regMeekPidFilter
			// 
			this.regMeekPidFilter.AllowFocus = false;
			this.regMeekPidFilter.BackColor = System.Drawing.Color.Transparent;
			// Editable meek PID filter in unit "s". Unlike its right-hand twin, this edit does not
			// set Subscribe.
			this.regMeekPidFilter.DataSetKey = "persistentData.publicData.regulationData.meekPID.filter";
			this.regMeekPidFilter.EditColor = System.Drawing.SystemColors.Window;
			this.regMeekPidFilter.Format = "#######e";
			this.regMeekPidFilter.Location = new System.Drawing.Point(38, 42);
			this.regMeekPidFilter.Name = "regMeekPidFilter";
			this.regMeekPidFilter.ParsePrefix = false;
			this.regMeekPidFilter.ReadOnlyDefault = false;
			this.regMeekPidFilter.Size = new System.Drawing.Size(54, 20);
			this.regMeekPidFilter.TabIndex = 13;
			this.regMeekPidFilter.TabStop = false;
			this.regMeekPidFilter.WantedUnit = "s";
			// The four meek PID fields share the same TextChanged hook.
			this.regMeekPidFilter.TextChanged += new System.EventHandler(this.updateAdvRegSettings);
			// 
			// label55
			// 
			this.label55.Location = new System.Drawing.Point(8, 46);
			this.label55.Name = "label55";
			this.label55.Size = new System.Drawing.Size(36, 14);
			this.label55.TabIndex = 12;
			this.label55.Text = "Filter:";
			// 
			// regMeekPidI
			// 
			this.regMeekPidI.AllowFocus = false;
			this.regMeekPidI.BackColor = System.Drawing.Color.Transparent;
			this.regMeekPidI.DataSetKey = "persistentData.publicData.regulationData.meekPID.i";
			this.regMeekPidI.EditColor = System.Drawing.SystemColors.Window;
			this.regMeekPidI.Format = "#######e";
			this.regMeekPidI.Location = new System.Drawing.Point(72, 18);
			this.regMeekPidI.Name = "regMeekPidI";
			this.regMeekPidI.ParsePrefix = false;
			this.regMeekPidI.ReadOnlyDefault = false;
			this.regMeekPidI.Size = new System.Drawing.Size(34, 20);
			this.regMeekPidI.TabIndex = 9;
			this.regMeekPidI.TabStop = false;
			this.regMeekPidI.TextChanged += new System.EventHandler(this.updateAdvRegSettings);
			// 
			// regMeekPidD
			// 
			this.regMeekPidD.AllowFocus = false;
			this.regMeekPidD.BackColor = System.Drawing.Color.Transparent;
			// Editable meek PID D term.
			this.regMeekPidD.DataSetKey = "persistentData.publicData.regulationData.meekPID.d";
			this.regMeekPidD.EditColor = System.Drawing.SystemColors.Window;
			this.regMeekPidD.Format = "#######e";
			this.regMeekPidD.Location = new System.Drawing.Point(122, 18);
			this.regMeekPidD.Name = "regMeekPidD";
			this.regMeekPidD.ParsePrefix = false;
			this.regMeekPidD.ReadOnlyDefault = false;
			this.regMeekPidD.Size = new System.Drawing.Size(34, 20);
			this.regMeekPidD.TabIndex = 10;
			this.regMeekPidD.TabStop = false;
			this.regMeekPidD.TextChanged += new System.EventHandler(this.updateAdvRegSettings);
			// 
			// regMeekPidP
			// 
			this.regMeekPidP.AllowFocus = false;
			this.regMeekPidP.BackColor = System.Drawing.Color.Transparent;
			// Editable meek PID P term; AreRegParsDefined checks it first in its group.
			this.regMeekPidP.DataSetKey = "persistentData.publicData.regulationData.meekPID.p";
			this.regMeekPidP.EditColor = System.Drawing.SystemColors.Window;
			this.regMeekPidP.Format = "#######e";
			this.regMeekPidP.Location = new System.Drawing.Point(22, 18);
			this.regMeekPidP.Name = "regMeekPidP";
			this.regMeekPidP.ParsePrefix = false;
			this.regMeekPidP.ReadOnlyDefault = false;
			this.regMeekPidP.Size = new System.Drawing.Size(34, 20);
			this.regMeekPidP.TabIndex = 11;
			this.regMeekPidP.TabStop = false;
			this.regMeekPidP.TextChanged += new System.EventHandler(this.updateAdvRegSettings);
			// 
			// label59
			// 
			this.label59.Location = new System.Drawing.Point(108, 21);
			this.label59.Name = "label59";
			this.label59.Size = new System.Drawing.Size(16, 14);
			this.label59.TabIndex = 8;
			this.label59.Text = "D:";
			// 
			// label60
			// 
			this.label60.Location = new System.Drawing.Point(62, 21);
			this.label60.Name = "label60";
			this.label60.Size = new System.Drawing.Size(12, 14);
			this.label60.TabIndex = 7;
			this.label60.Text = "I:";
			// 
			// label61
			// 
			this.label61.Location = new System.Drawing.Point(8, 21);
			this.label61.Name = "label61";
			this.label61.Size = new System.Drawing.Size(16, 14);
			this.label61.TabIndex = 6;
			this.label61.Text = "P:";
			// 
			// label54
			// 
			this.label54.Location = new System.Drawing.Point(10, 166);
			this.label54.Name = "label54";
			this.label54.Size = new System.Drawing.Size(82, 16);
			this.label54.TabIndex = 8;
			this.label54.Text = "Brace i-inhibit:";
			// 
			// groupBox25
			// 
			this.groupBox25.Controls.Add(this.regAlertPidFilter);
			this.groupBox25.Controls.Add(this.label52);
			this.groupBox25.Controls.Add(this.regAlertPidI);
			this.groupBox25.Controls.Add(this.regAlertPidD);
			this.groupBox25.Controls.Add(this.regAlertPidP);
			this.groupBox25.Controls.Add(this.label11);
			this.groupBox25.Controls.Add(this.label10);
			this.groupBox25.Controls.Add(this.label9);
			this.groupBox25.Location = new System.Drawing.Point(10, 18);
			this.groupBox25.Name = "groupBox25";
			this.groupBox25.Size = new System.Drawing.Size(166, 68);
			this.groupBox25.TabIndex = 6;
			this.groupBox25.TabStop = false;
			this.groupBox25.Text = "Alert PID";
			// 
			// regAlertPidFilter
			// 
			this.regAlertPidFilter.AllowFocus = false;
			this.regAlertPidFilter.BackColor = System.Drawing.Color.Transparent;
			// Editable alert PID filter in unit "s"; it is the last alert field transferred.
			this.regAlertPidFilter.DataSetKey = "persistentData.publicData.regulationData.alertPID.filter";
			this.regAlertPidFilter.EditColor = System.Drawing.SystemColors.Window;
			this.regAlertPidFilter.Format = "#######e";
			this.regAlertPidFilter.Location = new System.Drawing.Point(38, 42);
			this.regAlertPidFilter.Name = "regAlertPidFilter";
			this.regAlertPidFilter.ParsePrefix = false;
			this.regAlertPidFilter.ReadOnlyDefault = false;
			this.regAlertPidFilter.Size = new System.Drawing.Size(54, 20);
			this.regAlertPidFilter.TabIndex = 13;
			this.regAlertPidFilter.TabStop = false;
			this.regAlertPidFilter.WantedUnit = "s";
			// The alert PID fields are the first group AreRegParsDefined checks.
			this.regAlertPidFilter.TextChanged += new System.EventHandler(this.updateAdvRegSettings);
			// 
			// label52
			// 
			this.label52.Location = new System.Drawing.Point(8, 46);
			this.label52.Name = "label52";
			this.label52.Size = new System.Drawing.Size(36, 14);
			this.label52.TabIndex = 12;
			this.label52.Text = "Filter:";
			// 
			// regAlertPidI
			// 
			this.regAlertPidI.AllowFocus = false;
			this.regAlertPidI.BackColor = System.Drawing.Color.Transparent;
			this.regAlertPidI.DataSetKey = "persistentData.publicData.regulationData.alertPID.i";
			this.regAlertPidI.EditColor = System.Drawing.SystemColors.Window;
			this.regAlertPidI.Format = "#######e";
			this.regAlertPidI.Location = new System.Drawing.Point(72, 18);
			this.regAlertPidI.Name = "regAlertPidI";
			this.regAlertPidI.ParsePrefix = false;
			this.regAlertPidI.ReadOnlyDefault = false;
			this.regAlertPidI.Size = new System.Drawing.Size(34, 20);
			this.regAlertPidI.TabIndex = 9;
			this.regAlertPidI.TabStop = false;
			this.regAlertPidI.TextChanged += new System.EventHandler(this.updateAdvRegSettings);
			// 
			// regAlertPidD
			// 
			this.regAlertPidD.AllowFocus = false;
			this.regAlertPidD.BackColor = System.Drawing.Color.Transparent;
			// Editable alert PID D term.
			this.regAlertPidD.DataSetKey = "persistentData.publicData.regulationData.alertPID.d";
			this.regAlertPidD.EditColor = System.Drawing.SystemColors.Window;
			this.regAlertPidD.Format = "#######e";
			this.regAlertPidD.Location = new System.Drawing.Point(122, 18);
			this.regAlertPidD.Name = "regAlertPidD";
			this.regAlertPidD.ParsePrefix = false;
			this.regAlertPidD.ReadOnlyDefault = false;
			this.regAlertPidD.Size = new System.Drawing.Size(34, 20);
			this.regAlertPidD.TabIndex = 10;
			this.regAlertPidD.TabStop = false;
			this.regAlertPidD.TextChanged += new System.EventHandler(this.updateAdvRegSettings);
			// 
			// regAlertPidP
			// 
			this.regAlertPidP.AllowFocus = false;
			this.regAlertPidP.BackColor = System.Drawing.Color.Transparent;
			// Editable alert PID P term; buttonSetRegPars_Click transfers it first.
			this.regAlertPidP.DataSetKey = "persistentData.publicData.regulationData.alertPID.p";
			this.regAlertPidP.EditColor = System.Drawing.SystemColors.Window;
			this.regAlertPidP.Format = "#######e";
			this.regAlertPidP.Location = new System.Drawing.Point(22, 18);
			this.regAlertPidP.Name = "regAlertPidP";
			this.regAlertPidP.ParsePrefix = false;
			this.regAlertPidP.ReadOnlyDefault = false;
			this.regAlertPidP.Size = new System.Drawing.Size(34, 20);
			this.regAlertPidP.TabIndex = 11;
			this.regAlertPidP.TabStop = false;
			this.regAlertPidP.TextChanged += new System.EventHandler(this.updateAdvRegSettings);
			// 
			// label11
			// 
			this.label11.Location = new System.Drawing.Point(108, 21);
			this.label11.Name = "label11";
			this.label11.Size = new System.Drawing.Size(16, 14);
			this.label11.TabIndex = 8;
			this.label11.Text = "D:";
			// 
			// label10
			// 
			this.label10.Location = new System.Drawing.Point(62, 21);
			this.label10.Name = "label10";
			this.label10.Size = new System.Drawing.Size(12, 14);
			this.label10.TabIndex = 7;
			this.label10.Text = "I:";
			// 
			// label9
			// 
			this.label9.Location = new System.Drawing.Point(8, 21);
			this.label9.Name = "label9";
			this.label9.Size = new System.Drawing.Size(16, 14);
			this.label9.TabIndex = 6;
			this.label9.Text = "P:";
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.subscriberEdit2);
			this.groupBox1.Controls.Add(this.label5);
			this.groupBox1.Controls.Add(this.subscriberEdit3);
			this.groupBox1.Controls.Add(this.label3);
			// Right-hand column at y 86, level with the editable groupBox17.
			this.groupBox1.Location = new System.Drawing.Point(244, 86);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(184, 78);
			this.groupBox1.TabIndex = 8;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Current advanced regulation settings";
			// 
			// subscriberEdit2
			// 
			this.subscriberEdit2.AllowFocus = false;
			this.subscriberEdit2.BackColor = System.Drawing.Color.Transparent;
			// Mirror of qualityPeakTau, with ExtractValueUnit false and no WantedUnit, matching
			// the editable quality fields.
			this.subscriberEdit2.DataSetKey = "persistentData.publicData.regulationFilterData.qualityPeakTau";
			this.subscriberEdit2.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit2.ExtractValueUnit = false;
			this.subscriberEdit2.Format = "#######e";
			this.subscriberEdit2.Location = new System.Drawing.Point(106, 50);
			this.subscriberEdit2.Name = "subscriberEdit2";
			this.subscriberEdit2.ParsePrefix = false;
			this.subscriberEdit2.ReadOnlyDefault = false;
			this.subscriberEdit2.Size = new System.Drawing.Size(64, 20);
			this.subscriberEdit2.Subscribe = true;
			this.subscriberEdit2.TabIndex = 4;
			this.subscriberEdit2.TabStop = false;
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(16, 26);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(70, 14);
			this.label5.TabIndex = 2;
			this.label5.Text = "Quality tau:";
			// 
			// subscriberEdit3
			// 
			this.subscriberEdit3.AllowFocus = false;
			this.subscriberEdit3.BackColor = System.Drawing.Color.Transparent;
			// Mirror of qualityTau on the regulationFilterData key.
			this.subscriberEdit3.DataSetKey = "persistentData.publicData.regulationFilterData.qualityTau";
			this.subscriberEdit3.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit3.ExtractValueUnit = false;
			this.subscriberEdit3.Format = "#######e";
			this.subscriberEdit3.Location = new System.Drawing.Point(106, 24);
			this.subscriberEdit3.Name = "subscriberEdit3";
			this.subscriberEdit3.ParsePrefix = false;
			this.subscriberEdit3.ReadOnlyDefault = false;
			this.subscriberEdit3.Size = new System.Drawing.Size(64, 20);
			this.subscriberEdit3.Subscribe = true;
			this.subscriberEdit3.TabIndex = 5;
			this.subscriberEdit3.TabStop = false;
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(16, 52);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(96, 14);
			this.label3.TabIndex = 0;
			this.label3.Text = "Quality peak tau:";
			// 
			// setAdvancedRegulation
			// 
			this.setAdvancedRegulation.Location = new System.Drawing.Point(202, 118);
			this.setAdvancedRegulation.Name = "setAdvancedRegulation";
			this.setAdvancedRegulation.Size = new System.Drawing.Size(34, 23);
			this.setAdvancedRegulation.TabIndex = 10;
			this.setAdvancedRegulation.Text = "->";
			// Clicking runs setAdvancedRegulation_Click, which writes through a locked data set
			// instead of through TransferToDataSet.
			this.setAdvancedRegulation.Click += new System.EventHandler(this.setAdvancedRegulation_Click);
			// 
			// groupBox17
			// 
			this.groupBox17.Controls.Add(this.qualityPeakTau);
			this.groupBox17.Controls.Add(this.label57);
			this.groupBox17.Controls.Add(this.qualityTau);
			this.groupBox17.Controls.Add(this.label56);
			this.groupBox17.Location = new System.Drawing.Point(10, 86);
			this.groupBox17.Name = "groupBox17";
			this.groupBox17.Size = new System.Drawing.Size(184, 80);
			this.groupBox17.TabIndex = 9;
			this.groupBox17.TabStop = false;
			this.groupBox17.Text = "Advanced regulation settings";
			// 
			// qualityPeakTau
			// 
			this.qualityPeakTau.AllowFocus = false;
			this.qualityPeakTau.BackColor = System.Drawing.Color.Transparent;
			// Editable quality peak tau. setAdvancedRegulation_Click writes its Value under the
			// "qualityPeakTau" name inside regulationFilterData.
			this.qualityPeakTau.DataSetKey = "persistentData.publicData.regulationFilterData.qualityPeakTau";
			this.qualityPeakTau.EditColor = System.Drawing.SystemColors.Window;
			this.qualityPeakTau.ExtractValueUnit = false;
			this.qualityPeakTau.Format = "#######e";
			this.qualityPeakTau.Location = new System.Drawing.Point(106, 50);
			this.qualityPeakTau.Name = "qualityPeakTau";
			this.qualityPeakTau.ParsePrefix = false;
			this.qualityPeakTau.ReadOnlyDefault = false;
			this.qualityPeakTau.Size = new System.Drawing.Size(64, 20);
			this.qualityPeakTau.Subscribe = true;
			this.qualityPeakTau.TabIndex = 4;
			this.qualityPeakTau.TabStop = false;
			// Feeds the check that disables setAdvancedRegulation while either quality field is
			// undefined.
			this.qualityPeakTau.TextChanged += new System.EventHandler(this.updateAdvRegSettings);
			// 
			// label57
			// 
			this.label57.Location = new System.Drawing.Point(16, 52);
			this.label57.Name = "label57";
			this.label57.Size = new System.Drawing.Size(94, 14);
			this.label57.TabIndex = 0;
			this.label57.Text = "Quality peak tau:";
			// 
			// qualityTau
			// 
			this.qualityTau.AllowFocus = false;
			this.qualityTau.BackColor = System.Drawing.Color.Transparent;
			// Editable quality tau, written as "qualityTau" into regulationFilterData.
			this.qualityTau.DataSetKey = "persistentData.publicData.regulationFilterData.qualityTau";
			this.qualityTau.EditColor = System.Drawing.SystemColors.Window;
			this.qualityTau.ExtractValueUnit = false;
			this.qualityTau.Format = "#######e";
			this.qualityTau.Location = new System.Drawing.Point(106, 24);
			this.qualityTau.Name = "qualityTau";
			this.qualityTau.ParsePrefix = false;
			this.qualityTau.ReadOnlyDefault = false;
			this.qualityTau.Size = new System.Drawing.Size(64, 20);
			this.qualityTau.Subscribe = true;
			this.qualityTau.TabIndex = 5;
			this.qualityTau.TabStop = false;
			// Same hook as qualityPeakTau.
			this.qualityTau.TextChanged += new System.EventHandler(this.updateAdvRegSettings);
			// 
			// label56
			// 
			this.label56.Location = new System.Drawing.Point(16, 26);
			this.label56.Name = "label56";
			this.label56.Size = new System.Drawing.Size(60, 14);
			this.label56.TabIndex = 2;
			this.label56.Text = "Quality tau:";
			// 
			// groupBox4
			// 
			this.groupBox4.Controls.Add(this.editPlainFilter);
			this.groupBox4.Controls.Add(this.label2);
			this.groupBox4.Controls.Add(this.editPlainI);
			this.groupBox4.Controls.Add(this.editPlainD);
			this.groupBox4.Controls.Add(this.editPlainP);
			this.groupBox4.Controls.Add(this.label4);
			this.groupBox4.Controls.Add(this.label6);
			this.groupBox4.Controls.Add(this.label7);
			// Top row of the left column (y 12); its current-value twin groupBox6 is at x 244 on
			// the same row.
			this.groupBox4.Location = new System.Drawing.Point(10, 12);
			this.groupBox4.Name = "groupBox4";
			this.groupBox4.Size = new System.Drawing.Size(184, 68);
			this.groupBox4.TabIndex = 14;
			this.groupBox4.TabStop = false;
			this.groupBox4.Text = "Set plain PID";
			// 
			// editPlainFilter
			// 
			this.editPlainFilter.AllowFocus = false;
			this.editPlainFilter.BackColor = System.Drawing.Color.Transparent;
			// Editable plain PID filter. These four plain edits are read directly by
			// bnSetPlainPID_Click and are not transferred through their DataSetKey.
			this.editPlainFilter.DataSetKey = "persistentData.publicData.regulationData.plainPID.filter";
			this.editPlainFilter.EditColor = System.Drawing.SystemColors.Window;
			this.editPlainFilter.Format = "#######e";
			this.editPlainFilter.Location = new System.Drawing.Point(38, 42);
			this.editPlainFilter.Name = "editPlainFilter";
			this.editPlainFilter.ParsePrefix = false;
			this.editPlainFilter.ReadOnlyDefault = false;
			this.editPlainFilter.Size = new System.Drawing.Size(54, 20);
			this.editPlainFilter.TabIndex = 13;
			this.editPlainFilter.TabStop = false;
			this.editPlainFilter.WantedUnit = "s";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(8, 46);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(36, 14);
			this.label2.TabIndex = 12;
			this.label2.Text = "Filter:";
			// 
			// editPlainI
			// 
			this.editPlainI.AllowFocus = false;
			this.editPlainI.BackColor = System.Drawing.Color.Transparent;
			this.editPlainI.DataSetKey = "persistentData.publicData.regulationData.plainPID.i";
			this.editPlainI.EditColor = System.Drawing.SystemColors.Window;
			this.editPlainI.Format = "#######e";
			this.editPlainI.Location = new System.Drawing.Point(72, 18);
			this.editPlainI.Name = "editPlainI";
			this.editPlainI.ParsePrefix = false;
			this.editPlainI.ReadOnlyDefault = false;
			this.editPlainI.Size = new System.Drawing.Size(34, 20);
			this.editPlainI.TabIndex = 9;
			this.editPlainI.TabStop = false;
			// 
			// editPlainD
			// 
			this.editPlainD.AllowFocus = false;
			this.editPlainD.BackColor = System.Drawing.Color.Transparent;
			// Editable plain PID D term, passed as the third argument of SetPlainPID.
			this.editPlainD.DataSetKey = "persistentData.publicData.regulationData.plainPID.d";
			this.editPlainD.EditColor = System.Drawing.SystemColors.Window;
			this.editPlainD.Format = "#######e";
			this.editPlainD.Location = new System.Drawing.Point(122, 18);
			this.editPlainD.Name = "editPlainD";
			this.editPlainD.ParsePrefix = false;
			this.editPlainD.ReadOnlyDefault = false;
			this.editPlainD.Size = new System.Drawing.Size(34, 20);
			this.editPlainD.TabIndex = 10;
			this.editPlainD.TabStop = false;
			this.editPlainD.Click += new System.EventHandler(this.subscriberEdit13_Click);
			// 
			// editPlainP
			// 
			this.editPlainP.AllowFocus = false;
			this.editPlainP.BackColor = System.Drawing.Color.Transparent;
			// Editable plain PID P term, passed as the first argument of SetPlainPID.
			this.editPlainP.DataSetKey = "persistentData.publicData.regulationData.plainPID.p";
			this.editPlainP.EditColor = System.Drawing.SystemColors.Window;
			this.editPlainP.Format = "#######e";
			this.editPlainP.Location = new System.Drawing.Point(22, 18);
			this.editPlainP.Name = "editPlainP";
			this.editPlainP.ParsePrefix = false;
			this.editPlainP.ReadOnlyDefault = false;
			this.editPlainP.Size = new System.Drawing.Size(34, 20);
			this.editPlainP.TabIndex = 11;
			this.editPlainP.TabStop = false;
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(108, 21);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(16, 14);
			this.label4.TabIndex = 8;
			this.label4.Text = "D:";
			// 
			// label6
			// 
			this.label6.Location = new System.Drawing.Point(62, 21);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(12, 14);
			this.label6.TabIndex = 7;
			this.label6.Text = "I:";
			// 
			// label7
			// 
			this.label7.Location = new System.Drawing.Point(8, 21);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(16, 14);
			this.label7.TabIndex = 6;
			this.label7.Text = "P:";
			// 
			// bnSetPlainPID
			// 
			this.bnSetPlainPID.Location = new System.Drawing.Point(202, 38);
			this.bnSetPlainPID.Name = "bnSetPlainPID";
			this.bnSetPlainPID.Size = new System.Drawing.Size(34, 23);
			this.bnSetPlainPID.TabIndex = 15;
			this.bnSetPlainPID.Text = "->";
			// Clicking runs bnSetPlainPID_Click.
			this.bnSetPlainPID.Click += new System.EventHandler(this.bnSetPlainPID_Click);
			// 
			// groupBox6
			// 
			this.groupBox6.Controls.Add(this.subscriberEdit15);
			this.groupBox6.Controls.Add(this.label8);
			this.groupBox6.Controls.Add(this.subscriberEdit16);
			this.groupBox6.Controls.Add(this.subscriberEdit17);
			this.groupBox6.Controls.Add(this.subscriberEdit18);
			this.groupBox6.Controls.Add(this.label15);
			this.groupBox6.Controls.Add(this.label16);
			this.groupBox6.Controls.Add(this.label20);
			this.groupBox6.Location = new System.Drawing.Point(244, 12);
			this.groupBox6.Name = "groupBox6";
			this.groupBox6.Size = new System.Drawing.Size(184, 68);
			this.groupBox6.TabIndex = 16;
			this.groupBox6.TabStop = false;
			this.groupBox6.Text = "Current plain PID";
			// 
			// subscriberEdit15
			// 
			this.subscriberEdit15.AllowFocus = false;
			this.subscriberEdit15.BackColor = System.Drawing.Color.Transparent;
			// Mirror of the plain PID filter, with Subscribe set like the other right-hand edits.
			this.subscriberEdit15.DataSetKey = "persistentData.publicData.regulationData.plainPID.filter";
			this.subscriberEdit15.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit15.Format = "#######e";
			this.subscriberEdit15.Location = new System.Drawing.Point(38, 42);
			this.subscriberEdit15.Name = "subscriberEdit15";
			this.subscriberEdit15.ParsePrefix = false;
			this.subscriberEdit15.ReadOnlyDefault = false;
			this.subscriberEdit15.Size = new System.Drawing.Size(54, 20);
			this.subscriberEdit15.Subscribe = true;
			this.subscriberEdit15.TabIndex = 13;
			this.subscriberEdit15.TabStop = false;
			this.subscriberEdit15.WantedUnit = "s";
			// 
			// label8
			// 
			this.label8.Location = new System.Drawing.Point(8, 46);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(36, 14);
			this.label8.TabIndex = 12;
			this.label8.Text = "Filter:";
			// 
			// subscriberEdit16
			// 
			this.subscriberEdit16.AllowFocus = false;
			this.subscriberEdit16.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit16.DataSetKey = "persistentData.publicData.regulationData.plainPID.i";
			this.subscriberEdit16.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit16.Format = "#######e";
			this.subscriberEdit16.Location = new System.Drawing.Point(72, 18);
			this.subscriberEdit16.Name = "subscriberEdit16";
			this.subscriberEdit16.ParsePrefix = false;
			this.subscriberEdit16.ReadOnlyDefault = false;
			this.subscriberEdit16.Size = new System.Drawing.Size(34, 20);
			this.subscriberEdit16.Subscribe = true;
			this.subscriberEdit16.TabIndex = 9;
			this.subscriberEdit16.TabStop = false;
			// 
			// subscriberEdit17
			// 
			this.subscriberEdit17.AllowFocus = false;
			this.subscriberEdit17.BackColor = System.Drawing.Color.Transparent;
			// Plain PID D mirror.
			this.subscriberEdit17.DataSetKey = "persistentData.publicData.regulationData.plainPID.d";
			this.subscriberEdit17.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit17.Format = "#######e";
			this.subscriberEdit17.Location = new System.Drawing.Point(122, 18);
			this.subscriberEdit17.Name = "subscriberEdit17";
			this.subscriberEdit17.ParsePrefix = false;
			this.subscriberEdit17.ReadOnlyDefault = false;
			this.subscriberEdit17.Size = new System.Drawing.Size(34, 20);
			this.subscriberEdit17.Subscribe = true;
			this.subscriberEdit17.TabIndex = 10;
			this.subscriberEdit17.TabStop = false;
			// 
			// subscriberEdit18
			// 
			this.subscriberEdit18.AllowFocus = false;
			this.subscriberEdit18.BackColor = System.Drawing.Color.Transparent;
			// Plain PID P mirror.
			this.subscriberEdit18.DataSetKey = "persistentData.publicData.regulationData.plainPID.p";
			this.subscriberEdit18.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit18.Format = "#######e";
			this.subscriberEdit18.Location = new System.Drawing.Point(22, 18);
			this.subscriberEdit18.Name = "subscriberEdit18";
			this.subscriberEdit18.ParsePrefix = false;
			this.subscriberEdit18.ReadOnlyDefault = false;
			this.subscriberEdit18.Size = new System.Drawing.Size(34, 20);
			this.subscriberEdit18.Subscribe = true;
			this.subscriberEdit18.TabIndex = 11;
			this.subscriberEdit18.TabStop = false;
			// 
			// label15
			// 
			this.label15.Location = new System.Drawing.Point(108, 21);
			this.label15.Name = "label15";
			this.label15.Size = new System.Drawing.Size(16, 14);
			this.label15.TabIndex = 8;
			this.label15.Text = "D:";
			// 
			// label16
			// 
			this.label16.Location = new System.Drawing.Point(62, 21);
			this.label16.Name = "label16";
			this.label16.Size = new System.Drawing.Size(12, 14);
			this.label16.TabIndex = 7;
			this.label16.Text = "I:";
			// 
			// label20
			// 
			this.label20.Location = new System.Drawing.Point(8, 21);
			this.label20.Name = "label20";
			this.label20.Size = new System.Drawing.Size(16, 14);
			this.label20.TabIndex = 6;
			this.label20.Text = "P:";
			// 
			// AdvancedRegulationSettingsPage
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(636, 544);
			// Only the top-level group boxes and buttons are added here; the nested boxes and
			// edits were already added to their parent groups above.
			this.Controls.Add(this.groupBox6);
			this.Controls.Add(this.bnSetPlainPID);
			this.Controls.Add(this.groupBox4);
			this.Controls.Add(this.groupBox5);
			this.Controls.Add(this.buttonSetRegPars);
			this.Controls.Add(this.groupBox2);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.setAdvancedRegulation);
			this.Controls.Add(this.groupBox17);
			this.Name = "AdvancedRegulationSettingsPage";
			this.Text = "AdvancedRegulationSettingsPage";
			// ResumeLayout(false) lifts the suspension without forcing an immediate layout pass;
			// the form lays itself out when it is next shown or resized.
			this.groupBox5.ResumeLayout(false);
			this.groupBox13.ResumeLayout(false);
			this.groupBox26.ResumeLayout(false);
			this.groupBox28.ResumeLayout(false);
			this.groupBox2.ResumeLayout(false);
			this.groupBox3.ResumeLayout(false);
			this.groupBox27.ResumeLayout(false);
			this.groupBox25.ResumeLayout(false);
			this.groupBox1.ResumeLayout(false);
			this.groupBox17.ResumeLayout(false);
			this.groupBox4.ResumeLayout(false);
			this.groupBox6.ResumeLayout(false);
			this.ResumeLayout(false);
		}


		/// <summary>
		/// Writes both quality values straight into the device's regulationFilterData data set. It
		/// does nothing when either field is undefined. A DataSetException from fetching the set or
		/// from writing is passed to Unexpected.exception; other exceptions, such as a failed cast,
		/// are not caught here.
		/// </summary>
		private void setAdvancedRegulation_Click(object sender, System.EventArgs e)
		{
			if ( qualityTau.Undefined || qualityPeakTau.Undefined )
				return;
			try
			{
				// The value at this path is cast to DataSet, so the lookup must return the subtree
				// itself; setFloat then addresses the members by their short names.
				GaltaVan.DataSets.DataSet set = (GaltaVan.DataSets.DataSet) device.GetValue( "persistentData.publicData.regulationFilterData" );
				// The write lock is held only for the two setFloat calls. The using block releases
				// it on exit, including when a setFloat call throws.
				using ( set.Lock( LockType.WRITE ) )
				{
					// qualityTau is written first. If the second write fails, the first one has
					// already been applied.
					set.setFloat( "qualityTau", qualityTau.Value );
					set.setFloat( "qualityPeakTau", qualityPeakTau.Value );
				}
			}
			catch ( DataSetException ex )
			{
				// Only DataSetException reaches this handler.
				Unexpected.exception( ex );
			}
		}


		/// <summary>
		/// Sends all twelve regulation parameter fields to their data-set keys. It checks
		/// AreRegParsDefined again at click time, so nothing is sent unless every field is defined.
		/// There is no try block or lock here, so a throwing transfer ends the sequence with
		/// earlier fields already sent.
		/// </summary>
		private void buttonSetRegPars_Click(object sender, System.EventArgs e)
		{
			if ( ! AreRegParsDefined )
				return;

			// Transfer order is alert PID, meek PID, brace i-inhibit, then the thresholds, with
			// each edit using its own DataSetKey.
			regAlertPidP		.TransferToDataSet();
			regAlertPidI		.TransferToDataSet();
			regAlertPidD		.TransferToDataSet();
			regAlertPidFilter	.TransferToDataSet();

			// Meek PID fields follow the alert group, in the order P, I, D, filter.
			regMeekPidP			.TransferToDataSet();
			regMeekPidI			.TransferToDataSet();
			regMeekPidD			.TransferToDataSet();
			regMeekPidFilter	.TransferToDataSet();

			// The single brace i-inhibit value is sent between the PID groups and the thresholds.
			regBraceIInhibit	.TransferToDataSet();

            // Thresholds go last, in the order mean, std dev, peak.
            regThresholdsMean	.TransferToDataSet();
			regThresholdsStdDev	.TransferToDataSet();
			regThresholdsPeak	.TransferToDataSet();
		}


		/// <summary>
		/// Reads the four plain PID fields and hands them to the device in one SetPlainPID call.
		/// Any exception, whether from reading a Value or from the device call, is routed to
		/// DeviceExceptionManager.ActionFailed. If a read throws, the device is not called.
		/// </summary>
		private void bnSetPlainPID_Click(object sender, System.EventArgs e)
		{
			try
			{
				// The values are read into locals first, so the device call only happens after all
				// four reads succeed.
				double P		= editPlainP		.Value;
				double I		= editPlainI		.Value;
				double D		= editPlainD		.Value;
				double Filter	= editPlainFilter	.Value;
				// The argument order is P, I, D, filter; swapping the locals would send the terms
				// to the wrong slots.
				device.SetPlainPID( P, I, D, Filter );
			}
			catch ( Exception ex )
			{
				// Catches every exception type, unlike setAdvancedRegulation_Click, which catches
				// only DataSetException.
				DeviceExceptionManager.ActionFailed( ex );
			}
		}

		private void subscriberEdit13_Click(object sender, System.EventArgs e)
		{
		}
	}
}
