/*
 * Shows a security server's general settings (login suspension and lockout, password rules, audit
 * trails, experiment signing and the results database link) and writes them back to the user
 * manager. A host first calls SetSecurityObject, which binds the user manager, starts a background
 * search for results database servers when that manager is a UserManagerProxy, rebuilds the server
 * combo and loads the controls through RetrieveSecuritySettings. Control events funnel into
 * NotifySettingsChanged, which raises SettingsChanged once per batch of edits and stays quiet
 * while the form loads values itself. ApplyChanges writes the controls back and may reassign the
 * results database; CancelChanges reloads from the user manager.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.ServiceProcess;

using GaltaVan;
using GaltaVan.Collections;
using GaltaVan.ComponentModel;
using GaltaVan.Remoting;
using GaltaVan.Remoting.Channels;
using GaltaVan.Threading;
using GaltaVan.Util;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.ResultsDb;

using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// Implements ISecuritySettingsEditor. The host drives it through SetSecurityObject,
	/// HasChanges, ApplyChanges, CancelChanges and the SettingsChanged event.
	/// </summary>
	public class SecurityServerGeneralSettingsForm : Form, ISecuritySettingsEditor
	{
		/// <summary>
		/// List of available Results Database servers.
		/// </summary>
		private ArrayList availableServers = new ArrayList();

		private System.Windows.Forms.Label label23;
		private System.Windows.Forms.Label label24;
		private System.Windows.Forms.Label label25;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// The user manager containing the settings.
		/// </summary>
		private IUserManager userManager;

		/// <summary>
		/// The rights manager containing the user manager.
		/// </summary>
		private IRightsManager rightsManager;
		private System.Windows.Forms.RadioButton rbDecideAtEnd;
		private System.Windows.Forms.RadioButton rbDecideAtStart;
		private System.Windows.Forms.RadioButton rbSignAll;
		private System.Windows.Forms.CheckBox cbAllowEmptyComments;
		private System.Windows.Forms.CheckBox cbEnableAuditTrails;
		private System.Windows.Forms.CheckBox cbSuspendLogin;
		private System.Windows.Forms.CheckBox cbAllowAutoLogin;
		private System.Windows.Forms.TextBox tbSuspendTime;
		private System.Windows.Forms.TextBox tbLockOutCount;
		private System.Windows.Forms.CheckBox cbLockOutAccount;

		/// <summary>
		/// The id of the object whose settings are edited.
		/// </summary>
		private AcoId objectId;
		private System.Windows.Forms.GroupBox groupExperimentSigning;
		private System.Windows.Forms.Label lblSuspendLogin;
		private System.Windows.Forms.Label lblLockOut;
		private System.Windows.Forms.TextBox tbObjectName;
		private System.Windows.Forms.TextBox tbMaxPasswordAge;
		private System.Windows.Forms.Label lblPasswordDays;
		private System.Windows.Forms.Label lblMaxPasswordAge;
		private System.Windows.Forms.RadioButton rbNoSigning;
		private System.Windows.Forms.CheckBox cbPasswordAging;

		/// <summary>
		/// Is true if the current user may change the security settings.
		/// </summary>
		private bool allowEdit;
		private System.Windows.Forms.ComboBox comboResultsDb;
		private System.Windows.Forms.Button browseResultsDbButton;
		private System.Windows.Forms.TextBox tbFolder;
		/// <summary>
		/// True while RetrieveSecuritySettings fills the controls, so the change events those
		/// assignments raise are not counted as user edits.
		/// </summary>
		private bool settingPropertyControls;

		/// <summary>
		/// Created only for a UserManagerProxy and reported through pinger_FoundServiceProvider.
		/// Dispose nulls it, so callbacks that arrive later return early.
		/// </summary>
		private ServiceProviderFinder pinger;
		/// <summary>
		/// True while UpdateResultsDbCombo rebuilds the items, so
		/// comboResultsDb_SelectedIndexChanged ignores the selection changes made by the rebuild.
		/// </summary>
		private bool isSetting;
		/// <summary>
		/// The results database connection last read from or written to the user manager.
		/// UpdateResultsDbConnection compares it with the pending choice by reference.
		/// </summary>
		private ServerConnectionInfo currResultsDbConnection;
		private System.Windows.Forms.Label resultsDbLabel;
		/// <summary>
		/// The results database chosen in the combo but not yet applied. Null stands for the
		/// "&lt;None&gt;" entry.
		/// </summary>
		private ServerConnectionInfo newResultsDbConnection;
		private System.Windows.Forms.Label labelLocationText;
		private System.Windows.Forms.Label labelLocation;
		private System.Windows.Forms.Label labelType;
		private System.Windows.Forms.CheckBox cbPasswordHistory;
		private System.Windows.Forms.TextBox tbRememberedPasswords;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.CheckBox cbMinPasswordLength;
		private System.Windows.Forms.TextBox tbPasswordLength;
		private System.Windows.Forms.Label label2;

		/// <summary>
		/// Set to true if the security server isn't used.
		/// </summary>
		private bool usingEmbeddedSecurityServer;
		/// <summary>
		/// Set by NotifySettingsChanged and cleared after loading or applying. HasChanges returns
		/// it.
		/// </summary>
		private bool hasChanges;

		public SecurityServerGeneralSettingsForm()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Makes the password age box and its labels usable only when editing is allowed and aging
		/// is checked. It runs from UpdateState and whenever the aging checkbox toggles.
		/// </summary>
		private void UpdatePasswordState()
		{
			cbPasswordAging.Enabled = allowEdit;
			bool enablePasswordAging = cbPasswordAging.Checked;
			lblMaxPasswordAge.Enabled = (allowEdit && enablePasswordAging);
			tbMaxPasswordAge.ReadOnly = !allowEdit || !enablePasswordAging;
			lblPasswordDays.Enabled = (allowEdit && enablePasswordAging);
		}

		/// <summary>
		/// Recomputes allowEdit from the ChangeSecuritySettings right on the server security id.
		/// With no user manager, every control becomes read-only or disabled. Some text boxes are
		/// locked through ReadOnly and others through Enabled.
		/// </summary>
		private void UpdateState()
		{
			allowEdit = false;
			if (userManager != null)
			{
                allowEdit = userManager.RightsManager.HasPermission(userManager.ServerSecurityId, GenericRights.ChangeSecuritySettings);
			}

			tbObjectName.ReadOnly = !allowEdit || usingEmbeddedSecurityServer;
			cbAllowAutoLogin.Enabled = allowEdit;
			cbLockOutAccount.Enabled = allowEdit;
			cbSuspendLogin.Enabled = allowEdit;
			groupExperimentSigning.Enabled = allowEdit;
			rbDecideAtEnd.Enabled = allowEdit;
			rbDecideAtStart.Enabled = allowEdit;
			rbSignAll.Enabled = allowEdit;
			tbLockOutCount.ReadOnly = !allowEdit;
			tbSuspendTime.ReadOnly = !allowEdit;
			tbObjectName.ReadOnly = !allowEdit;
			
			lblLockOut.Enabled = allowEdit;
			lblSuspendLogin.Enabled = allowEdit;

			resultsDbLabel.Enabled = allowEdit;
			comboResultsDb.Enabled = allowEdit;
		
			cbMinPasswordLength.Enabled = allowEdit;
			tbPasswordLength.Enabled = allowEdit;
			cbPasswordHistory.Enabled = allowEdit;
			tbRememberedPasswords.Enabled = allowEdit;

			// The automatic login and audit trail options are shown only for a standalone security
			// server.
			cbAllowAutoLogin.Visible = !usingEmbeddedSecurityServer; 
			cbEnableAuditTrails.Visible = !usingEmbeddedSecurityServer;

			// The location info isn't stored in the server any more.
			labelLocation.Visible = false;
			labelLocationText.Visible = false;

			// The type label reflects the mode, because the location label is always hidden.
			if (usingEmbeddedSecurityServer)
			{
				labelType.Text = "TAM III System";
			}
			else
			{
				labelType.Text = "TAM Assistant Security Server";
			}

			UpdatePasswordState();
		}

		/// <summary>
		/// Disposes the server finder before the designer components and nulls the field, so
		/// pinger_FoundServiceProvider ignores any callback still queued through BeginInvoke.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if ( disposing )
			{
				if (pinger != null)
				{
					pinger.Dispose();
					pinger = null;
				}

				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Designer layout. Most controls feed PropertyChanged, the suspend, lockout and password
		/// age boxes also get the digit key filter, and the aging checkbox has its own handler. The
		/// signing group, the results database controls and the empty comments option start hidden,
		/// and UpdateState changes only their Enabled state.
		/// </summary>
		private void InitializeComponent()
		{
			this.labelLocationText = new System.Windows.Forms.Label();
			this.labelLocation = new System.Windows.Forms.Label();
			this.labelType = new System.Windows.Forms.Label();
			this.label23 = new System.Windows.Forms.Label();
			this.label24 = new System.Windows.Forms.Label();
			this.tbObjectName = new System.Windows.Forms.TextBox();
			this.label25 = new System.Windows.Forms.Label();
			this.rbDecideAtEnd = new System.Windows.Forms.RadioButton();
			this.rbDecideAtStart = new System.Windows.Forms.RadioButton();
			this.rbSignAll = new System.Windows.Forms.RadioButton();
			this.cbAllowEmptyComments = new System.Windows.Forms.CheckBox();
			this.cbEnableAuditTrails = new System.Windows.Forms.CheckBox();
			this.cbSuspendLogin = new System.Windows.Forms.CheckBox();
			this.cbAllowAutoLogin = new System.Windows.Forms.CheckBox();
			this.lblSuspendLogin = new System.Windows.Forms.Label();
			this.tbSuspendTime = new System.Windows.Forms.TextBox();
			this.tbLockOutCount = new System.Windows.Forms.TextBox();
			this.lblLockOut = new System.Windows.Forms.Label();
			this.cbLockOutAccount = new System.Windows.Forms.CheckBox();
			this.groupExperimentSigning = new System.Windows.Forms.GroupBox();
			this.rbNoSigning = new System.Windows.Forms.RadioButton();
			this.tbMaxPasswordAge = new System.Windows.Forms.TextBox();
			this.lblPasswordDays = new System.Windows.Forms.Label();
			this.lblMaxPasswordAge = new System.Windows.Forms.Label();
			this.cbPasswordAging = new System.Windows.Forms.CheckBox();
			this.comboResultsDb = new System.Windows.Forms.ComboBox();
			this.browseResultsDbButton = new System.Windows.Forms.Button();
			this.resultsDbLabel = new System.Windows.Forms.Label();
			this.tbFolder = new System.Windows.Forms.TextBox();
			this.cbPasswordHistory = new System.Windows.Forms.CheckBox();
			this.tbRememberedPasswords = new System.Windows.Forms.TextBox();
			this.label1 = new System.Windows.Forms.Label();
			this.cbMinPasswordLength = new System.Windows.Forms.CheckBox();
			this.tbPasswordLength = new System.Windows.Forms.TextBox();
			this.label2 = new System.Windows.Forms.Label();
			this.groupExperimentSigning.SuspendLayout();
			this.SuspendLayout();
			// 
			// labelLocationText
			// 
			this.labelLocationText.Location = new System.Drawing.Point(82, 92);
			this.labelLocationText.Name = "labelLocationText";
			this.labelLocationText.Size = new System.Drawing.Size(52, 16);
			this.labelLocationText.TabIndex = 6;
			this.labelLocationText.Text = "<root>";
			// 
			// labelLocation
			// 
			this.labelLocation.Location = new System.Drawing.Point(12, 92);
			this.labelLocation.Name = "labelLocation";
			this.labelLocation.Size = new System.Drawing.Size(52, 16);
			this.labelLocation.TabIndex = 5;
			this.labelLocation.Text = "Location:";
			// 
			// labelType
			// 
			this.labelType.Location = new System.Drawing.Point(82, 68);
			this.labelType.Name = "labelType";
			this.labelType.Size = new System.Drawing.Size(250, 16);
			this.labelType.TabIndex = 4;
			this.labelType.Text = "TAM Assistant Security Server";
			// 
			// label23
			// 
			this.label23.Location = new System.Drawing.Point(12, 68);
			this.label23.Name = "label23";
			this.label23.Size = new System.Drawing.Size(52, 16);
			this.label23.TabIndex = 3;
			this.label23.Text = "Type:";
			// 
			// label24
			// 
			this.label24.Location = new System.Drawing.Point(12, 16);
			this.label24.Name = "label24";
			this.label24.Size = new System.Drawing.Size(58, 16);
			this.label24.TabIndex = 0;
			this.label24.Text = "Name:";
			// 
			// tbObjectName
			// 
			this.tbObjectName.Location = new System.Drawing.Point(82, 12);
			this.tbObjectName.Name = "tbObjectName";
			this.tbObjectName.Size = new System.Drawing.Size(318, 20);
			this.tbObjectName.TabIndex = 1;
			this.tbObjectName.Text = "Northwind";
			this.tbObjectName.TextChanged += new System.EventHandler(this.PropertyChanged);
			// 
			// label25
			// 
			this.label25.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.label25.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.label25.Location = new System.Drawing.Point(12, 50);
			this.label25.Name = "label25";
			this.label25.Size = new System.Drawing.Size(388, 1);
			this.label25.TabIndex = 2;
			// 
			// rbDecideAtEnd
			// 
			this.rbDecideAtEnd.Location = new System.Drawing.Point(10, 60);
			this.rbDecideAtEnd.Name = "rbDecideAtEnd";
			this.rbDecideAtEnd.Size = new System.Drawing.Size(354, 24);
			this.rbDecideAtEnd.TabIndex = 2;
			this.rbDecideAtEnd.Text = "Allow user to decide on signing at the end of the experiment";
			this.rbDecideAtEnd.CheckedChanged += new System.EventHandler(this.PropertyChanged);
			// 
			// rbDecideAtStart
			// 
			this.rbDecideAtStart.Location = new System.Drawing.Point(10, 36);
			this.rbDecideAtStart.Name = "rbDecideAtStart";
			this.rbDecideAtStart.Size = new System.Drawing.Size(354, 24);
			this.rbDecideAtStart.TabIndex = 1;
			this.rbDecideAtStart.Text = "Allow user to decide on signing at the start of the experiment";
			this.rbDecideAtStart.CheckedChanged += new System.EventHandler(this.PropertyChanged);
			// 
			// rbSignAll
			// 
			this.rbSignAll.Location = new System.Drawing.Point(10, 14);
			this.rbSignAll.Name = "rbSignAll";
			this.rbSignAll.Size = new System.Drawing.Size(192, 24);
			this.rbSignAll.TabIndex = 0;
			this.rbSignAll.Text = "All experiments must be signed";
			this.rbSignAll.CheckedChanged += new System.EventHandler(this.PropertyChanged);
			// 
			// cbAllowEmptyComments
			// 
			this.cbAllowEmptyComments.Checked = true;
			this.cbAllowEmptyComments.CheckState = System.Windows.Forms.CheckState.Checked;
			this.cbAllowEmptyComments.Enabled = false;
			this.cbAllowEmptyComments.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.cbAllowEmptyComments.Location = new System.Drawing.Point(15, 326);
			this.cbAllowEmptyComments.Name = "cbAllowEmptyComments";
			this.cbAllowEmptyComments.Size = new System.Drawing.Size(198, 24);
			this.cbAllowEmptyComments.TabIndex = 26;
			this.cbAllowEmptyComments.Text = "Allow empty comments";
			this.cbAllowEmptyComments.Visible = false;
			this.cbAllowEmptyComments.CheckedChanged += new System.EventHandler(this.PropertyChanged);
			// 
			// cbEnableAuditTrails
			// 
			this.cbEnableAuditTrails.Checked = true;
			this.cbEnableAuditTrails.CheckState = System.Windows.Forms.CheckState.Checked;
			this.cbEnableAuditTrails.Enabled = false;
			this.cbEnableAuditTrails.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.cbEnableAuditTrails.Location = new System.Drawing.Point(15, 302);
			this.cbEnableAuditTrails.Name = "cbEnableAuditTrails";
			this.cbEnableAuditTrails.Size = new System.Drawing.Size(206, 24);
			this.cbEnableAuditTrails.TabIndex = 25;
			this.cbEnableAuditTrails.Text = "Activate audit trails";
			this.cbEnableAuditTrails.CheckedChanged += new System.EventHandler(this.PropertyChanged);
			// 
			// cbSuspendLogin
			// 
			this.cbSuspendLogin.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.cbSuspendLogin.Location = new System.Drawing.Point(15, 137);
			this.cbSuspendLogin.Name = "cbSuspendLogin";
			this.cbSuspendLogin.Size = new System.Drawing.Size(136, 24);
			this.cbSuspendLogin.TabIndex = 9;
			this.cbSuspendLogin.Text = "Suspend login after";
			this.cbSuspendLogin.CheckedChanged += new System.EventHandler(this.PropertyChanged);
			// 
			// cbAllowAutoLogin
			// 
			this.cbAllowAutoLogin.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.cbAllowAutoLogin.Location = new System.Drawing.Point(15, 111);
			this.cbAllowAutoLogin.Name = "cbAllowAutoLogin";
			this.cbAllowAutoLogin.Size = new System.Drawing.Size(300, 24);
			this.cbAllowAutoLogin.TabIndex = 7;
			this.cbAllowAutoLogin.Text = "Allow automatic login";
			this.cbAllowAutoLogin.CheckedChanged += new System.EventHandler(this.PropertyChanged);
			// 
			// lblSuspendLogin
			// 
			this.lblSuspendLogin.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.lblSuspendLogin.Location = new System.Drawing.Point(248, 143);
			this.lblSuspendLogin.Name = "lblSuspendLogin";
			this.lblSuspendLogin.Size = new System.Drawing.Size(114, 16);
			this.lblSuspendLogin.TabIndex = 11;
			this.lblSuspendLogin.Text = "minutes inactivity";
			// 
			// tbSuspendTime
			// 
			this.tbSuspendTime.Location = new System.Drawing.Point(180, 139);
			this.tbSuspendTime.Name = "tbSuspendTime";
			this.tbSuspendTime.Size = new System.Drawing.Size(62, 20);
			this.tbSuspendTime.TabIndex = 10;
			this.tbSuspendTime.Text = "10";
			this.tbSuspendTime.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.tbMaxPasswordAge_KeyPress);
			this.tbSuspendTime.TextChanged += new System.EventHandler(this.PropertyChanged);
			// 
			// tbLockOutCount
			// 
			this.tbLockOutCount.Location = new System.Drawing.Point(180, 165);
			this.tbLockOutCount.Name = "tbLockOutCount";
			this.tbLockOutCount.Size = new System.Drawing.Size(62, 20);
			this.tbLockOutCount.TabIndex = 13;
			this.tbLockOutCount.Text = "3";
			this.tbLockOutCount.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.tbMaxPasswordAge_KeyPress);
			this.tbLockOutCount.TextChanged += new System.EventHandler(this.PropertyChanged);
			// 
			// lblLockOut
			// 
			this.lblLockOut.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.lblLockOut.Location = new System.Drawing.Point(248, 168);
			this.lblLockOut.Name = "lblLockOut";
			this.lblLockOut.Size = new System.Drawing.Size(114, 16);
			this.lblLockOut.TabIndex = 14;
			this.lblLockOut.Text = "failed login attempts";
			// 
			// cbLockOutAccount
			// 
			this.cbLockOutAccount.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.cbLockOutAccount.Location = new System.Drawing.Point(15, 163);
			this.cbLockOutAccount.Name = "cbLockOutAccount";
			this.cbLockOutAccount.Size = new System.Drawing.Size(144, 24);
			this.cbLockOutAccount.TabIndex = 12;
			this.cbLockOutAccount.Text = "Lock out account after";
			this.cbLockOutAccount.CheckedChanged += new System.EventHandler(this.PropertyChanged);
			// 
			// groupExperimentSigning
			// 
			this.groupExperimentSigning.Controls.Add(this.rbNoSigning);
			this.groupExperimentSigning.Controls.Add(this.rbDecideAtEnd);
			this.groupExperimentSigning.Controls.Add(this.rbDecideAtStart);
			this.groupExperimentSigning.Controls.Add(this.rbSignAll);
			this.groupExperimentSigning.Location = new System.Drawing.Point(12, 352);
			this.groupExperimentSigning.Name = "groupExperimentSigning";
			this.groupExperimentSigning.Size = new System.Drawing.Size(400, 110);
			this.groupExperimentSigning.TabIndex = 27;
			this.groupExperimentSigning.TabStop = false;
			this.groupExperimentSigning.Text = "Experiment signing";
			this.groupExperimentSigning.Visible = false;
			// 
			// rbNoSigning
			// 
			this.rbNoSigning.Location = new System.Drawing.Point(10, 82);
			this.rbNoSigning.Name = "rbNoSigning";
			this.rbNoSigning.Size = new System.Drawing.Size(354, 24);
			this.rbNoSigning.TabIndex = 3;
			this.rbNoSigning.Text = "No experiment signing";
			// 
			// tbMaxPasswordAge
			// 
			this.tbMaxPasswordAge.Location = new System.Drawing.Point(180, 232);
			this.tbMaxPasswordAge.Name = "tbMaxPasswordAge";
			this.tbMaxPasswordAge.Size = new System.Drawing.Size(62, 20);
			this.tbMaxPasswordAge.TabIndex = 20;
			this.tbMaxPasswordAge.Text = "30";
			this.tbMaxPasswordAge.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.tbMaxPasswordAge_KeyPress);
			this.tbMaxPasswordAge.TextChanged += new System.EventHandler(this.PropertyChanged);
			// 
			// lblPasswordDays
			// 
			this.lblPasswordDays.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.lblPasswordDays.Location = new System.Drawing.Point(248, 235);
			this.lblPasswordDays.Name = "lblPasswordDays";
			this.lblPasswordDays.Size = new System.Drawing.Size(114, 16);
			this.lblPasswordDays.TabIndex = 21;
			this.lblPasswordDays.Text = "days";
			// 
			// lblMaxPasswordAge
			// 
			this.lblMaxPasswordAge.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.lblMaxPasswordAge.Location = new System.Drawing.Point(32, 235);
			this.lblMaxPasswordAge.Name = "lblMaxPasswordAge";
			this.lblMaxPasswordAge.Size = new System.Drawing.Size(124, 16);
			this.lblMaxPasswordAge.TabIndex = 19;
			this.lblMaxPasswordAge.Text = "Maximum password age:";
			// 
			// cbPasswordAging
			// 
			this.cbPasswordAging.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.cbPasswordAging.Location = new System.Drawing.Point(15, 214);
			this.cbPasswordAging.Name = "cbPasswordAging";
			this.cbPasswordAging.Size = new System.Drawing.Size(144, 18);
			this.cbPasswordAging.TabIndex = 18;
			this.cbPasswordAging.Text = "Enable password aging";
			this.cbPasswordAging.CheckedChanged += new System.EventHandler(this.cbPasswordAging_CheckedChanged);
			// 
			// comboResultsDb
			// 
			this.comboResultsDb.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboResultsDb.Location = new System.Drawing.Point(14, 483);
			this.comboResultsDb.Name = "comboResultsDb";
			this.comboResultsDb.Size = new System.Drawing.Size(290, 21);
			this.comboResultsDb.TabIndex = 29;
			this.comboResultsDb.Visible = false;
			this.comboResultsDb.SelectedIndexChanged += new System.EventHandler(this.comboResultsDb_SelectedIndexChanged);
			// 
			// browseResultsDbButton
			// 
			this.browseResultsDbButton.Location = new System.Drawing.Point(312, 481);
			this.browseResultsDbButton.Name = "browseResultsDbButton";
			this.browseResultsDbButton.Size = new System.Drawing.Size(75, 23);
			this.browseResultsDbButton.TabIndex = 0;
			this.browseResultsDbButton.Text = "Browse";
			this.browseResultsDbButton.Visible = false;
			// 
			// resultsDbLabel
			// 
			this.resultsDbLabel.Location = new System.Drawing.Point(12, 465);
			this.resultsDbLabel.Name = "resultsDbLabel";
			this.resultsDbLabel.Size = new System.Drawing.Size(236, 14);
			this.resultsDbLabel.TabIndex = 28;
			this.resultsDbLabel.Text = "Results database:";
			this.resultsDbLabel.Visible = false;
			// 
			// tbFolder
			// 
			this.tbFolder.Location = new System.Drawing.Point(0, 0);
			this.tbFolder.Name = "tbFolder";
			this.tbFolder.Size = new System.Drawing.Size(100, 20);
			this.tbFolder.TabIndex = 47;
			this.tbFolder.Text = @"C:\Sci\LabAssistant\Security Files";
			// 
			// cbPasswordHistory
			// 
			this.cbPasswordHistory.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.cbPasswordHistory.Location = new System.Drawing.Point(15, 258);
			this.cbPasswordHistory.Name = "cbPasswordHistory";
			this.cbPasswordHistory.Size = new System.Drawing.Size(163, 18);
			this.cbPasswordHistory.TabIndex = 22;
			this.cbPasswordHistory.Text = "Enable password history";
			this.cbPasswordHistory.CheckedChanged += new System.EventHandler(this.PropertyChanged);
			// 
			// tbRememberedPasswords
			// 
			this.tbRememberedPasswords.Location = new System.Drawing.Point(180, 277);
			this.tbRememberedPasswords.Name = "tbRememberedPasswords";
			this.tbRememberedPasswords.Size = new System.Drawing.Size(62, 20);
			this.tbRememberedPasswords.TabIndex = 24;
			this.tbRememberedPasswords.Text = "24";
			this.tbRememberedPasswords.TextChanged += new System.EventHandler(this.PropertyChanged);
			// 
			// label1
			// 
			this.label1.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.label1.Location = new System.Drawing.Point(32, 280);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(142, 16);
			this.label1.TabIndex = 23;
			this.label1.Text = "Passwords remembered:";
			// 
			// cbMinPasswordLength
			// 
			this.cbMinPasswordLength.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.cbMinPasswordLength.Location = new System.Drawing.Point(15, 191);
			this.cbMinPasswordLength.Name = "cbMinPasswordLength";
			this.cbMinPasswordLength.Size = new System.Drawing.Size(144, 18);
			this.cbMinPasswordLength.TabIndex = 15;
			this.cbMinPasswordLength.Text = "Minimum password length";
			this.cbMinPasswordLength.CheckedChanged += new System.EventHandler(this.PropertyChanged);
			// 
			// tbPasswordLength
			// 
			this.tbPasswordLength.Location = new System.Drawing.Point(180, 191);
			this.tbPasswordLength.Name = "tbPasswordLength";
			this.tbPasswordLength.Size = new System.Drawing.Size(62, 20);
			this.tbPasswordLength.TabIndex = 16;
			this.tbPasswordLength.Text = "6";
			this.tbPasswordLength.TextChanged += new System.EventHandler(this.PropertyChanged);
			// 
			// label2
			// 
			this.label2.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.label2.Location = new System.Drawing.Point(248, 193);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(114, 16);
			this.label2.TabIndex = 17;
			this.label2.Text = "characters";
			// 
			// SecurityServerGeneralSettingsForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(420, 508);
			this.Controls.Add(this.tbPasswordLength);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.cbMinPasswordLength);
			this.Controls.Add(this.tbRememberedPasswords);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.comboResultsDb);
			this.Controls.Add(this.browseResultsDbButton);
			this.Controls.Add(this.resultsDbLabel);
			this.Controls.Add(this.cbPasswordAging);
			this.Controls.Add(this.tbMaxPasswordAge);
			this.Controls.Add(this.tbLockOutCount);
			this.Controls.Add(this.tbSuspendTime);
			this.Controls.Add(this.tbObjectName);
			this.Controls.Add(this.lblPasswordDays);
			this.Controls.Add(this.groupExperimentSigning);
			this.Controls.Add(this.lblLockOut);
			this.Controls.Add(this.cbLockOutAccount);
			this.Controls.Add(this.lblSuspendLogin);
			this.Controls.Add(this.labelLocationText);
			this.Controls.Add(this.labelLocation);
			this.Controls.Add(this.labelType);
			this.Controls.Add(this.label23);
			this.Controls.Add(this.label24);
			this.Controls.Add(this.label25);
			this.Controls.Add(this.cbEnableAuditTrails);
			this.Controls.Add(this.cbSuspendLogin);
			this.Controls.Add(this.cbAllowAutoLogin);
			this.Controls.Add(this.lblMaxPasswordAge);
			this.Controls.Add(this.cbAllowEmptyComments);
			this.Controls.Add(this.cbPasswordHistory);
			this.Name = "SecurityServerGeneralSettingsForm";
			this.Text = "General";
			this.groupExperimentSigning.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		/// <summary>
		/// The setter refreshes the controls only when the value actually changes.
		/// SetSecurityObject writes the field directly instead.
		/// </summary>
		public bool UsingEmbeddedSecurityServer
		{
			get
			{
				return usingEmbeddedSecurityServer;
			}
			set
			{
				if (usingEmbeddedSecurityServer != value)
				{
					usingEmbeddedSecurityServer = value;
					UpdateState();
				}
			}
		}

		/// <summary>
		/// Loads every control from the user manager with settingPropertyControls raised, so the
		/// loads do not mark the form as changed. The finally block refreshes enabled state and
		/// clears hasChanges even if a getter throws. With no user manager, the controls keep their
		/// previous values.
		/// </summary>
		private void RetrieveSecuritySettings()
		{
			settingPropertyControls = true;
			try
			{
				if (userManager != null)
				{
					tbObjectName.Text = userManager.RootName;

					cbAllowAutoLogin.Checked = userManager.AllowAutomaticLogin;
					cbAllowEmptyComments.Checked = userManager.AllowEmptySignatureComments;
					cbEnableAuditTrails.Checked = userManager.EnableAuditTrails;
					cbLockOutAccount.Checked = userManager.LockoutAccounts;
					tbLockOutCount.Text = userManager.MaxFailedLogins.ToString();
					cbSuspendLogin.Checked = userManager.AutoSuspendLogin;
					tbSuspendTime.Text = userManager.SuspendTimeout.ToString();

					// A signing value outside these four cases leaves the radio buttons as they
					// were.
					switch (userManager.ExperimentSigning)
					{
						case ExperimentSigning.AllSigned:
							rbSignAll.Checked = true;
							break;
						case ExperimentSigning.DecideAtStart:
							rbDecideAtStart.Checked = true;
							break;
						case ExperimentSigning.DecideAtEnd:
							rbDecideAtEnd.Checked = true;
							break;
						case ExperimentSigning.NotAllowed:
							rbNoSigning.Checked = true;
							break;
					}

					tbMaxPasswordAge.Text = userManager.MaxPasswordAge.ToString();
					// The aging checkbox is set after its text box. Its CheckedChanged handler
					// runs UpdatePasswordState, and the flag above suppresses its change
					// notification.
					cbPasswordAging.Checked = userManager.EnablePasswordAging;

					cbMinPasswordLength.Checked = userManager.EnableMinPasswordLength;
					tbPasswordLength.Text = userManager.MinPasswordLength.ToString();
					cbPasswordHistory.Checked = userManager.EnablePasswordHistory;
					tbRememberedPasswords.Text = userManager.RememberedPasswordCount.ToString();

					// Both fields point to the same object, so UpdateResultsDbConnection sees no
					// change until the user picks another combo entry.
					currResultsDbConnection = userManager.ResultsDbConnectionInfo;
					newResultsDbConnection = currResultsDbConnection;
				}
			}
			finally
			{
				UpdateState();
				hasChanges = false;
				settingPropertyControls = false;
			}
		}

		/// <summary>
		/// Starts the named Windows service and returns true once it reports Running. If, right
		/// after Start, it is neither running nor start-pending, the method gives up. Otherwise it
		/// keeps refreshing without pausing for up to one minute. Non-fatal exceptions are
		/// swallowed and yield false.
		/// </summary>
		private bool StartService(string serviceName)
		{
			try
			{
				using (System.ServiceProcess.ServiceController serviceController =
						   new System.ServiceProcess.ServiceController(serviceName))
				{
					serviceController.Start();

					serviceController.Refresh();
					if (serviceController.Status != System.ServiceProcess.ServiceControllerStatus.Running &&
							serviceController.Status != System.ServiceProcess.ServiceControllerStatus.StartPending)
					{
						return false;
					}

					TickCount start = TickCount.Now;
					while (serviceController.Status != System.ServiceProcess.ServiceControllerStatus.Running &&
							TickCount.Now - start < TimeSpan.FromMinutes(1))
					{
						serviceController.Refresh();
					}

					return serviceController.Status == System.ServiceProcess.ServiceControllerStatus.Running;
				}
			}
			catch (Exception ex)
			{
				// Only report fatal exceptions, because we still can try to connect to a nonstarted server.
				if (ExceptionManager.IsFatalException(ex))
					ExceptionManager.UnexpectedException(ex);
			}

			return false;
		}

		/// <summary>
		/// Stops the named service and refreshes its status for up to one minute until it reports
		/// Stopped. It returns false on timeout or on a non-fatal exception.
		/// </summary>
		private bool StopService(string serviceName)
		{
			try
			{
				using (System.ServiceProcess.ServiceController serviceController =
						   new System.ServiceProcess.ServiceController(serviceName))
				{
					serviceController.Stop();

					serviceController.Refresh();

					TickCount start = TickCount.Now;
					while (serviceController.Status != System.ServiceProcess.ServiceControllerStatus.Stopped &&
							TickCount.Now - start < TimeSpan.FromMinutes(1))
					{
						serviceController.Refresh();
					}

					return serviceController.Status == System.ServiceProcess.ServiceControllerStatus.Stopped;
				}
			}
			catch (Exception ex)
			{
				// Only report fatal exceptions, because we still can try to connect to a nonstarted server.
				if (ExceptionManager.IsFatalException(ex))
					ExceptionManager.UnexpectedException(ex);
			}

			return false;
		}

        /// <summary>
        /// Combo item wrapper whose ToString gives the shown text. A null connection is the
        /// "&lt;None&gt;" entry that clears the link.
        /// </summary>
        private sealed class ResultsDbEntry
        {
            internal ServerConnectionInfo connectionInfo;

            internal ResultsDbEntry(ServerConnectionInfo connectionInfo)
            {
                this.connectionInfo = connectionInfo;
            }

            public override string ToString()
            {
                if (connectionInfo != null)
                    return connectionInfo.DisplayName;
                else
                    return "<None>";
            }
        }

		/// <summary>
		/// Connects to the results database's configurator service and points it at
		/// newUserManagerConnectionInfo. A null database connection needs no work and counts as
		/// success. If the database already names another user manager, a login against that
		/// manager is required, and the assignment runs inside that login session. A cancelled
		/// login returns false. A communication failure also returns false without a message, while
		/// other errors are reported.
		/// </summary>
		private bool SetResultsDbUserManagerConnection(ServerConnectionInfo dbConnectionInfo, ServerConnectionInfo newUserManagerConnectionInfo)
		{
			if (dbConnectionInfo != null)
			{
				bool success = false;
				try
				{
					string[] serviceNames = new string[] { "ResultsDatabaseConfigurator" };
					ServerConnection connection = ServerConnector.Connect(dbConnectionInfo, serviceNames);

					IResultsDatabaseConfigurator dbConfigurator =
						(IResultsDatabaseConfigurator)connection.ServiceProvider.GetService(serviceNames[0]);

					ServerConnectionInfo currUserManagerConnectionInfo = dbConfigurator.UserManagerConnection;

					// For example, current server id A with new id B gives true, so the user must
					// log in to A. A with A, or no current connection, gives false, and the value
					// is assigned directly.
					bool isCurrent =
						currUserManagerConnectionInfo != null &&
						(newUserManagerConnectionInfo == null ||
						 currUserManagerConnectionInfo.ServerId != newUserManagerConnectionInfo.ServerId);

					bool repeat;
                    do
                    {
                        repeat = false;
                        try
                        {

                            if (isCurrent)
                            {
                                UserManagerProxy um =
                                    UserManagerProxy.GetUserManager(currUserManagerConnectionInfo);

                                using (LoginForm loginForm = new LoginForm())
                                {
                                    loginForm.UserManager = um;
                                    DialogResult dialogResult = loginForm.ShowDialog(this);

                                    if (dialogResult == DialogResult.OK)
                                    {
                                        LoginSession session = loginForm.Session;
                                        if (session != null)
                                        {
                                            using (SessionTracker.BeginSession(session.SessionId))
                                            {
                                                // Set the user manager connection while the session is still active.
                                                dbConfigurator.UserManagerConnection = newUserManagerConnectionInfo;
                                                success = true;
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                dbConfigurator.UserManagerConnection = newUserManagerConnectionInfo;
                                success = true;
                            }
                        }
                        catch (UnauthorizedAccessException)
                        {
                            DialogResult dialogResult = MessageBox.Show("The specified user does not have permissions to change the results database. Do you want to try again?",
                                LabAssistantCore.ApplicationName, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

                            repeat = dialogResult == DialogResult.Yes;
                            // A retry always goes through the login dialog, even if the first
                            // attempt was a direct assignment.
                            isCurrent = true;
                        }
                    } while (repeat);
				}
				catch (Exception ex)
				{
					if (!ExceptionManager.IsCommunicationException(ex))
						ExceptionManager.UnexpectedException(ex, true); 
				}

				return success;
			}
			else
				return true;
		}

		/// <summary>
		/// Acts only when the combo choice differs by reference from the stored one. The new value
		/// is stored on the user manager, and the current field is updated before the database is
		/// contacted, so a failed assignment only shows a warning and is not retried on the next
		/// apply. The choice can only differ when the combo has items, which happens only for a
		/// UserManagerProxy, and the cast relies on that.
		/// </summary>
		private void UpdateResultsDbConnection()
		{
			if (newResultsDbConnection != currResultsDbConnection)
			{
				userManager.ResultsDbConnectionInfo = newResultsDbConnection;
				currResultsDbConnection = newResultsDbConnection;
				if (!SetResultsDbUserManagerConnection(newResultsDbConnection, ((UserManagerProxy)userManager).ConnectionInfo))
				{
					MessageBox.Show(this, "Failed to assign the Security Server to the new Results Database. You need to run the Enterprise Manager at the computer on which the Results Database is running.",
						LabAssistantCore.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
			}
		}

		/// <summary>
		/// Writes the controls back to the user manager. An empty or non-numeric number box is
		/// skipped, so its stored value stays. The key filter only blocks non-digit keys in the
		/// suspend time, lockout count and password age boxes.
		/// </summary>
		private void UpdateSecuritySettings()
		{
			if ( userManager != null)
			{
				userManager.RootName = tbObjectName.Text;
	
				userManager.AllowAutomaticLogin = cbAllowAutoLogin.Checked;
				userManager.AllowEmptySignatureComments = cbAllowEmptyComments.Checked;
				userManager.EnableAuditTrails = cbEnableAuditTrails.Checked;
				userManager.LockoutAccounts = cbLockOutAccount.Checked;
				int maxFailedLogins;
				if (int.TryParse(tbLockOutCount.Text, out maxFailedLogins))
					userManager.MaxFailedLogins = maxFailedLogins;
				userManager.AutoSuspendLogin = cbSuspendLogin.Checked;
				int suspendTimeout;
				if (int.TryParse(tbSuspendTime.Text, out suspendTimeout))
					userManager.SuspendTimeout = suspendTimeout;
				
				userManager.EnablePasswordAging = cbPasswordAging.Checked;
				int maxPasswordAge;
				if (int.TryParse(tbMaxPasswordAge.Text, out maxPasswordAge))
					userManager.MaxPasswordAge = maxPasswordAge;

				userManager.EnableMinPasswordLength = cbMinPasswordLength.Checked;
				int minPasswordLength;
				if (int.TryParse(tbPasswordLength.Text, out minPasswordLength))
					userManager.MinPasswordLength = minPasswordLength;
				userManager.EnablePasswordHistory = cbPasswordHistory.Checked;
				int rememberedPasswordCount;
				if (int.TryParse(tbRememberedPasswords.Text, out rememberedPasswordCount))
					userManager.RememberedPasswordCount = rememberedPasswordCount;

				if (rbSignAll.Checked)
					userManager.ExperimentSigning = ExperimentSigning.AllSigned;
				else if (rbDecideAtStart.Checked)
					userManager.ExperimentSigning = ExperimentSigning.DecideAtStart;
				else if (rbDecideAtEnd.Checked)
					userManager.ExperimentSigning = ExperimentSigning.DecideAtEnd;


				UpdateResultsDbConnection();
			}

			hasChanges = false;
		}

		/// <summary>
		/// Rebuilds the combo for a UserManagerProxy. The pending connection comes first if
		/// availableServers does not contain it, then the discovered servers, and "&lt;None&gt;"
		/// always comes last. A discovered server with the same ServerId takes the selection. For
		/// example, pending X unknown with servers [A, B] gives [X, A, B, None] with index 0. With
		/// no pending connection, the result is [A, B, None] with index 2.
		/// </summary>
		private void UpdateResultsDbCombo()
		{
			isSetting = true;
			try
			{
				comboResultsDb.Items.Clear();

                if (userManager is UserManagerProxy)
                {
                    comboResultsDb.BeginUpdate();

                    int currIndex = -1;
                    if (newResultsDbConnection != null &&
                        !availableServers.Contains(newResultsDbConnection))
                    {
                        comboResultsDb.Items.Add(new ResultsDbEntry(newResultsDbConnection));
                        currIndex = 0;
                    }

                    foreach (ServerConnectionInfo serverInfo in availableServers)
                    {
                        if (newResultsDbConnection != null &&
                            serverInfo.ServerId == newResultsDbConnection.ServerId)
                        {
                            currIndex = comboResultsDb.Items.Count;
                        }
                        comboResultsDb.Items.Add(new ResultsDbEntry(serverInfo));
                    }

                    if (currIndex < 0)
                        currIndex = comboResultsDb.Items.Count;

                    comboResultsDb.Items.Add(new ResultsDbEntry(null));

                    comboResultsDb.SelectedIndex = currIndex;

                    comboResultsDb.EndUpdate();
                }
			}
			finally
			{
				isSetting = false;
			}
		}

		/// <summary>
		/// The finder may report on another thread, so the call is re-posted to the UI thread
		/// first. Only TCP server infos are kept, duplicates by Equals are skipped, and the combo
		/// is rebuilt on every report.
		/// </summary>
		private void pinger_FoundServiceProvider(object source, ServerConnectionInfoEventArgs e)
		{
			if (InvokeRequired)
			{
				BeginInvoke(new ServerConnectionInfoEventHandler(pinger_FoundServiceProvider), new object[] { source, e });
				return;
			}

			if (pinger == null)
				return;

			TcpServerConnectionInfo tcpInfo = e.ServerConnectionInfo as TcpServerConnectionInfo;
			if (tcpInfo == null)
				return;

			if (!availableServers.Contains(tcpInfo))
			{
				availableServers.Add(tcpInfo);
			}

			UpdateResultsDbCombo();
		}

		/// <summary>
		/// Does nothing when the same rights manager and object id are passed again. Once created,
		/// the finder stays running even if a later user manager is not a proxy. The combo is built
		/// before RetrieveSecuritySettings reloads the pending connection, and the next finder
		/// report rebuilds it again.
		/// </summary>
		public void SetSecurityObject(IRightsManager rightsManager, AcoId objectId, bool usingEmbeddedSecurityServer)
		{
			if (this.rightsManager != rightsManager || this.objectId != objectId)
			{
				this.usingEmbeddedSecurityServer = usingEmbeddedSecurityServer;

				this.rightsManager = rightsManager;
				this.userManager = rightsManager.UserManager;
				this.objectId = objectId;

				if (userManager is UserManagerProxy)
				{
					if (pinger == null)
					{
						this.pinger = new ServiceProviderFinder(
							new ServerConnectionInfoEventHandler(pinger_FoundServiceProvider),
							new string[] { "ResultsDatabase" });
						pinger.Start();
					}
				}

				UpdateResultsDbCombo();
				RetrieveSecuritySettings();
			}
		}

        /// <summary>
        /// Lets through control keys such as Backspace and digits only. Pasted text bypasses this
        /// filter, so UpdateSecuritySettings parses with TryParse.
        /// </summary>
        private void tbMaxPasswordAge_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
        {
            if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar))
                e.Handled = true;
        }

        /// <summary>
        /// Refreshes the age box state immediately, then flags the form as changed.
        /// </summary>
        private void cbPasswordAging_CheckedChanged(object sender, System.EventArgs e)
        {
            UpdatePasswordState();
            NotifySettingsChanged();
        }

		/// <summary>
		/// Takes the chosen entry's connection as the pending choice. The choice is stored only
		/// when ApplyChanges runs.
		/// </summary>
		private void comboResultsDb_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if (!isSetting)
			{
                ResultsDbEntry resultsDbEntry = (ResultsDbEntry)comboResultsDb.SelectedItem;
				newResultsDbConnection = resultsDbEntry.connectionInfo;

				NotifySettingsChanged();
			}
		}

		/// <summary>
		/// Writes all controls back to the user manager and clears the change flag.
		/// </summary>
		public void ApplyChanges()
		{
			UpdateSecuritySettings();
            hasChanges = false;
		}

		/// <summary>
		/// Reloads every control from the user manager. This discards edits and resets the pending
		/// results database choice to the stored one.
		/// </summary>
		public void CancelChanges()
		{
			RetrieveSecuritySettings();
		}

		public bool HasChanges()
		{
			return hasChanges;
		}

        /// <summary>
        /// Backing delegate for SettingsChanged, combined and removed by hand in the accessors
        /// below.
        /// </summary>
        private EventHandler settingsChanged;

        public event EventHandler SettingsChanged
        {
            add { settingsChanged = (EventHandler)Delegate.Combine(settingsChanged, value); }
            remove { settingsChanged = (EventHandler)Delegate.Remove(settingsChanged, value); }
        }

        /// <summary>
        /// Raises SettingsChanged only on the change from no edits to edits. Further edits stay
        /// silent until a load or apply clears hasChanges. While controls are being loaded, nothing
        /// is flagged.
        /// </summary>
        private void NotifySettingsChanged()
        {
            if (!hasChanges && !settingPropertyControls)
            {
                hasChanges = true;
                if (settingsChanged != null)
                    settingsChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// EventHandler used for all PropertyChanged events raised by the controls on
        /// the form.
        /// </summary>
        private void PropertyChanged(object sender, EventArgs e)
        {
            NotifySettingsChanged();
        }
	}
}
