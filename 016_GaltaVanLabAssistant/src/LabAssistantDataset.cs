using System;
using System.Data;
using GaltaVan.DataSets;
using GaltaVan.Remoting;

namespace GaltaVan.LabAssistant
{
    namespace Server
    {
        internal partial class LabAssistantDataset
        {
        }
    }

    // Special class for handling Experiment Definition changes
    public class ConfigurationAddedEventArgs : DataRowChangeEventArgs
    {
        /// <summary>
        /// Reported as a Change of the parent Experiment row, with the configuration row kept in
        /// the args.
        /// </summary>
        internal ConfigurationAddedEventArgs(LabAssistantDataset.ConfigurationRow configRow)
            : base(configRow.Experiment, DataRowAction.Change)
        {
            this.configurationRow = configRow;
        }

        public LabAssistantDataset.ConfigurationRow ConfigurationRow
        {
            get { return this.configurationRow; }
        }

        LabAssistantDataset.ConfigurationRow configurationRow;
    }

    public class CommandReceivedEventArgs : EventArgs
    {
        string command;

        public string Command
        {
            get { return command; }
        }

        public CommandReceivedEventArgs(string command)
            : base()
        {
            this.command = command;
        }
    }

    public class CommandSentEventArgs : EventArgs
    {
        string command;

        public string Command
        {
            get { return command; }
        }

        public CommandSentEventArgs(string command)
            : base()
        {
            this.command = command;
        }
    }

    /// <summary>
    /// Every method here removes any existing copy of the row by ConfigurationId, then imports the
    /// new copy, so each id appears at most once among the changes.
    /// </summary>
    class LabAssistantDatasetChanges:DataSetChanges
    {
        /// <summary>
        /// Specialized constructor that creates an object initialized
        /// with a reference to the original dataset
        /// </summary>
        /// <param name="experimentDataset">The dataset to work against.</param>
        internal LabAssistantDatasetChanges(LabAssistantDataset experimentDataset)
            : base(experimentDataset)
        {
        }

        internal LabAssistantDataset.ConfigurationDataTable ConfigurationChanges = new LabAssistantDataset.ConfigurationDataTable();

        /// <summary>
        /// Add a row with changes to the ConfigurationChanges member,
        /// making the supplied row an added row
        /// </summary>
        /// <param name="insertedConfigurationRow">The row to be given added status.</param>
        public void AddConfigurationRowChange(LabAssistantDataset.ConfigurationRow insertedConfigurationRow)
        {
            LabAssistantDataset.ConfigurationDataTable outerTable = (LabAssistantDataset.ConfigurationDataTable)(insertedConfigurationRow.Table);
            // CheckChanges receives the table the row belongs to.
            CheckChanges(outerTable);
            // A recorded row with the same id is replaced rather than duplicated. Rows.Remove
            // commits the removal, so it is not kept as a pending delete, and the other recorded
            // rows keep their states.
            LabAssistantDataset.ConfigurationRow origRow = ConfigurationChanges.FindByConfigurationId(insertedConfigurationRow.ConfigurationId);
            if (origRow != null)
            {
                ConfigurationChanges.RemoveConfigurationRow(origRow);
            }
            ConfigurationChanges.ImportRow(insertedConfigurationRow);
        }

        /// <summary>
        /// Mark a row as changed within the ConfigurationChanges member
        /// </summary>
        /// <param name="changedConfigurationRow">The row to be given Modified status.</param>
        public void UpdateConfigurationRowChange(LabAssistantDataset.ConfigurationRow changedConfigurationRow)
        {
            LabAssistantDataset.ConfigurationDataTable outerTable = (LabAssistantDataset.ConfigurationDataTable)changedConfigurationRow.Table;
            CheckChanges(outerTable);
            LabAssistantDataset.ConfigurationRow origRow = ConfigurationChanges.FindByConfigurationId(changedConfigurationRow.ConfigurationId);
            if (origRow != null)
            {
                ConfigurationChanges.RemoveConfigurationRow(origRow);
            }
            ConfigurationChanges.ImportRow(changedConfigurationRow);
            // Accept and then SetModified, so the recorded copy reads as Modified rather than Added.
            LabAssistantDataset.ConfigurationRow changedRow = ConfigurationChanges.FindByConfigurationId(changedConfigurationRow.ConfigurationId);
            changedRow.AcceptChanges();
            changedRow.SetModified();
        }

        /// <summary>
        /// Mark a row within the ConfigurationChanges member as deleted
        /// </summary>
        /// <param name="deletedConfigurationRow">The row to be marked for deletion.</param>
        public void DeleteConfigurationRowChange(LabAssistantDataset.ConfigurationRow deletedConfigurationRow)
        {
            LabAssistantDataset.ConfigurationDataTable outerTable = (LabAssistantDataset.ConfigurationDataTable)deletedConfigurationRow.Table;
            CheckChanges(outerTable);
            LabAssistantDataset.ConfigurationRow origRow = ConfigurationChanges.FindByConfigurationId(deletedConfigurationRow.ConfigurationId);
            if (origRow != null)
            {
                ConfigurationChanges.RemoveConfigurationRow(origRow);
            }
            ConfigurationChanges.ImportRow(deletedConfigurationRow);
            // Delete marks the imported copy; the argument row stays as it is.
            ConfigurationChanges.FindByConfigurationId(deletedConfigurationRow.ConfigurationId).Delete();
        }
    }

    partial class LabAssistantDataset
    {
    }
}
