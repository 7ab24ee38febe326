/*
 * Filters equally spaced samples by direct convolution with a kernel given as a function of index
 * offset, and can memoize the kernel values. The public Filter passes either the memo's Value or
 * the raw function to the static O(n²) routine. That routine folds any kernel weight falling
 * outside the data onto the first and last samples. Subclasses built with the protected
 * constructor must set Function or Cache, exactly once, before filtering.
 */
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Util.Filter
{
	/// <summary>
	/// Summary description for ConvolutionFilter.
	/// </summary>
	public partial class ConvolutionFilter:IEquidistantFilter
	{
		private ConvolutionIndexFunction m_fn;
		private double m_negativeCoordWeight;
        private IndexFunctionCache m_cache;

		public ConvolutionFilter(ConvolutionIndexFunction fn, double negativeCoordWeight, bool doCache)
		{
			if (fn == null) 
				throw new System.ArgumentException("Function must not be null");
			m_fn = fn;
			m_negativeCoordWeight = negativeCoordWeight;
			if (doCache)
			{
				m_cache = new IndexFunctionCache(fn);
			}
		}

		/// <summary>
		/// Leaves no function set and uses weight 0.5, so the folded-off weight is split equally
		/// between the two ends.
		/// </summary>
		protected ConvolutionFilter()
		{
			m_negativeCoordWeight = 0.5;
		}

		protected ConvolutionIndexFunction Function
		{
			get
			{
				return m_fn;
			}
			set
			{
				if (value == null)
					throw new System.ArgumentException("Function must not be null");
				if (m_fn != null)
					throw new System.InvalidOperationException("Function has already been set");
				m_fn = value;
			}
		}

		protected IndexFunctionCache Cache
		{
			get
			{
				return m_cache;
			}
			// Setting the cache also sets the function from it, so the two never disagree. Both
			// setters refuse once a function exists.
			set
			{
				if (value == null)
					throw new System.ArgumentException("Function must not be null");
				if (m_fn != null)
					throw new System.InvalidOperationException("Function has already been set");
				m_fn = value.Fn;
				m_cache = value;
			}
		}

        public double[] Filter(double[] sourceData)
        {
            if (m_cache != null)
            {
                return Filter(sourceData, m_cache, m_negativeCoordWeight);
            }
            else
            {
                return Filter(sourceData, m_fn, m_negativeCoordWeight);
            }
        }

        /// <summary>
        /// Direct convolution, O(n squared). Weights falling outside the data are folded onto the
        /// first and last samples, assuming the negative side of the kernel sums to (1 - k(0)) times
        /// negativeCoordWeight and the positive side to the remainder, so a
        /// constant input stays constant.
        /// </summary>
        private static double[] Filter(double[] sourceData, ConvolutionIndexFunction convolutionFn, double negativeCoordWeight)
 
        {
            double[] destData = new double[sourceData.Length];
            for (int i = 0; i < sourceData.Length; i++)
            {
                double kSelf = convolutionFn(0);
                // Start summing up
                double val = sourceData[i]*kSelf;
                double lSum = 0;
                int j;
                for (j = 0; j < i; j++)
                {
                    double weight = convolutionFn(j - i);
                    lSum += weight;
                    val += sourceData[j]*weight;
                }
                double rSum = 0;
                for (j = i + 1; j < sourceData.Length; j++)
                {
                    double weight = convolutionFn(j - i);
                    rSum += weight;
                    val += sourceData[j]*weight;
                }
                // Compensate for ends
                double leftOverFlow = (1 - kSelf)*negativeCoordWeight;
                double startOverContribution = leftOverFlow - lSum;
                val += startOverContribution*sourceData[0];

                double rightOverFlow = (1 - kSelf)*(1 - negativeCoordWeight);
                double endOverContribution = rightOverFlow - rSum;
                val += endOverContribution*sourceData[sourceData.Length - 1];
                destData[i] = val;
            }
            return destData;
        }

        private static double[] Filter(double[] sourceData, IndexFunctionCache cache, double negativeCoordWeight)
        {
            // Wraps the cache's Value as a delegate so the same loop serves both paths; each
            // kernel offset is computed once for the life of the cache.
            return Filter(sourceData, new ConvolutionIndexFunction(cache.Value), negativeCoordWeight);
        }

        public static double[] Filter(double[] sourceData, ConvolutionIndexFunction fn)
        {
			return Filter(sourceData, fn, 0.5);
        }

		protected class IndexFunctionCache
		{
			internal readonly ConvolutionIndexFunction Fn;
			private double[] m_cachedEntries;

			public IndexFunctionCache(ConvolutionIndexFunction fn)
			{
				Fn = fn;
			}

			/// <summary>Fn(index), computed once per index (slots 0, -1, 1, -2, ...).</summary>
			internal double Value(int index)
			{
				// Interleaves offsets into one array: 0 -> 0, -1 -> 1, 1 -> 2, -2 -> 3, so offset
				// -3 uses slot 5.
				int slot = index >= 0 ? 2 * index : -2 * index - 1;
				if (m_cachedEntries == null || slot >= m_cachedEntries.Length)
				{
					int oldLength = m_cachedEntries == null ? 0 : m_cachedEntries.Length;
					// Grows to at least double the old length and fills new slots with NaN as the
					// not-yet-computed marker, so a kernel that returns NaN is recomputed on every
					// call.
					System.Array.Resize(ref m_cachedEntries, System.Math.Max(slot + 1, 2 * oldLength));
					for (int i = oldLength; i < m_cachedEntries.Length; i++)
						m_cachedEntries[i] = double.NaN;
				}
				if (double.IsNaN(m_cachedEntries[slot]))
					m_cachedEntries[slot] = Fn(index);
				return m_cachedEntries[slot];
			}
		}

		internal struct ConvolutionData
		{
			internal readonly int Start;
			internal readonly int Count;
			internal readonly double[] Data;
			internal readonly int Offset;
			internal ConvolutionData(int start, int count, double[] data, int offset)
			{
				Start = start;
				Count = count;
				Data = data;
				Offset = offset;
			}
		}
	}
}
