/*
 * Drives a dialog for starting a new experiment: it lists controller categories in a tree, shows
 * the selected category's controllers in a list view, proposes a unique experiment name, and
 * tracks whether results are saved to a local folder or a results database project.
 * ExperimentControllerForm contributes only a designer-sized empty window. ControllerBrowserHelper
 * does all the work by attaching handlers to controls the owning form creates and passes in, and
 * it fills the controller list only when the list first gets focus. The selection and destination
 * state is held in currentCategory, selectedController, currentDestination and the folder/project
 * pair. When the dialog closes with OK, the inputs are checked, and only an accepted close saves
 * the last category, controller, folder, project and destination as settings.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan;
using GaltaVan.Documents;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.Util;
using GaltaVan.Diagnostics;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.ResultsDb.UI;
using GaltaVan.LabAssistant.ResultsDb;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Tasks;
using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.Experiments.Controllers
{
  /// <summary>
  /// Only the designer-generated size and title are set here, and no controls or behaviour are
  /// added.
  /// </summary>
  public class ExperimentControllerForm : System.Windows.Forms.Form
  {
    private System.ComponentModel.Container components = null;

    public ExperimentControllerForm()
    {
      //
      // Required for Windows Form Designer support
      //
      InitializeComponent();
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        if (components != null)
        {
          components.Dispose();
        }
      }
      base.Dispose(disposing);
    }

    #region Windows Form Designer generated code
    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      // 
      // ExperimentControllerForm
      // 
      this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
      this.ClientSize = new System.Drawing.Size(706, 406);
      this.Name = "ExperimentControllerForm";
      this.Text = "ExperimentControllerForm";

    }
    #endregion
  }

  /// <summary>
  /// Encapsulates logic needed in a dialog for selecting the type of experiment controller.
  /// </summary>
  class ControllerBrowserHelper
  {
    /// <summary>
    /// Tree nodes are added in the same order as this array, so a node's Index is used directly as
    /// an index into it.
    /// </summary>
    private ExperimentControllerCategory[] categories;
    /// <summary>
    /// Index into categories of the category whose controllers are listed. It stays 0 unless a
    /// saved category name or a click on a tree node sets it.
    /// </summary>
    private int currentCategory;
    private ImageListBuilder largeWizImages;
    /// <summary>
    /// Any TextChanged on the name box sets this, including changes made in code.
    /// updateSelectedController overwrites the name only when this is false or the box is blank.
    /// </summary>
    private bool experimentNameEntered;
    /// <summary>
    /// Makes sure the controller list is filled, with the last used controller preselected, only on
    /// the first GotFocus.
    /// </summary>
    private bool firstFocus = true;
    /// <summary>
    /// Each destination keeps its own location, so switching between Local and ResultsDb does not
    /// lose the other one.
    /// </summary>
    private string experimentFolderPath;
    private string experimentDbProject;
    /// <summary>
    /// Chooses whether ExperimentFile builds a DiskFile from experimentFolderPath or a DbFile in
    /// experimentDbProject.
    /// </summary>
    private FileDestination currentDestination;

    private Form form;
    private TreeView categoriesTree;
    private ListView controllerList;
    private TextBox expLocationEdit;
    private TextBox expNameEdit;
    private TextBox operatorEdit;
    private TextBox descriptionEdit;
    private ExperimentControllerInfo selectedController;
    private bool onlyAllowDbFiles;

    /// <summary>
    /// Raised when OnlyAllowDbFiles or the browse dialog switches the destination kind, but not
    /// when the constructor sets the starting destination.
    /// </summary>
    public event EventHandler DestinationChanged;

    /// <summary>
    /// The operator, browse, name and location controls may be null and are checked before use. The
    /// form, tree, list and description box are used without checks.
    /// </summary>
    internal ControllerBrowserHelper(Form form, TreeView categoriesTree,
      ListView controllerList, TextBox descriptionEdit, TextBox expNameEdit, Button browseButton,
      TextBox expLocationEdit, TextBox operatorEdit, Button okButton, Button cancelButton)
    {
      this.form = form;
      this.categoriesTree = categoriesTree;
      this.controllerList = controllerList;
      this.descriptionEdit = descriptionEdit;
      this.expLocationEdit = expLocationEdit;
      this.expNameEdit = expNameEdit;
      this.operatorEdit = operatorEdit;

      // The manager is refreshed before its categories are read, so the tree shows the current
      // set.
      ExperimentControllerClientManager.Update();
      categories = ExperimentControllerClientManager.GetAllCategories();

      // If the saved name matches no category, no node is selected and currentCategory stays 0. If
      // two categories share the name, the last one wins.
      string selectedCatName = LabAssistantSettings.GetUserSetting("LastExperimentCategory", (string)null);
      TreeNode selectedNode = null;

      for (int i = 0; i < categories.Length; i++)
      {
        TreeNode node = new TreeNode(categories[i].getName());
        if (node.Text == selectedCatName)
          selectedNode = node;

        categoriesTree.Nodes.Add(node);
      }

      if (selectedNode != null)
      {
        // The AfterSelect handler is attached further down, so selecting the node here does not
        // fill the list. Only currentCategory is set, and the list is filled on first focus.
        currentCategory = selectedNode.Index;
        categoriesTree.SelectedNode = selectedNode;
      }

      // A logged-in session whose user has a non-empty full name fixes the operator as read-only.
      // Otherwise the operator must be typed, and validateClose rejects a blank one.
      if (operatorEdit != null)
      {
        UserInfo userInfo = null;
        SessionId session = SessionTracker.CurrentSession;
        if (session != SessionId.Empty)
        {
          userInfo = UserManagerProxy.Current.GetUserInfoFromSession(session);
        }

        if (userInfo != null && userInfo.FullName.Length > 0)
        {
          operatorEdit.Text = userInfo.FullName;
          operatorEdit.ReadOnly = true;
        }
        else
        {
          operatorEdit.Text = "";
          operatorEdit.ReadOnly = false;
        }
      }

      experimentFolderPath = LabAssistantSettings.ExperimentResultsFolder;
      experimentDbProject = LabAssistantSettings.ExperimentDbProject;
      currentDestination = LabAssistantSettings.LastExperimentDestination;

      // A saved ResultsDb destination falls back to Local when no results database is available.
      if (currentDestination == FileDestination.ResultsDb &&
        !ResultsDbProvider.HasResultsDb)
      {
        currentDestination = FileDestination.Local;
      }

      // In embedded mode, when stripPathFromFilePath returns null for the saved folder against the
      // embedded results folder, the embedded folder is used instead.
      if (LabAssistantCore.IsEmbedded &&
          FileUtilities.stripPathFromFilePath(
          experimentFolderPath, LabAssistantSettings.EmbeddedResultsFolder) == null)
      {
        experimentFolderPath = LabAssistantSettings.EmbeddedResultsFolder;
      }

      if (expLocationEdit != null)
      {
        if (currentDestination == FileDestination.Local)
        {
          // Embedded mode shows the fixed text "<local>" instead of the folder path.
          expLocationEdit.Text = LabAssistantCore.IsEmbedded ? "<local>" : experimentFolderPath;
        }
        else
        {
          expLocationEdit.Text = DbProject.RootName + '/' + experimentDbProject;
        }
      }

      controllerList.ItemActivate += new EventHandler(controllers_itemActivate);
      categoriesTree.AfterSelect += new TreeViewEventHandler(categoriesView_afterSelect);
      controllerList.KeyUp += new KeyEventHandler(controllers_keyUp);
      controllerList.Click += new EventHandler(controllers_click);
      controllerList.GotFocus += new EventHandler(controllerList_GotFocus);
      if (browseButton != null)
      {
        browseButton.Click += new EventHandler(browseButton_click);
      }

      if (expNameEdit != null)
      {
        expNameEdit.TextChanged += new EventHandler(expName_textChanged);
        expNameEdit.LostFocus += new EventHandler(expNameEdit_LostFocus);
      }

      // Checking on Closing lets an invalid OK be cancelled so the dialog stays open.
      form.Closing += new System.ComponentModel.CancelEventHandler(form_closing);
      if (this.controllerList != null)
        controllerList.KeyDown += new KeyEventHandler(controllers_KeyDown);
    }

    public FileDestination CurrentDestination
    {
      get { return this.currentDestination; }
    }


    /// <summary>
    /// Built fresh from the name box on every read. ".rslt" is appended unless the name already
    /// ends with it in any letter case, so "Run1" becomes "Run1.rslt" while "Run1.RSLT" is kept.
    /// The result is null for an empty name, a name IsValidFileName rejects, or any destination
    /// other than Local or ResultsDb, and database files get Guid.Empty as their id.
    /// </summary>
    public AbstractFile ExperimentFile
    {
      get
      {
        if (expNameEdit.Text.Length > 0)
        {
          string fileName = expNameEdit.Text;
          if (!fileName.ToLower().EndsWith(".rslt"))
            fileName += ".rslt";

          if (FileUtilities.IsValidFileName(fileName))
          {
            switch (currentDestination)
            {
              case FileDestination.Local:
                return new DiskFile(
                  FileUtilities.appendToPath(experimentFolderPath, fileName));
              case FileDestination.ResultsDb:
                return new DbFile(fileName, experimentDbProject, Guid.Empty);
              default:
                break;
            }
          }
        }
        return null;
      }
    }

    public bool OnlyAllowDbFiles
    {
      get
      {
        return onlyAllowDbFiles;
      }
      // Turning the flag on forces the ResultsDb destination and raises DestinationChanged if the
      // destination actually changed. With no results database it returns early and the flag stays
      // false. Turning the flag off only clears it and leaves the destination as it is.
      set
      {
        if (onlyAllowDbFiles != value)
        {
          // If it was previously false, with ResultsDB available and using DiskFiles,
          // we need to make a change and raise an event...
          if (value)
          {
            if (!ResultsDbProvider.HasResultsDb)
              return;
            if (currentDestination != FileDestination.ResultsDb)
            {
              currentDestination = FileDestination.ResultsDb;
              expLocationEdit.Text = DbProject.RootName + '/' + experimentDbProject;

              if (DestinationChanged != null)
                DestinationChanged(this, EventArgs.Empty);
            }
          }
          onlyAllowDbFiles = value;
        }
      }
    }

    public string getOperator()
    {
      return operatorEdit.Text;
    }

    /// <summary>
    /// Checks run in order and stop at the first failure: a non-blank operator, a selected
    /// controller, then, when a name box exists, a valid experiment file. Setting ce.Cancel keeps
    /// the dialog open.
    /// </summary>
    private void validateClose(System.ComponentModel.CancelEventArgs ce)
    {
      if (operatorEdit != null &&
         operatorEdit.Text.Trim().Length == 0)
      {
        MessageBox.Show(
          LabAssistantResources.GetDefaultString("exp_noOperatorError"),
          LabAssistantCore.ApplicationName, MessageBoxButtons.OK,
          MessageBoxIcon.Exclamation);
        ce.Cancel = true;
      }
      else if (getSelectedController() == null)
      {
        MessageBox.Show(
          LabAssistantResources.GetDefaultString("exp_noControllerSelected"),
          LabAssistantCore.ApplicationName, MessageBoxButtons.OK,
          MessageBoxIcon.Exclamation);
        ce.Cancel = true;
      }
      else if (expNameEdit != null)
      {
        AbstractFile experimentFile = ExperimentFile;
        if (experimentFile == null)
        {
          MessageBox.Show(
            LabAssistantResources.GetDefaultString("exp_expNameError"),
            LabAssistantCore.ApplicationName, MessageBoxButtons.OK,
            MessageBoxIcon.Exclamation);
          ce.Cancel = true;
        }
        else if (experimentFile is DiskFile &&
          System.IO.File.Exists(((DiskFile)experimentFile).FilePath) &&
          getSelectedController() != null &&
          !getSelectedController().GeneratesMultipleResults)
        {
          // An existing local file blocks the close only for controllers that produce a single
          // result. Once the user agrees, the file is deleted here, before the experiment starts,
          // and a failed delete cancels the close.
          string message = String.Format(LabAssistantResources.GetDefaultString("file_overWritePrompt"), ((DiskFile)experimentFile).FilePath);

          if (MessageBox.Show(message, LabAssistantCore.ApplicationName,
            MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes)
          {
            try
            {
              System.IO.File.Delete(((DiskFile)experimentFile).FilePath);
            }
            catch (Exception)
            {
              MessageBox.Show("The selected file cannot be overwritten, please select another filename.",
                LabAssistantCore.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
              ce.Cancel = true;
            }
          }
          else
          {
            // Declining the overwrite keeps the dialog open so another name can be entered.
            ce.Cancel = true;
          }
        }
      }

      // Settings are written only when the close is accepted, so a rejected dialog leaves the
      // previous choices in place. Location settings are skipped when there is no location box.
      if (!ce.Cancel)
      {
        if (expLocationEdit != null)
        {
          LabAssistantSettings.ExperimentResultsFolder = experimentFolderPath;
          LabAssistantSettings.ExperimentDbProject = experimentDbProject;
          LabAssistantSettings.LastExperimentDestination = currentDestination;
        }
        TreeNode selectedNode = categoriesTree.SelectedNode;
        LabAssistantSettings.SetUserSetting("LastExperimentCategory", selectedNode != null ? selectedNode.Text : "");
        LabAssistantSettings.SetUserSetting("LastExperimentController", selectedController != null ? selectedController.Name : "");
      }
    }

    private void form_closing(object source, System.ComponentModel.CancelEventArgs ce)
    {
      // Only an OK close is checked; closing any other way skips both the checks and the saved
      // settings.
      if (form.DialogResult == DialogResult.OK)
      {
        validateClose(ce);
      }
    }

    /// <summary>
    /// Maps a list item to its controller by position, which relies on the list being filled in the
    /// same order as the current category's getControllers(). A position outside that range gives
    /// null.
    /// </summary>
    private ExperimentControllerInfo getControllerFor(ListViewItem item)
    {
      int controllerIndex = item.Index;
      ExperimentControllerCategory selectedCategory = categories[currentCategory];

      if (controllerIndex >= 0 && controllerIndex < selectedCategory.getControllers().Length)
        return selectedCategory.getControllers()[controllerIndex];

      return null;
    }

    /// <summary>
    /// Exactly one selected item becomes selectedController and supplies both the description and a
    /// generated default name. No selection or several selected items clear selectedController and
    /// leave the description and proposed name null.
    /// </summary>
    private void updateSelectedController()
    {
      // Ok is disabled if no controller is selected. If multiple controllers are selected
      // only get the description and exp name from the first
      string description = null;
      string experimentName = null;

      if (controllerList.SelectedItems.Count == 1)
      {
        ExperimentControllerInfo selectedController = getControllerFor(controllerList.SelectedItems[0]);
        this.selectedController = selectedController;
        if (selectedController != null)
        {
          description = selectedController.Description;
          if (expNameEdit != null)
          {
            string dir;
            if (this.currentDestination == FileDestination.ResultsDb)
              dir = this.experimentDbProject;
            else
              dir = experimentFolderPath;

            // The project is passed for ResultsDb and the folder otherwise, so the proposed name
            // is unique where the file will actually be saved.
            experimentName = ExperimentControllerClientManager.GetUniqueExperimentName(
              selectedController,
              dir,
              this.currentDestination);
          }
        }
      }
      else
      {
        this.selectedController = null;
      }

      descriptionEdit.Text = description;

      if (expNameEdit != null)
      {
        // A typed name survives selection changes unless it has been blanked. Assigning Text fires
        // TextChanged, which sets experimentNameEntered, so the flag is reset afterwards to mark
        // the name as generated.
        if (!experimentNameEntered || expNameEdit.Text.Trim().Length == 0)
        {
          expNameEdit.Text = experimentName;
          experimentNameEntered = false;
        }
      }
    }

    /// <summary>
    /// Does nothing when there are no categories. Otherwise it clears the list and builds a new
    /// 32x32 image list for the current category, and with selectInitial it preselects the saved
    /// last controller by name.
    /// </summary>
    private void updateControllerView(bool selectInitial)
    {
      if (categories.Length > 0)
      {
        ExperimentControllerCategory category = categories[currentCategory];
        controllerList.Items.Clear();

        largeWizImages = new ImageListBuilder(new Size(32, 32), Color.White);
        controllerList.LargeImageList = largeWizImages.getImageList();
        string lastExperimentControllerName = null;

        if (selectInitial)
        {
          lastExperimentControllerName = LabAssistantSettings.GetUserSetting("LastExperimentController", (string)null);
        }

        for (int i = 0; i < category.getControllers().Length; i++)
        {
          ExperimentControllerInfo controller = category.getControllers()[i];
          int imageIndex = largeWizImages.addImage(controller.LargeImage);
          ListViewItem item = new ListViewItem(controller.Name, imageIndex);
          if (controller.Name == lastExperimentControllerName)
          {
            item.Selected = true;
          }
          controllerList.Items.Add(item);
        }

        // When no saved name matched, the first controller is selected, so a fresh list always
        // starts with a selection.
        if (controllerList.SelectedItems.Count == 0)
          controllerList.Items[0].Selected = true;

        updateSelectedController();
      }
    }

    /// <summary>
    /// Reloads the categories after controllers are removed. It keeps the previously shown category
    /// by name if it still exists and otherwise falls back to the first node. Selecting the node
    /// raises AfterSelect, which refills the list.
    /// </summary>
    private void InitControllers()
    {
      // The name is taken before categories is replaced, because the indexes may shift after the
      // reload.
      string catName = null;
      if (categories != null && currentCategory >= 0 && currentCategory < categories.Length)
      {
        catName = categories[currentCategory].getName();
      }

      ExperimentControllerClientManager.Update();
      categories = ExperimentControllerClientManager.GetAllCategories();

      categoriesTree.Nodes.Clear();
      int selectedNodeIndex = 0;

      for (int i = 0; i < categories.Length; i++)
      {
        string name = categories[i].getName();
        categoriesTree.Nodes.Add(name);

        if (name == catName)
        {
          selectedNodeIndex = i;
        }
      }

      categoriesTree.SelectedNode = categoriesTree.Nodes[selectedNodeIndex];

    }

    /// <summary>
    /// Gives the list focus, and on the first focus controllerList_GotFocus fills it.
    /// </summary>
    public void init()
    {
      controllerList.Select();
    }

    public ExperimentControllerInfo getSelectedController()
    {
      return selectedController;
    }

    /// <summary>
    /// Activating an item accepts the dialog. Setting DialogResult closes the modal form, which
    /// runs the checks through form_closing.
    /// </summary>
    private void controllers_itemActivate(object source, EventArgs e)
    {
      updateSelectedController();
      form.DialogResult = DialogResult.OK;
    }

    /// <summary>
    /// The node's Index equals the category's array index because nodes are added in array order.
    /// </summary>
    private void categoriesView_afterSelect(object source, TreeViewEventArgs e)
    {
      currentCategory = e.Node.Index;
      updateControllerView(false);
    }

    /// <summary>
    /// Keyboard navigation and mouse clicks both re-read the selection, which keeps
    /// selectedController and the default name current.
    /// </summary>
    private void controllers_keyUp(object source, KeyEventArgs e)
    {
      updateSelectedController();
    }

    private void controllers_click(object source, EventArgs e)
    {
      updateSelectedController();
    }

    /// <summary>
    /// Embedded mode uses the embedded save dialog; otherwise the database/disk dialog is used with
    /// a .rslt filter. Both are seeded with the current ExperimentFile, which may be null.
    /// </summary>
    private void browseButton_click(object sender, EventArgs e)
    {
      AbstractFile file = null;
      if (LabAssistantCore.IsEmbedded)
      {
        using (SaveEmbeddedFileDialog dialog = new SaveEmbeddedFileDialog())
        {
          dialog.File = ExperimentFile;
          dialog.OverwritePrompt = true;
          dialog.OnlyAllowDbFiles = this.onlyAllowDbFiles;
          dialog.AppDataName = "SaveResultsBrowser";
          if (dialog.ShowDialog(this.form) == DialogResult.OK)
          {
            file = dialog.File;
          }
        }
      }
      else
      {
        using (SaveDbFileDialog dialog = new SaveDbFileDialog())
        {
          dialog.Filter = "Results File|*.rslt";
          dialog.File = ExperimentFile;
          dialog.OverwritePrompt = true;
          dialog.OnlyAllowDbFiles = this.onlyAllowDbFiles;
          dialog.AppDataName = "SaveResultsBrowser";
          if (dialog.ShowDialog(this.form) == DialogResult.OK)
          {
            file = dialog.File;
          }
        }
      }

      if (file != null)
      {
        // The chosen file's folder and bare name are split out, so the name box never holds a
        // path.
        string dirPath = FileUtilities.getFolderPathFromFilePath(file.FullName);
        string expName = file.NameWithoutExtension;

        // Only update if changed to avoid annoying effect if using
        // cutomized templates
        if (!expName.Equals(expNameEdit.Text))
        {
          expNameEdit.Text = expName;
        }


        // chgdDest records whether the destination kind switched. DestinationChanged is raised
        // only then, not when just the folder or project changes.
        bool chgdDest;

        // A DiskFile selects Local and its folder; any other file is treated as a DbFile and
        // selects its project.
        if (file is DiskFile)
        {
          chgdDest = currentDestination != FileDestination.Local;
          currentDestination = FileDestination.Local;
          this.experimentFolderPath = dirPath;
          expLocationEdit.Text = LabAssistantCore.IsEmbedded ? "<local>" : dirPath;
        }
        else
        {
          chgdDest = currentDestination != FileDestination.ResultsDb;
          currentDestination = FileDestination.ResultsDb;
          this.experimentDbProject = ((DbFile)file).Project;
          expLocationEdit.Text = DbProject.RootName + '/' + experimentDbProject;
        }

        if (chgdDest)
        {
          if (DestinationChanged != null)
            DestinationChanged(this, EventArgs.Empty);
        }
      }
    }

    /// <summary>
    /// Marks the name as user-entered, so later selection changes do not replace it.
    /// </summary>
    private void expName_textChanged(object source, EventArgs e)
    {
      experimentNameEntered = true;
    }

    /// <summary>
    /// After confirmation, each selected controller is treated as a customized controller and its
    /// file is deleted, with any exception from the delete ignored. InitControllers then reloads
    /// the tree and list.
    /// </summary>
    private void controllers_KeyDown(object sender, KeyEventArgs e)
    {
      if (e.KeyCode == Keys.Delete)
      {
        if (this.controllerList.SelectedItems.Count > 0)
        {
          if (MessageBox.Show(this.form, "Are you sure you want to delete the selected controller?",
            LabAssistantCore.ApplicationName, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes)
          {
            foreach (ListViewItem item in this.controllerList.SelectedItems)
            {
              CustomizedExperimentControllerInfo controller =
                this.getControllerFor(item) as CustomizedExperimentControllerInfo;
              try
              {
                System.IO.File.Delete(controller.FilePath);
              }
              catch (Exception) { }
            }
            InitControllers();
          }
        }
      }
    }

    /// <summary>
    /// Makes the shown name follow the extension setting. With ShowExtensions, "Run1" becomes
    /// "Run1.rslt"; without it, "Run1.rslt" becomes "Run1". Because ExperimentFile re-adds the
    /// extension, both forms give the same file.
    /// </summary>
    private void expNameEdit_LostFocus(object sender, EventArgs e)
    {
      string fileName = expNameEdit.Text;
      if (!fileName.ToLower().EndsWith(".rslt"))
      {
        if (FileUtilities.ShowExtensions)
          fileName += ".rslt";
      }
      else if (!FileUtilities.ShowExtensions)
      {
        fileName = fileName.Substring(0,
          fileName.Length - ".rslt".Length);
      }
      expNameEdit.Text = fileName;
    }

    /// <summary>
    /// The first focus fills the list with the last used controller selected, and later focus
    /// changes leave the list as the user set it.
    /// </summary>
    private void controllerList_GotFocus(object sender, EventArgs e)
    {
      if (this.firstFocus)
      {
        this.updateControllerView(true);
        this.firstFocus = false;
      }
    }
  }
}
