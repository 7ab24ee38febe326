using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Analysis {
    /// <summary>
    /// The kinds of table columns by their type ids (<c>TableValue.getColumnTypeId</c>): X the
    /// time (coordinate) column, YQ a value column, XQ a flag column, TEXT a text column.
    /// </summary>
    public static class ColumnType {
        public const int X = TableValue.TYPE_TIME;
        public const int YQ = TableValue.TYPE_DOUBLE;
        public const int XQ = TableValue.TYPE_BOOLEAN;
        public const int TEXT = TableValue.TYPE_STRING;

        /// <summary>
        /// The data type ids (<c>DataType.Type</c>) of column types.
        /// </summary>
        public static class TYPE {
            public const int COUNT_DATETIME = DataType.TIME;
        }
    }
}
