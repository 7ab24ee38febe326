/*
 * Builds a dataset with an Experiment table and a typed Configuration table, linked by
 * ExperimentId. The typed table's overrides make every row it creates a ConfigurationRow, which
 * looks up its experiment through the named relation.
 */
using System;
using System.Data;

namespace GaltaVan.LabAssistant
{
	/// <summary>
	/// The experiments and their configurations as typed tables: each configuration row belongs
	/// to the experiment row of its ExperimentId.
	/// </summary>
	public partial class LabAssistantDataset : DataSet
	{
		private const string ExperimentRelationName = "ExperimentConfiguration";

		public LabAssistantDataset()
		{
			DataSetName = "LabAssistantDataset";
			DataTable experiment = new DataTable("Experiment");
			DataColumn experimentId = experiment.Columns.Add("ExperimentId", typeof(int));
			experiment.PrimaryKey = new DataColumn[] { experimentId };
			ConfigurationDataTable configuration = new ConfigurationDataTable();
			Tables.Add(experiment);
			Tables.Add(configuration);
			// Both tables must already be in the dataset before the relation is added. This
			// overload of Relations.Add also creates a foreign key constraint, so a
			// configuration's ExperimentId must match an existing experiment or be null.
			Relations.Add(ExperimentRelationName, experimentId, configuration.Columns["ExperimentId"]);
		}

		public class ConfigurationDataTable : DataTable
		{
			public ConfigurationDataTable() : base("Configuration")
			{
				DataColumn configurationId = Columns.Add("ConfigurationId", typeof(int));
				Columns.Add("ExperimentId", typeof(int));
				PrimaryKey = new DataColumn[] { configurationId };
			}

			public ConfigurationRow FindByConfigurationId(int configurationId)
			{
				// Finds the row by primary key; an id that is not present gives null.
				return (ConfigurationRow)Rows.Find(configurationId);
			}

			public void RemoveConfigurationRow(ConfigurationRow row)
			{
				Rows.Remove(row);
			}

			/// <summary>
			/// Lets Clone and Copy produce a ConfigurationDataTable rather than a plain DataTable.
			/// </summary>
			protected override DataTable CreateInstance()
			{
				return new ConfigurationDataTable();
			}

			protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
			{
				// Makes NewRow and loaded rows ConfigurationRow instances, so the casts in this
				// class hold.
				return new ConfigurationRow(builder);
			}

			protected override Type GetRowType()
			{
				return typeof(ConfigurationRow);
			}
		}

		public class ConfigurationRow : DataRow
		{
			internal ConfigurationRow(DataRowBuilder builder) : base(builder)
			{
			}

			public int ConfigurationId
			{
				// The cast fails if the column holds DBNull.
				get { return (int)this["ConfigurationId"]; }
			}

			/// <summary>The experiment row that the configuration belongs to.</summary>
			public DataRow Experiment
			{
				// Null when the row has no matching experiment.
				get { return GetParentRow(ExperimentRelationName); }
			}
		}
	}
}
