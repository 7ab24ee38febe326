/*
 * Keeps one audit stream, holding the entries of a single AuditEntryType, spread over a set of
 * on-disk audit files in which one active file receives writes and the older files are committed.
 * At startup, AddAuditFile is called for each header found and then EndInit pairs the headers into
 * files, deletes leftover pieces, checks that entry numbers do not overlap, and picks or creates
 * the active file. EndInit must run before entries are added, because it creates the active file
 * and the write timer. AddEntry queues entries under the shared entriesLock, and a thread-pool
 * work item or a 5-second timer drains the queue into the active file, committing or flushing it
 * when its intervals elapse. The pendingEntryWrite flag lets one writer run at a time, and
 * GetEntries and Dispose wait on it until ReleaseEntryWrite pulses the lock.
 */
using System;
using System.Threading;
using System.Collections;

using GaltaVan;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Experiments;

namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// Owns the ordered file list, the active file and the queue of entries not yet written for one
	/// stream. auditFiles.SyncRoot guards work on the files. The caller-supplied entriesLock guards
	/// the queue, pendingEntryWrite, disposed and auditStreamFailed, and is also the monitor used
	/// for Monitor.Wait and PulseAll.
	/// </summary>
	internal class GlobalAuditStream
	{
        /// <summary>
        /// Only stores its arguments; no file is opened and no timer exists until EndInit runs.
        /// Because entriesLock comes from the caller, any other code that locks the same object
        /// also blocks queueing and searching here.
        /// </summary>
        internal GlobalAuditStream(string auditName, AuditEntryType streamType,
            object entriesLock, string auditFilesFolder)
        {
            this.auditName = auditName;
            this.streamType = streamType;
            this.entriesLock = entriesLock;
            this.auditFilesFolder = auditFilesFolder;
        }

        internal string AuditName { get { return this.auditName; } }

        internal AuditEntryType StreamType { get { return this.streamType; } }

        /// <summary>
        /// The base name is the audit name followed by the local date and the short time, both in
        /// invariant culture. Invariant "d" gives month/day/year with slashes and "t" gives
        /// hours:minutes with a colon, and those characters are passed through MakeValidFileName
        /// with '-' as the replacement character. The folder, the name and the ".laud" extension
        /// then go to CreateUniqueFilePath, so a second file started in the same minute gets a
        /// different path.
        /// </summary>
        private string GetCommittedFilePath()
        {
            // Uses local DateTime.Now, which is a different clock from the AbsTime values used for
            // the commit decisions.
            DateTime now = DateTime.Now;
            string fileBaseName = auditName + " "
                + now.ToString("d", System.Globalization.CultureInfo.InvariantCulture)
                + " "
                + now.ToString("t", System.Globalization.CultureInfo.InvariantCulture);

            fileBaseName = FileUtilities.MakeValidFileName( fileBaseName, '-' );

            string committedFilePath =
                FileUtilities.CreateUniqueFilePath( this.auditFilesFolder,
                fileBaseName, ".laud" );

            return committedFilePath;
        }

        /// <summary>
        /// Rotates the active file. It commits the current file and puts the committed result in
        /// the list in place of the active one, or just drops it when Commit returns null. It then
        /// opens a new committed file at a fresh path, wraps it in a new ActiveAuditFile and
        /// appends that. Appending keeps the active file last in auditFiles, which the newest-first
        /// search in GetEntries relies on. WriteEntries calls this while it already holds SyncRoot,
        /// which works because Monitor locks are reentrant.
        /// </summary>
        private void CommitActiveAuditFile()
        {
            lock( this.auditFiles.SyncRoot )
            {
                CommittedAuditFile committedFile = this.activeAuditFile.Commit();

                // Remove runs before the committed file is added, so the list never holds both
                // objects for the same file at once.
                this.auditFiles.Remove( this.activeAuditFile );

                if( committedFile != null )
                    this.auditFiles.Add( committedFile );

                // Each rotation gets a new path, so an existing committed file is never reused as
                // the backing of the new active file here; only EndInit reopens a recent one.
                string committedFilePath = GetCommittedFilePath();
                committedFile = new CommittedAuditFile( committedFilePath, this.auditName );
                this.activeAuditFile = new ActiveAuditFile( committedFile );
                this.auditFiles.Add( this.activeAuditFile );
            }
        }

        /// <summary>
        /// Takes SyncRoot so that a flush never interleaves with WriteEntries or with a rotation on
        /// the same active file.
        /// </summary>
        private void FlushActiveAuditFile()
        {
            lock( this.auditFiles.SyncRoot )
            {
                this.activeAuditFile.Flush();
            }
        }

        /// <summary>
        /// Groups the headers found at startup by FileId, so that the pieces belonging to one
        /// logical file meet in a single FileEntry. The Hashtable indexer yields null for a missing
        /// key, which is what makes the first header for an id create the entry. This must be
        /// called for every header before EndInit, which consumes fileEntries.
        /// </summary>
        internal void AddAuditFile( AuditFileHeader fileHeader )
        {
            FileEntry entry = this.fileEntries[fileHeader.FileId] as FileEntry;

            if( entry == null )
            {
                entry = new FileEntry();
                this.fileEntries[fileHeader.FileId] = entry;
            }

            entry.AddFile( fileHeader );
        }

        /// <summary>
        /// Builds the in-memory file list from the headers collected by AddAuditFile and returns
        /// the highest LastEntryNo found, or 0 when there are no files. That return value lets the
        /// caller continue the numbering of entries. Only the last file can stay active; every
        /// other active file is committed. An overlap in entry numbers throws AuditTrailException
        /// after the file list has been changed. The timer is started only on success.
        /// </summary>
        internal long EndInit()
        {
            // Each FileEntry yields at most one file. A file with no entries is deleted from disk
            // instead of being listed. Then every header that the FileEntry did not use is
            // deleted, even when CreateAuditFile returned null.
            foreach( FileEntry entry in this.fileEntries.Values )
            {
                AuditFile file = entry.CreateAuditFile();
                if( file != null && file.EntriesCount > 0 )
                    this.auditFiles.Add( file );
                else if( file != null )
                    file.Delete();

                entry.DeleteUnusedFiles();
            }

            // Sorts ascending by FirstEntryNo, so the walk below goes from the newest file to the
            // oldest.
            this.auditFiles.Sort( new AuditFileComparer() );

            bool passedLastNumber = false;
            bool firstFile = true;
            long prevFirstEntryNo = long.MaxValue;
            long lastEntryNo = 0;
            // Walks backward so that firstFile is true only for the file with the highest
            // FirstEntryNo.
            for( int i = this.auditFiles.Count; --i >= 0; )
            {
                AuditFile file = (AuditFile)this.auditFiles[i];
                if( file is ActiveAuditFile )
                {
                    ActiveAuditFile activeFile = (ActiveAuditFile)file;
                    // An active file is kept as the active one only if it is the newest file, is
                    // not yet due for a commit, and no active file has been chosen. Any other
                    // active file is committed in place, or removed from the list when Commit
                    // returns null. This leaves at most one active file, in the last slot.
                    if( !firstFile || activeFile.NeedsCommit( this.commitInterval ) ||
                        this.activeAuditFile != null )
                    {
                        CommittedAuditFile commitFile = activeFile.Commit();
                        if( commitFile != null )
                            this.auditFiles[i] = commitFile;
                        else
                            this.auditFiles.RemoveAt( i );
                    }
                    else
                        this.activeAuditFile = activeFile;
                }

                // Keeps the highest LastEntryNo seen in any file. This is the value the method
                // returns.
                if( file.LastEntryNo > lastEntryNo )
                    lastEntryNo = file.LastEntryNo;

                // Going downward, each file must end before the next higher file begins. For
                // example, files [1..50] and [51..80] pass, because 50 < 51. If the second file
                // started at 50, then 50 >= 50 sets the flag. prevFirstEntryNo starts at
                // long.MaxValue, so the newest file always passes.
                if( file.LastEntryNo >= prevFirstEntryNo )
                    passedLastNumber = true;

                prevFirstEntryNo = file.FirstEntryNo;

                firstFile = false;
            }

            if( passedLastNumber )
                throw new AuditTrailException( "Audit files have overlapping entry numbers." );

            // No active file survived. If the newest file is committed and its earliest entry is
            // still within commitInterval of now, it is reopened as the backing of the new active
            // file; otherwise a fresh file is started. For example, with the default one-day
            // interval, a file whose first entry is three hours old is reused. The cast holds
            // because any active file in the list was either committed above or would have been
            // kept as activeAuditFile.
            if( this.activeAuditFile == null )
            {
                CommittedAuditFile committedFile = null;
                if( this.auditFiles.Count > 0 )
                {
                    CommittedAuditFile lastCommittedFile =
                        (CommittedAuditFile)
                        this.auditFiles[this.auditFiles.Count - 1];
                    // MinEntryTime is turned into a double and the interval is added as
                    // TotalSeconds, so AbsTime's double form is treated as seconds here.
                    double committedTime =
                        lastCommittedFile.MinEntryTime.ToDouble()
                        + this.commitInterval.TotalSeconds;
                    if( AbsTime.FromDouble( committedTime ) > AbsTime.SystemNow )
                    {
                        committedFile = lastCommittedFile;
                        // The reused file is taken out of the list because the new ActiveAuditFile
                        // wrapping it is appended below instead.
                        this.auditFiles.RemoveAt( this.auditFiles.Count - 1 );
                    }
                }

                if( committedFile == null )
                {
                    string committedFilePath = GetCommittedFilePath();
                    committedFile = new CommittedAuditFile( committedFilePath, this.auditName );
                }
                this.activeAuditFile = new ActiveAuditFile( committedFile );
                this.auditFiles.Add( this.activeAuditFile );
            }

            // The timer fires writeTimer_Callback every 5 seconds starting 5 seconds from now.
            // StartTimer then calls Change with the same due time and period.
            this.writeTimer = new TimerEx(
                    new TimerCallback( writeTimer_Callback ), null,
                    TimeSpan.FromSeconds( 5.0 ), TimeSpan.FromSeconds( 5.0 ) );
            StartTimer();
            return lastEntryNo;
        }

        private void StartTimer()
        {
            // Has no effect before EndInit has created the timer, and none after Dispose has
            // cleared it.
            if( this.writeTimer != null )
                this.writeTimer.Change( TimeSpan.FromSeconds( 5.0 ), TimeSpan.FromSeconds( 5.0 ) );
        }

        private void StopTimer()
        {
            // Timeout.Infinite for both due time and period stops the callbacks without disposing
            // the timer.
            if( this.writeTimer != null )
                this.writeTimer.Change( Timeout.Infinite, Timeout.Infinite );
        }

        /// <summary>
        /// The caller must already have set pendingEntryWrite under entriesLock. That makes this
        /// method the only writer until it calls ReleaseEntryWrite, which every exit path except
        /// the initial guard does. It runs on a pool thread, from the timer, or inline from
        /// Dispose. The state argument is not used.
        /// </summary>
        private void WriteEntries( object state )
        {
            try
            {
                dbgLogger.Info( "GlobalAuditStream.WriteEntries begin" );
                if( !this.pendingEntryWrite )
                {
                    dbgLogger.Error("Cannot WriteEntries without flagging a pending write.");
                    // Thrown inside the outer try, so it is only reported there and the flag is
                    // not touched, since it was never set.
                    throw new InvalidOperationException(
                        "Cannot WriteEntries without flagging a pending write." );
                }

                while( true )
                {
                    try
                    {
                        // Takes a snapshot of the queue under entriesLock and writes it without
                        // holding that lock, so AddEntry can keep queueing during slow disk I/O.
                        FullAuditEntry[] entriesToWrite;
                        lock( this.entriesLock )
                        {
                            entriesToWrite = new FullAuditEntry[this.entriesToAdd.Count];
                            this.entriesToAdd.CopyTo( entriesToWrite, 0 );
                        }

                        int numWritten;
                        lock( this.auditFiles.SyncRoot )
                        {
                            numWritten = this.activeAuditFile.WriteEntries( entriesToWrite );
                            // The commit and flush checks run after every batch, so a busy stream
                            // rotates as soon as its interval has elapsed, without waiting for the
                            // timer.
                            if( this.activeAuditFile.NeedsCommit( this.commitInterval ) )
                                CommitActiveAuditFile();
                            else if( this.activeAuditFile.NeedsFlush( this.flushInterval ) )
                                FlushActiveAuditFile();
                        }

                        lock( this.entriesLock )
                        {
                            // Removes exactly numWritten items from the front. Only this writer
                            // ever dequeues and AddEntry only appends, so the first numWritten
                            // items are the ones just written. For example, with 150 queued and
                            // 120 written, 120 are removed and the remaining 30, plus any added
                            // meanwhile, go in the next pass.
                            for( int i = 0; i < numWritten; i++ )
                                this.entriesToAdd.Dequeue();

                            // Stops when the queue is empty, or when a pass wrote nothing, so that
                            // a file which accepts no entries does not make this loop spin. The
                            // flag is cleared while the lock is still held, so no new writer can
                            // slip in between.
                            if( this.entriesToAdd.Count == 0 || numWritten == 0 )
                            {
                                ReleaseEntryWrite();
                                break;
                            }
                        }
                    }
                    catch( Exception e )
                    {
                        // Any failure ends this write cycle and clears the flag. The entries that
                        // were not written stay queued for a later timer tick or for Dispose.
                        ExceptionManager.UnexpectedException( e );
                        ReleaseEntryWrite();
                        break;
                    }
                }
                dbgLogger.Info("GlobalAuditStream.WriteEntries end");
            }
            catch( Exception e )
            {
                ExceptionManager.UnexpectedException( e, true );
            }
        }

        /// <summary>
        /// Clears the single-writer flag. PulseAll wakes every waiter in GetEntries and Dispose,
        /// and each of them rechecks the flag in its own while loop. It is also called while
        /// entriesLock is already held, which is allowed because the monitor is reentrant.
        /// </summary>
        private void ReleaseEntryWrite()
        {
            lock( this.entriesLock )
            {
                this.pendingEntryWrite = false;
                Monitor.PulseAll( this.entriesLock );
            }
        }

        /// <summary>
        /// Sets a failure flag that nothing in this class ever resets, so every later AddEntry
        /// throws. It is called only from AddEntry while entriesLock is held.
        /// </summary>
        private void OnAuditStreamFailed()
        {
            this.auditStreamFailed = true;
        }

        /// <summary>
        /// Validates the entry outside the lock, then queues it under entriesLock. After Dispose,
        /// entries are silently dropped. Once the queue reaches 10000, the stream is marked as
        /// failed and this call and every later one throw. A background write is scheduled only
        /// when the queue reaches 100 and no write is pending. For example, the 100th queued entry
        /// schedules a work item, while the 101st and later ones just wait for that writer's loop.
        /// Below 100 entries, the timer takes care of the writing.
        /// </summary>
        internal void AddEntry( FullAuditEntry entry )
        {
            if( entry == null )
                throw new ArgumentNullException("entry");

            if( entry.EntryType != this.streamType )
                throw new ArgumentException( "Unexpected entry type", "entry" );

            dbgLogger.Info("GlobalAuditStream.AddEntry" + entry.Text);
            lock( this.entriesLock )
            {
                if( this.disposed )
                    return;

                if( this.auditStreamFailed )
                    throw new AuditTrailException(
                        "Cannot add new entries since an error has previously occurred.");

                // The check runs before Enqueue, so the queue holds at most 10000 entries, and the
                // entry that hits the limit is not queued.
                if( this.entriesToAdd.Count >= MaxQueuedEntries )
                {
                    OnAuditStreamFailed();
                    throw new AuditTrailException(
                        "Failed to write entries. The hard disk might be full.");
                }

                this.entriesToAdd.Enqueue( entry );
                if( !this.pendingEntryWrite &&
                    this.entriesToAdd.Count >= MaxPendingEntries )
                {
                    dbgLogger.Info("Queuing GlobalAuditStream.WriteEntries" + entry.Text);
                    this.pendingEntryWrite = true;
                    ThreadPoolEx.QueueUserWorkItem( new WaitCallback( this.WriteEntries ) );
                }
            }
        }

        /// <summary>
        /// Marks the stream disposed, so that AddEntry drops entries and the timer callback
        /// returns. It then loops: wait for any running write, claim the flag, dispose the timer on
        /// the first pass, and drain with WriteEntries, which releases the flag. The loop repeats
        /// while entries remain, for up to 30 seconds in total. If writes keep making no progress,
        /// the entries still queued after 30 seconds are left unwritten. The active file is flushed
        /// at the end but not committed.
        /// </summary>
        public void Dispose()
        {
            if( this.disposed )
                return;

            this.disposed = true;

            TickCount startTime = TickCount.Now;
            bool needsEntryWrites;
            do
            {
                lock( this.entriesLock )
                {
                    while( this.pendingEntryWrite )
                        Monitor.Wait(this.entriesLock);

                    // Claiming the flag here satisfies WriteEntries' precondition and keeps the
                    // timer or a work item from writing at the same time.
                    this.pendingEntryWrite = true;
                }

                if( this.writeTimer != null )
                {
                    this.writeTimer.Dispose();
                    this.writeTimer = null;
                }

                WriteEntries( null );

                lock( this.entriesLock )
                {
                    needsEntryWrites = this.entriesToAdd.Count > 0 &&
                        TickCount.Now - startTime < MaxDisposeTime;
                }
            }
            while( needsEntryWrites );

            FlushActiveAuditFile();
        }

        /// <summary>
        /// Runs every 5 seconds. It decides what to do under entriesLock and does the I/O outside
        /// it. The choice is made in this order: write when 100 or more entries are queued, or when
        /// the oldest queued entry is at least a minute old; otherwise commit if due; otherwise
        /// flush if due. For example, 3 queued entries whose oldest is 61 seconds old trigger a
        /// write. If a write is already pending, this tick does nothing.
        /// </summary>
        private void writeTimer_Callback( object state )
        {
            bool needsWrite = false;
            bool needsCommit = false;
            bool needsFlush = false;
            lock( this.entriesLock )
            {
                if( this.disposed )
                    return;

                if( !this.pendingEntryWrite )
                {
                    // The Queue is FIFO, so Peek returns the oldest queued entry, and its age
                    // decides whether a write is due.
                    if( this.entriesToAdd.Count >= MaxPendingEntries ||
                        ( this.entriesToAdd.Count > 0 &&
                        AbsTime.SystemNow.ToDouble() -
                        ( (FullAuditEntry)this.entriesToAdd.Peek() ).TimeStamp.ToDouble()
                        >= MaxWriteInterval.TotalSeconds ) )
                    {
                        // Each branch claims pendingEntryWrite before the lock is released, so the
                        // action below cannot overlap another writer.
                        this.pendingEntryWrite = true;
                        needsWrite = true;
                    }
                    else if( this.activeAuditFile.NeedsCommit( this.commitInterval ) )
                    {
                        this.pendingEntryWrite = true;
                        needsCommit = true;
                    }
                    else if( this.activeAuditFile.NeedsFlush( this.flushInterval ) )
                    {
                        this.pendingEntryWrite = true;
                        needsFlush = true;
                    }
                }
            }

            if( needsWrite )
                WriteEntries( null );
            else if( needsCommit )
            {
                // In the commit and flush branches, the flag is released in finally, because only
                // WriteEntries releases it on its own.
                try
                {
                    CommitActiveAuditFile();
                }
                finally
                {
                    ReleaseEntryWrite();
                }
            }
            else if( needsFlush )
            {
                try
                {
                    FlushActiveAuditFile();
                }
                finally
                {
                    ReleaseEntryWrite();
                }
            }
        }


        /// <summary>
        /// Returns at most count entries matching filter, either from the oldest end upward from
        /// startEntryNo or from the newest end downward. It waits until no write is pending and
        /// then holds entriesLock for the whole search. That blocks AddEntry, the timer and new
        /// writers until the search ends, so files and queue stay consistent. Compact entries store
        /// per-file integer ids in place of GUIDs, so the filter GUIDs are translated into each
        /// file's ids before comparison.
        /// </summary>
        internal FullAuditEntry[] GetEntries( AuditEntryFilter filter, long startEntryNo,
            int count, AuditSearchOrigin searchOrigin )
        {
            if( filter == null )
                throw new ArgumentNullException("filter");

            dbgLogger.Info("GlobalAuditStream.GetEntries begin");
            lock( this.entriesLock )
            {
                dbgLogger.Info("entriesLock entered");
                while( this.pendingEntryWrite )
                {
                    dbgLogger.Info("A write is pending, waiting for it to finish" );
                    Monitor.Wait( this.entriesLock );
                }

                dbgLogger.Info("Searching for entries" );
                ArrayList entries = new ArrayList();

                // A null array in the filter means no restriction on that field. A set is created
                // only when the array is present, and it is refilled for each file because ids
                // differ between files. Only the keys matter; the values are null.
                IntHashtable userIdFilter =
                    filter.UserIds != null ? new IntHashtable() : null;
                IntHashtable categoryIdFilter =
                    filter.CategoryIds != null ? new IntHashtable() : null;
                IntHashtable objectIdFilter =
                    filter.ObjectIds != null ? new IntHashtable() : null;
                IntHashtable objectIdTypeFilter =
                    filter.ObjectIdTypes != null ? new IntHashtable() : null;
                // Object id types are enum values, not per-file ids, so this set is filled once
                // for the whole search.
                if( filter.ObjectIdTypes != null )
                {
                    for( int i = 0; i < filter.ObjectIdTypes.Length; i++ )
                        objectIdTypeFilter[(int)filter.ObjectIdTypes[i]] = null;
                }
                IntHashtable relatedIdFilter =
                    filter.RelatedObjectIds != null ? new IntHashtable() : null;
                // An entry whose object is in RelatedObjectIds counts only when its number lies in
                // the half-open range from this start to this end.
                long relatedIdStartEntryNo = filter.RelatedObjectsStartEntryNo;
                long relatedIdEndEntryNo = filter.RelatedObjectsEndEntryNo;
                bool onlyNormalContext = filter.OnlyNormalContext;

                // Skips files wholly before the start entry until the first file that can hold it.
                // Later files are not checked again, because the per-entry number test still
                // filters them.
                bool inRange = false;

                if( searchOrigin == AuditSearchOrigin.Oldest )
                {
                    dbgLogger.Info("AuditSeachOrigin.Oldest");
                    foreach( AuditFile file in auditFiles )
                    {
                        if( file.EntriesCount == 0 )
                            continue;

                        if( !inRange )
                        {
                            if( file.LastEntryNo < startEntryNo )
                                continue;

                            inRange = true;

                            if( dbgLogger.IsInfoEnabled )
                            {
                                string filePath;
                                if( file is CommittedAuditFile )
                                    filePath = ( (CommittedAuditFile)file ).FilePath;
                                else
                                    filePath = ( (ActiveAuditFile)file ).EntriesFileHeader.FilePath;

                                dbgLogger.Info( "Start entry found in file: " + filePath );
                            }
                        }
                        else if( dbgLogger.IsInfoEnabled )
                        {
                            string filePath;
                            if( file is CommittedAuditFile )
                                filePath = ( (CommittedAuditFile)file ).FilePath;
                            else
                                filePath = ( (ActiveAuditFile)file ).EntriesFileHeader.FilePath;
                            dbgLogger.Info( "Searching in file: " + filePath );
                        }

                        // A file whose newest entry is at or before StartTime, or whose oldest
                        // entry is after EndTime, is skipped without being opened.
                        if( filter.StartTime.Valid &&
                            file.MaxEntryTime <= filter.StartTime )
                            continue;

                        if( filter.EndTime.Valid &&
                            file.MinEntryTime > filter.EndTime )
                            continue;

                        try
                        {
                            // BeginRead and EndRead are paired by the finally block, so the file
                            // is released even when reading throws. An IOException is reported and
                            // the search moves on to the next file, so results can lack the
                            // entries of an unreadable file.
                            file.BeginRead( AuditFile.ReadDirection.Forward );
                            try
                            {
                                if( filter.UserIds != null )
                                {
                                    userIdFilter.Clear();
                                    for( int i = 0; i < filter.UserIds.Length; i++ )
                                        userIdFilter[file.GetIdFromGuid(
                                            filter.UserIds[i].ToGuid() )] = null;
                                }

                                if( filter.CategoryIds != null )
                                {
                                    categoryIdFilter.Clear();
                                    for( int i = 0; i < filter.CategoryIds.Length; i++ )
                                        categoryIdFilter[file.GetIdFromGuid(
                                            filter.CategoryIds[i] )] = null;
                                }

                                if( filter.ObjectIds != null )
                                {
                                    objectIdFilter.Clear();
                                    for( int i = 0; i < filter.ObjectIds.Length; i++ )
                                        objectIdFilter[file.GetIdFromGuid(
                                            filter.ObjectIds[i] )] = null;
                                }

                                if( filter.RelatedObjectIds != null )
                                {
                                    relatedIdFilter.Clear();
                                    for( int i = 0; i < filter.RelatedObjectIds.Length; i++ )
                                        relatedIdFilter[file.GetIdFromGuid(
                                            filter.RelatedObjectIds[i] )] = null;
                                }

                                // Holds this file's id for the Standard experiment category, which
                                // the onlyNormalContext test compares against.
                                int ecStandardId = file.GetIdFromGuid( ExperimentAuditCategoryIds.
                                    Standard );

                                dbgLogger.Info( "Checking " + file.EntriesCount + " entries" );
                                for( int i = 0; i < file.EntriesCount; i++ )
                                {
                                    AuditFile.CompactEntry compactEntry;
                                    file.ReadEntry( i, out compactEntry );
                                    if( dbgLogger.IsDebugEnabled && this.auditName == "Standard" )
                                        dbgLogger.Debug( "Checking entry: " +
                                            file.GetTextFromId( compactEntry.TextId ) );
                                    // Entry numbers in a file are stored relative to its
                                    // FirstEntryNo. For example, with FirstEntryNo 1000, relative
                                    // number 5 is entry 1005.
                                    long entryNo = file.FirstEntryNo + compactEntry.EntryNo;
                                    if( entryNo < startEntryNo )
                                        continue;

                                    if( filter.EndTime.Valid &&
                                        compactEntry.TimeStamp > filter.EndTime.ToDouble() )
                                        continue;

                                    if( filter.StartTime.Valid &&
                                        compactEntry.TimeStamp < filter.StartTime.ToDouble() )
                                        continue;

                                    // Levels are compared as integers, so an entry passes when its
                                    // level is at least the minimum.
                                    if( compactEntry.Level < (int)filter.MinimumLevel )
                                        continue;

                                    if( userIdFilter != null &&
                                        !userIdFilter.Contains( compactEntry.UserId ) )
                                        continue;

                                    if( categoryIdFilter != null &&
                                        !categoryIdFilter.Contains( compactEntry.CategoryId ) )
                                        continue;

                                    // Applies only when ObjectIds is given. An entry then passes
                                    // if its object id is listed, if its object id type is in
                                    // ObjectIdTypes, or if it is a related object inside the
                                    // related range. Without ObjectIds, neither ObjectIdTypes nor
                                    // RelatedObjectIds restricts anything here.
                                    if( objectIdFilter != null &&
                                        !objectIdFilter.Contains( compactEntry.ObjectId) &&
                                        !( objectIdTypeFilter != null &&
                                        objectIdTypeFilter.Contains( (int)AuditFile.GetObjectIdType(
                                        compactEntry.ObjectIdTypeAndEntryContext ) ) ) &&
                                        !( relatedIdFilter != null &&
                                        relatedIdFilter.Contains( compactEntry.ObjectId ) &&
                                        entryNo >= relatedIdStartEntryNo &&
                                        entryNo < relatedIdEndEntryNo ) )
                                        continue;

                                    if( onlyNormalContext )
                                    {
                                        AuditEntryContext context =
                                            AuditFile.GetAuditEntryContext( compactEntry.
                                            ObjectIdTypeAndEntryContext );

                                        // Keeps an entry when its context is 0, or when its
                                        // context is Standard and its category is the Standard
                                        // experiment category; every other entry is dropped.
                                        if( context != 0 &&
                                            ( context != AuditEntryContext.Standard ||
                                            compactEntry.CategoryId != ecStandardId ) )
                                            continue;
                                    }

                                    // Rebuilds the full entry. The source time is the stored
                                    // timestamp plus its delta, and ids and text ids are mapped
                                    // back to GUIDs and strings through this file's tables.
                                    FullAuditEntry newEntry = new FullAuditEntry(
                                        AbsTime.FromDouble(
                                        compactEntry.TimeStamp ),
                                        AbsTime.FromDouble(
                                        compactEntry.TimeStamp +
                                        compactEntry.SourceTimeStampDelta),
                                        file.FirstEntryNo + compactEntry.EntryNo,
                                        file.GetGuidFromId(
                                        compactEntry.CategoryId ),
                                        this.streamType,
                                        new UserId( file.GetGuidFromId(
                                        compactEntry.UserId ) ),
                                        file.GetGuidFromId( compactEntry.ObjectId ),
                                        AuditFile.GetObjectIdType( compactEntry.
                                        ObjectIdTypeAndEntryContext ),
                                        file.GetTextFromId( compactEntry.TextId ),
                                        file.GetTextFromId(
                                        compactEntry.DetailsTextId ),
                                        (AuditLevel)compactEntry.Level,
                                        AuditFile.GetAuditEntryContext(
                                        compactEntry.ObjectIdTypeAndEntryContext ) );

                                    if( dbgLogger.IsDebugEnabled && this.auditName == "Standard" )
                                        dbgLogger.Debug( "Entry found" );

                                    entries.Add( newEntry );
                                    // Stops reading this file once the limit is reached; the check
                                    // after the try stops the file loop as well.
                                    if( entries.Count >= count )
                                        break;
                                }

                            }
                            finally
                            {
                                file.EndRead();
                            }
                        }
                        catch( System.IO.IOException e )
                        {
                            ExceptionManager.UnexpectedException( e, true );
                        }

                        if( entries.Count >= count )
                            break;
                    }

                    // Queued entries are in no file yet, so they come after the file results. They
                    // are matched with filter.Filter on the full entry instead of the compact-id
                    // tests.
                    if( entries.Count < count )
                    {
                        foreach( FullAuditEntry newEntry in this.entriesToAdd )
                        {
                            if( dbgLogger.IsDebugEnabled )
                                dbgLogger.Debug( "Checking pending entry: " +
                                    newEntry.Text );

                            if( newEntry.EntryNo < startEntryNo )
                                continue;

                            if( !filter.Filter( newEntry ) )
                                continue;

                            dbgLogger.Debug( "Pending entry found" );
                            entries.Add( newEntry );
                            if( entries.Count >= count )
                                break;
                        }
                    }
                }
                else
                {
                    dbgLogger.Info("AuditSeachOrigin.Newest");
                    // A Queue cannot be walked backward, so it is copied to an array and read from
                    // the end, giving newest-first order. Entries numbered above startEntryNo are
                    // skipped.
                    FullAuditEntry[] ents = new FullAuditEntry[this.entriesToAdd.Count];
                    this.entriesToAdd.CopyTo(ents, 0);
                    for (int i = ents.Length; --i >= 0;)
                    {
                        FullAuditEntry newEntry = ents[i];
                        if (dbgLogger.IsDebugEnabled)
                            dbgLogger.Debug("Checking pending entry: " + newEntry.Text);

                        if (newEntry.EntryNo > startEntryNo)
                            continue;

                        if (filter != null && !filter.Filter(newEntry))
                            continue;

                        dbgLogger.Debug("Pending entry found");
                        entries.Add(newEntry);
                        if (entries.Count >= count)
                            break;
                    }

                    // Walks the files newest-first, relying on auditFiles being sorted with the
                    // active file last. The loop condition stops once count entries have been
                    // collected.
                    for( int i = auditFiles.Count; --i >= 0 && entries.Count < count; )
                    {
                        AuditFile file = (AuditFile)auditFiles[i];
                        if( file.EntriesCount == 0 )
                            continue;

                        if( !inRange )
                        {
                            // Skips files that begin after startEntryNo until the first file that
                            // can hold it.
                            if( file.FirstEntryNo > startEntryNo )
                                continue;

                            inRange = true;

                            if( dbgLogger.IsInfoEnabled )
                            {
                                string filePath;
                                if( file is CommittedAuditFile )
                                    filePath = ( (CommittedAuditFile)file ).FilePath;
                                else
                                    filePath = ( (ActiveAuditFile)file ).EntriesFileHeader.FilePath;

                                dbgLogger.Info( "Start entry found in file: " + filePath );
                            }
                        }
                        else if( dbgLogger.IsInfoEnabled )
                        {
                            string filePath;
                            if( file is CommittedAuditFile )
                                filePath = ( (CommittedAuditFile)file ).FilePath;
                            else
                                filePath = ( (ActiveAuditFile)file ).EntriesFileHeader.FilePath;
                            dbgLogger.Info( "Searching in file: " + filePath );
                        }

                        if( filter.StartTime.Valid &&
                            file.MaxEntryTime <= filter.StartTime )
                            continue;

                        if( filter.EndTime.Valid &&
                            file.MinEntryTime > filter.EndTime )
                            continue;

                        try
                        {
                            file.BeginRead( AuditFile.ReadDirection.Backward );
                            try
                            {
                                if( filter.UserIds != null )
                                {
                                    userIdFilter.Clear();
                                    for( int j = 0; j < filter.UserIds.Length; j++ )
                                        userIdFilter[file.GetIdFromGuid(
                                            filter.UserIds[j].ToGuid() )] = null;
                                }

                                if( filter.CategoryIds != null )
                                {
                                    categoryIdFilter.Clear();
                                    for( int j = 0; j < filter.CategoryIds.Length; j++ )
                                        categoryIdFilter[file.GetIdFromGuid(
                                            filter.CategoryIds[j] )] = null;
                                }

                                if( filter.ObjectIds != null )
                                {
                                    objectIdFilter.Clear();
                                    for( int j = 0; j < filter.ObjectIds.Length; j++ )
                                        objectIdFilter[file.GetIdFromGuid(
                                            filter.ObjectIds[j] )] = null;
                                }

                                if( filter.RelatedObjectIds != null )
                                {
                                    relatedIdFilter.Clear();
                                    for( int j = 0; j < filter.RelatedObjectIds.Length; j++ )
                                        relatedIdFilter[file.GetIdFromGuid(
                                            filter.RelatedObjectIds[j] )] = null;
                                }

                                int ecStandardId = file.GetIdFromGuid( ExperimentAuditCategoryIds.
                                    Standard );

                                dbgLogger.Info( "Checking " + file.EntriesCount + " entries" );
                                // Reads the entries from last to first, so the result keeps
                                // descending order across the queue and the files.
                                for( int j = file.EntriesCount; --j >= 0; )
                                {
                                    AuditFile.CompactEntry compactEntry;
                                    file.ReadEntry( j, out compactEntry );
                                    if( dbgLogger.IsDebugEnabled && this.auditName == "Standard" )
                                        dbgLogger.Debug( "Checking entry: " +
                                            file.GetTextFromId( compactEntry.TextId ) );
                                    long entryNo = file.FirstEntryNo + compactEntry.EntryNo;
                                    if( entryNo > startEntryNo )
                                        continue;

                                    if( filter.EndTime.Valid &&
                                        compactEntry.TimeStamp > filter.EndTime.ToDouble() )
                                        continue;

                                    if( filter.StartTime.Valid &&
                                        compactEntry.TimeStamp < filter.StartTime.ToDouble() )
                                        continue;

                                    if( compactEntry.Level < (int)filter.MinimumLevel )
                                        continue;

                                    if( userIdFilter != null &&
                                        !userIdFilter.Contains( compactEntry.UserId ) )
                                        continue;

                                    if( categoryIdFilter != null &&
                                        !categoryIdFilter.Contains( compactEntry.CategoryId ) )
                                        continue;

                                    if( objectIdFilter != null &&
                                        !objectIdFilter.Contains( compactEntry.ObjectId) &&
                                        !( objectIdTypeFilter != null &&
                                        objectIdTypeFilter.Contains( (int)AuditFile.GetObjectIdType(
                                        compactEntry.ObjectIdTypeAndEntryContext ) ) ) &&
                                        !( relatedIdFilter != null &&
                                        relatedIdFilter.Contains( compactEntry.ObjectId ) &&
                                        entryNo >= relatedIdStartEntryNo &&
                                        entryNo < relatedIdEndEntryNo ) )
                                        continue;

                                    if( onlyNormalContext )
                                    {
                                        AuditEntryContext context =
                                            AuditFile.GetAuditEntryContext( compactEntry.
                                            ObjectIdTypeAndEntryContext );

                                        if( context != 0 &&
                                            ( context != AuditEntryContext.Standard ||
                                            compactEntry.CategoryId != ecStandardId ) )
                                            continue;
                                    }

                                    FullAuditEntry newEntry = new FullAuditEntry(
                                        AbsTime.FromDouble(
                                        compactEntry.TimeStamp ),
                                        AbsTime.FromDouble(
                                        compactEntry.TimeStamp +
                                        compactEntry.SourceTimeStampDelta),
                                        file.FirstEntryNo + compactEntry.EntryNo,
                                        file.GetGuidFromId(
                                        compactEntry.CategoryId ),
                                        this.streamType,
                                        new UserId( file.GetGuidFromId(
                                        compactEntry.UserId ) ),
                                        file.GetGuidFromId( compactEntry.ObjectId ),
                                        AuditFile.GetObjectIdType( compactEntry.
                                        ObjectIdTypeAndEntryContext ),
                                        file.GetTextFromId( compactEntry.TextId ),
                                        file.GetTextFromId(
                                        compactEntry.DetailsTextId ),
                                        (AuditLevel)compactEntry.Level,
                                        AuditFile.GetAuditEntryContext(
                                        compactEntry.ObjectIdTypeAndEntryContext ) );

                                    if( dbgLogger.IsDebugEnabled && this.auditName == "Standard" )
                                        dbgLogger.Debug( "Entry found" );

                                    entries.Add( newEntry );
                                    if( entries.Count >= count )
                                        break;
                                }

                            }
                            finally
                            {
                                file.EndRead();
                            }
                        }
                        catch( System.IO.IOException e )
                        {
                            ExceptionManager.UnexpectedException( e, true );
                        }
                    }
                }

                dbgLogger.Info("GetEntries end.");
                // ToArray with the element type gives a typed FullAuditEntry array, which is empty
                // when nothing matched.
                return (FullAuditEntry[])entries.ToArray( typeof( FullAuditEntry ) );
            }
        }

        string auditName;
        AuditEntryType streamType;

        string auditFilesFolder;
        /// <summary>
        /// Sorted ascending by FirstEntryNo, with the active file always last. Its SyncRoot is the
        /// lock used for all file operations.
        /// </summary>
        ArrayList auditFiles = new ArrayList();

        /// <summary>
        /// Defaults are one day for commit and one hour for flush. No member shown here changes
        /// them.
        /// </summary>
        TimeSpan commitInterval = DefaultCommitInterval;
        TimeSpan flushInterval = DefaultFlushInterval;
        /// <summary>
        /// Set by EndInit and replaced on each rotation by CommitActiveAuditFile.
        /// </summary>
        ActiveAuditFile activeAuditFile;

        /// <summary>
        /// FIFO of FullAuditEntry objects that have been accepted but not yet written; it is
        /// guarded by entriesLock.
        /// </summary>
        Queue entriesToAdd = new Queue();
        /// <summary>
        /// Maps FileId to FileEntry. It is filled by AddAuditFile and consumed by EndInit.
        /// </summary>
        Hashtable fileEntries = new Hashtable();
        object entriesLock;
        /// <summary>
        /// When true, exactly one of a background write, a timer action or Dispose owns the active
        /// file. Other writers skip their turn or wait while it is set.
        /// </summary>
        bool pendingEntryWrite = false;

        TimerEx writeTimer;
        bool auditStreamFailed = false;
        /// <summary>
        /// Volatile because Dispose reads it before taking any lock.
        /// </summary>
        volatile bool disposed;

        /// <summary>
        /// With 100 queued entries a write starts; with 10000 the stream fails. Dispose keeps
        /// draining for up to 30 seconds, and the timer writes any entry queued for at least a
        /// minute.
        /// </summary>
        const int MaxPendingEntries = 100;
        const int MaxQueuedEntries = 10000;
        static readonly TimeSpan MaxDisposeTime = TimeSpan.FromSeconds( 30 );
        static readonly TimeSpan MaxWriteInterval = TimeSpan.FromMinutes( 1 );
        static readonly TimeSpan DefaultCommitInterval = TimeSpan.FromDays( 1 );
        static readonly TimeSpan DefaultFlushInterval = TimeSpan.FromHours( 1 );

        static GaltaVan.Diagnostics.IDetailedLogger dbgLogger =
            GaltaVan.Diagnostics.LoggerManager.GetLogger( typeof( GlobalAuditStream ) );

        /// <summary>
        /// Orders files by FirstEntryNo with explicit comparisons instead of subtracting longs,
        /// which could overflow when the result is cast to int.
        /// </summary>
        private sealed class AuditFileComparer : IComparer
        {
            #region IComparer Members

            public int Compare(object x, object y)
            {
                AuditFile xx = (AuditFile)x;
                AuditFile yy = (AuditFile)y;

                if( xx.FirstEntryNo == yy.FirstEntryNo )
                    return 0;
                
                if( xx.FirstEntryNo < yy.FirstEntryNo )
                    return -1;
                
                return 1;
            }

            #endregion
        }

        /// <summary>
        /// Collects the headers that share one FileId. It keeps one committed header, the one with
        /// the highest LastEntryNo, and moves the superseded committed headers to unusedFiles.
        /// Uncommitted headers are sorted into four lists by the first nonzero offset, checked in
        /// the order entries, string indices, string data and guids. A header with none of these
        /// offsets is ignored and is not deleted.
        /// </summary>
        private class FileEntry
        {
            internal AuditFileHeader committedFileHeader;

            internal void AddFile( AuditFileHeader fileHeader )
            {
                if( fileHeader.IsCommitted )
                {
                    if( this.committedFileHeader == null )
                    {
                        this.committedFileHeader = fileHeader;
                    }
                    else if( fileHeader.LastEntryNo > this.committedFileHeader.LastEntryNo )
                    {
                        this.unusedFiles.Add( this.committedFileHeader );
                        this.committedFileHeader = fileHeader;
                    }
                    else
                        this.unusedFiles.Add( fileHeader );
                }
                else if( fileHeader.EntriesHeaderOffset != 0 )
                    this.entriesFileHeaders.Add( fileHeader );
                else if( fileHeader.StringIndicesHeaderOffset != 0 )
                    this.stringIndicesFileHeaders.Add( fileHeader );
                else if( fileHeader.StringDataHeaderOffset != 0 )
                    this.stringDataFileHeaders.Add( fileHeader );
                else if( fileHeader.GuidsHeaderOffset != 0 )
                    this.guidsFileHeaders.Add( fileHeader );
            }

            /// <summary>
            /// Returns the first header with exactly this LastEntryNo, or null when there is none.
            /// </summary>
            AuditFileHeader GetFileHeader( ArrayList fileHeaders, long lastEntryNo )
            {
                foreach( AuditFileHeader header in fileHeaders )
                {
                    if( header.LastEntryNo == lastEntryNo )
                        return header;
                }

                return null;
            }

            /// <summary>
            /// Returns null when no committed header was seen. In that case EndInit lists nothing
            /// and DeleteUnusedFiles removes all the uncommitted pieces. Otherwise it picks the
            /// entries header with the highest LastEntryNo, not below the committed one, whose
            /// three companion headers share that same number. For example, with committed 200 and
            /// entries headers 180, 250 and 300, where 300 lacks a guids header, 250 is chosen. The
            /// chosen headers are removed from the lists so they are not deleted.
            /// </summary>
            internal AuditFile CreateAuditFile()
            {
                if( this.committedFileHeader == null )
                    return null;

                AuditFileHeader entriesFileHeader = null;
                AuditFileHeader stringIndicesFileHeader = null;
                AuditFileHeader stringDataFileHeader = null;
                AuditFileHeader guidsFileHeader = null;
                long maxLastEntryNo = this.committedFileHeader.LastEntryNo;

                // Find the latest (in terms of LastEntryNo) uncommitted file
                // header with associated file headers.
                foreach( AuditFileHeader header in this.entriesFileHeaders )
                {
                    if( header.LastEntryNo < maxLastEntryNo )
                        continue;

                    AuditFileHeader stringIndicesHeader = GetFileHeader(
                        this.stringIndicesFileHeaders, header.LastEntryNo );
                    AuditFileHeader stringDataHeader = GetFileHeader(
                        this.stringDataFileHeaders, header.LastEntryNo );
                    AuditFileHeader guidsHeader = GetFileHeader(
                        this.guidsFileHeaders, header.LastEntryNo );

                    if( stringIndicesHeader != null &&
                        stringDataHeader != null &&
                        guidsHeader != null )
                    {
                        entriesFileHeader = header;
                        stringIndicesFileHeader = stringIndicesHeader;
                        stringDataFileHeader = stringDataHeader;
                        guidsFileHeader = guidsHeader;
                        maxLastEntryNo = header.LastEntryNo;
                    }
                }

                CommittedAuditFile committedAuditFile =
                    new CommittedAuditFile( this.committedFileHeader );
                // Clearing the committed header hands it over to the new file, so
                // DeleteUnusedFiles will not delete it.
                this.committedFileHeader = null;

                if( entriesFileHeader != null )
                {
                    this.entriesFileHeaders.Remove( entriesFileHeader );
                    this.stringIndicesFileHeaders.Remove( stringIndicesFileHeader );
                    this.stringDataFileHeaders.Remove( stringDataFileHeader );
                    this.guidsFileHeaders.Remove( guidsFileHeader );
                    return new ActiveAuditFile( committedAuditFile, entriesFileHeader,
                        stringIndicesFileHeader, stringDataFileHeader, guidsFileHeader );
                }

                return committedAuditFile;
            }

            /// <summary>
            /// These lists hold the uncommitted headers of each kind. Whatever CreateAuditFile does
            /// not use remains in them and is deleted later.
            /// </summary>
            internal ArrayList entriesFileHeaders = new ArrayList();
            internal ArrayList stringIndicesFileHeaders = new ArrayList();
            internal ArrayList stringDataFileHeaders = new ArrayList();
            internal ArrayList guidsFileHeaders = new ArrayList();
            internal ArrayList unusedFiles = new ArrayList();

            /// <summary>
            /// Deletes every file still referenced by this entry. In EndInit it runs after
            /// CreateAuditFile has cleared the committed header and removed the headers it used, so
            /// only superseded or incomplete pieces are deleted there.
            /// </summary>
            internal void DeleteUnusedFiles()
            {
                if( this.committedFileHeader != null )
                    AuditFile.SafeDelete( this.committedFileHeader.FilePath );

                foreach( AuditFileHeader header in this.unusedFiles )
                    AuditFile.SafeDelete( header.FilePath );

                foreach( AuditFileHeader header in this.entriesFileHeaders )
                    AuditFile.SafeDelete( header.FilePath );

                foreach( AuditFileHeader header in this.stringIndicesFileHeaders )
                    AuditFile.SafeDelete( header.FilePath );

                foreach( AuditFileHeader header in this.stringDataFileHeaders )
                    AuditFile.SafeDelete( header.FilePath );

                foreach( AuditFileHeader header in this.guidsFileHeaders )
                    AuditFile.SafeDelete( header.FilePath );
            }

        }
    }
}
