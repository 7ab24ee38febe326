#region Using directives

using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing.Design;
using System.IO;
using System.Windows.Forms;
using System.Text;

using GaltaVan.Core;
using GaltaVan.Documents;
using GaltaVan.IO;
using GaltaVan.Util;
using GaltaVan.UI;
using GaltaVan.DataSets;

using GaltaVan.LabAssistant.Core;

#endregion

namespace GaltaVan.LabAssistant.ResultsDb.UI
{
	/// <summary>
	/// The base class for the db open and save dialogs. Main functionality are the combining
	/// a file browsing dialog and a database lookup dialog, plus functionality to save user
	/// settings for the dialog.
	/// </summary>
	public abstract class DbFileDialog : Component
	{
        /// <summary>
        /// The file browser that hosts the template form; it is created by the subclass through
        /// CreateBaseDialog and raises the selection, folder, filter and OK events handled here.
        /// </summary>
        private AdvancedFileDialog baseDialog;
        private DbFileTemplateForm templateForm;
        /// <summary>
        /// Files and File only report a selection when this is OK; before the first ShowDialog it
        /// is the default value, so they return an empty array and the initial file.
        /// </summary>
        DialogResult lastDlgResult;
        AbstractFile initialFile;

        /// <summary>
        /// Set while the code itself writes cbFileName.Text, so that cbFileName_TextChanged neither
        /// pushes the text back into the base dialog nor marks it as typed by the user.
        /// </summary>
        private bool updatingFileName = false;
        /// <summary>
        /// Becomes true on the first user edit of the file name and is never reset here, so every
        /// later loss of focus reruns UpdateFilesText.
        /// </summary>
        private bool fileNameEdited = false;

        private string filter = "";
        /// <summary>
        /// One entry per description/pattern pair of Filter; entry i corresponds to the one-based
        /// FilterIndex i+1.
        /// </summary>
        private FileFilter[] fileFilters = new FileFilter[0];
        private string[] availableExtensions = new string[0];

        private string[] availableDiskFiles = new string[0];
        private DbFile[] availableDbFiles = new DbFile[0];

        private DbFile[] selectedDbFiles = new DbFile[0];

        private string appDataName;
        private bool dbFilesActive = false;
        private bool onlyAllowDbFiles = false;
        private bool allowRecursive = true;
        private bool enableFilter = true;

        /// <summary>
        /// The search settings read from the settings file, kept so they can be written back
        /// unchanged when no results database exists to build new ones.
        /// </summary>
        Value loadedSearchControlData;

        private System.ComponentModel.Container components = null;

		#region Protected methods

        /// <summary>
        /// Checks if a specified file should have an extension added, and then it adds it.
        /// </summary>
        /// <param name="fileName">The file name to check.</param>
        /// <param name="addExtension">If true, the extension are added to the file name.</param>
        /// <returns>The resulting file name with or without extensions added.</returns>
        protected abstract string CheckFileName(string fileName, bool addExtension);

        #endregion

        #region Internal methods

        /// <summary>
        /// Create a base dialog object for further template stuff.
        /// </summary>
        /// <returns>An AdvancedFileDialog used for browsing db and disk files.</returns>
        internal abstract AdvancedFileDialog CreateBaseDialog();

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of DbFileDialog.
        /// </summary>
        /// <param name="container">The container component for this instance</param>
        public DbFileDialog( IContainer container )
        {
            if ( container != null )
                container.Add( this );

            InitializeComponent();

            // The subclass override runs before its own constructor body, so CreateBaseDialog must
            // not depend on subclass fields that the constructor sets up.
            baseDialog = CreateBaseDialog();

            // The template form supplies its own file name box (cbFileName), so the base dialog's
            // edit box is hidden.
            baseDialog.ShowFileEdit = false;

            baseDialog.SelectionChanged += new EventHandler( baseDialog_SelectionChanged );
            baseDialog.FolderChanged += new EventHandler( baseDialog_FolderChanged );
            baseDialog.FilterIndexChanged += new EventHandler( baseDialog_FilterIndexChanged );

            baseDialog.FileOk += new CancelEventHandler( baseDialog_FileOk );
        }

        /// <summary>
        /// Initializes a new instance of DbFileDialog.
        /// </summary>
        public DbFileDialog()
            : this( null )
        {
        }

        #endregion

        #region Static methods

        /// <summary>
        /// Finds the available name matching a specified name, with or without extension.
        /// </summary>
        /// <param name="name">The name of the file which will be checked.</param>
        /// <param name="availableNames">The names to match against.</param>
        /// <returns>The matching available name, or the name itself if none matches.</returns>
        public static string CheckOpenName(string name, string[] availableNames)
		{
            // Two passes: an exact case-insensitive match wins over a match that ignores the
            // extension. For example, with "a.txt" and "A" available, "a" returns "A".
            string bestMatch = null;
            for(int i = 0; i < availableNames.Length; i++)
            {
                if (String.Compare(name, availableNames[i], true) == 0)
                {
                    bestMatch = availableNames[i];
                    break;
                }
            }
            if (bestMatch == null)
            {
                for (int i = 0; i < availableNames.Length; i++)
                {
                    if (String.Compare(name, System.IO.Path.GetFileNameWithoutExtension(availableNames[i]), true) == 0)
                    {
                        bestMatch = availableNames[i];
                        break;
                    }
                }
            }
            if (bestMatch == null)
            {
                // No match leaves the name as typed, so a name not in the list still goes through.
                return name;
            }
            else
            {
                return bestMatch;
            }
		}

        /// <summary>
        /// Adds the extension to a specified file name if it doesn't exist.
        /// </summary>
        /// <param name="name">The name of the file which will be checked.</param>
        /// <param name="hiddenExtension">Indicates that the extension should be checked against hidden extensions</param>
        /// <param name="addExtension">Indicates whether the dialog should add an extension to the file name if it fails the check.</param>
        /// <param name="wantedExtensions">Which extensions (if any) the filename should have. The first extension in the array is used if an extension must be added.</param>
        /// <returns>The file name with the added extension.</returns>
		public static string CheckSaveName(string name,  bool hiddenExtension, bool addExtension, string[] wantedExtensions)
		{
            // Path.GetExtension includes the dot, so wantedExtensions must also be written with a
            // leading dot (".txt") to match. An empty wantedExtensions array throws
            // IndexOutOfRangeException once no extension matches.
            string extension = Path.GetExtension(name);
            for (int i = 0; i < wantedExtensions.Length; i++)
            {
                if (String.Compare(extension, wantedExtensions[i], true) == 0)
                {
                    return name;
                }
            }
            if (hiddenExtension)
            {
                if (addExtension)
                {
                    // With hidden extensions the extension is only appended on request; without
                    // them it is always appended, even when the name already ends in some other
                    // extension.
                    return name + wantedExtensions[0];
                }
                else
                {
                    return name;
                }
            }
            else
            {
                return name + wantedExtensions[0];
            }
		}

        /// <summary>
        /// Changes the extension for a specified file name.
        /// </summary>
        /// <param name="name">The name of the file which will be checked.</param>
        /// <param name="hiddenExtension">Indicates that the extension should be checked against hidden extensions</param>
        /// <param name="wantedExtensions">The new extensions (if any) that the filename should have. The first extension in the array is used if an extension must be added.</param>
        /// <param name="availableExtensions">The current extensions on file.</param>
        /// <returns>The file name with the new extension.</returns>
		public static string ChangeExtension(string name, bool hiddenExtension, string[] wantedExtensions, string[] availableExtensions)
		{
            // The loops below compare the whole name, not this extension, with each entry, so they
            // only match when the name itself equals an extension string.
            string extension = Path.GetExtension(name);
            for (int i = 0; i < wantedExtensions.Length; i++)
            {
                if (String.Compare(name, wantedExtensions[i], true) == 0)
                {
                    return name;
                }
            }
            bool known = false;
            for (int i = 0; i < availableExtensions.Length; i++)
            {
                if (String.Compare(name, availableExtensions[i], true) == 0)
                {
                    known = true;
                    break;
                }
            }
            if (known)
            {
                // For a recognised name the extension is swapped for the first wanted one, for
                // example "x.txt" with {".csv"} becomes "x.csv".
                return Path.ChangeExtension(name, wantedExtensions[0]);
            }
            else if (hiddenExtension)
            {
                return name;
            }
            else
            {
                return name + wantedExtensions[0];
            }
		}

        #endregion

        #region Public properties

        /// <summary>
        /// Gets or sets the name to be used for storing data about this dialog, which can
        /// then be reloaded if the dialog is recreated.
        /// </summary>
        public string AppDataName
        {
            get { return appDataName; }
            set { appDataName = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the dialog box will check that a file exists before returning from the dialog.
        /// </summary>
        /// <remarks>
        /// When this property is set to true, if the FileName created is a file that doesn't exist,
        /// a warning will be displayed to the user.
        /// </remarks>
        [
        Description( "Checks that the file exists before returning from the dialog." ),
        Category( "Behavior" ),
        DefaultValue( false ),
        ]
        public bool CheckFileExists
        {
            get  { return baseDialog.CheckFileExists; }
            set  { baseDialog.CheckFileExists = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether extension(s) should be added if the user neglects to specify one.
        /// </summary>
        /// <value><c>true</c> if extension(s) should be added to filename(s); otherwise, <c>false</c>.</value>
        [
        Description( "Indicates that extension should be added to filenames(s) if it doesn't exist" ),
        Category( "Behavior" ),
        DefaultValue( true ),
        ]
        public bool AddExtension
        {
            get  { return baseDialog.AddExtension; }
            set  { baseDialog.AddExtension = value; }
        }

        public bool AlwaysAddExtension
        {
            get { return baseDialog.AlwaysAddExtension; }
            set { baseDialog.AlwaysAddExtension = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether recursive file deselection/selection/removal is allowed in the search control.
        /// </summary>
        [DefaultValue(true)]
        public bool AllowRecursive
        {
            get { return allowRecursive; }
            set { allowRecursive = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether filter use should be enabled in the search control.
        /// </summary>
        public bool EnableFilter
        {
            get { return enableFilter; }
            set { enableFilter = value; }
        }

        /// <summary>
        /// Gets or sets the index of the currently selected filter entry.
        /// </summary>
        public int FilterIndex
        {
            get  { return baseDialog.FilterIndex; }
            set  { baseDialog.FilterIndex = value; }
        }

        /// <summary>
        /// Indicates whether the db files tab is active.
        /// </summary>
        public bool IsDbFilesActive
        {
            get { return dbFilesActive; }
        }

        /// <summary>
        /// Indicates whether the disk files tab is active.
        /// </summary>
        public bool IsDiskFilesActive
        {
            get { return !dbFilesActive; }
        }

        /// <summary>
        /// Indicates whether the dialog should only allow selection of db files.
        /// </summary>
        public bool OnlyAllowDbFiles
        {
            get { return onlyAllowDbFiles; }
            set
            {
                if (onlyAllowDbFiles != value)
                {
                    // Turning on db-only mode is silently ignored when no results database is
                    // available, because otherwise no tab could be used.
                    if (value && !ResultsDbProvider.HasResultsDb)
                        return;

                    onlyAllowDbFiles = value;
                    // templateForm exists only after ShowDialog has run; before that, the setting
                    // takes effect through LoadDialogSettings and tabControl_SelectedIndexChanged.
                    if (onlyAllowDbFiles && templateForm != null)
                    {
                        templateForm.tabControl.SelectedTab = templateForm.dbFilesPage;
                    }
                }
            }
        }

        #endregion

        #region Protected methods

        /// <summary>
        /// Validates a db file.
        /// </summary>
        /// <param name="file">The db file to validate.</param>
        /// <returns>True if file is OK.</returns>
        protected virtual bool ValidateDbFile( DbFile file )
        {
            // A Guid.Empty FileId marks a db file that was built from typed text and does not
            // exist in the database.
            if (CheckFileExists && file.FileId == Guid.Empty)
            {
                ShowMessage(String.Format("File '{0}' not found.", file.NameWithoutExtension), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Gets the extensions needed for the current filter.
        /// </summary>
        protected string[] WantedExtensions
        {
            get
            {
                // FilterIndex is one-based; 0 or a filter without extensions falls back to
                // DefaultExt.
                int i = baseDialog.FilterIndex;
                if (i > 0)
                {
                    FileFilter filt = fileFilters[i-1];
                    if (filt.extensions.Length > 0)
                    {
                        return filt.extensions;
                    }
                }
                return new string[]{baseDialog.DefaultExt};
            }
        }
        /// <summary>
        /// Gets the extensions found among all filters, or a default one.
        /// </summary>
        protected string[] AvailableExtensions
        {
            get { return availableExtensions; }
        }

        /// <summary>
        /// Gets the available db files.
        /// </summary>
        protected DbFile[] AvailableDbFiles
        {
            get { return availableDbFiles; }
        }

        /// <summary>
        /// Gets the available disk files (for the selected folder and filter).
        /// </summary>
        protected string[] AvailableDiskFiles
        {
            get { return availableDiskFiles; }
        }
        #endregion

        #region Internal methods

        /// <summary>
        /// Initializes the template form.
        /// </summary>
        /// <param name="form">The created template form.</param>
        internal virtual void InitTemplateForm(DbFileTemplateForm form)
        {
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Load settings data for the dialog from the named data file.
        /// </summary>
        /// <param name="filePath">The file to load from, either absolute or relative to the LabAssistant data folder.</param>
        private void LoadDialogSettings(string filePath)
        {
            // Expects the file to contain a DataSet. Width and height are read as a pair, keyed
            // only on dlgWidth, so both must always be saved together.
            DataSet ds = HeadedValue.readHeadedValue(filePath, null).HeadedValue.Value;

            loadedSearchControlData = ds.getValueWeak("searchControlData");

            if (ResultsDbProvider.HasResultsDb && loadedSearchControlData != null)
            {
                // searchControl is only configured when a results database exists, so the loaded
                // search data is applied only then.
                templateForm.searchControl.ParseSearchControlData(loadedSearchControlData, true, true);
            }

            if (ds.exists("dlgWidth"))
            {
                baseDialog.Width = ds.getRawInteger("dlgWidth");
                baseDialog.Height = ds.getRawInteger("dlgHeight");
            }

            if (!onlyAllowDbFiles)
            {
                // A file without an activePage value is handled however getRawInteger handles a
                // missing key; any number outside the enum is left out of the switch, and the tab
                // stays unchanged.
                DbFileDialogPage activePage = (DbFileDialogPage)ds.getRawInteger("activePage");
                if (!ResultsDbProvider.HasResultsDb)
                    activePage = DbFileDialogPage.File;

                switch (activePage)
                {
                    case DbFileDialogPage.File:
                        templateForm.tabControl.SelectedTab = templateForm.diskFilesPage;
                        if (ds.exists("initialDirectory"))
                        {
                            baseDialog.InitialDir = ds.getString("initialDirectory");
                        }
                        break;
                    case DbFileDialogPage.Db:
                        templateForm.tabControl.SelectedTab = templateForm.dbFilesPage;
                        break;
                }
            }
            else
            {
                templateForm.tabControl.SelectedTab = templateForm.dbFilesPage;
            }
        }

        /// <summary>
        /// Save settings data for the dialog in a settings file.
        /// </summary>
        private void SaveDialogSettings()
        {
            // Without an AppDataName there is no file to save to, so settings are not kept.
            if (null==this.appDataName || 0==this.appDataName.Length)
                return;

            String folder = FileUtilities.ValidateFolderPath(LabAssistantSettings.ApplicationDataFolder, true);
            if (folder != null)
            {
                folder = Path.Combine(folder, this.appDataName);
                folder += ".lads";
                folder = FileUtilities.ValidateFilePath(folder, true);

                if (null==folder)
                    return;

                DataSet settings = new DataSet();

                if (ResultsDbProvider.HasResultsDb)
                {
                    // The folder is stored only for the disk tab. Loading a file saved on the db
                    // tab therefore keeps the base dialog's default folder.
                    settings.addValue(templateForm.searchControl.CreateSearchControlData(), "searchControlData");
                }
                else
                {
                    // Store the loaded value back if we can't instantiate a new one
                    if (loadedSearchControlData != null)
                    {
                        settings.addValue(loadedSearchControlData, "searchControlData");
                    }
                }
                if (templateForm.IsDbFilesActive)
                {
                    settings.setInteger("activePage", (int)DbFileDialogPage.Db);
                }
                else
                {
                    settings.setInteger("activePage", (int)DbFileDialogPage.File);
                    settings.setString("initialDirectory", baseDialog.SelectedFolderPath);
                }

                settings.setInteger("dlgWidth", baseDialog.Width);
                settings.setInteger("dlgHeight", baseDialog.Height);

                try
                {
                    HeadedValue.writeHeadedValue(folder, new HeadedValue(settings), null, false);
                }
                catch(IOException e)
                {
                    // A failed write is reported but does not cancel the dialog result.
                    Unexpected.exception(e);
                }
            }
        }

        private void LoadDialogSettings()
        {
            if (appDataName!=null && appDataName.Length>0)
            {
                // The user data folder takes priority. The internal application data folder
                // supplies default settings when the user has none yet.
                String folder = Path.Combine(LabAssistantSettings.ApplicationDataFolder, appDataName);
                folder += ".lads";

                if (System.IO.File.Exists(folder))
                {
                    LoadDialogSettings(folder);
                }
                else
                {
                    // File not found
                    folder = Path.Combine(LabAssistantSettings.InternalApplicationDataFolder, appDataName);
                    folder += ".lads";
                    if (System.IO.File.Exists(folder))
                    {
                        LoadDialogSettings(folder);
                    }
                }
            }
        }

        /// <summary>
        /// Shows the dialog.
        /// </summary>
        /// <param name="owner">The owner.</param>
        /// <returns></returns>
        public DialogResult ShowDialog(IWin32Window owner)
        {
            templateForm = new DbFileTemplateForm();
            // Subclass setup (for example turning off filtering in the save dialog) runs before
            // this class copies its own search settings.
            InitTemplateForm(templateForm);

            if (ResultsDbProvider.HasResultsDb)
            {
                templateForm.searchControl.AllowRecursive = this.allowRecursive;
                templateForm.searchControl.EnableFilter = this.enableFilter;
                templateForm.searchControl.AppDataName = this.appDataName;
            }

            // Will set path, width, height etc...
            LoadDialogSettings();

            if (fileFilters.Length > 0)
            {
                // Assumes FilterIndex is at least 1 whenever filters exist; index 0 would read
                // fileFilters[-1] and throw.
                templateForm.searchControl.FileFilters = fileFilters[baseDialog.FilterIndex - 1].filters;
            }

            if (!templateForm.IsDbFilesActive)
            {
                // Searching the database is suspended while the disk tab is shown and resumed in
                // tabControl_SelectedIndexChanged.
                templateForm.searchControl.SuspendSearch();
            }

            templateForm.searchControl.AvailableFilesChanged += new EventHandler( searchControl_AvailableFileChanged );
            templateForm.searchControl.SelectionChanged += new EventHandler( searchControl_SelectionChanged );
            templateForm.searchControl.SelectionActivated += new EventHandler( searchControl_SelectionActivated );

            // Must be set before initializing other things
            templateForm.searchControl.HiddenExtension = HiddenExtension;
            templateForm.tabControl.SelectedIndexChanged += new EventHandler( tabControl_SelectedIndexChanged );

            templateForm.cbFileName.TextChanged += new EventHandler( cbFileName_TextChanged );
            templateForm.cbFileName.LostFocus += new EventHandler( cbFileName_Leave );
            // A DbFile initial file overrides the tab loaded from settings.
            if (initialFile is DbFile)
            {
                templateForm.tabControl.SelectedTab = templateForm.dbFilesPage;
                templateForm.searchControl.File = (DbFile)initialFile;
            }

            // The page shown first (from the settings) is the active one, as a switch to it makes it.
            dbFilesActive = templateForm.IsDbFilesActive;
            if (dbFilesActive)
                baseDialog.FileName = "";
            baseDialog.SetTemplateForm(templateForm);

            lastDlgResult = baseDialog.ShowDialog(owner);

            if (lastDlgResult == DialogResult.OK)
            {
                // Settings are saved only when the dialog is confirmed; on cancel, size, tab and
                // folder changes are lost.
                SaveDialogSettings();
            }

            return lastDlgResult;
        }

        #endregion

        #region Public properties and methods

        /// <summary>
        /// Gets or sets the current file name filter string, which determines the choices that appear in the "Save as file type" or "Files of type" box in the dialog box.
        /// </summary>
        /// <value>A string containing the file filter format, which is a series of file type description pairs separated by the pipe (|) character.</value>
        [
        Description( "The filter used in the dialog. In the form \"Text files|*.txt|All files|*.*\"" ),
        Category( "Data" ),
        DefaultValue( "" ),
        ]
        public string Filter
        {
            get  { return baseDialog.Filter; }
            set
            {
                baseDialog.Filter = value;
                filter = value;
                // Setting a malformed filter string throws ArgumentException from UpdateFilters,
                // after the base dialog has already received it.
                UpdateFilters();
            }
        }

        /// <summary>
        /// Gets the selected files.
        /// </summary>
        /// <value></value>
        public AbstractFile[] Files
        {
            get
            {
                if (lastDlgResult == DialogResult.OK)
                {
                    // The active tab at closing decides the source: disk paths from the base
                    // dialog, or the db files kept by the search and text handlers.
                    if (templateForm.IsDiskFilesActive)
                    {
                        string[] filePaths = baseDialog.FileNames;
                        DiskFile[] files = new DiskFile[filePaths.Length];
                        for (int i = 0; i < filePaths.Length; i++)
                        {
                            files[i] = new DiskFile(filePaths[i]);
                        }
                        return files;
                    }
                    else
                    {
                        return selectedDbFiles;
                    }
                }
                else
                {
                    return new AbstractFile[0];
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the file extensions should be hidden.
        /// </summary>
        /// <value><c>true</c> if hidden extension; otherwise, <c>false</c>.</value>
        public bool HiddenExtension
        {
            // Always true, so every branch that shows names without extensions is the one that
            // runs.
            get  { return true; }
        }

        private string[] GetTextFiles()
        {
            return new string[]{templateForm.cbFileName.Text};
        }

        /// <summary>
        /// Gets the name of file selected.
        /// </summary>
        public AbstractFile File
        {
            get
            {
                if (lastDlgResult == DialogResult.OK)
                {
                    AbstractFile[] files = Files;
                    // A multiple selection yields null, not the first file.
                    if (files.Length == 1)
                    {
                        return files[0];
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    return initialFile;
                }
            }
            set
            {
                initialFile = value;

                // Also picks the tab shown for the next ShowDialog: a DiskFile preselects its path
                // on the disk tab, a DbFile the db tab. Other types are remembered but change
                // neither.
                if (initialFile is DiskFile)
                {
                    baseDialog.FileName = ((DiskFile)initialFile).FilePath;
                    dbFilesActive = false;
                }
                else if (initialFile is DbFile)
                {
                    dbFilesActive = true;
                }
            }
        }

        #endregion

        #region Dispose management

        protected override void Dispose(bool disposing )
        {
            if (disposing)
            {
                if(components != null)
                {
                    components.Dispose();
                }

                if (baseDialog != null)
                {
                    baseDialog.Dispose();
                    baseDialog = null;
                }
            }
            base.Dispose(disposing);
        }

        #endregion

        #region Designer methods

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            components = new System.ComponentModel.Container();
        }

        #endregion

        #region Event handling

        private void baseDialog_SelectionChanged(object sender, EventArgs e)
        {
            try
            {
                if (templateForm.IsDiskFilesActive)
                {
                    string path = baseDialog.SelectedFilePath;
                    if (path.Length > 0)
                    {
                        string dir = baseDialog.SelectedFolderPath;
                        int dirLength = dir.Length;
                        // Turns a full path into a name relative to the current folder; the
                        // separator check keeps "C:\ab" from being treated as under "C:\a".
                        if (path.StartsWith(dir) && path.Length > dirLength)
                        {
                            if (path[dirLength] == System.IO.Path.DirectorySeparatorChar ||
                                path[dirLength] == System.IO.Path.AltDirectorySeparatorChar)
                            {
                                path = path.Substring(dir.Length+1);
                            }
                        }
                        updatingFileName = true;

                        if (HiddenExtension)
                        {
                            path = System.IO.Path.GetFileNameWithoutExtension(path);
                        }

                        templateForm.cbFileName.Text = path;
                        updatingFileName = false;
                    }
                }
            }
            catch (ArgumentException)
            {
                // Ignore...
            }
        }

        /// <summary>
        /// Event handler for when the available files changed in the db search control.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void searchControl_AvailableFileChanged(object sender, EventArgs e)
        {
            availableDbFiles = templateForm.searchControl.GetAvailableFiles();
            UpdateDbFiles();
        }

        private void UpdateFilters()
        {
            string[] filters = filter.Length == 0 ? new string[0] : filter.Split('|');
            // An odd count means a description without a pattern. An empty filter gives no
            // filters.
            if ((filters.Length & 1) != 0)
            {
                throw new ArgumentException("Illegal filter format");
            }
            fileFilters = new FileFilter[filters.Length/2];
            ArrayList extensions = new ArrayList();
            for(int i = 0; i < filters.Length/2; i++)
            {
                string name = filters[i*2];
                string[] currentExtensions = filters[i*2 + 1].Split(';');
                fileFilters[i] = new FileFilter(name, currentExtensions);
                extensions.AddRange(fileFilters[i].extensions);
            }
            availableExtensions = (string[])extensions.ToArray(typeof(string));
        }
        /// <summary>
        /// Event handler for changed filter index.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void baseDialog_FilterIndexChanged(object sender, EventArgs e)
        {
            // Index -1 (FilterIndex 0) means there is no filter, and the search control is
            // cleared.
            int idx = baseDialog.FilterIndex - 1;
            if (idx >= 0)
            {
                string[] filters = fileFilters[idx].filters;
                templateForm.searchControl.FileFilters = filters;
            }
            else
            {
                templateForm.searchControl.FileFilters = new string[]{};
            }
            string[] files = GetTextFiles();
            StringBuilder fileList = new StringBuilder();
            for (int i = 0; i < files.Length; i++)
            {
                files[i] = ChangeExtension(files[i], HiddenExtension, WantedExtensions, AvailableExtensions);
                // On the db tab the list stays empty, so changing the filter clears the name box.
                if (templateForm != null && templateForm.IsDiskFilesActive)
                {
                    if (i > 0)
                    {
						fileList.Append("; ");
                    }
                    fileList.Append(files[i]);
                }
            }
            templateForm.cbFileName.Text = fileList.ToString();
        }

        /// <summary>
        /// Event handler for changes to the multi page format.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void tabControl_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Mixing db- and diskfiles isn't allowed
            if (templateForm.IsDiskFilesActive && onlyAllowDbFiles)
            {
                templateForm.tabControl.SelectedTab = templateForm.dbFilesPage;
                MessageBox.Show("You are not allowed to save file to disk.", LabAssistantCore.ApplicationName);
            }

            if (templateForm.IsDbFilesActive)
            {
                // Only a real switch resumes the search and refreshes the list, so reselecting the
                // db tab does not reload it.
                // The disk file name of the base dialog is not the one saved to or opened here.
                baseDialog.FileName = "";
                if (!dbFilesActive)
                {
                    dbFilesActive = true;
                    templateForm.searchControl.ResumeSearch();
                    UpdateDbFiles();
                }
            }
            else
            {
                dbFilesActive = false;
                templateForm.searchControl.SuspendSearch();
                UpdateDiskFiles();
            }
            UpdateFilesText();
        }

        /// <summary>
        /// Event handler for folder changes in the filedialog.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void baseDialog_FolderChanged(object sender, EventArgs e)
        {
            UpdateDiskFiles();
        }

        private DbFile FindDbFile(string fileName)
        {
            for (int i = 0; i < availableDbFiles.Length; i++)
            {
                // Compares the name, with or without extension, case-sensitively; typed names
                // that differ only in case are not found.
                if( availableDbFiles[i].Name == fileName || availableDbFiles[i].NameWithoutExtension == fileName)
                {
                    return availableDbFiles[i];
                }
            }
            return null;
        }

        private void UpdateDbSelectionFromText(string text, string path)
        {
            if (text.Length == 0)
            {
                selectedDbFiles = new DbFile[] {};
                return;
            }
            DbFile file = FindDbFile(text);
            if (file != null)
            {
                selectedDbFiles = new DbFile[] { file };
                return;
            }
            // With CheckFileExists off, unknown names become new db files with Guid.Empty ids;
            // with it on, the selection is empty and FileOk cancels.
            if (!CheckFileExists)
            {
                selectedDbFiles = new DbFile[] { new DbFile(CheckDbFileName(text), path, Guid.Empty) };
            }
            else
            {
                selectedDbFiles = new DbFile[] { };
            }
            if (selectedDbFiles.Length == 1)
            {
                templateForm.searchControl.File = selectedDbFiles[0];
            }
        }

        private string CheckDbFileName(string fileName)
        {
            // An extension is added only when the name has none; the block below also forces one
            // for AlwaysAddExtension when existence is not checked.
            bool wantExtension = (AddExtension || AlwaysAddExtension) && !Path.HasExtension(fileName);
            if (!wantExtension && (AlwaysAddExtension && !CheckFileExists))
            {
                // Special handling for .rslt files
                bool resultFile = false;
                resultFile = fileName.EndsWith(".rslt");
                if (!resultFile)
                {
                    wantExtension = true;
                    if (Path.HasExtension(fileName))
                    {
                        // With a trailing dot, ChangeExtension appends ".rslt" instead of
                        // replacing the present extension, for example "a.txt" becomes
                        // "a.txt.rslt".
                        fileName += ".";
                    }
                }
            }

            if (wantExtension)
            {
                if (!CheckFileExists)
                {
                    fileName = Path.ChangeExtension(fileName, ".rslt");
                }
                else
                {
                    Path.ChangeExtension(fileName, ".rslt");
                }
            }
            return fileName;
        }
        /// <summary>
        /// Event handler for file name changes.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cbFileName_TextChanged(object sender, EventArgs e)
        {
            if (templateForm.IsDiskFilesActive && !updatingFileName)
            {
                baseDialog.FileName = templateForm.cbFileName.Text;
            }
            if (!updatingFileName)
            {
                fileNameEdited = true;
            }
        }

        private void UpdateFileTextFromDbFiles()
        {
            StringBuilder sb = new StringBuilder(256);
            for (int i = 0; i < selectedDbFiles.Length; i++)
            {
                // Several names are each quoted and separated by a space, for example "a" "b"; a
                // single name is written without quotes.
                if (i > 0)
                    sb.Append(" \"");
                else if (selectedDbFiles.Length > 1)
                    sb.Append("\"");
                sb.Append(HiddenExtension ? 
                    selectedDbFiles[i].NameWithoutExtension :
                    selectedDbFiles[i].Name);
                if (selectedDbFiles.Length > 1)
                    sb.Append("\"");
            }
            updatingFileName = true;
            templateForm.cbFileName.Text = sb.ToString();
            updatingFileName = false;
        }

        /// <summary>
        /// Event handler called when the current selection changed in the search control.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void searchControl_SelectionChanged(object sender, EventArgs e)
        {
            if (templateForm.IsDbFilesActive)
            {
                selectedDbFiles = templateForm.searchControl.Files;
                UpdateFileTextFromDbFiles();
            }
        }

        /// <summary>
        /// Displays a specified message box.
        /// </summary>
        /// <param name="msg">The message to be displayed.</param>
        /// <param name="buttons">The buttons to be shown in the message box.</param>
        /// <param name="icon">The icon to be shown in the message box.</param>
        /// <returns>The dialog result from the message box.</returns>
        protected DialogResult ShowMessage( string msg, MessageBoxButtons buttons, MessageBoxIcon icon )
        {
            return MessageBox.Show( null, msg, baseDialog.Title, buttons, icon );
        }

        private void baseDialog_FileOk( object sender, CancelEventArgs e )
        {
            // A name typed into the file name box is taken here too: the box may not have lost the
            // focus (Mono without a window manager gives no focus events).
            if (fileNameEdited)
                UpdateFilesText();
            if (templateForm.IsDbFilesActive)
            {
                if (selectedDbFiles.Length == 0)
                {
                    // Cancelling FileOk keeps the dialog open and returns nothing when no db file
                    // is selected or one fails validation.
                    e.Cancel = true;
                    return;
                }
                for (int i = 0; i < selectedDbFiles.Length; i++)
                {
                    if (!ValidateDbFile(selectedDbFiles[i]))
                    {
                        e.Cancel = true;
                        return;
                    }
                }
            }
            else if (baseDialog.FileNames.Length == 0)
            {
                e.Cancel = true;
                return;
            }
        }

        private void cbFileName_Leave(object sender, EventArgs e)
        {
            if (fileNameEdited)
            {
                UpdateFilesText();
            }
        }

        private void searchControl_SelectionActivated(object sender, EventArgs e)
        {
            // A double-click style activation closes the dialog without going through FileOk, so
            // db files are not validated along this path.
            baseDialog.DialogResult = DialogResult.OK;
        }

        private void UpdateDiskFiles()
        {
            System.Diagnostics.Debug.Assert(templateForm.IsDiskFilesActive);

            string dir = baseDialog.SelectedFolderPath;

            // Cleared before BeginUpdate, and EndUpdate always runs because the expected
            // exceptions are caught.
            templateForm.cbFileName.Properties.Items.Clear();

            templateForm.cbFileName.Properties.BeginUpdate();

            try
            {
                string[] filters;
                int idx = baseDialog.FilterIndex - 1;
                if (idx >= 0)
                {
                    filters = fileFilters[baseDialog.FilterIndex - 1].filters;
                }
                else
                {
                    // FilterIndex 0 lists every file in the folder.
                    filters = new string[] { "*" };
                }

                ArrayList list = new ArrayList();
                for (int i = 0; i < filters.Length; i++)
                {
                    string[] matches = System.IO.Directory.GetFiles(dir, filters[i]);
                    list.AddRange(matches);
                }
                availableDiskFiles = (string[])list.ToArray(typeof(string));

                for (int i = 0; i < availableDiskFiles.Length; i++)
                {
                    string fileName = HiddenExtension ? 
                        Path.GetFileNameWithoutExtension(availableDiskFiles[i]) :
                        availableDiskFiles[i];
                    templateForm.cbFileName.Properties.Items.Add(fileName);
                }
            }
            catch (IOException)
            {
                //ignore
            }
            catch (ArgumentException)
            {
                // Illegal path characters
            }
            catch (UnauthorizedAccessException)
            {
                // Access denied
            }
            templateForm.cbFileName.Properties.EndUpdate();
        }

        private void UpdateDbFiles()
        {
            availableDbFiles = templateForm.searchControl.GetAvailableFiles();

            templateForm.cbFileName.Properties.Items.Clear();
            templateForm.cbFileName.Properties.Items.AddRange(availableDbFiles);
        }

        private void UpdateFilesText()
        {
            string filePath = null;
            // Lowercased with a trailing backslash so the prefix test below does a
            // case-insensitive match that ends at a separator.
            string dbDir = baseDialog.SelectedFolderPath.ToLower() + @"\";
            string[] files = GetTextFiles();
            StringBuilder fileList = new StringBuilder();

            for (int i = 0; i < files.Length; i++)
            {
                string file = files[i];

                if (IsDbFilesActive)
                {
                    // Finds the last backslash or forward slash.
                    int slashPos = file.LastIndexOfAny(new char[] { '\\', '/' });
                    if (slashPos >= 0)
                    {
                        if (filePath == null)
                        {
                            filePath = file.Substring(0, slashPos);
                        }
                        slashPos += 1;
                        file = file.Substring(slashPos);
                    }
                }
                else
                {
                    // Make relative to folder
                    if (file.ToLower().Replace('/', '\\').StartsWith(dbDir))
                    {
                        file = file.Substring(dbDir.Length);
                    }
                }

                // Passes the original files[i], so the relative forms computed above are not used
                // for the name.
                file = CheckFileName(files[i], files.Length > 1);
                if (HiddenExtension)
                {
                    file = FileUtilities.stripExtension(file);
                }

                if (files.Length > 1)
                {
                    if (i > 0)
                    {
                        fileList.Append(" ");
                    }

                    fileList.Append("\"");
                    fileList.Append(file);
                    fileList.Append("\"");
                }
                else
                {
                    fileList.Append(file);
                }
            }
            if (filePath!=null)
            {
                if (IsDbFilesActive)
                {
                    templateForm.searchControl.SelectedProjectPath = filePath;
                }
                else
                {
                    baseDialog.InitialDir = filePath;
                }
            }

            // Guarded so that the writes below do not come back through cbFileName_TextChanged.
            updatingFileName = true;
            templateForm.cbFileName.Text = fileList.ToString();
            if (IsDbFilesActive)
            {
                UpdateDbSelectionFromText(templateForm.cbFileName.Text, templateForm.searchControl.SelectedProjectPath);
            }
            else
            {
                baseDialog.FileName = templateForm.cbFileName.Text;
            }
            updatingFileName = false;
        }

        private enum DbFileDialogPage
        {
            /// <summary>
            /// Stored as integers in the settings file, so the values must not change.
            /// </summary>
            File = 0,
            Db = 1,
        }
        #endregion
    }
}
