/*
 * Points at a curve inside a data series, given by a table key and optional X and Y column keys,
 * and reads the curve on demand through TableToRawUtil.
 */
using GaltaVan;
using GaltaVan.DataSets;

using GaltaVan.LabAssistant.Analysis.Balance;

namespace GaltaVan.LabAssistant.Analysis
{
    public class CurveRef
    {
        private DataSet m_dataSeries;
        private string m_keyTable;
        private string m_keyXColumn;
        private string m_keyYColumn;

        public CurveRef(DataSet dataSeries, string keyTable, string keyXColumn, string keyYColumn)
        {
            m_dataSeries = dataSeries;
            m_keyTable = keyTable;
            m_keyXColumn = keyXColumn;
            m_keyYColumn = keyYColumn;
        }

        internal CurveRef(DataSet dataSeries, string keyTable)
        {
            m_dataSeries = dataSeries;
            m_keyTable = keyTable;
        }

        /// <summary>
        /// When a Y column is set, the X column defaults to "time" if none was given; without a Y
        /// column, as with the internal two-argument constructor, the table-only overload of
        /// ReadCurve is used.
        /// </summary>
        internal RawCurveData ReadRaw()
        {
            if (m_keyYColumn != null)
            {
                return TableToRawUtil.ReadCurve(m_dataSeries, m_keyTable, m_keyXColumn == null ? "time" : m_keyXColumn, m_keyYColumn);
            }
            else
            {
                return TableToRawUtil.ReadCurve(m_dataSeries, m_keyTable);
            }
        }
	}
}
