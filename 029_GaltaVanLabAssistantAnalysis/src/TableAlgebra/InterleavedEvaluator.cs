/*
 * Yields rows of several data columns aligned to one interleaved coordinate column. For each row,
 * the coordinate column supplies one source index per data column, and that index may be
 * fractional. A whole index reads that data point directly; a fractional index interpolates
 * linearly between the two neighbouring points. The values go into an array taken from the shared
 * pool and are returned in an RNEval together with the interleaved coordinate and connect flag.
 */
using GaltaVan.DataSets;
using NUnit.Framework;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra
{
	internal class InterleavedEvaluator : IRNEvaluator
	{
		private readonly Interleaver.InterleavedColumn m_coordColumn;
		private readonly IColumn[] m_dataColumns;
		private readonly DoubleArrayPool m_arrayPool;

		internal InterleavedEvaluator(Interleaver.InterleavedColumn coordColumn,
			IColumn[] dataColumns, DoubleArrayPool arrayPool)
		{
			m_coordColumn = coordColumn;
			// The array is copied, so a later change to the caller's array does not alter this
			// evaluator's column set.
			m_dataColumns = (IColumn[]) dataColumns.Clone();
			m_arrayPool = arrayPool;
		}

		public int Count
		{
			get { return m_coordColumn.Count; }
		}

		public int ColumnCount
		{
			get { return m_dataColumns.Length; }
		}
		
		public RNEval this[int index]
		{
			get
			{
				RNEval result;
				using (RNEval indexEval = m_coordColumn.GetSourceIndices(index))
				{
					double[] data = m_arrayPool.AllocateArray(m_dataColumns.Length);

					bool connect = true;

					for (int k = 0; k < m_dataColumns.Length; k++)
					{
						double dataIndex = indexEval[k];
						IColumn dataColumn = m_dataColumns[k];
						// Example: index 3.25 reads points 3 and 4 and gives value3 + 0.25 ×
						// (value4 − value3).
						int lowDataIndex = (int) dataIndex;
						double dataIndexFrac = dataIndex - lowDataIndex;

						if (dataIndexFrac == 0.0) // use point value directly if exact index
						{
							R1Eval dataPoint = dataColumn[lowDataIndex];
							connect &= dataPoint.ConnectWithNext;
							data[k] = dataPoint.Value;
						}
						else // interpolate between data points
						{
							R1Eval point1 = dataColumn[lowDataIndex];
							// Interpolating is only meaningful inside a connected run, so the left
							// point must connect to the next one.
							Assert.IsTrue(point1.ConnectWithNext);
							double value1 = point1.Value;
							double value2 = dataColumn[lowDataIndex + 1].Value;

							double fractionalValue = value1 + (value2 - value1) * dataIndexFrac;
							data[k] = fractionalValue;
						}
					}
					// The row's connect flag from the interleaver must equal the combined connect
					// flags of the points read at whole indices.
					Assert.IsTrue(indexEval.ConnectWithNext == connect);


					result = new RNEval(m_arrayPool, data, indexEval.Coord.Value, indexEval.ConnectWithNext);
				}
				return result;
			}
		}
	}
}
