/*
 * Base class for filling a destination table with columns and rows. A subclass describes
 * destination columns as ColumnData, either the fixed time column or metadata copied from a source
 * column, and passes them to prepareDestination. That method may clear the table, adds missing
 * columns or checks that existing ones match, and sets up a delayed appender. Rows then arrive
 * through addLine, addBreak and Shift. With a SequentialWorker they are queued on an
 * ExperimentTableAppender that treats the first column as time; otherwise they are written
 * directly under a write lock. The column accessors need prepareDestination to have run first.
 */
using System;

using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.DataSets;

namespace GaltaVan.LabAssistant.Experiments
{
    public class ExperimentTableBuilder
    {
        /// <summary>
        /// These four codes are matched against DataType.Type when clearing the destination and
        /// when looking for a time column; everywhere else column types are compared with
        /// DataTypeConstants ids.
        /// </summary>
        const int DataTypeDouble = 17;
        const int DataTypeTime = 18;
        const int DataTypeBoolean = 19;
        const int DataTypeString = 20;

        TableValue dstTable;
        /// <summary>
        /// When non-null, row writes go to delayedAppender instead of straight into the table.
        /// </summary>
        SequentialWorker sequentialWorker;
        /// <summary>
        /// Created by each prepareDestination call, but only when a sequential worker exists; the
        /// previous appender is stopped first.
        /// </summary>
        ExperimentTableAppender delayedAppender;

        /// <summary>
        /// Description of one destination column; expectedNoise is only set when the source defines
        /// a positive value.
        /// </summary>
        protected class ColumnData
        {
            public string key;
            public int typeId;            
            public string localizedName;
            public string quantity;
            public string unit;
            public double? expectedNoise;
        };

        /// <summary>
        /// Destination columns in row order, with index 0 used as the time key by the delayed
        /// appender; null until prepareDestination runs.
        /// </summary>
        ColumnData[] columns;
        /// <summary>
        /// When true, prepareDestination empties every column of the destination before adding or
        /// checking columns.
        /// </summary>
        bool flushDestination;

        protected ExperimentTableBuilder(TableValue dst, bool flushDestination)
        {
            dstTable = dst;
            this.flushDestination = flushDestination;
        }

        protected ExperimentTableBuilder(TableValue dst, bool flushDestination, SequentialWorker sequentialWorker)
            : this(dst, flushDestination)
        {
            this.sequentialWorker = sequentialWorker;
        }

        protected TableValue DstTable
        {
            get { return dstTable; }
        }

        protected int NumDstColumns
        {
            get { return columns.Length; }
        }

        protected int getDstColumnTypeId(int index)
        {
            return columns[index].typeId;            
        }

        protected string getDstColumnKey(int index)
        {
            return columns[index].key;
        } 

        protected bool IsAppenderDelayed 
        { 
            get { return sequentialWorker != null; } 
        }

        /// <summary>
        /// Linear search that returns the first matching index, or -1 when no column has the key.
        /// </summary>
        protected int FindDestKey(String destColumnKey)
        {
            for (int i = 0; i < columns.Length; i++)
            {
                if (columns[i].key.Equals(destColumnKey))
                    return i;
            }
            return -1;
        }

        protected ColumnData GetColumnByDestKey(String destColumnKey)
        {
            int index = FindDestKey( destColumnKey );               
            if (index < 0)
                throw new System.ArgumentException("Unknown destination column: \"" + destColumnKey + "\"");
            return columns[index];
        }

        /// <summary>
        /// Does nothing when no appender was created.
        /// </summary>
        protected void WaitTillAppenderDone()
        {
            if (delayedAppender != null)
                delayedAppender.Stop();
        }

        /// <summary>
        /// Returns the index of the first row whose time is at or after fromTime, still scanning
        /// every row so it can throw when a time decreases. With no such row it returns the last
        /// index, or 0 for an empty column. Example: times [1, 2, 3] give 2 for fromTime 2.5 and
        /// also 2 for fromTime 5.
        /// </summary>
        protected static int getStartIndex(IDoubleVector timeColumn, double fromTime)
        {
            int fromIndex = -1;
            double lastTime = 0; ;
            for (int k = 0; k < timeColumn.Count; k++)
            {
                double t = timeColumn[k];
                // The first row has no predecessor, so only the threshold check applies to it.
                if (k > 0)
                {
                    if (t < lastTime)
                        throw new DataSetException("Time column is not incremental");
                    if (t >= fromTime)
                        if (fromIndex < 0)
                            fromIndex = k;
                }
                else if (t >= fromTime)
                    fromIndex = k;
                lastTime = t;
            }
            if (fromIndex >= 0)
                return fromIndex;
            return System.Math.Max(0, timeColumn.Count - 1);
        }

        /// <summary>
        /// Clears the time, double, string and boolean columns and the connection column under a
        /// non-recursive write lock; columns of any other type keep their data.
        /// </summary>
        public void FlushDestination()
        {
            using (dstTable.lockNonRecursive(LockType.WRITE))
            {
                KeyEnumerator enumKeys = dstTable.enumerateKeys();
                while (enumKeys.hasMoreKeys())
                {
                    String key = enumKeys.nextKey();
                    DataType type = dstTable.getColumnType(key);
                    switch (type.Type)
                    {
                        case DataTypeTime:
                            dstTable.getTimeColumn(key).Clear();
                            break;
                        case DataTypeDouble:
                            dstTable.getDoubleColumn(key).Clear();
                            break;
                        case DataTypeString:
                            dstTable.getStringColumn(key).Clear();
                            break;
                        case DataTypeBoolean:
                            dstTable.getBooleanColumn(key).Clear();
                            break;
                    }                                        
                    dstTable.getConnectionColumn().Clear();
                }
            }
        }

        /// <summary>
        /// Requires exactly one time column: throws DataSetException when there is none or more
        /// than one.
        /// </summary>
        protected static String findTimeColumn(TableValue srcHistory)
        {
            KeyEnumerator enumKeys = srcHistory.enumerateKeys();
            String timeColumn = null;
            while (enumKeys.hasMoreKeys())
            {
                String key = enumKeys.nextKey();
                DataType type = srcHistory.getColumnType(key);
                if (type.Type == DataTypeTime)
                    if (timeColumn == null)
                        timeColumn = key;
                    else
                        throw new DataSetException("Too many time columns");
            }
            if (timeColumn == null)
                throw new DataSetException("No time column exists");
            return timeColumn;
        }

        /// <summary>
        /// Fixed metadata: key and quantity "time", unit "s", and the localized default name.
        /// </summary>
        protected void BuildTimeColumn(ColumnData columnData)
        {
            columnData.typeId = DataTypeConstants.ALG_TIME;

            columnData.key = "time";
            columnData.localizedName = LabAssistantResources.GetDefaultString("time");
            columnData.quantity = "time";
            columnData.unit = "s";            
        }

        protected ColumnData BuildTimeColumn()
        {
            ColumnData columnData = new ColumnData();            
            BuildTimeColumn(columnData);
            return columnData;
        }

        /// <summary>
        /// Copies key, type id, names, quantity and unit from the source column. expectedNoise is
        /// carried over only when the column info defines a valid float above zero, so a missing,
        /// invalid, zero or negative noise becomes null.
        /// </summary>
        protected void extractColumnData(TableValue srcTable, String key, ColumnData columnData)
        {
            columnData.key = key;
            columnData.typeId = srcTable.getColumnTypeId(key);
            columnData.localizedName = srcTable.getLocalizedName(key);
            columnData.quantity = srcTable.getColumnQuantity(key);
            columnData.unit = srcTable.getColumnUnit(key);

            double? exNoise = null;
            DataSet colInfo = srcTable.getColumnInfo(key);
            if ( (colInfo != null) && colInfo.HasDefinedFloat("expectedNoise") )
            {
                DoubleEx noise = colInfo.GetFloat("expectedNoise");
                if (noise.Valid && (noise.Value > 0.0))
                    exNoise = noise.Value;
            }
            columnData.expectedNoise = exNoise;
        }

        protected ColumnData extractColumnData(TableValue srcTable, String key)
        {
            ColumnData columnData = new ColumnData();
            extractColumnData(srcTable, key, columnData);
            return columnData;
        }

        /// <summary>
        /// Example: columns [time, a, b] give time key "time", appender keys [a, b], and a tmpLine
        /// of length 2 to hold each row's non-time values.
        /// </summary>
        private void PrepareAppender(ColumnData[] columns)
        {
            if (delayedAppender != null)
                delayedAppender.Stop();
            if (sequentialWorker != null)
            {
                tmpLine = new object[columns.Length - 1];
                string timeKey = columns[0].key;
                string[] dstKeys = new string[columns.Length - 1];
                for (int i = 0; i < dstKeys.Length; i++)
                    dstKeys[i] = columns[i + 1].key;
                delayedAppender = new ExperimentTableAppender(sequentialWorker, dstTable, timeKey, dstKeys);
            }
        }

        /// <summary>
        /// A column that already exists must match in type id, quantity and unit, or
        /// DataSetException is thrown; a missing column is added with its type, quantity, unit and,
        /// when present, its expected noise info.
        /// </summary>
        protected void prepareDestination(ColumnData[] columns)
        {
            using ( dstTable.Lock(LockType.WRITE) )
            {
                this.columns = columns;
                if (flushDestination)
                    FlushDestination();
                for (int i = 0; i < columns.Length; i++)
                {
                    ColumnData columnData = columns[i];
                    string key = columnData.key;
                    string localizedName = columnData.localizedName;
                    // Existing columns are only validated; their metadata is never overwritten.
                    if (dstTable.hasColumn(key) == false)
                    {
                        switch (columnData.typeId)
                        {
                            case DataTypeConstants.ALG_TIME:
                                dstTable.addTimeColumn(key, localizedName);
                                break;
                            case DataTypeConstants.ALG_DOUBLE:
                                dstTable.addDoubleColumn(key, localizedName);
                                break;
                            case DataTypeConstants.ALG_STRING:
                                dstTable.addStringColumn(key, localizedName);
                                break;
                            case DataTypeConstants.ALG_BOOL:
                                dstTable.addBooleanColumn(key, localizedName);
                                break;
                        }
                        dstTable.setColumnQuantity(key, columnData.quantity);
                        dstTable.setColumnUnit(key, columnData.unit);
                        if (columnData.expectedNoise.HasValue)
                        {
                            DataSet colInfo = dstTable.createColumnInfo(key);
                            colInfo.setFloat("expectedNoise", columnData.expectedNoise.Value);
                        }
                    }
                    else
                    {
                        if (dstTable.getColumnTypeId(key) != columnData.typeId)
                            throw new DataSetException("Source and destination column do not match");
                        if (StringUtilities.Equals(columnData.quantity, dstTable.getColumnQuantity(key)) == false ||
                            StringUtilities.Equals(columnData.unit, dstTable.getColumnUnit(key)) == false)
                            throw new DataSetException("Source and destination column do not match");
                    }
                }

                PrepareAppender(columns);
            }
        } 

        /// <summary>
        /// Appends src from startIndex to its end onto dst; a startIndex at or past Count copies
        /// nothing.
        /// </summary>
        protected static void copyColumn(IDoubleVector src, IDoubleVector dst, int startIndex)
        {
            for (int i = startIndex; i < src.Count; i++)
                dst.Add(src[i]);
        }

        protected static void copyColumn(StringVector src, StringVector dst, int startIndex)
        {
            for (int i = startIndex; i < src.Count; i++)
                dst.Add(src[i]);
        }

        protected static void copyColumn(IBoolVector src, IBoolVector dst, int startIndex)
        {
            for (int i = startIndex; i < src.Count; i++)
                dst.Add(src[i]);
        }

        /// <summary>
        /// line[i] must hold a value whose type matches columns[i]: double for time and double
        /// columns, string or bool otherwise. Any other value fails the cast. The connection flag
        /// becomes the row's entry in the connection column.
        /// </summary>
        void doAddLine(object[] line, bool connectWithNext)
        {
            using (dstTable.lockNonRecursive(LockType.WRITE))
            {
                for (int i = 0; i < columns.Length; i++)
                {
                    ColumnData columnData = columns[i];
                    string key = columnData.key;
                    switch (columnData.typeId)
                    {
                        case DataTypeConstants.ALG_DOUBLE:
                        case DataTypeConstants.ALG_TIME:
                            IDoubleVector dblColumn = dstTable.getDoubleColumn(key);
                            double dblValue = (double)line[i];
                            dblColumn.Add(dblValue);
                            break;
                        case DataTypeConstants.ALG_STRING:
                            StringVector strColumn = dstTable.getStringColumn(key);
                            string strValue = (string)line[i];
                            strColumn.Add(strValue);
                            break;
                        case DataTypeConstants.ALG_BOOL:
                            IBoolVector boolColumn = dstTable.getBooleanColumn(key);
                            bool boolValue = (bool)line[i];
                            boolColumn.Add(boolValue);
                            break;
                    }
                }

                IBoolVector connColumn = dstTable.getConnectionColumn();
                connColumn.Add(connectWithNext);
            }
        }

        /// <summary>
        /// Reused buffer for the non-time values of each delayed row; PrepareAppender resizes it.
        /// </summary>
        object[] tmpLine = new object[0];

        /// <summary>
        /// line[0] is the time as a double. On the delayed path the remaining entries move down one
        /// index, so [12.5, 3.0, "x"] becomes time 12.5 with values [3.0, "x"].
        /// </summary>
        protected void addLine(object[] line, bool connectWithNext)     
        {           
            if (IsAppenderDelayed)
            {
                for (int i = 0; i < tmpLine.Length; i++)
                    tmpLine[i] = line[i + 1];
                AbsTime time = AbsTime.FromDouble((double)line[0]);
                delayedAppender.Append(time, tmpLine, connectWithNext, true);
				return;
            }
            doAddLine(line, connectWithNext); 
        }


        /// <summary>
        /// Adds delta to every value already in the column, and only double and time columns
        /// change. The delayed path passes indexColumn - 1 because the appender's keys leave out
        /// the time column, so column 2 becomes appender index 1.
        /// </summary>
        protected void Shift(int indexColumn, double delta)
        {
            if (IsAppenderDelayed)
            {
                delayedAppender.Shift(indexColumn - 1, delta);
                return;
            }
            using (dstTable.lockNonRecursive(LockType.WRITE))
            {
                ColumnData columnData = columns[indexColumn];
                string key = columnData.key; 
                switch (columnData.typeId)
                {
                    case DataTypeConstants.ALG_DOUBLE:
                    case DataTypeConstants.ALG_TIME:
                        IDoubleVector dblColumn = dstTable.getDoubleColumn(key);
                        for (int i = 0; i < dblColumn.Count; i++)
                            dblColumn[i] = dblColumn[i] + delta;
                        break;
                }
            }
        }       

        /// <summary>
        /// Marks the last written row as not connected to the next; an empty connection column is
        /// left unchanged.
        /// </summary>
        protected void addBreak()
        {
            if (IsAppenderDelayed)
            {
                delayedAppender.Break();
                return;
            }
            IBoolVector connColumn = dstTable.getConnectionColumn();

            if (connColumn.Count > 0)
            {
                connColumn[connColumn.Count - 1] = false;
            }
        }     

    }
}
