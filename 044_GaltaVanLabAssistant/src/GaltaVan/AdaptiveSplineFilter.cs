/*
 * Smooths a table's columns in three stages. Filter first resamples the source so that connected
 * gaps are split into steps close to the mean spacing. It then passes the denser table to
 * AdaptiveSplineReducer, which picks and optimizes spline points for one Y column. Finally it
 * evaluates the fitted SplineFunction at every resampled time. Both SampleAt overloads keep the
 * sample table's time and connect arrays, so the result lies on the resampled time grid. The
 * shorter Filter overload supplies a default weight and passes no abort or progress callbacks.
 */
using System;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Util.Filter;
using GaltaVan.Util;

namespace GaltaVan
{
	namespace LabAssistant.Analysis.HeatCapacity
	{

		/// <summary>
		/// Smooths table data by resampling it and fitting an adaptive spline.
		/// </summary>
		public class AdaptiveSplineFilter
		{
			/// <summary>
			/// Linearly interpolates all columns of the source data at the time points of the sample data.
			/// </summary>
			private static TableRawData SampleAt(TableRawData samplePoints, TableRawData sourceData)
			{
				int numColumns = sourceData.YDatas.Length;
				double[][] sampledColumns = new double[numColumns][];
				for (int col = 0; col < numColumns; col++)
				{
					sampledColumns[col] = new double[samplePoints.TimeData.Length];
				}

				double[] sampleTimes = samplePoints.TimeData;
				double[] sourceTimes = sourceData.TimeData;

				// Sample times must be ascending and lie between the first and last source time,
				// because sourceIndex only moves forward and both lists are walked once together.
				int sourceIndex = 0;
				for (int i = 0; i < sampleTimes.Length; i++)
				{
					double t = sampleTimes[i];
					// Advances to the last source point at or before t. For example, source times
					// 0, 2, 4 and t = 3 stop at index 1, which is time 2.
					while (sourceIndex + 1 < sourceTimes.Length && sourceTimes[sourceIndex + 1] <= t)
					{
						sourceIndex++;
					}

					double t0 = sourceTimes[sourceIndex];
					// An exact match copies the values directly, which also covers t equal to the
					// last source time, where no next point exists.
					if (t0 == t)
					{
						for (int col = 0; col < numColumns; col++)
						{
							sampledColumns[col][i] = sourceData.YDatas[col][sourceIndex];
						}
					}
					else
					{
						double t1 = sourceTimes[sourceIndex + 1];
						// Linear weights: with t0 = 2, t1 = 4 and t = 3, weightNext is 0.5, so the
						// result is the mean of the two neighbours.
						double weightNext = (t - t0) / (t1 - t0);
						double weightPrev = 1.0 - weightNext;
						for (int col = 0; col < numColumns; col++)
						{
							double prevValue = sourceData.YDatas[col][sourceIndex];
							double nextValue = sourceData.YDatas[col][sourceIndex + 1];
							sampledColumns[col][i] = prevValue * weightPrev + nextValue * weightNext;
						}
					}
				}

				return new TableRawData(samplePoints.TimeData, sampledColumns, samplePoints.ConnectData);
			}

			/// <summary>
			/// Inserts additional points into connected gaps that are wider than the mean spacing.
			/// </summary>
			private static TableRawData Resample(TableRawData sourceData, int numRequestedDatas)
			{
				double[] times = sourceData.TimeData;
				int count = times.Length;
				// Total span divided by the point count: times 0, 1, 2, 10 give meanStep 10 / 4 =
				// 2.5.
				double meanStep = (times[count - 1] - times[0]) / count;

				ArrayDoubleVector newTimes = new ArrayDoubleVector();
				ArrayBoolVector newConnect = new ArrayBoolVector();

				newTimes.Add(times[0]);
				// The first point opens a run, so it is never connected to a predecessor.
				newConnect.Add(false);

				for (int i = 1; i < times.Length; i++)
				{
					double time = times[i];
					bool connected = sourceData.ConnectData[i];
					// Only connected gaps are filled; a false connect flag marks a break, which
					// keeps its single jump.
					if (connected)
					{
						double prevTime = times[i - 1];
						double gap = time - prevTime;
						// With meanStep 2.5, the gap from 2 to 10 gives floor(8 / 2.5) = 3 steps
						// of 8/3, inserting two points at about 4.67 and 7.33; a gap under twice
						// meanStep gets none.
						int numSteps = (int)Math.Floor(gap / meanStep);
						if (numSteps > 1)
						{
							double step = gap / numSteps;
							for (int j = 1; j < numSteps; j++)
							{
								newTimes.Add(prevTime + step * j);
								newConnect.Add(true);
							}
						}
					}
					newTimes.Add(time);
					newConnect.Add(connected);
				}

				// The sample table carries only times and connect flags; SampleAt fills in the
				// interpolated columns for them.
				TableRawData samplePoints = new TableRawData(newTimes.ToArray(), new double[0][], newConnect.ToArray());
				return SampleAt(samplePoints, sourceData);
			}

			/// <summary>
			/// Evaluates the spline function at the time points of the sample data.
			/// </summary>
			private static TableRawData SampleAt(TableRawData samplePoints, SplineFunction fn)
			{
				double[] values = new double[samplePoints.TimeData.Length];
				for (int i = 0; i < values.Length; i++)
				{
					values[i] = fn.evaluate(samplePoints.TimeData[i]);
				}
				// The result always has exactly one column, holding the spline values.
				return new TableRawData(samplePoints.TimeData, new double[][] { values }, samplePoints.ConnectData);
			}

			public static TableRawData Filter(TableRawData sourceData, ISplineWeight splineWeight, int indexYColumn, int nSplinePoints, int numRequestedDatas, IAbortQuerier abortQueries, IProgressListener progressListener)
			{
				TableRawData resampledData = Resample(sourceData, numRequestedDatas);

				AdaptiveSplineReducer splineReducer = new AdaptiveSplineReducer(abortQueries, splineWeight, indexYColumn);
				TableRawData splinePoints = splineReducer.ReduceAndOptimize(resampledData, nSplinePoints, progressListener);

				// The reduced table supplies the spline's points, but the spline is evaluated on
				// the denser resampled grid, so there is one output value per resampled time.
				SplineFunction spline = new SplineFunction(splinePoints, splineWeight);
				return SampleAt(resampledData, spline);
			}

			public static TableRawData Filter(TableRawData sourceData, int indexYColumn, int nSplinePoints, int numRequestedDatas)
			{
				// Default weight: the bump function integrated twice, then wrapped by
				// OrderAddSplineWeight.
				SmoothBumpFunction bump = new SmoothBumpFunction();
				IntegralSplineWeight firstIntegral = new IntegralSplineWeight(bump);
				IntegralSplineWeight secondIntegral = new IntegralSplineWeight(firstIntegral);
				ISplineWeight splineWeight = new OrderAddSplineWeight(secondIntegral);

				return Filter(sourceData, splineWeight, indexYColumn, nSplinePoints, numRequestedDatas, null, null);
			}
		}
	}
}
