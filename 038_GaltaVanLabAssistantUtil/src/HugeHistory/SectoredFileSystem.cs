/*
 * Stores a tree of named files and directories inside one stream divided into 4096-byte sectors,
 * using copy-on-write updates and a header with two slots. When the file is opened, the slot with
 * the higher commit count is chosen. Each file, each directory and the internal free-sector list
 * is an ActiveDataBlock. Its bytes live in data sectors reached from a head sector through zero to
 * three levels of 1024-entry indirection sectors. Its depth, head and length are kept as a
 * DataBlockInfo inside a parent block, up to a PassiveRoot held in the header. Overwriting
 * committed bytes relocates sectors and rewrites parent pointers up the chain; Commit writes the
 * free list, every dirty sector, then the older header slot and finally that slot's commit count.
 */
namespace GaltaVan.LabAssistant.Util.HugeHistory
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using GaltaVan.Com;

    public partial class SectoredFileSystem : IDisposable
    {
        /// <summary>
        /// Unit of every read, write and allocation; byte positions split into sector number and
        /// offset by this size.
        /// </summary>
        internal const int SectorSize = 0x1000;
        /// <summary>
        /// Low 12 bits of a byte position give the offset inside its sector, e.g. position 5000
        /// &amp; 0xfff = 904.
        /// </summary>
        private const int SectorOffsetMask = 0xfff;
        /// <summary>
        /// Number of 4-byte sector indices one indirection sector holds (4096 / 4 = 1024);
        /// ReturnData scans at most this many entries.
        /// </summary>
        private const int SectorIndirectionCount = 0x400;
        /// <summary>
        /// Fill byte for new indirection sectors: four 0xff bytes read back by ReadInt32 as -1,
        /// which marks an entry with no child sector yet.
        /// </summary>
        private const byte ByteNegativeOne = 0xff;

        /// <summary>
        /// Written with BinaryWriter.Write(string), so it is length-prefixed; opening compares it
        /// with BinaryReader.ReadString to recognise the format.
        /// </summary>
        private static readonly String FileSystemHeader = "Sectored file-system";
        /// <summary>
        /// Zero-filled sector written whenever AllocateSectorIndex grows the file by one sector.
        /// </summary>
        private static readonly byte[] emptySectorData = new byte[SectorSize];
        /// <summary>
        /// Per indirection level, how many file bytes one entry at that level covers; filled by the
        /// static constructor.
        /// </summary>
        private static long[] indirectionDiv;
        /// <summary>
        /// Per level, mask applied to position / indirectionDiv to get an entry index in 0..1023.
        /// </summary>
        private static int[] indirectionMask;
        /// <summary>
        /// Per depth, the largest length a block of that depth can address; depths outside this
        /// table are rejected.
        /// </summary>
        private static long[] indirectionMaxLength;

        /// <summary>
        /// Consistency check that runs entirely in its constructor. It marks each sector reachable
        /// from the header, the internal blocks, every file and directory, and the free list. It
        /// throws an IOException when a sector is out of range, reached twice, or never reached.
        /// </summary>
        private class Verifier
        {
            SectoredFileSystem owner;
            /// <summary>
            /// One flag per sector index below nSectors; FlagSector sets each at most once.
            /// </summary>
            bool[] sectorUsage;

            internal Verifier(SectoredFileSystem owner)
            {
                this.owner = owner;

                // Pending frees and relocated sectors of an uncommitted transaction are not on the
                // committed free list or tree, so they would show up as lost or colliding sectors.
                if ( owner.anythingModified )
                    throw new System.InvalidOperationException("Sorry - can only verify non-modified file-systems");

                this.sectorUsage = new bool[owner.nSectors];

                // Sector 0 holds the header with both commit slots and belongs to no block.
                this.FlagSector(0, "header");

                // Flag active sectors
                this.FlagDataSectorsUsed(owner.passiveRoot);
                // The passive root block stores the DataBlockInfos of these two blocks, which are
                // flagged on their own because no directory lists them.
                this.FlagDataSectorsUsed(owner.directoryRoot.DirectoryDataBlockRoot);
                this.FlagDataSectorsUsed(owner.directoryRoot.FreeSectorsDataBlockRoot);
                // Recursion covers every file and subdirectory block below the root directory.
                this.DivePaths(owner.rootDirectory);
                // Free sectors are flagged last; a free index also used by a block shows up as a
                // collision.
                this.FlagFreeSectors();

                // Any sector neither used by a block nor on the free list is reported as lost.
                for ( int loop = 0 ; loop < sectorUsage.Length ; loop++ )
                    if ( !sectorUsage[loop] )
                        this.ThrowException("Lost sector: " + loop);
            }

            void ThrowException(string message)
            {
                throw new System.IO.IOException(message);
            }

            /// <summary>
            /// Marks one sector as used; name only labels the error message.
            /// </summary>
            void FlagSector(int indexSector, string name)
            {
                // Flag it
                if ( indexSector < 0 )
                    this.ThrowException("Negative sector index - " + name);
                if ( indexSector >= this.sectorUsage.Length )
                    this.ThrowException("Sector index out of range - " + name);
                if ( this.sectorUsage[indexSector] )
                    this.ThrowException("Sector collision - " + name);

                this.sectorUsage[indexSector] = true;
            }

            /// <summary>
            /// Checks a block's DataBlockInfo against the file-system size and its depth, then
            /// flags its head, every indirection sector and every data sector below the length.
            /// </summary>
            void FlagDataSectorsUsed(IDataBlockRoot root)
            {
                long length = root.Length;
                if ( length < 0 )
                    this.ThrowException("Negative length of datablock");
                // Cast to long before multiplying so nSectors * 4096 cannot overflow int.
                if ( length > ((long)owner.nSectors * SectorSize) )
                    this.ThrowException("File size greater than size of file-system");

                int indexHeadSector = root.IndexHeadSector;
                int indirectionDepth = root.IndirectionDepth;

                if ( indirectionDepth < 0 )
                    this.ThrowException("Negative indirection depth");
                if ( indirectionDepth >= SectoredFileSystem.indirectionMaxLength.Length )
                    this.ThrowException("Illegal indirection depth");

                // Depth d addresses at most indirectionDiv[d] bytes, e.g. depth 1 allows up to 4
                // MiB and depth 0 only one 4096-byte sector.
                if ( length > SectoredFileSystem.indirectionMaxLength[indirectionDepth] )
                    this.ThrowException("File size not compatible with indirection depth");

                // At depth 0 the head is the only data sector; otherwise it is the top indirection
                // sector.
                this.FlagSector(indexHeadSector, "Indirection");

                // Now do the indirection sectors (scan in steps of SectorSize)
                // When doing this, we want to detect duplicate indirections.

                Hashtable histTable = new Hashtable();

                // One descent per data sector, with pos at 0, 4096, 8192 and so on below length,
                // so length 10000 gives three descents. Each (indirection sector, entry) pair
                // already seen is taken from histTable. An indirection sector shared by many data
                // sectors is therefore read and flagged once, while a second pointer to an already
                // flagged sector still collides.
                for ( long pos = 0 ; pos < length ; pos += SectoredFileSystem.SectorSize )
                {
                    int indexCurrentSector = indexHeadSector;
                    int level = indirectionDepth;

                    while ( --level >= 0 )
                    {
                        // Entry index at this level, e.g. depth 2 and pos 5,000,000 give entry 1
                        // at level 1 (5,000,000 / 4,194,304) and entry 196 at level 0 ((5,000,000
                        // / 4096) & 0x3ff = 1220 & 1023).
                        int indirection = (int)(pos / SectoredFileSystem.indirectionDiv[level])
                            & SectoredFileSystem.indirectionMask[level];

                        int nextSector;

                        IntTuple key = new IntTuple(indexCurrentSector, indirection);
                        if ( !histTable.Contains(key) )
                        {
                            nextSector = owner.ReadIndirectionInt(indexCurrentSector, indirection);

                            histTable.Add(key, nextSector);
                            this.FlagSector(nextSector, "Indirection");
                        }
                        else
                        {
                            nextSector = (int)histTable[key];
                        }

                        indexCurrentSector = nextSector;
                    }
                }


            }

            /// <summary>
            /// Walks the in-memory free list, which on an unmodified instance matches what
            /// ReadFreeSectors loaded.
            /// </summary>
            void FlagFreeSectors()
            {
                // Flag active sectors
                for ( int loop = 0 ; loop < owner.indexFreeSectors.Count ; loop++ )
                    this.FlagSector(owner.indexFreeSectors[loop], "Free");
            }

            /// <summary>
            /// Walks one directory. It flags each file's tree and each subdirectory's tree before
            /// recursing into the subdirectory, and rejects a name repeated among the files or
            /// among the directories. The two name tables are separate, so a file and a directory
            /// may share a name.
            /// </summary>
            void DivePaths(ActiveDirectory directory)
            {
                Hashtable foundFiles = new Hashtable();
                foreach ( string name in directory.EnumerateFiles() )
                {
                    if ( foundFiles.Contains(name) )
                        this.ThrowException("Duplicate file: \"" + name + "\"");

                    HEntry offset = directory.FindFile(name);
                    IDataBlockRoot root = directory.GetDataBlockRoot(offset);

                    // Flag active sectors
                    this.FlagDataSectorsUsed(root);

                    foundFiles.Add(name, name);
                }

                Hashtable foundDirs = new Hashtable();
                foreach ( string name in directory.EnumerateDirectories() )
                {
                    if ( foundDirs.Contains(name) )
                        this.ThrowException("Duplicate directory: \"" + name + "\"");

                    HEntry offset = directory.FindDirectory(name);
                    IDataBlockRoot root = directory.GetDataBlockRoot(offset);

                    // Flag active sectors
                    this.FlagDataSectorsUsed(root);

                    // Opening the subdirectory parses its entries from its block, so the recursion
                    // sees what was committed.
                    ActiveDirectory newDir = directory.OpenDirectory(offset);
                    this.DivePaths(newDir);

                    foundDirs.Add(name, name);
                }
            }
        }

        /// <summary>
        /// Recycles 4096-byte buffers: ReadSector takes one per loaded sector and Sector.Dispose
        /// gives it back.
        /// </summary>
        private static GaltaVan.Util.LossyPool sectorBytePool = new GaltaVan.Util.LossyPool(new GaltaVan.Util.CreateObjectHandler(CreateSectorByteArray), 50);

        /// <summary>
        /// Fills the tables for four levels. indirectionDiv becomes 4096, 4 MiB, 4 GiB and 4 TiB,
        /// and each entry index is masked to 10 bits. A block of depth d may hold up to
        /// indirectionDiv[d] bytes: 4 KiB at depth 0 up to 4 TiB at depth 3.
        /// </summary>
        static SectoredFileSystem()
        {
            int nIndirectionLevels = 4;
            long length;
            indirectionDiv = new long[nIndirectionLevels];
            indirectionMask = new int[nIndirectionLevels];

            length = SectoredFileSystem.SectorSize;
            for ( int loop = 0 ; loop < nIndirectionLevels ; loop++ )
            {
                indirectionDiv[loop] = length;
                indirectionMask[loop] = 0x3ff;
                // Each higher level multiplies the span by the 1024 entries of one indirection
                // sector.
                length *= 1024;
            }

            indirectionMaxLength = new long[nIndirectionLevels];
            for ( int loop = 0 ; loop < indirectionMaxLength.Length ; loop++ )
            {
                // At depth d the top level d-1 has 1024 entries of indirectionDiv[d-1] bytes each,
                // so the whole block spans indirectionDiv[d].
                indirectionMaxLength[loop] = indirectionDiv[loop];
            }
        }

        /// <summary>
        /// Lock shared by the file system, its directories and data blocks; SyncRoot exposes it.
        /// </summary>
        private TrackedMonitor syncRootObject = new TrackedMonitor();

        private ISectorInterface sectorInterface;

        /// <summary>
        /// Set once write access has been enabled on the sector interface; ReleaseWriteRight clears
        /// it.
        /// </summary>
        private bool hasAcquiredWriteRights;

        /// <summary>
        /// Sector indices reusable now. AllocateSectorIndex pops from the end, and Commit saves the
        /// list through the free-sector block.
        /// </summary>
        private GaltaVan.Util.IntVector indexFreeSectors = new GaltaVan.Util.IntVector();
        /// <summary>
        /// Cached Sector objects keyed by the index they were loaded or allocated at; a
        /// copy-on-write sector stays under its old index until WriteModifiedSectors re-keys it.
        /// </summary>
        private GaltaVan.Util.IntHashtable activeSectors = new GaltaVan.Util.IntHashtable();
        /// <summary>
        /// Copy-on-write sectors keyed by their new index, so a lookup through an updated pointer
        /// finds the in-memory copy before it is written.
        /// </summary>
        private GaltaVan.Util.IntHashtable redirectedSectors = new GaltaVan.Util.IntHashtable();

        /// <summary>
        /// Indices released during the current transaction; the committed image may still use them,
        /// so they join indexFreeSectors only after Commit has written the new header.
        /// </summary>
        private GaltaVan.Util.IntVector pendingFreeSectors = new GaltaVan.Util.IntVector();

        /// <summary>
        /// Stream offsets of the DataBlockInfo in header slots 1 and 2; each slot's 8-byte commit
        /// count sits just before its offset.
        /// </summary>
        private long offsetDirRootDataBlock1, offsetDirRootDataBlock2;
        /// <summary>
        /// Root of the block holding the directory root; its DataBlockInfo is what Commit writes
        /// into a header slot.
        /// </summary>
        private PassiveRoot passiveRoot;

        /// <summary>
        /// Gives access to the free-sector block and the root directory block, whose DataBlockInfos
        /// live in the passive root block.
        /// </summary>
        private DirectoryRoot directoryRoot;
        private ActiveDirectory rootDirectory;

        /// <summary>
        /// Count of the last commit; the next commit stores commitCount + 1 in the slot it writes.
        /// </summary>
        private long commitCount = 0;
        /// <summary>
        /// Selects the slot the next Commit writes, which is always the one not holding the newest
        /// valid state.
        /// </summary>
        private bool toggleWriteSecond;

        /// <summary>
        /// Clean cached sectors in the order they became clean; GetSector and UpdateCacheSize evict
        /// from the head.
        /// </summary>
        private GaltaVan.Util.LinkedList purgableSectors = new GaltaVan.Util.LinkedList();
        /// <summary>
        /// Limit on clean cached sectors, reset by UpdateCacheSize to the number of live
        /// ActiveDataBlocks.
        /// </summary>
        private int maxNumNonModifiedActiveSectors = 1;

        /// <summary>
        /// Weak references to open ActiveDataBlocks, used only to size the clean-sector cache.
        /// </summary>
        private System.Collections.ArrayList activeDataBlockRefs = new System.Collections.ArrayList();

        /// <summary>
        /// Set by SetModified; Commit writes only when it is true, and the Verifier refuses to run
        /// while it is set.
        /// </summary>
        private bool anythingModified;

        /// <summary>
        /// Scratch serialisers reused by StreamDataBlockInfo, WriteEntry and ReadDataBlockInfo
        /// instead of allocating per call.
        /// </summary>
        private GaltaVan.Com.BuildBuffer tmpBuildBuffer = new GaltaVan.Com.BuildBuffer();
        private GaltaVan.Com.ExtractBuffer tmpExtractBuffer = new GaltaVan.Com.ExtractBuffer();

        /// <summary>
        /// Holds one serialised DataBlockInfo (16 bytes) while it is parsed.
        /// </summary>
        private byte[] tmpByteArray = new byte[DataBlockInfoSize];
        private UnmanagedPacket tmpPacket = new UnmanagedPacket();
        private GaltaVan.Util.IntVector tmpIndexSectorsArray = new GaltaVan.Util.IntVector();

        /// <summary>
        /// Read-only when false: SetModified and AcquireWriteRights throw.
        /// </summary>
        private bool allowWrite;

        /// <summary>
        /// Number of sectors in use, and the index AllocateSectorIndex hands out when no free
        /// sector is left.
        /// </summary>
        private int nSectors;

        /// <summary>
        /// Either formats a new file system in the stream, or opens an existing one using the
        /// header slot with the higher commit count. Either way it then builds the chain of passive
        /// root block, DirectoryRoot and root ActiveDirectory. Formatting is only allowed with
        /// allowWrite.
        /// </summary>
        public SectoredFileSystem(ISectorInterface sectorInterface, bool create, bool allowWrite)
        {
            this.sectorInterface = sectorInterface;
            this.allowWrite = allowWrite;

            if ( create )
            {
                if ( !allowWrite )
                    throw new ArgumentException("allowWrite must be true if create is true");

                // Write access is taken before anything is written to the stream.
                this.AcquireWriteRights();
            }

            Stream stream = sectorInterface.Stream;
            stream.Seek(0, SeekOrigin.Begin);

            BinaryReader reader = new BinaryReader(stream);

            if ( create )
            {
                BinaryWriter writer = new BinaryWriter(stream);

                // Create first sector
                stream.Write(new byte[SectorSize], 0, SectorSize);
                // Sector 0 is the header, so the allocation below returns sector 1 and nSectors
                // becomes 2 before it is saved in the slots.
                this.nSectors = 1;

                // Empty depth-0 block for the passive root; its head sector was reserved at index
                // 1.
                DataBlockInfo dataBlockInfo1 = this.AllocateEmptyDataBlockInfo();

                // Header
                stream.Seek(0, SeekOrigin.Begin);
                writer.Write(FileSystemHeader);
                // Both slots get commit count 0, so a file that is never committed is refused when
                // opened.
                writer.Write(commitCount);

                // DataBlockInfo
                offsetDirRootDataBlock1 = stream.Position;
                // Slot layout: 8-byte commit count, 16-byte DataBlockInfo, 4-byte sector count;
                // slot 2 repeats it right after slot 1.
                GaltaVan.Com.Packet packet = this.StreamDataBlockInfo(dataBlockInfo1);
                stream.Write(packet.Data, packet.start, packet.Length);
                writer.Write(this.nSectors);

                writer.Write(commitCount);

                offsetDirRootDataBlock2 = stream.Position;
                stream.Write(packet.Data, packet.start, packet.Length);
                writer.Write(this.nSectors);

                // The passive root block starts empty, so DirectoryRoot below allocates and
                // records the free-sector and directory blocks in it.
                passiveRoot = new PassiveRoot(dataBlockInfo1);
                ActiveDataBlock rootDirectoryData = new ActiveDataBlock(this, passiveRoot);

                directoryRoot = new DirectoryRoot(this, rootDirectoryData);

                // The directory block is empty, so ActiveDirectory writes a zero entry count into
                // it.
                rootDirectory = new ActiveDirectory(this, directoryRoot.DirectoryDataBlockRoot);
                // Marks the new layout as modified so the first Commit writes it and gives slot 1
                // a count of 1.
                this.SetModified();
            }
            else
            {
                long length;
                length = stream.Length;
                nSectors = (int)(length / SectorSize);

                // The stream length must be a whole number of sectors, e.g. 8192 passes and 8200
                // is refused.
                if ( (nSectors * (long)SectorSize) != length )
                    throw new System.IO.IOException("Not a Sectored FileSystem");

                // The header string is read first, so the slots start right after it as they did
                // when it was written.
                string name = reader.ReadString();

                if ( !String.Equals(FileSystemHeader, name) )
                    throw new System.IO.IOException("Not a Sectored FileSystem");

                long commitCount1 = reader.ReadInt64();
                offsetDirRootDataBlock1 = stream.Position;
                DataBlockInfo dataBlockInfo1 = ReadDataBlockInfo(stream);
                int sectorCount1 = reader.ReadInt32();

                long commitCount2 = reader.ReadInt64();
                offsetDirRootDataBlock2 = stream.Position;
                DataBlockInfo dataBlockInfo2 = ReadDataBlockInfo(stream);
                int sectorCount2 = reader.ReadInt32();

                // Both counts at 0 means the formatted file was never committed.
                if ( commitCount1 == 0 && commitCount2 == 0 )
                    throw new System.IO.IOException("FileSystem was never committed");
                // Each commit writes the count plus one into the older slot, so the two valid
                // counts always differ by exactly one, e.g. 6 and 7.
                if ( System.Math.Abs(commitCount1 - commitCount2) != 1 )
                    throw new System.IO.IOException("Illegal FileSystem state");

                DataBlockInfo validDataBlockInfo;
                int validSectorCount;

                // The higher count is the last finished commit, and the next commit goes to the
                // other slot. Counts 6 in slot 1 and 7 in slot 2 select slot 2 and set
                // toggleWriteSecond false, so slot 1 receives 8.
                if ( commitCount2 > commitCount1 )
                {
                    validDataBlockInfo = dataBlockInfo2;
                    this.commitCount = commitCount2;
                    validSectorCount = sectorCount2;
                    this.toggleWriteSecond = false;
                }
                else
                {
                    validDataBlockInfo = dataBlockInfo1;
                    this.commitCount = commitCount1;
                    validSectorCount = sectorCount1;
                    this.toggleWriteSecond = true;
                }

                // The saved count must lie between 1 (header sector) and the sectors actually
                // present in the stream.
                if ( validSectorCount < 1 || validSectorCount > nSectors )
                    throw new System.IO.IOException("Illegal sector-count");

                // Sectors past the committed count are ignored; AllocateSectorIndex reuses them
                // when it grows the file again.
                nSectors = validSectorCount;

                passiveRoot = new PassiveRoot(validDataBlockInfo);
                ActiveDataBlock rootDirectoryData = new ActiveDataBlock(this, passiveRoot);

                directoryRoot = new DirectoryRoot(this, rootDirectoryData);

                rootDirectory = new ActiveDirectory(this, directoryRoot.DirectoryDataBlockRoot);
            }
        }

        public TrackedMonitor SyncRoot
        {
            get { return this.syncRootObject; }
        }

        public ActiveDirectory RootDirectory
        {
            get
            {
                return rootDirectory;
            }
        }

        internal ITransactionInterface TransactionInterface
        {
            get
            {
                return null;
            }
        }

        private static object CreateSectorByteArray()
        {
            return new byte[SectorSize];
        }

        /// <summary>
        /// Throws for a read-only instance; otherwise enables writing on the sector interface once,
        /// until ReleaseWriteRight turns it off again.
        /// </summary>
        private void AcquireWriteRights()
        {
            if ( !this.allowWrite )
                throw new System.IO.IOException("Write permission denied");

            if ( !this.hasAcquiredWriteRights )
            {
                this.hasAcquiredWriteRights = true;
                sectorInterface.EnableWrite = true;
            }
        }

        /// <summary>
        /// Evicts the oldest clean sector; Sector.Dispose unlinks it from purgableSectors and
        /// activeSectors and returns its buffer to the pool.
        /// </summary>
        private void PurgeSingleUnmodifiedSector()
        {
            if ( purgableSectors.Count == 0 )
                return;

            GaltaVan.Util.LinkedListEntry lEntry = purgableSectors.Head;
            Sector sector = (Sector)lEntry.Value;

            // This will remove the object from purgeable list.
            sector.Dispose();
        }

        /// <summary>
        /// Drops every cached sector with neither copy-on-write nor append changes. Keys are
        /// collected first because Dispose removes entries from activeSectors.
        /// </summary>
        private void TrimSectorSet()
        {
            lock (syncRootObject)
            {
                tmpIndexSectorsArray.Clear();
                foreach ( int key in activeSectors.Keys )
                {
                    Sector s = (Sector)activeSectors[key];
                    if ( !s.IsModified && !s.IsAppended )
                        tmpIndexSectorsArray.Add(key);
                }
                for ( int loop = 0 ; loop < tmpIndexSectorsArray.Count ; loop++ )
                {
                    int key = tmpIndexSectorsArray[loop];
                    Sector s = (Sector)activeSectors[key];
                    s.Dispose();
                }
            }
        }

        /// <summary>
        /// Writes each dirty sector to its current index, which for a copy-on-write sector is the
        /// new one, and marks it clean. It then moves relocated sectors from their old key to their
        /// new key in activeSectors and drops them from redirectedSectors. The re-keying happens
        /// after the loop over activeSectors.Values, so the table is not changed while being
        /// enumerated.
        /// </summary>
        private void WriteModifiedSectors()
        {
            tmpIndexSectorsArray.Clear();
            // Write all modified surfaces to disk
            foreach ( Sector s in activeSectors.Values )
            {
                if ( s.IsModified || s.IsAppended )
                {
                    // Write access may have been released by ReleaseWriteRight since the sector
                    // was changed.
                    this.AcquireWriteRights();

                    int indexSector = s.Index;
                    byte[] rawData = s.RawData;
                    sectorInterface.WriteSector(indexSector, rawData, 0, SectorSize);
                    // Only copy-on-write sectors need re-keying; appended and freshly allocated
                    // sectors are already stored under the index they are written to.
                    if ( s.IsModified )
                    {
                        int indexOldSector = s.IndexOldSector;
                        if ( indexOldSector >= 0 )
                            tmpIndexSectorsArray.Add(s.IndexOldSector);
                    }
                    s.ClearModified();
                }
            }
            // Modified maps are no longer of interest - sectors have been written.
            for ( int loop = 0 ; loop < tmpIndexSectorsArray.Count ; loop++ )
            {
                // Old indices come from the list because ClearModified has already reset
                // IndexOldSector.
                int oldIndex = tmpIndexSectorsArray[loop];
                Sector s = (Sector)activeSectors[oldIndex];

                int newIndex = s.Index;
                this.redirectedSectors.Remove(newIndex);

                this.activeSectors.Remove(oldIndex);
                this.activeSectors.Add(newIndex, s);
            }
        }

        /// <summary>
        /// Moves indices released in this transaction into the reusable list once the new header is
        /// on disk.
        /// </summary>
        private void TransferPendingFreeSectors()
        {
            for ( int loop = 0 ; loop < pendingFreeSectors.Count ; loop++ )
            {
                indexFreeSectors.Add(pendingFreeSectors[loop]);
                SetModified();
            }
            pendingFreeSectors.Clear();
        }

        /// <summary>
        /// Writes the transaction only if anything changed. The order is free list, then all
        /// sectors, then the slot contents, then the slot's commit count. Afterwards pending frees
        /// become reusable, the target slot flips, clean sectors are dropped and OnCommit is
        /// raised.
        /// </summary>
        internal void Commit()
        {
            System.Console.WriteLine("Beginning commit");
            using ( syncRootObject.Lock() )
            {
                if ( anythingModified )
                {
                    commitCount++;
                    // The free list is written first, because writing it can allocate or relocate
                    // sectors, and those must be included in WriteModifiedSectors.
                    this.directoryRoot.WriteFreeSectors();
                    // Every sector the new root refers to reaches disk before the header is
                    // changed.
                    this.WriteModifiedSectors();

                    Stream stream = sectorInterface.Stream;
                    BinaryWriter writer = new BinaryWriter(stream);

                    // Switch 
                    long offsetDirRootDataBlock = toggleWriteSecond ? offsetDirRootDataBlock2 : offsetDirRootDataBlock1;

                    GaltaVan.Com.Packet packet = this.StreamDataBlockInfo(this.passiveRoot.DataBlockInfo);
                    stream.Seek(offsetDirRootDataBlock, SeekOrigin.Begin);
                    stream.Write(packet.Data, packet.start, packet.Length);
                    writer.Write(this.nSectors);
                    stream.Flush();

                    // The commit count sits 8 bytes before the DataBlockInfo and goes last. Until
                    // it is flushed, the other slot keeps the higher count and stays the one
                    // chosen on open.
                    stream.Seek(offsetDirRootDataBlock - 8, SeekOrigin.Begin);
                    writer.Write(commitCount);
                    stream.Flush();


                    // Sectors released during this transaction are no longer part of the new
                    // committed state, so they can be handed out again.
                    this.TransferPendingFreeSectors();

                    toggleWriteSecond = !toggleWriteSecond;
                    anythingModified = false;
                }
            }

            // Runs outside the lock and drops the sectors that the commit left clean.
            TrimSectorSet();

            System.Console.WriteLine("Commit complete");

            // The handler is copied to a local so an unsubscribe between the null check and the
            // call cannot turn it null.
            var ev = OnCommit;
            if (ev != null) ev(this, EventArgs.Empty);
        }

        /// <summary>
        /// Commits first, so changes made under write access are saved before access is turned off.
        /// </summary>
        internal void ReleaseWriteRight()
        {
            using ( syncRootObject.Lock() )
            {
                this.Commit();
                if ( hasAcquiredWriteRights )
                {
                    this.hasAcquiredWriteRights = false;
                    sectorInterface.EnableWrite = false;
                }
            }
        }

        /// <summary>
        /// Commits pending changes before the sector interface is disposed.
        /// </summary>
        public void Dispose()
        {
            this.Commit();
            sectorInterface.Dispose();
        }

        /// <summary>
        /// Every change path goes through here, so a read-only instance fails before it alters any
        /// in-memory state.
        /// </summary>
        private void SetModified()
        {
            if ( !this.allowWrite )
                throw new System.IO.IOException("Write permission denied");
            this.anythingModified = true;
        }

        /// <summary>
        /// Reuses the most recently freed index. Otherwise it grows the file by writing a zero
        /// sector at index nSectors; with nSectors 12 and an empty free list it returns 12 and
        /// nSectors becomes 13. Pending frees are never used.
        /// </summary>
        private int AllocateSectorIndex()
        {
            int index;
            using ( this.syncRootObject.Lock() )
            {
                this.SetModified();

                if ( indexFreeSectors.Count > 0 )
                {
                    index = indexFreeSectors[indexFreeSectors.Count - 1];
                    indexFreeSectors.RemoveAt(indexFreeSectors.Count - 1);
                }
                else
                {
                    index = nSectors++;
                    sectorInterface.WriteSector(index, emptySectorData, 0, SectorSize);
                }
            }
            return index;
        }

        /// <summary>
        /// The new Sector is flagged modified, so it is written at commit and later writes to it
        /// need no copy-on-write.
        /// </summary>
        private Sector AllocateSector()
        {
            Sector sector;
            using ( this.syncRootObject.Lock() )
            {
                int index = AllocateSectorIndex();
                sector = new Sector(this, index, true);
            }
            return sector;
        }

        /// <summary>
        /// Gives a new block a depth-0 head sector and length 0; only an index is reserved, no
        /// Sector object is cached.
        /// </summary>
        private DataBlockInfo AllocateEmptyDataBlockInfo()
        {
            int sectorIndex = AllocateSectorIndex();
            return new DataBlockInfo(0, sectorIndex, 0);
        }

        /// <summary>
        /// Every entry of the new sector reads as -1, which the append path and ReturnData treat as
        /// no child.
        /// </summary>
        private Sector AllocateIndirectionSector()
        {
            Sector sector = AllocateSector();
            byte[] rawData = sector.RawData;
            for ( int loop = 0 ; loop < rawData.Length ; loop++ )
                rawData[loop] = ByteNegativeOne;
            return sector;
        }

        /// <summary>
        /// The index stays in use by the committed image until Commit moves it to indexFreeSectors.
        /// </summary>
        private void PendingDeallocateSectorIndex(int indexSector)
        {
            this.SetModified();
            pendingFreeSectors.Add(indexSector);
        }

        /// <summary>
        /// Copies the data into a pooled buffer instead of keeping the array returned by the
        /// interface, and caches the sector as clean and purgeable.
        /// </summary>
        private Sector ReadSector(int indexSector)
        {
            Sector sector;
            using ( this.syncRootObject.Lock() )
            {
                byte[] sectorData = sectorInterface.ReadSector(indexSector, SectorSize);
                byte[] myData = (byte[])sectorBytePool.getObjectSynchronized();
                Array.Copy(sectorData, 0, myData, 0, SectorSize);
                sector = new Sector(this, indexSector, myData);
            }
            return sector;
        }

        /// <summary>
        /// Looks up the cache by original index, then by relocated index, and only then reads from
        /// disk.
        /// </summary>
        private Sector GetSector(int indexSector)
        {
            lock ( syncRootObject )
            {
                Sector sector = (Sector)activeSectors[indexSector];
                if ( sector != null )
                    return sector;

                sector = (Sector)this.redirectedSectors[indexSector];
                if ( sector != null )
                    return sector;

                // Evicting before loading stops the clean sectors from growing past the limit, or
                // past one when the limit is zero.
                if ( this.purgableSectors.Count >= this.maxNumNonModifiedActiveSectors )
                    this.PurgeSingleUnmodifiedSector();

                return ReadSector(indexSector);
            }
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not shift entries that are still to be visited.
        /// </summary>
        private void WeedActiveDataBlockSet()
        {
            int nRefs = activeDataBlockRefs.Count;
            while ( --nRefs >= 0 )
            {
                System.WeakReference refer = (System.WeakReference)activeDataBlockRefs[nRefs];
                ActiveDataBlock target = (ActiveDataBlock)refer.Target;

                if ( target == null )
                    activeDataBlockRefs.RemoveAt(nRefs);
            }
        }

        /// <summary>
        /// The clean cache holds as many sectors as there are live ActiveDataBlocks, e.g. three
        /// open blocks allow three; any surplus is evicted oldest first.
        /// </summary>
        private void UpdateCacheSize()
        {
            this.WeedActiveDataBlockSet();

            this.maxNumNonModifiedActiveSectors = activeDataBlockRefs.Count;

            while ( this.purgableSectors.Count > this.maxNumNonModifiedActiveSectors )
                this.PurgeSingleUnmodifiedSector();
        }

        /// <summary>
        /// Each new block raises the cache limit by one.
        /// </summary>
        private void AddActiveDataBlock(ActiveDataBlock activeDataBlock)
        {
            activeDataBlockRefs.Add(new WeakReference(activeDataBlock));
            this.UpdateCacheSize();
        }

        private void RemoveActiveDataBlock(ActiveDataBlock activeDataBlock)
        {
            int nRefs = activeDataBlockRefs.Count;
            while ( --nRefs >= 0 )
            {
                System.WeakReference refer = (System.WeakReference)activeDataBlockRefs[nRefs];
                ActiveDataBlock target = (ActiveDataBlock)refer.Target;

                if ( target == activeDataBlock )
                    activeDataBlockRefs.RemoveAt(nRefs);
            }

            this.UpdateCacheSize();
        }

        /// <summary>
        /// Little-endian; the top byte shifted by 24 sets the sign, so the bytes ff ff ff ff give
        /// -1.
        /// </summary>
        private int ReadInt32(int indexSector, int offset)
        {
            Sector sector = GetSector(indexSector);
            byte[] rawData = sector.RawData;
            int retValue = (rawData[offset])
                + ((rawData[offset + 1]) << 8)
                + ((rawData[offset + 2]) << 16)
                + ((rawData[offset + 3]) << 24);
            return retValue;
        }

        /// <summary>
        /// Entry i of an indirection sector is the int at byte 4 * i.
        /// </summary>
        private int ReadIndirectionInt(int indexIndirectionSector, int indexIndirection)
        {
            return this.ReadInt32(indexIndirectionSector, indexIndirection * 4);
        }

        /// <summary>
        /// Writes a little-endian int, first relocating the sector by copy-on-write if it is still
        /// the committed copy. Returns the index the sector lives at afterwards, which equals
        /// indexSector only if it was already modified in this transaction. Callers use this to
        /// decide whether the parent pointer must change too.
        /// </summary>
        private int WriteInt32Modify(int indexSector, int offset, int val)
        {
            this.SetModified();
            Sector sector = GetSector(indexSector);
            int indexCurrentSector = indexSector;
            if ( !sector.IsModified )
            {
                sector.CopyOnWrite();
                int indexNewSector = sector.Index;
                indexCurrentSector = indexNewSector;
            }

            byte[] rawData = sector.RawData;
            rawData[offset + 0] = (byte)(val >> 0);
            rawData[offset + 1] = (byte)(val >> 8);
            rawData[offset + 2] = (byte)(val >> 16);
            rawData[offset + 3] = (byte)(val >> 24);

            return indexCurrentSector;
        }

        /// <summary>
        /// Writes in place without relocation and flags the sector as appended, so it stays cached
        /// and is written back at its own index on commit. It is reached only from Write, to fill
        /// an indirection entry that was -1.
        /// </summary>
        private void WriteInt32Append(int indexSector, int offset, int val)
        {
            this.SetModified();
            Sector sector = GetSector(indexSector);
            sector.FlagAppend();
            byte[] rawData = sector.RawData;
            rawData[offset + 0] = (byte)(val >> 0);
            rawData[offset + 1] = (byte)(val >> 8);
            rawData[offset + 2] = (byte)(val >> 16);
            rawData[offset + 3] = (byte)(val >> 24);
        }

        private int WriteIndirectionIntModify(int indexIndirectionSector, int indexIndirection, int val)
        {
            return this.WriteInt32Modify(indexIndirectionSector, indexIndirection * 4, val);
        }

        private void WriteIndirectionIntAppend(int indexIndirectionSector, int indexIndirection, int val)
        {
            this.WriteInt32Append(indexIndirectionSector, indexIndirection * 4, val);
        }

        /// <summary>
        /// Serialises a DataBlockInfo as 16 bytes: depth, head sector, then length, matching
        /// offsets 0, 4 and 8 used by ActiveDataBlockRoot.
        /// </summary>
        private GaltaVan.Com.Packet StreamDataBlockInfo(DataBlockInfo dataBlockInfo)
        {
            BuildBuffer bb = this.tmpBuildBuffer;
            bb.appendInt32(dataBlockInfo.indirectionDepth);
            bb.appendInt32(dataBlockInfo.indexHeadSector);
            bb.appendLong64(dataBlockInfo.length);
            GaltaVan.Com.Packet packet = bb.toPacketAndFlush();
            return packet;
        }

        /// <summary>
        /// Writes the record at dest's current position and advances it by 16 bytes.
        /// </summary>
        private void WriteDataBlockInfo(DataBlockInfo dataBlockInfo, ActiveDataBlock dest)
        {
            this.SetModified();

            GaltaVan.Com.Packet packet = this.StreamDataBlockInfo(dataBlockInfo);
            dest.Write(packet.Data, packet.start, packet.Length);
        }

        private DataBlockInfo ReadDataBlockInfo(GaltaVan.Com.Packet packet)
        {
            GaltaVan.Com.ExtractBuffer eb = this.tmpExtractBuffer;
            eb.setInput(packet);
            int indirectionDepth = eb.readInt32();
            int indexHeadSector = eb.readInt32();
            long length = eb.readLong64();
            return new DataBlockInfo(indirectionDepth, indexHeadSector, length);
        }

        /// <summary>
        /// Reads the record at src's current position, leaving the position just after it.
        /// </summary>
        private DataBlockInfo ReadDataBlockInfo(ActiveDataBlock src)
        {
            src.Read(tmpByteArray, 0, tmpByteArray.Length);
            tmpPacket.SetData(tmpByteArray, 0, tmpByteArray.Length);
            return ReadDataBlockInfo(tmpPacket);
        }

        private DataBlockInfo ReadDataBlockInfo(System.IO.Stream src)
        {
            src.Read(tmpByteArray, 0, tmpByteArray.Length);
            tmpPacket.SetData(tmpByteArray, 0, tmpByteArray.Length);
            return ReadDataBlockInfo(tmpPacket);
        }

        /// <summary>
        /// Queues a block's whole sector tree for release. At depth 0 the head is a data sector.
        /// Otherwise each entry is followed up to the first -1, because entries fill from 0 upward
        /// as the block grows, and then the indirection sector itself is released. Releases go to
        /// pendingFreeSectors, so the committed image keeps them until the next commit.
        /// </summary>
        private void ReturnData(int indirectionDepth, int indexSector)
        {
            if ( indirectionDepth == 0 )
            {
                this.PendingDeallocateSectorIndex(indexSector);
            }
            else
            {
                for ( int loop = 0 ; loop < SectoredFileSystem.SectorIndirectionCount ; loop++ )
                {
                    int newIndexSector = ReadIndirectionInt(indexSector, loop);
                    if ( newIndexSector < 0 )
                        break;
                    this.ReturnData(indirectionDepth - 1, newIndexSector);
                }
                this.PendingDeallocateSectorIndex(indexSector);
            }
        }

        private void ReturnData(DataBlockInfo dataBlockInfo)
        {
            this.ReturnData(dataBlockInfo.indirectionDepth, dataBlockInfo.indexHeadSector);
        }

        /// <summary>
        /// Runs the Verifier on this instance; it fails while changes are uncommitted.
        /// </summary>
        public void VerifyMemState()
        {
            using ( this.syncRootObject.Lock() )
            {
                if ( anythingModified )
                    throw new System.InvalidOperationException("Sorry - can only verify non-modified file-systems");

                new Verifier(this);
            }
        }

        /// <summary>
        /// Opens a second, read-only instance on the same sector interface and verifies that, so
        /// the check reads the committed state rather than this instance's cache.
        /// </summary>
        private void VerifyFileNoCommit()
        {
            using ( this.syncRootObject.Lock() )
            {
                SectoredFileSystem fileSystem = new SectoredFileSystem(sectorInterface, false, false);
                fileSystem.VerifyMemState();
            }
        }

        /// <summary>
        /// Commits first so the on-disk state includes every change made through this instance.
        /// </summary>
        public void VerifyFile()
        {
            using ( this.syncRootObject.Lock() )
            {
                this.Commit();
                this.VerifyFileNoCommit();
            }
        }

        /// <summary>
        /// Root for a block whose DataBlockInfo is stored inside another block (dest) at Offset.
        /// Each setter updates the shared DataBlockInfo and writes that field into dest. Relocating
        /// or growing the child therefore becomes a write into the parent, which may relocate the
        /// parent in turn. Each setter also moves dest's current position.
        /// </summary>
        private class ActiveDataBlockRoot : IDataBlockRoot
        {
            DataBlockInfo dataBlockInfo;
            ActiveDataBlock dest;
            long offset;

            ActiveBlockBinaryOutput writer;

            internal ActiveDataBlockRoot(DataBlockInfo dataBlockInfo, ActiveDataBlock dest, long offset)
            {
                this.dataBlockInfo = dataBlockInfo;
                this.dest = dest;
                this.offset = offset;
                this.writer = new ActiveBlockBinaryOutput(dest);
            }

            /// <summary>
            /// Updated by WriteEntry when rewriting a directory moves the entry's record.
            /// </summary>
            internal long Offset
            {
                get
                {
                    return offset;
                }
                set
                {
                    offset = value;
                }
            }

            public long Length
            {
                get
                {
                    return this.dataBlockInfo.length;
                }
                set
                {
                    this.dataBlockInfo.length = value;
                    // Length is at byte 8 of the 16-byte record.
                    dest.Seek(offset + OffsetDataBlockLength);
                    writer.WriteLong64(value);
                }
            }

            public int IndirectionDepth
            {
                get
                {
                    return this.dataBlockInfo.indirectionDepth;
                }
                set
                {
                    this.dataBlockInfo.indirectionDepth = value;
                    // Depth is at byte 0 of the record.
                    dest.Seek(this.offset);
                    writer.WriteInt32(value);
                }
            }

            public int IndexHeadSector
            {
                get
                {
                    return this.dataBlockInfo.indexHeadSector;
                }
                set
                {
                    this.dataBlockInfo.indexHeadSector = value;
                    // Head sector index is at byte 4 of the record.
                    dest.Seek(offset + OffsetDataBlockIndexHeadSector);
                    writer.WriteInt32(value);
                }
            }
        }

        /// <summary>
        /// Holds the contents of the passive root block: the free-sector block's DataBlockInfo at
        /// byte 0 and the root directory block's at byte 16. It also owns the on-disk free list,
        /// which ReadFreeSectors loads when an existing file is opened and WriteFreeSectors saves
        /// on every commit.
        /// </summary>
        private class DirectoryRoot
        {
            SectoredFileSystem owner;

            ActiveDataBlock directoryRootData;

            ActiveDataBlockRoot freeSectorsDataBlockRoot;
            ActiveDataBlockRoot directoryDataBlockRoot;

            ActiveDataBlock freeSectorsDataBlock;
            ActiveBlockBinaryOutput freeSectorsBinaryOutput;

            internal DirectoryRoot(SectoredFileSystem owner, ActiveDataBlock directoryRootData)
            {
                this.owner = owner;
                this.directoryRootData = directoryRootData;

                bool readFreeSectors = false;

                // Length 0 only when the file system is being formatted.
                if ( directoryRootData.Length == 0 )
                {
                    // Empty root directory, create free-blocks and directory datablocks
                    DataBlockInfo freeSectorsDataBlockInfo = owner.AllocateEmptyDataBlockInfo();
                    DataBlockInfo directoryDataBlockInfo = owner.AllocateEmptyDataBlockInfo();

                    // Offsets are read from Length before each write because every record adds 16
                    // bytes, giving 0 and then 16.
                    long offsetFreeSectorsDataBlockRoot = directoryRootData.Length;
                    this.freeSectorsDataBlockRoot = new ActiveDataBlockRoot(freeSectorsDataBlockInfo, directoryRootData, offsetFreeSectorsDataBlockRoot);
                    owner.WriteDataBlockInfo(freeSectorsDataBlockInfo, directoryRootData);

                    long offsetDirectoryDataBlockRoot = directoryRootData.Length;
                    this.directoryDataBlockRoot = new ActiveDataBlockRoot(directoryDataBlockInfo, directoryRootData, offsetDirectoryDataBlockRoot);
                    owner.WriteDataBlockInfo(directoryDataBlockInfo, directoryRootData);
                }
                else
                {
                    // A fresh block starts at position 0, so the two records are read in the order
                    // they were written.
                    long offsetFreeSectorsDataBlockInfo = directoryRootData.Position;
                    DataBlockInfo freeSectorsDataBlockInfo = owner.ReadDataBlockInfo(directoryRootData);

                    long offsetDirectoryDataBlockInfo = directoryRootData.Position;
                    DataBlockInfo directoryDataBlockInfo = owner.ReadDataBlockInfo(directoryRootData);

                    this.freeSectorsDataBlockRoot = new ActiveDataBlockRoot(freeSectorsDataBlockInfo, directoryRootData, offsetFreeSectorsDataBlockInfo);
                    this.directoryDataBlockRoot = new ActiveDataBlockRoot(directoryDataBlockInfo, directoryRootData, offsetDirectoryDataBlockInfo);

                    readFreeSectors = true;
                }

                // Both paths open the free-sector block, but only an existing file has a list to
                // load.
                freeSectorsDataBlock = new ActiveDataBlock(owner, this.freeSectorsDataBlockRoot);
                freeSectorsBinaryOutput = new ActiveBlockBinaryOutput(freeSectorsDataBlock);
                if ( readFreeSectors)
                    this.ReadFreeSectors();
            }

            internal IDataBlockRoot FreeSectorsDataBlockRoot
            {
                get
                {
                    return freeSectorsDataBlockRoot;
                }
            }

            internal IDataBlockRoot DirectoryDataBlockRoot
            {
                get
                {
                    return directoryDataBlockRoot;
                }
            }

            private int NumPendingOrFullyFreeSectors
            {
                get
                {
                    return owner.indexFreeSectors.Count + owner.pendingFreeSectors.Count;
                }
            }

            /// <summary>
            /// Writes the count followed by every free and pending index, then cuts bytes left from
            /// a longer earlier list. Writing this block can allocate a sector, taking one from
            /// indexFreeSectors, or relocate one, adding to pendingFreeSectors. The pass therefore
            /// repeats until the total stays the same. Pending indices are saved as free because
            /// they become free once this commit finishes.
            /// </summary>
            internal void WriteFreeSectors()
            {
                int freeSectors;

                do
                {
                    freeSectorsDataBlock.Seek(0);

                    // Update check if number of free sectors changed
                    freeSectors = NumPendingOrFullyFreeSectors;

                    freeSectorsBinaryOutput.WriteInt32(freeSectors);
                    for ( int loop = 0 ; loop < owner.indexFreeSectors.Count ; loop++ )
                    {
                        freeSectorsBinaryOutput.WriteInt32(owner.indexFreeSectors[loop]);
                    }
                    for ( int loop = 0 ; loop < owner.pendingFreeSectors.Count ; loop++ )
                    {
                        freeSectorsBinaryOutput.WriteInt32(owner.pendingFreeSectors[loop]);
                    }
                    if ( freeSectorsDataBlock.Position < freeSectorsDataBlock.Length )
                        freeSectorsDataBlock.CapLength(freeSectorsDataBlock.Position);
                } while ( NumPendingOrFullyFreeSectors != freeSectors );
            }

            /// <summary>
            /// Format is a 4-byte count followed by that many 4-byte indices, so the block length
            /// must be count * 4 + 4, e.g. 3 entries need 16 bytes.
            /// </summary>
            private void ReadFreeSectors()
            {
                freeSectorsDataBlock.Seek(0);
                ActiveBlockBinaryInput binaryInput = new ActiveBlockBinaryInput(freeSectorsDataBlock);

                int nEntries = binaryInput.ReadInt32();

                if ( (nEntries * 4 + 4) != freeSectorsDataBlock.Length )
                    throw new System.IO.IOException("Invalid free sectors data");

                for ( int loop = 0 ; loop < nEntries ; loop++ )
                {
                    int index = binaryInput.ReadInt32();
                    owner.indexFreeSectors.Add(index);
                }
            }

        }

        /// <summary>
        /// One directory's entries, kept in memory and mirrored in its block: a 4-byte entry count,
        /// then per entry a 4-byte flag word, the name and a 16-byte DataBlockInfo. The offset of
        /// each DataBlockInfo is remembered so the child's ActiveDataBlockRoot can update it in
        /// place. Files and subdirectories are looked up separately, so one name may be both.
        /// </summary>
        public class ActiveDirectory
        {
            SectoredFileSystem owner;
            ActiveDataBlock directoryData;
            ActiveBlockBinaryOutput binaryOutput;
            private System.Collections.ArrayList entries = new System.Collections.ArrayList();

            internal ActiveDirectory(SectoredFileSystem owner, IDataBlockRoot root)
            {
                this.owner = owner;
                directoryData = new ActiveDataBlock(owner, root);
                binaryOutput = new ActiveBlockBinaryOutput(directoryData);

                // An empty block gets a zero entry count written, so every directory block starts
                // with a count.
                if ( root.Length == 0 )
                {
                    this.WriteAll();
                }
                else
                {
                    // Rebuild entries
                    ActiveBlockBinaryInput binaryInput = new ActiveBlockBinaryInput(directoryData);

                    int count = binaryInput.ReadInt32();
                    for ( int loop = 0 ; loop < count ; loop++ )
                    {
                        Entry entry = new Entry();
                        int entryBits = binaryInput.ReadInt32();
                        entry.isDirectory = ((entryBits & BitCodeDirectory) != 0);
                        entry.name = binaryInput.ReadString();

                        // The DataBlockInfo starts right after the name; child roots write back to
                        // this offset.
                        entry.offsetDataBlockInfo = (int)directoryData.Position;
                        entry.dataBlockInfo = owner.ReadDataBlockInfo(directoryData);

                        entries.Add(entry);
                    }
                }
            }

            internal TrackedMonitor SyncRootObject
            {
                get { return this.owner.syncRootObject; }
            }

            private void WriteInt32(int val)
            {
                binaryOutput.WriteInt32(val);
            }

            private void WriteLong64(long val)
            {
                binaryOutput.WriteLong64(val);
            }

            /// <summary>
            /// Writes the flag word and name at the current position, records where the
            /// DataBlockInfo starts, moves an existing child root to that offset, then writes the
            /// DataBlockInfo.
            /// </summary>
            private void WriteEntry(Entry entry)
            {
                BuildBuffer bb = owner.tmpBuildBuffer;

                // Entry
                int entryBits = 0;
                if ( entry.isDirectory )
                    entryBits |= BitCodeDirectory;
                bb.appendInt32(entryBits);
                bb.AppendWideString(entry.name);
                GaltaVan.Com.Packet packet = bb.toPacketAndFlush();
                this.directoryData.Write(packet.Data, packet.start, packet.Length);

                entry.offsetDataBlockInfo = (int)directoryData.Position;
                if ( entry.root != null )
                    entry.root.Offset = entry.offsetDataBlockInfo;

                owner.WriteDataBlockInfo(entry.dataBlockInfo, directoryData);
            }

            /// <summary>
            /// Rewrites the whole list from byte 0, then cuts any tail left from a longer list, as
            /// after RemoveFile shifts later entries forward.
            /// </summary>
            private void WriteAll()
            {
                directoryData.Seek(0);
                WriteInt32(entries.Count);

                for ( int loop = 0 ; loop < entries.Count ; loop++ )
                {
                    Entry entry = (Entry)entries[loop];
                    WriteEntry(entry);
                }

                if ( this.directoryData.Length > this.directoryData.Position )
                    this.directoryData.CapLength(this.directoryData.Position);
            }

            /// <summary>
            /// Counts first, then fills an array of exactly that size with file names in stored
            /// order; EnumerateDirectories does the same for directories.
            /// </summary>
            public string[] EnumerateFiles()
            {
                using ( this.owner.syncRootObject.Lock() )
                {
                    int countFiles = 0;
                    for ( int loop = 0 ; loop < entries.Count ; loop++ )
                    {
                        Entry entr = (Entry)entries[loop];
                        if ( !entr.isDirectory )
                            countFiles++;
                    }

                    string[] retArray = new string[countFiles];

                    int nextIndex = 0;
                    for ( int loop = 0 ; loop < entries.Count ; loop++ )
                    {
                        Entry entry = (Entry)entries[loop];
                        if ( !entry.isDirectory )
                            retArray[nextIndex++] = entry.name;
                    }
                    return retArray;
                }
            }

            public string[] EnumerateDirectories()
            {
                using ( this.owner.syncRootObject.Lock() )
                {
                    int countFiles = 0;
                    for ( int loop = 0 ; loop < entries.Count ; loop++ )
                    {
                        Entry entr = (Entry)entries[loop];
                        if ( entr.isDirectory )
                            countFiles++;
                    }

                    string[] retArray = new string[countFiles];

                    int nextIndex = 0;
                    for ( int loop = 0 ; loop < entries.Count ; loop++ )
                    {
                        Entry entry = (Entry)entries[loop];
                        if ( entry.isDirectory )
                            retArray[nextIndex++] = entry.name;
                    }
                    return retArray;
                }
            }

            /// <summary>
            /// Linear search using String.Equals, which is ordinal and case-sensitive; returns null
            /// when nothing matches, where FindFile throws.
            /// </summary>
            public HEntry FindFileWeak(string name)
            {
                using ( this.owner.syncRootObject.Lock() )
                {
                    for ( int loop = 0 ; loop < entries.Count ; loop++ )
                    {
                        Entry entry = (Entry)entries[loop];

                        if ( !entry.isDirectory && entry.name.Equals(name) )
                            return entry;
                    }
                    return null;
                }
            }

            public HEntry FindFile(string name)
            {
                HEntry handle = FindFileWeak(name);
                if ( handle == null )
                    throw new System.IO.IOException("File not found: \"" + name + "\"");
                return handle;
            }

            public HEntry FindDirectoryWeak(string name)
            {
                using ( this.owner.syncRootObject.Lock() )
                {
                    for ( int loop = 0 ; loop < entries.Count ; loop++ )
                    {
                        Entry entry = (Entry)entries[loop];

                        if ( entry.isDirectory && entry.name.Equals(name) )
                            return entry;
                    }
                    return null;
                }
            }

            public HEntry FindDirectory(string name)
            {
                HEntry handleEntry = FindDirectoryWeak(name);
                if ( handleEntry == null )
                    throw new System.IO.IOException("Directory not found: \"" + name + "\"");
                return handleEntry;
            }

            /// <summary>
            /// Removing an entry shifts the ones after it, so the whole list is rewritten. The
            /// block's sectors are then queued for release. Nulling dataBlockInfo makes IsValid
            /// false, so any later use of this handle throws.
            /// </summary>
            public void RemoveFile(HEntry handle)
            {
                using ( this.owner.syncRootObject.Lock() )
                {
                    Entry entry = (Entry)handle;
                    if ( !entry.IsValid )
                        throw new System.IO.IOException("Invalid handle");

                    entries.Remove(entry);
                    WriteAll();

                    owner.ReturnData(entry.dataBlockInfo);
                    entry.dataBlockInfo = null;
                }
            }

            /// <summary>
            /// Adds the entry at the end of the block and then rewrites only the count at byte 0,
            /// avoiding a full rewrite. The new file gets its own empty depth-0 head sector.
            /// </summary>
            public HEntry CreateFile(string name)
            {
                using ( this.owner.syncRootObject.Lock() )
                {
                    if ( FindFileWeak(name) != null )
                        throw new System.IO.IOException("A file with name \"" + name + "\" already exists");

                    Entry entry = new Entry();
                    entry.isDirectory = false;
                    entry.name = name;
                    entry.dataBlockInfo = owner.AllocateEmptyDataBlockInfo();
                    entries.Add(entry);
                    directoryData.Seek(directoryData.Length);
                    WriteEntry(entry);

                    directoryData.Seek(0);

                    binaryOutput.WriteInt32(entries.Count);
                    return entry;
                }
            }

            /// <summary>
            /// Works like CreateFile, then opens the new directory at once; that writes its zero
            /// entry count into its block through the new root.
            /// </summary>
            public HEntry CreateDirectory(string name)
            {
                using ( this.owner.syncRootObject.Lock() )
                {
                    if ( FindDirectoryWeak(name) != null )
                        throw new System.IO.IOException("A directory with name \"" + name + "\" already exists");

                    Entry entry = new Entry();
                    entry.isDirectory = true;
                    entry.name = name;
                    entry.dataBlockInfo = owner.AllocateEmptyDataBlockInfo();
                    entries.Add(entry);
                    directoryData.Seek(directoryData.Length);
                    WriteEntry(entry);

                    directoryData.Seek(0);

                    binaryOutput.WriteInt32(entries.Count);

                    entry.root = new ActiveDataBlockRoot(entry.dataBlockInfo, directoryData, entry.offsetDataBlockInfo);
                    entry.activeDirectory = new ActiveDirectory(owner, entry.root);

                    return entry;
                }
            }

            /// <summary>
            /// Creates the root lazily and keeps it on the entry, so OpenFile, OpenDirectory and
            /// the Verifier share one object that tracks the record's offset.
            /// </summary>
            internal IDataBlockRoot GetDataBlockRoot(HEntry handle)
            {
                using ( this.owner.syncRootObject.Lock() )
                {
                    Entry entry = (Entry)handle;
                    if ( !entry.IsValid )
                        throw new System.IO.IOException("Invalid handle");

                    if ( entry.root == null )
                        entry.root = new ActiveDataBlockRoot(entry.dataBlockInfo, directoryData, entry.offsetDataBlockInfo);

                    return entry.root;
                }
            }

            /// <summary>
            /// Returns the same ActiveDataBlock on every call for an entry, so all callers share
            /// one position.
            /// </summary>
            public ActiveDataBlock OpenFile(HEntry handle)
            {
                using ( this.owner.syncRootObject.Lock() )
                {
                    Entry entry = (Entry)handle;
                    if ( !entry.IsValid )
                        throw new System.IO.IOException("Invalid handle");

                    if ( entry.isDirectory )
                        throw new System.IO.IOException("Cannot OpenFile a directory");

                    if ( entry.activeDataBlock == null )
                    {
                        if ( entry.root == null )
                            entry.root = new ActiveDataBlockRoot(entry.dataBlockInfo, directoryData, entry.offsetDataBlockInfo);

                        entry.activeDataBlock = new ActiveDataBlock(owner, entry.root);
                    }

                    return entry.activeDataBlock;
                }
            }

            /// <summary>
            /// Caches one ActiveDirectory per entry, sharing its root with GetDataBlockRoot.
            /// </summary>
            public ActiveDirectory OpenDirectory(HEntry handle)
            {
                using ( this.owner.syncRootObject.Lock() )
                {
                    Entry entry = (Entry)handle;
                    if ( !entry.IsValid )
                        throw new System.IO.IOException("Invalid handle");

                    if ( !entry.isDirectory )
                        throw new System.IO.IOException("Cannot OpenFile a directory");

                    if ( entry.activeDirectory == null )
                    {
                        if ( entry.root == null )
                            entry.root = new ActiveDataBlockRoot(entry.dataBlockInfo, directoryData, entry.offsetDataBlockInfo);

                        entry.activeDirectory = new ActiveDirectory(owner, entry.root);
                    }

                    return entry.activeDirectory;
                }
            }

            /// <summary>
            /// Handle type returned by the Find and Create methods; callers see it only as HEntry.
            /// </summary>
            private class Entry : HEntry
            {
                internal bool isDirectory;
                internal string name;
                internal DataBlockInfo dataBlockInfo;
                /// <summary>
                /// Byte offset of this entry's DataBlockInfo within the directory block.
                /// </summary>
                internal int offsetDataBlockInfo;
                internal ActiveDataBlockRoot root;
                internal ActiveDataBlock activeDataBlock;
                internal ActiveDirectory activeDirectory;
                /// <summary>
                /// False once RemoveFile has cleared dataBlockInfo.
                /// </summary>
                internal bool IsValid
                {
                    get
                    {
                        return this.dataBlockInfo != null;
                    }
                }
            }

            public event EventHandler OnClosed;

            /// <summary>
            /// Only raises OnClosed; no state is released here.
            /// </summary>
            public void Close()
            {
                var ev = this.OnClosed;
                if (ev != null)
                    ev(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Root whose DataBlockInfo lives only in memory. Commit writes it into a header slot, so
        /// its setters have nothing to write through.
        /// </summary>
        private class PassiveRoot : IDataBlockRoot
        {
            DataBlockInfo dataBlockInfo;

            internal PassiveRoot(DataBlockInfo dataBlockInfo)
            {
                this.dataBlockInfo = dataBlockInfo;
            }

            internal DataBlockInfo DataBlockInfo
            {
                get
                {
                    return this.dataBlockInfo;
                }
            }

            public long Length
            {
                get
                {
                    return this.dataBlockInfo.length;
                }
                set
                {
                    this.dataBlockInfo.length = value;
                }
            }

            public int IndirectionDepth
            {
                get
                {
                    return this.dataBlockInfo.indirectionDepth;
                }
                set
                {
                    this.dataBlockInfo.indirectionDepth = value;
                }
            }

            public int IndexHeadSector
            {
                get
                {
                    return this.dataBlockInfo.indexHeadSector;
                }
                set
                {
                    this.dataBlockInfo.indexHeadSector = value;
                }
            }
        }

        /// <summary>
        /// Byte-stream view of one block. Reads and writes find a byte by descending from the head
        /// through indirectionDepth levels. Overwriting a committed sector relocates it and every
        /// clean indirection sector above it, ending with a new head written to the root. Bytes
        /// past the end are appended in place, allocating missing sectors and raising the depth as
        /// needed.
        /// </summary>
        public class ActiveDataBlock
        {
            SectoredFileSystem owner;

            IDataBlockRoot root;

            int indexHeadSector;
            int indirectionDepth;

            bool isClosed;
            long length;
            long currentPosition;

            /// <summary>
            /// Path of the last overwrite descent: per level, the indirection sector visited and
            /// the entry taken. Write uses it to update pointers bottom-up after a copy-on-write.
            /// </summary>
            int[] lastIndirectionDiveSector;
            int[] lastIndirectionDiveIndex;

            internal ActiveDataBlock(SectoredFileSystem owner, IDataBlockRoot root)
            {
                this.owner = owner;

                this.root = root;
                this.indexHeadSector = root.IndexHeadSector;
                this.indirectionDepth = root.IndirectionDepth;
                this.length = root.Length;

                if ( this.indirectionDepth < 0 || this.indirectionDepth >= SectoredFileSystem.indirectionMaxLength.Length )
                    throw new System.IO.IOException("Invalid indirectionDepth");
                if ( this.length < 0 || this.length > SectoredFileSystem.indirectionMaxLength[this.indirectionDepth] )
                    throw new System.IO.IOException("Invalid length or indirectionDepth");

                // One slot per indirection level; empty at depth 0.
                lastIndirectionDiveSector = new int[indirectionDepth];
                lastIndirectionDiveIndex = new int[indirectionDepth];

                using ( owner.syncRootObject.Lock() )
                {
                    // Registering raises the clean-sector cache limit by one until Close.
                    owner.AddActiveDataBlock(this);
                }
            }

            public TrackedMonitor SyncRootObject
            {
                get { return this.owner.syncRootObject; }
            }

            /// <summary>
            /// Position may equal Length, where the next Write appends.
            /// </summary>
            public void Seek(long position)
            {
                if ( position < 0 || position > this.length )
                    throw new System.IO.IOException("Seek outside file");
                this.currentPosition = position;
            }

            public long Position
            {
                get { return this.currentPosition; }
                set { this.Seek(value); }
            }

            public long Length
            {
                get { return this.length; }
            }
            /// <summary>
            /// Only shrinks the length, and never below the current position.
            /// </summary>
            public void CapLength(long newLength)
            {
                if ( this.currentPosition > newLength )
                    throw new System.IO.IOException("Cannot cap before current position");

                if ( newLength < this.length )
                    this.SetLength(newLength);
            }

            /// <summary>
            /// Each pass copies from one sector, e.g. reading 6000 bytes at position 3000 copies
            /// 1096, 4096 and 808 bytes from three sectors.
            /// </summary>
            public void Read(byte[] destBuffer, int destOffset, int length)
            {
                if ( this.currentPosition + length > this.length )
                    throw new System.IO.IOException("Read past end of file");

                while ( length > 0 )
                {
                    int indexSector = this.indexHeadSector;

                    int level = this.indirectionDepth;
                    while ( --level >= 0 )
                    {
                        int indirection = (int)(this.currentPosition / SectoredFileSystem.indirectionDiv[level])
                            & SectoredFileSystem.indirectionMask[level];

                        int newSectorLevel = owner.ReadIndirectionInt(indexSector, indirection);
                        indexSector = newSectorLevel;
                    }

                    // Offset inside the data sector; only the first pass of a read can start away
                    // from 0.
                    int offsetInLastSector = (int)(this.currentPosition & SectoredFileSystem.SectorOffsetMask);
                    int bytesLeftInSector = SectoredFileSystem.SectorSize - offsetInLastSector;
                    int readInCurrentSector = length < bytesLeftInSector ? length : bytesLeftInSector;

                    Sector sector = owner.GetSector(indexSector);
                    byte[] sectorData = sector.RawData;
                    Array.Copy(sectorData, offsetInLastSector, destBuffer, destOffset, readInCurrentSector);

                    this.currentPosition += readInCurrentSector;
                    length -= readInCurrentSector;
                    destOffset += readInCurrentSector;
                }
            }

            /// <summary>
            /// For an ActiveDataBlockRoot this also writes the new index into the parent block.
            /// </summary>
            private void SetIndexHeadSector(int indexNewHeadSector)
            {
                this.indexHeadSector = indexNewHeadSector;
                this.root.IndexHeadSector = indexNewHeadSector;
            }

            private void SetLength(long length)
            {
                this.length = length;
                this.root.Length = length;
            }

            /// <summary>
            /// Adds a level on top: a new indirection sector, with every entry -1, becomes the
            /// head, and its entry 0 points to the old head. All existing bytes lie below the old
            /// maximum, which is exactly what entry 0 covers at the new top level. From depth 0 to
            /// 1, for example, the single data sector becomes entry 0, covering bytes 0..4095.
            /// </summary>
            private void IncreaseIndirectionDepth()
            {
                this.root.IndirectionDepth = ++this.indirectionDepth;

                int oldIndexHeadSector = this.indexHeadSector;

                Sector indirectionSector = owner.AllocateIndirectionSector();
                int newIndex = indirectionSector.Index;

                this.SetIndexHeadSector(newIndex);

                // The new head was just allocated and is already modified, so this write does not
                // relocate it.
                owner.WriteIndirectionIntModify(indexHeadSector, 0, oldIndexHeadSector);

                // The path arrays must match the new depth before the next descent.
                lastIndirectionDiveSector = new int[this.indirectionDepth];
                lastIndirectionDiveIndex = new int[this.indirectionDepth];
            }

            /// <summary>
            /// Overwrites up to the current length first, then appends the rest. The first loop
            /// stops only at the end of the data or of the input, so appending always starts at
            /// Length.
            /// </summary>
            public void Write(byte[] data, int offset, int length)
            {
                // Overwrite previous data
                while ( (length > 0) && ( this.currentPosition < this.length ) )
                {
                    int indexSector = indexHeadSector;

                    int level = this.indirectionDepth;
                    while ( --level >= 0 )
                    {
                        int indirection = (int)(this.currentPosition / SectoredFileSystem.indirectionDiv[level])
                            & SectoredFileSystem.indirectionMask[level];

                        // Remembered for the pointer updates after a copy-on-write.
                        lastIndirectionDiveIndex[level] = indirection;
                        lastIndirectionDiveSector[level] = indexSector;

                        int newSectorLevel = owner.ReadIndirectionInt(indexSector, indirection);
                        indexSector = newSectorLevel;
                    }

                    int offsetInLastSector = (int)(this.currentPosition & SectoredFileSystem.SectorOffsetMask);
                    int bytesLeftInSector = SectoredFileSystem.SectorSize - offsetInLastSector;
                    int writeInCurrentSector = length < bytesLeftInSector ? length : bytesLeftInSector;

                    Sector sector = owner.GetSector(indexSector);

                    // A sector already relocated or allocated in this transaction is modified and
                    // is written in place; a committed one must be copied first.
                    if ( !sector.IsModified )
                    {
                        // Cow-sector
                        sector.CopyOnWrite();

                        int newIndex = sector.Index;

                        // Copy-on-write
                        // So stepback

                        int prevIndex = newIndex;
                        // Walks up from the lowest indirection level, writing the child's new
                        // index into each parent. A parent already modified keeps its index, so
                        // everything above it already points there and the walk stops. Otherwise
                        // the parent moves as well, and its new index goes up to the next level.
                        // At depth 2, say, data 10→50, level-0 sector 7→51 and head 3→52 end with
                        // head 52; at depth 0 the data sector itself becomes the head.
                        for ( int loop = 0 ; loop <= this.indirectionDepth ; loop++ )
                        {
                            if ( loop < this.indirectionDepth )
                            {
                                int indirectionLoop = lastIndirectionDiveIndex[loop];
                                int sectorIndexLoop = lastIndirectionDiveSector[loop];

                                int writtenIndex = owner.WriteIndirectionIntModify(sectorIndexLoop, indirectionLoop, prevIndex);
                                // Indirection sector kept its index - upper levels are unchanged
                                if ( writtenIndex == sectorIndexLoop )
                                    break;

                                prevIndex = writtenIndex;
                            }
                            else
                            {
                                // Changing head sector
                                this.SetIndexHeadSector(prevIndex);
                            }
                        }
                    }

                    byte[] sectorData = sector.RawData;

                    Array.Copy(data, offset, sectorData, offsetInLastSector, writeInCurrentSector);

                    length -= writeInCurrentSector;
                    offset += writeInCurrentSector;
                    this.currentPosition += writeInCurrentSector;
                }

                // Do we need to append?
                if ( length > 0 )
                {
                    // Increase indirections if needed
                    while ( this.length + length > SectoredFileSystem.indirectionMaxLength[indirectionDepth] )
                    {
                        // Raises the depth until the final length fits, e.g. a depth-0 block of
                        // 4000 bytes receiving 200 more needs 4200 > 4096 and becomes depth 1.
                        this.IncreaseIndirectionDepth();
                    }

                    while ( length > 0 )
                    {
                        int indexSector = indexHeadSector;

                        int level = this.indirectionDepth;
                        while ( --level >= 0 )
                        {
                            int indirection = (int)(this.currentPosition / SectoredFileSystem.indirectionDiv[level])
                                & SectoredFileSystem.indirectionMask[level];

                            int newSectorLevel = owner.ReadIndirectionInt(indexSector, indirection);

                            // Do we need to create a new sector?
                            if ( newSectorLevel < 0 )
                            {
                                Sector newSector;
                                // Level 0 entries point to data sectors; higher levels need a
                                // fresh indirection sector with every entry -1.
                                if ( level == 0 )
                                {
                                    newSector = owner.AllocateSector();
                                    newSectorLevel = newSector.Index;
                                }
                                else
                                {
                                    newSector = owner.AllocateIndirectionSector();
                                    newSectorLevel = newSector.Index;
                                }

                                // The entry was -1, so it is filled in place and the parent is
                                // flagged appended rather than relocated.
                                owner.WriteIndirectionIntAppend(indexSector, indirection, newSectorLevel);
                            }
                            indexSector = newSectorLevel;
                        }

                        int offsetInLastSector = (int)(this.currentPosition & SectoredFileSystem.SectorOffsetMask);
                        int bytesLeftInSector = SectoredFileSystem.SectorSize - offsetInLastSector;
                        int writeInCurrentSector = length < bytesLeftInSector ? length : bytesLeftInSector;

                        Sector sector = owner.GetSector(indexSector);
                        byte[] sectorData = sector.RawData;

                        Array.Copy(data, offset, sectorData, offsetInLastSector, writeInCurrentSector);

                        // Takes the sector out of the purge list so the new bytes stay cached
                        // until commit writes them.
                        sector.FlagAppend();

                        offset += writeInCurrentSector;
                        this.currentPosition += writeInCurrentSector;
                        length -= writeInCurrentSector;
                    }
                    // Length is set once after the loop, which also writes it through to the root.
                    this.SetLength(this.currentPosition);
                }
            }


            /// <summary>
            /// Unregisters from the cache sizing once; later calls do nothing.
            /// </summary>
            public void Close()
            {
                using ( owner.syncRootObject.Lock() )
                {
                    if ( !isClosed )
                        owner.RemoveActiveDataBlock(this);
                    isClosed = true;
                }
            }
        }

        private class TransactionInterfaceImpl : ITransactionInterface
        {
            #region ITransactionInterface Members

            public void BeginTransaction()
            {

            }

            public void EndTransaction()
            {

            }

            public Transaction CreateTransaction()
            {
                return null;
            }


            #endregion
        }

        /// <summary>
        /// Cached copy of one sector. index is where it will be written, and after CopyOnWrite
        /// indexOldSector is where it was read from. Modified or appended sectors are kept out of
        /// purgableSectors until WriteModifiedSectors writes them and ClearModified makes them
        /// purgeable again.
        /// </summary>
        private class Sector
        {
            private SectoredFileSystem owner;

            private byte[] rawData;

            private int index;

            private int indexOldSector;
            private bool hasBeenAppended;
            private bool hasBeenModified;

            private GaltaVan.Util.LinkedListEntry purgableEntry;

            internal Sector(SectoredFileSystem owner, int index, bool isModified)
            {
                this.owner = owner;
                this.index = index;

                this.hasBeenModified = isModified;

                this.indexOldSector = -1;
                this.rawData = new byte[SectoredFileSystem.SectorSize];

                owner.activeSectors.Add(index, this);
                if ( !this.hasBeenModified )
                    this.purgableEntry = owner.purgableSectors.AddLast(this);
            }

            /// <summary>
            /// Used by ReadSector: the buffer is a pooled array and the sector starts clean and
            /// purgeable.
            /// </summary>
            internal Sector(SectoredFileSystem owner, int index, byte[] rawData)
            {
                this.owner = owner;
                this.index = index;

                this.indexOldSector = -1;
                this.rawData = rawData;

                owner.activeSectors.Add(index, this);
                this.purgableEntry = owner.purgableSectors.AddLast(this);
            }

            internal byte[] RawData
            {
                get
                {
                    return rawData;
                }
            }

            internal bool IsAppended
            {
                get
                {
                    return hasBeenAppended;
                }
            }

            internal bool IsModified
            {
                get
                {
                    return hasBeenModified;
                }
            }

            internal int IndexOldSector
            {
                get
                {
                    return indexOldSector;
                }
            }
            internal int Index
            {
                get
                {
                    return index;
                }
            }

            /// <summary>
            /// Appended bytes are not yet on disk, so the sector may not be evicted.
            /// </summary>
            internal void FlagAppend()
            {
                hasBeenAppended = true;

                if ( this.purgableEntry != null )
                {
                    owner.purgableSectors.Remove(this.purgableEntry);
                    this.purgableEntry = null;
                }
            }

            /// <summary>
            /// Moves this copy to a newly allocated index. The old index is kept in indexOldSector
            /// and queued as a pending free. The sector stays in activeSectors under the old index
            /// and is added to redirectedSectors under the new one. It also leaves the purge list
            /// so it cannot be evicted before commit.
            /// </summary>
            internal void CopyOnWrite()
            {
                this.owner.AcquireWriteRights();

                this.indexOldSector = this.index;
                this.hasBeenModified = true;

                if ( this.purgableEntry != null )
                {
                    owner.purgableSectors.Remove(this.purgableEntry);
                    this.purgableEntry = null;
                }

                this.index = owner.AllocateSectorIndex();

                owner.redirectedSectors.Add(this.index, this);

                owner.PendingDeallocateSectorIndex(this.indexOldSector);
            }

            /// <summary>
            /// Called after the sector is written; it becomes an ordinary clean cached sector at
            /// its current index.
            /// </summary>
            internal void ClearModified()
            {
                this.indexOldSector = -1;
                this.hasBeenModified = false;
                this.hasBeenAppended = false;

                this.purgableEntry = owner.purgableSectors.AddLast(this);
            }

            /// <summary>
            /// A relocated sector is registered under both indices, so both entries are removed;
            /// otherwise only its own index is.
            /// </summary>
            internal void Dispose()
            {
                if ( indexOldSector >= 0 )
                {
                    owner.activeSectors.Remove(indexOldSector);
                    owner.redirectedSectors.Remove(index);
                }
                else
                {
                    owner.activeSectors.Remove(index);
                }
                if ( purgableEntry != null )
                {
                    owner.purgableSectors.Remove(purgableEntry);
                    purgableEntry = null;
                }
                // The buffer goes back to the pool and rawData is nulled, so the Sector holds no
                // data after disposal.
                sectorBytePool.returnObjectSynchronized(rawData);
                rawData = null;
            }

        }
        /// <summary>
        /// In-memory form of the 16-byte record, shared by reference between a directory entry and
        /// its ActiveDataBlockRoot so both see the same updates.
        /// </summary>
        private class DataBlockInfo
        {
            internal int indirectionDepth;
            internal int indexHeadSector;
            internal long length;

            internal DataBlockInfo(int indirectionDepth, int indexHeadSector, long length)
            {
                this.indirectionDepth = indirectionDepth;
                this.indexHeadSector = indexHeadSector;
                this.length = length;
            }
        }

        /// <summary>
        /// Depth (4) + head sector (4) + length (8) = 16 bytes.
        /// </summary>
        const int DataBlockInfoSize = 4 + 4 + 8;

        /// <summary>
        /// Byte offsets of the three fields inside the record, as written by StreamDataBlockInfo.
        /// </summary>
        const int OffsetDataBlockIndirectionDepth = 0;
        const int OffsetDataBlockIndexHeadSector = 4;
        const int OffsetDataBlockLength = 8;

        /// <summary>
        /// Bit 0 of an entry's flag word marks a subdirectory.
        /// </summary>
        const int BitCodeDirectory = 0x01;

        /// <summary>
        /// Raised at the end of every Commit call, whether or not anything was written.
        /// </summary>
        public event EventHandler OnCommit;
    }
}
