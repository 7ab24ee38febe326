/*
 * Estimates a balance factor between two calorimeter measurements and turns it into a mass by
 * linear interpolation. Each source's two raw curves are read into one evenly timed matrix. The
 * matrix is then either high-pass filtered and given an exponential baseline column, or given a
 * linear ramp column. DualBalanceCalculator scales both matrices by the larger column-1 standard
 * deviation. For a trial mixing weight, its nested Evaluator fits column 0 of both sources as one
 * least-squares problem, using a weighted sliding history of column 1 plus per-source offset and
 * baseline terms. A Newton-Raphson solver adjusts that weight to reduce the joint residuals, and
 * CalculateIdealBalance maps the final weight to the balance.
 */
using System;
using System.Collections.Generic;

using GaltaVan;
using GaltaVan.DataSets;
using GaltaVan.Util;

using GaltaVan.LabAssistant.Analysis;
using GaltaVan.LabAssistant.Analysis.Calorimetry;
using GaltaVan.LabAssistant.Alg;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Analysis.Balance;
using GaltaVan.LabAssistant.Analysis.Calorimetry.Differentiation;
using GaltaVan.LabAssistant.Analysis.Calorimetry.ThermalModel;
using GaltaVan.LabAssistant.Analysis.Balance.History;
using GaltaVan.LabAssistant.Documents;
using GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Analysis.Balance {
    /// <summary>
    /// Holds static matrix helpers shared by the balance calculators; the internal constructor
    /// limits instantiation and subclassing to this assembly.
    /// </summary>
    public class BalanceCalculatorBase {
        internal BalanceCalculatorBase() {
        }

        /// <summary>
        /// Reads both raw curves and merges them through TableToRawUtil into one matrix with a
        /// fixed time step; the 1.0 argument is passed through unchanged.
        /// </summary>
        protected static SourceMatrix BuildSourceMatrix(CalorimeterBalanceSourceData source) {
            RawCurveData data1=source.Differential.ReadRaw();
            RawCurveData data2=source.SideB.ReadRaw();

            return TableToRawUtil.BuildSourceMatrix(data1, data2, 1.0);
        }

        /// <summary>
        /// High-pass filters every column by subtracting an exponential moving average of the
        /// earlier samples, then appends carry^r as one extra last column.
        /// </summary>
        protected static SourceMatrix FilterSource(SourceMatrix source, double timeConstant) {
            // Per-step retention of the moving average; DeltaTime 1 and timeConstant 10 give
            // exp(-0.1) ≈ 0.905. A timeConstant of zero makes carry 0, so each output becomes a
            // plain difference from the previous sample.
            double carry=Math.Exp(-source.DeltaTime/timeConstant);

            double[,] sourceMatrix=source.Data;
            double[,] destMatrix=new double[source.NumRows, source.NumColumns+1];
            //Make newly filtered series.
            for (int c=0; c<source.NumColumns; c++) {
                // Seeding the average with the first sample makes row 0 of every filtered column
                // exactly zero.
                double prev=sourceMatrix[0, c];
                for (int r=0; r<source.NumRows; r++) {
                    double cur=sourceMatrix[r, c];
                    // The average is used before it is updated, so each value is the sample minus
                    // the smoothed history of the rows before it.
                    destMatrix[r, c]=cur-prev;
                    prev=prev*carry+cur*(1-carry);
                }
            }

            //Make filtered baseline.
            int baselinePos=source.NumColumns;
            double n=1.0f;
            // The baseline starts at 1 and shrinks by carry each row, giving 1, 0.905, 0.819 and
            // so on for the example above.
            for (int r=0; r<source.NumRows; r++) {
                destMatrix[r, baselinePos]=n;
                n*=carry;
            }

            return new SourceMatrix(source.TimeStart, source.DeltaTime, destMatrix);
        }

        /// <summary>
        /// Copies the series unchanged and appends a ramp column r/NumRows that runs from 0 up to
        /// (NumRows-1)/NumRows, for example 0, 0.25, 0.5, 0.75 for four rows.
        /// </summary>
        protected static SourceMatrix AddLinearBaseline(SourceMatrix source) {
            double[,] sourceMatrix=source.Data;
            double[,] destMatrix=new double[source.NumRows, source.NumColumns+1];
            //Copy series.
            for (int c=0; c<source.NumColumns; c++) {
                for (int r=0; r<source.NumRows; r++) {
                    destMatrix[r, c]=sourceMatrix[r, c];
                }
            }

            //Make baseline
            int baselinePos=source.NumColumns;
            double scale=1.0/source.NumRows;
            for (int r=0; r<source.NumRows; r++) {
                destMatrix[r, baselinePos]=r*scale;
            }

            return new SourceMatrix(source.TimeStart, source.DeltaTime, destMatrix);
        }

        /// <summary>
        /// Both paths append exactly one column after the raw ones; a null time constant selects
        /// the linear ramp instead of filtering.
        /// </summary>
        protected static SourceMatrix BuildSourceMatrix(CalorimeterBalanceSourceData source, double? upperTimeConstant) {
            SourceMatrix sourceMatrix=BuildSourceMatrix(source);
            SourceMatrix matrix;
            if (upperTimeConstant.HasValue) {
                matrix=FilterSource(sourceMatrix, upperTimeConstant.Value);
            } else {
                matrix=AddLinearBaseline(sourceMatrix);
            }

            return matrix;
        }

        /// <summary>
        /// Computes the population standard deviation of one column from single-pass sums:
        /// sqrt((Σx²−(Σx)²/N)/N). Values 1 and 3 give sum 4 and sum2 10, so (10−8)/2 = 1 and the
        /// result is 1. With zero rows the division yields NaN.
        /// </summary>
        protected static double CalculateNorm(SourceMatrix source, int indexColumn) {
            double sum2=0;
            double sum=0;
            double[,] mat=source.Data;
            for (int r=0; r<source.NumRows; r++) {
                double x=mat[r, indexColumn];
                sum+=x;
                sum2+=x*x;
            }

            double stdDev=Math.Sqrt((sum2-sum*sum/source.NumRows)/source.NumRows);

            return stdDev;
        }

        /// <summary>
        /// Uses column 1 as the scale reference, which is the same column the evaluator feeds into
        /// its sliding history.
        /// </summary>
        protected static double CalculateSideBNorm(SourceMatrix source) {
            return CalculateNorm(source, 1);
        }

        /// <summary>
        /// Writes the matrix as a result file. The file holds a time column TimeStart+r·DeltaTime
        /// and one column per matrix column. It also holds plot entries that pair each column with
        /// time, with only the first marked as default.
        /// </summary>
        protected static void DebugExportMatrix(SourceMatrix matrix, string destFilename) {
            double[,] data=matrix.Data;

            DataSet results=new DataSet();
            DataSet dataSet=results.addDataSet(null, "dataSeries", "Data series");
            TableValue table=new TableValue();
            // Columns are added and filled while the table lock is held; the plot info is built
            // only after the lock is released.
            using (AcquiredLock otherLock=table.lockNonRecursive(3)) {
                IDoubleVector timeColumn=table.addTimeColumn("time", "Time");
                IDoubleVector[] cols=new IDoubleVector[matrix.NumColumns];
                for (int i=0; i<cols.Length; i++) {
                    IDoubleVector col=table.addDoubleColumn("col"+i, "Column "+i, "Heat flow", "W");
                    cols[i]=col;
                    for (int r=0; r<matrix.NumRows; r++) {
                        col.Add(data[r, i]);
                    }
                }

                for (int r=0; r<matrix.NumRows; r++) {
                    timeColumn.Add(matrix.TimeStart+r*matrix.DeltaTime);
                }
            }

            DataSet info=table.createInfo();
            DataSet plots=info.addDataSet(null, "plots");
            for (int i=0; i<matrix.NumColumns; i++) {
                DataSet plot=plots.addDataSet("col"+i, "Column "+i);
                plot.setString("x", "time");
                plot.setString("y", "col"+i);
                plot.setBoolean("default", (i==0));
                plot.setString("group", "Calorimeter signals");
            }

            dataSet.addValue(table, "table", "Table");

            HeadedValue headedValue=new HeadedValue(results);
            HeadedValue.WriteHeadedValue(destFilename, headedValue, "Lab Assistant Results", false, false);
        }

    }

    /// <summary>
    /// Finds the mixing weight between two measurements. Both matrices and the shared scale are
    /// built once in the constructor and reused by every evaluation.
    /// </summary>
    class DualBalanceCalculator : BalanceCalculatorBase {
        private readonly CalorimeterBalanceSourceData m_source1;
        private readonly CalorimeterBalanceSourceData m_source2;
        private readonly double? m_upperTimeConstant;

        private readonly SourceMatrix m_sourceMatrix1;
        private readonly SourceMatrix m_sourceMatrix2;
        private readonly double m_signalScale;

        internal DualBalanceCalculator(CalorimeterBalanceSourceData source1, CalorimeterBalanceSourceData source2, double? upperTimeConstant) {
            m_source1=source1;
            m_source2=source2;
            m_upperTimeConstant=upperTimeConstant;

            m_sourceMatrix1=BuildSourceMatrix(m_source1, m_upperTimeConstant);
            m_sourceMatrix2=BuildSourceMatrix(m_source2, m_upperTimeConstant);

            double norm1=CalculateSideBNorm(m_sourceMatrix1);
            double norm2=CalculateSideBNorm(m_sourceMatrix2);
            // Scales the signals so that the larger column-1 spread becomes 1; norms 2 and 4 give
            // 0.25. If both norms are zero, the scale becomes infinite.
            m_signalScale=1/Math.Max(norm1, norm2);
        }

        /// <summary>
        /// Without a time constant, both sources get the linear ramp baseline.
        /// </summary>
        internal DualBalanceCalculator(CalorimeterBalanceSourceData source1, CalorimeterBalanceSourceData source2) : this(source1, source2, null) {
        }

        /// <summary>
        /// Scores one trial weight: both sources are stacked into a single least-squares fit, and
        /// the residuals of both are returned together.
        /// </summary>
        private class Evaluator : MultiParameterFunction {
            private readonly DualBalanceCalculator m_owner;

            private readonly int m_numEntries;
            private readonly double m_interval;
            private readonly int m_numSkippedEntries;

            private LeastSquareFitter m_fitter;

            /// <summary>
            /// Scratch row shared by all passes; each pass clears it first so that the other
            /// source's two slots stay zero.
            /// </summary>
            private double[] m_tmpLine;

            private readonly IAbortQuerier m_abortQuerier;

            internal Evaluator(DualBalanceCalculator owner, int numEntries, double interval, int numSkippedEntries, IAbortQuerier abortQuerier) {
                m_owner=owner;

                m_numEntries=numEntries;
                m_interval=interval;
                m_numSkippedEntries=numSkippedEntries;
                m_abortQuerier=abortQuerier;

                // Row layout: numEntries shared history coefficients, then an offset slot and a
                // baseline slot for source 0, then the same pair for source 1.
                int numColumns=m_numEntries+4;
                m_fitter=new LeastSquareFitter(numColumns);
                m_tmpLine=new double[numColumns];
            }

            /// <summary>
            /// Rebuilds the model output from a solution for every row, including the leading rows
            /// that the fit skips, and converts it to unscaled units with undoScale.
            /// </summary>
            private double[] EvaluateFit(SourceMatrix source, double weight, int indexSource, double[] convolution) {
                int numRows=source.NumRows;
                double[,] mat=source.Data;
                double y0=mat[0, 1];

                double[] fit=new double[numRows];

                SlidingBumpHistoryRep history=new SlidingBumpHistoryRep(m_numEntries, m_interval, false);

                double scale=m_owner.m_signalScale;
                for (int i=0; i<m_tmpLine.Length; i++) {
                    m_tmpLine[i]=0;
                }

                // Source 0 writes slots numEntries and numEntries+1; source 1 writes numEntries+2
                // and numEntries+3.
                int destIndex=m_numEntries+indexSource*2;

                double undoScale=1/m_owner.m_signalScale;
                for (int r=0; r<numRows; r++) {
                    double y=(mat[r, 1]-y0)*scale;

                    double[] coefs=history.Input(y);
                    for (int i1=0; i1<coefs.Length; i1++) {
                        m_tmpLine[i1]=coefs[i1]*weight;
                    }

                    m_tmpLine[destIndex]=1;
                    m_tmpLine[destIndex+1]=mat[r, 2];

                    double result=0;
                    for (int i=0; i<m_tmpLine.Length; i++) {
                        result+=m_tmpLine[i]*convolution[i];
                    }
                    fit[r]=result*undoScale;
                }

                return fit;
            }

            /// <summary>
            /// Exports columns 0 and 1 next to the fitted curve as a three-column matrix.
            /// </summary>
            private void WriteFit(SourceMatrix source, double weight, int indexSource, double[] solution, string filename) {
                double[] fit=EvaluateFit(source, weight, indexSource, solution);
                double[,] srcMat=source.Data;
                double[,] destMat=new double[source.NumRows, 3];
                for (int r=0; r<source.NumRows; r++) {
                    destMat[r, 0]=srcMat[r, 0];
                    destMat[r, 1]=srcMat[r, 1];
                    destMat[r, 2]=fit[r];
                }

                SourceMatrix matrix=new SourceMatrix(source.TimeStart, source.DeltaTime, destMat);
                DebugExportMatrix(matrix, filename);
            }

            /// <summary>
            /// Repeats one joint fit for the given weight and writes both fitted curves to result
            /// files.
            /// </summary>
            internal void Debug(double parameter) {
                double weight1=1-parameter;
                double weight2=parameter;

                m_fitter.beginFit();
                EvaluateForFit(m_owner.m_sourceMatrix1, weight1, 0, m_fitter);
                EvaluateForFit(m_owner.m_sourceMatrix2, weight2, 1, m_fitter);

                double[] solution=m_fitter.solve();
                try {
                    WriteFit(m_owner.m_sourceMatrix1, weight1, 0, solution,
                        @"C:\Documents and Settings\User\My Documents\Results\Balance\fit1.rslt");
                    WriteFit(m_owner.m_sourceMatrix2, weight2, 1, solution,
                        @"C:\Documents and Settings\User\My Documents\Results\Balance\fit2.rslt");
                } catch (System.IO.IOException) {
                    // The debug export is optional; the balance result does not depend on it.
                }
            }

            /// <summary>
            /// Adds one least-squares row per sample. The target is column 0, shifted to start at
            /// zero and scaled. The predictors are the weighted history of scaled column 1, a
            /// constant 1 and the column-2 value.
            /// </summary>
            private void EvaluateForFit(SourceMatrix source, double weight, int indexSource, LeastSquareFitter fitter) {
                int numRows=source.NumRows;
                double[,] mat=source.Data;
                double t0=mat[0, 0];
                double y0=mat[0, 1];

                SlidingBumpHistoryRep history=new SlidingBumpHistoryRep(m_numEntries, m_interval, false);

                double scale=m_owner.m_signalScale;
                for (int i=0; i<m_tmpLine.Length; i++) {
                    m_tmpLine[i]=0;
                }

                int destIndex=m_numEntries+indexSource*2;
                for (int r=0; r<numRows; r++) {
                    double x=(mat[r, 0]-t0)*scale;
                    double y=(mat[r, 1]-y0)*scale;

                    // The history is fed on every row, including skipped ones, so it is already
                    // populated when rows start to count.
                    double[] coefs=history.Input(y);
                    // The first m_numSkippedEntries rows are left out of the fit;
                    // CalculateIdealBalance derives that count.
                    if (r>=m_numSkippedEntries) {
                        for (int i1=0; i1<coefs.Length; i1++) {
                            m_tmpLine[i1]=coefs[i1]*weight;
                        }

                        m_tmpLine[destIndex]=1;
                        m_tmpLine[destIndex+1]=mat[r, 2];

                        fitter.addLine(m_tmpLine, x);
                    }
                }
            }

            private void CheckAbort() {
                if (m_abortQuerier==null)
                    return;

                if (m_abortQuerier.ShouldAbort) {
                    throw new CalculationInterruptedException();
                }
            }

            /// <summary>
            /// Recomputes each counted row's prediction from the solved coefficients and appends
            /// the target minus the prediction. The rows line up with EvaluateForFit because both
            /// skip the same leading rows.
            /// </summary>
            private void EvaluateError(SourceMatrix source, double weight, int indexSource, double[] convolution, List<double> errVec) {
                int numRows=source.NumRows;
                double[,] mat=source.Data;
                double t0=mat[0, 0];
                double y0=mat[0, 1];

                SlidingBumpHistoryRep history=new SlidingBumpHistoryRep(m_numEntries, m_interval, false);

                double scale=m_owner.m_signalScale;
                for (int i=0; i<m_tmpLine.Length; i++) {
                    m_tmpLine[i]=0;
                }

                int destIndex=m_numEntries+indexSource*2;
                for (int r=0; r<numRows; r++) {
                    double x=(mat[r, 0]-t0)*scale;
                    double y=(mat[r, 1]-y0)*scale;

                    double[] coefs=history.Input(y);
                    if (r>=m_numSkippedEntries) {
                        for (int i1=0; i1<coefs.Length; i1++) {
                            m_tmpLine[i1]=coefs[i1]*weight;
                        }

                        m_tmpLine[destIndex]=1;
                        m_tmpLine[destIndex+1]=mat[r, 2];

                        double result=0;
                        for (int i=0; i<m_tmpLine.Length; i++) {
                            result+=m_tmpLine[i]*convolution[i];
                        }

                        double error=x-result;
                        errVec.Add(error);
                    }

                    // Polls for an abort every 16 rows (r = 0, 16, 32, …).
                    if ((r&0xf)==0) {
                        CheckAbort();
                    }
                }
            }

            private double CalculateStdDev(double[] vec) {
                double sum2=0;
                double sum=0;
                for (int i=0; i<vec.Length; i++) {
                    double x=vec[i];
                    sum+=x;
                    sum2+=x*x;
                }

                return Math.Sqrt((sum2-sum*sum/vec.Length)/vec.Length);
            }

            /// <summary>
            /// The solver calls this with parameters[0] as the weight of source 2, and source 1
            /// gets the rest. The fitter is reset, both sources are fitted jointly, and their
            /// residuals are joined into one vector.
            /// </summary>
            public ErrorVector evaluate(double[] parameters) {
                // Checked here as well because EvaluateForFit never polls.
                CheckAbort();

                double weight1=1-parameters[0];
                double weight2=parameters[0];

                m_fitter.beginFit();
                EvaluateForFit(m_owner.m_sourceMatrix1, weight1, 0, m_fitter);
                EvaluateForFit(m_owner.m_sourceMatrix2, weight2, 1, m_fitter);

                double[] solution=m_fitter.solve();

                List<double> errVec=new List<double>();
                EvaluateError(m_owner.m_sourceMatrix1, weight1, 0, solution, errVec);
                EvaluateError(m_owner.m_sourceMatrix2, weight2, 1, solution, errVec);

                return new ErrorVector(errVec.ToArray());
            }
        }

        public double CalculateIdealBalance(int numEntries, double interval, IAbortQuerier abortQuerier) {
            // The warm-up row count is interval^(numEntries−1)·2, rounded up. Interval 2 with 5
            // entries gives 32; interval 1.5 with 3 entries gives 4.5, which rounds to 5.
            int numSkipped=(int)Math.Ceiling(Math.Pow(interval, numEntries-1)*2);

            Evaluator evaluator=new Evaluator(this, numEntries, interval, numSkipped, abortQuerier);

            try {
                MultiNewtonRaphsonSolver solver=new MultiNewtonRaphsonSolver(10);
                // The search starts from equal weights of 0.5 each.
                double[] hint=new double[] { 0.5 };
                double[] interval1=new double[] { 1e-6 };
                MultiNewtonRaphsonSolver.SolveResult res=solver.Solve(evaluator, hint, interval1);
                double param1=res.ResultVec[0];
                double param2=1-param1;
                // With p = param1 this is (1−p)/(1−2p), so p = 0.75 gives −0.25/0.5 = −0.5. At p =
                // 0.5 the denominator is zero and the result is negative infinity.
                double balance=-param2/(param1-param2);

                //debug
                evaluator.Debug(param2);

                return balance;
            } catch (CalculationInterruptedException) {
                return Double.NaN; //Aborted.
            }
        }

        /// <summary>
        /// Interpolates linearly between the two masses: balance 0 gives the first mass and balance
        /// 1 gives the second. Masses 10 and 20 with balance −0.5 give 5.
        /// </summary>
        public static double CalculateMass(double balance, double massExperiment1, double massExperiment2) {
            return massExperiment1+balance*(massExperiment2-massExperiment1);
        }
    }
}
