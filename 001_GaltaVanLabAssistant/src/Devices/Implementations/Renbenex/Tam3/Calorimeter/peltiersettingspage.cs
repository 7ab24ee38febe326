/*
 * A Windows Forms page for viewing and changing a calorimeter's Peltier regulation settings. Each
 * settings group appears twice: an editable copy on the left and a read-only copy on the right,
 * both bound to the same dataset keys, with the right-hand copies marked Subscribe. Each arrow
 * button reads the left-hand edits and sends them to the device through one setter call. While the
 * page is visible, OnShow and OnHide attach and detach device event handlers that refresh the
 * offset-finder button text from the device cache.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Devices;

using GaltaVan.UI;
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter
{
	/// <summary>
	/// Acts as the IValueProvider for its bound controls through GetValue, and as an
	/// IDisplayStateListener through OnShow and OnHide.
	/// </summary>
	public class PeltierSettingsPage : Form, IValueProvider, IDisplayStateListener {
		private GaltaVan.LabAssistant.UI.SubscriberEdit editDurationWaitBeforeMeasurement;
		private GaltaVan.LabAssistant.UI.SubscriberEdit editDurationMeasurement;
		private GaltaVan.LabAssistant.UI.SubscriberEdit editIntegralTimeConstant;
		private GaltaVan.LabAssistant.UI.SubscriberEdit editOutputFilterTimeConstant;
		private System.Windows.Forms.Button buttonSetPeltierRegulationPars;
		private System.Windows.Forms.GroupBox groupBox30;
		private System.Windows.Forms.Label label68;
		private System.Windows.Forms.Label label67;
		private GaltaVan.LabAssistant.UI.SubscriberGroup groupPeltierMethod;
		private GaltaVan.UI.TaggedRadioButton taggedRadioButton7;
		private GaltaVan.LabAssistant.UI.SubscriberEdit editRegulationTimeConstant;
		private System.Windows.Forms.Label label69;
		private GaltaVan.UI.TaggedRadioButton taggedRadioButton8;
		private GaltaVan.LabAssistant.UI.SubscriberEdit editDurationHeating;
		private System.Windows.Forms.Label label70;
		/// <summary>
		/// Device that receives the parameter writes; it also raises the regulator-enabled events
		/// this page listens to.
		/// </summary>
		private TAM3CalorimeterDevice device;
		/// <summary>
		/// Cache of device values read by GetValue, fetched once per page for the device passed to
		/// the constructor.
		/// </summary>
		private CalorimeterDeviceCache deviceCache;
		private System.Windows.Forms.GroupBox groupBox34;
		private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit47;
		private System.Windows.Forms.Label label93;
		private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit48;
		private System.Windows.Forms.Label label94;
		private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit57;
		private System.Windows.Forms.Label label83;
		private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit58;
		private System.Windows.Forms.Label label84;
		private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit59;
		private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit60;
		private System.Windows.Forms.Label label86;
		private System.Windows.Forms.Label label85;
		private GaltaVan.UI.TaggedRadioButton taggedRadioButton9;
		private GaltaVan.UI.TaggedRadioButton taggedRadioButton11;
		private System.Windows.Forms.Button buttonSetMethod;
		private GaltaVan.LabAssistant.UI.SubscriberGroup subscriberGroup3;
		private System.Windows.Forms.GroupBox groupBox35;
		private System.Windows.Forms.Label label92;
		private System.Windows.Forms.Label label91;
		private GaltaVan.LabAssistant.UI.SubscriberEdit editTempActivation;
		private System.Windows.Forms.Label label98;
		private GaltaVan.LabAssistant.UI.SubscriberEdit editTempDeactivation;
		private System.Windows.Forms.Label label97;
		private GaltaVan.LabAssistant.UI.SubscriberEdit editPerseverance;
		private System.Windows.Forms.Label label95;
		private GaltaVan.LabAssistant.UI.SubscriberEdit editDADeactivation;
		private System.Windows.Forms.Label label99;
		private System.Windows.Forms.GroupBox groupBox36;
		private System.Windows.Forms.Button buttonSetSlackerPars;
		private System.Windows.Forms.Button buttonSetAutoEnablerPars;
		private System.Windows.Forms.GroupBox groupBox37;
		private GaltaVan.LabAssistant.UI.SubscriberCheckbox subscriberCheckbox2;
		private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit61;
		private System.Windows.Forms.Label label102;
		private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit62;
		private System.Windows.Forms.Label label103;
		private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit63;
		private System.Windows.Forms.Label label104;
		private System.Windows.Forms.GroupBox groupBox38;
		private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit64;
		private System.Windows.Forms.Label label105;
		private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit65;
		private System.Windows.Forms.Label label106;
		private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit66;
		private System.Windows.Forms.Label label107;
		private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit67;
		private System.Windows.Forms.Label label108;
		private GaltaVan.LabAssistant.UI.SubscriberCheckbox checkboxSlacker;
		private GaltaVan.LabAssistant.UI.SubscriberEdit editSlackerCorr;
		private System.Windows.Forms.Label label101;
		private GaltaVan.LabAssistant.UI.SubscriberEdit editSlackerCorrTau;
		private System.Windows.Forms.Label label100;
		private GaltaVan.LabAssistant.UI.SubscriberEdit editSlackerRegTau;
		private System.Windows.Forms.Label label96;
		private System.Windows.Forms.Button buttonOffsetFinder;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public PeltierSettingsPage( TAM3CalorimeterDevice device )
		{
			this.device = device;
			// The explicit cast throws InvalidCastException if the manager returns a cache of
			// another type.
			this.deviceCache = (CalorimeterDeviceCache)DeviceCacheManager.GetDeviceCache( device );

			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			// Must come after InitializeComponent, because it writes buttonOffsetFinder.Text and
			// that button does not exist before then.
			UpdatePeltierButtons();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Returns null instead of throwing when the cache has no entry for the path; callers must
		/// handle null.
		/// </summary>
		public Value GetValue( string path ) {
			if ( !deviceCache.HasValue( path ) )
				return null;
		
			return deviceCache.GetValue( path );
		}

		/// <summary>
		/// Handlers are registered through AddMainThread, and the button is refreshed at once so it
		/// is correct before any event arrives. Failures go to DeviceExceptionManager instead of
		/// propagating.
		/// </summary>
		public void OnShow() {
			try {
				device.PeltierRegulatorEnabledChanged.AddMainThread( new EventHandler( PeltierRegulatorEnabledChanged ) );
				device.MetaPeltierRegulatorEnabledChanged.AddMainThread( new EventHandler( Device_MetaPeltierRegulatorEnabledChanged ) );
				UpdatePeltierButtons();
			} catch ( Exception exception ) {
				DeviceExceptionManager.OnShowFailed( exception );
			}
		}

		/// <summary>
		/// Passes new delegates for the same handler methods that OnShow registered, removing them
		/// in reverse order of registration.
		/// </summary>
		public void OnHide() {
			try {
				device.MetaPeltierRegulatorEnabledChanged.Remove( new EventHandler( Device_MetaPeltierRegulatorEnabledChanged ) );
				device.PeltierRegulatorEnabledChanged.Remove( new EventHandler( PeltierRegulatorEnabledChanged ) );
			} catch ( Exception exception ) {
				DeviceExceptionManager.OnHideFailed( exception );
			}
		}

		/// <summary>
		/// Labels the button from the cached isRegulatingUPtOffset flag: "Deactivate" when it is
		/// true, "Activate" otherwise. If the key is missing, GetValue returns null and GetRaw
		/// throws; nothing catches this during construction, while in OnShow the catch reports it.
		/// </summary>
		private void UpdatePeltierButtons() {

			bool isUPt =
				((BooleanValue)GetValue("volatileData.publicData.stateData.isRegulatingUPtOffset")).GetRaw();
			buttonOffsetFinder.Text = isUPt ? "Deactivate Offset Finder" : "Activate Offset Finder";
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.buttonSetSlackerPars = new System.Windows.Forms.Button();
			this.buttonSetAutoEnablerPars = new System.Windows.Forms.Button();
			this.groupBox37 = new System.Windows.Forms.GroupBox();
			this.subscriberCheckbox2 = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
			this.subscriberEdit61 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label102 = new System.Windows.Forms.Label();
			this.subscriberEdit62 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label103 = new System.Windows.Forms.Label();
			this.subscriberEdit63 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label104 = new System.Windows.Forms.Label();
			this.groupBox38 = new System.Windows.Forms.GroupBox();
			this.subscriberEdit64 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label105 = new System.Windows.Forms.Label();
			this.subscriberEdit65 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label106 = new System.Windows.Forms.Label();
			this.subscriberEdit66 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label107 = new System.Windows.Forms.Label();
			this.subscriberEdit67 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label108 = new System.Windows.Forms.Label();
			this.groupBox36 = new System.Windows.Forms.GroupBox();
			this.checkboxSlacker = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
			this.editSlackerCorr = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label101 = new System.Windows.Forms.Label();
			this.editSlackerCorrTau = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label100 = new System.Windows.Forms.Label();
			this.editSlackerRegTau = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label96 = new System.Windows.Forms.Label();
			this.groupBox35 = new System.Windows.Forms.GroupBox();
			this.editDADeactivation = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label99 = new System.Windows.Forms.Label();
			this.editTempActivation = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label98 = new System.Windows.Forms.Label();
			this.editTempDeactivation = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label97 = new System.Windows.Forms.Label();
			this.editPerseverance = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label95 = new System.Windows.Forms.Label();
			this.subscriberGroup3 = new GaltaVan.LabAssistant.UI.SubscriberGroup();
			this.taggedRadioButton9 = new GaltaVan.UI.TaggedRadioButton();
			this.taggedRadioButton11 = new GaltaVan.UI.TaggedRadioButton();
			this.buttonSetMethod = new System.Windows.Forms.Button();
			this.groupPeltierMethod = new GaltaVan.LabAssistant.UI.SubscriberGroup();
			this.taggedRadioButton8 = new GaltaVan.UI.TaggedRadioButton();
			this.taggedRadioButton7 = new GaltaVan.UI.TaggedRadioButton();
			this.groupBox34 = new System.Windows.Forms.GroupBox();
			this.subscriberEdit47 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label93 = new System.Windows.Forms.Label();
			this.subscriberEdit48 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label94 = new System.Windows.Forms.Label();
			this.subscriberEdit57 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label83 = new System.Windows.Forms.Label();
			this.subscriberEdit58 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label84 = new System.Windows.Forms.Label();
			this.subscriberEdit59 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.subscriberEdit60 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label85 = new System.Windows.Forms.Label();
			this.label86 = new System.Windows.Forms.Label();
			this.buttonSetPeltierRegulationPars = new System.Windows.Forms.Button();
			this.groupBox30 = new System.Windows.Forms.GroupBox();
			this.editOutputFilterTimeConstant = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label92 = new System.Windows.Forms.Label();
			this.editIntegralTimeConstant = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label91 = new System.Windows.Forms.Label();
			this.editDurationHeating = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label70 = new System.Windows.Forms.Label();
			this.editRegulationTimeConstant = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label69 = new System.Windows.Forms.Label();
			this.editDurationMeasurement = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.editDurationWaitBeforeMeasurement = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label67 = new System.Windows.Forms.Label();
			this.label68 = new System.Windows.Forms.Label();
			this.buttonOffsetFinder = new System.Windows.Forms.Button();
			this.groupBox37.SuspendLayout();
			this.groupBox38.SuspendLayout();
			this.groupBox36.SuspendLayout();
			this.groupBox35.SuspendLayout();
			this.subscriberGroup3.SuspendLayout();
			this.groupPeltierMethod.SuspendLayout();
			this.groupBox34.SuspendLayout();
			this.groupBox30.SuspendLayout();
			this.SuspendLayout();
			// 
			// buttonSetSlackerPars
			// 
			this.buttonSetSlackerPars.Location = new System.Drawing.Point(322, 350);
			this.buttonSetSlackerPars.Name = "buttonSetSlackerPars";
			this.buttonSetSlackerPars.Size = new System.Drawing.Size(36, 26);
			this.buttonSetSlackerPars.TabIndex = 45;
			this.buttonSetSlackerPars.Text = "->";
			this.buttonSetSlackerPars.Click += new System.EventHandler(this.buttonSetSlackerPars_Click);
			// 
			// buttonSetAutoEnablerPars
			// 
			this.buttonSetAutoEnablerPars.Location = new System.Drawing.Point(322, 230);
			this.buttonSetAutoEnablerPars.Name = "buttonSetAutoEnablerPars";
			this.buttonSetAutoEnablerPars.Size = new System.Drawing.Size(36, 26);
			this.buttonSetAutoEnablerPars.TabIndex = 44;
			this.buttonSetAutoEnablerPars.Text = "->";
			this.buttonSetAutoEnablerPars.Click += new System.EventHandler(this.buttonSetAutoEnablerPars_Click);
			// 
			// groupBox37
			// 
			this.groupBox37.Controls.Add(this.subscriberCheckbox2);
			this.groupBox37.Controls.Add(this.subscriberEdit61);
			this.groupBox37.Controls.Add(this.label102);
			this.groupBox37.Controls.Add(this.subscriberEdit62);
			this.groupBox37.Controls.Add(this.label103);
			this.groupBox37.Controls.Add(this.subscriberEdit63);
			this.groupBox37.Controls.Add(this.label104);
			this.groupBox37.Location = new System.Drawing.Point(372, 310);
			this.groupBox37.Name = "groupBox37";
			this.groupBox37.Size = new System.Drawing.Size(298, 104);
			this.groupBox37.TabIndex = 43;
			this.groupBox37.TabStop = false;
			// 
			// subscriberCheckbox2
			// 
			this.subscriberCheckbox2.DataSetKey = "persistentData.publicData.peltierRegulationData.slackerEnabled";
			this.subscriberCheckbox2.Location = new System.Drawing.Point(10, -4);
			this.subscriberCheckbox2.Name = "subscriberCheckbox2";
			this.subscriberCheckbox2.ReadOnlyDefault = false;
			this.subscriberCheckbox2.Size = new System.Drawing.Size(64, 24);
			this.subscriberCheckbox2.Subscribe = true;
			this.subscriberCheckbox2.TabIndex = 22;
			this.subscriberCheckbox2.Text = "Slacker";
			this.subscriberCheckbox2.ThreeState = true;
			// 
			// subscriberEdit61
			// 
			this.subscriberEdit61.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit61.DataSetKey = "persistentData.publicData.peltierRegulationData.slackerCorrection";
			this.subscriberEdit61.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit61.Location = new System.Drawing.Point(186, 68);
			this.subscriberEdit61.Name = "subscriberEdit61";
			this.subscriberEdit61.ParsePrefix = false;
			this.subscriberEdit61.ReadOnlyDefault = true;
			this.subscriberEdit61.Size = new System.Drawing.Size(70, 20);
			this.subscriberEdit61.Subscribe = true;
			this.subscriberEdit61.TabIndex = 20;
			this.subscriberEdit61.TabStop = false;
			this.subscriberEdit61.WantedUnit = "s";
			// 
			// label102
			// 
			this.label102.Location = new System.Drawing.Point(12, 70);
			this.label102.Name = "label102";
			this.label102.Size = new System.Drawing.Size(142, 14);
			this.label102.TabIndex = 21;
			this.label102.Text = "Correction:";
			// 
			// subscriberEdit62
			// 
			this.subscriberEdit62.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit62.DataSetKey = "persistentData.publicData.peltierRegulationData.slackerCorrectionTimeConstant";
			this.subscriberEdit62.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit62.Location = new System.Drawing.Point(186, 44);
			this.subscriberEdit62.Name = "subscriberEdit62";
			this.subscriberEdit62.ParsePrefix = false;
			this.subscriberEdit62.ReadOnlyDefault = true;
			this.subscriberEdit62.Size = new System.Drawing.Size(70, 20);
			this.subscriberEdit62.Subscribe = true;
			this.subscriberEdit62.TabIndex = 18;
			this.subscriberEdit62.TabStop = false;
			this.subscriberEdit62.WantedUnit = "s";
			// 
			// label103
			// 
			this.label103.Location = new System.Drawing.Point(12, 46);
			this.label103.Name = "label103";
			this.label103.Size = new System.Drawing.Size(142, 14);
			this.label103.TabIndex = 19;
			this.label103.Text = "Correction time-constant:";
			// 
			// subscriberEdit63
			// 
			this.subscriberEdit63.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit63.DataSetKey = "persistentData.publicData.peltierRegulationData.slackerRegulationTimeConstant";
			this.subscriberEdit63.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit63.Location = new System.Drawing.Point(186, 20);
			this.subscriberEdit63.Name = "subscriberEdit63";
			this.subscriberEdit63.ParsePrefix = false;
			this.subscriberEdit63.ReadOnlyDefault = true;
			this.subscriberEdit63.Size = new System.Drawing.Size(70, 20);
			this.subscriberEdit63.Subscribe = true;
			this.subscriberEdit63.TabIndex = 16;
			this.subscriberEdit63.TabStop = false;
			this.subscriberEdit63.WantedUnit = "s";
			// 
			// label104
			// 
			this.label104.Location = new System.Drawing.Point(12, 22);
			this.label104.Name = "label104";
			this.label104.Size = new System.Drawing.Size(142, 14);
			this.label104.TabIndex = 17;
			this.label104.Text = "Regulation time-constant:";
			// 
			// groupBox38
			// 
			this.groupBox38.Controls.Add(this.subscriberEdit64);
			this.groupBox38.Controls.Add(this.label105);
			this.groupBox38.Controls.Add(this.subscriberEdit65);
			this.groupBox38.Controls.Add(this.label106);
			this.groupBox38.Controls.Add(this.subscriberEdit66);
			this.groupBox38.Controls.Add(this.label107);
			this.groupBox38.Controls.Add(this.subscriberEdit67);
			this.groupBox38.Controls.Add(this.label108);
			this.groupBox38.Location = new System.Drawing.Point(372, 184);
			this.groupBox38.Name = "groupBox38";
			this.groupBox38.Size = new System.Drawing.Size(298, 122);
			this.groupBox38.TabIndex = 42;
			this.groupBox38.TabStop = false;
			this.groupBox38.Text = "Auto-enabler parameters";
			// 
			// subscriberEdit64
			// 
			this.subscriberEdit64.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit64.DataSetKey = "persistentData.publicData.peltierRegulationData.thresholdDADeactivation";
			this.subscriberEdit64.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit64.Location = new System.Drawing.Point(186, 68);
			this.subscriberEdit64.Name = "subscriberEdit64";
			this.subscriberEdit64.ParsePrefix = false;
			this.subscriberEdit64.ReadOnlyDefault = true;
			this.subscriberEdit64.Size = new System.Drawing.Size(70, 20);
			this.subscriberEdit64.Subscribe = true;
			this.subscriberEdit64.TabIndex = 20;
			this.subscriberEdit64.TabStop = false;
			// 
			// label105
			// 
			this.label105.Location = new System.Drawing.Point(12, 70);
			this.label105.Name = "label105";
			this.label105.Size = new System.Drawing.Size(152, 14);
			this.label105.TabIndex = 21;
			this.label105.Text = "Deactivation DA:";
			// 
			// subscriberEdit65
			// 
			this.subscriberEdit65.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit65.DataSetKey = "persistentData.publicData.peltierRegulationData.thresholdTempActivation";
			this.subscriberEdit65.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit65.Location = new System.Drawing.Point(186, 92);
			this.subscriberEdit65.Name = "subscriberEdit65";
			this.subscriberEdit65.ReadOnlyDefault = true;
			this.subscriberEdit65.Size = new System.Drawing.Size(70, 20);
			this.subscriberEdit65.Subscribe = true;
			this.subscriberEdit65.TabIndex = 18;
			this.subscriberEdit65.TabStop = false;
			this.subscriberEdit65.UsePrefix = true;
			this.subscriberEdit65.WantedUnit = "K";
			// 
			// label106
			// 
			this.label106.Location = new System.Drawing.Point(12, 94);
			this.label106.Name = "label106";
			this.label106.Size = new System.Drawing.Size(152, 14);
			this.label106.TabIndex = 19;
			this.label106.Text = "Activation temperature:";
			// 
			// subscriberEdit66
			// 
			this.subscriberEdit66.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit66.DataSetKey = "persistentData.publicData.peltierRegulationData.thresholdTempDeactivation";
			this.subscriberEdit66.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit66.Location = new System.Drawing.Point(186, 44);
			this.subscriberEdit66.Name = "subscriberEdit66";
			this.subscriberEdit66.ReadOnlyDefault = true;
			this.subscriberEdit66.Size = new System.Drawing.Size(70, 20);
			this.subscriberEdit66.Subscribe = true;
			this.subscriberEdit66.TabIndex = 16;
			this.subscriberEdit66.TabStop = false;
			this.subscriberEdit66.UsePrefix = true;
			this.subscriberEdit66.WantedUnit = "K";
			// 
			// label107
			// 
			this.label107.Location = new System.Drawing.Point(12, 46);
			this.label107.Name = "label107";
			this.label107.Size = new System.Drawing.Size(152, 14);
			this.label107.TabIndex = 17;
			this.label107.Text = "Deactivation temperature:";
			// 
			// subscriberEdit67
			// 
			this.subscriberEdit67.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit67.DataSetKey = "persistentData.publicData.peltierRegulationData.perseverance";
			this.subscriberEdit67.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit67.Location = new System.Drawing.Point(186, 20);
			this.subscriberEdit67.Name = "subscriberEdit67";
			this.subscriberEdit67.ParsePrefix = false;
			this.subscriberEdit67.ReadOnlyDefault = true;
			this.subscriberEdit67.Size = new System.Drawing.Size(70, 20);
			this.subscriberEdit67.Subscribe = true;
			this.subscriberEdit67.TabIndex = 14;
			this.subscriberEdit67.TabStop = false;
			this.subscriberEdit67.WantedUnit = "s";
			// 
			// label108
			// 
			this.label108.Location = new System.Drawing.Point(12, 22);
			this.label108.Name = "label108";
			this.label108.Size = new System.Drawing.Size(78, 14);
			this.label108.TabIndex = 15;
			this.label108.Text = "Perseverance:";
			// 
			// groupBox36
			// 
			this.groupBox36.Controls.Add(this.checkboxSlacker);
			this.groupBox36.Controls.Add(this.editSlackerCorr);
			this.groupBox36.Controls.Add(this.label101);
			this.groupBox36.Controls.Add(this.editSlackerCorrTau);
			this.groupBox36.Controls.Add(this.label100);
			this.groupBox36.Controls.Add(this.editSlackerRegTau);
			this.groupBox36.Controls.Add(this.label96);
			this.groupBox36.Location = new System.Drawing.Point(10, 310);
			this.groupBox36.Name = "groupBox36";
			this.groupBox36.Size = new System.Drawing.Size(298, 104);
			this.groupBox36.TabIndex = 41;
			this.groupBox36.TabStop = false;
			// 
			// checkboxSlacker
			// 
			this.checkboxSlacker.DataSetKey = "persistentData.publicData.peltierRegulationData.slackerEnabled";
			this.checkboxSlacker.Location = new System.Drawing.Point(10, -4);
			this.checkboxSlacker.Name = "checkboxSlacker";
			this.checkboxSlacker.ReadOnlyDefault = false;
			this.checkboxSlacker.Size = new System.Drawing.Size(64, 24);
			this.checkboxSlacker.TabIndex = 22;
			this.checkboxSlacker.Text = "Slacker";
			this.checkboxSlacker.ThreeState = true;
			// 
			// editSlackerCorr
			// 
			this.editSlackerCorr.BackColor = System.Drawing.Color.Transparent;
			this.editSlackerCorr.DataSetKey = "persistentData.publicData.peltierRegulationData.slackerCorrection";
			this.editSlackerCorr.EditColor = System.Drawing.SystemColors.Window;
			this.editSlackerCorr.Location = new System.Drawing.Point(186, 68);
			this.editSlackerCorr.Name = "editSlackerCorr";
			this.editSlackerCorr.ParsePrefix = false;
			this.editSlackerCorr.ReadOnlyDefault = false;
			this.editSlackerCorr.Size = new System.Drawing.Size(70, 20);
			this.editSlackerCorr.TabIndex = 20;
			this.editSlackerCorr.TabStop = false;
			this.editSlackerCorr.WantedUnit = "s";
			// 
			// label101
			// 
			this.label101.Location = new System.Drawing.Point(12, 70);
			this.label101.Name = "label101";
			this.label101.Size = new System.Drawing.Size(142, 14);
			this.label101.TabIndex = 21;
			this.label101.Text = "Correction:";
			// 
			// editSlackerCorrTau
			// 
			this.editSlackerCorrTau.BackColor = System.Drawing.Color.Transparent;
			this.editSlackerCorrTau.DataSetKey = "persistentData.publicData.peltierRegulationData.slackerCorrectionTimeConstant";
			this.editSlackerCorrTau.EditColor = System.Drawing.SystemColors.Window;
			this.editSlackerCorrTau.Location = new System.Drawing.Point(186, 44);
			this.editSlackerCorrTau.Name = "editSlackerCorrTau";
			this.editSlackerCorrTau.ParsePrefix = false;
			this.editSlackerCorrTau.ReadOnlyDefault = false;
			this.editSlackerCorrTau.Size = new System.Drawing.Size(70, 20);
			this.editSlackerCorrTau.TabIndex = 18;
			this.editSlackerCorrTau.TabStop = false;
			this.editSlackerCorrTau.WantedUnit = "s";
			// 
			// label100
			// 
			this.label100.Location = new System.Drawing.Point(12, 46);
			this.label100.Name = "label100";
			this.label100.Size = new System.Drawing.Size(142, 14);
			this.label100.TabIndex = 19;
			this.label100.Text = "Correction time-constant:";
			// 
			// editSlackerRegTau
			// 
			this.editSlackerRegTau.BackColor = System.Drawing.Color.Transparent;
			this.editSlackerRegTau.DataSetKey = "persistentData.publicData.peltierRegulationData.slackerRegulationTimeConstant";
			this.editSlackerRegTau.EditColor = System.Drawing.SystemColors.Window;
			this.editSlackerRegTau.Location = new System.Drawing.Point(186, 20);
			this.editSlackerRegTau.Name = "editSlackerRegTau";
			this.editSlackerRegTau.ParsePrefix = false;
			this.editSlackerRegTau.ReadOnlyDefault = false;
			this.editSlackerRegTau.Size = new System.Drawing.Size(70, 20);
			this.editSlackerRegTau.TabIndex = 16;
			this.editSlackerRegTau.TabStop = false;
			this.editSlackerRegTau.WantedUnit = "s";
			// 
			// label96
			// 
			this.label96.Location = new System.Drawing.Point(12, 22);
			this.label96.Name = "label96";
			this.label96.Size = new System.Drawing.Size(142, 14);
			this.label96.TabIndex = 17;
			this.label96.Text = "Regulation time-constant:";
			// 
			// groupBox35
			// 
			this.groupBox35.Controls.Add(this.editDADeactivation);
			this.groupBox35.Controls.Add(this.label99);
			this.groupBox35.Controls.Add(this.editTempActivation);
			this.groupBox35.Controls.Add(this.label98);
			this.groupBox35.Controls.Add(this.editTempDeactivation);
			this.groupBox35.Controls.Add(this.label97);
			this.groupBox35.Controls.Add(this.editPerseverance);
			this.groupBox35.Controls.Add(this.label95);
			this.groupBox35.Location = new System.Drawing.Point(10, 184);
			this.groupBox35.Name = "groupBox35";
			this.groupBox35.Size = new System.Drawing.Size(298, 122);
			this.groupBox35.TabIndex = 40;
			this.groupBox35.TabStop = false;
			this.groupBox35.Text = "Auto-enabler parameters";
			// 
			// editDADeactivation
			// 
			this.editDADeactivation.BackColor = System.Drawing.Color.Transparent;
			this.editDADeactivation.DataSetKey = "persistentData.publicData.peltierRegulationData.thresholdDADeactivation";
			this.editDADeactivation.EditColor = System.Drawing.SystemColors.Window;
			this.editDADeactivation.Location = new System.Drawing.Point(186, 68);
			this.editDADeactivation.Name = "editDADeactivation";
			this.editDADeactivation.ParsePrefix = false;
			this.editDADeactivation.ReadOnlyDefault = false;
			this.editDADeactivation.Size = new System.Drawing.Size(70, 20);
			this.editDADeactivation.TabIndex = 20;
			this.editDADeactivation.TabStop = false;
			// 
			// label99
			// 
			this.label99.Location = new System.Drawing.Point(12, 70);
			this.label99.Name = "label99";
			this.label99.Size = new System.Drawing.Size(152, 14);
			this.label99.TabIndex = 21;
			this.label99.Text = "Deactivation DA:";
			// 
			// editTempActivation
			// 
			this.editTempActivation.BackColor = System.Drawing.Color.Transparent;
			this.editTempActivation.DataSetKey = "persistentData.publicData.peltierRegulationData.thresholdTempActivation";
			this.editTempActivation.EditColor = System.Drawing.SystemColors.Window;
			this.editTempActivation.Location = new System.Drawing.Point(186, 92);
			this.editTempActivation.Name = "editTempActivation";
			this.editTempActivation.ReadOnlyDefault = false;
			this.editTempActivation.Size = new System.Drawing.Size(70, 20);
			this.editTempActivation.TabIndex = 18;
			this.editTempActivation.TabStop = false;
			this.editTempActivation.UsePrefix = true;
			this.editTempActivation.WantedUnit = "K";
			// 
			// label98
			// 
			this.label98.Location = new System.Drawing.Point(12, 94);
			this.label98.Name = "label98";
			this.label98.Size = new System.Drawing.Size(152, 14);
			this.label98.TabIndex = 19;
			this.label98.Text = "Activation temperature:";
			// 
			// editTempDeactivation
			// 
			this.editTempDeactivation.BackColor = System.Drawing.Color.Transparent;
			this.editTempDeactivation.DataSetKey = "persistentData.publicData.peltierRegulationData.thresholdTempDeactivation";
			this.editTempDeactivation.EditColor = System.Drawing.SystemColors.Window;
			this.editTempDeactivation.Location = new System.Drawing.Point(186, 44);
			this.editTempDeactivation.Name = "editTempDeactivation";
			this.editTempDeactivation.ReadOnlyDefault = false;
			this.editTempDeactivation.Size = new System.Drawing.Size(70, 20);
			this.editTempDeactivation.TabIndex = 16;
			this.editTempDeactivation.TabStop = false;
			this.editTempDeactivation.UsePrefix = true;
			this.editTempDeactivation.WantedUnit = "K";
			// 
			// label97
			// 
			this.label97.Location = new System.Drawing.Point(12, 46);
			this.label97.Name = "label97";
			this.label97.Size = new System.Drawing.Size(152, 14);
			this.label97.TabIndex = 17;
			this.label97.Text = "Deactivation temperature:";
			// 
			// editPerseverance
			// 
			this.editPerseverance.BackColor = System.Drawing.Color.Transparent;
			this.editPerseverance.DataSetKey = "persistentData.publicData.peltierRegulationData.perseverance";
			this.editPerseverance.EditColor = System.Drawing.SystemColors.Window;
			this.editPerseverance.Location = new System.Drawing.Point(186, 20);
			this.editPerseverance.Name = "editPerseverance";
			this.editPerseverance.ParsePrefix = false;
			this.editPerseverance.ReadOnlyDefault = false;
			this.editPerseverance.Size = new System.Drawing.Size(70, 20);
			this.editPerseverance.TabIndex = 14;
			this.editPerseverance.TabStop = false;
			this.editPerseverance.WantedUnit = "s";
			// 
			// label95
			// 
			this.label95.Location = new System.Drawing.Point(12, 22);
			this.label95.Name = "label95";
			this.label95.Size = new System.Drawing.Size(78, 14);
			this.label95.TabIndex = 15;
			this.label95.Text = "Perseverance:";
			// 
			// subscriberGroup3
			// 
			this.subscriberGroup3.Controls.Add(this.taggedRadioButton9);
			this.subscriberGroup3.Controls.Add(this.taggedRadioButton11);
			this.subscriberGroup3.DataSetKey = "persistentData.publicData.peltierRegulationData.method";
			this.subscriberGroup3.Location = new System.Drawing.Point(372, 418);
			this.subscriberGroup3.Name = "subscriberGroup3";
			this.subscriberGroup3.Readonly = true;
			this.subscriberGroup3.ReadOnlyDefault = true;
			this.subscriberGroup3.Size = new System.Drawing.Size(298, 46);
			this.subscriberGroup3.Subscribe = true;
			this.subscriberGroup3.TabIndex = 38;
			this.subscriberGroup3.TabStop = false;
			this.subscriberGroup3.Text = "Method";
			this.subscriberGroup3.Undefined = false;
			this.subscriberGroup3.Value = 0;
			// 
			// taggedRadioButton9
			// 
			this.taggedRadioButton9.AutoCheck = false;
			this.taggedRadioButton9.Location = new System.Drawing.Point(158, 14);
			this.taggedRadioButton9.Name = "taggedRadioButton9";
			this.taggedRadioButton9.Readonly = false;
			this.taggedRadioButton9.Size = new System.Drawing.Size(46, 24);
			this.taggedRadioButton9.TabIndex = 1;
			this.taggedRadioButton9.Tag = 1;
			this.taggedRadioButton9.Text = "PID";
			// 
			// taggedRadioButton11
			// 
			this.taggedRadioButton11.AutoCheck = false;
			this.taggedRadioButton11.Checked = true;
			this.taggedRadioButton11.Location = new System.Drawing.Point(10, 14);
			this.taggedRadioButton11.Name = "taggedRadioButton11";
			this.taggedRadioButton11.Readonly = false;
			this.taggedRadioButton11.Size = new System.Drawing.Size(120, 24);
			this.taggedRadioButton11.TabIndex = 0;
			this.taggedRadioButton11.TabStop = true;
			this.taggedRadioButton11.Tag = 0;
			this.taggedRadioButton11.Text = "Modeled (\"nonpid\")";
			// 
			// buttonSetMethod
			// 
			this.buttonSetMethod.Location = new System.Drawing.Point(322, 428);
			this.buttonSetMethod.Name = "buttonSetMethod";
			this.buttonSetMethod.Size = new System.Drawing.Size(36, 26);
			this.buttonSetMethod.TabIndex = 37;
			this.buttonSetMethod.Text = "->";
			this.buttonSetMethod.Click += new System.EventHandler(this.buttonSetMethod_Click);
			// 
			// groupPeltierMethod
			// 
			this.groupPeltierMethod.Controls.Add(this.taggedRadioButton8);
			this.groupPeltierMethod.Controls.Add(this.taggedRadioButton7);
			this.groupPeltierMethod.DataSetKey = "persistentData.publicData.peltierRegulationData.method";
			this.groupPeltierMethod.Location = new System.Drawing.Point(10, 418);
			this.groupPeltierMethod.Name = "groupPeltierMethod";
			this.groupPeltierMethod.ReadOnlyDefault = false;
			this.groupPeltierMethod.Size = new System.Drawing.Size(298, 46);
			this.groupPeltierMethod.TabIndex = 35;
			this.groupPeltierMethod.TabStop = false;
			this.groupPeltierMethod.Text = "Method";
			this.groupPeltierMethod.Undefined = false;
			this.groupPeltierMethod.Value = 0;
			// 
			// taggedRadioButton8
			// 
			this.taggedRadioButton8.AutoCheck = false;
			this.taggedRadioButton8.Location = new System.Drawing.Point(158, 14);
			this.taggedRadioButton8.Name = "taggedRadioButton8";
			this.taggedRadioButton8.Readonly = false;
			this.taggedRadioButton8.Size = new System.Drawing.Size(46, 24);
			this.taggedRadioButton8.TabIndex = 1;
			this.taggedRadioButton8.Tag = 1;
			this.taggedRadioButton8.Text = "PID";
			// 
			// taggedRadioButton7
			// 
			this.taggedRadioButton7.AutoCheck = false;
			this.taggedRadioButton7.Checked = true;
			this.taggedRadioButton7.Location = new System.Drawing.Point(10, 14);
			this.taggedRadioButton7.Name = "taggedRadioButton7";
			this.taggedRadioButton7.Readonly = false;
			this.taggedRadioButton7.Size = new System.Drawing.Size(120, 24);
			this.taggedRadioButton7.TabIndex = 0;
			this.taggedRadioButton7.TabStop = true;
			this.taggedRadioButton7.Tag = 0;
			this.taggedRadioButton7.Text = "Modeled (\"nonpid\")";
			// 
			// groupBox34
			// 
			this.groupBox34.Controls.Add(this.subscriberEdit47);
			this.groupBox34.Controls.Add(this.label93);
			this.groupBox34.Controls.Add(this.subscriberEdit48);
			this.groupBox34.Controls.Add(this.label94);
			this.groupBox34.Controls.Add(this.subscriberEdit57);
			this.groupBox34.Controls.Add(this.label83);
			this.groupBox34.Controls.Add(this.subscriberEdit58);
			this.groupBox34.Controls.Add(this.label84);
			this.groupBox34.Controls.Add(this.subscriberEdit59);
			this.groupBox34.Controls.Add(this.subscriberEdit60);
			this.groupBox34.Controls.Add(this.label85);
			this.groupBox34.Controls.Add(this.label86);
			this.groupBox34.Location = new System.Drawing.Point(372, 10);
			this.groupBox34.Name = "groupBox34";
			this.groupBox34.Size = new System.Drawing.Size(298, 170);
			this.groupBox34.TabIndex = 33;
			this.groupBox34.TabStop = false;
			this.groupBox34.Text = "Current Regulation Parameters";
			// 
			// subscriberEdit47
			// 
			this.subscriberEdit47.AllowFocus = false;
			this.subscriberEdit47.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit47.DataSetKey = "persistentData.publicData.peltierRegulationData.outputFilterTimeConstant";
			this.subscriberEdit47.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit47.Format = "#.####";
			this.subscriberEdit47.Location = new System.Drawing.Point(186, 138);
			this.subscriberEdit47.Name = "subscriberEdit47";
			this.subscriberEdit47.ReadOnlyDefault = true;
			this.subscriberEdit47.Size = new System.Drawing.Size(70, 20);
			this.subscriberEdit47.TabIndex = 15;
			this.subscriberEdit47.TabStop = false;
			this.subscriberEdit47.UsePrefix = true;
			this.subscriberEdit47.WantedUnit = "s";
			// 
			// label93
			// 
			this.label93.Location = new System.Drawing.Point(12, 142);
			this.label93.Name = "label93";
			this.label93.Size = new System.Drawing.Size(166, 14);
			this.label93.TabIndex = 14;
			this.label93.Text = "Output filter time-constant (pid):";
			// 
			// subscriberEdit48
			// 
			this.subscriberEdit48.AllowFocus = false;
			this.subscriberEdit48.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit48.DataSetKey = "persistentData.publicData.peltierRegulationData.integralTimeConstant";
			this.subscriberEdit48.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit48.Format = "#.####";
			this.subscriberEdit48.Location = new System.Drawing.Point(186, 114);
			this.subscriberEdit48.Name = "subscriberEdit48";
			this.subscriberEdit48.ReadOnlyDefault = true;
			this.subscriberEdit48.Size = new System.Drawing.Size(70, 20);
			this.subscriberEdit48.TabIndex = 13;
			this.subscriberEdit48.TabStop = false;
			this.subscriberEdit48.UsePrefix = true;
			this.subscriberEdit48.WantedUnit = "s";
			// 
			// label94
			// 
			this.label94.Location = new System.Drawing.Point(12, 118);
			this.label94.Name = "label94";
			this.label94.Size = new System.Drawing.Size(144, 14);
			this.label94.TabIndex = 12;
			this.label94.Text = "Integral time-constant (pid):";
			// 
			// subscriberEdit57
			// 
			this.subscriberEdit57.AllowFocus = false;
			this.subscriberEdit57.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit57.DataSetKey = "persistentData.publicData.peltierRegulationData.durationHeating";
			this.subscriberEdit57.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit57.Format = "#.####";
			this.subscriberEdit57.Location = new System.Drawing.Point(186, 90);
			this.subscriberEdit57.Name = "subscriberEdit57";
			this.subscriberEdit57.ReadOnlyDefault = true;
			this.subscriberEdit57.Size = new System.Drawing.Size(70, 20);
			this.subscriberEdit57.Subscribe = true;
			this.subscriberEdit57.TabIndex = 7;
			this.subscriberEdit57.TabStop = false;
			this.subscriberEdit57.UsePrefix = true;
			this.subscriberEdit57.WantedUnit = "s";
			// 
			// label83
			// 
			this.label83.Location = new System.Drawing.Point(12, 94);
			this.label83.Name = "label83";
			this.label83.Size = new System.Drawing.Size(118, 14);
			this.label83.TabIndex = 6;
			this.label83.Text = "Output duration:";
			// 
			// subscriberEdit58
			// 
			this.subscriberEdit58.AllowFocus = false;
			this.subscriberEdit58.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit58.DataSetKey = "persistentData.publicData.peltierRegulationData.regulationTimeConstant";
			this.subscriberEdit58.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit58.Format = "#.####";
			this.subscriberEdit58.Location = new System.Drawing.Point(186, 66);
			this.subscriberEdit58.Name = "subscriberEdit58";
			this.subscriberEdit58.ReadOnlyDefault = true;
			this.subscriberEdit58.Size = new System.Drawing.Size(70, 20);
			this.subscriberEdit58.Subscribe = true;
			this.subscriberEdit58.TabIndex = 5;
			this.subscriberEdit58.TabStop = false;
			this.subscriberEdit58.UsePrefix = true;
			this.subscriberEdit58.WantedUnit = "s";
			// 
			// label84
			// 
			this.label84.Location = new System.Drawing.Point(12, 70);
			this.label84.Name = "label84";
			this.label84.Size = new System.Drawing.Size(146, 14);
			this.label84.TabIndex = 4;
			this.label84.Text = "Regulation time-constant:";
			// 
			// subscriberEdit59
			// 
			this.subscriberEdit59.AllowFocus = false;
			this.subscriberEdit59.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit59.DataSetKey = "persistentData.publicData.peltierRegulationData.durationMeasurement";
			this.subscriberEdit59.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit59.Format = "#.####";
			this.subscriberEdit59.Location = new System.Drawing.Point(186, 42);
			this.subscriberEdit59.Name = "subscriberEdit59";
			this.subscriberEdit59.ReadOnlyDefault = true;
			this.subscriberEdit59.Size = new System.Drawing.Size(70, 20);
			this.subscriberEdit59.Subscribe = true;
			this.subscriberEdit59.TabIndex = 2;
			this.subscriberEdit59.TabStop = false;
			this.subscriberEdit59.UsePrefix = true;
			this.subscriberEdit59.WantedUnit = "s";
			// 
			// subscriberEdit60
			// 
			this.subscriberEdit60.AllowFocus = false;
			this.subscriberEdit60.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit60.DataSetKey = "persistentData.publicData.peltierRegulationData.durationWaitBeforeMeasurement";
			this.subscriberEdit60.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit60.Format = "#.####";
			this.subscriberEdit60.Location = new System.Drawing.Point(186, 18);
			this.subscriberEdit60.Name = "subscriberEdit60";
			this.subscriberEdit60.ReadOnlyDefault = true;
			this.subscriberEdit60.Size = new System.Drawing.Size(70, 20);
			this.subscriberEdit60.Subscribe = true;
			this.subscriberEdit60.TabIndex = 3;
			this.subscriberEdit60.TabStop = false;
			this.subscriberEdit60.UsePrefix = true;
			this.subscriberEdit60.WantedUnit = "s";
			// 
			// label85
			// 
			this.label85.Location = new System.Drawing.Point(12, 46);
			this.label85.Name = "label85";
			this.label85.Size = new System.Drawing.Size(166, 14);
			this.label85.TabIndex = 1;
			this.label85.Text = "Measurement duration (nonpid):";
			// 
			// label86
			// 
			this.label86.Location = new System.Drawing.Point(12, 22);
			this.label86.Name = "label86";
			this.label86.Size = new System.Drawing.Size(142, 14);
			this.label86.TabIndex = 0;
			this.label86.Text = "Wait before measurement:";
			// 
			// buttonSetPeltierRegulationPars
			// 
			this.buttonSetPeltierRegulationPars.Location = new System.Drawing.Point(322, 82);
			this.buttonSetPeltierRegulationPars.Name = "buttonSetPeltierRegulationPars";
			this.buttonSetPeltierRegulationPars.Size = new System.Drawing.Size(36, 26);
			this.buttonSetPeltierRegulationPars.TabIndex = 32;
			this.buttonSetPeltierRegulationPars.Text = "->";
			this.buttonSetPeltierRegulationPars.Click += new System.EventHandler(this.buttonSetPeltierRegulationPars_Click);
			// 
			// groupBox30
			// 
			this.groupBox30.Controls.Add(this.editOutputFilterTimeConstant);
			this.groupBox30.Controls.Add(this.label92);
			this.groupBox30.Controls.Add(this.editIntegralTimeConstant);
			this.groupBox30.Controls.Add(this.label91);
			this.groupBox30.Controls.Add(this.editDurationHeating);
			this.groupBox30.Controls.Add(this.label70);
			this.groupBox30.Controls.Add(this.editRegulationTimeConstant);
			this.groupBox30.Controls.Add(this.label69);
			this.groupBox30.Controls.Add(this.editDurationMeasurement);
			this.groupBox30.Controls.Add(this.editDurationWaitBeforeMeasurement);
			this.groupBox30.Controls.Add(this.label67);
			this.groupBox30.Controls.Add(this.label68);
			this.groupBox30.Location = new System.Drawing.Point(10, 10);
			this.groupBox30.Name = "groupBox30";
			this.groupBox30.Size = new System.Drawing.Size(298, 170);
			this.groupBox30.TabIndex = 31;
			this.groupBox30.TabStop = false;
			this.groupBox30.Text = "Set Regulation Parameters";
			// 
			// editOutputFilterTimeConstant
			// 
			this.editOutputFilterTimeConstant.AllowFocus = false;
			this.editOutputFilterTimeConstant.BackColor = System.Drawing.Color.Transparent;
			this.editOutputFilterTimeConstant.DataSetKey = "persistentData.publicData.peltierRegulationData.outputFilterTimeConstant";
			this.editOutputFilterTimeConstant.EditColor = System.Drawing.SystemColors.Window;
			this.editOutputFilterTimeConstant.Format = "#.####";
			this.editOutputFilterTimeConstant.Location = new System.Drawing.Point(186, 138);
			this.editOutputFilterTimeConstant.Name = "editOutputFilterTimeConstant";
			this.editOutputFilterTimeConstant.ReadOnlyDefault = false;
			this.editOutputFilterTimeConstant.Size = new System.Drawing.Size(70, 20);
			this.editOutputFilterTimeConstant.TabIndex = 11;
			this.editOutputFilterTimeConstant.TabStop = false;
			this.editOutputFilterTimeConstant.UsePrefix = true;
			this.editOutputFilterTimeConstant.WantedUnit = "s";
			// 
			// label92
			// 
			this.label92.Location = new System.Drawing.Point(12, 142);
			this.label92.Name = "label92";
			this.label92.Size = new System.Drawing.Size(166, 14);
			this.label92.TabIndex = 10;
			this.label92.Text = "Output filter time-constant (pid):";
			// 
			// editIntegralTimeConstant
			// 
			this.editIntegralTimeConstant.AllowFocus = false;
			this.editIntegralTimeConstant.BackColor = System.Drawing.Color.Transparent;
			this.editIntegralTimeConstant.DataSetKey = "persistentData.publicData.peltierRegulationData.integralTimeConstant";
			this.editIntegralTimeConstant.EditColor = System.Drawing.SystemColors.Window;
			this.editIntegralTimeConstant.Format = "#.####";
			this.editIntegralTimeConstant.Location = new System.Drawing.Point(186, 114);
			this.editIntegralTimeConstant.Name = "editIntegralTimeConstant";
			this.editIntegralTimeConstant.ReadOnlyDefault = false;
			this.editIntegralTimeConstant.Size = new System.Drawing.Size(70, 20);
			this.editIntegralTimeConstant.TabIndex = 9;
			this.editIntegralTimeConstant.TabStop = false;
			this.editIntegralTimeConstant.UsePrefix = true;
			this.editIntegralTimeConstant.WantedUnit = "s";
			// 
			// label91
			// 
			this.label91.Location = new System.Drawing.Point(12, 118);
			this.label91.Name = "label91";
			this.label91.Size = new System.Drawing.Size(144, 14);
			this.label91.TabIndex = 8;
			this.label91.Text = "Integral time-constant (pid):";
			// 
			// editDurationHeating
			// 
			this.editDurationHeating.AllowFocus = false;
			this.editDurationHeating.BackColor = System.Drawing.Color.Transparent;
			this.editDurationHeating.DataSetKey = "persistentData.publicData.peltierRegulationData.durationHeating";
			this.editDurationHeating.EditColor = System.Drawing.SystemColors.Window;
			this.editDurationHeating.Format = "#.####";
			this.editDurationHeating.Location = new System.Drawing.Point(186, 90);
			this.editDurationHeating.Name = "editDurationHeating";
			this.editDurationHeating.ReadOnlyDefault = false;
			this.editDurationHeating.Size = new System.Drawing.Size(70, 20);
			this.editDurationHeating.TabIndex = 7;
			this.editDurationHeating.TabStop = false;
			this.editDurationHeating.UsePrefix = true;
			this.editDurationHeating.WantedUnit = "s";
			// 
			// label70
			// 
			this.label70.Location = new System.Drawing.Point(12, 94);
			this.label70.Name = "label70";
			this.label70.Size = new System.Drawing.Size(118, 14);
			this.label70.TabIndex = 6;
			this.label70.Text = "Output duration:";
			// 
			// editRegulationTimeConstant
			// 
			this.editRegulationTimeConstant.AllowFocus = false;
			this.editRegulationTimeConstant.BackColor = System.Drawing.Color.Transparent;
			this.editRegulationTimeConstant.DataSetKey = "persistentData.publicData.peltierRegulationData.regulationTimeConstant";
			this.editRegulationTimeConstant.EditColor = System.Drawing.SystemColors.Window;
			this.editRegulationTimeConstant.Format = "#.####";
			this.editRegulationTimeConstant.Location = new System.Drawing.Point(186, 66);
			this.editRegulationTimeConstant.Name = "editRegulationTimeConstant";
			this.editRegulationTimeConstant.ReadOnlyDefault = false;
			this.editRegulationTimeConstant.Size = new System.Drawing.Size(70, 20);
			this.editRegulationTimeConstant.TabIndex = 5;
			this.editRegulationTimeConstant.TabStop = false;
			this.editRegulationTimeConstant.UsePrefix = true;
			this.editRegulationTimeConstant.WantedUnit = "s";
			// 
			// label69
			// 
			this.label69.Location = new System.Drawing.Point(12, 70);
			this.label69.Name = "label69";
			this.label69.Size = new System.Drawing.Size(146, 14);
			this.label69.TabIndex = 4;
			this.label69.Text = "Regulation time-constant:";
			// 
			// editDurationMeasurement
			// 
			this.editDurationMeasurement.AllowFocus = false;
			this.editDurationMeasurement.BackColor = System.Drawing.Color.Transparent;
			this.editDurationMeasurement.DataSetKey = "persistentData.publicData.peltierRegulationData.durationMeasurement";
			this.editDurationMeasurement.EditColor = System.Drawing.SystemColors.Window;
			this.editDurationMeasurement.Format = "#.####";
			this.editDurationMeasurement.Location = new System.Drawing.Point(186, 42);
			this.editDurationMeasurement.Name = "editDurationMeasurement";
			this.editDurationMeasurement.ReadOnlyDefault = false;
			this.editDurationMeasurement.Size = new System.Drawing.Size(70, 20);
			this.editDurationMeasurement.TabIndex = 2;
			this.editDurationMeasurement.TabStop = false;
			this.editDurationMeasurement.UsePrefix = true;
			this.editDurationMeasurement.WantedUnit = "s";
			// 
			// editDurationWaitBeforeMeasurement
			// 
			this.editDurationWaitBeforeMeasurement.AllowFocus = false;
			this.editDurationWaitBeforeMeasurement.BackColor = System.Drawing.Color.Transparent;
			this.editDurationWaitBeforeMeasurement.DataSetKey = "persistentData.publicData.peltierRegulationData.durationWaitBeforeMeasurement";
			this.editDurationWaitBeforeMeasurement.EditColor = System.Drawing.SystemColors.Window;
			this.editDurationWaitBeforeMeasurement.Format = "#.####";
			this.editDurationWaitBeforeMeasurement.Location = new System.Drawing.Point(186, 18);
			this.editDurationWaitBeforeMeasurement.Name = "editDurationWaitBeforeMeasurement";
			this.editDurationWaitBeforeMeasurement.ReadOnlyDefault = false;
			this.editDurationWaitBeforeMeasurement.Size = new System.Drawing.Size(70, 20);
			this.editDurationWaitBeforeMeasurement.TabIndex = 3;
			this.editDurationWaitBeforeMeasurement.TabStop = false;
			this.editDurationWaitBeforeMeasurement.UsePrefix = true;
			this.editDurationWaitBeforeMeasurement.WantedUnit = "s";
			// 
			// label67
			// 
			this.label67.Location = new System.Drawing.Point(12, 46);
			this.label67.Name = "label67";
			this.label67.Size = new System.Drawing.Size(168, 14);
			this.label67.TabIndex = 1;
			this.label67.Text = "Measurement duration (nonpid):";
			// 
			// label68
			// 
			this.label68.Location = new System.Drawing.Point(12, 22);
			this.label68.Name = "label68";
			this.label68.Size = new System.Drawing.Size(142, 14);
			this.label68.TabIndex = 0;
			this.label68.Text = "Wait before measurement:";
			// 
			// buttonOffsetFinder
			// 
			this.buttonOffsetFinder.Location = new System.Drawing.Point(10, 472);
			this.buttonOffsetFinder.Name = "buttonOffsetFinder";
			this.buttonOffsetFinder.Size = new System.Drawing.Size(142, 23);
			this.buttonOffsetFinder.TabIndex = 46;
			this.buttonOffsetFinder.Text = "Activate Offset Finder";
			this.buttonOffsetFinder.Click += new System.EventHandler(this.buttonOffsetFinder_Click);
			// 
			// PeltierSettingsPage
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(774, 536);
			this.Controls.Add(this.buttonOffsetFinder);
			this.Controls.Add(this.buttonSetSlackerPars);
			this.Controls.Add(this.buttonSetAutoEnablerPars);
			this.Controls.Add(this.groupBox37);
			this.Controls.Add(this.groupBox38);
			this.Controls.Add(this.groupBox36);
			this.Controls.Add(this.groupBox35);
			this.Controls.Add(this.subscriberGroup3);
			this.Controls.Add(this.buttonSetMethod);
			this.Controls.Add(this.groupPeltierMethod);
			this.Controls.Add(this.groupBox34);
			this.Controls.Add(this.buttonSetPeltierRegulationPars);
			this.Controls.Add(this.groupBox30);
			this.Name = "PeltierSettingsPage";
			this.Text = "PeltierSettingsPage";
			this.groupBox37.ResumeLayout(false);
			this.groupBox38.ResumeLayout(false);
			this.groupBox36.ResumeLayout(false);
			this.groupBox35.ResumeLayout(false);
			this.subscriberGroup3.ResumeLayout(false);
			this.groupPeltierMethod.ResumeLayout(false);
			this.groupBox34.ResumeLayout(false);
			this.groupBox30.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Sends the six left-hand regulation values to the device in two calls.
		/// </summary>
		private void buttonSetPeltierRegulationPars_Click(object sender, EventArgs e) {
			try {
				// If any one of the six edits is undefined, nothing is sent and no message is
				// shown.
				if( editDurationWaitBeforeMeasurement.Undefined
					|| editDurationMeasurement.Undefined
					|| editRegulationTimeConstant.Undefined
					|| editDurationHeating.Undefined
					|| editIntegralTimeConstant.Undefined
					|| editOutputFilterTimeConstant.Undefined
					) {
					return;
				}

				double durationWaitBeforeMeasurement = editDurationWaitBeforeMeasurement.Value;
				double durationMeasurement = editDurationMeasurement.Value;
				double regulationTimeConstant = editRegulationTimeConstant.Value;
				double durationHeating = editDurationHeating.Value;
				double integralTimeConstant = editIntegralTimeConstant.Value;
				double outputFilterTimeConstant = editOutputFilterTimeConstant.Value;

				// The four timing values go first and the two PID constants second; if the first
				// call throws, the second is never made.
				device.SetPeltierRegulationParameters( durationWaitBeforeMeasurement, durationMeasurement, regulationTimeConstant, durationHeating );
				device.SetPeltierPIDRegParameters( integralTimeConstant, outputFilterTimeConstant );
			} catch ( Exception exx ) {
				DeviceExceptionManager.ActionFailed( exx );
			}
		}

		/// <summary>
		/// Sends the four auto-enabler thresholds, or nothing if any edit is undefined.
		/// </summary>
		private void buttonSetAutoEnablerPars_Click(object sender, System.EventArgs e) {
			try {
				if( editPerseverance.Undefined || editTempDeactivation.Undefined || editDADeactivation.Undefined || editTempActivation.Undefined ) {
					return;
				}

				double perseverance = editPerseverance.Value;
				double thresholdTempDeactivation = editTempDeactivation.Value;
				double thresholdDADeactivation = editDADeactivation.Value;
				double thresholdTempActivation = editTempActivation.Value;

				// Argument order is perseverance, temperature deactivation, DA deactivation,
				// temperature activation. This differs from the on-screen order, where activation
				// temperature is the bottom row.
				device.SetPeltierEnablerPars( perseverance, thresholdTempDeactivation, thresholdDADeactivation, thresholdTempActivation );
			} catch ( Exception exx ) {
				DeviceExceptionManager.ActionFailed( exx );
			}
		}

		/// <summary>
		/// Sends the slacker settings. Only the three numeric edits are checked for Undefined; the
		/// checkbox state is read as it is.
		/// </summary>
		private void buttonSetSlackerPars_Click(object sender, System.EventArgs e) {
			try {
				if ( editSlackerRegTau.Undefined || editSlackerCorrTau.Undefined || editSlackerCorr.Undefined ) {
					return;
				}

				bool slackerEnabled = checkboxSlacker.Checked;
				double slackerRegulationTimeConstant = this.editSlackerRegTau.Value;
				double slackerCorrectionTimeConstant = this.editSlackerCorrTau.Value;
				double slackerCorrection = this.editSlackerCorr.Value;

				device.SetPeltierSlackerRegPars( slackerEnabled, slackerRegulationTimeConstant, slackerCorrectionTimeConstant, slackerCorrection );
			} catch ( Exception exx ) {
				DeviceExceptionManager.ActionFailed( exx );
			}
		}

		/// <summary>
		/// Sets the regulation method from the left-hand group's integer Value, cast to
		/// PeltierMethod. The radio tags give 0 for "Modeled" and 1 for "PID".
		/// </summary>
		private void buttonSetMethod_Click(object sender, System.EventArgs e) {
			try {
				PeltierMethod peltierMethod = (PeltierMethod)groupPeltierMethod.Value;

				device.PeltierMethod = peltierMethod;
			} catch ( Exception exx ) {
				DeviceExceptionManager.ActionFailed( exx );
			}
		}

		/// <summary>
		/// Both device events lead to the same refresh, so either change updates the offset-finder
		/// label.
		/// </summary>
		private void PeltierRegulatorEnabledChanged(object source, EventArgs e)
		{
			UpdatePeltierButtons();
		}

		private void Device_MetaPeltierRegulatorEnabledChanged(object source, EventArgs e)
		{
			UpdatePeltierButtons();
		}

		/// <summary>
		/// Flips MetaPeltierRegulatorEnabled by reading it and writing back its negation. The
		/// button text is not changed here; it updates only when the device raises a change event
		/// while the page is shown.
		/// </summary>
		private void buttonOffsetFinder_Click(object sender, System.EventArgs e) {
			try {
				bool iso = device.MetaPeltierRegulatorEnabled;
				device.MetaPeltierRegulatorEnabled = !iso;
			} catch( Exception exx ) {
				DeviceExceptionManager.ActionFailed( exx );
			}
		}

	}
}
