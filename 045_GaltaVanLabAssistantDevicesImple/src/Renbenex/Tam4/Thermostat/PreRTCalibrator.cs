/*
 * Wraps an OffsetRtCalibrator and forwards training enable, Rt steps and temperature estimates to
 * it; Pt steps are ignored.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat
{
    public class PreRtCalibrator
    {
        private bool isStable = false;
        private bool isInited = false;
        private OffsetRtCalibrator offsetCalibrator = new OffsetRtCalibrator();

        internal PreRtCalibrator()
        {
        }
        internal void setIsStable(bool isStable)
        {
            this.isStable = isStable;
        }
        internal void setTrainingEnabled(bool enabled)
        {
            offsetCalibrator.setTrainingEnabled(enabled);
        }
        /// <summary>
        /// Rt steps are dropped while isInited is false; the flag from setIsStable is stored but
        /// not read in this class.
        /// </summary>
        internal void stepRt(double uRt, double time)
        {
            if (!isInited)
            {
                return;
            }
            offsetCalibrator.stepRt(uRt, time);
        }
        internal void stepPt(double ptT, double time)
        {
        }
        internal double estimateTemperature()
        {
            return offsetCalibrator.estimateTemperature();
        }
    }
}
