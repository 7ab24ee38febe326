/*
 * Fits a correlation model between the fine heater offset currently in effect and the detector
 * readout, one sample at a time. Start must run before any sample is accepted. InputRawData pairs
 * each readout with the offset last reported through FineHeaterOutputCommitted and feeds both to
 * the solver. The solver's listener stores the newest solution, and Stop halts input and sets the
 * bath regulator's offset to zero.
 */
using GaltaVan.Util;
using GaltaVan.LabAssistant.Util.Regulation;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
    class FineDynamicsCalibrator
    {
        const double Interval = 1.2;
        const double MaxTimeConstant = 300.0;

        BathSupervisorServer m_server;
        double m_activeFineHeaterOffset;
        IHistoryId m_idHistoryDAOffset;
        DiscreteLaplaceHistoryRepFactory m_repFactory;
        HistorySetRepSpecs m_historySetRepSpecs;
        /// <summary>
        /// One-element input row, reused for every sample instead of a new array per call.
        /// </summary>
        double[] m_tmpLine = new double[1];
        CorrelationSolver m_correlationSolver;
        bool m_isStarted;
        HistoryCorrelationSolution m_solution;

        internal FineDynamicsCalibrator(BathSupervisorServer server)
        {
            m_server = server;
            m_idHistoryDAOffset = new NamedHistory("daHeaterOffset");
            m_repFactory = new DiscreteLaplaceHistoryRepFactory(Interval);
            m_repFactory.AddHistory(m_idHistoryDAOffset, MaxTimeConstant, false);
            m_historySetRepSpecs = new HistorySetRepSpecs(new IHistoryId[]{m_idHistoryDAOffset}, m_repFactory);
        }

        internal void Start()
        {
            m_correlationSolver = new CorrelationSolver(m_historySetRepSpecs);
            m_correlationSolver.NumInitialRejects = 900;
            m_correlationSolver.SetSolutionListener(new CorrelationSolver.SolutionListener(m_correlationSolver_Solved), 3000);
            m_isStarted = true;
        }

        internal void Stop()
        {
            m_isStarted = false;
            m_server.bathRegulator.setRegulationOffset(0);
        }

        /// <summary>
        /// Divides a raw count by 2^24, so 8388608 becomes 0.5.
        /// </summary>
        static double ADToDouble(int intAd) { return intAd/16777216.0; }

        internal void InputRawData(AbsTime absTime, int heater, int postDetectorReadout)
        {
            // Drops samples before Start or after Stop; this also guards m_correlationSolver,
            // which is null until Start runs.
            if (!m_isStarted) return;
            m_tmpLine[0] = m_activeFineHeaterOffset;
            double output = ADToDouble(postDetectorReadout);
            m_correlationSolver.Input(m_tmpLine, output);
        }

        internal void FineHeaterOutputCommitted(AbsTime absTime, double heaterOffset)
        {
            m_activeFineHeaterOffset = heaterOffset;
        }

        private void m_correlationSolver_Solved(object sender, HistoryCorrelationSolution solution)
        {
            // Each callback overwrites the previous solution, so only the latest is kept.
            m_solution = solution;
        }
    }
}
