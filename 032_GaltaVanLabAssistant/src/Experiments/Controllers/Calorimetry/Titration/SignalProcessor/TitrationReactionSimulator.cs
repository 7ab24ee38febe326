using System;
using GaltaVan;
using GaltaVan.Util;
using STU = GaltaVan.Util;

using GaltaVan.LabAssistant.Util.Dynamics;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Titration.SignalProcessor
{
    /// <summary>
    /// Helper object for storing the result of analytic state evaluations.
    /// </summary>
    /// <remarks>Why use struct here instead of a simple array? Because the returned values often should be interpreted in specific ways, like YMin and YMax.
    /// Using this information should self-document the resulting code.</remarks>
    public struct RangedFunctionEvaluation
    {
        #region Public members

        /// <summary>
        /// Average value.
        /// </summary>
        public readonly Double YAverage;

        /// <summary>
        /// Minimal value.
        /// </summary>
        /// <remarks>For monotonous functions, this is the value at the start of the range.</remarks>
        public readonly Double YMin;

        /// <summary>
        /// Maximal value.
        /// </summary>
        /// <remarks>For monotonous functions, this is the value at the end of the range.</remarks>
        public readonly Double YMax;

        #endregion

        #region Public constructors and related

        /// <summary>
        /// Creates a value.
        /// </summary>
        /// <param name="yAverage">Average value.</param>
        /// <param name="yMin">Minimal value.</param>
        /// <param name="yMax">Maximal value.</param>
        public RangedFunctionEvaluation( Double yAverage, Double yMin, Double yMax )
        {
            // Order is average, minimum, maximum, matching the constructor parameters.
            YAverage = yAverage;
            YMin = yMin;
            YMax = yMax;
        }

        #endregion
    }

    /// <summary>
    /// Simulator of a titration signal with a simple analytic method.
    /// </summary>
    public class TitrationSignalAnalyticSimulator : TitrationSignalSimulatorBase
    {
        #region Private fields

        GaltaVan.LabAssistant.Util.Dynamics.LinDiffDynamicsSimulator simulator;
        TitrationModelParameterSet m_parSet;
        Double m_filterTimeConstant;

        TitrationReactionConvolutor reactionConvolutor;

        DoubleArrayHistory m_heaterHistory;

        HandleLinearTerm hTime;
        HandleLinearTerm hP_heater;
        HandleLinearTerm hP_latent;

        HandleLinearTerm Q_latent;
        HandleLinearTerm P_emit;
        HandleLinearTerm P_heaterEmit;
        HandleLinearTerm P_offIdeal;
        HandleLinearTerm Q_ampoule;
        HandleLinearTerm Q_heatsink;

        HandleLinearTerm P_filt1;
        HandleLinearTerm P_filt2;

        LinDiffDynamicsSimulator.SimulatedFunction fnP_requested;

        InjectionIntervalManager injectionIntervalManager = new InjectionIntervalManager();

        #endregion

        #region Constructors and related

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public TitrationSignalAnalyticSimulator()
        {
        }


        // The model is not valid before everything has been specified.
        Boolean IsValid
        {
            // fnP_requested stays null when InitSimulator has not run or the symbolic solve
            // failed, so evaluations then return NaN.
            get { return fnP_requested != null; }
        }

        void InitSimulator( TitrationModelParameterSet parSet, Double filterTimeConstant )
        {
            this.m_parSet = parSet;
            this.m_filterTimeConstant = filterTimeConstant;

            // A new simulator is built on every call, so all handles below are recreated and stale
            // handles from a previous model are dropped.
            simulator = new LinDiffDynamicsSimulator();

            hP_latent = simulator.AddInput( "P_latent" );
            hP_heater = simulator.AddInput( "P_heater" );

            // Each optional state is added only when its inverse time constant is given; a null
            // handle marks a missing stage, and the provider methods check it.
            if ( parSet.OoTauReaction != null )
                Q_latent = simulator.AddState( "Q_latent", solver_dQ_latentdtProvider, 0.0 );
            else
                Q_latent = null;

            if ( parSet.OoTauEmission != null )
                P_emit = simulator.AddState( "P_emit", solver_dP_emitdtProvider, 0.0 );
            else
                P_emit = null;

            if ( parSet.OoTauHeater != null )
                P_heaterEmit = simulator.AddState( "P_heaterEmit", solver_dP_heaterEmitdtProvider, 0.0 );
            else
                P_heaterEmit = null;

            if ( parSet.OoTauAmpouleToOffIdeal != null )
                P_offIdeal = simulator.AddState( "P_offIdeal", solver_dP_offIdealdtProvider, 0.0 );
            else
                P_offIdeal = null;

            // Q_ampoule is always present, so OoTauAmpoule must be set for every model.
            Q_ampoule = simulator.AddState( "Q_ampoule", solver_dQ_ampouledtProvider, 0.0 );

            if ( parSet.OoTauHeatsink != null )
                Q_heatsink = simulator.AddState( "Q_heatsink", solver_dQ_heatsinkdtProvider, 0.0 );
            else
                Q_heatsink = null;

            // The two-stage filter is used only for a positive time constant; zero means the
            // detector signal is returned unfiltered.
            if ( filterTimeConstant > 0 )
            {
                P_filt1 = simulator.AddState( "P_filt1", solver_dP_filt1dtProvider, 0.0 );
                P_filt2 = simulator.AddState( "P_filt2", solver_dP_filt2dtProvider, 0.0 );
            }
            else
            {
                P_filt1 = P_filt2 = null;
            }

            // The model is invalid until fnP_requested is set.
            fnP_requested = null;

            // Unprepared before everything has been specified.
            reactionConvolutor = null;

            // Solve symbolically
            try
            {
                // Reset before solving, so if the solve throws the model stays invalid and no
                // half-set convolutor remains.
                LinearSystem P_requested = CalculateP_requested( LinDiffDynamicsSimulator.EmptyParameterSet );
                fnP_requested = simulator.Solve( P_requested );

                // hTime is never assigned in this class, so the convolutor receives its default
                // value.
                reactionConvolutor = new TitrationReactionConvolutor( simulator.Identity, hTime, hP_latent, hP_heater );
                reactionConvolutor.TimeOrigin = m_parSet.Baseline.TimeOrigin;
                // The injections and heater history given earlier are replayed here, because the
                // convolutor is new after each rebuild.
                reactionConvolutor.SpecifyStreamInstruction( fnP_requested.StreamedRequiredInput );
                reactionConvolutor.SpecifyInjections( injectionIntervalManager.InjectionIntervals );
                reactionConvolutor.SpecifyReactionHeatFlows( m_parSet );
                reactionConvolutor.SpecifyHeaterHistory( m_heaterHistory );
            }
            catch ( GaltaVan.Util.StdMath.CalculationFailedException )
            {
                // A failed solve leaves fnP_requested and reactionConvolutor null; EvaluateP and
                // EvaluateRange then return NaN.
                return;
            }
        }

        #endregion

        #region Public properties

        /// <summary>
        /// Time constant of the evaluation filter.
        /// </summary>
        public Double FilterTimeConstant
        {
            get
            {
                return m_filterTimeConstant;
            }
            set
            {
                // Zero is allowed and turns filtering off; a negative value would give a filter
                // with the wrong sign.
                if ( value < 0 )
                    throw new ArgumentException( "Time constant must not be negative", "FilterTimeConstant" );

                this.m_filterTimeConstant = value;

                // Recalulate, if necessary.
                if ( m_parSet != null )
                {
                    // Rebuilds the model only when one has been specified; otherwise the value is
                    // kept for the next SpecifyModel.
                    InitSimulator( m_parSet, m_filterTimeConstant );
                }
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Specify a model.
        /// </summary>
        /// <param name="parameterSet">Model parameters</param>
        public override void SpecifyModel( TitrationModelParameterSet parameterSet )
        {
            base.SpecifyModel( parameterSet );

            InitSimulator( parameterSet, m_filterTimeConstant );
        }

        /// <summary>
        /// Specify the injection instructions.
        /// </summary>
        /// <param name="index">Injection index.</param>
        /// <param name="timeStart">Injection start time.</param> 
        /// <param name="duration">Injection duration.</param>
        public void SpecifyInjection( Int32 index, AbsTime timeStart, DoubleEx duration )
        {
            // The manager keeps every injection so that later rebuilds can pass them on; the
            // convolutor exists only while the model is valid.
            injectionIntervalManager.SpecifyInjection( index, timeStart.ToDouble(), duration.ToNullable() );

            if ( reactionConvolutor != null )
                reactionConvolutor.SpecifyInjection( index, timeStart, duration );
        }

        /// <summary>
        /// Specify the array of injection intervals.
        /// </summary>
        /// <param name="injectionIntervals">Injection intervals.</param>
        public void SpecifyInjections( InjectionInterval[] injectionIntervals )
        {
            injectionIntervalManager.SpecifyInjections( injectionIntervals );

            if ( reactionConvolutor != null )
                reactionConvolutor.SpecifyInjections( injectionIntervals );
        }

        /// <summary>
        /// Specify the heater history.
        /// </summary>
        /// <param name="heaterHistory">A history of heat flow at the heater.</param>
        public void SpecifyHeaterHistory( LabAssistant.Util.Dynamics.DoubleArrayHistory heaterHistory )
        {
            // Kept here so InitSimulator can hand it to each new convolutor.
            m_heaterHistory = heaterHistory;

            if ( reactionConvolutor != null )
                reactionConvolutor.SpecifyHeaterHistory( heaterHistory );
        }

        #endregion

        #region Private methods

        LinearSystem solver_dQ_latentdtProvider( Double[] parameters )
        {
            // First-order latent heat: dQ/dt = P_latent - Q/tau.
            return hP_latent - m_parSet.OoTauReaction.Value * Q_latent;
        }

        LinearSystem CalculateP_reaction( Double[] parameters )
        {
            // With no reaction time constant the latent input passes straight through as the
            // reaction heat flow.
            if ( m_parSet.OoTauReaction == null )
                return hP_latent;
            else
                return m_parSet.OoTauReaction.Value * Q_latent;
        }

        LinearSystem solver_dP_emitdtProvider( Double[] parameters )
        {
            LinearSystem P_reaction = CalculateP_reaction( parameters );
            return m_parSet.OoTauEmission.Value * (P_reaction - P_emit);
        }

        LinearSystem solver_dP_heaterEmitdtProvider( Double[] parameters )
        {
            LinearSystem P_ampoule = m_parSet.OoTauAmpoule.Value * Q_ampoule;

            // The heater emitter relaxes toward the heater input and also exchanges heat with the
            // ampoule path.
            return m_parSet.OoTauHeater.Value * (hP_heater - P_heaterEmit) +
                m_parSet.OoTauAmpouleToEmitter * (P_ampoule - P_heaterEmit);
        }

        LinearSystem CalculateP_reactionEmission( Double[] parameters )
        {
            if ( m_parSet.OoTauEmission == null )
                return CalculateP_reaction( parameters );
            return P_emit;
        }

        LinearSystem CalculateP_heaterEmission( Double[] parameters )
        {
            LinearSystem P_heaterEmission;
            if ( m_parSet.OoTauHeater == null )
                P_heaterEmission = hP_heater;
            else
                P_heaterEmission = P_heaterEmit;
            // HeaterOffset is subtracted from either heater source, so it applies whether or not
            // the heater stage exists.
            return P_heaterEmission - m_parSet.HeaterOffset;
        }

        LinearSystem solver_dP_offIdealdtProvider( Double[] parameters )
        {
            LinearSystem P_ampoule = m_parSet.OoTauAmpoule.Value * Q_ampoule;

            return m_parSet.OoTauAmpouleToOffIdeal.Value * (P_ampoule - P_offIdeal);
        }

        LinearSystem CalculateP_ampoule( Double[] parameters )
        {
            LinearSystem P_ampoulePath = m_parSet.OoTauAmpoule.Value * Q_ampoule;

            LinearSystem P_reactionEmission = CalculateP_reactionEmission( parameters );
            LinearSystem P_heaterEmission = CalculateP_heaterEmission( parameters );
            LinearSystem P_forcing = P_reactionEmission + P_heaterEmission;

            if ( P_offIdeal != null )
            {
                // Heat held off-ideal flows back in proportion to its difference from the ampoule
                // path.
                LinearSystem P_returnToAmpoule = m_parSet.OoTauOffIdealToAmpoule.Value * (P_offIdeal - P_ampoulePath);
                P_forcing = P_forcing + P_returnToAmpoule;
            }

            return P_forcing;
        }

        LinearSystem solver_dQ_ampouledtProvider( Double[] parameters )
        {
            LinearSystem P_forcing = CalculateP_ampoule( parameters );
            LinearSystem P_ampoulePath = m_parSet.OoTauAmpoule.Value * Q_ampoule;
            return P_forcing - P_ampoulePath;
        }

        LinearSystem solver_dQ_heatsinkdtProvider( Double[] parameters )
        {
            // The heatsink is driven by the same forcing as the ampoule, with its own relaxation
            // constant.
            LinearSystem P_forcing = CalculateP_ampoule( parameters );
            LinearSystem P_heatsinkPath = m_parSet.OoTauHeatsink.Value * Q_heatsink;
            return P_forcing - P_heatsinkPath;
        }

        LinearSystem CalculateP_detector( Double[] parameters )
        {
            LinearSystem P_signalAmpoule = m_parSet.OoTauAmpoule.Value * Q_ampoule;
            if ( Q_heatsink != null )
            {
                // Balance weights the heatsink part in the detector signal.
                LinearSystem P_signalHeatsink = m_parSet.Balance * Q_heatsink;
                return P_signalAmpoule + P_signalHeatsink;
            }
            return P_signalAmpoule;
        }

        LinearSystem solver_dP_filt1dtProvider( Double[] parameters )
        {
            LinearSystem P_signal = CalculateP_detector( parameters );

            // Standard weight for the low pass filter.
            return 2.02 / m_filterTimeConstant * (P_signal - P_filt1);
        }

        LinearSystem solver_dP_filt2dtProvider( Double[] parameters )
        {
            // Standard weight for the low pass filter.
            return 2.0 / m_filterTimeConstant * (P_filt1 - P_filt2);
        }


        LinearSystem CalculateP_requested( Double[] parameters )
        {
            // Last filtration stage, if any.
            if ( P_filt2 != null )
                return P_filt2;

            // no filtration
            return CalculateP_detector( parameters );
        }

        #endregion

        #region Public overrides

        /// <summary>
        /// Evaluate the simulated heat flow at the middle of a time range.
        /// </summary>
        /// <param name="fromTime">Range start time.</param>
        /// <param name="tillTime">Range end time.</param>
        /// <returns>Simulated requested heat flow.</returns>
        public override Double EvaluateP( Double fromTime, Double tillTime )
        {
            // Err, if the model is invalid.
            if ( !IsValid )
                return Double.NaN;

            // Evaluates at the midpoint only; for example 10 to 20 gives 15.
            Double evaluationTime = (fromTime + tillTime) * 0.5;

            // Convolute input
            Double[] P_streamedApplied = reactionConvolutor.CalculateStreamedInput( evaluationTime );


            // Perform the evaluation.
            Double P_requested = fnP_requested.Evaluate( P_streamedApplied, evaluationTime );
            return P_requested;
        }


        /// <summary>
        /// Evaluate the simulated heat flow over a time range.
        /// </summary>
        /// <param name="fromTime">Range start time.</param>
        /// <param name="tillTime">Range end time.</param>
        /// <returns>Simulated signal.</returns>
        public override RangedFunctionEvaluation EvaluateRange( Double fromTime, Double tillTime )
        {
            if ( !IsValid )
                return new RangedFunctionEvaluation( Double.NaN, Double.NaN, Double.NaN );

            // Evaluates the two end points only and takes min, max and mean from them, which
            // matches the true range only for monotonic signals.
            Double yL = EvaluateP( fromTime, fromTime );
            Double yR = EvaluateP( tillTime, tillTime );

            Double yMin = System.Math.Min( yL, yR );
            Double yMax = System.Math.Max( yL, yR );
            Double yAvg = (yL + yR) * 0.5;

            return new RangedFunctionEvaluation( yAvg, yMin, yMax );
        }

        #endregion

    }

}
