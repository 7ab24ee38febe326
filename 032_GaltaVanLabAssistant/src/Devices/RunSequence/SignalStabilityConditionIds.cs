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
	/// Contains ids of all conditions of a thermostat.
	/// </summary>
	public class SignalStabilityConditionIds {
		/// <summary>
		/// The id of the condition action that evaluates to true when the signal is stable according to its settings.
		/// </summary>
		public static readonly SequenceItemId Stable = new SequenceItemId("{DDDE6FE1-B208-4d4c-A48D-8B270D948149}");

	}
}
