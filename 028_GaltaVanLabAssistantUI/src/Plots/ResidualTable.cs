/*
 * ResidualTable pairs a table with an optional suggested name. AddTableToDestSelector holds one
 * process-wide implementation, set once through SetImpl. The static AddTable forwards requests to
 * add a table to a document to that implementation, and does nothing until SetImpl has run.
 */
using GaltaVan.DataSets;
using GaltaVan.Documents;

namespace GaltaVan.LabAssistant.UI.Plots
{
  public class ResidualTable
	{
		public readonly TableValue Table;
		public readonly string SuggestedName;

		public ResidualTable(TableValue table, string suggestedName)
		{
			Table = table;
			SuggestedName = suggestedName;
		}

		/// <summary>
		/// SuggestedName stays null with this constructor.
		/// </summary>
		public ResidualTable(TableValue table)
		{
			Table = table;
		}
	}

	public abstract class AddTableToDestSelector
	{
		private static AddTableToDestSelector s_selector;

		protected abstract void DoAddTable(System.Windows.Forms.IWin32Window owner, TableValue table, 
			string suggestedName, Document defaultDestDocument);

		public static AddTableToDestSelector Current
		{
			get { return s_selector; }
		}

		/// <summary>
		/// This method sets the implementation for adding tables to documents.
		/// This method can only be called once.
		/// </summary>
		public static void SetImpl(AddTableToDestSelector addTableToDestSelector)
		{
			if (addTableToDestSelector == null)
				throw new System.ArgumentNullException("addTableToDestSelector");

			// Passing the instance that is already installed is ignored, so only a different
			// second instance throws.
			if (addTableToDestSelector == s_selector)
				return; // nothing to do

			if (s_selector != null)
				throw new System.InvalidOperationException("AddTableToDestSelector implementation can only be set once");

			s_selector = addTableToDestSelector;
		}

		public static void AddTable(System.Windows.Forms.IWin32Window owner, TableValue table, 
			string suggestedName, Document defaultDestDocument)
		{
			// Returns without adding anything, and without throwing, when no implementation has
			// been set.
			if (s_selector == null)
				return;

			s_selector.DoAddTable(owner, table, suggestedName, defaultDestDocument);
		}
	}
}
