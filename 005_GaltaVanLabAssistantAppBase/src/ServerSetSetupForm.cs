/*
 * Shows the servers stored in the registry and lets the user add servers picked through
 * SelectServerForm or remove selected ones, keeping the list view, the in-memory servers list and
 * the registry in step. The constructor loads registry entries into servers, builds one row per
 * TCP entry through OnServerAdded, and subscribes to the shared tracker's state-change event so
 * rows refresh when a connection changes. Additions pass through a ServerFilter that rejects
 * duplicates and servers without a "DeviceManager" service. Dispose drops the event subscription.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Windows.Forms;
using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.AppBase
{
	/// <summary>
	/// Summary description for ServerSetSetupForm.
	/// </summary>
	public class ServerSetSetupForm : GaltaVan.UI.TopLevelForm
	{
		private System.Windows.Forms.ColumnHeader columnHeader1;
		private System.Windows.Forms.ColumnHeader columnHeader2;
		private System.Windows.Forms.ColumnHeader columnHeader3;
		private System.Windows.Forms.ColumnHeader columnHeader4;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button buttonAdd;
		private System.Windows.Forms.Button button3;
		private System.Windows.Forms.ColumnHeader columnHeader5;
		private System.Windows.Forms.ListView listViewServers;
		private System.Windows.Forms.Button buttonRemove;
		
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		
		/// <summary>
		/// Holds every ServerConnectionInfo known to the dialog, including non-TCP entries that get
		/// no row; ServerFilter reads it for duplicate checks, and both readers and adders lock it.
		/// </summary>
		private ArrayList servers = new ArrayList();
		
		public ServerSetSetupForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			
			// Drops the sample row that InitializeComponent adds, so only registry entries are
			// shown.
			listViewServers.Items.Clear();
			
			GaltaVan.LabAssistant.Security.ServerConnectionInfo[] serverConnectionInfos = GaltaVan.LabAssistant.Devices.ServerConnectionTracker.GetRegistryServerConnectionInfos(false);
			for(int i=0;i<serverConnectionInfos.Length;i++)
			{
				servers.Add(serverConnectionInfos[i]);
			}

			for(int i=0;i<servers.Count;i++)
			{
				OnServerAdded(this, (GaltaVan.LabAssistant.Security.ServerConnectionInfo)servers[i]);
			}
			// Dispose removes this handler using a new delegate instance, which matches because
			// delegate equality compares target and method.
			GaltaVan.LabAssistant.Devices.ServerConnectionTracker.Current.ServerConnectionStateChanged+=new GaltaVan.LabAssistant.Devices.ServerConnectionStateEventHandler(ServerConnectionStateChanged);
			updateEnable();
		}
		
		protected override void Dispose( bool disposing )
		{
			// Runs whether or not disposing is true, so the tracker stops calling back into this
			// form.
			GaltaVan.LabAssistant.Devices.ServerConnectionTracker.Current.ServerConnectionStateChanged-=new GaltaVan.LabAssistant.Devices.ServerConnectionStateEventHandler(ServerConnectionStateChanged);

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
		private void InitializeComponent()
		{
			System.Windows.Forms.ListViewItem listViewItem1_1 = new System.Windows.Forms.ListViewItem(new System.Windows.Forms.ListViewItem.ListViewSubItem[] {
				new System.Windows.Forms.ListViewItem.ListViewSubItem(null, "Connected"),
				new System.Windows.Forms.ListViewItem.ListViewSubItem(null, "TAMIII at labhost", System.Drawing.SystemColors.WindowText, System.Drawing.SystemColors.Window, new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)))),
				new System.Windows.Forms.ListViewItem.ListViewSubItem(null, "labhost"),
				new System.Windows.Forms.ListViewItem.ListViewSubItem(null, "192.168.16.33"),
				new System.Windows.Forms.ListViewItem.ListViewSubItem(null, "29920")}, -1);
			this.listViewServers = new System.Windows.Forms.ListView();
			this.columnHeader5 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
			this.label1 = new System.Windows.Forms.Label();
			this.buttonAdd = new System.Windows.Forms.Button();
			this.buttonRemove = new System.Windows.Forms.Button();
			this.button3 = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// listViewServers
			// 
			this.listViewServers.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
				this.columnHeader5,
				this.columnHeader3,
				this.columnHeader1,
				this.columnHeader2,
				this.columnHeader4});
			this.listViewServers.FullRowSelect = true;
			this.listViewServers.Items.AddRange(new System.Windows.Forms.ListViewItem[] {
				listViewItem1_1});
			this.listViewServers.Location = new System.Drawing.Point(14, 32);
			this.listViewServers.Name = "listViewServers";
			this.listViewServers.Size = new System.Drawing.Size(600, 124);
			this.listViewServers.TabIndex = 0;
			this.listViewServers.View = System.Windows.Forms.View.Details;
			this.listViewServers.SelectedIndexChanged += new System.EventHandler(this.listViewServers_SelectedIndexChanged);
			// 
			// columnHeader5
			// 
			this.columnHeader5.Text = "Status";
			this.columnHeader5.Width = 65;
			// 
			// columnHeader3
			// 
			this.columnHeader3.Text = "Name";
			this.columnHeader3.Width = 260;
			// 
			// columnHeader1
			// 
			this.columnHeader1.Text = "Hostname";
			this.columnHeader1.Width = 100;
			// 
			// columnHeader2
			// 
			this.columnHeader2.Text = "IP";
			this.columnHeader2.Width = 110;
			// 
			// columnHeader4
			// 
			this.columnHeader4.Text = "Port";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(6, 12);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(246, 14);
			this.label1.TabIndex = 1;
			this.label1.Text = "Current set of servers";
			// 
			// buttonAdd
			// 
			this.buttonAdd.Location = new System.Drawing.Point(22, 166);
			this.buttonAdd.Name = "buttonAdd";
			this.buttonAdd.Size = new System.Drawing.Size(148, 23);
			this.buttonAdd.TabIndex = 2;
			this.buttonAdd.Text = "Add new server...";
			this.buttonAdd.Click += new System.EventHandler(this.buttonAdd_Click);
			// 
			// buttonRemove
			// 
			this.buttonRemove.Location = new System.Drawing.Point(22, 194);
			this.buttonRemove.Name = "buttonRemove";
			this.buttonRemove.Size = new System.Drawing.Size(148, 23);
			this.buttonRemove.TabIndex = 3;
			this.buttonRemove.Text = "Remove selected server(s)";
			this.buttonRemove.Click += new System.EventHandler(this.buttonRemove_Click);
			// 
			// button3
			// 
			this.button3.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.button3.Location = new System.Drawing.Point(536, 244);
			this.button3.Name = "button3";
			this.button3.TabIndex = 4;
			this.button3.Text = "Done";
			// 
			// ServerSetSetupForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(626, 279);
			this.Controls.Add(this.button3);
			this.Controls.Add(this.buttonRemove);
			this.Controls.Add(this.buttonAdd);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.listViewServers);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ServerSetSetupForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Manage connected servers";
			this.Load += new System.EventHandler(this.ServerSetSetupForm_Load);
			this.ResumeLayout(false);

		}
		#endregion
		
		/// <summary>
		/// Asks the shared tracker for the entry's current state; three states map to resource
		/// strings, while Lost and any other value get fixed English text.
		/// </summary>
		private string GetStateString(GaltaVan.LabAssistant.Security.ServerConnectionInfo serverConnectionInfo)
		{
			GaltaVan.LabAssistant.Security.ServerConnectionState state = GaltaVan.LabAssistant.Devices.ServerConnectionTracker.Current.GetConnectionState(serverConnectionInfo);
			switch(state)
			{
				case GaltaVan.LabAssistant.Security.ServerConnectionState.Connected:
					return LabAssistantResources.GetDefaultString("connected");
				case GaltaVan.LabAssistant.Security.ServerConnectionState.Connecting:
					return LabAssistantResources.GetDefaultString("connecting");
				case GaltaVan.LabAssistant.Security.ServerConnectionState.Failed:
					return LabAssistantResources.GetDefaultString("failed");
				case GaltaVan.LabAssistant.Security.ServerConnectionState.Lost:
					return "Connection lost";
				default:
					return "Unknown state";
			}
		}
		
		private void OnServerAdded(object source, GaltaVan.LabAssistant.Security.ServerConnectionInfo serverConnectionInfo)
		{
			// Rows need a hostname and port, which only TcpServerConnectionInfo supplies, so other
			// entries stay in servers but get no row.
			if(!(serverConnectionInfo is GaltaVan.LabAssistant.Security.TcpServerConnectionInfo))
				return;
			GaltaVan.LabAssistant.Security.TcpServerConnectionInfo tcpServerConnection = (GaltaVan.LabAssistant.Security.TcpServerConnectionInfo)serverConnectionInfo;

			string ip = SelectServerForm.GetIP(tcpServerConnection.HostName);

			// If the state lookup throws, the row still appears with "Unknown" instead of aborting
			// the load.
			string stateStr = "Unknown";
			try
			{
				stateStr = GetStateString(serverConnectionInfo);
			}
			catch(Exception)
			{
			}

			System.Windows.Forms.ListViewItem lvi = new ListViewItem(new string[] {
				stateStr,
				tcpServerConnection.DisplayName,
				tcpServerConnection.HostName,
				ip,
				tcpServerConnection.RemotingPort.ToString()});
			// The Tag lets ServerConnectionStateChanged and buttonRemove_Click map a row back to
			// its server.
			lvi.Tag = serverConnectionInfo;
			listViewServers.Items.Add(lvi);
		}

		/// <summary>
		/// Rows are matched by ServerId rather than by reference, so an event carrying a different
		/// instance of the same server still updates its row.
		/// </summary>
		private void ServerConnectionStateChanged(object source, GaltaVan.LabAssistant.Devices.ServerConnectionStateEventArgs e)
		{
			GaltaVan.LabAssistant.Security.ServerConnectionInfo serverConnectionInfo = e.ConnectionInfo;
			if(!(serverConnectionInfo is GaltaVan.LabAssistant.Security.TcpServerConnectionInfo))
				return;
			GaltaVan.LabAssistant.Security.TcpServerConnectionInfo tcpServerConnection = (GaltaVan.LabAssistant.Security.TcpServerConnectionInfo)serverConnectionInfo;

			for(int i=0;i<listViewServers.Items.Count;i++)
			{
				System.Windows.Forms.ListViewItem lvi = listViewServers.Items[i];
				GaltaVan.LabAssistant.Security.ServerConnectionInfo sciInfo = (GaltaVan.LabAssistant.Security.ServerConnectionInfo)lvi.Tag;
				
				if(sciInfo.ServerId == serverConnectionInfo.ServerId)
				{
					// The state is set through lvi.Text before the four other cells are appended,
					// keeping the column order Status, Name, Hostname, IP, Port.
					lvi.SubItems.Clear();
					
					string ip = SelectServerForm.GetIP(tcpServerConnection.HostName);
					string state = GetStateString(serverConnectionInfo);
					
					lvi.Text = state;
					lvi.SubItems.AddRange(new string[] {
						tcpServerConnection.DisplayName,
						tcpServerConnection.HostName,
						ip,
						tcpServerConnection.RemotingPort.ToString()});
				}
			}
		}
		
		private void updateEnable()
		{
			System.Windows.Forms.ListView.SelectedIndexCollection ic = listViewServers.SelectedIndices;
			// Called from the constructor and on every selection change; Remove is enabled only
			// while at least one row is selected.
			buttonRemove.Enabled = (ic.Count > 0);
		}

		private void ServerSetSetupForm_Load(object sender, System.EventArgs e)
		{
		
		}

		private void buttonAdd_Click(object sender, System.EventArgs e)
		{
			ServerFilter filter = new ServerFilter(this);

			using(SelectServerForm form = new SelectServerForm(filter))
			{
				System.Windows.Forms.DialogResult dr = form.ShowDialog(this);
				if(dr == DialogResult.OK)
				{
					GaltaVan.LabAssistant.Security.TcpServerConnectionInfo[] newServers = form.SelectedServers;
					// A null result after OK is reported as invalid endpoints and nothing is
					// added.
					if(newServers == null)
					{
						MessageBox.Show(LabAssistantResources.GetDefaultString("serverSetInvalidEndpoints"));
						return;
					}

					for(int count = 0;count<newServers.Length;count++)
					{
						GaltaVan.LabAssistant.Security.TcpServerConnectionInfo newServer = newServers[count];
						// Each pick goes through the filter again; on any rejection the message is
						// shown and the loop moves on to the next pick.
						if(!filter.Accept(newServer))
						{
							MessageBox.Show(LabAssistantResources.GetDefaultString("serverSetServerAlreadyAdded"));
							continue;
						}

						// The registry entry is written first so the server reappears the next
						// time the dialog loads; the list entry and row are added under the same
						// lock that Accept uses.
						GaltaVan.LabAssistant.Devices.ServerConnectionTracker.AddServerConnectionInfoToRegistry(newServer);
						lock(servers)
						{
							servers.Add(newServer);
							OnServerAdded(this, newServer);
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Accept returns false for null, for a ServerId already in the owner's servers, for a
		/// provider without a "DeviceManager" service, or when the provider lookup throws;
		/// otherwise it returns true. For example, a new server whose provider has the service is
		/// accepted whatever CanGetService reports.
		/// </summary>
		private class ServerFilter : SelectServerForm.IServerFilter
		{
			private ServerSetSetupForm owner;
			
			internal ServerFilter(ServerSetSetupForm owner)
			{
				this.owner = owner;
			}

			public bool Accept(GaltaVan.LabAssistant.Security.ServerConnectionInfo serverConnectionInfo)
			{
				if(serverConnectionInfo == null)
					return false;
				
				lock(owner.servers)
				{
					for(int i=0;i<owner.servers.Count;i++)
					{
						GaltaVan.LabAssistant.Security.ServerConnectionInfo info = (GaltaVan.LabAssistant.Security.ServerConnectionInfo)owner.servers[i];
						if(info.ServerId == serverConnectionInfo.ServerId)
							return false;
					}
				}

				try
				{
					GaltaVan.LabAssistant.Security.ServiceProvider provider = GaltaVan.LabAssistant.Security.ServiceProvider.GetServiceProvider(serverConnectionInfo);
					
					if(!provider.HasService("DeviceManager"))
						return false;
					
					if(!provider.CanGetService("DeviceManager"))
						return true;
					
					return true;
				}
				catch(Exception)
				{
					return false;
				}
			}
		}

		private void listViewServers_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			updateEnable();
		}

		private void buttonRemove_Click(object sender, System.EventArgs e)
		{
			System.Windows.Forms.ListView.SelectedListViewItemCollection lc = listViewServers.SelectedItems;
			// Selected rows are copied into an array first, because removing items from the list
			// view changes SelectedItems while the loop runs.
			System.Windows.Forms.ListViewItem[] selected = new System.Windows.Forms.ListViewItem[lc.Count];
			lc.CopyTo(selected, 0);
			for(int i=0;i<selected.Length;i++)
			{
				System.Windows.Forms.ListViewItem lvi = selected[i];
				GaltaVan.LabAssistant.Security.ServerConnectionInfo sci = (GaltaVan.LabAssistant.Security.ServerConnectionInfo)lvi.Tag;
				listViewServers.Items.Remove(lvi);
				// ArrayList.Remove takes out the first element equal to the tagged info, and then
				// the registry entry is deleted, so the server does not return on the next load.
				servers.Remove(sci);
				GaltaVan.LabAssistant.Devices.ServerConnectionTracker.RemoveServerConnectionInfoFromRegistry(sci);
			}
		}
	}
}
