/*
 * Holds a calorimeter's drift, deviation and error as read-only values. The two-argument
 * constructor derives the error instead of taking it as an argument.
 */
using System;
using GaltaVan.LabAssistant.Devices;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters {
    /// <summary>
    /// A class storing performance specifications
    /// of a calorimeter.
    /// </summary>
    [Serializable]
    public class CalorimeterSpecs {
        private double drift;
        private double dev;
        private double err;

        public CalorimeterSpecs(double drift,double dev,double err) {
            this.drift = drift;
            this.dev = dev;
            this.err = err;
        }

        public CalorimeterSpecs(double drift,double dev) : this(drift, dev, CalculateError(drift,dev)) {
            
        }

        /// <summary>
        /// Combines half the drift and the deviation in quadrature. For example, drift 4 and
        /// deviation 1.5 give sqrt(2·2 + 1.5·1.5) = sqrt(6.25) = 2.5.
        /// </summary>
        private static double CalculateError(double drift, double dev) {
            double driftError = drift / 2;
            return Math.Sqrt(driftError * driftError + dev * dev);

        }

        public double Drift {
            get { return drift; }
        }

        public double Deviation {
            get { return dev; }
        }

        public double Error {
            get { return err; }
        }
    }
}
