/*
 * Fits a thermal model of a two-sided calorimeter with a Peltier heatsink to recorded runs.
 * Samples are added through beginFit and inputRaw, or read from a binary file by trainToFile.
 * solve copies the buffers into an Evaluator, releases them, and runs a Newton-Raphson solver over
 * eleven model parameters. For each parameter set, the Evaluator steps the bath, heatsink and
 * ampoule temperatures forward in time. From those temperatures it fits voltage gains and returns
 * residuals between predicted and measured voltages. The converged parameters and the gains
 * derived in the last evaluation make up the returned ExtendedTemperatureDynamics.
 */
using System;
using System.Text;
using System.IO;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices.Implementations;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Util.PInvoke.Com;
using GaltaVan.LabAssistant.Util.PInvoke.WinAPI;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter
{
    public class TemperatureDynamicsPeltierTrainer
    {
        private const bool DEBUG = false;

        /// <summary>
        /// Starting value for the bath time-constant parameter; unlike the other guesses it is not
        /// supplied by solve's caller.
        /// </summary>
        private const double TauBathGuess = 60.0;

        //actual fitted knowns
        private const int INDEX_T_HEATSINK_0 = 0;
        private const int INDEX_T_A_0 = 1;
        private const int INDEX_T_B_0 = 2;

        /// <summary>
        /// Parameters 3 to 7 are held as time constants, which evaluate inverts into rates.
        /// Parameters 3 to 5 also divide the voltage gains in solve's result.
        /// </summary>
        private const int INDEX_DTBATH_OVER_DTHEATSINKDT = 3;
        private const int INDEX_DTA_OVER_DTHEATSINKDT = 4;
        private const int INDEX_DTB_OVER_DTHEATSINKDT = 5;
        private const int INDEX_DTA_OVER_DTADT = 6;
        private const int INDEX_DTB_OVER_DTBDT = 7;
        /// <summary>
        /// The solver holds CA and CB as the inverse of the ampoule heat capacity; solve seeds them
        /// as 1 / ampouleHeatCapacityGuess.
        /// </summary>
        private const int INDEX_CA = 8;
        private const int INDEX_CB = 9;
        private const int INDEX_TAU_BATH = 10;

        private const int NUM_PARAMETERS = 11;
        private double timeOrigin;
        /// <summary>
        /// Set by the first inputRaw call and never cleared. Later fits on the same instance
        /// therefore measure time and bath temperature from that first sample.
        /// </summary>
        private bool hasTimeOrigin;
        private double bathTemperatureOrigin;
        private IDoubleVector timeData;
        private IDoubleVector bathData;
        private IDoubleVector uHeatsinkPeltierData;
        private IDoubleVector uAData;
        private IDoubleVector uBData;
        private IDoubleVector pAData;
        private IDoubleVector pBData;
        public TemperatureDynamicsPeltierTrainer()
        {
        }

        /// <summary>
        /// Called by beginFit; this must happen before inputRaw, because inputRaw writes into these
        /// vectors.
        /// </summary>
        private void createBuffers()
        {
            timeData = new ArrayDoubleVector();
            bathData = new ArrayDoubleVector();
            uHeatsinkPeltierData = new ArrayDoubleVector();
            uAData = new ArrayDoubleVector();
            uBData = new ArrayDoubleVector();
            pAData = new ArrayDoubleVector();
            pBData = new ArrayDoubleVector();
        }

        /// <summary>
        /// After solve releases the buffers, inputRaw throws until beginFit creates new ones.
        /// </summary>
        private void freeBuffers()
        {
            timeData = null;
            bathData = null;
            uHeatsinkPeltierData = null;
            uAData = null;
            uBData = null;
            pAData = null;
            pBData = null;
        }

        public void beginFit()
        {
            createBuffers();
        }
        /// <summary>
        /// Stores one sample. Time and bath temperature are stored relative to the first sample
        /// ever seen, while voltages and outputs are stored as given.
        /// </summary>
        public void inputRaw(double _time, double uA, double uB, double pOutA, double pOutB, double bathTemperature, double uHeatsinkPeltier)
        {
            if (!hasTimeOrigin)
            {
                timeOrigin = _time;
                bathTemperatureOrigin = bathTemperature;
                hasTimeOrigin = true;
            }
            double time = _time - timeOrigin;
            timeData.Add(time);
            bathData.Add(bathTemperature - bathTemperatureOrigin);
            uHeatsinkPeltierData.Add(uHeatsinkPeltier);
            uAData.Add(uA);
            uBData.Add(uB);
            pAData.Add(pOutA);
            pBData.Add(pOutB);
        }
        public ExtendedTemperatureDynamics solve(double tauHeatsinkGuess, double tauAmpouleGuess, double ampouleHeatCapacityGuess, DoubleEx knownUAToDT, DoubleEx knownUBToDT)
        {
            try
            {
                // The Evaluator copies every buffer into its own arrays, which lets the buffers be
                // freed right after.
                Evaluator eval = new Evaluator(this);
                if (knownUAToDT.Valid)
                {
                    eval.KnownUAToDT = knownUAToDT;
                }
                if (knownUBToDT.Valid)
                {
                    eval.KnownUBToDT = knownUBToDT;
                }
                freeBuffers();
                MultiNewtonRaphsonSolver solver = new MultiNewtonRaphsonSolver(200);
                double[] guess = new double[NUM_PARAMETERS];
                // Guesses of zero for the three temperature offsets start the model at the
                // baseline of relative temperatures.
                guess[INDEX_T_HEATSINK_0] = 0.0;
                guess[INDEX_T_A_0] = 0.0;
                guess[INDEX_T_B_0] = 0.0;
                guess[INDEX_DTBATH_OVER_DTHEATSINKDT] = tauHeatsinkGuess;
                guess[INDEX_DTA_OVER_DTHEATSINKDT] = tauHeatsinkGuess;
                guess[INDEX_DTB_OVER_DTHEATSINKDT] = tauHeatsinkGuess;
                double tauAmpoule = tauAmpouleGuess;
                guess[INDEX_DTA_OVER_DTADT] = tauAmpoule;
                guess[INDEX_DTB_OVER_DTBDT] = tauAmpoule;
                // For example, a heat-capacity guess of 1/6 gives a starting value of 6 for both
                // CA and CB.
                guess[INDEX_CA] = 1.0 / ampouleHeatCapacityGuess;
                guess[INDEX_CB] = 1.0 / ampouleHeatCapacityGuess;
                guess[INDEX_TAU_BATH] = TauBathGuess;
                double[] stepSizes = new double[NUM_PARAMETERS];

                // Each step size is one thousandth of its guess. The three temperature guesses are
                // zero, so that would give a zero step; they get this fixed small step instead.
                double smallNumber = 1.0E-6;
                for (int i = 0; i < NUM_PARAMETERS; i++)
                {
                    stepSizes[i] = guess[i] / 1000.0;
                }
                stepSizes[INDEX_T_HEATSINK_0] = smallNumber;
                stepSizes[INDEX_T_A_0] = smallNumber;
                stepSizes[INDEX_T_B_0] = smallNumber;

                // A null result from the solver is passed on as a null result.
                double[] solution = solver.solve(eval, guess, stepSizes);
                if (solution == null)
                {
                    return null;
                }
                // Evaluates once more at the solution, so the Evaluator's fitted gains and
                // heatsink offset match the returned parameters.
                eval.evaluate(solution);

                ExtendedTemperatureDynamics ret = new ExtendedTemperatureDynamics();
                // Parameter 3 is stored as a time constant, so its inverse is the rate. For
                // example, 3600 gives about 0.000278.
                ret.DTBathToDTDt = 1.0 / solution[INDEX_DTBATH_OVER_DTHEATSINKDT];
                ret.uAToDT = eval.uAToDT;
                ret.uBToDT = eval.uBToDT;
                // Divides the A-side gain by the A-side heatsink time constant.
                ret.uAToDTDt = ret.uAToDT / solution[INDEX_DTA_OVER_DTHEATSINKDT];
                ret.uBToDTDt = ret.uBToDT / solution[INDEX_DTB_OVER_DTHEATSINKDT];
                ret.uHeatsinkPeltierToDT = eval.heatsinkDTOverU;
                ret.uHeatsinkPeltierOffset = eval.uHeatsinkOffset;
                ret.tauBath = solution[INDEX_TAU_BATH];
                return ret;
            }
            catch (Exception)
            {
                // Any exception also yields null. For example, solving with no samples fails on
                // times[0] in the Evaluator constructor.
                return null;
            }
        }

        /// <summary>
        /// Converts a binary run file into a tab-separated .txt file with the same base name. The
        /// file holds an Int32 count followed by seven doubles per entry. Only the IOException type
        /// and its subtypes are ignored.
        /// </summary>
        private void translateFile(String filename)
        {
            try
            {
                FileStream fis = new FileStream(filename, FileMode.Open, FileAccess.Read);
                BinaryReader reader = new BinaryReader(fis);
                StringBuilder sb = new StringBuilder();
                int nEntries = reader.ReadInt32();
                for (int i = 0; i < nEntries; i++)
                {
                    double time = reader.ReadDouble();
                    double heatsinkInflowTemperature = reader.ReadDouble();
                    // The third value of each record is read only to advance the stream and is
                    // left out of the text.
                    reader.ReadDouble();
                    double uA = reader.ReadDouble();
                    double uB = reader.ReadDouble();
                    double pOutA = reader.ReadDouble();
                    double pOutB = reader.ReadDouble();

                    sb.Append(time);
                    sb.Append('\t');
                    sb.Append(heatsinkInflowTemperature);
                    sb.Append('\t');
                    sb.Append(uA);
                    sb.Append('\t');
                    sb.Append(uB);
                    sb.Append('\t');
                    sb.Append(pOutA);
                    sb.Append('\t');
                    sb.Append(pOutB);
                    sb.Append("\r\n");
                }
                String newName = FileUtilities.stripExtension(filename) + ".txt";
                String outputString = sb.ToString();
                DataSetFile.writeStringFile(newName, outputString);

            }
            catch (IOException) { }
        }

        /// <summary>
        /// Reads the same record layout as translateFile, but keeps the third value as the heatsink
        /// Peltier voltage. Each record is passed to inputRaw before solving.
        /// </summary>
        public void trainToFile(String filename)
        {
            this.beginFit();
            try
            {
                FileStream fis = new FileStream(filename, FileMode.Open, FileAccess.Read);
                BinaryReader reader = new BinaryReader(fis);
                int nEntries = reader.ReadInt32();
                for (int i = 0; i < nEntries; i++)
                {
                    double time = reader.ReadDouble();
                    double bathInflowTemperature = reader.ReadDouble();
                    double uHeatsinkPeltier = reader.ReadDouble();
                    double uA = reader.ReadDouble();
                    double uB = reader.ReadDouble();
                    double pOutA = reader.ReadDouble();
                    double pOutB = reader.ReadDouble();
                    inputRaw(time, uA, uB, pOutA, pOutB, bathInflowTemperature, uHeatsinkPeltier);
                }
                DoubleEx knownUAToDT = DoubleEx.Undefined;
                DoubleEx knownUBToDT = DoubleEx.Undefined;
                // Solves with a heatsink time-constant guess of 3600, an ampoule guess of 100 and
                // a heat capacity of 1/6, with both voltage gains left free.
                this.solve(60.0 * 60.0, 100.0, 1.0 / 6.0, knownUAToDT, knownUBToDT);
            }
            catch (IOException e)
            {
                // A truncated file raises EndOfStreamException, which is an IOException, so it is
                // reported here.
                Unexpected.exception(e);
            }
        }



        /// <summary>
        /// Gives the solver its residual function. Each evaluate call integrates the model over all
        /// samples and returns three residuals per sample.
        /// </summary>
        private class Evaluator : MultiParameterFunction
        {
            private TemperatureDynamicsPeltierTrainer owner;
            private int nData;
            private double[] deltaTimes;
            private double[] bathInflowTemperatures;
            private double[] uHeatsinkPeltier;
            private double[] uMeasuredSideA;
            private double[] uMeasuredSideB;
            private double[] outputSideA;
            private double[] outputSideB;
            private double[] dTAVec;
            private double[] dTBVec;
            private double[] dTHeatsinkBathVec;
            private double[] tmpRetVec;
            private double[] tmpLine2;
            private LeastSquareFitter heatsinkSeebeckFitter = new LeastSquareFitter(2);
            public Evaluator(TemperatureDynamicsPeltierTrainer owner)
            {
                this.owner = owner;
                this.bathInflowTemperatures = owner.bathData.ToArray();
                this.uHeatsinkPeltier = owner.uHeatsinkPeltierData.ToArray();
                this.uMeasuredSideA = owner.uAData.ToArray();
                this.uMeasuredSideB = owner.uBData.ToArray();
                this.outputSideA = owner.pAData.ToArray();
                this.outputSideB = owner.pBData.ToArray();
                double[] times = owner.timeData.ToArray();
                // Per-sample step lengths, where the first step is always 0. For example, times 0,
                // 2 and 5 give steps 0, 2 and 3.
                this.nData = times.Length;
                this.deltaTimes = new double[nData];
                double startTime = times[0];
                for (int i = 0; i < nData; i++)
                {
                    deltaTimes[i] = times[i] - startTime;
                    startTime = times[i];
                }
                this.dTAVec = new double[nData];
                this.dTBVec = new double[nData];
                this.dTHeatsinkBathVec = new double[nData];
                // Holds three residuals per sample in the order A side, B side, heatsink.
                this.tmpRetVec = new double[nData * 3];
                this.tmpLine2 = new double[2];
            }
            internal DoubleEx KnownUAToDT
            {
                get { return knownUAToDT; }
                set { knownUAToDT = value; }
            }
            internal DoubleEx KnownUBToDT
            {
                get { return knownUBToDT; }
                set { knownUBToDT = value; }
            }
            private bool IsIllegal(double val)
            {
                return Double.IsNaN(val) || Double.IsInfinity(val);
            }
            private DoubleEx knownUAToDT;
            private DoubleEx knownUBToDT;
            /// <summary>
            /// These are set as side effects of evaluate, which solve reads after its last call.
            /// </summary>
            internal double uAToDT;
            internal double uBToDT;
            internal double heatsinkDTOverU;
            internal double uHeatsinkOffset;

            public ErrorVector evaluate(double[] parameters)
            {
                double T0 = parameters[INDEX_T_HEATSINK_0];
                // The ampoule temperature parameters are offsets from the heatsink start
                // temperature. dTA0 and dTB0 are carried as absolute values, so dTA0 - T0 gives
                // the A-side difference.
                double dTA0 = parameters[INDEX_T_A_0] + T0;
                double dTB0 = parameters[INDEX_T_B_0] + T0;
                double dT0_over_dTHeatsink = 1.0 / parameters[INDEX_DTBATH_OVER_DTHEATSINKDT];
                double dTA_over_dTHeatsink = 1.0 / parameters[INDEX_DTA_OVER_DTHEATSINKDT];
                double dTB_over_dTHeatsink = 1.0 / parameters[INDEX_DTB_OVER_DTHEATSINKDT];
                double dTA_over_dTA = 1.0 / parameters[INDEX_DTA_OVER_DTADT];
                double dTB_over_dTB = 1.0 / parameters[INDEX_DTB_OVER_DTBDT];
                double ca = parameters[INDEX_CA];
                double cb = parameters[INDEX_CB];
                double tauBath = parameters[INDEX_TAU_BATH];


                // Any time constant that is zero or negative turns into a rate that is not
                // positive, and the parameter set is rejected. CA, CB and tauBath are not checked
                // here.
                if (dT0_over_dTHeatsink <= 0.0)
                {
                    return ErrorVector.Illegal;
                }
                if (dTA_over_dTHeatsink <= 0.0)
                {
                    return ErrorVector.Illegal;
                }
                if (dTB_over_dTHeatsink <= 0.0)
                {
                    return ErrorVector.Illegal;
                }
                if (dTA_over_dTA <= 0.0)
                {
                    return ErrorVector.Illegal;
                }
                if (dTB_over_dTB <= 0.0)
                {
                    return ErrorVector.Illegal;
                }

                // The modelled bath temperature starts at the first relative bath sample, which is
                // 0 because of inputRaw.
                double dT0 = bathInflowTemperatures[0];
                double dT0_over_dt = 1.0 / tauBath;
                double sumDTAUa = 0.0, sumDTBUb = 0.0, sumDTAsqr = 0.0, sumDTBsqr = 0.0;
                heatsinkSeebeckFitter.beginFit();
                for (int index = 0; index < nData; index++)
                {
                    double deltaTime = deltaTimes[index];
                    double dTA = dTA0 - T0;
                    double dTB = dTB0 - T0;

                    dTAVec[index] = dTA;
                    dTBVec[index] = dTB;

                    sumDTAsqr += dTA * dTA;
                    sumDTBsqr += dTB * dTB;
                    sumDTAUa += dTA * uMeasuredSideA[index];
                    sumDTBUb += dTB * uMeasuredSideB[index];
                    double bathInflowTemperature = bathInflowTemperatures[index];

                    //update dT0
                    if (deltaTime * 2.0 > tauBath)
                    {
                        // This branch handles steps longer than half of tauBath, for example over
                        // 30 when tauBath is 60. The first sample has a step of 0, so it always
                        // takes the Euler branch. The index guard only matters if tauBath is
                        // negative.
                        if (index > 0)
                        {
                            double lastTemperature = bathInflowTemperatures[index - 1];
                            double lastDTemperatureDt = (bathInflowTemperature - lastTemperature) / deltaTime;
                            // Estimates the heatsink temperature from the bath slope over the
                            // step. The remaining offset then decays exponentially over the whole
                            // step rather than with a single Euler step.
                            double lastDTheatsinkDt = -lastDTemperatureDt / dT0_over_dt;
                            double lastHeatsinkTemperature = lastTemperature + lastDTheatsinkDt;
                            double currentHeatsinkTemperature = bathInflowTemperature + lastDTheatsinkDt;

                            double lastOffset = lastHeatsinkTemperature - dT0;

                            double lastBathDecay = lastOffset * Math.Exp(-deltaTime * dT0_over_dt);
                            dT0 = currentHeatsinkTemperature - lastBathDecay;
                        }
                    }
                    else
                    {
                        // For short steps, an explicit Euler step moves the modelled bath toward
                        // the inflow temperature. For example, with tauBath 60, step 2 and inflow
                        // 1 starting from 0, it reaches about 0.0333.
                        double dTemperatureBath_over_dt = (bathInflowTemperature - dT0) * dT0_over_dt;
                        dT0 = dT0 + dTemperatureBath_over_dt * deltaTime;
                    }

                    double uHeatsinkPeltier = this.uHeatsinkPeltier[index];
                    // This sample's heatsink-to-bath difference is computed before T0 is advanced,
                    // so it pairs with this sample's voltage.
                    double dTHeatsinkBath = T0 - dT0;
                    dTHeatsinkBathVec[index] = dTHeatsinkBath;

                    // Fits dTHeatsinkBath = a + b * uHeatsinkPeltier anew on every evaluate call;
                    // beginFit clears the rows from the previous call.
                    tmpLine2[0] = 1.0;
                    tmpLine2[1] = uHeatsinkPeltier;
                    heatsinkSeebeckFitter.addLine(tmpLine2, dTHeatsinkBath);

                    // Euler step for the heatsink: it is pulled toward the bath and driven by both
                    // ampoule differences, each term weighted by its rate.
                    T0 = T0 + ((dT0 - T0) * dT0_over_dTHeatsink + dTA * dTA_over_dTHeatsink +
                        dTB * dTB_over_dTHeatsink) * deltaTime;

                    double pOutA = this.outputSideA[index];
                    // Each ampoule difference relaxes at its own rate and is driven by that side's
                    // output times CA or CB.
                    dTA0 = dTA0 + (-dTA * dTA_over_dTA + pOutA * ca) * deltaTime;
                    double pOutB = this.outputSideB[index];
                    dTB0 = dTB0 + (-dTB * dTB_over_dTB + pOutB * cb) * deltaTime;
                }

                // Least squares for u = k * dT through the origin gives k = sum(dT*u) / sum(dT^2);
                // this field stores 1/k. A zero sum makes the result infinite or NaN, which the
                // legality check below catches.
                this.uAToDT = sumDTAsqr / sumDTAUa;
                this.uBToDT = sumDTBsqr / sumDTBUb;
                // A gain supplied by the caller replaces the fitted one, so only the temperature
                // model is then fitted against that side's voltage.
                if(this.knownUAToDT.Valid)
                {
                    this.uAToDT = knownUAToDT.Value;
                }
                if(this.knownUBToDT.Valid)
                {
                    this.uBToDT = knownUBToDT.Value;
                }
                double UaUADT = 1.0 / this.uAToDT;
                double UbUBDT = 1.0 / this.uBToDT;

                double[] solution = heatsinkSeebeckFitter.solve();
                double T0Intercept = solution[0];
                this.heatsinkDTOverU = solution[1];
                // Converts the fitted intercept into an equivalent voltage offset by dividing it
                // by the slope.
                this.uHeatsinkOffset = T0Intercept / this.heatsinkDTOverU;

                // Gains or offsets that are NaN or infinite, such as from a zero sum or a zero
                // slope, make the whole parameter set illegal.
                bool isIllegal = IsIllegal(UaUADT) || IsIllegal(UbUBDT) ||
                    IsIllegal(heatsinkDTOverU) || IsIllegal(uHeatsinkOffset);
                if (isIllegal)
                {
                    return ErrorVector.Illegal;
                }


                int retIndex = 0;
                for (int index = 0; index < nData; index++)
                {
                    // Residuals are predicted voltage minus measured voltage, for side A, side B
                    // and the heatsink in that order.
                    tmpRetVec[retIndex++] = (dTAVec[index] * UaUADT - uMeasuredSideA[index]);
                    tmpRetVec[retIndex++] = (dTBVec[index] * UbUBDT - uMeasuredSideB[index]);
                    tmpRetVec[retIndex++] = ((dTHeatsinkBathVec[index] - T0Intercept) / heatsinkDTOverU - uHeatsinkPeltier[index]);
                }
                return new ErrorVector(tmpRetVec);
            }
        }
    }
}
