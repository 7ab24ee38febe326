/*
 * A dialog lets the user choose a security server: a discovered TCP host, a connection set by the
 * caller, or a "<Local>" entry. The constructor creates a finder that looks for "UserManager"
 * providers, and OnLoad starts it. Each answer arrives through a callback that is re-posted to the
 * UI thread, added to availableServers, and then the combo box is rebuilt. UpdateUserManagerCombo
 * rebuilds the list from currentConnection, availableServers and useLocalServer. Pressing OK with
 * no selection shows a warning and keeps the dialog open.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Security;

namespace EnterpriseManager {
	public class SelectSecurityServerForm : System.Windows.Forms.Form {
		private System.Windows.Forms.ComboBox comboBoxUserManager;
		private System.Windows.Forms.Label label9;
		private System.ComponentModel.Container components;
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.Button cancelButton;
		private GaltaVan.LabAssistant.Security.ServiceProviderFinder pinger;
		/// <summary>
		/// True only while UpdateUserManagerCombo rebuilds the items, so the SelectedIndexChanged
		/// events raised by Clear or by setting SelectedIndex do not overwrite currentConnection
		/// and useLocalServer.
		/// </summary>
		private bool isSetting;
		private GaltaVan.LabAssistant.Security.ServerConnectionInfo currentConnection;
		private bool useLocalServer;
		private ArrayList availableServers = new ArrayList();

		public SelectSecurityServerForm() {
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			UpdateUserManagerCombo();

			this.pinger = new GaltaVan.LabAssistant.Security.ServiceProviderFinder(new GaltaVan.LabAssistant.Security.ServerConnectionInfoEventHandler(this.pinger_FoundServiceProvider), new string[]{"UserManager"});
		}

		protected override void OnLoad(System.EventArgs e)
		{
			base.OnLoad(e);
			// Discovery starts once the window handle exists, so answers can be marshalled to the UI thread.
			if (this.pinger != null) {
				this.pinger.Start();
			}
		}

		private void UpdateUserManagerCombo()
		{
			isSetting = true;
			try {
				comboBoxUserManager.Items.Clear();
				// countHosts ends as the index of "<Local>". For example, with two discovered
				// hosts and a current connection not among them, the items are [current, a, b,
				// <Local>] and countHosts is 3.
				int countHosts = availableServers.Count;
				
				if (currentConnection != null && !availableServers.Contains(currentConnection)) {
					comboBoxUserManager.Items.Add(currentConnection);
					countHosts++;
				}
				
				comboBoxUserManager.Items.AddRange(availableServers.ToArray());
				comboBoxUserManager.Items.Add("<Local>");
				
				int indexToSelect = -1;
				if(useLocalServer)
				{
					indexToSelect = countHosts;
				}
				else if(currentConnection != null) {
					indexToSelect = comboBoxUserManager.Items.IndexOf(currentConnection);
				}
				
				// Reached only when local is off and there is no current connection, because a
				// non-null currentConnection is always in the items. Resetting both fields keeps
				// the properties in line with the empty selection.
				if(indexToSelect < 0)
				{
					useLocalServer = false;
					currentConnection = null;
				}
				comboBoxUserManager.SelectedIndex = indexToSelect;
			}
			finally {
				isSetting = false;
			}
		}
		
		public GaltaVan.LabAssistant.Security.ServerConnectionInfo SecurityServerConnection
		{
			get {
				return currentConnection;
			}
			set {
				// The list is rebuilt only on an actual change, which avoids needless Clear/Add
				// cycles.
				if (currentConnection != value) {
					currentConnection = value;
					UpdateUserManagerCombo();
				}
			}
		}
		
		public bool UseLocalServer
		{
			get {
				return useLocalServer;
			}
			set {
				if(useLocalServer != value) {
					useLocalServer = value;
					UpdateUserManagerCombo();
				}
			}
		}
		
		private void buttonBrowseUserManager_Click(object sender, System.EventArgs e)
		{
		}
		
		private void pinger_FoundServiceProvider (object source, GaltaVan.LabAssistant.Security.ServerConnectionInfoEventArgs e)
		{
			//This ensures that the callback only happens on the correct thread
			if (this.InvokeRequired) {
				this.BeginInvoke(new GaltaVan.LabAssistant.Security.ServerConnectionInfoEventHandler(this.pinger_FoundServiceProvider), new object[] {source, e});
				return;
			}
			//If the form is closed or closing then return
			if (this.pinger == null) {
				return;
			}
			
			// Only TCP connection infos are listed; other kinds are ignored.
			GaltaVan.LabAssistant.Security.TcpServerConnectionInfo connectionInfo = e.ServerConnectionInfo as GaltaVan.LabAssistant.Security.TcpServerConnectionInfo;
			if(connectionInfo == null)
			{
				return;
			}
			// Contains compares with Equals, so a host that is reported again is not added twice.
			if (!availableServers.Contains(connectionInfo)) {
				availableServers.Add(connectionInfo);
			}			
			
			UpdateUserManagerCombo();			
		}		
		

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing ) {
			if( disposing ) {
				if (this.pinger != null) {
					// The finder is stopped before its reference is cleared, so it does not keep
					// calling back into a disposed form.
					this.pinger.Stop();
				}
				this.pinger = null;
				if(components != null) {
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
		private void InitializeComponent() {
			this.comboBoxUserManager = new System.Windows.Forms.ComboBox();
			this.label9 = new System.Windows.Forms.Label();
			this.okButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// comboBoxUserManager
			// 
			this.comboBoxUserManager.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBoxUserManager.Location = new System.Drawing.Point(16, 30);
			this.comboBoxUserManager.Name = "comboBoxUserManager";
			this.comboBoxUserManager.Size = new System.Drawing.Size(226, 21);
			this.comboBoxUserManager.TabIndex = 5;
			this.comboBoxUserManager.SelectedIndexChanged += new System.EventHandler(this.comboBoxUserManager_SelectedIndexChanged);
			// 
			// label9
			// 
			this.label9.Location = new System.Drawing.Point(14, 12);
			this.label9.Name = "label9";
			this.label9.Size = new System.Drawing.Size(100, 18);
			this.label9.TabIndex = 4;
			this.label9.Text = "Security server:";
			// 
			// okButton
			// 
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton.Location = new System.Drawing.Point(88, 57);
			this.okButton.Name = "okButton";
			this.okButton.Size = new System.Drawing.Size(75, 23);
			this.okButton.TabIndex = 7;
			this.okButton.Text = "OK";
			// 
			// cancelButton
			// 
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(167, 57);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(75, 23);
			this.cancelButton.TabIndex = 8;
			this.cancelButton.Text = "Cancel";
			// 
			// SelectSecurityServerForm
			// 
			this.AcceptButton = this.okButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(255, 104);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.cancelButton,
																		  this.okButton,
																		  this.comboBoxUserManager,
																		  this.label9});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SelectSecurityServerForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Select Security Server";
			this.ResumeLayout(false);
		}
		#endregion
		
		protected override void OnValidating (System.ComponentModel.CancelEventArgs e)
		{
			base.OnValidating(e);

			if (DialogResult == DialogResult.OK && comboBoxUserManager.SelectedIndex < 0)
			{
				MessageBox.Show(this, "You have not selected a security server.", LabAssistantCore.ApplicationName, 
					MessageBoxButtons.OK, MessageBoxIcon.Warning);
				e.Cancel = true;
			}
		}

		protected override void OnClosing (System.ComponentModel.CancelEventArgs e)
		{
			base.OnClosing(e);
			// OnValidating is passed the same event args, so when it sets e.Cancel the close is
			// cancelled. It is skipped if the close is already cancelled or the result is not OK.
			if (!e.Cancel && DialogResult == DialogResult.OK) {
				OnValidating(e);
			}
		}
		
		private void comboBoxUserManager_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if (isSetting) {
				return;
			}
			
			if(comboBoxUserManager.SelectedIndex >= 0)
			{
				// The "<Local>" item is a string, so the as-cast gives null, and that null is what
				// marks the local server as chosen.
				currentConnection = comboBoxUserManager.SelectedItem as ServerConnectionInfo;
				useLocalServer = (currentConnection == null);
			}
			else
			{
				currentConnection = null;
				useLocalServer = false;
			}
		}
		
	}
}
