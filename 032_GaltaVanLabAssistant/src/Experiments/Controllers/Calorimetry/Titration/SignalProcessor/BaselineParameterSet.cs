/*
 * Holds three baseline parameters (origin time, origin power and power slope) and converts them to
 * and from a DataSet under the keys timeOrigin, P0 and dPdt. Matches, SetDataSet and FromDataSet
 * must all use identical keys, or round-tripping through a DataSet breaks.
 */
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.DataSets;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Titration.SignalProcessor {
    /// <summary>
    /// Contains the baseline parameters.
    /// </summary>
    public class BaselineParameterSet {
        #region Fields

        public readonly double TimeOrigin;
        public readonly double P0;
        public readonly double DPDt;

        #endregion

        #region Constructors
        public BaselineParameterSet(double timeOrigin, double p0, double dPdt) {
            TimeOrigin = timeOrigin;
            P0 = p0;
            DPDt = dPdt;
        }
        #endregion

        #region Methods

        /// <summary>
        /// Returns false at the first key whose stored float differs from the matching field, and
        /// true only when all three agree.
        /// </summary>
        public bool Matches(DataSet baselineData) {
            if (baselineData.IsFloatDiff("timeOrigin", TimeOrigin)) return false;
            if (baselineData.IsFloatDiff("P0", P0)) return false;
            if (baselineData.IsFloatDiff("dPdt", DPDt)) return false;

            return true;
        }

        /// <summary>
        /// Writes each value only where it differs, so a DataSet that already matches is left
        /// untouched.
        /// </summary>
        public void SetDataSet(DataSet baselineData) {
            baselineData.SetFloatIfDiff("timeOrigin", TimeOrigin);
            baselineData.SetFloatIfDiff("P0", P0);
            baselineData.SetFloatIfDiff("dPdt", DPDt);
        }

        public DataSet ToDataSet() {
            DataSet baselineData = new DataSet();
            SetDataSet(baselineData);
            return baselineData;
        }

        public static BaselineParameterSet FromDataSet(DataSet baselineData) {
            double timeOrigin = baselineData.getRawFloat("timeOrigin");
            double p0 = baselineData.getRawFloat("P0");
            double dPdt = baselineData.getRawFloat("dPdt");
            return new BaselineParameterSet(timeOrigin, p0, dPdt);
        }

        #endregion
    }
}
