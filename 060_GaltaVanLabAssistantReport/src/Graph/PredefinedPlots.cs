/*
 * Defines the stock plot kinds, each with a display name and a hint for the column pattern it
 * expects. In every line/scatter entry, the first flag is true exactly for the line kinds, the
 * second for the scatter kinds, and the third for the XY-pair kinds, which are also the ones whose
 * pattern reads "(x1, y1, x2, y2...)".
 */
using GaltaVan;
using GaltaVan.DataSets;
using GaltaVan.Documents;
using GaltaVan.LabAssistant.Core;
using GaltaVan.UI;
using GaltaVan.UI.Plots; 

namespace  GaltaVan.LabAssistant.Report.Graph
{
    public class PredefinedPlots
    {
        public static readonly PredefinedLineScatterPlot LINE = new 
            PredefinedLineScatterPlot("Line", "(x, y1, y2...)", true, false, false);

        public static readonly PredefinedLineScatterPlot LINE_XY_PAIR = new 
            PredefinedLineScatterPlot("Line of XY-pairs", "(x1, y1, x2, y2...)", true, false, true);

        public static readonly PredefinedLineScatterPlot LINE_SCATTER = new 
            PredefinedLineScatterPlot("Line/Scatter", "(x, y1, y2...)", true, true, false);

        public static readonly PredefinedLineScatterPlot LINE_SCATTER_XY_PAIR = new 
            PredefinedLineScatterPlot("Line/Scatter of XY-pairs", "(x1, y1, x2, y2...)", true, true, true);

        public static readonly PredefinedLineScatterPlot SCATTER = new 
            PredefinedLineScatterPlot("Scatter", "(x, y1, y2...)", false, true, false);

        public static readonly PredefinedLineScatterPlot SCATTER_XY_PAIR = new 
            PredefinedLineScatterPlot("Scatter of XY-pairs", "(x1, y1, x2, y2...)", false, true, true);

        public static readonly PredefinedEventPlot Event = new PredefinedEventPlot("Event", "(event1,event2,...)");

        /// <summary>
        /// Declared after the fields it lists, so static initialization in textual order fills it
        /// with non-null entries. It holds the six line/scatter kinds only; Event is reachable only
        /// through its own field. getPredefinedPlots returns this array itself.
        /// </summary>
        private static PredefinedPlot[] predefinedPlots = new PredefinedPlot[] 
        {
            LINE, LINE_XY_PAIR, LINE_SCATTER, LINE_SCATTER_XY_PAIR, SCATTER, SCATTER_XY_PAIR
        };

        public static PredefinedPlot[] getPredefinedPlots()
        {
            return predefinedPlots;
        }
    }
}
