/*
 * Fabricates a titration calorimeter signal by feeding latent (reaction) power and heater power
 * into a linear dynamics simulator. The latent power can optionally be smeared through two
 * cascaded first-order lags. InitSimulator rebuilds the simulator, the convolutor and the solved
 * output from a parameter set. It runs on SpecifyReactionHeatflows and again whenever ReSmearWidth
 * changes after that. Injection intervals are kept in a manager, so they survive rebuilds, and are
 * also forwarded to an existing convolutor. SpecifyHeaterHistory and EvaluateP use the convolutor
 * directly, so SpecifyReactionHeatflows must be called before either of them.
 */
using GaltaVan.LabAssistant.Util.Dynamics;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Titration.SignalProcessor {
    /// <summary>
    /// Implements a fabricator of a "normal" signal in a calorimetric titration experiment.
    /// The fabricator simulates a two-stage RC filter.
    /// </summary>
    public class TitrationSignalTwinRCFabricator {
        #region Fields

        const double DefaultReSmearWidth = 5;
        TitrationModelParameterSet m_parSet;
        LinDiffDynamicsSimulator simulator;
        TitrationReactionConvolutor reactionConvolutor;
        HandleLinearTerm hP_latent;
        HandleLinearTerm hP_heater;
        HandleLinearTerm P_filt1, P_filt2;
        double reSmearWidth = DefaultReSmearWidth;
        LinDiffDynamicsSimulator.SimulatedFunction fnP_fabricated;

        InjectionIntervalManager injectionIntervalManager = new InjectionIntervalManager();

        #endregion

        #region Constructors

        public TitrationSignalTwinRCFabricator() {
        }

        #endregion

        #region Fabrication functions

        void InitSimulator(TitrationModelParameterSet parSet) {
            this.m_parSet = parSet;

            //Create the simulator linear system provider
            simulator = new LinDiffDynamicsSimulator();

            hP_latent = simulator.AddInput("P_latent");
            hP_heater = simulator.AddInput("P_heater");

            //Create the intermediate filter states
            if (reSmearWidth > 0) {
                P_filt1 = simulator.AddState("P_filt1", simulator_dP_filt1dtProvider, 0.0);
                P_filt2 = simulator.AddState("P_filt2", simulator_dP_filt2dtProvider, 0.0);
            } else {
                P_filt1 = P_filt2 = null;
            }

            //Create the fabricated signal signal
            var eqnP_fabricated = this.CalculateP_fabricated(LinDiffDynamicsSimulator.EmptyParameterSet);
            fnP_fabricated = simulator.Solve(eqnP_fabricated);

            //Create the input streamer
            reactionConvolutor = new TitrationReactionConvolutor(simulator.Identity, null, hP_latent, hP_heater);
            reactionConvolutor.TimeOrigin = this.m_parSet.Baseline.TimeOrigin;
            reactionConvolutor.SpecifyStreamInstruction(fnP_fabricated.StreamedRequiredInput);

            //Use the injection times present in the experiment (if any).
            reactionConvolutor.SpecifyInjections(injectionIntervalManager.InjectionIntervals);

            //Set the reaction power history
            reactionConvolutor.SpecifyReactionHeatFlows(parSet);
        }

        public void SpecifyReactionHeatflows(TitrationModelParameterSet parameterSet) {
            this.InitSimulator(parameterSet);
        }

        public double ReSmearWidth {
            get { return reSmearWidth; }
            set {
                reSmearWidth = value;

                //Reinitialize simulator if it has been initialized already.
                if (m_parSet != null)
                    InitSimulator(m_parSet);
            }
        }

        public void SpecifyInjection(int index, AbsTime timeStart, DoubleEx duration) {
            injectionIntervalManager.SpecifyInjection(index, timeStart.ToDouble(), duration.ToNullable());

            if (reactionConvolutor != null)
                reactionConvolutor.SpecifyInjection(index, timeStart, duration);
        }

        public void SpecifyInjections(InjectionInterval[] injectionIntervals) {
            injectionIntervalManager.SpecifyInjections(injectionIntervals);

            if (reactionConvolutor != null)
                reactionConvolutor.SpecifyInjections(injectionIntervals);
        }

        public void SpecifyHeaterHistory(DoubleArrayHistory heaterHistory) {
            this.reactionConvolutor.SpecifyHeaterHistory(heaterHistory);
        }

        /// <summary>
        /// First lag: dP_filt1/dt = (1.001/w)(P_latent − P_filt1), where w is reSmearWidth. Its
        /// rate of 1.001/w is marginally faster than the second stage's 1/w.
        /// </summary>
        LinearSystem simulator_dP_filt1dtProvider(double[] parameters) {
            LinearSystem dP_filt1dt = (1.001 / reSmearWidth) *
        (hP_latent - P_filt1);

            return dP_filt1dt;
        }

        /// <summary>
        /// The second lag follows the first: dP_filt2/dt = (P_filt1 − P_filt2)/w. Both states start
        /// at 0.
        /// </summary>
        LinearSystem simulator_dP_filt2dtProvider(double[] parameters) {
            LinearSystem dP_filt2dt = ((1) / reSmearWidth) * (P_filt1 - P_filt2);

            return dP_filt2dt;
        }

        LinearSystem CalculateP_fabricated(double[] parameters) {
            if (reSmearWidth > 0)
                return P_filt2;
            else
                return hP_latent;
        }

        /// <summary>
        /// Streamed inputs are computed once, at the midpoint of the interval. For example, an
        /// interval from 10 to 14 is evaluated at 12.
        /// </summary>
        public double EvaluateP(double fromTime, double tillTime) {
            // Evaluate at the median time.
            double tm = (fromTime + tillTime) / 2;

            double[] inputValues = reactionConvolutor.CalculateStreamedInput(tm);

            double p = fnP_fabricated.Evaluate(inputValues, tm);
            return p;
        }

        #endregion
    }
}
