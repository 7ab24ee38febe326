/*
 * Turns calibration log calls into text lines handed to the subclass's writeLine. Single comments
 * and reports are written at once behind a timestamp, while multi-line entries buffer their lines
 * in a LogEntry and write them together when closed. Warning lines start with "$" and error lines
 * with "!"; comment lines have no marker. Sub logs write through the same owner, adding a context
 * header ending in ";" that grows with each nested sub log.
 */
using GaltaVan.LabAssistant.Util.Device;
using System;
using System.Collections.Generic;
using GaltaVan.Util;
using System.Globalization;

namespace GaltaVan.LabAssistant.Devices.Implementations
{
    public abstract class TextCalibrationLog : CalibrationLog
    {
        /// <summary>
        /// Buffers lines given to printLine; nothing reaches the owner until close.
        /// </summary>
        private class LogEntry : CalibrationLogEntry
        {
            private TextCalibrationLog owner;

            private string entryHeader;
            private string lineHeader;
            private string lineFooter;
            private List<string> addedLines = new List<string>();
            internal LogEntry(TextCalibrationLog owner, string entryHeader, string lineHeader, string lineFooter)
            {
                this.owner = owner;
                this.entryHeader = entryHeader;
                this.lineHeader = lineHeader;
                this.lineFooter = lineFooter;
            }

            public override void printLine(string line)
            {
                addedLines.Add(line);
            }

            public override void close()
            {
                // Locking the owner keeps the lines of two entries closed at the same time from
                // interleaving. The header line carries the timestamp, then each buffered line
                // follows, indented two spaces. An error entry with lines "a" and "b" writes
                // "![time]", "  !a" and "  !b".
                lock (owner)
                {
                    if(entryHeader != null)
                        owner.writeLine(lineHeader + "[" + owner.getTimeStr() + "] " + entryHeader + lineFooter);
                    else
                        owner.writeLine(lineHeader + "[" + owner.getTimeStr() + "]" + lineFooter);
                    for (int i = 0; i < addedLines.Count; i++)
                    {
                        owner.writeLine("  " + lineHeader + addedLines[i] + lineFooter);
                    }

                    // Clearing the buffer means a second close writes only a new header line.
                    addedLines.Clear();
                }
            }
        }

        /// <summary>
        /// Forwards every call to the owner, with its own header inserted after any warning or
        /// error marker. Nesting concatenates contexts: sub logs "pump" then "valve" give the
        /// header "pump;valve;", so an error line reads "!pump;valve;[time] msg".
        /// </summary>
        private class SubLog : CalibrationLog
        {
            private TextCalibrationLog owner;
            private string lineHeader;
            internal SubLog(TextCalibrationLog owner, string lineHeader)
            {
                this.owner = owner;
                this.lineHeader = lineHeader;
            }

            public CalibrationLogEntry beginComment()
            {
                // A null header becomes empty before it is placed in front of each line.
                return new LogEntry(owner, null, lineHeader == null ? "" : lineHeader, "");
            }

            public void endComment(CalibrationLogEntry entry)
            {
                entry.close();
            }

            public void addComment(string str)
            {
                owner.writeLine(lineHeader + "[" + owner.getTimeStr() + "] " + str);
            }

            public void AddWarningReport(string str)
            {
                owner.writeLine(LINEHEADER_WARNING + lineHeader + "[" + owner.getTimeStr() + "] " + str);
            }

            public CalibrationLogEntry beginErrorReport()
            {
                return new LogEntry(owner, null, LINEHEADER_ERROR + lineHeader, "");
            }

            public void endErrorReport(CalibrationLogEntry entry)
            {
                entry.close();
            }

            public void addErrorReport(string str)
            {
                owner.writeLine(LINEHEADER_ERROR + lineHeader + "[" + owner.getTimeStr() + "] " + str);
            }

            public void addExceptionReport(string contextDescription, Exception e)
            {
                // Exception reports use the owner's error entry with this header, so every report
                // line carries both the marker and the context.
                owner.doAddExceptionReport(lineHeader, contextDescription, e);
            }
            public void addExceptionReport(Exception e)
            {
                owner.doAddExceptionReport(lineHeader, e);
            }
            public CalibrationLog createSubLog(string contextDescription)
            {
                return new SubLog(owner, lineHeader + contextDescription + ";");
            }
        }

        /// <summary>
        /// Comment lines and every footer are empty, so only warning and error lines get a marker.
        /// </summary>
        private const String LINEHEADER_COMMENT = @"";
        private const String LINEFOOTER_COMMENT = @"";

        private const String LINEHEADER_WARNING = "$";
        private const String LINEFOOTER_WARNING = @"";

        private const String LINEHEADER_ERROR = @"!";
        private const String LINEFOOTER_ERROR = @"";

        protected abstract void writeLine(String str);

        protected TextCalibrationLog()
        {

        }

        /// <summary>
        /// The invariant culture keeps the timestamp format the same whatever the current culture
        /// is.
        /// </summary>
        private string getTimeStr()
        {
            return DateTime.Now.ToString(CultureInfo.InvariantCulture);
        }



        public CalibrationLogEntry beginComment()
        {
            return new LogEntry(this, null, LINEHEADER_COMMENT, LINEFOOTER_COMMENT);
        }

        public void endComment(CalibrationLogEntry entry)
        {
            entry.close();
        }

        public void addComment(string str)
        {
            writeLine("[" + getTimeStr()  + "] " + str);
        }

        public void AddWarningReport(string str)
        {
            writeLine(LINEHEADER_WARNING + "[" + getTimeStr() + "] " + str);
        }

        /// <summary>
        /// Error entries put the marker before the given header on every line they write.
        /// </summary>
        protected CalibrationLogEntry beginErrorReport(String lineHeader)
        {
            return new LogEntry(this, null, LINEHEADER_ERROR + lineHeader, LINEFOOTER_ERROR);
        }

        public CalibrationLogEntry beginErrorReport()
        {
            return beginErrorReport("");
        }

        public void endErrorReport(CalibrationLogEntry entry)
        {
            entry.close();
        }

        public void addErrorReport(string str)
        {
            writeLine(LINEHEADER_ERROR + "[" + getTimeStr() + "] " + str);
        }

        protected void doAddExceptionReport(String lineHeader, String contextDescription, Exception e)
        {
            // Disposing the entry at the end of the using block calls close, which writes all
            // report lines together under the owner's lock.
            using (CalibrationLogEntry logEntry = beginErrorReport(lineHeader))
            {
                logEntry.printLine("Caught exception");
                logEntry.printLine("Context: " + contextDescription);
                logEntry.printLine("Exception: " + e.ToString());
                logEntry.printLine("Stacktrace: " + e.StackTrace.ToString());
            }
        }

        protected void doAddExceptionReport(String lineHeader, Exception e)
        {
            using (CalibrationLogEntry logEntry = beginErrorReport(lineHeader))
            {
                logEntry.printLine("Caught exception: " + e.ToString());
                logEntry.printLine("Stacktrace: " + e.StackTrace.ToString());
            }
        }


        public void addExceptionReport(string contextDescription, Exception e)
        {
            doAddExceptionReport("", contextDescription, e);
        }

        public void addExceptionReport(Exception e)
        {
            doAddExceptionReport("", e);
        }

        public CalibrationLog createSubLog(String contextDescription)
        {
            // A top-level sub log's header is the context alone followed by ";".
            return new SubLog(this, contextDescription + ";");
        }

    }
}
