/*
 * Defines a run-sequence step that outputs a calibration heater pulse on the device interfaces it
 * resolves. The action owns a HeaterPulseActionSettings object, returned by CreateSettings, and
 * renders an RTF summary of power, duration and targets from it. ValidateSettings requires power,
 * duration and heater to be set, with power and duration above zero, and reports an error if a
 * resolved device lacks the chosen heater. Clone copies the action through the private copy
 * constructor.
 */
using System;

using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices.RunSequences;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Communications;
using GaltaVan.LabAssistant.Core;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters.RunSequence
{
	[Serializable]
	public class HeaterPulseAction : DeviceAction
	{
		internal HeaterPulseAction(SequenceItemId idAction, DeviceInterfaceOperand[] devInterfaceEntries, SequenceItemSettings defaultSettings)
			: base(idAction, devInterfaceEntries)
		{
			Settings.Assign(defaultSettings);
		}

		HeaterPulseAction(HeaterPulseAction other, bool createNewInstanceId)
			: base(other, createNewInstanceId)
		{
		}

		protected override SequenceItemSettings CreateSettings()
		{
			return new HeaterPulseActionSettings();
		}

		public override string RtfDescription
		{
			get
			{
				HeaterPulseActionSettings settings = (HeaterPulseActionSettings)Settings;
				string targetsDescription = GetDeviceInterfacesName();

				if (settings.Power != null)
				{
					// Power is formatted with NumberConvert's prefix pattern and suffixed with W;
					// the doubled braces emit a literal RTF italic group around the target names.
					string powerStr = string.Format("{0}W", NumberConvert.DoubleToString(settings.Power.Value, "#.## p"));
					if (settings.Duration != null)
						return string.Format("Output {0} for {1} on {{\\i{2}}}", 
							powerStr, 
							NumberConvert.DoubleToString(settings.Duration.Value, "##h ##m ##s"), targetsDescription);
					else
						return string.Format("Output {0} on {{\\i{1}}}", powerStr, targetsDescription);
				}

				// With no power set, only the targets are shown, even when a duration is set.
				return string.Format("Output on {{\\i{0}}}", targetsDescription);

			}
		}

		public override ValidationErrors ValidateSettings(ISequenceOperandsProvider operandsProvider)
		{
			var s = (HeaterPulseActionSettings)Settings;
			var settingsValidation = new ValidationErrors();

			if (s.Power == null)
				settingsValidation.AddError("power", "Power not entered.");
			else if (s.Power.Value <= 0)
				settingsValidation.AddError("power", "Power must be greater than zero");

			if (s.Duration == null)
				settingsValidation.AddError("duration", "Duration not entered.");
			else if (s.Duration.Value <= 0)
				settingsValidation.AddError("duration", "Duration must be greater than zero");

			if (s.HeaterId == null)
				settingsValidation.AddError("heaterId", "Heater not specified.");

			// The heater check runs over whatever interfaces resolve here; the break keeps the
			// heaterId error from being added once per device that lacks the heater.
			var resolved = ResolveDeviceInterfaces<IHeaterPulseInterface>(operandsProvider, allowEmptyOperands: true);
			foreach (var device in resolved)
			{
				if(s.HeaterId != null)
					if (!device.HasHeater(s.HeaterId.Value))
					{
						settingsValidation.AddError("heaterId", "Heater not present");
						break;
					}
			}

			return settingsValidation;
		}
	
		public override IRunSequenceItem Clone(bool createNewInstanceId)
		{
			return new HeaterPulseAction(this, createNewInstanceId);
		}
	}

}
