using System;
using GaltaVan.LabAssistant.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3 {
    class TemperatureAndTimeMonitor {
        private const double RESEND_TEMPERATURE_DELTA = 0.01; // Resend if the temperature at any given time deviates more than <this param> from the last data sent
        private const double RESEND_TIME_INTERVAL = 60.0; // Resends measurements after this interval, in case temperature doesn't change
        
        private SettableDouble timeLastResend = new SettableDouble();
        private SettableDouble tempLastResend = new SettableDouble();

        private SettableDouble timeLastTempResend = new SettableDouble();
        private double minIntervalTemperatureResend = 1.0;
        public double MinIntervalTemperatureResend {
            get { return minIntervalTemperatureResend; }
            set { minIntervalTemperatureResend = value; }
        }
        
        public void Set(double time, double temperature) {
            timeLastResend.Set(time);
            tempLastResend.Set(temperature);
        }

        internal bool shouldResend(double time, double temperature) {
            // The first call only starts the resend timer and never triggers a send.
            if (!(timeLastResend.isValid())) {
                timeLastResend.Set(time);
                return false;
            }
            else {
                if (Double.IsNaN(temperature)) {
                    // Output curve going in/out of recording state.
                    if (!(tempLastResend.isValid())) {
                        // First go from o-mode to R-mode
                        return false;
                    }
                    else {
                        // Storing NaN makes the stored temperature invalid, so the next real
                        // temperature is always sent.
                        Set(time, temperature);
                        return true;
                    }
                }
                else {
                    if (!tempLastResend.isValid()) {
                        Set(time, temperature);
                        return true;
                    }
                    else {
                        if (Math.Abs(temperature - tempLastResend.Get()) > RESEND_TEMPERATURE_DELTA) {
                            // Do not resend if a temperature change was sent less than minIntervalTemperatureResend seconds ago
                            if (timeLastTempResend.isValid() && Math.Abs(time-timeLastTempResend.Get()) < minIntervalTemperatureResend) {
                                return false;
                            }

                            Set(time, temperature);
                            timeLastTempResend.Set(time);
                            return true;
                        }
                        else {
                            // If the temperature stays within 0.01 of the last sent value, it is
                            // sent again only after more than 60 seconds.
                            if (time - timeLastResend.Get() > RESEND_TIME_INTERVAL) {
                                Set(time, temperature);
                                return true;
                            }
                            else {
                                return false;
                            }
                        }

                    }

                }

            }
        }
    }
    
    
}
