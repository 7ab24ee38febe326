// Stand-in for Xceed.FileSystem (outside library): a file on disk.
using System.IO;

namespace Xceed.FileSystem
{
    public class DiskFile : AbstractFile
    {
        readonly string fullName;

        public DiskFile(string fullName)
        {
            this.fullName = Path.GetFullPath(fullName);
        }

        public string FullName
        {
            get { return fullName; }
        }

        public override long Size
        {
            get { return new FileInfo(fullName).Length; }
        }

        public override Stream OpenRead()
        {
            return new FileStream(fullName, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        public override Stream OpenWrite(bool overwrite, FileShare share)
        {
            return new FileStream(fullName, overwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.Write, share);
        }
    }
}
