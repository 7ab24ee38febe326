/*
 * Edits a freshly created experiment controller and saves the result as a controller customization
 * file. The form shows tabs for wizard pages, run sequences, default experiment info and device
 * groups. The constructor creates the controller and its client cache and hands that cache to the
 * child editors. It also subscribes one handler to the controller data and the results data, so
 * any value change sets the modified flag. Save and Save As arrive through IUICommandListener and
 * end in SaveController, which clears the flag on success; closing with the flag set asks whether
 * to save.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

using GaltaVan.Util;
using GaltaVan.UI;
using GaltaVan.DataSets;
using Common = GaltaVan.LabAssistant.Experiments.Common;
using Client = GaltaVan.LabAssistant.Experiments.Client;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.Experiments.Controllers;
using GaltaVan.LabAssistant.Devices.RunSequences;
using GaltaVan.LabAssistant.Experiments.RunSequences;

namespace GaltaVan.LabAssistant.Experiments.Controllers {
	public class ControllerCustomizerForm : GaltaVan.LabAssistant.UI.DocumentForm, GaltaVan.UI.IUICommandListener {
		private System.Windows.Forms.TabPage tabPage3;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components;

		private ExperimentController controller;
		private ExperimentControllerClientCache clientCache;
		private RunSequencesClientCache m_sequencesCache;
		
		private System.Windows.Forms.TabPage wizardPage;
		private System.Windows.Forms.TabControl tabControl;
		private System.Windows.Forms.CheckBox showPageCheckBox;
		/// <summary>
		/// List of wizard page numbers to hide when the experiment runs, stored in the controller
		/// data under "skipPages". Set only when the controller is an ExperimentWizard.
		/// </summary>
		private IntegerVectorValue skipWizardPages;
		private System.Windows.Forms.Panel wizardPanel;
		private System.Windows.Forms.TabPage expInfoPage;
		private GaltaVan.LabAssistant.Experiments.RunSequences.ExperimentSequencesEditor sequencesEditor;
		private DeviceGroupsControl deviceGroupsControl;
		/// <summary>
		/// Records whether Application_Idle is currently attached to SafeApplication.Idle, so
		/// UpdateIdle never adds or removes it twice.
		/// </summary>
		private bool idleAdded = false;
		/// <summary>
		/// Set by any value change in the controller or results data. Cleared only after a
		/// successful save. It drives Save enablement and the closing prompt.
		/// </summary>
		private bool modified = false;
		private DataSet resultsData;
		private string controllerName;
		private string controllerCategory;
		private System.Windows.Forms.TabPage tabPage1;
		private DevExpress.XtraEditors.SplitContainerControl splitContainerControl1;
		private DeviceGroupsSelector deviceGroupsSelector;
		// Path where controller customization should be saved, or null if it is not known.
		private string controllerFilePath = null;
		// Description of the saved controller configuration, or "" if no description has been defined.
		private string controllerDescr = "";
		
		private Experiments.DeviceInterfaceExplorer deviceInterfaceExplorer;

		public ControllerCustomizerForm(ExperimentControllerInfo controllerInfo)
		{
			InitializeComponent();
			
			this.controller = ExperimentControllerClientManager.CreateController(controllerInfo, null, false, true);
			this.clientCache = ExperimentControllerClientManager.GetClientCache(controller);
			this.m_sequencesCache = clientCache.SequencesCache;
			this.sequencesEditor.ControllerCache = this.clientCache;
			
			if(this.controller == null)
				throw new ArgumentException("Cannot create a controller from the supplied controllerInfo", "controllerInfo");

			this.controllerName = controllerInfo.Name;
			this.controllerCategory = controllerInfo.Category;
			this.controllerDescr = controllerInfo.Description;
			this.Text = String.Format(LabAssistantResources.GetDefaultString("cc_title"), this.controllerName);
			
			Experiment experiment = this.controller.Experiment;

			// Subscribes to the experiment results data so edits there mark the form modified.
			UpdateResultsDataSet(experiment.ResultsData);
			
			this.deviceInterfaceExplorer = new GaltaVan.LabAssistant.Experiments.DeviceInterfaceExplorer(this.clientCache, null, this.deviceGroupsSelector, null, this.deviceGroupsControl);
			this.deviceGroupsSelector.ExperimentCache = this.clientCache;
			this.deviceGroupsControl.ExperimentCache = this.clientCache;
			
			try {
				DataSet ccd = controller.ControllerData;
				// Controller data edits reuse the same handler, so they also set the modified
				// flag.
				ccd.ValueChanged.Add(resultsData_ValueChanged);
				
				if(controller is ExperimentWizard) {
					// A wizard without a stored "skipPages" entry gets an empty vector added, so
					// checkbox changes have a value to update; otherwise the stored vector is
					// fetched.
					if(!ccd.exists("skipPages")) {
						this.skipWizardPages = new IntegerVectorValue();
						ccd.addValue(skipWizardPages, "skipPages");
					} else {
						this.skipWizardPages = (IntegerVectorValue) ccd.getValue("skipPages");
					}
				}
				
				Control wizardControl = ExperimentControllerClientManager.CreateControllerForm(controller);
				if(wizardControl != null) {
					UIUtil.SetFilledChild(wizardPanel, wizardControl);
					// The idle handler is wanted only while the wizard tab is selected. The tab
					// control starts at index 0, which is the wizard page.
					UpdateIdle(tabControl.SelectedTab == wizardPage);
				} else {
					// Controllers without a form lose the wizard tab. SelectedTab then never
					// equals wizardPage, so the idle handler is never attached.
					this.tabControl.TabPages.Remove(this.wizardPage);
				}
				
				if(wizardControl is WizardForm)
					((WizardForm)wizardControl).Start();

				Control expInfoControl = CreateExpInfoControl();
				if(expInfoControl != null)
					UIUtil.SetFilledChild(expInfoPage, expInfoControl);

			} catch(DataSetException e) {
				Unexpected.exception(e);
			}
		}

		/// <summary>
		/// Builds a viewer for the "experimentInfo" data set under the experiment root data.
		/// Returns null when there is no root reference or a DataSetException is caught, and the
		/// page then stays empty.
		/// </summary>
		private Control CreateExpInfoControl() {
			try {
				ExperimentRootReference rr = this.clientCache.ExperimentRootReference;
				if(rr != null) {
					DataSet expData = rr.RootData;
					DataSet eid = expData.getDataSet("experimentInfo");
					RootedValue rv = new RootedValue(eid, rr, "experimentInfo", expData.getLocalizedName("experimentInfo"));
					Control viewer = ResultsDataSetFactory.Instance.CreateViewer(rv, true, false, null, null);
					return viewer;
				}
			} catch(DataSetException e) {
				Unexpected.exception(e);
			}
			
			return null;
		}
		
		/// <summary>
		/// Runs on every idle cycle to keep the checkbox in step with the wizard's current page:
		/// checked means the page is not in the skip list. Setting Checked fires
		/// showPageCheckBox_checkedChanged, which then finds the list already matching and changes
		/// nothing. Pages that cannot be skipped show checked and disabled.
		/// </summary>
		private void Application_Idle(object source, EventArgs e) {
			if(controller is ExperimentWizard) {
				ExperimentWizard wizard = (ExperimentWizard) controller;
				if(wizard.CanSkipPage) {
					showPageCheckBox.Checked = !skipWizardPages.Contains(wizard.CurrentPage);
					showPageCheckBox.Enabled = true;
				} else {
					showPageCheckBox.Checked = true;
					showPageCheckBox.Enabled = false;
				}
			}
		}
			
		/// <summary>
		/// Moves the subscription from the previous results data set to the new one, so only the
		/// current set flags changes. The argument must not be null.
		/// </summary>
		private void UpdateResultsDataSet(DataSet resultsData) {
		
			if(this.resultsData != null)
				this.resultsData.ValueChanged.Remove(this.resultsData_ValueChanged);
			
			this.resultsData = resultsData;
			resultsData.ValueChanged.Add(this.resultsData_ValueChanged);
		}

		private void resultsData_ValueChanged(object source, ValueChangedEventArgs e) {
			this.modified = true;
		}

		/// <summary>
		/// Checked removes the current page from the skip list; unchecked adds it. The Contains
		/// test keeps entries unique: unchecking page 3 twice leaves 3 in the list once.
		/// </summary>
		private void showPageCheckBox_checkedChanged(object source, EventArgs e) {
			if(this.controller is ExperimentWizard) {
				ExperimentWizard wizard = (ExperimentWizard)this.controller;
				if(this.showPageCheckBox.Checked)
					this.skipWizardPages.Remove(wizard.CurrentPage);
				else
					if(!this.skipWizardPages.Contains(wizard.CurrentPage))
					this.skipWizardPages.Add(wizard.CurrentPage);
			}
		}

		/// <summary>
		/// Attached plus unwanted detaches; detached plus wanted attaches; the other two cases
		/// change nothing. The flag is then set to match the request.
		/// </summary>
		private void UpdateIdle(bool wantIdle) {
			if(idleAdded && !wantIdle)
				SafeApplication.Idle -= Application_Idle;
			else if(!idleAdded) {
				if(wantIdle)
					SafeApplication.Idle += Application_Idle;
			}
			
			idleAdded = wantIdle;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing ) {
			if(disposing) {
				// Detaches the idle handler first, so it stops updating this form's checkbox after
				// disposal.
				UpdateIdle(false);

				this.deviceInterfaceExplorer.Dispose();
				
				if(components != null) {
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// No closes and discards changes. If Yes leads to a failed or cancelled save, modified
		/// stays true and the close is cancelled.
		/// </summary>
		protected override void OnClosing(CancelEventArgs e) {
			if(modified) {
				DialogResult r = MessageBox.Show(this, LabAssistantResources.GetDefaultString("ccf_ClosingDirty"),
					LabAssistantCore.ApplicationName, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
				if(r == DialogResult.Cancel)
					e.Cancel = true;
				else if(r == DialogResult.Yes) {
					SaveController(false);
					if(modified)
						e.Cancel = true;
				}
			}
		}
			
		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.tabControl = new System.Windows.Forms.TabControl();
			this.wizardPage = new System.Windows.Forms.TabPage();
			this.wizardPanel = new System.Windows.Forms.Panel();
			this.showPageCheckBox = new System.Windows.Forms.CheckBox();
			this.tabPage1 = new System.Windows.Forms.TabPage();
			this.sequencesEditor = new GaltaVan.LabAssistant.Experiments.RunSequences.ExperimentSequencesEditor();
			this.expInfoPage = new System.Windows.Forms.TabPage();
			this.tabPage3 = new System.Windows.Forms.TabPage();
			this.deviceGroupsControl = new GaltaVan.LabAssistant.Experiments.Controllers.DeviceGroupsControl();
			this.splitContainerControl1 = new DevExpress.XtraEditors.SplitContainerControl();
			this.deviceGroupsSelector = new GaltaVan.LabAssistant.Experiments.Controllers.DeviceGroupsSelector();
			this.tabControl.SuspendLayout();
			this.wizardPage.SuspendLayout();
			this.tabPage1.SuspendLayout();
			this.tabPage3.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.splitContainerControl1)).BeginInit();
			this.splitContainerControl1.SuspendLayout();
			this.SuspendLayout();
			// 
			// tabControl
			// 
			this.tabControl.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			this.tabControl.Controls.Add(this.wizardPage);
			this.tabControl.Controls.Add(this.tabPage1);
			this.tabControl.Controls.Add(this.expInfoPage);
			this.tabControl.Controls.Add(this.tabPage3);
			this.tabControl.Location = new System.Drawing.Point(10, 10);
			this.tabControl.Name = "tabControl";
			this.tabControl.SelectedIndex = 0;
			this.tabControl.Size = new System.Drawing.Size(868, 438);
			this.tabControl.TabIndex = 0;
			this.tabControl.SelectedIndexChanged += new System.EventHandler(this.tabControl_SelectedIndexChanged);
			// 
			// wizardPage
			// 
			this.wizardPage.BackColor = System.Drawing.SystemColors.Control;
			this.wizardPage.Controls.Add(this.wizardPanel);
			this.wizardPage.Controls.Add(this.showPageCheckBox);
			this.wizardPage.Location = new System.Drawing.Point(4, 22);
			this.wizardPage.Name = "wizardPage";
			this.wizardPage.Size = new System.Drawing.Size(860, 412);
			this.wizardPage.TabIndex = 0;
			this.wizardPage.Text = "Wizard Pages";
			// 
			// wizardPanel
			// 
			this.wizardPanel.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			this.wizardPanel.Location = new System.Drawing.Point(0, 24);
			this.wizardPanel.Name = "wizardPanel";
			this.wizardPanel.Size = new System.Drawing.Size(860, 388);
			this.wizardPanel.TabIndex = 1;
			// 
			// showPageCheckBox
			// 
			this.showPageCheckBox.Location = new System.Drawing.Point(10, 4);
			this.showPageCheckBox.Name = "showPageCheckBox";
			this.showPageCheckBox.Size = new System.Drawing.Size(284, 21);
			this.showPageCheckBox.TabIndex = 0;
			this.showPageCheckBox.Text = "Show this page when running experiment";
			this.showPageCheckBox.CheckedChanged += new System.EventHandler(this.showPageCheckBox_checkedChanged);
			// 
			// tabPage1
			// 
			this.tabPage1.Controls.Add(this.sequencesEditor);
			this.tabPage1.Location = new System.Drawing.Point(4, 22);
			this.tabPage1.Name = "tabPage1";
			this.tabPage1.Padding = new System.Windows.Forms.Padding(3);
			this.tabPage1.Size = new System.Drawing.Size(860, 412);
			this.tabPage1.TabIndex = 3;
			this.tabPage1.Text = "Run sequences";
			this.tabPage1.UseVisualStyleBackColor = true;
			// 
			// sequencesEditor
			// 
			this.sequencesEditor.Dock = System.Windows.Forms.DockStyle.Fill;
			this.sequencesEditor.Location = new System.Drawing.Point(3, 3);
			this.sequencesEditor.LookAndFeel.UseDefaultLookAndFeel = false;
			this.sequencesEditor.LookAndFeel.UseWindowsXPTheme = true;
			this.sequencesEditor.Name = "sequencesEditor";
			this.sequencesEditor.Padding = new System.Windows.Forms.Padding(0, 0, 0, 8);
			this.sequencesEditor.Size = new System.Drawing.Size(854, 406);
			this.sequencesEditor.TabIndex = 0;
			// 
			// expInfoPage
			// 
			this.expInfoPage.Location = new System.Drawing.Point(4, 22);
			this.expInfoPage.Name = "expInfoPage";
			this.expInfoPage.Size = new System.Drawing.Size(860, 412);
			this.expInfoPage.TabIndex = 1;
			this.expInfoPage.Text = "Default Experiment Info";
			this.expInfoPage.UseVisualStyleBackColor = true;
			// 
			// tabPage3
			// 
			this.tabPage3.BackColor = System.Drawing.SystemColors.Control;
			this.tabPage3.Controls.Add(this.splitContainerControl1);
			this.tabPage3.Location = new System.Drawing.Point(4, 22);
			this.tabPage3.Name = "tabPage3";
			this.tabPage3.Padding = new System.Windows.Forms.Padding(8);
			this.tabPage3.Size = new System.Drawing.Size(860, 412);
			this.tabPage3.TabIndex = 2;
			this.tabPage3.Text = "Devices";
			// 
			// deviceGroupsControl
			// 
			this.deviceGroupsControl.Dock = System.Windows.Forms.DockStyle.Fill;
			this.deviceGroupsControl.ExperimentCache = null;
			this.deviceGroupsControl.Location = new System.Drawing.Point(0, 0);
			this.deviceGroupsControl.Name = "deviceGroupsControl";
			this.deviceGroupsControl.SelectedDeviceGroup = null;
			this.deviceGroupsControl.Size = new System.Drawing.Size(654, 388);
			this.deviceGroupsControl.TabIndex = 0;
			// 
			// splitContainerControl1
			// 
			this.splitContainerControl1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.splitContainerControl1.Location = new System.Drawing.Point(8, 8);
			this.splitContainerControl1.LookAndFeel.UseDefaultLookAndFeel = false;
			this.splitContainerControl1.LookAndFeel.UseWindowsXPTheme = true;
			this.splitContainerControl1.Name = "splitContainerControl1";
			this.splitContainerControl1.Panel1.Controls.Add(this.deviceGroupsSelector);
			this.splitContainerControl1.Panel1.Text = "Panel1";
			this.splitContainerControl1.Panel2.Controls.Add(this.deviceGroupsControl);
			this.splitContainerControl1.Panel2.Text = "Panel2";
			this.splitContainerControl1.Size = new System.Drawing.Size(844, 396);
			this.splitContainerControl1.SplitterPosition = 178;
			this.splitContainerControl1.TabIndex = 1;
			this.splitContainerControl1.Text = "splitContainerControl1";
			// 
			// deviceGroupsSelector
			// 
			this.deviceGroupsSelector.Dock = System.Windows.Forms.DockStyle.Fill;
			this.deviceGroupsSelector.ExperimentCache = null;
			this.deviceGroupsSelector.HideSelection = true;
			this.deviceGroupsSelector.Location = new System.Drawing.Point(0, 0);
			this.deviceGroupsSelector.Name = "deviceGroupsSelector";
			this.deviceGroupsSelector.Size = new System.Drawing.Size(170, 388);
			this.deviceGroupsSelector.TabIndex = 5;
			// 
			// ControllerCustomizerForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(886, 458);
			this.Controls.Add(this.tabControl);
			this.Name = "ControllerCustomizerForm";
			this.Text = "ControllerCustomizerForm";
			this.tabControl.ResumeLayout(false);
			this.wizardPage.ResumeLayout(false);
			this.tabPage1.ResumeLayout(false);
			this.tabPage3.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.splitContainerControl1)).EndInit();
			this.splitContainerControl1.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Switching tabs attaches the idle handler only for the wizard page.
		/// </summary>
		private void tabControl_SelectedIndexChanged(object sender, System.EventArgs e) {
			UpdateIdle(this.tabControl.SelectedTab == this.wizardPage);
		}

		/// <summary>
		/// Sequence edit page.
		/// </summary>
		private sealed class SequencePage : System.Windows.Forms.TabPage {
			internal RunSequence m_sequence;
			
			/// <summary>
			/// Left panel holds the sequence editor, with the button bar docked below it; right
			/// panel holds the settings. Both panels are bound to the same editor.
			/// </summary>
			internal SequencePage(RunSequence sequence) {
				this.m_sequence = sequence;
				
				DevExpress.XtraEditors.SplitContainerControl splitContainerControl = new DevExpress.XtraEditors.SplitContainerControl();
				RunSequenceEditor editor = new RunSequenceEditor();
				SequenceButtonsControl editorControl = new SequenceButtonsControl();
				SequenceSettingsControl settings = new SequenceSettingsControl();

				this.Controls.Add(splitContainerControl);
				this.Padding = new System.Windows.Forms.Padding(4);
				this.Text = "urp";

				splitContainerControl.FixedPanel = DevExpress.XtraEditors.SplitFixedPanel.None;
				splitContainerControl.Dock = System.Windows.Forms.DockStyle.Fill;
				splitContainerControl.Panel1.Controls.Add(editor);
				splitContainerControl.Panel1.Controls.Add(editorControl);
				
				splitContainerControl.Panel2.Controls.Add(settings);
				
				// The splitter is placed once the handle exists, because the width is only
				// meaningful then.
				splitContainerControl.HandleCreated += new System.EventHandler(sequenceSettingsControl_Load);
				
				editor.EditSequence = sequence;
				editor.Dock = System.Windows.Forms.DockStyle.Fill;
				editorControl.Dock = System.Windows.Forms.DockStyle.Bottom;
				editorControl.SequenceEditor = editor;
				
				settings.Dock = System.Windows.Forms.DockStyle.Fill;
				settings.SequenceEditor = editor;
				
			}
			
			/// <summary>
			/// Puts the splitter at half the width, e.g. 800 gives 400, then detaches itself so
			/// later handle re-creation keeps the user's position.
			/// </summary>
			private void sequenceSettingsControl_Load(Object sender, System.EventArgs e) {
				DevExpress.XtraEditors.SplitContainerControl splitContainer = (DevExpress.XtraEditors.SplitContainerControl) sender;
				splitContainer.SplitterPosition = splitContainer.Width/2;
				splitContainer.HandleCreated -= new System.EventHandler(sequenceSettingsControl_Load);
			}
		}

		/// <summary>
		/// The controller builds the customizer data for the given description, which is wrapped in
		/// a HeadedValue and written to the path. Exceptions reach the caller, which reports them.
		/// </summary>
		private void SaveController( string filePath, string description)
		{
			// Create the customizer data set from the controller state.
			DataSet cccd = controller.CreateCustomizerData(description);
			// Create a HeadedValue wrapper for the cccd
			HeadedValue hv = new HeadedValue(cccd);
			// Save the data set to the selected controller customization file.
			HeadedValue.writeHeadedValue(filePath, hv, "Lab Assistant Controller", false);
		}


		/// <summary>
		/// Asks for name and location when no path is known yet or for Save As. A cancelled dialog
		/// leaves modified set.
		/// </summary>
		private void SaveController(bool askForName) {
			if(controllerFilePath == null || askForName) {
				using(SaveControllerForm dlg = new SaveControllerForm(controllerName, controllerCategory, controllerDescr, controller)) {
					if(dlg.ShowDialog(this) == DialogResult.OK) {
						try {
							string filePath = dlg.GetFilePath();

							if(System.IO.File.Exists(filePath))
							{
								DialogResult r = MessageBox.Show(this, string.Format(LabAssistantResources.GetDefaultString("ccf_ControllerExists"), dlg.ControllerName),
									LabAssistantCore.ApplicationName, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
								if(r == DialogResult.No) return;
							}

							SaveController(filePath, dlg.ControllerDescription);
							// Save new name, category and path for future save operations.
							this.controllerName = dlg.ControllerName;
							this.controllerCategory = dlg.ControllerCategory;
							this.controllerDescr = dlg.ControllerDescription;
							controllerFilePath = filePath;
							this.Text = String.Format(LabAssistantResources.GetDefaultString("cc_title"), this.controllerName);
							modified = false;
						} catch(Exception e) {
							MessageBox.Show(this, string.Format(LabAssistantResources.GetDefaultString("scf_FailedToSave"), e.Message),
								LabAssistantCore.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
						}
					}
				}
			} else {
				// Once a path is known, Save writes there silently using the stored description.
				try {
					SaveController(controllerFilePath, controllerDescr);
					modified = false;
				} catch(Exception e) {
					MessageBox.Show(this, string.Format(LabAssistantResources.GetDefaultString("scf_FailedToSave"), e.Message),
						LabAssistantCore.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
			}
		}
		#region IUICommandListener Members

		/// <summary>
		/// Save and Save As are enabled only while there are unsaved changes. Returning true claims
		/// these two commands; any other command returns false.
		/// </summary>
		public bool updateCommand(GaltaVan.UI.UICommand cmd, GaltaVan.UI.CommandUpdater cu) {
			if(cmd == UICommand.SAVE || cmd == UICommand.SAVE_AS) {
				cu.Enabled = modified;
				return true;
			}
			
			return false;
		}

		/// <summary>
		/// Save reuses the known path when there is one; Save As always asks. Both return true as
		/// handled.
		/// </summary>
		public bool processCommand(GaltaVan.UI.UICommand cmd, GaltaVan.UI.CommandState cmdState) {
			if(cmd == UICommand.SAVE) {
				SaveController(false);
				return true;
			} else if(cmd == UICommand.SAVE_AS) {
				SaveController(true);
				return true;
			} 
			
			return false;
		}

		#endregion	
	}
}
