/*
 * Writes a zip archive to a temporary file, first in a BeginUpdate/EndUpdate batch and then with a
 * single write, and reads it back through a second ZipArchive on the same path. Write and Read
 * move whole strings in and out of entries as UTF-8. The test checks that entries are replaced,
 * that a nested path works, that sizes are reported, and which exceptions duplicate and missing
 * names raise.
 */
using System.IO;
using System.Text;
using NUnit.Framework;
using Xceed.FileSystem;
using Xceed.Zip;

namespace GaltaVan.Tests.Stubs
{
    public class ZipArchiveTests
    {
        static void Write(AbstractFile file, string text)
        {
            using (Stream s = file.OpenWrite(true))
            {
                byte[] data = Encoding.UTF8.GetBytes(text);
                s.Write(data, 0, data.Length);
            }
        }

        static string Read(ZipArchive archive, string name)
        {
            using (StreamReader reader = new StreamReader(archive.GetFile(name).OpenRead(), Encoding.UTF8))
                return reader.ReadToEnd();
        }

        [Test]
        public void ZipWrittenInBatchAndSinglyReadsBack()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".zip");
            try
            {
                ZipArchive archive = new ZipArchive(new DiskFile(path));
                archive.BeginUpdate();
                Write(archive.CreateFile("a.txt", true), "first");
                Write(archive.CreateFile("sub/b.txt", true), new string('x', 10000));
                // EndUpdate writes the batched entries to the disk file; the next CreateFile,
                // outside any batch, replaces a.txt straight away, and with false as its second
                // argument the existing name makes CreateFile throw IOException.
                archive.EndUpdate();
                Write(archive.CreateFile("a.txt", true), "replaced");
                Assert.Throws<IOException>(() => archive.CreateFile("a.txt", false));

                ZipArchive reread = new ZipArchive(new DiskFile(path));
                Assert.AreEqual("replaced", Read(reread, "a.txt"));
                Assert.AreEqual(new string('x', 10000), Read(reread, "sub/b.txt"));
                // Size is the 10000 bytes of uncompressed text, since each 'x' is one byte in
                // UTF-8.
                Assert.AreEqual(10000, reread.GetFile("sub/b.txt").Size);
                Assert.Throws<FileNotFoundException>(() => reread.GetFile("missing").OpenRead());
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
