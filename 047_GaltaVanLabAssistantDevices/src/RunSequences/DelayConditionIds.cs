/*
 * Fixed identifiers for the two delay conditions; the factory and the condition compare against
 * them with == to choose behaviour and text.
 */
namespace GaltaVan.LabAssistant.Devices.RunSequences
{
	public class DelayConditionIds
	{
		public static readonly SequenceItemId ElapsedOver = new SequenceItemId("{EDC5F488-3342-45ca-B789-383C286E4D44}");
		public static readonly SequenceItemId ElapsedLess = new SequenceItemId("{F6699DCE-162F-49ae-97AC-1828CD7905D1}");
	}
}
