/*
 * Registry contract for adding and removing the sectored folder and file reader-writers attached
 * to one file system.
 */
namespace GaltaVan.LabAssistant.Util.HugeHistory {
	public interface ISingleSectoredFileSystemManager {
		void AddFolderOperator(SectoredFolderReaderWriter folderOperator);
		void RemoveFolderOperator(SectoredFolderReaderWriter folderOperator);
		void AddFileOperator(SectoredFileReaderWriter fileOperator);
		void RemoveFileOperator(SectoredFileReaderWriter fileOperator);
	}
}
