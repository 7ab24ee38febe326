/*
 * Abstract base that places device action factories in the sequence item factory hierarchy; it
 * adds nothing beyond a protected parameterless constructor.
 */
using GaltaVan;
using GaltaVan.Collections;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.Serialization;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry;

using GaltaVan.LabAssistant.Resources;

using GaltaVan.LabAssistant.Devices.RunSequences;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes
{
	public abstract class DeviceActionFactory : DeviceSequenceItemFactory
	{
		protected DeviceActionFactory()
		{
		}
	}
}
