/*
 * Holds the plot container, the two axis scalers and a positive and a negative fill colour that
 * area managers share, with dark red and dark green as the default colours. Three nested boundary
 * types describe what can bound a filled area: a function, a plot data array or a straight line.
 * The boundary classes only carry their data, and a line can also be evaluated at any x. A
 * deriving manager checks the concrete boundary type to decide how to add it to a filler.
 */
using System.Drawing;
using GaltaVan.UI.Plots;
using GaltaVan.Util;
using GaltaVan.Util.StdMath.Function;
using System.Drawing.Drawing2D;
using GaltaVan.Drawing;

namespace GaltaVan.LabAssistant.UI.Plots {
	public partial class AreaManagerBase {
		public AreaManagerBase(IPlotContainer plotContainer, ScalarAxisScaler xAxisScaler, ScalarAxisScaler yAxisScaler) {
			this.plotContainer = plotContainer;
			this.xAxisScaler = xAxisScaler;
			this.yAxisScaler = yAxisScaler;
			// These go through the virtual setters, so an overriding class also gets the defaults.
			// InteractiveAreaManager rebuilds its brushes in its setters, and those brushes
			// already exist here because derived field initializers run before this constructor.
			PositiveColor = Color.FromArgb(255,128,0,0);
			NegativeColor = Color.FromArgb(255,0,128,0);
		}

		#region Temporary erasable stuff

		protected IPlotContainer PlotContainer {
			get {
				return plotContainer;
			}
		}

		protected ScalarAxisScaler XAxisScaler {
			get {
				return xAxisScaler;
			}
		}

		protected ScalarAxisScaler YAxisScaler {
			get {
				return yAxisScaler;
			}
		}

		#endregion

		#region Permanent stuff

		public virtual Color PositiveColor {
			get{return positiveColor;}
			set{positiveColor = value;}
		}

		public virtual Color NegativeColor {
			get{return negativeColor;}
			set{negativeColor = value;}
		}

		private IPlotContainer plotContainer;
		private ScalarAxisScaler xAxisScaler, yAxisScaler;
		private Color positiveColor, negativeColor;

		public class FunctionAreaBoundary : IAreaBoundary {
			public FunctionAreaBoundary(SimpleFunction simpleFunction) {
				this.simpleFunction = simpleFunction;
			}
			internal SimpleFunction SimpleFunction {
				get {
					return simpleFunction;
				}
			}
			private SimpleFunction simpleFunction;
		}
		public class PlotDataAreaBoundary : IAreaBoundary {
			public PlotDataAreaBoundary(PlotDataArray plotDataArray) {
				this.plotDataArray = plotDataArray;
			}
			internal PlotDataArray PlotDataArray {
				get {
					return plotDataArray;
				}
			}
			private PlotDataArray plotDataArray;
		}
		public class LineAreaBoundary : IAreaBoundary {
			/// <summary>
			/// Point-slope form: the line passes through (xOffset, yOffset) with slope dydx.
			/// </summary>
			public LineAreaBoundary(double xOffset, double yOffset, double dydx) {
				this.xOffset = xOffset;
				this.yOffset = yOffset;
				this.dydx = dydx;
			}
			/// <summary>
			/// The slope comes from two points, for example (0,1) and (2,5) give a dydx of 2. Equal
			/// x values divide by zero in double arithmetic and give an infinite or NaN slope.
			/// </summary>
			public LineAreaBoundary(double x1, double y1, double x2, double y2) {
				this.xOffset = x1;
				this.yOffset = y1;
				this.dydx = (y2 - y1) / (x2 - x1);
			}
			/// <summary>
			/// With the line from (0,1) and (2,5), Evaluate(3) gives 1 + 3*2 = 7.
			/// </summary>
			public double Evaluate(double x) {
				return yOffset + (x - xOffset) * dydx;
			}
			private double xOffset;
			private double yOffset;
			private double dydx;
		}
		#endregion
	}
}
