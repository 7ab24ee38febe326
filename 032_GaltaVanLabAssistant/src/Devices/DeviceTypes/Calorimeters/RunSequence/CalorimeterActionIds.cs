/*
 * Holds the fixed identifiers of the calorimeter actions, which the calorimeter action factory
 * compares against to choose capability checks and action classes.
 */
using GaltaVan;
using GaltaVan.LabAssistant.Devices.RunSequences;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters.RunSequence {
	public class CalorimeterActionIds {
		public static readonly SequenceItemId HeaterPulse = new SequenceItemId("{F03202CA-0B7A-4052-A152-9306CF4657A5}");
		public static readonly SequenceItemId DynamicCalibration = new SequenceItemId("{B19F1D4B-25A9-4e8a-BC76-BE8C21014F7B}");
		public static readonly SequenceItemId GainCalibration = new SequenceItemId("{240D8655-C19A-42d5-8B84-D505DF890DE9}");
	}
}
