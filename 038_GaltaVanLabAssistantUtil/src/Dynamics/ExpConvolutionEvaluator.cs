/*
 * Smooths a series y(t) that has irregular time steps with a first-order exponential filter. It
 * caches the result at each sample, so later queries only process new samples. Each cached value
 * also carries its derivative with respect to 1/TimeConstant, so a small change of the time
 * constant is answered by a first-order correction rather than a rebuild. EvaluateIndex owns the
 * cache, and both EvaluateTime overloads build on it by interpolation; the interval form averages
 * by the trapezoid rule.
 */
using System;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Util.Dynamics
{
	/// <summary>
	/// Summary description for ExpConvolutionEvaluator.
	/// </summary>
	public class ExpConvolutionEvaluator
	{
		/// <summary>
		/// Largest relative change of the time constant, 0.1 %, for which the derivative correction
		/// is still used instead of a rebuild.
		/// </summary>
		private const double ThresholdPerturbationInvalidation = 1e-3;

		private DoubleArrayHistory m_sourceHistory;
		private IDoubleArray m_timeVec;
		private IDoubleArray m_yVec;
		private IncrementalVectorScanner m_timeScanner;
		private double m_timeConstant;
		private bool m_isCacheValid;
		private bool m_isPerturbedCacheValid;
		private double m_cacheTimeConstant;
		private double m_cachePerturbDelta;
		private int m_numCacheEntries;
		/// <summary>
		/// Smoothed values and their derivatives with respect to 1/m_cacheTimeConstant, valid for
		/// the first m_numCacheEntries samples.
		/// </summary>
		private double[] m_cacheEntries = new double[0];
		private double[] m_cacheDiffEntries = new double[0];

		public ExpConvolutionEvaluator()
		{
		}

		public ExpConvolutionEvaluator(double timeConstant)
		{
			TimeConstant = timeConstant;
		}

		public ExpConvolutionEvaluator(IDoubleArray timeVec, IDoubleArray yVec)
		{
			m_timeVec = timeVec;
			m_yVec = yVec;
			m_timeScanner = new IncrementalVectorScanner(m_timeVec);
		}

		public ExpConvolutionEvaluator(IDoubleArray timeVec, IDoubleArray yVec, double timeConstant)
		{
			m_timeVec = timeVec;
			m_yVec = yVec;
			m_timeScanner = new IncrementalVectorScanner(m_timeVec);
			TimeConstant = timeConstant;
		}

		public void InvalidateCache()
		{
			m_isCacheValid = false;
			m_isPerturbedCacheValid = false;
		}

		public DoubleArrayHistory SourceHistory
		{
			get
			{
				return m_sourceHistory;
			}
			set
			{
				if (m_sourceHistory == value)
					return;
				// A history with the same time and y vectors keeps the current cache and scanner.
				if ((m_sourceHistory != null) && (value != null)
					&& (m_sourceHistory.TimeVec == value.TimeVec) 
					&& (m_sourceHistory.YVec == value.YVec))
				{
					return;
				}
				m_sourceHistory = value;
				m_timeVec = (m_sourceHistory != null) ? m_sourceHistory.TimeVec : null;
				m_yVec = (m_sourceHistory != null) ? m_sourceHistory.YVec : null;
				m_timeScanner = (m_sourceHistory != null) ? new IncrementalVectorScanner(m_timeVec) : null;
				InvalidateCache();
			}
		}

		public double TimeConstant
		{
			get
			{
				return m_timeConstant;
			}
			set
			{
				if (m_timeConstant == value)
				{
					return;
				}
				if (value < 0)
				{
					throw new System.ArgumentException("Time constant must be positive");
				}
				m_timeConstant = value;
				m_isCacheValid = false;
				// Example: a cache built at 10 and a new value of 10.005 change the ratio by
				// 0.0005, so the correction stays in use with delta 1/10.005 - 1/10, about
				// -0.00005. Before any cache exists m_cacheTimeConstant is 0, the ratio change is
				// 1 and the perturbed cache is dropped.
				if (Math.Abs(m_cacheTimeConstant/m_timeConstant -1) > ThresholdPerturbationInvalidation)
				{
					m_isPerturbedCacheValid = false;
				}
				m_cachePerturbDelta = 1/m_timeConstant - 1/m_cacheTimeConstant;
			}
		}

		private void EnsureArraySize()
		{
			int numData = m_timeVec.Count;
			if (numData >= m_cacheEntries.Length)
			{
				// For example, 10 samples give room for 20. AppendCache then resumes from the last
				// cached entry, so the growth must keep the earlier entries.
				int newArraySize = m_timeVec.Count*3/2 + 5;

				m_cacheEntries = MemUtilities.realloc(m_cacheEntries, newArraySize);
				m_cacheDiffEntries = MemUtilities.realloc(m_cacheDiffEntries, newArraySize);
			}
		}

		private void AppendCache()
		{
			EnsureArraySize();
			int nNumDataPoints = m_timeVec.Count;
			if (nNumDataPoints > 0)
			{
				double invTimeConstant = 1/m_cacheTimeConstant;
				double cacheVal;
				double diffCacheVal;
				double prevTime;
				// A fresh cache starts at 0 with prevTime at the first sample, so the first step
				// has zero length, k is 1 and entry 0 stays 0.
				if (m_numCacheEntries > 0)
				{
					cacheVal = m_cacheEntries[m_numCacheEntries - 1];
					diffCacheVal = m_cacheDiffEntries[m_numCacheEntries - 1];
					prevTime = m_timeVec[m_numCacheEntries - 1];
				}
				else
				{
					cacheVal = 0;
					diffCacheVal = 0;
					prevTime = m_timeVec[0];
				}

				for (int i = m_numCacheEntries; i < nNumDataPoints; i++)
				{
					double curTime = m_timeVec[i];
					double curVal = m_yVec[i];

					double deltaTime = prevTime - curTime;

					double k = Math.Exp(deltaTime*invTimeConstant);
					// Note k = expFactor^(deltaTime*invTimeConstant)
					cacheVal = cacheVal*k + curVal*(1 - k);
					// With a = 1/tau, dk/da = -dt*k, and curVal minus the new cacheVal equals k
					// times curVal minus the old one, so this line is exactly the derivative of
					// the update above with respect to a.
					diffCacheVal = diffCacheVal*k + (curTime - prevTime)*(curVal - cacheVal);

					m_cacheEntries[i] = cacheVal;
					m_cacheDiffEntries[i] = diffCacheVal;
					prevTime = curTime;
				}
			}
			m_numCacheEntries = nNumDataPoints;

			// The plain cache is valid only if the time constant has not changed since the
			// rebuild; otherwise the perturbation correction stays in use.
			m_isCacheValid = (m_cacheTimeConstant == m_timeConstant);
			m_isPerturbedCacheValid = true;
		}

		private void UpdateCache()
		{
			m_numCacheEntries = 0;
			m_cacheTimeConstant = m_timeConstant;
			m_cachePerturbDelta = 0;
			AppendCache();
		}

		/// <summary>
		/// Expects 0 &lt;= index &lt; source count. A stale cache is rebuilt, and a grown source is
		/// appended at the cached time constant. When the time constant moved within the threshold,
		/// the result is cache + delta * derivative.
		/// </summary>
		public double EvaluateIndex(int index)
		{
			if (!m_isPerturbedCacheValid
				&& !m_isCacheValid)
			{
				UpdateCache();
			}
			if (index >= m_numCacheEntries)
			{
				AppendCache();
			}
			if (m_isCacheValid)
			{
				return m_cacheEntries[index];
			}
			else
			{
				return m_cacheEntries[index]
					+ m_cachePerturbDelta*m_cacheDiffEntries[index];
			}
		}

		/// <summary>
		/// Interpolates linearly between the samples around x; for example, values 1 and 3 at times
		/// 0 and 2 give 1.5 at x = 0.5. Returns NaN when the scanner finds no lower sample or x
		/// lies past the last one.
		/// </summary>
		public double EvaluateTime(double x)
		{
			// First, hack and slash the closes entry
			int lowerIndex = m_timeScanner.findLastLower(x);
			if (lowerIndex < 0)
				return double.NaN;
			double lowerTime = m_timeVec[lowerIndex];
			double lowerCache = EvaluateIndex(lowerIndex);
			if (lowerTime == x)
			{
				return EvaluateIndex(lowerIndex);
			}

			int higherIndex = lowerIndex + 1;
			if (higherIndex >= m_timeVec.Count)
				return double.NaN;
			double higherTime = m_timeVec[higherIndex];
			double higherCache = EvaluateIndex(higherIndex);

			return lowerCache + (higherCache - lowerCache)*(x - lowerTime)/(higherTime - lowerTime);
		}

		/// <summary>
		/// Returns the mean of the interpolated curve over [start, end], or NaN without samples or
		/// when the interval lies wholly outside them. start is clamped to the first sample.
		/// </summary>
		public double EvaluateTime(double start, double end)
		{
			if (m_timeVec.Count == 0)
			{
				return double.NaN;
			}
			if (end < m_timeVec[0]
				|| start > m_timeVec[m_timeVec.Count - 1])
			{
				return double.NaN;
			}
			if (start < m_timeVec[0])
			{
				start = m_timeVec[0];
			}
			if (start == end)
			{
				return EvaluateTime(start);
			}

			int lowerIndex = m_timeScanner.findLastLower(start);
			int higherIndex = m_timeScanner.findFirstHigher(end);
			if (higherIndex < 0)
				return double.NaN;
			if (lowerIndex == higherIndex)
			{
				double startVal = EvaluateTime(start);
				double endVal = EvaluateTime(end);
				return(startVal + endVal)*0.5;
			}
			else
			{
				// xSum accumulates trapezoid areas between consecutive sample times, cut off at
				// end, and xWSum their widths, so the quotient is the average height.
				double xSum = 0, xWSum = 0;
				double xLast = start;
				double yLast = EvaluateTime(start);
				for (int i = lowerIndex + 1; i < m_timeVec.Count; i++)
				{
					double curTime = m_timeVec[i];
					double curX;
					if (curTime < end)
						curX = curTime;
					else
						curX = end;
					double curY = EvaluateTime(curX);

					double deltaX = curX - xLast;
					xWSum += deltaX;
					xSum += deltaX*(yLast + curY)*0.5;
					xLast = curX;
					yLast = curY;
					if (curX >= end)
						break;
				}
				return xSum/xWSum;
			}
		}
	}

}
