/*
 * Registers a calibration lump listener with a supervisor server. The constructor creates one
 * listener, Start adds it and RestoreState removes that same instance. Stop leaves the
 * registration in place.
 */
using GaltaVan.LabAssistant.Devices.Calorimetry;
using GaltaVan.LabAssistant.Core.CalibrationMethods.Convolution;
using GaltaVan.LabAssistant.Core.CalibrationMethods;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Core.Models;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter {
    /// <summary>
    /// Calibrates before measurements.
    /// </summary>
    internal class ConvolutionCalibrator {
        private CalorimeterSupervisorServer Server;

        /// <summary>
        /// Created once, in the constructor, so that the add call in Start and the remove call in
        /// RestoreState refer to the same object.
        /// </summary>
        private Listener listener;

        internal ConvolutionCalibrator(CalorimeterSupervisorServer server) {
            this.Server = server;
            this.listener = new Listener(this);
        }

        private void RestoreState() {
            this.Server.removeCalibrationLumpListener(listener);
        }

        internal void Start() {
            this.Server.addCalibrationLumpListener(listener);
        }

        internal void Stop() {
            // Don't do anything
        }

        private class Listener : CalibrationLumpListener {
            private readonly ConvolutionCalibrator Owner;

            internal Listener(ConvolutionCalibrator owner) {
                this.Owner = owner;
            }

            public void input(double time, double output, double measured) {
            }
        }
    }
  
}
