using System ;
using System.Drawing ;

using GaltaVan.Util ;
using GaltaVan.UI.Plots ;

namespace GaltaVan.LabAssistant.UI.Plots
{
    /// <summary>
    /// Manages a single area plot part, filled between a positive and a negative boundary, in a plot container.
    /// </summary>
    public class AreaPlotPartManager : AreaManagerBase, System.IDisposable
    {

        /// <summary>
        /// A private class  use to keep track of the curret mixed area, so it can be updated with the current colors.
        /// </summary>
        private class AreaInfo
        {
            private Range horzRange ;
            private IAreaBoundary positiveBoundary ;
            private IAreaBoundary negativeBoundary ;

            internal AreaInfo( Range horzRange, IAreaBoundary positiveBoundary, IAreaBoundary negativeBoundary )
            {
                this.horzRange = horzRange ;
                this.positiveBoundary = positiveBoundary ;
                this.negativeBoundary = negativeBoundary ;
            }

            internal Range HorzRange
            {
                get
                {
                    return horzRange ;
                }
            }
            internal IAreaBoundary PositiveBoundary
            {
                get
                {
                    return positiveBoundary ;
                }
            }
            internal IAreaBoundary NegativeBoundary
            {
                get
                {
                    return negativeBoundary ;
                }
            }
        }

#region Fields

        /// <summary>
        /// Holds the last inputs to SetPlotPart so the part can be rebuilt when a color changes. It
        /// stays null until SetPlotPart is called.
        /// </summary>
        private AreaInfo areaInfo = null ;
        /// <summary>
        /// Non-null only while this manager's part is in the plot. The update and remove methods
        /// use it to tell whether anything is shown.
        /// </summary>
        private AreaPlotPart addedPlotPart = null ;
#endregion

#region Construction


        /// <summary>
        /// Constructs a new area plot part manager. 
        /// </summary>
        /// <param name="plotContainer">The PlotContainer thats contains the area.</param>
        /// <param name="xAxisScaler">The <see cref="ScalarAxisScaler"/> used for the horizontal axis.</param>
        /// <param name="yAxisScaler">The <see cref="ScalarAxisScaler"/> used for the vertical axis.</param>
        public AreaPlotPartManager( IPlotContainer plotContainer, ScalarAxisScaler xAxisScaler, ScalarAxisScaler yAxisScaler)
            : base( plotContainer, xAxisScaler, yAxisScaler)
        {
        }
#endregion
#region Properties


      
        /// <summary>
        /// The color of the positive areas.
        /// </summary>
        public override Color PositiveColor 
        {
            set 
            {
                base.PositiveColor = value ;
                // The part only gets its colors when it is created, so a shown part is rebuilt.
                // Before SetPlotPart the color is just stored for the next CreatePlotPart.
                UpdatePlotPart() ;
            }
            get 
            {
                return base.PositiveColor ;
            }
        }
        /// <summary>
        /// The color of the negative areas.
        /// </summary>
        public override Color NegativeColor 
        {
            set 
            {
                base.NegativeColor = value ;
                UpdatePlotPart() ;
            }

            get 
            {
                return base.NegativeColor ;
            }
        }
#endregion

#region Methods



        /// <summary>
        /// Fills a dataarray with data, corresponding to the supplied curve.
        /// </summary>
        /// <param name="areaBoundary">The curve to retrieve data from.</param>
        /// <param name="horzRange">The range covered by the curve.</param>
        /// <param name="curveType">The curvetype</param>
        /// <param name="destPlotPart">The dataarray to fill.</param>
        private void SetCurve( AreaManagerBase.IAreaBoundary areaBoundary, Range horzRange, CurveType curveType, AreaPlotPart destPlotPart)
        {
            // A boundary of any other type leaves that curve of the part unset.
            if( areaBoundary is AreaManagerBase.FunctionAreaBoundary)
            {
                destPlotPart.SetCurve( ( ( AreaManagerBase.FunctionAreaBoundary)areaBoundary).SimpleFunction, curveType) ;
            }
            else if( areaBoundary is AreaManagerBase.PlotDataAreaBoundary)
            {
                destPlotPart.SetCurve( ( ( AreaManagerBase.PlotDataAreaBoundary)areaBoundary).PlotDataArray, curveType) ;
            }
            else if( areaBoundary is AreaManagerBase.LineAreaBoundary)
            {
                // A line boundary is evaluated at the two range ends and drawn as one straight
                // segment. For example, a boundary giving 1 at 0 and 7 at 3 over [0, 3] becomes
                // the segment (0, 1) to (3, 7).
                double left = horzRange.Min ;
                double bottom = ( ( AreaManagerBase.LineAreaBoundary)areaBoundary).Evaluate( left) ;
                double right = horzRange.Max ;
                double top = ( ( AreaManagerBase.LineAreaBoundary)areaBoundary).Evaluate( right) ;

                destPlotPart.SetLine( left, bottom, right, top, curveType) ;
            }
        }
        /// <summary>
        /// Builds a new part that is not added to the plot. The manager's current colors are copied
        /// in, so later color changes do not reach a part returned here.
        /// </summary>
        public AreaPlotPart CreatePlotPart( Range horzRange, IAreaBoundary positiveBoundary, IAreaBoundary negativeBoundary)
        {
            AreaPlotPart plotPart = new AreaPlotPart( XAxisScaler, YAxisScaler) ;
            plotPart.setAreaRange( horzRange.Min, horzRange.Max) ;

            SetCurve( positiveBoundary, horzRange, CurveType.TwoComponentPositive, plotPart) ;
            SetCurve( negativeBoundary, horzRange, CurveType.TwoComponentNegative, plotPart) ;

            plotPart.PositiveColor = PositiveColor ;
            plotPart.NegativeColor = NegativeColor ;

            return plotPart ;
        }
        private AreaPlotPart CreatePlotPart( AreaInfo areaInfo)
        {
            return CreatePlotPart( areaInfo.HorzRange, areaInfo.PositiveBoundary, areaInfo.NegativeBoundary) ;
        }

        /// <summary>
        /// Does not redraw, so that a removal followed by an add costs a single redraw.
        /// </summary>
        private void RemovePlotPartSilently()
        {
            if( addedPlotPart != null)
            {
                PlotContainer.getPlot().removePlotPart( addedPlotPart) ;
                addedPlotPart = null ;
            }
        }
        /// <summary>
        /// Redraws only if a part was actually removed.
        /// </summary>
        public void RemovePlotPart()
        {
            if( addedPlotPart != null)
            {
                RemovePlotPartSilently() ;
                PlotContainer.Redraw() ;
            }
        }
        /// <summary>
        /// Requires areaInfo to be set; it always redraws.
        /// </summary>
        private void AddPlotPart()
        {
            addedPlotPart = CreatePlotPart( areaInfo) ;
            PlotContainer.getPlot().addPlotPart( addedPlotPart) ;

            PlotContainer.Redraw() ;
        }
        private void UpdatePlotPart()
        {
            if( addedPlotPart != null)
            {
                RemovePlotPartSilently() ;
                AddPlotPart() ;
            }
        }

        /// <summary>
        /// Sets the plot data (i.e. replaces the area plot part) and redraws the plot.
        /// </summary>
        public void SetPlotPart( Range horzRange, IAreaBoundary positiveBoundary, IAreaBoundary negativeBoundary)
        {
            // Removes the old part first, so the plot never holds more than one part from this
            // manager.
            RemovePlotPartSilently() ;

            areaInfo = new AreaInfo( horzRange, positiveBoundary, negativeBoundary) ;

            AddPlotPart() ;
        }

#endregion
#region IDisposable Members

        /// <summary>
        /// A second call finds no part and does nothing.
        /// </summary>
        public void Dispose()
        {
            RemovePlotPart() ;
        }

#endregion
    }
}
