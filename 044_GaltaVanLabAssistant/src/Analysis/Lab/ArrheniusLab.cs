/*
 * Estimates a heat-dependent activation energy from calorimetric runs at several temperatures,
 * then simulates heat flow at another temperature. In the default path, Main reads one
 * time/heat-flow file per temperature, integrates heat flow into released heat Q, re-expresses
 * heat flow P as a function of Q and smooths it. At evenly spaced Q values it then fits ln|P|
 * against 1/T across the runs, writes activation energy against Q, and steps a heat-flow
 * simulation through those fits. Setting readQ skips the first stages and reads ready P-versus-Q
 * files. The fitter, the solver and the scratch arrays are static and reused between calls.
 */
using System;
using System.IO;
using System.Text;

using GaltaVan.Util;
using GaltaVan.Util.StdMath;
using GaltaVan.LabAssistant.Util.Filter;

namespace GaltaVan.LabAssistant.Analysis.Lab {
    public class ArrheniusLab {
        /// <summary>
        /// Shared by every fitArrheniusLinear call, with two unknowns: the intercept and the 1/T
        /// slope. Each call restarts it with beginFit.
        /// </summary>
        private static LeastSquareFitter linearArrheniusFitter = new LeastSquareFitter(2);
        private static double[] tmpLineLinearArr = new double[2];

        /// <summary>
        /// CELSIUS_OFFSET turns the Celsius input temperatures into kelvin; CONST_R converts
        /// between the 1/T slope and an energy.
        /// </summary>
        const double CELSIUS_OFFSET = 273.15;
        const double CONST_R = 8.314;

        /// <summary>
        /// Created with zero samples and replaced by fitArrheniusNonLinear whenever the sample
        /// count differs. The two one-element arrays hold the solver's start value and step.
        /// </summary>
        private static EaEvaluator eaEvaluator = new EaEvaluator(0);
        private static double[] tmpParameterArray = new double[1];
        private static double[] tmpStepArray = new double[1];
        private static MultiNewtonRaphsonSolver newtonRaphsonSolver = new MultiNewtonRaphsonSolver(10);
        /// <summary>
        /// Chooses the path Main takes: false reads raw heat-flow files and builds P versus Q, true
        /// reads P-versus-Q files directly.
        /// </summary>
        public static bool readQ = false;

        private class RawData {
            internal int height;
            internal IDoubleVector[] vectors;
        }

        private class HeatflowSourceData {
            internal IDoubleVector P;
            internal IDoubleVector t;
            internal double temperature;
        }

        /// <summary>
        /// Holds P as a function of Q with strictly increasing x; negated records that the x values
        /// were sign-flipped so that they rise.
        /// </summary>
        private class IncrementalSet {
            internal bool negated;
            internal IDoubleVector xVec;
            internal IDoubleVector yVec;
        }

        /// <summary>
        /// Q holds the running integral, aligned with the source samples; readPvsQ leaves it and
        /// the source's vectors unset.
        /// </summary>
        private class IntegratedData {
            internal HeatflowSourceData source;

            internal IDoubleVector Q;
            internal IncrementalSet incrementalPOfQ;
        }

        /// <summary>
        /// Coefficients of ln|P| = c0 + c1/T for one Q value, so c1 equals minus the activation
        /// energy over R. isEndothermal restores the sign that the logarithm drops.
        /// </summary>
        private struct EAFit {
            internal bool isEndothermal;

            internal double c0;
            internal double c1;
        }

        /// <summary>
        /// fits[i] belongs to Q = i·qStep, which lets calculateP find the neighbouring fits by
        /// division.
        /// </summary>
        private class FullEAFit {
            internal double qStep;

            internal EAFit[] fits;
        }

        /// <summary>
        /// Residual function for a one-parameter Newton-Raphson fit of P = A·exp(-x/(R·T)). For any
        /// trial x the best scale A has a closed form, so the solver searches only x, and A is kept
        /// from the last evaluate.
        /// </summary>
        private class EaEvaluator : MultiParameterFunction {
            private int nSamples;
            private double[] ps;
            private double[] ooTs;
            private double[] tmpExpArray;
            private double lastExpC0;
            private double[] tmpReturnArray;

            internal EaEvaluator(int nSamples) {
                this.nSamples = nSamples;
                ps = new double[nSamples];
                ooTs = new double[nSamples];
                tmpExpArray = new double[nSamples];
                tmpReturnArray = new double[nSamples];
            }

            public int NumSamples {
                get {
                    return nSamples;
                }
            }

            /// <summary>
            /// Copies the first nSamples entries and stores reciprocal temperatures, so both arrays
            /// must hold at least nSamples values.
            /// </summary>
            public void setSamples(double[] ps, double[] Ts) {
                for (int i = 0; i < nSamples; i++) {
                    this.ps[i] = ps[i];
                    ooTs[i] = 1 / Ts[i];
                }
            }

            /// <summary>
            /// For each trial, e_i = exp(-x/(R·T_i)) and A = Σe_i·p_i / Σe_i², which is the
            /// least-squares scale for those exponentials. The residuals A·e_i − p_i go back to the
            /// solver.
            /// </summary>
            public ErrorVector evaluate(double[] parameters) {
                double eaOverR = parameters[0];
                double exponentFactor = -eaOverR / CONST_R;

                double sumExpSquared = 0;
                double sumExpP = 0;

                for (int i = 0; i < nSamples; i++) {
                    double currExp = Math.Exp(exponentFactor * ooTs[i]);
                    tmpExpArray[i] = currExp;

                    sumExpSquared += currExp * currExp;
                    sumExpP += currExp * ps[i];
                }

                double expC0 = sumExpP / sumExpSquared;
                lastExpC0 = expC0;

                for (int i = 0; i < nSamples; i++) {
                    double modelP = expC0 * tmpExpArray[i];
                    double error = modelP - ps[i];

                    tmpReturnArray[i] = error;
                }

                return new ErrorVector(tmpReturnArray);
            }

            /// <summary>
            /// The log of the magnitude of the scale from the most recent evaluate, so it matches
            /// the solver's final trial only when read right after solving.
            /// </summary>
            public double C0 {
                get {
                    return Math.Log(Math.Abs(lastExpC0));
                }
            }
        }

        /// <summary>
        /// Reads tab-separated ASCII numbers after skipping headerHeight lines. The first data row
        /// fixes the column count, and a later row with another count, or any field that fails to
        /// parse, raises IOException. A file with no data rows also raises IOException.
        /// </summary>
        private static RawData readTabulatedTextFile(string filename, int headerHeight) {
            TextReader tr = new StreamReader(filename, Encoding.ASCII);
            for (int i = 0; i < headerHeight; i++) {
                tr.ReadLine();
            }

            ArrayDoubleVector[] vectors = null;

            int vectorHeight = 0;

            while (tr.Peek() > -1) {
                string currline = tr.ReadLine();

                // At most 1000 fields are produced; any further tabs stay inside the last field.
                string[] words = currline.Split(new char[] { '\t' }, 1000);

                if (words.Length == 0) {
                    break;
                }

                if (vectors == null) {
                    vectors = new ArrayDoubleVector[words.Length];

                    for (int i = 0; i < words.Length; i++) {
                        vectors[i] = new ArrayDoubleVector();
                    }
                }

                if (words.Length != vectors.Length) {
                    throw new IOException("Column count varies");
                }

                for (int i = 0; i < words.Length; i++) {
                    string currWord = words[i];
                    try {
                        double currValue = DoubleUtilities.parse(currWord);
                        vectors[i].Add(currValue);
                    } 
                    catch (Exception) {
                        throw new IOException("Malformed double: \"" + currWord);
                    }
                }
                vectorHeight++;
            }

            if (vectors == null) {
                throw new IOException("No source data");
            }

            return new RawData() { height = vectorHeight, vectors = vectors };
        }

        /// <summary>
        /// Trapezoid rule, giving one output per input, with the first output set to 0. For x = 0,
        /// 1, 2 and y = 2, 4, 4 the result is 0, 3, 7.
        /// </summary>
        private static IDoubleVector integrate(IDoubleVector xVec, IDoubleVector yVec) {
            double Q = 0;
            ArrayDoubleVector integratedVector = new ArrayDoubleVector();
            integratedVector.Add(0);

            for (int i = 1; i < xVec.Count; i++) {
                double y1 = yVec[i - 1];
                double y2 = yVec[i];

                double x1 = xVec[i - 1];
                double x2 = xVec[i];

                Q += (y1 + y2) * (x2 - x1) / 2;
                integratedVector.Add(Q);
            }

            return integratedVector;
        }

        /// <summary>
        /// Keeps only points whose x strictly exceeds the last kept x, which gives a monotonic axis
        /// for lookup by Q; x = 0, 1, 1, 0.5, 2 keeps 0, 1 and 2. When the final x is negative, all
        /// x are negated first so that a falling integral becomes rising.
        /// </summary>
        private static IncrementalSet makeIncremental(IDoubleVector xVec, IDoubleVector yVec) {
            IncrementalSet incremental = new IncrementalSet();

            bool negated = xVec[xVec.Count - 1] < 0;

            incremental.negated = negated;
            IDoubleVector outxVec = new ArrayDoubleVector();
            IDoubleVector outyVec = new ArrayDoubleVector();

            double lastX = double.NegativeInfinity;

            for (int i = 0; i < xVec.Count; i++) {
                double x = xVec[i];
                if (negated) {
                    x = -x;
                }

                if (x > lastX) {
                    outxVec.Add(x);
                    outyVec.Add(yVec[i]);

                    lastX = x;
                }
            }

            incremental.xVec = outxVec;
            incremental.yVec = outyVec;

            return incremental;
        }



        /// <summary>
        /// args[0] is a file pattern and args[1] a comma-separated list of Celsius temperatures.
        /// The text from the first '{' to the first '}' is replaced by each temperature as typed,
        /// so run{0}.txt with 110 opens run110.txt. Each file supplies time in column 0 and heat
        /// flow in column 1.
        /// </summary>
        private static HeatflowSourceData[] readHeatflowSourceDatas(string[] args) {
            string filenamePattern = args[0];

            int start = filenamePattern.IndexOf("{");
            int end = filenamePattern.IndexOf("}");

            if (start < 0 || end < 0) {
                throw new ArgumentException("Filename pattern contains no '{' or '}'");
            }

            string prefix = filenamePattern.Substring(0, start);
            int endFixStart = end + 1;
            string endFix = filenamePattern.Substring(endFixStart, filenamePattern.Length - endFixStart);

            string[] temperatures = args[1].Split(new char[] { ',' });

            HeatflowSourceData[] source = new HeatflowSourceData[temperatures.Length];

            for (int temperatureIndex = 0; temperatureIndex < temperatures.Length; temperatureIndex++) {
                HeatflowSourceData currSource = new HeatflowSourceData();

                currSource.temperature = DoubleUtilities.parse(temperatures[temperatureIndex]) + CELSIUS_OFFSET;

                string currFilename = prefix + temperatures[temperatureIndex] + endFix;

                RawData currRawData = readTabulatedTextFile(currFilename, 0);

                currSource.t = currRawData.vectors[0];
                currSource.P = currRawData.vectors[1];

                source[temperatureIndex] = currSource;
            }

            return source;
        }

        /// <summary>
        /// Uses Van't Hoff's rule
        /// </summary>
        private static HeatflowSourceData hackHeatflowData(HeatflowSourceData source, double temperature) {
            HeatflowSourceData hacked = new HeatflowSourceData();

            hacked.temperature = temperature;
            ArrayDoubleVector P = new ArrayDoubleVector();
            ArrayDoubleVector t = new ArrayDoubleVector();

            // factor = 2^((T − Tsrc)/10). A run 10 K warmer gets factor 2, so heat flow doubles
            // and every time halves, which keeps the area under P(t) unchanged.
            double factor = Math.Exp((temperature - source.temperature) * Math.Log(2) / 10);

            for (int i = 0; i < source.P.Count; i++) {
                P.Add(source.P[i] * factor);
                t.Add(source.t[i] / factor);
            }

            hacked.P = P;
            hacked.t = t;

            return hacked;
        }

        /// <summary>
        /// Each result keeps a reference to its source and adds Q(t), plus the monotonic P(Q) built
        /// from it.
        /// </summary>
        private static IntegratedData[] integrate(HeatflowSourceData[] sources) {
            IntegratedData[] integratedDatas = new IntegratedData[sources.Length];

            for (int i = 0; i < sources.Length; i++) {
                IntegratedData integratedData = new IntegratedData();

                HeatflowSourceData source = sources[i];

                integratedData.source = source;
                integratedData.Q = integrate(source.t, source.P);

                integratedData.incrementalPOfQ = makeIncremental(integratedData.Q, source.P);

                integratedDatas[i] = integratedData;
            }

            return integratedDatas;
        }

        /// <summary>
        /// Coefficients are in ascending power: [1, 2, 3] at x = 2 gives 1 + 4 + 12 = 17.
        /// </summary>
        private static double EvaluatePoly(double[] poly, double x) {
            double xCurr = 1;
            double retVal = 0;
            for (int i = 0; i < poly.Length; i++) {
                retVal += xCurr * poly[i];
                xCurr *= x;
            }

            return retVal;
        }

        /// <summary>
        /// Derivative of the same ascending-power polynomial: [1, 2, 3] at x = 2 gives 2 + 3·2·2 =
        /// 14.
        /// </summary>
        private static double EvaluateDPolyDX(double[] poly, double x) {
            double xCurr = 1;
            double retVal = 0;
            for (int i = 1; i < poly.Length; i++) {
                retVal += xCurr * poly[i] * i;
                xCurr *= x;
            }

            return retVal;
        }

        /// <summary>
        /// Polynomial smoothes the curves and shifts them the starting point(s) of 
        /// the different curves to the same point
        /// </summary>
        private static IntegratedData[] PolySmoothAndShift(IntegratedData[] intDatas, int degree) {
            IntegratedData[] shifted = new IntegratedData[intDatas.Length];
            for (int i = 0; i < intDatas.Length; i++) {
                IntegratedData currInt = intDatas[i];

                int nIntValues = currInt.incrementalPOfQ.xVec.Count;

                double totQ = currInt.incrementalPOfQ.xVec[nIntValues - 1];

                // A fresh fitter for each curve fits y against Q/totQ, so the coefficients refer
                // to a 0..1 axis.
                LeastSquareFitter fitter = new LeastSquareFitter(degree + 1);
                double[] degreeArr = new double[degree + 1];

                for (int items = 0; items < currInt.incrementalPOfQ.xVec.Count; items++) {
                    double xNorm = currInt.incrementalPOfQ.xVec[items] / totQ;
                    double y = currInt.incrementalPOfQ.yVec[items];

                    double xDeg = 1;
                    for (int fitDeg = 0; fitDeg <= degree; fitDeg++) {
                        degreeArr[fitDeg] = xDeg;

                        xDeg *= xNorm;
                    }

                    fitter.addLine(degreeArr, y, 1 / y, false);
                }

                double[] poly = fitter.solve();

                double xMin = 0;

                IntegratedData currDataPointShifted = new IntegratedData();
                currDataPointShifted.Q = currInt.Q;
                currDataPointShifted.source = currInt.source;

                IncrementalSet incrementalPointShifted = new IncrementalSet();
                incrementalPointShifted.negated = currInt.incrementalPOfQ.negated;

                incrementalPointShifted.xVec = new ArrayDoubleVector();
                incrementalPointShifted.yVec = new ArrayDoubleVector();

                // Using the same number of points as in the old list
                double xLen = (currInt.incrementalPOfQ.xVec[nIntValues-1] - currInt.incrementalPOfQ.xVec[0]) / (nIntValues - 1);

                // Resampling starts at Q = 0 whatever the first kept Q was, which shifts every
                // curve to a common start, and it stops before |totQ|. With Q from 2 to 102 over
                // 51 points, xLen is 2 and samples fall at 0, 2, …, 100.
                double x = 0;
                while (Math.Abs(x) < Math.Abs(totQ)) {
                    double currPressure = EvaluatePoly(poly, (x + xMin) / totQ);

                    incrementalPointShifted.xVec.Add(x);
                    incrementalPointShifted.yVec.Add(currPressure);

                    x += xLen;
                }

                currDataPointShifted.incrementalPOfQ = incrementalPointShifted;

                shifted[i] = currDataPointShifted;
            }

            return shifted;
        }

        /// <summary>
        /// Local linear smoothing: output points step from Q = 0 by the average input spacing. Each
        /// output is the value, at that Q, of a straight line fitted to the input points within
        /// ±totQ/ooWindowFraction. With totQ 400 and ooWindowFraction 200, the half-window is 2.
        /// </summary>
        private static IntegratedData[] Smooth(IntegratedData[] intDatas, double ooWindowFraction) {
            IntegratedData[] shifted = new IntegratedData[intDatas.Length];
            for (int i = 0; i < intDatas.Length; i++) {
                IntegratedData currInt = intDatas[i];

                int nIntValues = currInt.incrementalPOfQ.xVec.Count;

                double totQ = currInt.incrementalPOfQ.xVec[nIntValues - 1];

                IntegratedData currDataPointShifted = new IntegratedData();
                currDataPointShifted.Q = currInt.Q;
                currDataPointShifted.source = currInt.source;

                IncrementalSet incrementalPointShifted = new IncrementalSet();
                incrementalPointShifted.negated = currInt.incrementalPOfQ.negated;

                incrementalPointShifted.xVec = new ArrayDoubleVector();
                incrementalPointShifted.yVec = new ArrayDoubleVector();

                int deg = 1;

                double qWindow = Math.Abs(totQ / ooWindowFraction);

                LeastSquareFitter fitter = new LeastSquareFitter(deg + 1); // Linear fit
                double[] degreeArr = new double[deg + 1];

                int prevQIndex = 0;
                var xVals = currInt.incrementalPOfQ.xVec;
                double xLen = (currInt.incrementalPOfQ.xVec[nIntValues - 1] - currInt.incrementalPOfQ.xVec[0]) / (nIntValues - 1);

                double qCurr = 0;
                while (Math.Abs(qCurr) < Math.Abs(totQ)) {
                    double qCenter = qCurr;
                    // Below the first sample the window is centred on that sample, but the line is
                    // still evaluated at qCurr, so early outputs are extrapolated from the first
                    // points.
                    if (qCenter < xVals[0]) {
                        qCenter = xVals[0];
                    }

                    double lowWindow = qCenter - qWindow;
                    double highWindow = qCenter + qWindow;

                    // Because qCurr only grows and the input x values rise, the window's lower
                    // index only moves forward and is never reset.
                    while (xVals[prevQIndex] < lowWindow) {
                        prevQIndex++;
                    }

                    fitter.beginFit();

                    // The first point at or above highWindow ends the window; x is divided by
                    // totQ, as it is at evaluation.
                    for (int j = prevQIndex; j < xVals.Count && xVals[j] < highWindow; j++) {
                        double x = xVals[j] / totQ;
                        double y = currInt.incrementalPOfQ.yVec[j];

                        double xDeg = 1;
                        for (int fitDeg = 0; fitDeg <= deg; fitDeg++) {
                            degreeArr[fitDeg] = xDeg;

                            xDeg *= x;
                        }

                        fitter.addLine(degreeArr, y);
                    }

                    double[] poly = fitter.solve();

                    double evalPoint = (qCurr - 0) / totQ;
                    double currPressure = EvaluatePoly(poly, evalPoint);

                    incrementalPointShifted.xVec.Add(qCurr);
                    incrementalPointShifted.yVec.Add(currPressure);

                    qCurr += xLen;
                }

                currDataPointShifted.incrementalPOfQ = incrementalPointShifted;

                shifted[i] = currDataPointShifted;
            }

            return shifted;
        }

        /// <summary>
        /// Runs an RCFilter from the last sample back to the first, passing each sample with its
        /// distance in x from the last point, then reverses the output so it lines up with the
        /// input. The time constant is the larger of totalTime/approxDataPoints and minTimeConst:
        /// 1000 over 100 points with a minimum of 5 gives 10.
        /// </summary>
        private static IDoubleVector filter(IDoubleVector xVec, IDoubleVector yVec, double minTimeConst, int approxDataPoints) {
            double totalTime = xVec[xVec.Count - 1] - xVec[0];
            double approxDataResolution = totalTime / approxDataPoints;
            double resolution = Math.Max(approxDataResolution, minTimeConst);

            RCFilter filter = new RCFilter(resolution);

            ArrayDoubleVector outVec = new ArrayDoubleVector();

            double endValue = xVec[yVec.Count - 1];

            int i = yVec.Count;
            while (--i >= 0) {
                double val = filter.filterAbsolute(yVec[i], endValue - xVec[i]);
                outVec.Add(val);
            }

            ArrayDoubleVector backOutVec = new ArrayDoubleVector();

            i = outVec.Count;
            while (--i >= 0) {
                backOutVec.Add(outVec[i]);
            }

            return backOutVec;
        }

        /// <summary>
        /// Replaces each source's P in place, so later steps see only the filtered heat flow.
        /// </summary>
        private static void filter(HeatflowSourceData[] sources, double minTimeConst, int approxNumDataPoints) {
            for (int i = 0; i < sources.Length; i++) {
                HeatflowSourceData currSource = sources[i];

                currSource.P = filter(currSource.t, currSource.P, minTimeConst, approxNumDataPoints);
            }
        }

        /// <summary>
        /// The sign of P at the highest temperature decides: negative means endothermal. An empty
        /// array leaves the index at −1, and ps[-1] throws.
        /// </summary>
        private static bool isEndothermal(double[] ps, double[] Ts) {
            int maxTempIndex = -1;
            double maxTemp = Double.NegativeInfinity;

            for (int i = 0; i < Ts.Length; i++) {
                if (Ts[i] > maxTemp) {
                    maxTemp = Ts[i];
                    maxTempIndex = i;
                }
            }

            return ps[maxTempIndex] < 0;
        }

        /// <summary>
        /// Least-squares fit of ln|P| against 1/T over the runs. The absolute value lets negative
        /// heat flow be fitted, and isEndothermal keeps the sign.
        /// </summary>
        private static EAFit fitArrheniusLinear(double[] ps, double[] Ts) {
            linearArrheniusFitter.beginFit();

            for (int i = 0; i < ps.Length; i++) {
                tmpLineLinearArr[0] = 1;
                tmpLineLinearArr[1] = 1 / Ts[i];

                linearArrheniusFitter.addLine(tmpLineLinearArr, Math.Log(Math.Abs(ps[i])));
            }

            double[] values = linearArrheniusFitter.solve();

            return new EAFit() { c0 = values[0], c1 = values[1], isEndothermal = isEndothermal(ps, Ts) };
        }

        /*
         * Does non linear arrhenius fit with Newton-Raphson solver on P without hacking.
         */
        private static EAFit fitArrheniusNonLinear(double[] ps, double[] Ts) {
            // The linear fit supplies the start value: with c1 = −Ea/R, −c1·R is the activation
            // energy, which the evaluator divides by R again.
            EAFit eaLinArr = fitArrheniusLinear(ps, Ts);

            double eaOverR = -eaLinArr.c1 * CONST_R;

            if (eaEvaluator.NumSamples != ps.Length) {
                eaEvaluator = new EaEvaluator(ps.Length);
            }

            eaEvaluator.setSamples(ps, Ts);

            tmpParameterArray[0] = eaOverR;
            tmpStepArray[0] = 0.000001;

            double[] solution = newtonRaphsonSolver.solve(eaEvaluator, tmpParameterArray, tmpStepArray);
            double eaOverRres = solution[0];

            // c1 is rebuilt in the linear fit's convention, and c0 is the log scale from the last
            // evaluation.
            EAFit ret = new EAFit { c1 = -eaOverRres / CONST_R, c0 = eaEvaluator.C0 };
            return ret;
        }

        /// <summary>
        /// Every Q-step fit goes through this method, which uses the linear fit.
        /// </summary>
        private static EAFit fitArrhenius(double[] ps, double[] Ts) {
            return fitArrheniusLinear(ps, Ts);
        }

        /// <summary>
        /// Returns the smallest final Q among the curves, which is the largest Q that every curve
        /// reaches. An empty array yields positive infinity.
        /// </summary>
        private static double getSmallestQTotal(IntegratedData[] integratedDatas) {
            double lowestQTot = Double.PositiveInfinity;

            for (int i = 0; i < integratedDatas.Length; i++) {
                IDoubleVector incXVec = integratedDatas[i].incrementalPOfQ.xVec;

                double incQTot = incXVec[incXVec.Count - 1];

                if (incQTot < lowestQTot) {
                    lowestQTot = incQTot;
                }
            }

            return lowestQTot;
        }

        /// <summary>
        /// For each Q = i·qStep up to the smallest total Q, reads P from every curve at that Q and
        /// fits across temperatures. With a smallest total of 10 and qStep 2 there are 6 fits, at
        /// 0, 2, 4, 6, 8 and 10.
        /// </summary>
        private static FullEAFit fitFullEA(IntegratedData[] integratedDatas, double qStep) {
            FullEAFit ret = new FullEAFit();
            ret.qStep = qStep;

            int nSources = integratedDatas.Length;

            FunctionOfVector[] xy = new FunctionOfVector[nSources];
            // ps is reused for every step; each fit reads it before the next step overwrites it.
            double[] ps = new double[nSources];
            double[] ts = new double[nSources];

            for (int i = 0; i < nSources; i++) {
                IntegratedData currIntegratedData = integratedDatas[i];
                IncrementalSet currSet = currIntegratedData.incrementalPOfQ;

                xy[i] = new FunctionOfVector(currSet.xVec, currSet.yVec);
                ts[i] = currIntegratedData.source.temperature;
            }

            double lowestQTot = getSmallestQTotal(integratedDatas);

            int nQSteps = (int)Math.Floor(lowestQTot / qStep) + 1;

            ret.fits = new EAFit[nQSteps];

            for (int i = 0; i < nQSteps; i++) {
                double curr = qStep * i;

                for (int j = 0; j < nSources; j++) {
                    ps[j] = xy[j].evaluate(curr);
                }

                ret.fits[i] = fitArrhenius(ps, ts);
            }

            // A NaN intercept at Q = 0 is replaced by the fit from the next step with c0 set to 0,
            // which needs at least two steps.
            if (Double.IsNaN(ret.fits[0].c0)) {
                ret.fits[0] = ret.fits[1];
                ret.fits[0].c0 = 0;
            }

            return ret;
        }

        /// <summary>
        /// P = ±exp(c0 + c1/T). With c0 = 10, c1 = −5000 and T = 400, the magnitude is exp(−2.5) ≈
        /// 0.082, negated for an endothermal fit.
        /// </summary>
        private static double calculateP(EAFit eaFit, double temperature) {
            double pp = Math.Exp(eaFit.c0 + eaFit.c1 / temperature);

            if (!eaFit.isEndothermal) {
                return pp;
            }
            
            return -pp;
        }

        /// <summary>
        /// Linearly interpolates P between the fits on either side of q: with qStep 2 and q 5, qqq
        /// is 2.5 and the result lies halfway between fits 2 and 3. q must stay below
        /// qStep·(fits.Length − 1) so that qIndexHigh is a valid index.
        /// </summary>
        private static double calculateP(FullEAFit fullEAFit, double q, double temperature) {
            double qqq = q / fullEAFit.qStep;

            int qIndexLow = (int)Math.Floor(qqq);
            int qIndexHigh = qIndexLow + 1;

            double pLow = calculateP(fullEAFit.fits[qIndexLow], temperature);
            double pHigh = calculateP(fullEAFit.fits[qIndexHigh], temperature);

            double resP = pLow + (pHigh - pLow) * (qqq - qIndexLow); // (p2 - p1) / (t2 - t1)

            return resP;
        }

        /// <summary>
        /// Euler integration of dQ/dt = |P(Q, T)|: each step advances Q by |P|·stepTime until Q
        /// reaches the last fitted Q. P is stored at the first step and then whenever storeTime of
        /// simulated time has passed, so stepTime 1 with storeTime 1000 keeps one value per 1000
        /// steps.
        /// </summary>
        private static IDoubleVector simulate(FullEAFit fullEAFit, double temperature, double stepTime, double storeTime) {
            ArrayDoubleVector outP = new ArrayDoubleVector();

            double totalQ = fullEAFit.qStep * (fullEAFit.fits.Length - 1);

            double q = totalQ / (1e14); // The initial value of Ea is freaky
            double storedTime = 0;

            while (q < totalQ) {
                double p = calculateP(fullEAFit, q, temperature);

                if (storedTime <= 0) {
                    outP.Add(p);

                    storedTime += storeTime;
                }

                q += Math.Abs(p) * stepTime;

                storedTime -= stepTime;
            }

            return outP;
        }

        /// <summary>
        /// Builds the times for the stored samples: start 0, length 3 and step 1000 give 0, 1000,
        /// 2000.
        /// </summary>
        private static IDoubleVector createStepVector(double start, int length, double step) {
            ArrayDoubleVector stepVector = new ArrayDoubleVector();

            for (int i = 0; i < length; i++) {
                stepVector.Add(start + i * step);
            }

            return stepVector;
        }

        /// <summary>
        /// Writes one tab-separated line per row, overwriting the file. The row count comes from
        /// the first column, so every column must be at least that long.
        /// </summary>
        private static void  writeTableValue(string filename, IDoubleVector[] columns) {
            StreamWriter sw = new StreamWriter(filename, false);

            for (int i = 0; i < columns[0].Count; i++) {
                for (int j = 0; j < columns.Length; j++) {
                    if (j > 0) {
                        sw.Write('\t');
                    }

                    double val = columns[j][i];

                    sw.Write(DoubleUtilities.toString(val));
                }
                sw.WriteLine("");
            }

            sw.Close();
        }

        /// <summary>
        /// Writes Q against activation energy, Ea = −c1·R, one row per Q step.
        /// </summary>
        private static void saveArrhenius(string filename, FullEAFit fullEAFit) {
            IDoubleVector x = new ArrayDoubleVector();
            IDoubleVector y = new ArrayDoubleVector();

            double RConst = CONST_R; // J . mol-1 . K-1

            for (int i = 0; i < fullEAFit.fits.Length; i++) {
                double eaOverR = -fullEAFit.fits[i].c1;

                double ea = eaOverR * RConst;
                x.Add(i * fullEAFit.qStep);
                y.Add(ea);
            }

            writeTableValue(filename, new IDoubleVector[] { x, y });
        }

        /// <summary>
        /// Handles the pattern and temperatures as readHeatflowSourceDatas does, but reads column 0
        /// as Q and column 1 as P, and keeps only the monotonic P(Q) and the temperature in kelvin.
        /// </summary>
        private static IntegratedData[] readPvsQ(string[] args) {
            string filenamePattern = args[0];

            int start = filenamePattern.IndexOf("{");
            int end = filenamePattern.IndexOf("}");

            if (start < 0 || end < 0) {
                throw new ArgumentException("Filename pattern contains no '{' or '}'");
            }

            string prefix = filenamePattern.Substring(0, start);
            int endFixStart = end + 1;
            string endFix = filenamePattern.Substring(endFixStart, filenamePattern.Length - endFixStart);

            string[] temperatures = args[1].Split(new char[] { ',' });

            IntegratedData[] intSource = new IntegratedData[temperatures.Length];

            for (int temperatureIndex = 0; temperatureIndex < temperatures.Length; temperatureIndex++) {
                HeatflowSourceData currSource = new HeatflowSourceData();

                currSource.temperature = DoubleUtilities.parse(temperatures[temperatureIndex]) + CELSIUS_OFFSET;

                string currFilename = prefix + temperatures[temperatureIndex] + endFix;

                RawData currRawData = readTabulatedTextFile(currFilename, 0);

                IntegratedData integratedData = new IntegratedData();

                IncrementalSet incrSet = makeIncremental(currRawData.vectors[0], currRawData.vectors[1]);
                integratedData.incrementalPOfQ = incrSet;
                integratedData.source = currSource;
                intSource[temperatureIndex] = integratedData;
            }

            return intSource;
        }

        /// <summary>
        /// Both branches replace the passed args with fixed values: args[0] is the file pattern,
        /// args[1] the Celsius temperatures and args[2] the simulation temperature.
        /// </summary>
        public static void Main(string[] args) {
            IntegratedData[] integrated;

            if (!readQ) {
                args = new string[] { @"c:\Documents and settings\labuser\mina dokument\results\project\arrhenius\AVG{0}.dat", "110,130,150", "60" };

                HeatflowSourceData[] source = readHeatflowSourceDatas(args);

                integrated = integrate(source);

                for (int i = 0; i < source.Length; i++) {
                    IntegratedData currDataPoint = integrated[i];
                    // The temperature is turned back to Celsius and truncated to an integer for
                    // the file name.
                    string name = @"c:\Documents and settings\labuser\mina dokument\results\project\arrhenius\PvsQ" + ((int)(currDataPoint.source.temperature - CELSIUS_OFFSET)) + ".dat";
                    writeTableValue(name, new IDoubleVector[] { currDataPoint.incrementalPOfQ.xVec, currDataPoint.incrementalPOfQ.yVec
                        });
                }

                // ooWindowFraction 200 gives a half-window of 1/200 of each curve's total Q.
                integrated = Smooth(integrated, 200);

                for (int i = 0; i < source.Length; i++) {
                    IntegratedData currDataPoint = integrated[i];
                    string name = @"c:\Documents and settings\labuser\mina dokument\results\project\arrhenius\PvsQShifted" + ((int)(currDataPoint.source.temperature - CELSIUS_OFFSET)) + ".dat";
                    writeTableValue(name, new IDoubleVector[] { currDataPoint.incrementalPOfQ.xVec, currDataPoint.incrementalPOfQ.yVec
                        });
                }
            } else {
                args = new string[] { @"c:\Documents and settings\labuser\mina dokument\results\project\arrhenius\AVGPvsQ{0}.dat", "90,110,130", "90" };
                
                integrated = readPvsQ(args);
            }

            // Spreads about 100000 Q steps over the smallest total Q, so fitFullEA produces about
            // 100001 fits.
            int steps = 100000;
            double dqTot = getSmallestQTotal(integrated);
            double dq = dqTot / steps;
            FullEAFit fullEAFit = fitFullEA(integrated, dq);

            saveArrhenius(@"c:\Documents and settings\labuser\mina dokument\results\project\arrhenius\Ea.dat", fullEAFit);

            // Simulates at args[2] in kelvin with unit time steps and stores a value every 1000
            // time units; createStepVector supplies the matching times.
            double simulationTemperature = DoubleUtilities.parse(args[2]) + CELSIUS_OFFSET;
            double simulationStoreTime = 1000;
            IDoubleVector ps = simulate(fullEAFit, simulationTemperature, 1, simulationStoreTime);
            IDoubleVector sts = createStepVector(0, ps.Count, simulationStoreTime);
            writeTableValue(@"c:\Documents and settings\labuser\mina dokument\results\project\arrhenius\p simulated.dat", new IDoubleVector[] {
                sts, ps });
            Console.WriteLine("asdasd");
        }
    }
}
