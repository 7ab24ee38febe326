// Stand-in for Xceed.Zip (outside library, not served by any registry): a zip archive kept in a
// disk file, read and written through System.IO.Compression. An entry written through OpenWrite
// goes into the archive when its stream is closed; between BeginUpdate and EndUpdate the archive
// stays open and is saved once, at EndUpdate.
using System;
using System.IO;
using System.IO.Compression;
using Xceed.FileSystem;
using Archive = System.IO.Compression.ZipArchive;

namespace Xceed.Zip
{
    public class ZipArchive
    {
        readonly string path;
        Archive pending;
        int updateLevel;

        public ZipArchive(AbstractFile zipFile)
        {
            DiskFile disk = zipFile as DiskFile;
            if (disk == null)
                throw new NotSupportedException("Only archives in disk files are supported.");
            path = disk.FullName;
        }

        public void BeginUpdate()
        {
            lock (this)
            {
                if (updateLevel++ == 0)
                    pending = OpenForUpdate();
            }
        }

        public void EndUpdate()
        {
            lock (this)
            {
                if (updateLevel == 0)
                    throw new InvalidOperationException("EndUpdate without BeginUpdate.");
                if (--updateLevel == 0)
                {
                    pending.Dispose();
                    pending = null;
                }
            }
        }

        /// <summary>A handle on the entry of that name, which need not exist.</summary>
        public AbstractFile GetFile(string name)
        {
            return new ZippedFile(this, name);
        }

        /// <summary>A handle on a new entry, written when a stream opened on it is closed.</summary>
        public AbstractFile CreateFile(string name, bool overwrite)
        {
            if (!overwrite && Exists(name))
                throw new IOException("The zipped file " + name + " already exists.");
            return new ZippedFile(this, name);
        }

        Archive OpenForUpdate()
        {
            return new Archive(new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None),
                ZipArchiveMode.Update);
        }

        /// <summary>Runs the action on the open archive, or on one opened for it alone.</summary>
        T Use<T>(bool write, Func<Archive, T> action)
        {
            lock (this)
            {
                if (pending != null)
                    return action(pending);
                if (!write && !File.Exists(path))
                    return action(null);
                using (Archive zip = write ? OpenForUpdate() : ZipFile.OpenRead(path))
                    return action(zip);
            }
        }

        internal bool Exists(string name)
        {
            return Use(false, zip => zip != null && zip.GetEntry(name) != null);
        }

        internal long GetSize(string name)
        {
            return Use(false, zip => Entry(zip, name).Length);
        }

        internal byte[] Read(string name)
        {
            return Use(false, zip =>
            {
                using (Stream input = Entry(zip, name).Open())
                using (MemoryStream copy = new MemoryStream())
                {
                    input.CopyTo(copy);
                    return copy.ToArray();
                }
            });
        }

        internal void Write(string name, byte[] data, int length)
        {
            Use(true, zip =>
            {
                ZipArchiveEntry old = zip.GetEntry(name);
                if (old != null)
                    old.Delete();
                using (Stream output = zip.CreateEntry(name).Open())
                    output.Write(data, 0, length);
                return true;
            });
        }

        static ZipArchiveEntry Entry(Archive zip, string name)
        {
            ZipArchiveEntry entry = zip == null ? null : zip.GetEntry(name);
            if (entry == null)
                throw new FileNotFoundException("The zipped file " + name + " does not exist.", name);
            return entry;
        }
    }
}
