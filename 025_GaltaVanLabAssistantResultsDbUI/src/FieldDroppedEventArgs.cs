using System;

namespace GaltaVan.LabAssistant.ResultsDb.UI
{
	/// <summary>A searchable field dropped on a criterion collection of the search selection panel.</summary>
	public class FieldDroppedEventArgs : EventArgs
	{
		private readonly SearchableField field;
		private readonly SearchCriterionCollection collection;

		public FieldDroppedEventArgs(SearchableField field, SearchCriterionCollection collection)
		{
			this.field = field;
			this.collection = collection;
		}

		public SearchableField Field { get { return field; } }
		public SearchCriterionCollection Collection { get { return collection; } }
	}
}
