/*
 * Ties a calibration-lump listener to a CalorimeterSupervisorServer: Start registers the nested
 * Listener with the server, and RestoreState removes that same instance from it.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter
{
    internal class ConvolutionCalibrator {
        private CalorimeterSupervisorServer Server;

        private Listener listener;

        internal ConvolutionCalibrator(CalorimeterSupervisorServer server) {
            this.Server = server;
            // One listener per calibrator, so adding and removing refer to the same object.
            this.listener = new Listener(this);
        }

        private void RestoreState() {
            this.Server.removeCalibrationLumpListener(this.listener);
        }

        internal void Start() {
            this.Server.addCalibrationLumpListener(this.listener);
        }

        internal void Stop() {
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
