/*
 * Holds the saved settings of a legend on a report: the name of its graph, how its entries are
 * laid out, and its font. toDataSet writes graphName, layoutType as an integer and a nested "font"
 * dataset. The DataSet constructor reads the same three keys back and resolves the name through
 * the naming thread context.
 */
using System.Drawing;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.UI;
using GaltaVan.Print;
using GaltaVan.Drawing;
using GaltaVan.WinInterop;
using GaltaVan.DataSets;
using GaltaVan.Wrappers;
using GaltaVan.UI.Plots;

namespace  GaltaVan.LabAssistant.Report.Graph
{
	public class LegendLayoutObjectInfo: LayoutObjectInfo
	{
        private HandledName graphName;
        private LayoutType layoutType;
        private FontDescr fontDescr;
		
		/// <summary>
		/// Fields keep their defaults: no graph name, horizontal layout and no font. GraphName and
		/// toDataSet therefore need a graph name before use.
		/// </summary>
		public LegendLayoutObjectInfo()
		{

		}
        public LegendLayoutObjectInfo(HandledName graphName, LayoutType layoutType, FontDescr fontDescr)
        {
            this.graphName = graphName;
            this.layoutType = layoutType;
            this.fontDescr = fontDescr;
        }
        public LegendLayoutObjectInfo(DataSet dataset)
        {
            graphName = NamingThreadContext.getHandledName(dataset.getString("graphName"));
            layoutType = (LayoutType)dataset.getRawInteger("layoutType");
            fontDescr = GraphDataSetUtil.parseFont(dataset.getDataSet("font"));
        }

        public string GraphName
        {
            get { return graphName.Name; }
        }
        
        public LayoutType TypeOfLayout
        {
            get { return layoutType; }
        }
        internal void SetTypeOfLayout(LayoutType newLayoutType)
        {
            layoutType = newLayoutType;
        }

        internal FontDescr Font
        {
            get { return this.fontDescr; }
            set { this.fontDescr = value; }
        }
      
        /// <summary>
        /// Saved by integer value, so reordering these members changes how layouts that are already
        /// saved are read back.
        /// </summary>
        public enum LayoutType { horizontal, vertical, horizontalThenVertical };

        public override DataSet toDataSet()
        {
            DataSet dataSet = new DataSet("LegendLayoutObjectInfo");
            dataSet.setString("graphName", graphName.Name);
            dataSet.setInteger("layoutType", (int)layoutType);
            dataSet.addValue(GraphDataSetUtil.createFontData(fontDescr), "font");
            return dataSet;
        }
    }
}
