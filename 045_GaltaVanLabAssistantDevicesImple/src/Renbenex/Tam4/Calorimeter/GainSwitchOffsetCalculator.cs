/*
 * Uses a least-squares fit to estimate how far the lo-gain AD channel is offset from the hi-gain
 * channel. Each Input call adds one sample row to the fitter. Lo-gain readings are first scaled
 * into hi-gain units using the lo-gain "gain" coefficient from the device calibration data. The
 * fit has a common constant, a lo-gain-only offset and, optionally, a linear time drift. After all
 * samples are in, SolveAndSetLoGainADAdditionalOffset solves the fit, converts the lo-gain offset
 * back into lo-gain AD units and writes it to the same calibration data set.
 */
using GaltaVan.Util;
using GaltaVan.Util.StdMath;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices.Implementations;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Util.PInvoke.Com;
using GaltaVan.LabAssistant.Util.PInvoke.WinAPI;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter
{
    class GainSwitchOffsetCalculator
    {
        private CalorimeterSupervisorServer server;
        private bool useSlopedFit;
        private CalibrationLog calibrationLog;
        private LeastSquareFitter fitter;
        private double[] tmpLine;

        private double timeOrigin;
        private bool hasTimeOrigin;

        /// <summary>
        /// Read once in the constructor from calibration data; later changes to that data set are
        /// not seen by this instance.
        /// </summary>
        private double loGainGain;
        /// <summary>
        /// Factor that scales lo-gain AD values into hi-gain units. For example, a stored gain of
        /// 100 gives a factor of 100.
        /// </summary>
        private double hiGainOverLoGain;

        internal GainSwitchOffsetCalculator(CalorimeterSupervisorServer server, bool useSlopedFit, CalibrationLog calibrationLog)
        {
            this.server = server;
            this.useSlopedFit = useSlopedFit;
            this.calibrationLog = calibrationLog;
            DataSet calData = server.device.CalData;
            DataSet dcc = calData.getDataSet("persistentData.publicData.adCoefficients.loGainData");
            loGainGain = dcc.getRawFloat("gain");
            hiGainOverLoGain = 10000.0 / loGainGain;

            // Column 0 is the constant shared by both gains and column 1 is 1 only for lo-gain
            // samples. The sloped fit adds column 2, the time since the first sample, to absorb
            // linear drift.
            if (useSlopedFit)
            {
                fitter = new LeastSquareFitter(3);
                tmpLine = new double[3];
            }
            else
            {
                fitter = new LeastSquareFitter(2);
                tmpLine = new double[2];
            }
        }
        internal void Input(double time, double ad, bool hiGain)
        {
            // The first sample fixes the time origin, and the origin is never reset for later
            // samples.
            if (!hasTimeOrigin)
            {
                timeOrigin = time;
                hasTimeOrigin = true;
            }
            double timeSinceOrigin = time - timeOrigin;
            // Each raw AD reading is shifted down by half a count before it is fitted.
            double bitValue = ad - 0.5;
            if (useSlopedFit)
            {
                // A hi-gain row leaves the lo-gain indicator at 0, so its value is explained only
                // by the common terms.
                if (hiGain)
                {
                    tmpLine[0] = 1.0;
                    tmpLine[1] = 0.0;
                    tmpLine[2] = timeSinceOrigin;
                    fitter.addLine(tmpLine, bitValue);
                }
                else
                {
                    tmpLine[0] = 1.0;
                    tmpLine[1] = 1.0;
                    tmpLine[2] = timeSinceOrigin;
                    // With a factor of 100, a lo-gain reading of 5.5 becomes 5.0 and enters the
                    // fit as 500.
                    fitter.addLine(tmpLine, bitValue * hiGainOverLoGain);
                }
            }
            else
            {
                if (hiGain)
                {
                    tmpLine[0] = 1.0;
                    tmpLine[1] = 0.0;
                    fitter.addLine(tmpLine, bitValue);
                }
                else
                {
                    tmpLine[0] = 1.0;
                    tmpLine[1] = 1.0;
                    fitter.addLine(tmpLine, bitValue * hiGainOverLoGain);
                }
            }
        }

        internal DoubleEx SolveLoGainADAdditionalOffset()
        {
            double[] solution = fitter.solve();
            // The fitter returns null when it cannot solve, and this is reported as Undefined.
            if (solution == null)
            {
                return DoubleEx.Undefined;
            }
            // Coefficient 1 is the extra level seen only in lo-gain rows, measured in hi-gain
            // units.
            double hiGainOffset = solution[1];
            // Converts the offset back to lo-gain AD units. For example, 50 divided by a factor of
            // 100 gives 0.5.
            double loGainADAdditionalOffset = hiGainOffset / hiGainOverLoGain;

            return loGainADAdditionalOffset;
        }

        internal void SolveAndSetLoGainADAdditionalOffset()
        {
            DoubleEx loGainADAdditionalOffset = SolveLoGainADAdditionalOffset();
            // On failure only an error is logged, and the stored adAdditionalOffset keeps its
            // previous value.
            if (loGainADAdditionalOffset.Valid)
            {
                CalibrationLogger.LogComment(calibrationLog, "Gain switch offset calibration succeeded");
                CalibrationLogger.LogComment(calibrationLog, "adAdditionalOffset=" + loGainADAdditionalOffset.Value);
                
                DataSet calData = server.device.CalData;
                DataSet dcc = calData.getDataSet("persistentData.publicData.adCoefficients.loGainData");
                dcc.setFloat("adAdditionalOffset", loGainADAdditionalOffset.Value);
            }
            else
            {
                CalibrationLogger.LogError(calibrationLog, "Gain switch offset calibration failed");
            }
        }
    }
}
