using System;
using System.Data;

namespace GaltaVan.LabAssistant
{
	/// <summary>
	/// Changes gathered against a data set: the rows that a subclass takes in must belong to the
	/// data set that the changes were made for.
	/// </summary>
	internal abstract class DataSetChanges
	{
		private readonly DataSet dataSet;

		protected DataSetChanges(DataSet dataSet)
		{
			this.dataSet = dataSet;
		}

		/// <summary>Throws unless the table is one of the data set's own tables.</summary>
		protected void CheckChanges(DataTable table)
		{
			if (table.DataSet != dataSet)
				throw new ArgumentException("The table \"" + table.TableName + "\" is not a table of the changed data set.");
		}
	}
}
