using System;
using System.Collections.Generic;
using System.Linq;

using GaltaVan.DataSets;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.UI.Plots {

    /// <summary>
    /// Simplifies adding columns to a table and appending entries.
    /// </summary>
    public class TableAppender {
        /// <summary>
        /// Target table; all writes go through this table's non-recursive lock.
        /// </summary>
        private readonly TableValue m_tableValue;

        /// <summary>
        /// Pending row, keyed by column; each column holds at most one value per row.
        /// </summary>
        private readonly Dictionary<string, double> m_entries = new Dictionary<string, double>();

        /// <summary>
        /// Create a table appender for a given table.
        /// </summary>
        /// <param name="tableValue">Target table.</param>
        public TableAppender(TableValue tableValue) {
            this.m_tableValue = tableValue;
        }

        /// <summary>
        /// Find out whether a column can be added to the table.
        /// </summary>
        /// <returns><code>true</code> if a column can be added, <code>false</code> otherwise.</returns>
        public bool CanAppend() {
            return true;
        }

        /// <summary>
        /// A usable column exists, has type id 1 or 2, and is not a function column; the other
        /// methods use this test both to find columns and to accept entries.
        /// </summary>
        private bool IsValidTableColumn(string keyColumn) {
            if(!m_tableValue.hasColumn(keyColumn))
                return false;

            var idx = m_tableValue.getColumnTypeId(keyColumn);

            if(idx != 1 && idx != 2)
                return false;

            if(m_tableValue.isFunctionColumn(keyColumn))
                return false;

            return true;
        }

        /// <summary>
        /// Locate a column by key on the target table.
        /// </summary>
        /// <param name="keyColumn">Key.</param>
        /// <returns>Key, if found, null otherwise.</returns>
        public string LocateColumnByKey(string keyColumn) {
            if(!IsValidTableColumn(keyColumn))
                return null;

            return keyColumn;
        }

        /// <summary>
        /// Locate a column by quantity on the target table.
        /// </summary>
        /// <param name="quantity">Quantity.</param>
        /// <returns>Key of a single column matching the quantiy, null if multiple columns or no columns matched.</returns>
        public string LocateColumnByQuantity(string quantity) {
            string[] keys = m_tableValue.GetKeys(false);

            var matches = new List<string>();

            for(int i = 0; i < keys.Length; i++) {
                string key = keys[i];
                if(!IsValidTableColumn(key))
                    continue;

                string p_quantity = m_tableValue.getColumnQuantity(key);
                if(p_quantity == quantity)
                    matches.Add(key);
            }

            // An ambiguous match counts as no match, so two columns with the same quantity give
            // null.
            if(matches.Count != 1)
                return null;

            return matches[0];
        }

        /// <summary>
        /// Adds a floating point column to the end of the target table.
        /// </summary>
        /// <remarks>The key must be unique within the table.</remarks>
        /// <param name="keyColumn">Key.</param>
        /// <param name="localizedName">Localized name.</param>
        /// <param name="quantity">Quantity.</param>
        /// <param name="unit">Unit.</param>
        public void AddColumn(string keyColumn, string localizedName, string quantity, string unit) {
            // Each new column is padded at once, so all stored columns keep the table height.
            using(m_tableValue.lockNonRecursive(3)) {
                m_tableValue.addDoubleColumn(keyColumn, localizedName, quantity, unit);
                PadRemainingColumns();
            };
        }

        /// <summary>
        /// Adds a time column to the end of the target table.
        /// </summary>
        /// <remarks>The key must be unique within the table.</remarks>
        /// <param name="keyColumn">Key.</param>
        /// <param name="localizedName">Localized name.</param>
        public void AddTimeColumn(string keyColumn, string localizedName) {
            using(m_tableValue.lockNonRecursive(3)) {
                m_tableValue.addTimeColumn(keyColumn, localizedName);
                PadRemainingColumns();
            };
        }

        /// <summary>
        /// Adds a floating point column to the end of the target table if the key is not already used.
        /// </summary>
        /// <remarks>Uses <see cref="LocateColumnByKey"/> to determine whether the key is already used.</remarks>
        /// <seealso cref="AddColumn"/>
        /// <seealso cref="LocateColumnByKey"/>
        /// <param name="keyColumn">Key.</param>
        /// <param name="localizedName">Localized name.</param>
        /// <param name="quantity">Quantity.</param>
        /// <param name="unit">Unit.</param>
        public void AddColumnIfMissing(string keyColumn, string localizedName, string quantity, string unit) {
            // An existing column with the key but a type or function status that fails the test is
            // not detected here, so AddColumn is still called for that key.
            if(IsValidTableColumn(keyColumn))
                return;

            AddColumn(keyColumn, localizedName, quantity, unit);
        }

        /// <summary>
        /// Adds a time column if the key is not already used.
        /// </summary>
        /// <remarks>Uses <see cref="LocateColumnByKey"/> to determine whether the key is already used.</remarks>
        /// <seealso cref="AddColumn"/>
        /// <seealso cref="LocateColumnByKey"/>
        /// <param name="keyColumn">Key.</param>
        /// <param name="localizedName">Localized name.</param>
        public void AddTimeColumnIfMissing(string keyColumn, string localizedName) {
            if(IsValidTableColumn(keyColumn))
                return;

            AddTimeColumn(keyColumn, localizedName);
        }

        /// <summary>
        /// Prepare table for appending.
        /// </summary>
        public void BeginAppend() {
            m_entries.Clear();
        }

        /// <summary>
        /// Sets a column entry without creating a new row.
        /// </summary>
        /// <param name="keyColumn">Key of column.</param>
        /// <param name="value">Value of entry.</param>
        public void SetEntry(string keyColumn, double value) {
            // Fails at once rather than at EndAppend, so an invalid key leaves the pending row
            // unchanged.
            if(!IsValidTableColumn(keyColumn))
                throw new ArgumentException(string.Format("Unknown column {0}", keyColumn), "keyColumn");

            m_entries[keyColumn] = value;
        }

        private void AppendSpecifiedEntries() {
            foreach(string keyColumn in m_entries.Keys) {
                var value = m_entries[keyColumn];
                IDoubleVector column = m_tableValue.getDoubleColumn(keyColumn);
                column.Add(value);
            }
        }

        private static void PadDoubleVector(GaltaVan.Util.IDoubleVector vec, double value, int height) {
            while(vec.Count < height)
                vec.Add(value);
        }

        private static void PadStringVector(GaltaVan.Util.StringVector vec, string value, int height) {
            while(vec.Count < height)
                vec.Add(value);
        }

        private static void PadBoolVector(GaltaVan.Util.IBoolVector vec, bool value, int height) {
            while(vec.Count < height)
                vec.Add(value);
        }

        /// <summary>
        /// Raises every non-function column to the table height: doubles with NaN, strings with
        /// null, booleans with false. An unknown column type throws. The connection column is
        /// padded with true.
        /// </summary>
        private void PadRemainingColumns() {
            string[] keys = m_tableValue.GetKeys(false);
            int height = m_tableValue.getHeight();

            for(int i = 0; i < keys.Length; i++) {
                string key = keys[i];
                if(m_tableValue.isFunctionColumn(key))
                    continue;

                IPrimitiveVector column = m_tableValue.GetColumn(key);
                if(column.Count >= height)
                    continue;

                if(column is IDoubleVector)
                    PadDoubleVector((IDoubleVector) column, Double.NaN, height);
                else if(column is StringVector)
                    PadStringVector((StringVector) column, null, height);
                else if(column is IBoolVector)
                    PadBoolVector((IBoolVector) column, false, height);
                else
                    throw new NotImplementedException("Unknown column type");
            }

            IBoolVector connections = m_tableValue.getConnectionColumn();
            UI.Plots.TableAppender.PadBoolVector(connections, true, height);
        }

        /// <summary>
        /// Finish appending (commit).
        /// </summary>
        /// <remarks>Calls to <see cref="SetEntry(string,double)"/> do not have any effect until EndAppend is called.</remarks>
        public void EndAppend() {
            // Entries and padding happen under one lock, so readers never see a row with only some
            // columns filled. Columns without an entry in this row receive NaN, null or false
            // through the padding.
            using (m_tableValue.lockNonRecursive(3)) {
                AppendSpecifiedEntries();
                PadRemainingColumns();
            }

            // Clear in case BeginAppend is not called on the next append
            m_entries.Clear();
        }
    }
}
