/*
 * Numeric command codes for the watchdog updater, kept as short constants in a class that cannot
 * be instantiated. The codes in the 0x7AF1 to 0x7AFF block cover version exchange, update mode and
 * restart. The codes from 0x00 to 0x0D cover file, folder, log-level and service operations.
 */
namespace GaltaVan.LabAssistant.WatchDog.Updater
{
	/// <summary>
	/// Summary description for UpdateCommmands.
	/// </summary>
	internal class UpdateCommands
	{
		internal const short GetVersions				= 0x7AF1;
		internal const short SetVersions				= 0x7AF2;
		
		internal const short EnterUpdateMode			= 0x7AFB;
		internal const short LeaveUpdateMode			= 0x7AFC;
		internal const short Restart					= 0x7AFD;
		internal const short LeaveUpdateModeAndRestart	= 0x7AFE;
		internal const short UpdateWatchDog				= 0x7AFF;

		/// <summary>
		/// The per-operation codes run consecutively from 0x00.
		/// </summary>
		internal const short CopyFile					= 0x00;
		internal const short DeleteFile					= 0x01;
		internal const short DeleteFolder				= 0x02;
		internal const short ExecuteCommand				= 0x03;
		internal const short DownloadFile				= 0x04;
		internal const short SetLogLevel				= 0x05;
		internal const short GetLogLevel				= 0x06;
		internal const short CreateFolder				= 0x07;
		internal const short CopyFileWithAttributes		= 0x08;
		internal const short CreateFolderWithAttributes	= 0x09;
		internal const short DownloadDirectoryFilenames	= 0x0A;
		internal const short DownloadDirectorySubfoldernames = 0x0B;
		internal const short InstallService				= 0x0C;
		internal const short UninstallService			= 0x0D;

		private UpdateCommands()
		{
		}
	}
}
