using System;
using System.Windows.Forms;
using GaltaVan.UI;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Experiments.Controllers;

namespace GaltaVan.LabAssistant.Experiments {
    static class ExperimentCommandHelper {
        
        /// <summary>
        /// This method lets the user select one or more devices to add to the experiment using the AddDeviceWizard.
        /// If the devices cannot be added, an error message is shown.
        /// </summary>
        /// <param name="owner">The calling form, typically passed through this.</param>
        /// <param name="controllerCache">The ExperimentControllerClientCache for the calling form instance.</param>
        internal static void AddDevice(Form owner, ExperimentControllerClientCache controllerCache) {
            using (AddDeviceWizard aw = new AddDeviceWizard(controllerCache)) {
                DisplayStateTracker.TrackForm(aw);
                // Started once loaded: Mono's ShowDialog disables each form already shown, the form pages in the wizard too.
                aw.Load += delegate { aw.Start(); };
                if (aw.ShowDialog(owner) == DialogResult.OK) {
                    GaltaVan.LabAssistant.Devices.DeviceInterface[] selectedDeviceInterfaces = aw.GetSelectedInterfaces();
                    if (selectedDeviceInterfaces != null && selectedDeviceInterfaces.Length > 0) {
                        Boolean result;
                        // Devices are added from the wizard results, not from the selected
                        // interfaces array, which is used only to check that something was picked.
                        using (LengthyOperation.Begin(owner, "Please wait while adding devices...")) {
                            result = controllerCache.AddAdditionalDevices(aw.GetWizardResults());
                        }
                        if (result == false) {
                            MessageBox.Show("Failed to add devices, maybe it is in use by another experiment", LabAssistantCore.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Stop);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This method lets the user add a comment to the experiment using the AddCommentForm.
        /// If the OK button is pressed the comment is added to the experiment.
        /// </summary>
        /// <param name="owner">The calling form, typically passed through this.</param>
        /// <param name="controllerCache">The ExperimentControllerClientCache for the calling form instance.</param>
        internal static void AddComment(Form owner, ExperimentControllerClientCache controllerCache) {
            using (AddCommentForm acForm = new AddCommentForm()) {
                DialogResult dr = acForm.ShowDialog(owner);

                if (dr == DialogResult.OK) {
                    String comment = acForm.commentEdit.Text;
                    controllerCache.Experiment.AddComment(comment);
                }
            }
        }

        /// <summary>
        /// This method lets the user change the experiment start time using the ExperimentStartForm.
        /// If the OK button is pressed the new experiment start will be set for the experiment.
        /// </summary>
        /// <param name="owner">The calling form, typically passed through this.</param>
        /// <param name="controllerCache">The ExperimentControllerClientCache for the calling form instance.</param>
        internal static void SetExperimentStart(Form owner, ExperimentControllerClientCache controllerCache) {
            using (ExperimentStartForm esf = new ExperimentStartForm(controllerCache)) {
                if (esf.ShowDialog(owner) == DialogResult.OK) {
                    controllerCache.Experiment.SetExperimentStart(esf.getNewExperimentStart());
                }
            }
        }

        /// <summary>
        /// This method ends the current experiment. It handles both the EndExperiment and the Discard Experiment.
        /// 
        /// If the Experiment is still in stand by mode a message box prompts the user to confirm the discard.
        /// 
        /// Otherwise, if the experiment can be ended, the user is asked whether it should be ended or discarded.
        /// </summary>
        /// <param name="owner">The calling form, typically passed through this.</param>
        /// <param name="controllerCache">The ExperimentControllerClientCache for the calling form instance.</param>
        internal static void EndExperiment(Form owner, ExperimentControllerClientCache controllerCache) {
            // An experiment in standby can only be discarded, so the user confirms with a plain
            // yes/no instead of the end query.
            if (controllerCache.ExperimentState == ExperimentState.Initialised ||
                controllerCache.ExperimentState == ExperimentState.Initialised) {
                DialogResult res = MessageBox.Show(owner, string.Format(
                    LabAssistantResources.GetDefaultString("exp_endingStandby"), controllerCache.ExperimentName), LabAssistantCore.ApplicationName, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

                if (res == DialogResult.Yes) {
                    controllerCache.Experiment.DiscardExperiment();
                }
            } else {

                // When the controller refuses, nothing happens and the user gets no message.
                if (controllerCache.Controller.canEndExperiment()) {
                    EndExperimentResponse r = controllerCache.QueryEndExperiment(owner);
                    switch (r) {
                        case EndExperimentResponse.Cancel:
                        // AlreadyEnded needs no action because the experiment is already over.
                        case EndExperimentResponse.AlreadyEnded:
                            break;
                        case EndExperimentResponse.Discard:
                            controllerCache.Experiment.DiscardExperiment();
                            break;
                        case EndExperimentResponse.End:
                            controllerCache.Experiment.EndExperiment(true);

                            // Runs only after EndExperiment, so the results document is built from
                            // the ended experiment.
                            controllerCache.Experiment.CreateResultsDocument(true);
                            break;
                    }
                }
            }
        }

    }
}
