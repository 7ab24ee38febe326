namespace GaltaVan.LabAssistant.ResultsDb.UI
{
	/// <summary>
	/// Drag data for used when dispatching SearchableFields to a list of SearchFieldCriteria.
	/// </summary>
	internal class FieldDragData
	{
		/// <summary>
		/// The field being dragged, read back on drop to build a criterion in the target
		/// collection.
		/// </summary>
		internal SearchableField field;

		internal FieldDragData( SearchableField field)
		{
			this.field = field;
		}
	}
}
