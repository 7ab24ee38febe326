/*
 * Presents a modal dialog for choosing results files, either from a local folder listed by an
 * embedded file list view or from a results database browsed through a search control on a second
 * tab. Each tab keeps its own arrays of available and selected files. List and search events
 * refill those arrays and rewrite the filename combo box. When the combo box loses focus after the
 * user has edited it, its text is parsed back into a selection. Accept validates the active tab's
 * selection, saves per-AppDataName settings to a .lads file and closes with OK, after which Files
 * and File report the choice.
 */
#region Using directives

using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using GaltaVan.Util;
using GaltaVan.Documents;
using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.ResultsDb;
using GaltaVan.LabAssistant.ResultsDb.UI;
using GaltaVan.LabAssistant.Devices;
using DevExpress.XtraEditors;

#endregion
namespace GaltaVan.LabAssistant.Results {
    /// <summary>
    /// Summary description for EmbeddedFileDialog.
    /// </summary>
    public class EmbeddedFileDialog : TopLevelForm {

        /// <summary>
        /// Integers stored under "activePage" in the settings file; they are persisted, so
        /// renumbering them changes how existing settings files are read.
        /// </summary>
        private enum EmbeddedFileDialogPage {
            File = 0, Db = 1
        }

        private Label label2;
        private bool addExtension = true;
        private bool allowRecursive = true;

        /// <summary>
        /// Database files chosen on the Database tab; Files returns this array after OK when that
        /// tab is active.
        /// </summary>
        private ResultsDb.DbFile[] selectedDbFiles = new ResultsDb.DbFile[0];
        /// <summary>
        /// Last results reported by the search control; FindDbFile matches typed names against it
        /// and UpdateDbFiles loads it into the drop-down.
        /// </summary>
        private ResultsDb.DbFile[] availableDbFiles = new ResultsDb.DbFile[0];

        /// <summary>
        /// Disk files chosen on the Local tab, paired by index with selectedResultsInfos; an entry
        /// built from typed text has a null partner there.
        /// </summary>
        private DiskFile[] selectedDiskFiles = new DiskFile[0];

        private ResultsInfo[] selectedResultsInfos = new ResultsInfo[0];
        /// <summary>
        /// Results listed by the embedded file list view; FindResultsInfo resolves typed names
        /// against it and UpdateDiskFiles shows their names in the drop-down.
        /// </summary>
        private ResultsInfo[] availableResultsInfos = new ResultsInfo[0];

        private string basePath = LabAssistantSettings.EmbeddedResultsFolder;

        /// <summary>
        /// LostFocus is wired to the same handler as Leave so that typed text is parsed whenever
        /// focus leaves the editor. Without a results database the Database tab is removed; with
        /// one, the search control is initialized with searching suspended until that tab is shown.
        /// </summary>
        public EmbeddedFileDialog() {
            InitializeComponent();
            cbFileName.LostFocus += new EventHandler(cbFileName_Leave);
            if (ResultsDbProvider.HasResultsDb) {
                searchControl.Initialize();
                searchControl.SuspendSearch();
            }
            else {
                tabControl.TabPages.Remove(dbFilesPage);
            }

            // The first connected server, if any, supplies the list view's connection; with none,
            // the list view keeps the null set in InitializeComponent.
            GaltaVan.LabAssistant.Security.ServerConnection[] servers = ServerConnectionTracker.Current.GetConnectedServers();

            if (servers.Length > 0) {
                embeddedFileListView.ConnectionInfo = servers[0].ConnectionInfo;
            }
        }

        /// <summary>
        /// Order matters here: AppDataName must reach the search control and the saved settings
        /// must be read first, because they may switch the active tab, which decides whether disk
        /// or database lists are loaded next; only then is the initial file pushed into the
        /// matching control.
        /// </summary>
        protected override void OnLoad(EventArgs e) {
            base.OnLoad (e);

            if (ResultsDbProvider.HasResultsDb) {
                searchControl.AllowRecursive = this.allowRecursive;
                searchControl.AppDataName = appDataName;

            }

            LoadDialogSettings();

            // Fill available disk files
            if (!IsDbFilesActive) {
                UpdateDiskFiles();
            }
            else {
                UpdateDbFiles();
            }

            // A database file goes to the search control; a disk file only fills the text, using
            // the full Name, whereas the File setter uses the name without extension.
            if (initialFile is ResultsDb.DbFile) {
                searchControl.File = (ResultsDb.DbFile)initialFile;
            }
            else if (initialFile is DiskFile) {
                cbFileName.Text = initialFile.Name;
            }

        }        

        /// <summary>
        /// Base name of the settings file; null or empty turns off both loading and saving of
        /// dialog settings, and it must be set before the form loads to take effect.
        /// </summary>
        public string AppDataName {
            get { return appDataName; }
            set { 
                if (appDataName != value) {
                   appDataName = value;
                }
            }
        }

        /// <summary>
        /// When true, a switch to the Local tab is undone in tabControl_SelectedIndexChanged and a
        /// message is shown.
        /// </summary>
        [DefaultValue(false)]
        public bool OnlyAllowDbFiles {
            get {
                return onlyAllowDbFiles;
            }
            set {
                onlyAllowDbFiles = value;
            }
        }

        /// <summary>
        /// Also changes how typed names are resolved: when set, text that matches no known file
        /// yields an empty selection instead of a newly built file object, so Accept then does
        /// nothing.
        /// </summary>
        [
        Description("Checks that the file exists before returning from the dialog."),
        DefaultValue(false),
        Category("Behavior"),
        ]
        public bool CheckFileExists {
            get { return checkFileExists; }
            set { checkFileExists = value; }
        }

        /// <summary>
        /// A typed name with no extension gets .rslt, e.g. "run1" becomes "run1.rslt" in
        /// CheckDiskFileName and CheckDbFileName.
        /// </summary>
        [
        Category("Behavior"),
        DefaultValue(true),
        Description("Indicates that extension should be added to filenames(s) if it doesn't exist")
        ]
        public bool AddExtension {
            get { return addExtension; }
            set { addExtension = value; }
        }

        /// <summary>
        /// When CheckFileExists is off, this also forces .rslt onto names that carry another
        /// extension: "run.v2" gets a trailing dot, and Path.ChangeExtension then replaces that
        /// empty extension, giving "run.v2.rslt".
        /// </summary>
        public bool AlwaysAddExtension {
            get {
                return alwaysAddExtension;
            }
            set {
                alwaysAddExtension = value;
            }
        }

        /// <summary>
        /// Copied to the search control only in OnLoad, so a change made after the form has loaded
        /// does not reach it.
        /// </summary>
        [DefaultValue(true)]
        public bool AllowRecursive {
            get {
                return allowRecursive;
            }
            set {
                allowRecursive = value;
            }
        }


        /// <summary>
        /// A database file counts as existing when its FileId is not Guid.Empty, which is how
        /// UpdateDbSelectionFromText marks files built from typed text; a disk file must exist at
        /// FilePath, and any other type counts as missing. Missing files only matter when
        /// CheckFileExists is on; the user is then warned and false stops Accept.
        /// </summary>
        protected virtual bool ValidateFile(AbstractFile file) {
            bool exists = false;
            if (file is ResultsDb.DbFile) {
                ResultsDb.DbFile dbFile = file as ResultsDb.DbFile;
                exists = dbFile.FileId != Guid.Empty;
            }
            else if (file is DiskFile) {
                DiskFile diskFile = file as DiskFile;
                exists = System.IO.File.Exists(diskFile.FilePath);
            }
            if(CheckFileExists && !exists) {
                MessageBox.Show(this, String.Format("File '{0}' not found.", file.NameWithoutExtension), this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            return true;
        }


        // !! Would have been nicer and simpler to set property on childen, but hey, it works ...
        public bool EnableFilter {
            // Read and written straight through to the search control, which holds the only copy
            // of this setting.
            get {
                return searchControl.EnableFilter;
            }
            set {
                searchControl.EnableFilter = value;
            }
        }

        /// <summary>
        /// The active tab decides which pair of arrays Accept, Files and the text parsing work
        /// with.
        /// </summary>
        private bool IsDbFilesActive {
            get {
                return tabControl.SelectedTab == dbFilesPage;
            }
        }

        private bool IsDiskFilesActive {
            get {
                return tabControl.SelectedTab == diskFilesPage;
            }
        }

        /// <summary>
        /// Reads a DataSet written by SaveDialogSettings. The search control data is kept in
        /// loadedSearchControlData even without a results database, so a later save can write it
        /// back unchanged. An activePage value outside the enum leaves the tab as it was.
        /// </summary>
        private void LoadDialogSettings(string filePath) {
            HeadedValue headedValue = HeadedValue.readHeadedValue(filePath, null).HeadedValue;

            DataSet dataSet = headedValue.Value  ;

            loadedSearchControlData = dataSet.getValueWeak("searchControlData");

            if (ResultsDbProvider.HasResultsDb) {
                if (loadedSearchControlData != null) {
                    searchControl.ParseSearchControlData(loadedSearchControlData,true,true);
                }
            }

            switch ((EmbeddedFileDialogPage)dataSet.getRawInteger("activePage")) {
                case EmbeddedFileDialogPage.File:
                    tabControl.SelectedTab = diskFilesPage;
                    break;
                case EmbeddedFileDialogPage.Db:
                    tabControl.SelectedTab = dbFilesPage;
                    break;
            }
        }

        /// <summary>
        /// Writes &lt;AppDataName&gt;.lads into the user application data folder. If
        /// ValidateFilePath returns null, nothing is saved and no message is shown. An IOException
        /// is passed to Unexpected.exception, and Accept still goes on to set OK.
        /// </summary>
        private void SaveDialogSettings() {
            if (appDataName == null || appDataName.Length == 0) {
                return;
            }

            string filePath = Path.Combine(LabAssistantSettings.ApplicationDataFolder,appDataName);
            filePath += ".lads";

            filePath = FileUtilities.ValidateFilePath(filePath, true);
            if (filePath == null) {
                return;
            }
           
            DataSet dataSet = new DataSet();

            // With a database the current search state is saved; without one, the state read at
            // load time is carried over so it is not lost.
            if (ResultsDbProvider.HasResultsDb) {
                dataSet.addValue(searchControl.CreateSearchControlData(), "searchControlData");
            }
            else if (loadedSearchControlData != null) {
                dataSet.addValue(loadedSearchControlData, "searchControlData");
            }

            if (IsDbFilesActive) {
                dataSet.setInteger("activePage", (int)EmbeddedFileDialogPage.Db);
            }
            else {
                dataSet.setInteger("activePage", (int)EmbeddedFileDialogPage.File);
            }

            try {
                HeadedValue.writeHeadedValue(filePath, new HeadedValue(dataSet), null, false);
            }
            catch (IOException exception) {
                Unexpected.exception(exception);
            }
        }

        /// <summary>
        /// Looks in the user application data folder first and then in the internal one, so a user
        /// copy takes precedence over the internal one; only the first file found is read.
        /// </summary>
        private void LoadDialogSettings() {
            if (appDataName != null && appDataName.Length > 0) {
                string filePath = Path.Combine(LabAssistantSettings.ApplicationDataFolder, appDataName);
                filePath += ".lads";
                if (System.IO.File.Exists(filePath)) {
                    LoadDialogSettings(filePath);
                    return;
                }

                filePath = Path.Combine(LabAssistantSettings.InternalApplicationDataFolder, appDataName);
                filePath += ".lads";
                if (System.IO.File.Exists(filePath)) {
                    LoadDialogSettings(filePath);
                    return;
                }
            }
        }

        /// <summary>
        /// After OK, returns the active tab's selection; otherwise returns the initial file as a
        /// one-element array, or an empty array when none was set.
        /// </summary>
        public AbstractFile[] Files {
            get {
                if (DialogResult == DialogResult.OK) {
                    if (IsDbFilesActive) {
                        return selectedDbFiles;
                    }
                    else {
                        return selectedDiskFiles;
                    }
                }
                else {
                    if (initialFile == null) {
                        return new AbstractFile[0];
                    }
                    return new AbstractFile[] { initialFile };
                }
            }
        }

        /// <summary>
        /// After OK this is null unless exactly one file is selected; e.g. two selected database
        /// files give null.
        /// </summary>
        public AbstractFile File {
            get {
                if (DialogResult == DialogResult.OK) {
                    AbstractFile[] files = Files;
                    if (files.Length == 1) {
                        return files[0];
                    }
                    return null;
                }
                else {
                    return initialFile;
                }
            }
            // Selects the tab that matches the file's type and shows the name without extension;
            // null clears the text. A database file is also handed to the search control here.
            set {
                initialFile = value;
                if (initialFile  is DiskFile) {
                    tabControl.SelectedTab = diskFilesPage;
                }
                else if (initialFile is ResultsDb.DbFile) {
                    searchControl.File = (ResultsDb.DbFile)initialFile;
                    tabControl.SelectedTab = dbFilesPage;
                }
                cbFileName.Text =  (initialFile != null) ? initialFile.NameWithoutExtension : "" ;
            }
        }

        private System.Windows.Forms.Button cancelButton;
        protected System.Windows.Forms.Button okButton;
        internal System.Windows.Forms.TabControl tabControl;

        private System.ComponentModel.Container components = null;
        internal System.Windows.Forms.TabPage diskFilesPage;
        internal System.Windows.Forms.TabPage dbFilesPage;
        internal SearchControl searchControl;

        private EmbeddedFileListView embeddedFileListView;
        private string appDataName;

        private bool checkFileExists;
        private bool alwaysAddExtension;
        private DevExpress.XtraEditors.ComboBoxEdit cbFileName;
        private GaltaVan.Documents.AbstractFile initialFile;
        /// <summary>
        /// Search control state read from the settings file, kept so it can be written back when no
        /// results database is present.
        /// </summary>
        private GaltaVan.DataSets.Value loadedSearchControlData;
        /// <summary>
        /// Set while code writes cbFileName.Text, so cbFileName_TextChanged can tell programmatic
        /// changes from typing.
        /// </summary>
        private bool updatingFileName;
        /// <summary>
        /// Set by typing and never cleared, so once the text has been edited, every later loss of
        /// focus re-parses it.
        /// </summary>
        private bool fileNameEdited;
        private bool onlyAllowDbFiles;

        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #region Windows Form Designer generated code
        // <summary> 
        // Required method for Designer support - do not modify 
        // the contents of this method with the code editor.
        // </summary>
        private void InitializeComponent() {
            this.label2 = new System.Windows.Forms.Label();
            this.cancelButton = new System.Windows.Forms.Button();
            this.okButton = new System.Windows.Forms.Button();
            this.tabControl = new System.Windows.Forms.TabControl();
            this.diskFilesPage = new System.Windows.Forms.TabPage();
            this.embeddedFileListView = new EmbeddedFileListView();
            this.dbFilesPage = new System.Windows.Forms.TabPage();
            this.searchControl = new SearchControl();
            this.cbFileName = new DevExpress.XtraEditors.ComboBoxEdit();
            this.tabControl.SuspendLayout();
            this.diskFilesPage.SuspendLayout();
            this.dbFilesPage.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cbFileName.Properties)).BeginInit();
            this.SuspendLayout();
            // 
            // label2
            // 
            this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Left)));
            this.label2.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.label2.Location = new System.Drawing.Point(10, 372);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(60, 18);
            this.label2.TabIndex = 1;
            this.label2.Text = "Filename:";
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(572, 368);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.TabIndex = 4;
            this.cancelButton.Text = "Cancel";
            // 
            // okButton
            // 
            this.okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.okButton.Location = new System.Drawing.Point(494, 368);
            this.okButton.Name = "okButton";
            this.okButton.TabIndex = 3;
            this.okButton.Text = "Open";
            this.okButton.Click += new System.EventHandler(this.okButton_Click);
            // 
            // tabControl
            // 
            this.tabControl.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.tabControl.Controls.Add(this.diskFilesPage);
            this.tabControl.Controls.Add(this.dbFilesPage);
            this.tabControl.Location = new System.Drawing.Point(6, 6);
            this.tabControl.Name = "tabControl";
            this.tabControl.SelectedIndex = 0;
            this.tabControl.Size = new System.Drawing.Size(641, 356);
            this.tabControl.TabIndex = 0;
            this.tabControl.SelectedIndexChanged += new System.EventHandler(this.tabControl_SelectedIndexChanged);
            // 
            // diskFilesPage
            // 
            this.diskFilesPage.Controls.Add(this.embeddedFileListView);
            this.diskFilesPage.Location = new System.Drawing.Point(4, 22);
            this.diskFilesPage.Name = "diskFilesPage";
            this.diskFilesPage.Size = new System.Drawing.Size(633, 330);
            this.diskFilesPage.TabIndex = 0;
            this.diskFilesPage.Text = "Local";
            // 
            // embeddedFileListView
            // 
            this.embeddedFileListView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.embeddedFileListView.ConnectionInfo = null;
            this.embeddedFileListView.Location = new System.Drawing.Point(6, 4);
            this.embeddedFileListView.Name = "embeddedFileListView";
            this.embeddedFileListView.Size = new System.Drawing.Size(626, 324);
            this.embeddedFileListView.TabIndex = 0;
            this.embeddedFileListView.ItemActivate += new System.EventHandler(this.embeddedFileListView_ItemActivate);
            this.embeddedFileListView.AvailableResultsChanged += new System.EventHandler(this.embeddedFileListView_AvailableResultsChanged);
            this.embeddedFileListView.SelectedResultsChanged += new System.EventHandler(this.embeddedFileListView_SelectedResultsChanged);
            // 
            // dbFilesPage
            // 
            this.dbFilesPage.Controls.Add(this.searchControl);
            this.dbFilesPage.Location = new System.Drawing.Point(4, 22);
            this.dbFilesPage.Name = "dbFilesPage";
            this.dbFilesPage.Size = new System.Drawing.Size(633, 330);
            this.dbFilesPage.TabIndex = 1;
            this.dbFilesPage.Text = "Database";
            this.dbFilesPage.Visible = false;
            // 
            // searchControl
            // 
            this.searchControl.AllowRecursive = true;
            this.searchControl.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.searchControl.FileFilters = new string[0];
            this.searchControl.HiddenExtension = true;
            this.searchControl.Location = new System.Drawing.Point(4, 4);
            this.searchControl.MaxSearchResultEntries = 1500;
            this.searchControl.Multiselect = true;
            this.searchControl.Name = "searchControl";
            this.searchControl.PreferredLanguage = new System.Globalization.CultureInfo("en-US");
            this.searchControl.Recursive = true;
            this.searchControl.SelectedProjectPath = "";
            this.searchControl.Size = new System.Drawing.Size(622, 322);
            this.searchControl.TabIndex = 0;
            this.searchControl.SelectionChanged += new System.EventHandler(this.searchControl_SelectionChanged);
            this.searchControl.SelectionActivated += new System.EventHandler(this.searchControl_SelectionActivated);
            this.searchControl.AvailableFilesChanged += new System.EventHandler(this.searchControl_AvailableFilesChanged);
            // 
            // cbFileName
            // 
            this.cbFileName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.cbFileName.EditValue = "";
            this.cbFileName.Location = new System.Drawing.Point(62, 370);
            this.cbFileName.Name = "cbFileName";
            this.cbFileName.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.cbFileName.Size = new System.Drawing.Size(426, 20);
            this.cbFileName.TabIndex = 2;
            this.cbFileName.TextChanged += new System.EventHandler(this.cbFileName_TextChanged);
            // 
            // EmbeddedFileDialog
            // 
            this.AcceptButton = this.okButton;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(656, 400);
            this.Controls.Add(this.cbFileName);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.tabControl);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "EmbeddedFileDialog";
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Open Results File";
            this.tabControl.ResumeLayout(false);
            this.diskFilesPage.ResumeLayout(false);
            this.dbFilesPage.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.cbFileName.Properties)).EndInit();
            this.ResumeLayout(false);

        }
        #endregion

        /// <summary>
        /// Does nothing when the active tab has no selection, so pressing OK with an empty name
        /// leaves the dialog open. Every checked file must pass ValidateFile before settings are
        /// saved and DialogResult is set to OK, which closes the modal form.
        /// </summary>
        private void Accept() {
            if (IsDbFilesActive) {
                if (selectedDbFiles.Length == 0) {
                    return;
                }
                for (int i = 0; i < selectedDbFiles.Length; i++) {
                    if (!ValidateFile(selectedDbFiles[i])) {
                        return;
                    }
                }
            }
            else {
                if (selectedDiskFiles.Length == 0) {
                    return;
                }
                for (int i = 0; i < selectedResultsInfos.Length; i++) {
                    if (!ValidateFile(selectedDiskFiles[i])) {
                        return;
                    }
                }
            }
            SaveDialogSettings();
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// The OK button has no DialogResult of its own, so the form stays open unless Accept sets
        /// one.
        /// </summary>
        private void okButton_Click(object sender, EventArgs e) {
            Accept();
        }

        /// <summary>
        /// Exact, case-sensitive match of the name, with or without extension, against the last
        /// search results.
        /// </summary>
        private ResultsDb.DbFile FindDbFile(string fileName) {
            for (int i = 0; i < availableDbFiles.Length; i++) {
                if (availableDbFiles[i].Name == fileName || availableDbFiles[i].NameWithoutExtension == fileName) {
                    return availableDbFiles[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Makes three case-sensitive passes, from strictest to loosest: the file name of Name,
        /// then NameWithoutExtension equal to the text, then the text with its extension removed.
        /// E.g. typing "run1.txt" for an entry whose name without extension is "run1" fails the
        /// first two passes and matches on the third. The first match wins.
        /// </summary>
        private ResultsInfo FindResultsInfo(string fileName) {
            int i = 0;
            for (i = 0; i < availableResultsInfos.Length; ++i) {
                if (Path.GetFileName(availableResultsInfos[i].Name) == fileName) {
                    return availableResultsInfos[i];
                }
            }
            for (i = 0; i < availableResultsInfos.Length; ++i) {
                if (availableResultsInfos[i].NameWithoutExtension == fileName) {
                    return availableResultsInfos[i];
                }
            }
            fileName = Path.GetFileNameWithoutExtension(fileName);
            for (i = 0; i < availableResultsInfos.Length; ++i) {
                if (availableResultsInfos[i].NameWithoutExtension == fileName) {
                    return availableResultsInfos[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Turns typed text into a full path, by default under EmbeddedResultsFolder. With
        /// CheckFileExists on, the .rslt form is only used to look up a listed result, whose
        /// FilePath is returned when found. E.g. "run1" with AddExtension on and CheckFileExists
        /// off becomes EmbeddedResultsFolder combined with "run1.rslt".
        /// </summary>
        private string CheckDiskFileName(string fileName) {
           string filePath = null;
			bool addSuffix = (AddExtension || AlwaysAddExtension) && !Path.HasExtension(fileName);

            // Reached with addSuffix false only when the name already has an extension or neither
            // extension option is on.
            if (!addSuffix && AlwaysAddExtension && !CheckFileExists) {
                bool b_hasResSuffix = false;
                b_hasResSuffix = fileName.EndsWith(".rslt");
                if (!b_hasResSuffix) {
                    addSuffix = true;
                    if(Path.HasExtension(fileName))
                        fileName += ".";
                }
            }
            
            if (addSuffix) {
                if (!CheckFileExists) {
                    fileName = Path.ChangeExtension(fileName, ".rslt");
                }
                else {
                    string tmpFileName = Path.ChangeExtension(fileName, ".rslt");
                    ResultsInfo resultsInfo = FindResultsInfo(tmpFileName);
                    if (resultsInfo != null) {
                        filePath = resultsInfo.FilePath;
                    }
                }
            }
            if (filePath == null) {
                filePath = Path.Combine(LabAssistantSettings.EmbeddedResultsFolder, fileName);
            }
            return filePath;
        }

        /// <summary>
        /// Follows the same extension rules as CheckDiskFileName but returns only a name, not a
        /// path; with CheckFileExists on, .rslt is kept only when FindResultsInfo matches the
        /// suffixed name.
        /// </summary>
        private string CheckDbFileName(string fileName) {
            bool addSuffix = (AddExtension || AlwaysAddExtension) && !Path.HasExtension(fileName);
            
            if (!addSuffix && AlwaysAddExtension && !CheckFileExists) {
                bool b_hasResSuffix = false;
                b_hasResSuffix = fileName.EndsWith(".rslt");
                if (!b_hasResSuffix) {
                    addSuffix = true;
                    if (Path.HasExtension(fileName))
                        fileName += ".";
                }
            }            
            
            if (addSuffix) {
                if (!CheckFileExists) {
                    fileName = Path.ChangeExtension(fileName, ".rslt");
                }
                else {
                    string tmpFileName = Path.ChangeExtension(fileName, ".rslt");
                    ResultsInfo resultsInfo = FindResultsInfo(tmpFileName);
                    if (resultsInfo != null) {
                        fileName = tmpFileName;
                    }
                }
            }
            return fileName;
        }

        /// <summary>
        /// The whole combo box text is returned as a single name; it is not split on quotes or
        /// separators.
        /// </summary>
        private string[] GetTextFiles() {
            string[] strings = new string[1];
            strings[0] = cbFileName.Text;
            return strings;
        }

        // (-) Updating search control and disk file (if relevant) based on the filename string
        private void UpdateFilesText() {

            string projPath = null;
            
            string[] fileNames = GetTextFiles();
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < fileNames.Length; ++i) {
                string fileName = fileNames[i];
                if (IsDbFilesActive) {
                    // On the Database tab a typed path is split at the last slash or backslash:
                    // for "proj/sub/run1", "proj/sub" becomes the search control's project and
                    // only "run1" stays in the text.
                    int pos = fileName.LastIndexOfAny(new char[] { '\\', '/' });
                    if (pos >= 0) {
                        if (projPath == null) projPath = fileName.Substring(0, pos);
                        fileName = fileName.Substring(pos + 1);
                    }
                }
                if (fileNames.Length > 1) {
                    if (i > 0) {
                        sb.Append(" ");
                    }
                    sb.Append("\"");
                    sb.Append(fileName);
                    sb.Append("\"");
                }
                else {
                    sb.Append(fileName);
                }
            }

            if (projPath != null && IsDbFilesActive) {                
                searchControl.SelectedProjectPath = projPath;
            }
            // The flag keeps this rewrite from counting as a user edit, so fileNameEdited is not
            // set by it.
            updatingFileName = true;
            cbFileName.Text = sb.ToString();

            // (1) This updates the database search control
            if (IsDbFilesActive) {
                UpdateDbSelectionFromText();
            }
            // (2) This updates the disk file
            else {
                UpdateDiskSelectionFromText();
            }
            updatingFileName = false;
        }

        // Updates only the search control part of the filename line
        private void UpdateDbSelectionFromText() {

            // Find files specified in filename line
            string fileText = cbFileName.Text;
            string curProjPath = searchControl.SelectedProjectPath;

            // Empty text clears the selection without touching the search control.
            if (fileText.Length == 0) {
                selectedDbFiles = new ResultsDb.DbFile[0];
                return;
            }
            // A known search result is selected as it is, with its real FileId, and the method
            // returns early, so the search control is not moved to it here.
            ResultsDb.DbFile file = FindDbFile(fileText);
            if (file != null) {
                selectedDbFiles = new ResultsDb.DbFile[] { file };
                return;
            }
            else {
                if (!CheckFileExists) {
                    // A name that is not among the results becomes a new DbFile in the current
                    // project with Guid.Empty, which ValidateFile treats as not existing.
                    selectedDbFiles = new ResultsDb.DbFile[] { new ResultsDb.DbFile(CheckDbFileName(fileText), curProjPath, Guid.Empty) };
                }
                else {
                    selectedDbFiles = new ResultsDb.DbFile[0];
                }
            }

            // Only a file built from typed text reaches this point, and it is shown in the search
            // control.
            if (selectedDbFiles.Length == 1) {
                searchControl.File = selectedDbFiles[0];
            }
        }

        /// <summary>
        /// Unlike the database path, the text is trimmed first. A file built from typed text gets a
        /// null ResultsInfo slot, so the two arrays keep equal length and
        /// UpdateFileTextFromDiskFiles falls back to the DiskFile's name.
        /// </summary>
        private void UpdateDiskSelectionFromText() {
            string fileText = cbFileName.Text.Trim();
            if (fileText.Length == 0) {
                selectedDiskFiles = new DiskFile[0];
                selectedResultsInfos = new ResultsInfo[0];
                return;
            }
            ResultsInfo resultsInfo = FindResultsInfo(fileText);
            if (resultsInfo != null) {
                selectedDiskFiles = new DiskFile[] { new DiskFile(resultsInfo.FilePath) };
                selectedResultsInfos = new ResultsInfo[] { resultsInfo };
            }
            else {
                if (!CheckFileExists) {
                    selectedDiskFiles = new DiskFile[] { new DiskFile(CheckDiskFileName(fileText)) };
                    selectedResultsInfos = new ResultsInfo[1];
                }
                else {
                    selectedDiskFiles = new DiskFile[0];
                    selectedResultsInfos = new ResultsInfo[0];
                }

            }

        }

        /// <summary>
        /// Only user typing marks the text as edited; writes made by the dialog run with
        /// updatingFileName set.
        /// </summary>
        private void cbFileName_TextChanged(object sender, EventArgs e) {
            if (!updatingFileName) {
                fileNameEdited = true;
            }
        }

        /// <summary>
        /// Re-parsing only after an edit avoids replacing a selection made in the lists with one
        /// derived from text the user never changed.
        /// </summary>
        private void cbFileName_Leave(object sender, EventArgs e) {
            if (fileNameEdited) {
                this.UpdateFilesText();
            }
        }

        /// <summary>
        /// Refills the drop-down with names without extension and re-parses the current text, so a
        /// typed name can bind to a file that appeared after it was typed.
        /// </summary>
        private void UpdateDiskFiles() {
            cbFileName.Properties.Items.Clear();
            string[] fileNames = new string[availableResultsInfos.Length];
            for(int i = 0; i < fileNames.Length; ++i) {
                fileNames[i] = availableResultsInfos[i].NameWithoutExtension;
            }
            cbFileName.Properties.Items.AddRange(fileNames);

            UpdateDiskSelectionFromText();
        }

        /// <summary>
        /// Names are joined with "; " and taken from the ResultsInfo where present, otherwise from
        /// the DiskFile.
        /// </summary>
        private void UpdateFileTextFromDiskFiles() {
            updatingFileName = true;
            StringBuilder fileTextBuilder = new StringBuilder();
            for (int i = 0; i < selectedDiskFiles.Length; i++) {
                if (i > 0) {
                    fileTextBuilder.Append("; ");
                }
                ResultsInfo findResultsOnPath = selectedResultsInfos[i];
                if (findResultsOnPath != null) {
                    fileTextBuilder.Append(findResultsOnPath.NameWithoutExtension);
                }
                else {
                    fileTextBuilder.Append(selectedDiskFiles[i].NameWithoutExtension);
                }
            }
            cbFileName.Text = fileTextBuilder.ToString();
            updatingFileName = false;
        }

        /// <summary>
        /// More than one name is quoted and space-separated, e.g. files a and b give "a" "b" each
        /// in quotes, while a single name is written bare.
        /// </summary>
        private void UpdateFileTextFromDbFiles() {
            StringBuilder fileTextBuilder = new StringBuilder(256);
            for (int i = 0; i < selectedDbFiles.Length; i++) {
                if (i > 0) {
                    fileTextBuilder.Append(" \"");
                }
                else if (selectedDbFiles.Length > 1) {
                    fileTextBuilder.Append("\"");
                }
                fileTextBuilder.Append(selectedDbFiles[i].NameWithoutExtension);
                if (selectedDbFiles.Length > 1) {
                    fileTextBuilder.Append("\"");
                }
            }

            updatingFileName = true;
            cbFileName.Text = fileTextBuilder.ToString();
            updatingFileName = false;
        }

        /// <summary>
        /// The drop-down items are the DbFile objects themselves, and the current text is re-parsed
        /// against the new results.
        /// </summary>
        private void UpdateDbFiles() {
            availableDbFiles = searchControl.GetAvailableFiles();
            cbFileName.Properties.Items.Clear();
            cbFileName.Properties.Items.AddRange(availableDbFiles);

            UpdateDbSelectionFromText();
        }

        /// <summary>
        /// Searching runs only while the Database tab is shown. When OnlyAllowDbFiles is set and
        /// Local is chosen, the tab is switched back first, so the database branch below runs. The
        /// text is then re-parsed against the newly active tab.
        /// </summary>
        private void tabControl_SelectedIndexChanged(object sender, EventArgs e) {
            if (IsDiskFilesActive && onlyAllowDbFiles) {
                searchControl.SuspendSearch();
                tabControl.SelectedTab = dbFilesPage;
                MessageBox.Show(null, "You are not allowed to save file to disk.", LabAssistantCore.ApplicationName);
            }
            if (IsDbFilesActive) {
                searchControl.ResumeSearch();
                UpdateDbFiles();
            }
            else {
                searchControl.SuspendSearch();
                UpdateDiskFiles();
            }
            UpdateFilesText();
        }

        /// <summary>
        /// Rebuilds both disk arrays from the list view selection, index for index, then rewrites
        /// the filename text to match.
        /// </summary>
        private void embeddedFileListView_SelectedResultsChanged(object sender, EventArgs e) {
            selectedResultsInfos = embeddedFileListView.GetSelectedResults();
            selectedDiskFiles = new DiskFile[selectedResultsInfos.Length];
            for(int i = 0; i < selectedDiskFiles.Length; ++i) {
                selectedDiskFiles[i] = new DiskFile(selectedResultsInfos[i].FilePath);
            }
            UpdateFileTextFromDiskFiles();
        }

        /// <summary>
        /// Refreshes the cached results and re-parses the current text against them.
        /// </summary>
        private void embeddedFileListView_AvailableResultsChanged(object sender, EventArgs e) {
            availableResultsInfos = embeddedFileListView.GetAvailableResults();
            UpdateDiskFiles();
        }

        /// <summary>
        /// Refreshes the cached search results, drop-down and parsed selection after a new search.
        /// </summary>
        private void searchControl_AvailableFilesChanged(object sender, EventArgs e) {
            availableDbFiles = searchControl.GetAvailableFiles();
            UpdateDbFiles();
        }

        /// <summary>
        /// Ignored while the Local tab is showing, so the database selection then stays as last
        /// parsed.
        /// </summary>
        private void searchControl_SelectionChanged(object sender, EventArgs e) {
            if (IsDbFilesActive) {
                selectedDbFiles = searchControl.Files;
                UpdateFileTextFromDbFiles();
            }
        }

        /// <summary>
        /// Activating a search result accepts at once, with the same validation as the OK button.
        /// </summary>
        private void searchControl_SelectionActivated(object sender, EventArgs e) {
            Accept();
        }

        /// <summary>
        /// Activating an item in the list view accepts at once, with the same validation as the OK
        /// button.
        /// </summary>
        private void embeddedFileListView_ItemActivate(object sender, EventArgs e) {
            Accept();
        }


    }

    /// <summary>
    /// Adds only its own empty designer container on top of EmbeddedFileDialog; all selection
    /// behaviour is inherited.
    /// </summary>
    public class OpenEmbeddedFileDialog : EmbeddedFileDialog {

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        public OpenEmbeddedFileDialog() {
            InitializeComponent();
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing) {
            // Disposes this class's own container, then lets the base class dispose its controls.
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
        }
    }
}
