/*
 * Serializable run-sequence condition whose settings either name a preset stability level or, for
 * the Advanced level, give explicit window, slope and standard deviation limits, plus an optional
 * maximum wait. The Settings property casts the base settings to SignalStabilityConditionSettings,
 * which is the type CreateSettings returns. RtfDescription and ValidateSettings both branch on
 * Level in the same way: null first, then Advanced, then the preset levels. Clone goes through the
 * private copy constructor, and ContentsEquals first requires the exact runtime type.
 */
using System;
using System.Security.Permissions;

using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.Collections;

using GaltaVan.Data;

using GaltaVan.UI.DataModel;

using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Experiments.Controllers.Common;
using GaltaVan.LabAssistant.Experiments.Controllers;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry;
using GaltaVan.LabAssistant.Experiments.Actions;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Common;
using GaltaVan.LabAssistant.Devices.DeviceTypes;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Common.RunSequence;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Common.RunSequence.UI;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Common;
using GaltaVan.LabAssistant.Devices.DeviceTypes.DifferentialCalorimeters;
using GaltaVan.LabAssistant.Devices.DeviceTypes.PowerCompensators;
using GaltaVan.LabAssistant.Devices.RunSequences;

namespace GaltaVan.LabAssistant.Devices.RunSequence {
	/// <summary>
	/// Represents the condition that the signal is stable.
	/// </summary>
	[Serializable()]
	public class SignalStabilityCondition : DeviceSequenceItem, ISequenceCondition {
		
		/// <summary>
		/// Passes the id and device operands to the base, then copies the default settings into
		/// this item's own settings object with Assign.
		/// </summary>
		internal SignalStabilityCondition(SequenceItemId conditionId, DeviceInterfaceOperand[] devInterfaceEntries, SequenceItemSettings defaultSettings) 
				: base(conditionId, devInterfaceEntries) {
			Settings.Assign(defaultSettings);
		}

		/// <summary>
		/// Used only by Clone. All copying, including how createNewInstanceId is honoured, happens
		/// in the base constructor.
		/// </summary>
		private SignalStabilityCondition(SignalStabilityCondition other, bool createNewInstanceId) 
				: base(other, createNewInstanceId) {
		
		}

		/// <summary>
		/// Creates the settings for this object.
		/// </summary>
		/// <remarks>
		/// A derived class should override this method to provide a derived settings class.
		/// </remarks>
		protected override SequenceItemSettings CreateSettings() {
			// Returns the concrete settings type that the Settings property below casts to.
			return new SignalStabilityConditionSettings();
		}

		/// <summary>
		/// Gets the strongly typed settings object for this instance.
		/// </summary>
		public new SignalStabilityConditionSettings Settings { 
			// The new keyword hides the base property. The cast throws InvalidCastException if
			// base.Settings holds any other settings type.
			get { return (SignalStabilityConditionSettings)base.Settings; }
		}
		
		/// <summary>
		/// Gets the description of the action in RTF format.
		/// </summary>
		public override string RtfDescription { 
			get {  
				string rtfDeviceList=GetDeviceInterfacesName();
				
				string baseDescription;
				// A null level gives the generic phrase. Advanced gives "Specified". Loose, Medium
				// and Tight map to Low, Moderate and High, and any other value keeps "Unknown".
				// For example, Medium on a device list "Cal A" gives "Moderate stability of Cal
				// A".
				if(Settings.Level==null) {
					baseDescription=string.Format("Stability of {0}",rtfDeviceList);				
				}
				else {
					if(Settings.Level==SignalConditionsLevel.Advanced) {
						baseDescription=string.Format("Specified stability of {0}",rtfDeviceList);
					}
					else {
						string levelName="Unknown";
						switch(Settings.Level) {
							case SignalConditionsLevel.Loose:
								levelName="Low";
								break;
							case SignalConditionsLevel.Medium:
								levelName="Moderate";
								break;
							case SignalConditionsLevel.Tight:
								levelName="High";
								break;
						}
						baseDescription=string.Format("{0} stability of {1}",levelName,rtfDeviceList);
					}
				}
				
				// The maximum wait is optional. When it is set, the duration is formatted with the
				// hour/minute/second pattern and appended as an alternative way for the condition
				// to end.
				if(Settings.MaxWaitDuration!=null) {
					string duration=NumberConvert.DoubleToString(Settings.MaxWaitDuration.Value,"# h # m # s");
					return string.Format("{0}, or elapsed time over {1}",baseDescription,duration);
				}
				else {
					return baseDescription;
				}
			}
		}

		/// <summary>
		/// Validates the settings of this instance.
		/// </summary>
		/// <remarks>
		/// The validation will be performed when closing settings interface.
		/// </remarks>
		public override ValidationErrors ValidateSettings(ISequenceOperandsProvider resolverProvider) {
			// Every failing check is collected rather than stopping at the first. Each error is
			// keyed by the name of the setting it concerns.
			ValidationErrors errors=new ValidationErrors();

			if(Settings.Level==null) {
				errors.AddError("level","Level not specified.");
			}

			// Only the Advanced level needs explicit thresholds. Window length, slope and standard
			// deviation must each be present and strictly positive, so zero is rejected.
			if(Settings.Level!=null) {
				if(Settings.Level==SignalConditionsLevel.Advanced) {
					if(Settings.WindowLength==null) {
						errors.AddError("windowLength","Window length not specified.");
					}
					else if(Settings.WindowLength.Value<=0) {
						errors.AddError("windowLength","Window length must be greater than zero.");
					}
				
					if(Settings.SlopeLess==null) {
						errors.AddError("slopeLess","Slope not specified.");
					}
					else if(Settings.SlopeLess.Value<=0) {
						errors.AddError("slopeLess","Slope must be greater than zero.");
					}


					// The initial slope is optional: null passes, and only a zero or negative
					// value is an error.
					if(Settings.InitialSlopeLess!=null && (Settings.InitialSlopeLess.Value<=0)) {
						errors.AddError("initialSlopeLess","Initial slope must be greater than zero or undefined.");
					}
				

					if(Settings.StdDevLess==null) {
						errors.AddError("stdDevLess","Standard deviation not specified.");
					}
					else if(Settings.StdDevLess.Value<=0) {
						errors.AddError("stdDevLess","Standard deviation must be greater than zero.");
					}
				}
			}

			// Like the initial slope, the maximum wait may be left unset, but a set value must be
			// greater than zero.
			if(Settings.MaxWaitDuration!=null) {
				if(Settings.MaxWaitDuration.Value<=0)
					errors.AddError("maxWaitDuration","Max wait duration must be greater than zero or undefined.");				
			}
			
			return errors;
		}

		/// <summary>
		/// Clones this object into a new object.
		/// </summary>
		public override IRunSequenceItem Clone(bool createNewInstanceId) {
			return new SignalStabilityCondition(this,createNewInstanceId);
		}

		/// <summary>
		/// Returns whether the contents of this object equals the contents of another object.
		/// </summary>
		public virtual bool ContentsEquals(ISequenceCondition other) {
			// Requiring the exact runtime type means a derived class never equals this class, even
			// with identical contents. Because the types already match, the cast below cannot
			// fail.
			if(other==null || other.GetType()!=GetType())
				return false;

			return base.ContentsEquals((RunSequenceItem)other);
		}
	}
}
