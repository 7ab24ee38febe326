/*
 * Browses objects in a tree and edits their security and other settings in tabs beside it. Setting
 * UserManager creates a tree builder for the rights manager; OnShow and OnHide start and stop it.
 * Each selection runs through SelectObject, which rebuilds the tab pages only when the editor list
 * differs from the last one, and otherwise passes the new object to the existing editors. Edits
 * from editors or the permissions page are recorded as pending, enable Apply and Cancel, and raise
 * SettingsStateChanged. Before the tree selection moves, pending edits are applied or discarded,
 * or the move is refused. A counter keeps selection changes made by SelectObject itself from
 * re-entering it.
 */
#region Using directives

using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.Util;
using GaltaVan.UI;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.UI;

#endregion

namespace GaltaVan.LabAssistant.Security {
	#region SecurityBrowserControl
	public class SecurityBrowserControl : System.Windows.Forms.UserControl, IDisplayStateListener {
        private System.Windows.Forms.TreeView acoTreeView;
        private System.ComponentModel.Container components = null;

        private IUserManager userManager;
        private AuditManager auditManager;
        private IRightsManager rightsManager;
        private AcoTreeBuilder treeBuilder;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Panel buttonPanel;
        private System.Windows.Forms.TabControl tabControl;
        private System.Windows.Forms.TabPage securityPage;
        private System.Windows.Forms.TabPage auditPage;
        private System.Windows.Forms.Button applyButton;
        private System.Windows.Forms.Button cancelButton;
        private GaltaVan.LabAssistant.Security.PermissionsControl permissionsControl;
        private GaltaVan.LabAssistant.Security.AuditTrailControl auditTrailControl;
		private System.Windows.Forms.Panel topPanel;
		private System.Windows.Forms.Label titleLabel;
        /// <summary>
        /// Backing delegates for the two public events. They are null while no handler is attached,
        /// so each raise checks for null first.
        /// </summary>
        private EventHandler settingsStateChanged;
        private EventHandler settingsApplied;
        /// <summary>
        /// Pages created for the current settings editors only. They are disposed and replaced on
        /// each rebuild; the security and audit pages never appear here.
        /// </summary>
        private TabPage[] currSettingsPages = new TabPage[0];
        /// <summary>
        /// Used as a set of editors with unapplied edits. Keys are the senders of SettingsChanged
        /// and values are always null, so repeated events from one editor add no entry.
        /// </summary>
        private Hashtable changedEditors = new Hashtable();
        private bool showButtons = true;
        private bool permissionsChanged;
        /// <summary>
        /// Editor descriptions for the current selection. They are compared by type and priority
        /// with the next selection's list to decide whether the tabs must be rebuilt.
        /// </summary>
        private SecuritySettingsEditorData[] currEditors = new SecuritySettingsEditorData[0];
        private bool usingEmbeddedSecurityServer;

        private ISecuritySettingsEditorFactory m_settingsEditorFactory;

        /// <summary>
        /// Above zero while SelectObject runs. AfterSelect returns early then, so assigning
        /// SelectedNode from code doesn't recurse into SelectObject.
        /// </summary>
        private int m_updatingUI;

        #region Event Handling
        /// <summary>
        /// Raised after any edit, apply or cancel, so hosts can read HasChanges again.
        /// </summary>
        public event System.EventHandler SettingsStateChanged {
            add {
                settingsStateChanged = (EventHandler)System.Delegate.Combine(settingsStateChanged, value);
            }
            remove {
                settingsStateChanged = (EventHandler)System.Delegate.Remove(settingsStateChanged, value);
            }
        }

        /// <summary>
        /// Raised only by a successful ApplyChanges, after SettingsStateChanged.
        /// </summary>
        public event System.EventHandler SettingsApplied {
            add {
                settingsApplied = (EventHandler)System.Delegate.Combine(settingsApplied, value);
            }
            remove {
                settingsApplied = (EventHandler)System.Delegate.Remove(settingsApplied, value);
            }
        }
        #endregion

		public SecurityBrowserControl() {
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		}

		#region Properties
        [Browsable(false),DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public IUserManager UserManager {
            get {
                return userManager;
            }

            set {
                if (userManager != value) {
                    // Clears the selection while the old manager is still set, and stops the old
                    // builder before it is replaced.
                    SelectObject( null );

                    if ( treeBuilder != null )
                        treeBuilder.Stop();
                    userManager = value;
                    if ( userManager != null )
                        rightsManager = userManager.RightsManager;
                    else
                        rightsManager = null;

                    permissionsControl.UserManager = userManager;
                    // A new ACL provider is made on every change, including when the rights
                    // manager is null.
                    permissionsControl.AclProvider = new RightsManagerAclProvider( rightsManager );
                    if ( rightsManager != null ) {
                        treeBuilder = new AcoTreeBuilder( acoTreeView, rightsManager );
                        // While hidden, the builder is only created; OnShow starts it later and,
                        // for an embedded server, selects the root object.
                        if ( Visible ) {
                            treeBuilder.Start();
                            if ( usingEmbeddedSecurityServer ) {
                                titleLabel.Text = rightsManager.RootObjectInfo.Name;
                                SelectObject( rightsManager.RootObjectInfo );
                            }
                        }
                    } else
                        treeBuilder = null;

                    auditTrailControl.UserManager = userManager;
                }
            }
        }

		[Browsable(false),DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public AuditManager AuditManager {
			get {
				return auditManager;
			}

			set {
				if ( auditManager != value ) {
					auditManager = value;
					if ( auditManager != null ) {
					    // The audit view always shows the manager's global trail. A null manager
					    // clears it.
					    AuditTrail trail = auditManager.GlobalAuditTrail;
					    auditTrailControl.AuditTrail = trail;
					} else
					    auditTrailControl.AuditTrail = null;
				}
			}
		}

        [Browsable(false),DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public ISecuritySettingsEditorFactory SecuritySettingsEditorFactory {
            get { return m_settingsEditorFactory; }
            set {
                // A new factory takes effect at the next selection, because SelectObject reads
                // this property each time; the editors already shown stay.
                if ( m_settingsEditorFactory != value ) {
                    m_settingsEditorFactory = value;
                }
            }
        }

        [DefaultValue( true )]
        public bool ShowButtons {
            get {
                return showButtons;
            }

            set {
                if ( showButtons != value ) {
                    showButtons = value;
                    buttonPanel.Visible = showButtons;
                }
            }
        }

        [DefaultValue( false )]
        public bool UsingEmbeddedSecurityServer {
            get {
                return usingEmbeddedSecurityServer;
            }
            set {
                usingEmbeddedSecurityServer = value;
            }
        }


        /// <summary>
        /// True while any editor or the permissions page has unapplied edits. BeforeSelect checks
        /// it to decide whether to prompt.
        /// </summary>
        public bool HasChanges {
            get {
                return changedEditors.Count > 0 || permissionsChanged;
            }
        }
		#endregion

		#region Dispose
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing ) {
			if ( disposing && components != null ) {
				components.Dispose();
			}
			base.Dispose( disposing );
		}
		#endregion

		#region Windows Forms Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.acoTreeView = new System.Windows.Forms.TreeView();
			this.panel1 = new System.Windows.Forms.Panel();
			this.tabControl = new System.Windows.Forms.TabControl();
			this.securityPage = new System.Windows.Forms.TabPage();
			this.permissionsControl = new PermissionsControl();
			this.auditPage = new System.Windows.Forms.TabPage();
			this.auditTrailControl = new GaltaVan.LabAssistant.Security.AuditTrailControl();
			this.buttonPanel = new System.Windows.Forms.Panel();
			this.cancelButton = new System.Windows.Forms.Button();
			this.applyButton = new System.Windows.Forms.Button();
			this.topPanel = new System.Windows.Forms.Panel();
			this.titleLabel = new System.Windows.Forms.Label();
			this.panel1.SuspendLayout();
			this.tabControl.SuspendLayout();
			this.securityPage.SuspendLayout();
			this.auditPage.SuspendLayout();
			this.buttonPanel.SuspendLayout();
			this.topPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// acoTreeView
			// 
			this.acoTreeView.Dock = System.Windows.Forms.DockStyle.Left;
			this.acoTreeView.HideSelection = false;
			this.acoTreeView.Location = new System.Drawing.Point(0, 0);
			this.acoTreeView.Name = "acoTreeView";
			this.acoTreeView.PathSeparator = "->";
			this.acoTreeView.Size = new System.Drawing.Size(196, 526);
			this.acoTreeView.TabIndex = 0;
			this.acoTreeView.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.acoTreeView_AfterSelect);
			this.acoTreeView.BeforeSelect += new System.Windows.Forms.TreeViewCancelEventHandler(this.acoTreeView_BeforeSelect);
			// 
			// panel1
			// 
			this.panel1.Controls.Add(this.tabControl);
			this.panel1.Controls.Add(this.buttonPanel);
			this.panel1.Controls.Add(this.topPanel);
			this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panel1.Location = new System.Drawing.Point(196, 0);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(706, 526);
			this.panel1.TabIndex = 2;
			// 
			// tabControl
			// 
			this.tabControl.Controls.Add(this.securityPage);
			this.tabControl.Controls.Add(this.auditPage);
			this.tabControl.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tabControl.Location = new System.Drawing.Point(0, 28);
			this.tabControl.Name = "tabControl";
			this.tabControl.SelectedIndex = 0;
			this.tabControl.Size = new System.Drawing.Size(706, 470);
			this.tabControl.TabIndex = 2;
			// 
			// securityPage
			// 
			this.securityPage.Controls.Add(this.permissionsControl);
			this.securityPage.Location = new System.Drawing.Point(4, 22);
			this.securityPage.Name = "securityPage";
			this.securityPage.Size = new System.Drawing.Size(698, 444);
			this.securityPage.TabIndex = 1;
			this.securityPage.Text = "Security";
			this.securityPage.Visible = false;
			// 
			// permissionsControl
			// 
			this.permissionsControl.Dock = System.Windows.Forms.DockStyle.Fill;
			this.permissionsControl.Location = new System.Drawing.Point(0, 0);
			this.permissionsControl.Name = "permissionsControl";
			this.permissionsControl.Padding = new System.Windows.Forms.Padding(10);
			this.permissionsControl.ShowButtons = false;
			this.permissionsControl.Size = new System.Drawing.Size(698, 444);
			this.permissionsControl.TabIndex = 0;
            this.permissionsControl.PermissionsChanged += new EventHandler( this.permissionsControl_PermissionsChanged );
			// 
			// auditPage
			// 
			this.auditPage.Controls.Add(this.auditTrailControl);
			this.auditPage.Location = new System.Drawing.Point(4, 22);
			this.auditPage.Name = "auditPage";
			this.auditPage.Size = new System.Drawing.Size(698, 444);
			this.auditPage.TabIndex = 2;
			this.auditPage.Text = "Audit";
			this.auditPage.Visible = false;
			// 
			// auditTrailControl
			// 
			this.auditTrailControl.Dock = System.Windows.Forms.DockStyle.Fill;
			this.auditTrailControl.Location = new System.Drawing.Point(0, 0);
			this.auditTrailControl.Name = "auditTrailControl";
			this.auditTrailControl.ShowToolbar = false;
			this.auditTrailControl.Size = new System.Drawing.Size(698, 444);
			this.auditTrailControl.TabIndex = 0;
			// 
			// buttonPanel
			// 
			this.buttonPanel.Controls.Add(this.cancelButton);
			this.buttonPanel.Controls.Add(this.applyButton);
			this.buttonPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.buttonPanel.Location = new System.Drawing.Point(0, 498);
			this.buttonPanel.Name = "buttonPanel";
			this.buttonPanel.Size = new System.Drawing.Size(706, 28);
			this.buttonPanel.TabIndex = 0;
			// 
			// cancelButton
			// 
			this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.cancelButton.Enabled = false;
			this.cancelButton.Location = new System.Drawing.Point(630, 4);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(75, 23);
			this.cancelButton.TabIndex = 1;
			this.cancelButton.Text = "Cancel";
			this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
			// 
			// applyButton
			// 
			this.applyButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.applyButton.Enabled = false;
			this.applyButton.Location = new System.Drawing.Point(552, 4);
			this.applyButton.Name = "applyButton";
			this.applyButton.Size = new System.Drawing.Size(75, 23);
			this.applyButton.TabIndex = 0;
			this.applyButton.Text = "Apply";
			this.applyButton.Click += new System.EventHandler(this.applyButton_Click);
			// 
			// topPanel
			// 
			this.topPanel.BackColor = System.Drawing.SystemColors.ControlDark;
			this.topPanel.Controls.Add(this.titleLabel);
			this.topPanel.Dock = System.Windows.Forms.DockStyle.Top;
			this.topPanel.Location = new System.Drawing.Point(0, 0);
			this.topPanel.Name = "topPanel";
			this.topPanel.Size = new System.Drawing.Size(706, 28);
			this.topPanel.TabIndex = 3;
			// 
			// titleLabel
			// 
			this.titleLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.titleLabel.Location = new System.Drawing.Point(4, 4);
			this.titleLabel.Name = "titleLabel";
			this.titleLabel.Size = new System.Drawing.Size(688, 23);
			this.titleLabel.TabIndex = 0;
			this.titleLabel.Text = "Devices";
			// 
			// SecurityBrowserControl
			// 
			this.Controls.Add(this.panel1);
			this.Controls.Add(this.acoTreeView);
			this.Name = "SecurityBrowserControl";
			this.Size = new System.Drawing.Size(902, 526);
			this.panel1.ResumeLayout(false);
			this.tabControl.ResumeLayout(false);
			this.securityPage.ResumeLayout(false);
			this.auditPage.ResumeLayout(false);
			this.buttonPanel.ResumeLayout(false);
			this.topPanel.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		#region IDisplayState Members
		/// <summary>
		/// Starts the tree builder on each show. With an embedded server and a rights manager, the
		/// title and selection move to the root object.
		/// </summary>
		void IDisplayStateListener.OnShow() {
            if ( treeBuilder != null ) {
                treeBuilder.Start();
                if ( usingEmbeddedSecurityServer && rightsManager != null ) {
                    titleLabel.Text = rightsManager.RootObjectInfo.Name;
                    SelectObject( rightsManager.RootObjectInfo );
                }
            }
		}

		/// <summary>
		/// Stops tree building while hidden. The builder is kept so OnShow can restart it.
		/// </summary>
		void IDisplayStateListener.OnHide() {
			 if ( treeBuilder != null )
				 treeBuilder.Stop();
		}
		#endregion

        /// <summary>
        /// Depth-first walk that adds each descendant's AcoInfo, but not the node's own. A node
        /// whose Tag isn't an AcoInfo is skipped, but its children are still visited. For example,
        /// a node with child A, which has child B, yields [A, B].
        /// </summary>
        private void AppendChildObjects( TreeNode node, ArrayList childObjects ) {
            foreach ( TreeNode childNode in node.Nodes ) {
                AcoInfo childObject = childNode.Tag as AcoInfo;
                if ( childObject != null )
                    childObjects.Add( childObject );
                AppendChildObjects( childNode, childObjects );
            }
        }

        /// <summary>
        /// Maps the standard object type ids to the id kind used for the audit object. Any other
        /// type id gives Unknown.
        /// </summary>
        private ObjectIdType GetObjectIdType( Guid objectIdType, AcoId idObject ) {
            if ( objectIdType == StandardAcoTypeIds.Device )
                return ObjectIdType.DevInstId;
            else if ( objectIdType == StandardAcoTypeIds.Experiment )
                return ObjectIdType.ExperimentId;
            else if ( objectIdType == StandardAcoTypeIds.ResultsDb )
                return ObjectIdType.DatabaseId;
            else if ( objectIdType == StandardAcoTypeIds.SecurityServer )
                return ObjectIdType.MachineId;
            else
                return ObjectIdType.Unknown;
        }

        /// <summary>
        /// Pre-order search that matches by Id rather than by reference, so a different AcoInfo
        /// instance with the same Id still finds its node. Returns the first match, or null for
        /// null input or no match.
        /// </summary>
        private TreeNode FindNode( AcoInfo acoInfo, TreeNodeCollection nodes ) {
            if ( acoInfo == null )
                return null;

            foreach ( TreeNode currNode in nodes ) {
                AcoInfo currInfo = currNode.Tag as AcoInfo;
                if ( currInfo != null && currInfo.Id == acoInfo.Id )
                    return currNode;
                TreeNode childNode = FindNode( acoInfo, currNode.Nodes );
                if ( childNode != null )
                    return childNode;
            }

            return null;
        }

		/// <summary>
		/// Selects the node for acoInfo, sets the title, collects descendant ids for the audit
		/// view, and then either rebuilds the settings tabs or passes the object to the current
		/// editors. If no node matches, including when acoInfo is null, everything is set to an
		/// empty object.
		/// </summary>
		private void SelectObject( AcoInfo acoInfo ) {
            // The finally block keeps this counter balanced if any step throws.
            m_updatingUI++;
            try {
                // Select the correct node in the tree.
                TreeNode selectedNode = FindNode( acoInfo, acoTreeView.Nodes );
                // Assigned only when different, so an unchanged selection raises no tree events.
                if ( selectedNode != acoTreeView.SelectedNode )
                    acoTreeView.SelectedNode = selectedNode;

                // Prepare the parameters needed to update all the controls.
                ArrayList childObjectList = new ArrayList();
                AcoId objectId;
                Guid[] childObjectIds;
                SecuritySettingsEditorData[] newEditors;

                if ( selectedNode != null ) {
                    // FullPath joins node texts with the "->" separator, so node B under node A
                    // shows "A->B".
                    titleLabel.Text = selectedNode.FullPath;

                    AppendChildObjects( selectedNode, childObjectList );
                    childObjectIds = new Guid[childObjectList.Count];
                    for ( int i = 0; i < childObjectList.Count; i++ )
                        childObjectIds[i] = ( (AcoInfo)childObjectList[i] ).Id.ToGuid();

                    ISecuritySettingsEditorFactory factory = this.SecuritySettingsEditorFactory;
                    // Without a configured factory, the default from SecuritySettingsManager is
                    // used.
                    if ( factory == null )
                        factory = SecuritySettingsManager.DefaultSettingsEditorFactor;

                    // acoInfo is non-null here, because FindNode returns null for null input.
                    newEditors = factory.GetSettingsEditors( acoInfo.ObjectTypeId );
                    objectId = acoInfo.Id;
                } else {
                    titleLabel.Text = "(no object selected)";
                    newEditors = new SecuritySettingsEditorData[0];
                    objectId = AcoId.Empty;
                    childObjectIds = new Guid[0];
                }

                bool isDifferent = false;
                // The lists count as equal only if they have the same length and match pairwise,
                // in order, on type and priority. For example, [X at 50] against [X at 60] differs
                // and forces a rebuild.
                if ( newEditors.Length == currEditors.Length ) {
                    for ( int i = 0; i < newEditors.Length; i++ ) {
                        if ( !newEditors[i].EditorType.Equals( currEditors[i].EditorType ) ||
                            newEditors[i].Priority != currEditors[i].Priority ) {
                            isDifferent = true;
                            break;
                        }
                    }
                } else
                    isDifferent = true;

                if ( isDifferent ) {
                    // Remember the editor type of the currently selected page.
                    Type selectedTabType = null;
                    // The type of the selected page's single child is remembered so the same kind
                    // of page can be reselected after the rebuild.
                    if ( tabControl.SelectedTab != null && tabControl.SelectedTab.Controls.Count == 1 )
                        selectedTabType = tabControl.SelectedTab.Controls[0].GetType();

                    // Create the TabPages hosting the settings editors.
                    TabPage[] newSettingsPages = new TabPage[newEditors.Length];

                    // Create array with all tab pages (also including the not-user-changeable pages).
                    int tabCount = newEditors.Length + 1;
                    if ( auditManager != null )
                        tabCount++; // Include audit page

                    TabPage[] allTabPages = new TabPage[tabCount];
                    int[] priorities = new int[allTabPages.Length];

                    // Add the hardcoded tabs.
                    int index = 0;
                    // Fixed keys put the security page at 200 and the audit page at 300. Editor
                    // priorities sort among them; for example, an editor at 250 lands between the
                    // two.
                    priorities[index] = 200;
                    allTabPages[index++] = securityPage;
                    if ( auditManager != null ) {
                        priorities[index] = 300;
                        allTabPages[index++] = auditPage;
                    }

                    for ( int i = 0; i < newEditors.Length; i++ ) {
                        priorities[index] = newEditors[i].Priority;

                        Control editor;
                        try {
                            // Editors are built through their public parameterless constructor. A
                            // missing constructor makes GetConstructor return null, and the
                            // resulting exception is handled like any failed construction or
                            // non-Control cast: it is reported and an error label stands in, so
                            // the page still appears.
                            editor = (Control)newEditors[i].EditorType.GetConstructor( Type.EmptyTypes ).Invoke( null );
                        } catch ( Exception ex ) {
                            ExceptionManager.UnexpectedException( ex, true );
                            editor = new Label();
                            editor.Text = "<Error>";
                        }

                        TabPage tabPage = new TabPage();
                        // The tab caption is the editor control's own Text.
                        tabPage.Text = editor.Text;
                        UIUtil.SetFilledChild( tabPage, editor );

                        allTabPages[index] = tabPage;
                        newSettingsPages[i] = tabPage;

                        ISecuritySettingsEditor ssEditor = editor as ISecuritySettingsEditor;
                        if ( ssEditor != null ) {
                            // Each editor receives the current object before its change event is
                            // hooked up.
                            ssEditor.SetSecurityObject( rightsManager, objectId, usingEmbeddedSecurityServer );
                            ssEditor.SettingsChanged += new EventHandler( this.ssEditor_SettingsChanged );
                        }

                        index++;
                    }

                    // Sorts the priorities ascending and reorders the pages in step. Array.Sort
                    // isn't stable, so pages with equal priorities may come in any order.
                    Array.Sort( priorities, allTabPages );

                    int selectedIndex = 0;
                    // Restores a page whose control has the remembered type, or the first page if
                    // none matches. A null remembered type matches nothing.
                    for ( int i = 0; i < allTabPages.Length; i++ ) {
                        if ( allTabPages[i] != null && allTabPages[i].Controls.Count == 1 ) {
                            Type tpType = allTabPages[i].Controls[0].GetType();
                            if ( tpType.Equals( selectedTabType ) ) {
                                selectedIndex = i;
                                break;
                            }
                        }
                    }

                    // Hidden with layout suspended while pages are swapped, so the clear and
                    // re-add aren't drawn step by step.
                    tabControl.Visible = false;
                    tabControl.SuspendLayout();

                    // Clear removes the security and audit pages too; they are re-added from
                    // allTabPages and aren't disposed.
                    tabControl.TabPages.Clear();

                    tabControl.TabPages.AddRange( allTabPages );

                    tabControl.SelectedIndex = selectedIndex;

                    tabControl.ResumeLayout();
                    tabControl.Visible = true;

                    // Only the previous editor pages are disposed, and only after the new pages
                    // are in place.
                    foreach ( TabPage page in currSettingsPages )
                        page.Dispose();
                    currSettingsPages = newSettingsPages;
                } else {
                    // Same editor set: the pages are kept and each existing editor gets the new
                    // object, so no controls are recreated.
                    for ( int i = 0; i < currSettingsPages.Length; i++ ) {
                        TabPage currSettingsPage = currSettingsPages[i];
                        Control editor = ( currSettingsPage.Controls.Count == 1 ? currSettingsPage.Controls[0] : null );
                        ISecuritySettingsEditor ssEditor = editor as ISecuritySettingsEditor;
                        if ( ssEditor != null )
                            ssEditor.SetSecurityObject( rightsManager, objectId, usingEmbeddedSecurityServer );
                    }
                } // End if we have new pages

                currEditors = newEditors;
                // AcoId.Empty when nothing is selected.
                this.permissionsControl.ObjectId = objectId;

                SpecifiedObject auditObject;
                if ( selectedNode != null ) {
                    ObjectIdType objectIdType = GetObjectIdType( acoInfo.ObjectTypeId, acoInfo.Id );
                    // The audit object pairs the mapped id kind with the object's Guid. With no
                    // selection it is built from Guid.Empty.
                    auditObject = new SpecifiedObject( objectIdType, acoInfo.Id.ToGuid() );
                } else
                    auditObject = new SpecifiedObject( Guid.Empty );

                // The last argument is true only when the selected node is top-level.
                auditTrailControl.SetObjects( auditObject, childObjectIds, selectedNode != null && selectedNode.Parent == null );
            } finally {
                m_updatingUI--;
            }
		}

		/// <summary>
		/// Handles user-driven selection only. A node whose Tag isn't an AcoInfo is treated like no
		/// selection.
		/// </summary>
		private void acoTreeView_AfterSelect( object sender, TreeViewEventArgs e ) {
            if ( m_updatingUI > 0 )
                return;

			if ( acoTreeView.SelectedNode != null ) {
				SelectObject( acoTreeView.SelectedNode.Tag as AcoInfo );
			} else {
                SelectObject( null );
            }
		}

		#region Applying/Canceling chnages
        /// <summary>
        /// Applies editor changes first, then permissions. Returns false after a message on access
        /// denial or a communication failure, and true on success; other exceptions propagate.
        /// Pending flags are cleared only after their apply calls return, so a failure keeps Apply
        /// and Cancel enabled.
        /// </summary>
        public bool ApplyChanges() {
            try {
                foreach ( ISecuritySettingsEditor editor in changedEditors.Keys )
                    editor.ApplyChanges();
                changedEditors.Clear();

                if ( permissionsChanged )
                    permissionsControl.ApplyChanges();
                permissionsChanged = false;

                this.applyButton.Enabled = false;
                this.cancelButton.Enabled = false;

                // State change is raised before SettingsApplied, so handlers of the latter see
                // HasChanges false.
                if ( settingsStateChanged != null )
                    settingsStateChanged( this, EventArgs.Empty );
                if ( settingsApplied != null )
                    settingsApplied( this, EventArgs.Empty );

                return true;
            } catch ( System.UnauthorizedAccessException x ) {
                PromptUnauthorizedAccess( x );
                return false;
            } catch ( Exception x ) {
                if ( ExceptionManager.IsCommunicationException( x ) ) {
                    PromptConnectionError();
                    return false;
                } else
                    throw;
            }
        }

		/// <summary>
		/// Reverts each changed editor and the permissions page if edited, then disables the
		/// buttons and raises SettingsStateChanged. Unlike ApplyChanges, it catches no exceptions.
		/// </summary>
		private void CancelChanges() {
            // Revert any changes made to the object in the controls.
            foreach ( ISecuritySettingsEditor editor in changedEditors.Keys )
                editor.CancelChanges();
            changedEditors.Clear();

            if ( permissionsChanged )
                permissionsControl.CancelChanges();
            permissionsChanged = false;

            this.applyButton.Enabled = false;
            this.cancelButton.Enabled = false;

            if ( settingsStateChanged != null ) {
                settingsStateChanged( this, EventArgs.Empty );
            }
		}
		#endregion

		#region UI Event Handling
        private void tabControl_SelectedIndexChanged(object sender, EventArgs e) {
        }

        private void ssEditor_SettingsChanged(object sender, EventArgs e) {
            this.applyButton.Enabled = true;
            this.cancelButton.Enabled = true;
            // The sender is stored as a key, so ApplyChanges and CancelChanges reach only the
            // editors that reported an edit.
            changedEditors[sender] = null;
            if ( settingsStateChanged != null ) {
                settingsStateChanged( this, EventArgs.Empty );
            }
        }

        private void PromptUnauthorizedAccess( Exception x ) {
            MessageBox.Show(
                this,
                "Failed to apply the changes - your account has not been given sufficient rights to perform all the requested changes",
                "Security change failed",
                MessageBoxButtons.OK );
        }

        private void PromptConnectionError() {
            MessageBox.Show(
                this,
                "Failed to apply changes, since the connection to the security server has been lost.",
                LabAssistantCore.ApplicationName,
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning );
        }

		/// <summary>
		/// Runs before the selection moves. Yes applies and moves only if applying succeeded; No
		/// discards; Cancel keeps the current node.
		/// </summary>
		private void acoTreeView_BeforeSelect(object sender, TreeViewCancelEventArgs e) {
            // Prompts only when edits are pending. Setting e.Cancel keeps the tree from changing
            // its selection, so AfterSelect and SelectObject don't run.
            if ( this.HasChanges ) {
                DialogResult result = MessageBox.Show(
                    this.TopLevelControl,
                    "You have made changes to the selected object. Do you want to apply the changes before selecting a new object?",
                    LabAssistantCore.ApplicationName,
                    MessageBoxButtons.YesNoCancel,
                    MessageBoxIcon.Warning );
                switch ( result ) {
                    case DialogResult.Yes:
                        if ( !this.ApplyChanges() )
                            e.Cancel = true;
                        break;
                    case DialogResult.No:
                        this.CancelChanges();
                        break;
                    case DialogResult.Cancel:
                        e.Cancel = true;
                        break;
                }
            }
		}

		private void applyButton_Click(object sender, System.EventArgs e) {
            this.ApplyChanges();
		}

		private void cancelButton_Click(object sender, System.EventArgs e) {
            this.CancelChanges();
		}

		private void permissionsControl_PermissionsChanged(object sender, EventArgs e) {
            this.applyButton.Enabled = true;
            this.cancelButton.Enabled = true;
            // Marks the permissions page as edited, so ApplyChanges and CancelChanges call it as
            // well.
            this.permissionsChanged = true;
            if ( settingsStateChanged != null ) {
                settingsStateChanged( this, EventArgs.Empty );
            }
        }
        #endregion
    }
    #endregion SecurityBrowserControl
}
