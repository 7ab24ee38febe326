namespace GaltaVan.LabAssistant.Util
{
	public partial class Sequencer
	{
		/// <summary>
		/// What a Sequencer holds: an Action or a Condition.
		/// </summary>
		public interface ActionOrCondition
		{
		}
	}
}
