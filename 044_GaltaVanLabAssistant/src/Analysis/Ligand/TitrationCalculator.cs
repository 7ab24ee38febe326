/*
 * Computes, for each injection of a titration, per-reaction equilibrium shifts as filtered deltas.
 * Each call reads the initial vessel and syringe concentrations from parameters. When the vessel
 * model's modification counter has changed, the model is replayed to get each injection's volume
 * and its vessel and syringe mixing weights. A time constant and the injection durations give a
 * decay factor for each injection. calculateEquilibriumShift solves the starting vessel and
 * syringe equilibria, mixes them by each injection's weights, solves each mixture, scales the
 * shifts by vessel volume and smooths the change between injections with a first-order filter. All
 * buffers, the returned matrix included, are allocated once and reused.
 */
using System;
using GaltaVan.LabAssistant.Analysis.ChemModel;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Analysis.Ligand
{
    public class TitrationCalculator
    {
        private SteadyStateSolver steadyStateSolver;
        private int nSubstances;
        private int nReactions;
        private VesselModel vesselModel;
        private Parameter filterTimeConstant;
        private Titration titration;
        private Parameter[] initialVesselConcentrationParameters;
        private Parameter[] initialSyringeConcentrationParameters;
        private double[] initialVesselConcentrations;
        private double[] initialSyringeConcentrations;
        /// <summary>
        /// Last vessel model modification counter for which the weights were computed; it starts at
        /// 0.
        /// </summary>
        private int vesselModelModificationCookie;
        private double[] vesselVolumes;
        private double[] vesselConcentrationWeights;
        private double[] syringeConcentrationWeights;
        private double[] vesselTitrationVolumes;
        private double[] equilibriumVesselConcentrations;
        private double[] equilibriumSyringeConcentrations;
        /// <summary>
        /// Per-injection fraction of the previous filtered delta that carries into the next one;
        /// all zeros means no filtering.
        /// </summary>
        private double[] filterLinger;
        /// <summary>
        /// Result matrix with one row per injection, each holding nReactions filtered deltas; it is
        /// returned by reference and overwritten on every calculation.
        /// </summary>
        private double[][] titrationDeltaShifts;
        private double[] initialInjectionVesselConcentrations;
        private double[] equilibriumInjectionVesselConcentrations;
        /// <summary>
        /// Running state across the injections of one calculation, reset to zero at the start of
        /// each call.
        /// </summary>
        private double[] lastNormalizedFullShift;
        private double[] lastFilteredDeltaShifts;
        private double[] injectionShift;

        /// <summary>
        /// Shared by the constructors: stores the inputs and allocates buffers sized by the
        /// solver's substance and reaction counts and the titration's injection count at this
        /// moment.
        /// </summary>
        private void init(Titration titration, VesselModel vesselModel,Parameter filterTimeConstant, Parameter[] initialVesselConcentrationParameters, Parameter[] initialSyringeConcentrationParameters, SteadyStateSolver steadyStateSolver)
        {
            this.steadyStateSolver = steadyStateSolver;
            this.titration = titration;
            this.vesselModel = vesselModel;
            this.filterTimeConstant=filterTimeConstant;
            this.initialVesselConcentrationParameters = initialVesselConcentrationParameters;
            this.initialSyringeConcentrationParameters = initialSyringeConcentrationParameters;
            
            nSubstances = steadyStateSolver.getNumSubstances();
            nReactions = steadyStateSolver.getNumReactions();
            int nInjections = titration.NumInjections;
            
            initialVesselConcentrations = new double[nSubstances];
            initialSyringeConcentrations = new double[nSubstances];
            vesselVolumes = new double[nInjections];
            vesselConcentrationWeights = new double[nInjections];
            syringeConcentrationWeights = new double[nInjections];
            vesselTitrationVolumes = new double[nInjections];
            equilibriumVesselConcentrations = new double[nSubstances];
            equilibriumSyringeConcentrations = new double[nSubstances];
            filterLinger = new double[nInjections];
            titrationDeltaShifts = MatrixUtilities.createPrimitiveMatrix(nInjections, nReactions); 
            initialInjectionVesselConcentrations = new double[nSubstances];
            equilibriumInjectionVesselConcentrations = new double[nSubstances];
            
            lastNormalizedFullShift = new double[nReactions];
            lastFilteredDeltaShifts = new double[nReactions];
            injectionShift = new double[nReactions];
        }
        
        /// <summary>
        /// Constructor that uses parameter instances for the initial vessel and syringe concentrations.
        /// </summary>
        public TitrationCalculator(Titration titration, VesselModel vesselModel,Parameter filterTimeConstant, Parameter[] initialVesselConcentrationParameters, Parameter[] initialSyringeConcentrationParameters, SteadyStateSolver steadyStateSolver)
        {
           init(titration,vesselModel,filterTimeConstant,initialVesselConcentrationParameters,initialSyringeConcentrationParameters, steadyStateSolver);
        }

        /// <summary>
        /// Constructor that uses doubles for the initial vessel and syringe concentrations.
        /// </summary>
        public TitrationCalculator(Titration titration, VesselModel vesselModel, Parameter filterTimeConstant, double[] initialVesselConcentrations, double[] initialSyringeConcentrations, SteadyStateSolver steadyStateSolver) : this(titration, vesselModel, filterTimeConstant, createConstants(initialVesselConcentrations), createConstants(initialSyringeConcentrations), steadyStateSolver)
        {

        }

        /// <summary>
        /// Constructor that takes the initial concentrations as dicionaries instead of array parameters.
        /// </summary>
        public TitrationCalculator(Titration titration, VesselModel vesselModel,Parameter filterTimeConstant, System.Collections.IDictionary initialVesselConcentrations, System.Collections.IDictionary initialSyringeConcentrations, ChemModel.Model model)
        {
            SteadyStateSolver solver = new SteadyStateSolver(model);
            Parameter[] initialVesselConcentrationParameters = getConcentrationParameters(solver, initialVesselConcentrations);
            Parameter[] initialSyringeConcentrationParameters = getConcentrationParameters(solver, initialSyringeConcentrations);
            init(titration, vesselModel, filterTimeConstant, initialVesselConcentrationParameters, initialSyringeConcentrationParameters, solver);
        }

        /// <summary>
        /// Wraps each value in a NumericConstant in the same order, so index i must be the solver's
        /// substance i; updateInitialConcentrations needs at least as many entries as the solver
        /// has substances.
        /// </summary>
        private static Parameter[] createConstants(double[] array)
        {
            Parameter[] parameters = new Parameter[array.Length];
            for (int i = 0; i < array.Length; i++)
            {
                parameters[i] = new NumericConstant(array[i]);
            }
            return parameters;
        }

        /// <summary>
        /// Builds a solver-indexed parameter array from a map keyed by Substance. Keys the solver
        /// doesn't know (negative index) are ignored, a CDouble becomes a constant, a Parameter is
        /// used as is, and any other value, null included, becomes the constant 0. Every solver
        /// substance must appear, or ArgumentException is thrown.
        /// </summary>
        private static Parameter[] getConcentrationParameters(SteadyStateSolver solver, System.Collections.IDictionary concentrations)
        {
            int nSubstances = solver.getNumSubstances();
            Parameter[] initialConcentrationParameters = new Parameter[nSubstances];

            // The foreach casts each key to Substance, so a key of another type throws
            // InvalidCastException.
            foreach (Substance substance in concentrations.Keys)
            {
                int substanceI = solver.getIndexSubstance(substance);
                if (substanceI >= 0)
                {
                    object obj = concentrations[substance];
                    Parameter param = null;
                    if (obj is CDouble)
                        param = new NumericConstant(((CDouble)obj).doubleValue());
                    if (obj is Parameter)
                        param = (Parameter)obj;
                    if (param == null)
                        param = new NumericConstant(0);

                    initialConcentrationParameters[substanceI] = param;
                }
            }

            for (int i = 0; i < initialConcentrationParameters.Length; i++)
            {
                if (initialConcentrationParameters[i] == null)
                    throw new ArgumentException("Concentration was not given");
            }

            return initialConcentrationParameters;
        }
        
        /// <summary>
        /// Does nothing when the vessel model's counter equals the stored cookie. Otherwise it
        /// resets the model and replays every injection volume in order, so index i describes the
        /// vessel after injections 0..i. The syringe weight is the complement: a vessel weight of
        /// 0.9 gives 0.1.
        /// </summary>
        private void calculateWeights()
        {
            int modificationCounter = vesselModel.getModificationCounter();
            if (modificationCounter == vesselModelModificationCookie)
                return;
            vesselModelModificationCookie = modificationCounter;

            vesselModel.reset();
            int nInjections = titration.NumInjections;
            double[] volumes = titration.Volumes;
            for (int i = 0; i < nInjections; i++)
            {
                // Inject solvent
                vesselModel.inject(volumes[i]);
                vesselVolumes[i] = vesselModel.VesselVolume;

                double vesselWeight = vesselModel.VesselWeight;
                vesselConcentrationWeights[i] = vesselWeight;
                syringeConcentrationWeights[i] = 1 - vesselWeight;

                vesselTitrationVolumes[i] = vesselModel.VesselVolume;
            }
        }

        /// <summary>
        /// Starts at NegativeInfinity so that the first call with a finite time constant computes
        /// the factors.
        /// </summary>
        private double filterLingerTimeConstant = double.NegativeInfinity; // Invalidate

        /// <summary>
        /// Recomputes only when the time constant differs from the last one used. With tau 0 or no
        /// durations the factors are all zero, so each delta passes the filter unchanged. With a
        /// null time constant the current factors are kept.
        /// </summary>
        private void UpdateFilterLinger()
        {
            if (filterTimeConstant == null)
                return;

            double tau = filterTimeConstant.Value;
            if (filterLingerTimeConstant == tau)
                return;
            filterLingerTimeConstant = tau;

            if (tau == 0 || titration.Durations == null)
            {
                filterLinger = new double[titration.NumInjections];
                return;
            }

            int nInjections = titration.NumInjections;
            double[] durations = titration.Durations;
            for (int i = 0; i < nInjections; i++)
            {
                double duration = durations[i];
                // Example: duration 10 and tau 10 give exp(-1) ≈ 0.368, so 36.8% of the previous
                // filtered delta carries into this injection.
                double lingering = Math.Exp(-duration / tau);
                filterLinger[i] = lingering;                
            }
        }

        /// <summary>
        /// Reads each parameter's current value on every calculation, so parameter changes between
        /// calls take effect.
        /// </summary>
        private void updateInitialConcentrations()
        {
            for (int i = 0; i < nSubstances; i++)
            {
                initialVesselConcentrations[i] = initialVesselConcentrationParameters[i].Value;
                initialSyringeConcentrations[i] = initialSyringeConcentrationParameters[i].Value;
            }
        }

        /// <summary>
        /// The preparation steps must come first, because the loop reads the concentrations,
        /// weights, volumes and decay factors they fill. The returned matrix is the shared field,
        /// so a caller that keeps it will see it overwritten by the next call.
        /// </summary>
        internal double[][] calculateEquilibriumShift()
        {
            updateInitialConcentrations();
            calculateWeights();
            UpdateFilterLinger();
            steadyStateSolver.updateParameters();
            // Syringe and vessel contents are each brought to equilibrium on their own before
            // mixing, and no shifts are collected for these two solves.
            steadyStateSolver.solve(initialSyringeConcentrations, equilibriumSyringeConcentrations, null);
            steadyStateSolver.solve(initialVesselConcentrations, equilibriumVesselConcentrations, null);

            int i;
            // Resetting makes the first injection's delta equal to its whole shift and starts its
            // filter from zero.
            for (i = 0; i < nReactions; i++)
            {
                lastNormalizedFullShift[i] = lastFilteredDeltaShifts[i] = 0;
            }

            int nInjections = titration.NumInjections;
            for (int injectionI = 0; injectionI < nInjections; injectionI++)
            {
                double vesselWeight = vesselConcentrationWeights[injectionI];
                double syringeWeight = syringeConcentrationWeights[injectionI];
                for (i = 0; i < nSubstances; i++)
                {
                    // Each mixture is built from the two starting equilibria with the cumulative
                    // weights, not from the previous injection's result. For example, weights 0.9
                    // and 0.1 with concentrations 1.0 and 5.0 give 0.9 + 0.5 = 1.4.
                    initialInjectionVesselConcentrations[i]= vesselWeight * equilibriumVesselConcentrations[i] + syringeWeight * equilibriumSyringeConcentrations[i];
                }
                // The third argument receives the per-reaction shift of this mixture.
                steadyStateSolver.solve(initialInjectionVesselConcentrations, equilibriumInjectionVesselConcentrations, injectionShift);

                double[] deltaShifts = titrationDeltaShifts[injectionI];
                double vesselVolume = vesselVolumes[injectionI];

                for (i = 0; i < nReactions; i++)
                {
                    // Scaling by vessel volume turns the shift into an amount. For example, shift
                    // 0.002 at volume 1.5 gives 0.003, and if the previous injection gave 0.001,
                    // the delta is 0.002.
                    double normalizedShift = injectionShift[i] * vesselVolume;
                    double deltaShift = normalizedShift - lastNormalizedFullShift[i];
                    lastNormalizedFullShift[i] = normalizedShift;
                    // Integrate out the lingering
                    double filteredDeltaShift = lastFilteredDeltaShifts[i] * filterLinger[injectionI] + deltaShift * (1 - filterLinger[injectionI]);
                    // The filtered value blends the previous filtered delta and the new delta by
                    // the decay factor. With factor 0.368, previous 0.001 and delta 0.002, it
                    // gives 0.000368 + 0.001264 = 0.001632.
                    lastFilteredDeltaShifts[i] = filteredDeltaShift;

                    // Stored in this injection's row of the returned matrix.
                    deltaShifts[i] = filteredDeltaShift;
                }
            }

            return titrationDeltaShifts;
        }
    }
}
