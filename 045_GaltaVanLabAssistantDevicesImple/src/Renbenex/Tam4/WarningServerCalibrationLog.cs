/*
 * Wraps a calibration log so that each call is passed on to an optional inner log, while warnings
 * and errors are also posted to a warning server. Messages to the server are prefixed with a
 * bracketed context path that createSubLog extends. Multi-line entries from the begin methods
 * buffer their lines, forward each line to the matching inner entry, and post the buffered text
 * when closed. Plain comments are only passed on to the inner log and never reach the server.
 */
using System;
using System.Linq;
using System.Text;
using GaltaVan.LabAssistant.Devices.Implementations;
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4
{
    public class WarningServerCalibrationLog : CalibrationLog
    {
        /// <summary>
        /// Shared by every sub-log created from this instance.
        /// </summary>
        readonly WarningServerImpl m_warningServer;
        /// <summary>
        /// May be null; every forwarding call checks for that.
        /// </summary>
        readonly CalibrationLog m_indirectedLog;

        static readonly string[] EmptyContext = new string[0];
        /// <summary>
        /// Context path, one element per nested createSubLog call; root logs use the shared empty
        /// array.
        /// </summary>
        readonly string[] m_subContext;

        WarningServerCalibrationLog(WarningServerImpl warningServer, CalibrationLog indirectedLog, string[] subContext)
        {
            m_warningServer = warningServer;
            m_indirectedLog = indirectedLog;
            m_subContext = subContext;
        }

        public WarningServerCalibrationLog(WarningServerImpl warningServer, CalibrationLog indirectedLog)
            : this(warningServer, indirectedLog, EmptyContext)
        {
        }

        /// <summary>
        /// Avoids double wrapping: an existing wrapper is returned as-is and keeps its own warning
        /// server, ignoring the one passed in. A null log is not a wrapper, so it gets a new
        /// wrapper with no inner log.
        /// </summary>
        public static WarningServerCalibrationLog WrapLogger(WarningServerImpl warningServer, CalibrationLog calibrationLog)
        {
            if (calibrationLog is WarningServerCalibrationLog)
                return calibrationLog as WarningServerCalibrationLog;
            else
                return new WarningServerCalibrationLog(warningServer, calibrationLog);
        }

        /// <summary>
        /// Joins the context with ':', so ["Cal", "Ch2"] gives "Cal:Ch2"; with no context it is
        /// empty.
        /// </summary>
        string ContextString
        {
            get
            {
                if (m_subContext.Length == 0)
                    return "";

                StringBuilder buff = new StringBuilder();
                for (int i = 0; i < m_subContext.Length; ++i)
                {
                    if (i > 0)
                        buff.Append(':');
                    buff.Append(m_subContext[i]);
                }
                return buff.ToString();
            }
        }

        /// <summary>
        /// Yields "[Cal:Ch2]: text", or the text unchanged when there is no context.
        /// </summary>
        string BuildMessage(string str)
        {
            string contextStr = ContextString;
            if (contextStr.Length == 0)
                return str;
            else
                return "[" + contextStr + "]: " + str;
        }

        public CalibrationLogEntry beginComment()
        {
            CalibrationLogEntry indirectedEntry = null;
            if (m_indirectedLog != null)
                indirectedEntry = m_indirectedLog.beginComment();

            return new CalibrationLogEntryImpl(this, LogLevel.COMMENT, indirectedEntry);
        }

        /// <summary>
        /// The entry must come from this log's beginComment; the cast fails on any other entry when
        /// an inner log exists. Closing it here also closes the inner entry before the inner log
        /// ends it.
        /// </summary>
        public void endComment(CalibrationLogEntry entry)
        {
            entry.close();
            if (m_indirectedLog != null)
            {
                CalibrationLogEntry indirectedEntry = ((CalibrationLogEntryImpl)entry).IndirectedEntry;
                m_indirectedLog.endComment(indirectedEntry);
            }
        }

        public void addComment(string str)
        {
            if (m_indirectedLog != null)
                m_indirectedLog.addComment(str);
        }

        public void AddWarningReport(string str)
        {
            if (m_indirectedLog != null)
                m_indirectedLog.AddWarningReport(str);
            string msg = this.BuildMessage(str);
            m_warningServer.Add(LogLevel.WARNING, msg);
        }

        public CalibrationLogEntry beginErrorReport()
        {
            CalibrationLogEntry indirectedEntry = null;
            if (m_indirectedLog != null)
                indirectedEntry = m_indirectedLog.beginErrorReport();

            return new CalibrationLogEntryImpl(this, LogLevel.ERROR, indirectedEntry);
        }

        public void endErrorReport(CalibrationLogEntry entry)
        {
            entry.close();
            if (m_indirectedLog != null)
            {
                CalibrationLogEntry indirectedEntry = ((CalibrationLogEntryImpl)entry).IndirectedEntry;
                m_indirectedLog.endErrorReport(indirectedEntry);
            }
        }

        public void addErrorReport(string str)
        {
            if (m_indirectedLog != null)
                m_indirectedLog.addErrorReport(str);
            string msg = this.BuildMessage(str);
            m_warningServer.Add(LogLevel.ERROR, msg);
        }

        public void addExceptionReport(string contextDescription, Exception e)
        {
            if (m_indirectedLog != null)
                m_indirectedLog.addExceptionReport(contextDescription, e);
            string msg = "Exception was caught.\n" +
                this.BuildMessage(contextDescription) + "\n" +
                "Exception:\n" + e.ToString();
            m_warningServer.Add(LogLevel.ERROR, msg);
        }

        /// <summary>
        /// Uses the bare context without brackets, so with no context the message holds an empty
        /// line.
        /// </summary>
        public void addExceptionReport(Exception e)
        {
            if (m_indirectedLog != null)
                m_indirectedLog.addExceptionReport(e);
            string msg = "Exception was caught.\n" +
                this.ContextString + "\n" +
                "Exception:\n" + e.ToString();
            m_warningServer.Add(LogLevel.ERROR, msg);
        }

        /// <summary>
        /// The inner log is shared rather than given its own sub-log, so it sees no context; only
        /// messages sent to the server carry the extended path.
        /// </summary>
        public CalibrationLog createSubLog(string contextDescription)
        {
            string[] arr = ArrayUtilities.Add(m_subContext, contextDescription);
            return new WarningServerCalibrationLog(m_warningServer, m_indirectedLog, arr);
        }

        class CalibrationLogEntryImpl : CalibrationLogEntry
        {
            readonly WarningServerCalibrationLog m_owner;
            readonly LogLevel m_logLevel;
            internal readonly CalibrationLogEntry IndirectedEntry;
            StringBuilder buff = new StringBuilder();
            /// <summary>
            /// Makes close idempotent, so an entry closed twice posts its message to the server
            /// only once.
            /// </summary>
            bool m_hasBeenClosed;

            internal CalibrationLogEntryImpl(WarningServerCalibrationLog owner, LogLevel logLevel, CalibrationLogEntry indirectedEntry)
            {
                m_owner = owner;
                m_logLevel = logLevel;
                IndirectedEntry = indirectedEntry;
            }

            public override void printLine(string line)
            {
                if (IndirectedEntry != null)
                    IndirectedEntry.printLine(line);
                // Each line is stored with a trailing newline, so the posted message ends with
                // one.
                buff.Append(line + '\n');
            }

            public override void close()
            {
                if (m_hasBeenClosed)
                    return;
                m_hasBeenClosed = true;

                if (IndirectedEntry != null)
                    IndirectedEntry.close();

                // Entries whose level is below WARNING post nothing to the server; only the inner
                // log records them.
                if (m_logLevel >= LogLevel.WARNING)
                {
                    string msg = m_owner.BuildMessage(buff.ToString());
                    m_owner.m_warningServer.Add(m_logLevel, msg);
                }
            }
        }
    }
}
