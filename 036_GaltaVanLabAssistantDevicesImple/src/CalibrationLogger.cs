/*
 * Static helpers that forward a comment, error or exception to a calibration log only when one is
 * supplied, so callers can pass a null log to turn logging off without checking it themselves.
 */
using System;

namespace GaltaVan.LabAssistant.Devices.Implementations
{
    public class CalibrationLogger
    {
        public static void LogComment(CalibrationLog calibrationLog, string comment)
        {
            if (calibrationLog != null) {
                calibrationLog.addComment(comment);
            }
        }

        public static void LogError(CalibrationLog calibrationLog, string error)
        {
            if (calibrationLog != null) {
                calibrationLog.addErrorReport(error);
            }
        }

        /// <summary>
        /// The context text goes to addExceptionReport unchanged; any prefixing is left to the log
        /// implementation.
        /// </summary>
        public static void LogException(CalibrationLog calibrationLog, string contextDescription, Exception e)
        {
            if (calibrationLog != null) {
                calibrationLog.addExceptionReport(contextDescription, e);
            }
        }

        public static void LogException(CalibrationLog calibrationLog, Exception e)
        {
            if (calibrationLog != null) {
                calibrationLog.addExceptionReport(e);
            }
        }
    }
}
