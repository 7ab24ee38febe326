/*
 * Accumulates least-squares rows: each input's per-source values are expanded by a
 * MultiHistoryRepresenter into a row over the unknown coefficients and, when a measurement is
 * present and the initial rejects are past, added to the fitter with that measurement. Solve runs
 * the fit, keeping counters and flags under one lock but fitting outside it, and makes concurrent
 * callers wait for the solve in progress. With a listener set, the input that reaches its data
 * threshold starts a lowest-priority thread that solves and passes the result, possibly null, to
 * the listener.
 */
using GaltaVan.Util;
using GaltaVan.Util.StdMath;
using System;
using System.Threading;

namespace GaltaVan.LabAssistant.Util.Regulation {
	/// <summary>
	/// Summary description for CorrelationSolver.
	/// </summary>
	public class CorrelationSolver {
		readonly HistorySetRepSpecs m_historySetRepSpecs;
		readonly IHistoryId[] m_idHistories;
		readonly IHistoryRepFactory m_historyRepFactory;
		readonly int m_numSources;

		MultiHistoryRepresenter m_multiHistoryRepresenter;
		readonly IHistoryRepresenter[] m_historyReppers;
		readonly int m_numRepEntriesTotal;
		readonly double[] m_tmpLine;
		readonly LeastSquareFitter m_fitter;
		readonly object m_syncRoot = new object();

		int m_numInitialRejects;
		int m_numInputs;
		int m_numAddedInputs;
		bool m_hasPendingSolve;
		bool m_hasStartedSolving;

		public delegate void SolutionListener(object sender, HistoryCorrelationSolution solution);

		SolutionListener m_listener;
		int m_numRequiredData;

		HistoryCorrelationSolution m_solution;

		public CorrelationSolver(HistorySetRepSpecs historySetRepSpecs) {
			m_historySetRepSpecs =historySetRepSpecs;
			m_idHistories =historySetRepSpecs.IdHistories;
			m_historyRepFactory =historySetRepSpecs.HistoryRepFactory;

			m_numSources =m_idHistories.Length;

			
			m_multiHistoryRepresenter =new MultiHistoryRepresenter(m_historySetRepSpecs);
			m_numRepEntriesTotal =m_multiHistoryRepresenter.NumRepEntriesTotal;

			m_tmpLine =new double[m_numRepEntriesTotal+1];

			m_fitter =new LeastSquareFitter(m_numRepEntriesTotal);
		}

		/// <summary>
		/// Counts every input, measured or not, so a value of 3 drops the measurements of the first
		/// 3 inputs; it can only be set before any input.
		/// </summary>
		public int NumInitialRejects {
			get {return m_numInitialRejects;}
			set {
				if (value<0)
					throw new ArgumentException("NumInitialRejects must greater or equal to zero");

				if (m_numInputs>0)
					throw new InvalidOperationException("Cannot change the number of initial rejects after data has been added");
				m_numInitialRejects =value;
			}
		}

		public void SetSolutionListener(SolutionListener listener, int numRequiredData) {
			if (listener==null)
				throw new ArgumentException("Listener must be non-null");
			if (m_listener!=null)
				throw new InvalidOperationException("Cannot set listener more than once");

			// A fit needs more rows than unknowns; for example, 4 entries require at least 5.
			if (numRequiredData<=this.m_numRepEntriesTotal)
				throw new ArgumentException("Number of required data must be greater than the number of unknowns");

			m_numRequiredData =numRequiredData;
			
			
			m_listener =listener;
		}

		public void Input(double[] sources, double? measured) {
			lock (m_syncRoot) {
				// m_hasPendingSolve stays set once the background solve is scheduled, so every
				// later input is dropped.
				if (m_hasStartedSolving || m_hasPendingSolve) {
					// Ignore the input, because we are solving or already solving
					return;
				}

				if (sources.Length!=this.m_numSources)
					throw new ArgumentException("The number of sources did not match the number of histories", "sources");

				bool hasMeasured =measured!=null && m_numInputs>=m_numInitialRejects;

				// Every accepted input goes through the representer, including rejected and
				// unmeasured ones.
				double[] line =this.m_multiHistoryRepresenter.Input(sources);

				if (hasMeasured) {
					m_fitter.addLine(line, (double) measured);
					m_numAddedInputs++;
				}

				m_numInputs++;


				if (m_listener!=null && m_numAddedInputs>=this.m_numRequiredData && !m_hasStartedSolving && !m_hasPendingSolve) {
					m_hasPendingSolve =true;
					ThreadEx thread =new ThreadEx(new ThreadStart(this.Solve_Run));
					thread.Priority =ThreadPriority.Lowest;
					thread.Name ="CorrelationSolver";
					thread.Start();
				}

			}
		}

		/// <summary>
		/// Returns null when the fit fails, after clearing the started flag so that a waiting or
		/// later caller can retry.
		/// </summary>
		public HistoryCorrelationSolution Solve() {
			lock (m_syncRoot) {
				if (m_numAddedInputs<=m_numRepEntriesTotal) {
					throw new InvalidOperationException("Cannot solve before we have more data than unknowns");
				}

				if (m_hasStartedSolving) {
					// Another solve is running: wait, woken by PulseAll or once a second, until it
					// publishes a solution or fails; on failure this caller runs its own fit.
					while (m_solution==null && m_hasStartedSolving) {
						Monitor.Wait(m_syncRoot, 1000);
					}
					if (m_solution!=null)
						return m_solution;
				}

				m_hasStartedSolving =true;
			}

			LeastSquareFitter.RatedFit fit =m_fitter.PerformCarefulFit();
			if (fit==null) {
				lock (m_syncRoot) {
					m_hasStartedSolving =false;
					Monitor.PulseAll(m_syncRoot);
					return null;
				}
			}
			else {
				m_solution =new HistoryCorrelationSolution(m_historySetRepSpecs, fit.vector, fit.squareEquationMatrix);
				lock (m_syncRoot) { 
					Monitor.PulseAll(m_syncRoot);
				}
				return m_solution;
			}
		}

		private void Solve_Run() {
			HistoryCorrelationSolution solution =Solve();
			m_listener(this, solution);
		}

	}
}
