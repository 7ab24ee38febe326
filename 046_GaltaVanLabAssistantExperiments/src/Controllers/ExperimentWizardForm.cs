/*
 * Drives an experiment wizard from a Windows Forms wizard window through the wizard's client
 * cache. The constructor gets the cache and subscribes to its page, state, transfer and
 * initialisation events. It then builds one device interface selector sub-wizard per Wizard-type
 * device group, plus an additional-devices sub-wizard with id 0. Next and Previous disable the
 * buttons, show a wait notice and run the wizard step on a thread pool worker. Page changes
 * reported by the cache refresh the matching selector's exclusions and selection data before the
 * page is shown. Dispose removes the same four handlers the constructor added.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Globalization;
using System.Reflection;
using System.Threading;

using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.Util;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.RunSequences;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Experiments.Controllers;
using GaltaVan.LabAssistant.Experiments.RunSequences;

namespace GaltaVan.LabAssistant.Experiments.Controllers {
	public class ExperimentWizardForm : WizardForm {
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Stays null when the form is built without a wizard; the properties and handlers that
		/// read it expect a wizard to have been given, except where they check DesignMode first.
		/// </summary>
		private ExperimentWizardClientCache clientCache;

		/// <summary>
		/// Chains with a null wizard, so the form gets no cache, no sub-wizards and no event
		/// subscriptions.
		/// </summary>
		public ExperimentWizardForm() : this(null) {
			DelayedButtonsUpdate = true;	
		}

		public ExperimentWizardForm(ExperimentWizard expWizard) {

			InitializeComponent();

			if (expWizard != null) {
				// The cast requires the manager to return an ExperimentWizardClientCache for this
				// wizard; any other cache type throws InvalidCastException here.
				this.clientCache = (ExperimentWizardClientCache) ExperimentControllerClientManager.GetClientCache(expWizard);
				clientCache.ExperimentTransferred += new EventHandler(clientCache_ExperimentTransferred);
				clientCache.ExperimentInitialised += new EventHandler(clientCache_ExperimentInitialised);
				
				// One listener is shared by all selector sub-wizards; it forwards each selection
				// change to Wizard.SetPendingInterfaces under the source's GroupKey.
				deviceSelectorListener = new DeviceInterfaceSelectorListener(this);
				
				foreach(DeviceInterfaceGroup group in clientCache.GetDeviceInterfaceGroups()) {

					// Only Wizard-type groups get a page of their own here; RunSequence groups are
					// added to the additional devices wizard each time page 0 is shown.
					if 	(group.GroupType == DeviceInterfaceGroupType.Wizard) {
						DeviceInterfaceSelectorWizard inst = new DeviceInterfaceSelectorWizard(deviceSelectorListener, group.InterfaceTypeId, group.GetWantedCapabilities());
						inst.MultiSelect = group.MultiSelect;
						inst.suspendBuild();
						// While customizing, auto-select is off, no lock is requested and an empty
						// selection is allowed.
						inst.setAutoSelect(clientCache.IsCustomizing ? false : true);
						inst.WantedLock = clientCache.IsCustomizing ? DeviceInterfaceLockType.None : group.RequestLock;
						inst.resumeBuild();
						// The sub-wizard id equals the group id, so the same page id finds both
						// the group (GetDeviceInterfaceGroup) and the selector
						// (GetDeviceInterfaceWizard).
						inst.Id = group.Id;
						inst.GroupKey = group.GroupKey;
						inst.AllowEmptySelection = clientCache.IsCustomizing;
						AddSubWizard(inst);
					}
				}

				// Additional devices wizard
                m_additionalDevicesWizard = new AdditionalDevicesWizard(clientCache.Controller);
				// Id 0 is the page that ShowPage fills with RunSequence groups before showing it.
				m_additionalDevicesWizard.Id = 0;
				AddSubWizard(m_additionalDevicesWizard);

				clientCache.CurrentPageChanged += new EventHandler<WizardPageChangeEventArgs>(clientCache_CurrentPageChanged);
				clientCache.WizardStateChanged += new EventHandler(clientCache_WizardStateChanged);
			}

			DelayedButtonsUpdate = true;
		}

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public ExperimentWizardClientCache ClientCache {
			get { return clientCache; }
		}

		protected virtual void OnExperimentTransferred() {
		}

		protected virtual void OnExperimentInitialised() {
		}
	
		/// <summary>
		/// Throws ArgumentException when GetSubWizard returns something other than a selector for
		/// the id, including null or the additional devices wizard.
		/// </summary>
		protected DeviceInterfaceSelectorWizard GetDeviceInterfaceWizard(int id) {
			SubWizardForm subWizard = GetSubWizard(id);
			if (!(subWizard is DeviceInterfaceSelectorWizard)) {
				throw new ArgumentException(string.Format("There is no device interface selector wizard with the id: {0}", id));
			}
			return (DeviceInterfaceSelectorWizard) subWizard;
		}
	
		/// <summary>
		/// Called before a page is shown: pushes the cache's excluded interfaces for the group's
		/// key and any stored selection data into the selector. Page ids with no group are left
		/// untouched.
		/// </summary>
		private void UpdateInterfaceSelector(int id) {

			DeviceInterfaceGroup group = clientCache.GetDeviceInterfaceGroup(id);
			if (group != null) {
				DeviceInterfaceSelectorWizard wizard = GetDeviceInterfaceWizard(id);
				DeviceInterface[] selectorInterfaces = clientCache.GetExcludeInterfaces(group.GroupKey);
				wizard.setExcludeInterfaces(selectorInterfaces);

				Value selData = clientCache.Controller.GetSelectionData(group.GroupKey);
				if (selData != null)
					wizard.setSelectionData(selData, null);
			}
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public int CurrentPage {
			// At design time there is no cache, so the designer's selected page id is used
			// instead, or 0 when none is selected.
			get { 
				if (!DesignMode)
					return clientCache.CurrentPage; 
				else {
					WizardPage wp = SelectedPage;
					if (wp == null)
						return 0;
					else
						return wp.Id;
				}
			}
		}
	
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public DataSet WizardSettings {
			get { return clientCache.WizardSettings; }
		}
	
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public ExperimentState ExperimentState {
			get { 
				return clientCache.ExperimentState;
			}
		}

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool IsCustomizing {
			get { return clientCache.IsCustomizing; }
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public Experiment Experiment {
			get { return clientCache.Experiment; }
		}

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public ExperimentWizard Wizard {
			get { 
                    return clientCache.Wizard; 
            }
		}


		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing ) {
			if(disposing) {
				if(clientCache != null) {
					clientCache.CurrentPageChanged -= new EventHandler<WizardPageChangeEventArgs>(clientCache_CurrentPageChanged);
					clientCache.WizardStateChanged -= new EventHandler(clientCache_WizardStateChanged);
					clientCache.ExperimentTransferred -= new EventHandler(clientCache_ExperimentTransferred);
					clientCache.ExperimentInitialised -= new EventHandler(clientCache_ExperimentInitialised);
				}
				
				if(components != null)
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			this.SuspendLayout();
			// 
			// ExperimentWizardForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(706, 406);
			this.Name = "ExperimentWizardForm";
			this.Text = "ExperimentWizardForm";
			this.ResumeLayout(false);
		}
		#endregion

		DeviceInterfaceSelectorListener deviceSelectorListener;

		#region Control of wizard pages

		public override void Start() {
			UpdateInterfaceSelector(clientCache.CurrentPage);
			ShowPage(clientCache.CurrentPage, WizardDirection.Forward);
		}

		private delegate void WizardExceptionDelegate(Exception we);

		/// <summary>
		/// Callable from worker threads: it re-posts itself to the UI thread with BeginInvoke and
		/// returns. WizardException and UnauthorizedAccessException are only shown to the user; any
		/// other exception is also passed to Unexpected.exception.
		/// </summary>
		private void ShowWizardException(Exception we) {
			if (InvokeRequired) {
				BeginInvoke(new WizardExceptionDelegate(ShowWizardException), new object[] {we});
				return;
			}

			MessageBox.Show(this, we.Message, string.Format("{0} - {1}", clientCache.ExperimentName, LabAssistantCore.ApplicationName), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);

			if (!(we is WizardException) && !(we is UnauthorizedAccessException))
				Unexpected.exception(we);
		}

		protected virtual bool ValidateNext() {
			// Only when leaving page 3, the run sequences must validate; on any error the message
			// lists them and the page does not change.
			if (CurrentPage == 3) {
				ValidationErrors valErrors = ClientCache.SequencesCache.Validate();
				if (valErrors.HasAnyError) {
					MessageBox.Show(this, String.Format(CultureInfo.CurrentCulture, "It is not possible to start the experiment due to the following errors in the run sequences: \r\n{0}", 
						valErrors.GetFullErrorString()), 
						LabAssistantCore.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
					return false;
				}
			}

			return true;
		}

		public override void Next() {
			if (!ValidateNext())
				return;
			// changingPage is set before the buttons update, so the Enabled properties report
			// false until the worker clears it.
			changingPage = true;
			UpdateWizardButtons(false);
			string waitMessage = NextWaitMessage;
			pageOperation = LengthyOperation.Begin(LabAssistant.UI.BaseUIProvider.MainForm, waitMessage);
			ThreadPoolEx.QueueUserWorkItem(new WaitCallback(DoNext));
		}

		/// <summary>
		/// Runs on a pool thread. Communication exceptions are dropped silently; others go to
		/// ShowWizardException. It then blocks on WaitForValid before ending the wait notice and
		/// clearing changingPage. The button refresh is posted to the UI thread only if the window
		/// handle exists.
		/// </summary>
		private void DoNext(object state) {
			try {
				Wizard.Next();
			}
			catch (Exception we) {
				if (!ExceptionManager.IsCommunicationException(we))
					ShowWizardException(we);
			}

			ClientCache.WaitForValid();
			pageOperation.End();
			pageOperation = null;
			changingPage = false;
			if (IsHandleCreated)
				BeginInvoke(new MethodInvoker(UpdateWizardButtons));				
		}

		public override void Previous() {
			this.changingPage = true;
			this.UpdateWizardButtons(false);
			string waitMessage = PreviousWaitMessage;
			this.pageOperation = LengthyOperation.Begin(LabAssistant.UI.BaseUIProvider.MainForm, waitMessage);
			ThreadPoolEx.QueueUserWorkItem(new WaitCallback(DoPrevious));
		}

		/// <summary>
		/// Same sequence as DoNext, but it does not wait for the cache to become valid.
		/// </summary>
		private void DoPrevious(object state) {
			try {
				Wizard.Previous();
			}
			catch (Exception we) {
				if (!ExceptionManager.IsCommunicationException(we))
					ShowWizardException(we);
			}
			this.pageOperation.End();
			this.pageOperation = null;
			this.changingPage = false;
			BeginInvoke(new MethodInvoker(UpdateWizardButtons));
		}

		/// <summary>
		/// Runs synchronously on the UI thread; exceptions other than communication ones are
		/// reported through ExceptionManager.UnexpectedException.
		/// </summary>
		public override void Finish() {
			try {
				Wizard.Finish();
			}
			catch (Exception we) {
				if (!ExceptionManager.IsCommunicationException(we))
					ExceptionManager.UnexpectedException(we, true);
			}
		}

		public override bool IsFirstPage {
			get { return Wizard.IsFirstPage; }
		}

		public override bool IsLastPage {
			get { return Wizard.IsLastPage; }
		}

		public override bool NextEnabled {
			// Each button state combines the changingPage gate with the wizard's own state; Finish
			// is also disabled while customizing.
			get { return !changingPage && Wizard.NextEnabled; }
		}

		public override bool PreviousEnabled {
			get { return !changingPage && Wizard.PreviousEnabled; }
		}

		public override bool FinishEnabled {
			get { return !changingPage && !clientCache.IsCustomizing && Wizard.FinishEnabled; }
		}

		/// <summary>
		/// Defaults to null; a subclass can override it to give LengthyOperation.Begin its text.
		/// </summary>
		public virtual string NextWaitMessage { get { return null; } }

		public virtual string PreviousWaitMessage { get { return null; } }

		public override void ShowPage(int pageId, WizardDirection direction) {
			// Re-adding on every visit keeps the capabilities in step with the current run
			// sequences; AddDeviceGroup finds an existing entry by group reference and updates it
			// instead of adding a second page.
			if (pageId == 0) {
				// Get the device group that is run sequence only and add them to the additional devices wizard
				DeviceInterfaceGroup[] groups = clientCache.GetDeviceInterfaceGroups();
				foreach (DeviceInterfaceGroup group in groups) {
					if (group.GroupType == DeviceInterfaceGroupType.RunSequence) {
						DeviceCapabilityId[] requiredCapabilities = GetRequiredRunSequencesCapabilities(group.GroupKey);
						m_additionalDevicesWizard.AddDeviceGroup(group, requiredCapabilities);
					}
				}
			}
			
			base.ShowPage(pageId, direction);
		}
		#endregion

		/// <summary>
		/// Returns those device capabilities that the run sequences wants from the device group indicated by devGroup
		/// </summary>
		private DeviceCapabilityId[] GetRequiredRunSequencesCapabilities(string devGroupKey) {
			// The dictionary works as a set that merges capabilities across sequences. For
			// example, sequences needing {A,B} and {B,C} give three capabilities. Sequences that
			// are not ExperimentRunSequence add nothing.
			Dictionary<DeviceCapabilityId, bool> requiredCaps = new Dictionary<DeviceCapabilityId, bool>();

			RunSequence[] runSequences = clientCache.SequencesCache.GetSequences();
			foreach(RunSequence rs in runSequences) {
				ExperimentRunSequence expRunSeq = rs as ExperimentRunSequence;
				if (expRunSeq != null) {
					DeviceCapabilityId[] devCaps = expRunSeq.GetRequiredCapabilities(devGroupKey);
					foreach(DeviceCapabilityId devCap in devCaps) {
						if (!requiredCaps.ContainsKey(devCap))
							requiredCaps.Add(devCap, true);
					}
				}
			}

			DeviceCapabilityId[] caps = new DeviceCapabilityId[requiredCaps.Count];
			requiredCaps.Keys.CopyTo(caps, 0);
			return caps;
		}

		private class DeviceInterfaceSelectorListener : IDeviceInterfaceSelectorWizardListener {
			private ExperimentWizardForm owner;
			internal DeviceInterfaceSelectorListener(ExperimentWizardForm owner) {
				this.owner = owner;
			}

			public void SelectionChanged(DeviceInterfaceSelectorWizard source) {
				owner.Wizard.SetPendingInterfaces(source.GroupKey, source.getSelectedInterfaces(), source.getSelectionData());
			}
		}

		#region Event handlers
		/// <summary>
		/// Refreshes the selector for the new page, then shows it in the direction the event
		/// reports.
		/// </summary>
		private void clientCache_CurrentPageChanged(object source, WizardPageChangeEventArgs e) {
			UpdateInterfaceSelector(e.NewPage);
			ShowPage(e.NewPage, e.Forward ? WizardDirection.Forward : WizardDirection.Backward);
		}

		/// <summary>
		/// After a transfer or initialisation, the current page is re-shown going forward, then the
		/// virtual hook runs.
		/// </summary>
		private void clientCache_ExperimentTransferred(object sender, EventArgs e) {
			UpdateInterfaceSelector(clientCache.CurrentPage);
			ShowPage(clientCache.CurrentPage, WizardDirection.Forward);
			OnExperimentTransferred();
		}

		private void clientCache_ExperimentInitialised(object sender, EventArgs e) {
			UpdateInterfaceSelector(clientCache.CurrentPage);
			ShowPage(clientCache.CurrentPage, WizardDirection.Forward);
			OnExperimentInitialised();
		}

		protected virtual void OnWizardStateChanged(EventArgs e) {
		}

		/// <summary>
		/// Re-evaluates the button states on any wizard state change before calling the overridable
		/// hook.
		/// </summary>
		private void clientCache_WizardStateChanged(object source, EventArgs e) {
			UpdateWizardButtons();
			OnWizardStateChanged(e);
		}
		#endregion

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public override string NextText { 
			get { 
				// In design mode there is no cache, so an empty label is returned. Otherwise page
				// 2 shows the wait text, an initialised experiment shows skip, and any other case
				// shows next.
				if (DesignMode)
					return "";
				if (CurrentPage == 2)
					return LabAssistantResources.GetDefaultString("wait...");
				if (ExperimentState == ExperimentState.Initialised)
					return LabAssistantResources.GetDefaultString("skip"); 
				return LabAssistantResources.GetDefaultString("next>>");
			}
		}
		AdditionalDevicesWizard m_additionalDevicesWizard;
		/// <summary>
		/// Set true on the UI thread by Next and Previous, and cleared on the worker thread when
		/// the step ends.
		/// </summary>
		bool changingPage = false;
		/// <summary>
		/// Begun by Next or Previous and ended and nulled by the worker once the wizard step
		/// returns.
		/// </summary>
		LengthyOperation pageOperation;
	}
}
