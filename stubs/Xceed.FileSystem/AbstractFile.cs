// Stand-in for Xceed.FileSystem (outside library, not served by any registry): a file that can be
// opened for reading or writing, on disk or inside an archive.
using System.IO;

namespace Xceed.FileSystem
{
    public abstract class AbstractFile
    {
        /// <summary>The length of the file's data in bytes.</summary>
        public abstract long Size { get; }

        public abstract Stream OpenRead();

        /// <summary>Opens the file for writing; overwrite false fails on a file that exists.</summary>
        public abstract Stream OpenWrite(bool overwrite, FileShare share);

        public Stream OpenWrite(bool overwrite)
        {
            return OpenWrite(overwrite, FileShare.Read);
        }
    }
}
