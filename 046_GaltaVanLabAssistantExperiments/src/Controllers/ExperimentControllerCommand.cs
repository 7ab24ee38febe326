using GaltaVan.UI;

namespace GaltaVan.LabAssistant.Experiments.Controllers
{
    /// <summary>
    /// Command for selecting an experiment controller.
    /// The server sends a list of all known experiment controllers to
    /// the client, and the client then creates a UI command for each
    /// of them.
    /// </summary>
    public class ExperimentControllerCommand : UICommand
    {
        private ExperimentControllerInfo experimentController;

        /// <summary>
        /// The command id comes from Category and Name, so two controllers with the same pair map
        /// to one id. Default command data is registered under that id with the Name as its label.
        /// </summary>
        internal ExperimentControllerCommand(ExperimentControllerInfo experimentController)
            : base(getCommandId(experimentController))
        {
            this.experimentController = experimentController;
            UICommandManager.addDefaultCommandData(this,
                new CommandData(getId(), experimentController.Name, null, null, null, null));
        }

        public ExperimentControllerInfo getControllerInfo()
        {
            return experimentController;
        }

        internal static string getCommandId(ExperimentControllerInfo experimentController)
        {
            // With Category "A" and Name "B" this gives "ecc_A_B". getCommand uses the same format
            // to find the command, so both must stay in step.
            return "ecc_" + experimentController.Category + "_" + experimentController.Name;
        }

        public static ExperimentControllerCommand getCommand(ExperimentControllerInfo controller)
        {
            // The cast throws if another command was registered under this id, and the result is
            // null when none was.
            ExperimentControllerCommand result =
                (ExperimentControllerCommand)UICommandManager.getCommand(getCommandId(controller));
            return result;
        }
    }
}
