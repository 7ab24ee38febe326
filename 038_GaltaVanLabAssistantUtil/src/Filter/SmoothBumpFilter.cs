/*
 * Builds a convolution kernel from the bump exp(-1/(1-x²)), which is nonzero only for x strictly
 * between -1 and 1. The constructor sums the kernel once and stores the reciprocal in m_norm, so
 * the weights add to about 1.
 */
using System;

namespace GaltaVan.LabAssistant.Util.Filter
{
	/// <summary>
	/// Summary description for BumpFilter.
	/// </summary>
	public class SmoothBumpFilter : ConvolutionFilter
	{
		private readonly double m_indexToX; 
		private readonly SmoothBumpShift m_shift; 
		private readonly double m_xShift;

		private double m_norm;

		public SmoothBumpFilter(double bumpWidth, SmoothBumpShift shift)
		{
			// Maps the bump onto x in (-1, 1). With bumpWidth 10 and no shift, index 5 gives x =
			// 1, which already returns 0.
			this.m_indexToX = 2 / bumpWidth;
			this.m_shift = shift;

			switch(shift)
			{
				case SmoothBumpShift.Positive:
					this.m_xShift = - 1;
					break;
				case SmoothBumpShift.Negative:
					this.m_xShift = 1;
					break;
				default:
					this.m_xShift = 0;
					break;
			}

			this.Function = delegate(int index)
			{
				return EvalConvolution(index);
			};

			int m = (int) Math.Ceiling(bumpWidth / 20000);
			int n = 10000;

			if(n > bumpWidth / 2)
			{
				// Estimate width
				n = (int) Math.Ceiling(bumpWidth / 2);
			}
			
			// m_norm must be 1 while the sum is taken, because EvalConvolution multiplies by it.
			m_norm = 1; // Dummy
			double dataSum = EvalConvolution(0);
			double sum = 0;
			
			// eval half of the bump, makes it periodical!
			for(int j = 1; j <= n; j++)
			{
				sum += EvalConvolution(m_shift == SmoothBumpShift.Negative ? -j : j);
			}

			// The one-sided sum is doubled and added to the centre value.
			dataSum += (sum * 2 * m);
			
			m_norm = 1 / dataSum;
		}
		
		public SmoothBumpFilter(double bumpWidth) : this(bumpWidth, SmoothBumpShift.Symmetric)
		{

		}
		
		private double EvalConvolution(int index)
		{	
			double ind = index * m_indexToX + m_xShift;

			if(ind <= - 1 || ind >= 1)
			{
				return 0;
			}

			double cratch = Math.Exp(-1 / (1 - ind * ind));
			if(double.IsNaN(cratch))
			{
				return 0;
			}

			return cratch * m_norm;
		}

	}
}
