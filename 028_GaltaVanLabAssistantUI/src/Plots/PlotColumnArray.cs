/*
 * Exposes one column of a PlotDataArray as a read-only list of doubles, so code that takes an
 * IDoubleArray can read one data column by row index.
 */
using GaltaVan.Util;
using GaltaVan.UI.Plots;

namespace GaltaVan.LabAssistant.UI.Plots
{
    public class PlotColumnArray : IDoubleArray
    {
        readonly PlotDataArray m_sourceArray;
        readonly int m_indexColumn;
        /// <summary>
        /// Row buffer sized to the number of data types and reused on every indexer read. Each read
        /// overwrites it, so only the last row read is held here.
        /// </summary>
        readonly PlotData m_tmpPlotData;

        public PlotColumnArray(PlotDataArray sourceArray, int indexColumn)
        {
            m_sourceArray = sourceArray;
            m_indexColumn = indexColumn;
            m_tmpPlotData = new PlotData(sourceArray.getDataTypes().Length);
        }

        public int Count
        {
            get
            {
                return m_sourceArray.getNumData();
            }
        }

        public double this[int index]
        {
            get
            {
                m_sourceArray.getDataAt(index, m_tmpPlotData);
                return m_tmpPlotData.entries[m_indexColumn].val;
            }
        }
    }
}
