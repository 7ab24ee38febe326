/*
 * Dialog for choosing one or more servers, either from a list filled in by background discovery or
 * by typing a host and port. The constructor builds the controls and creates a finder whose
 * callback filters each found server, resolves its address and passes the row to the form's thread
 * with BeginInvoke. OnShow starts discovery and OnHide stops it. Every radio, text or selection
 * change reruns updateEnable, which decides whether OK is enabled. SelectedServers then reads
 * either the row tags or contacts the typed server for its name and id.
 */
#define DEBUG
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Net;

 using GaltaVan.LabAssistant.Security;


namespace GaltaVan.LabAssistant.AppBase
{
	public class SelectServerForm : GaltaVan.UI.TopLevelForm, GaltaVan.UI.IDisplayStateListener
	{
		private System.Windows.Forms.ColumnHeader columnHeader3;
		private System.Windows.Forms.ColumnHeader columnHeader2;
		private System.Windows.Forms.ColumnHeader columnHeader4;
		private System.ComponentModel.Container components;
		private System.Windows.Forms.ListView listViewServers;
		private System.Windows.Forms.Button buttonOK;
		private System.Windows.Forms.Button button2;
		private System.Windows.Forms.RadioButton radioButtonList;
		private System.Windows.Forms.RadioButton radioButtonExplicit;
		private System.Windows.Forms.TextBox textBoxIP;
		private System.Windows.Forms.TextBox textBoxPort;
		private System.Windows.Forms.Label labelIP;
		private System.Windows.Forms.Label labelPort;

		private ServiceProviderFinder pinger;
		private System.Windows.Forms.ColumnHeader columnHeader1;

		public SelectServerForm( IServerFilter serverFilter )
		{
			// Stored before anything else; a null filter lets every found server into the list.
			this.serverFilter=serverFilter;

			InitializeComponent();

			// Must follow InitializeComponent because the setter also writes textBoxPort.
			DefaultPort=TcpServerConnectionInfo.DefaultRemotingPort;
			GaltaVan.UI.DisplayStateTracker.TrackForm( this );
			updateEnable();

			// Removes the placeholder row that InitializeComponent adds, so every remaining row
			// has a connection info in its Tag.
			listViewServers.Items.Clear();
			// The finder is only created here; discovery does not begin until OnShow calls Start.
			pinger=new ServiceProviderFinder( 
				new ServerConnectionInfoEventHandler(pinger_FoundServiceProvider) );

		}

		public SelectServerForm( string[] requiredServices ): this( new ServerServiceFilter(requiredServices) )
		{
		}
		public SelectServerForm( string requiredService ): this( new string[]{requiredService} )
		{
		}

		public void OnShow()
		{
			pinger.Start();
		}
		public void OnHide()
		{
			pinger.Stop();
		}


		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		public string Caption
		{
			get{ return Text; }
			set{ Text=value; }
		}

		public bool MultiSelect
		{
			get{ return listViewServers.MultiSelect; }
			set{ listViewServers.MultiSelect=value; }
		}

		private int defaultPort;
		public int DefaultPort
		{
			get{ return defaultPort; }
			set
			{
				defaultPort=value;
				textBoxPort.Text=defaultPort.ToString();
			}
		}

		public static string GetIP( string hostname )
		{
			try
			{
				IPAddress ip;
				try
				{
					ip=IPAddress.Parse( hostname );
					if( ip!=null )
						return ip.ToString();

				}
				catch( Exception )
				{
				}

				IPHostEntry iphostEntry=Dns.GetHostEntry( hostname );
				if( iphostEntry==null || iphostEntry.AddressList.Length==0 )
					return "";

				IPAddress entry=iphostEntry.AddressList[0];
				return entry.ToString();
			}
			catch( Exception )
			{
				return "";
			}
		}

		/// <summary>
		/// Same lookup as GetIP but yields the address object, or null when it cannot be resolved.
		/// </summary>
		IPAddress resolve( string ip )
		{
			try
			{
				IPAddress literal;
				if( IPAddress.TryParse( ip, out literal ) )
					return literal;

				IPHostEntry iphostEntry=Dns.GetHostEntry( ip );
				if( iphostEntry==null || iphostEntry.AddressList.Length==0 )
					return null;

				IPAddress entry=iphostEntry.AddressList[0];
				return entry;
			}
			catch( Exception )
			{
				return null;
			}
		}




		/// <summary>
		/// Returns null when the host cannot be resolved, the port is not an integer, or IPEndPoint
		/// rejects the port range.
		/// </summary>
		IPEndPoint Parse( string ip, string port )
		{
			try
			{
				IPAddress ipa=resolve( ip );
				if( ipa==null )
					return null;

				int iport=int.Parse( port );
				IPEndPoint ep=new IPEndPoint( ipa, iport );
				return ep;
			}
			catch( Exception )
			{
				return null;
			}
		}

		/// <summary>
		/// The explicit branch makes a network call on every read, and each failure yields null. It
		/// also returns null when neither radio button is checked.
		/// </summary>
		public TcpServerConnectionInfo[] SelectedServers
		{
			get
			{
				bool useList=radioButtonList.Checked;
				bool useExplicit=radioButtonExplicit.Checked;
				if( useExplicit )
				{
					string specifiedIp=textBoxIP.Text;
					IPEndPoint specifiedEp=Parse( specifiedIp, textBoxPort.Text );
					if( specifiedEp==null )
						return null;

					try
					{
						string ipName=specifiedIp;
						int port=specifiedEp.Port;

						// Temporary info with no name and an empty id, used only to reach the
						// server and ask for its details.
						TcpServerConnectionInfo sci=new TcpServerConnectionInfo( null, ServerId.Empty, ipName, port);

						ServiceProvider sp=ServiceProvider.GetServiceProvider( sci );

						string displayName=sp.DisplayName;
						ServerId serverId=sp.ServerId;

						// Keeps the text the user typed as the host name rather than the resolved
						// address.
						TcpServerConnectionInfo val=new TcpServerConnectionInfo( displayName, serverId, ipName, port);
						return new TcpServerConnectionInfo[]{val};
					}
					catch( Exception )
					{
						return null;
					}
				}
				else if( useList )
				{
					try
					{

						// Results follow the order of SelectedIndices.
						System.Windows.Forms.ListView.SelectedIndexCollection indices=listViewServers.SelectedIndices;
						TcpServerConnectionInfo[] vals = new TcpServerConnectionInfo[indices.Count];
						for( int i=0; i<vals.Length; i++ )
						{
							int index=indices[i];
							System.Windows.Forms.ListViewItem item=
								listViewServers.Items[index];
							// Relies on FoundServiceProvider_MainThread having set every Tag; a
							// bad cast falls into the catch and returns null.
							TcpServerConnectionInfo val=(TcpServerConnectionInfo)item.Tag;
							vals[i]=val;
						}
						return vals;
					}
					catch( Exception )
					{
						return null;
					}
				}
				else
				{
					return null;
				}
			}
		}

		/// <summary>
		/// Throws when more than one server is selected, which can happen only if MultiSelect is
		/// enabled.
		/// </summary>
		public TcpServerConnectionInfo SelectedServer
		{
			get
			{
				TcpServerConnectionInfo[] servers=SelectedServers;
				if( servers==null || servers.Length==0 )
					return null;

				if( servers.Length==1 )
					return servers[0];

				throw new InvalidOperationException( "Multiple servers selected" );
			}
		}

		bool isValidEP( string ip, int port )
		{
			try
			{
				if( ip.Length==0 )
					return false;

				if( ip.IndexOf(".")>=0 && ip.Trim( "0123456789.".ToCharArray() ).Length==0 )
				{
					int index=0;
					for( int i=0; i<4; i++ )
					{
						int next=(i==3?ip.Length: ip.IndexOf( ".", index ) );
						if( next<=index )
							return false;

						string substr=ip.Substring( index, next-index );
						int num=int.Parse( substr );
						if( num<0 || num>255 )
							return false;

						index=next+1;
					}
				}
				if( port<=0 || port>65535 )
					return false;

				return true;
			}
			catch( Exception )
			{
				return false;
			}
		}

		/// <summary>
		/// Greys out whichever input mode is not chosen. OK is enabled only for a list with a
		/// selection, or for explicit input that passes isValidEP; a non-numeric port leaves it
		/// disabled.
		/// </summary>
		void updateEnable() 
		{ 
			bool useList=radioButtonList.Checked;
			bool useExplicit=radioButtonExplicit.Checked;

			listViewServers.Enabled=useList;
			listViewServers.ForeColor=(useList?SystemColors.WindowText:SystemColors.InactiveCaption);
			listViewServers.BackColor=(useList?SystemColors.Window:SystemColors.Control);

			labelIP.Enabled=useExplicit;
			textBoxIP.Enabled=useExplicit;
			labelPort.Enabled=useExplicit;
			textBoxPort.Enabled=useExplicit;

			bool enableOK=false;
			if( useList )
			{
				System.Windows.Forms.ListView.SelectedIndexCollection indices=listViewServers.SelectedIndices;
				enableOK=indices.Count>0;
			}

			if( useExplicit )
			{
				try
				{
					string ip=textBoxIP.Text;
					int port=int.Parse( textBoxPort.Text );
					enableOK=isValidEP( ip, port );
				}
				catch( Exception )
				{
				}
			}
			




			buttonOK.Enabled=enableOK;
		}

		private delegate void FoundServiceHandler( TcpServerConnectionInfo serverConnection, string ipAddress );
		/// <summary>
		/// Column order matches the headers: Name, Hostname, IP, Port. Errors are swallowed so a
		/// bad entry just adds no row.
		/// </summary>
		private void FoundServiceProvider_MainThread( TcpServerConnectionInfo tcpInfo, string ipAddress )
		{
			try
			{

				string[] buf=new string[]{
											 tcpInfo.DisplayName, 
											 tcpInfo.HostName,
											 ipAddress, 
											 tcpInfo.RemotingPort.ToString()
										 };
				ListViewItem item=new ListViewItem( buf );

				item.Tag=tcpInfo;
				listViewServers.Items.Add( item );

				updateEnable();
			}
			catch( Exception )
			{
			}
		}

		IServerFilter serverFilter;

		/// <summary>
		/// Non-TCP infos and filter rejections are dropped before the DNS lookup. The lookup runs
		/// here, outside the BeginInvoke call, so only the list update is marshalled.
		/// </summary>
		private void pinger_FoundServiceProvider( object source, ServerConnectionInfoEventArgs e )
		{
			TcpServerConnectionInfo tcpInfo=e.ServerConnectionInfo as TcpServerConnectionInfo;
			if( tcpInfo==null )
				return;

			if( serverFilter!=null && !serverFilter.Accept( tcpInfo ) )
				return;

			string ipAddress=GetIP(tcpInfo.HostName);

			FoundServiceHandler doit=new FoundServiceHandler( FoundServiceProvider_MainThread );			

			BeginInvoke( doit, new object[]{tcpInfo, ipAddress} );
		}

		/// <summary>
		/// The sample row added here is only a design-time placeholder and is cleared by the
		/// constructor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Windows.Forms.ListViewItem listViewItem1 = new System.Windows.Forms.ListViewItem(new string[] {
																													  "TAMIII at Lab PC",
																													  "labpc.example",
																													  "192.168.16.33",
																													  "29920"}, -1, System.Drawing.SystemColors.WindowText, System.Drawing.SystemColors.Window, new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0))));
			this.listViewServers = new System.Windows.Forms.ListView();
			this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
			this.radioButtonList = new System.Windows.Forms.RadioButton();
			this.radioButtonExplicit = new System.Windows.Forms.RadioButton();
			this.labelIP = new System.Windows.Forms.Label();
			this.textBoxIP = new System.Windows.Forms.TextBox();
			this.labelPort = new System.Windows.Forms.Label();
			this.textBoxPort = new System.Windows.Forms.TextBox();
			this.buttonOK = new System.Windows.Forms.Button();
			this.button2 = new System.Windows.Forms.Button();
			this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
			this.SuspendLayout();
			// 
			// columnHeader1
			// 
			this.columnHeader1.Text = "Hostname";
			this.columnHeader1.Width = 110;
			// 
			// listViewServers
			// 
			this.listViewServers.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																							   this.columnHeader3,
																							   this.columnHeader1,
																							   this.columnHeader2,
																							   this.columnHeader4});
			this.listViewServers.FullRowSelect = true;
			this.listViewServers.Items.AddRange(new System.Windows.Forms.ListViewItem[] {
																							listViewItem1});
			this.listViewServers.Location = new System.Drawing.Point(26, 40);
			this.listViewServers.Name = "listViewServers";
			this.listViewServers.Size = new System.Drawing.Size(434, 124);
			this.listViewServers.TabIndex = 1;
			this.listViewServers.View = System.Windows.Forms.View.Details;
			this.listViewServers.DoubleClick += new System.EventHandler(this.listViewServers_DoubleClick);
			this.listViewServers.SelectedIndexChanged += new System.EventHandler(this.listViewServers_SelectedIndexChanged);
			// 
			// columnHeader3
			// 
			this.columnHeader3.Text = "Name";
			this.columnHeader3.Width = 170;
			// 
			// columnHeader2
			// 
			this.columnHeader2.Text = "IP";
			this.columnHeader2.Width = 90;
			// 
			// columnHeader4
			// 
			this.columnHeader4.Text = "Port";
			// 
			// radioButtonList
			// 
			this.radioButtonList.Checked = true;
			this.radioButtonList.Location = new System.Drawing.Point(10, 10);
			this.radioButtonList.Name = "radioButtonList";
			this.radioButtonList.Size = new System.Drawing.Size(180, 24);
			this.radioButtonList.TabIndex = 2;
			this.radioButtonList.TabStop = true;
			this.radioButtonList.Text = "Add server from list";
			this.radioButtonList.CheckedChanged += new System.EventHandler(this.radioChanged);
			// 
			// radioButtonExplicit
			// 
			this.radioButtonExplicit.Location = new System.Drawing.Point(14, 172);
			this.radioButtonExplicit.Name = "radioButtonExplicit";
			this.radioButtonExplicit.Size = new System.Drawing.Size(322, 24);
			this.radioButtonExplicit.TabIndex = 3;
			this.radioButtonExplicit.Text = "Add explicitly specified server";
			this.radioButtonExplicit.CheckedChanged += new System.EventHandler(this.radioChanged);
			// 
			// labelIP
			// 
			this.labelIP.Location = new System.Drawing.Point(32, 202);
			this.labelIP.Name = "labelIP";
			this.labelIP.Size = new System.Drawing.Size(90, 14);
			this.labelIP.TabIndex = 4;
			this.labelIP.Text = "IP or Hostname:";
			// 
			// textBoxIP
			// 
			this.textBoxIP.Location = new System.Drawing.Point(124, 199);
			this.textBoxIP.Name = "textBoxIP";
			this.textBoxIP.Size = new System.Drawing.Size(98, 20);
			this.textBoxIP.TabIndex = 5;
			this.textBoxIP.Text = "";
			this.textBoxIP.TextChanged += new System.EventHandler(this.textBoxIP_TextChanged);
			// 
			// labelPort
			// 
			this.labelPort.Location = new System.Drawing.Point(32, 227);
			this.labelPort.Name = "labelPort";
			this.labelPort.Size = new System.Drawing.Size(34, 14);
			this.labelPort.TabIndex = 6;
			this.labelPort.Text = "Port:";
			// 
			// textBoxPort
			// 
			this.textBoxPort.Location = new System.Drawing.Point(124, 224);
			this.textBoxPort.Name = "textBoxPort";
			this.textBoxPort.Size = new System.Drawing.Size(56, 20);
			this.textBoxPort.TabIndex = 7;
			this.textBoxPort.Text = "";
			this.textBoxPort.TextChanged += new System.EventHandler(this.textBoxPort_TextChanged);
			// 
			// buttonOK
			// 
			this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.buttonOK.Location = new System.Drawing.Point(290, 276);
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.TabIndex = 9;
			this.buttonOK.Text = "OK";
			// 
			// button2
			// 
			this.button2.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.button2.Location = new System.Drawing.Point(368, 276);
			this.button2.Name = "button2";
			this.button2.TabIndex = 10;
			this.button2.Text = "Cancel";
			// 
			// AddServerForm
			// 
			this.AcceptButton = this.buttonOK;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(470, 311);
			this.Controls.Add(this.button2);
			this.Controls.Add(this.buttonOK);
			this.Controls.Add(this.textBoxPort);
			this.Controls.Add(this.textBoxIP);
			this.Controls.Add(this.radioButtonList);
			this.Controls.Add(this.labelPort);
			this.Controls.Add(this.labelIP);
			this.Controls.Add(this.radioButtonExplicit);
			this.Controls.Add(this.listViewServers);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AddServerForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Add a new server";
			this.ResumeLayout(false);

		}

		/// <summary>
		/// Each of these handlers only recomputes the enabled state.
		/// </summary>
		private void radioChanged(object sender, System.EventArgs e)
		{
			updateEnable();
		}

		private void textBoxIP_TextChanged(object sender, System.EventArgs e)
		{
			updateEnable();
		}

		private void textBoxPort_TextChanged(object sender, System.EventArgs e)
		{
			updateEnable();
		}

		private void listViewServers_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			updateEnable();
		}

		/// <summary>
		/// Double-clicking closes the dialog with OK without consulting updateEnable.
		/// </summary>
		private void listViewServers_DoubleClick(object sender, System.EventArgs e)
		{
			DialogResult=DialogResult.OK;
			Close();
		}

        /// <summary>
        /// Accepts a server only if its service provider can supply every required service. Any
        /// exception, including a failed provider lookup, counts as rejection.
        /// </summary>
        public class ServerServiceFilter : IServerFilter
        {
            string[] requiredServices;
            public ServerServiceFilter( string[] requiredServices )
            {
                // Copied so later changes to the caller's array do not alter the filter.
                this.requiredServices=(string[])requiredServices.Clone();
            }
            public ServerServiceFilter( string requiredService ) :this(new string[]{requiredService})
            {
            }

            public bool Accept( ServerConnectionInfo serverConnectionInfo )
            {
                if( serverConnectionInfo==null )
                    return false;

                try
                {
                    ServiceProvider sp=ServiceProvider.GetServiceProvider( serverConnectionInfo );
                    for( int i=0; i<requiredServices.Length; i++ )
                    {
                        string service=requiredServices[i];
                        if( !sp.CanGetService(service) )
                            return false;
                    }
                    return true;
                }
                catch( Exception )
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// Decides whether a discovered server is shown in the list.
        /// </summary>
        public interface IServerFilter
        {
            bool Accept( ServerConnectionInfo serverConnectionInfo );
        }
	}
}
