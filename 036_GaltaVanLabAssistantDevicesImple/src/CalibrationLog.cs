/*
 * Declares the calibration logging contract: one-shot comments, warnings, errors and exception
 * reports, begin/end pairs for multi-line entries, and nested sub-logs that tag their messages
 * with extra context.
 */
using System;

namespace GaltaVan.LabAssistant.Devices.Implementations
{
    public interface CalibrationLog {
        CalibrationLogEntry beginComment();
        void endComment(CalibrationLogEntry entry);
        void addComment(String str);
        void AddWarningReport(String message);

        CalibrationLogEntry beginErrorReport();
        void endErrorReport(CalibrationLogEntry entry);
        void addErrorReport(String str);

        void addExceptionReport(String contextDescription, Exception e);
        void addExceptionReport(Exception e);

        CalibrationLog createSubLog(String contextDescription);
    }
}
