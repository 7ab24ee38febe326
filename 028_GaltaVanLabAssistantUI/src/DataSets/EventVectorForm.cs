/*
 * Shows a vector of data sets as a grid, with one row per data set and one column per chosen key.
 * BuildColumns scans every data set under a read lock to pick the columns. First come the caller's
 * ColumnInfo entries that occur in the data and are marked Show, then the extra keys found in the
 * data, narrowed by OnlyShowSpecified and OnlyShowLocalized. BuildTable refills the reused
 * tmpTable from the vector and wraps it in the reused tmpTableMatrix, which is handed to the grid.
 * The constructor builds the columns once, and changing either filter property rebuilds them.
 */
using System;
using System.Collections;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.UI;
using GaltaVan.DataSets;
using GaltaVan.Util;

using GaltaVan.LabAssistant.UI.DataSets;


namespace GaltaVan.LabAssistant.UI.DataSets
{
    public class EventVectorForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Taken from the RootedValue passed to the constructor, and read only while its READ lock
        /// is held.
        /// </summary>
        private GaltaVan.DataSets.VectorValue vector;
        private GridControl gridControl = new GridControl();
        
        /// <summary>
        /// None marks a value that cannot be displayed: ColumnInfo rejects it, and GetColumnType
        /// returns it so that such keys are skipped.
        /// </summary>
        public enum ColumnType
        {
            None,
            Time,
            Float,
            String,
            Boolean
        }

        /// <summary>
        /// Unchangeable description of one column: the key looked up in each data set, the header
        /// text, whether it is displayed, and how its values are read.
        /// </summary>
        public class ColumnInfo
        {
            String key;
            String localizedName;
            ColumnType type;
            bool show;

            /// <summary>
            /// localizedName may be null, which happens for discovered keys whose data set gives no
            /// localized name; a type of None throws ArgumentException.
            /// </summary>
            public ColumnInfo( String key, String localizedName, bool show, ColumnType type )
            {
                if( type == ColumnType.None )
                    throw new ArgumentException("Invalid type");

                this.key = key;
                this.localizedName = localizedName;
                this.show = show;
                this.type = type;
            }

            public String Key
            {
                get
                {
                    return key;
                }
            }

            public String LocalizedName
            {
                get
                {
                    return localizedName;
                }
            }

            public bool Show
            {
                get
                {
                    return show;
                }
            }

            public ColumnType Type
            {
                get
                {
                    return type;
                }
            }
        }

        /// <summary>
        /// Always shown and always Float; BuildTable passes its unit to addDoubleColumn, while
        /// plain Float ColumnInfos get a null unit.
        /// </summary>
        public class FloatColumnInfo : ColumnInfo 
        {
            string unit;

            public FloatColumnInfo( String key, String localizedName, String unit  )
                : base(key, localizedName, true, ColumnType.Float)
            {
                this.unit = unit;
            }

            public string Unit
            {
                get
                {
                    return unit;
                }
            }
        }
        /// <summary>
        /// When true, discovered keys without a localized name get Show false and stay hidden;
        /// specified columns are not affected.
        /// </summary>
        private bool onlyShowLocalized = true;
        /// <summary>
        /// Private copy of the caller's array; its order sets the order of the specified columns in
        /// the grid.
        /// </summary>
        private ColumnInfo[] columnInfos;
        /// <summary>
        /// When true, keys not listed in columnInfos are ignored entirely, so only specified
        /// columns can appear.
        /// </summary>
        private bool onlyShowSpecified = false;

        /// <summary>
        /// Reused on every rebuild: BuildTable strips all its columns and refills it, and
        /// tmpTableMatrix is repopulated over it each time.
        /// </summary>
        GaltaVan.DataSets.TableValue tmpTable = new GaltaVan.DataSets.TableValue();
        TableMatrix tmpTableMatrix = new TableMatrix();

        /// <summary>
        /// rootedVector.Value must be a VectorValue or ArgumentException is thrown; the columns are
        /// built right away, so the grid has content before the form is shown.
        /// </summary>
        public EventVectorForm(GaltaVan.DataSets.RootedValue rootedVector, ColumnInfo[] columnInfos )
        {
            vector = rootedVector.Value as GaltaVan.DataSets.VectorValue;
            this.columnInfos = (ColumnInfo[])columnInfos.Clone();

            if( vector == null )
                throw new ArgumentException("Could not retrieve a VectorValue from the supplied ExternalValue", "rootedVector");

            gridControl.Dock = System.Windows.Forms.DockStyle.Fill;
            gridControl.FollowBottomRow = true;

            this.Controls.AddRange(new System.Windows.Forms.Control[] { gridControl });
            this.BuildColumns();
        }

        /// <summary>
        /// onlyShowLocalized starts true, so setting it false here changes it and triggers a second
        /// BuildColumns; onlyShowSpecified is already false, so that assignment does nothing.
        /// </summary>
        public EventVectorForm(GaltaVan.DataSets.RootedValue rootedVector)
            : this(rootedVector, GetDefaultColumnInfos() )
        {
            this.OnlyShowLocalized = false;
            this.OnlyShowSpecified = false;
        }

        /// <summary>
        /// Listing a key with Show false, as with "failed", hides it: the key counts as found, so
        /// it is never added as an extra column, and BuildColumns leaves out found entries whose
        /// Show is false.
        /// </summary>
        static ColumnInfo[] GetDefaultColumnInfos()
        {
            return new ColumnInfo[]{
                                       new ColumnInfo("time", "Time", true, ColumnType.Time),
                                       new ColumnInfo("text", "Text", true, ColumnType.String),
                                       new FloatColumnInfo("volume", "Volume", "l"),
                                       new FloatColumnInfo("duration", "Duration", "s"),
                                       new ColumnInfo("failed", "Failed", false, ColumnType.Boolean),
                                   };
        }

        public bool OnlyShowLocalized
        {
            get
            {
                return this.onlyShowLocalized;
            }
            set
            {
                // Rebuilds only on an actual change, so assigning the current value is free.
                if( value != onlyShowLocalized )
                {
                    this.onlyShowLocalized = value;
                    this.BuildColumns();
                }
            }
        }


        public bool OnlyShowSpecified
        {
            get
            {
                return this.onlyShowSpecified;
            }
            set
            {
                if( value != onlyShowSpecified )
                {
                    this.onlyShowSpecified = value;
                    this.BuildColumns();
                }
            }
        }

        /// <summary>
        /// Linear scan that returns the first entry whose key matches by ordinal, case-sensitive
        /// comparison, or -1 when none matches.
        /// </summary>
        private int FindColumnInfo( String key )
        {
            for( int i = 0; i < this.columnInfos.Length; i++ )
            {
                if( String.Equals(columnInfos[i].Key, key ) )
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Returns null instead of -1 when the key is not listed.
        /// </summary>
        private ColumnInfo GetColumnInfo(String key )
        {
            int index = FindColumnInfo( key );
            if( index < 0 )
                return null;

            return columnInfos[index];
        }

        /// <summary>
        /// Rebuilds tmpTable under a vector READ lock and a table WRITE lock: all columns are
        /// removed, one column is added per ColumnInfo, and then one row is appended per element
        /// that is a DataSet. Each column gets exactly one value per data set, so the columns stay
        /// the same length; elements that are not DataSets produce no row.
        /// </summary>
        private TableMatrix BuildTable(ColumnInfo[] columns)
        {
            GaltaVan.DataSets.TableValue table = tmpTable;

            // Remove all columns
            using (GaltaVan.DataSets.AcquiredLock lock1 = this.vector.Lock(LockType.READ))
            {
                using (GaltaVan.DataSets.AcquiredLock lock2 = table.Lock(LockType.WRITE))
                {
                    String[] currentColumns = table.GetKeys(false);
                    for (int i = 0; i < currentColumns.Length; i++)
                        table.removeColumn(currentColumns[i]);

                    for (int i = 0; i < columns.Length; i++)
                    {
                        ColumnInfo info = columns[i];
                        string key = info.Key;
                        switch (info.Type)
                        {
                            // A Float column described by a plain ColumnInfo, such as a discovered
                            // one, has no unit.
                            case ColumnType.Float:
                                string unit = null;
                                FloatColumnInfo floatCol = info as FloatColumnInfo;
                                if (floatCol != null)
                                    unit = floatCol.Unit;
                                table.addDoubleColumn(key, info.LocalizedName, null, unit);
                                break;
                            case ColumnType.Time:
                                table.addTimeColumn(key, info.LocalizedName);
                                break;
                            case ColumnType.Boolean:
                                table.addBooleanColumn(key, info.LocalizedName);
                                break;
                            case ColumnType.String:
                                table.addStringColumn(key, info.LocalizedName);
                                break;
                            default:
                                break;
                        }
                    }

                    //Build the table rows
                    for (int i = 0; i < vector.Count; i++)
                    {
                        GaltaVan.DataSets.DataSet dataSet = vector[i] as GaltaVan.DataSets.DataSet;
                        if (dataSet != null)
                        {
                            for (int j = 0; j < columns.Length; j++)
                            {
                                ColumnInfo info = columns[j];
                                string key = info.Key;
                                switch (info.Type)
                                {
                                    // Time and Float columns are both filled through
                                    // getDoubleColumn from a FloatValue; a missing, non-float or
                                    // invalid value becomes NaN, so the row still gets a cell.
                                    case ColumnType.Time:
                                    case ColumnType.Float:
                                        GaltaVan.DataSets.FloatValue floatValue = dataSet.getValue(key) as GaltaVan.DataSets.FloatValue;

                                        IDoubleVector col = table.getDoubleColumn(key);
                                        if (floatValue != null && floatValue.Get().Valid)
                                            col.Add(floatValue.Get().Value);
                                        else
                                            col.Add(double.NaN);

                                        break;
                                    // A missing or null boolean is stored as false, so it cannot
                                    // be told apart from a real false.
                                    case ColumnType.Boolean:
                                        GaltaVan.DataSets.BooleanValue booleanValue = dataSet.getValue(key) as GaltaVan.DataSets.BooleanValue;
                                        IBoolVector boolCol = table.getBooleanColumn(key);
                                        if (booleanValue != null && booleanValue.Get() != null)
                                            boolCol.Add(booleanValue.Get().booleanValue());
                                        else
                                            boolCol.Add(false);
                                        break;
                                    // A missing string is stored as null so that the column keeps
                                    // one entry per row.
                                    case ColumnType.String:
                                        GaltaVan.DataSets.StringValue stringValue = dataSet.getValue(key) as GaltaVan.DataSets.StringValue;
                                        StringVector stringCol = table.getStringColumn(key);
                                        if (stringValue != null && stringValue.Get() != null)
                                            stringCol.Add(stringValue.Get());
                                        else
                                            stringCol.Add(null);
                                        break;
                                    // continue moves on to the next column; a None type cannot
                                    // reach here because ColumnInfo rejects it.
                                    default:
                                        continue;
                                }
                            }
                        }
                    }
                }
            }

            // Runs after both locks are released; each matrix column refers to the table column by
            // key and uses the localized name as its header.
            tmpTableMatrix.removeAllColumns(true);
            for (int i = 0; i < columns.Length; i++)
            {
                ColumnInfo info = columns[i];
                tmpTableMatrix.addColumn(table, info.Key, info.LocalizedName, true );
            }

            return tmpTableMatrix;
        }

        /// <summary>
        /// TimeValue is tested before ReadOnlyFloatValue, so a time value is reported as Time even
        /// if it would also match the float test; anything unrecognized gives None.
        /// </summary>
        private ColumnType GetColumnType(GaltaVan.DataSets.Value val)
        {
            if (val is TimeValue)
                return ColumnType.Time;
            else if (val is ReadOnlyFloatValue)
                return ColumnType.Float;
            else if (val is GaltaVan.DataSets.BooleanValue)
                return ColumnType.Boolean;
            else if (val is GaltaVan.DataSets.StringValue)
                return ColumnType.String;
            else
                return ColumnType.None;
        }

        /// <summary>
        /// Scans every data set to mark which specified keys occur and to collect unknown keys as
        /// extras in first-seen order, then builds the column list and table and passes the matrix
        /// to the grid.
        /// </summary>
        private void BuildColumns()
        {
            using (GaltaVan.DataSets.AcquiredLock dataSetLock = this.vector.Lock(LockType.READ))
            {
                bool[] found = new bool[columnInfos.Length];
                ArrayList extraColumns = new ArrayList();

                for (int i = 0; i < vector.Count; i++)
                {
                    DataSet dataSet = vector[i] as DataSet;
                    if (dataSet != null)
                    {
                        string[] keys = dataSet.getKeys();
                        for (int j = 0; j < keys.Length; j++)
                        {
                            string key = keys[j];

                            int columnInfoIndex = FindColumnInfo(key);

                            // A specified key is only marked here; its own Show flag decides later
                            // whether it is displayed.
                            if (columnInfoIndex >= 0)
                                found[columnInfoIndex] = true;
                            else if( !this.onlyShowSpecified )
                            {
                                bool foundExtra = false;
                                for (int k = 0; k < extraColumns.Count; k++)
                                {
                                    ColumnInfo candidate = (ColumnInfo)extraColumns[k];
                                    if (string.Equals(candidate.Key, key))
                                    {
                                        foundExtra = true;
                                        // Upgrades an extra seen earlier without a localized name.
                                        // For example, with onlyShowLocalized true, key "x" first
                                        // appears unnamed and gets Show false; a later data set
                                        // naming it "X" replaces the entry with Show true, and it
                                        // is displayed with the type from its first sighting.
                                        if (candidate.LocalizedName == null)
                                        {
                                            string locName = dataSet.getLocalizedName(key);
                                            if (locName != null)
                                            {
                                                extraColumns[k] = new ColumnInfo(key, locName, true, candidate.Type);
                                                break;
                                            }
                                        }
                                        break;
                                    }
                                }
                                // A key with a None type is not recorded, so a later data set
                                // whose value for that key is recognizable can still add it.
                                if (!foundExtra)
                                {
                                    String localizedName = dataSet.getLocalizedName(key);
                                    bool isLocalized = (localizedName != null);
                                    GaltaVan.DataSets.Value val = dataSet.getValue(key);
                                    ColumnType columnType = GetColumnType(val);
                                    if (columnType != ColumnType.None)
                                        extraColumns.Add(new ColumnInfo(key, localizedName, isLocalized || !this.onlyShowLocalized, columnType));
                                }

                            }
                        }
                    }
                }

                // Specified columns come first in columnInfos order, then extras in discovery
                // order; specified keys absent from every data set are left out.
                ArrayList newColumnList = new ArrayList();
                for (int i = 0; i < found.Length; i++)
                {
                    if (found[i] && this.columnInfos[i].Show)
                        newColumnList.Add(this.columnInfos[i]);
                }

                for (int i = 0; i < extraColumns.Count; i++)
                {
                    ColumnInfo info = (ColumnInfo)extraColumns[i];
                    if (info.Show)
                        newColumnList.Add(info);
                }

                ColumnInfo[] extendedColumnInfos = (ColumnInfo[])newColumnList.ToArray(typeof(ColumnInfo));

                // The table is rebuilt and given to the grid while the vector READ lock from above
                // is still held.
                TableMatrix matrix = this.BuildTable(extendedColumnInfos);
                this.gridControl.setMatrix(matrix);
            }
        }

        private sealed class SectionizedTableMatrix : TableMatrix
        {
            /// <summary>
            /// Returns the base format unchanged.
            /// </summary>
            public override ICellFormat cellFormatAt(int x, int y)
            {
                return base.cellFormatAt(x, y);
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Header trimming runs after the base handler, once the window handle exists.
            this.gridControl.trimColumnHeaders();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
