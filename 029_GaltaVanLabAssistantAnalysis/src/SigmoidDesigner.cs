/*
 * Fits baseline lines to x ranges of sampled data and combines two of them with a midpoint into a
 * SigmoidDesign. The constructor measures the mean absolute x step and whether x never decreases.
 * That choice makes FitLine locate the range through the scanner instead of testing every point.
 * The fitter has two unknowns, intercept and slope, when sloped, otherwise only a constant level.
 * The second CreateSigmoid fits both baselines itself before delegating to the first.
 */
using System;
using GaltaVan.DataSets.Schema;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Analysis
{
	public class SigmoidDesigner
	{
		readonly double[] ySourceData;
		readonly double[] xSourceData;
		readonly int nSourceData;

		readonly bool m_sloped;
		bool m_isIncremental;
		double avgDeltaX;
		IncrementalVectorScanner m_vectorScanner;
		LeastSquareFitter m_lineFitter = new LeastSquareFitter(2);
		double[] m_tmpLineLine = new double[2];

		public SigmoidDesigner(double[] xSourceData, double[] ySourceData, int nSourceData, bool sloped)
		{
			this.xSourceData = xSourceData;
			this.ySourceData = ySourceData;
			this.nSourceData = nSourceData;
			m_sloped = sloped;

			// calculate avgDeltaX:
			double deltaXSum = 0;

			double prevX = xSourceData[0];
			// Stays true only if no step between neighbouring x values is negative.
			bool const_incremental = true;
			for (int i = 1; i < nSourceData; i++)
			{
				double x = xSourceData[i] - prevX;
				if (x < 0)
					const_incremental = false;
				deltaXSum += Math.Abs(x);
				prevX = xSourceData[i];
			}
			avgDeltaX = deltaXSum / (nSourceData - 1);
			m_isIncremental = const_incremental;

			// One parameter fits a flat level, two fit a level plus slope.
			int nValuesOnCoordRange = m_sloped ? 2 : 1;
			m_lineFitter = new LeastSquareFitter(nValuesOnCoordRange);
			m_tmpLineLine = new double[nValuesOnCoordRange];

			// init scanner:
			ArrayDoubleVector sourceXVector = new ArrayDoubleVector();
			sourceXVector.Set(xSourceData, 0, nSourceData);
			m_vectorScanner = new IncrementalVectorScanner(sourceXVector);
		}

		/// <summary>
		/// Least-squares fit of the points whose x lies in range, anchored at the first such x. It
		/// returns null when too few points are found or the solver fails.
		/// </summary>
		public Line FitLine(Range range)
		{
			double min = range.Min;
			double max = range.Max;

			m_lineFitter.beginFit();

			double sigmoidMidPoint;

			if (m_isIncremental)
			{
				int m_firstValidCalibIndex = m_vectorScanner.findFirstHigher(min);
				if (m_firstValidCalibIndex < 0)
					return null;

				int lastValidCalibIndex = m_vectorScanner.findLastLower(max);
				// Fewer than two points in range cannot give a fit, so null is returned.
				int countValidCalib = (lastValidCalibIndex + 1) - m_firstValidCalibIndex;
				if (countValidCalib < 2)
					return null;

				sigmoidMidPoint = xSourceData[m_firstValidCalibIndex];
				for (int i = 0; i < countValidCalib; i++)
				{
					int index = m_firstValidCalibIndex + i;

					// x is taken relative to the first in-range point, which becomes the line's
					// anchor.
					double x = xSourceData[index] - sigmoidMidPoint;

					m_tmpLineLine[0] = 1;
					if (m_sloped)
						m_tmpLineLine[1] = x;

					m_lineFitter.addLine(m_tmpLineLine, ySourceData[index]);
				}
			}
			else
			{
				#region Not uniform x data
				double? mmm = null;
				for (int i = 0; i < nSourceData; i++)
				{
					double x = xSourceData[i];

					// Unordered data is filtered point by point, with both bounds inclusive.
					if (x >= min && x <= max)
					{
						if (!mmm.HasValue)
							mmm = x;

						m_tmpLineLine[0] = 1;
						if (m_sloped)
							m_tmpLineLine[1] = x - mmm.Value;

						m_lineFitter.addLine(m_tmpLineLine, ySourceData[i]);
					}
				}
				if (!mmm.HasValue)
					return null;
				sigmoidMidPoint = mmm.Value;
				#endregion
			}

			double[] aParams = m_lineFitter.solve();
			if (aParams == null)
				return null;

			if (m_sloped)
				return new Line(sigmoidMidPoint, aParams[0], aParams[1]);
			else
				return new Line(sigmoidMidPoint, aParams[0], 0);
		}

		/// <returns>The sigmoid design or null if the design is not possible (e.g. not enough sigmoid points). </returns>
		public SigmoidDesign CreateSigmoid(Range leftRange, Range rightRange,
													Line leftBaseline, Line rightBaseline,
													double midPoint)
		{
			// The midpoint must lie between the end of the left range and the start of the right
			// range, e.g. leftRange 0–4, rightRange 7–12, midpoint 5: radius min(1, 2) = 1, full
			// range 0–12.
			if (midPoint < leftRange.Max)
				return null;

			if (midPoint > rightRange.Min)
				return null;


			if (leftBaseline == null || rightBaseline == null)
				return null;

			// Sigmoid radius must fit into both baselines:
			double leftD = midPoint - leftRange.Max;
			double rightD = rightRange.Min - midPoint;
			double radius = Math.Min(leftD, rightD);

			return new SigmoidDesign(
				leftBaseline, rightBaseline, new Range(leftRange.Min, rightRange.Max), midPoint, radius);
		}

		/// <returns>The sigmoid design or null if the design is not possible (e.g. not enough sigmoid points). </returns>
		public SigmoidDesign CreateSigmoid(Range leftRange, Range rightRange,
													double midPoint)
		{
			if (midPoint < leftRange.Max)
				return null;

			if (midPoint > rightRange.Min)
				return null;

			Line leftBaseline = FitLine(leftRange);
			Line rightBaseline = FitLine(rightRange);
			if (leftBaseline == null || rightBaseline == null)
				return null;

			return CreateSigmoid(leftRange, rightRange, leftBaseline, rightBaseline, midPoint);
		}
	}
}
