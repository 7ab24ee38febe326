using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Security;
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat
{
    /// <summary>
    /// A adapter implementation for the TAM4 Thermostat.
    /// </summary>
    public class TAM4BathRegulatorAdapter : TAM4BathRegulatorListener
    {
        #region Constructors and Destructors

        /// <summary>
        /// Creates a new instance of the <see cref="TAM4BathRegulatorAdapter"/> class.
        /// </summary>
        public TAM4BathRegulatorAdapter()
        {
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// The set post detector rt gain callback.
        /// </summary>
        /// <param name="_time">
        /// The _time.
        /// </param>
        /// <param name="hi">
        /// The hi.
        /// </param>
        /// <param name="gain">
        /// The gain.
        /// </param>
        /// <param name="adOffset">
        /// The ad offset.
        /// </param>
        public virtual void setPostDetectorRtGainCallback(double _time, bool hi, double gain, double adOffset)
        {
        }

        /// <summary>
        /// The set peltier cooler callback.
        /// </summary>
        /// <param name="_time">
        /// The _time.
        /// </param>
        /// <param name="da">
        /// The da.
        /// </param>
        /// <param name="relayState">
        /// The relay state.
        /// </param>
        public virtual void setPeltierCoolerCallback(double _time, float da, bool relayState)
        {
        }

        /// <summary>
        /// The set pt auto calibration callback.
        /// </summary>
        /// <param name="_time">
        /// The _time.
        /// </param>
        /// <param name="nPTReports">
        /// The n PT reports.
        /// </param>
        /// <param name="nPTSamples">
        /// The n PT samples.
        /// </param>
        /// <param name="nRefSamples">
        /// The n ref samples.
        /// </param>
        /// <param name="switchDelay">
        /// The switch delay.
        /// </param>
        /// <param name="ratio">
        /// The ratio.
        /// </param>
        /// <param name="polynom">
        /// The polynom.
        /// </param>
        public virtual void setPtAutoCalibrationCallback(
            double _time, int nPTReports, int nPTSamples, int nRefSamples, int switchDelay, double ratio, bool polynom)
        {
        }

        /// <summary>
        /// Called when PT multiplexing is enabled or disabled.
        /// </summary>
        /// <param name="_time">The time of the command.</param>
        /// <param name="enable">True for enabling, false for disabling.</param>
        public virtual void setPtMultiplexEnableCallback(double _time, bool enable)
        {
        }

        /// <summary>
        /// The call back for ad failure.
        /// </summary>
        /// <param name="time">
        /// The time.
        /// </param>
        /// <param name="board">
        /// The board.
        /// </param>
        /// <param name="reset">
        /// The reset.
        /// </param>
        /// <param name="timeout">
        /// The timeout.
        /// </param>
        public virtual void adFailure(double time, int board, bool reset, bool timeout)
        {
        }

        /// <summary>
        /// The main loop rate.
        /// </summary>
        /// <param name="rate">
        /// The rate.
        /// </param>
        public virtual void mainLoopRate(double rate)
        {
        }

        /// <summary>
        /// Black box data.
        /// </summary>
        /// <param name="time">
        /// The time.
        /// </param>
        /// <param name="fine">
        /// The fine.
        /// </param>
        /// <param name="pre">
        /// The pre.
        /// </param>
        /// <param name="bathReady">
        /// The bath ready.
        /// </param>
        /// <param name="preNotReady">
        /// The pre not ready.
        /// </param>
        public virtual void blackBoxData(double time, int fine, int pre, bool bathReady, bool preNotReady)
        {
        }

        /// <summary>
        /// fuse data
        /// </summary>
        /// <param name="time">
        /// The time.
        /// </param>
        /// <param name="fuse1">
        /// The fuse 1.
        /// </param>
        /// <param name="fuse2">
        /// The fuse 2.
        /// </param>
        /// <param name="fuse3">
        /// The fuse 3.
        /// </param>
        /// <param name="fuse4">
        /// The fuse 4.
        /// </param>
        /// <param name="fuse5">
        /// The fuse 5.
        /// </param>
        /// <param name="fuse6">
        /// The fuse 6.
        /// </param>
        public virtual void fuseData(double time, int fuse1, int fuse2, int fuse3, int fuse4, int fuse5, int fuse6)
        {
        }

        /// <summary>
        /// aux value data
        /// </summary>
        /// <param name="time">
        /// The time.
        /// </param>
        /// <param name="aux1">
        /// The aux 1.
        /// </param>
        /// <param name="aux2">
        /// The aux 2.
        /// </param>
        /// <param name="aux3">
        /// The aux 3.
        /// </param>
        /// <param name="aux4">
        /// The aux 4.
        /// </param>
        /// <param name="cpuTemp">
        /// The cpu temp.
        /// </param>
        public virtual void auxData(double time, int aux1, int aux2, int aux3, int aux4, int cpuTemp)
        {
        }

        /// <summary>
        /// Notifies about the AD0, 2, 3, 4
        /// </summary>
        /// <param name="time">
        /// The time.
        /// </param>
        /// <param name="ad0">
        /// The ad 0.
        /// </param>
        /// <param name="ad2">
        /// The ad 2.
        /// </param>
        /// <param name="ad3">
        /// The ad 3.
        /// </param>
        /// <param name="ad4">
        /// The ad 4.
        /// </param>
        public virtual void analogInData(double time, int ad0, int ad2, int ad3, int ad4)
        {
        }

        /// <summary>
        /// Notifies about the fan rate data which are the PWM rates for each one of the eight
        /// fans
        /// </summary>
        public virtual void fanRateData(
            double time, 
            int fanRate0, 
            int fanRate1, 
            int fanRate2, 
            int fanRate3, 
            int fanRate4, 
            int fanRate5, 
            int fanRate6, 
            int fanRate7)
        {
        }

        /// <summary>
        /// Notifies about the fan state data
        /// </summary>
        public virtual void fanStateData(double time, int fanStateBits)
        {
        }

        /// <summary>
        /// Notifies about the top rt AD measurement.
        /// </summary>
        public virtual void tankTopAD(double time, int rtAD)
        {
        }

        /// <summary>
        /// Notifies about the box heater DA data.
        /// </summary>
        public virtual void boxHeaterDA(double time, int ntcAd, float output)
        {
        }

        /// <summary>
        /// Notifies about post detector Rt data.
        /// </summary>
        public virtual void postDetectorRt(double time, double ad, double u)
        {
        }

        /// <summary>
        /// THe call back for nfying about the PT AD measurement.
        /// </summary>
        /// <param name="time">
        /// The time.
        /// </param>
        /// <param name="ad">
        /// The ad.
        /// </param>
        /// <param name="rawAD">
        /// The raw AD.
        /// </param>
        public virtual void ptAd(double time, double ad, double rawAD)
        {
        }

        /// <summary>
        /// Notifies about the status of other Pt readings
        /// </summary>
        public virtual void secondaryPtAd(double time, double ad1, double ad2, double ad3, double ad4)
        {
        }

        /// <summary>
        /// The pt reference.
        /// </summary>
        /// <param name="time">
        /// The time.
        /// </param>
        /// <param name="ref1AD">
        /// The ref 1 AD.
        /// </param>
        /// <param name="ref2AD">
        /// The ref 2 AD.
        /// </param>
        public virtual void ptReference(double time, double ref1AD, double ref2AD)
        {
        }

        /// <summary>
        /// Fine heater da notification.
        /// </summary>
        public virtual void fineHeaterDA(double time, double da)
        {
        }

        /// <summary>
        /// On heater pulse notification.
        /// </summary>
        public virtual void onHeaterPulse(double timeStart, float daOutput, float actualDuration)
        {
        }

        /// <summary>
        /// Notifies about the com errors report.
        /// </summary>
        public virtual void ComErrorReport(
            int nStrayBytes, 
            int nInterruptedPackets, 
            int nDiscardedPackets, 
            int nBad485Checksums, 
            int nBadTransporterChecksums, 
            int nMissedPackets)
        {
        }

        /// <summary>
        /// Notifies about the post Detector dynamic data.
        /// </summary>
        public virtual void postDetectorDynCalData(
            double time, 
            int heater0, 
            int post0, 
            int heater1, 
            int post1, 
            int heater2, 
            int post2, 
            int heater3, 
            int post3, 
            int heater4, 
            int post4, 
            int heater5, 
            int post5, 
            int heater6, 
            int post6, 
            int heater7, 
            int post7)
        {
        }

        /// <summary>
        /// A callback for notifying about the regulation DA -offset setting.
        /// </summary>
        public virtual void onRegulationDAOffsetSet(double time, float daOffset)
        {
        }
        #endregion
    }
}
