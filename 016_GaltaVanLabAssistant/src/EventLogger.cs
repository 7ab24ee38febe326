using System;
using System.Text;
using Microsoft.Win32;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant
{
    public class EventLogger
    {
        /// <summary>
        /// 640 KB is above the 512 KB minimum the check below requires when a retention period is
        /// given.
        /// </summary>
        public EventLogger(string logName, string sourceName)
        {
            int maxLogSize = 640 * 1024;
            int maxDaysBeforeOverwriteOn = 7;
            this.logName = logName;
            LogSourceAndEnsureExistence(sourceName, logName, maxLogSize, maxDaysBeforeOverwriteOn);
        }

        /// <summary>
        /// This function can be used to install an event log source and set up the size allocation and 
        /// overwrite policies for the corresponding event log.
        /// </summary>
        /// <param name="_logSourceName">The name of the event log source being installed.
        /// It can have no more than 254 elements, and can't contain the backslash character.</param>
        /// <param name="_logName">The name of the event log where logSourceName is being added as a source.
        /// <br />If this null or empty, it defaults to the logSourceName argument.
        /// <br />If it doesn't already exist, it is automatically created.</param>
        /// <param name="_maxLogSize">The maximum size (in bytes) to allow the entire event log to grow.
        /// <br />If this is set to 0 or null, it is ignored and the value given for the new log in the Registry remains
        /// unchanged unless the log is being created for the first time, in which case the system uses the defaults.</param>
        /// <param name="_maxDaysBeforeOverwriteOn">How old any record must be before the system is allowed to overwrite it with a new one.
        /// <br />If this is set to 0 or null, it is ignored and the value given for the new log in the Registry remains
        /// unchanged unless the log is being created for the first time, in which case the system uses the defaults.
        /// <br />If this value is any positive integer, the minimum allowed value for maxLogSize is (512 * 1024),
        /// and no attempt is made to create it otherwise.</param>
        /// <remarks>Details concerning registry key values can be found at:
        /// <a href="http://msdn.microsoft.com/library/default.asp?url=/library/en-us/eventlog/base/eventlogkey_registration.asp">How Event Log Information Is Stored in the Registry</a></remarks>
        private bool LogSourceAndEnsureExistence(string _logSourceName, string _logName, int _maxLogSize, int _maxDaysBeforeOverwriteOn)
        {
            if (_logSourceName == null || _logSourceName == string.Empty)
                throw (new ArgumentNullException("The log source name cannot be empty or null.", (Exception)null));
            if (_logSourceName.Length > 254 || _logSourceName.IndexOf('\\') != -1)
                throw (new ArgumentOutOfRangeException("The log source name(=\"" + _logSourceName + "\") must have less than 254 characters and contain no slashes (\")", (Exception)null));
            if (_logName == null || _logName == string.Empty)
                _logName = _logSourceName;
            // A non-zero retention period requires a MaxSize of at least 512 KB; otherwise nothing
            // is written.
            if (_maxDaysBeforeOverwriteOn != 0)
                if (_maxLogSize < (512 * 1024))
                    throw (new ArgumentOutOfRangeException("The maximum log size in bytes(=\"" + _maxLogSize + "\") must be at least (512 * 1024) if min days per entry (=\"" + _maxDaysBeforeOverwriteOn + "\") parameter is non-zero", (Exception)null));

            string _regLogSourcePath = "SYSTEM\\CurrentControlSet\\Services\\EventLog\\" + _logName + "\\" + _logSourceName;
            RegistryKey _regLogNameKey;
            try
            {
                _regLogNameKey = Registry.LocalMachine.OpenSubKey(_regLogSourcePath, true);
                // If the source key is missing, it is created; an exception is thrown only if it
                // cannot be created, so the values below are written for a new or existing key.
                if (_regLogNameKey == null)
                {
                    _regLogNameKey = Registry.LocalMachine.CreateSubKey(_regLogSourcePath);
                    if (_regLogNameKey == null)
                    {
                        throw (new UnauthorizedAccessException("Unable to set up the registry key for the event log source " + _logSourceName, null));
                    }
                }
            }
            catch (System.Security.SecurityException)
            {
                throw (new UnauthorizedAccessException("Unable to set up the registry key for the event log source " + _logSourceName, null));
            }

            try
            {
                // "modified" is converted to a number whatever type it is stored with;
                // the finally block still closes the key.
                if ((1 == Convert.ToInt64(_regLogNameKey.GetValue("modified", 0)))  // 'modified' is created by Enterprise Library Event Log listener
                    || (false == _regLogNameKey.GetValue("EventMessageFile", string.Empty).ToString().Contains("LabAssistant.exe")))
                {
                    // The message file is taken from the first assembly loaded into the AppDomain.
                    string assemblyFile = AppDomain.CurrentDomain.GetAssemblies()[0].Location;

                    // Make the registry key a little better if it's named "Application" or "System" or whatever the OS complains about
                    _regLogNameKey.SetValue("EventMessageFile", assemblyFile);
                    // 7 allows error, warning and information entries.
                    _regLogNameKey.SetValue("TypesSupported", 7);
                    _regLogNameKey.SetValue("CategoryCount", 0);
                    _regLogNameKey.SetValue("modified", 0);
                }
                // Retention is 18000 times the number of days, so 7 days gives 126000; a value of
                // 1 writes 0xFFFFFFFF instead.
                if (1 == _maxDaysBeforeOverwriteOn)
                    _regLogNameKey.SetValue("Retention", 4294967295); // '-1' in 32bit signed
                else
                    _regLogNameKey.SetValue("Retention", 18000 * _maxDaysBeforeOverwriteOn);
                // With a size of 0, the MaxSize and AutoBackupLogFiles values already in the
                // registry stay as they are.
                if (_maxLogSize != 0)
                {
                    _regLogNameKey.SetValue("AutoBackupLogFiles", 1);
                    _regLogNameKey.SetValue("MaxSize", _maxLogSize);
                }
            }

            finally
            {
                _regLogNameKey.Close();
            }
            return true;
        }

        private StringBuilder logString = new StringBuilder();
        string logName = null;

        public void Log(string message)
        {
        }
    }
}
