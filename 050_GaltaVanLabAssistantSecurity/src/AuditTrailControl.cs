/*
 * Shows a paged, filterable view of audit trail entries in a grid, and prints or exports the
 * current search. The filter controls and the SetObjects and SetRelatedObjects calls all edit one
 * shared filter, currFilter. Each edit starts a new search, which a BackgroundSearch runs on a
 * pool thread with a clone of that filter and then posts back to the control's thread through
 * BeginInvoke. SearchFinished fills the grid and updates the nNewer and nOlder counters, which
 * drive the paging links and the status text. An AuditEntryListener pushes entries added later
 * into the newest page. Searches start only once the window handle exists; before that, filter
 * edits are stored and OnHandleCreated runs the first search.
 */
namespace GaltaVan.LabAssistant.Security
{
    using System;
    using System.Drawing;
    using System.Collections;
    using System.ComponentModel;
    using System.Windows.Forms;
    using System.Diagnostics;
    using System.IO;
    using System.Security.Principal;
    using System.Collections.Generic;
    using System.Text;
    using System.Threading;
    using System.Drawing.Printing;
    using System.Collections.ObjectModel;
    using System.ServiceProcess;

    using DevExpress.XtraGrid.Columns;
	using DevExpress.XtraGrid.Views.Grid;
    using DevExpress.XtraGrid.Views.Base;
	using DevExpress.XtraEditors;
	using DevExpress.XtraEditors.Repository;
	using DevExpress.XtraGrid;


    using GaltaVan.Util;
    using GaltaVan.UI;
    using GaltaVan.Diagnostics;

    using GaltaVan.Remoting;

    using GaltaVan.LabAssistant.Rights;
    using GaltaVan.LabAssistant.UI;
    using GaltaVan.LabAssistant.Core;
    using GaltaVan.LabAssistant.Security;
    using GaltaVan.LabAssistant.ResultsDb;
    using GaltaVan.LabAssistant.Util;

	/// <summary>
	/// Besides its own UI, the control answers the print and save toolbar commands through
	/// updateCommand and processCommand, and its grid rows ask it for object names through
	/// GetObjectName.
	/// </summary>
	public class AuditTrailControl : 
        System.Windows.Forms.UserControl,
        GaltaVan.UI.IUICommandListener, GaltaVan.UI.IDisplayStateListener,
        ISecurityDataProvider
	{
        /// <summary>
        /// Kind of search a BackgroundSearch runs. New replaces the view starting from one end of
        /// the trail. Newer and Older fetch the page next to the one shown. SearchFinished updates
        /// the paging counters differently for each kind.
        /// </summary>
        private enum SearchType
        {
            New,
            Newer,
            Older
        }

        /// <summary>
        /// Indices into comboTime's items, in the order InitializeComponent adds them.
        /// comboTime_SelectedIndexChanged switches on these values, and SelectedTimeFilter casts
        /// the same index to TimeFilter.
        /// </summary>
        internal const int TimeIndexAnyTime = 0;
        internal const int TimeIndexLastMonth = 1;
        internal const int TimeIndexLastWeek = 2;
        internal const int TimeIndexLastDay = 3;
        internal const int TimeIndexCustom = 4;

        #region Static members

        /// <summary>
        /// Shared by the control and its nested search class, which logs from pool threads.
        /// </summary>
        static internal readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(AuditTrailControl));

        #endregion

        #region Constructor

        /// <summary>
        /// Runs once for the type and registers the "auditToolBar" command set with print and save;
        /// ShowToolbar later looks the set up by that name.
        /// </summary>
        static AuditTrailControl()
        {
            GaltaVan.UI.StaticCommandSet auditToolBarCmdSet =
                new GaltaVan.UI.StaticCommandSet("auditToolBar");
            auditToolBarCmdSet.add(new CommandData[]{
                                                       GaltaVan.UI.UICommandManager.getCommandData("print"),
                                                       GaltaVan.UI.UICommandManager.getCommandData("save"),
                                                   });

        }

        public AuditTrailControl()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();

            // Seeds the filter from the designer's initial combo and checkbox values, so the first
            // search matches what the controls show before the user touches them.
            this.currFilter.MinimumLevel = (AuditLevel)(int)auditLevelCombo.EditValue;
            this.currFilter.OnlyNormalContext = this.cbHideEntries.Checked;
            // Selecting "Last week" fires comboTime_SelectedIndexChanged, which sets the filter's
            // time range. No search starts yet because the handle does not exist.
            this.comboTime.SelectedIndex = 2;
        }

        #endregion


        #region UserInterfaceSupport

        public void OnShow()
        {
            // Registers this control with the command manager so that its updateCommand and
            // processCommand can act on print and save. OnHide undoes this, so the two calls
            // should stay paired.
            GaltaVan.UI.UICommandManager.AddDocCommandListener(this, this);
        }

        public void OnHide()
        {
            GaltaVan.UI.UICommandManager.RemoveDocCommandListener(this, this);
        }

        #endregion 

        #region AuditTrail

        /// <summary>
        /// Gets or sets the <see cref="AuditTrail"/> the data is retrieved for.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public AuditTrail AuditTrail
        {
            get
            {
                return this.auditTrail;
            }
            set
            {
                // Assigning the same trail again does nothing, which avoids a needless re-search.
                if (this.auditTrail != value)
                {
                    // Detaches from the old trail before switching, so category changes on the old
                    // trail no longer reach this control.
                    if (this.auditTrail != null)
                        this.auditTrail.AuditCategoriesChanged.Remove(new EventHandler(auditTrail_AuditCategoriesChanged));

                    dbgLogger.Info("Assigning new AuditTrail");

                    this.auditTrail = value;

                    if (this.auditTrail != null)
                    {
                        this.auditTrail.AuditCategoriesChanged.AddMainThread(new EventHandler(auditTrail_AuditCategoriesChanged));
                        // The cached category list fills the categories combo and is refreshed by
                        // auditTrail_AuditCategoriesChanged.
                        this.currentCategories = this.auditTrail.GetAuditCategories();
                        dbgLogger.Info("Audit categories retrieved");
                    }

                    this.UpdateAuditCategoriesCombo();

                    // Before the handle exists, OnHandleCreated starts the search instead, because
                    // BeginNewSearch throws without a handle.
                    if (this.IsHandleCreated)
                        this.BeginNewSearch();
                }
            }
        }

        internal AuditEntryFilter CurrentFilter
        {
            get
            {
                // Returns a clone so printers and exporters get a snapshot that later filter edits
                // cannot change.
                return this.currFilter.Clone();
            }
        }

        #endregion

        #region UserManager

        /// <summary>
        /// Gets or sets the <see cref="IUserManager"/> instance that should be used
        /// for retrieval of entity and object information.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public IUserManager UserManager
        {
            get
            {
                return this.userManager;
            }
            set
            {
                // Only stores the manager. The filter is not rebuilt here, so the system-object
                // check in UpdateFilterObjects sees the new manager only on the next filter
                // update.
                if (this.userManager != value)
                {
                    this.userManager = value;
                }
            }
        }

        #endregion

        /// <summary>
        /// Labels and enables the print and save commands and returns true for them. Any other
        /// command returns false and is left untouched.
        /// </summary>
        public bool updateCommand(GaltaVan.UI.UICommand cmd,
            GaltaVan.UI.CommandUpdater cu)
        {
            if (cmd == UICommand.PRINT)
            {
                cu.Text = "Print audit trail...";
                cu.ToolTipText = "Print current audit trail search result...";
                cu.Enabled = true;

                return true;
            }
            else if (cmd == UICommand.SAVE)
            {
                cu.Text = "Export audit trail...";
                cu.ToolTipText = "Export current audit trail search result...";
                cu.Enabled = true;

                return true;
            }

            return false;
        }

        public bool processCommand(GaltaVan.UI.UICommand cmd,
            GaltaVan.UI.CommandState cmdState)
        {
            // The printer is built from a settings snapshot before the dialog opens. The dialog
            // then edits the printer class's shared static PrinterSettings object in place, and
            // Print runs only if the user confirms.
            if(cmd == UICommand.PRINT)
            {
                AuditTrailPrinter printer = new AuditTrailPrinter(this.CreateAuditSettings(), this );

                PrinterSettings printerSettings = AuditTrailPrinter.PrinterSettings;

                PrintDialog printDialog = new PrintDialog();
                printDialog.PrinterSettings = printerSettings;
                if( printDialog.ShowDialog() == DialogResult.OK)
                {
                    printer.Print();
                }

                return true; 
            }
            else if( cmd == UICommand.SAVE)
            {
                using(SaveFileDialog saveFile = new SaveFileDialog())
                {
                    
                    // FilterIndex is 1-based and matches the switch below: 1 is text, 2 is CSV, 3
                    // is CSV using the current culture's list separator with quoted separators and
                    // quotes spelled out, and 4 is XML.
                    string fileFilter = "Text Files|*.txt|Comma Separated Values Files|*.csv|Comma Separated Values Files, Compatible|*.csv|XML Files|*.xml";
                    saveFile.Filter = fileFilter;
                    saveFile.FilterIndex = 1;
                    saveFile.AddExtension = true;
                    // Starts in the folder of the last successful export; an empty string is the
                    // default when none was saved.
                    saveFile.InitialDirectory = LabAssistantSettings.GetUserSetting("LastExportAuditFolder", "");

                    if (saveFile.ShowDialog(this) == DialogResult.OK)
                    {
                        string fileName = saveFile.FileName;
                        try
                        {
                            AuditTrailExporter exporter = null;
                            // Each exporter receives its own snapshot of the current search from
                            // CreateAuditSettings.
                            switch (saveFile.FilterIndex)
                            {
                                case 1:
                                    exporter = new AuditTrailTXTExporter(this.CreateAuditSettings(), this);
                                    break;
                                case 2:
                                case 3:
                                    AuditTrailCSVExporter csvExporter = new AuditTrailCSVExporter(this.CreateAuditSettings(), this);
                                    exporter = csvExporter;

                                    if (saveFile.FilterIndex == 3)
                                    {
                                        csvExporter.SpellOutQuotedSeparators = true;
                                        csvExporter.SpellOutQuotedQuotes = true;
                                        csvExporter.Separator = CSVSeparator.CurrentCultureInfoListSeparator;
                                    }

                                    break;
                                case 4:
                                    exporter = new AuditTrailXMLExporter(this.CreateAuditSettings(), this);
                                    break;
                            }
                            
                            // Reached only for a FilterIndex outside 1 to 4; the user is told that
                            // nothing was written.
                            if(exporter == null)
                            {
                                MessageBox.Show(this, string.Format("No file format selected when exporting {0}", fileName), 
                                    LabAssistantCore.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                            }
                            else
                            {
                                // BeginWrite returns the running export operation, and the
                                // progress form stays open modally over this control while that
                                // operation runs.
                                IAuditExportOperation exportOp = exporter.BeginWrite(fileName);

                                using(AuditExportProgressForm exportProgressForm = new AuditExportProgressForm(exportOp))
                                {
                                    exportProgressForm.ShowDialog(this);
                                }

                                // The folder is remembered only after the export returns without
                                // an exception.
                                LabAssistantSettings.SetUserSetting("LastExportAuditFolder", Path.GetDirectoryName(fileName));
                            }
                        }
                        catch(Exception ex)
                        {
                            // A failure while creating or running the exporter is shown with the
                            // file name, and the last-folder setting is then left unchanged.
                            MessageBox.Show(this, string.Format("Failed to save {0}: {1}", fileName, ex.Message), 
                                LabAssistantCore.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }

                    }

                }
                
                // The command counts as handled even when the user cancels the file dialog.
                return true; 
            }


            return false;
        }

        private AuditTrailSettings CreateAuditSettings()
        {
            // Bundles everything needed to repeat the current search. The ReadOnlyCollection wraps
            // the current selectedObjects array; SetObjects replaces that array rather than
            // editing it, so the wrapped array keeps its contents.
            return new AuditTrailSettings(this.AuditTrail, this.CurrentFilter, this.SelectedTimeFilter,
                new ReadOnlyCollection<SpecifiedObject>(this.selectedObjects), this.IncludeChildren, this.IsRoot,
                this.AllowRelatedEntries, this.ShowRelatedEntries);
        }

        #region Context handling

        /// <summary>
        /// Gets or sets a bool value indicating whether the toolbar should be visible
        /// </summary>
        [DefaultValue(true)]
        public bool ShowToolbar
        {
            get { return isToolbarShown; }
            set
            {
                // Only setting the flag to true adds the command bar; setting it back to false
                // changes the flag but removes no bar.
                if (isToolbarShown != value)
                {
                    isToolbarShown = value;

                    if (isToolbarShown)
                        GaltaVan.UI.UICommandManager.AddControlBar(this, GaltaVan.UI.UICommandManager.getCommandSet("auditToolBar"));
                }
            }
        }


        private void SetObjects(SpecifiedObject[] selectedObjects, Guid[] selectedChildObjectIds, bool isRoot)
        {
            // Clones the caller's arrays so the caller's later changes cannot reach the filter.
            // selectedObjects must not be null, because Clone is called on it directly.
            this.selectedObjects = (SpecifiedObject[])selectedObjects.Clone();
            if (selectedChildObjectIds != null)
                this.selectedChildObjectIds = (Guid[])selectedChildObjectIds.Clone();
            else
                this.selectedChildObjectIds = new Guid[] { };
            this.isRoot = isRoot;

            // Rebuilds the object part of the filter, which also starts a new search once the
            // handle exists.
            this.UpdateFilterObjects();
        }

        public void SetObjects(SpecifiedObject selectedObject, Guid[] selectedChildObjectIds, bool isRoot)
        {
            // Wraps one object in an array. With isRoot true and children included, the search is
            // not restricted by object id at all.
            this.SetObjects(new SpecifiedObject[] { selectedObject }, selectedChildObjectIds, isRoot);
        }

        public void SetObjects(SpecifiedObject[] selectedObjects,
            Guid[] selectedChildObjectIds)
        {
            // Rejects a null or empty array before it reaches the private overload; this overload
            // always passes isRoot false.
            if (selectedObjects == null || selectedObjects.Length == 0)
            {
                throw new ArgumentException("Must supply at least one object id to SetObjectIds");
            }
            else
            {
                this.SetObjects(selectedObjects, selectedChildObjectIds, false);
            }
        }

        public void AddKnownName(Guid objectId, string name)
        {
            // These names are a fallback that GetObjectName uses when the user manager cannot
            // resolve an id. Adding the same id again overwrites its name.
            this.m_knownNames[objectId] = name;
        }

        public void SetRelatedObjects(Guid[] relatedObjects, long startEntryNo, long endEntryNo)
        {
            // The array is stored as given, without a copy. It reaches the filter only while
            // AllowRelatedEntries is set and the related-entries checkbox is checked.
            this.relatedObjects = relatedObjects;
            this.relatedObjectsStartEntryNo = startEntryNo;
            this.relatedObjectsEndEntryNo = endEntryNo;
            this.UpdateFilterRelatedEntries();
        }

        /// <summary>
        /// Gets or sets a bool value indicating whether related entries should be managed.
        /// </summary>
        [DefaultValue(false)]
        public bool AllowRelatedEntries
        {
            get { return allowRelatedEntries; }
            set
            {
                // Both related-entry checkboxes are hidden unless this is enabled. The object
                // and related-entry filters are then rebuilt, which starts a new search once the
                // handle exists.
                if (allowRelatedEntries != value)
                {
                    allowRelatedEntries = value;
                    this.cbShowRelatedEntries.Visible = this.allowRelatedEntries;
                    this.cbHideEntries.Visible = this.allowRelatedEntries;
                    this.UpdateFilterObjects();
                    this.UpdateFilterRelatedEntries();
                }
            }
        }

        #endregion

        #region Query search

        /// <summary>
        /// Page size. It is passed to GetEntries as the maximum count, compared in SearchFinished
        /// to detect a short page, and used as the cap when AuditEntryAdded grows the newest page.
        /// </summary>
        [DefaultValue(1000)]
        public int EntriesPerPage
        {
            get
            {
                return this.entriesPerPage;
            }
            set
            {
                if (this.entriesPerPage != value)
                {
                    this.entriesPerPage = value;

                    if (this.IsHandleCreated)
                        this.BeginNewSearch();
                }
            }
        }

        internal TimeFilter SelectedTimeFilter
        {
            get
            {
                // The cast relies on TimeFilter's numeric values lining up with the combo indices
                // named by the TimeIndex constants.
                TimeFilter filter = (TimeFilter)this.comboTime.SelectedIndex;
                return filter;
            }
        }

        internal SpecifiedObject[] SelectedObjects
        {
            // Returns a copy, so callers cannot change the control's selection.
            get { return (SpecifiedObject[])this.selectedObjects.Clone(); }
        }

        internal bool IsRoot
        {
            get { return isRoot; }
        }

        internal bool IncludeChildren
        {
            get { return this.cbIncludeChildren.Checked; }
        }

        internal bool IsObjectRoot(Guid idObject)
        {
            // When the whole tree is selected, no entry counts as belonging to a root object.
            if (this.isRoot)
                return false;

            // Linear scan of the selected objects. For example, with A and B selected, B gives
            // true and a child C gives false.
            for (int i = 0; i < this.selectedObjects.Length; i++)
            {
                if (this.selectedObjects[i].IdObject == idObject)
                    return true;
            }

            return false;
        }

        private void UpdateFilterObjects()
        {
            // System objects are included only when one of the selected objects is the
            // results-database server itself.
            bool includeSystemObjects = false;

            if (this.userManager != null)
            {
                ServerConnectionInfo resDbInfo = userManager.ResultsDbConnectionInfo;
                if (resDbInfo != null)
                {
                    Guid resDbServerId = resDbInfo.ServerId.ToGuid();

                    for (int i = 0; i < this.selectedObjects.Length; i++)
                    {
                        if (this.selectedObjects[i].IdObject == resDbServerId)
                        {
                            includeSystemObjects = true;
                            break;
                        }
                    }
                }
            }

            // Cleared on every rebuild, so the type list is set only in the branch for children of
            // the server.
            this.currFilter.ObjectIdTypes = null;

            if (this.cbIncludeChildren.Checked)
            {
                // For a root selection with children, ObjectIds stays null and the filter does not
                // restrict entries by object.
                if (this.isRoot)
                    this.currFilter.ObjectIds = null;
                else
                {
                    // The selected ids come first, then the child ids. For example, 2 selected
                    // objects and 3 children give 5 ids, with the children at indices 2 to 4.
                    this.currFilter.ObjectIds = new Guid[this.selectedChildObjectIds.Length +
                        this.selectedObjects.Length];

                    for (int i = 0; i < this.selectedObjects.Length; i++)
                        this.currFilter.ObjectIds[i] = this.selectedObjects[i].IdObject;

                    for (int i = 0; i < this.selectedChildObjectIds.Length; i++)
                        this.currFilter.ObjectIds[i + this.selectedObjects.Length] =
                            this.selectedChildObjectIds[i];

                    if (includeSystemObjects)
                    {
                        // Adds the results-database file, project and session-manager id types to
                        // the filter when the server itself is selected.
                        this.currFilter.ObjectIdTypes =
                            new ObjectIdType[]{
                                                  ObjectIdType.ResultsDbFile,
                                                  ObjectIdType.ResultsDbProject,
                                                  ObjectIdType.SessionManager,
                                              };
                    }
                }
            }
            else
            {
                // Without children, only the selected objects' own ids are filtered.
                this.currFilter.ObjectIds = new Guid[this.selectedObjects.Length];
                for (int i = 0; i < this.selectedObjects.Length; i++)
                    this.currFilter.ObjectIds[i] = this.selectedObjects[i].IdObject;
            }

            if (this.IsHandleCreated)
                this.BeginNewSearch();
        }

        internal bool ShowRelatedEntries { get { return this.cbShowRelatedEntries.Checked; } }

        private void UpdateFilterRelatedEntries()
        {
            // Related entries apply only when the feature is allowed and the user checked it.
            // Otherwise every related field is reset, so a stale range cannot stay in the filter.
            if (this.allowRelatedEntries && this.cbShowRelatedEntries.Checked)
            {
                this.currFilter.RelatedObjectIds = this.relatedObjects;
                this.currFilter.RelatedObjectsStartEntryNo = this.relatedObjectsStartEntryNo;
                this.currFilter.RelatedObjectsEndEntryNo = this.relatedObjectsEndEntryNo;
                this.currFilter.OnlyNormalContext = this.cbHideEntries.Checked;
            }
            else
            {
                this.currFilter.RelatedObjectIds = null;
                this.currFilter.RelatedObjectsStartEntryNo = 0;
                this.currFilter.RelatedObjectsEndEntryNo = 0;
                this.currFilter.OnlyNormalContext = false;
            }

            if (this.IsHandleCreated)
                this.BeginNewSearch();
        }

        private long NewestEntryNo
        {
            get
            {
                // The list may be in either order, depending on cbShowMostRecentFirst, so both
                // ends are compared. For example, a first entry of 5000 and a last entry of 4001
                // give 5000. An empty list gives 0.
                if (this.currEntries.Count > 0)
                {
                    return Math.Max(((GridEntry)this.currEntries[0]).BaseEntry.EntryNo,
                        ((GridEntry)this.currEntries[this.currEntries.Count - 1]).BaseEntry.EntryNo);
                }
                else
                    return 0;
            }
        }

        private long OldestEntryNo
        {
            get
            {
                // Mirrors NewestEntryNo: with ends 5000 and 4001 the result is 4001, and an empty
                // list gives 0.
                if (this.currEntries.Count > 0)
                {
                    return Math.Min(((GridEntry)this.currEntries[0]).BaseEntry.EntryNo,
                        ((GridEntry)this.currEntries[this.currEntries.Count - 1]).BaseEntry.EntryNo);
                }
                else
                    return 0;
            }
        }

        private void UpdateAuditCategoriesCombo()
        {
            // Refills the list from currentCategories and selects every item, so a new category
            // list starts with all categories shown.
            this.categoriesCombo.Items.Clear();

            this.categoriesCombo.Items.AddRange(this.currentCategories);

            for (int i = 0; i < this.currentCategories.Length; i++)
                this.categoriesCombo.SetSelected(i, true);
        }

        private void auditTrail_AuditCategoriesChanged(object source, EventArgs e)
        {
            // Reloads the whole list from the trail instead of patching the combo.
            this.currentCategories = this.auditTrail.GetAuditCategories();
            this.UpdateAuditCategoriesCombo();
        }

        private GridEntry CreateGridEntry(FullAuditEntry entry)
        {
            // Rows keep a reference to this control so their ObjectName property can call
            // GetObjectName.
            return new GridEntry(this, this.auditTrail, entry);
        }

        private void ClearCurrEntries()
        {
            // Records how many entries were on screen before clearing. SearchFinished adds this
            // count to the opposite counter after a Newer or Older page arrives.
            this.nPrevEntries = this.currEntries.Count;
            this.currEntries.Clear();
            // The list is emptied in place, so the grid must be told to redraw.
            this.gridView.LayoutChanged();
        }

        private void UpdateCurrEntries(FullAuditEntry[] entries)
        {
            this.currEntries.Clear();

            if (entries.Length > 0)
            {
                bool showMostRecentFirst = this.cbShowMostRecentFirst.Checked;

                // Entries are copied in reverse index order when the most recent should come
                // first, otherwise in the order GetEntries returned them.
                if (showMostRecentFirst)
                {
                    for (int i = entries.Length; --i >= 0; )
                    {
                        this.currEntries.Add(this.CreateGridEntry(entries[i]));
                    }
                }
                else
                {
                    for (int i = 0; i < entries.Length; i++)
                    {
                        this.currEntries.Add(this.CreateGridEntry(entries[i]));
                    }
                }
                
            }

            // The grid stays bound to this same ArrayList instance, so it only needs binding once
            // the list holds entries.
            if(this.currEntries.Count > 0  )
                this.gridControl.DataSource = this.currEntries;

            this.gridView.LayoutChanged();

            string showingText = "";

            // In the counters, 0 means nothing lies beyond the shown page on that side, and
            // int.MaxValue means more entries exist but their count is unknown. For example,
            // nNewer 1000 with 1000 entries gives "Showing 1000 to 2000 of the most recent
            // entries."
            if (this.nNewer == 0)
            {
                if (this.nOlder == 0)
                    showingText = string.Format("Showing all {0} entries.", entries.Length);
                else
                    showingText = string.Format("Showing the {0} most recent entries.", entries.Length);
            }
            else if (this.nNewer != int.MaxValue)
            {
                showingText = string.Format("Showing {0} to {1} of the most recent entries.",
                    this.nNewer, this.nNewer + entries.Length);
            }
            else if (this.nOlder == 0)
                showingText = string.Format("Showing the {0} oldest entries.", entries.Length);
            else if (this.nOlder != int.MaxValue)
            {
                showingText = string.Format("Showing {0} to {1} of the oldest entries.",
                        this.nOlder, this.nOlder + entries.Length);
            }
            else
                System.Diagnostics.Debug.Fail("Nothing done in UpdateCurrEntries");

            this.lblShowing.Text = showingText;
            // The newer and newest links are enabled while entries newer than the page exist or
            // may exist; the older and oldest links follow nOlder the same way.
            this.lnkLabelShowNewest.Enabled = (this.nNewer != 0);
            this.lnkLblShowNewer.Enabled = (this.nNewer != 0);
            this.lnkLblShowOlder.Enabled = (this.nOlder != 0);
            this.lnkLblShowOldest.Enabled = (this.nOlder != 0);
        }


        #endregion

        #region Query

        private AuditEntryFilter CreateFilter()
        {
            return null;
        }

        /// <summary>
        /// Stop only sets the searcher's cancel flag. A query already running on the pool thread
        /// still finishes, but its result is dropped.
        /// </summary>
        private void StopBackgroundSearcher()
        {
            if (this.backgroundSearcher != null)
            {
                dbgLogger.Info("Stopping background searcher.");
                this.backgroundSearcher.Stop();
                this.backgroundSearcher = null;
            }
        }

        private void BeginNewSearch(AuditSearchOrigin searchOrigin)
        {
            // Callers outside the click handlers check IsHandleCreated first. Without a handle,
            // BeginInvoke could not deliver the result.
            if (!this.IsHandleCreated)
                throw new InvalidOperationException("Cannot start a new search before the handle is created.");

            dbgLogger.Info("BeginNewSearch begin.");

            // Cancels the previous searcher first, so a slower earlier query cannot overwrite this
            // one's result.
            this.StopBackgroundSearcher();

            { // Dispose listener before creating a new one to ensure "connection" is removed before creating new "connection"
                if(this.entryListener != null)
                {
                    this.entryListener.Dispose();
                    this.entryListener = null;
                }
            }

            // Without a trail there is nothing to search or listen to.
            if (this.auditTrail == null)
            {
                this.HideProgress();
                return;
            }

            // The listener receives the live filter, while the searcher below gets a clone, so
            // filter edits made during the search do not affect the query.
            this.entryListener = new AuditEntryListener(this, this.currFilter);

            // A new search starts at long.MaxValue to read from the newest end, or at 0 to read
            // from the oldest end.
            this.backgroundSearcher = new BackgroundSearch(this, auditTrail,
                SearchType.New, this.currFilter.Clone(), (searchOrigin == AuditSearchOrigin.EndToStart)?long.MaxValue:0, searchOrigin);

            // Clears the grid and arms the progress timer before the pool thread is queued.
            this.ShowProgress();
            this.backgroundSearcher.Start();
        }

        private void SearchFinished(BackgroundSearch bgSearch)
        {
            dbgLogger.Info("SearchFinished begin.");

            // AuditEntryAdded ignores entries at or below this number, because the search already
            // covered them.
            this.lastEntryNo = bgSearch.lastEntryNo;


            switch (bgSearch.searchType)
            {
                case SearchType.New:
                    switch (bgSearch.searchOrigin)
                    {
                        // Read from the newest end, so nothing newer is hidden. Older entries
                        // either do not exist or exist in an unknown number.
                        case AuditSearchOrigin.EndToStart:
                            if (bgSearch.hasMoreEntries)
                                this.nOlder = int.MaxValue;
                            else
                                this.nOlder = 0;

                            this.nNewer = 0;
                            break;
                        // Mirror of the case above for a read from the oldest end.
                        case AuditSearchOrigin.StartToEnd:
                            if (bgSearch.hasMoreEntries)
                                this.nNewer = int.MaxValue;
                            else
                                this.nNewer = 0;
                            
                            this.nOlder = 0;
                            break;
                        default:
                            throw new ArgumentException("searchOrigin");
                    }

                    this.UpdateCurrEntries(bgSearch.searchEntries);
                    break;
                case SearchType.Newer:
                    if (bgSearch.searchEntries.Length < this.EntriesPerPage)
                    {
                        // Worst case, some entries were added just after the previous query.
                        // Just redo a complete search in this case.
                        this.BeginNewSearch(AuditSearchOrigin.EndToStart);
                    }
                    else
                    {
                        // For example, with nNewer at 3000 and a full page of 1000 returned while
                        // more remain, nNewer drops to 2000.
                        if (bgSearch.hasMoreEntries)
                        {
                            if (this.nNewer != int.MaxValue)
                                this.nNewer -= bgSearch.searchEntries.Length;
                        }
                        else
                            this.nNewer = 0;
 
                        if (bgSearch.searchEntries.Length > 0)
                        {
                            // The page just left now lies on the older side, so its size, saved by
                            // ClearCurrEntries, is added to nOlder unless that count is unknown.
                            if (this.nOlder != int.MaxValue)
                                this.nOlder += this.nPrevEntries;

                            this.UpdateCurrEntries(bgSearch.searchEntries);
                        }
                    }
                    break;
                case SearchType.Older:
                    if (bgSearch.searchEntries.Length < this.EntriesPerPage)
                    {
                        // Worst case, some entries were added just after the previous query.
                        // Just redo a complete search in this case.
                        this.BeginNewSearch(AuditSearchOrigin.StartToEnd);
                    }
                    else
                    {
                        // Mirror of the Newer case: a full page moves nOlder down by the page
                        // length, or sets it to 0 once nothing older remains.
                        if (bgSearch.hasMoreEntries)
                        {
                            if (this.nOlder != int.MaxValue)
                                this.nOlder -= bgSearch.searchEntries.Length;
                        }
                        else
                            this.nOlder = 0;

                        if (bgSearch.searchEntries.Length > 0)
                        {
                            // The page just left now lies on the newer side, so its size is added
                            // to nNewer unless that count is unknown.
                            if (this.nNewer != int.MaxValue)
                                this.nNewer += this.nPrevEntries;

                            this.UpdateCurrEntries(bgSearch.searchEntries);
                        }
                    }

                    break;
            }

            this.HideProgress();
            dbgLogger.Info("SearchFinished end.");
        }

        private void BeginNewSearch()
        {
            // The reading direction follows the display order: the newest end when most recent
            // entries come first, otherwise the oldest end.
            this.BeginNewSearch(this.cbShowMostRecentFirst.Checked ? AuditSearchOrigin.EndToStart : AuditSearchOrigin.StartToEnd);
        }

        private void ShowNewer()
        {
            if (this.currEntries == null)
                throw new InvalidOperationException("Cannot show newer without having performed an initial search.");

            // The list is empty while a search runs, because ShowProgress cleared it, and also
            // after an empty result. In both cases the request is ignored.
            if (this.currEntries.Count == 0)
                return;

            this.StopBackgroundSearcher();

            // Continues forward from just past the newest entry shown. For example, a newest entry
            // of 4999 starts the query at 5000.
            this.backgroundSearcher = new BackgroundSearch(this, this.auditTrail,
                SearchType.Newer, this.currFilter.Clone(), this.NewestEntryNo + 1, AuditSearchOrigin.StartToEnd);

            this.ShowProgress();

            this.backgroundSearcher.Start();
        }

        private void ShowOlder()
        {
            if (this.currEntries == null)
                throw new InvalidOperationException("Cannot show older without having performed an initial search.");

            if (this.currEntries.Count == 0)
                return;

            this.StopBackgroundSearcher();

            // Continues backward from just below the oldest entry shown. For example, an oldest
            // entry of 4001 starts the query at 4000.
            this.backgroundSearcher = new BackgroundSearch(this, this.auditTrail,
                SearchType.Older, this.currFilter.Clone(), this.OldestEntryNo - 1, AuditSearchOrigin.EndToStart);

            this.ShowProgress();

            this.backgroundSearcher.Start();
        }

        #endregion

        #region Audit entry change handling

        /// <summary>
        /// Called on the control's thread by AuditEntryListener. A new entry changes the view only
        /// when the newest page is shown (nNewer is 0). If nNewer is the unknown marker, it stays
        /// unchanged.
        /// </summary>
        private void AuditEntryAdded(FullAuditEntry entry)
        {
            if (this.currEntries != null && entry.EntryNo > this.lastEntryNo)
            {
                if(this.nNewer != int.MaxValue)
                { 
                    if (this.nNewer == 0)
                    {
                        if (this.cbShowMostRecentFirst.Checked)
                        {
                        
                            // Most recent first: the entry goes to the top. With 1000 per page,
                            // the 1001st row is the oldest and is dropped from the bottom.
                            this.currEntries.Insert(0, this.CreateGridEntry(entry));

                            if (this.currEntries.Count > this.EntriesPerPage)
                                this.currEntries.RemoveAt(this.currEntries.Count - 1);
                        }
                        else
                        {
                            // Oldest first: the entry is appended, and the first row, which is the
                            // oldest, is dropped once the page overflows.
                            this.currEntries.Add(this.CreateGridEntry(entry));

                            if (this.currEntries.Count > this.EntriesPerPage)
                                this.currEntries.RemoveAt(0);
                        }

                        this.gridView.LayoutChanged();
                    }
                    else
                    {
                        // Increase the index of the displayed entries, even though they're not visible now.
                        // If the user scrolls backwards to the beginning, he will load the changed entries.
                        this.nNewer++;
                    }

                }
            }
        }

        #endregion

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);

            // Runs the search that property setters skipped while no handle existed, but only if a
            // trail is already set.
            if (this.auditTrail != null && this.IsHandleCreated)
                this.BeginNewSearch();
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Disposes the listener first so no further entries arrive, stops the searcher so its
            // result is not delivered, and detaches from the trail's category event.
            if (disposing)
            {
                if (this.entryListener != null)
                {
                    this.entryListener.Dispose();
                    this.entryListener = null;
                }

                if (this.backgroundSearcher != null)
                {
                    this.backgroundSearcher.Stop();
                    this.backgroundSearcher = null;
                }

                if (this.auditTrail != null)
                    this.auditTrail.AuditCategoriesChanged.Remove(new EventHandler(auditTrail_AuditCategoriesChanged));

                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(AuditTrailControl));
            this.gridControl = new DevExpress.XtraGrid.GridControl();
            this.gridView = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.columnLevel = new DevExpress.XtraGrid.Columns.GridColumn();
            this.repositoryItemImageComboBox2 = new DevExpress.XtraEditors.Repository.RepositoryItemImageComboBox();
            this.imageList = new System.Windows.Forms.ImageList(this.components);
            this.columnTime = new DevExpress.XtraGrid.Columns.GridColumn();
            this.columnText = new DevExpress.XtraGrid.Columns.GridColumn();
            this.columnUser = new DevExpress.XtraGrid.Columns.GridColumn();
            this.columnObject = new DevExpress.XtraGrid.Columns.GridColumn();
            this.columnCategory = new DevExpress.XtraGrid.Columns.GridColumn();
            this.columnDetails = new DevExpress.XtraGrid.Columns.GridColumn();
            this.repositoryItemMemoExEdit1 = new DevExpress.XtraEditors.Repository.RepositoryItemMemoExEdit();
            this.repositoryItemDateEdit1 = new DevExpress.XtraEditors.Repository.RepositoryItemDateEdit();
            this.repositoryItemImageComboBox1 = new DevExpress.XtraEditors.Repository.RepositoryItemImageComboBox();
            this.repositoryItemPictureEdit1 = new DevExpress.XtraEditors.Repository.RepositoryItemPictureEdit();
            this.cbIncludeChildren = new System.Windows.Forms.CheckBox();
            this.comboTime = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.lblShowing = new System.Windows.Forms.Label();
            this.lnkLblShowNewer = new System.Windows.Forms.LinkLabel();
            this.lnkLabelShowNewest = new System.Windows.Forms.LinkLabel();
            this.label5 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.cbShowMostRecentFirst = new System.Windows.Forms.CheckBox();
            this.lnkLblShowOlder = new System.Windows.Forms.LinkLabel();
            this.lnkLblShowOldest = new System.Windows.Forms.LinkLabel();
            this.label7 = new System.Windows.Forms.Label();
            this.dateEditTo = new DevExpress.XtraEditors.DateEdit();
            this.dateEditFrom = new DevExpress.XtraEditors.DateEdit();
            this.browseUserButton = new DevExpress.XtraEditors.SimpleButton();
            this.tbUsers = new DevExpress.XtraEditors.TextEdit();
            this.rbAllUsers = new System.Windows.Forms.RadioButton();
            this.rbSelectedUsers = new System.Windows.Forms.RadioButton();
            this.categoriesCombo = new GaltaVan.LabAssistant.UI.DropDownMultiSelectListBox();
            this.auditLevelCombo = new DevExpress.XtraEditors.ImageComboBoxEdit();
            this.errorProvider = new System.Windows.Forms.ErrorProvider();
            this.messagePanel = new System.Windows.Forms.Panel();
            this.progressBar2 = new DevExpress.XtraEditors.ProgressBarControl();
            this.messageLabel = new System.Windows.Forms.Label();
            this.timer = new System.Windows.Forms.Timer(this.components);
            this.cbHideEntries = new System.Windows.Forms.CheckBox();
            this.cbShowRelatedEntries = new System.Windows.Forms.CheckBox();
            this.panelAudit = new System.Windows.Forms.Panel();
            ((System.ComponentModel.ISupportInitialize)(this.gridControl)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridView)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryItemImageComboBox2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryItemMemoExEdit1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryItemDateEdit1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryItemImageComboBox1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryItemPictureEdit1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dateEditTo.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dateEditFrom.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.tbUsers.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.auditLevelCombo.Properties)).BeginInit();
            this.messagePanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.progressBar2.Properties)).BeginInit();
            this.panelAudit.SuspendLayout();
            this.SuspendLayout();
            // 
            // gridControl
            // 
            this.gridControl.EmbeddedNavigator.Name = "";
            this.gridControl.Location = new System.Drawing.Point(10, 198);
            this.gridControl.MainView = this.gridView;
            this.gridControl.Name = "gridControl";
            this.gridControl.RepositoryItems.AddRange(new DevExpress.XtraEditors.Repository.RepositoryItem[] {
            this.repositoryItemDateEdit1,
            this.repositoryItemImageComboBox1,
            this.repositoryItemPictureEdit1,
            this.repositoryItemImageComboBox2,
            this.repositoryItemMemoExEdit1});
            this.gridControl.Size = new System.Drawing.Size(754, 260);
            this.gridControl.TabIndex = 0;
            this.gridControl.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            // 
            // gridView
            // 
            this.gridView.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] {
                this.columnLevel,
                this.columnTime,
                this.columnText,
                this.columnUser,
                this.columnObject,
                this.columnCategory,
                this.columnDetails});
            this.gridView.GridControl = this.gridControl;
            this.gridView.Name = "gridView";
            this.gridView.OptionsCustomization.AllowFilter = false;
            this.gridView.OptionsCustomization.AllowGroup = false;
            this.gridView.OptionsCustomization.AllowSort = false;
            this.gridView.OptionsView.ShowGroupPanel = false;
            // 
            // columnLevel
            // 
            this.columnLevel.Caption = "Level";
            this.columnLevel.ColumnEdit = this.repositoryItemImageComboBox2;
            this.columnLevel.FieldName = "Level";
            this.columnLevel.Name = "columnLevel";
            this.columnLevel.Options = ((DevExpress.XtraGrid.Columns.ColumnOptions)(927));
            this.columnLevel.VisibleIndex = 0;
            this.columnLevel.Width = 47;
            // 
            // repositoryItemImageComboBox2
            // 
            this.repositoryItemImageComboBox2.AutoHeight = false;
            this.repositoryItemImageComboBox2.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.repositoryItemImageComboBox2.Items.AddRange(new DevExpress.XtraEditors.Controls.ImageComboBoxItem[] {
            new DevExpress.XtraEditors.Controls.ImageComboBoxItem("Fatal", 4, 0),
            new DevExpress.XtraEditors.Controls.ImageComboBoxItem("Error", 3, 0),
            new DevExpress.XtraEditors.Controls.ImageComboBoxItem("Warning", 2, 1),
            new DevExpress.XtraEditors.Controls.ImageComboBoxItem("Info", 1, 2),
            new DevExpress.XtraEditors.Controls.ImageComboBoxItem("Debug", 0, 2)});
            this.repositoryItemImageComboBox2.Name = "repositoryItemImageComboBox2";
            this.repositoryItemImageComboBox2.SmallImages = this.imageList;
            // 
            // imageList
            // 
            this.imageList.ColorDepth = System.Windows.Forms.ColorDepth.Depth4Bit;
            this.imageList.ImageSize = new System.Drawing.Size(16, 16);
            this.imageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList.ImageStream")));
            this.imageList.TransparentColor = System.Drawing.Color.Magenta;
            // 
            // columnTime
            // 
            this.columnTime.Caption = "Date/Time";
            this.columnTime.DisplayFormat.FormatString = "G";
            this.columnTime.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            this.columnTime.FieldName = "Time";
            this.columnTime.Name = "columnTime";
            this.columnTime.Options = ((DevExpress.XtraGrid.Columns.ColumnOptions)(938));
            this.columnTime.VisibleIndex = 1;
            this.columnTime.Width = 80;
            // 
            // columnText
            // 
            this.columnText.Caption = "Text";
            this.columnText.FieldName = "Text";
            this.columnText.Name = "columnText";
            this.columnText.Options = ((DevExpress.XtraGrid.Columns.ColumnOptions)(426));
            this.columnText.VisibleIndex = 2;
            this.columnText.Width = 305;
            // 
            // columnUser
            // 
            this.columnUser.Caption = "User";
            this.columnUser.FieldName = "UserName";
            this.columnUser.Name = "columnUser";
            this.columnUser.Options = ((DevExpress.XtraGrid.Columns.ColumnOptions)(938));
            this.columnUser.VisibleIndex = 3;
            this.columnUser.Width = 98;
            // 
            // columnObject
            // 
            this.columnObject.Caption = "Object";
            this.columnObject.FieldName = "ObjectName";
            this.columnObject.Name = "columnObject";
            this.columnObject.Options = ((DevExpress.XtraGrid.Columns.ColumnOptions)(927));
            this.columnObject.VisibleIndex = 4;
            this.columnObject.Width = 77;
            // 
            // columnCategory
            // 
            this.columnCategory.Caption = "Category";
            this.columnCategory.FieldName = "Category";
            this.columnCategory.Name = "columnCategory";
            this.columnCategory.Options = ((DevExpress.XtraGrid.Columns.ColumnOptions)(927));
            this.columnCategory.VisibleIndex = 5;
            this.columnCategory.Width = 70;
            // 
            // columnDetails
            // 
            this.columnDetails.Caption = "Details";
            this.columnDetails.ColumnEdit = this.repositoryItemMemoExEdit1;
            this.columnDetails.FieldName = "Details";
            this.columnDetails.Name = "columnDetails";
            this.columnDetails.Options = ((DevExpress.XtraGrid.Columns.ColumnOptions)(173));
            this.columnDetails.VisibleIndex = 6;
            this.columnDetails.Width = 63;
            // 
            // repositoryItemMemoExEdit1
            // 
            this.repositoryItemMemoExEdit1.AutoHeight = false;
            this.repositoryItemMemoExEdit1.Name = "repositoryItemMemoExEdit1";
            // 
            // repositoryItemDateEdit1
            // 
            this.repositoryItemDateEdit1.AutoHeight = false;
            this.repositoryItemDateEdit1.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.repositoryItemDateEdit1.Name = "repositoryItemDateEdit1";
            // 
            // repositoryItemImageComboBox1
            // 
            this.repositoryItemImageComboBox1.AutoHeight = false;
            this.repositoryItemImageComboBox1.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.repositoryItemImageComboBox1.Name = "repositoryItemImageComboBox1";
            // 
            // repositoryItemPictureEdit1
            // 
            this.repositoryItemPictureEdit1.Name = "repositoryItemPictureEdit1";
            // 
            // cbIncludeChildren
            // 
            this.cbIncludeChildren.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.cbIncludeChildren.Location = new System.Drawing.Point(10, 158);
            this.cbIncludeChildren.Name = "cbIncludeChildren";
            this.cbIncludeChildren.Size = new System.Drawing.Size(228, 18);
            this.cbIncludeChildren.TabIndex = 1;
            this.cbIncludeChildren.Text = "Show entries for children";
            this.cbIncludeChildren.CheckedChanged += new System.EventHandler(this.cbIncludeChildren_CheckedChanged);
            // 
            // comboTime
            // 
            this.comboTime.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboTime.Items.AddRange(new object[] {
                                                           "Any time",
                                                           "Last month",
                                                           "Last week",
                                                           "Last day",
                                                           "Custom"});
            this.comboTime.Location = new System.Drawing.Point(310, 30);
            this.comboTime.Name = "comboTime";
            this.comboTime.Size = new System.Drawing.Size(156, 21);
            this.comboTime.TabIndex = 2;
            this.comboTime.SelectedIndexChanged += new System.EventHandler(this.comboTime_SelectedIndexChanged);
            // 
            // label1
            // 
            this.label1.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.label1.Location = new System.Drawing.Point(310, 12);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(190, 16);
            this.label1.TabIndex = 3;
            this.label1.Text = "Show entries added during:";
            // 
            // label2
            // 
            this.label2.Enabled = false;
            this.label2.Location = new System.Drawing.Point(310, 60);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(30, 16);
            this.label2.TabIndex = 4;
            this.label2.Text = "from:";
            // 
            // label3
            // 
            this.label3.Enabled = false;
            this.label3.Location = new System.Drawing.Point(310, 84);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(30, 16);
            this.label3.TabIndex = 6;
            this.label3.Text = "to:";
            // 
            // lblShowing
            // 
            this.lblShowing.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.lblShowing.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.lblShowing.Location = new System.Drawing.Point(10, 462);
            this.lblShowing.Name = "lblShowing";
            this.lblShowing.Size = new System.Drawing.Size(288, 16);
            this.lblShowing.TabIndex = 8;
            this.lblShowing.Text = "Showing 1000 to 2000 of the most recent entries";
            // 
            // lnkLblShowNewer
            // 
            this.lnkLblShowNewer.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.lnkLblShowNewer.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.lnkLblShowNewer.Location = new System.Drawing.Point(578, 462);
            this.lnkLblShowNewer.Name = "lnkLblShowNewer";
            this.lnkLblShowNewer.Size = new System.Drawing.Size(96, 16);
            this.lnkLblShowNewer.TabIndex = 9;
            this.lnkLblShowNewer.TabStop = true;
            this.lnkLblShowNewer.Text = "Show more recent";
            this.lnkLblShowNewer.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkLblShowNewer_LinkClicked);
            // 
            // lnkLabelShowNewest
            // 
            this.lnkLabelShowNewest.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.lnkLabelShowNewest.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.lnkLabelShowNewest.Location = new System.Drawing.Point(674, 462);
            this.lnkLabelShowNewest.Name = "lnkLabelShowNewest";
            this.lnkLabelShowNewest.Size = new System.Drawing.Size(96, 16);
            this.lnkLabelShowNewest.TabIndex = 10;
            this.lnkLabelShowNewest.TabStop = true;
            this.lnkLabelShowNewest.Text = "Show most recent";
            this.lnkLabelShowNewest.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkLabelShowNewest_LinkClicked);
            // 
            // label5
            // 
            this.label5.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.label5.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.label5.Location = new System.Drawing.Point(10, 12);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(170, 16);
            this.label5.TabIndex = 11;
            this.label5.Text = "Show entries for user(s):";
            // 
            // label6
            // 
            this.label6.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.label6.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.label6.Location = new System.Drawing.Point(10, 110);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(210, 16);
            this.label6.TabIndex = 14;
            this.label6.Text = "Show entries in categories:";
            // 
            // cbShowMostRecentFirst
            // 
            this.cbShowMostRecentFirst.Checked = true;
            this.cbShowMostRecentFirst.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbShowMostRecentFirst.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.cbShowMostRecentFirst.Location = new System.Drawing.Point(10, 176);
            this.cbShowMostRecentFirst.Name = "cbShowMostRecentFirst";
            this.cbShowMostRecentFirst.Size = new System.Drawing.Size(228, 18);
            this.cbShowMostRecentFirst.TabIndex = 16;
            this.cbShowMostRecentFirst.Text = "Show most recent entries first";
            this.cbShowMostRecentFirst.CheckedChanged += new System.EventHandler(this.cbShowMostRecentFirst_CheckedChanged);
            // 
            // lnkLblShowOlder
            // 
            this.lnkLblShowOlder.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.lnkLblShowOlder.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.lnkLblShowOlder.Location = new System.Drawing.Point(512, 462);
            this.lnkLblShowOlder.Name = "lnkLblShowOlder";
            this.lnkLblShowOlder.Size = new System.Drawing.Size(66, 16);
            this.lnkLblShowOlder.TabIndex = 18;
            this.lnkLblShowOlder.TabStop = true;
            this.lnkLblShowOlder.Text = "Show older";
            this.lnkLblShowOlder.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkLblShowOlder_LinkClicked);
            // 
            // lnkLblShowOldest
            // 
            this.lnkLblShowOldest.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.lnkLblShowOldest.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.lnkLblShowOldest.Location = new System.Drawing.Point(444, 462);
            this.lnkLblShowOldest.Name = "lnkLblShowOldest";
            this.lnkLblShowOldest.Size = new System.Drawing.Size(68, 16);
            this.lnkLblShowOldest.TabIndex = 17;
            this.lnkLblShowOldest.TabStop = true;
            this.lnkLblShowOldest.Text = "Show oldest";
            this.lnkLblShowOldest.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkLblShowOldest_LinkClicked);
            // 
            // label7
            // 
            this.label7.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.label7.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.label7.Location = new System.Drawing.Point(310, 110);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(190, 16);
            this.label7.TabIndex = 20;
            this.label7.Text = "Minimum audit level:";
            // 
            // dateEditTo
            // 
            this.dateEditTo.EditValue = new System.DateTime(2004, 9, 13, 0, 0, 0, 0);
            this.dateEditTo.Location = new System.Drawing.Point(342, 80);
            this.dateEditTo.Name = "dateEditTo";
            this.dateEditTo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.dateEditTo.Properties.Enabled = false;
            this.dateEditTo.Size = new System.Drawing.Size(122, 20);
            this.dateEditTo.TabIndex = 23;
            this.dateEditTo.Validated += new System.EventHandler(this.dateEditTo_Validated);
            // 
            // dateEditFrom
            // 
            this.dateEditFrom.EditValue = new System.DateTime(2004, 9, 13, 0, 0, 0, 0);
            this.dateEditFrom.Location = new System.Drawing.Point(342, 56);
            this.dateEditFrom.Name = "dateEditFrom";
            this.dateEditFrom.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.dateEditFrom.Properties.Enabled = false;
            this.dateEditFrom.Size = new System.Drawing.Size(122, 20);
            this.dateEditFrom.TabIndex = 24;
            this.dateEditFrom.Validated += new System.EventHandler(this.dateEditFrom_Validated);
            // 
            // browseUserButton
            // 
            this.browseUserButton.Enabled = false;
            this.browseUserButton.Location = new System.Drawing.Point(240, 70);
            this.browseUserButton.Name = "browseUserButton";
            this.browseUserButton.Size = new System.Drawing.Size(62, 23);
            this.browseUserButton.TabIndex = 26;
            this.browseUserButton.Text = "Browse...";
            this.browseUserButton.Click += new System.EventHandler(this.browseUserButton_Click);
            // 
            // tbUsers
            // 
            this.tbUsers.EditValue = "";
            this.tbUsers.Location = new System.Drawing.Point(10, 72);
            this.tbUsers.Name = "tbUsers";
            this.tbUsers.Properties.Enabled = false;
            this.tbUsers.Properties.ValidateOnEnterKey = true;
            this.tbUsers.Size = new System.Drawing.Size(214, 20);
            this.tbUsers.TabIndex = 27;
            this.tbUsers.Validating += new System.ComponentModel.CancelEventHandler(this.tbUsers_Validating);
            this.tbUsers.TextChanged += new System.EventHandler(this.tbUsers_TextChanged);
            // 
            // rbAllUsers
            // 
            this.rbAllUsers.Checked = true;
            this.rbAllUsers.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.rbAllUsers.Location = new System.Drawing.Point(10, 32);
            this.rbAllUsers.Name = "rbAllUsers";
            this.rbAllUsers.Size = new System.Drawing.Size(104, 16);
            this.rbAllUsers.TabIndex = 28;
            this.rbAllUsers.TabStop = true;
            this.rbAllUsers.Text = "All users";
            this.rbAllUsers.CheckedChanged += new System.EventHandler(this.users_CheckedChanged);
            // 
            // rbSelectedUsers
            // 
            this.rbSelectedUsers.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.rbSelectedUsers.Location = new System.Drawing.Point(10, 54);
            this.rbSelectedUsers.Name = "rbSelectedUsers";
            this.rbSelectedUsers.Size = new System.Drawing.Size(104, 16);
            this.rbSelectedUsers.TabIndex = 29;
            this.rbSelectedUsers.Text = "Selected users:";
            // 
            // categoriesCombo
            // 
            this.categoriesCombo.BackColor = System.Drawing.SystemColors.Window;
            this.categoriesCombo.BorderStyle = GaltaVan.UI.ControlBorderStyle.FixedSingle;
            this.categoriesCombo.Location = new System.Drawing.Point(12, 130);
            this.categoriesCombo.Name = "categoriesCombo";
            this.categoriesCombo.Size = new System.Drawing.Size(214, 21);
            this.categoriesCombo.TabIndex = 30;
            this.categoriesCombo.SelectedIndexChanged += new System.EventHandler(this.categoriesCombo_SelectedIndexChanged);
            // 
            // auditLevelCombo
            // 
            this.auditLevelCombo.EditValue = 1;
            this.auditLevelCombo.Location = new System.Drawing.Point(310, 128);
            this.auditLevelCombo.Name = "auditLevelCombo";
            this.auditLevelCombo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.auditLevelCombo.Properties.Items.AddRange(new DevExpress.XtraEditors.Controls.ImageComboBoxItem[] {
            new DevExpress.XtraEditors.Controls.ImageComboBoxItem("Fatal", 4, 0),
            new DevExpress.XtraEditors.Controls.ImageComboBoxItem("Error", 3, 0),
            new DevExpress.XtraEditors.Controls.ImageComboBoxItem("Warning", 2, 1),
            new DevExpress.XtraEditors.Controls.ImageComboBoxItem("Info", 1, 2),
            new DevExpress.XtraEditors.Controls.ImageComboBoxItem("Debug", 0, 2)});
            this.auditLevelCombo.Properties.SmallImages = this.imageList;
            this.auditLevelCombo.Size = new System.Drawing.Size(156, 20);
            this.auditLevelCombo.TabIndex = 31;
            this.auditLevelCombo.SelectedValueChanged += new System.EventHandler(this.auditLevelCombo_SelectedValueChanged);
            // 
            // errorProvider
            // 
            this.errorProvider.ContainerControl = this;
            // 
            // messagePanel
            // 
            this.messagePanel.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.messagePanel.BackColor = System.Drawing.SystemColors.Window;
            this.messagePanel.Controls.Add(this.progressBar2);
            this.messagePanel.Controls.Add(this.messageLabel);
            this.messagePanel.Location = new System.Drawing.Point(224, 279);
            this.messagePanel.Name = "messagePanel";
            this.messagePanel.Size = new System.Drawing.Size(255, 99);
            this.messagePanel.TabIndex = 32;
            this.messagePanel.Visible = false;
            // 
            // progressBar2
            // 
            this.progressBar2.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.progressBar2.EditValue = 30;
            this.progressBar2.Location = new System.Drawing.Point(43, 76);
            this.progressBar2.Name = "progressBar2";
            this.progressBar2.Properties.EndColor = System.Drawing.Color.FromArgb(((System.Byte)(0)), ((System.Byte)(0)), ((System.Byte)(192)));
            this.progressBar2.Properties.StartColor = System.Drawing.Color.LightSkyBlue;
            this.progressBar2.Size = new System.Drawing.Size(168, 20);
            this.progressBar2.TabIndex = 7;
            this.progressBar2.TabStop = false;
            // 
            // messageLabel
            // 
            this.messageLabel.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.messageLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.messageLabel.Location = new System.Drawing.Point(8, 4);
            this.messageLabel.Name = "messageLabel";
            this.messageLabel.Size = new System.Drawing.Size(239, 66);
            this.messageLabel.TabIndex = 0;
            this.messageLabel.Text = "Retrieving data...";
            this.messageLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // timer
            // 
            this.timer.Tick += new System.EventHandler(this.timer_Tick);
            // 
            // cbHideEntries
            // 
            this.cbHideEntries.Checked = true;
            this.cbHideEntries.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbHideEntries.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.cbHideEntries.Location = new System.Drawing.Point(328, 178);
            this.cbHideEntries.Name = "cbHideEntries";
            this.cbHideEntries.Size = new System.Drawing.Size(284, 18);
            this.cbHideEntries.TabIndex = 33;
            this.cbHideEntries.Text = "Hide entries generated by experiment controllers";
            this.cbHideEntries.Visible = false;
            this.cbHideEntries.CheckedChanged += new System.EventHandler(this.cbHideEntries_CheckedChanged);
            // 
            // cbShowRelatedEntries
            // 
            this.cbShowRelatedEntries.Checked = true;
            this.cbShowRelatedEntries.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbShowRelatedEntries.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.cbShowRelatedEntries.Location = new System.Drawing.Point(310, 158);
            this.cbShowRelatedEntries.Name = "cbShowRelatedEntries";
            this.cbShowRelatedEntries.Size = new System.Drawing.Size(296, 18);
            this.cbShowRelatedEntries.TabIndex = 34;
            this.cbShowRelatedEntries.Text = "Show entries from associated devices";
            this.cbShowRelatedEntries.Visible = false;
            this.cbShowRelatedEntries.CheckedChanged += new System.EventHandler(this.cbShowRelatedEntries_CheckedChanged);
            // 
            // panelAudit
            // 
            this.panelAudit.Controls.Add(this.lnkLabelShowNewest);
            this.panelAudit.Controls.Add(this.label5);
            this.panelAudit.Controls.Add(this.lnkLblShowNewer);
            this.panelAudit.Controls.Add(this.label6);
            this.panelAudit.Controls.Add(this.cbShowMostRecentFirst);
            this.panelAudit.Controls.Add(this.messagePanel);
            this.panelAudit.Controls.Add(this.dateEditFrom);
            this.panelAudit.Controls.Add(this.lnkLblShowOlder);
            this.panelAudit.Controls.Add(this.lnkLblShowOldest);
            this.panelAudit.Controls.Add(this.label7);
            this.panelAudit.Controls.Add(this.cbHideEntries);
            this.panelAudit.Controls.Add(this.cbShowRelatedEntries);
            this.panelAudit.Controls.Add(this.browseUserButton);
            this.panelAudit.Controls.Add(this.tbUsers);
            this.panelAudit.Controls.Add(this.auditLevelCombo);
            this.panelAudit.Controls.Add(this.dateEditTo);
            this.panelAudit.Controls.Add(this.cbIncludeChildren);
            this.panelAudit.Controls.Add(this.gridControl);
            this.panelAudit.Controls.Add(this.comboTime);
            this.panelAudit.Controls.Add(this.rbAllUsers);
            this.panelAudit.Controls.Add(this.label1);
            this.panelAudit.Controls.Add(this.label2);
            this.panelAudit.Controls.Add(this.label3);
            this.panelAudit.Controls.Add(this.lblShowing);
            this.panelAudit.Controls.Add(this.rbSelectedUsers);
            this.panelAudit.Controls.Add(this.categoriesCombo);
            this.panelAudit.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelAudit.Location = new System.Drawing.Point(0, 0);
            this.panelAudit.Name = "panelAudit";
            this.panelAudit.Size = new System.Drawing.Size(768, 482);
            this.panelAudit.TabIndex = 35;
            // 
            // AuditTrailControl
            // 
            this.Controls.Add(this.panelAudit);
            this.Name = "AuditTrailControl";
            this.Size = new System.Drawing.Size(768, 482);
            this.Load += new System.EventHandler(this.AuditTrailControl_Load);
            ((System.ComponentModel.ISupportInitialize)(this.gridControl)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridView)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryItemImageComboBox2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryItemMemoExEdit1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryItemDateEdit1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryItemImageComboBox1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryItemPictureEdit1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dateEditTo.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dateEditFrom.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.tbUsers.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.auditLevelCombo.Properties)).EndInit();
            this.messagePanel.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.progressBar2.Properties)).EndInit();
            this.panelAudit.ResumeLayout(false);
            this.ResumeLayout(false);
        }
        #endregion

        private void lnkLabelShowNewest_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Always reads from the newest end, whatever the display order.
            this.BeginNewSearch(AuditSearchOrigin.EndToStart);
        }

        private void lnkLblShowNewer_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            this.ShowNewer();
        }

        private void lnkLblShowOlder_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            this.ShowOlder();
        }

        private void lnkLblShowOldest_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Always reads from the oldest end, whatever the display order.
            this.BeginNewSearch(AuditSearchOrigin.StartToEnd);
        }

        /// <summary>
        /// Maps entities to their ids one for one. A null entity leaves the default UserId in its
        /// slot, and a null array gives null.
        /// </summary>
        private static UserId[] GetUserIds(DomainEntityInfo[] entities)
        {
            if (entities != null)
            {
                UserId[] userIds = new UserId[entities.Length];

                for (int i = 0; i < entities.Length; i++)
                {
                    if (entities[i] != null)
                        userIds[i] = entities[i].EntityId;
                }

                return userIds;
            }
            
            return null;

        }

        private void browseUserButton_Click(object sender, EventArgs e)
        {
            // Without a user manager there is nothing to browse.
            if (this.userManager == null)
                return;

            using (BrowseUserForm browseEntityForm = new BrowseUserForm())
            {
                browseEntityForm.EntitySearcher = this.userManager;
                browseEntityForm.SearchEntities = SearchEntity.AllUsers;
                // Preselects the resolved users if they are known; otherwise the form receives the
                // raw text the user typed.
                if (this.selectedUsers != null)
                    browseEntityForm.SetSelectedEntities(this.selectedUsers);
                else
                    browseEntityForm.EntitiesText = this.tbUsers.Text;

                if (browseEntityForm.ShowDialog() == DialogResult.OK)
                {
                    this.selectedUsers = browseEntityForm.GetSelectedEntities();
                    StringBuilder entitiesText = new StringBuilder();
                    UserId[] entities;
                    // Names are joined with "; ". An empty selection becomes an array holding only
                    // UserId.Empty rather than null, which users_CheckedChanged uses to mean all
                    // users.
                    if (this.selectedUsers.Length > 0)
                    {
                        entities = new UserId[this.selectedUsers.Length];

                        for (int i = 0; i < this.selectedUsers.Length; i++)
                        {
                            if (entitiesText.Length > 0)
                                entitiesText.Append("; ");

                            entitiesText.Append(this.selectedUsers[i].Name);
                            entities[i] = this.selectedUsers[i].EntityId;
                        }
                    }
                    else
                        entities = new UserId[] { UserId.Empty };

                    // The flag stops tbUsers_TextChanged from discarding the selection that was
                    // just made.
                    this.settingUsersText = true;
                    this.tbUsers.Text = entitiesText.ToString();
                    this.settingUsersText = false;
                    this.currFilter.UserIds = entities;

                    this.BeginNewSearch();
                }
            }
        }
        #region Events

        private void AuditTrailControl_Load(object sender, EventArgs e)
        {
            
        }

        private void auditLevelCombo_SelectedValueChanged(object sender, System.EventArgs e)
        {
            // The combo's values are the integer audit levels given in its items, so the cast maps
            // the selected item straight to AuditLevel.
            this.currFilter.MinimumLevel = (AuditLevel)(int)this.auditLevelCombo.EditValue;
            this.BeginNewSearch();
        }

        /// <summary>
        /// Only rbAllUsers is wired, but its CheckedChanged fires both when it is checked and when
        /// selecting rbSelectedUsers unchecks it, so both states are handled here.
        /// </summary>
        private void users_CheckedChanged(object sender, System.EventArgs e)
        {
            if (this.rbAllUsers.Checked)
            {
                // Null UserIds means the filter does not restrict by user.
                this.currFilter.UserIds = null;
                this.tbUsers.Enabled = false;
                this.browseUserButton.Enabled = false;
            }
            else
            {
                this.tbUsers.Enabled = true;
                this.browseUserButton.Enabled = true;
                this.ParseSelectedUsers();
            }

            this.BeginNewSearch();
        }

        private void ParseSelectedUsers()
        {
            if (this.userManager == null)
                return;

            // Parses only when selectedUsers is null, meaning the text changed since the last
            // parse or browse. Otherwise the filter keeps its current user ids.
            if (this.selectedUsers == null)
            {
                UsersTextParser textParser = new UsersTextParser(this.userManager, this.tbUsers.Text, SearchEntity.AllUsers | SearchEntity.AllGroups);

                if (textParser.Parse(this, "Enterprise Manager", false))
                {
                    // The text is set before selectedUsers is assigned, because setting Text fires
                    // tbUsers_TextChanged, which clears selectedUsers.
                    this.tbUsers.Text = textParser.CheckedEntitiesText;
                    this.selectedUsers = textParser.GetParsedEntities();
                    this.errorProvider.SetError(this.tbUsers, "");
                    this.currFilter.UserIds = GetUserIds(this.selectedUsers);
                }
                else
                {
                    // Invalid text gives an empty user list instead of null, and the error icon
                    // shows the parser's message.
                    this.currFilter.UserIds = new UserId[] { };
                    this.errorProvider.SetError(this.tbUsers, textParser.ErrorMessage);
                }
            }
        }

        private void tbUsers_Validating(object sender, System.ComponentModel.CancelEventArgs e)
        {
            this.ParseSelectedUsers();
            // On Mono a closing form validates all its children, this control's too before it was
            // ever shown; the search begins when the handle is created.
            if (this.IsHandleCreated)
                this.BeginNewSearch();
        }

        private void tbUsers_TextChanged(object sender, System.EventArgs e)
        {
            if (this.settingUsersText)
                return;

            // Any edit by the user discards the resolved users, so the next validation parses the
            // text again.
            this.selectedUsers = null;
        }

        private void categoriesCombo_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            // Rebuilds the category ids from the current selection. For example, three selected
            // categories give three ids in selection order, and no selection gives an empty array.
            this.currFilter.CategoryIds = new Guid[this.categoriesCombo.SelectedItems.Count];

            int i = 0;
            foreach (AuditCategory category in this.categoriesCombo.SelectedItems)
                this.currFilter.CategoryIds[i++] = category.Id;

            if (this.IsHandleCreated)
                this.BeginNewSearch();
        }

        private void cbIncludeChildren_CheckedChanged(object sender, System.EventArgs e)
        {
            // Rebuilding the object filter also restarts the search.
            this.UpdateFilterObjects();
        }

        #endregion

        #region Progress handling

        private void ShowProgress()
        {
            // Guarded so that a search started while progress is already showing does not clear
            // the list again or overwrite nPrevEntries.
            if (!this.showingProgress)
            {
                this.ClearCurrEntries();
                this.messagePanel.Visible = false;

                // Places the message panel over the grid area, moved down and narrowed by the 3D
                // border sizes and the scroll bars.
                Rectangle messagePanelBounds = this.gridControl.Bounds;

                Size border3DSize = SystemInformation.Border3DSize;

                RectangleUtil.setTop(ref messagePanelBounds, messagePanelBounds.Top + 56 + 2*border3DSize.Height);
                messagePanelBounds.Height -= 2 * border3DSize.Height + SystemInformation.HorizontalScrollBarHeight;

                RectangleUtil.setLeft(ref messagePanelBounds, messagePanelBounds.Left + 2 * border3DSize.Width);
                messagePanelBounds.Width -= 2 * border3DSize.Width + SystemInformation.VerticalScrollBarWidth;
                this.messagePanel.Bounds = messagePanelBounds;

                this.messageLabel.Text = "Retrieving data...";

                // The panel stays hidden until the first timer tick after 100 ms, so fast searches
                // never show it.
                this.showingProgress = true;
                this.timer.Interval = 100;
                this.timer.Start();
            }
        }

        private void HideProgress()
        {
            // Safe to call when no progress is showing, which BeginNewSearch relies on when there
            // is no trail.
            if (this.showingProgress)
            {
                this.showingProgress = false;
                this.messagePanel.Visible = false;
                this.timer.Stop();
            }
        }

        #endregion

        #region Name handling

        /// <summary>
        /// Gets the name of the specified object.
        /// </summary>
        /// <param name="objectId">The id of the object.</param>
        /// <param name="idType">The type of id.</param>
        /// <returns>The name of the object, or "(unknown)" if it isn't found.</returns>
        public string GetObjectName(Guid objectId, ObjectIdType idType)
        {
            // Resolved names are served from the cache before any lookup.
            string objectName = (string)this.cachedObjectNames[objectId];
            if (objectName != null)
                return objectName;

            if (this.userManager != null)
            {
                switch (idType)
                {
                    // Rights objects are named through the rights manager.
                    case ObjectIdType.System:
                    case ObjectIdType.Group:
                    case ObjectIdType.Role:
                        IRightsManager rightsManager = userManager.RightsManager;
                        AcoInfo aco = rightsManager.GetObjectInfo(new AcoId(objectId));
                        if (aco != null)
                            objectName = aco.Name;

                        break;
                    // Results-database objects are resolved through a connector that is opened for
                    // each lookup and disposed after it.
                    case ObjectIdType.ResultsDbFile:
                    case ObjectIdType.ResultsDbProject:
                    case ObjectIdType.SessionManager:
                        ServerConnectionInfo connInfo = userManager.ResultsDbConnectionInfo;
                        if (connInfo != null)
                        {
                            using (ResultsDbConnector resDbConn = new ResultsDbConnector(SessionTracker.CurrentSessionAndContext, connInfo))
                            {
                                if (resDbConn.HasResultsDb)
                                {
                                    if (idType == ObjectIdType.ResultsDbProject)
                                    {
                                        try
                                        {
                                            string path = resDbConn.ResultsDb.GetProjectPath(new DbProjectId(objectId));
                                            // A project path is returned straight away with the
                                            // root name prefixed, so it neither enters the cache
                                            // nor falls back to known names.
                                            if (path != null)
                                                return DbProject.RootName + '/' + path;
                                        }
                                        catch (ProjectNotFoundException)
                                        {
                                            // Ignore that the project is not found
                                        }
                                    }
                                    else
                                    {
                                        try
                                        {
                                            // Files and session managers are named from their
                                            // database entry.
                                            DbEntryData entryData = resDbConn.ResultsDb.GetEntryData(new DbFileId(objectId));

                                            if (entryData != null)
                                            {
                                                objectName = entryData.Name;
                                            }
                                        }
                                        catch (System.IO.FileNotFoundException)
                                        {
                                            // Ignore that the data file is not found (might be deleted in the database)
                                        }
                                    }
                                }
                            }
                        }

                        break;
                }
            }

            // If the name could not be retrieved, fall back to the names
            // supplied through AddKnownName.

            if(objectName == null)
                this.m_knownNames.TryGetValue(objectId, out objectName);

            // Only names that were found are cached. "(unknown)" is not stored, so later calls try
            // the lookup again.
            if (objectName != null)
            {
                this.cachedObjectNames[objectId] = objectName;
                return objectName;
            }
            else
                return "(unknown)";
        }

        #endregion

        private void timer_Tick(object sender, EventArgs e)
        {
            // A tick that arrives after HideProgress is ignored.
            if (!this.showingProgress)
                return;

            if (!this.messagePanel.Visible)
            {
                // The first tick reveals the panel and speeds the timer to 50 ms. Later ticks
                // advance the bar by its step and wrap to Minimum when it would pass Maximum.
                this.timer.Interval = 50;
                progressBar2.Position = 0;
                progressBar2.Visible = true;
                this.messagePanel.Visible = true;
            }
            else
            {
                int newPos = this.progressBar2.Position + this.progressBar2.Properties.Step;

                if (newPos > this.progressBar2.Properties.Maximum)
                    newPos = this.progressBar2.Properties.Minimum;

                this.progressBar2.Position = newPos;

                this.progressBar2.Update();
            }
        }

        #region Grid

        /// <summary>
        /// One grid row. The grid columns bind by FieldName to the properties Level, Time, Text,
        /// UserName, ObjectName, Category and Details. Names are resolved on first read and kept
        /// for the life of the row.
        /// </summary>
        private class GridEntry
        {
            AuditTrailControl owner;

            AuditTrail auditTrail;

            FullAuditEntry baseEntry;

            string userName;
            string category;
            string objectName;

            internal GridEntry(AuditTrailControl owner, AuditTrail auditTrail, FullAuditEntry baseEntry)
            {
                this.auditTrail = auditTrail;
                this.baseEntry = baseEntry;
                this.owner = owner;
            }

            internal FullAuditEntry BaseEntry
            {
                get { return this.baseEntry; }
            }

            public DateTime Time
            {
                get { return this.baseEntry.TimeStamp.ToDateTime(); }
            }

            public string Text
            {
                get
                {
                    return this.baseEntry.Text;
                }
            }

            public string Details
            {
                get
                {
                    return this.baseEntry.DetailsText;
                }
            }

            public string UserName
            {
                get
                {
                    // An empty user id shows as an empty cell, and an id the trail does not know
                    // shows as "(unknown)".
                    if (this.userName == null)
                    {
                        if (this.baseEntry.UserId != UserId.Empty)
                        {
                            DomainEntityInfo userInfo = this.auditTrail.GetBaseUserInfo(this.baseEntry.UserId);
                            if (userInfo != null)
                                this.userName = userInfo.Name;
                            else
                                this.userName = "(unknown)";
                        }
                        else
                            this.userName = "";
                    }

                    return this.userName;
                }
            }

            public int Level
            {
                get
                {
                    // The integer matches the values of the Level column's image combo items.
                    return (int)this.baseEntry.Level;
                }
            }

            public string Category
            {
                get
                {
                    if (this.category == null)
                    {
                        // Same pattern as UserName: an empty category id gives an empty string,
                        // and an unknown id gives "(unknown)".
                        if (this.baseEntry.CategoryId != Guid.Empty)
                        {
                            AuditCategory cat = this.auditTrail.GetAuditCategory(this.baseEntry.CategoryId);
                            if (cat != null)
                                this.category = cat.Name;
                            else
                                this.category = "(unknown)";
                        }
                        else
                            this.category = "";
                    }

                    return this.category;
                }
            }

            public string ObjectName
            {
                get
                {
                    // Delegates to the owning control, which also caches names across rows.
                    if (this.objectName == null)
                        this.objectName = this.owner.GetObjectName(this.baseEntry.ObjectId, this.baseEntry.ObjectIdType);

                    return this.objectName;
                }
            }
        }

        #endregion
        #region Search

        /// <summary>
        /// One query, run on a pool thread. Its results are written into the internal fields and
        /// read on the control's thread after BeginInvoke.
        /// </summary>
        private class BackgroundSearch
        {
            AuditTrailControl owner;
            AuditTrail auditTrail;
            AuditEntryFilter filter;
            long startEntryNo;
            internal AuditTrailControl.SearchType searchType;
            internal AuditSearchOrigin searchOrigin;
            /// <summary>
            /// Volatile because Stop writes it on the control's thread while the pool thread and
            /// the posted callback read it.
            /// </summary>
            volatile bool cancelled = false;

            internal FullAuditEntry[] searchEntries;
            internal bool hasMoreEntries;
            internal long lastEntryNo;

            internal BackgroundSearch(AuditTrailControl owner,
                AuditTrail auditTrail, AuditTrailControl.SearchType searchType,
                AuditEntryFilter filter, long startEntryNo, AuditSearchOrigin searchOrigin)
            {
                this.owner = owner;
                this.auditTrail = auditTrail;
                this.searchType = searchType;
                this.filter = filter;
                this.startEntryNo = startEntryNo;
                this.searchOrigin = searchOrigin;
            }

            internal void Start()
            {
                dbgLogger.Info("Starting background search.");
	            ThreadPoolEx.QueueUserWorkItem(this.DoSearch);
            }

            internal void Stop()
            {
                this.cancelled = true;
            }

            private void DoSearch(object state)
            {
                // A searcher stopped before its work item ran skips the query entirely.
                if (!this.cancelled)
                {
                    try
                    {
                        dbgLogger.Info("Calling auditTrail.GetEntries");
                        // The trail fills lastEntryNo and hasMoreEntries through the out
                        // parameters; the page size is read from the owner at this moment.
                        this.searchEntries = this.auditTrail.GetEntries(this.filter,
                            this.startEntryNo, this.owner.EntriesPerPage, this.searchOrigin, out this.lastEntryNo, out this.hasMoreEntries);
                        dbgLogger.Info("auditTrail.GetEntries called");
                        try
                        {
                            // Hands the result to the control's thread. BeginInvoke throws
                            // InvalidOperationException once the control's handle is gone.
                            this.owner.BeginInvoke(new MethodInvoker(this.SearchFinished));
                        }
                        catch (InvalidOperationException)
                        {
                            dbgLogger.Info("InvalidOperationException caught, AuditTrail control destroyed?");
                        }
                    }
                    catch (Exception x)
                    {
                        // Communication failures are only logged, while other exceptions go to the
                        // exception manager. In both cases no result is posted.
                        if (ExceptionManager.IsCommunicationException(x))
                            dbgLogger.Info("A remoting exception occured when calling auditTrail.GetEntries");
                        else
                            ExceptionManager.UnexpectedException(x);
                    }
                }
            }

            private void SearchFinished()
            {
                // Checked again on the control's thread, because Stop may have been called after
                // the query finished.
                if (!this.cancelled)
                    owner.SearchFinished(this);
            }
        }

        #endregion

        #region Evult Listening

        /// <summary>
        /// Subscribes to entries added to the trail that match the filter. It derives from
        /// MarshalByRefObject so the trail can call it back through remoting.
        /// </summary>
        private sealed class AuditEntryListener : MarshalByRefObject, IDisposable
        {
            AuditTrailControl owner;

            FilteredAuditEntryEventHandlerCollection collection;

            internal AuditEntryListener(AuditTrailControl owner, AuditEntryFilter filter)
            {
                this.owner = owner;

                this.collection = owner.auditTrail.GetAuditEntryAddedCollection(filter);

                if(this.collection != null)
                {
                    try
                    {
                        // Takes ownership of the filtered collection, then subscribes.
                        // Communication failures propagate out of the constructor, and other
                        // exceptions are dropped, leaving no live updates.
                        this.collection.TakeOwnerShip();
                        this.collection.AddMainThread(new AuditEntryEventHandler(this.auditTrail_AuditEntryAdded));
                    }
                    catch (Exception x)
                    {
                        if (ExceptionManager.IsCommunicationException(x))
                            throw;
                    }
                }
            }

            private void auditTrail_AuditEntryAdded(object source, AuditEntryEventArgs e)
            {
                // The trail calls back on a remoting thread (the listener is reached through
                // remoting), so the entry is handed to the control's thread.
                if (this.owner.InvokeRequired)
                {
                    this.owner.BeginInvoke(new AuditEntryEventHandler(this.auditTrail_AuditEntryAdded), new object[] { source, e });
                    return;
                }
                // A null collection means Dispose ran after the call was posted, so the late entry
                // is dropped.
                if (this.collection != null)
                    this.owner.AuditEntryAdded(e.Entry);
            }

            public void Dispose()
            {
                if (this.collection != null)
                {
                    // Unsubscribes before releasing the collection, then clears it so a repeated
                    // Dispose does nothing.
                    this.collection.Remove(new AuditEntryEventHandler(this.auditTrail_AuditEntryAdded));
                    this.collection.Release();
                    this.collection = null;
                }
            }
        }

        #endregion

        private void cbShowMostRecentFirst_CheckedChanged(object sender, EventArgs e)
        {
            // The filter itself does not change, but rebuilding it restarts the search in the new
            // display order.
            this.UpdateFilterObjects();
        }

        private void cbHideEntries_CheckedChanged(object sender, EventArgs e)
        {
            this.UpdateFilterRelatedEntries();
        }

        private void cbShowRelatedEntries_CheckedChanged(object sender, EventArgs e)
        {
            // Hiding controller entries only matters while related entries are shown.
            this.cbHideEntries.Enabled = this.cbShowRelatedEntries.Checked;
            this.UpdateFilterRelatedEntries();
        }

        private void comboTime_SelectedIndexChanged(object sender, EventArgs e)
        {
            int index = this.comboTime.SelectedIndex;
            switch (index)
            {
                case TimeIndexLastMonth:
                    {
                        // For example, "Last month" chosen now sets the start one month back. The
                        // end stays undefined, so entries added later still match; the date
                        // editors only mirror the range.
                        DateTime toTime = DateTime.Now;
                        DateTime fromTime = toTime.AddMonths(-1);

                        this.currFilter.StartTime = AbsTime.FromDateTime(fromTime);
                        this.currFilter.EndTime = AbsTime.Undefined;

                        this.dateEditFrom.DateTime = fromTime;
                        this.dateEditTo.DateTime = toTime;

                        break;
                    }
                case TimeIndexLastWeek:
                    {
                        DateTime toTime = DateTime.Now;
                        DateTime fromTime = toTime.AddDays(-7);

                        this.currFilter.StartTime = AbsTime.FromDateTime(fromTime);
                        this.currFilter.EndTime = AbsTime.Undefined;

                        this.dateEditFrom.DateTime = fromTime;
                        this.dateEditTo.DateTime = toTime;

                        break;
                    }
                case TimeIndexLastDay:
                    {
                        DateTime toTime = DateTime.Now;
                        DateTime fromTime = toTime.AddDays(-1);

                        this.currFilter.StartTime = AbsTime.FromDateTime(fromTime);
                        this.currFilter.EndTime = AbsTime.Undefined;

                        this.dateEditFrom.DateTime = fromTime;
                        this.dateEditTo.DateTime = toTime;

                        break;
                    }
                case TimeIndexAnyTime:
                    {
                        // Both bounds undefined means no time restriction.
                        this.currFilter.StartTime = AbsTime.Undefined;
                        this.currFilter.EndTime = AbsTime.Undefined;

                        break;
                    }
                case TimeIndexCustom:
                    {
                        // Only the custom choice takes both bounds from the date editors.
                        this.currFilter.StartTime = AbsTime.FromDateTime(this.dateEditFrom.DateTime);
                        this.currFilter.EndTime = AbsTime.FromDateTime(this.dateEditTo.DateTime);
                        break;
                    }
                default:
                    System.Diagnostics.Debug.Fail("Invalid index");
                    break;
            }

            // The date editors are editable only for "Custom", index 4.
            this.dateEditFrom.Enabled = (index == 4);
            this.dateEditTo.Enabled = (index == 4);

            if (this.IsHandleCreated)
            {
                this.BeginNewSearch();
            }

        }

        private void dateEditFrom_Validated(object sender, EventArgs e)
        {
            // Outside "Custom" the editors are disabled and only mirror preset ranges, so their
            // values are ignored.
            if (comboTime.SelectedIndex == TimeIndexCustom)
            {
                this.currFilter.StartTime = AbsTime.FromDateTime(dateEditFrom.DateTime);

                if (this.IsHandleCreated)
                {
                    this.BeginNewSearch();
                }
            }
        }

        private void dateEditTo_Validated(object sender, EventArgs e)
        {
            // Mirror of dateEditFrom_Validated for the end of the range.
            if (this.comboTime.SelectedIndex == AuditTrailControl.TimeIndexCustom)
            {
                this.currFilter.EndTime = AbsTime.FromDateTime(this.dateEditTo.DateTime);

                if (this.IsHandleCreated)
                {
                    this.BeginNewSearch();
                }
            }
        }


		private System.ComponentModel.IContainer components;

		private AuditTrail auditTrail;

		private IUserManager userManager;

		/// <summary>
		/// Entry number of the last entry
		/// </summary>
		long lastEntryNo;

		private AuditEntryListener entryListener;

		/// <summary>
		/// Number of entries not displayed
		/// </summary>
		int nNewer;
		/// <summary>
		/// Counts for the entries outside the page: nNewer for newer ones, nOlder for older ones.
		/// For both, 0 means none, and int.MaxValue means more exist but their number is unknown.
		/// </summary>
		int nOlder;

		#region Member variables

		/// <summary>
		/// The searcher whose result may still be delivered. Replacing it always goes through Stop
		/// first.
		/// </summary>
		BackgroundSearch backgroundSearcher;

		/// <summary>
		/// Set by ShowProgress and cleared by HideProgress; the timer ticks do nothing while it is
		/// false.
		/// </summary>
		bool showingProgress;

		int entriesPerPage = 1000;

		/// <summary>
		/// Number of retrieved entries.
		/// </summary>
		int nPrevEntries;
		
		/// <summary>
		/// GridEntry rows currently bound to the grid. The same instance is cleared and refilled,
		/// and is never replaced.
		/// </summary>
		ArrayList currEntries = new ArrayList();

		/// <summary>
		/// The live filter that every control edits. Searches, exports and prints receive clones of
		/// it.
		/// </summary>
		AuditEntryFilter currFilter = new AuditEntryFilter();

		#endregion
        private DevExpress.XtraEditors.Repository.RepositoryItemDateEdit repositoryItemDateEdit1;
        private DevExpress.XtraGrid.Views.Grid.GridView gridView;
        private DevExpress.XtraEditors.Repository.RepositoryItemImageComboBox repositoryItemImageComboBox1;
        private DevExpress.XtraEditors.Repository.RepositoryItemPictureEdit repositoryItemPictureEdit1;
        private ImageList imageList;
        private DevExpress.XtraEditors.SimpleButton browseUserButton;
        private DevExpress.XtraEditors.TextEdit tbUsers;
        private GaltaVan.LabAssistant.UI.DropDownMultiSelectListBox categoriesCombo;
        private DevExpress.XtraEditors.Repository.RepositoryItemImageComboBox repositoryItemImageComboBox2;
        private GridColumn columnLevel;
        private GridColumn columnTime;
        private GridColumn columnText;
        private GridColumn columnUser;
        private DevExpress.XtraEditors.ImageComboBoxEdit auditLevelCombo;
        private GridColumn columnCategory;
        private RadioButton rbAllUsers;
        private RadioButton rbSelectedUsers;
        /// <summary>
        /// Filled from the trail; the categories combo is rebuilt from this list.
        /// </summary>
        private AuditCategory[] currentCategories;
        private ErrorProvider errorProvider;
        /// <summary>
        /// Users resolved from the text box or from the browse form. Null means the text must be
        /// parsed again.
        /// </summary>
        private DomainEntityInfo[] selectedUsers;
        /// <summary>
        /// True only while code writes tbUsers.Text, so tbUsers_TextChanged keeps the selection.
        /// </summary>
        private bool settingUsersText;
        private CheckBox cbIncludeChildren;
        private Panel messagePanel;
        private ProgressBarControl progressBar2;
        private Label messageLabel;
        private System.Windows.Forms.Timer timer;
        private DevExpress.XtraGrid.GridControl gridControl;
        private GridColumn columnDetails;
        private DevExpress.XtraEditors.Repository.RepositoryItemMemoExEdit repositoryItemMemoExEdit1;
        private CheckBox cbHideEntries;
        private CheckBox cbShowRelatedEntries;
        /// <summary>
        /// Always non-null after SetObjects, which turns a null argument into an empty array.
        /// </summary>
        private Guid[] selectedChildObjectIds;
        private bool isRoot;
        private bool allowRelatedEntries = false;
        private Guid[] relatedObjects;
        private long relatedObjectsStartEntryNo;
        private ComboBox comboTime;
        private Label label1;
        private DateEdit dateEditTo;
        private DateEdit dateEditFrom;
        private Label label2;
        private Label label3;
        private GridColumn columnObject;
        private Label lblShowing;
        private LinkLabel lnkLblShowNewer;
        private LinkLabel lnkLabelShowNewest;
        private Label label5;
        private Label label6;
        private CheckBox cbShowMostRecentFirst;
        private LinkLabel lnkLblShowOlder;
        private LinkLabel lnkLblShowOldest;
        private Label label7;
        private long relatedObjectsEndEntryNo;
        private Panel panelAudit;

        /// <summary>
        /// Fallback names supplied through AddKnownName, consulted when the lookup gives no name.
        /// </summary>
        private Dictionary<Guid, string> m_knownNames = new Dictionary<Guid, string>();
        /// <summary>
        /// Holds resolved object names, keyed by object id and created with a size of 1000.
        /// </summary>
        private Cache cachedObjectNames = new Cache(1000);

        /// <summary>
        /// Starts empty so that loops over the selection work before SetObjects is called.
        /// </summary>
        SpecifiedObject[] selectedObjects = new SpecifiedObject[]{};

        /// <summary>
        /// Starts false, so setting ShowToolbar to true adds the bar once.
        /// </summary>
        bool isToolbarShown = false;        
	}
}
