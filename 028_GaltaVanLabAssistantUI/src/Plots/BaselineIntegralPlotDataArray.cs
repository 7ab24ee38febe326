/*
 * Produces a derived plot curve with the source's X and, as Y, a baseline from an
 * IntegralBaselineSolver working on the source's X and Y columns. SetRange clamps the range to the
 * data, solves it and loads the result into the evaluator; ActiveSolution can replace the result
 * directly. Until a solution exists, every Y is NaN. Locking is passed on to the source array, and
 * the change count adds the source's count to this array's own.
 */
using System;

using GaltaVan.Util;
using GaltaVan.UI.Plots;
using GaltaVan.Util.Color;
using GaltaVan.Util.StdMath.Function;
using GaltaVan.LabAssistant.Analysis;

namespace GaltaVan.LabAssistant.UI.Plots
{
	/// <summary>
	/// This class represents a baseline integral curve drawn between an integral range start and end.
	/// </summary>
	class BaselineIntegralPlotDataArray : PlotDataArray
	{

		/// <summary>
		/// Constructor for this class.
		/// </summary>
		/// <param name="sourceCurve">Curve to export this curve from.</param>
		internal BaselineIntegralPlotDataArray(XYCurve sourceCurve) : this(sourceCurve.getPlotDataArray(), sourceCurve.IndexXColumn, sourceCurve.IndexYColumn)
		{
		}

		private readonly PlotDataArray m_sourceArray;
		private readonly int m_indexSrcXColumn;
		private readonly int m_indexSrcYColumn;
		private double? m_integralStartTime;
		private IntegralBaselineSolver m_integralBaselineSolver;

		/// <summary>
		/// Reused as a scratch buffer for every source row that getDataAt reads; its size matches
		/// the source's column count.
		/// </summary>
		private PlotData m_tmpSourcePlotData;

		private IDoubleArray m_xArray;
		private IDoubleArray m_yArray;

		private IntegralBaselineSolver.Solution m_currSolution = null;
		IntegralBaselineSolver.IntegralEvaluator m_evaluator;

		/// <summary>
		/// Constructor for this class.
		/// </summary>
		/// <param name="sourceArray">Source array to generate this curve from.</param>
		/// <param name="indexSrcXColumn">Index of source x column.</param>
		/// <param name="indexSrcYColumn">Index of source y column.</param>
		internal BaselineIntegralPlotDataArray(PlotDataArray sourceArray, int indexSrcXColumn, int indexSrcYColumn)
		{
			m_sourceArray = sourceArray;
			m_indexSrcXColumn = indexSrcXColumn;
			m_indexSrcYColumn = indexSrcYColumn;

			m_tmpSourcePlotData = new PlotData(sourceArray.getDataTypes().Length);

			m_xArray = new PlotColumnArray(sourceArray, indexSrcXColumn);
			m_yArray = new PlotColumnArray(sourceArray, indexSrcYColumn);

			m_integralBaselineSolver = new IntegralBaselineSolver(m_xArray, m_yArray);
			// A single evaluator is created once and is refilled by UpdateEvaluator whenever a new
			// solution is applied.
			m_evaluator = m_integralBaselineSolver.CreateEvaluator(null);
		}

		public bool SetRange(double xStart, double xEnd)
		{
			m_sourceArray.Lock();
			try
			{
				int dataCount = m_xArray.Count;
				// With fewer than two points the current solution is kept and no change is
				// signalled.
				if (dataCount < 2)
				{
					return false;
				}

				// For example, xStart 8 and xEnd 3 on data with X from 0 to 5 give a start of 3
				// and an end of 5.
				double start = DoubleUtilities.clamp(Math.Min(xStart, xEnd), m_xArray[0], m_xArray[dataCount - 1]);
				double end = DoubleUtilities.clamp(Math.Max(xStart, xEnd), m_xArray[0], m_xArray[dataCount - 1]);

				m_currSolution = m_integralBaselineSolver.Solve(start, end);
				if (m_currSolution != null)
				{
					m_integralBaselineSolver.UpdateEvaluator(m_evaluator, m_currSolution);
				}

				DataChanged();
			}
			finally
			{
				m_sourceArray.Unlock();
			}

			// A failed solve leaves m_currSolution null, so the curve shows NaN and false is
			// returned.
			return m_currSolution != null;
		}

		public IntegralBaselineSolver.Solution ActiveSolution
		{
			get
			{
				return m_currSolution;
			}
			set
			{
				m_currSolution = value;
				if (m_currSolution != null)
				{
					m_integralBaselineSolver.UpdateEvaluator(m_evaluator, m_currSolution);
				}

				DataChanged();
			}
		}

		public override int getNumData()
		{
			return m_sourceArray.getNumData();
		}

		public override bool getDataAt(int pos, PlotData plotData)
		{
			var hasNext = m_sourceArray.getDataAt(pos, m_tmpSourcePlotData);

			double y;
			if (m_currSolution != null)
			{
				// The evaluator is indexed by row position, not by X value.
				y = m_evaluator.Evaluate(pos);
			}
			else
			{
				y = double.NaN;
			}

			var entries = plotData.entries;
			// The output holds just two entries, X then Y, in the order that getDataTypes
			// declares.
			entries[0].val = m_tmpSourcePlotData.entries[m_indexSrcXColumn].val;
			entries[1].val = y;

			return hasNext;
		}

		public override PlotDataType[] getDataTypes()
		{
			return new PlotDataType[] { PlotDataType.X, PlotDataType.Y };
		}

		public override int getDataChanges()
		{
			// Adding the source's count makes a change to either array count as a change of this
			// curve.
			return base.getDataChanges() + m_sourceArray.getDataChanges();
		}

		protected override void doLock()
		{
			m_sourceArray.Lock();
		}

		protected override void doUnlock()
		{
			m_sourceArray.Unlock();
		}
	}
}
