/*
 * Provides a results-database browser: a tree of searchable fields and a criteria panel build a
 * SearchDefinition, a project tree picks which projects are searched, and a DevExpress grid lists
 * the matching files. Every change to criteria, columns, project or recursion ends in
 * PerformSearch, which is gated by a suspend counter so a batch of changes runs a single search.
 * Searches run asynchronously; the database callback is marshalled back to the UI thread, and only
 * the result whose AsyncSearch still equals runningSearch is loaded into resultsTable. Criteria,
 * column layout, project and panel state serialize to DataSets, either as named filter files in
 * filterFileset or as the auto-save file named after AppDataName. The constructor leaves search
 * suspended once; Initialize must be called after the properties are set, and OnHandleCreated
 * releases that first suspension.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Windows.Forms;
using System.IO;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Repository;
using DevExpress.Utils;
using DevExpress.XtraEditors.DXErrorProvider;
using DevExpress.Data;

using DevComponents.DotNetBar;
using System.Globalization;

using GaltaVan.Security;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Results; 
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.UI;

using GaltaVan.Util;
using GaltaVan.Documents;
using GaltaVan.Diagnostics;
using GaltaVan.UI; 

namespace GaltaVan.LabAssistant.ResultsDb.UI
{
  #region Class SearchControl

  /// <summary>
  /// Define a basic search form.
  /// </summary>
  public class SearchControl : System.Windows.Forms.UserControl, IUICommandListener
  {
    #region Fields

    /// <summary>
    /// Header text and file extension handed to DataSetAppDataFileSet for the named filter files,
    /// both in the constructor and whenever AppDataName changes.
    /// </summary>
    private const string FilterHeader = "Lab Assistant Search Filter";
    private const string FilterExtension = "srch";

    private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(SearchControl));

    private System.Windows.Forms.Panel topPanel;
    private System.Windows.Forms.Panel bottomPanel;
    private DevExpress.XtraGrid.GridControl gridControl;
    private DevExpress.XtraEditors.Repository.PersistentRepository persistentRepository;
    private DevExpress.XtraGrid.Views.Grid.GridView gridView;
    private DevExpress.XtraEditors.Repository.RepositoryItemTextEdit repositoryItemTextEdit;
    private System.Windows.Forms.Splitter horizontalSplitter;
    private System.Windows.Forms.Panel treePanel;
    private System.Windows.Forms.TreeView treeView;
    private System.Windows.Forms.Splitter verticalSplitter;
    private System.Windows.Forms.Button addButton;
    /// <summary>
    /// Data source of the grid. Column 0 is named "resultEntry" and holds the
    /// SearchResult.ResultEntry of each row; every requested field adds a column named by its field
    /// id as text, which is also the grid column's FieldName, so the two line up by name.
    /// </summary>
    private System.Data.DataTable resultsTable = new DataTable();
    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.Splitter projectSplitter;
    private System.Windows.Forms.Label label14;

    /// <summary>
    /// Culture passed to GetSearchableCollection for the localized field and collection names;
    /// changing PreferredLanguage only affects collections fetched afterwards.
    /// </summary>
    private System.Globalization.CultureInfo language = new System.Globalization.CultureInfo("en-US");
    private SearchDefinition searchDefinition;
    private SearchableCollection searchableCollection;
    /// <summary>
    /// Maps DbProjectId to DbProject for every node of the project tree; CreateProjectNode fills
    /// it, so it always mirrors the last UpdateProjectTree, and result entries use it to turn their
    /// project id into a path.
    /// </summary>
    private Hashtable currentProjects = new Hashtable();
    /// <summary>
    /// The one search whose completion is accepted. It is cleared before a search is cancelled and
    /// before EndSearch is called, so a late callback for an older search no longer matches and is
    /// dropped.
    /// </summary>
    private AsyncSearch runningSearch;
    private IResultsDatabase resultsDb;
    /// <summary>
    /// Result most recently loaded into the grid; GetAvailableFiles and UpdateSelection read it,
    /// and it stays null until the first search completes.
    /// </summary>
    private SearchResult currentSearchResult;
    private DbProject selectedProject;
    /// <summary>
    /// User choice to include child projects; the flag actually sent with a project is recursive
    /// &amp;&amp; allowRecursive, so AllowRecursive can override it without losing it.
    /// </summary>
    private bool recursive = true;
    private bool hiddenExtension = false;
    /// <summary>
    /// Never null: an empty array stands for no selection, and every change to it is followed by
    /// OnSelectionChanged.
    /// </summary>
    private DbFile[] selectedFiles = new DbFile[0];

    private bool enableFilter = true;
    private bool allowRecursive = true;
    private bool filterShown = true;
    private SearchSelectionPanel searchSelectionPanel;
    private System.Windows.Forms.TreeView projectTreeView;
    private System.Windows.Forms.ImageList folderImageList;
    private DevExpress.XtraEditors.SimpleButton showFilterButton;
    /// <summary>
    /// Nesting depth of SuspendSearch calls; PerformSearch only records a request while it is above
    /// zero.
    /// </summary>
    private int searchSuspendCount = 0;
    /// <summary>
    /// Set when PerformSearch is called while suspended; ResumeSearch runs one search for all such
    /// requests once the count drops to zero.
    /// </summary>
    private bool pendingSearch = false;

    private System.Windows.Forms.Panel messagePanel;
    private DevExpress.XtraEditors.ProgressBarControl progressBar2;
    private System.Windows.Forms.Timer timer;
    private System.Windows.Forms.Label messageLabel;

    private bool autoSaveSearchControlData = false;
    private bool showingProgress = false;
    private System.Windows.Forms.ComboBox filterComboBox;
    private bool updatingFilters;
    private bool updatingUI;
    private DevExpress.XtraGrid.Columns.GridColumn filenameColumn;
    /// <summary>
    /// Upper bound handed to BeginSearch; when more entries match, EndSearch throws
    /// TooManyResultEntriesException and db_SearchCallback shows a message instead of rows.
    /// </summary>
    private int maxSearchResultEntries = 1500;
    private DataSetAppDataFileSet filterFileset;
    private Hashtable filters = new Hashtable();
    private System.Windows.Forms.Panel panel3;
    private DevExpress.XtraEditors.SimpleButton bnSaveFilter;
    private DevExpress.XtraEditors.SimpleButton bnDeleteFilter;
    private System.Windows.Forms.CheckBox cbApplyFilter;
    private System.Windows.Forms.Panel filterPanel;
    private System.Windows.Forms.Panel panelRecursive;
    private System.Windows.Forms.CheckBox cbRecursive;
    private DevExpress.XtraEditors.SimpleButton xtraButton1;
    private System.Windows.Forms.Panel projectPanel;
    private System.Windows.Forms.CheckBox cbOnlySignedFiles;
    /// <summary>
    /// Field id of the text field whose path is "_filename", or -1 when UpdateFieldNames finds
    /// none; db_SearchCallback uses it to strip extensions when HiddenExtension is set.
    /// </summary>
    private int filenameFieldId = -1;
    /// <summary>
    /// When true, the next non-empty result sizes all columns to their content. AddRequestedField
    /// sets it; CreateSearchDefinition clears it so widths loaded from a filter or saved settings
    /// are kept.
    /// </summary>
    private bool updateBestFit = true;
    #endregion

    #region Events

    /// <summary>
    /// Event indicating that the selection has changed.
    /// </summary>
    public event EventHandler SelectionChanged;

    /// <summary>
    /// Called to notify the owner that the set of available files has changed. 
    /// </summary>
    public event EventHandler AvailableFilesChanged;

    /// <summary>
    /// Event indicating that a selection has been activated (e.g. by doubleclicking a node or search result).
    /// </summary>
    public event EventHandler SelectionActivated;

    #endregion


    #region File commands

    /// <summary>
    /// Project-panel commands; the same set feeds the control bar built below and the context menu
    /// created in Initialize.
    /// </summary>
    GaltaVan.UI.CommandSet fileCommands;

    #endregion

    #region Static constructor

    /// <summary>
    /// Runs once before the first instance, so the FileDialogCommand command data exists when the
    /// constructor looks it up.
    /// </summary>
    static SearchControl()
    {
      UICommandManager.addCommands(typeof(FileDialogCommand));
    }

    #endregion

    #region Constructors and destructor
    public SearchControl()
    {
      InitializeComponent();

      // SetText and SetToolTipText return a CommandData that is assigned back; only this returned
      // value goes into fileCommands, which gives the new-folder command its project wording in
      // this panel.
      CommandData newFolderCommandData = UICommandManager.getCommandData(FileDialogCommand.NEW_FOLDER);
      newFolderCommandData = newFolderCommandData.SetText("Create New Project");
      newFolderCommandData = newFolderCommandData.SetToolTipText("Create New Project");

      UICommandManager.addCommands(typeof(FileDialogCommand));
      UICommandManager.addCommands(typeof(GaltaVan.LabAssistant.UI.LabAssistantCommand));

      fileCommands = new StaticCommandSet(UICommandManager.getCommandData(FileDialogCommand.BACK),
        UICommandManager.getCommandData(FileDialogCommand.UP),
        newFolderCommandData,
        UICommandManager.getCommandData(GaltaVan.LabAssistant.UI.LabAssistantCommand.RENAME),
        UICommandManager.getCommandData(GaltaVan.LabAssistant.UI.LabAssistantCommand.DELETE_RESULTS),
        UICommandManager.getCommandData(GaltaVan.LabAssistant.UI.LabAssistantCommand.PROPERTIES));
      // The bar is attached to projectPanel, and registering this control as listener routes those
      // commands to updateCommand and processCommand below.
      UICommandManager.AddControlBar(this.projectPanel, fileCommands);
      UICommandManager.AddDocCommandListener(this.projectPanel, this);

      // Stays disabled until TreeNodeSelected sees a node that carries a SearchableField.
      addButton.Enabled = false;
      treeView.AfterSelect += new TreeViewEventHandler(TreeNodeSelected);
      projectTreeView.AfterSelect += new TreeViewEventHandler(projectTreeView_AfterSelect);
      addButton.Click += new EventHandler(addButton_Click);
      searchSelectionPanel.FieldDropped += new FieldDroppedEventHandler(searchSelectionPanel_FieldDropped);

      // Starts with an empty definition; the same instance is handed to the selection panel, and
      // every later replacement of searchDefinition (filter load, settings load) reassigns the
      // panel as well.
      searchDefinition = new SearchDefinition();
      searchSelectionPanel.SearchDefinition = searchDefinition;

      // Column 0 of the table holds the entry itself; grid handlers read it back by index 0 or by
      // name, and table index = grid column AbsoluteIndex + 1 relies on it coming first.
      resultsTable.Columns.Add(
              "resultEntry",
              typeof(SearchResult.ResultEntry));

      gridControl.DataSource = resultsTable;
      // Removes any columns the grid created from the bound table, so the resultEntry column never
      // appears; real columns are added per requested field.
      gridView.Columns.Clear();

      // appDataName is still empty here, so UpdateFilterList leaves the Save button disabled until
      // the AppDataName setter rebuilds the file set under a real name.
      filterFileset = new DataSetAppDataFileSet(this.appDataName, FilterExtension, FilterHeader);
      UpdateFilterList();

      filterFileset.FileSetChanged += new EventHandler(filterFileset_FileSetChanged);

      this.gridControl.GiveFeedback += new GiveFeedbackEventHandler(gridControl_GiveFeedback);
      this.gridControl.LostFocus += new EventHandler(gridControl_LostFocus);
      this.gridControl.GotFocus += new EventHandler(gridControl_GotFocus);

      gridView.DoubleClick += new EventHandler(gridView_DoubleClick);

      // First suspension of the search; OnHandleCreated releases it, so no search starts before
      // the control has a window handle to which BeginInvoke can marshal the callback.
      this.SuspendSearch();
    }

    #endregion

    #region Initialization

    /// <summary>
    /// Becomes true only after Initialize has connected to the database; SaveSearchControlData and
    /// Dispose check it before touching database state.
    /// </summary>
    private bool initialized = false;

    /// <summary>
    /// A public method that needs to be called after the component constructor and setting of the 
    /// component properties. This initializes the results database.
    /// </summary>
    public void Initialize()
    {
      // Create the context menu
      this.projectViewContextMenu = UICommandManager.CreateContextMenu(this.fileCommands, false, "fileCommands");
      // The context menu is registered with the shared bar manager under the key "fileCommands"
      // and tied to the project tree; Dispose detaches it again.
      UICommandManager.MainBarManager.ContextMenus.Add(this.projectViewContextMenu);
      UICommandManager.MainBarManager.SetContextMenuEx(this.projectTreeView, "fileCommands");

      // Keeps the tree and project setup below from firing several searches; the matching
      // ResumeSearch is the last step of the try block.
      this.SuspendSearch();

      // With no database provider the control stays uninitialized: no trees are built and the
      // counter keeps this extra suspension.
      this.resultsDb = ResultsDbProvider.ResultsDb;
      if (resultsDb != null)
      {
        try
        {
          this.searchableCollection = resultsDb.GetSearchableCollection(language);
          // When the database's set of searchable fields changes, db_SearchableCollectionChanged
          // rebuilds the field tree and moves criteria and columns to the new field ids.
          resultsDb.SearchableCollectionChanged.AddMainThread(new EventHandler(db_SearchableCollectionChanged));

          searchSelectionPanel.SearchableCollection = searchableCollection;

          // Must run before any column is created, because column captions come from the
          // unique-name table that UpdateFieldNames fills.
          UpdateFieldNames(searchableCollection);

          treeView.AfterCollapse += new TreeViewEventHandler(treeView_AfterCollapse);
          treeView.AfterExpand += new TreeViewEventHandler(treeView_AfterExpand);

          // The builder does all its work in its constructor; the instance itself is not kept.
          new SearchTreeBuilder(treeView, searchableCollection);

          // Only the top-level nodes are expanded, so nested collections start collapsed.
          foreach (TreeNode node in treeView.Nodes)
          {
            node.Expand();
          }
          resultsDb.ProjectsChanged.AddMainThread(new EventHandler(db_ProjectsChanged));
          DbProject projectRoot = resultsDb.GetProjectRoot();
          // Filling the project tree selects a node, which raises AfterSelect and sets
          // SelectedProject; the resulting PerformSearch is only recorded because search is
          // suspended.
          UpdateProjectTree(projectRoot);

          // Both trees share the expand and collapse handlers, which widen or narrow the tree's
          // parent panel to fit the widest node.
          projectTreeView.AfterCollapse += new TreeViewEventHandler(treeView_AfterCollapse);
          projectTreeView.AfterExpand += new TreeViewEventHandler(treeView_AfterExpand);

          initialized = true;

          // Balances the SuspendSearch above; the constructor's suspension is still held until the
          // handle exists.
          this.ResumeSearch();
        }
        catch (Exception e)
        {
          // Communication failures are reported through the shared connection-lost handling
          // instead of propagating; any other exception is rethrown unchanged.
          if (ExceptionManager.IsCommunicationException(e))
          {
            ConnectionLost();
          }
          else
          {
            throw;
          }
        }
      }
    }
    #endregion

    #region Public instance properties

    #region FindProject()

    /// <summary>
    /// Resolves a project path to a DbProject from the current tree. A path written with the root's
    /// display name in front, as RootName + "/A/B", is reduced to "A/B" first; the comparison with
    /// each project's Path ignores case, and null is returned when no project matches.
    /// </summary>
    private DbProject FindProject(string projectName)
    {
      if (projectName.StartsWith(DbProject.RootName + '/'))
      {
        projectName = projectName.Substring(DbProject.RootName.Length + 1);
      }

      foreach (DbProject project in currentProjects.Values)
      {
        if (string.Compare(project.Path, projectName, true) == 0)
        {
          return project;
        }

      }

      return null;
    }
    #endregion

    #region FindProjectNode()

    /// <summary>
    /// Depth-first search of the project tree for the node whose Tag is the very same DbProject
    /// object; a project from an older tree with an equal id does not match, and null is returned
    /// when nothing does.
    /// </summary>
    private TreeNode FindProjectNode(TreeNodeCollection nodes, DbProject project)
    {
      foreach (TreeNode node in nodes)
      {
        if (node.Tag == project)
        {
          return node;
        }
        TreeNode retVal = FindProjectNode(node.Nodes, project);
        if (retVal != null)
          return retVal;
      }

      return null;
    }

    #endregion

    #region AppName

    /// <summary>
    /// Base name for persisted data: the auto-save file is "&lt;name&gt;.lads" in the application
    /// data folder, and the filter file set is keyed by it. An empty name disables saving.
    /// </summary>
    private string appDataName = "";

    /// <summary>
    /// Get or set the name of this combination of usercontrol and own code. This get updated whenever
    /// the preferences get loaded or saved. So if it is not set before you load the prefs, it will
    /// be overwritten by an empty string.
    /// </summary>
    [System.ComponentModel.DefaultValue("")]
    public string AppDataName
    {
      get { return appDataName; }
      set
      {
        if (appDataName != value)
        {
          appDataName = value;
          // The handler is removed from the old file set before it is replaced, so changes to the
          // filters of the previous name no longer refresh this list.
          filterFileset.FileSetChanged -= new EventHandler(filterFileset_FileSetChanged);
          filterFileset = new DataSetAppDataFileSet(this.appDataName, FilterExtension, FilterHeader);
          filterFileset.FileSetChanged += new EventHandler(filterFileset_FileSetChanged);
          UpdateFilterList();
        }
      }
    }

    #endregion

    #region AllowGrouping

    [DefaultValue(true)]
    public bool AllowGrouping
    {
      get
      {
        // Grouping is offered by showing the grid's group panel, so the property simply mirrors
        // that view option.
        return gridView.OptionsView.ShowGroupPanel;
      }
      set
      {
        gridView.OptionsView.ShowGroupPanel = value;
      }
    }

    #endregion

    #region Multiselect

    [DefaultValue(false)]
    public bool Multiselect
    {
      get
      {
        // When this is false, gridView_FocusedRowChanged also drives the selection from the
        // focused row; gridView_SelectionChanged updates it in both modes.
        return gridView.OptionsSelection.MultiSelect;
      }
      set
      {
        gridView.OptionsSelection.MultiSelect = value;
      }
    }

    #endregion

    #region EnableFilter
    /// <summary>
    /// Enable or disable the filter panel.
    /// </summary>
    [DefaultValue(true)]
    public bool EnableFilter
    {
      get { return enableFilter; }
      set
      {
        if (enableFilter != value)
        {
          // The top panel is shown only when the filter is enabled and was last shown, so
          // disabling and re-enabling restores the user's show or hide state.
          filterPanel.Visible = value;
          topPanel.Visible = value && filterShown;
          enableFilter = value;
        }
      }
    }
    #endregion

    #region AllowRecursive
    /// <summary>
    /// Toggle whether user is allowed to set recursive bit.
    /// </summary>
    public bool AllowRecursive
    {
      get { return allowRecursive; }
      set
      {
        if (allowRecursive != value)
        {
          panelRecursive.Visible = value;
          allowRecursive = value;

          // The selected project is re-added with the new effective recursion flag, recursive &&
          // allowRecursive, and the search repeats; with no project selected only the flag
          // changes.
          if (selectedProject != null)
          {
            searchDefinition.ClearProjects();
            searchDefinition.AddProject(selectedProject, recursive && allowRecursive);
            PerformSearch();
          }
        }
      }
    }
    #endregion 

    #region Filters
    /// <summary>
    /// Get or set the search filter
    /// </summary>
    public string[] FileFilters
    {
      get { return searchDefinition.GetFileFilters(); }
      set
      {
        // Every assignment triggers a search, even when the filters are unchanged.
        searchDefinition.SetFileFilters(value);
        PerformSearch();
      }
    }
    #endregion

    #region SelectedProject

    [DefaultValue(null)]
    public DbProject SelectedProject
    {
      get
      {
        return selectedProject;
      }
      set
      {
        if (selectedProject != value)
        {
          // updatingUI marks that the tree selection is being moved from code;
          // projectTreeView_AfterSelect re-enters this setter (a no-op since the value now
          // matches) and skips DoAutoSave while the flag is set.
          updatingUI = true;

          selectedProject = value;
          TreeNode node = FindProjectNode(projectTreeView.Nodes, selectedProject);
          projectTreeView.SelectedNode = node;

          // The definition holds at most the one project chosen here; with null no project is
          // added. The search runs after updatingUI is reset.
          searchDefinition.ClearProjects();
          if (selectedProject != null)
          {
            searchDefinition.AddProject(selectedProject, this.recursive && this.allowRecursive);
          }

          updatingUI = false;

          PerformSearch();
        }
      }
    }

    [DefaultValue(null)]
    public string SelectedProjectPath
    {
      get
      {
        if (this.selectedProject != null)
        {
          return this.selectedProject.Path;
        }
        else
        {
          // An empty string, not null, stands for no selection, so callers can store the value
          // directly.
          return "";
        }
      }
      set
      {
        // An unknown path resolves to null and therefore clears the project selection.
        this.SelectedProject = FindProject(value);
      }
    }

    #endregion

    #region BrowseProjectOnly

    private bool browseProjectOnly = false;
    [DefaultValue(false)]
    public bool BrowseProjectOnly
    {
      get { return browseProjectOnly; }
      set
      {
        if (browseProjectOnly != value)
        {
          browseProjectOnly = value;

          // Browsing only projects fills the control with the project panel, hides the grid and
          // suspends searching. The inequality check keeps Suspend and Resume paired, since
          // ResumeSearch throws when nothing is suspended.
          if (value)
          {
            this.projectPanel.Dock = DockStyle.Fill;
            this.SuspendSearch();
          }
          else
          {
            this.projectPanel.Dock = DockStyle.Left;
            this.ResumeSearch();
          }
          this.projectSplitter.Visible = !value;
          this.gridControl.Visible = !value;
        }
      }
    }

    #endregion

    #region Recursive

    public bool Recursive
    {
      get { return recursive; }
      set
      {
        if (recursive != value)
        {
          recursive = value;

          // Updating the checkbox raises cbRecursive_CheckedChanged, which assigns this property
          // again; the value already matches, so that second call does nothing.
          this.cbRecursive.Checked = value;

          // The project is re-added so the definition carries the new recursion flag; the setter
          // then searches even when no project is selected.
          this.searchDefinition.ClearProjects();
          if (this.selectedProject != null)
          {
            searchDefinition.AddProject(this.selectedProject, this.recursive && this.allowRecursive);
          }
          PerformSearch();
        }
      }
    }

    #endregion

    /// <summary>
    /// Only read while rows are loaded, so a change shows after the next search.
    /// </summary>
    public bool HiddenExtension
    {
      get { return hiddenExtension; }
      set { hiddenExtension = value; }
    }

    #region FileNames

    public DbFile[] Files
    {
      // Returns the internal array itself, not a copy.
      get { return selectedFiles; }
    }

    public DbFile File
    {
      // Three outcomes: a file whose project is in the tree selects that project and the file;
      // otherwise, with a project already selected, the file becomes a name-only placeholder there
      // (Guid.Empty); a null value or no project at all clears the selection, raising
      // SelectionChanged only if something was selected before.
      set
      {
        if (value != null)
        {
          DbProject project = FindProject(value.Project);
          if (project != null)
          {
            // Selecting the project starts a search; when its callback runs, a file not among the
            // results is turned into a placeholder in the selected project.
            this.SelectedProject = project;
            this.selectedFiles = new DbFile[] { value };
            this.OnSelectionChanged(EventArgs.Empty);
            return;
          }
          else if (this.SelectedProject != null)
          {
            DbFile file = new DbFile(value.Name, this.SelectedProject.Path, Guid.Empty);
            this.selectedFiles = new DbFile[] { file };
            this.OnSelectionChanged(EventArgs.Empty);
            return;
          }
        }
        if (selectedFiles.Length > 0)
        {
          selectedFiles = new DbFile[0];
          this.OnSelectionChanged(EventArgs.Empty);
        }
      }
    }
    #endregion

    #region GetAvailableFiles()

    /// <summary>
    /// Builds one DbFile per entry of the last result, taking the project path from
    /// currentProjects, or "" when the entry's project is not in the tree; without any result the
    /// array is empty.
    /// </summary>
    public DbFile[] GetAvailableFiles()
    {
      if (currentSearchResult == null)
        return new DbFile[0];

      SearchResult.ResultEntry[] resultEntries = currentSearchResult.Entries;

      DbFile[] availableFiles = new DbFile[resultEntries.Length];
      for (int i = 0; i < resultEntries.Length; i++)
      {
        SearchResult.ResultEntry entry = resultEntries[i];

        DbProject containingProject = (DbProject)currentProjects[entry.Project];
        availableFiles[i] = new DbFile(entry.FileName, (containingProject != null ? containingProject.Path : ""), entry.FileId.ToGuid());
      }

      return availableFiles;
    }
    #endregion

    #endregion

    #region Methods

    #region UpdateSearchItems()

    /// <summary>
    /// Walks the previous collection tree alongside the new one, pairing each item with its
    /// counterpart from MatchChild and recording old id to new item wherever the id differs.
    /// Example: a field that was id 12 and is now 15 yields changedFields[12] = the new field. The
    /// result is dereferenced directly, so each previous item needs a counterpart in the new
    /// collection.
    /// </summary>
    private void UpdateSearchItems(
      SearchableCollection searchableCollection,
      SearchableCollection prevSearchableCollection,
      IntHashtable changedFields,
      IntHashtable changedCollections)
    {
      for (int i = 0; i < prevSearchableCollection.Count; i++)
      {
        SearchableItem item = prevSearchableCollection[i];
        if (item is SearchableField)
        {
          SearchableField searchableField = (SearchableField)item;
          int fieldId = searchableField.FieldId;
          SearchableField newItem = (SearchableField)searchableCollection.MatchChild(searchableField);
          if (newItem.FieldId != fieldId)
            changedFields[fieldId] = newItem;
        }
        else if (item is SearchableCollection)
        {
          SearchableCollection searchableCollection2 = (SearchableCollection)item;
          int collectionId = searchableCollection2.CollectionId;
          SearchableCollection newCollection = (SearchableCollection)searchableCollection.MatchChild(searchableCollection2);
          if (newCollection.CollectionId != collectionId)
            changedCollections[collectionId] = newCollection;

          // Recursion continues with the matched pair, so nested fields are compared against the
          // children of the corresponding new collection.
          UpdateSearchItems(newCollection, searchableCollection2, changedFields, changedCollections);
        }
      }
    }
    #endregion

    #region OnAvailableFilesChanged()
    protected virtual void OnAvailableFilesChanged(EventArgs e)
    {
      if (AvailableFilesChanged != null)
        AvailableFilesChanged(this, e);
    }
    #endregion

    #region UpdateSearchableCollection()

    /// <summary>
    /// Moves everything that refers to field or collection ids onto the new collection: criteria,
    /// requested columns and the requested collection id are remapped, then names, columns and the
    /// field tree are rebuilt and a search runs. It is also called with the current collection
    /// itself, where no id changes and only the rebuild takes effect.
    /// </summary>
    private void UpdateSearchableCollection(SearchableCollection newSearchableCollection)
    {
      IntHashtable changedCollections = new IntHashtable();
      IntHashtable changedFields = new IntHashtable();
      UpdateSearchItems(newSearchableCollection, searchableCollection, changedFields, changedCollections);

      // The requested ids are edited in this array and written back through the setter only when
      // at least one of them moved.
      int[] requestedFields = searchDefinition.RequestedFields;
      bool updateSearchDefinition = false;
      foreach (int fieldId in changedFields.GetKeys())
      {
        SearchableField newItem = (SearchableField)changedFields[fieldId];

        // Every criterion on the old id is switched to the new id; the loop runs once for each id
        // that changed.
        foreach (SearchFieldCriterion searchCriterion in searchDefinition.SearchItems.GetFields(fieldId, true))
        {
          searchCriterion.FieldId = newItem.FieldId;
        }

        for (int i = 0; i < requestedFields.Length; i++)
        {
          if (requestedFields[i] == fieldId)
          {
            requestedFields[i] = newItem.FieldId;
            updateSearchDefinition = true;
          }
        }
      }

      foreach (int collectionId in changedCollections.GetKeys())
      {
        SearchableCollection newCollection = (SearchableCollection)changedCollections[collectionId];

        foreach (SearchCriterionCollection searchCriterion in searchDefinition.SearchItems.GetCollections(collectionId, true))
        {
          searchCriterion.CollectionId = newCollection.CollectionId;
        }

        // The requested collection id follows its collection in the same way as the criteria.
        if (searchDefinition.RequestedCollectionId == collectionId)
        {
          searchDefinition.RequestedCollectionId = newCollection.CollectionId;
        }
      }

      // The new collection is stored before UpdateFieldNames and UpdateRequestedFields run, since
      // both look fields up in it.
      this.searchableCollection = newSearchableCollection;
      UpdateFieldNames(this.searchableCollection);

      if (updateSearchDefinition)
      {
        searchDefinition.RequestedFields = requestedFields;
        // Passing null lays the columns out in request order with default widths, so a remap loses
        // any custom column layout.
        UpdateRequestedFields(null);
      }

      treeView.Nodes.Clear();
      // The builder clears the tree again before filling it, then the top level is expanded as in
      // Initialize.
      new SearchTreeBuilder(treeView, searchableCollection);

      foreach (TreeNode node in treeView.Nodes)
      {
        node.Expand();
      }
      searchSelectionPanel.SearchableCollection = searchableCollection;

      PerformSearch();
    }
    #endregion

    #region db_SearchableCollectionChanged()

    /// <summary>
    /// Runs when the database reports a changed field set; the collection is fetched again in the
    /// current language and applied through UpdateSearchableCollection.
    /// </summary>
    private void db_SearchableCollectionChanged(object source, System.EventArgs e)
    {
      try
      {
        SearchableCollection searchableCollection = resultsDb.GetSearchableCollection(language);
        UpdateSearchableCollection(searchableCollection);
      }
      catch (Exception ex)
      {
        if (ExceptionManager.IsCommunicationException(ex))
        {
          ConnectionLost();
        }
        else
        {
          throw;
        }
      }
    }
    #endregion

    #region SearchDefinition conversion methods

    // ---- Create dataset from search control settings ------------------------

    #region CollectionToDataSet()

    private GaltaVan.DataSets.Value CollectionToDataSet(
      SearchCriterionCollection criterionCollection, SearchableCollection searchableCollection)
    {
      // Serializes one criterion level as {"searchable": the collection itself, "criterions":
      // vector}. Field entries hold {"criterion", "searchable"} and nested collections recurse
      // into the same shape, which is the layout InitCriterionCollection reads back.
      GaltaVan.DataSets.DataSet searchableData = (GaltaVan.DataSets.DataSet)searchableCollection.ToDataSet();
      GaltaVan.DataSets.VectorValue criterionsData = new GaltaVan.DataSets.VectorValue();

      for (int i = 0; i < criterionCollection.Count; i++)
      {
        SearchCriterionBase criterion = criterionCollection[i];
        if (criterion is SearchFieldCriterion)
        {
          SearchFieldCriterion fieldCriterion = (SearchFieldCriterion)criterion;
          // The field's own description is stored next to the criterion so loading can find the
          // field by matching, not by a stored id that may have changed.
          SearchableField field = searchableCollection.GetField(fieldCriterion.FieldId);
          GaltaVan.DataSets.Value criterionData = fieldCriterion.ToDataSet();
          GaltaVan.DataSets.Value fieldData = field.ToDataSet();
          GaltaVan.DataSets.DataSet fieldDataSet = new GaltaVan.DataSets.DataSet();
          fieldDataSet.addValue(criterionData, "criterion");
          fieldDataSet.addValue(fieldData, "searchable");
          criterionsData.Add(fieldDataSet);
        }
        else if (criterion is SearchCriterionCollection)
        {
          SearchCriterionCollection subCollection = (SearchCriterionCollection)criterion;
          SearchableCollection searchableSubCollection = searchableCollection.GetCollection(subCollection.CollectionId);

          GaltaVan.DataSets.Value subCollectionData = CollectionToDataSet(subCollection, searchableSubCollection);
          criterionsData.Add(subCollectionData);
        }
      }

      GaltaVan.DataSets.DataSet collectionData = new GaltaVan.DataSets.DataSet();
      collectionData.addValue(searchableData, "searchable");
      collectionData.addValue(criterionsData, "criterions");

      return collectionData;
    }
    #endregion

    #region CreateSearchDataSet()

    /// <summary>
    /// Produces the persisted search: "searchItems" from CollectionToDataSet, a "requestedFields"
    /// vector and three document flags. fieldLayout is indexed in parallel with RequestedFields, so
    /// both must have the same length.
    /// </summary>
    private GaltaVan.DataSets.DataSet CreateSearchDataSet(SearchDefinition searchDefinition,
      SearchableCollection searchableCollection, FieldLayoutEntry[] fieldLayout)
    {
      SearchCriterionCollection searchItems = searchDefinition.SearchItems;

      GaltaVan.DataSets.Value searchItemsData = CollectionToDataSet(searchItems, searchableCollection);

      GaltaVan.DataSets.DataSet searchDataSet = new GaltaVan.DataSets.DataSet();
      searchDataSet.addValue(searchItemsData, "searchItems");

      GaltaVan.DataSets.VectorValue requestedFieldsData = new GaltaVan.DataSets.VectorValue();
      searchDataSet.addValue(requestedFieldsData, "requestedFields");

      int[] requestedFields = searchDefinition.RequestedFields;
      for (int i = 0; i < requestedFields.Length; i++)
      {
        int fieldId = requestedFields[i];
        SearchableField requestedField = searchableCollection.GetField(fieldId, true);
        // A requested id that the collection no longer knows is left out together with its layout
        // entry, so the saved vector can be shorter than RequestedFields.
        if (requestedField != null)
        {
          GaltaVan.DataSets.DataSet requestedData = new GaltaVan.DataSets.DataSet();
          requestedData.addValue(requestedField.ToDataSet(), "fieldData");

          FieldLayoutEntry entry = fieldLayout[i];

          // Layout values come from GetCurrentFieldLayout; a column that had no grid column is
          // stored with -1 values and None sort order.
          requestedData.setInteger("visibleIndex", entry.visibleIndex); 
          requestedData.setInteger("groupIndex", entry.groupIndex);
          requestedData.setInteger("width", entry.width);
          requestedData.setInteger("sortOrder", (int)entry.sortOrder);
          requestedFieldsData.Add(requestedData);
        }
      }

      searchDataSet.setBoolean("includeNormalDocuments", searchDefinition.IncludeNormalDocuments);
      searchDataSet.setBoolean("includeDeletedDocuments", searchDefinition.IncludeDeletedDocuments);
      searchDataSet.setBoolean("onlySignedDocuments", searchDefinition.OnlySignedDocuments);
      return searchDataSet;
    }
    #endregion

    // ---- Create search control settings from dataset ------------------------

    #region CreateSearchDefinition()

    private SearchDefinition CreateSearchDefinition(GaltaVan.DataSets.DataSet searchData,
      SearchableCollection currentCollection, out FieldLayoutEntry[] fieldLayout)
    {
      // Rebuilds a definition from a stored DataSet against the current collection, so ids are
      // taken from the database as it is now. It returns column layouts in the same order as the
      // new RequestedFields, and any cast failure in the stored shape becomes a DataSetException.
      try
      {
        SearchCriterionCollection searchItems = new SearchCriterionCollection();
        GaltaVan.DataSets.VectorValue criterionsData = (GaltaVan.DataSets.VectorValue)searchData.getValue("searchItems.criterions");
        InitCriterionCollection(criterionsData, searchItems, currentCollection);

        GaltaVan.DataSets.VectorValue requestedFieldsData = searchData.getVector("requestedFields");
        int[] requestedFields = new int[requestedFieldsData.Count];
        fieldLayout = new FieldLayoutEntry[requestedFields.Length];

        ArrayList searchableCollections = new ArrayList();
        for (int i = 0; i < requestedFields.Length; i++)
        {
          GaltaVan.DataSets.DataSet fieldData = (GaltaVan.DataSets.DataSet)requestedFieldsData[i];
          SearchableField searchableField = (SearchableField)SearchableItem.FromDataSet(fieldData.getValue("fieldData"));

          // The ancestors of the stored field are collected nearest-first, then matched
          // outermost-first from currentCollection downward, so a field whose id changed is still
          // found through its chain of parent collections.
          searchableCollections.Clear();

          SearchableCollection parent = searchableField.Parent;
          while (parent != null)
          {
            searchableCollections.Add(parent);
            parent = parent.Parent;
          }

          SearchableCollection correspondingCollection = currentCollection;
          for (int j = searchableCollections.Count; --j >= 0; )
          {
            SearchableCollection coll = (SearchableCollection)searchableCollections[j];
            correspondingCollection = (SearchableCollection)
              correspondingCollection.MatchChild(coll);
          }

          searchableField = (SearchableField)correspondingCollection.MatchChild(searchableField);

          requestedFields[i] = searchableField.FieldId;

          // Get layout information
          int visibleIndex = fieldData.getRawInteger("visibleIndex");
          int groupIndex = fieldData.getRawInteger("groupIndex");
          // Settings without a width load -1, which UpdateRequestedFields ignores (it only applies
          // widths above 0); a missing sort order becomes 0, the None value of ColumnSortOrder.
          int width = fieldData.exists("width") ? fieldData.getRawInteger("width") : -1;
          ColumnSortOrder sortOrder = (ColumnSortOrder)(fieldData.exists("sortOrder") ?
            fieldData.getRawInteger("sortOrder") : fieldData.exists("sortOrder") ? fieldData.getRawInteger("sortOrder") : 0);
          fieldLayout[i] = new FieldLayoutEntry(visibleIndex, groupIndex, width, sortOrder);
        }

        SearchDefinition tmp = new SearchDefinition(searchItems, requestedFields);
        // Each flag is only overwritten when present, otherwise the SearchDefinition default
        // stays.
        if (searchData.exists("includeNormalDocuments"))
        {
          tmp.IncludeNormalDocuments = searchData.getRawBoolean("includeNormalDocuments");
        }
        if (searchData.exists("includeDeletedDocuments"))
        {
          tmp.IncludeDeletedDocuments = searchData.getRawBoolean("includeDeletedDocuments");
        }
        if (searchData.exists("onlySignedDocuments"))
        {
          tmp.OnlySignedDocuments = searchData.getRawBoolean("onlySignedDocuments");
        }

        // Projects come from the current definition, so loading a filter changes criteria and
        // columns but keeps the project being searched.
        tmp.SetProjects(searchDefinition.GetProjects());
        // Clearing updateBestFit keeps the loaded widths from being replaced by automatic sizing
        // on the next result.
        updateBestFit = false;

        return tmp;
      }
      catch (InvalidCastException e)
      {
        throw new GaltaVan.DataSets.DataSetException("Invalid format", e);
      }
    }
    #endregion

    #region GetCurrentFieldLayout()

    /// <summary>
    /// Snapshot of one grid column's layout; -1 for index or width marks "no column", which the
    /// loader treats as default placement or width.
    /// </summary>
    private struct FieldLayoutEntry
    {
      internal readonly int visibleIndex;
      internal readonly int groupIndex;
      internal readonly int width;
      internal readonly ColumnSortOrder sortOrder;

      public FieldLayoutEntry(int visibleIndex, int groupIndex, 
        int width, ColumnSortOrder sortOrder)
      {
        this.visibleIndex = visibleIndex;
        this.groupIndex = groupIndex;
        this.width = width;
        this.sortOrder = sortOrder;
      }
    }

    /// <summary>
    /// Reads the grid column of each requested field by its field-id name, keeping RequestedFields
    /// order, so the array can be stored next to the field list.
    /// </summary>
    private FieldLayoutEntry[] GetCurrentFieldLayout()
    {
      int[] requestedFields = this.searchDefinition.RequestedFields;
      FieldLayoutEntry[] fieldLayout = new FieldLayoutEntry[requestedFields.Length];
      for (int i = 0; i<requestedFields.Length; i++)
      {
        GridColumn gridColumn = this.gridView.Columns[requestedFields[i].ToString()];
        if (gridColumn != null)
        {
          fieldLayout[i] = new FieldLayoutEntry(gridColumn.VisibleIndex, 
            gridColumn.GroupIndex, gridColumn.Width, gridColumn.SortOrder);
        }
        else
        {
          fieldLayout[i] = new FieldLayoutEntry(-1, -1, -1, ColumnSortOrder.None);
        }
      }
      
      return fieldLayout;
    }

    #endregion

    #region CreateSearchControlData()

    /// <summary>
    /// Collects the whole control state: the search definition with layout, selected project path,
    /// recursion, panel ratio, filter visibility and the apply-filter checkbox.
    /// </summary>
    public GaltaVan.DataSets.DataSet CreateSearchControlData()
    {
      GaltaVan.DataSets.DataSet searchControlData = new GaltaVan.DataSets.DataSet();

      AppDataFile filter = this.filterComboBox.SelectedItem as AppDataFile;
      // No "filterTitle" is written when the custom entry (or nothing) is selected;
      // ParseSearchControlData reads its absence as "custom".
      if (filter != null && filter != this.customFilter)
      {
        searchControlData.setString("filterTitle", filter.Title);
      }

      FieldLayoutEntry[] fieldLayout = GetCurrentFieldLayout();

      searchControlData.addValue(CreateSearchDataSet(searchDefinition, searchableCollection, fieldLayout), "searchDefinition");
      if (selectedProject != null)
      {
        searchControlData.setString("selectedProject", selectedProject.Path);
      }

      searchControlData.setBoolean("recurseProject", recursive);
      searchControlData.setFloat("panelRatio", ratio);
      searchControlData.setBoolean("showFilter", this.filterShown);
      searchControlData.setBoolean("applyFilter", this.cbApplyFilter.Checked);

      return searchControlData;
    }
    #endregion

    #region SaveSearchControlData()

    public void SaveSearchControlData()
    {
      // Saving needs a non-empty name and a connected control. Example: name "Browser" gives
      // "<ApplicationDataFolder>\Browser.lads"; a path that ValidateFilePath rejects (null) skips
      // saving.
      if (this.appDataName != null && appDataName.Length > 0 && this.initialized)
      {
        string appPath = Path.Combine(
          LabAssistantSettings.ApplicationDataFolder, appDataName);

        appPath += ".lads";
        appPath = FileUtilities.ValidateFilePath(appPath, true);
        if (appPath == null)
          return;

        GaltaVan.DataSets.DataSet searchControlData = CreateSearchControlData();

        GaltaVan.DataSets.HeadedValue wrappedData = new GaltaVan.DataSets.HeadedValue(searchControlData);
        GaltaVan.DataSets.HeadedValue.writeHeadedValue(appPath, wrappedData, null, false);
        
      }
    }
    #endregion

    #region Autosave

    [DefaultValue(false)]
    public bool AutoSaveSearchControlData
    {
      get { return autoSaveSearchControlData; }
      set
      {
        if (autoSaveSearchControlData != value)
        {
          autoSaveSearchControlData = value;
          // Turning auto-save on writes the current state at once; later changes call DoAutoSave.
          if (autoSaveSearchControlData)
          {
            this.SaveSearchControlData();
          }
        }
      }
    }

    #endregion

    #region DoAutoSave()

    /// <summary>
    /// Called after each user-visible change (columns, filters, project, panel); does nothing
    /// unless AutoSaveSearchControlData is on.
    /// </summary>
    private void DoAutoSave()
    {
      if (autoSaveSearchControlData)
      {
        this.SaveSearchControlData();
      }
    }
    #endregion

    #region ParseSearchControlData()

    public void ParseSearchControlData(GaltaVan.DataSets.Value value, bool includeProject, bool includeLayout)
    {
      // Loading sets many properties that each request a search; the suspension makes them run one
      // search when the finally block resumes.
      this.SuspendSearch();
      try
      {
        // Blocks filterComboBox_SelectedIndexChanged from loading a filter file while the combo is
        // adjusted below.
        updatingFilters = true;
        GaltaVan.DataSets.DataSet searchControlData = (GaltaVan.DataSets.DataSet)value;
        FieldLayoutEntry[] fieldLayout;
        GaltaVan.DataSets.DataSet searchData = searchControlData.getDataSet("searchDefinition");
        this.searchDefinition = CreateSearchDefinition(searchData, searchableCollection, out fieldLayout);
        
        // cbOnlySignedFiles_CheckedChanged compares with the definition, so this assignment starts
        // no extra search.
        this.cbOnlySignedFiles.Checked = searchDefinition.OnlySignedDocuments;

        if (includeProject)
        {
          GaltaVan.DataSets.StringValue selectedProjectPath = searchControlData.getValueWeak("selectedProject") as GaltaVan.DataSets.StringValue;
          if (selectedProjectPath != null && selectedProjectPath.Get() != null)
          {
            string selectedProjectPathStr = selectedProjectPath.Get();

            GaltaVan.DataSets.BooleanValue recurseProjectBool = searchControlData.getValueWeak("recurseProject") as GaltaVan.DataSets.BooleanValue;
            if (recurseProjectBool != null && recurseProjectBool.Get() != null)
            {
              // Recursion is applied before the project so that the project is added with the
              // restored flag.
              this.Recursive = recurseProjectBool.Get().booleanValue();
            }

            DbProject project = FindProject(selectedProjectPathStr);
            if (project != null)
            {
              // A saved project that no longer exists leaves the current selection untouched.
              this.SelectedProject = project;
            }
          }
        }

        GaltaVan.DataSets.StringValue filterTitle = searchControlData.getValueWeak("filterTitle") as GaltaVan.DataSets.StringValue;
        if (filterTitle != null)
        {
          // The filter is found again by title; when no title matches, the combo selection is left
          // as it was.
          for (int i = 0; i < filterComboBox.Items.Count; i++)
          {
            AppDataFile file = filterComboBox.Items[i] as AppDataFile;
            if (file.Title == filterTitle.Get())
            {
              this.filterComboBox.SelectedIndex = i;
              break;
            }
          }
        }
        else
        {
          // Settings saved without a filter title restore the "(custom)" entry and select it.
          filterComboBox.Items.Add(this.customFilter);
          filterComboBox.SelectedItem = this.customFilter;
        }

        if (includeLayout)
        {
          if (searchControlData.exists("panelRatio"))
          {
            // The ratio is read by OnLayout at the next layout pass.
            this.ratio = searchControlData.getRawFloat("panelRatio");
          }

          if (searchControlData.exists("showFilter"))
          {
            if (searchControlData.getRawBoolean("showFilter"))
            {
              ShowFilter();
            }
            else
            {
              HideFilter();
            }
          }
          if (searchControlData.exists("applyFilter"))
          {
            this.cbApplyFilter.Checked = searchControlData.getRawBoolean("applyFilter");
          }
        }
              
        // Rebuilds names and the field tree with the current collection; then
        // UpdateRequestedFields creates the columns and applies the loaded layout.
        UpdateSearchableCollection(searchableCollection);
        UpdateRequestedFields(fieldLayout);

        searchSelectionPanel.SearchDefinition = searchDefinition;
        UpdateDeleteEnabled();
        updatingFilters = false;
      }
      catch (Exception e)
      {
        // Any failure is reported through the unexpected-exception handler and not rethrown; the
        // finally block still resumes searching.
        ExceptionManager.UnexpectedException(e, false);
      }
      finally
      {
        this.ResumeSearch();
      }
    }
    #endregion

    private void LoadSearchControlData(string filePath, bool includeProject, bool includeLayout)
    {
      // The file holds a headed value wrapping the DataSet built by CreateSearchControlData.
      GaltaVan.DataSets.HeadedValue wrappedData = GaltaVan.DataSets.HeadedValue.readHeadedValue(filePath, null).HeadedValue;

      ParseSearchControlData(wrappedData.Value, includeProject, includeLayout);
    }

    /// <summary>
    /// Looks for "&lt;appDataName&gt;.lads" in the user application data folder first and falls
    /// back to the internal application data folder; when neither exists nothing is loaded and the
    /// current state stays.
    /// </summary>
    public void LoadSearchControlData()
    {
      string appPath = Path.Combine(
        LabAssistantSettings.ApplicationDataFolder, appDataName);
      appPath += ".lads";

      if (System.IO.File.Exists(appPath))
      {
        LoadSearchControlData(appPath, true, true);
      }
      else
      {
        appPath = Path.Combine(
          LabAssistantSettings.InternalApplicationDataFolder, appDataName);
        appPath += ".lads";

        if (System.IO.File.Exists(appPath))
        {
          LoadSearchControlData(appPath, true, true);
        }
      }
    }

    #region InitCriterionCollection()

    /// <summary>
    /// Reverses CollectionToDataSet. Each stored "searchable" is matched against currentCollection,
    /// so field criteria are rebuilt with today's field id and collection entries become
    /// SearchCriterionCollection objects with today's collection id, recursing into their own
    /// "criterions".
    /// </summary>
    private void InitCriterionCollection(GaltaVan.DataSets.VectorValue criterionsData,
      SearchCriterionCollection criterionCollection,
      SearchableCollection currentCollection)
    {
      try
      {
        for (int i = 0; i < criterionsData.Count; i++)
        {
          GaltaVan.DataSets.DataSet subData = (GaltaVan.DataSets.DataSet)criterionsData[i];
          GaltaVan.DataSets.Value searchableData = subData.getValue("searchable");
          SearchableItem searchableItem = SearchableItem.FromDataSet(searchableData);

          // Matching by description, not by stored id, keeps a filter usable after the database
          // renumbers its fields.
          searchableItem = currentCollection.MatchChild(searchableItem);

          if (searchableItem is SearchableField)
          {
            GaltaVan.DataSets.Value criterionData = subData.getValue("criterion");

            SearchFieldCriterion fieldCriterion = SearchFieldCriterion.FromDataSet(
              ((SearchableField)searchableItem).FieldId, criterionData);

            criterionCollection.Add(fieldCriterion);
          }
          else if (searchableItem is SearchableCollection)
          {
            GaltaVan.DataSets.VectorValue subCollection = subData.getVector("criterions");
            SearchCriterionCollection subCriterionCollection = new SearchCriterionCollection(((SearchableCollection)searchableItem).CollectionId);
            InitCriterionCollection(subCollection, subCriterionCollection, (SearchableCollection)searchableItem);
            criterionCollection.Add(subCriterionCollection);
          }
        }
      }
      catch (InvalidCastException e)
      {
        throw new GaltaVan.DataSets.DataSetException("Invalid format of dataset", e);
      }
    }
    #endregion

    #endregion

    /// <summary>
    /// Depth-first collection of all fields in collection order, including nested collections.
    /// </summary>
    private void GetAllFields(SearchableCollection searchableCollection, System.Collections.ArrayList dest)
    {
      foreach (SearchableItem item in searchableCollection)
      {
        if (item is SearchableField)
          dest.Add(item);

        if (item is SearchableCollection)
          GetAllFields((SearchableCollection)item, dest);
      }
    }
    
    #region UpdateFieldNames()

    /// <summary>
    /// Field to display caption, rebuilt by UpdateFieldNames; GetUniqueFieldName returns null for a
    /// field not in it.
    /// </summary>
    private Hashtable uniqueFieldNames = new Hashtable();
    private void UpdateFieldNames(SearchableCollection searchableCollection)
    {
      ArrayList allFields = new ArrayList();
      GetAllFields(searchableCollection, allFields);

      // The last text field whose path is "_filename" wins, and -1 remains when there is none.
      this.filenameFieldId = -1;
      foreach (SearchableField field in allFields)
      {
        if (field.ValueType == DbValueType.Text && field.Path == "_filename")
        {
          this.filenameFieldId = field.FieldId;
        }
      }
      
      Hashtable names = new Hashtable();
      Hashtable ambigiousNames = new Hashtable();

      // Gives each field the shortest dotted suffix of its localized path that no other field
      // shares. Example: "Sample.Temp" and "Ref.Temp" both take "Temp" first; the clash marks
      // "Temp" ambiguous and the pass restarts, so the fields get "Sample.Temp" and "Ref.Temp".
      while (true)
      {
        uniqueFieldNames.Clear();
        names.Clear();

        bool findUniquePath = false;
        foreach (SearchableField field in allFields)
        {
          string uniqueName = field.LocalizedPath;
          SearchableCollection parentCollection = field.Parent;
          // The full name joins the localized paths of all ancestors with dots, skipping ancestors
          // whose localized path is empty.
          while (parentCollection != null)
          {
            if (parentCollection.LocalizedPath.Length > 0)
              uniqueName = parentCollection.LocalizedPath + "." + uniqueName;
            parentCollection = parentCollection.Parent;
          }

          int index = uniqueName.Length;
          string uniqueKey;
          bool existsAmbigiously;
          // The suffix grows one segment at a time from the right while the current one is marked
          // ambiguous; with no dot left the whole path is used.
          do
          {
            index = uniqueName.LastIndexOf('.', index - 1);
            uniqueKey = uniqueName.Substring(index + 1);
            existsAmbigiously = ambigiousNames.Contains(uniqueKey);
          }
          while (existsAmbigiously && index >= 0);

          // When even the whole path is ambiguous the else branch takes it as is, so fields with
          // identical full paths share a caption and the loop still ends.
          if (!existsAmbigiously)
          {
            if (names.Contains(uniqueKey))
            {
              ambigiousNames.Add(uniqueKey, null);
              findUniquePath = true;
              // The first new clash restarts the whole pass, because names given earlier in this
              // pass may now be ambiguous as well.
              break;
            }
            else
            {
              names.Add(uniqueKey, null);
              uniqueFieldNames.Add(field, uniqueKey);
            }
          }
          else
          {
            uniqueFieldNames.Add(field, uniqueKey);
          }
        }
        if (!findUniquePath)
          break;
      }
    }

    private string GetUniqueFieldName(SearchableField field)
    {
      return (string)uniqueFieldNames[field];
    }
    #endregion

    #region CreateProjectNode()

    /// <summary>
    /// Creates the node for a project and, recursively, its children, registering every project in
    /// currentProjects. The root is shown under DbProject.RootName; the previously selected project
    /// is found again by id, since the refreshed tree may hold different objects.
    /// </summary>
    private TreeNode CreateProjectNode(DbProject project, DbProject prevSelectedProject, ref TreeNode newSelectedNode)
    {
      currentProjects[project.ProjectId] = project;
      string displayName = project.ProjectId != DbProjectId.Root ? project.Name : DbProject.RootName;
      TreeNode projectNode = new TreeNode(displayName);
      projectNode.ImageIndex = 0;
      projectNode.Tag = project;

      if (prevSelectedProject != null && project.ProjectId == prevSelectedProject.ProjectId)
      {
        newSelectedNode = projectNode;
      }

      DbProject[] childProjects = project.GetChildProjects();
      for (int i = 0; i < childProjects.Length; i++)
      {
        projectNode.Nodes.Add(CreateProjectNode(childProjects[i], prevSelectedProject, ref newSelectedNode));
      }

      return projectNode;
    }

    #endregion

    #region UpdateProjectTree()

    /// <summary>
    /// Rebuilds the project tree from the root and keeps the selection on the project with the same
    /// id, falling back to the root. Setting SelectedNode raises AfterSelect, and the
    /// SelectedProject setter compares by reference, so new DbProject objects for the same project
    /// start a search.
    /// </summary>
    private void UpdateProjectTree(DbProject rootProject)
    {
      TreeNode selectedNode = projectTreeView.SelectedNode;
      DbProject selectedProject = null;
      if (selectedNode != null)
      {
        selectedProject = (selectedNode.Tag as DbProject);
      }

      projectTreeView.Nodes.Clear();
      TreeNode newSelectedNode = null;
      currentProjects.Clear();
      TreeNode rootNode = CreateProjectNode(rootProject, selectedProject, ref newSelectedNode);
      projectTreeView.Nodes.Add(rootNode);

      if (newSelectedNode != null)
      {
        projectTreeView.SelectedNode = newSelectedNode;
      }
      else
      {
        projectTreeView.SelectedNode = rootNode;
      }
      foreach (TreeNode node in projectTreeView.Nodes)
      {
        node.Expand();
      }
    }
    #endregion

    #region db_ProjectsChanged()

    private void db_ProjectsChanged(object sender, EventArgs e)
    {
      DbProject rootProject = resultsDb.GetProjectRoot();
      UpdateProjectTree(rootProject);
    }
    #endregion

    #region GetFieldByName()

    /// <summary>
    /// Finds a field by dotted Path. Fields match on the exact path; for a collection accepted by
    /// DotStrMatch, the collection path and the following dot are cut off before recursing.
    /// Example: path "a.b.c" and collection "a.b" search "c" inside that collection. Null when
    /// nothing matches.
    /// </summary>
    private SearchableField GetFieldByName(SearchableCollection searchableItems, string path)
    {
      for (int i = 0; i < searchableItems.Count; i++)
      {
        SearchableItem searchableItem = searchableItems[i];
        if (searchableItem is SearchableField)
        {
          SearchableField searchableField = searchableItem as SearchableField;
          if (searchableField.Path == path)
            return searchableField;
        }
        else if (searchableItem is SearchableCollection)
        {
          SearchableCollection searchableCollection = (SearchableCollection)searchableItem;
          if (StringUtilities.DotStrMatch(searchableCollection.Path, path))
          {
            path = path.Substring(searchableCollection.Path.Length + 1);

            SearchableField searchableField = GetFieldByName(searchableCollection, path);
            if (searchableField != null)
              return searchableField;
          }
        }
      }

      return null;
    }
    #endregion

    #region GetCollectionByName()

    /// <summary>
    /// Same scheme as GetFieldByName but for collections: an exact path returns the collection, a
    /// matching prefix is cut off and the search continues inside it.
    /// </summary>
    private SearchableCollection GetCollectionByName(SearchableCollection searchableItems, string path)
    {
      for (int i = 0; i < searchableItems.Count; i++)
      {
        SearchableItem searchableItem = searchableItems[i];
        if (searchableItem is SearchableCollection)
        {
          SearchableCollection searchableCollection = (SearchableCollection)searchableItem;

          if (searchableCollection.Path == path)
            return searchableCollection;
          else if (StringUtilities.DotStrMatch(searchableCollection.Path, path))
          {
            path = path.Substring(searchableCollection.Path.Length + 1);

            SearchableCollection foundCollection = GetCollectionByName(searchableCollection, path);
            if (foundCollection != null)
              return foundCollection;
          }
        }
      }

      return null;
    }
    #endregion

    #region AppendPathKey()

    /// <summary>
    /// Joins dotted path keys; a null or empty base returns the key alone. Example: ("Sample",
    /// "Temp") gives "Sample.Temp".
    /// </summary>
    private static string AppendPathKey(string path, string key)
    {
      if (path == null || path.Length == 0)
        return key;

      return path + '.' + key;
    }
    #endregion

    #region GetLastKey()

    /// <summary>
    /// Example: "Sample.Temp.Max" gives "Max"; a path without a dot is returned whole.
    /// </summary>
    private static string GetLastKey(string path)
    {
      int index = path.LastIndexOf('.');
      if (index >= 0 && index < path.Length)
        return path.Substring(index + 1);

      return path;
    }
    #endregion

    #region StripLastKey()

    /// <summary>
    /// Example: "Sample.Temp.Max" gives "Sample.Temp"; a path without a dot, or with only a leading
    /// dot, gives "".
    /// </summary>
    private static string StripLastKey(string path)
    {
      int index = path.LastIndexOf('.');
      if (index > 0)
        return path.Substring(0, index);

      return "";
    }
    #endregion

    #region InsertAtSortedPosition()

    /// <summary>
    /// Inserts before the first node whose text sorts after it, ignoring case, so nodes with equal
    /// text go after the existing ones; the list stays sorted only if all insertions use this
    /// method.
    /// </summary>
    private static void InsertAtSortedPosition(TreeNodeCollection nodes, TreeNode node)
    {
      for (int i = 0; i < nodes.Count; i++)
      {
        if (node.Text.ToLower().CompareTo(nodes[i].Text.ToLower()) < 0)
        {
          nodes.Insert(i, node);
          return;
        }
      }
      nodes.Add(node);
    }
    #endregion

    /// <summary>
    /// Entering the outermost suspension starts with nothing pending. Example: Suspend, Suspend,
    /// three PerformSearch calls, Resume (count 1, nothing happens), Resume (count 0, one search).
    /// </summary>
    public void SuspendSearch()
    {
      if (this.searchSuspendCount == 0)
        pendingSearch = false;

      this.searchSuspendCount++;
    }

    public void ResumeSearch()
    {
      // Calls must be paired with SuspendSearch; an unmatched resume throws instead of letting the
      // count go negative.
      if (this.searchSuspendCount <= 0)
        throw new InvalidOperationException("Cannot resume search if it has not been suspended.");

      this.searchSuspendCount--;
      if (this.searchSuspendCount == 0 && this.pendingSearch)
      {
        this.PerformSearch();
      }
    }

    #region TreeNodeSelected()

    private void TreeNodeSelected(object sender, TreeViewEventArgs e)
    {
      // Collection nodes carry no Tag, so only field nodes enable the Add button.
      addButton.Enabled = (e.Node.Tag is SearchableField);
    }
    #endregion

    #region SelectCriterionCollection()

    /// <summary>
    /// Picks the criterion collection that receives a new criterion for fieldId under the given
    /// searchable collection. At the root (id -1) it returns SearchItems, or null when that field
    /// is already there. Below the root it reuses the single existing group for that collection
    /// unless it already holds the field; with no group, a clash, or several groups it creates a
    /// new group under the parent. Example: adding field 7 of collection 3 twice puts the second
    /// criterion into a second group for collection 3.
    /// </summary>
    private SearchCriterionCollection SelectCriterionCollection(SearchableCollection searchableCollection, int fieldId)
    {
      if (searchableCollection.CollectionId == -1)
      {
        if (searchDefinition.SearchItems.ContainsField(fieldId))
        {
          return null;
        }

        return searchDefinition.SearchItems;
      }

      SearchCriterionCollection currentCollection = null;
      SearchCriterionCollection[] currentCollections = searchDefinition.SearchItems.GetCollections(searchableCollection.CollectionId, true);
      if (currentCollections.Length == 0)
      {
        // The parent is chosen with fieldId -1, so an existing single parent group is reused and a
        // missing one is created on the way up.
        SearchCriterionCollection parentCriterionCollection = SelectCriterionCollection(searchableCollection.Parent, -1);
        currentCollection = new SearchCriterionCollection(searchableCollection.CollectionId);
        parentCriterionCollection.Add(currentCollection);
      }
      else if (currentCollections.Length == 1)
      {
        if (fieldId == -1 || !currentCollections[0].ContainsField(fieldId))
        {
          currentCollection = currentCollections[0];
        }
        else
        {
          SearchCriterionCollection parentCriterionCollection = SelectCriterionCollection(searchableCollection.Parent, -1);
          currentCollection = new SearchCriterionCollection(searchableCollection.CollectionId);
          parentCriterionCollection.Add(currentCollection);
        }
      }
      else
      {
        SearchCriterionCollection parentCriterionCollection = SelectCriterionCollection(searchableCollection.Parent, -1);
        currentCollection = new SearchCriterionCollection(searchableCollection.CollectionId);
        parentCriterionCollection.Add(currentCollection);
      }

      return currentCollection;
    }
    #endregion

    #region CreateCriterionCollection()

    /// <summary>
    /// Finds or builds the criterion group for a field dropped onto a specific group in the
    /// selection panel. If the target group is for the field's own collection it is used; otherwise
    /// a chain of new groups is created down from the nearest ancestor whose id equals the
    /// target's, or from SearchItems. Example: a field of C2 (child of C1) dropped on a C1 group
    /// gets a new C2 group inside that C1 group.
    /// </summary>
    private SearchCriterionCollection CreateCriterionCollection(SearchCriterionCollection baseCriterionCollection,
      SearchableCollection collection)
    {
      if (baseCriterionCollection != null && collection.CollectionId == baseCriterionCollection.CollectionId)
      {
        return baseCriterionCollection;
      }
      else if (collection.Parent == null)
      {
        return searchDefinition.SearchItems;
      }
      else
      {
        SearchCriterionCollection parentCriterionCollection = CreateCriterionCollection(baseCriterionCollection, collection.Parent);
        SearchCriterionCollection newCriterionCollection = new SearchCriterionCollection(collection.CollectionId);
        parentCriterionCollection.Add(newCriterionCollection);
        return newCriterionCollection;
      }
    }
    #endregion

    #region AddRequestedField()

    /// <summary>
    /// Adds a result column for a field unless it already has one, in which case the existing
    /// column is returned and no search starts. The rows are cleared because they lack the new
    /// column; the search triggered below refills them.
    /// </summary>
    private GridColumn AddRequestedField(SearchableField field, int columnIndex)
    {
      GridColumn existingColumn = gridView.Columns[field.FieldId.ToString()];
      if (existingColumn != null)
        return existingColumn;
      this.updateBestFit = true;
      this.gridControl.BeginUpdate();

      resultsTable.Clear();

      string caption = this.GetUniqueFieldName(field);
      GridColumn gridColumn = gridView.Columns.Add();
      gridColumn.Caption = caption;
      gridColumn.FieldName = field.FieldId.ToString();
      gridColumn.ColumnEdit = repositoryItemTextEdit;
      gridColumn.OptionsColumn.AllowSort = DefaultBoolean.True;
      gridColumn.SortMode = ColumnSortMode.Custom;
      // Out-of-range positions append the column. Example: with 3 visible columns, an index of -1
      // or 5 becomes 3, while 1 inserts it as the second column.
      if (columnIndex < 0 || columnIndex >= gridView.VisibleColumns.Count)
        gridColumn.VisibleIndex = gridView.VisibleColumns.Count;
      else
        gridColumn.VisibleIndex = columnIndex;

      // Float fields show their values through DoubleFormatter with the field's unit, and time
      // fields through AbsTimeFormatter; other values display as stored.
      if (field is SearchableFloatField)
      {
        SearchableFloatField floatField = (SearchableFloatField)field;
        gridColumn.DisplayFormat.FormatType = FormatType.Custom;
        gridColumn.DisplayFormat.Format = new DoubleFormatter(Unit.Create(floatField.Unit), floatField.DefaultPrefix != Prefix.UNDEFINED);
        gridColumn.Style = gridControl.Styles["NumberColumn"]; 
      }
      else if (field is SearchableTimeField)
      {
        gridColumn.DisplayFormat.FormatType = FormatType.Custom;
        gridColumn.DisplayFormat.Format = new AbsTimeFormatter(TimeBase.Minutes);
      }
      DataColumn newColumn = resultsTable.Columns.Add(field.FieldId.ToString(), typeof(object));
      newColumn.ReadOnly = false;

      // The request is recorded in the definition, so the next search returns a value for this
      // column at the matching position.
      searchDefinition.AddRequestedField(field.FieldId);
      
      this.DoAutoSave();
      this.PerformSearch();

      this.gridControl.EndUpdate();

      return gridColumn;
    }
    #endregion

    #region DeleteRequestedField()

    /// <summary>
    /// Removes a column from the grid, the table and the definition. FieldName holds the field id
    /// as text, which is parsed back here. The search is suspended so the PerformSearch call only
    /// marks a request that ResumeSearch then runs.
    /// </summary>
    private void DeleteRequestedField(GridColumn gc)
    {
      this.gridControl.BeginUpdate();
      this.SuspendSearch();
      int fieldId = int.Parse(gc.FieldName);
      
      gridView.Columns.Remove(gc);

      resultsTable.Columns.Remove(gc.FieldName);

      searchDefinition.RemoveRequestedField(fieldId);
      this.DoAutoSave();
      this.PerformSearch();
      this.ResumeSearch();
      this.gridControl.EndUpdate();
    }

    #endregion


    #region UpdateRequestedFields()

    /// <summary>
    /// Rebuilds all grid and table columns from RequestedFields. With a layout, the second loop
    /// applies it by position, which works because the columns were just added in RequestedFields
    /// order. fieldLayout must have one entry per requested field, and every requested id must
    /// exist in searchableCollection.
    /// </summary>
    private void UpdateRequestedFields(FieldLayoutEntry[] fieldLayout)
    {
      this.SuspendSearch();
      this.gridControl.BeginUpdate();

      // Grouping is removed from the old columns before they are cleared.
      foreach (GridColumn gridColumn in gridView.Columns)
        gridColumn.GroupIndex = -1;

      resultsTable.Clear();
      resultsTable.Columns.Clear();
      resultsTable.Columns.Add("resultEntry", typeof(SearchResult.ResultEntry));
      gridView.Columns.Clear();
      this.filenameColumn = null;

      int[] requestedFields = searchDefinition.RequestedFields;
      for (int i = 0; i < requestedFields.Length; i++)
      {
        SearchableField requestedField = searchableCollection.GetField(requestedFields[i], true);
        string caption = this.GetUniqueFieldName(requestedField);
        GridColumn gridColumn = gridView.Columns.Add();
        gridColumn.Caption = caption;
        gridColumn.FieldName = requestedField.FieldId.ToString();
        // The first requested field gets the "FilenameColumn" style; a float field in that
        // position takes the number style instead.
        if (i == 0)
        {
          gridColumn.Style = this.gridControl.Styles["FilenameColumn"];
        }
        gridColumn.OptionsColumn.AllowSort = DefaultBoolean.True;
        gridColumn.SortMode = ColumnSortMode.Custom;

        if (requestedField is SearchableFloatField)
        {
          SearchableFloatField floatField = (SearchableFloatField)requestedField;
          gridColumn.DisplayFormat.FormatType = FormatType.Custom;
          gridColumn.DisplayFormat.Format = new DoubleFormatter(Unit.Create(floatField.Unit), floatField.DefaultPrefix != Prefix.UNDEFINED);
          gridColumn.Style = gridControl.Styles["NumberColumn"]; 
        }
        else if (requestedField is SearchableTimeField)
        {
          gridColumn.DisplayFormat.FormatType = FormatType.Custom;
          gridColumn.DisplayFormat.Format = new AbsTimeFormatter(TimeBase.Minutes);
        }
        if (fieldLayout == null)
        {
          gridColumn.VisibleIndex = gridView.VisibleColumns.Count;
        }

        Type tableType = typeof(object);
        // The filename column is typed as string and remembered so it can be sized again after the
        // automatic column sizing.
        if (requestedField.Path == "_filename")
        {
          this.filenameColumn = gridColumn;
          tableType = typeof(string);
        }
        DataColumn newColumn = resultsTable.Columns.Add(requestedField.FieldId.ToString(), tableType);
        newColumn.ReadOnly = false;
      }

      if (fieldLayout != null)
      {
        for (int i = 0; i < requestedFields.Length; i++)
        {
          GridColumn gridColumn = gridView.Columns[i];
          // Widths of 0 or less, such as the -1 used for missing data, keep the default width.
          if (fieldLayout[i].width > 0)
          {
            gridColumn.Width = fieldLayout[i].width;
          }
          gridColumn.SortOrder = fieldLayout[i].sortOrder;
          gridColumn.VisibleIndex = fieldLayout[i].visibleIndex;
          gridColumn.GroupIndex = fieldLayout[i].groupIndex;
        }

      }

      // Only marks a request while suspended; ResumeSearch starts it when this is the outermost
      // suspension.
      this.PerformSearch();
      this.ResumeSearch();
      this.gridControl.EndUpdate();
    }
    #endregion

    #region ShowProgress(), HideProgress()

    /// <summary>
    /// Prepares the "Retrieving data..." panel over the grid's rows, inset by 56 pixels plus
    /// borders at the top and by border and scroll bar sizes at the other edges. The panel stays
    /// hidden; the timer shows it after 250 ms, so short searches never flash it.
    /// </summary>
    private void ShowProgress()
    {
      if (!showingProgress)
      {
        this.messagePanel.Visible = false;
        Rectangle bounds = this.gridControl.Bounds;
        Size borderSize = SystemInformation.Border3DSize;
        RectangleUtil.setTop(ref bounds, bounds.Top + 56 + 2 * borderSize.Height);
        bounds.Height -= 2 * borderSize.Height + SystemInformation.HorizontalScrollBarHeight;
        RectangleUtil.setLeft(ref bounds, bounds.Left + 2 * borderSize.Width);
        bounds.Width -= 2 * borderSize.Width + SystemInformation.VerticalScrollBarWidth;
        messagePanel.Bounds = bounds;
        messageLabel.Text = "Retrieving data...";
        showingProgress = true;
        timer.Interval = 250; // Show after a quarter of a second
        timer.Start();
      }
    }

    /// <summary>
    /// Stops the animation and hides the panel; repeated calls have no effect.
    /// </summary>
    private void HideProgress()
    {
      if (showingProgress)
      {
        showingProgress = false;
        messagePanel.Visible = false;
        timer.Stop();
      }
    }
    #endregion

    /// <summary>
    /// True when any valid criterion at any depth uses a negative field id; PerformSearch then
    /// sends nothing to the database and leaves the grid empty.
    /// </summary>
    private bool HasClientCriterions(SearchCriterionCollection searchItems)
    {
      for (int i = 0; i < searchItems.Count; i++)
      {
        SearchCriterionBase criterion = searchItems[i];
        if (criterion is SearchFieldCriterion)
        {
          SearchFieldCriterion fieldCriterion = (SearchFieldCriterion)criterion;
          if (fieldCriterion.FieldId < 0 && fieldCriterion.IsValid)
            return true;
        }
        else if (criterion is SearchCriterionCollection)
        {
          bool hasClientCriterions = HasClientCriterions((SearchCriterionCollection)criterion);
          if (hasClientCriterions)
            return true;
        }
      }

      return false;
    }

    #region PerformSearch()

    /// <summary>
    /// Starts a new asynchronous search, or only records the request while suspended. The grid is
    /// cleared first, any running search is cancelled, and BeginSearch gets a callback object;
    /// results arrive later through db_SearchCallback.
    /// </summary>
    private void PerformSearch()
    {
      if (this.searchSuspendCount > 0)
      {
        this.pendingSearch = true;
        return;
      }
      dbgLogger.Info("PerformSearch begin");
      this.pendingSearch = false;
      this.ShowProgress();

      this.gridControl.BeginUpdate();
      // A table with only the resultEntry column means no field is requested, so every grid column
      // is removed.
      if (resultsTable.Columns.Count == 1)
        gridView.Columns.Clear();
      // Old rows are removed even when the search is then skipped, so the grid never shows results
      // for other settings.
      resultsTable.Clear();
      this.gridControl.EndUpdate();

      IResultsDatabase resultsDb = this.resultsDb;
      // No database, or criteria with negative field ids, ends the search here with an empty grid.
      if (resultsDb == null || HasClientCriterions(searchDefinition.SearchItems))
      {
        HideProgress();
        return;
      }
      
      AsyncSearch asyncSearch = this.runningSearch;
      if (asyncSearch != null)
      {
        dbgLogger.Info("Search already in progress, cancelling previous search.");
        // runningSearch is cleared before cancelling, so even if the cancel fails or the old
        // search still completes, its callback no longer matches and is ignored.
        this.runningSearch = null;
        try
        {
          resultsDb.CancelSearch(asyncSearch);
          dbgLogger.Info("Previous search cancelled.");
        }
        catch (Exception e)
        {
          if (ExceptionManager.IsCommunicationException(e))
          {
            ConnectionLost();
          }
          else
          {
            throw;
          }
        }
      }

      try
      {
        dbgLogger.Info("Beginning new search.");
        // The definition object itself is passed; the new AsyncSearch becomes the only one whose
        // completion db_SearchCallback accepts.
        this.runningSearch = resultsDb.BeginSearch(searchDefinition,
          this.MaxSearchResultEntries,
          new SearchCallbackClass(this));
        dbgLogger.Info("New search has begun.");
      }
      catch (Exception e)
      {
        if (ExceptionManager.IsCommunicationException(e))
        {
          ResultsDbProvider.ConnectionLost();
        }
        else
        {
          throw;
        }
      }
      dbgLogger.Info("PerformSearch end.");
    }
    #endregion

    private delegate void SearchCallback(AsyncSearch asyncSearch);
    #region SearchCallback

    /// <summary>
    /// Deriving from MarshalByRefObject means that across .NET remoting the database gets a proxy
    /// to this object, not a copy, so SearchFinished runs here and can reach the owning control.
    /// </summary>
    private class SearchCallbackClass : MarshalByRefObject, ISearchCallback
    {
      private SearchControl owner;

      internal SearchCallbackClass(SearchControl owner)
      {
        this.owner = owner;
      }

      public void SearchFinished(AsyncSearch asyncSearch)
      {
        // BeginInvoke queues db_SearchCallback on the control's UI thread without waiting, and it
        // needs the window handle, which is why searching stays suspended until OnHandleCreated.
        owner.BeginInvoke(new SearchCallback(owner.db_SearchCallback), new object[] { asyncSearch });
      }
    }


    #region db_SearchCallback()

    /// <summary>
    /// Loads a completed search into the grid on the UI thread, then reconciles the file selection
    /// with the new results and raises AvailableFilesChanged.
    /// </summary>
    private void db_SearchCallback(AsyncSearch asyncSearch)
    {
      dbgLogger.Info("db_SearchCallback begin");
      // A callback for a search that was replaced or cancelled is ignored.
      if (!object.Equals(asyncSearch, this.runningSearch))
      {
        dbgLogger.Info("Ignoring search result (cancelled)");
        return;
      }

      this.runningSearch = null;
      IResultsDatabase resultsDb = this.resultsDb;
      SearchResult result = null;
      try
      {
        result = resultsDb.EndSearch(asyncSearch);
        dbgLogger.Info("EndSearch called.");
      }
      catch (TooManyResultEntriesException)
      {
        dbgLogger.Info("Too many results.");
        // The rows were already cleared by PerformSearch, so the grid stays empty and the message
        // replaces the progress display.
        ShowMessage("Too many entries matched the selected criteria, try to narrow the search by selecting more specific project or by using stricter filters.");
        return;
      }
      catch (Exception e)
      {
        if (ExceptionManager.IsCommunicationException(e))
        {
          ConnectionLost();
        }
        else
        {
          dbgLogger.Error("Failed to invoke EndSearch on the database.", e);
          MessageBox.Show("Failed to perform seach, due to:\n\n" + e, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }
        return;
      }

      dbgLogger.Info("Updating search results UI.");
      this.gridControl.BeginUpdate();
      resultsTable.Clear();

      // One buffer reused for every row: index 0 holds the entry and index j + 1 the j-th
      // requested field, matching the table's column order. DataRowCollection.Add copies the
      // values, so reusing the array is fine.
      object[] rowData = new object[searchDefinition.RequestedFields.Length + 1];

      SearchResult.ResultEntry[] entries = result.Entries;
      for (int i = 0; i<entries.Length;i++)
      {
        // Every 20 rows the UI processes pending messages. If the user started a new search
        // meanwhile, runningSearch is set again and loading stops, leaving currentSearchResult
        // unchanged.
        if (i % 20 == 0)
        {
          Application.DoEvents();
          if (this.runningSearch != null)
          {
            this.gridControl.EndUpdate();
            return;
          }
        }
        SearchResult.ResultEntry entry = entries[i];
        rowData[0] = entry;

        for (int j = 0; j < entry.RequestedFields.Length; j++)
        {
          int newIndex = j + 1;
          object requestedField = entry.RequestedFields[j];
          // Cell values: DBNull becomes "", an object array becomes an ArrayEntry shown as a
          // dropdown, null becomes "N/A", and anything else is shown as it is.
          if (requestedField is DBNull)
          { // Not found
            rowData[newIndex] = "";
          }
          else if (requestedField is Object[])
          {
            rowData[newIndex] = new ArrayEntry((object[])requestedField);
          }
          else if (requestedField != null)
          {
            // With hidden extensions the filename column shows "run1" for "run1.rslt".
            if (this.searchDefinition.RequestedFields[j] == this.filenameFieldId && this.hiddenExtension)
              requestedField = Path.GetFileNameWithoutExtension((string)requestedField);

            rowData[newIndex] = requestedField;
          }
          else
          { // Parent was removed
            rowData[newIndex] = "N/A";
          }
        }

        resultsTable.Rows.Add(rowData);
      }

      // Automatic sizing runs once, on the first non-empty result after columns were added; the
      // filename column is sized again afterwards.
      if (entries.Length > 0 && updateBestFit)
      {
        gridView.BestFitColumns();
        if (this.filenameColumn != null)
          this.filenameColumn.BestFit();
        updateBestFit = false;
      }

      // The result is stored only after all rows are loaded, so GetAvailableFiles and
      // UpdateSelection never see a half-loaded grid.
      this.currentSearchResult = result;
      this.gridControl.EndUpdate();
      dbgLogger.Info("Search results UI updated.");

      this.HideProgress();

      bool selectionsChanged = false;
      DbFile[] availableFiles = this.GetAvailableFiles();
      // Selected files missing from the new results are replaced, when a project is selected, by a
      // name-only placeholder in that project with Guid.Empty. Example: "run1" (id g) in project
      // P, after switching to Q, becomes "run1" in Q with an empty id. A file that is already such
      // a placeholder for Q stays as it is and raises no event.
      for (int i = 0; i < selectedFiles.Length; i++)
      {
        DbFile selectedFile = selectedFiles[i];

        if (this.SelectedProject != null && !ArrayUtilities.Contains(availableFiles, selectedFile))
        {
          if (selectedFile.FileId != Guid.Empty || this.SelectedProject.Path != selectedFile.Project)
          {
            this.selectedFiles[i] = new DbFile(selectedFile.Name,
              this.SelectedProject.Path, Guid.Empty);
            selectionsChanged = true;
          }
        }
      }
      if (selectionsChanged)
      {
        this.OnSelectionChanged(EventArgs.Empty);
      }
        
      // Raised after every loaded result, whether or not the set of files changed.
      this.OnAvailableFilesChanged(EventArgs.Empty);

      dbgLogger.Info("db_SearchCallback end.");


    }
    #endregion

    #endregion

    #region ShowFilter()

    private void ShowFilter()
    {
      // Showing and hiding are ignored while the filter is disabled, so filterShown keeps the last
      // user choice.
      if (!enableFilter)
        return;

      if (!filterShown)
      {
        filterShown = true;
        topPanel.Visible = true;
        showFilterButton.Text = "Hide filter <<";
      }
    }
    #endregion

    #region HideFilter()

    private void HideFilter()
    {
      if (!enableFilter)
        return;

      if (filterShown)
      {
        filterShown = false;
        topPanel.Visible = false;
        showFilterButton.Text = "Show filter >>";
      }
    }
    #endregion

    #region OnFilterChanged()

    /// <summary>
    /// When the criteria are changed by hand while a named filter is selected, the combo switches
    /// to "(custom)". updatingFilters stops that switch from loading anything.
    /// </summary>
    protected void OnFilterChanged(EventArgs e)
    {
      if (this.filterComboBox.SelectedItem != customFilter)
      {
        this.updatingFilters = true;
        this.filterComboBox.Items.Add(customFilter);
        this.filterComboBox.SelectedItem = customFilter;
        this.updatingFilters = false;
      } 
    }
    #endregion

    #region OnHandleCreated()

    protected override void OnHandleCreated(EventArgs e)
    {
      base.OnHandleCreated(e);

      // Releases the suspension taken in the constructor; a search requested during setup runs now
      // that BeginInvoke has a handle.
      this.ResumeSearch();
    }
    #endregion

    #region OnHandleDestroyed()

    protected override void OnHandleDestroyed(EventArgs e)
    {
      // Suspends again before the handle goes away, so no search is started without a handle; a
      // recreated handle resumes through OnHandleCreated, keeping the counter balanced.
      this.SuspendSearch();

      base.OnHandleDestroyed(e);
    }
    #endregion
    
    #region UpdateFilterList()

    /// <summary>
    /// Placeholder entry for settings that do not come from a saved filter; it is never saved, is
    /// added to the combo when needed, and is removed when a named filter is chosen.
    /// </summary>
    private GaltaVan.LabAssistant.UI.AppDataFile customFilter 
      = new AppDataFile("(custom)", "(custom)",
      AppDataLocation.Internal, CultureInfo.CurrentCulture);

    /// <summary>
    /// Refills the combo from the file set, keeping the previous item when it still exists or else
    /// the item at the same index clamped to the end. Example: previous index 4 with 3 items
    /// selects index 2. Selecting by index raises SelectedIndexChanged, which loads that filter
    /// unless updatingFilters is set.
    /// </summary>
    private void UpdateFilterList()
    {
      if (appDataName == null || appDataName.Length == 0)
      {
        this.bnSaveFilter.Enabled = false;
      }
      else
      {
        this.bnSaveFilter.Enabled = true;
      }
      this.filterComboBox.BeginUpdate();
      AppDataFile selectedFile = this.filterComboBox.SelectedItem as AppDataFile;
      int oldIndex = this.filterComboBox.SelectedIndex;
      this.filterComboBox.Items.Clear();
      filterComboBox.Items.AddRange(filterFileset.GetFiles());

      if (selectedFile != null)
      {
        if (filterComboBox.Items.Contains(selectedFile))
        {
          filterComboBox.SelectedItem = selectedFile;
        }
        else if (filterComboBox.Items.Count > 0)
        {
          this.filterComboBox.SelectedIndex = Math.Min(oldIndex, filterComboBox.Items.Count-1);
        }
      }
      this.filterComboBox.Sorted = true;

      this.filterComboBox.EndUpdate();
    }
    #endregion
    
    /// <summary>
    /// Shows a text message in the progress panel with the progress bar hidden; it stays until
    /// ShowProgress hides the panel for the next search.
    /// </summary>
    private void ShowMessage(string message)
    {
      HideProgress();
      messageLabel.Text = message;
      progressBar2.Visible = false;
      messagePanel.Visible = true;
    }

    private void ConnectionLost()
    {
      ResultsDbProvider.ConnectionLost();
    }

    #region PreferredLanguage

    /// <summary>
    /// Get or set the preferred language for display of field names and collection.
    /// </summary>
    public System.Globalization.CultureInfo PreferredLanguage
    {
      get { return this.language; }
      set { this.language = value; }
    }

    #endregion 

    #region MaxSearchResultEntries

    public int MaxSearchResultEntries
    {
      get { return maxSearchResultEntries; }
      set
      {
        // Zero or negative limits are rejected; a new value takes effect at the next BeginSearch.
        if (value <= 0)
        {
          throw new ArgumentOutOfRangeException("MaxSearchResultsEntries must be > 0");
        }
        else
        {
          maxSearchResultEntries = value;
        }
      }
    }


    #endregion

    #region UpdateDeleteEnabled()

    /// <summary>
    /// Deleting an internal filter needs admin level, a shared filter needs a configured shared
    /// folder, and any other location is always allowed. With no filter selected the button keeps
    /// its current state.
    /// </summary>
    private void UpdateDeleteEnabled()
    {
      AppDataFile file = this.filterComboBox.SelectedItem as AppDataFile;
      if (file != null)
      {
        if (file.Location == AppDataLocation.Internal)
        {
          bnDeleteFilter.Enabled = (LabAssistantSettings.UserLevel >= UserLevel.Admin);
        }
        else if (file.Location == AppDataLocation.Shared)
        {
          bnDeleteFilter.Enabled = (LabAssistantSettings.SharedApplicationDataFolder != null);
        }
        else
        {
          bnDeleteFilter.Enabled = true;
        }
      }
    }
    #endregion

    protected override void OnResize(EventArgs e)
    {
      base.OnResize(e);
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
      // Keeps the top panel at a fixed share of the height below the filter bar. Example: client
      // height 444 and filter bar 30 with ratio 0.5 give a 207-pixel top panel. When the layout
      // comes from the top panel itself, as after a splitter drag, the ratio is recomputed
      // instead, e.g. 150 / (150 + 258) ≈ 0.37.
      if (levent.AffectedControl != this.topPanel)
      {
        Size size = this.ClientSize;
        size.Height -= filterPanel.Height;
        this.topPanel.Height = (int)(size.Height * ratio);
      }
      else
      {
        ratio = (double)this.topPanel.Height / (this.topPanel.Height + this.bottomPanel.Height);
      }

      base.OnLayout(levent);
    }
    /// <summary>
    /// Persisted as "panelRatio" and restored by ParseSearchControlData.
    /// </summary>
    double ratio = 0.5;
    #region Dispose

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        if (projectViewContextMenu  != null)
        {
            // The context menu is detached from the tree before it is disposed.
            UICommandManager.MainBarManager.SetContextMenuEx(projectTreeView, null);
            projectViewContextMenu.Dispose();
        }

        // Handlers were only registered when Initialize succeeded, so they are only removed then.
        if (initialized)
        {
          try
          {
            resultsDb.SearchableCollectionChanged.Remove(new EventHandler(db_SearchableCollectionChanged));
            resultsDb.ProjectsChanged.Remove(new EventHandler(db_ProjectsChanged));
          }
          catch (Exception ex)
          {
            if (!ExceptionManager.IsCommunicationException(ex))
            {
              throw;
            }
            else
            {
              // Ignore communication exception since it might not be a problem, especially
              // when applications are shutting down.
            }
          }
        }
        if (components != null)
        {
          components.Dispose();
        }
        // The repository holding the shared text editor is disposed explicitly here.
        this.persistentRepository.Dispose();
      }
      base.Dispose(disposing);
    }
    #endregion

    #region Component Designer generated code
    /// <summary> 
    /// Required method for Designer support - do not modify 
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SearchControl));
      this.gridControl = new DevExpress.XtraGrid.GridControl();
      this.gridView = new DevExpress.XtraGrid.Views.Grid.GridView();
      this.persistentRepository = new DevExpress.XtraEditors.Repository.PersistentRepository(this.components);
      this.repositoryItemTextEdit = new DevExpress.XtraEditors.Repository.RepositoryItemTextEdit();
      this.topPanel = new System.Windows.Forms.Panel();
      this.panel3 = new System.Windows.Forms.Panel();
      this.cbOnlySignedFiles = new System.Windows.Forms.CheckBox();
      this.bnDeleteFilter = new DevExpress.XtraEditors.SimpleButton();
      this.bnSaveFilter = new DevExpress.XtraEditors.SimpleButton();
      this.searchSelectionPanel = new GaltaVan.LabAssistant.ResultsDb.UI.SearchSelectionPanel();
      this.verticalSplitter = new System.Windows.Forms.Splitter();
      this.treePanel = new System.Windows.Forms.Panel();
      this.label14 = new System.Windows.Forms.Label();
      this.addButton = new System.Windows.Forms.Button();
      this.treeView = new System.Windows.Forms.TreeView();
      this.bottomPanel = new System.Windows.Forms.Panel();
      this.messagePanel = new System.Windows.Forms.Panel();
      this.progressBar2 = new DevExpress.XtraEditors.ProgressBarControl();
      this.messageLabel = new System.Windows.Forms.Label();
      this.projectSplitter = new System.Windows.Forms.Splitter();
      this.projectPanel = new System.Windows.Forms.Panel();
      this.projectTreeView = new System.Windows.Forms.TreeView();
      this.folderImageList = new System.Windows.Forms.ImageList(this.components);
      this.panelRecursive = new System.Windows.Forms.Panel();
      this.cbRecursive = new System.Windows.Forms.CheckBox();
      this.xtraButton1 = new DevExpress.XtraEditors.SimpleButton();
      this.horizontalSplitter = new System.Windows.Forms.Splitter();
      this.filterPanel = new System.Windows.Forms.Panel();
      this.filterComboBox = new System.Windows.Forms.ComboBox();
      this.showFilterButton = new DevExpress.XtraEditors.SimpleButton();
      this.cbApplyFilter = new System.Windows.Forms.CheckBox();
      this.timer = new System.Windows.Forms.Timer(this.components);
      ((System.ComponentModel.ISupportInitialize)(this.gridControl)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.gridView)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.repositoryItemTextEdit)).BeginInit();
      this.topPanel.SuspendLayout();
      this.panel3.SuspendLayout();
      this.treePanel.SuspendLayout();
      this.bottomPanel.SuspendLayout();
      this.messagePanel.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.progressBar2.Properties)).BeginInit();
      this.projectPanel.SuspendLayout();
      this.panelRecursive.SuspendLayout();
      this.filterPanel.SuspendLayout();
      this.SuspendLayout();
      // 
      // gridControl
      // 
      this.gridControl.AllowDrop = true;
      this.gridControl.Dock = System.Windows.Forms.DockStyle.Fill;
      // 
      // 
      // 
      this.gridControl.EmbeddedNavigator.Name = "";
      this.gridControl.Location = new System.Drawing.Point(244, 0);
      this.gridControl.MainView = this.gridView;
      this.gridControl.Name = "gridControl";
      this.gridControl.Size = new System.Drawing.Size(410, 210);
      this.gridControl.Styles.AddReplace("FilenameColumn", new DevExpress.Utils.ViewStyleEx("FilenameColumn", "", new System.Drawing.Font("Microsoft Sans Serif", 8F), DevExpress.Utils.StyleOptions.StyleEnabled | DevExpress.Utils.StyleOptions.UseBackColor, System.Drawing.Color.WhiteSmoke, System.Drawing.SystemColors.WindowText, System.Drawing.Color.Empty, System.Drawing.Drawing2D.LinearGradientMode.Horizontal));
      this.gridControl.Styles.AddReplace("NumberColumn", new DevExpress.Utils.ViewStyleEx("NumberColumn", "", "", DevExpress.Utils.StyleOptions.StyleEnabled | DevExpress.Utils.StyleOptions.UseDrawEndEllipsis | DevExpress.Utils.StyleOptions.UseHorzAlignment | DevExpress.Utils.StyleOptions.UseVertAlignment | DevExpress.Utils.StyleOptions.UseWordWrap, false, false, false, DevExpress.Utils.HorzAlignment.Far, DevExpress.Utils.VertAlignment.Center, null, System.Drawing.SystemColors.Window, System.Drawing.SystemColors.WindowText, System.Drawing.Color.Empty, System.Drawing.Drawing2D.LinearGradientMode.Horizontal));
      this.gridControl.TabIndex = 0;
      this.gridControl.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.gridView});
      this.gridControl.Leave += new System.EventHandler(this.gridControl_Leave);
      this.gridControl.DragEnter += new System.Windows.Forms.DragEventHandler(this.gridControl_DragEnter);
      this.gridControl.DragDrop += new System.Windows.Forms.DragEventHandler(this.gridControl_DragDrop);
      this.gridControl.MouseUp += new System.Windows.Forms.MouseEventHandler(this.gridControl_MouseUp);
      this.gridControl.Enter += new System.EventHandler(this.gridControl_Enter);
      this.gridControl.MouseMove += new System.Windows.Forms.MouseEventHandler(this.gridControl_MouseMove);
      this.gridControl.MouseDown += new System.Windows.Forms.MouseEventHandler(this.gridControl_MouseDown);
      // 
      // gridView
      // 
      this.gridView.Appearance.FocusedCell.BackColor = System.Drawing.SystemColors.Highlight;
      this.gridView.Appearance.FocusedCell.ForeColor = System.Drawing.SystemColors.HighlightText;
      this.gridView.Appearance.FocusedCell.Options.UseBackColor = true;
      this.gridView.Appearance.FocusedCell.Options.UseForeColor = true;
      this.gridView.Appearance.HideSelectionRow.BackColor = System.Drawing.SystemColors.Control;
      this.gridView.Appearance.HideSelectionRow.Options.UseBackColor = true;
      this.gridView.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.None;
      this.gridView.GridControl = this.gridControl;
      this.gridView.Name = "gridView";
      this.gridView.OptionsBehavior.AutoSelectAllInEditor = false;
      this.gridView.OptionsCustomization.AllowFilter = false;
      this.gridView.OptionsDetail.EnableMasterViewMode = false;
      this.gridView.OptionsNavigation.AutoMoveRowFocus = false;
      this.gridView.OptionsSelection.MultiSelect = true;
      this.gridView.OptionsView.ColumnAutoWidth = false;
      this.gridView.OptionsView.ShowHorzLines = false;
      this.gridView.OptionsView.ShowIndicator = false;
      this.gridView.OptionsView.ShowVertLines = false;
      this.gridView.ShowButtonMode = DevExpress.XtraGrid.Views.Base.ShowButtonModeEnum.ShowForFocusedRow;
      this.gridView.ShowingEditor += new System.ComponentModel.CancelEventHandler(this.gridView_ShowingEditor);
      this.gridView.FocusedRowChanged += new DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventHandler(this.gridView_FocusedRowChanged);
      this.gridView.SelectionChanged += new DevExpress.Data.SelectionChangedEventHandler(this.gridView_SelectionChanged);
      this.gridView.DragObjectOver += new DevExpress.XtraGrid.Views.Base.DragObjectOverEventHandler(this.gridView_DragObjectOver);
      this.gridView.CustomColumnSort += new DevExpress.XtraGrid.Views.Base.CustomColumnSortEventHandler(this.gridView_CustomColumnSort);
      this.gridView.CustomRowCellEdit += new DevExpress.XtraGrid.Views.Grid.CustomRowCellEditEventHandler(this.gridView_CustomRowCellEdit);
      this.gridView.DragObjectStart += new DevExpress.XtraGrid.Views.Base.DragObjectStartEventHandler(this.gridView_DragObjectStart);
      this.gridView.DragObjectDrop += new DevExpress.XtraGrid.Views.Base.DragObjectDropEventHandler(this.gridView_DragObjectDrop);
      // 
      // persistentRepository
      // 
      this.persistentRepository.Items.AddRange(new DevExpress.XtraEditors.Repository.RepositoryItem[] {
            this.repositoryItemTextEdit});
      // 
      // repositoryItemTextEdit
      // 
      this.repositoryItemTextEdit.AllowFocused = false;
      this.repositoryItemTextEdit.AutoHeight = false;
      this.repositoryItemTextEdit.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
      this.repositoryItemTextEdit.Name = "repositoryItemTextEdit";
      // 
      // topPanel
      // 
      this.topPanel.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
      this.topPanel.Controls.Add(this.panel3);
      this.topPanel.Controls.Add(this.searchSelectionPanel);
      this.topPanel.Controls.Add(this.verticalSplitter);
      this.topPanel.Controls.Add(this.treePanel);
      this.topPanel.Dock = System.Windows.Forms.DockStyle.Top;
      this.topPanel.Location = new System.Drawing.Point(0, 30);
      this.topPanel.Name = "topPanel";
      this.topPanel.Size = new System.Drawing.Size(654, 198);
      this.topPanel.TabIndex = 2;
      // 
      // panel3
      // 
      this.panel3.Controls.Add(this.cbOnlySignedFiles);
      this.panel3.Controls.Add(this.bnDeleteFilter);
      this.panel3.Controls.Add(this.bnSaveFilter);
      this.panel3.Dock = System.Windows.Forms.DockStyle.Bottom;
      this.panel3.Location = new System.Drawing.Point(246, 168);
      this.panel3.Name = "panel3";
      this.panel3.Size = new System.Drawing.Size(404, 26);
      this.panel3.TabIndex = 3;
      // 
      // cbOnlySignedFiles
      // 
      this.cbOnlySignedFiles.FlatStyle = System.Windows.Forms.FlatStyle.System;
      this.cbOnlySignedFiles.Location = new System.Drawing.Point(0, 4);
      this.cbOnlySignedFiles.Name = "cbOnlySignedFiles";
      this.cbOnlySignedFiles.Size = new System.Drawing.Size(236, 17);
      this.cbOnlySignedFiles.TabIndex = 6;
      this.cbOnlySignedFiles.Text = "Only include files with creation signature";
      this.cbOnlySignedFiles.CheckedChanged += new System.EventHandler(this.cbOnlySignedFiles_CheckedChanged);
      // 
      // bnDeleteFilter
      // 
      this.bnDeleteFilter.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.bnDeleteFilter.Location = new System.Drawing.Point(348, 4);
      this.bnDeleteFilter.Name = "bnDeleteFilter";
      this.bnDeleteFilter.Size = new System.Drawing.Size(52, 19);
      this.bnDeleteFilter.TabIndex = 5;
      this.bnDeleteFilter.Text = "Delete";
      this.bnDeleteFilter.Click += new System.EventHandler(this.bnDeleteFilter_Click);
      // 
      // bnSaveFilter
      // 
      this.bnSaveFilter.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.bnSaveFilter.Enabled = false;
      this.bnSaveFilter.Location = new System.Drawing.Point(294, 4);
      this.bnSaveFilter.Name = "bnSaveFilter";
      this.bnSaveFilter.Size = new System.Drawing.Size(52, 19);
      this.bnSaveFilter.TabIndex = 4;
      this.bnSaveFilter.Text = "Save";
      this.bnSaveFilter.Click += new System.EventHandler(this.bnSaveFilter_Click);
      // 
      // searchSelectionPanel
      // 
      this.searchSelectionPanel.AllowDrop = true;
      this.searchSelectionPanel.AutoScroll = true;
      this.searchSelectionPanel.Dock = System.Windows.Forms.DockStyle.Fill;
      this.searchSelectionPanel.Location = new System.Drawing.Point(246, 0);
      this.searchSelectionPanel.Name = "searchSelectionPanel";
      this.searchSelectionPanel.Size = new System.Drawing.Size(404, 194);
      this.searchSelectionPanel.TabIndex = 2;
      this.searchSelectionPanel.CriterionChanged += new System.EventHandler(this.searchSelectionPanel_CriterionChanged);
      // 
      // verticalSplitter
      // 
      this.verticalSplitter.Location = new System.Drawing.Point(240, 0);
      this.verticalSplitter.Name = "verticalSplitter";
      this.verticalSplitter.Size = new System.Drawing.Size(6, 194);
      this.verticalSplitter.TabIndex = 1;
      this.verticalSplitter.TabStop = false;
      // 
      // treePanel
      // 
      this.treePanel.Controls.Add(this.label14);
      this.treePanel.Controls.Add(this.addButton);
      this.treePanel.Controls.Add(this.treeView);
      this.treePanel.Dock = System.Windows.Forms.DockStyle.Left;
      this.treePanel.Location = new System.Drawing.Point(0, 0);
      this.treePanel.Name = "treePanel";
      this.treePanel.Size = new System.Drawing.Size(240, 194);
      this.treePanel.TabIndex = 0;
      // 
      // label14
      // 
      this.label14.Location = new System.Drawing.Point(4, 6);
      this.label14.Name = "label14";
      this.label14.Size = new System.Drawing.Size(100, 16);
      this.label14.TabIndex = 0;
      this.label14.Text = "Fields:";
      // 
      // addButton
      // 
      this.addButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.addButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
      this.addButton.Location = new System.Drawing.Point(160, 170);
      this.addButton.Name = "addButton";
      this.addButton.Size = new System.Drawing.Size(75, 23);
      this.addButton.TabIndex = 2;
      this.addButton.Text = "Add";
      // 
      // treeView
      // 
      this.treeView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
      this.treeView.Indent = 15;
      this.treeView.Location = new System.Drawing.Point(0, 24);
      this.treeView.Name = "treeView";
      this.treeView.Size = new System.Drawing.Size(240, 142);
      this.treeView.TabIndex = 1;
      this.treeView.QueryContinueDrag += new System.Windows.Forms.QueryContinueDragEventHandler(this.treeView_QueryContinueDrag);
      this.treeView.ItemDrag += new System.Windows.Forms.ItemDragEventHandler(this.treeView_ItemDrag);
      // 
      // bottomPanel
      // 
      this.bottomPanel.Controls.Add(this.messagePanel);
      this.bottomPanel.Controls.Add(this.gridControl);
      this.bottomPanel.Controls.Add(this.projectSplitter);
      this.bottomPanel.Controls.Add(this.projectPanel);
      this.bottomPanel.Dock = System.Windows.Forms.DockStyle.Fill;
      this.bottomPanel.Location = new System.Drawing.Point(0, 234);
      this.bottomPanel.Name = "bottomPanel";
      this.bottomPanel.Size = new System.Drawing.Size(654, 210);
      this.bottomPanel.TabIndex = 3;
      // 
      // messagePanel
      // 
      this.messagePanel.Anchor = System.Windows.Forms.AnchorStyles.None;
      this.messagePanel.BackColor = System.Drawing.SystemColors.Window;
      this.messagePanel.Controls.Add(this.progressBar2);
      this.messagePanel.Controls.Add(this.messageLabel);
      this.messagePanel.Location = new System.Drawing.Point(340, 78);
      this.messagePanel.Name = "messagePanel";
      this.messagePanel.Size = new System.Drawing.Size(255, 99);
      this.messagePanel.TabIndex = 5;
      this.messagePanel.Visible = false;
      // 
      // progressBar2
      // 
      this.progressBar2.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
      this.progressBar2.EditValue = 30;
      this.progressBar2.Location = new System.Drawing.Point(43, 76);
      this.progressBar2.Name = "progressBar2";
      this.progressBar2.Properties.EndColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(0)))), ((int)(((byte)(192)))));
      this.progressBar2.Properties.StartColor = System.Drawing.Color.LightSkyBlue;
      this.progressBar2.Size = new System.Drawing.Size(168, 20);
      this.progressBar2.TabIndex = 7;
      this.progressBar2.TabStop = false;
      // 
      // messageLabel
      // 
      this.messageLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.messageLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.messageLabel.Location = new System.Drawing.Point(8, 4);
      this.messageLabel.Name = "messageLabel";
      this.messageLabel.Size = new System.Drawing.Size(239, 66);
      this.messageLabel.TabIndex = 0;
      this.messageLabel.Text = "Retrieving data...";
      this.messageLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
      // 
      // projectSplitter
      // 
      this.projectSplitter.Location = new System.Drawing.Point(238, 0);
      this.projectSplitter.Name = "projectSplitter";
      this.projectSplitter.Size = new System.Drawing.Size(6, 210);
      this.projectSplitter.TabIndex = 1;
      this.projectSplitter.TabStop = false;
      // 
      // projectPanel
      // 
      this.projectPanel.Controls.Add(this.projectTreeView);
      this.projectPanel.Controls.Add(this.panelRecursive);
      this.projectPanel.Dock = System.Windows.Forms.DockStyle.Left;
      this.projectPanel.Location = new System.Drawing.Point(0, 0);
      this.projectPanel.Name = "projectPanel";
      this.projectPanel.Size = new System.Drawing.Size(238, 210);
      this.projectPanel.TabIndex = 4;
      // 
      // projectTreeView
      // 
      this.projectTreeView.AllowDrop = true;
      this.projectTreeView.Dock = System.Windows.Forms.DockStyle.Fill;
      this.projectTreeView.HideSelection = false;
      this.projectTreeView.ImageIndex = 0;
      this.projectTreeView.ImageList = this.folderImageList;
      this.projectTreeView.LabelEdit = true;
      this.projectTreeView.Location = new System.Drawing.Point(0, 0);
      this.projectTreeView.Name = "projectTreeView";
      this.projectTreeView.SelectedImageIndex = 1;
      this.projectTreeView.Size = new System.Drawing.Size(238, 176);
      this.projectTreeView.TabIndex = 0;
      this.projectTreeView.QueryContinueDrag += new System.Windows.Forms.QueryContinueDragEventHandler(this.projectTreeView_QueryContinueDrag);
      this.projectTreeView.DragDrop += new System.Windows.Forms.DragEventHandler(this.projectTreeView_DragDrop);
      this.projectTreeView.DragOver += new System.Windows.Forms.DragEventHandler(this.projectTreeView_DragOver);
      this.projectTreeView.AfterLabelEdit += new System.Windows.Forms.NodeLabelEditEventHandler(this.projectTreeView_AfterLabelEdit);
      this.projectTreeView.MouseUp += new System.Windows.Forms.MouseEventHandler(this.projectTreeView_MouseUp);
      this.projectTreeView.MouseMove += new System.Windows.Forms.MouseEventHandler(this.projectTreeView_MouseMove);
      this.projectTreeView.GiveFeedback += new System.Windows.Forms.GiveFeedbackEventHandler(this.projectTreeView_GiveFeedback);
      this.projectTreeView.BeforeLabelEdit += new System.Windows.Forms.NodeLabelEditEventHandler(this.projectTreeView_BeforeLabelEdit);
      this.projectTreeView.MouseDown += new System.Windows.Forms.MouseEventHandler(this.projectTreeView_MouseDown);
      // 
      // folderImageList
      // 
      this.folderImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("folderImageList.ImageStream")));
      this.folderImageList.TransparentColor = System.Drawing.Color.Transparent;
      this.folderImageList.Images.SetKeyName(0, "");
      this.folderImageList.Images.SetKeyName(1, "");
      // 
      // panelRecursive
      // 
      this.panelRecursive.Controls.Add(this.cbRecursive);
      this.panelRecursive.Controls.Add(this.xtraButton1);
      this.panelRecursive.Dock = System.Windows.Forms.DockStyle.Bottom;
      this.panelRecursive.Location = new System.Drawing.Point(0, 176);
      this.panelRecursive.Name = "panelRecursive";
      this.panelRecursive.Size = new System.Drawing.Size(238, 34);
      this.panelRecursive.TabIndex = 3;
      // 
      // cbRecursive
      // 
      this.cbRecursive.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
      this.cbRecursive.Checked = true;
      this.cbRecursive.CheckState = System.Windows.Forms.CheckState.Checked;
      this.cbRecursive.FlatStyle = System.Windows.Forms.FlatStyle.System;
      this.cbRecursive.Location = new System.Drawing.Point(5, 10);
      this.cbRecursive.Name = "cbRecursive";
      this.cbRecursive.Size = new System.Drawing.Size(193, 16);
      this.cbRecursive.TabIndex = 3;
      this.cbRecursive.Text = "Show documents in child projects";
      this.cbRecursive.CheckedChanged += new System.EventHandler(this.cbRecursive_CheckedChanged);
      // 
      // xtraButton1
      // 
      this.xtraButton1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.xtraButton1.Location = new System.Drawing.Point(107, 8);
      this.xtraButton1.Name = "xtraButton1";
      this.xtraButton1.Size = new System.Drawing.Size(126, 19);
      this.xtraButton1.TabIndex = 4;
      this.xtraButton1.Text = "Customize browser...";
      this.xtraButton1.Visible = false;
      // 
      // horizontalSplitter
      // 
      this.horizontalSplitter.Cursor = System.Windows.Forms.Cursors.HSplit;
      this.horizontalSplitter.Dock = System.Windows.Forms.DockStyle.Top;
      this.horizontalSplitter.Location = new System.Drawing.Point(0, 228);
      this.horizontalSplitter.Name = "horizontalSplitter";
      this.horizontalSplitter.Size = new System.Drawing.Size(654, 6);
      this.horizontalSplitter.TabIndex = 2;
      this.horizontalSplitter.TabStop = false;
      // 
      // filterPanel
      // 
      this.filterPanel.Controls.Add(this.filterComboBox);
      this.filterPanel.Controls.Add(this.showFilterButton);
      this.filterPanel.Controls.Add(this.cbApplyFilter);
      this.filterPanel.Dock = System.Windows.Forms.DockStyle.Top;
      this.filterPanel.Location = new System.Drawing.Point(0, 0);
      this.filterPanel.Name = "filterPanel";
      this.filterPanel.Size = new System.Drawing.Size(654, 30);
      this.filterPanel.TabIndex = 0;
      // 
      // filterComboBox
      // 
      this.filterComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.filterComboBox.Location = new System.Drawing.Point(82, 6);
      this.filterComboBox.Name = "filterComboBox";
      this.filterComboBox.Size = new System.Drawing.Size(162, 21);
      this.filterComboBox.TabIndex = 4;
      this.filterComboBox.SelectedIndexChanged += new System.EventHandler(this.filterComboBox_SelectedIndexChanged);
      // 
      // showFilterButton
      // 
      this.showFilterButton.Location = new System.Drawing.Point(248, 6);
      this.showFilterButton.Name = "showFilterButton";
      this.showFilterButton.Size = new System.Drawing.Size(92, 19);
      this.showFilterButton.TabIndex = 2;
      this.showFilterButton.Text = "Hide filter <<";
      this.showFilterButton.Click += new System.EventHandler(this.showFilterButton_Click);
      // 
      // cbApplyFilter
      // 
      this.cbApplyFilter.Checked = true;
      this.cbApplyFilter.CheckState = System.Windows.Forms.CheckState.Checked;
      this.cbApplyFilter.FlatStyle = System.Windows.Forms.FlatStyle.System;
      this.cbApplyFilter.Location = new System.Drawing.Point(8, 8);
      this.cbApplyFilter.Name = "cbApplyFilter";
      this.cbApplyFilter.Size = new System.Drawing.Size(76, 16);
      this.cbApplyFilter.TabIndex = 0;
      this.cbApplyFilter.Text = "Apply filter";
      // 
      // timer
      // 
      this.timer.Tick += new System.EventHandler(this.timer_Tick);
      // 
      // SearchControl
      // 
      this.Controls.Add(this.bottomPanel);
      this.Controls.Add(this.horizontalSplitter);
      this.Controls.Add(this.topPanel);
      this.Controls.Add(this.filterPanel);
      this.Name = "SearchControl";
      this.Size = new System.Drawing.Size(654, 444);
      ((System.ComponentModel.ISupportInitialize)(this.gridControl)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.gridView)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.repositoryItemTextEdit)).EndInit();
      this.topPanel.ResumeLayout(false);
      this.panel3.ResumeLayout(false);
      this.treePanel.ResumeLayout(false);
      this.bottomPanel.ResumeLayout(false);
      this.messagePanel.ResumeLayout(false);
      ((System.ComponentModel.ISupportInitialize)(this.progressBar2.Properties)).EndInit();
      this.projectPanel.ResumeLayout(false);
      this.panelRecursive.ResumeLayout(false);
      this.filterPanel.ResumeLayout(false);
      this.ResumeLayout(false);

    }
    #endregion

    private void addButton_Click(object sender, EventArgs e)
    {
      // SelectCriterionCollection returns null when the field already has a criterion at the root,
      // and then nothing is added; the panel is laid out again either way.
      SearchableField field = treeView.SelectedNode.Tag as SearchableField;
      SearchCriterionCollection searchItems = searchDefinition.SearchItems;
      if (field != null)
      {
        SearchCriterionCollection searchCriterionCollection = SelectCriterionCollection(field.Parent, field.FieldId);
        if (searchCriterionCollection != null)
        {
          SearchFieldCriterion criterion = SearchFieldCriterion.Create(field);
          searchCriterionCollection.Add(criterion);
        }
        searchSelectionPanel.LayoutSearch();
      }
    }

    #region treeView_ItemDrag() - Initiate drag & drop

    /// <summary>
    /// Only field nodes can be dragged; the field travels wrapped in FieldDragData, which the grid
    /// and the selection panel recognize.
    /// </summary>
    private void treeView_ItemDrag(object sender, System.Windows.Forms.ItemDragEventArgs e)
    {
      SearchableField field = ((TreeNode)e.Item).Tag as SearchableField;
      if (field != null)
      {
        // Initiate data action with the serchable field stored as data
        DoDragDrop(new FieldDragData(field), DragDropEffects.Move);
      }
    }
    #endregion

    #region gridControl_DragEnter() - Respond to drag & drop

    /// <summary>
    /// Only field drags get the Move effect, so a field can be dropped on the grid to add it as a
    /// column.
    /// </summary>
    private void gridControl_DragEnter(object sender, System.Windows.Forms.DragEventArgs e)
    {
      FieldDragData fieldData = e.Data.GetData(typeof(FieldDragData)) as FieldDragData;
      if (fieldData != null)
      {
        e.Effect = DragDropEffects.Move;
      }
    }
    #endregion

    #region gridControl_DragDrop() - Respond to drag & drop

    private void gridControl_DragDrop(object sender, System.Windows.Forms.DragEventArgs e)
    {
      FieldDragData fieldData = e.Data.GetData(typeof(FieldDragData)) as FieldDragData;

      if (fieldData != null)
      {
        e.Effect = DragDropEffects.Move;

        Point pt = new Point(e.X, e.Y);
        pt = this.gridControl.PointToClient(pt);
        // Finds the visible column under the drop point by summing column widths from LeftCoord.
        // Example: with LeftCoord 0 and widths 100, 80, 120, a drop at x = 150 passes the first
        // column (index 1) and stops inside the second, so the new column takes position 1; left
        // of LeftCoord the index stays -1 and the column is appended.
        int dropIndex = -1;
        int currPosX = this.gridView.LeftCoord;
        if (pt.X >= currPosX)
        {
          dropIndex = 0;
          foreach (GridColumn gridColumn in gridView.VisibleColumns)
          {
            currPosX += gridColumn.VisibleWidth;
            if (pt.X < currPosX)
              break;
            dropIndex++;
          }
        }

        SearchableField field = fieldData.field;
        AddRequestedField(field, dropIndex);
      }
      else
      {
        // Files dropped from the shell are copied into the selected project.
        string[] fileNames;
        
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        { 
          fileNames = e.Data.GetData(DataFormats.FileDrop) as string[];
          this.CopyFiles(fileNames, this.selectedProject);
        }
      }
    }
    #endregion

    #region searchSelectionPanel_CriterionChanged()

    private void searchSelectionPanel_CriterionChanged(object sender, EventArgs e)
    {
      // Any criterion edit in the selection panel starts a new search.
      PerformSearch();
    }
    #endregion

    #region showFilterButton_Click()

    private void showFilterButton_Click(object sender, System.EventArgs e)
    {
      if (filterShown)
        HideFilter();
      else
        ShowFilter();

      // The shown or hidden state is part of the saved settings.
      this.DoAutoSave();
    }
    #endregion

    #region projectTreeView_AfterSelect()

    private void projectTreeView_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e)
    {
      DbProject project = e.Node.Tag as DbProject;
      if (project != null)
      {
        // Selecting a node becomes the searched project; auto-save only happens for user
        // selections, not while the SelectedProject setter moves the tree selection itself.
        this.SelectedProject = project;
        if (!updatingUI)
          DoAutoSave();
      }
    }
    #endregion

    private void xtraButton1_Click(object sender, System.EventArgs e)
    {
      PerformSearch();
    }

    #region timer_Tick()

    /// <summary>
    /// The first tick after the 250 ms delay shows the panel and switches to 50 ms animation steps.
    /// While the database search runs (runningSearch set) the bar moves backward and wraps to the
    /// maximum; once rows are loading it moves forward and wraps to the minimum.
    /// </summary>
    private void timer_Tick(object sender, EventArgs e)
    {
      if (!showingProgress)
        return;
      if (!messagePanel.Visible)
      {
        timer.Interval = 50;
        progressBar2.Position = 0;
        progressBar2.Visible = true;
        messagePanel.Visible = true;
      }
      else
      {
        int newPosition;
        if (this.runningSearch == null)
        {
          newPosition = progressBar2.Position + progressBar2.Properties.Step;
          if (newPosition > progressBar2.Properties.Maximum)
            newPosition = progressBar2.Properties.Minimum;
        }
        else
        {
          newPosition = progressBar2.Position - progressBar2.Properties.Step;
          if (newPosition < progressBar2.Properties.Minimum)
            newPosition = progressBar2.Properties.Maximum;
        }
        progressBar2.Position = newPosition;
        progressBar2.Update();
      }
    }
    #endregion

    #region gridView_CustomRowCellEdit()

    /// <summary>
    /// Handles the gridView.CustomRowCellEdit event and provides a value to the e.RepositoryItem property.
    /// </summary>
    private void gridView_CustomRowCellEdit(object sender, DevExpress.XtraGrid.Views.Grid.CustomRowCellEditEventArgs e)
    {
      // Table column index = grid column AbsoluteIndex + 1 because table column 0 holds the result
      // entry; array cells get a dropdown editor listing their values.
      DataRow dataRow = this.gridView.GetDataRow(e.RowHandle);
      if (dataRow != null)
      {
        ArrayEntry arrayEntry = dataRow[e.Column.AbsoluteIndex + 1] as ArrayEntry;
        if (arrayEntry != null)
          e.RepositoryItem = arrayEntry.Editor;
      }
    }
    #endregion

    #region gridView_ShowingEditor()

    private void gridView_ShowingEditor(object sender, System.ComponentModel.CancelEventArgs e)
    {
      DataRow dataRow = this.gridView.GetDataRow(this.gridView.FocusedRowHandle);

      // Editors are blocked by default, so ordinary cells are display only; only array cells open
      // their dropdown.
      e.Cancel = true;
      if (dataRow != null && this.gridView.FocusedColumn != null)
      {
        ArrayEntry arrayEntry = dataRow[this.gridView.FocusedColumn.AbsoluteIndex + 1] as ArrayEntry;
        if (arrayEntry != null)
        {
          e.Cancel = false;
        }
      }
    }
    #endregion

    #region searchSelectionPanel_FieldDropped()

    /// <summary>
    /// A field dropped on a criterion group in the selection panel gets a criterion inside that
    /// group, created through CreateCriterionCollection, and the filter combo switches to
    /// "(custom)".
    /// </summary>
    private void searchSelectionPanel_FieldDropped(object sender, FieldDroppedEventArgs e)
    {
      SearchableField field = e.Field;
      if (field != null)
      {
        SearchCriterionCollection searchCriterionCollection = CreateCriterionCollection(e.Collection, field.Parent);
        if (searchCriterionCollection != null)
        {
          SearchFieldCriterion criterion = SearchFieldCriterion.Create(field);
          searchCriterionCollection.Add(criterion);
          this.OnFilterChanged(EventArgs.Empty);
        }
        searchSelectionPanel.LayoutSearch();

        DoAutoSave();
      }
    }
    #endregion

    #region treeView_QueryContinueDrag()

    /// <summary>
    /// Cancel the drag.
    /// </summary>
    private void treeView_QueryContinueDrag(object sender, System.Windows.Forms.QueryContinueDragEventArgs e)
    {
      // Cancels the drag whenever this event reaches the field tree.
      e.Action = DragAction.Cancel;
    }
    #endregion

    #region bnSaveFilter_Click()

    private void bnSaveFilter_Click(object sender, EventArgs e)
    {
      // Saves criteria and column layout only, without project or panel state, under a name picked
      // in the dialog.
      AppDataFile selectedFile = this.filterComboBox.SelectedItem as AppDataFile;
      using (SaveAppDataForm form = new SaveAppDataForm(selectedFile))
      {
        if (BaseUIProvider.ShowDialog(form) == DialogResult.OK)
        {
          selectedFile = form.SelectedFile;

          FieldLayoutEntry[] fieldLayout = GetCurrentFieldLayout();
          GaltaVan.DataSets.DataSet searchControlData = CreateSearchDataSet(searchDefinition, searchableCollection, fieldLayout);
          GaltaVan.DataSets.HeadedValue data = new GaltaVan.DataSets.HeadedValue(searchControlData);
          try
          {
            this.updatingFilters = true;
            AppDataFile file = this.filterFileset.SaveData(selectedFile, data);
            // The saved filter replaces "(custom)". If the save fails, a message is shown and
            // updatingFilters is reset.
            this.filterComboBox.Items.Remove(this.customFilter);
            this.filterComboBox.SelectedItem = file;
            this.DoAutoSave();
            this.updatingFilters = false;
          }
          catch (IOException)
          {
            this.updatingFilters = false;
            MessageBox.Show(this, "Failed to save filter.",
              LabAssistantCore.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            return;
          }
          catch (UnauthorizedAccessException)
          {
            this.updatingFilters = false;
            MessageBox.Show(this, "Failed to save filter.",
              LabAssistantCore.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
          }
        }
      }
    }
    #endregion

    #region filterFileset_FileSetChanged()

    private void filterFileset_FileSetChanged(object sender, EventArgs e)
    {
      UpdateFilterList();
    }
    #endregion

    #region filterComboBox_SelectedIndexChanged()

    private void filterComboBox_SelectedIndexChanged(object sender, EventArgs e)
    {
      // Ignored while code changes the selection, so only user choices load a filter.
      if (updatingFilters)
        return;

      AppDataFile selectedFile = this.filterComboBox.SelectedItem as AppDataFile;
      if (selectedFile != null)
      {
        // Picking a named filter removes the "(custom)" entry from the list.
        if (selectedFile != this.customFilter)
          this.filterComboBox.Items.Remove(this.customFilter);

        GaltaVan.DataSets.HeadedValue data = this.filterFileset.GetData(selectedFile);
        FieldLayoutEntry[] fieldLayout;
        // The filter's definition replaces the current one while keeping the selected projects
        // (CreateSearchDefinition copies them), then names, columns with the stored layout and the
        // selection panel are rebuilt.
        searchDefinition = CreateSearchDefinition(
          data.Value, searchableCollection, out fieldLayout);
  
        UpdateSearchableCollection(searchableCollection);
        UpdateRequestedFields(fieldLayout);

        searchSelectionPanel.SearchDefinition = searchDefinition;
        this.UpdateDeleteEnabled();
       
        DoAutoSave();
      }
    }
    #endregion

    #region bnDeleteFilter_Click()

    private void bnDeleteFilter_Click(object sender, EventArgs e)
    {
      AppDataFile selectedFile = this.filterComboBox.SelectedItem as AppDataFile;
      if (selectedFile != null)
      {
        try
        {
          // When the file set reports the change, filterFileset_FileSetChanged refreshes the
          // combo.
          this.filterFileset.Delete(selectedFile);
          this.DoAutoSave();
        }
        catch (UnauthorizedAccessException)
        {
          MessageBox.Show(this, "Failed to delete filter, make sure that you have the correct permissions.",
            LabAssistantCore.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }
      }
    }
    #endregion

    /// <summary>
    /// Records the largest right edge of any node at any depth in rightMost.
    /// </summary>
    private void GetRightMostTreeNode(TreeNodeCollection nodes, ref int rightMost)
    {
      foreach (TreeNode node in nodes)
      {
        int right = node.Bounds.Right;
        if (right > rightMost)
        {
          rightMost = right;
        }

        GetRightMostTreeNode(node.Nodes, ref rightMost);
      }
    }

    /// <summary>
    /// Resizes the tree's parent panel so the widest node fits plus borders and a vertical scroll
    /// bar. Example: right edge 300, border width 2 and scroll bar 17 give 321; a 240-pixel tree
    /// makes the parent 81 pixels wider. Narrower content shrinks the panel.
    /// </summary>
    private void UpdateTreeViewContainerWidth(TreeView treeView)
    {
      int rightMost = 0;
      GetRightMostTreeNode(treeView.Nodes, ref rightMost);
      int treeViewWidth = rightMost + 2 * SystemInformation.Border3DSize.Width + SystemInformation.VerticalScrollBarWidth;
      int dify = treeViewWidth - treeView.Width;
      if (treeView.Parent != null)
        treeView.Parent.Width += dify;
    }

    protected virtual void OnSelectionChanged(EventArgs e)
    {
      if (SelectionChanged != null)
      {
        SelectionChanged(this, e);
      }
    }

    private void treeView_AfterCollapse(object sender, TreeViewEventArgs e)
    {
      UpdateTreeViewContainerWidth((TreeView)sender);
    }

    private void treeView_AfterExpand(object sender, TreeViewEventArgs e)
    {
      UpdateTreeViewContainerWidth((TreeView)sender);
    }

    /// <summary>
    /// Turns grid row handles into DbFile objects through the resultEntry in column 0, taking the
    /// project path from currentProjects or "" when unknown. Null, empty or no result clears the
    /// selection; handles without a data row, such as group rows, are skipped. SelectionChanged is
    /// raised on every call.
    /// </summary>
    private void UpdateSelection(int[] selectedRows)
    {
      if (selectedRows == null || selectedRows.Length == 0 || this.currentSearchResult == null)
      {
        this.selectedFiles = new DbFile[0];
        OnSelectionChanged(EventArgs.Empty);
        return;
      }
      ArrayList dbFiles = new ArrayList(selectedRows.Length);

      SearchResult.ResultEntry[] entries = this.currentSearchResult.Entries;

      for (int i = 0; i < selectedRows.Length; i++)
      {
        DataRow dataRow = gridView.GetDataRow(selectedRows[i]);
        if (dataRow != null)
        {
          SearchResult.ResultEntry entry = (SearchResult.ResultEntry)dataRow.ItemArray[0];
          DbProject containingProject = (DbProject)this.currentProjects[entry.Project];
          dbFiles.Add(new DbFile(entry.FileName, (containingProject != null ? containingProject.Path : ""), entry.FileId.ToGuid()));
        }
      }
      this.selectedFiles = (DbFile[])dbFiles.ToArray(typeof(DbFile));
     
      OnSelectionChanged(EventArgs.Empty);
    }

    private void ShowWarningMessage(string text)
    {
      MessageBox.Show(this.TopLevelControl, text, LabAssistantCore.ApplicationName, MessageBoxButtons.OK);
    }

    private void RenameProject(DbProject project, string newName)
    {
      try
      {
        this.resultsDb.RenameProject(project.ProjectId, newName);
      }
      catch (UnauthorizedAccessException)
      {
        ShowWarningMessage("Failed to rename project since you do not have the required permissions.");
      }
      catch (ProjectNotFoundException)
      {
        ShowWarningMessage("Failed to rename project since the project no longer exists.");
      }
      catch (ArgumentException)
      {
        ShowWarningMessage("Failed to rename project since the project name is invalid.");
      }
    }

    /// <summary>
    /// Builds the new path as parent.Path + '/' + name, e.g. "Lab/Runs" and "New" give
    /// "Lab/Runs/New"; returns true only when the database accepted it. Permission and name errors
    /// show a warning, other exceptions propagate.
    /// </summary>
    private bool CreateProject(DbProject parentProject, string newProjectName)
    {
      try
      {
        this.resultsDb.CreateProject(parentProject.Path + '/' + newProjectName);
        return true;
      }
      catch (UnauthorizedAccessException)
      {
        ShowWarningMessage("Failed to create project since you do not have the required permissions.");
      }
      catch (ArgumentException)
      {
        ShowWarningMessage("Failed to create project since the project name is invalid.");
      }
      return false;
    }

    private bool CreateProject(DbProject parentProject)
    {
      using (RenameForm renameForm = new RenameForm("New project"))
        {
          renameForm.Text = "Enter Project Name";
          if (renameForm.ShowDialog(this.TopLevelControl) == DialogResult.OK)
          {
            return this.CreateProject(parentProject, renameForm.NewName);
          }
        }
      return false;
    }

    /// <summary>
    /// Asks for confirmation with No as default button, with stronger wording for permanent
    /// deletion. An empty list still asks and then returns false; after a successful delete the
    /// search runs again so the grid drops the files.
    /// </summary>
    private bool DeleteFiles(DbFile[] files, bool deletePermanently)
    {
      if (deletePermanently)
      {
        DialogResult res = MessageBox.Show(null, "Are you sure you want to permanently delete the selected files?",
          LabAssistantCore.ApplicationName, MessageBoxButtons.YesNo,
          MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
        if (res != DialogResult.Yes)
          return false;
      }
      else
      {
        DialogResult res = MessageBox.Show(null, "Are you sure you want to delete the selected files?",
          LabAssistantCore.ApplicationName, MessageBoxButtons.YesNo,
          MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
        if (res != DialogResult.Yes)
          return false;
      }

      if (files.Length > 0)
      {
        DbFileId[] fileIds = new DbFileId[files.Length];
        for (int i = 0; i < files.Length; i++)
          fileIds[i] = new DbFileId(files[i].FileId);
        
        try
        {
          this.resultsDb.DeleteFiles(fileIds, deletePermanently);
          this.PerformSearch();
          return true;
        }
        catch (UnauthorizedAccessException)
        {
          ShowWarningMessage("Failed to delete file since you do not have the required permissions.");            
        }
        catch (FileNotFoundException)
        {
          ShowWarningMessage("Failed to delete file since the file no longer exists.");            
        }
      }

      return false;
    }

    /// <summary>
    /// Copies the file into the given stream in 64 KiB chunks until Read returns 0; the final
    /// zero-length write is harmless and the caller owns the output stream.
    /// </summary>
    private bool DownloadToStream(string fileName, Stream oStream)
    {
      using (Stream iStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
      {
        if (iStream != null)
        {
          byte[] buffer = new byte[65536];
          int read;

          do
          {
            read = iStream.Read(buffer, 0, buffer.Length);
            oStream.Write(buffer, 0, read);
          }
          while (read > 0);

          return true;
        }
      }

      return false;
    }

    private void CopyFiles(string[] fileNames, DbProject destProject)
    {
      // All names are checked first, ignoring case, so a single file without the ".rslt" extension
      // cancels the whole copy before anything is written.
      for (int i = 0; i < fileNames.Length; i++)
      {
        if (Path.GetExtension(fileNames[i]).ToLower() != ".rslt")
        {
          MessageBox.Show(null, "Only TAM Assistant results files can be copied to the results database",
            LabAssistantCore.ApplicationName, MessageBoxButtons.OK,
            MessageBoxIcon.Information);
          return;
        }
      }

      for (int i = 0; i < fileNames.Length; i++)
      {
        string fileName = fileNames[i];
        string baseName = Path.GetFileName(fileName);
        try
        {
          DbFile dstFile = new DbFile(baseName, destProject.Path, Guid.Empty);
          // Each file is written into the destination project through a new DbFile output stream.
          // The first failure stops the remaining files while those already copied stay; fatal
          // exceptions are also reported to the unexpected-exception handler.
          using (Stream dstStream = dstFile.CreateOutputStream(Guid.Empty, Guid.Empty, "LabAssistantResultsFile", null, null, null))
          {
            this.DownloadToStream(fileName, dstStream);
          }
        }
        catch (Exception ex)
        {
          if (ExceptionManager.IsFatalException(ex))
          {
            ExceptionManager.UnexpectedException(ex);
          }               
          MessageBox.Show(null, string.Format("Failed to copy file '{0}'", baseName),
            LabAssistantCore.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
          return;
        }
      }

      // The search only reruns when every file was copied.
      this.PerformSearch();
    }

    private void gridView_SelectionChanged(object sender, DevExpress.Data.SelectionChangedEventArgs e)
    {
      int[] selectedRows = this.gridView.GetSelectedRows();
      UpdateSelection(selectedRows);
    }

    private void gridView_FocusedRowChanged(object sender, DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventArgs e)
    {
      // Used only without multiselect: a negative focused handle (group row or no row) clears the
      // selection.
      if (!Multiselect)
      {
        int selectedRow = this.gridView.FocusedRowHandle;
        if (selectedRow >= 0)
        {
          UpdateSelection(new int[] { selectedRow });
        }
        else
        {
          UpdateSelection(null);
        }
      }
    }

    private void gridView_DragObjectStart(object sender, DevExpress.XtraGrid.Views.Base.DragObjectStartEventArgs e)
    {
    }

    private void gridView_DragObjectOver(object sender, DevExpress.XtraGrid.Views.Base.DragObjectOverEventArgs e)
    {
    }

    private void gridView_DragObjectDrop(object sender, DevExpress.XtraGrid.Views.Base.DragObjectDropEventArgs e)
    {
      // A column dragged and released outside the grid is removed. The mouse position is converted
      // to the parent's coordinates because Bounds is relative to the parent.
      GridColumn gridColumn = e.DragObject as GridColumn;
      if (gridColumn != null)
      {
        Point pt = Control.MousePosition;
        pt = this.gridControl.Parent.PointToClient(pt);
        if (!this.gridControl.Bounds.Contains(pt))
        {
          DeleteRequestedField(gridColumn);
        }
      }
    }

    private void gridControl_GiveFeedback(object sender, GiveFeedbackEventArgs e)
    {
      // Shows the horizontal resize cursor during drags that start from the grid.
      Cursor.Current = Cursors.SizeWE;
    }

    private void cbRecursive_CheckedChanged(object sender, System.EventArgs e)
    {
      this.Recursive = this.cbRecursive.Checked;
    }

    #region File commands

    private BaseItem projectViewContextMenu;

    #endregion

    /// <summary>
    /// Drag-start state for the project tree: the project and point under the press; a move beyond
    /// the system drag size starts the drag and clears it.
    /// </summary>
    private DbProject hitProject;
    private Point hitProjectPosition;
    /// <summary>
    /// Hit info and the entries under the last grid mouse press; gridControl_MouseMove uses them to
    /// start dragging rows to the project tree.
    /// </summary>
    private GridHitInfo hitInfo;
    private SearchResult.ResultEntry[] hitEntries;
    private void projectTreeView_MouseDown(object sender, MouseEventArgs e)
    {
      TreeNode node = projectTreeView.GetNodeAt(e.X, e.Y);
      if (node != null)
      {
        this.hitProject = node.Tag as DbProject;
        hitProjectPosition = new Point(e.X, e.Y);
      }

      MouseButtons mouseButtons = e.Button;
    }

    private void projectTreeView_MouseMove(object sender, MouseEventArgs e)
    {
      Size dragSize = SystemInformation.DragSize;
      if (hitProject != null)
      {
        // Example: with a 4 by 4 drag size, moving 5 pixels away from the press starts a drag that
        // carries the project's id.
        if (Math.Abs(e.X - hitProjectPosition.X) > dragSize.Width ||
          Math.Abs(e.Y - hitProjectPosition.Y) > dragSize.Height)
        {
          DoDragDrop(this.hitProject.ProjectId, DragDropEffects.Move);
          hitProject = null;
        }
      }
    }

    private void projectTreeView_MouseUp(object sender, MouseEventArgs e)
    {
      hitProject = null;
    }

    #region Implementation of IUICommandListener

    public bool updateCommand(GaltaVan.UI.UICommand cmd, GaltaVan.UI.CommandUpdater cu)
    {
      // New project, up, rename, delete and properties are always enabled and back is always
      // disabled; false is returned for any other command.
      if (cmd == FileDialogCommand.NEW_FOLDER)
      {
        cu.enable();
        return true;
      }
      else if (cmd == FileDialogCommand.BACK)
      {
        cu.Enabled = false;
        return true;
      }
      else if (cmd == FileDialogCommand.UP)
      {
        cu.Enabled = true;
        return true;
      }
      else if (cmd == GaltaVan.LabAssistant.UI.LabAssistantCommand.RENAME)
      {
        cu.enable();
        return true;
      }
      else if (cmd == GaltaVan.LabAssistant.UI.LabAssistantCommand.DELETE_RESULTS)
      {
        cu.enable();
        return true;
      }
      else if (cmd == GaltaVan.LabAssistant.UI.LabAssistantCommand.PROPERTIES)
      {
        cu.enable();
        return true;
      }

      return false;
    }

    public bool processCommand(GaltaVan.UI.UICommand cmd, GaltaVan.UI.CommandState cmdState)
    {
      // Creates a child of the selected project from the dialog's name; missing permission is
      // ignored silently and communication failures go to the connection-lost handling.
      if (cmd == FileDialogCommand.NEW_FOLDER)
      {
        TreeNode selectedNode = projectTreeView.SelectedNode;
        if (selectedNode != null)
        {
          DbProject selectedProject = selectedNode.Tag as DbProject;
          if (selectedProject != null)
          {
            using (RenameForm renameForm = new RenameForm("New project"))
            {
              renameForm.Text = "Enter Project Name";
              if (renameForm.ShowDialog(this.TopLevelControl) == DialogResult.OK)
              {
                try
                {
                  this.resultsDb.CreateProject(selectedProject.Path + '/' + renameForm.NewName);
                }
                catch (UnauthorizedAccessException)
                {
                }
                catch (Exception ex)
                {
                  if (ExceptionManager.IsCommunicationException(ex))
                  {
                    ConnectionLost();
                  }
                  else
                  {
                    throw;
                  }
                }
              }
            }
          }
        }
        return true;
      }
      else if (cmd == GaltaVan.LabAssistant.UI.LabAssistantCommand.RENAME)
      {
        // With the project tree focused, renaming edits the node label in place (the label edit
        // handlers reject the root and call RenameProject); with the grid focused and exactly one
        // file selected, a dialog is shown.
        if (projectTreeView.Focused)
        {
          TreeNode selectedNode = projectTreeView.SelectedNode;
          selectedNode.BeginEdit();
        }
        else if (gridControl.Focused && this.selectedFiles.Length == 1)
        {
          DbFile selectedFile = this.selectedFiles[0];
          using (RenameForm renameForm = new RenameForm(selectedFile.NameWithoutExtension))
          {
            if (renameForm.ShowDialog() == DialogResult.OK)
            {
              string newFileName = renameForm.NewName;
              string origExtension = Path.GetExtension(selectedFile.Name);
              // The original extension is kept unless the user typed it, ignoring case. Example:
              // "run1.rslt" renamed to "run2" becomes "run2.rslt", while "run2.RSLT" is kept as
              // typed.
              if (!newFileName.ToLower().EndsWith(origExtension.ToLower()))
              {
                newFileName = newFileName + origExtension;
              }
              try
              {
                this.resultsDb.RenameFile(new DbFileId(selectedFile.FileId), newFileName);
                PerformSearch();
              }
              catch (UnauthorizedAccessException)
              {
                ShowWarningMessage("Failed to rename file since you do not have the required permissions.");
              }
              catch (FileNotFoundException)
              {
                ShowWarningMessage("Failed to rename file since it has been removed from the database.");
              }
              catch (Exception ex)
              {
                // Unexpected errors are reported; communication errors are dropped here.
                if (!ExceptionManager.IsCommunicationException(ex))
                {
                  ExceptionManager.UnexpectedException(ex);
                }
              }
            }
          }
        }
        return true;
      }
      else if (cmd == GaltaVan.LabAssistant.UI.LabAssistantCommand.DELETE_RESULTS)
      {
        if (this.gridControl.Focused && this.selectedFiles.Length > 0)
        {
          // Holding Shift makes the deletion permanent.
          this.DeleteFiles(this.selectedFiles, Control.ModifierKeys == Keys.Shift);
        }
        return true;
      }
      else if (cmd == GaltaVan.LabAssistant.UI.LabAssistantCommand.PROPERTIES)
      {
        if (projectTreeView.Focused)
        {
          TreeNode selectedNode = projectTreeView.SelectedNode;
          if (selectedNode != null)
          {
            DbProject selectedProject = selectedNode.Tag as DbProject;
            if (selectedProject != null)
            {
              using (DbItemPropertiesForm propertiesForm = new DbItemPropertiesForm())
              {
                propertiesForm.UserManager = UserManagerProxy.Current;
                propertiesForm.AuditTrail = AuditManager.Current.GlobalAuditTrail;                
                propertiesForm.ResultsDb = resultsDb;
                propertiesForm.ObjectId = selectedProject.ProjectId;
                propertiesForm.ShowDialog(this.TopLevelControl);
              }
            }
          }
        }
        else if (gridControl.Focused && this.selectedFiles.Length > 0)
        {
          using (DbItemPropertiesForm propertiesForm = new DbItemPropertiesForm())
          {
            propertiesForm.UserManager = UserManagerProxy.Current;
            propertiesForm.AuditTrail = AuditManager.Current.GlobalAuditTrail;            
            propertiesForm.ResultsDb = resultsDb;
            object[] fileIds = new object[this.selectedFiles.Length];
            for (int i = 0; i < fileIds.Length; i++)
            {
              fileIds[i] = new DbFileId(this.selectedFiles[i].FileId);
            }
            propertiesForm.SetObjectIds(fileIds);
            // Only a single selected file adds the audit objects related to it.
            if (this.selectedFiles.Length == 1)
            {
              DbFile dbFile = this.selectedFiles[0];
              if (dbFile != null)
              {
                ResultsRelatedObjects relatedObjects = ResultsDocument.GetRelatedObjectsFromFile(dbFile);
                if (relatedObjects != null)
                {
                  propertiesForm.SetRelatedAuditObjects(relatedObjects.RelatedObjectIds, 
                    relatedObjects.StartEntryNo, relatedObjects.EndEntryNo);
                }
              }
            }
            propertiesForm.ShowDialog(this.TopLevelControl);
          }
        }
        return true;
      }

      return false;
    }
    #endregion

    private void projectTreeView_AfterLabelEdit(object sender, NodeLabelEditEventArgs e)
    {
      string newName = e.Label;
      // A null label (edit ended without change) or an empty one cancels the edit; otherwise the
      // project is renamed in the database.
      if (!e.CancelEdit && newName != null && newName.Length > 0)
      {
        this.RenameProject((DbProject)e.Node.Tag, e.Label);
      }
      else
      {
        e.CancelEdit = true;
      }
    }

    private void projectTreeView_BeforeLabelEdit(object sender, NodeLabelEditEventArgs e)
    {
      // The root project cannot be renamed.
      if (((DbProject)e.Node.Tag).ProjectId == DbProjectId.Root)
      {
        e.CancelEdit = true;
      }
    }

    private void gridControl_Enter(object sender, EventArgs e)
    {
    }

    private void gridControl_Leave(object sender, EventArgs e)
    {
    }

    private void gridControl_LostFocus(object sender, EventArgs e)
    {
    }

    private void gridControl_GotFocus(object sender, EventArgs e)
    {
    }

    private void gridView_DoubleClick(object sender, EventArgs e)
    {
      // Activation is only reported while a file is selected.
      if (selectedFiles.Length > 0 && SelectionActivated != null)
      {
        SelectionActivated(this, EventArgs.Empty);
      }
    }

    private void cbOnlySignedFiles_CheckedChanged(object sender, System.EventArgs e)
    {
      // The comparison avoids a second search when ParseSearchControlData sets the box to the
      // value already stored in the definition.
      if (searchDefinition.OnlySignedDocuments != this.cbOnlySignedFiles.Checked)
      {
        searchDefinition.OnlySignedDocuments = this.cbOnlySignedFiles.Checked;
        PerformSearch();
      }
    }

    private void gridControl_MouseDown(object sender, MouseEventArgs e)
    {
      hitInfo = this.gridView.CalcHitInfo(new Point(e.X, e.Y));
      hitEntries = null;
      // Pressing on a row that is already selected prepares to drag every selected entry; pressing
      // on another row prepares to drag just that row. A press outside rows leaves nothing to
      // drag.
      if (hitInfo.InRow)
      {
        int[] selectedRows = this.gridView.GetSelectedRows();
        if (ArrayUtilities.Contains(selectedRows, hitInfo.RowHandle))
        {
          ArrayList resultEntries = new ArrayList();
          for (int i = 0; i < selectedRows.Length; i++)
          {
            DataRow dataRow = gridView.GetDataRow(selectedRows[i]);
            if (dataRow != null)
            {
              resultEntries.Add(dataRow["resultEntry"] as SearchResult.ResultEntry);
            }
          }
          if (resultEntries.Count > 0)
          {
            this.hitEntries = (SearchResult.ResultEntry[])resultEntries.ToArray(typeof(SearchResult.ResultEntry));
          }
        }
        else
        {
          DataRow dataRow = gridView.GetDataRow(hitInfo.RowHandle);
          if (dataRow != null)
          {
            this.hitEntries = new SearchResult.ResultEntry[] { dataRow["resultEntry"] as SearchResult.ResultEntry };
          }
        }
      }
    }

    private void gridControl_MouseMove(object sender, MouseEventArgs e)
    {
      if (this.hitInfo == null)
        return;

      if (e.Button != MouseButtons.Left)
        return;

      
      Point pt = new Point(e.X, e.Y);
      Size dragSize = SystemInformation.DragSize;
      // The drag carries a ResultEntry array, which projectTreeView_DragOver and DragDrop
      // recognize by type to move files.
      if (Math.Abs(pt.X - hitInfo.HitPoint.X) > dragSize.Width || Math.Abs(pt.Y - hitInfo.HitPoint.Y) > dragSize.Height)
      {
        if (hitEntries != null)
        {
          this.gridControl.DoDragDrop(hitEntries, DragDropEffects.Move);
      
          this.hitEntries = null;
        
        }
      }
    }

    private void gridControl_MouseUp(object sender, MouseEventArgs e)
    {
      this.hitEntries = null;
    }

    /// <summary>
    /// Handles three payloads on a project node, checked in this order: result entries are moved
    /// into the project, a project id moves that project unless dropped on itself, and shell files
    /// are copied in. Moves rerun the search; permission and missing-project errors show warnings.
    /// </summary>
    private void projectTreeView_DragDrop(object sender, DragEventArgs e)
    {
      Point clientPos = new Point(e.X, e.Y);
      clientPos = this.projectTreeView.PointToClient(clientPos);
      TreeNode destTreeNode = this.projectTreeView.GetNodeAt(clientPos.X, clientPos.Y);

      if (destTreeNode != null)
      {
        DbProject destProject = destTreeNode.Tag as DbProject;

        if (destProject != null)
        {
          SearchResult.ResultEntry[] sourceEntries = (SearchResult.ResultEntry[])e.Data.GetData(typeof(SearchResult.ResultEntry[]));
          if (sourceEntries != null && sourceEntries.Length > 0)
          {
            DbFileId[] moveIds = new DbFileId[sourceEntries.Length];
            for (int i = 0; i < sourceEntries.Length; i++)
            {
              moveIds[i] = sourceEntries[i].FileId;
            }
            try
            {
              this.resultsDb.MoveFiles(moveIds, destProject.ProjectId);
              PerformSearch();
            }
            catch (UnauthorizedAccessException)
            {
              ShowWarningMessage("Failed to move file(s) since you do not have the required permissions.");
            }
            catch (ProjectNotFoundException)
            {
              ShowWarningMessage("Failed to move project since the source or destination project no longer exists.");
            }
          }
          else if (e.Data.GetDataPresent(typeof(DbProjectId)))
          {
            DbProjectId projectId = (DbProjectId)e.Data.GetData(typeof(DbProjectId));
            if (projectId != destProject.ProjectId)
            {
              try
              {
                this.resultsDb.MoveProject(projectId, destProject.ProjectId);
                PerformSearch();
              }
              catch (UnauthorizedAccessException)
              {
                ShowWarningMessage("Failed to move project since you do not have the required permissions.");
              }
              catch (ProjectNotFoundException)
              {
                ShowWarningMessage("Failed to move project since the source or destination project no longer exists.");
              }
            }
          }
          else if (e.Data.GetDataPresent(DataFormats.FileDrop))
          {
            string[] newFiles = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (newFiles != null && newFiles.Length > 0)
            {
              this.CopyFiles(newFiles, destProject);
            }
          }
        }
      }
    }

    private void projectTreeView_QueryContinueDrag(object sender, System.Windows.Forms.QueryContinueDragEventArgs e)
    {

    }

    /// <summary>
    /// Shell files get Copy; result entries, or a project dropped on a different project, get Move,
    /// overriding Copy. Any other data keeps the default effect and cannot be dropped.
    /// </summary>
    private void projectTreeView_DragOver(object sender, DragEventArgs e)
    {
      Point clientPos = new Point(e.X, e.Y);
      clientPos = this.projectTreeView.PointToClient(clientPos);
      TreeNode destTreeNode = this.projectTreeView.GetNodeAt(clientPos.X, clientPos.Y);

      if (destTreeNode != null)
      {
        DbProject destProject = destTreeNode.Tag as DbProject;
        if (destProject != null)
        {
          if (e.Data.GetDataPresent(DataFormats.FileDrop))
          {
            e.Effect = DragDropEffects.Copy;
          }

          SearchResult.ResultEntry[] sourceEntries = (SearchResult.ResultEntry[])e.Data.GetData(typeof(SearchResult.ResultEntry[]));
          if (sourceEntries != null)
          {
            e.Effect = DragDropEffects.Move;
          }
          else if (e.Data.GetDataPresent(typeof(DbProjectId)))
          {
            DbProjectId projectId = (DbProjectId)e.Data.GetData(typeof(DbProjectId));
            if (projectId != destProject.ProjectId)
            {
              e.Effect = DragDropEffects.Move;
            }
          }
        }
      }
    }

    private void projectTreeView_GiveFeedback(object sender, System.Windows.Forms.GiveFeedbackEventArgs e)
    {

    }

    /// <summary>
    /// Sort order for all columns. An ArrayEntry compares by its first value; equal types that
    /// implement IComparable use CompareTo, and two DBNull values are equal. Between different
    /// types a string or DBNull sorts after the other value: 3.5 against "" gives -1, so empty and
    /// "N/A" cells follow real values in ascending order. Mixes neither rule covers throw
    /// NotImplementedException.
    /// </summary>
    private static int CompareValues(object value1, object value2)
    {
      if (value1 is SearchControl.ArrayEntry)
      {
        return CompareValues(((SearchControl.ArrayEntry)value1).Data[0], value2);
      }
      else if (value2 is SearchControl.ArrayEntry)
      {
        return CompareValues(value1, ((SearchControl.ArrayEntry)value2).Data[0]);
      }
      else
      {
        if (value1.GetType() == value2.GetType())
        {
          if (value1 is System.IComparable)
          {
            return ((System.IComparable)value1).CompareTo(value2);
          }
          else if (value1 is System.DBNull)
          {
            return 0;
          }
          throw new NotImplementedException();
        }

        if ((value1 is String) || (value1 is DBNull))
        {
          return 1;
        }
        else if ((value2 is String) || (value2 is DBNull))
        {
          return -1;
        }
        throw new NotImplementedException();
      }
    }
    
    #region gridView_CustomColumnSort()

    private void gridView_CustomColumnSort(object sender, DevExpress.XtraGrid.Views.Base.CustomColumnSortEventArgs e)
    {
      // Every column is created with SortMode Custom, so all sorting goes through CompareValues.
      e.Handled = true;
      e.Result = CompareValues(e.Value1, e.Value2);
    }

    #endregion

    #region SearchTreeBuilder

    /// <summary>
    /// Builds the field tree from localized dotted paths. Container nodes are created on demand and
    /// cached by full path, so dots inside names also make levels and equal paths share one node.
    /// Example: collection "Sample" with field "Temp.Max" gives nodes Sample, then Temp, then a
    /// field node Max whose Tag is the field.
    /// </summary>
    private class SearchTreeBuilder
    {
      private TreeView treeView;
      private Hashtable containerNodes = new Hashtable();

      internal SearchTreeBuilder(TreeView treeView, SearchableCollection searchableItems)
      {
        this.treeView = treeView;
        treeView.BeginUpdate();

        treeView.Nodes.Clear();

        AddCollection(treeView.Nodes, searchableItems, "");

        treeView.EndUpdate();
      }

      /// <summary>
      /// An empty path means the top level; any other path is looked up in the cache or created,
      /// after its parent path, at the sorted position.
      /// </summary>
      private TreeNodeCollection GetContainerNodes(string containerPath)
      {
        if (containerPath.Length == 0)
        {
          return treeView.Nodes;
        }

        TreeNodeCollection container = (TreeNodeCollection)containerNodes[containerPath];
        if (container == null)
        {
          TreeNodeCollection parentNodes = GetContainerNodes(StripLastKey(containerPath));
          TreeNode node = new TreeNode(GetLastKey(containerPath));
          InsertAtSortedPosition(parentNodes, node);
          container = node.Nodes;
          containerNodes[containerPath] = container;
        }

        return container;
      }

      private TreeNode CreateFieldNode(string fieldPath)
      {
        TreeNodeCollection collection = GetContainerNodes(StripLastKey(fieldPath));
        TreeNode node = new TreeNode(GetLastKey(GetLastKey(fieldPath)));
        InsertAtSortedPosition(collection, node);
        return node;
      }
      
      private void AddCollection(TreeNodeCollection nodes, SearchableCollection searchableItems, 
        string localizedBasePath)
      {
        for (int i = 0; i < searchableItems.Count; i++)
        {
          SearchableItem child = searchableItems[i];
          string localizedPath = AppendPathKey(localizedBasePath, child.LocalizedPath);
          if (child is SearchableCollection)
          {
            TreeNodeCollection collectionNodes = this.GetContainerNodes(localizedPath);

            this.AddCollection(collectionNodes, (SearchableCollection)child, localizedPath);
          }
          else
          {
            TreeNode fieldNode = this.CreateFieldNode(localizedPath);
            fieldNode.Tag = child;
          }
        }
      }
    }
    #endregion

    #region ArrayEntry

    /// <summary>
    /// Cell value for a multi-valued field: ToString shows "..." in the grid and Editor offers the
    /// values in a dropdown.
    /// </summary>
    private class ArrayEntry
    {
      private object[] data;
      private DevExpress.XtraEditors.Repository.RepositoryItemComboBox editor;

      internal ArrayEntry(object[] data)
      {
        this.data = data;
      }

      internal DevExpress.XtraEditors.Repository.RepositoryItem Editor
      {
        get
        {
          // The combo editor is built once per entry on first use; null values appear as empty
          // strings, and text editing is disabled so the list can only be browsed.
          if (this.editor == null)
          {
            this.editor = new RepositoryItemComboBox();

            string[] strData = new string[this.data.Length];
            for (int i = 0; i < this.data.Length; i++)
            {
              if (this.data[i] == null)
                strData[i] = "";
              else
                strData[i] = this.data[i].ToString();
            }
            this.editor.Items.AddRange(strData);
            editor.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            editor.AllowFocused = false;
            editor.AutoHeight = false;
          }
          return this.editor;
        }
      }

      internal object[] Data
      {
        get { return data; }
      }

      public override string ToString()
      {
        return "...";
      }
    }
    #endregion

    #region DoubleFormatter

    /// <summary>
    /// Display formatter for float columns: GetFormat returns itself so the grid calls Format.
    /// Doubles are formatted with the field's unit, with a format chosen by whether the field has a
    /// default prefix, and the unit symbol is appended when a unit exists; other values such as ""
    /// or "N/A" pass through ToString.
    /// </summary>
    private class DoubleFormatter : IFormatProvider, ICustomFormatter
    {
      Unit unit;
      string formatStr;

      internal DoubleFormatter(Unit unit, bool allowPrefix)
      {
        this.unit = unit;
        if (allowPrefix)
          formatStr = "###00. p";
        else
          formatStr = "#####e";
      }

      public object GetFormat(Type type)
      {
        return this;
      }

      public string Format(string format, object arg, IFormatProvider formatProvider)
      {
        if (arg is double)
        {
          string tmp = NumberConvert.DoubleToString((double)arg, formatStr, unit);
          if (unit != null)
            return tmp + unit.GetSymbolString(false);
          return tmp;
        }
        else
        {
          return arg.ToString();
        }
      }
    }
    #endregion

    #region AbsTimeFormatter

    /// <summary>
    /// Display formatter for time columns: doubles are shown as absolute year-month-day times from
    /// hours down to the given precision (minutes in this control); other values pass through
    /// ToString.
    /// </summary>
    private class AbsTimeFormatter : IFormatProvider, ICustomFormatter
    {
      TimeFormat timeFormat;

      internal AbsTimeFormatter(TimeBase maxPrecision)
      {
        this.timeFormat = new TimeFormat(DateTimeFormat.YearMonthDay, TimeBase.Hours, maxPrecision);
      }

      public object GetFormat(Type type)
      {
        return this;
      }

      public string Format(string format, object arg, IFormatProvider formatProvider)
      {
        if (arg is double)
        {
          return TimeConvert.DoubleAbsTimeToString((double)arg, this.timeFormat);
        }
        else
        {
          return arg.ToString();
        }
      }
    }
    #endregion
  }

  #endregion

  #endregion

}
