/*
 * Defines the fixed identifiers of the five flow-controller actions; the flow-controller factory
 * compares incoming ids against these to choose the capability check and the action class.
 */
using GaltaVan;
using GaltaVan.LabAssistant.Devices.RunSequences;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.FlowControllers.RunSequence {
	public class FlowControllerActionIds {
		public static readonly SequenceItemId SetRH = new SequenceItemId("{459FE1E9-C710-410d-88D8-9029A222AC6D}");
		public static readonly SequenceItemId StepRH = new SequenceItemId("{262413D6-E965-45f1-9076-10D76F0BE0A1}");
		public static readonly SequenceItemId ScanRH = new SequenceItemId("{1D96C6E9-A3C6-42ea-B081-B4AF610AA4BF}");
		public static readonly SequenceItemId ScanRHRelative = new SequenceItemId("{D532B21E-6E72-4a6b-9DED-9414010CD37A}");
		public static readonly SequenceItemId SetTotalFlow = new SequenceItemId("{69EB745F-3225-4f8f-BA51-F867FFDA7F24}");
	}

}
