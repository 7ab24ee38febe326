/*
 * Fits kinetic rate models to a measured heat-flow curve. Each model is an equation dx/dt in one
 * variable x, integrated with fourth-order Runge–Kutta, and its predicted power dH·amount·dx/dt is
 * compared with the measured values. Parameters travel as DoubleEx values, where an undefined
 * entry means "fit this". StreamInput flattens a parameter set into a vector of values,
 * FillInInput rebuilds a set from such a vector, and CreateSystem turns a set plus vector into a
 * simulator; all three walk the parameters in the same fixed order. Fit guesses starting values
 * from the curve's shape, then runs a Newton–Raphson solver on progressively denser subsets of the
 * data, fitting dH in closed form at each evaluation, and finally estimates errors with dH as an
 * extra parameter. The solver callbacks reach the calculator through shared fields (currentInput,
 * currentContext, the reduced data, cachedDH and one reused result buffer), so SetPointSkip and
 * currentInput must be set before each solve.
 */
using System;
using GaltaVan.DataSets;
using GaltaVan.UI.Plots;
using GaltaVan.Util;
using StdMath = GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Analysis.Kinetics
{
    /// <summary>
    /// Calculates heat flow curves for differential equation functions using 
    /// Runge Kutta integration and then fits these against source data points.
    /// </summary>
    public class KineticsCalculator
    {
        /// <summary>
        /// Fallback integration step that SimulationContext reports when its stored step time is
        /// zero or negative.
        /// </summary>
        private const double KINETIC_MAXSTEPTIME = 10.0;
        private const double KINETICS_MEGABIG = 1e100;
        /// <summary>
        /// Iteration count the solver starts with; after any stage of Fit completes, it is lowered
        /// to NumFinalIterations for the stages that follow.
        /// </summary>
        private const int NumInitialIterations = 50;
        private const int NumFinalIterations = 10;
        /// <summary>
        /// Solver callbacks. Both read currentInput and the reduced data through their owner, so
        /// they only give meaningful results while Fit has set that state up.
        /// </summary>
        private KineticsCalculator.MinimFn minimFn;
        private KineticsCalculator.ErrFn errFn;
        /// <summary>
        /// Full measured data. The two arrays are index-aligned and must have equal length, which
        /// the constructor checks.
        /// </summary>
        private double[] yData;
        private double[] timeData;
        /// <summary>
        /// Largest integration step for the full data set, derived in the constructor from the
        /// widest gap between consecutive times.
        /// </summary>
        private double maxStepTime;
        /// <summary>
        /// Subset of the data that the error functions currently compare against; SetPointSkip
        /// replaces it before each solver stage.
        /// </summary>
        private double[] reducedTimeData;
        private double[] reducedYData;
        private double reducedMaxStepTime;
        /// <summary>
        /// Shared integration settings for every System built during the current stage; its step
        /// time matches the spacing of the current subset.
        /// </summary>
        private KineticsCalculator.SimulationContext currentContext;
        /// <summary>
        /// Parameter set the solver callbacks complete. Its undefined values are the ones supplied,
        /// in order, by the solver's parameter vector.
        /// </summary>
        private KineticsCalculator.BaseInputParameters currentInput;
        /// <summary>
        /// dH fitted by the most recent FitAndCalculateErrVec call; Fit reads it after
        /// re-evaluating at the final parameters.
        /// </summary>
        private double cachedDH;
        /// <summary>
        /// Set by Abort and checked at the start of each error evaluation in CalcErr, which then
        /// throws to unwind the solver.
        /// </summary>
        private bool abort;
        private KineticsCalculator.ReacTerm[] tmpReacVec = new KineticsCalculator.ReacTerm[0];
        /// <summary>
        /// Reused result buffer. Every error vector returned through GetRetVec or GetBigErrVec is
        /// this same array, so a later evaluation overwrites the contents of an earlier one.
        /// </summary>
        private double[] tmpRetVec = new double[0];


        /// <summary>
        /// Checks that the columns pair up and hold at least two samples, then sets maxStepTime to
        /// ten times the largest gap between consecutive times, with 10.0 as the smallest gap
        /// considered. Example: times 0, 1, 2 have gaps of 1, below the 10.0 floor, so maxStepTime
        /// is 100; times 0, 30, 60 give 300.
        /// </summary>
        internal KineticsCalculator(double[] yData, double[] timeData)
        {
            this.yData = yData;
            this.timeData = timeData;
            if (yData.Length != timeData.Length)
            {
                throw new ArgumentException("Column lengths didn't match");
            }
            else if (timeData.Length < 2)
            {
                throw new StdMath.CalculationFailedException("Insufficient input data");
            }
            minimFn = new KineticsCalculator.MinimFn(this);
            errFn = new KineticsCalculator.ErrFn(this);
            double largestStep = 10.0;
            double previousTime = timeData[0];
            for (int index = 1; index < timeData.Length; ++index)
            {
                double step = timeData[index] - previousTime;
                if (step > largestStep)
                {
                    largestStep = step;
                }
                previousTime = timeData[index];
            }
            maxStepTime = largestStep * 10.0;
        }

        /// <summary>
        /// Aborts the ongoing calculation if any. Has no effect if no calculation is active.
        /// </summary>
        public void Abort()
        {
            // Only raises the flag. The running fit stops at its next error evaluation, when
            // CalcErr throws CalculationInterruptedException.
            abort = true;
        }

        /// <summary>
        /// Builds the subset used by the next solver stage: every pointSkip-th sample starting at
        /// index 0, so n samples give ceil(n / pointSkip) points. Example: 250 samples with
        /// pointSkip 100 keep indices 0, 100 and 200. The integration step grows by the same factor
        /// because the kept points are further apart. A fresh SimulationContext carries the new
        /// step to every system built afterwards.
        /// </summary>
        private void SetPointSkip(int pointSkip)
        {
            // The first pass only counts, so the arrays can be sized exactly before copying.
            int count = 0;
            for (int index = 0; index < timeData.Length; index += pointSkip)
                ++count;
            reducedTimeData = new double[count];
            reducedYData = new double[count];
            int reducedIndex = 0;
            for (int index = 0; index < timeData.Length; index += pointSkip)
            {
                reducedTimeData[reducedIndex] = timeData[index];
                reducedYData[reducedIndex++] = yData[index];
            }
            reducedMaxStepTime = maxStepTime * pointSkip;
            currentContext = new KineticsCalculator.SimulationContext(reducedMaxStepTime);
        }

        /// <summary>
        /// Returns the shared buffer and reallocates only when the requested length differs, so a
        /// caller must be done with one result before asking for the next.
        /// </summary>
        private double[] GetRetVec(int length)
        {
            if (tmpRetVec == null || tmpRetVec.Length != length)
                tmpRetVec = new double[length];
            return tmpRetVec;
        }

        /// <summary>
        /// Chooses where one parameter comes from using a list of rules. Validity gets bit 2 when
        /// reference is defined and bit 1 when source is defined, and a rule matches when validity
        /// equals its flags on the bits in its mask. The first matching rule's fetch decides
        /// between the reference value, the source value, the next streamed value, or Undefined.
        /// With no matching rule, or no rules at all, the next streamed value is consumed.
        /// indexParameter advances only when a streamed value is taken.
        /// </summary>
        private DoubleEx GetParameter(KineticsCalculator.StreamBit[] masks, KineticsCalculator.StreamBit[] flags, KineticsCalculator.StreamSrc[] fetch, DoubleEx reference, DoubleEx source, DoubleEx[] variedParameters, ref int indexParameter)
        {
            bool referenceValid = reference.Valid;
            bool sourceValid = source.Valid;
            KineticsCalculator.StreamBit validity = (referenceValid ? KineticsCalculator.StreamBit.Reference : KineticsCalculator.StreamBit.None) | (sourceValid ? KineticsCalculator.StreamBit.Source : KineticsCalculator.StreamBit.None);
            for (int index = 0; index < masks.Length; ++index)
            {
                int mask = (int)masks[index];
                // XOR with flags clears the bits that agree, and XOR with mask turns the agreeing
                // masked bits back on, so the result equals mask exactly when every masked bit
                // agrees. Example with mask 2 and flags 2: a defined reference gives validity 2 or
                // 3, and (3^2^2)&2 = 2 matches; an undefined reference gives (0^2^2)&2 = 0, which
                // does not match.
                int masked = ((int)validity ^ (int)flags[index] ^ mask) & mask;
                if (masked == mask)
                {
                    // A matching rule whose fetch is None has no case here, so the loop goes on to
                    // the next rule.
                    switch (fetch[index])
                    {
                        case KineticsCalculator.StreamSrc.Reference:
                            return (DoubleEx)reference.Value;
                        case KineticsCalculator.StreamSrc.Source:
                            return (DoubleEx)source.Value;
                        case KineticsCalculator.StreamSrc.Stream:
                            return variedParameters[indexParameter++];
                        case KineticsCalculator.StreamSrc.Undefined:
                            return DoubleEx.Undefined;
                    }
                }
            }
            return variedParameters[indexParameter++];
        }

        /// <summary>
        /// A defined input is used as given. Each undefined input takes the next entry of
        /// variedParameters, so the order of the calls decides which vector entry feeds which
        /// parameter.
        /// </summary>
        private static double GetParameter(DoubleEx input, double[] variedParameters, ref int indexParameter)
        {
            if (input.Valid)
                return input.Value;
            return variedParameters[indexParameter++];
        }

        /// <summary>
        /// Rebuilds a full parameter set of reference's model, resolving each parameter through the
        /// rules in this order: k, volume, then concentration, stoichiometry and power for each
        /// term, then CInitial for the autocatalytic model. The Ng model uses k, A0, AInitial, n, m
        /// instead. This order must match StreamInput and CreateSystem, because all three produce
        /// or consume the same flat vector, starting at indexParameter.
        /// </summary>
        private KineticsCalculator.BaseInputParameters FillInInput(KineticsCalculator.StreamBit[] mask, KineticsCalculator.StreamBit[] flags, KineticsCalculator.StreamSrc[] fetch, KineticsCalculator.BaseInputParameters reference, KineticsCalculator.BaseInputParameters source, DoubleEx[] variedParameters, int indexParameter)
        {
            DoubleEx k = this.GetParameter(mask, flags, fetch, reference.k, source.k, variedParameters, ref indexParameter);
            if (reference is KineticsCalculator.SolutionInputParameters)
            {
                KineticsCalculator.SolutionInputParameters referenceSolution = (KineticsCalculator.SolutionInputParameters)reference;
                KineticsCalculator.SolutionInputParameters sourceSolution = (KineticsCalculator.SolutionInputParameters)source;
                DoubleEx volume = this.GetParameter(mask, flags, fetch, referenceSolution.volume, sourceSolution.volume, variedParameters, ref indexParameter);
                KineticsCalculator.ReacTerm[] referenceTerms = referenceSolution.terms;
                KineticsCalculator.ReacTerm[] sourceTerms = sourceSolution.terms;
                KineticsCalculator.ReacTerm[] terms = new KineticsCalculator.ReacTerm[referenceTerms.Length];
                // A source without terms is treated as having every term value undefined, with one
                // term per reference term.
                if (sourceTerms == null)
                {
                    sourceTerms = new KineticsCalculator.ReacTerm[referenceTerms.Length];
                    for (int index = 0; index < sourceTerms.Length; ++index)
                        sourceTerms[index] = new KineticsCalculator.ReacTerm(DoubleEx.Undefined, DoubleEx.Undefined, DoubleEx.Undefined);
                }
                for (int index = 0; index < referenceTerms.Length; ++index)
                {
                    DoubleEx concInitial = this.GetParameter(mask, flags, fetch, referenceTerms[index].ConcInitial, sourceTerms[index].ConcInitial, variedParameters, ref indexParameter);
                    DoubleEx stoichiometry = this.GetParameter(mask, flags, fetch, referenceTerms[index].Stoichiometry, sourceTerms[index].Stoichiometry, variedParameters, ref indexParameter);
                    DoubleEx power = this.GetParameter(mask, flags, fetch, referenceTerms[index].Power, sourceTerms[index].Power, variedParameters, ref indexParameter);
                    terms[index] = new KineticsCalculator.ReacTerm(concInitial, stoichiometry, power);
                }
                switch (reference.modelType)
                {
                    case KineticsCalculator.ModelType.MultiTerm:
                        return new KineticsCalculator.SolutionInputParameters(k, volume, terms);
                    case KineticsCalculator.ModelType.AutoCatalytic:
                        KineticsCalculator.AutoCatalyticInput referenceAutoCatalytic = (KineticsCalculator.AutoCatalyticInput)referenceSolution;
                        KineticsCalculator.AutoCatalyticInput sourceAutoCatalytic = (KineticsCalculator.AutoCatalyticInput)sourceSolution;
                        DoubleEx cInitial = this.GetParameter(mask, flags, fetch, referenceAutoCatalytic.CInitial, sourceAutoCatalytic.CInitial, variedParameters, ref indexParameter);
                        // The autocatalytic model keeps only its first term.
                        return new KineticsCalculator.AutoCatalyticInput(k, volume, terms[0], cInitial);
                    default:
                        throw new Exception("Internal error");
                }
            }
            else
            {
                KineticsCalculator.NgInputParameters referenceNg = (KineticsCalculator.NgInputParameters)reference;
                KineticsCalculator.NgInputParameters sourceNg = (KineticsCalculator.NgInputParameters)source;
                DoubleEx a0 = this.GetParameter(mask, flags, fetch, referenceNg.A0, sourceNg.A0, variedParameters, ref indexParameter);
                DoubleEx aInitial = this.GetParameter(mask, flags, fetch, referenceNg.AInitial, sourceNg.AInitial, variedParameters, ref indexParameter);
                DoubleEx n = this.GetParameter(mask, flags, fetch, referenceNg.n, sourceNg.n, variedParameters, ref indexParameter);
                DoubleEx m = this.GetParameter(mask, flags, fetch, referenceNg.m, sourceNg.m, variedParameters, ref indexParameter);
                return new KineticsCalculator.NgInputParameters(k, a0, aInitial, n, m);
            }
        }

        /// <summary>
        /// Overload for a single rule; it wraps the arguments in one-element rule arrays.
        /// </summary>
        private KineticsCalculator.BaseInputParameters FillInInput(KineticsCalculator.StreamBit mask, KineticsCalculator.StreamBit flags, KineticsCalculator.StreamSrc fetch, KineticsCalculator.BaseInputParameters reference, KineticsCalculator.BaseInputParameters source, DoubleEx[] variedParameters, int indexParameter)
        {
            return this.FillInInput(new KineticsCalculator.StreamBit[1]{ mask }, new KineticsCalculator.StreamBit[1]{ flags }, new KineticsCalculator.StreamSrc[1]{ fetch }, reference, source, variedParameters, indexParameter);
        }

        /// <summary>
        /// Appends source to dest unless the rule skips it. The two-bit validity (2 for a defined
        /// reference, 1 for a defined source) is XORed with flags, and any bit left inside mask
        /// causes a skip. Example: mask 2 with flags 0 skips every parameter whose reference is
        /// defined, so only the parameters undefined in reference are streamed. Mask 0 never skips
        /// and streams every source value, defined or not.
        /// </summary>
        private void StreamParameter(int mask, int flags, DoubleEx reference, DoubleEx source, DoubleEx[] dest, ref int indexParameter)
        {
            bool referenceValid = reference.Valid;
            bool sourceValid = source.Valid;
            int validity = ((!referenceValid ? 0 : 2) | (!sourceValid ? 0 : 1)) ^ flags;
            if ((validity & mask) != 0)
                return;
            dest[indexParameter++] = source;
        }

        /// <summary>
        /// Flattens a parameter set into the vector order used by FillInInput and CreateSystem,
        /// following the structure of reference and taking values from source. Values are gathered
        /// in a 100-slot scratch array and then copied into an array of exactly the used length.
        /// </summary>
        private DoubleEx[] StreamInput(int mask, int flags, KineticsCalculator.BaseInputParameters reference, KineticsCalculator.BaseInputParameters source)
        {
            DoubleEx[] dest = new DoubleEx[100];
            int indexParameter = 0;
            this.StreamParameter(mask, flags, reference.k, source.k, dest, ref indexParameter);
            if (reference is KineticsCalculator.SolutionInputParameters)
            {
                KineticsCalculator.SolutionInputParameters referenceSolution = (KineticsCalculator.SolutionInputParameters)reference;
                KineticsCalculator.SolutionInputParameters sourceSolution = (KineticsCalculator.SolutionInputParameters)source;
                this.StreamParameter(mask, flags, referenceSolution.volume, sourceSolution.volume, dest, ref indexParameter);
                KineticsCalculator.ReacTerm[] referenceTerms = referenceSolution.terms;
                KineticsCalculator.ReacTerm[] sourceTerms = sourceSolution.terms;
                // A missing term list is handled the same way as in FillInInput, which keeps the
                // vector positions of both methods aligned.
                if (sourceTerms == null)
                {
                    sourceTerms = new KineticsCalculator.ReacTerm[referenceTerms.Length];
                    for (int index = 0; index < sourceTerms.Length; ++index)
                        sourceTerms[index] = new KineticsCalculator.ReacTerm(DoubleEx.Undefined, DoubleEx.Undefined, DoubleEx.Undefined);
                }
                for (int index = 0; index < referenceTerms.Length; ++index)
                {
                    this.StreamParameter(mask, flags, referenceTerms[index].ConcInitial, sourceTerms[index].ConcInitial, dest, ref indexParameter);
                    this.StreamParameter(mask, flags, referenceTerms[index].Stoichiometry, sourceTerms[index].Stoichiometry, dest, ref indexParameter);
                    this.StreamParameter(mask, flags, referenceTerms[index].Power, sourceTerms[index].Power, dest, ref indexParameter);
                }
                switch (reference.modelType)
                {
                    case KineticsCalculator.ModelType.MultiTerm:
                        break;
                    case KineticsCalculator.ModelType.AutoCatalytic:
                        KineticsCalculator.AutoCatalyticInput referenceAutoCatalytic = (KineticsCalculator.AutoCatalyticInput)referenceSolution;
                        KineticsCalculator.AutoCatalyticInput sourceAutoCatalytic = (KineticsCalculator.AutoCatalyticInput)sourceSolution;
                        this.StreamParameter(mask, flags, referenceAutoCatalytic.CInitial, sourceAutoCatalytic.CInitial, dest, ref indexParameter);
                        break;
                    default:
                        throw new Exception("Internal error");
                }
            }
            else
            {
                KineticsCalculator.NgInputParameters referenceNg = (KineticsCalculator.NgInputParameters)reference;
                KineticsCalculator.NgInputParameters sourceNg = (KineticsCalculator.NgInputParameters)source;
                this.StreamParameter(mask, flags, referenceNg.A0, sourceNg.A0, dest, ref indexParameter);
                this.StreamParameter(mask, flags, referenceNg.AInitial, sourceNg.AInitial, dest, ref indexParameter);
                this.StreamParameter(mask, flags, referenceNg.n, sourceNg.n, dest, ref indexParameter);
                this.StreamParameter(mask, flags, referenceNg.m, sourceNg.m, dest, ref indexParameter);
            }
            DoubleEx[] streamed = new DoubleEx[indexParameter];
            for(int i = 0; i < indexParameter; i++)
                streamed[i] = dest[i];
            return streamed;
        }

        /// <summary>
        /// Builds a simulator from a parameter set, taking each undefined value from
        /// variedParameters in the shared order. It returns null when a term has a negative initial
        /// concentration or a power of zero or less. Callers turn that null into a vector of large
        /// or NaN residuals instead of simulating.
        /// </summary>
        private static KineticsCalculator.System CreateSystem(KineticsCalculator.SimulationContext context, KineticsCalculator.BaseInputParameters input, double[] variedParameters, int indexParameter)
        {
            double k = KineticsCalculator.GetParameter(input.k, variedParameters, ref indexParameter);
            if (input is KineticsCalculator.SolutionInputParameters)
            {
                KineticsCalculator.SolutionInputParameters solutionInput = (KineticsCalculator.SolutionInputParameters)input;
                double volume = KineticsCalculator.GetParameter(solutionInput.volume, variedParameters, ref indexParameter);
                KineticsCalculator.ReacTerm[] inputTerms = solutionInput.terms;
                KineticsCalculator.ReacTerm[] terms = new KineticsCalculator.ReacTerm[inputTerms.Length];
                for (int index = 0; index < inputTerms.Length; ++index)
                {
                    double concInitial = KineticsCalculator.GetParameter(inputTerms[index].ConcInitial, variedParameters, ref indexParameter);
                    if (concInitial < 0.0)
                        return null;
                    double stoichiometry = KineticsCalculator.GetParameter(inputTerms[index].Stoichiometry, variedParameters, ref indexParameter);
                    double power = KineticsCalculator.GetParameter(inputTerms[index].Power, variedParameters, ref indexParameter);
                    if (power <= 0.0)
                        return null;
                    terms[index] = new KineticsCalculator.ReacTerm((DoubleEx)concInitial, (DoubleEx)stoichiometry, (DoubleEx)power);
                }
                switch (input.modelType)
                {
                    case KineticsCalculator.ModelType.MultiTerm:
                        // The volume is passed as the factor that turns dx/dt into power in
                        // System.CalculatePower.
                        return new KineticsCalculator.MultiTermSystem(context, terms, k, volume);
                    case KineticsCalculator.ModelType.AutoCatalytic:
                        KineticsCalculator.AutoCatalyticInput autoCatalyticInput = (KineticsCalculator.AutoCatalyticInput)solutionInput;
                        double cInitial = KineticsCalculator.GetParameter(autoCatalyticInput.CInitial, variedParameters, ref indexParameter);
                        // Only the first term is used, and cInitial becomes the starting value of
                        // x.
                        return new KineticsCalculator.AutoCatalyticSystem(context, terms[0], k, cInitial, volume);
                    default:
                        throw new Exception("Internal error");
                }
            }
            else
            {
                KineticsCalculator.NgInputParameters ngInput = (KineticsCalculator.NgInputParameters)input;
                double a0 = KineticsCalculator.GetParameter(ngInput.A0, variedParameters, ref indexParameter);
                double aInitial = KineticsCalculator.GetParameter(ngInput.AInitial, variedParameters, ref indexParameter);
                double n = KineticsCalculator.GetParameter(ngInput.n, variedParameters, ref indexParameter);
                double m = KineticsCalculator.GetParameter(ngInput.m, variedParameters, ref indexParameter);
                // A0 scales the power and also divides AInitial inside NgSystem to give the
                // starting fraction.
                return new KineticsCalculator.NgSystem(context, a0, k, aInitial, n, m);
            }
        }

        /// <summary>
        /// Fills the shared buffer with one value; used when a parameter vector cannot be
        /// simulated.
        /// </summary>
        private double[] GetBigErrVec(int length, double err)
        {
            double[] retVec = GetRetVec(length);
            for (int index = 0; index < length; ++index)
                retVec[index] = err;
            return retVec;
        }

        /// <summary>
        /// Residuals (calculated minus measured) on the current subset, using a given dH. ErrFn
        /// uses this for error analysis, where dH is one of the parameters. A new System is built
        /// for each call because a System carries its integration state forward in time.
        /// </summary>
        private double[] CalculateErrVecFully(KineticsCalculator.BaseInputParameters input, double dH, double[] variedParameters, int indexParameter, double bigErr)
        {
            KineticsCalculator.System sys = KineticsCalculator.CreateSystem(currentContext, input, variedParameters, indexParameter);
            if (sys == null)
                return GetBigErrVec(reducedTimeData.Length, bigErr);
            double[] retVec = GetRetVec(reducedTimeData.Length);
            for (int index = 0; index < reducedTimeData.Length; ++index)
            {
                double measured = reducedYData[index];
                // Times are passed in sample order, so the system integrates on from the previous
                // point instead of starting again at zero.
                double calculated = sys.CalculatePower(reducedTimeData[index], dH);
                double error = calculated - measured;
                retVec[index] = error;
            }
            return retVec;
        }

        /// <summary>
        /// Residuals on the current subset with dH chosen in closed form. The first pass simulates
        /// with dH = 1 to get the unit curve c, and the least-squares scale is dH = Σ c·y / Σ c².
        /// Example: c = 1, 2 and y = 2, 4 give (2 + 8) / (1 + 4) = 2. The fitted dH is stored in
        /// cachedDH. A second system is then built, because the first has already integrated to the
        /// last time, and the residuals are computed with that dH.
        /// </summary>
        private double[] FitAndCalculateErrVec(KineticsCalculator.BaseInputParameters input, double[] variedParameters, int indexParameter, double bigErr)
        {
            KineticsCalculator.System sys1 = KineticsCalculator.CreateSystem(currentContext, input, variedParameters, indexParameter);
            if (sys1 == null)
                return GetBigErrVec(reducedTimeData.Length, bigErr);
            double sumSquares = 0.0;
            double sumProducts = 0.0;
            for (int index = 0; index < reducedTimeData.Length; ++index)
            {
                double measured = reducedYData[index];
                double calculated = sys1.CalculatePower(reducedTimeData[index], 1.0);
                sumProducts += calculated * measured;
                sumSquares += calculated * calculated;
            }
            double dH = sumProducts / sumSquares;
            cachedDH = dH;
            KineticsCalculator.System sys2 = KineticsCalculator.CreateSystem(currentContext, input, variedParameters, indexParameter);
            double[] retVec = GetRetVec(reducedTimeData.Length);
            for (int index = 0; index < reducedTimeData.Length; ++index)
            {
                double measured = reducedYData[index];
                double calculated = sys2.CalculatePower(reducedTimeData[index], dH);
                double error = calculated - measured;
                // A point whose predicted power is exactly zero gets an extra 1.0 added to its
                // residual, which raises the error of parameter sets that predict no heat flow
                // there.
                retVec[index] = calculated == 0.0 ? error + 1.0 : error;
            }
            return retVec;
        }

        /// <summary>
        /// Common entry for both solver callbacks; it throws once Abort has been called. With
        /// quickFitDH, dH is fitted on each call. Otherwise the last entry of variedParameters is
        /// dH, read from the end, while the model parameters are read from index 0 and stop before
        /// it.
        /// </summary>
        private double[] CalcErr(KineticsCalculator.BaseInputParameters input, double[] variedParameters, bool quickFitDH, double bigErr)
        {
            if (abort)
                throw new StdMath.CalculationInterruptedException();
            return quickFitDH ? FitAndCalculateErrVec(input, variedParameters, 0, bigErr) : CalculateErrVecFully(input, variedParameters[variedParameters.Length - 1], variedParameters, 0, bigErr);
        }

        /// <summary>
        /// Returns the time of the largest absolute heat flow, but never earlier than one hundredth
        /// of the last sample time. Example: a last time of 5000 with the peak at 20 gives 50. The
        /// earliest sample wins a tie.
        /// </summary>
        private double FindTop()
        {
            int topIndex = 0;
            double topValue = Math.Abs(yData[0]);
            for (int index = 1; index < timeData.Length; ++index)
            {
                if (Math.Abs(yData[index]) > topValue)
                {
                    topValue = Math.Abs(yData[index]);
                    topIndex = index;
                }
            }
            double topTime = timeData[topIndex];
            if (topTime < timeData[timeData.Length - 1] / 100.0)
                topTime = timeData[timeData.Length - 1] / 100.0;
            return topTime;
        }

        /// <summary>
        /// Returns the first sample at or after time, or the last sample when every sample time is
        /// earlier.
        /// </summary>
        private KineticsCalculator.SamplePoint SampleAtApprox(double time)
        {
            int index;
            for (index = 0; index < timeData.Length && timeData[index] < time; ++index)
            {
            }
            if (index >= timeData.Length)
                --index;
            return new KineticsCalculator.SamplePoint(timeData[index], yData[index]);
        }

        /// <summary>
        /// Walks from the sample at start.time in the given direction until it reaches a sample
        /// whose absolute heat flow is at most half the starting one, or until the end of the data,
        /// and returns that sample. The start index is the sample at exactly start.time, or
        /// otherwise the last one before it. Example: absolute values 10, 8, 6, 4, walking right
        /// from 10, stop at 4, the first value not above 5.
        /// </summary>
        private KineticsCalculator.SamplePoint FindHalf(KineticsCalculator.SamplePoint start, KineticsCalculator.Direction direction)
        {
            int startIndex = 0;
            for (int index = 1; index < timeData.Length; ++index)
            {
                if (timeData[index] >= start.time)
                {
                    if (timeData[index] == start.time)
                        startIndex = index;
                    break;
                }
                startIndex = index;
            }
            int step = direction == KineticsCalculator.Direction.Left ? -1 : 1;
            int current = startIndex;
            double startValue = Math.Abs(yData[startIndex]);
            while (true)
            {
                int next = current + step;
                if (next >= 0 && next < timeData.Length)
                {
                    double currentValue = Math.Abs(yData[current]);
                    // The test is on the current point, so a nonzero start value always moves at
                    // least one step when a neighbour exists.
                    if (currentValue * 2.0 > startValue)
                        current = next;
                    else
                        break;
                }
                else
                    break;
            }
            return new KineticsCalculator.SamplePoint(timeData[current], yData[current]);
        }

        /// <summary>
        /// Samples the fitted model at startTime + i·deltaTime for nSamples points. The integration
        /// step is deltaTime, but it is widened when reaching startTime would take more than
        /// 10·nSamples steps. Example: startTime 1000, deltaTime 1 and nSamples 10 give a ratio of
        /// 1000, above 100, so the step becomes 10. No varied vector is passed, so every value in
        /// result.output.modelParameters must be defined, as the fitted set built in Fit is.
        /// </summary>
        internal static IDoubleVector CalculateCurve(KineticsCalculator.Result result, double startTime, double deltaTime, int nSamples)
        {
            ArrayDoubleVector curve = new ArrayDoubleVector();
            double maxStepTime = deltaTime;
            if (startTime / maxStepTime > 10.0 * nSamples)
                maxStepTime = startTime / (10.0 * nSamples);
            KineticsCalculator.System sys = KineticsCalculator.CreateSystem(new KineticsCalculator.SimulationContext(maxStepTime), result.output.modelParameters, null, 0);
            double dH = result.output.dH;
            for (int index = 0; index < nSamples; ++index)
            {
                double power = sys.CalculatePower(index * deltaTime + startTime, dH);
                curve.Add(power);
            }
            return curve;
        }

        /// <summary>
        /// Returns an array one entry longer, obtained through MemUtilities.realloc, with val in
        /// the last slot.
        /// </summary>
        private double[] Add(double[] array, double val)
        {
            int length = array.Length;
            double[] result = MemUtilities.realloc<double>(array, length + 1);
            result[length] = val;
            return result;
        }

        private bool IsValidDouble(double val)
        {
            return !(double.IsInfinity(val) || double.IsNaN(val));
        }

        /// <summary>
        /// Copies each term into a new ReacTerm, so the clone's terms can be changed without
        /// touching the original's.
        /// </summary>
        private KineticsCalculator.ReacTerm[] Clone(KineticsCalculator.ReacTerm[] terms)
        {
            KineticsCalculator.ReacTerm[] clonedTerms = new KineticsCalculator.ReacTerm[terms.Length];
            for (int index = 0; index < clonedTerms.Length; ++index)
                clonedTerms[index] = new KineticsCalculator.ReacTerm(terms[index]);
            return clonedTerms;
        }

        /// <summary>
        /// The copy constructors share the terms array, so the terms are cloned here as well. Only
        /// the three listed model types are handled.
        /// </summary>
        private KineticsCalculator.BaseInputParameters Clone(KineticsCalculator.BaseInputParameters input)
        {
            switch (input.modelType)
            {
                case KineticsCalculator.ModelType.MultiTerm:
                    KineticsCalculator.SolutionInputParameters solutionInput = new KineticsCalculator.SolutionInputParameters((KineticsCalculator.SolutionInputParameters)input);
                    solutionInput.terms = this.Clone(solutionInput.terms);
                    return solutionInput;
                case KineticsCalculator.ModelType.AutoCatalytic:
                    KineticsCalculator.AutoCatalyticInput autoCatalyticInput = new KineticsCalculator.AutoCatalyticInput((KineticsCalculator.AutoCatalyticInput)input);
                    autoCatalyticInput.terms = this.Clone(autoCatalyticInput.terms);
                    return autoCatalyticInput;
                case KineticsCalculator.ModelType.Ng:
                    return new KineticsCalculator.NgInputParameters((KineticsCalculator.NgInputParameters)input);
                default:
                    throw new Exception("Internal error");
            }
        }

        /// <summary>
        /// The main fit function which minimizes heatflow from kinetic eq vs measured data.
        /// The fit process has four stages
        /// 1) Make an educated guess at initial parameters, this is done from source data
        /// (i.e. data derived from the current heatflow curve, such as max-slope etc)
        /// In this stage the EXPONENTS m,n etc. are considered as constants and so are NOT
        /// changed. Only the rate constant k and, depending on the model, an initial amount are calculated.
        /// 2) Come up with better initial parameters by using the guess values to make
        /// a more accurate calculation. This is done by a multidimensional Newton-Raphson
        /// scheme using every 100th data point. All eq. parameters
        /// are fitted EXCEPT dH which is always analytically calculated.
        /// 3) Do a final fit with every 10th data point and then finally with all data points,
        /// in both cases all eq. parameters are fitted EXCEPT dH.
        /// 4) dH and best fit parameters are calculated analytically. Error estimates are calculated
        /// from standard formulas.
        /// </summary>
        public KineticsCalculator.Result Fit(KineticsCalculator.BaseInputParameters guessInput, KineticsCalculator.BaseInputParameters lockedInput, string amountUnit)
        {
            // Rate-constant guess; each model branch below replaces it.
            double k = 1.0;
            // Working copy, so the heuristics can set k, CInitial or AInitial without changing the
            // caller's guessInput.
            KineticsCalculator.BaseInputParameters initialGuess = Clone(guessInput);
            // With mask 0, both calls stream every parameter in the shared order, defined or not:
            // first the locked values, then the guesses. Merging them gives the locked value
            // wherever one exists and the guess elsewhere.
            DoubleEx[] lockedValues = StreamInput(0, 2, lockedInput, lockedInput);
            DoubleEx[] guessValues = StreamInput(0, 2, lockedInput, guessInput);
            DoubleEx[] variedParameters = new DoubleEx[lockedValues.Length];
            for (int index = 0; index < variedParameters.Length; ++index)
                variedParameters[index] = lockedValues[index].Valid ? lockedValues[index] : guessValues[index];
            // With no rules, every parameter is read from the merged vector, producing a set the
            // heuristics below can read values from.
            KineticsCalculator.BaseInputParameters filledInput = FillInInput(new KineticsCalculator.StreamBit[0], new KineticsCalculator.StreamBit[0], new KineticsCalculator.StreamSrc[0], lockedInput, lockedInput, variedParameters, 0);
            switch (guessInput.modelType)
            {
                case KineticsCalculator.ModelType.MultiTerm:
                    KineticsCalculator.SolutionInputParameters solutionInput = (KineticsCalculator.SolutionInputParameters)filledInput;
                    // Multi-term: measures how fast the curve decays between its first sample and
                    // the point where it has halved.
                    KineticsCalculator.SamplePoint startSample = SampleAtApprox(timeData[0]);
                    KineticsCalculator.SamplePoint halfSample = FindHalf(startSample, KineticsCalculator.Direction.Right);
                    double startHeatflow = startSample.heatflow;
                    double halfHeatflow = halfSample.heatflow;
                    double slope = (halfHeatflow - startHeatflow) / (halfSample.time - startSample.time);
                    double meanHeatflow = (startHeatflow + halfHeatflow) / 2.0;
                    // Slope divided by mean heat flow approximates d ln P / dt. It must be
                    // negative, meaning a decaying curve, or no guess can be made.
                    double relativeSlope = slope / meanHeatflow;
                    if (relativeSlope >= 0.0)
                        throw new StdMath.CalculationFailedException("Could not make a valid parameter guess using source data");
                    // The loop computes the sum over i of p_i·s_i·c_i^(p_i−1)·Π_{j≠i} c_j^(p_j) at
                    // the initial concentrations. The rate is k·Π c_j^(p_j) with c_j = c0_j −
                    // s_j·x, so this sum times −k is d(rate)/dx at x = 0. Because dx/dt equals the
                    // rate, d ln(rate)/dt = −k·sum. Example: one term with c0 1, s 1, p 2 gives a
                    // sum of 2, so a relative slope of −0.001 yields k = 0.0005.
                    double sum = 0.0;
                    for (int index1 = 0; index1 < solutionInput.terms.Length; ++index1)
                    {
                        double product = 1.0;
                        for (int index2 = 0; index2 < solutionInput.terms.Length; ++index2)
                        {
                            KineticsCalculator.ReacTerm term = solutionInput.terms[index2];
                            if (index1 == index2)
                                product *= term.Power.Value * term.Stoichiometry.Value * Math.Pow(term.ConcInitial.Value, term.Power.Value - 1.0);
                            else
                                product *= Math.Pow(term.ConcInitial.Value, term.Power.Value);
                        }
                        sum += product;
                    }
                    // Rejects a k that is not positive or not finite; for example, a zero sum
                    // makes k infinite.
                    k = -relativeSlope / sum;
                    if (k <= 0.0 || !IsValidDouble(k))
                        throw new StdMath.CalculationFailedException("Could not make a valid parameter guess using source data");
                    break;
                case KineticsCalculator.ModelType.AutoCatalytic:
                    KineticsCalculator.AutoCatalyticInput autoCatalyticInput = (KineticsCalculator.AutoCatalyticInput)filledInput;
                    // Autocatalytic: uses the rising flank between the peak and the earlier point
                    // where the heat flow was half as large.
                    KineticsCalculator.SamplePoint topSample = SampleAtApprox(FindTop());
                    KineticsCalculator.SamplePoint leftHalf = FindHalf(topSample, KineticsCalculator.Direction.Left);
                    double concInitial = autoCatalyticInput.terms[0].ConcInitial.Value;
                    double timeSpan = topSample.time - leftHalf.time;
                    // Early in the reaction the reactant concentration stays near c0, so dx/dt ≈
                    // k·c0·x, and x, and the power with it, grow as e^(k·c0·t). The log of the
                    // power ratio divided by c0·Δt therefore estimates k. Example: a ratio near 2
                    // with c0 = 1 and Δt = 100 gives k ≈ 0.0069.
                    k = Math.Log(topSample.heatflow / leftHalf.heatflow) / (concInitial * timeSpan);
                    if (k <= 0.0 || !IsValidDouble(k))
                        throw new StdMath.CalculationFailedException("Could not make a valid parameter guess using source data");
                    // The starting catalyst amount is chosen so that exponential growth from it
                    // would consume the whole initial concentration by the peak time, solving
                    // s·CInitial·(e^(k·c0·t_top) − 1) = c0.
                    double stoichiometry = autoCatalyticInput.terms[0].Stoichiometry.Value;
                    ((KineticsCalculator.AutoCatalyticInput)initialGuess).CInitial = (DoubleEx)(concInitial / stoichiometry / (Math.Exp(k * concInitial * topSample.time) - 1.0));
                    break;
                    
                case KineticsCalculator.ModelType.Ng:
                    // Ng: the rate k·x^n·(1−x)^m peaks at x = n/(n+m), which is taken as the
                    // fraction at the peak time. Example: n = m = 1 gives 0.5.
                    KineticsCalculator.NgInputParameters ngInput = (KineticsCalculator.NgInputParameters)filledInput;
                    double n = ngInput.n.Value;
                    double m = ngInput.m.Value;
                    double xTop = n / (n + m);
                    double topTime = FindTop();
                    KineticsCalculator.SamplePoint ngTopSample = SampleAtApprox(topTime);
                    KineticsCalculator.SamplePoint firstHalf = FindHalf(ngTopSample, KineticsCalculator.Direction.Left);
                    // Two successive halvings to the left give the half-peak point and the
                    // quarter-peak point. Their slope divided by their mean heat flow is used as
                    // k.
                    KineticsCalculator.SamplePoint secondHalf = FindHalf(firstHalf, KineticsCalculator.Direction.Left);
                    double ngMeanHeatflow = (firstHalf.heatflow + secondHalf.heatflow) / 2.0;
                    double ngSlope = (firstHalf.heatflow - secondHalf.heatflow) / (firstHalf.time - secondHalf.time);
                    k = ngSlope / ngMeanHeatflow;
                    // Integrates the rate equation backwards from the peak fraction over the peak
                    // time with 1000 Euler steps, estimating the fraction at time zero, which A0
                    // then converts to AInitial.
                    int numSteps = 1000;
                    double x = xTop;
                    double dt = topTime / numSteps;
                    for (int index = 0; index < numSteps; ++index)
                    {
                        double dxDt = k * Math.Pow(x, n) * Math.Pow(1.0 - x, m);
                        x -= dxDt * dt;
                    }
                    double aInitial = x * ngInput.A0.Value;
                    ((KineticsCalculator.NgInputParameters)initialGuess).AInitial = (DoubleEx)aInitial;
                    break;
            }
            // The guessed k goes into the working copy, so it is streamed along with the other
            // free values.
            initialGuess.k = (DoubleEx)k;
            // Mask 2 with flags 0 streams only the parameters undefined in lockedInput, taking
            // their values from initialGuess. These are the solver's free parameters, in the
            // shared order.
            DoubleEx[] streamed = this.StreamInput(2, 0, lockedInput, initialGuess);
            // Each parameter's probing step, used by the solver and by the error analysis, is 1e-5
            // of its starting value.
            double relativeStep = 1E-05;
            double[] pars = new double[streamed.Length];
            double[] steps = new double[streamed.Length];
            for (int index = 0; index < streamed.Length; ++index)
            {
                double value = streamed[index].Value;
                pars[index] = value;
                steps[index] = value * relativeStep;
            }
            // Must be set before any solve, because the solver callbacks read it.
            currentInput = lockedInput;
            // Starts with 50 iterations at half step scaling; once any stage finishes, later
            // stages use 10 iterations at full scaling.
            StdMath.MultiNewtonRaphsonSolver minimSolver = new StdMath.MultiNewtonRaphsonSolver(NumInitialIterations);
            minimSolver.StepScaler = 0.5;
            // The solve goes from coarse to fine: with over 1000 samples it runs on every 100th
            // point, with over 100 samples on every 10th, and it always ends on all points, each
            // stage starting from the previous result. Example: 5000 samples give stages of 50,
            // 500 and 5000 points. With 500 samples the first stage is skipped, and the 10th-point
            // stage still runs with the initial 50 iterations.
            if(timeData.Length > 1000)
            {
                SetPointSkip(100);
                pars = minimSolver.solve(minimFn, pars, steps);
                // The solver returns null when it fails, which ends the fit with an exception.
                if(pars == null)
                    throw new StdMath.CalculationFailedException("Could not find a fit");
                minimSolver.NumIterations = NumFinalIterations;
                minimSolver.StepScaler = 1.0;
            }
            if (timeData.Length > 100)
            {
                SetPointSkip(10);
                pars = minimSolver.solve(minimFn, pars, steps);
                if (pars == null)
                    throw new StdMath.CalculationFailedException("Could not find a fit");
                minimSolver.NumIterations = NumFinalIterations;
                minimSolver.StepScaler = 1.0;
            }
            SetPointSkip(1);
            pars = minimSolver.solve(minimFn, pars, steps);
            if (pars == null)
                throw new StdMath.CalculationFailedException("Could not find a fit");

            // Re-evaluates at the final parameters, so cachedDH belongs to them rather than to the
            // last point the solver probed.
            minimFn.evaluate(pars);

            DoubleEx[] parameters = new DoubleEx[pars.Length];
            for (int index = 0; index < parameters.Length; index++)
                parameters[index] = (DoubleEx)pars[index];
            // Where lockedInput is defined its value is used; otherwise the next fitted value is
            // taken. The result is a complete fitted parameter set.
            KineticsCalculator.BaseInputParameters fitted = FillInInput(KineticsCalculator.StreamBit.Reference, KineticsCalculator.StreamBit.Reference, KineticsCalculator.StreamSrc.Source, lockedInput, lockedInput, parameters, 0);
            KineticsCalculator.Result result = new KineticsCalculator.Result();
            result.canceled = false;
            result.input.guessParameters = guessInput;
            result.input.lockedParameters = lockedInput;
            result.nDataPoints = timeData.Length;
            result.output.dH = cachedDH;
            // dH joins the parameter vector for the error analysis. ErrFn reads it back from the
            // last slot instead of refitting it, so its uncertainty is estimated together with the
            // others.
            double[] allPars = Add(pars, cachedDH);
            double[] allSteps = Add(steps, cachedDH * relativeStep);
            StdMath.MinimumAnalyser minimumAnalyser = new StdMath.MinimumAnalyser(errFn, allSteps);
            StdMath.MinimumAnalyser.Analysis analysis = minimumAnalyser.AnalyseMinimum(allPars);
            result.NDF = analysis.NDF;
            result.output.sqErrSum = analysis.SquareErrSum;
            // The reduced squared error and the standard deviation are both taken per degree of
            // freedom reported by the analysis.
            result.output.reducedErrSq = analysis.SquareErrSum / analysis.NDF;
            result.output.stdDev = Math.Sqrt(analysis.SquareErrSum / analysis.NDF);
            result.output.k = fitted.k.Value;
            result.output.modelParameters = fitted;
            DoubleEx[] errors = new DoubleEx[allPars.Length];
            for (int index = 0; index < errors.Length; ++index)
                errors[index] = analysis.Errors[index];
            // Same layout with fetch Undefined: locked parameters get an undefined error, and free
            // ones take their errors in order. The extra last error belongs to dH and is not
            // consumed by the model parameters.
            KineticsCalculator.BaseInputParameters parameterErrors = FillInInput(KineticsCalculator.StreamBit.Reference, KineticsCalculator.StreamBit.Reference, KineticsCalculator.StreamSrc.Undefined, lockedInput, lockedInput, errors, 0);
            result.output.modelParameterErrors = parameterErrors;
            result.output.dHErr = errors[errors.Length - 1];
            result.output.kErr = parameterErrors.k;
            return result;
        }

        /// <summary>
        /// For a guess, every parameter returns its dictionary value. For the locked set, a
        /// parameter marked Vary becomes Undefined, which is what makes it free in Fit.
        /// </summary>
        private static DoubleEx GetParameter(KineticsParameterDictionary dic, string key, bool guess)
        {
            KineticsParameter kineticsParameter = dic[key];
            return !guess && kineticsParameter.Vary ? DoubleEx.Undefined : kineticsParameter.Value;
        }

        /// <summary>
        /// Fits run on the baseline-corrected signal.
        /// </summary>
        private static CalorimetricRawData GetSignalData(AmpouleAnalysisSignal signal)
        {
            return signal.GetBaselineCorrectedData(true, true);
        }

        /// <summary>
        /// Builds matching guess and locked inputs for the chosen model from the measurement's and
        /// the model's parameter dictionaries. k is undefined in both, so it is always fitted, and
        /// the volume, or A0 for Ng, comes from measurement.Amount in both. AC uses one term (A0,
        /// a/c, m) and ABC adds a second (B0, b/c, n). The autocatalytic model fixes the power at 1
        /// and leaves CInitial undefined, and Ng leaves AInitial undefined, so both of those are
        /// fitted as well.
        /// </summary>
        private KineticsCalculator.Result ParseInputAndFit(KineticsMeasurement measurement, KineticsModel model)
        {
            KineticsParameterDictionary measurementParameters = measurement.Parameters;
            KineticsParameterDictionary modelParameters = model.Parameters;
            KineticsCalculator.Result result;
            KineticsCalculator.BaseInputParameters guessInput;
            KineticsCalculator.BaseInputParameters lockedInput;
            switch (model.Type)
            {
                case KineticsModelType.AC:
                    KineticsCalculator.ReacTerm guessTerm = new KineticsCalculator.ReacTerm(KineticsCalculator.GetParameter(measurementParameters, "A0", true), KineticsCalculator.GetParameter(modelParameters, "a/c", true), KineticsCalculator.GetParameter(modelParameters, "m", true));
                    guessInput = new KineticsCalculator.SolutionInputParameters(DoubleEx.Undefined, measurement.Amount, new KineticsCalculator.ReacTerm[1]{ guessTerm });
                    KineticsCalculator.ReacTerm lockedTerm = new KineticsCalculator.ReacTerm(KineticsCalculator.GetParameter(measurementParameters, "A0", false), KineticsCalculator.GetParameter(modelParameters, "a/c", false), KineticsCalculator.GetParameter(modelParameters, "m", false));
                    lockedInput = new KineticsCalculator.SolutionInputParameters(DoubleEx.Undefined, measurement.Amount, new KineticsCalculator.ReacTerm[1]{ lockedTerm });
                    break;
                case KineticsModelType.ABC:
                    KineticsCalculator.ReacTerm guessTermA = new KineticsCalculator.ReacTerm(KineticsCalculator.GetParameter(measurementParameters, "A0", true), KineticsCalculator.GetParameter(modelParameters, "a/c", true), KineticsCalculator.GetParameter(modelParameters, "m", true));
                    KineticsCalculator.ReacTerm guessTermB = new KineticsCalculator.ReacTerm(KineticsCalculator.GetParameter(measurementParameters, "B0", true), KineticsCalculator.GetParameter(modelParameters, "b/c", true), KineticsCalculator.GetParameter(modelParameters, "n", true));
                    guessInput = new KineticsCalculator.SolutionInputParameters(DoubleEx.Undefined, measurement.Amount, new KineticsCalculator.ReacTerm[2]{ guessTermA, guessTermB });
                    KineticsCalculator.ReacTerm lockedTermA = new KineticsCalculator.ReacTerm(KineticsCalculator.GetParameter(measurementParameters, "A0", false), KineticsCalculator.GetParameter(modelParameters, "a/c", false), KineticsCalculator.GetParameter(modelParameters, "m", false));
                    KineticsCalculator.ReacTerm lockedTermB = new KineticsCalculator.ReacTerm(KineticsCalculator.GetParameter(measurementParameters, "B0", false), KineticsCalculator.GetParameter(modelParameters, "b/c", false), KineticsCalculator.GetParameter(modelParameters, "n", false));
                    lockedInput = new KineticsCalculator.SolutionInputParameters(DoubleEx.Undefined, measurement.Amount, new KineticsCalculator.ReacTerm[2]{ lockedTermA, lockedTermB });
                    break;
                case KineticsModelType.Autocatalytic:
                    KineticsCalculator.ReacTerm guessAutoTerm = new KineticsCalculator.ReacTerm(KineticsCalculator.GetParameter(measurementParameters, "A0", true), KineticsCalculator.GetParameter(modelParameters, "a/c", true), (DoubleEx)1.0);
                    guessInput = new KineticsCalculator.AutoCatalyticInput(DoubleEx.Undefined, measurement.Amount, guessAutoTerm, DoubleEx.Undefined);
                    KineticsCalculator.ReacTerm lockedAutoTerm = new KineticsCalculator.ReacTerm(KineticsCalculator.GetParameter(measurementParameters, "A0", false), KineticsCalculator.GetParameter(modelParameters, "a/c", false), (DoubleEx)1.0);
                    lockedInput = new KineticsCalculator.AutoCatalyticInput(DoubleEx.Undefined, measurement.Amount, lockedAutoTerm, DoubleEx.Undefined);
                    break;
                case KineticsModelType.Ng:
                    guessInput = new KineticsCalculator.NgInputParameters(DoubleEx.Undefined, measurement.Amount, DoubleEx.Undefined, KineticsCalculator.GetParameter(modelParameters, "n", true), KineticsCalculator.GetParameter(modelParameters, "m", true));
                    lockedInput = new KineticsCalculator.NgInputParameters(DoubleEx.Undefined, measurement.Amount, DoubleEx.Undefined, KineticsCalculator.GetParameter(modelParameters, "n", false), KineticsCalculator.GetParameter(modelParameters, "m", false));
                    break;
                default:
                    throw new ArgumentException("Unknown model");
            }
            result = this.Fit(guessInput, lockedInput, measurement.AmountUnit.Unit.GetSymbolString(false));
            return result;
        }

        /// <summary>
        /// Fits a measurement with a calculator that is not kept anywhere, so this path offers no
        /// way to abort.
        /// </summary>
        internal static KineticsCalculator.Result Fit(KineticsMeasurement measurement, KineticsModel model)
        {
            AmpouleAnalysisSignal signal = measurement.Signal;
            CalorimetricRawData signalData = KineticsCalculator.GetSignalData(signal);
            return new KineticsCalculator(signalData.YData, signalData.TimeData).ParseInputAndFit(measurement, model);
        }

        /// <summary>
        /// Tests the calculator against artificial data
        /// </summary>
        public static void Test()
        {
            // Generates 5000 synthetic samples one second apart from a two-term model with k =
            // 1/3600 and dH = 1. It then fits them with term A's initial concentration free,
            // starting from 0.9, and k taken from the heuristic guess.
            KineticsCalculator.ReacTerm termA = new KineticsCalculator.ReacTerm((DoubleEx)1.0, (DoubleEx)1.0, (DoubleEx)2.0);
            KineticsCalculator.ReacTerm termB = new KineticsCalculator.ReacTerm((DoubleEx)0.3, (DoubleEx)1.0, (DoubleEx)1.0);
            double dH = 1.0;
            double volume = 1.0;
            KineticsCalculator.SolutionInputParameters simulatedInput = new KineticsCalculator.SolutionInputParameters((DoubleEx)(1.0 / 3600.0), (DoubleEx)volume, new KineticsCalculator.ReacTerm[2] { termA, termB });
            // The default context has no step limit, so each sample is reached with a single
            // Runge–Kutta step from the previous one.
            KineticsCalculator.System sys = KineticsCalculator.CreateSystem(new KineticsCalculator.SimulationContext(), simulatedInput, new double[0], 0);
            ArrayDoubleVector times = new ArrayDoubleVector();
            ArrayDoubleVector powers = new ArrayDoubleVector();
            ArrayDoubleVector derivatives = new ArrayDoubleVector();
            double previousPower = 0.0;
            double timeStep = 1.0;
            for (int index = 0; index < 5000; ++index)
            {
                double time = index * timeStep;
                double power = sys.CalculatePower(time, dH);
                powers.Add(power);
                times.Add(time);
                if (index != 0)
                {
                    double derivative = (power - previousPower) / timeStep;
                    derivatives.Add(derivative);
                }
                previousPower = power;
            }
            KineticsCalculator kineticsCalculator = new KineticsCalculator(powers.ToArray(), times.ToArray());
            KineticsCalculator.ReacTerm lockedA = new KineticsCalculator.ReacTerm((DoubleEx)1.0, (DoubleEx)1.0, (DoubleEx)2.0);
            KineticsCalculator.ReacTerm lockedB = new KineticsCalculator.ReacTerm((DoubleEx)0.3, (DoubleEx)1.0, (DoubleEx)1.0);
            KineticsCalculator.ReacTerm guessA = new KineticsCalculator.ReacTerm(lockedA);
            KineticsCalculator.ReacTerm guessB = new KineticsCalculator.ReacTerm(lockedB);
            lockedA = new KineticsCalculator.ReacTerm(DoubleEx.Undefined, (DoubleEx)1.0, (DoubleEx)1.0);
            guessA = new KineticsCalculator.ReacTerm((DoubleEx)0.9, DoubleEx.Undefined, DoubleEx.Undefined);
            KineticsCalculator.SolutionInputParameters guessInput = new KineticsCalculator.SolutionInputParameters(DoubleEx.Undefined, (DoubleEx)volume, new KineticsCalculator.ReacTerm[2] { guessA, guessB });
            KineticsCalculator.SolutionInputParameters lockedInput = new KineticsCalculator.SolutionInputParameters(DoubleEx.Undefined, (DoubleEx)volume, new KineticsCalculator.ReacTerm[2] { lockedA, lockedB });
            kineticsCalculator.Fit(guessInput, lockedInput, "g");
            Console.WriteLine("Häpp");
        }


        /// <summary>
        /// Time and heat flow of one measured sample.
        /// </summary>
        private struct SamplePoint
        {
            public double time;
            public double heatflow;

            public SamplePoint(double time, double heatflow)
            {
                this.time = time;
                this.heatflow = heatflow;
            }
        }

        /// <summary>
        /// Class describing the result of a fit
        /// </summary>
        public class Result
        {
            public KineticsCalculator.CalculationInput input;
            public int nDataPoints;
            /// <summary>
            /// Degrees of freedom reported by the error analysis; reducedErrSq and stdDev divide by
            /// it.
            /// </summary>
            public int NDF;
            public bool canceled;
            public KineticsCalculator.CalculationOutput output;
        }

        /// <summary>
        /// Class representing a reacting term in an equation
        /// </summary>
        public class ReacTerm
        {
            /// <summary>
            /// An undefined value marks a parameter to be fitted; a defined one is used as given.
            /// </summary>
            private DoubleEx concInitial;
            private DoubleEx stoichiometry;
            private DoubleEx power;

            internal ReacTerm(DoubleEx concInitial, DoubleEx stoich, DoubleEx power)
            {
                this.concInitial = concInitial;
                stoichiometry = stoich;
                this.power = power;
            }

            /// <summary>
            /// Copy constructor; the three values are copied into the new term.
            /// </summary>
            internal ReacTerm(KineticsCalculator.ReacTerm src)
            {
                concInitial = src.concInitial;
                stoichiometry = src.stoichiometry;
                power = src.power;
            }

            public DoubleEx ConcInitial
            {
                get
                {
                    return concInitial;
                }
            }

            public DoubleEx Stoichiometry
            {
                get
                {
                    return stoichiometry;
                }
            }

            public DoubleEx Power
            {
                get
                {
                    return power;
                }
            }

            /// <summary>
            /// Each setter stores a plain double as a defined value.
            /// </summary>
            internal void SetConcInitial(double concInitial)
            {
                this.concInitial = (DoubleEx)concInitial;
            }

            internal void SetStoichiometry(double stoichiometry)
            {
                this.stoichiometry = (DoubleEx)stoichiometry;
            }

            internal void SetPower(double power)
            {
                this.power = (DoubleEx)power;
            }
        }

        /// <summary>
        /// Step-time limit shared by the systems of one stage. A context built without a step time
        /// reports no limit, and System then integrates each request in a single step.
        /// </summary>
        private class SimulationContext
        {
            private double maxStepTime;
            private bool hasMaxStepTime;

            internal SimulationContext(double maxStepTime)
            {
                this.maxStepTime = maxStepTime;
                hasMaxStepTime = true;
            }

            internal SimulationContext()
            {
            }

            internal double MaxStepTime
            {
                get
                {
                    // A stored value of zero or less, including the default, falls back to
                    // KINETIC_MAXSTEPTIME.
                    return maxStepTime <= 0.0 ? KineticsCalculator.KINETIC_MAXSTEPTIME : maxStepTime;
                }
                set
                {
                    maxStepTime = value;
                    hasMaxStepTime = true;
                }
            }

            internal bool HasMaxStepTime
            {
                get
                {
                    return hasMaxStepTime;
                }
            }
        }

        /// <summary>
        /// Integrates dx/dt = CalcDxDt(x) forward with classic fourth-order Runge–Kutta, starting
        /// from x = xInitial at t = 0. x and t carry over between calls, so each request integrates
        /// only from the previous time. The power at a time is dH·amountOverX·dx/dt.
        /// </summary>
        private abstract class System
        {
            private KineticsCalculator.SimulationContext context;
            private double k;
            private double xInitial;
            private double amountOverX;
            private double x;
            private double t;
            /// <summary>
            /// Single-entry cache of the last derivative and the t and x it was computed for.
            /// </summary>
            private bool hasCachedDxDt;
            private double tOfCachedDxDt;
            private double xOfCachedDxDt;
            private double cachedDxDt;

            internal System(KineticsCalculator.SimulationContext context, double k, double xInitial, double amountOverX)
            {
                this.context = context;
                this.k = k;
                this.xInitial = xInitial;
                this.amountOverX = amountOverX;
                x = xInitial;
                t = 0.0;
            }

            internal double MaxStepTime
            {
                get
                {
                    return context.MaxStepTime;
                }
            }

            internal double K
            {
                get
                {
                    return k;
                }
            }

            protected double XInitial
            {
                get
                {
                    return xInitial;
                }
            }

            internal abstract double CalcDxDt(double x);

            /// <summary>
            /// The cache is keyed by t and x.
            /// </summary>
            private double CalculateAndCacheDxDt(double x)
            {
                // The hit that matters is the first stage of the next Step, which asks for the
                // same t and x that CalcDxDtAtT has just evaluated.
                if (hasCachedDxDt && t == tOfCachedDxDt && x == xOfCachedDxDt)
                    return cachedDxDt;
                double dxDt = CalcDxDt(x);
                hasCachedDxDt = true;
                tOfCachedDxDt = t;
                xOfCachedDxDt = x;
                cachedDxDt = dxDt;
                return dxDt;
            }

            /// <summary>
            /// Classic RK4. The equation has no explicit time term, so each stage receives only x.
            /// </summary>
            private void Step(double dt)
            {
                double x1 = x;
                double dxDt1 = CalculateAndCacheDxDt(x1);
                double dxDt2 = CalculateAndCacheDxDt(x1 + dxDt1 * dt / 2.0);
                double dxDt3 = CalculateAndCacheDxDt(x1 + dxDt2 * dt / 2.0);
                double dxDt4 = CalculateAndCacheDxDt(x1 + dxDt3 * dt);
                double next = x1 + dt / 6.0 * (dxDt1 + 2.0 * dxDt2 + 2.0 * dxDt3 + dxDt4);
                x = next;
                t += dt;
            }

            /// <summary>
            /// Advances in steps of MaxStepTime while a full step still ends before toTime, then
            /// takes the remaining step and pins t to toTime to discard rounding drift. Example: t
            /// = 0, step 100 and toTime 250 give two steps to 200, then one of 50. Without a step
            /// limit the whole interval is one step, and a toTime equal to t gives a zero step that
            /// leaves x unchanged.
            /// </summary>
            private double CalcDxDtAtT(double toTime)
            {
                if (context.HasMaxStepTime)
                {
                    double maxStepTime = context.MaxStepTime;
                    while (t + maxStepTime < toTime)
                        Step(maxStepTime);
                }
                Step(toTime - t);
                t = toTime;
                double dxDt = CalculateAndCacheDxDt(x);
                return dxDt;
            }

            /// <summary>
            /// Heat flow at time, scaled by dH and by the system's amount factor.
            /// </summary>
            internal double CalculatePower(double time, double dH)
            {
                return dH * amountOverX * CalcDxDtAtT(time);
            }
        }

        /// <summary>
        /// Class representing the general input parameters to the kinetic equation
        /// </summary>
        public class BaseInputParameters
        {
            public KineticsCalculator.ModelType modelType;
            public DoubleEx k;

            public BaseInputParameters(KineticsCalculator.ModelType modelType, DoubleEx k)
            {
                this.modelType = modelType;
                this.k = k;
            }

            public BaseInputParameters(KineticsCalculator.BaseInputParameters input)
              : this(input.modelType, input.k)
            {
            }
        }

        /// <summary>
        /// Class representing the parameters to the kinetic equation for reacting species
        /// in solution
        /// </summary>
        public class SolutionInputParameters : KineticsCalculator.BaseInputParameters
        {
            public DoubleEx volume;
            public KineticsCalculator.ReacTerm[] terms;

            public SolutionInputParameters(DoubleEx k, DoubleEx volume, KineticsCalculator.ReacTerm[] terms)
              : base(KineticsCalculator.ModelType.MultiTerm, k)
            {
                this.volume = volume;
                this.terms = terms;
            }

            protected SolutionInputParameters(KineticsCalculator.ModelType modelType, DoubleEx k, DoubleEx volume, KineticsCalculator.ReacTerm[] terms)
              : base(modelType, k)
            {
                this.volume = volume;
                this.terms = terms;
            }

            /// <summary>
            /// Shares the terms array with input; Clone replaces it with copied terms when the two
            /// must not share.
            /// </summary>
            public SolutionInputParameters(KineticsCalculator.SolutionInputParameters input)
              : base(input)
            {
                volume = input.volume;
                terms = input.terms;
            }
        }

        /// <summary>
        /// Class representing the parameters to the kinetic equation for autocatalytic behavior
        /// </summary>
        public class AutoCatalyticInput : KineticsCalculator.SolutionInputParameters
        {
            public DoubleEx CInitial;

            /// <summary>
            /// Wraps the single term in a one-element array. CInitial is the starting value of x in
            /// AutoCatalyticSystem.
            /// </summary>
            public AutoCatalyticInput(DoubleEx k, DoubleEx volume, KineticsCalculator.ReacTerm term, DoubleEx CInitial)
              : base(KineticsCalculator.ModelType.AutoCatalytic, k, volume, new KineticsCalculator.ReacTerm[1] { term })
            {
                this.CInitial = CInitial;
            }

            public AutoCatalyticInput(KineticsCalculator.AutoCatalyticInput input)
              : base(input)
            {
                CInitial = input.CInitial;
            }
        }

        /// <summary>
        /// Class representing the parameters to the kinetic equation for solid-gas reactions
        /// </summary>
        public class NgInputParameters : KineticsCalculator.BaseInputParameters
        {
            /// <summary>
            /// A0 scales the power and normalises AInitial into the starting fraction in NgSystem.
            /// </summary>
            public DoubleEx A0;
            public DoubleEx AInitial;
            public DoubleEx n;
            public DoubleEx m;

            public NgInputParameters(DoubleEx k, DoubleEx A0, DoubleEx AInitial, DoubleEx n, DoubleEx m)
              : base(KineticsCalculator.ModelType.Ng, k)
            {
                this.A0 = A0;
                this.AInitial = AInitial;
                this.n = n;
                this.m = m;
            }

            public NgInputParameters(KineticsCalculator.NgInputParameters input)
              : base(input)
            {
                A0 = input.A0;
                AInitial = input.AInitial;
                n = input.n;
                m = input.m;
            }
        }

        /// <summary>
        /// x is the extent of reaction, starting at 0. Each term's concentration is c0 − s·x,
        /// clamped at zero, and the rate is k times the product of those concentrations raised to
        /// their powers. Example: c0 1, s 1 and p 2 at x = 0.25 give 0.75² = 0.5625, times k.
        /// </summary>
        private class MultiTermSystem : KineticsCalculator.System
        {
            private KineticsCalculator.ReacTerm[] terms;

            internal MultiTermSystem(KineticsCalculator.SimulationContext context, KineticsCalculator.ReacTerm[] terms, double k, double volume)
                : base(context, k, 0.0, volume)
            {
                this.terms = terms;
            }

            internal override double CalcDxDt(double x)
            {
                double rate = K;
                for (int index = 0; index < terms.Length; ++index)
                {
                    KineticsCalculator.ReacTerm reacTerm = terms[index];
                    double concentration = reacTerm.ConcInitial.Value - reacTerm.Stoichiometry.Value * x;
                    if (concentration < 0.0)
                        concentration = 0.0;
                    // A power of exactly 1 skips Math.Pow.
                    double factor = reacTerm.Power == (DoubleEx)1.0 ? concentration : Math.Pow(concentration, reacTerm.Power.Value);
                    rate *= factor;
                }
                return rate;
            }
        }

        /// <summary>
        /// x is the catalyst amount, starting at CInitial. The reactant concentration falls by s
        /// per unit of catalyst formed, c0 − s·(x − CInitial), clamped at zero, and the rate is
        /// k·x·concentration. Example: k 0.01, x = CInitial = 0.1 and c0 1 give 0.001.
        /// </summary>
        private class AutoCatalyticSystem : KineticsCalculator.System
        {
            private KineticsCalculator.ReacTerm term;

            internal AutoCatalyticSystem(KineticsCalculator.SimulationContext context, KineticsCalculator.ReacTerm term, double k, double cInitial, double volume)
                : base(context, k, cInitial, volume)
            {
                this.term = term;
            }

            internal override double CalcDxDt(double x)
            {
                double k = K;
                double catalystRate = k * x;
                double concentration = term.ConcInitial.Value - term.Stoichiometry.Value * (x - XInitial);
                if (concentration < 0.0)
                    concentration = 0.0;
                double rate = catalystRate * concentration;
                return rate;
            }
        }

        /// <summary>
        /// x is the converted fraction, starting at AInitial / A0, with rate k·x^n·(1−x)^m. A0
        /// converts the fractional rate into an amount rate for the power.
        /// </summary>
        private class NgSystem : KineticsCalculator.System
        {
            private double A0;
            private double aInitial;
            private double n;
            private double m;

            internal NgSystem(KineticsCalculator.SimulationContext context, double A0, double k, double aInitial, double n, double m)
                : base(context, k, aInitial / A0, A0)
            {
                this.A0 = A0;
                this.aInitial = aInitial;
                this.n = n;
                this.m = m;
            }

            internal override double CalcDxDt(double x)
            {
                double k = K;
                return k * Math.Pow(x, n) * Math.Pow(1.0 - x, m);
            }
        }

        /// <summary>
        /// Solver objective: residuals with dH fitted on every call, and 1e100 residuals for
        /// parameter sets that cannot be simulated.
        /// </summary>
        private class MinimFn : StdMath.MultiParameterFunction
        {
            private KineticsCalculator owner;

            internal MinimFn(KineticsCalculator owner)
            {
                this.owner = owner;
            }

            public StdMath.ErrorVector evaluate(double[] pars)
            {
                return new StdMath.ErrorVector(owner.CalcErr(owner.currentInput, pars, true, 1E+100));
            }
        }

        /// <summary>
        /// Error-analysis objective: dH is taken from the last parameter, and parameter sets that
        /// cannot be simulated give NaN residuals.
        /// </summary>
        private class ErrFn : StdMath.MultiParameterFunction
        {
            private double nan = Double.NaN;
            private KineticsCalculator owner;

            internal ErrFn(KineticsCalculator owner)
            {
                this.owner = owner;
            }

            public StdMath.ErrorVector evaluate(double[] pars)
            {
                return new StdMath.ErrorVector(owner.CalcErr(owner.currentInput, pars, false, nan));
            }
        }

        /// <summary>
        /// Keeps the calculator of the running fit in a field, so a separate Abort call can reach
        /// it.
        /// </summary>
        internal class UICalculator
        {
            private KineticsCalculator calculator;

            /// <summary>
            /// Fits, then reports dH and k every time and the other parameters only when they are
            /// marked Vary, each with its estimated error. Measurement-level values go to a
            /// separate dictionary. P0 is the fitted model's power at time 0.
            /// </summary>
            internal MeasurementFitData FitForUI(KineticsMeasurement measurement, KineticsModel model)
            {
                AmpouleAnalysisSignal signal = measurement.Signal;
                CalorimetricRawData signalData = KineticsCalculator.GetSignalData(signal);
                calculator = new KineticsCalculator(signalData.YData, signalData.TimeData);
                KineticsCalculator.Result result = calculator.ParseInputAndFit(measurement, model);
                if (result == null)
                    return null;
                OptimizedParameterDictionary modelResults = new OptimizedParameterDictionary();
                OptimizedParameterDictionary measurementResults = new OptimizedParameterDictionary();
                modelResults["dH"] = new UncertainValue((DoubleEx)result.output.dH, result.output.dHErr);
                modelResults["k"] = new UncertainValue((DoubleEx)result.output.k, result.output.kErr);
                switch (model.Type)
                {
                    // ABC shares the first-term code with AC and then goes on to term 1, while AC
                    // stops after term 0.
                    case KineticsModelType.ABC:
                    case KineticsModelType.AC:
                        KineticsCalculator.SolutionInputParameters solutionValues = (KineticsCalculator.SolutionInputParameters)result.output.modelParameters;
                        KineticsCalculator.SolutionInputParameters solutionErrors = (KineticsCalculator.SolutionInputParameters)result.output.modelParameterErrors;
                        if (measurement.Parameters["A0"].Vary)
                            measurementResults["A0"] = new UncertainValue(solutionValues.terms[0].ConcInitial, solutionErrors.terms[0].ConcInitial);
                        if (model.Parameters["a/c"].Vary)
                            modelResults["a/c"] = new UncertainValue(solutionValues.terms[0].Stoichiometry, solutionErrors.terms[0].Stoichiometry);
                        if (model.Parameters["m"].Vary)
                            modelResults["m"] = new UncertainValue(solutionValues.terms[0].Power, solutionErrors.terms[0].Power);
                        if (model.Type != KineticsModelType.ABC)
                            break;
                        if (measurement.Parameters["B0"].Vary)
                            measurementResults["B0"] = new UncertainValue(solutionValues.terms[1].ConcInitial, solutionErrors.terms[1].ConcInitial);
                        if (model.Parameters["b/c"].Vary)
                            modelResults["b/c"] = new UncertainValue(solutionValues.terms[1].Stoichiometry, solutionErrors.terms[1].Stoichiometry);
                        if (!model.Parameters["n"].Vary)
                            break;
                        modelResults["n"] = new UncertainValue(solutionValues.terms[1].Power, solutionErrors.terms[1].Power);
                        break;
                    case KineticsModelType.Autocatalytic:
                        KineticsCalculator.AutoCatalyticInput autoValues = (KineticsCalculator.AutoCatalyticInput)result.output.modelParameters;
                        KineticsCalculator.AutoCatalyticInput autoErrors = (KineticsCalculator.AutoCatalyticInput)result.output.modelParameterErrors;
                        if (measurement.Parameters["A0"].Vary)
                            measurementResults["A0"] = new UncertainValue(autoValues.terms[0].ConcInitial, autoErrors.terms[0].ConcInitial);
                        if (!model.Parameters["a/c"].Vary)
                            break;
                        modelResults["a/c"] = new UncertainValue(autoValues.terms[0].Stoichiometry, autoErrors.terms[0].Stoichiometry);
                        break;
                    case KineticsModelType.Ng:
                        KineticsCalculator.NgInputParameters ngValues = (KineticsCalculator.NgInputParameters)result.output.modelParameters;
                        KineticsCalculator.NgInputParameters ngErrors = (KineticsCalculator.NgInputParameters)result.output.modelParameterErrors;
                        if (model.Parameters["n"].Vary)
                            modelResults["n"] = new UncertainValue(ngValues.n, ngErrors.n);
                        if (!model.Parameters["m"].Vary)
                            break;
                        modelResults["m"] = new UncertainValue(ngValues.m, ngErrors.m);
                        break;
                }
                // One sample at time 0 with a step of 1, giving the initial power.
                IDoubleVector curve = KineticsCalculator.CalculateCurve(result, 0, 1, 1);
                measurementResults["P0"] = new UncertainValue((DoubleEx)curve[0]);
                return new MeasurementFitData(result, modelResults, measurementResults);
            }

            internal void Abort()
            {
                // Reads the field once, so the null check and the call use the same instance.
                KineticsCalculator kineticsCalculator = calculator;
                if (kineticsCalculator == null)
                    return;
                kineticsCalculator.Abort();
            }
        }

        public struct CalculationInput
        {
            public KineticsCalculator.BaseInputParameters lockedParameters;
            public KineticsCalculator.BaseInputParameters guessParameters;
        }

        /// <summary>
        /// k and dH are the fitted values. kErr, dHErr and modelParameterErrors hold error
        /// estimates, which are undefined for locked parameters.
        /// </summary>
        public struct CalculationOutput
        {
            public double k;
            public DoubleEx kErr;
            public double dH;
            public DoubleEx dHErr;
            public KineticsCalculator.BaseInputParameters modelParameters;
            public KineticsCalculator.BaseInputParameters modelParameterErrors;
            public double sqErrSum;
            public double reducedErrSq;
            public double stdDev;
        }

        private enum Direction
        {
            Left,
            Right
        }

        /// <summary>
        /// Specifies the model type
        /// </summary>
        public enum ModelType
        {
            MultiTerm,
            AutoCatalytic,
            Ng
        }

        /// <summary>
        /// The bit values match the literals 2 and 1 that StreamParameter uses for reference and
        /// source validity.
        /// </summary>
        private enum StreamBit
        {
            Reference = 2,
            Source = 1,
            None = 0
        }

        /// <summary>
        /// Where GetParameter takes a value once a rule matches. None has no case there, so a rule
        /// that uses it never decides.
        /// </summary>
        private enum StreamSrc
        {
            Reference,
            Source,
            Stream,
            Undefined,
            None
        }
    }
}
