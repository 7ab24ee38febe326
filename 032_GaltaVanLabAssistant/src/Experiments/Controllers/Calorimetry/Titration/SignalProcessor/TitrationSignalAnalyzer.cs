/*
 * Fits a linear differential heat-flow model to a stream of measured power samples, with an
 * optional heater input and a list of injection intervals. Callers first set the injections and
 * model flags, then feed samples through Input, optionally bracketing them with BeginSet/EndSet,
 * and read fitted values through GetParameterSet or GetModel. Each sample is divided by
 * HeatFlowTypicalScale and stored in measuredData. It is then used twice: first for a
 * pre-injection line fit and an integral that seed the per-injection power guesses, then as input
 * to a LinDiffDynamicsSolver whose state derivatives, error equation and plausibility test come
 * from the provider methods at the end of the class. Changing a model flag or an injection clears
 * isSolverInitialized. The next access then rebuilds the solver, hints it with the previous fit
 * and tries to take over the old solver's state.
 */
using System;
using System.Collections.Generic;

using GaltaVan.LabAssistant.Util;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Util.Dynamics;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Titration.SignalProcessor
{
    /// <summary>
    /// Mutable and stateful. Every public call works on the shared solver, the sample list and the
    /// grouping depth.
    /// </summary>
    public class TitrationSignalAnalyzer
    {
        /// <summary>
        /// When true, the reaction rate is a known parameter of +infinity and there is no Q_latent
        /// state. Injection power then feeds the emission stage directly through
        /// CalculateP_reaction.
        /// </summary>
        private readonly bool InstantaneousReactionAndMixing;

        /// <summary>
        /// The index order here defines the order of injectionTerms and hReactionPs after each
        /// rebuild. SpecifyInjection can leave skipped indices as null.
        /// </summary>
        private List<InjectionData> injections = new List<InjectionData>();

        /// <summary>
        /// Initial guesses in seconds. They are stored as their reciprocals (for example 1.0 / 10 =
        /// 0.1 per second) whenever the matching rate is fitted.
        /// </summary>
        internal const double GuessTauReaction = 10; // s;
        internal const double GuessTauEmission = 5; // s;
        internal const double GuessTauAmpoule = 100; // s;
        internal const double GuessTauHeater = 3; // s;

        /// <summary>
        /// Bounds that solver_ReasonProvider applies to the time constants implied by fitted rates.
        /// Any parameter vector outside them is rejected.
        /// </summary>
        private const double MaxTauReaction = 180; // s
        private const double MaxTauEmission = 20; // s
        private const double MaxTauAmpoule = 3000; // s
        private const double MinTauAmpoule = 50; // s

        // Asumed characteristic power scales (V): 
        private const double HeatFlowTypicalScale = 1.0E-6;



        /// <summary>
        /// Upper bound, in unscaled units, on the magnitude of the power guess in UpdateGuess. With
        /// the default of 1 and a scale of 1E-6, the bound on the scaled guess is 1E6.
        /// </summary>
        private double maxReactionPower = 1;
        /// <summary>
        /// Serves as the default parameter step, as the relative step for most rates and powers,
        /// and as the starting guess for each injection power.
        /// </summary>
        private const double RelativeStepReactionPower = 1E-06;
        private const double DefaultMaxReactionPower = 1;

        /// <summary>
        /// A Valid value fixes the reciprocal rate as a known parameter. A Valid value of exactly
        /// zero also removes the corresponding lag state: P_emit for emission, P_heaterEmit for the
        /// heater.
        /// </summary>
        private readonly DoubleEx KnownTauEmission;
        private readonly DoubleEx KnownTauAmpoule;
        private readonly DoubleEx KnownTauHeater;

        /// <summary>
        /// Changing any of these through its property clears isSolverInitialized, so the solver is
        /// rebuilt with the new structure on next use.
        /// </summary>
        private bool modelHeater;
        private bool modelOffIdeal;
        private bool modelHeatsink;
        private bool fitHeaterOffset;

        /// <summary>
        /// The FitBaselines setter does not clear isSolverInitialized. A new value only takes
        /// effect when some other change forces InitializeSolver.
        /// </summary>
        private bool fitBaselines;

        // Holders for all solver handles
        private HandleLinearTerm hP_measured;
        /// <summary>
        /// Null when the heater is not modelled. CalculateP_heaterEmission checks for this and then
        /// contributes zero.
        /// </summary>
        private HandleLinearTerm hP_heater;
        /// <summary>
        /// Carries each point's time minus the first sample's time, which the error equation
        /// multiplies by the baseline slope.
        /// </summary>
        private HandleLinearTerm hTime;

        /// <summary>
        /// Recreated on every rebuild. GetParameter reads a handle's value from a full parameter
        /// vector, so these handles are only valid for the current solver.
        /// </summary>
        private ParameterWrapper parameterWrapper;
        /// <summary>
        /// The "ooTau" parameters are rates, the reciprocals of time constants in seconds, as the
        /// 1.0 / Guess... constructions in InitializeSolver show.
        /// </summary>
        private HandleParameter hOoTauReaction, hOoTauEmission, hOoTauAmpoule, hOoTauHeater;
        private HandleParameter hOoTauAmpouleToEmitter;
        private HandleParameter hOoTauAmpouleToOffIdeal, hOoTauOffIdealToAmpoule;
        private HandleParameter hOoTauHeatsink;
        /// <summary>
        /// Weight of Q_heatsink in the error equation. It stays fixed at 0 unless the heatsink is
        /// modelled.
        /// </summary>
        private HandleParameter hBalance;
        /// <summary>
        /// Baseline offset at the first sample and baseline slope, both in scaled units.
        /// </summary>
        private HandleParameter hP_baseline_0, hdP_baseline_dt;
        private HandleParameter hHeaterOffset;
        /// <summary>
        /// One power parameter per injection, in scaled units, aligned with injectionTerms by
        /// index.
        /// </summary>
        private HandleParameter[] hReactionPs;


        /// <summary>
        /// State handles. Each is null when its stage is not modelled, and the derivative and error
        /// providers test for null before using it.
        /// </summary>
        private HandleLinearTerm Q_latent;

        private HandleLinearTerm P_emit;
        private HandleLinearTerm P_heaterEmit;
        private HandleLinearTerm P_offIdeal;
        private HandleLinearTerm Q_ampoule;
        private HandleLinearTerm Q_heatsink;



        /// <summary>
        /// Nesting depth of BeginSet/EndSet. While it is non-zero, Input only stores samples, and
        /// InitializeSolver reopens this many input sets on a fresh solver so later EndSet calls
        /// still match.
        /// </summary>
        private int groupingCount = 0;


        /// <summary>
        /// One solver input per injection. AddPointsToSolver sets it to 1 for steps that start
        /// inside the injection and to 0 otherwise.
        /// </summary>
        private HandleLinearTerm[] injectionTerms;

        private LinDiffDynamicsSolver solver;
        private bool isSolverInitialized = false;
        /// <summary>
        /// Number of samples already folded into lineFitter and guessIntegral.
        /// </summary>
        private int nGuessHandledPoints;
        /// <summary>
        /// Number of raw samples already fed to the solver. Synthetic intermediate points do not
        /// count.
        /// </summary>
        private int nAddedPoints;
        /// <summary>
        /// Running right-rectangle integral of the scaled measured signal over all samples.
        /// </summary>
        private double guessIntegral;
        /// <summary>
        /// Degree-1 fit of the measured signal against time since the first sample, using only
        /// samples before the first injection.
        /// </summary>
        private PolyFitter lineFitter = new PolyFitter(1);


        /// <summary>
        /// Only stores the configuration. The solver is built lazily on first use.
        /// </summary>
        public TitrationSignalAnalyzer(
            bool instantaneousReactionAndMixing,
            DoubleEx knownTauEmission, DoubleEx knownTauAmpoule, DoubleEx knownTauHeater)
        {
            this.InstantaneousReactionAndMixing = instantaneousReactionAndMixing;
            this.KnownTauEmission = knownTauEmission;
            this.KnownTauAmpoule = knownTauAmpoule;
            this.KnownTauHeater = knownTauHeater;
        }


        /// <summary>
        /// True only for a known emission time constant of exactly zero. InitializeSolver then
        /// skips the P_emit state and CalculateP_reactionEmission passes reaction power straight
        /// through.
        /// </summary>
        private bool IsEmissionInstantaneous
        {
            get
            {
                return KnownTauEmission.Valid
                    && KnownTauEmission.Value == 0;
            }
        }

        public bool FitBaselines
        {
            get { return fitBaselines; }
            set { fitBaselines = value; }
        }

        public bool ModelHeater
        {
            get { return modelHeater; }
            set
            {
                // Returning early on an unchanged value avoids an unnecessary rebuild.
                if (modelHeater == value)
                    return;

                modelHeater = value;
                isSolverInitialized = false;
            }
        }

        public bool ModelOffIdeal
        {
            get { return modelOffIdeal; }
            set
            {
                if (modelOffIdeal == value)
                    return;

                modelOffIdeal = value;
                isSolverInitialized = false;
            }
        }

        public bool ModelHeatsink
        {
            get { return modelHeatsink; }
            set
            {
                if (modelHeatsink == value)
                    return;

                modelHeatsink = value;
                isSolverInitialized = false;
            }
        }


        /// <summary>
        /// The heatsink needs more than one injection. With zero or one injection there is no
        /// Q_heatsink state and balance stays a known zero.
        /// </summary>
        private bool DoModelHeatsink
        {
            get
            {
                return modelHeatsink && (injections.Count > 1);
            }
        }

        public bool FitHeaterOffset
        {
            get { return fitHeaterOffset; }
            set
            {
                if (fitHeaterOffset == value)
                    return;

                fitHeaterOffset = value;
                isSolverInitialized = false;
            }
        }

        /// <summary>
        /// Read by UpdateGuess only, and not re-applied to guesses that already exist.
        /// </summary>
        public double MaxReactionPower
        {
            get { return maxReactionPower; }
            set { maxReactionPower = value; }
        }




        /// <summary>
        /// Returns null before any solver exists. Powers are converted back from scaled units by
        /// multiplying by HeatFlowTypicalScale, while rates are returned as they are. The off-ideal
        /// rates are null unless modelOffIdeal is set, and the heatsink rate is null unless its
        /// handle exists.
        /// </summary>
        private ParameterSet GetCurrentParameterSet()
        {
            if (solver == null)
                return null;
            double[] prms = solver.CurrentParameters;

            double P_baseline_0 = parameterWrapper.GetParameter(hP_baseline_0, prms) * TitrationSignalAnalyzer.HeatFlowTypicalScale;
            double dP_baseline_dt = parameterWrapper.GetParameter(hdP_baseline_dt, prms) * TitrationSignalAnalyzer.HeatFlowTypicalScale;
            // Same origin as the hTime input (time minus the first sample time), so P_baseline_0
            // is the baseline value at the first sample.
            double t0 = this.measuredData.Count > 0 ? measuredData[0].Time : 0;
            BaselineParameterSet baselineParameterSet = new BaselineParameterSet(t0, P_baseline_0, dP_baseline_dt);

            double ooTauReaction = parameterWrapper.GetParameter(hOoTauReaction, prms);
            double ooTauEmission = parameterWrapper.GetParameter(hOoTauEmission, prms);
            double ooTauAmpoule = parameterWrapper.GetParameter(hOoTauAmpoule, prms);

            double ooTauAmpouleToEmitter = parameterWrapper.GetParameter(hOoTauAmpouleToEmitter, prms);

            double? ooTauAmpouleToOffIdeal = null;
            double? ooTauOffIdealToAmpoule = null;

            if (modelOffIdeal)
            {
                ooTauAmpouleToOffIdeal = parameterWrapper.GetParameter(hOoTauAmpouleToOffIdeal, prms);
                ooTauOffIdealToAmpoule = parameterWrapper.GetParameter(hOoTauOffIdealToAmpoule, prms);
            }

            double ooTauHeater = parameterWrapper.GetParameter(hOoTauHeater, prms);

            double? ooTauHeatsink = null;
            if (hOoTauHeatsink != null)
                ooTauHeatsink = parameterWrapper.GetParameter(hOoTauHeatsink, prms);
            double balance = parameterWrapper.GetParameter(hBalance, prms);

            double heaterOffset = parameterWrapper.GetParameter(hHeaterOffset, prms) * TitrationSignalAnalyzer.HeatFlowTypicalScale;


            double[] reactionPowers = new double[hReactionPs.Length];
            for (int i = 0; i < reactionPowers.Length; i++)
            {
                reactionPowers[i] = parameterWrapper.GetParameter(hReactionPs[i], prms) * TitrationSignalAnalyzer.HeatFlowTypicalScale;
            }

            return new ParameterSet(
                baselineParameterSet,
                ooTauReaction, ooTauEmission, ooTauAmpoule,
                ooTauAmpouleToEmitter,
                ooTauAmpouleToOffIdeal, ooTauOffIdealToAmpoule,
                ooTauHeater, ooTauHeatsink, balance,
                heaterOffset,
                reactionPowers);
        }



        /// <summary>
        /// Rebuilds the solver if needed and feeds pending samples before reading the parameters.
        /// It does not call PerformIterations, so the values reflect whatever fitting has already
        /// happened.
        /// </summary>
        public ParameterSet GetParameterSet()
        {
            if (!isSolverInitialized)
                InitializeSolver();

            AddPoints();
            return GetCurrentParameterSet();
        }
        /// <summary>
        /// Same values as GetParameterSet, except the reaction powers are wrapped in a
        /// TitrationHeatflowSet.
        /// </summary>
        public TitrationModelParameterSet GetModel()
        {
            ParameterSet prms = this.GetParameterSet();

            double[] reactionPowers = new double[prms.InjectionCount];
            for (int i = 0; i < reactionPowers.Length; i++)
            {
                reactionPowers[i] = prms.GetReactionPower(i);
            }

            TitrationHeatflowSet heatflowSet = new TitrationHeatflowSet(reactionPowers);

            return new TitrationModelParameterSet(
                prms.Baseline,
                prms.OoTauReaction, prms.OoTauEmission, prms.OoTauAmpoule,
                prms.OoTauAmpouleToEmitter,
                prms.OoTauAmpouleToOffIdeal, prms.OoTauOffIdealToAmpoule,
                prms.OoTauHeater, prms.OoTauHeatsink, prms.Balance,
                prms.HeaterOffset,
                heatflowSet);
        }


        struct TimedData
        {
            public readonly double Time;
            public readonly double Measured;
            public readonly double Heater;

            internal TimedData(double time, double measured, double heater)
            {
                this.Time = time;
                this.Measured = measured;
                this.Heater = heater;
            }
        }

        List<TimedData> measuredData = new List<TimedData>();

        /// <summary>
        /// Starts from the solver's current guess vector and overwrites each value the set
        /// provides, converting powers back to scaled units. It must run after the new handles
        /// exist, because it writes through them.
        /// </summary>
        void HintParameterSet(ParameterSet parameterSet)
        {
            double[] v = solver.Guess;

            if (parameterSet.OoTauReaction.HasValue)
                v = parameterWrapper.SetParameter(hOoTauReaction, parameterSet.OoTauReaction.Value, v);
            if (parameterSet.OoTauEmission.HasValue)
                v = parameterWrapper.SetParameter(hOoTauEmission, parameterSet.OoTauEmission.Value, v);
            if (parameterSet.OoTauAmpoule.HasValue)
                v = parameterWrapper.SetParameter(hOoTauAmpoule, parameterSet.OoTauAmpoule.Value, v);
            if (parameterSet.OoTauHeater.HasValue)
                v = parameterWrapper.SetParameter(hOoTauHeater, parameterSet.OoTauHeater.Value, v);

            v = parameterWrapper.SetParameter(hOoTauAmpouleToEmitter, parameterSet.OoTauAmpouleToEmitter, v);
            if (parameterSet.OoTauAmpouleToOffIdeal.HasValue)
                v = parameterWrapper.SetParameter(hOoTauOffIdealToAmpoule, parameterSet.OoTauOffIdealToAmpoule.Value, v);
            if (parameterSet.OoTauOffIdealToAmpoule.HasValue)
                v = parameterWrapper.SetParameter(hOoTauAmpouleToOffIdeal, parameterSet.OoTauAmpouleToOffIdeal.Value, v);

            if (parameterSet.OoTauHeatsink.HasValue)
                v = parameterWrapper.SetParameter(hOoTauHeatsink, parameterSet.OoTauHeatsink.Value, v);
            v = parameterWrapper.SetParameter(hBalance, parameterSet.Balance, v);

            v = parameterWrapper.SetParameter(hP_baseline_0, parameterSet.Baseline.P0 / TitrationSignalAnalyzer.HeatFlowTypicalScale, v);
            v = parameterWrapper.SetParameter(hdP_baseline_dt, parameterSet.Baseline.DPDt / TitrationSignalAnalyzer.HeatFlowTypicalScale, v);

            v = parameterWrapper.SetParameter(hHeaterOffset, parameterSet.HeaterOffset / TitrationSignalAnalyzer.HeatFlowTypicalScale, v);

            // Injections beyond the old set's count reuse its last power. For example, with 2 old
            // powers and 4 injections, the source indices are 0, 1, 1, 1. An empty old set leaves
            // the power guesses untouched.
            if (parameterSet.InjectionCount > 0)
            {
                for (int i = 0; i < injections.Count; i++)
                {
                    int j = System.Math.Min(i, parameterSet.InjectionCount - 1);
                    v = parameterWrapper.SetParameter(hReactionPs[i], parameterSet.GetReactionPower(j) / TitrationSignalAnalyzer.HeatFlowTypicalScale, v);
                }
            }
            // Any exception from setting the hint is swallowed, leaving the solver on its own
            // guess. CurrentParameters is only overwritten before the solver has iterated.
            try
            {
                solver.Hint = v;
                if (!solver.HasIterated)
                    solver.CurrentParameters = v;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Prepares solver for analysis of the current data
        /// </summary>
        private void InitializeSolver()
        {
            // Captured before the solver is replaced, so the old fit can seed the new solver at
            // the end of this method.
            ParameterSet currentParameterSet = GetCurrentParameterSet();
            LinDiffDynamicsSolver oldSolver = solver;
            solver = new LinDiffDynamicsSolver();
            solver.RecordHistory = true;
            solver.Interval = System.Math.Sqrt(2);
            solver.InvestigateLinearityEmpirically = true;

            // The fitter is reset together with nGuessHandledPoints further down, so the guess is
            // rebuilt from every stored sample.
            lineFitter = new PolyFitter(1);

            parameterWrapper = new ParameterWrapper();
            parameterWrapper.DefaultStep = (DoubleEx)RelativeStepReactionPower;

            // Every input and parameter must be added before solver.Begin, which receives the
            // guess and step vectors built from them.
            hP_measured = solver.AddInput("P_measured");

            if (modelHeater)
                hP_heater = solver.AddInput("P_heater");
            else
                hP_heater = null;


            hTime = solver.AddInput("time");

            // One input per injection, named to match the P_injection_ parameters added below.
            injectionTerms = new HandleLinearTerm[injections.Count];
            for (int injI = 0; injI < injections.Count; injI++)
            {
                injectionTerms[injI] = solver.AddInput("P_injection_" + injI);
            }

            if (this.InstantaneousReactionAndMixing)
            {
                // An infinite rate means the reaction follows injection instantly. In that case
                // there is no Q_latent state.
                hOoTauReaction = parameterWrapper.AddKnownParameter("ooTauReaction", double.PositiveInfinity);
            }
            else
            {
                hOoTauReaction = parameterWrapper.AddUnknownParameter("ooTauReaction", 1.0 / GuessTauReaction);
            }

            if (KnownTauEmission.Valid)
            {
                // A known zero gives 1.0 / 0 = +infinity in double arithmetic.
                // IsEmissionInstantaneous then drops the P_emit state, so this rate is not used in
                // the derivatives.
                hOoTauEmission = parameterWrapper.AddKnownParameter("ooTauEmission", 1.0 / KnownTauEmission.Value);
            }
            else
            {
                hOoTauEmission = parameterWrapper.AddUnknownParameter("ooTauEmission", 1.0 / GuessTauEmission);
            }


            if (KnownTauAmpoule.Valid)
            {
                hOoTauAmpoule = parameterWrapper.AddKnownParameter("ooTauAmpoule", 1.0 / KnownTauAmpoule.Value);
            }
            else
            {
                hOoTauAmpoule = parameterWrapper.AddUnknownParameter("ooTauAmpoule", 1 / GuessTauAmpoule);
            }

            // Both coupling rates of the off-ideal stage are fitted only when it is modelled.
            // Otherwise their handles are null and GetCurrentParameterSet reports null for them.
            if (modelOffIdeal)
            {
                hOoTauAmpouleToOffIdeal = parameterWrapper.AddUnknownParameter("ooTauAmpouleToOffIdeal", 1.0 / 101);
                hOoTauOffIdealToAmpoule = parameterWrapper.AddUnknownParameter("ooTauOffIdealToAmpoule", 1.0 / 2);
            }
            else
            {
                hOoTauAmpouleToOffIdeal = null;
                hOoTauOffIdealToAmpoule = null;
            }

            // Known and fixed at 0, so the ampoule-to-emitter term in solver_dP_emitdtProvider
            // adds nothing with this guess.
            hOoTauAmpouleToEmitter = parameterWrapper.AddKnownParameter("ooTauAmpouleToEmitter", 0);


            if (KnownTauHeater.Valid || !modelHeater)
            {
                hOoTauHeater = parameterWrapper.AddKnownParameter("ooTauHeater", 1.0 / KnownTauHeater.Value);
            }
            else
            {
                hOoTauHeater = parameterWrapper.AddUnknownParameter("ooTauHeater", 1.0 / GuessTauHeater);
            }

            if (DoModelHeatsink)
            {
                // With the heatsink, its rate is fixed and only its weight in the error equation
                // is fitted. Without it, the weight is a known zero and Q_heatsink is null.
                hOoTauHeatsink = parameterWrapper.AddKnownParameter("ooTauHeatsink", 1.0 / 6000);
                hBalance = parameterWrapper.AddUnknownParameter("balance", 0.0);
            }
            else
            {
                hOoTauHeatsink = null;
                hBalance = parameterWrapper.AddKnownParameter("balance", 0.0);
            }

            if (fitHeaterOffset)
            {
                // Subtracted, in scaled units, from the heater contribution in
                // CalculateP_heaterEmission.
                hHeaterOffset = parameterWrapper.AddUnknownParameter("P_heater_offset", 0);
            }
            else
            {
                hHeaterOffset = parameterWrapper.AddKnownParameter("P_heater_offset", 0);
            }

            // Steps proportional to each guess (1E-6 of it). The coupling rate, whose guess is 0,
            // gets a small absolute step instead.
            parameterWrapper.SetStepRelativeGuess(hOoTauReaction, RelativeStepReactionPower);
            parameterWrapper.SetStepRelativeGuess(hOoTauEmission, RelativeStepReactionPower);
            parameterWrapper.SetStepRelativeGuess(hOoTauAmpoule, RelativeStepReactionPower);
            parameterWrapper.SetStep(hOoTauAmpouleToEmitter, 0.01 * RelativeStepReactionPower);
            parameterWrapper.SetStepRelativeGuess(hOoTauHeater, RelativeStepReactionPower);
            if (hOoTauHeatsink != null)
                parameterWrapper.SetStepRelativeGuess(hOoTauHeatsink, RelativeStepReactionPower);

            // When baselines are not fitted, both are known zeros, and the model signal is the
            // ampoule output alone.
            if (fitBaselines)
            {
                hP_baseline_0 = parameterWrapper.AddUnknownParameter("P_baseline_0", 0.0d);
                hdP_baseline_dt = parameterWrapper.AddUnknownParameter("dP_baseline_dt", 0.0d);
            }
            else
            {
                hP_baseline_0 = parameterWrapper.AddKnownParameter("P_baseline_0", 0.0d);
                hdP_baseline_dt = parameterWrapper.AddKnownParameter("dP_baseline_dt", 0.0d);
            }

            hReactionPs = new HandleParameter[injections.Count];
            for (int i = 0; i < injections.Count; i++)
            {
                // Placeholder guess of 1E-6 in scaled units. UpdateGuess replaces it once the line
                // fit and active injection time allow.
                hReactionPs[i] = parameterWrapper.AddUnknownParameter("P_injection_" + i, RelativeStepReactionPower);
                parameterWrapper.SetStepRelativeGuess(hReactionPs[i], RelativeStepReactionPower);
            }



            // Each state is registered with its derivative provider and starts at 0. The providers
            // later refer to these handles, so a stage that is not modelled must leave its handle
            // null.
            if (this.InstantaneousReactionAndMixing)
            {
                Q_latent = null;
            }
            else
            {
                Q_latent = solver.AddState(
                    "Q_latent",
                    solver_dQ_latentdtProvider, 0);
            }

            if (IsEmissionInstantaneous)
            {
                P_emit = null;
            }
            else
            {
                P_emit = solver.AddState(
                    "P_emit",
                    solver_dP_emitdtProvider, 0);
            }

            // The heater lag state exists only when the heater is modelled and its time constant
            // is not a known zero. Otherwise the raw heater input is used directly.
            if (modelHeater && !(KnownTauHeater.Valid && KnownTauHeater.Value == 0))
            {
                P_heaterEmit = solver.AddState(
                    "P_heaterEmit",
                    solver_dP_heaterEmitdtProvider, 0);
            }
            else
            {
                P_heaterEmit = null;
            }


            if (modelOffIdeal)
            {
                P_offIdeal = solver.AddState(
                    "P_offIdeal",
                    solver_dP_offIdealdtProvider, 0);
            }
            else
            {
                P_offIdeal = null;
            }

            // The ampoule state is always present. Its output ooTauAmpoule * Q_ampoule is the
            // model's main predicted signal.
            Q_ampoule = solver.AddState("Q_ampoule", solver_dQ_ampouledtProvider, 0);

            if (DoModelHeatsink)
            {
                Q_heatsink = solver.AddState("Q_heatsink", solver_dQ_heatsinkdtProvider, 0);
            }
            else
            {
                Q_heatsink = null;
            }


            double[] guess = parameterWrapper.GetGuessVector();
            double[] guessStep = parameterWrapper.GetStepVector();

            solver.Begin(guess, guessStep,
                solver_ErrProvider, solver_ReasonProvider);
            // Reopens the input sets that callers opened on the previous solver, so their EndSet
            // calls stay balanced.
            for (int i = 0; i < groupingCount; i++)
                solver.BeginInputSet();


            // The previous fit takes precedence over the fresh guesses just built.
            if (currentParameterSet != null)
                HintParameterSet(currentParameterSet);

            // All counters restart, so the stored samples are fed to the new guess and solver
            // again from the start.
            nGuessHandledPoints = 0;
            nAddedPoints = 0;
            guessIntegral = 0;
            isSolverInitialized = true;

            if (oldSolver != null)
            {
                // The guess is rebuilt from all samples first. If PilferState reports success,
                // every sample counts as already added, so AddPointsToSolver will not replay them.
                // Otherwise they are replayed from the first sample.
                if (measuredData.Count > 0)
                {
                    AddPointsForGuess();
                    bool pilferOk = solver.PilferState(oldSolver);
                    if (pilferOk)
                        nAddedPoints = measuredData.Count;
                }
            }
        }

        /// <summary>
        /// Bounds val to [min, max]. The min check runs first.
        /// </summary>
        static double Clamp(double val, double min, double max)
        {
            if (val < min) return min;
            if (val > max) return max;
            return val;
        }

        /// <summary>
        /// Sums, over all injections, the time each one overlaps the data, up to the last sample.
        /// An injection without a valid duration runs until the last sample. For example, with
        /// samples spanning 0 to 100 s, an injection at 40 s lasting 10 s adds 10, and an open
        /// injection at 90 s adds 10, giving 20. Starts before the first sample are not clipped,
        /// and injections starting at or after the last sample add nothing.
        /// </summary>
        double CalculateActiveInjectionTime()
        {
            double start = measuredData[0].Time;
            double end = measuredData[measuredData.Count-1].Time;
            double res = 0;
            for (int j = 0; j < injections.Count; j++)
            {
                InjectionData injData = injections[j];
                double injStart = injData.TimeStart;
                if (injStart >= end)
                    continue;
                if (injData.Duration.Valid)
                {
                    double injEnd = injStart + injData.Duration.Value;
                    res += System.Math.Min(injEnd, end) - injStart;
                }
                else
                {
                    res += end - injStart;
                }
            }
            return res;
        }

        /// <summary>
        /// Derives one shared power guess for all injections: net heat above the fitted baseline,
        /// plus an estimate of heat still held in the ampoule, divided by the active injection
        /// time.
        /// </summary>
        void UpdateGuess()
        {
            double[] baselines = lineFitter.Solve();
            // When the line fitter has no solution, the existing guesses are kept.
            if (baselines == null)
                return;

            double t1 = measuredData[0].Time;
            double t2 = measuredData[measuredData.Count - 1].Time;

            double baseT1 = baselines[0];
            double baseT2 = baselines[0] + baselines[1] * (t2 - t1);

            // Trapezoid area under the fitted baseline line over the whole data span.
            double area1 = (baseT1 + baseT2) * 0.5 * (t2 - t1);

            double a0 = guessIntegral - area1;

            double res = a0;

            // The guessed ampoule rate turned back into a time constant. A first-order store
            // emitting at rate 1/tau holds output times tau, which the next lines add as heat not
            // yet seen.
            double initialChangeTau = 1.0 / hOoTauAmpoule.Guess;

            if (initialChangeTau > 0)
            {
                double end = measuredData[measuredData.Count - 1].Measured - baseT2;
                double estChange = end * initialChangeTau;
                res += estChange;
            }

            double activeInjectionTime = CalculateActiveInjectionTime();

            // If no injection overlaps the data, there is nothing to spread the heat over, and
            // dividing would fail.
            if (activeInjectionTime == 0)
                return;
            // Example: guessIntegral 500 over 100 s with a flat baseline of 1 gives a0 = 400. A
            // last sample of 3 with tau 100 s adds (3 - 1) * 100 = 200. With 20 s of active
            // injection, the target is 600 / 20 = 30.
            double target = res / activeInjectionTime;

            double absTarg = System.Math.Abs(target);
            const double minAbsTarg = 1e-10;
            // The magnitude is kept between 1E-10 and maxReactionPower in scaled units, and the
            // next line restores the sign.
            absTarg = Clamp(absTarg, minAbsTarg, maxReactionPower / HeatFlowTypicalScale);

            target = target < 0 ? -absTarg : absTarg;


            for (int i = 0; i < injections.Count; i++)
            {
                parameterWrapper.SetGuess(hReactionPs[i], target);
                parameterWrapper.SetStepRelativeGuess(hReactionPs[i], RelativeStepReactionPower);  
            }
            if (fitBaselines)
            {
                // The fit was made on scaled samples against time since the first sample, which
                // matches the units and origin of the baseline parameters.
                parameterWrapper.SetGuess(hP_baseline_0, baselines[0]);
                parameterWrapper.SetGuess(hdP_baseline_dt, baselines[1]);
            }

            double[] guess = parameterWrapper.GetGuessVector();
            // Replaces the solver's guess vector with one containing the new powers and baselines.
            solver.Guess = guess;
        }




        /// <summary>
        /// Incremental: it only processes samples added since the last call, then recomputes the
        /// guess.
        /// </summary>
        private void AddPointsForGuess()
        {
            if (nGuessHandledPoints >= measuredData.Count)
                return;

            // With no injections, every sample counts as pre-injection baseline.
            double firstInection = injections.Count > 0 ? injections[0].TimeStart : double.PositiveInfinity;

            double t0Rel = measuredData[0].Time;

            for (int i = nGuessHandledPoints; i < measuredData.Count; i++)
            {
                TimedData mdata = measuredData[i];
                if (mdata.Time < firstInection)
                {
                    lineFitter.Add(mdata.Time - t0Rel, mdata.Measured);
                }

                if (i > 0)
                {
                    // Right-rectangle rule: each sample's value times the gap since the previous
                    // sample. The first sample adds nothing.
                    guessIntegral += mdata.Measured * (mdata.Time - measuredData[i-1].Time);
                }
            }
            nGuessHandledPoints = measuredData.Count;

            UpdateGuess();
        }

        /// <summary>
        /// Feeds new samples to the solver as one input set. It shortens steps so that no gap
        /// exceeds 2 s and so that points land exactly on injection start and end times,
        /// interpolating the values at the shortened times. The same raw sample is revisited until
        /// a step reaches its time.
        /// </summary>
        void AddPointsToSolver()
        {
            if (nAddedPoints >= measuredData.Count)
                return;


            bool[] injectionActive = new bool[injections.Count];
            solver.BeginInputSet();


            // The last sample already fed (or sample 0) provides the time the next step starts
            // from.
            int prev = System.Math.Max(nAddedPoints - 1, 0);
            // Assume correct summation for everything less than nAddedPoints.
            // Previous point is used to represent all previous points
            // They are not nice points, but at least previous data should be consistent and conform to model.
            
            
            double t0Abs = measuredData[0].Time;
            double tLast = measuredData[prev].Time;

            while (nAddedPoints < measuredData.Count)
            {
                TimedData mData = measuredData[nAddedPoints];
                double time = mData.Time;

                // Long gaps are filled with 1 s steps. With tLast = 10 and a sample at 15, points
                // go to 11, 12 and 13, and then to 15, because 15 - 13 is not more than 2.
                if (time - tLast > 2)
                {
                    time = tLast + 1;
                }
                // An injection that has not started by tLast caps the step at its start time and
                // is not active for this step. A started open-ended injection is active. A started
                // bounded injection is active until its end, and the step is capped there.
                for (int i = 0; i < injections.Count; i++)
                {
                    InjectionData inj = injections[i];
                    if (tLast < inj.TimeStart)
                    {
                        // Transition _very_ soon after injection.
                        // Limit step to gather a point at within a distance of injection time.
                        if (time > inj.TimeStart)
                            time = inj.TimeStart;
                    }
                    else if (!inj.Duration.Valid)
                    {
                        injectionActive[i] = true;
                    }
                    else
                    {

                        double injEnd = inj.TimeStart + inj.Duration.Value;
                        if (tLast < injEnd)
                        {
                            injectionActive[i] = true;
                            if (time > injEnd)
                                time = injEnd;
                        }
                    }
                }



                double measure, heater;
                bool dataAdvanced = false;
                // The first sample, or a step that reaches the raw sample time, uses the raw
                // values and consumes the sample.
                if (nAddedPoints == 0 || time == mData.Time)
                {
                    // Step works out exactly, use raw data:
                    measure = mData.Measured;
                    heater = mData.Heater;
                    dataAdvanced = true;
                }
                else
                {
                    // Partial step => Interpolate
                    TimedData prevData = measuredData[nAddedPoints - 1];
                    // A sample not later than its predecessor is used raw, which avoids dividing
                    // by a zero or negative interval.
                    if (mData.Time <= prevData.Time)
                    {
                        measure = mData.Measured;
                        heater = mData.Heater;
                    }
                    else
                    {
                        // The fraction of the raw interval that the shortened step covers,
                        // measured from prevData. For example, with prevData at 10 s, mData at 12 s,
                        // tLast at 10 s and time cut to 10.5 s, scale is 0.25, so the value is
                        // three quarters of the previous reading.
                        double scale = (time - prevData.Time) / (mData.Time - prevData.Time);
                        double oneMinusScale = 1 - scale;
                        measure = prevData.Measured * oneMinusScale + mData.Measured * scale;
                        heater = prevData.Heater * oneMinusScale + mData.Heater * scale;
                    }
                }

                // The input's time is the possibly shortened step time, not necessarily the
                // sample's own time.
                solver.BeginInput(AbsTime.FromDouble(time));
                solver.Input(hP_measured, measure);

                if (hP_heater != null)
                    solver.Input(hP_heater, heater);

                for (int i = 0; i < injectionActive.Length; i++)
                {
                    // Each flag is sent and then cleared, so it is recomputed on the next step.
                    double inj = injectionActive[i] ? 1 : 0;
                    injectionActive[i] = false;
                    solver.Input(injectionTerms[i], inj);
                }

                if (hTime != null)
                    solver.Input(hTime, time - t0Abs);
                solver.EndInput();

                // Only steps that reached a raw sample advance the counter. tLast moves forward on
                // every step.
                if (dataAdvanced)
                    nAddedPoints++;
                tLast = time;
            }
            solver.EndInputSet();
        }

        /// <summary>
        /// Ensures a solver exists, then updates the guess before feeding the solver, so the new
        /// samples are reflected in the guess first.
        /// </summary>
        private void AddPoints()
        {
            if (!isSolverInitialized)
                InitializeSolver();

            AddPointsForGuess();
            AddPointsToSolver();
        }


        /// <summary>
        /// Grows the list with nulls up to index, then creates or updates that entry. Any change
        /// forces a rebuild so the injection inputs and parameters match the list.
        /// </summary>
        public void SpecifyInjection(int index, AbsTime timeStart, DoubleEx duration)
        {
            while (index >= injections.Count)
            {
                injections.Add(null);
            }
            if (injections[index] == null)
            {
                injections[index] = new InjectionData(timeStart, duration);
            }
            injections[index].SetInterval(timeStart, duration);
            isSolverInitialized = false;
        }

        class InjectionData
        {
            private double timeStart;
            private DoubleEx duration;

            internal InjectionData(AbsTime _timeStart, DoubleEx _duration)
            {
                timeStart = _timeStart.ToDouble();
                this.duration = _duration;
            }
            internal double TimeStart
            {
                get
                {
                    // Relative to start of experiment
                    return timeStart;
                }
            }

            internal DoubleEx Duration
            {
                get
                {
                    return duration;
                }
            }

            internal void SetInterval(AbsTime _timeStart, DoubleEx _duration)
            {
                timeStart = _timeStart.ToDouble();
                this.duration = _duration;
            }

        }

        /// <summary>
        /// Sets injection i from interval i, then drops any injections past the new length, so the
        /// list matches the array exactly.
        /// </summary>
        public void SpecifyInjections(InjectionInterval[] injectionIntervals)
        {
            for (int i = 0; i < injectionIntervals.Length; i++)
            {
                InjectionInterval injInt = injectionIntervals[i];
                this.SpecifyInjection(
                    i,
                    AbsTime.FromDouble(injInt.TimeStart),
                    DoubleEx.FromNullable(injInt.Duration));
            }
            while (injections.Count > injectionIntervals.Length)
            {
                injections.RemoveAt(injections.Count - 1);
            }
            isSolverInitialized = false;
        }

        /// <summary>
        /// Scales the values into solver units; for example, 2.5E-6 becomes 2.5. The sample is
        /// processed immediately unless a BeginSet group is open.
        /// </summary>
        public void Input(AbsTime time, double pMeasured, double pHeater)
        {
            double measured = pMeasured / HeatFlowTypicalScale;
            double heater = pHeater / HeatFlowTypicalScale;

            measuredData.Add(new TimedData(time.ToDouble(), measured, heater));
            if (groupingCount == 0)
                AddPoints();
        }


        /// <summary>
        /// Builds the solver first so the input set is opened on the solver that will receive the
        /// samples.
        /// </summary>
        public void BeginSet()
        {
            if (!isSolverInitialized)
                InitializeSolver();
            groupingCount++;
            if (solver != null)
                solver.BeginInputSet();
        }

        /// <summary>
        /// When the outer group closes, the pending samples are fed in their own input set before
        /// the outer set on the solver is closed.
        /// </summary>
        public void EndSet()
        {
            groupingCount--;

            if (groupingCount == 0)
                AddPoints();

            if (solver != null)
                solver.EndInputSet();
        }

        private void ReportProgress(double progress, IProgressListener progressListener)
        {
            if (progressListener != null)
                progressListener.ReportProgress(progress);
        }

        /// <summary>
        /// Refuses to run while grouping. It feeds pending samples, then runs 3 rounds of 2 single
        /// iterations, calling UpdateLaplaceState between rounds but not after the last one.
        /// Progress goes to a sub-job covering the first half of the listener's range in ninths;
        /// for example, round 1, iteration 0 reports 3/9.
        /// </summary>
        public void PerformCarefulSolve(IProgressListener progressListener)
        {
            if (groupingCount != 0)
                throw new InvalidOperationException("Cannot solve while grouping data");

            AddPoints();

            const int outerLoops = 3;
            IProgressListener sasl = ProgressListener.CreateSubJob(progressListener, 0.0, 0.5);
            const int innerLoops = 2;
            for (int i = 0; i < outerLoops; i++)
            {
                for (int l = 0; l < innerLoops; l++)
                {
                    ReportProgress(((double)(i * (innerLoops + 1) + l)) / (outerLoops * (innerLoops + 1)), sasl);
                    solver.PerformIterations(1);
                }

                ReportProgress(
                    ((double)(i * (innerLoops + 1) + innerLoops)) / (outerLoops * (innerLoops + 1)), sasl);
                if (i + 1 < outerLoops)
                    solver.UpdateLaplaceState();
            }

            ReportProgress(1, sasl);

            bool allow = solver.AllowApproximation;
            try
            {
                solver.AllowApproximation = false;
            }
            finally
            {
                solver.AllowApproximation = allow;
            }
        }

        /// <summary>
        /// Refuses to run while grouping. It feeds pending samples, then trims dest so it is no
        /// longer than the number of stored samples.
        /// </summary>
        public bool SolveAndFilter(ArrayDoubleVector dest)
        {
            if (groupingCount != 0)
                throw new InvalidOperationException("Cannot solve while grouping data");

            AddPoints();

            if (dest.Count > measuredData.Count)
                dest.removeElements(measuredData.Count, dest.Count - measuredData.Count);

            return false;
        }

        /// <summary>
        /// Total injection power: each injection's power times its 0/1 activity input. For example,
        /// with powers 30 and 20 and only injection 1 active, the result is 20.
        /// </summary>
        private LinearSystem CalculateP_injection(double[] parameters)
        {
            LinearSystem output = solver.Zero;
            for (int i = 0; i < hReactionPs.Length; i++)
            {
                double reactionPowerModel = parameterWrapper.GetParameter(hReactionPs[i], parameters);
                output += reactionPowerModel * injectionTerms[i];
            }
            return output;
        }

        /// <summary>
        /// First-order latent store: injected power flows in, and ooTauReaction times Q_latent
        /// flows out as reaction power.
        /// </summary>
        LinearSystem solver_dQ_latentdtProvider(double[] parameters)
        {
            double ooTauReaction = parameterWrapper.GetParameter(hOoTauReaction, parameters);
            double ooTauEmission = parameterWrapper.GetParameter(hOoTauEmission, parameters);
            double ooTauAmpoule = parameterWrapper.GetParameter(hOoTauAmpoule, parameters);

            LinearSystem p1 = CalculateP_injection(parameters);
            LinearSystem res = p1 - ooTauReaction * Q_latent;
            return res;
        }


        /// <summary>
        /// The reaction power is the injection power itself when the reaction is instantaneous, and
        /// otherwise the outflow of the latent store.
        /// </summary>
        LinearSystem CalculateP_reaction(double[] parameters)
        {
            double ooTauReaction = parameterWrapper.GetParameter(hOoTauReaction, parameters);
            double ooTauEmission = parameterWrapper.GetParameter(hOoTauEmission, parameters);
            double ooTauAmpoule = parameterWrapper.GetParameter(hOoTauAmpoule, parameters);

            LinearSystem P_reaction;

            if (InstantaneousReactionAndMixing)
            {
                P_reaction = CalculateP_injection(parameters);
            }
            else
            {
                P_reaction = ooTauReaction * Q_latent;
            }
            return P_reaction;
        }
        /// <summary>
        /// P_emit relaxes toward the reaction power at the emission rate, and toward the ampoule
        /// output at the coupling rate.
        /// </summary>
        LinearSystem solver_dP_emitdtProvider(double[] parameters)
        {

            double ooTauReaction = parameterWrapper.GetParameter(hOoTauReaction, parameters);
            double ooTauEmission = parameterWrapper.GetParameter(hOoTauEmission, parameters);
            double ooTauAmpoule = parameterWrapper.GetParameter(hOoTauAmpoule, parameters);
            double ooTauAmpouleToEmitter = parameterWrapper.GetParameter(hOoTauAmpouleToEmitter, parameters);
            LinearSystem P1 = CalculateP_reaction(parameters);
            LinearSystem P2 = ooTauAmpoule * Q_ampoule;

            LinearSystem res =
                ooTauEmission * (P1 - P_emit) +
                ooTauAmpouleToEmitter * (P2 - P_emit);

            return res;
        }

        /// <summary>
        /// The emission stage's output, or the reaction power itself when emission is instantaneous
        /// and P_emit does not exist.
        /// </summary>
        LinearSystem CalculateP_reactionEmission(double[] parameters)
        {
            if (IsEmissionInstantaneous)
            {
                return CalculateP_reaction(parameters);
            }
            else {
                return P_emit;
            }
        }

        /// <summary>
        /// The heater lag: P_heaterEmit relaxes toward the raw heater input at the heater rate.
        /// </summary>
        LinearSystem solver_dP_heaterEmitdtProvider(double[] parameters)
        {
            double ooTauHeater = parameterWrapper.GetParameter(hOoTauHeater, parameters);
            LinearSystem res =
                ooTauHeater * (hP_heater - P_heaterEmit);
            return res;
        }

        /// <summary>
        /// Heater power reaching the ampoule: zero without a heater, otherwise the lagged heater
        /// power (or the raw input when there is no lag state) minus the fitted offset.
        /// </summary>
        LinearSystem CalculateP_heaterEmission(double[] parameters)
        {
            if (hP_heater == null)
                return this.solver.Zero;
            else
            {
                double heaterParam = parameterWrapper.GetParameter(hHeaterOffset, parameters);

                LinearSystem heaterSys;
                if (P_heaterEmit == null)
                    heaterSys = hP_heater;
                else
                    heaterSys = P_heaterEmit;

                return heaterSys - heaterParam;
            }
        }

        /// <summary>
        /// The off-ideal stage relaxes toward the ampoule output at its own rate.
        /// </summary>
        LinearSystem solver_dP_offIdealdtProvider(double[] parameters)
        {
            double ooTauAmpoule = parameterWrapper.GetParameter(hOoTauAmpoule, parameters);
            double ooTauAmpouleToOffIdeal = parameterWrapper.GetParameter(hOoTauAmpouleToOffIdeal, parameters);
            LinearSystem P1 = ooTauAmpoule * Q_ampoule;
            LinearSystem res =
                ooTauAmpouleToOffIdeal * (P1 - P_offIdeal);
            return res;
        }

        /// <summary>
        /// Power entering the ampoule: reaction emission plus heater emission, plus, when the
        /// off-ideal stage exists, a term pulling toward it by ooTauOffIdealToAmpoule times
        /// (P_offIdeal minus ampoule output).
        /// </summary>
        LinearSystem CalculateP_ampoule(double[] parameters)
        {
            double ooTauAmpoule = parameterWrapper.GetParameter(hOoTauAmpoule, parameters);

            LinearSystem outP = ooTauAmpoule * Q_ampoule;

            LinearSystem P5 = CalculateP_reactionEmission(parameters);
            LinearSystem P6 = CalculateP_heaterEmission(parameters);

            LinearSystem P7 = P5 + P6;
            if (P_offIdeal != null)
            {
                double ooTauOffIdealToAmpoule = parameterWrapper.GetParameter(hOoTauOffIdealToAmpoule, parameters);
                LinearSystem offIdelCorr = ooTauOffIdealToAmpoule * (P_offIdeal - outP);
                P7 += offIdelCorr;
            }
            return P7;
        }
        /// <summary>
        /// The ampoule as a first-order store: incoming power minus its own output, ooTauAmpoule *
        /// Q_ampoule.
        /// </summary>
        LinearSystem solver_dQ_ampouledtProvider(double[] parameters)
        {
            double ooTauAmpoule = parameterWrapper.GetParameter(hOoTauAmpoule, parameters);

            LinearSystem P = CalculateP_ampoule(parameters);

            LinearSystem res = P -
                ooTauAmpoule * Q_ampoule;
            return res;
        }



        /// <summary>
        /// The heatsink takes the same incoming power as the ampoule and loses it at its fixed
        /// rate.
        /// </summary>
        LinearSystem solver_dQ_heatsinkdtProvider(double[] parameters)
        {
            double ooTauHeatsink = parameterWrapper.GetParameter(hOoTauHeatsink, parameters);

            LinearSystem P = CalculateP_ampoule(parameters);
            LinearSystem res = P - ooTauHeatsink * Q_heatsink;

            return res;
        }


        /// <summary>
        /// Residual of the model for each point: the ampoule output plus the baseline offset, the
        /// weighted heatsink store and the slope times time, minus the measured value, plus the
        /// solver's noise term weighted by K.
        /// </summary>
        LinearEquation[] solver_ErrProvider(double[] parameters)
        {
            double ooTauReaction = parameterWrapper.GetParameter(hOoTauReaction, parameters);
            double ooTauEmission = parameterWrapper.GetParameter(hOoTauEmission, parameters);
            double ooTauAmpoule = parameterWrapper.GetParameter(hOoTauAmpoule, parameters);

            double P_baseline_0 = parameterWrapper.GetParameter(hP_baseline_0, parameters);
            double dP_baseline_dt = parameterWrapper.GetParameter(hdP_baseline_dt, parameters);

            double balance = parameterWrapper.GetParameter(hBalance, parameters);

            LinearSystem Pb = ooTauAmpoule * Q_ampoule + P_baseline_0;
            if (Q_heatsink != null)
                Pb += balance * Q_heatsink;
            if (hTime != null)
                Pb += dP_baseline_dt * hTime;


            double K = 1.0;
            LinearSystem err =
                Pb - hP_measured + K * solver.Noise;

            return LinearEquation.WrapSet(err);
        }
        /// <summary>
        /// Rejects parameter vectors with implausible time constants. Only rates that are being
        /// fitted are checked.
        /// </summary>
        bool solver_ReasonProvider(double[] parameters)
        {
            double ooTauReaction = parameterWrapper.GetParameter(hOoTauReaction, parameters);
            double ooTauEmission = parameterWrapper.GetParameter(hOoTauEmission, parameters);
            double ooTauAmpoule = parameterWrapper.GetParameter(hOoTauAmpoule, parameters);




            // The reaction time constant must be finite and between 1 and 180 s, and shorter than
            // the ampoule's. For example, a rate of 0.004 gives 250 s and is rejected.
            if (hOoTauReaction.Vary)
            {
                // Check to see if tau-values are nice (ordered by size)
                if (ooTauReaction <= 0 || double.IsPositiveInfinity(ooTauReaction))
                {
                    return false;
                }
                double tauReaction = 1.0 / ooTauReaction;
                if (tauReaction > MaxTauReaction)
                    return false;
                double tauAmpoule = 1.0 / ooTauAmpoule;
                if (tauReaction >= tauAmpoule)
                    return false;
                if (tauReaction < 1)
                    return false;
            }


            // The emission time constant must be finite and between 1 and 20 s.
            if (hOoTauEmission.Vary)
            {
                if (ooTauEmission <= 0 || double.IsPositiveInfinity(ooTauEmission))
                {
                    return false;
                }
                double tauEmission = 1.0 / ooTauEmission;
                if (tauEmission > MaxTauEmission)
                    return false;
                if (tauEmission < 1)
                    return false;
            }
            // The ampoule time constant must lie between 50 and 3000 s and exceed the reaction
            // time constant. With an instantaneous reaction, the reaction rate is +infinity, so
            // the reaction time constant is 0 and that check passes.
            if (hOoTauAmpoule.Vary)
            {
                if (ooTauAmpoule <= 0 || double.IsPositiveInfinity(ooTauAmpoule))
                {
                    return false;
                }
                double tauAmpoule = 1.0 / ooTauAmpoule;
                if (tauAmpoule < MinTauAmpoule || tauAmpoule > MaxTauAmpoule)
                    return false;
                double tauReaction = 1.0 / ooTauReaction;
                if (tauAmpoule <= tauReaction)
                    return false;
            }


            return true;
        }
        /// <summary>
        /// A snapshot of fitted values, with powers and heater offset in unscaled units. The
        /// reaction powers are copied with Clone, so later changes to the caller's array do not
        /// affect it.
        /// </summary>
        public class ParameterSet
        {
            public BaselineParameterSet Baseline;

            public readonly double? OoTauReaction;
            public readonly double? OoTauEmission;
            public readonly double? OoTauAmpoule;

            public readonly double OoTauAmpouleToEmitter;
            public readonly double? OoTauAmpouleToOffIdeal;
            public readonly double? OoTauOffIdealToAmpoule;

            public readonly double? OoTauHeater;

            public readonly double? OoTauHeatsink;
            public readonly double Balance;

            public readonly double HeaterOffset;

            private readonly double[] m_reactionPowers;

            internal ParameterSet(
                BaselineParameterSet baseline,
                double? ooTauReaction, double? ooTauEmission, double? ooTauAmpoule,
                double ooTauAmouleToEmitter,
                double? ooTauAmpuoleToOffIdeal, double? ooTauOffIdealToAmpoule,
                double? ooTauHeater, double? ooTauHeatsink, double balance,
                double heaterOffset,
                double[] reactionPowers)
            {

                Baseline = baseline;
                OoTauReaction = ooTauReaction;
                OoTauEmission = ooTauEmission;
                OoTauAmpoule = ooTauAmpoule;
                OoTauAmpouleToEmitter = ooTauAmouleToEmitter;
                OoTauAmpouleToOffIdeal = ooTauAmpuoleToOffIdeal;
                OoTauOffIdealToAmpoule = ooTauOffIdealToAmpoule;
                OoTauHeater = ooTauHeater;
                OoTauHeatsink = ooTauHeatsink;
                Balance = balance;

                HeaterOffset = heaterOffset;

                m_reactionPowers = (double[])reactionPowers.Clone();
            }

            /// <summary>
            /// Number of reaction powers captured, which equals the injection count of the solver
            /// that produced the set.
            /// </summary>
            public int InjectionCount
            {
                get { return m_reactionPowers.Length; }
            }

            public double GetReactionPower(int index)
            {
                return m_reactionPowers[index];
            }
        }
    }

}
