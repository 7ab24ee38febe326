using System.Data;
using GaltaVan.LabAssistant;
using NUnit.Framework;

namespace GaltaVan.Tests.DataSets
{
	public class ConfigurationChangesTests
	{
		/// <summary>Configuration rows recorded as added, deleted and changed: the changes hold a
		/// copy of each with its kind, a row recorded twice keeps the others' kinds, and the
		/// experiment's own rows stay as they were.</summary>
		[Test]
		public void RecordedRowsAreCopiedWithTheirKind()
		{
			LabAssistantDataset data = new LabAssistantDataset();
			data.Tables["Experiment"].Rows.Add(1);
			DataRowCollection rows = data.Tables["Configuration"].Rows;
			LabAssistantDataset.ConfigurationRow changed = (LabAssistantDataset.ConfigurationRow)rows.Add(10, 1);
			LabAssistantDataset.ConfigurationRow deleted = (LabAssistantDataset.ConfigurationRow)rows.Add(11, 1);
			data.AcceptChanges();
			LabAssistantDataset.ConfigurationRow added = (LabAssistantDataset.ConfigurationRow)rows.Add(12, 1);

			LabAssistantDatasetChanges changes = new LabAssistantDatasetChanges(data);
			changes.AddConfigurationRowChange(added);
			changes.DeleteConfigurationRowChange(deleted);
			changes.UpdateConfigurationRowChange(changed);
			changes.AddConfigurationRowChange(added);

			Assert.AreEqual(3, rows.Count);
			Assert.AreEqual(new[] { DataRowState.Unchanged, DataRowState.Unchanged, DataRowState.Added },
				new[] { changed.RowState, deleted.RowState, added.RowState });
			string recorded = "";
			foreach (DataRow row in changes.ConfigurationChanges.Rows)
				recorded += row["ConfigurationId", row.RowState == DataRowState.Deleted ? DataRowVersion.Original : DataRowVersion.Current] + " " + row.RowState + "; ";
			Assert.AreEqual("11 Deleted; 10 Modified; 12 Added; ", recorded);
		}
	}
}
