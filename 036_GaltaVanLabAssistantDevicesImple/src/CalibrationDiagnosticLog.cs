/*
 * Routes calibration log text to an IDetailedLogger and prefixes each message with the log's chain
 * of sub-context names. Single-line calls format the text and forward it at once. The begin
 * methods hand out an entry that buffers printed lines and sends them as one message when it is
 * closed. createSubLog returns a new instance that writes to the same logger but carries a longer
 * context, so messages from nested steps are tagged with every enclosing name.
 */
using System;
using System.Text;

using GaltaVan.Util;
using GaltaVan.Diagnostics;

namespace GaltaVan.LabAssistant.Devices.Implementations
{
    public class CalibrationDiagnosticLog : CalibrationLog
    {
        private IDetailedLogger detailedLogger;

        public CalibrationDiagnosticLog(IDetailedLogger detailedLogger)
        {
            this.detailedLogger = detailedLogger;
        }

        /// <summary>
        /// Used only by createSubLog, so that a child log gets its own context array while writing
        /// to the parent's logger.
        /// </summary>
        private CalibrationDiagnosticLog(string[] subContext, IDetailedLogger detailedLogger)
        {
            this.detailedLogger = detailedLogger;

            this.subContext = subContext;
        }

        private static readonly string[] EmptyContext = new string[] {};
        /// <summary>
        /// Starts empty, so a log built through the public constructor writes its messages with no
        /// prefix.
        /// </summary>
        private string[] subContext = EmptyContext;

        /// <summary>
        /// Joins the context names with colons, so {"Cal", "Step2"} gives "Cal:Step2"; an empty
        /// context gives an empty string.
        /// </summary>
        private string ContextString
        {
            get {
                if (subContext.Length == 0) {
                    return "";
                }
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < subContext.Length; ++i) {
                    if (i > 0) {
                        sb.Append(':');
                    }
                    sb.Append(subContext[i]);
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// With context "Cal:Step2", "done" becomes "[Cal:Step2]: done"; with no context the text
        /// is returned unchanged.
        /// </summary>
        private string BuildMessage(string str)
        {
            String context = ContextString;
            if (context.Length == 0) {
                return str;
            }
            else {
                return "[" + context + "]: " + str;
            }
        }

        /// <summary>
        /// The caller fills the entry with printLine and passes it to endComment; nothing reaches
        /// the logger before the entry is closed.
        /// </summary>
        public CalibrationLogEntry beginComment()
        {
            return new CalibrationLogEntryImpl(this, EntryType.Info);
        }

        public void endComment(CalibrationLogEntry entry)
        {
            entry.close();
        }

        public void addComment(String str)
        {
            String s = BuildMessage(str);
            detailedLogger.Info(s);
        }

        public void AddWarningReport(String str)
        {
            String s = BuildMessage(str);
            detailedLogger.Warn(s);
        }

        public CalibrationLogEntry beginErrorReport()
        {
            return new CalibrationLogEntryImpl(this, EntryType.Error);
        }

        public void endErrorReport(CalibrationLogEntry entry)
        {
            entry.close();
        }

        public void addErrorReport(String str)
        {
            String s = BuildMessage(str);
            detailedLogger.Error(s);
        }

        public void addExceptionReport(String contextDescription, Exception e)
        {
            String s = BuildMessage(contextDescription);
            detailedLogger.Error(s, e);
        }

        /// <summary>
        /// The message is the bare context string with no brackets, so at the top level it is empty
        /// and only the exception carries information.
        /// </summary>
        public void addExceptionReport(Exception e)
        {
            String s = ContextString;
            detailedLogger.Error(s, e);
        }

        /// <summary>
        /// Each call appends one name, so a sub-log of a sub-log shows both names, parent first.
        /// </summary>
        public CalibrationLog createSubLog(String contextDescription)
        {
            string[] newSubContext = ArrayUtilities.Add(subContext, contextDescription);
            return new CalibrationDiagnosticLog(newSubContext, detailedLogger);
        }

        private enum EntryType
        {
            Info,
            Error
        }

        /// <summary>
        /// Buffers lines for one multi-line message and sends it at the level that was chosen when
        /// the owner created the entry.
        /// </summary>
        private class CalibrationLogEntryImpl : CalibrationLogEntry
        {
            private CalibrationDiagnosticLog owner;
            private EntryType entryType;

            internal CalibrationLogEntryImpl(CalibrationDiagnosticLog owner, EntryType entryType)
            {
                this.owner = owner;
                this.entryType = entryType;
            }

            /// <summary>
            /// Every line gets a trailing newline, so the message that is sent ends with one too.
            /// </summary>
            public override void printLine(String line)
            {
                stringBuilder.Append(line + "\n");
            }

            private bool m_hasBeenClosed = false;

            /// <summary>
            /// Repeated closes are ignored, so calling endComment twice, or closing the entry
            /// directly and then through the log, sends the text only once.
            /// </summary>
            public override void close()
            {
                if (m_hasBeenClosed) {
                    return;
                }
                m_hasBeenClosed = true;

                string s = owner.BuildMessage(stringBuilder.ToString());
                switch (this.entryType)
                {
                    case EntryType.Info:
                        owner.detailedLogger.Info(s);
                        break;
                    case EntryType.Error:
                        owner.detailedLogger.Error(s);
                        break;
                    default:
                        break;
                }
            }

            private StringBuilder stringBuilder = new StringBuilder();
        }
    }
}
