using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.CalorimeterServer;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter
{
	/// <summary>Class to receive callback to calorimeter supervisor events</summary>
    public class TAM4CalorimeterSupervisorAdapter : TAM4CalorimeterSupervisorListener
    {

        /// <summary>See <see cref="TAM4CalorimeterSupervisorAdapter.setMeasurementTypeCallback" />
		/// <seealso cref="TAM4CalorimeterSupervisor.setMeasurementType" /></summary>
        public virtual void setMeasurementTypeCallback(double _time, int measurementType)
        {
        }

        /// <summary>See <see cref="TAM4CalorimeterSupervisorAdapter.StartLaplaceCalibrationCallback" />
		/// <seealso cref="TAM4CalorimeterSupervisor.StartLaplaceCalibration" /></summary>
        public virtual void StartLaplaceCalibrationCallback(double _time, int nSamples, double power)
        {
        }

        /// <summary>See <see cref="TAM4CalorimeterSupervisorAdapter.StartAdvancedLaplaceCalibrationCallback" />
		/// <seealso cref="TAM4CalorimeterSupervisor.StartAdvancedLaplaceCalibration" /></summary>
        public virtual void StartAdvancedLaplaceCalibrationCallback(double _time, int nSamples, double power,
		                                                            int size, int heaterDelay, float minTau, float maxTau)
        {
        }

        /// <summary>
        /// Empty default, like the other handlers. Subclasses override only the events they need.
        /// </summary>
        public virtual void StartSecondOrderLaplaceCalibrationCallback(double _time, int nSamples, double power,
                                                                       int size1, float minTau1, float maxTau1,
		                                                               int size2, float minTau2, float maxTau2)
        {
        }


        /// <summary> See <see cref="TAM4CalorimeterSupervisor.onGainCalibrationStarted"/></summary>
        public virtual void onGainCalibrationStarted(double time)
        {
        }


        /// <summary> See <see cref="TAM4CalorimeterSupervisor.onGainCalibrationDone"/></summary>
        public virtual void onGainCalibrationDone(double time)
        {
        }


        /// <summary> See <see cref="TAM4CalorimeterSupervisor.onGainCalibrationAborted"/></summary>
        public virtual void onGainCalibrationAborted(double time)
        {
        }


        /// <summary> See <see cref="TAM4CalorimeterSupervisor.onGainRatioCalibrationStarted"/></summary>
        public virtual void onGainRatioCalibrationStarted(double time)
        {
        }


        /// <summary> See <see cref="TAM4CalorimeterSupervisor.onGainRatioCalibrationDone"/></summary>
        public virtual void onGainRatioCalibrationDone(double time)
        {
        }


        /// <summary> See <see cref="TAM4CalorimeterSupervisor.onGainRatioCalibrationAborted"/></summary>
        public virtual void onGainRatioCalibrationAborted(double time)
        {
        }


        /// <summary> See <see cref="TAM4CalorimeterSupervisor.onRawDynamicCalibrationStarted"/></summary>
        public virtual void onRawDynamicCalibrationStarted(double time)
        {
        }


        /// <summary> See <see cref="TAM4CalorimeterSupervisor.onRawDynamicCalibrationDone"/></summary>
        public virtual void onRawDynamicCalibrationDone(double time)
        {
        }


        /// <summary> See <see cref="TAM4CalorimeterSupervisor.onRawDynamicCalibrationAborted"/></summary>
        public virtual void onRawDynamicCalibrationAborted(double time)
        {
        }


        /// <summary> See <see cref="TAM4CalorimeterSupervisor.onAmplifierResetStarted"/></summary>
        public virtual void onAmplifierResetStarted(double time)
        {
        }


        /// <summary> See <see cref="TAM4CalorimeterSupervisor.onAmplifierResetEnded"/></summary>
        public virtual void onAmplifierResetEnded(double time)
        {
        }


        /// <summary> See <see cref="TAM4CalorimeterSupervisor.onOffsetChanged"/></summary>
        public virtual void onOffsetChanged(double time, double newOffset, double oldOffset)
        {
        }
    }
}
