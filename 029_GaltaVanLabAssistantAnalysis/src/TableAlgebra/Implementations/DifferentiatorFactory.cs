/*
 * Reads a source table's coordinate and value series as an evaluator that outputs its derivative,
 * and registers that evaluator's factory under the "differentiator" key. InitializeDifferentiator
 * writes the width, type and source into a DataSet and passes it to TableCalculator, and
 * CreateEvaluator later reads those same keys back to choose the evaluator. Both nested evaluators
 * walk the source with their own cursor and restart at points whose ConnectWithNext is false. The
 * window evaluator outputs the slope of a linear fit over a sliding window, and the RC evaluator
 * passes finite differences through an RC filter.
 */
using System;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Analysis.TableAlgebra;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Util.Filter;


namespace GaltaVan.LabAssistant.Analysis.TableAlgebra.Implementations {
	
	/// <summary>
	/// Evaluator factory for differentiators.
	/// </summary>
	internal class DifferentiatorFactory : IEvaluatorFactory {
		private static readonly string KeyEvaluator = "differentiator";

		/// <summary>
		/// The keys read here are the ones written by InitializeDifferentiator, SetWidth and
		/// SetType. A stored integer that matches none of the three handled cases throws.
		/// </summary>
		IManufacturedRowEvaluator IEvaluatorFactory.CreateEvaluator(IColumnProvider columnProvider, DataSet dataset) {
			var width = dataset.getRawFloat("width");
			var type = (DifferentiationType)dataset.getRawInteger("type");

			var source = TableSourcePair.GetCoordSource(dataset, "source");
			IR2Evaluator srcCoordEval = columnProvider.CreateCoordSourceEvaluator(source);
			switch (type) {
				case DifferentiationType.SlidingWindow:
					// A rejectStart of true gives no output until the window is full.
					// SlidingWindowPartial outputs from the first fit that can be solved.
					return new WindowDifferentiatorEvaluator(srcCoordEval, width,true);
				case DifferentiationType.SlidingWindowPartial:
					return new WindowDifferentiatorEvaluator(srcCoordEval, width, false);
				case DifferentiationType.RC:
					return new RCDifferentiatorEvaluator(srcCoordEval, width);
				default:
					throw new Exception("Unknow differentiator type");
			}
		}


		internal static void Register() {
			EvaluatorFactoryManager.Instance.RegisterFactory(KeyEvaluator, new DifferentiatorFactory());
		}

		public static void InitializeDifferentiator(TableValue table, ExternalValue refSourceTable, string keyDataColumn,
																							string keyCoordColumn, bool subtractBaseline) {
			// These are the defaults, width 1 and SlidingWindow. Callers change them afterwards
			// through SetWidth and SetType.
			DataSet dataset = new DataSet();
			dataset.setFloat("width", 1);
			dataset.setInteger("type", (int)DifferentiationType.SlidingWindow);

			TableSourcePair.SetCoordSource(dataset, "source", refSourceTable, keyCoordColumn, keyDataColumn, subtractBaseline);

			// The cast requires the referenced value to be a TableValue. Any other value throws
			// InvalidCastException.
			TableValue sourceTable = (TableValue)refSourceTable.GetReferencedValue(false);
			TableCalculator.ColumnInfo sourceDataColInfo = TableCalculator.ColumnInfo.Extract(sourceTable, keyDataColumn);
			TableCalculator.ColumnInfo sourceCoordColInfo = TableCalculator.ColumnInfo.Extract(sourceTable, keyCoordColumn);

			TableCalculator.InitializeTable(table, KeyEvaluator, dataset, sourceDataColInfo, sourceCoordColInfo);
		}

		public static TableValue CreateDifferentiator(ExternalValue sourceTable, string keyDataColumn, string keyCoordColumn, bool subtractBaseline) {
			TableValue table = new TableValue();
			InitializeDifferentiator(table, sourceTable, keyDataColumn, keyCoordColumn, subtractBaseline);
			return table;
		}

		public static void SetWidth(DataSet evaluatorData, double width) {
			evaluatorData.setFloat("width", width);
		}

		/// <summary>
		/// The value passed as timeConstant is stored under the same "width" key as the other
		/// overload.
		/// </summary>
		public static void SetWidth(TableValue table, double timeConstant) {
			DataSet evaluatorData = TableCalculator.GetEvaluatorData(table);
			SetWidth(evaluatorData, timeConstant);
		}

		public static void SetType(DataSet evaluatorData, DifferentiationType type) {
			// Stores the type with setInteger, matching CreateEvaluator and InitializeDifferentiator.
			evaluatorData.setInteger("type", (int)type);
		}

		public static void SetType(TableValue table, DifferentiationType type) {
			DataSet evaluatorData = TableCalculator.GetEvaluatorData(table);
			SetType(evaluatorData, type);
		}

		#region Evaluators

		private class WindowDifferentiatorEvaluator : SequentialReadStepR2Evaluator {
			private readonly IR2Evaluator m_sourceEvaluator;
			private readonly double m_width;
			private readonly bool m_rejectStart;

			private readonly WindowFitter m_windowFitter;

			private int m_srcIndex;
			private double? m_originCoord;

			internal WindowDifferentiatorEvaluator(IR2Evaluator sourceEvaluator, double width, bool rejectStart) {
				m_sourceEvaluator = sourceEvaluator;
				m_width = width;
				m_rejectStart = rejectStart;
				// Each point gives two terms, a constant and the coordinate offset, so the second
				// fitted coefficient, read in Step as vector[1], is the slope dy/dt.
				m_windowFitter = new WindowFitter(width, 2, windowFitter_EvaluatePoint, this);
			}

			void windowFitter_EvaluatePoint(object context, double time, double y, double[] outLine, out double rgtVal) {
				outLine[0] = 1;
				// The offset is measured from the first coordinate of the current segment. Step
				// sets m_originCoord before adding the point, so Value is never read while it is
				// null.
				outLine[1] = time - m_originCoord.Value;
				rgtVal = y;
			}

			private void ResetFit() {
				m_windowFitter.reset();
				// Clearing the origin makes the next added point the origin of a new segment.
				m_originCoord = null;
			}

			protected override void InitializeSequence() {
				m_srcIndex = 0;
				ResetFit();
			}

			/// <summary>
			/// Consumes source points until one gives a solvable fit (with rejectStart, one whose
			/// window is full); points before that give no output, so output indices can run behind
			/// source indices.
			/// </summary>
			protected override R2Eval? Step(int index) {
				int count = m_sourceEvaluator.Count;
				while (true) {
					if (m_srcIndex >= count)
						return null;

					R2Eval entry = m_sourceEvaluator[m_srcIndex++];

					if (!m_originCoord.HasValue)
						m_originCoord = entry.Coord;

					m_windowFitter.addAbsolute(entry.Value, entry.Coord);
					// With rejectStart, a fit gives output only once its window is full.
					WindowFitter.Fit fit = m_windowFitter.solveAndRate();
					double? derivVal = null;
					// If no fit can be solved, or the window is not yet full while rejectStart is
					// set, the point gives no output and the loop takes the next source point.
					if (fit != null && (fit.isWindowFull || !m_rejectStart))
						derivVal = fit.ratedFit.vector[1];

					// The reset comes after the fit, so the point that ends a segment still
					// contributes to it, and the next point opens a new window.
					if (!entry.ConnectWithNext)
						ResetFit();

					if (derivVal.HasValue)
						return new R2Eval(derivVal.Value, entry.Coord, entry.ConnectWithNext);
				}
			}
		}

		private class RCDifferentiatorEvaluator : SequentialReadStepR2Evaluator {
			private readonly IR2Evaluator m_sourceEvaluator;
			private readonly double m_width;

			private readonly RCFilter m_diffFilter;

			private int m_srcIndex;
			private double? m_lastVal;
			private double? m_lastCoord;

			internal RCDifferentiatorEvaluator(IR2Evaluator sourceEvaluator, double width) {
				m_sourceEvaluator = sourceEvaluator;
				m_width = width;
				m_diffFilter = new RCFilter(width);
			}

			protected override void InitializeSequence() {
				m_diffFilter.resetFilter();
				m_srcIndex = 0;
				m_lastCoord = null;
				m_lastVal = null;
			}

			/// <summary>
			/// An entry that does not connect cannot start a difference, so it is skipped. The
			/// anchor then advances past any point whose coord is not above it. For example, with
			/// coords 0 (connected), 0, 1, the anchor becomes the second 0 and the method returns
			/// with the cursor on 1.
			/// </summary>
			private bool GetStarted() {
				int count = m_sourceEvaluator.Count;
				// Move forward to next connect
				while (true) {
					if (m_srcIndex >= count)
						return false;
					R2Eval entry = m_sourceEvaluator[m_srcIndex++];
					if (entry.ConnectWithNext) {
						m_lastCoord = entry.Coord;
						m_lastVal = entry.Value;
						break;
					}
				}

				// Move forward to first point that is differentiable
				while (true) {
					if (m_srcIndex >= count)
						return false;
					R2Eval entry = m_sourceEvaluator[m_srcIndex];
					if (entry.Coord > m_lastCoord)
						return true;

					m_lastCoord = entry.Coord;
					m_lastVal = entry.Value;
					m_srcIndex++;
				}
			}

			protected override R2Eval? Step(int index) {
				int count = m_sourceEvaluator.Count;
				if (m_srcIndex >= count)
					return null;

				while (true) {
					if ((!m_lastCoord.HasValue)) {
						if (!GetStarted())
							return null;
					}

					R2Eval entry = m_sourceEvaluator[m_srcIndex++];

					// For example, a previous point (t=2, v=5) and an entry (t=4, v=9) give deltaT
					// 2 and deltav 4, so a derivative of 2 goes to the filter.
					double deltaT = entry.Coord - m_lastCoord.Value;
					double deltav = entry.Value - m_lastVal.Value;

					m_lastCoord = entry.Coord;
					m_lastVal = entry.Value;
					// Clearing the anchor makes the next call go through GetStarted again.
					if (!entry.ConnectWithNext) {
						m_lastCoord = null;
						m_lastVal = null;
					}

					// This test also rejects NaN. The point gives no output, but it has already
					// become the new anchor.
					if (!(deltaT > 0))
						continue;
					double derivVal = deltav / deltaT;
					// The filter is reset only in InitializeSequence, so its state carries across
					// gaps in the data.
					double newVal = m_diffFilter.filterAbsolute(derivVal, entry.Coord);
					return new R2Eval(newVal, entry.Coord, entry.ConnectWithNext);
				}
			}
		}

		#endregion Evaluators
	}
}
