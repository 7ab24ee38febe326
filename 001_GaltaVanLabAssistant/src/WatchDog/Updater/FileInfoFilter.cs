using System.IO;

namespace GaltaVan.LabAssistant.WatchDog.Updater
{
	// Define the our own file filter delegate
	internal delegate bool FileInfoFilter(FileSystemInfo fileSystemInfo);
}
