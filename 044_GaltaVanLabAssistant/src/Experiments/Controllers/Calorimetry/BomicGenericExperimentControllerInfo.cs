/*
 * Describes a generic calorimetry experiment for the experiment picker: its display strings,
 * icons, controller and client cache types, and an initializer callback. The initializer opens a
 * device wizard limited to calorimeter interfaces. On OK it tries to add the chosen devices to the
 * experiment's client cache, warns if that fails, then starts the experiment and returns the
 * controller. Otherwise it discards the experiment and returns null.
 */
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.Util;

using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Experiments.Controllers;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry {
	public class BomicGenericExperimentControllerInfo : BaseExperimentControllerInfo {
		public BomicGenericExperimentControllerInfo():base() {
            this.name = LabAssistantResources.GetDefaultString("ew_GenericBomic");
            this.description = LabAssistantResources.GetDefaultString("ew_GenericBomicDescr");
            this.category = LabAssistantResources.GetDefaultString("ewc_Generic");            

            this.generatesMultipleResults = false;
            this.controllerClass = typeof(BomicGenericExperimentController);
            this.clientCacheClass = typeof(GaltaVan.LabAssistant.Experiments.Controllers.ExperimentControllerClientCache);
            
			smallImage = ImageLoader.loadBitmapFromResource(typeof(ExperimentForm), "experiment_sm.bmp", true);
            largeImage = ImageLoader.loadBitmapFromResource(typeof(ExperimentForm), "experiment_lg.bmp", true);

            this.initializer = delegate(ExperimentController expController) {
                ExperimentControllerClientCache clientCache = Controllers.ExperimentControllerClientManager.GetClientCache(expController);
                // The wizard is disposed when the using block exits, whichever branch returns.
                using (AddDeviceWizard w = new AddDeviceWizard(clientCache)) {
                    w.WantedLock = DeviceInterfaceLockType.ReadWrite;
                    w.UserSelectLock = true; // have them specify a lock type
                    w.WantedInterfaceTypeId = "calorimeter";
                    DisplayStateTracker.TrackForm(w);

                    w.Start();

                    if (w.ShowDialog(BaseUIProvider.MainForm) == System.Windows.Forms.DialogResult.OK) {
                        DeviceInterface[] selected = w.GetSelectedInterfaces();
                        // A null or empty selection skips adding devices, yet the experiment still
                        // starts below without new devices.
                        if (selected != null && selected.Length > 0) {
                            bool addedDevices;
                            using (LengthyOperation.Begin(BaseUIProvider.MainForm, "Please wait while adding devices...")) {
                                // The using block ends the wait display even if adding throws; the
                                // devices come from the wizard's full results, not only from the
                                // selected interfaces.
                                addedDevices = clientCache.AddAdditionalDevices(w.GetWizardResults());
                            }

                            // A failed add only shows an error and does not stop the experiment
                            // from starting.
                            if (!addedDevices) {
                                System.Windows.Forms.MessageBox.Show("Failed to add devices, maybe it is in use by another experiment",
                                    LabAssistantCore.ApplicationName, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                            }
                        }

                        clientCache.Experiment.StartExperiment();
                        return expController;
                    } else {
                        // Any dialog result other than OK discards the experiment, and the null
                        // return means no controller was set up.
                        clientCache.Experiment.DiscardExperiment();
                        return null;
                    }
                }
            };
		}
	}
}
