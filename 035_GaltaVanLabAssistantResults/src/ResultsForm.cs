/*
 * Shows one results document as a data-set tree and view panel. When the document's file is a
 * DbFile and a results database is available, it also shows a revision picker and a signature
 * count. SetResultsDocument is the hub: it tears down the previous explorer and document handlers,
 * builds a new explorer, then refreshes the revision list, signatures and panel visibility.
 * Database events, document-dirtied events and combo selections either reload a document through
 * DocumentManager.ReadDocument and pass it to SetResultsDocument, or call UpdateRevisionList and
 * UpdateSignatures directly. A requested signature switches the form into a signing mode that
 * routes closing through ResultsTracker.SignDocument.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.Documents;
using GaltaVan.UI;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.UI.DataSets;
using GaltaVan.LabAssistant.ResultsDb;
using GaltaVan.LabAssistant.ResultsDb.UI;

namespace GaltaVan.LabAssistant.Results {
	public class ResultsForm : DocumentForm, IDocumentContainer, IUICommandListener {
		/// <summary>
		/// Document currently shown; only SetResultsDocument replaces it, after unhooking the old
		/// one's events.
		/// </summary>
		ResultsDocument resultsDocument = null;

		/// <summary>
		/// Revision the shown document was loaded from, with Guid.Empty meaning "follow the
		/// latest"; UpdateRevisionList uses it to choose which combo entry to select.
		/// </summary>
		Guid revIdLoadedDocument;
		/// <summary>
		/// Id of the newest revision from the last UpdateRevisionList, or Guid.Empty when the
		/// database lists none; UpdateSignatures falls back to it when the file points at the
		/// latest.
		/// </summary>
		Guid revIdLatest;

        /// <summary>
        /// Starts true because InitializeComponent adds revisionsPanel to Controls;
        /// UpdateRevisionPanelVisibility compares against it so the panel is added or removed only
        /// on a real change.
        /// </summary>
        bool isRevPanelVisible = true;
        private System.Windows.Forms.Panel revisionsPanel;
        private System.Windows.Forms.Panel formPanel;
        private System.Windows.Forms.TreeView treeView;
        private System.Windows.Forms.Panel viewPanel;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Splitter splitter1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ComboBox comboRevisions;

        static readonly TimeFormat timeFormat = new TimeFormat(DateTimeFormat.StandardDateWithSeconds, TimeBase.Hours, TimeBase.SubSeconds);
        DataSetExplorer explorer;

        /// <summary>
        /// True while UpdateRevisionList refills the combo, so the SelectedIndexChanged it triggers
        /// does not reload a document.
        /// </summary>
        bool isUpdating;

        /// <summary>
        /// Database and file the modified and signature-added handlers are attached to, kept so
        /// SetSubscription can detach exactly those before attaching new ones.
        /// </summary>
        IResultsDatabase subscribedDatabase;
        DbFileId subscribedFileId;

        private System.Windows.Forms.Panel signingPanel;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Button signButton;
        private System.Windows.Forms.Label signaturesLabel;
        private System.Windows.Forms.Button signatureDetailsButton;

        /// <summary>
        /// NONE means plain viewing; any other value puts the form in signing mode until
        /// ResultsTracker_ResultsDownloaded resets it.
        /// </summary>
        RequestedSignature requestedSignature;
        /// <summary>
        /// Result of the last UpdateSignatures, possibly null; the Details button passes this array
        /// to its dialog.
        /// </summary>
        SignatureInfo[] signatures;
        /// <summary>
        /// Set only when the document's file is a DbFile; revision list, subscription and panel
        /// visibility all stay off while it is null.
        /// </summary>
        IResultsDatabase resultsDb;

        private System.ComponentModel.Container components = null;

        /// <summary>
        /// Both requestedSignature and resultsDb are assigned before SetResultsDocument, because
        /// that call's revision list and subscription depend on them.
        /// </summary>
        public ResultsForm(ResultsDocument resultsDocument, RequestedSignature requestedSignature) {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            signingPanel.Visible = requestedSignature != 0;

            if( requestedSignature != RequestedSignature.NONE ) {
                ResultsTracker.ResultsDownloaded += new ResultsEventHandler( ResultsTracker_ResultsDownloaded );
                ResultsTracker.FileSigned += new ResultsEventHandler( ResultsTracker_FileSigned );
            }

            this.requestedSignature = requestedSignature;

            if( resultsDocument.File is DbFile ) {
                resultsDb = ResultsDbProvider.ResultsDb;
            }

            // revIdLoadedDocument still holds its default Guid.Empty here, so the latest revision
            // is selected in the combo.
            SetResultsDocument( resultsDocument );

            revIdLoadedDocument = Guid.Empty;
        }

        /// <summary>
        /// Viewing-only form: no signing panel and no ResultsTracker subscriptions.
        /// </summary>
        public ResultsForm(ResultsDocument resultsDocument) : this(resultsDocument, RequestedSignature.NONE) {
        }

        public IDocument Document {
			get {
				return resultsDocument;
			}
		}

		protected override void Dispose( bool disposing ) {
			if( disposing ) {
                explorer.Dispose();

                // Must mirror the condition used when subscribing in the constructor.
                // ResultsTracker_ResultsDownloaded sets requestedSignature to NONE and removes
                // these handlers itself.
                if( requestedSignature != RequestedSignature.NONE ) {
                    ResultsTracker.ResultsDownloaded -= new ResultsEventHandler( ResultsTracker_ResultsDownloaded );
                    ResultsTracker.FileSigned -= new ResultsEventHandler( ResultsTracker_FileSigned );
                }

                // Only the current document is unhooked here; each earlier document was unhooked
                // by SetResultsDocument when it was replaced.
                resultsDocument.FileChanged.Remove( new DocumentFileEventHandler( resultsDocument_NameChanged ) );
                resultsDocument.DocumentDirtied.Remove( new DocumentFileEventHandler( resultsDocument_DocumentDirtied ) );

                // Unsubscribe from database if previous any:
                SetSubscription( null );

				if(components != null) {
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

        /// <summary>
        /// In signing mode the close is cancelled when ResultsTracker.SignDocument returns true,
        /// and base.OnClosing is not called on that path.
        /// </summary>
        protected override void OnClosing( System.ComponentModel.CancelEventArgs e ) {
            if( requestedSignature != RequestedSignature.NONE ) {
                e.Cancel = ResultsTracker.SignDocument( this );
            } else {
                base.OnClosing( e );
            }
        }

        /// <summary>
        /// Always detaches any existing subscription first, so passing null simply unsubscribes. It
        /// re-subscribes only for a DbFile-backed document while resultsDb is set.
        /// </summary>
        void SetSubscription( ResultsDocument resultsDocument ) {
            if( subscribedDatabase != null ){
                subscribedDatabase.GetFileModifiedCollection( subscribedFileId ).Remove( new DbFileEventHandler( Database_FileModified ) );
                subscribedDatabase.GetSignatureAddedCollection( subscribedFileId ).Remove( new DbFileEventHandler( Database_SignatureAdded ) );
                subscribedDatabase = null;
            }
            if( resultsDocument != null && resultsDocument.File is DbFile && resultsDb != null ) {
                DbFile dbFile = (DbFile) resultsDocument.File;
                IResultsDatabase db = resultsDb;
                DbFileId fileId = new DbFileId( dbFile.FileId );

                subscribedDatabase = db;
                subscribedFileId = fileId;

                if( db != null ) {
                    db.GetFileModifiedCollection( fileId ).AddMainThread( new DbFileEventHandler( Database_FileModified ) );
                    db.GetSignatureAddedCollection( fileId ).AddMainThread( new DbFileEventHandler( Database_SignatureAdded ) );
                }
            }
        }

        /// <summary>
        /// Adds or removes the panel from Controls rather than toggling Visible; the early return
        /// keeps it from being added twice.
        /// </summary>
        void UpdateRevisionPanelVisibility() {
            bool isVisible = resultsDocument.File is DbFile && resultsDb != null;
            if( isVisible == isRevPanelVisible ) {
                return;
            }

            isRevPanelVisible = isVisible;

            if( !isVisible ) {
                Controls.Remove( revisionsPanel );
            } else {
                Controls.Add( revisionsPanel );
            }
        }

        /// <summary>
        /// Re-subscribes first, so a switch to a non-database file also drops the old subscription.
        /// Items are listed oldest first and numbered from 1. Example: three revisions with
        /// revIdLoadedDocument empty gives "#1, …", "#2, …", "#3, … (Latest)" with index 2
        /// selected. If the document is dirty, "#3, … (Latest)*" is appended and selected instead.
        /// </summary>
        void UpdateRevisionList() {
            SetSubscription( resultsDocument );

            DbFile dbFile = resultsDocument.File as DbFile;
            if( dbFile == null || resultsDb == null ) {
                return;
            }

            comboRevisions.Items.Clear();

            // Update revisions list:
            int selectedIndex = -1;

            // A clean document whose file points at the latest revision is treated as latest, even
            // if revIdLoadedDocument named a specific revision before.
            if( !resultsDocument.IsDirty ) {
                // Document not modified or the same that is stored in db => don't show that it is modified:
                Guid dbRevId = dbFile.RevisionId;
                if( dbRevId.Equals( Guid.Empty ) ) {
                    revIdLoadedDocument = Guid.Empty;
                }
            }

            // Kept true until the end so the SelectedIndex assignment below does not fire a
            // reload.
            isUpdating = true;
            IResultsDatabase db = resultsDb;
            if( db != null ) {
                DbFileId fileId = new DbFileId( dbFile.FileId );
                DbEntryData entryData = db.GetEntryData( fileId );

                RevisionInfo[] revInfos = entryData.Revisions;

                if( revInfos.Length > 0 ) {
                    revIdLatest = revInfos[revInfos.Length - 1].RevisionId;
                } else {
                    revIdLatest = Guid.Empty;
                }

                for( int i = 0; i < revInfos.Length; i++ ) {
                    RevisionInfo ri = revInfos[i];
                    bool isLatest = (i == revInfos.Length - 1);

                    string revDesc = TimeConvert.AbsTimeToString( ri.Time, timeFormat );

                    string strRev = "#" + (i + 1) + ", " + revDesc;
                    if( isLatest ) {
                        strRev += " (Latest)";
                    }

                    comboRevisions.Items.Add( new RevItem( ri, strRev, i == revInfos.Length - 1, false ) );
                    if( ri.RevisionId.Equals( revIdLoadedDocument ) ) {
                        selectedIndex = i;
                    }
                }

                // An empty id overrides any match and selects the last item; with zero revisions
                // this yields -1 and nothing is selected.
                if( revIdLoadedDocument.Equals( Guid.Empty ) ) {
                    selectedIndex = revInfos.Length - 1;
                }

                // The extra dirty entry copies the selected entry's RevisionInfo and text plus
                // "*". If no entry was selected, it reads "Modified" with a null RevisionInfo.
                // comboRevisions_SelectedIndexChanged ignores it via IsModified.
                if( resultsDocument.IsDirty ) {
                    RevisionInfo prevRev = null;
                    string strRev = "Modified";
                    if( selectedIndex >= 0 ) {
                        RevItem item = (RevItem) comboRevisions.Items[selectedIndex];
                        prevRev = item.RevisionInfo;
                        strRev = item.ToString() + "*";
                    }
                    selectedIndex = comboRevisions.Items.Count;
                    comboRevisions.Items.Add( new RevItem( prevRev, strRev, false, true ) );
                }

                if( selectedIndex >= 0 ) {
                    comboRevisions.SelectedIndex = selectedIndex;
                }
            }
            isUpdating = false;
        }

        /// <summary>
        /// Counts signatures on the file's own revision, or on revIdLatest when the file tracks the
        /// latest. This relies on UpdateRevisionList having run first. Example: five signatures,
        /// two on that revision, gives "Signatures: 5 total (2 for selected revision)". With none,
        /// the label and Details button are hidden.
        /// </summary>
        void UpdateSignatures() {
            DbFile dbFile = resultsDocument.File as DbFile;

            signatures = null;
            if( dbFile != null && ResultsDbProvider.ResultsDb != null ) {
                signatures = ResultsDbProvider.ResultsDb.GetSignatures( new DbFileId( dbFile.FileId ) );
            }

            if( signatures != null && signatures.Length > 0 ) {

                int currentSignatures = 0;
                Guid currentRev = dbFile.RevisionId;
                if( currentRev == Guid.Empty ) {
                    currentRev = revIdLatest;
                }
                for( int i = 0; i < signatures.Length; i++ ) {
                    if( signatures[i].Revision == currentRev ) {
                        currentSignatures++;
                    }
                }

                signaturesLabel.Text = String.Format( "Signatures: {0} total ({1} for selected revision)", signatures.Length, currentSignatures );
                signaturesLabel.Visible = true;
                signatureDetailsButton.Visible = true;
            } else {
                signaturesLabel.Visible = false;
                signatureDetailsButton.Visible = false;
            }
        }

        /// <summary>
        /// Acts only when the form follows the latest revision. It compares the document's
        /// RevisionId with the newest database revision and asks the user when they differ. Either
        /// way the current document is discarded. Yes reloads the latest; No reloads the revision
        /// the document was on as a fixed, read-only revision. The list and signatures are
        /// refreshed afterwards in every case.
        /// </summary>
        void Database_FileModified( object source, DbFileEventArgs e ) {
            DbFile dbFile = resultsDocument.File as DbFile;

            if( dbFile != null ) {
                Guid revision = dbFile.RevisionId;
                if( revision.Equals( Guid.Empty ) ) {
                    // Latest doc => check if latest revision

                    Guid curRevision = resultsDocument.RevisionId;

                    IResultsDatabase db = ResultsDbProvider.ResultsDb;
                    DbFileId fileId = new DbFileId( dbFile.FileId );
                    DbEntryData entryData = db.GetEntryData( fileId );
                    RevisionInfo[] revInfos = entryData.Revisions;

                    RevisionInfo latestRev = revInfos[revInfos.Length - 1];

                    if( !latestRev.RevisionId.Equals( curRevision ) ) {
                        string strMessage = "{0}\n\nThis file has been modified by other user.\nDo you want to reload it?";
                        string str = String.Format( strMessage, resultsDocument.Name );

                        DialogResult dlgRes = MessageBox.Show( this, str,
                            LabAssistantCore.ApplicationName, MessageBoxButtons.YesNo );

                        string path = dbFile.Project;
                        ResultsDocument document = resultsDocument;
                        document.Discard();

                        if( dlgRes == DialogResult.Yes ) {
                            DbFile file = new DbFile( dbFile.Name, path, fileId.ToGuid(), Guid.Empty, dbFile.ResultsDbGuid );
                            ResultsDocument dbDocument2 = (ResultsDocument) DocumentManager.ReadDocument( file, typeof( ResultsDocument ) );
                            revIdLoadedDocument = Guid.Empty;
                            SetResultsDocument( dbDocument2 );
                        } else {
                            DbFile file = new DbFile( dbFile.Name, path, fileId.ToGuid(), curRevision, dbFile.ResultsDbGuid );
                            ResultsDocument dbDocument2 = (ResultsDocument) DocumentManager.ReadDocument( file, typeof( ResultsDocument ) );
                            // Records the pinned revision so UpdateRevisionList selects it rather
                            // than the latest.
                            revIdLoadedDocument = file.RevisionId;
                            SetResultsDocument( dbDocument2 );
                        }
                    }
                }
            }

            UpdateRevisionList();
            UpdateSignatures();
        }

        /// <summary>
        /// A new signature changes only the counts, so no document is reloaded.
        /// </summary>
        void Database_SignatureAdded( object source, DbFileEventArgs e ) {
            UpdateSignatures();
        }

        /// <summary>
        /// Left empty; InitializeComponent wires it to both Activated and Enter, and the handler
        /// below to Leave and Deactivate.
        /// </summary>
        private void ResultsForm_activate(object source, EventArgs e) {
        }

        private void ResultsForm_deactivate(object source, EventArgs e) {
        }

		protected override void OnClosed(EventArgs e) {
			base.OnClosed( e );
		}

		/// <summary>
		/// The title prefers the file's full name over the document name and is registered for the
		/// document's file id. Related audit objects are passed only when GetRelatedObjects returns
		/// any.
		/// </summary>
		void ShowPropertiesForm()
		{
			using( DbItemPropertiesForm form = new DbItemPropertiesForm() ) {
				form.UserManager = UserManagerProxy.Current;
				form.AuditTrail = AuditManager.Current.GlobalAuditTrail;
				string strTitle = resultsDocument.Name;
				if( resultsDocument.File != null ) {
					strTitle = resultsDocument.File.FullName;
				}
				form.AddKnownPropertyItem( resultsDocument.FileId,
					new PropertyItem( strTitle, ObjectIdType.RESULT_FILE ) );
				form.ObjectId = resultsDocument.FileId;
                ResultsRelatedObjects related = resultsDocument.GetRelatedObjects();
                if( related != null ) {
				    // Related audit objects are added only when they exist.
				    form.SetRelatedAuditObjects( related.RelatedObjectIds, related.StartEntryNo, related.EndEntryNo );
                }
                form.ShowDialog( BaseUIProvider.MainForm );
			}
		}

		/// <summary>
		/// Only PROPERTIES is handled and reports true; HACK and every other command return false.
		/// </summary>
		public bool processCommand(UICommand cmd, CommandState cmdState)
		{
			TreeNode tn = treeView.SelectedNode;
			RootedValue rv = (tn) != null ? (RootedValue) tn.Tag : null;
			Value node = rv != null ? rv.Value : null;

			if(cmd == ResultsCommand.HACK) {
				return false;
			} else if(cmd == LabAssistantCommand.PROPERTIES) {
				ShowPropertiesForm();
				return true;
			}

			return false;
		}

		/// <summary>
		/// HACK is enabled for a selected TableValue, or for a DataSet whose path is "dataSeries".
		/// Both known commands return true whether or not they enabled the command; all others
		/// return false.
		/// </summary>
		public bool updateCommand(UICommand cmd, CommandUpdater cu)
		{
			TreeNode tn = treeView.SelectedNode;
			RootedValue rv = (tn) != null ? (RootedValue) tn.Tag : null;
			Value node = rv != null ? rv.Value : null;

			if(cmd == ResultsCommand.HACK) {
				if(node is TableValue) {
					cu.Enabled = true;
				} else if(node is DataSet && rv.Path.Equals( "dataSeries" )) {
					cu.Enabled = true;
				}
				return true;
			} else if(cmd == LabAssistantCommand.PROPERTIES) {
				cu.Enabled = true;
				return true;
			}

			return false;
		}
		#region Window stuff
		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(ResultsForm));
            this.revisionsPanel = new System.Windows.Forms.Panel();
            this.signatureDetailsButton = new System.Windows.Forms.Button();
            this.signaturesLabel = new System.Windows.Forms.Label();
            this.comboRevisions = new System.Windows.Forms.ComboBox();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.formPanel = new System.Windows.Forms.Panel();
            this.viewPanel = new System.Windows.Forms.Panel();
            this.splitter1 = new System.Windows.Forms.Splitter();
            this.treeView = new System.Windows.Forms.TreeView();
            this.signingPanel = new System.Windows.Forms.Panel();
            this.signButton = new System.Windows.Forms.Button();
            this.label6 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.revisionsPanel.SuspendLayout();
            this.formPanel.SuspendLayout();
            this.signingPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // revisionsPanel
            // 
            this.revisionsPanel.BackColor = System.Drawing.SystemColors.ControlDark;
            this.revisionsPanel.Controls.Add(this.signatureDetailsButton);
            this.revisionsPanel.Controls.Add(this.signaturesLabel);
            this.revisionsPanel.Controls.Add(this.comboRevisions);
            this.revisionsPanel.Controls.Add(this.label2);
            this.revisionsPanel.Controls.Add(this.label1);
            this.revisionsPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.revisionsPanel.Location = new System.Drawing.Point(0, 0);
            this.revisionsPanel.Name = "revisionsPanel";
            this.revisionsPanel.Size = new System.Drawing.Size(760, 30);
            this.revisionsPanel.TabIndex = 3;
            // 
            // signatureDetailsButton
            // 
            this.signatureDetailsButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.signatureDetailsButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.signatureDetailsButton.Location = new System.Drawing.Point(682, 3);
            this.signatureDetailsButton.Name = "signatureDetailsButton";
            this.signatureDetailsButton.TabIndex = 4;
            this.signatureDetailsButton.Text = "Details";
            this.signatureDetailsButton.Click += new System.EventHandler(this.buttonRevisionDetails_Click);
            // 
            // signaturesLabel
            // 
            this.signaturesLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.signaturesLabel.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.signaturesLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.signaturesLabel.Location = new System.Drawing.Point(396, 8);
            this.signaturesLabel.Name = "signaturesLabel";
            this.signaturesLabel.Size = new System.Drawing.Size(278, 14);
            this.signaturesLabel.TabIndex = 3;
            this.signaturesLabel.Text = "Signings: 5 total (2 for selected revision)";
            this.signaturesLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // comboRevisions
            // 
            this.comboRevisions.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboRevisions.Items.AddRange(new object[] {
            "Latest (#12, 2004-12-24, 16:38)"});
            this.comboRevisions.Location = new System.Drawing.Point(70, 2);
            this.comboRevisions.Name = "comboRevisions";
            this.comboRevisions.Size = new System.Drawing.Size(246, 21);
            this.comboRevisions.TabIndex = 2;
            this.comboRevisions.SelectedIndexChanged += new System.EventHandler(this.comboRevisions_SelectedIndexChanged);
            // 
            // label2
            // 
            this.label2.BackColor = System.Drawing.SystemColors.Control;
            this.label2.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.label2.Location = new System.Drawing.Point(0, 28);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(760, 2);
            this.label2.TabIndex = 1;
            // 
            // label1
            // 
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.label1.Location = new System.Drawing.Point(2, 6);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(64, 16);
            this.label1.TabIndex = 0;
            this.label1.Text = "Revisions:";
            // 
            // formPanel
            // 
            this.formPanel.Controls.Add(this.viewPanel);
            this.formPanel.Controls.Add(this.splitter1);
            this.formPanel.Controls.Add(this.treeView);
            this.formPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.formPanel.Location = new System.Drawing.Point(0, 60);
            this.formPanel.Name = "formPanel";
            this.formPanel.Size = new System.Drawing.Size(760, 322);
            this.formPanel.TabIndex = 4;
            // 
            // viewPanel
            // 
            this.viewPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.viewPanel.Location = new System.Drawing.Point(153, 0);
            this.viewPanel.Name = "viewPanel";
            this.viewPanel.Size = new System.Drawing.Size(607, 322);
            this.viewPanel.TabIndex = 3;
            this.viewPanel.Text = "panel1";
            // 
            // splitter1
            // 
            this.splitter1.Location = new System.Drawing.Point(150, 0);
            this.splitter1.Name = "splitter1";
            this.splitter1.Size = new System.Drawing.Size(3, 322);
            this.splitter1.TabIndex = 4;
            this.splitter1.TabStop = false;
            // 
            // treeView
            // 
            this.treeView.Dock = System.Windows.Forms.DockStyle.Left;
            this.treeView.HideSelection = false;
            this.treeView.ImageIndex = -1;
            this.treeView.Indent = 19;
            this.treeView.Location = new System.Drawing.Point(0, 0);
            this.treeView.Name = "treeView";
            this.treeView.SelectedImageIndex = -1;
            this.treeView.Size = new System.Drawing.Size(150, 322);
            this.treeView.TabIndex = 1;
            this.treeView.Text = "treeView1";
            // 
            // signingPanel
            // 
            this.signingPanel.BackColor = System.Drawing.SystemColors.ControlDark;
            this.signingPanel.Controls.Add(this.signButton);
            this.signingPanel.Controls.Add(this.label6);
            this.signingPanel.Controls.Add(this.label5);
            this.signingPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.signingPanel.Location = new System.Drawing.Point(0, 30);
            this.signingPanel.Name = "signingPanel";
            this.signingPanel.Size = new System.Drawing.Size(760, 30);
            this.signingPanel.TabIndex = 5;
            // 
            // signButton
            // 
            this.signButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.signButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.signButton.Location = new System.Drawing.Point(682, 4);
            this.signButton.Name = "signButton";
            this.signButton.TabIndex = 6;
            this.signButton.Text = "Sign";
            this.signButton.Click += new System.EventHandler(this.signButton_Click);
            // 
            // label6
            // 
            this.label6.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.label6.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.label6.Location = new System.Drawing.Point(2, 6);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(414, 16);
            this.label6.TabIndex = 5;
            this.label6.Text = "This results document needs to be signed before it can be stored.";
            // 
            // label5
            // 
            this.label5.BackColor = System.Drawing.SystemColors.Control;
            this.label5.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.label5.Location = new System.Drawing.Point(0, 28);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(760, 2);
            this.label5.TabIndex = 1;
            // 
            // ResultsForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(760, 382);
            this.Controls.Add(this.formPanel);
            this.Controls.Add(this.signingPanel);
            this.Controls.Add(this.revisionsPanel);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "ResultsForm";
            this.Text = "ResultsForm";
            this.Leave += new System.EventHandler(this.ResultsForm_deactivate);
            this.Activated += new System.EventHandler(this.ResultsForm_activate);
            this.Enter += new System.EventHandler(this.ResultsForm_activate);
            this.Deactivate += new System.EventHandler(this.ResultsForm_deactivate);
            this.revisionsPanel.ResumeLayout(false);
            this.formPanel.ResumeLayout(false);
            this.signingPanel.ResumeLayout(false);
            this.ResumeLayout(false);

        }

		// This is called when document name gets changed
		void resultsDocument_NameChanged( object source, DocumentFileEventArgs e ) {
            // Uses the same extension rule as SetResultsDocument so the caption stays consistent
            // after a rename.
            if( FileUtilities.ShowExtensions ) {
                Text = resultsDocument.Name;
            } else {
                Text = resultsDocument.NameWithoutExtension;
            }
		}
		#endregion
		#endregion

        /// <summary>
        /// The old explorer is stopped and disposed before the new one is built on the same
        /// treeView and viewPanel. The call order at the end matters: resultsDb is set before
        /// UpdateRevisionList, and UpdateSignatures reads the revIdLatest that list computes.
        /// </summary>
        private void SetResultsDocument( ResultsDocument resultsDocument ) {
            if( this.resultsDocument != null ) {
                if( explorer != null ) {
                    explorer.Stop();
                    explorer.Dispose();
                }
                // A dirty old document is discarded only when it is being replaced by a different
                // instance.
                if( this.resultsDocument.IsDirty && this.resultsDocument != resultsDocument ) {
                    this.resultsDocument.Discard();
                }
                this.resultsDocument.FileChanged.Remove( new DocumentFileEventHandler( resultsDocument_NameChanged ) );
                this.resultsDocument.DocumentDirtied.Remove( new DocumentFileEventHandler( resultsDocument_DocumentDirtied ) );
            }
            this.resultsDocument = resultsDocument;

            DocumentRootReference dsRef = DocumentRootReference.GetRootReference( resultsDocument, true );

            explorer = new DataSetExplorer( dsRef, treeView, viewPanel, ResultsDataSetFactory.Instance );
            // Editable by default, which covers documents not stored in the database.
            explorer.IsReadonly = false;

            if( resultsDocument.File is DbFile ) {
                DbFile dbFile = (DbFile) resultsDocument.File;
                resultsDb = ResultsDbProvider.ResultsDb;

                bool isLatest = dbFile.RevisionId.Equals( Guid.Empty );

                // A file pinned to a specific revision (non-empty RevisionId) opens read-only.
                explorer.IsReadonly = !isLatest;

                // The checkout hook is set only for a clean latest document; explorer_Checkout
                // then decides whether editing may begin.
                if( isLatest && !resultsDocument.IsDirty ) {
                    explorer.SetCheckout( new AcceptEventHandler( explorer_Checkout ) );
                }
            }
            explorer.Start();

            resultsDocument.FileChanged.Add( new DocumentFileEventHandler( resultsDocument_NameChanged ) );
            resultsDocument.DocumentDirtied.AddMainThread( new DocumentFileEventHandler( resultsDocument_DocumentDirtied ) );

            if( FileUtilities.ShowExtensions ) {
                Text = resultsDocument.Name;
            } else {
                Text = resultsDocument.NameWithoutExtension;
            }

            UpdateRevisionList();
            UpdateSignatures();

            UpdateRevisionPanelVisibility();
        }

        /// <summary>
        /// Shows the array from the last UpdateSignatures.
        /// </summary>
        private void buttonRevisionDetails_Click(object sender, EventArgs e) {
            using( SignatureDetailsForm form = new SignatureDetailsForm( resultsDocument.Name, signatures ) ) {
                BaseUIProvider.ShowDialog( form );
            }
        }

        /// <summary>
        /// Ignores refills and the "*" entry. Otherwise it discards any unsaved changes and loads
        /// the chosen revision. The Latest entry loads with Guid.Empty so the form keeps following
        /// the newest revision and stays editable. Any other entry loads that exact revision, which
        /// SetResultsDocument makes read-only.
        /// </summary>
        private void comboRevisions_SelectedIndexChanged( object sender, EventArgs e ) {
            if( isUpdating ) {
                return;
            }

            RevItem curItem = comboRevisions.SelectedItem as RevItem;
            if( curItem == null ) {
                return;
            }

            if( curItem.IsModified ) {
                // modified page => no need to update
                return;
            }

            if( resultsDocument.IsDirty ) { // switching revision is a discard of current "document"
                resultsDocument.Discard();
            }

            RevisionInfo rev = curItem.RevisionInfo;

            DbFileId fileId = new DbFileId( resultsDocument.FileId );
            Guid revId = rev.RevisionId;
            if( curItem.IsLatest ) {
                revId = Guid.Empty;
            }

            DbFile docFile = (DbFile) resultsDocument.File;

            IResultsDatabase db = ResultsDbProvider.ResultsDb;
            DbEntryData entryData = db.GetEntryData( fileId );

            string path = docFile.Project;
            DbFile file = new DbFile( docFile.Name, path, fileId.ToGuid(), revId, docFile.ResultsDbGuid );
            ResultsDocument document = (ResultsDocument) DocumentManager.ReadDocument( file, typeof( ResultsDocument ) );

            if( curItem.IsLatest ) {
                revIdLoadedDocument = Guid.Empty;
            } else {
                revIdLoadedDocument = file.RevisionId;
            }
            SetResultsDocument( document );
        }

        /// <summary>
        /// Rebuilding the list adds the "*" entry for the now-dirty document.
        /// </summary>
        void resultsDocument_DocumentDirtied( object source, DocumentFileEventArgs e ) {
            UpdateRevisionList();
            UpdateSignatures();
        }

        /// <summary>
        /// Closes the form once a file with the same id is signed, but only while still in signing
        /// mode.
        /// </summary>
        private void ResultsTracker_FileSigned( object source, ResultsEventArgs e ) {
            if( requestedSignature != RequestedSignature.NONE && e.FileId == resultsDocument.FileId ) {
                Dispose();
            }
        }

        /// <summary>
        /// Leaves signing mode for this file: it drops both tracker handlers so Dispose will not
        /// remove them again, hides the signing panel and shows the downloaded file.
        /// </summary>
        private void ResultsTracker_ResultsDownloaded( object source, ResultsEventArgs e ) {
            if( e.FileId == resultsDocument.FileId ) {
                requestedSignature = RequestedSignature.NONE;
                ResultsTracker.ResultsDownloaded -= new ResultsEventHandler( ResultsTracker_ResultsDownloaded );
                ResultsTracker.FileSigned -= new ResultsEventHandler( ResultsTracker_FileSigned );
                signingPanel.Visible = false;
                SetResultsDocument( (ResultsDocument) DocumentManager.ReadDocument( e.File, typeof( ResultsDocument ) ) );
            }
        }

        /// <summary>
        /// Returns true only when the edit resource is acquired. An exception counts as failure,
        /// and the user is then told the file is checked out.
        /// </summary>
        bool explorer_Checkout( object source, EventArgs e ) {
            try {
                if( resultsDocument.AcquireEditResource() ) {
                    return true;    
                }
            } catch( Exception ) {
            }
            MessageBox.Show( null, "File cannot be modified because it is currently checked out by other user", "File is checked out by other user" , MessageBoxButtons.OK );
            return false;
        }

        /// <summary>
        /// The form is disposed when SignDocument returns false, the opposite of OnClosing, which
        /// keeps the form open on true.
        /// </summary>
        private void signButton_Click(object sender, System.EventArgs e) {
            if( !ResultsTracker.SignDocument( this ) ) {
                Dispose();
            }
        }

        /// <summary>
        /// One combo entry. ToString supplies the displayed text, and RevisionInfo is null for a
        /// "Modified" entry that has no base revision.
        /// </summary>
        class RevItem {
            RevisionInfo revisionInfo;
            string revStrRep;
            bool isLatest;
            bool isModified;

            internal RevItem( RevisionInfo revisionInfo, string revStrRep, bool isLatest, bool isModified ) {
                this.revisionInfo = revisionInfo;
                this.revStrRep = revStrRep;
                this.isLatest = isLatest;
                this.isModified = isModified;
            }

            internal RevisionInfo RevisionInfo {
                get {
                    return revisionInfo;
                }
            }

            internal bool IsLatest {
                get {
                    return isLatest;
                }
            }

            internal bool IsModified {
                get {
                    return isModified;
                }
            }

            public override string ToString() {
                return revStrRep;
            }
        }
    }
}
