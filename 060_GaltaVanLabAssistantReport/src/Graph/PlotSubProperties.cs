/*
 * Defines integer codes 0 through 7 that identify the sub-property groups of a plot; the class
 * holds nothing else.
 */
namespace GaltaVan.LabAssistant.Report.Graph {
    public class PlotSubProperties {
		public const int DEFAULT = 0;
		public const int NAME = 1;
		public const int DATA = 2;
		public const int COLUMN_AND_AXIS = 3;
		public const int LINE = 4;
		public const int SYMBOL= 5;
		public const int BASELINE= 6;
        public const int ERROR_BAR = 7;

    }
}
