/*
 * Declares an internal predicate delegate that accepts or rejects a FileSystemInfo.
 */
using System.IO;


using GaltaVan.Util;

namespace GaltaVan.LabAssistant.WatchDog.Updater {
	internal delegate bool FileInfoFilter(FileSystemInfo fileSystemInfo);
}
