/*
 * Keeps a private copy of per-injection reaction heat flows and synchronises it with a
 * FloatVectorValue. Arrays are cloned on the way in and out, so callers cannot alter the stored
 * values. The vector side is compared and updated while holding the vector's own lock.
 */
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Titration.SignalProcessor {
    /// <summary>
    /// Encapsulates the reaction heatflows of all injections in a calorimetric titration experiment.
    /// </summary>
    public class TitrationHeatflowSet {
        private readonly double[] m_reactionHeatflows;

        internal TitrationHeatflowSet(double[] reactionHeatflows) {
            this.m_reactionHeatflows = (double[])reactionHeatflows.Clone();
        }

        public int InjectionCount {
            get { return m_reactionHeatflows.Length; }
        }

        public double GetReactionHeatflow(int index) {
            return m_reactionHeatflows[index];
        }

        public double[] ToArray() {
            return (double[])m_reactionHeatflows.Clone();
        }

        /// <summary>
        /// Checks the count first, then compares each element by exact equality. An empty set
        /// therefore matches only an empty vector.
        /// </summary>
        public bool Matches(FloatVectorValue heatflowVec) {
            using (heatflowVec.lockNonRecursive(1)) {
                if (heatflowVec.Count != m_reactionHeatflows.Length) return false;

                for (int i = 0; i < m_reactionHeatflows.Length; i++)
                    if (heatflowVec[i] != m_reactionHeatflows[i])
                        return false;
            }

            return true;
        }

        public void SetFloatVectorValue(FloatVectorValue heatflowVec) {
            if (Matches(heatflowVec)) return;

            // Trimming, overwriting and appending happen in one locked block. The vector is first
            // cut to the new length, then differing entries are overwritten, then missing entries
            // are appended. For example, vector [1,2,3,4] with set [1,5] becomes [1,5], and vector
            // [1] with set [1,5,6] becomes [1,5,6].
            using (heatflowVec.lockNonRecursive(3)) {
                //Remove excess heatflow
                while (heatflowVec.Count > m_reactionHeatflows.Length)
                    heatflowVec.RemoveAt(heatflowVec.Count - 1);

                //Update the heatflows that are already present.
                for (int i = 0; i < heatflowVec.Count; i++) {
                    double dqdn = m_reactionHeatflows[i];
                    if (heatflowVec[i] != dqdn)
                        heatflowVec[i] = dqdn;
                }

                for (int i = heatflowVec.Count; i < m_reactionHeatflows.Length; i++)
                    heatflowVec.Add(m_reactionHeatflows[i]);
            }
        }

        public FloatVectorValue ToFloatVectorValue() {
            FloatVectorValue vector = new FloatVectorValue(new double[] { });
            SetFloatVectorValue(vector);
            return vector;
        }

        public static TitrationHeatflowSet FromFloatVectorValue(FloatVectorValue heatflowVec) {
            double[] heatflowArray = heatflowVec.toDoubleArray();
            return new TitrationHeatflowSet(heatflowArray);
        }
    }
}
