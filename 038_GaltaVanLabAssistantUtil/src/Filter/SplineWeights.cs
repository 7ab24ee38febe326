using System;

namespace GaltaVan.LabAssistant.Util.Filter
{
	/// <summary>
	/// Gives the 3rd order poly pits.
	/// </summary>
	public class ThirdOrderPolySplineWeight : ISplineWeight
	{
		/// <summary>
		/// Gets the length of the whole spline.
		/// </summary>
		public int NumPoints 
		{
			get { return 4; }
		}
		/// <summary>
		/// Gets weight.
		/// </summary>
		public double GetWeight(double x, int index)
		{
			// Catmull-Rom style cubic weights for the four neighbours -1..2 at fraction x; for x
			// in [0,1] they sum to 1.
			double aone=x*x;
			double athree=aone*x;

			switch(index-1)
			{
				case -1:
					return -0.5*x + aone - 0.5*athree;
				case 0:
					return 1.0 - 2.5*aone + 1.5*athree;
				case 1:
					return 0.5*x + 2.0*aone - 1.5*athree;
				case 2:
					return -0.5*aone + 0.5*athree;
				default:
					return 0;
			}
		}
		/// <summary>
		/// Derivative of the weight is not supported.
		/// </summary>
		public double GetDWeightDX(double x, int index)
		{
			throw new NotSupportedException("Derivative is not supported by ThirdOrderPolySplineWeight.");
		}
	}

	/// <summary>
	/// Gives the cos pits.
	/// </summary>
	public class CosSplineWeight : ISplineWeight
	{
		private const double C=Math.PI/2;

		/// <summary>
		/// Gets the number of points it contains.
		/// </summary>
		public int NumPoints
		{
			get { return 4; }
		}

		/// <summary>
		/// Gets weight.
		/// </summary>
		public double GetWeight(double x, int index)
		{
			// A raised cosine over plus or minus 2 points; it is halved so that the overlapping
			// weights one point apart add to 1/2 at each x.
			double arg=x-index;
			if(arg<=-2 || arg>=2)
				return 0;
			double tmp=(1+Math.Cos(arg*C))*0.5;
			return tmp*0.5;
		}
		/// <summary>
		/// Gets derivative of thw weight.
		/// </summary>
		public double GetDWeightDX(double x, int index)
		{
			double arg=x-index;
			if(arg<=-2 || arg>=2)
				return 0;
			double tmp=-Math.Sin(arg*C)*C*0.5;
			return tmp*0.5;
		}
	}
}
