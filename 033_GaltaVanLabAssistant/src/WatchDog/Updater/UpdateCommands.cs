/*
 * Defines short command tags in two separate numbering ranges: values from 0x7AF1 to 0x7AFF for
 * talking with the watchdog, and small values from 0 to 13 for file, folder, log-level and service
 * operations on the target system.
 */
namespace GaltaVan.LabAssistant.WatchDog.Updater
{
    internal class UpdateCommands
    {
        #region command tags for Communication (WatchDog)

        internal const short GetVersions = 0x7AF1;
        internal const short SetVersions = 0x7AF2;

        internal const short EnterUpdateMode = 0x7AFB;
        internal const short LeaveUpdateMode = 0x7AFC;

        internal const short Restart = 0x7AFD;
        internal const short LeaveUpdateModeAndRestart = 0x7AFE;
        internal const short UpdateWatchDog = 0x7AFF;

        #endregion

        #region command tags for UpdateCommands (full LabAssistant -> used to copy, delete, ... on target System)

        /// <summary>
        /// These tags run consecutively from 0 with no gaps, so the next unused value is 14.
        /// </summary>
        internal const short CopyFile = 0;
        internal const short DeleteFile = 1;
        internal const short DeleteFolder = 2;
        internal const short ExecuteCommand = 3;
        internal const short DownloadFile = 4;
        internal const short SetLogLevel = 5;
        internal const short GetLogLevel = 6;
        internal const short CreateFolder = 7;
        internal const short CopyFileWithAttributes = 8;
        internal const short CreateFolderWithAttributes = 9;
        internal const short DownloadDirectoryFilenames = 10;
        internal const short DownloadDirectorySubfoldernames = 11;
        internal const short InstallService = 12;
        internal const short UninstallService = 13;

        #endregion

        /// <summary>
        /// The private constructor stops instances from being created, so the class serves only as
        /// a holder of its constants.
        /// </summary>
        private UpdateCommands() { }
    }
}
