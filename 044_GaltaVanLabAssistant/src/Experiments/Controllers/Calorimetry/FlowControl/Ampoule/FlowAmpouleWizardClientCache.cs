/*
 * Keeps a client-side copy of the ampoule flow wizard's state: the flow controller interface, its
 * current RH value, the flow profile and the iterator state, the reference experiment and the
 * current target RH. InitAll takes the starting values from the wizard and subscribes to wizard
 * and profile events, and CleanupAll removes the same handlers. Profile edits travel both ways.
 * Remote changes are merged into the local profile under the updatingProfile flag, so they are not
 * sent back. Local edits are pushed to the wizard, and if the wizard throws, the local profile is
 * rebuilt from the wizard's copy. Iterator state changes recompute the target RH and then raise
 * IteratorStateChanged.
 */
using System;
using System.ComponentModel;

using GaltaVan;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.Documents;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Calorimetry;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Experiments.Controllers;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Client;
using GaltaVan.LabAssistant.Devices.DeviceTypes.FlowControllers;

using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Analysis;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.ReferenceData;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.FlowControl;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.FlowControl.Ampoule {
	public class FlowAmpouleWizardClientCache : CalorimetricExperimentWizardClientCache {
		#region Private instance variables

		/// <summary>
		/// Replaced in InitAll and OnCalorimetersChanged; the FlowControlInterface property also
		/// fetches it lazily while it is still null.
		/// </summary>
		private DeviceInterface flowControlInterface;
		/// <summary>
		/// Assigned only when the controller reports the ReadCurrentRh capability;
		/// OnCalorimetersChanged sets it to null when that capability is missing.
		/// </summary>
		private GaltaVan.DataSets.FloatValue currentRHValue;

		#endregion

		#region Shared profile etc.

		private GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.FlowControl.FlowProfile profile;
		private GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.FlowControl.FlowProfileIterator profileIterator;
		/// <summary>
		/// Cached copy of the iterator state, replaced on each StateChanged; UpdateCurrentTargetRH
		/// reads it.
		/// </summary>
		private GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.FlowControl.FlowProfileIterator.State iteratorState;

		[Category( "Behavior")]
		public event EventHandler ProfileChanged;

		protected virtual void OnProfileChanged (EventArgs e) {
			EventHandler evt = ProfileChanged; // atomic reference
			if (evt != null) {
				evt (this, e);
			}
		}
		/// <summary>
		/// Stays DoubleEx.Undefined unless the iterator has started and not yet ended.
		/// </summary>
		private GaltaVan.Util.DoubleEx currentTargetRH;

		private bool usingReferenceExperiment = false;
		private TableValue refRHTable = null;

		private AbstractFile referenceExperimentFile = null;

		[Category( "Behavior")]
		public event EventHandler IteratorStateChanged;

		protected virtual void OnIteratorStateChanged (EventArgs e) {
			EventHandler evt = IteratorStateChanged; // atomic reference
			if (evt != null) {
				evt (this, e);
			}
		}

		[Category( "Behavior")]
		public event EventHandler ReferenceExperimentChanged;
		#endregion

		#region Constructor

		public FlowAmpouleWizardClientCache( FlowAmpouleWizard wizard) : base( wizard) {
		}

		#endregion

		#region Public methods


		/// <summary>
		/// UpdateCurrentTargetRH reads profile and iteratorState, so both must be assigned above
		/// the point where it is called.
		/// </summary>
		protected override void InitAll() {
			base.InitAll();

			this.flowControlInterface = Wizard.FlowControlInterface;

			if( this.flowControlInterface != null && this.flowControlInterface.Capabilities.HasCapability( FlowControllerCapabilityIds.ReadCurrentRh)) {
				currentRHValue = (FloatValue)flowControlInterface.getValue( "currentRH"); 
			}

			// Profile stuff

			Wizard.ProfileChanged.Add( RemoteProfileChanged, EventInvoker);

			this.profile = Wizard.Profile;

			// The four profile events bind to overloads of LocalProfileChanged, and each one
			// pushes the whole profile to the wizard.
			profile.Cleared += LocalProfileChanged;
			profile.ElementAdded += LocalProfileChanged;
			profile.ElementRemoved += LocalProfileChanged;
			profile.ElementSet += LocalProfileChanged;

			this.profileIterator = Wizard.ProfileIterator;
			this.iteratorState = profileIterator.CurrentState;

			profileIterator.StateChanged.Add( profileIterator_StateChanged, EventInvoker);

			// Reference experiment.

			UpdateReferenceExperiment();

			UpdateCurrentTargetRH();

			Wizard.ReferenceExperimentChanged.Add( wizard_ReferenceExperimentChanged, EventInvoker);
		}
		
		/// <summary>
		/// Removes the handlers that InitAll added, and uses the profile and profileIterator fields
		/// InitAll assigned, so it needs InitAll to have run first.
		/// </summary>
		protected override void CleanupAll() {
			base.CleanupAll();

			// Profile stuff

			Wizard.ProfileChanged.Remove( RemoteProfileChanged);
			profileIterator.StateChanged.Remove( profileIterator_StateChanged);

			profile.Cleared -= LocalProfileChanged;
			profile.ElementAdded -= LocalProfileChanged;
			profile.ElementRemoved -= LocalProfileChanged;
			profile.ElementSet -= LocalProfileChanged;

			// Reference experiment.

			Wizard.ReferenceExperimentChanged.Remove( wizard_ReferenceExperimentChanged);
		}

		public new FlowAmpouleWizard Wizard {
			get {
				return (FlowAmpouleWizard)base.Wizard;
			}
		}

		public DoubleEx CurrentTargetRH {
			get {
				return this.currentTargetRH;
			}
		}

		private void UpdateReferenceExperiment () {
			// The fields are reset before the settings are read, so a missing setting or an
			// unusable file leaves the cache in the no-reference state; the read lock covers both
			// the exists check and the read.
			using (AcquiredLock settingsLock = WizardSettings.Lock( GaltaVan.DataSets.LockType.READ)) {
				this.refRHTable = null;

				usingReferenceExperiment = false;
				this.referenceExperimentFile = null;

				if (WizardSettings.exists( "referenceExperiment")) {
					DocumentRootValue rootValue;
					rootValue = (DocumentRootValue)WizardSettings.getValue( "referenceExperiment");
					// A null file or an UnqualifiedFile counts as having no reference experiment.
					if (rootValue.File != null && !(rootValue.File is UnqualifiedFile)) {
						usingReferenceExperiment = true;
						this.referenceExperimentFile = rootValue.File;
						this.refRHTable = Wizard.ReferenceRHTable;
					}
				}
			}
		}

		public GaltaVan.DataSets.TableValue ReferenceRHTable {
			get {
				return refRHTable;
			}
		}

		/// <summary>
		/// The settings are reread before the event is raised, so subscribers see the new file and
		/// table.
		/// </summary>
		private void wizard_ReferenceExperimentChanged(object source, EventArgs e) {
			UpdateReferenceExperiment();
			EventHandler evt = ReferenceExperimentChanged; // atomic reference
			if (evt != null) {
				evt( this, e);
			}
		}


		/// <summary>
		/// The calorimeter set may have changed, so the controller interface and the RH value are
		/// fetched again before the base handler runs.
		/// </summary>
		protected override void OnCalorimetersChanged( EventArgs e) {
			flowControlInterface = Wizard.FlowControlInterface;

			if (this.flowControlInterface != null && this.flowControlInterface.Capabilities.HasCapability( FlowControllerCapabilityIds.ReadCurrentRh)) {
				currentRHValue = (FloatValue)flowControlInterface.getValue( "currentRH");
			}
			else {
				currentRHValue = null;
			}

			base.OnCalorimetersChanged (e);
		}

		protected override void OnCurrentPageChanged(WizardPageChangeEventArgs e) {
			int pageNr = this.CurrentPage;

			// The profile start time is captured only once, and the Valid check stops later visits
			// to this page from moving it. The default display start is set 5*60 earlier than that
			// start on the AbsTime scale.
			if( pageNr == 114 && !profileStartTime.Valid) {
				profileStartTime = AbsTime.FromDouble( profileIterator.StartTime);
				MainShowSignalsState.DefaultStartTime = AbsTime.FromDouble( profileStartTime.ToDouble() - 5*60.0);
			}

			base.OnCurrentPageChanged( e);
		}

		public DeviceInterface FlowControlInterface {
			get {
				if( flowControlInterface == null) {
					flowControlInterface = Wizard.FlowControlInterface;
				}
				return flowControlInterface;
			}
		}

		public FloatValue CurrentRHValue {
			get {
				return this.currentRHValue;
			}
		}

		public bool UsingReferenceExperiment {
			get {
				return usingReferenceExperiment;
			}
		}


		public AbstractFile ReferenceExperimentFile {
			get {
				return referenceExperimentFile;
			}
		}

		public FlowProfile Profile {
			get {
				return profile;
			}
		}

		public FlowProfileIterator ProfileIterator {
			get {
				return profileIterator;
			}
		}

		public FlowProfileIterator.State IteratorState {
			get {
				return iteratorState;
			}
		}

		/// <summary>
		/// While updatingProfile is true, the local change events raised by Merge skip
		/// TransferProfile, so the remote profile is not written back to the wizard.
		/// </summary>
		private void RemoteProfileChanged( object sender, FlowProfileEventArgs e) {
			this.updatingProfile = true;
			FlowProfile.Merge( profile, e.Profile, null);
			this.updatingProfile = false;

			OnProfileChanged( EventArgs.Empty);
		}

		#endregion

		#region Private stuff

		private bool updatingProfile = false;
		private AbsTime profileStartTime;

		/// <summary>
		/// If assigning to Wizard.Profile throws InvalidOperationException, the local edits are
		/// discarded. The entries are cleared and the wizard's profile is merged back in, with
		/// updatingProfile set so that the Clear and Merge events do not re-enter this method.
		/// </summary>
		private void TransferProfile() {
			if( !this.updatingProfile) {
				try {
					Wizard.Profile = profile;
				}
				catch( System.InvalidOperationException) {
					updatingProfile = true;
					profile.Entries.Clear();
					FlowProfile.Merge( profile, Wizard.Profile, null);
					updatingProfile = false;
				}
			}
		}

		private void LocalProfileChanged(object sender, EventArgs e) {
			TransferProfile();
		}

		private void LocalProfileChanged(object sender, GaltaVan.Util.ElementEventArgs e) {
			TransferProfile();
		}

		private void LocalProfileChanged(object sender, GaltaVan.Util.ElementSetEventArgs e) {
			TransferProfile();
		}

		#endregion

		/// <summary>
		/// Example: the iterator is started, not ended, and CurrentIndex is 2. If entry 2 has
		/// UseInitialRH false and RH 40, the target becomes 40. If UseInitialRH is true, the value
		/// comes from the controller through the IReadTargetRHInterface cast, which requires the
		/// interface to implement it.
		/// </summary>
		private void UpdateCurrentTargetRH () {
			if( iteratorState.IsStarted && !iteratorState.IsEnded) {
				FlowProfileEntry entry = profile.Entries[iteratorState.CurrentIndex];

				if( entry.UseInitialRH) {
					currentTargetRH = ((IReadTargetRHInterface)FlowControlInterface).GetTargetRH();
				}
				else {
					currentTargetRH = entry.RH;
				}
			}
			else {
				// Undefined.
				currentTargetRH = DoubleEx.Undefined;
			}
		}

		/// <summary>
		/// The new state is stored and the target RH recomputed before the event is raised, so
		/// listeners read the updated values.
		/// </summary>
		private void profileIterator_StateChanged(object sender, IteratorStateEventArgs e) {
			this.iteratorState = e.State;

			UpdateCurrentTargetRH();

			OnIteratorStateChanged( EventArgs.Empty);
		}
	}
}
