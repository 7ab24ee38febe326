/*
 * Keeps a client-side copy of a non-isothermal ampoule wizard's state: temperature profile,
 * iterator state, thermostat temperature value and reference experiment settings. It raises its
 * own events when any of these change. InitAll reads the initial values and subscribes to the
 * wizard and to the local profile; CleanupAll detaches the same handlers. Local profile edits are
 * pushed to the wizard, and remote changes are merged back. The updatingProfile flag stops a merge
 * from being sent back to the wizard. Each iterator state change recomputes the current target
 * temperature.
 */
using System;
using System.Collections.Generic;

using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.Documents;

using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats;

using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.NonIsothermal;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.NonIsothermal.Ampoule
{
	public class NonIsothermalAmpouleWizardClientCache : CalorimetricExperimentWizardClientCache
	{
		private DeviceInterface thermostatInterface;
		/// <summary>
		/// Null when there is no thermostat or it cannot report its current temperature.
		/// </summary>
		private FloatValue currentTempValue;
		private TemperatureProfile profile;
		private TemperatureProfileIterator profileIterator;
		private TemperatureProfileIterator.State iteratorState;
		private DoubleEx currentTargetTemperature;
		private bool usingReferenceExperiment;
		private TableValue refTemperatureTable;
		private AbstractFile referenceExperimentFile;

		public event EventHandler ProfileChanged;
		public event EventHandler IteratorStateChanged;
		public event EventHandler ReferenceExperimentChanged;

		public NonIsothermalAmpouleWizardClientCache(NonIsothermalAmpouleWizard wizard)
			: base(wizard)
		{
		}

		/// <summary>
		/// iteratorState must be read before UpdateCurrentTargetTemperature, which depends on it.
		/// </summary>
		protected override void InitAll()
		{
			base.InitAll();

			thermostatInterface = Wizard.ThermostatInterface;
			if(thermostatInterface != null &&
				thermostatInterface.Capabilities.HasCapability(ThermostatCapabilityIds.ReadCurrentTemperature)) {
				currentTempValue = (FloatValue) thermostatInterface.getValue("currentTemperature");
			}
			
			Wizard.ProfileChanged.Add(new EventHandler<TemperatureProfileEventArgs>(RemoteProfileChanged), EventInvoker);
			profile = Wizard.Profile;
			profile.Cleared += new EventHandler(LocalProfileChanged);
			profile.ElementAdded += new ElementEventHandler(LocalProfileChanged);
			profile.ElementRemoved += new ElementEventHandler(LocalProfileChanged);
			profile.ElementSet += new ElementSetEventHandler(LocalProfileChanged);

			profileIterator = Wizard.ProfileIterator;
			iteratorState = profileIterator.CurrentState;
			profileIterator.StateChanged.Add(new EventHandler<IteratorStateEventArgs>(profileIterator_StateChanged), EventInvoker);

			UpdateReferenceExperiment();
			UpdateCurrentTargetTemperature();

			Wizard.ReferenceExperimentChanged.Add(new EventHandler(wizard_ReferenceExperimentChanged), EventInvoker);
		}

		protected override void CleanupAll()
		{
			base.CleanupAll();

			Wizard.ProfileChanged.Remove(new EventHandler<TemperatureProfileEventArgs>(RemoteProfileChanged));
			profileIterator.StateChanged.Remove(new EventHandler<IteratorStateEventArgs>(profileIterator_StateChanged));

			// Removing with a new delegate works because C# delegates compare equal by target and
			// method.
			profile.Cleared -= new EventHandler(LocalProfileChanged);
			profile.ElementAdded -= new ElementEventHandler(LocalProfileChanged);
			profile.ElementRemoved -= new ElementEventHandler(LocalProfileChanged);
			profile.ElementSet -= new ElementSetEventHandler(LocalProfileChanged);

			Wizard.ReferenceExperimentChanged.Remove(new EventHandler(wizard_ReferenceExperimentChanged));
		}

		new public NonIsothermalAmpouleWizard Wizard {
			get { return (NonIsothermalAmpouleWizard) base.Wizard; }
		}

		public DoubleEx CurrentTargetTemperature {
			get { return currentTargetTemperature; }
		}

		/// <summary>
		/// Resets all three fields, then sets them only when a reference experiment setting exists
		/// with a non-null file that is not an UnqualifiedFile. The work is done under the settings
		/// lock.
		/// </summary>
		private void UpdateReferenceExperiment()
		{
			using(AcquiredLock l = WizardSettings.Lock(1)) {
				refTemperatureTable = null;
				usingReferenceExperiment = false;
				referenceExperimentFile = null;
				if(WizardSettings.exists("referenceExperiment")) {
					DocumentRootValue docv =
						(DocumentRootValue) WizardSettings.getValue("referenceExperiment");
					if(docv.File != null && !(docv.File is UnqualifiedFile)) {
						usingReferenceExperiment = true;
						referenceExperimentFile = docv.File;
						refTemperatureTable = this.Wizard.ReferenceTemperatureTable;
					}
				}
			}
		}

		public TableValue ReferenceTemperatureTable {
			get { return refTemperatureTable; }
		}

		private void wizard_ReferenceExperimentChanged(object source, EventArgs e)
		{
			UpdateReferenceExperiment();
			if(ReferenceExperimentChanged != null) {
				ReferenceExperimentChanged(this, e);
			}
		}

		protected override void OnCalorimetersChanged(EventArgs e)
		{
			// Re-reads the thermostat before the base handling runs, so the temperature value
			// matches the new calorimeters.
			thermostatInterface = Wizard.ThermostatInterface;
			if(thermostatInterface != null &&
				thermostatInterface.Capabilities.HasCapability(ThermostatCapabilityIds.ReadCurrentTemperature)) {
				currentTempValue = (FloatValue) thermostatInterface.getValue("currentTemperature");
			} else {
				currentTempValue = null;
			}
			base.OnCalorimetersChanged(e);
		}

		protected virtual void OnIteratorStateChanged(EventArgs e)
		{
			if(IteratorStateChanged != null) {
				IteratorStateChanged(this, e);
			}
		}

		protected virtual void OnProfileChanged(EventArgs e)
		{
			if(ProfileChanged != null) {
				ProfileChanged(this, e);
			}
		}

		private AbsTime profileStartTime;

		protected override void OnCurrentPageChanged(WizardPageChangeEventArgs e)
		{
			int curPage = CurrentPage;
			// The start time is captured only once, while profileStartTime is still invalid, and
			// the default signal view begins 300.0 earlier on the same time scale.
			if(curPage == 113) {
				if(!profileStartTime.Valid) {
					profileStartTime = AbsTime.FromDouble(profileIterator.StartTime);
					MainShowSignalsState.DefaultStartTime = AbsTime.FromDouble(profileStartTime.ToDouble() - 300.0);
				}
			}
			base.OnCurrentPageChanged(e);
		}

		public DeviceInterface ThermostatInterface {
			get { return thermostatInterface; }
		}

		public FloatValue CurrentTempValue {
			get { return currentTempValue; }
		}

		public bool UsingReferenceExperiment {
			get { return usingReferenceExperiment; }
		}

		public AbstractFile ReferenceExperimentFile {
			get { return referenceExperimentFile; }
		}

		public TemperatureProfile Profile {
			get { return profile; }
		}

		public TemperatureProfileIterator ProfileIterator {
			get { return profileIterator; }
		}

		public TemperatureProfileIterator.State IteratorState {
			get { return iteratorState; }
		}

		#region Synchronize the local and remote profile

		/// <summary>
		/// True while the local profile is being rewritten from the wizard, so the resulting
		/// element events are not sent back.
		/// </summary>
		private bool updatingProfile;

		private void RemoteProfileChanged(object sender, TemperatureProfileEventArgs e)
		{
			updatingProfile = true;
			TemperatureProfile.Merge(profile, e.Profile, null);
			updatingProfile = false;
			OnProfileChanged(EventArgs.Empty);
		}

		/// <summary>
		/// If the wizard rejects the profile with InvalidOperationException, the local copy is
		/// rebuilt from the wizard's profile under the guard, discarding the local edit.
		/// </summary>
		private void TransferProfile()
		{
			if(!updatingProfile) {
				try {
					Wizard.Profile = profile;
				} catch(InvalidOperationException) {
					updatingProfile = true;
					profile.Entries.Clear();
					TemperatureProfile.Merge(profile, Wizard.Profile, null);
					updatingProfile = false;
				}
			}
		}

		private void LocalProfileChanged(object sender, EventArgs e)
		{
			TransferProfile();
		}

		private void LocalProfileChanged(object sender, ElementEventArgs e)
		{
			TransferProfile();
		}

		private void LocalProfileChanged(object sender, ElementSetEventArgs e)
		{
			TransferProfile();
		}

		#endregion

		/// <summary>
		/// Defined only while a run is in progress. Entries that use the initial temperature read
		/// the thermostat's target, which requires the thermostat interface to implement
		/// IReadTargetTemperatureInterface.
		/// </summary>
		private void UpdateCurrentTargetTemperature()
		{
			if(iteratorState.IsStarted && !iteratorState.IsEnded) {
				TemperatureProfileEntry entry = profile.Entries[iteratorState.CurrentIndex];
				if(entry.UseInitialTemperature) {
					currentTargetTemperature = (DoubleEx) ((IReadTargetTemperatureInterface) ThermostatInterface).getTargetTemperature();
				} else {
					currentTargetTemperature = (DoubleEx) entry.Temperature;
				}
			} else {
				currentTargetTemperature = DoubleEx.Undefined;
			}
		}

		private void profileIterator_StateChanged(object sender, IteratorStateEventArgs e)
		{
			iteratorState = e.State;
			UpdateCurrentTargetTemperature();
			OnIteratorStateChanged(EventArgs.Empty);
		}
	}
}
