/*
 * Lets an operator view and edit the users and groups held by an IUserManager, and whether they
 * come from local accounts or Active Directory, through the ISecuritySettingsEditor interface.
 * SetSecurityObject stores the managers and calls RetrieveSecuritySettings, which rebuilds the
 * lists and controls while updatingUI keeps change handlers quiet. Most edits are queued in the
 * pending lists and GroupInfo change flags, and NotifySettingsChanged raises SettingsChanged once.
 * ApplyChanges pushes the queued edits through UpdateSecuritySettings and then reloads everything.
 * Adding a local user, editing a user and switching the Active Directory mode write to the user
 * manager at once.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Security.Principal;

using GaltaVan.UI;
using GaltaVan.Util;
using GaltaVan.Diagnostics;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Core;


namespace GaltaVan.LabAssistant.Security
{
	public class DefineUsersForm : Form, ISecuritySettingsEditor
	{
		#region GroupInfo class
		/// <summary>
		/// Local copy of one group with dirty flags; Id stays UserId.Empty until
		/// UpdateSecuritySettings gets an id from AddGroup, and members load only on demand.
		/// </summary>
		private class GroupInfo
		{
			private UserId id;
			private string name;
			private string description;
			/// <summary>
			/// Null means the members have not been loaded yet; InitMembers or the Members setter
			/// fills it.
			/// </summary>
			DomainEntityInfo[] members;
			bool infoChanged;
			bool membersChanged;

			internal GroupInfo( UserId groupId, string groupName, string description )
			{
				this.id = groupId;
				this.name = groupName;
				this.description = description;
			}
		
			/// <summary>
			/// Loads members only once. On failure, fatal exceptions go to UnexpectedException and
			/// others are logged, then an empty array is used so callers still get a non-null
			/// Members.
			/// </summary>
			internal void InitMembers( IUserManager userManager )
			{
				if( members == null )
				{
					try
					{
						this.members = userManager.GetGroupMembers( id );
					}
					catch( Exception e )
					{
						if( ExceptionManager.IsFatalException( e ) )
							GaltaVan.Util.ExceptionManager.UnexpectedException( e );
						else
							LabAssistantCore.StandardLogger.Error( "Exception caught when getting group members", e );

						this.members = new DomainEntityInfo[0];
					}
				}
			}

			internal UserId Id
			{
				get{ return id; }
				// The id can move only from UserId.Empty to a real id; assigning the same value
				// does nothing, and any other change throws.
				set
				{
					if (id != value)
					{
						if( id != UserId.Empty )
							throw new InvalidOperationException( "Cannot change group id." );
						id = value;
					}
				}
			}

			internal string Name
			{
				get{ return name; }
				// Sets infoChanged only when the text really differs, so reopening a dialog and
				// pressing OK without edits flags nothing.
				set
				{
					if (name != value)
					{
						name = value;
						infoChanged = true;
					}
				}
			}

			internal string Description
			{
				get{ return description; }
				set
				{
					if (description != value)
					{
						description = value;
						infoChanged = true;
					}
				}
			}

			internal bool InfoChanged
			{
				get
				{
					return infoChanged;
				}
			}

			internal bool MembersChanged
			{
				get{ return membersChanged; }
			}

			/// <summary>
			/// Called after the group has been written to the user manager, so the next apply does
			/// not write it again.
			/// </summary>
			internal void ClearChanges()
			{
				membersChanged = false;
				infoChanged = false;
			}
			
			internal DomainEntityInfo[] Members
			{
				get
				{
					return members;
				}
				// Null is rejected. The first assignment, while members is still null, stores the
				// array without setting membersChanged. Equal-length arrays are compared element
				// by element: old [a,b] and new [a,b] run f to 2 and return unchanged, while new
				// [a,c] breaks at f=1 and flags a change.
				set
				{
					if( members != value )
					{
						if( value == null )
							throw new ArgumentNullException();
					
						if( members != null )
						{
							// Check if arrays are equal
							if( members.Length == value.Length )
							{
								int f;
								for (f = 0; f < members.Length; f++)
								{
									if( members[f] != value[f] )
										break;
								}
								if( f == members.Length )
									return;
							}
							membersChanged = true;
						}

						members = value;
					}
				}
			}

		}
		#endregion

		#region NewUserInfo class
		/// <summary>
		/// Keeps a user together with its password options so AddUser can be called later, in
		/// UpdateSecuritySettings.
		/// </summary>
		private sealed class NewUserInfo
		{
			internal UserInfo userInfo;
			internal string password;
			internal bool mustChangePassword;
			internal bool passwordNeverExpires;

			internal NewUserInfo( UserInfo userInfo, string password,
				bool mustChangePassword, bool passwordNeverExpires )
			{
				this.userInfo = userInfo;
				this.password = password;
				this.mustChangePassword = mustChangePassword;
				this.passwordNeverExpires = passwordNeverExpires;
			}
		}
		#endregion

		private System.ComponentModel.Container components;

		/// <summary>
		/// Users as last loaded from the user manager plus local users added immediately;
		/// bnAddUser_Click checks it for duplicates.
		/// </summary>
		readonly ArrayList currentUsers = new ArrayList();
		/// <summary>
		/// Users picked in Active Directory mode that are not yet written; UpdateSecuritySettings
		/// adds them, and UpdateUsersList keeps showing them.
		/// </summary>
		readonly ArrayList newUsers = new ArrayList();

		/// <summary>
		/// Every group shown in the list, including new ones; newGroups holds those still without
		/// an id, and removedGroups those to delete on apply.
		/// </summary>
		readonly ArrayList currentGroups = new ArrayList();
		readonly ArrayList newGroups = new ArrayList();
		readonly ArrayList removedGroups = new ArrayList();

		IUserManager userManager;
		IRightsManager rightsManager;

		private bool hasChanges = false;

		private System.Windows.Forms.CheckBox cbUseActiveDirectory;
		private System.Windows.Forms.RadioButton rbAllowAllUsers;
		private System.Windows.Forms.RadioButton rbOnlyRegisteredUsers;
		private System.Windows.Forms.Label label19;
		private System.Windows.Forms.TextBox tbDefaultDomain;
		private System.Windows.Forms.Button bnRemoveGroup;
		private System.Windows.Forms.Button bnAddGroup;
		private System.Windows.Forms.Label label18;
		private System.Windows.Forms.Panel panel3;
		private System.Windows.Forms.Button bnAddUser;
		private System.Windows.Forms.Label label16;
		private System.Windows.Forms.ListView usersListView;
		private System.Windows.Forms.ColumnHeader columnHeader4;
		private System.Windows.Forms.ColumnHeader columnHeader5;
		private System.Windows.Forms.ColumnHeader columnHeader6;
		private System.Windows.Forms.Panel groupPanel;
		private System.Windows.Forms.ListView groupList;
		private System.Windows.Forms.ColumnHeader columnHeader1;
		private System.Windows.Forms.ColumnHeader columnHeader2;
		private System.Windows.Forms.Label label1;
		private GaltaVan.UI.SplitPanel splitPanel1;
		private System.Windows.Forms.Splitter splitter1;
		private System.Windows.Forms.GroupBox adGroup;
		private System.Windows.Forms.Panel adPanel;
		private System.Windows.Forms.CheckBox cbHideInactive;
		private bool usingEmbeddedSecurityServer = false;
		/// <summary>
		/// True while code sets controls itself, so the domain and Active Directory handlers do not
		/// take it for a user edit.
		/// </summary>
		private bool updatingUI = false;

		public DefineUsersForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
					components.Dispose();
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
			System.Windows.Forms.ListViewItem listViewItem1 = new System.Windows.Forms.ListViewItem(new string[] {
																				  "Alex",
																				  "Alex Morgan",
																				  "Active"}, -1);
			System.Windows.Forms.ListViewItem listViewItem2 = new System.Windows.Forms.ListViewItem(new string[] {
																				  "Robin",
																				  "Robin Hale",
																				  "Inactive"}, -1);
			this.adPanel = new System.Windows.Forms.Panel();
			this.adGroup = new System.Windows.Forms.GroupBox();
			this.label19 = new System.Windows.Forms.Label();
			this.rbAllowAllUsers = new System.Windows.Forms.RadioButton();
			this.rbOnlyRegisteredUsers = new System.Windows.Forms.RadioButton();
			this.tbDefaultDomain = new System.Windows.Forms.TextBox();
			this.cbUseActiveDirectory = new System.Windows.Forms.CheckBox();
			this.groupPanel = new System.Windows.Forms.Panel();
			this.label1 = new System.Windows.Forms.Label();
			this.bnRemoveGroup = new System.Windows.Forms.Button();
			this.bnAddGroup = new System.Windows.Forms.Button();
			this.label18 = new System.Windows.Forms.Label();
			this.groupList = new System.Windows.Forms.ListView();
			this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
			this.panel3 = new System.Windows.Forms.Panel();
			this.cbHideInactive = new System.Windows.Forms.CheckBox();
			this.bnAddUser = new System.Windows.Forms.Button();
			this.label16 = new System.Windows.Forms.Label();
			this.usersListView = new System.Windows.Forms.ListView();
			this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader5 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader6 = new System.Windows.Forms.ColumnHeader();
			this.splitPanel1 = new GaltaVan.UI.SplitPanel();
			this.splitter1 = new System.Windows.Forms.Splitter();
			this.adPanel.SuspendLayout();
			this.adGroup.SuspendLayout();
			this.groupPanel.SuspendLayout();
			this.panel3.SuspendLayout();
			this.splitPanel1.SuspendLayout();
			this.SuspendLayout();
			// 
			// adPanel
			// 
			this.adPanel.Controls.AddRange(new System.Windows.Forms.Control[] {
																				  this.cbUseActiveDirectory,
																				  this.adGroup});
			this.adPanel.Dock = System.Windows.Forms.DockStyle.Top;
			this.adPanel.Location = new System.Drawing.Point(0, 0);
			this.adPanel.Name = "adPanel";
			this.adPanel.Size = new System.Drawing.Size(656, 116);
			this.adPanel.TabIndex = 20;
			// 
			// adGroup
			// 
			this.adGroup.Anchor = ((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)
				| System.Windows.Forms.AnchorStyles.Top);
			this.adGroup.Controls.AddRange(new System.Windows.Forms.Control[] {
																				  this.label19,
																				  this.rbAllowAllUsers,
																				  this.rbOnlyRegisteredUsers,
																				  this.tbDefaultDomain});
			this.adGroup.Location = new System.Drawing.Point(2, 10);
			this.adGroup.Name = "adGroup";
			this.adGroup.Size = new System.Drawing.Size(646, 104);
			this.adGroup.TabIndex = 20;
			this.adGroup.TabStop = false;
			// 
			// label19
			// 
			this.label19.Location = new System.Drawing.Point(12, 18);
			this.label19.Name = "label19";
			this.label19.Size = new System.Drawing.Size(100, 16);
			this.label19.TabIndex = 16;
			this.label19.Text = "Default domain:";
			// 
			// rbAllowAllUsers
			// 
			this.rbAllowAllUsers.Location = new System.Drawing.Point(14, 62);
			this.rbAllowAllUsers.Name = "rbAllowAllUsers";
			this.rbAllowAllUsers.Size = new System.Drawing.Size(344, 18);
			this.rbAllowAllUsers.TabIndex = 19;
			this.rbAllowAllUsers.Text = "Use all users and groups from Active Directory";
			this.rbAllowAllUsers.CheckedChanged += new System.EventHandler(this.cbSetting_CheckedChanged);
			// 
			// rbOnlyRegisteredUsers
			// 
			this.rbOnlyRegisteredUsers.Location = new System.Drawing.Point(14, 80);
			this.rbOnlyRegisteredUsers.Name = "rbOnlyRegisteredUsers";
			this.rbOnlyRegisteredUsers.Size = new System.Drawing.Size(338, 18);
			this.rbOnlyRegisteredUsers.TabIndex = 18;
			this.rbOnlyRegisteredUsers.Text = "Only use selected users and groups from Active Directory";
			this.rbOnlyRegisteredUsers.CheckedChanged += new System.EventHandler(this.cbSetting_CheckedChanged);
			// 
			// tbDefaultDomain
			// 
			this.tbDefaultDomain.Location = new System.Drawing.Point(12, 36);
			this.tbDefaultDomain.Name = "tbDefaultDomain";
			this.tbDefaultDomain.Size = new System.Drawing.Size(256, 20);
			this.tbDefaultDomain.TabIndex = 15;
			this.tbDefaultDomain.TextChanged += new System.EventHandler(this.tbDefaultDomain_TextChanged);
			// 
			// cbUseActiveDirectory
			// 
			this.cbUseActiveDirectory.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.cbUseActiveDirectory.Location = new System.Drawing.Point(16, 6);
			this.cbUseActiveDirectory.Name = "cbUseActiveDirectory";
			this.cbUseActiveDirectory.Size = new System.Drawing.Size(198, 24);
			this.cbUseActiveDirectory.TabIndex = 19;
			this.cbUseActiveDirectory.Text = "Enable Active Directory integration";
			this.cbUseActiveDirectory.CheckedChanged += new System.EventHandler(this.cbUseActiveDirectory_CheckedChanged);
			// 
			// groupPanel
			// 
			this.groupPanel.Controls.AddRange(new System.Windows.Forms.Control[] {
																					 this.label1,
																					 this.bnRemoveGroup,
																					 this.bnAddGroup,
																					 this.label18,
																					 this.groupList});
			this.groupPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.groupPanel.Location = new System.Drawing.Point(0, 146);
			this.groupPanel.Name = "groupPanel";
			this.groupPanel.Size = new System.Drawing.Size(656, 142);
			this.groupPanel.TabIndex = 21;
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(10, 0);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(100, 14);
			this.label1.TabIndex = 22;
			this.label1.Text = "Groups:";
			// 
			// bnRemoveGroup
			// 
			this.bnRemoveGroup.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
			this.bnRemoveGroup.Location = new System.Drawing.Point(574, 115);
			this.bnRemoveGroup.Name = "bnRemoveGroup";
			this.bnRemoveGroup.Size = new System.Drawing.Size(75, 23);
			this.bnRemoveGroup.TabIndex = 21;
			this.bnRemoveGroup.Text = "Remove";
			this.bnRemoveGroup.Click += new System.EventHandler(this.bnRemoveGroup_Click);
			// 
			// bnAddGroup
			// 
			this.bnAddGroup.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
			this.bnAddGroup.Location = new System.Drawing.Point(494, 115);
			this.bnAddGroup.Name = "bnAddGroup";
			this.bnAddGroup.Size = new System.Drawing.Size(75, 23);
			this.bnAddGroup.TabIndex = 20;
			this.bnAddGroup.Text = "Add";
			this.bnAddGroup.Click += new System.EventHandler(this.bnAddGroup_Click);
			// 
			// label18
			// 
			this.label18.Location = new System.Drawing.Point(8, -26);
			this.label18.Name = "label18";
			this.label18.Size = new System.Drawing.Size(100, 25);
			this.label18.TabIndex = 19;
			this.label18.Text = "Groups:";
			// 
			// groupList
			// 
			this.groupList.Anchor = (((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Top) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.groupList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																						this.columnHeader1,
																						this.columnHeader2});
			this.groupList.Location = new System.Drawing.Point(8, 18);
			this.groupList.Name = "groupList";
			this.groupList.Size = new System.Drawing.Size(638, 93);
			this.groupList.TabIndex = 18;
			this.groupList.UseCompatibleStateImageBehavior = false;
			this.groupList.View = System.Windows.Forms.View.Details;
			this.groupList.ItemActivate += new System.EventHandler(this.groupList_ItemActivate);
			// 
			// columnHeader1
			// 
			this.columnHeader1.Text = "Name";
			this.columnHeader1.Width = 192;
			// 
			// columnHeader2
			// 
			this.columnHeader2.Text = "Description";
			this.columnHeader2.Width = 155;
			// 
			// panel3
			// 
			this.panel3.Controls.AddRange(new System.Windows.Forms.Control[] {
																				 this.cbHideInactive,
																				 this.bnAddUser,
																				 this.label16,
																				 this.usersListView});
			this.panel3.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panel3.Location = new System.Drawing.Point(0, 0);
			this.panel3.Name = "panel3";
			this.panel3.Size = new System.Drawing.Size(656, 143);
			this.panel3.TabIndex = 22;
			// 
			// cbHideInactive
			// 
			this.cbHideInactive.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
			this.cbHideInactive.Checked = true;
			this.cbHideInactive.CheckState = System.Windows.Forms.CheckState.Checked;
			this.cbHideInactive.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.cbHideInactive.Location = new System.Drawing.Point(9, 121);
			this.cbHideInactive.Name = "cbHideInactive";
			this.cbHideInactive.Size = new System.Drawing.Size(214, 18);
			this.cbHideInactive.TabIndex = 23;
			this.cbHideInactive.Text = "Hide inactive users";
			this.cbHideInactive.CheckedChanged += new System.EventHandler(this.cbHideInactive_CheckedChanged);
			// 
			// bnAddUser
			// 
			this.bnAddUser.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
			this.bnAddUser.Location = new System.Drawing.Point(573, 116);
			this.bnAddUser.Name = "bnAddUser";
			this.bnAddUser.Size = new System.Drawing.Size(75, 23);
			this.bnAddUser.TabIndex = 22;
			this.bnAddUser.Text = "Add";
			this.bnAddUser.Click += new System.EventHandler(this.bnAddUser_Click);
			// 
			// label16
			// 
			this.label16.Location = new System.Drawing.Point(9, 8);
			this.label16.Name = "label16";
			this.label16.Size = new System.Drawing.Size(100, 14);
			this.label16.TabIndex = 21;
			this.label16.Text = "Users:";
			// 
			// usersListView
			// 
			this.usersListView.Anchor = (((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Top) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.usersListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																							 this.columnHeader4,
																							 this.columnHeader5,
																							 this.columnHeader6});
			this.usersListView.Items.AddRange(new System.Windows.Forms.ListViewItem[] {
																						  listViewItem1,
																						  listViewItem2});
			this.usersListView.Location = new System.Drawing.Point(9, 24);
			this.usersListView.Name = "usersListView";
			this.usersListView.Size = new System.Drawing.Size(638, 86);
			this.usersListView.TabIndex = 20;
			this.usersListView.UseCompatibleStateImageBehavior = false;
			this.usersListView.View = System.Windows.Forms.View.Details;
			this.usersListView.ItemActivate += new System.EventHandler(this.usersListView_ItemActivate);
			// 
			// columnHeader4
			// 
			this.columnHeader4.Text = "Logon name";
			this.columnHeader4.Width = 106;
			// 
			// columnHeader5
			// 
			this.columnHeader5.Text = "Full name";
			this.columnHeader5.Width = 183;
			// 
			// columnHeader6
			// 
			this.columnHeader6.Text = "Status";
			// 
			// splitPanel1
			// 
			this.splitPanel1.Controls.AddRange(new System.Windows.Forms.Control[] {
																					  this.panel3,
																					  this.splitter1,
																					  this.groupPanel});
			this.splitPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.splitPanel1.Location = new System.Drawing.Point(0, 116);
			this.splitPanel1.Name = "splitPanel1";
			this.splitPanel1.Size = new System.Drawing.Size(656, 288);
			this.splitPanel1.TabIndex = 23;
			// 
			// splitter1
			// 
			this.splitter1.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.splitter1.Location = new System.Drawing.Point(0, 143);
			this.splitter1.Name = "splitter1";
			this.splitter1.Size = new System.Drawing.Size(656, 3);
			this.splitter1.TabIndex = 23;
			this.splitter1.TabStop = false;
			// 
			// DefineUsersForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(656, 404);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.splitPanel1,
																		  this.adPanel});
			this.Name = "DefineUsersForm";
			this.Text = "Users and Groups";
			this.adPanel.ResumeLayout(false);
			this.adGroup.ResumeLayout(false);
			this.adGroup.PerformLayout();
			this.groupPanel.ResumeLayout(false);
			this.panel3.ResumeLayout(false);
			this.splitPanel1.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		#region Update users UI
		/// <summary>
		/// The row shows logon name, full name and status; Tag keeps the DomainEntityInfo so
		/// usersListView_ItemActivate can recover it.
		/// </summary>
		private ListViewItem CreateUserListViewItem( DomainEntityInfo dei )
		{
			ListViewItem item = new ListViewItem( dei.AccountName );
			item.Tag = dei;

			item.SubItems.AddRange( new string[] {
													  dei.Name,
													  dei.Active ? "Active" : "Inactive"
												  } );
			return item;
		}

		/// <summary>
		/// Reloads users from the manager, honouring the hide-inactive filter, then appends pending
		/// newUsers filtered the same way. currentUsers is rebuilt only from the manager's result.
		/// </summary>
		private void UpdateUsersList()
		{
			DomainEntityInfo[] dei = userManager.GetAllRegisteredUsers( cbHideInactive.Checked );

			currentUsers.Clear();

			ArrayList newItems = new ArrayList();
			foreach( DomainEntityInfo entityInfo in dei )
			{
				ListViewItem item = CreateUserListViewItem( entityInfo );

				newItems.Add( item );
				currentUsers.Add( entityInfo );
			}

			// Add new users.
			foreach( DomainEntityInfo entityInfo in newUsers )
			{
				// A pending inactive user appears only while "Hide inactive users" is cleared.
				if( entityInfo.Active || !cbHideInactive.Checked )
				{
					ListViewItem item = CreateUserListViewItem( entityInfo );
					newItems.Add( item );
				}
			}

			// The rows are collected first and then added in one AddRange after Clear.
			usersListView.Items.Clear();
			usersListView.Items.AddRange( (ListViewItem[])newItems.ToArray(typeof(ListViewItem)) );
		}
		#endregion

		#region Read from/Write to SecuritySettings
		/// <summary>
		/// Discards every pending edit and reloads from the user manager. Groups are listed only in
		/// local mode, and hasChanges is cleared at the end.
		/// </summary>
		private void RetrieveSecuritySettings()
		{
			updatingUI = true;
			
			currentUsers.Clear();
			newUsers.Clear();

			currentGroups.Clear();
			newGroups.Clear();
			removedGroups.Clear();

			if( userManager != null )
			{
				UpdateUsersList();

				groupList.Items.Clear();

				if( !userManager.UseActiveDirectory )
				{
					DomainEntityInfo[] dei = userManager.GetAllRegisteredGroups( );

					ListViewItem[] items = new ListViewItem[ dei.Length ];
					for( int f = 0; f < items.Length; f++ )
					{
						DomainEntityInfo entityInfo = dei[f];
						items[f] = new ListViewItem(
							new string[] { entityInfo.Name, entityInfo.Description } );

						// Each group row carries a GroupInfo whose members stay unloaded until the
						// group is opened.
						GroupInfo groupInfo = new GroupInfo( entityInfo.EntityId, entityInfo.Name, entityInfo.Description );
						items[f].Tag = groupInfo;

						currentGroups.Add( groupInfo );
					}
					groupList.Items.AddRange( items );
				}

				// Both radio buttons are set explicitly so that exactly one of them is checked.
				rbAllowAllUsers.Checked = userManager.AllowAllActiveDirectoryUsers;
				rbOnlyRegisteredUsers.Checked = !rbAllowAllUsers.Checked;

				cbUseActiveDirectory.Checked = userManager.UseActiveDirectory;
				tbDefaultDomain.Text = userManager.DefaultDomain;
			}

			UpdateADUI();
			UpdateState();

			hasChanges = false;

			updatingUI = false;
		}

		/// <summary>
		/// With the checkbox height at 24, the local-mode panel is 24 + 12 = 36 high, and Active
		/// Directory mode gives 104 + 12 = 116. With the embedded server, all Active Directory
		/// controls are hidden and the panel collapses to 0.
		/// </summary>
		private void UpdateADUI()
		{
			if( usingEmbeddedSecurityServer == false )
			{
				bool use = cbUseActiveDirectory.Checked;

				groupPanel.Visible = !use;
		
				adGroup.Visible = use;

				if( use )
				{
					adPanel.Height = adGroup.Height + cbUseActiveDirectory.Height / 2;
				}
				else
				{
					adPanel.Height = cbUseActiveDirectory.Height + cbUseActiveDirectory.Height / 2;
				}
			}
			else		// using embedded security server.
			{
				groupPanel.Visible = true;
				adGroup.Visible = false;
				adPanel.Height = 0;
				cbUseActiveDirectory.Visible = false;
			}		
		}

		/// <summary>
		/// Permissions are checked against ServerSecurityId. Without a user manager every flag
		/// stays false, so the add and remove buttons are disabled, the domain box is read-only,
		/// and the radio buttons ignore clicks because AutoCheck is off.
		/// </summary>
		private void UpdateState()
		{
			bool canModifyUsers = false;
			bool canChangeSettings = false;
			bool canConvertAD = false;

            if (userManager != null)
            {
                canModifyUsers = userManager.RightsManager.HasPermission(userManager.ServerSecurityId, UserManagerRights.ModifyUsers);
                canChangeSettings = userManager.RightsManager.HasPermission( 
                    userManager.ServerSecurityId, GenericRights.ChangeSecuritySettings );
                canConvertAD = userManager.CanConvertActiveDirectory;
            }

			bnAddUser.Enabled = canModifyUsers;
			bnAddGroup.Enabled = canModifyUsers;
			bnRemoveGroup.Enabled = canModifyUsers;

			cbUseActiveDirectory.Enabled = canConvertAD;

			tbDefaultDomain.ReadOnly = !canChangeSettings;
			rbAllowAllUsers.AutoCheck = canChangeSettings;
			rbOnlyRegisteredUsers.AutoCheck = canChangeSettings;
		}

		/// <summary>
		/// Keeps the members' order; an empty array gives an empty id array.
		/// </summary>
		private static UserId[] GetMemberIds( DomainEntityInfo[] members )
		{
			UserId[] memberIds = new UserId[ members.Length ];
			for( int f = 0; f < memberIds.Length; f++ )
				memberIds[f] = members[f].EntityId;
			return memberIds;
		}
	
		/// <summary>
		/// Only the message text is shown to the user.
		/// </summary>
		private void ShowError( string message, Exception e )
		{
			MessageBox.Show( this, message, LabAssistantCore.ApplicationName,
				MessageBoxButtons.OK, MessageBoxIcon.Exclamation );
		}

		/// <summary>
		/// Writes the domain and Active Directory options first, then the pending additions for the
		/// current mode. In local mode the order is users, new groups, removed groups, then edited
		/// existing groups. A per-item InvalidOperationException shows an error and the loop goes
		/// on. Errors caught at the outer level stop the rest. Every call ends by reloading, which
		/// drops whatever was still pending.
		/// </summary>
		private void UpdateSecuritySettings()
		{
			if( userManager != null )
			{
				try
				{
					userManager.DefaultDomain = tbDefaultDomain.Text;
					userManager.AllowAllActiveDirectoryUsers = rbAllowAllUsers.Checked;

					// Add new users.
					if( cbUseActiveDirectory.Checked )
					{
						foreach( DomainEntityInfo item in newUsers)
						{
							userManager.AddActiveDirectoryUser( item.EntityId );
						}
					}
					else
					{
						foreach( NewUserInfo newUser in newUsers )
						{
							try
							{
								userManager.AddUser( newUser.userInfo, newUser.password,
									new PasswordOptions( newUser.mustChangePassword, newUser.passwordNeverExpires ) );
							}
							catch( InvalidOperationException e )
							{
								ShowError( string.Format( "Failed to add user: '{0}'.", newUser.userInfo.FullName), e );
							}
						}

						foreach( GroupInfo group in newGroups )
						{
							try
							{
								// The id from AddGroup must be stored before SetGroupMembers can
								// use it; changes are cleared even when the add failed.
								group.Id = userManager.AddGroup( group.Name, group.Description );
								userManager.SetGroupMembers( group.Id, GetMemberIds( group.Members) );
							}
							catch( InvalidOperationException e )
							{
								ShowError( string.Format( "Failed to update group: '{0}'.", group.Name ), e );
							}

							group.ClearChanges();
						}

						foreach( GroupInfo group in removedGroups )
						{
							// Only remove groups already added to the user manager.
							if( group.Id != UserId.Empty )
							{
								userManager.RemoveGroup( group.Id );
							}
						}
		
						// New groups are also in currentGroups, but their flags were cleared
						// above, so only edited existing groups are written here.
						foreach( GroupInfo groupInfo in currentGroups )
						{
							if( groupInfo.InfoChanged )
								userManager.SetGroupInfo( groupInfo.Id, groupInfo.Name, groupInfo.Description );

							if( groupInfo.MembersChanged )
								userManager.SetGroupMembers( groupInfo.Id, GetMemberIds( groupInfo.Members ) );

							groupInfo.ClearChanges();
						}

						newGroups.Clear();
						removedGroups.Clear();
					}
				
					newUsers.Clear();
				}
				catch( UnauthorizedAccessException )
				{
					MessageBox.Show( TopLevelControl, "You do not have the correct permission to update security settings.",
						LabAssistantCore.ApplicationName,
						MessageBoxButtons.OK, MessageBoxIcon.Exclamation );
				}
				catch( InvalidOperationException exc )
				{
					ShowError( "Failed to update security settings.", exc );
				}
			}

			RetrieveSecuritySettings();
		}
		#endregion

		#region ISecuritySettingsEditor Members

		/// <summary>
		/// Must be called before the buttons are used, since their handlers read userManager
		/// without a null check.
		/// </summary>
		public void SetSecurityObject( IRightsManager rightsManager, AcoId objectId,
			bool usingEmbeddedSecurityServer )
		{
			this.rightsManager = rightsManager;
			this.userManager = rightsManager.UserManager;

			this.usingEmbeddedSecurityServer = usingEmbeddedSecurityServer;

			RetrieveSecuritySettings();
		}

		public void ApplyChanges()
		{
			UpdateSecuritySettings();
			hasChanges = false;
		}

		/// <summary>
		/// Reloading discards the pending lists and the group change flags.
		/// </summary>
		public void CancelChanges()
		{
			RetrieveSecuritySettings();
			hasChanges = false;
		}

		public bool HasChanges()
		{
			return hasChanges;
		}

		/// <summary>
		/// Raised only on the first change after a clean state; see NotifySettingsChanged.
		/// </summary>
		public event EventHandler  SettingsChanged;
		#endregion

		/// <summary>
		/// Matching is case-sensitive and covers new groups too; it returns the first match or
		/// null.
		/// </summary>
		private GroupInfo GetGroupByName( string groupName )
		{
			// Check that the group doesn't already exist.
			foreach( GroupInfo gi in currentGroups )
			{
				if( string.Compare(gi.Name, groupName ) == 0 )
				{
					return gi;
				}
			}

			return null;
		}

		/// <summary>
		/// Raises the event only on the change from no edits to edits; later edits stay silent
		/// until an apply or cancel clears hasChanges.
		/// </summary>
		private void NotifySettingsChanged()
		{
			if( hasChanges == false )
			{
				hasChanges = true;
				if( SettingsChanged != null )
					SettingsChanged( this, EventArgs.Empty );
			}
		}

		/// <summary>
		/// Refuses to add users while the checkbox disagrees with the stored mode. In Active
		/// Directory mode, selected entities not already known are queued. In local mode the user
		/// is written at once and no change is flagged, and an ArgumentException leaves the list
		/// unchanged.
		/// </summary>
		private void bnAddUser_Click(object sender, System.EventArgs e)
		{
			// Check that the state has been saved, i.e. that all users or groups active directory setting matches the state.
			if( userManager.UseActiveDirectory != cbUseActiveDirectory.Checked )
			{
				MessageBox.Show( TopLevelControl, "You must apply or cancel your changes before new users can be added.",
					LabAssistantCore.ApplicationName,
					MessageBoxButtons.OK, MessageBoxIcon.Exclamation );
				return;
			}

			if( userManager.UseActiveDirectory )
			{
				using( BrowseUserForm form = new BrowseUserForm() )
				{
					form.EntitySearcher = new AdEntitySearcher();
					if( form.ShowDialog( TopLevelControl ) == DialogResult.OK  )
					{
						DomainEntityInfo[] dei = form.GetSelectedEntities();
						foreach( DomainEntityInfo item in dei )
						{
							if( !currentUsers.Contains(item) && !newUsers.Contains(item) )
							{
								newUsers.Add( item );

								ListViewItem listItem = CreateUserListViewItem( item );
								usersListView.Items.Add( listItem );

								NotifySettingsChanged();
							}
						}
					}
				}
			}
			else
			{
				// Define New User...
				using( AddUserForm form = new AddUserForm() )
				{
					if( form.ShowDialog(this) == DialogResult.OK )
					{
						try
						{
							UserInfo newUserInfo = form.CreateUserInfo();
							userManager.AddUser( newUserInfo, form.Password,
								new PasswordOptions( form.MustChangePassword, form.PasswordNeverExpires ) );

							DomainEntityInfo info = newUserInfo.GetDomainEntityInfo();

							ListViewItem listItem = CreateUserListViewItem( info );
							usersListView.Items.Add( listItem );
							currentUsers.Add( info );
						}
						catch( ArgumentException )
						{
						}
					}
				}
			}
		}

		private void cbSetting_CheckedChanged(object sender, System.EventArgs e)
		{
			NotifySettingsChanged();
		}

		/// <summary>
		/// Acts only on a single selection. After a successful edit it re-reads the entity and
		/// replaces the row at the same index, then selects it again.
		/// </summary>
		private void usersListView_ItemActivate(object sender, System.EventArgs e)
		{
			if( usersListView.SelectedItems.Count == 1 )
			{
				ListViewItem item = usersListView.SelectedItems[0];
				DomainEntityInfo entityInfo = (DomainEntityInfo) item.Tag;
				if( entityInfo != null )
				{
					if( EditUser( entityInfo ) )
					{
						// Update item in list.
						DomainEntityInfo newEntityInfo = userManager.GetDomainEntityInfo( entityInfo.EntityId );
						ListViewItem newItem = CreateUserListViewItem( newEntityInfo );
						usersListView.Items[item.Index] = newItem;
						newItem.Selected = true;
					}
				}
			}
		}

		/// <summary>
		/// Returns true whenever the dialog ends with OK, even without edits. For Active Directory
		/// users, only the changed active or locked-out flags are written. For other users, the
		/// info is written when it is not Equal to the original, and the password options when they
		/// changed.
		/// </summary>
		private bool EditUser( DomainEntityInfo dei )
		{
			bool result = false;
			
			// Get the original user info.
			UserInfo userInfo = userManager.GetUserInfo( dei.EntityId );

			if( userInfo != null )
			{
				using( UserPropertiesForm newForm = new UserPropertiesForm() )
				{
					newForm.UserInfo = userInfo;
					newForm.UserManager = userManager;
					if( newForm.ShowDialog() == DialogResult.OK )
					{
						if( userInfo.ActiveDirectoryStatus != ActiveDirectoryStatus.NonAdUser )
						{
							if( newForm.UserActiveChanged )
								userManager.SetUserActive( userInfo.UserId, newForm.UserActive );
							if( newForm.UserLockedOutChanged )
								userManager.SetUserLockedOut( userInfo.UserId, newForm.UserLockedOut );
						}
						else
						{
							// Check if user info changed.
							UserInfo newUserInfo = newForm.UserInfo;
							if( !newUserInfo.Equals( userInfo ) )
								userManager.ModifyUser( newUserInfo );

							if( newForm.PasswordOptionsChanged )
								userManager.SetPasswordOptions( userInfo.UserId,
									new PasswordOptions(newForm.MustChangePassword, newForm.PasswordNeverExpires));
						}

						result = true;
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Works only in local mode. A duplicate name is rejected before anything is queued, and of
		/// any exceptions only fatal ones are reported.
		/// </summary>
		private void bnAddGroup_Click(object sender, System.EventArgs e)
		{
			if( userManager.UseActiveDirectory == false )
			{
				using( GroupPropertiesForm propForm = new GroupPropertiesForm() )
				{
					propForm.UserManager = userManager;
					if( propForm.ShowDialog( this ) == DialogResult.OK )
					{
						try
						{
							GroupInfo groupInfo = new GroupInfo( UserId.Empty, propForm.GroupName, propForm.GroupDescription );

							if( GetGroupByName( propForm.GroupName ) != null )
							{
								// Group already exists.
								MessageBox.Show( this, "Failed to add group since a group with the specified name already exists.",
									"Add Group", MessageBoxButtons.OK, MessageBoxIcon.Exclamation );
								return;
							}

							newGroups.Add( groupInfo );
							currentGroups.Add( groupInfo );

							ListViewItem item = new ListViewItem( new string[] { groupInfo.Name, groupInfo.Description } );
							item.Tag = groupInfo;
							groupList.Items.Add( item );

							// This first assignment does not set MembersChanged, but
							// UpdateSecuritySettings writes a new group's members unconditionally.
							groupInfo.Members = propForm.Members;

							NotifySettingsChanged();
						}
						catch( Exception exc )
						{
							if( ExceptionManager.IsFatalException( exc ) )
								ExceptionManager.UnexpectedException( exc );
						}
					}
				}
			}
		}

		private void bnRemoveGroup_Click(object sender, System.EventArgs e)
		{
		}

		/// <summary>
		/// Loads members on demand before the dialog opens. After OK the setters flag only real
		/// differences, so SettingsChanged fires only when something differs, although the row text
		/// is refreshed anyway.
		/// </summary>
		private void groupList_ItemActivate(object sender, System.EventArgs e)
		{
			if( groupList.SelectedItems.Count == 1 )
			{
				ListViewItem item = groupList.SelectedItems[0];
				GroupInfo groupInfo = (GroupInfo) item.Tag;
				if( groupInfo != null )
				{
					using( GroupPropertiesForm propForm = new GroupPropertiesForm() )
					{
						propForm.UserManager = userManager;
						propForm.GroupId = groupInfo.Id;
						propForm.GroupName = groupInfo.Name;
						propForm.GroupDescription = groupInfo.Description;
						groupInfo.InitMembers( userManager );
						propForm.Members = groupInfo.Members;

						if( propForm.ShowDialog( this ) == DialogResult.OK )
						{
							groupInfo.Name = propForm.GroupName;
							groupInfo.Description = propForm.GroupDescription;
							groupInfo.Members = propForm.Members;
						
							item.SubItems[0].Text = groupInfo.Name;
							item.SubItems[1].Text = groupInfo.Description;

							if( groupInfo.InfoChanged || groupInfo.MembersChanged )
								NotifySettingsChanged();
						}
					}
				}
			}
		}

		private void tbDefaultDomain_TextChanged(object sender, System.EventArgs e)
		{
			if( updatingUI )
				return;
			
			NotifySettingsChanged();
		}

		/// <summary>
		/// Checking the box converts the user manager to Active Directory with the chosen admins
		/// and domain; clearing it converts back using a hashed common password. Either conversion
		/// takes effect on the manager at once, and ApplyChanges then writes the pending edits and
		/// reloads.
		/// </summary>
		private void cbUseActiveDirectory_CheckedChanged(object sender, System.EventArgs e)
		{
			if( updatingUI )
				return;

			bool cancel = false;
			if( cbUseActiveDirectory.Checked )
			{
				using( SelectAdAdminForm adForm = new SelectAdAdminForm() )
				{
					if( adForm.ShowDialog() == DialogResult.OK )
					{
						DomainEntityInfo[] adAdmins = adForm.GetAdminEntities();
						
						UserId[] adminIds = new UserId[ adAdmins.Length ];
						for( int i = 0; i < adminIds.Length; i++ )
							adminIds[i] = adAdmins[i].EntityId;
						userManager.ConvertToActiveDirectory( adminIds, adForm.DefaultDomain );

						// Keeps the domain TextChanged handler from flagging the synced value as a
						// user edit.
						updatingUI = true;
						tbDefaultDomain.Text = userManager.DefaultDomain;
						rbAllowAllUsers.Checked = userManager.AllowAllActiveDirectoryUsers;
						rbOnlyRegisteredUsers.Checked = !rbAllowAllUsers.Checked;
						updatingUI = false;
					}
					else
					{
						cancel = true;
					}
				}
			}
			else
			{
				using( SelectCommonPasswordForm passwordForm = new SelectCommonPasswordForm() )
				{
					if( passwordForm.ShowDialog() == DialogResult.OK )
					{
						userManager.ConvertFromActiveDirectory(
							PasswordUtility.CreateHashedPassword( passwordForm.CommonPassword ),
							passwordForm.MustChangePassword );
					}
					else
					{
						cancel = true;
					}
				}
			}

			if( cancel )
			{
				updatingUI = true;
				// Reverting raises CheckedChanged again; updatingUI makes that call return at
				// once.
				cbUseActiveDirectory.Checked = !cbUseActiveDirectory.Checked;
				updatingUI = false;
				return;
			}

			UpdateADUI();
			NotifySettingsChanged();
			ApplyChanges();	// Changes must be applied immediately if we change authentication model.				
		}

		/// <summary>
		/// Pending users survive the refilter because newUsers is not cleared.
		/// </summary>
		private void cbHideInactive_CheckedChanged(object sender, System.EventArgs e)
		{
			UpdateUsersList();
		}
	}
}
