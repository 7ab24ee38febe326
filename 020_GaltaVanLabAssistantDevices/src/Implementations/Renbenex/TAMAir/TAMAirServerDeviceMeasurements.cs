/*
 * Holds the state of the calibration heater outputs. TransmitDigitalOuts combines the isHeating
 * switch and the override bits into the digital output word, and each change to ampoule heating is
 * timestamped. GetApproximateCurrentAmpouleHeaterOutput uses that timestamp, the reference
 * resistor history and the thermostat calibration values to estimate the present ampoule heater
 * output.
 */
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Analysis;
using GaltaVan.LabAssistant.Devices.Protocols.HRDL;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir
{
    public partial class TAMAirServerDevice
    {
        /// <summary>
        /// isHeating switches on all ampoule heaters, and outputOverrides adds individual bits.
        /// tickLastHeaterChange records the last change to ampoule heating.
        /// </summary>
        bool isHeating = false;
        private HRDLDigitalIoChannel outputOverrides;
        private AbsTime tickLastHeaterChange;
        /// <summary>
        /// True while a calibrator owns the device. PollQueues starts nothing while it is set, and
        /// StateMonitor marks every channel as not vacant.
        /// </summary>
        private bool isBusy = false;

        internal bool CalibrationPowerEnabled
        {
            get
            {
                return isHeating;
            }

            // Setting the current value does nothing: no output write, timestamp or report.
            set
            {
                if (isHeating == value)
                {
                    return;
                }
                isHeating = value;
                TransmitDigitalOuts();
                tickLastHeaterChange = AbsTime.Now;
                deviceImpl.ReportCalibrationPowerEnabledChanged(isHeating);
            }
        }

        internal int OutputOverrideBits
        {
            get
            {
                return (int)outputOverrides;
            }

            set
            {
                // The heatsink heater bit cannot be overridden; DigitalIOChannel1 |
                // DigitalIOChannel4, for example, is stored as DigitalIOChannel1.
                value &= ~(int)BitHeatsinkHeater;
                HRDLDigitalIoChannel oldOverrides = outputOverrides;
                outputOverrides = (HRDLDigitalIoChannel)value;
                TransmitDigitalOuts();

                // Only a change in the ampoule heater bits restarts the timestamp. The XOR picks
                // the bits that differ, and the mask keeps the heater bits.
                if ((((int)oldOverrides ^ (int)outputOverrides) & (int)BitAmpouleAHeatersMask) != 0)
                    tickLastHeaterChange = AbsTime.Now;
                deviceImpl.ReportOutputOverrideBitsChanged((int)outputOverrides);
            }
        }


        /// <summary>
        /// Chooses the estimate by heater state. All heaters on, by isHeating or by override, uses
        /// the measured reference resistor voltage. The first-four or last-four override uses fixed
        /// constants. No heater bit gives 0, and any other combination gives Undefined.
        /// </summary>
        internal DoubleEx GetApproximateCurrentAmpouleHeaterOutput()
        {
            var uRef = GetCalibratedVoltage();
            var rRef = GetCalibratedResistance();
            HRDLDigitalIoChannel supposedHeatState = outputOverrides & (BitAmpouleAHeatersMask);

            if (isHeating || supposedHeatState == BitAmpouleAHeatersAll)
            {
                // Communication delay compensation. We have set the heater state, but the oscillator should still be
                // running for a fraction of a second.
                double now = AbsTime.GetDoubleAbsoluteTime();
                double lastHeaterChange = (tickLastHeaterChange.Valid) ? (tickLastHeaterChange.ToDouble() + 20) : AbsTime.GetDoubleAbsoluteTime();
                TableValue history = heaterRefResistorVoltageHistory.History;
                double uHeaterRef;
                // Taken only when the window has not begun yet. It uses the newest reference
                // voltage, or Undefined if the history is empty.
                if (now <= lastHeaterChange)
                {
                    // Very unlikely.
                    using (GaltaVan.DataSets.AcquiredLock al = history.lockNonRecursive(LockType.READ))
                    {
                        IDoubleVector uVector = history.getDoubleColumn("voltage");
                        if (uVector.Count == 0)
                        {
                            return DoubleEx.Undefined;
                        }
                        else
                        {
                            uHeaterRef = uVector[uVector.Count - 1];
                        }
                    }
                }
                else
                {
                    Integrator uHeaterIntegrator = new Integrator(history, "voltage", "time");
                    double uHeaterRefAverageVoltage = uHeaterIntegrator.calculateAverage(lastHeaterChange, now);

                    if (!DoubleUtilities.IsValid(uHeaterRefAverageVoltage))
                    {
                        return DoubleEx.Undefined;
                    }
                    uHeaterRef = uHeaterRefAverageVoltage;
                }

                double iHeaters = uHeaterRef / rRef;
                double uHeaters = uRef / iHeaters;
                double rHeaters = (uHeaters - rRef) / 8.0;
                double pHeatsinkHeater = iHeaters * rHeaters;
                double wAmpouleHeaters = iHeaters * pHeatsinkHeater;
                return wAmpouleHeaters;
            }
            else if (supposedHeatState == BitAmpouleAHeatersFirstFour ||
                supposedHeatState == BitAmpouleAHeatersLastFour)
            {
                const double iHeaters = 100;
                const double rFourHeaters = 4 * iHeaters;
                double uHeaters = uRef / rFourHeaters;
                double pAmpouleHeater = uHeaters * iHeaters;
                double wAmpouleHeaters = uHeaters * pAmpouleHeater;
                return wAmpouleHeaters;
            }
            else if (supposedHeatState == 0)
            {
                return 0.0;
            }
            return DoubleEx.Undefined;
        }

    }
}
