/*
 * Hosts one experiment's document window: a cached controller client supplies the experiment's
 * name, state and file, and the form builds tabs for a controller wizard, run sequences, devices
 * and results around it. The constructor embeds the controller's own control, wires the device
 * explorer and sequence editor to the same cache, and subscribes to name and state events. Those
 * events keep the title, the save text, the download-message suppression and the wizard/progress
 * tab in step with the cache. Menu and toolbar commands come in through processCommand and
 * updateCommand. Dispose undoes the subscriptions and registrations, and may discard an experiment
 * that never started.
 */
namespace GaltaVan.LabAssistant.Experiments
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.IO;

	using System.Drawing;
	using System.Windows.Forms;
   
	using DevExpress.XtraEditors;
	using DevExpress.XtraEditors.Repository;

	using GaltaVan.Util;
	using GaltaVan.Documents;
	using GaltaVan.UI;
	using GaltaVan.DataSets;
	using GaltaVan.LabAssistant.Util;
	using GaltaVan.LabAssistant.Core;
	using GaltaVan.LabAssistant.UI;

	using GaltaVan.LabAssistant.Results;
	using GaltaVan.LabAssistant.UI.DataSets;
	using GaltaVan.LabAssistant.Experiments.Controllers;
    using GaltaVan.LabAssistant.Experiments.RunSequences;
	using Settings = GaltaVan.LabAssistant.Core.LabAssistantSettings;


	public class ExperimentForm : GaltaVan.LabAssistant.UI.DocumentForm, IDataSetProvider, IUICommandListener
	{
		/// <summary>
		/// Holds ResultsPage entries; updateResultsPages keeps at most one, and Dispose disposes
		/// each entry's explorer.
		/// </summary>
		private ArrayList resultsPages = new ArrayList();

		ExperimentControllerClientCache controllerCache;
		private const int RESULTSTREE_WIDTH = 140;

		private DeviceInterfaceExplorer deviceInterfaceExplorer;

		/// <summary>
		/// The file whose download message this form currently suppresses, or null; Dispose
		/// re-registers it.
		/// </summary>
		private AbstractFile suppressedFile = null;
		bool disposed = false;

        /// <summary>
        /// Set by CanClose and read by Dispose to decide whether an unstarted experiment is
        /// discarded.
        /// </summary>
        bool discardOnClose;

		string saveText;
		string saveAsText;

        /// <summary>
        /// True once the controller control turned out to be a WizardForm; this keeps the wizard
        /// tab shown in every state.
        /// </summary>
        private bool m_hasWizard;

		public ExperimentForm(Experiment experiment)
		{
            // The cache is fetched before InitializeComponent, so every later step reads the
            // experiment through the same client cache.
            controllerCache = ExperimentControllerClientManager.GetClientCache(experiment.getController());
			InitializeComponent();

            ExperimentState state = controllerCache.ExperimentState;

			UpdateName();


            // The controller may supply no control at all; the wizard tab is then removed from the
            // tab strip.
            Control controllerControl = ExperimentControllerClientManager.CreateControllerForm(controllerCache.Controller);
            
            if (controllerControl != null)
            {
                {

                    // A Form can only be hosted inside another control after TopLevel is turned
                    // off; dropping the border lets it blend into the tab.
                    if (controllerControl is Form)
                    {
                        Form controllerForm = (Form)controllerControl;
                        controllerForm.TopLevel = false;
                        controllerForm.FormBorderStyle = FormBorderStyle.None;
                    }

                    controllerControl.Dock = DockStyle.Fill;

                    wizardPage.Controls.Add(controllerControl);
                    controllerControl.Visible = true;

                    if (controllerControl is WizardForm)
                    {
                        ((WizardForm)controllerControl).Start();
                        m_hasWizard = true;
                    }
                }
            }
            else
            {
                this.WizardPageVisible = false;
            }





            // The device selector, the groups control and the explorer built next all share this
            // one cache, so selections made in one reflect the same experiment.
            deviceGroupsSelector.ExperimentCache = controllerCache;
            deviceGroupsControl.ExperimentCache = controllerCache;
           
            deviceInterfaceExplorer = new DeviceInterfaceExplorer(
                controllerCache, actorListView, deviceGroupsSelector, actorPanel, deviceGroupsControl);

			// Dispose unsubscribes from both events; a new delegate over the same method compares
			// equal, so the removal matches.
			controllerCache.ExperimentNameChanged += new EventHandler(Experiment_NameChanged);
			controllerCache.ExperimentStateChanged += new EventHandler(Experiment_StateChanged);

			// Embedded hosting gets a separate built-in toolbar and no document menu.
			if (!LabAssistantCore.IsEmbedded)
			{
				UICommandManager.AddDocumentMenu(this, "experimentMenu");
				UICommandManager.AddDocumentBar(this, "experimentToolBar", false);
			}
			else
			{
				UICommandManager.AddDocumentBar(this, "experimentBuiltInToolBar", true);
			}

            experimentSequencesEditor.ControllerCache = controllerCache;

            // Runs after the designer tabs exist, so the results tab is placed after them.
            updateResultsPages();

			UpdateSuppressedFile();

            // Called last so that it sees the WizardPageVisible value set above and m_hasWizard.
            UpdateReductionProgressDisplay();
		}

        /// <summary>
        /// Inserts control at index by removing every control from index on and appending them
        /// again after it. Example: tabs [A, B], index 0 gives a temporary list [A, B], an empty
        /// collection, then [W, A, B].
        /// </summary>
        private static void InsertControl(Control control, int index, Control.ControlCollection controlCollection)
        {
            List<Control> tmpList = new List<Control>();
            for (int ix = index; ix < controlCollection.Count; ix++)
            {
                tmpList.Add(controlCollection[ix]);
            }
            while (controlCollection.Count > index)
            {
                controlCollection.RemoveAt(index);
            }
            controlCollection.Add(control);
            for (int ix = 0; ix < tmpList.Count; ix++)
            {
                controlCollection.Add(tmpList[ix]);
            }
        }

        /// <summary>
        /// Adds or removes wizardPage from the tab strip rather than hiding it; setting the current
        /// value again does nothing. When shown again it is always put back as the first tab.
        /// </summary>
        private bool WizardPageVisible
        {
            get
            {
                return m_isWizardPageVisible;
            }
            set
            {
                if (m_isWizardPageVisible == value)
                {
                    return;
                }
                m_isWizardPageVisible = value;
                if (m_isWizardPageVisible)
                {
                    wizardPage.SuspendLayout();

                    InsertControl(wizardPage, 0, tabControl.Controls);
                    wizardPage.ResumeLayout();
                }
                else
                {   
                    tabControl.Controls.Remove(wizardPage);
                }

            }
        }

        /// <summary>
        /// Shows the wizard tab when a wizard is hosted or the experiment is reducing, and hides it
        /// otherwise, but only acts when that wish differs from the current visibility. Example:
        /// with no controller control the tab starts hidden; on entering Reducing it gets a new
        /// progress page and is selected, and on leaving Reducing it is removed again. A controller
        /// control that is not a WizardForm leaves m_hasWizard false, so outside Reducing its tab
        /// is removed here.
        /// </summary>
        private void UpdateReductionProgressDisplay()
        {   
            bool hugeReductionState = 
                controllerCache.ExperimentState == ExperimentState.Reducing;
            bool reductionProgressVisible = m_hasWizard ? true : hugeReductionState;

            bool wizardVisible = WizardPageVisible;
            if (reductionProgressVisible != wizardVisible)
            {
                if (reductionProgressVisible)
                {
                    HugeReductionProgressPage hugeRPPage = new HugeReductionProgressPage(
                        controllerCache);
                    hugeRPPage.TopLevel = false;
                    hugeRPPage.FormBorderStyle = FormBorderStyle.None;
                    hugeRPPage.Dock = DockStyle.Fill;
                    wizardPage.Controls.Add(hugeRPPage);

                    // The page is made visible only after the tab is back in the tab strip.
                    WizardPageVisible = true;

                    hugeRPPage.Visible = true;

                    tabControl.SelectedTab = wizardPage;
                }
                else
                {
                    this.WizardPageVisible = false;
                }
            }
        }

		/// <summary>
		/// With extensions hidden, a name such as "run1.rslt" becomes "run1" for the title and both
		/// save menu texts.
		/// </summary>
		private void UpdateName()
		{
			string name = controllerCache.ExperimentName;
			if (!FileUtilities.ShowExtensions)
			{
				name = Path.GetFileNameWithoutExtension(name);
			}

			Text = name;
			saveAsText = string.Format(LabAssistantResources.GetDefaultString("menuSaveAs"), name);
			saveText = string.Format(LabAssistantResources.GetDefaultString("menuSave"), name);
		}

		public ExperimentControllerClientCache Cache
		{
			get { return controllerCache; }
		}

		public Experiment Experiment
		{
            get { return controllerCache.Experiment; }
		}

		protected override void Dispose(bool disposing)
		{
			// The disposed flag makes a second managed dispose skip this cleanup and go straight
			// to the base call.
			if (disposing && !disposed)
			{
				disposed = true;

				controllerCache.ExperimentNameChanged -= new EventHandler(Experiment_NameChanged);
				controllerCache.ExperimentStateChanged -= new EventHandler(Experiment_StateChanged);

				// Undoes the suppression set by UpdateSuppressedFile so the file's download
				// message is shown again.
				if (suppressedFile != null)
					ResultsTracker.ReRegisterForDownloadMessage(suppressedFile);

				deviceInterfaceExplorer.Dispose();
		   

                for (int ix = 0; ix < resultsPages.Count; ix++)
				{
					ResultsPage tp = (ResultsPage) resultsPages[ix];
					tp.dataSetExplorer.Dispose();
				}

                // A visible wizard tab is a child of tabControl and is disposed with it; a removed
                // one has no parent and must be disposed here.
                if(!m_isWizardPageVisible)
                {
                    wizardPage.Dispose();
                }

				if (components != null)
				{
					components.Dispose();
				}

                // Discards only when the experiment is still unstarted and the user chose Yes in
                // CanClose.
                if (IsUnstarted && discardOnClose)
				{
					controllerCache.Experiment.DiscardExperiment();
				}

            
			}
			base.Dispose(disposing);
		}

		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated(e);
		}



		/// <summary>
		/// Builds a tab with a fixed-width tree on the left, a splitter and a filling panel, and
		/// starts an explorer over the experiment root in them. Docked controls are laid out from
		/// the last added to the first, so the tree docks first, then the splitter, and the panel
		/// fills the rest.
		/// </summary>
		private ResultsPage createDataPage(string name)
		{
			TabPage tp = new TabPage(name);
			TreeView dataTree = new TreeView();
			dataTree.Width = RESULTSTREE_WIDTH;
			dataTree.Dock = DockStyle.Left;
			dataTree.HideSelection = false;

			Splitter dataSplitter = new Splitter();
			dataSplitter.Dock = DockStyle.Left;

			Panel dataPanel = new Panel();
			dataPanel.Dock = DockStyle.Fill;
            tp.Controls.AddRange(new Control[]{ dataPanel, dataSplitter, dataTree});

			ExperimentRootReference root = controllerCache.ExperimentRootReference;
			DataSetExplorer dsExplorer = new DataSetExplorer(root, dataTree, dataPanel, ResultsDataSetFactory.Instance);
            dsExplorer.Start();
            
			return new ResultsPage(tp, dsExplorer);
		}

		/// <summary>
		/// Keeps the first existing results page, renamed to the default text, or creates one, and
		/// moves it to the first index after the non-results tabs. Example: on the first call
		/// resultsPages is empty and the designer tabs number three, so the new page goes to index
		/// 3; with the wizard tab removed it goes to index 2.
		/// </summary>
		private void updateResultsPages()
		{
            tabControl.SuspendLayout();
            try
            {
                ArrayList newPages = new ArrayList();
                // The selected tab is saved because adding and reordering tab pages can change the
                // selection.
                TabPage selectedTab = tabControl.SelectedTab;

                int tabInsertIndex = tabControl.TabPages.Count - resultsPages.Count;
                string defResultsName = LabAssistantResources.GetDefaultString("results");
                ResultsPage page = 
                    resultsPages.Count > 0 ? (ResultsPage)resultsPages[0] : null;
                resultsPages.Clear();
                if (page != null)
                {
                    page.tabPage.Text = defResultsName;
                }
                else
                {
                    page = createDataPage(defResultsName);
                    tabControl.Controls.Add(page.tabPage);
                }
                tabControl.Controls.SetChildIndex(page.tabPage, tabInsertIndex++);
                newPages.Add(page);

                // Restore the selected tab if possible:
                tabControl.SelectedTab = selectedTab;

                resultsPages = newPages;
            }
            finally
            {
                tabControl.ResumeLayout();
            }
		}

        public DataSet getDataSet()
        {
            return null;
        }
		
        /// <summary>
        /// Opens the data collection dialog over the same cache through the shared UI provider.
        /// </summary>
        private void setDataToCollect()
        {
            DataCollectionForm dcf = new DataCollectionForm(controllerCache);
            BaseUIProvider.ShowDialog(dcf);
        }

		/// <summary>
		/// Unstarted: Initialising while its wizard sets it up, Initialised while it waits for its
		/// start.
		/// </summary>
		private bool IsUnstarted
		{
			get { return controllerCache.ExperimentState == ExperimentState.Initialising || controllerCache.ExperimentState == ExperimentState.Initialised; }
		}

		/// <summary>
		/// Returns false only when the experiment is unstarted and the user cancels. Yes marks the
		/// experiment to be discarded when the form is disposed; No and Cancel clear that mark.
		/// </summary>
		public bool CanClose()
		{
            // A started experiment closes without asking; only an unstarted one prompts, with No
            // as the default button.
            if (IsUnstarted)
			{
				DialogResult r = LabAssistantMessage.Show(
					BaseUIProvider.MainForm,
					"exp_closingStandby",
					new object[] { controllerCache.ExperimentName },
					MessageBoxButtons.YesNoCancel,
					MessageBoxIcon.Exclamation,
					MessageBoxDefaultButton.Button2);

				if (r == DialogResult.Yes)
					discardOnClose = true;
				else if (r == DialogResult.No)
                    discardOnClose = false;
				else
				{
                    discardOnClose = false;
					return false;
				}
			}

			return true;
		}

		public bool SaveExperiment()
		{
			return false;
		}


 

		/// <summary>
		/// Asks for a target file with the embedded dialog or the results-database dialog,
		/// depending on hosting. The experiment is moved only when the target differs from the
		/// current file, or another client is the save client, and the target could be reserved.
		/// </summary>
		public bool MoveExperiment()
		{
			AbstractFile file = null;

			if (LabAssistantCore.IsEmbedded)
			{
				using (SaveEmbeddedFileDialog dlg = new SaveEmbeddedFileDialog())
				{
                    dlg.File = controllerCache.ExperimentFile;
					dlg.OverwritePrompt = true;
					dlg.AlwaysAddExtension = true;
					dlg.AppDataName = "SaveResultsBrowser"; // Remember the last dir for this browser

					if (dlg.ShowDialog(this) == DialogResult.OK)
						file = dlg.File;
				}
			}
			else
			{
				using (GaltaVan.LabAssistant.ResultsDb.UI.SaveDbFileDialog dlg = 
					new GaltaVan.LabAssistant.ResultsDb.UI.SaveDbFileDialog())
				{
					dlg.Filter = "Lab Assistant Results File|*.rslt";
					dlg.FilterIndex = 1;
					dlg.AlwaysAddExtension = true;
                    dlg.File = controllerCache.ExperimentFile;
					dlg.OverwritePrompt = true;
					dlg.AppDataName = "SaveResultsBrowser"; // Remember the last dir for this browser

					if (dlg.ShowDialog(this) == DialogResult.OK)
						file = dlg.File;
				}
			}

			if (file != null)
			{
                // Short-circuit order matters: ReserveFile is called only when the move would
                // change something.
                if (((controllerCache.SaveClientGuid != 
                        LabAssistantSettings.ClientGuid) ||
                        !(file.Equals(controllerCache.ExperimentFile))) && 
                    ResultsFileReserver.ReserveFile(file, true, true))
				{
					Experiment.SetFile(file, LabAssistantSettings.ClientGuid,
						LabAssistantSettings.ClientName, true);
				}
			}

			return false;
		}

		#region IUICommandListener Members
        private void wizardPage_Click(object sender, EventArgs e)
        {

        }

        private void ExperimentForm_Load(object sender, EventArgs e)
        {

        }

		public bool processCommand(UICommand cmd, CommandState cmdState)
		{
            // Each command the form handles returns true, even when it ends up doing nothing, so
            // the command is treated as handled here.
            if (cmd == ExperimentCommand.ADD_COMMENT)
			{
                ExperimentCommandHelper.AddComment(this, controllerCache);
				return true;
			}
			else if (cmd == ExperimentCommand.ADD_DEVICE)
			{
                ExperimentCommandHelper.AddDevice(this, controllerCache);
				return true;
            }
            else if (cmd == ExperimentCommand.REMOVE_DEVICE)
			{

                Experiment.DeviceInterfaceEntry[] devices = deviceInterfaceExplorer.GetSelectedDevices();
                // All-or-nothing: if any selected device disallows removal, none are removed.
                if (devices.Length >= 1)
				{
					bool allowRemove = true;
					for (int i = 0; i < devices.Length; i++)
					{
						if (!devices[i].AllowRemove)
						{
							allowRemove = false;
							break;
						}
					}
					if (allowRemove)
					{
						for (int i = 0; i < devices.Length; i++)
						{
                            controllerCache.Experiment.RemoveDeviceInterface(devices[i].Accessor);
						}
					}
				}
				return true;
            }
            else if (cmd == ExperimentCommand.END_EXPERIMENT)
			{
                ExperimentCommandHelper.EndExperiment(this, controllerCache);
				return true;
            }
            else if (cmd == ExperimentCommand.SET_EXP_START)
			{
                ExperimentCommandHelper.SetExperimentStart(this, controllerCache);
				return true;
            }
            else if (cmd == ExperimentCommand.SET_DATA_TO_COLLECT)
			{
                setDataToCollect();
				return true;
			}
            else if (cmd == UICommand.SAVE)
			{
				SaveExperiment();
				return true;
            }
            else if (cmd == LabAssistantCommand.RENAME)
            {
                MoveExperiment();
                return true;
            }

			return false;
		}

		/// <summary>
		/// Returns false when the cache is no longer valid or throws InvalidOperationException, so
		/// the command is left unhandled. All state reads sit inside one BeginRetrieveProperties
		/// scope that closes on every exit path.
		/// </summary>
		public bool updateCommand(UICommand cmd, CommandUpdater cu)
		{
            try
            {
                if (!controllerCache.IsValid)
                {
                    return false;
                }
                using (controllerCache.BeginRetrieveProperties())
                {
                    ExperimentState state = controllerCache.ExperimentState;

                    if (cmd == ExperimentCommand.ADD_COMMENT)
                    {
                        // Comments are allowed while the experiment is initialised, running or
                        // reducing; END_EXPERIMENT below also allows Ended.
                        cu.Enabled = state == ExperimentState.Reducing ||
                            state == ExperimentState.Running || state == ExperimentState.Initialised;
                        return true;
                    }
                    else if (cmd == ExperimentCommand.END_EXPERIMENT)
                    {
                        cu.Enabled = state == ExperimentState.Reducing ||
                            state == ExperimentState.Running || state == ExperimentState.Initialised ||
                            state == ExperimentState.Ended;
                        return true;
                    }
                    else if (cmd == ExperimentCommand.ADD_DEVICE || cmd == ExperimentCommand.SET_DATA_TO_COLLECT)
                    {
                        cu.Enabled = state != ExperimentState.Ended;
                        return true;
                    }
                    else if (cmd == ExperimentCommand.SET_EXP_START)
                    {
                        // Changing the start needs both a running experiment and the controller's
                        // permission.
                        cu.Enabled = (state == ExperimentState.Running &&
                            controllerCache.AllowExperimentStartChange);
                        return true;
                    }
                    else if (cmd == ExperimentCommand.REMOVE_DEVICE)
                    {
                        // Removal is enabled only on the Devices tab, with a non-empty selection
                        // in which every device allows removal.
                        if (tabControl.SelectedTab == devicePage)
                        {
                            Experiment.DeviceInterfaceEntry[] devices =
                                deviceInterfaceExplorer.GetSelectedDevices();
                            if (devices.Length > 0)
                            {
                                bool allowRemove = true;
                                for (int i = 0; i < devices.Length; i++)
                                {
                                    if (!devices[i].AllowRemove)
                                    {
                                        allowRemove = false;
                                        break;
                                    }
                                }
                                if (allowRemove)
                                {
                                    cu.enable();
                                }
                            }
                        }
                        return true;
                    }
                    else if (cmd == UICommand.SAVE)
                    {
                        // The document-specific save text is used only outside embedded hosting.
                        if (!LabAssistantCore.IsEmbedded)
                        {
                            cu.Text = saveText;
                        }
                        cu.enable();
                        return true;
                    }
                    else if (cmd == UICommand.SAVE_AS)
                    {
                        // SAVE_AS is claimed as handled, but its updater is left unchanged.
                        return true;
                    }
                    else if (cmd == LabAssistantCommand.RENAME)
                    {
                        cu.Enabled = controllerCache.ExperimentState != ExperimentState.Ended;
                        cu.Text = "Move/Rename";
                        return true;
                    }
                }
            }
            catch (InvalidOperationException)
            {
                
            }
            
            return false;
		}
		#endregion

		#region Helpers
		/// <summary>
		/// Suppresses the download message only when this client is the experiment's save client.
		/// When the file changes, the old file is re-registered before the new one is suppressed,
		/// so at most one file is suppressed at a time. Example: the save client changes to another
		/// client, newFile becomes null, and the old file is re-registered.
		/// </summary>
		private void UpdateSuppressedFile()
		{
			// Suppress the download message when the file is open for editing.
			AbstractFile newFile = null;
			if (controllerCache.SaveClientGuid == LabAssistantSettings.ClientGuid)
                newFile = controllerCache.ExperimentFile;

			 
			if (newFile != suppressedFile)
			{
				if (suppressedFile != null)
				{
					ResultsTracker.ReRegisterForDownloadMessage(suppressedFile);
				}

				suppressedFile = newFile;

				if (suppressedFile != null)
				{
					ResultsTracker.SuppressDownloadMessage(suppressedFile);
				}
			}
		}


		/// <summary>
		/// A name change also refreshes the suppressed file, because that check reads the cache's
		/// current file and save client.
		/// </summary>
		void Experiment_NameChanged(object source, EventArgs e)
		{
			UpdateName();
			UpdateSuppressedFile();
		}

		/// <summary>
		/// Each state change can add or remove the wizard/progress tab, for example on entering or
		/// leaving Reducing.
		/// </summary>
		void Experiment_StateChanged(object sender, EventArgs e)
		{
            UpdateReductionProgressDisplay();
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ExperimentForm));
            this.tabControl = new System.Windows.Forms.TabControl();
            this.wizardPage = new System.Windows.Forms.TabPage();
            this.actionListPage = new System.Windows.Forms.TabPage();
            this.experimentSequencesEditor = new GaltaVan.LabAssistant.Experiments.RunSequences.ExperimentSequencesEditor();
            this.devicePage = new System.Windows.Forms.TabPage();
            this.splitContainer2 = new System.Windows.Forms.SplitContainer();
            this.splitContainer3 = new System.Windows.Forms.SplitContainer();
            this.label1 = new System.Windows.Forms.Label();
            this.actorListView = new System.Windows.Forms.ListView();
            this.deviceColumn = new System.Windows.Forms.ColumnHeader();
            this.experimentToolImages = new System.Windows.Forms.ImageList(this.components);
            this.deviceGroupsSelector = new GaltaVan.LabAssistant.Experiments.Controllers.DeviceGroupsSelector();
            this.addedDevicesPanel = new System.Windows.Forms.Panel();
            this.panel1 = new System.Windows.Forms.Panel();
            this.wizControlMsgPanel = new System.Windows.Forms.Panel();
            this.wizControlLabel = new System.Windows.Forms.Label();
            this.actorPanel = new System.Windows.Forms.Panel();
            this.deviceGroupsControl = new GaltaVan.LabAssistant.Experiments.Controllers.DeviceGroupsControl();
            this.tabControl.SuspendLayout();
            this.actionListPage.SuspendLayout();
            this.devicePage.SuspendLayout();
            this.splitContainer2.Panel1.SuspendLayout();
            this.splitContainer2.Panel2.SuspendLayout();
            this.splitContainer2.SuspendLayout();
            this.splitContainer3.Panel1.SuspendLayout();
            this.splitContainer3.Panel2.SuspendLayout();
            this.splitContainer3.SuspendLayout();
            this.addedDevicesPanel.SuspendLayout();
            this.panel1.SuspendLayout();
            this.wizControlMsgPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabControl
            // 
            this.tabControl.Controls.Add(this.wizardPage);
            this.tabControl.Controls.Add(this.actionListPage);
            this.tabControl.Controls.Add(this.devicePage);
            this.tabControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl.Location = new System.Drawing.Point(0, 0);
            this.tabControl.Name = "tabControl";
            this.tabControl.SelectedIndex = 0;
            this.tabControl.Size = new System.Drawing.Size(757, 462);
            this.tabControl.TabIndex = 0;
            this.tabControl.Text = "tabControl1";
            // 
            // wizardPage
            // 
            this.wizardPage.Location = new System.Drawing.Point(4, 22);
            this.wizardPage.Name = "wizardPage";
            this.wizardPage.Size = new System.Drawing.Size(749, 436);
            this.wizardPage.TabIndex = 0;
            this.wizardPage.Text = "Experiment wizard";
            this.wizardPage.Click += new System.EventHandler(this.wizardPage_Click);
            // 
            // actionListPage
            // 
            this.actionListPage.Controls.Add(this.experimentSequencesEditor);
            this.actionListPage.Location = new System.Drawing.Point(4, 22);
            this.actionListPage.Name = "actionListPage";
            this.actionListPage.Padding = new System.Windows.Forms.Padding(0, 0, 0, 8);
            this.actionListPage.Size = new System.Drawing.Size(749, 436);
            this.actionListPage.TabIndex = 1;
            this.actionListPage.Text = "Run sequences";
            // 
            // experimentSequencesEditor
            // 
            this.experimentSequencesEditor.Dock = System.Windows.Forms.DockStyle.Fill;
            this.experimentSequencesEditor.Location = new System.Drawing.Point(0, 0);
            this.experimentSequencesEditor.LookAndFeel.UseDefaultLookAndFeel = false;
            this.experimentSequencesEditor.LookAndFeel.UseWindowsXPTheme = true;
            this.experimentSequencesEditor.Name = "experimentSequencesEditor";
            this.experimentSequencesEditor.Padding = new System.Windows.Forms.Padding(0, 0, 0, 8);
            this.experimentSequencesEditor.Size = new System.Drawing.Size(749, 428);
            this.experimentSequencesEditor.TabIndex = 1;
            // 
            // devicePage
            // 
            this.devicePage.Controls.Add(this.splitContainer2);
            this.devicePage.Location = new System.Drawing.Point(4, 22);
            this.devicePage.Name = "devicePage";
            this.devicePage.Padding = new System.Windows.Forms.Padding(4);
            this.devicePage.Size = new System.Drawing.Size(192, 74);
            this.devicePage.TabIndex = 2;
            this.devicePage.Text = "Devices";
            // 
            // splitContainer2
            // 
            this.splitContainer2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer2.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
            this.splitContainer2.Location = new System.Drawing.Point(4, 4);
            this.splitContainer2.Name = "splitContainer2";
            // 
            // splitContainer2.Panel1
            // 
            this.splitContainer2.Panel1.Controls.Add(this.splitContainer3);
            // 
            // splitContainer2.Panel2
            // 
            this.splitContainer2.Panel2.Controls.Add(this.addedDevicesPanel);
            this.splitContainer2.Panel2.Controls.Add(this.deviceGroupsControl);
            this.splitContainer2.Size = new System.Drawing.Size(184, 66);
            this.splitContainer2.SplitterDistance = 178;
            this.splitContainer2.TabIndex = 5;
            // 
            // splitContainer3
            // 
            this.splitContainer3.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer3.Location = new System.Drawing.Point(0, 0);
            this.splitContainer3.Name = "splitContainer3";
            this.splitContainer3.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitContainer3.Panel1
            // 
            this.splitContainer3.Panel1.Controls.Add(this.label1);
            this.splitContainer3.Panel1.Controls.Add(this.actorListView);
            // 
            // splitContainer3.Panel2
            // 
            this.splitContainer3.Panel2.Controls.Add(this.deviceGroupsSelector);
            this.splitContainer3.Size = new System.Drawing.Size(178, 66);
            this.splitContainer3.SplitterDistance = 37;
            this.splitContainer3.TabIndex = 0;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.label1.Location = new System.Drawing.Point(4, 2);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(49, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "Devices:";
            // 
            // actorListView
            // 
            this.actorListView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.actorListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.deviceColumn});
            this.actorListView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            this.actorListView.HideSelection = false;
            this.actorListView.Location = new System.Drawing.Point(4, 18);
            this.actorListView.Name = "actorListView";
            this.actorListView.Size = new System.Drawing.Size(172, 14);
            this.actorListView.SmallImageList = this.experimentToolImages;
            this.actorListView.TabIndex = 0;
            this.actorListView.Text = "listView1";
            this.actorListView.UseCompatibleStateImageBehavior = false;
            this.actorListView.View = System.Windows.Forms.View.Details;
            // 
            // deviceColumn
            // 
            this.deviceColumn.Text = "Device";
            this.deviceColumn.Width = 156;
            // 
            // experimentToolImages
            // 
            this.experimentToolImages.ColorDepth = System.Windows.Forms.ColorDepth.Depth8Bit;
            this.experimentToolImages.ImageSize = new System.Drawing.Size(16, 16);
            this.experimentToolImages.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // deviceGroupsSelector
            // 
            this.deviceGroupsSelector.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.deviceGroupsSelector.ExperimentCache = null;
            this.deviceGroupsSelector.HideSelection = true;
            this.deviceGroupsSelector.Location = new System.Drawing.Point(4, 3);
            this.deviceGroupsSelector.Name = "deviceGroupsSelector";
            this.deviceGroupsSelector.Size = new System.Drawing.Size(171, 18);
            this.deviceGroupsSelector.TabIndex = 4;
            // 
            // addedDevicesPanel
            // 
            this.addedDevicesPanel.Controls.Add(this.panel1);
            this.addedDevicesPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.addedDevicesPanel.Location = new System.Drawing.Point(0, 0);
            this.addedDevicesPanel.Name = "addedDevicesPanel";
            this.addedDevicesPanel.Size = new System.Drawing.Size(25, 66);
            this.addedDevicesPanel.TabIndex = 2;
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.wizControlMsgPanel);
            this.panel1.Controls.Add(this.actorPanel);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(25, 66);
            this.panel1.TabIndex = 1;
            this.panel1.Text = "panel1";
            // 
            // wizControlMsgPanel
            // 
            this.wizControlMsgPanel.Controls.Add(this.wizControlLabel);
            this.wizControlMsgPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.wizControlMsgPanel.Location = new System.Drawing.Point(0, 0);
            this.wizControlMsgPanel.Name = "wizControlMsgPanel";
            this.wizControlMsgPanel.Size = new System.Drawing.Size(25, 22);
            this.wizControlMsgPanel.TabIndex = 1;
            this.wizControlMsgPanel.Text = "panel3";
            this.wizControlMsgPanel.Visible = false;
            // 
            // wizControlLabel
            // 
            this.wizControlLabel.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.wizControlLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 11F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel);
            this.wizControlLabel.Location = new System.Drawing.Point(6, 4);
            this.wizControlLabel.Name = "wizControlLabel";
            this.wizControlLabel.Size = new System.Drawing.Size(344, 14);
            this.wizControlLabel.TabIndex = 0;
            this.wizControlLabel.Text = "This device is controlled by the experiment controller!";
            // 
            // actorPanel
            // 
            this.actorPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.actorPanel.Location = new System.Drawing.Point(0, 0);
            this.actorPanel.Name = "actorPanel";
            this.actorPanel.Size = new System.Drawing.Size(25, 66);
            this.actorPanel.TabIndex = 0;
            this.actorPanel.Text = "panel1";
            // 
            // deviceGroupsControl
            // 
            this.deviceGroupsControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.deviceGroupsControl.ExperimentCache = null;
            this.deviceGroupsControl.Location = new System.Drawing.Point(0, 0);
            this.deviceGroupsControl.Name = "deviceGroupsControl";
            this.deviceGroupsControl.SelectedDeviceGroup = null;
            this.deviceGroupsControl.Size = new System.Drawing.Size(25, 66);
            this.deviceGroupsControl.TabIndex = 3;
            // 
            // ExperimentForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(757, 462);
            this.Controls.Add(this.tabControl);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "ExperimentForm";
            this.Text = "UnsupervisedExperimentForm";
            this.Load += new System.EventHandler(this.ExperimentForm_Load);
            this.tabControl.ResumeLayout(false);
            this.actionListPage.ResumeLayout(false);
            this.devicePage.ResumeLayout(false);
            this.splitContainer2.Panel1.ResumeLayout(false);
            this.splitContainer2.Panel2.ResumeLayout(false);
            this.splitContainer2.ResumeLayout(false);
            this.splitContainer3.Panel1.ResumeLayout(false);
            this.splitContainer3.Panel1.PerformLayout();
            this.splitContainer3.Panel2.ResumeLayout(false);
            this.splitContainer3.ResumeLayout(false);
            this.addedDevicesPanel.ResumeLayout(false);
            this.panel1.ResumeLayout(false);
            this.wizControlMsgPanel.ResumeLayout(false);
            this.ResumeLayout(false);

        }
		#endregion
        private System.ComponentModel.IContainer components;
        private TabControl tabControl;
        private TabPage wizardPage;
        private TabPage actionListPage;
        private TabPage devicePage;
        private ListView actorListView;
        private ImageList experimentToolImages;
        private ColumnHeader deviceColumn;
        private ExperimentSequencesEditor experimentSequencesEditor;
        private Panel addedDevicesPanel;
        private Panel panel1;
        private Panel wizControlMsgPanel;
        private Panel actorPanel;
        private Label wizControlLabel;
        private DeviceGroupsControl deviceGroupsControl;
        private DeviceGroupsSelector deviceGroupsSelector;
        private Label label1;
        private SplitContainer splitContainer2;
        private SplitContainer splitContainer3;

        #region UI Commands
        /// <summary>
        /// Answers only DELETE: it enables it and reports it handled without taking any other
        /// action.
        /// </summary>
        private sealed class Listener : IUICommandListener
		{
			private ExperimentForm owner;

			internal Listener(ExperimentForm owner)
			{
				this.owner = owner;
			}

			#region IUICommandListener Members

			public bool processCommand(UICommand cmd, CommandState cmdState)
			{
				if (cmd == UICommand.DELETE)
				{
					return true;
				}

				return false;
			}

			public bool updateCommand(UICommand cmd, CommandUpdater cu)
			{
				if (cmd == UICommand.DELETE)
				{
					cu.enable();
					return true;
				}

				return false;
			}
			#endregion
		}

		#endregion

        #region class ResultsPage
        /// <summary>
        /// Pairs a results tab with its explorer so that Dispose can reach and dispose the
        /// explorer.
        /// </summary>
        private sealed class ResultsPage
		{
            internal ResultsPage(TabPage page, DataSetExplorer dataSetExplorer)
			{
				this.tabPage = page;
				this.dataSetExplorer = dataSetExplorer;
			}

            internal TabPage tabPage;
            internal DataSetExplorer dataSetExplorer;
        }
		#endregion

        /// <summary>
        /// Starts true because the designer adds wizardPage to tabControl; the setter compares
        /// against this value.
        /// </summary>
        private bool m_isWizardPageVisible = true;
    }
}
