/*
 * Collects titration results for one chemical model and presents them as a single linear equation
 * set. Each non-ignored injection of each added titration gives one equation: its coefficients are
 * that injection's equilibrium shift per reaction, and its right-hand side is the negated measured
 * injection heat. Each result added through addTitrationResult is wrapped in a
 * TitrationResultEvaluator that owns a TitrationCalculator, and the shared FullEquationSet reads
 * every evaluator through its owner. Update on the equation set must run before getEquation,
 * because it fills each evaluator's deltaShifts. Equations come out in the order the results were
 * added.
 */
using System.Collections;

using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;
using GaltaVan.Util.StdMath.Optimizer;
using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.Analysis.Ligand
{
	/// <summary>
	/// Defines an evaluator class for ligand titration analysis.
	/// It is based on the set of titration results, which each 
	/// has the property of exactly one ligand injection per row.
	/// </summary>
	public class BindingEvaluator
	{
        private ChemModel.Model model;

        /// <summary>
        /// Solver over the same model; here only its reaction count is used, as the width of every
        /// equation.
        /// </summary>
        private SteadyStateSolver steadyStateSolver;

        /// <summary>
        /// Reaction count, set once in the constructor; getEquation copies this many values into
        /// each row.
        /// </summary>
        private int nEquations = 0;

		/// <summary>
		/// Grows by one for each addTitrationResult call, and its order fixes the order of
		/// equations in FullEquationSet.
		/// </summary>
		private TitrationResultEvaluator[] resultsEvaluators = new TitrationResultEvaluator[0];

        public BindingEvaluator(ChemModel.Model model)
        {
            this.model = model;

            steadyStateSolver = new SteadyStateSolver(model);
            nEquations = steadyStateSolver.getNumReactions();

            fullEquationSet = new FullEquationSet(this);
        }

		private FullEquationSet fullEquationSet;

		/// <summary>
		/// Returns the same FullEquationSet instance on every call, so all callers share its cursor
		/// state.
		/// </summary>
		public LinearEquationSet getLinearEquationSet()
		{
			return fullEquationSet;
		}

        /// <summary>
        /// Adds an observation model to an existing chemical model.
        /// </summary>
        /// <param name="titrationResult">The titrationResult containing all the
        /// observations to analyse.</param>
        /// <param name="vesselModel">The observation model to use.</param>
        /// <param name="filterTimeConstant">The time constant for the a filter
        /// used to suppress fluctuations in the observed data.</param>
        /// <param name="initialVesselConcentrations">A dictionary containing the
        /// initial concentrations in the vessel.</param>
        /// <param name="initialSyringeConcentrations">A dictionary containing the
        /// initial concentration in the syringe.</param>
        public void addTitrationResult(TitrationResult   titrationResult,
                                       VesselModel       vesselModel,
                                       Parameter         filterTimeConstant,
                                       IDictionary       initialVesselConcentrations,
                                       IDictionary       initialSyringeConcentrations)
        {
            TitrationResultEvaluator trEvaluator = new TitrationResultEvaluator(this,
                titrationResult, vesselModel, filterTimeConstant, initialVesselConcentrations, initialSyringeConcentrations);

			// The array returned by ArrayUtilities.Add replaces the field, so the new evaluator
			// comes after those already added.
			resultsEvaluators = ArrayUtilities.Add( resultsEvaluators, trEvaluator );
        }

        public void addTitrationResult(TitrationResult titrationResult,
                                       VesselModel     vesselModel,
                                       IDictionary initialVesselConcentrations,
                                       IDictionary initialSyringeConcentrations)
        {
            // The null filter time constant is passed on unchanged to TitrationCalculator.
            addTitrationResult(titrationResult, vesselModel, null,
                initialVesselConcentrations, initialSyringeConcentrations);
        }

        /// <summary>
        /// The index follows the order of the addTitrationResult calls.
        /// </summary>
        internal TitrationResultEvaluator getTitrationEvaluator(int index)
        {
            return resultsEvaluators[index];
        }

        /// <summary>
        /// Pairs one titration result with its calculator and caches the per-injection equilibrium
        /// shifts that Update computes.
        /// </summary>
        internal class TitrationResultEvaluator
        {
            private BindingEvaluator owner;

            internal TitrationResult      titrationResult;
            internal TitrationCalculator  titrationCalculator;

            /// <summary>
            /// Counted once in the constructor from ignoreInjection, so later changes to that array
            /// do not change this count.
            /// </summary>
            internal int nNonIgnoredInjections = 0;
            /// <summary>
            /// Null until Update runs; row n holds the shift vector for injection n, ignored
            /// injections included.
            /// </summary>
            internal double[][] deltaShifts;

            internal TitrationResultEvaluator(BindingEvaluator        owner,
                                              TitrationResult         titrationResult,
                                              VesselModel             vesselModel,
                                              Parameter               filterTimeConstant,
                                              IDictionary             initialVesselConcentrations,
                                              IDictionary             initialSyringeConcentrations)
            {
                this.owner = owner;
                this.titrationResult = titrationResult;

                // Initialize the titration calculator
                titrationCalculator = new TitrationCalculator(titrationResult,
                                                              vesselModel,
                                                              filterTimeConstant,
                                                              initialVesselConcentrations, 
                                                              initialSyringeConcentrations,
                                                              owner.model);

                // How many non-ignored rows the result have?
                bool[] ignoredInjections = titrationResult.ignoreInjection;
                for (int n = 0; n < ignoredInjections.Length; n++)
                    if (!ignoredInjections[n])
                        nNonIgnoredInjections++;
            }

            internal int getNumEquations()
            {
                return nNonIgnoredInjections;
            }

            internal void Update()
            {
                // Replaces any earlier rows with freshly calculated ones.
                deltaShifts = titrationCalculator.calculateEquilibriumShift();
            }
        }

        /// <summary>
        /// Flattens the evaluators' non-ignored injections into one numbered sequence of equations
        /// and walks it with a cursor, so reading consecutive indexes does not rescan from the
        /// start.
        /// </summary>
        internal class FullEquationSet : LinearEquationSet
        {
            private BindingEvaluator owner;

            /// <summary>
            /// Together these three fields form the cursor: currentIndex is the last equation
            /// returned, found at injection indexCurrentInjection of titration
            /// indexCurrentTitration.
            /// </summary>
            private int       currentIndex;
            private int       indexCurrentTitration;
            private int       indexCurrentInjection;

            internal FullEquationSet(BindingEvaluator owner)
            {
                this.owner = owner;
            }


            #region LinearEquationSet Members

            /// <summary>
            /// Sums the non-ignored counts, so ignored injections never become equations.
            /// </summary>
            public int getNumEquations()
            {
                int nEquations = 0;

                for (int n = 0; n < owner.resultsEvaluators.Length; n++)
                    nEquations += owner.resultsEvaluators[n].getNumEquations();

                return nEquations;
            }

            public int getEquationWidth()
            {
                return owner.steadyStateSolver.getNumReactions();
            }

            /// <summary>
            /// -2 never equals index-1 for an index of zero or more, so the next getEquation
            /// restarts from the first titration and reads the fresh deltaShifts.
            /// </summary>
            public void Update()
            {
                for (int n = 0; n < owner.resultsEvaluators.Length; n++)
                    owner.resultsEvaluators[n].Update();

                currentIndex = -2;
            }

            public double getEquation(int index, double[] eval)
            {
                // Only a request for exactly the next index continues from the cursor; any other
                // index, including the same one again, rewinds to before the first injection of
                // the first titration.
                if (currentIndex != index-1)
                {
                    currentIndex = -1;
                    indexCurrentTitration = 0;
                    indexCurrentInjection = -1;
                }

                TitrationResultEvaluator trEvaluator = owner.resultsEvaluators[indexCurrentTitration];

                // Example: titration A has injections [kept, ignored, kept] and B has [kept].
                // Index 0 is A0. Index 1 skips A1 and lands on A2. Index 2 runs past A's three
                // rows into B0.
                while (currentIndex < index)
                {
                    indexCurrentInjection++;
                    // This is a while rather than an if, so titrations with no rows are skipped
                    // too; an index at or beyond getNumEquations runs past the end of
                    // resultsEvaluators.
                    while (indexCurrentInjection >= trEvaluator.deltaShifts.Length)
                    {
                        indexCurrentTitration++;
                        trEvaluator = owner.resultsEvaluators[indexCurrentTitration];
                        indexCurrentInjection = 0;
                    }
                    // An ignored injection moves the injection position forward but does not
                    // advance currentIndex.
                    if (trEvaluator.titrationResult.ignoreInjection[indexCurrentInjection])
                        continue;

                    currentIndex++;
                }

                double[] ds = trEvaluator.deltaShifts[indexCurrentInjection];

                // Only the first nEquations entries of eval are written, so eval must hold at
                // least the reaction count.
                for (int n = 0; n < owner.nEquations; n++)
                    eval[n] = ds[n];

                // The right-hand side is the measured heat of that injection, negated.
                return -trEvaluator.titrationResult.measuredInjectionHeat[indexCurrentInjection];
            }

            #endregion

        }
	}
}
