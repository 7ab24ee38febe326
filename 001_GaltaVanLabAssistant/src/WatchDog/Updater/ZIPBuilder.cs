/*
 * Packs files into a ZIP archive with the Xceed library and builds the grouped file maps that feed
 * it. GetFiles and BuildLogFileMap put the given file under its own name, then group sibling files
 * by a key from ParseDate, keeping at most days groups in total. Each map entry pairs a temp path
 * from Path.GetTempFileName with an archive name and the source path. The map overload of BuildZIP
 * copies each entry's temp file into the archive under the archive name and then deletes the temp
 * file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Xceed.Zip;
using GaltaVan.Util;

using System.Runtime.CompilerServices;
using Xceed.FileSystem;


namespace GaltaVan.LabAssistant.WatchDog.Updater
{
    /// <summary>
    /// Pairs a path on disk with the name the file gets inside the archive.
    /// </summary>
    class FileRef
    {
        internal readonly string FilePath;
        internal readonly string Name;

        internal FileRef(string filePath, string name)
        {
            FilePath = filePath;
            Name = name;
        }
    }

    class ZIPBuilder
    {
        /// <summary>
        /// Static flag, so the license key is set at most once per process, before the first
        /// archive is created.
        /// </summary>
        static bool isXceedInited = false;
        static void InitXceed()
        {
            if (isXceedInited)
                return;
            Licenser.LicenseKey = "<XCEED_ZIP_LICENSE_KEY>";
            isXceedInited = true;
        }
        /// <summary>
        /// Adds each source file as an archive entry named FileRef.Name; the changes are applied
        /// between BeginUpdate and EndUpdate.
        /// </summary>
        internal static void BuildZIP(FileRef[] srcFiles, string dstFilename)
        {
            InitXceed();
            var archive = new Xceed.Zip.ZipArchive(new Xceed.FileSystem.DiskFile(dstFilename));
            archive.BeginUpdate();
            for(int i = 0; i < srcFiles.Length; i++)
            {
                var srcFile = srcFiles[i];
                var entry = archive.CreateFile(srcFile.Name, true);
                using (var outFile = entry.OpenWrite(true))
                using (var inFile = new FileStream(srcFile.FilePath, FileMode.Open))
                {
                    byte[] buffer = new byte[1024 * 4];
                    while (true)
                    {
                        // Each read is capped at the bytes remaining; for a 10,000-byte file the
                        // reads are 4096, 4096 and 1808, then the remaining count is 0 and the
                        // loop ends.
                        long maxSize = (inFile.Length - inFile.Position);
                        if (maxSize <= 0)
                            break;
                        int size = (int)Math.Min(maxSize, buffer.Length);
                        int n = inFile.Read(buffer, 0, size);
                        // A zero-byte read while bytes are still expected means the file ended
                        // early, so the copy fails with an exception.
                        if (n == 0)
                            throw new IOException("Failed to read from source");
                        outFile.Write(buffer, 0, n);
                    }
                }
            }
            archive.EndUpdate();
        }

        /// <summary>
        /// Entry contents come from _tmpFileName, not _fullFileName, so each temp file must already
        /// hold the data to archive; entries follow the dictionary's enumeration order.
        /// </summary>
        internal static void BuildZIP(Dictionary<string, List<ZipFileEntry>> map, string dstFilename)
        {
            InitXceed();
            var archive = new Xceed.Zip.ZipArchive(new DiskFile(dstFilename));
            archive.BeginUpdate();

            foreach (var fileGroup in map.Values)
            {
                foreach (var file in fileGroup)
                {
                    var entry = archive.CreateFile(file._fileName, true);
                    using (var outFile = entry.OpenWrite(true))
                    using (var inFile = new FileStream(file._tmpFileName, FileMode.Open))
                    {
                        byte[] buffer = new byte[1024 * 4];
                        while (true)
                        {
                            long maxSize = (inFile.Length - inFile.Position);
                            if (maxSize <= 0)
                                break;
                            int size = (int)Math.Min(maxSize, buffer.Length);
                            int n = inFile.Read(buffer, 0, size);
                            if(n == 0)
                                throw new IOException("Failed to read from source");
                            outFile.Write(buffer, 0, n);
                        }
                    }
                    // The temp file is deleted only after its entry has been fully written.
                    File.Delete(file._tmpFileName);
                }
            }
            archive.EndUpdate();
        }
        /// <summary>
        /// Log names are sorted descending so newer files come first. n counts groups, starting at
        /// 1 for the current file; with days = 2, the first new date key makes n = 2, and the next
        /// new key makes n = 3, so that group is removed and the method returns 2.
        /// </summary>
        internal static int GetFiles(string fullFilePath, Dictionary<string, List<ZipFileEntry>> map, int days)
        {
            int n = 0;
            
            var logs = Directory.GetFiles(FF.GetFilePath(fullFilePath), FF.GetFileName(fullFilePath) + ".*", SearchOption.TopDirectoryOnly);
            Array.Sort(logs);
            Array.Reverse(logs);
            
            //Parse and group files by the date code
            map[FF.GetFileName(fullFilePath)] = new List<ZipFileEntry>();
            map[FF.GetFileName(fullFilePath)].Add(new ZipFileEntry(Path.GetTempFileName(), FF.GetFileName(fullFilePath), fullFilePath));
            n++;
            foreach (var log in logs)
            {
                // The current file already has its own group, so it is skipped here by a
                // case-insensitive name comparison.
                if (string.Compare(FF.GetFileName(log.ToLower()), FF.GetFileName(fullFilePath).ToLower()) != 0)
                {
                    var date = ParseDate(log);
                    if (!map.ContainsKey(date))
                    {
                        map[date] = new List<ZipFileEntry>();
                        n++;
                    }
                    var entry = new ZipFileEntry(Path.GetTempFileName(), FF.GetFileName(log), log);
                    map[date].Add(entry);
                    if (n > days) // this will handle the case if two or more files have the same date code
                    {
                        //last one added is older
                        map.Remove(date);
                        n--;
                        break;
                    }
                }
            }
            return n;
        }

        /// <summary>
        /// Works like GetFiles, but uses the given path list in its given order and lowercases both
        /// the keys and the current file's path.
        /// </summary>
        internal static int BuildLogFileMap(List<string> listFilePaths, string fullFilePath, Dictionary<string, List<ZipFileEntry>> map, int days)
        {
            int n = 0;
            fullFilePath = fullFilePath.ToLower();
            map[FF.GetFileName(fullFilePath)] = new List<ZipFileEntry>();
            map[FF.GetFileName(fullFilePath)].Add(new ZipFileEntry(Path.GetTempFileName(), FF.GetFileName(fullFilePath), fullFilePath));
            n++;
            foreach (var fileFullPath in listFilePaths)
            {
                if (string.Compare(FF.GetFileName(fileFullPath).ToLower(), FF.GetFileName(fullFilePath)) != 0)
                {
                    var date = ParseDate(fileFullPath).ToLower();
                    if (!map.ContainsKey(date))
                    {
                        map[date] = new List<ZipFileEntry>();
                        n++;
                    }
                    var entry = new ZipFileEntry(Path.GetTempFileName(), FF.GetFileName(fileFullPath), fileFullPath);
                    map[date].Add(entry);
                    if (n > days) // this will handle the case if two or more files have the same date code
                    {
                        //last one added is older
                        map.Remove(date);
                        n--;
                        break;
                    }
                }
            }
            return n;
        }

        /// <summary>
        /// Keeps the text up to and including the second dot, plus what remains after removing it
        /// and the last extension; for "a.log.1.bak" the prefix is "a.log.", the rest "1.bak"
        /// becomes "1", and the result is "a.log.1". The name needs at least two dots.
        /// </summary>
        internal static string ParseDate(string file)
        {
            file = FF.GetFileName(file.ToLower());
            string dateStrInBrackets;
            int i = file.IndexOf('.');
            i = file.IndexOf('.', i + 1);
            dateStrInBrackets = file.Substring(0, i + 1);
            file = file.Replace(dateStrInBrackets, "");
            i = file.LastIndexOf('.');
            if (i > -1)
                file = file.Substring(0, i);
            return dateStrInBrackets + file;
        }
    }

    /// <summary>
    /// Links the temp file that holds the data, the name inside the archive, and the original
    /// source path.
    /// </summary>
    class ZipFileEntry
    {
        internal readonly string _tmpFileName;
        internal readonly string _fileName;
        internal readonly string _fullFileName;
        internal ZipFileEntry(string tmpFileName, string fileName, string fullFileName)
        {
            _tmpFileName = tmpFileName;
            _fileName = fileName; 
            _fullFileName = fullFileName;
        }
    }
}
