/*
 * Copies a source history table into a destination table and keeps copying as the source grows.
 * Construction builds the column list from the source and prepares the destination. Start copies
 * existing rows from a start time, starts a table reducer on the destination and subscribes to the
 * source. The subscriber then feeds every appended source row through addLine. Shift requests
 * either apply at once or, with linger, wait in a queue until the source begins a new segment.
 * Stop flags the subscriber to unsubscribe at its next notification and stops the reducer.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Experiments.Histories;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.DataSets;

namespace GaltaVan.LabAssistant.Experiments
{

    public sealed class TableHistoryExtractor : ExperimentTableBuilder, IDoubleHistoryExtractor
    {
        SourceHistory sourceHistory;

        /// <summary>
        /// When non-null, every copied non-time column takes this key, and GetSourceColumnKey uses
        /// it to map destination keys back.
        /// </summary>
        string destColumnKey;
        Subscriber subscriber;
        ITableReducerInterface reducer;

        bool copyPredefinedPlots;

        class Subscriber : ValueSubscriberAdapter
        {
            TableHistoryExtractor owner;
            bool shouldStop;

            internal Subscriber(TableHistoryExtractor owner)
            {
                this.owner = owner;
            }

            /// <summary>
            /// Only sets a flag; the actual unsubscription happens in the next valueChanged call.
            /// </summary>
            internal void Stop()
            {
                shouldStop = true;
            }

            /// <summary>
            /// For an append, each row from the first changed index up to the current height
            /// becomes one destination line. For any other change, queued shifts are applied when
            /// the source connection column is empty or its last row is not connected.
            /// </summary>
            public override void valueChanged(Value value, ValueChange change, AbsTime time)
            {
                if (shouldStop)
                {
                    owner.sourceHistory.Table.unSubscribe(this);
                    return;
                }
                if (value != owner.sourceHistory.Table)
                    return;
                TableValue srcTable = owner.sourceHistory.Table;
                TableValue.TableValueChange tableChange =
                    (TableValue.TableValueChange)change;

                if (tableChange.getModificationType() == TableValue.MODIFICATION_APPEND)
                {
                    try
                    {
                        int n = owner.sourceHistory.Table.getHeight();
                        for (int rowIndex = tableChange.getIndexFirstChangedValue(); rowIndex < n; rowIndex++)
                        {
                            // Columns are read by the source key that maps to each destination key.
                            object[] line = new object[owner.NumDstColumns];
                            for (int j = 0; j < line.Length; j++)
                            {
                                string key = owner.GetSourceColumnKey(owner.getDstColumnKey(j));
                                switch (owner.getDstColumnTypeId(j))
                                {
                                    case DataTypeConstants.ALG_DOUBLE:
                                    case DataTypeConstants.ALG_TIME:
                                        IDoubleVector dblCol = owner.sourceHistory.Table.getDoubleColumn(key);
                                        double dblValue = dblCol[rowIndex];
                                        line[j] = dblValue;
                                        break;
                                    case DataTypeConstants.ALG_STRING:
                                        StringVector strCol = srcTable.getStringColumn(key);
                                        line[j] = strCol[rowIndex];
                                        break;
                                    case DataTypeConstants.ALG_BOOL:
                                        IBoolVector boolCol = srcTable.getBooleanColumn(key);
                                        line[j] = boolCol[rowIndex];
                                        break;
                                }
                            }
                            IBoolVector connCol = srcTable.getConnectionColumn();
                            bool connectWithNext = connCol[rowIndex];
                            owner.addLine(line, connectWithNext);
                        }
                    }
                    catch (DataSetException ex)
                    {
                        Unexpected.exception(ex);
                    }
                }
                else
                {
                    IBoolVector connCol = srcTable.getConnectionColumn();
                    bool doShift = false;

                    if (connCol.Count == 0) // first line => shift relative to the beginning
                        doShift = true;

                    else if (connCol[connCol.Count - 1] == false) // previous line broke connection => need to synchronize
                        doShift = true;

                    if (doShift)
                    {
                        // Shifts are applied in the order they were queued, under the same lock on
                        // the list that the lingering Shift uses to enqueue.
                        lock (owner.pendingShifts)
                        {
                            while (owner.pendingShifts.Count > 0)
                            {
                                PendingShift shift = (PendingShift)owner.pendingShifts[0];
                                owner.pendingShifts.RemoveAt(0);
                                owner.Shift(shift.indexColumn, shift.shift);
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Lingering shifts waiting for the next segment start; guarded by locking the list itself.
        /// </summary>
        ArrayList pendingShifts = new ArrayList();

        public TableHistoryExtractor(SourceHistory sourceHistory, TableValue dst, String keyDestColumn, bool flushDestination, SequentialWorker sequentialWorker)
            : base(dst, flushDestination, sequentialWorker)
        {
            this.sourceHistory = sourceHistory;
            this.destColumnKey = keyDestColumn;            
            prepareDestination();
        }

        public TableHistoryExtractor(SourceHistory sourceHistory, TableValue dst, String keyDestColumn, bool flushDestination, SequentialWorker sequentialWorker, bool copyPredefinedPlots)
            : base(dst, flushDestination, sequentialWorker)
        {
            this.sourceHistory = sourceHistory;
            this.destColumnKey = keyDestColumn;
            this.copyPredefinedPlots = copyPredefinedPlots;
            prepareDestination();
        }


        /// <summary>
        /// Adds the key of the source column this destination column reads from.
        /// </summary>
        protected class ColumnState : ColumnData
        {
            internal string sourceKey;
        }

        ColumnState[] sourceColumns;

        /// <summary>
        /// Example: with KeyColumn "T" and destColumnKey "temp", the columns are a fixed "time"
        /// column read from "time" and "temp" read from "T". Without a key column, every source
        /// column is copied, and with a destColumnKey each one takes that same key. Plot infos are
        /// copied only after the destination is prepared.
        /// </summary>
        void prepareDestination()
        {

            List<ColumnState> srcColumns = new List<ColumnState>();
            String timeKey = sourceHistory.KeyColumn;
            if (timeKey != null)
            {
                ColumnState timeColumn = new ColumnState();
                BuildTimeColumn(timeColumn);
                timeColumn.sourceKey = "time";
                srcColumns.Add(timeColumn);

                ColumnState timeSigColumn = new ColumnState();
                extractColumnData(sourceHistory.Table, timeKey, timeSigColumn);
                timeSigColumn.sourceKey = timeKey;
                if (destColumnKey != null)
                    timeSigColumn.key = destColumnKey;
                srcColumns.Add(timeSigColumn);
            }
            else
            {
                KeyEnumerator enumKeys = sourceHistory.Table.enumerateKeys();
                while (enumKeys.hasMoreKeys())
                {
                    String key = enumKeys.nextKey();
                    ColumnState columnData = new ColumnState();
                    extractColumnData(sourceHistory.Table, key, columnData);
                    columnData.sourceKey = key;
                    if (destColumnKey != null)
                        columnData.key = destColumnKey;
                    srcColumns.Add( columnData );
                }
            }
            sourceColumns = srcColumns.ToArray();
            prepareDestination(srcColumns.ToArray());
            if ( copyPredefinedPlots )
                PredefinedValuePlot.CopyPlotInfos( DstTable, sourceHistory.Table);  
        }

        /// <summary>
        /// Runs under a source read lock and a destination write lock. When the destination already
        /// holds rows, the start becomes the later of its last time and startTime, and its last row
        /// is disconnected so the copy starts a new segment. Example: with a destination ending at
        /// 10, startTime 8 and source times [9, 10, 11], the start is 10, index 1 matches it
        /// exactly and is skipped, so only 11 is copied. An invalid startTime with an empty
        /// destination copies nothing, and only live rows follow.
        /// </summary>
        public void Start(AbsTime startTime)
        {
            TableValue srcTable = sourceHistory.Table;

             using (srcTable.Lock(LockType.READ))
             using (DstTable.Lock(LockType.WRITE))
             {
                 prepareDestination();

                String timeKey = findTimeColumn(sourceHistory.Table);
                IDoubleVector srcTimeCol = sourceHistory.Table.getTimeColumn(timeKey);

                IDoubleVector dstTimeCol = DstTable.getTimeColumn(timeKey);
                if (dstTimeCol.Count > 0)
                {
                    if (startTime.Valid)
                        startTime = AbsTime.FromDouble( System.Math.Max(dstTimeCol.lastElement(), startTime.ToDouble()) );
                    else
                        startTime = AbsTime.FromDouble(dstTimeCol.lastElement());
                    IBoolVector cc1 = DstTable.getConnectionColumn();
                    cc1[cc1.Count - 1] = false;
                }
                int fromSourceTimeIndex;
                if (startTime.Valid)
                    fromSourceTimeIndex = getStartIndex(srcTimeCol, startTime.ToDouble());
                else
                    fromSourceTimeIndex = srcTimeCol.Count;
                if ((dstTimeCol.Count > 0) &&
                    (fromSourceTimeIndex < srcTimeCol.Count) &&
                    (srcTimeCol[fromSourceTimeIndex] == startTime.ToDouble())
                    )
                        fromSourceTimeIndex++; // prevent dublication upon Start()+SequentialWorker delay 

                // Rows are appended directly to the destination, after any data it already holds,
                // without passing through the delayed appender.
                for (int i = 0; i < sourceColumns.Length; i++)
                {
                    String srcKey = sourceColumns[i].sourceKey;
                    String dstKey = sourceColumns[i].key;
                    int srcColumnType = srcTable.getColumnTypeId(srcKey);
                    if (fromSourceTimeIndex >= 0)
                        switch (srcColumnType)
                        {
                            case DataTypeConstants.ALG_TIME:
                                {
                                    IDoubleVector srcTimeCol1 = srcTable.getTimeColumn(srcKey);
                                    IDoubleVector dstTimeCol1 = DstTable.getTimeColumn(dstKey);
                                    copyColumn(srcTimeCol1, dstTimeCol1, fromSourceTimeIndex);
                                    break;
                                }
                            case DataTypeConstants.ALG_DOUBLE:
                                {
                                    IDoubleVector srcDblCol = srcTable.getDoubleColumn(srcKey);
                                    IDoubleVector dstDblCol = DstTable.getDoubleColumn(dstKey);
                                    copyColumn(srcDblCol, dstDblCol, fromSourceTimeIndex);
                                    break;
                                }
                            case DataTypeConstants.ALG_STRING:
                                {
                                    StringVector srcStrCol = srcTable.getStringColumn(srcKey);
                                    StringVector dstStrCol = DstTable.getStringColumn(dstKey);
                                    copyColumn(srcStrCol, dstStrCol, fromSourceTimeIndex);
                                    break;
                                }
                            case DataTypeConstants.ALG_BOOL:
                                {
                                    IBoolVector srcBoolCol = srcTable.getBooleanColumn(srcKey);
                                    IBoolVector dstBoolCol = DstTable.getBooleanColumn(dstKey);
                                    copyColumn(srcBoolCol, dstBoolCol, fromSourceTimeIndex);
                                    break;
                                }
                        }
                }

                if (fromSourceTimeIndex >= 0)
                {
                    IBoolVector srcConnCol = srcTable.getConnectionColumn();
                    IBoolVector dstConnCol = DstTable.getConnectionColumn();
                    copyColumn(srcConnCol, dstConnCol, fromSourceTimeIndex);
                }               

                // Each Start creates and starts a new reducer keyed by the source time column.
                reducer = TableReducerManager.CreateTableReducer(DstTable, timeKey, ExperimentTableReducer2.RegisteredReducer);
                reducer.Start();

                // Only the first Start subscribes; later calls keep the existing subscriber.
                if (subscriber == null)
                {
                    subscriber = new Subscriber(this);
                    srcTable.subscribe(subscriber);
                }
            }
        }

        /// <summary>
        /// Once both fields are null, repeated calls do nothing more.
        /// </summary>
        public void Stop()
        { 
            if (subscriber != null)
            {
                subscriber.Stop();
                subscriber = null;
            }  
            if (reducer != null)
            {
                reducer.Stop();
                reducer = null;
            }
        }  

        /// <summary>
        /// There is a single source, so the key is not used.
        /// </summary>
        public TableValue GetSourceTable( string destColumnKey ) 
        {
            return sourceHistory.Table;
        }

        /// <summary>
        /// Example: with rename "temp" and column temp read from "T", "temp" maps to "T" and "time"
        /// to "time"; any other key returns "temp" itself. Without a rename, keys pass through
        /// unchanged.
        /// </summary>
        public string GetSourceColumnKey(string dstColumnKey) 
        {
            // With a renamed destination, a non-time key maps back to the source key of its column.
            if (destColumnKey != null)
            {
                if (dstColumnKey == "time")
                    return "time";
                foreach (ColumnState column in sourceColumns)
                    if (column.key == dstColumnKey)
                        return column.sourceKey;
                return destColumnKey;
            }
            return dstColumnKey;
        }

        /// <summary>
        /// Column index and delta queued by a lingering Shift.
        /// </summary>
        class PendingShift
        {
            internal PendingShift(int indexColumn, double shift)
            {
                this.indexColumn = indexColumn;
                this.shift = shift;
            }

            internal int indexColumn;
            internal double shift;            
        }

        /// <summary>
        /// An unknown key throws ArgumentException in both modes. In delayed mode, linger queues
        /// the shift for the subscriber; without linger, the shift goes to the appender at once. In
        /// direct mode, linger is ignored and values are shifted under a write lock.
        /// </summary>
        public void Shift(string dstKey, double delta, bool linger)
        {
            if (IsAppenderDelayed)
            {
                int indexColumn = FindDestKey(dstKey);
                if (indexColumn < 0)
                    throw new System.ArgumentException("Unknown destination column: \"" + dstKey + "\"");
                if (linger)
                { 
                    lock (pendingShifts)
                    {
                        pendingShifts.Add(new PendingShift(indexColumn, delta));
                    }
                    return;
                }
                else
                {
                    Shift(indexColumn, delta);
                    return;
                }
            }

            using (DstTable.lockNonRecursive(LockType.WRITE))
            {

                int indexColumn = FindDestKey(dstKey);
                if (indexColumn < 0)
                    throw new System.ArgumentException("Unknown destination column: \"" + dstKey + "\"");
                Shift(indexColumn, delta);
            }
        }     
    }
}
