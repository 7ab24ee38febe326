namespace GaltaVan.LabAssistant.Util.HugeHistory
{
	public partial class SectoredFileSystem
	{
		/// <summary>
		/// A handle to a file or directory entry of a directory, as its Find and Create methods
		/// return it; only the file system looks inside.
		/// </summary>
		public abstract class HEntry
		{
		}
	}
}
