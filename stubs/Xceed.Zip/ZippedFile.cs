// Stand-in for Xceed.Zip (outside library): an entry of a zip archive.
using System.IO;
using Xceed.FileSystem;

namespace Xceed.Zip
{
    public class ZippedFile : AbstractFile
    {
        readonly ZipArchive archive;
        readonly string name;

        internal ZippedFile(ZipArchive archive, string name)
        {
            this.archive = archive;
            this.name = name;
        }

        public override long Size
        {
            get { return archive.GetSize(name); }
        }

        public override Stream OpenRead()
        {
            return new MemoryStream(archive.Read(name), false);
        }

        public override Stream OpenWrite(bool overwrite, FileShare share)
        {
            if (!overwrite && archive.Exists(name))
                throw new IOException("The zipped file " + name + " already exists.");
            return new EntryWriter(this);
        }

        /// <summary>Collects what is written and puts it into the archive on close.</summary>
        class EntryWriter : MemoryStream
        {
            readonly ZippedFile file;
            bool written;

            internal EntryWriter(ZippedFile file)
            {
                this.file = file;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing && !written)
                {
                    written = true;
                    file.archive.Write(file.name, GetBuffer(), (int)Length);
                }
                base.Dispose(disposing);
            }
        }
    }
}
