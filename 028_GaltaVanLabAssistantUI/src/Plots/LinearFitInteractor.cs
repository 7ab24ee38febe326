/*
 * Fits a straight line to plot data over an x range picked interactively, then turns the fitted
 * parameters into a drawable function or a residual table. The fit is either a constant or a
 * sloped line, chosen by fitType. The nested BgFitter runs LinearFitter over the range and
 * publishes the results as "k" (slope times yDivXMultiplier), "C", "X0" (the range start),
 * "stdDev" and "NDF". CreateFitFunction and CreateResidualTable read those same names and divide k
 * back by the multiplier before use. PerformFitWithErrors does not fit again but reads the
 * solution saved by the most recent PerformFit.
 */
using System;

using GaltaVan;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;
using GaltaVan.UI.Plots;
using GaltaVan.Drawing;

using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Analysis.TableAlgebra;
using GaltaVan.LabAssistant.Analysis;
using GaltaVan.LabAssistant.Analysis.TableAlgebra.Implementations;
using GaltaVan.LabAssistant.Analysis.TableAlgebra.MetaData;
using StdMath = GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.UI.Plots
{
    public class LinearFitInteractor : InteractiveFitInteractor, IInteractiveFitSubtractionExtension
    {
        LinearFitType fitType;
        /// <summary>
        /// Scale applied to the fitted slope in the published "k" parameter and divided out again
        /// wherever a line is built from the results; e.g. multiplier 1000 and fitted slope 0.002
        /// give k = 2, and CreateFitFunction passes 2 / 1000 = 0.002.
        /// </summary>
        double yDivXMultiplier;

        public LinearFitInteractor(IPlotContainer plotContainer,
            ScalarAxisScaler xAxisScaler, ScalarAxisScaler yAxisScaler,
            PlotDataArray dataArray, LinearFitType fitType, double yDivXMultiplier)
            :
            base(plotContainer, xAxisScaler, yAxisScaler, dataArray)
        {
            this.fitType = fitType;
            this.yDivXMultiplier = yDivXMultiplier;
        }

        public override GaltaVan.Util.StdMath.Function.SimpleFunction CreateFitFunction(double xMin, double xMax,
            InteractiveFitResults results)
        {
            DoubleEx slope = results.Parameters["k"].Value;
            DoubleEx offset = results.Parameters["C"].Value;
            DoubleEx xCoordinateOrigin = results.Parameters["X0"].Value;

            // A null function is returned unless slope, offset and origin are all valid, for
            // example after a failed or interrupted fit left them unset.
            if (slope.Valid && offset.Valid && xCoordinateOrigin.Valid)
                return new LinearFunction(xCoordinateOrigin.Value, slope.Value / yDivXMultiplier, offset.Value, xMin, xMax);
            else
                return null;
        }



        #region BackgroundFitter

        /// <summary>
        /// Runs the LinearFitter for the base class's background fitting and converts each
        /// LinearFitter.Solution into named InteractiveFitResults.
        /// </summary>
        class BgFitter : BackgroundFitter
        {
            readonly LinearFitInteractor owner;

            readonly LinearFitter fitter;
            readonly LinearFitType fitType;

            /// <summary>
            /// Solution of the latest PerformFit, reused by PerformFitWithErrors and cleared by
            /// ResetFitter.
            /// </summary>
            LinearFitter.Solution lastSolution = null;

            internal BgFitter(LinearFitInteractor owner, double[] xData, double[] yData, int nData, bool isIncremental, LinearFitType fitType)
            {
                this.owner = owner;
                this.fitType = fitType;

                // One fitter is built over the full data arrays and reused for every range;
                // isIncremental is passed through unchanged.
                fitter = new LinearFitter(xData, yData, nData, isIncremental);
            }

            protected override InteractiveFitResults PerformFit(double xMin, double xMax)
            {
                LinearFitter.Solution sol = null;
                try
                {
                    switch (fitType)
                    {
                        case LinearFitType.Constant:
                            sol = fitter.FitConstant(xMin, xMax);
                            break;
                        case LinearFitType.Slope:
                            sol = fitter.FitSloped(xMin, xMax);
                            break;
                        default:
                            throw new InvalidOperationException("Unexpected fitType");
                    }
                    lastSolution = sol;

                    InteractiveFitResults results = new InteractiveFitResults();

                    results.Parameters["k"].Value = sol.K
                        .Transform(value => value * owner.yDivXMultiplier);
                    results.Parameters["C"].Value = sol.C;
                    // X0 records the left end of the fit range; consumers pass it on as the
                    // coordinate origin that goes with C.
                    results.Parameters["X0"].Value = xMin;
                    results.Parameters["stdDev"].Value = sol.StdDev;
                    results.Parameters["NDF"].Value = sol.NDF;

                    return results;
                }
                catch (StdMath.CalculationFailedException)
                {
                    return null;
                }
                catch (StdMath.CalculationInterruptedException)
                {
                    return new InteractiveFitResults();
                }
            }

            protected override InteractiveFitResults PerformFitWithErrors(double xMin, double xMax)
            {

                try
                {
                    // No new fit is run here; the values and their errors come from the solution
                    // kept by the last PerformFit.
                    LinearFitter.Solution sol = lastSolution;

                    InteractiveFitResults results = new InteractiveFitResults();

                    results.Parameters["k"].Value = sol.K
                        .Transform(value => value * owner.yDivXMultiplier);
                    // The slope error gets the same yDivXMultiplier scale as the slope, so k and
                    // its error stay in the same units.
                    results.Parameters["k"].Error = sol.KErr
                        .Transform(value => value * owner.yDivXMultiplier);

                    results.Parameters["C"].Value = sol.C;
                    results.Parameters["C"].Error = sol.CErr;
                                        
                    results.Parameters["X0"].Value = xMin;
                    results.Parameters["stdDev"].Value = sol.StdDev;
                    results.Parameters["NDF"].Value = sol.NDF;

                    return results;
                }
                catch (StdMath.CalculationFailedException)
                {
                    return null;
                }
                catch (StdMath.CalculationInterruptedException)
                {
                    return new InteractiveFitResults();
                }
            }

            protected override void ResetFitter()
            {
                fitter.Reset();
                lastSolution = null;
            }

            protected override void InterruptFitter()
            {
                fitter.Interrupt();
            }
        }
        #endregion BackgroundFitter

        /// <summary>
        /// Each background fitter receives this interactor so it can read yDivXMultiplier when
        /// scaling k.
        /// </summary>
        protected override InteractiveFitInteractor.BackgroundFitter CreateBackgroundFitter(double[] xData, double[] yData, int nData,
          bool isIncremental)
        {
            return new BgFitter(this, xData, yData, nData, isIncremental, this.fitType);
        }
        #region IInteractiveFitSubtractionExtension Members

        /// <summary>
        /// Builds a line-offset table over the source from the fitted offset, unscaled slope and
        /// origin; null is returned when any of the three is invalid.
        /// </summary>
        public ResidualTable CreateResidualTable(TableSourcePair source,
            InteractiveFitResults results)
        {
            DoubleEx slope = results.Parameters["k"].Value;
            DoubleEx offset = results.Parameters["C"].Value;
            DoubleEx xCoordinateOrigin = results.Parameters["X0"].Value;

            if (slope.Valid && offset.Valid && xCoordinateOrigin.Valid)
            {
                TableValue residualTable = LineOffsetFactory.CreateLineOffset(source);

                LineOffsetFactory.SetOffset(residualTable, offset.Value);
                LineOffsetFactory.SetSlope(residualTable, slope.Value / yDivXMultiplier);
                LineOffsetFactory.SetCoordOrigin(residualTable, xCoordinateOrigin.Value);

                return new ResidualTable(residualTable);
            }
            else
            {
                return null;
            }
        }
        #endregion
    }
}
