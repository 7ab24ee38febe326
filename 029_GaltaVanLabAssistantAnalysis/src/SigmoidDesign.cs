using System;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Analysis
{
	/// <summary>
	/// The fitted left and right baselines, the span they cover, and the step centre and radius.
	/// </summary>
	public class SigmoidDesign
	{
		public readonly Line LeftBaseline;
		public readonly Line RightBaseline;

		/// <summary>
		/// The full range of the inputted data, from the leftest point of inputted left baseline 
		/// to the rightest point of the inputted right baseline.
		/// </summary>
		public readonly Range FullRange;

		public readonly double SigmoidMidPoint;
		/// <summary>
		/// Half the width of the transition zone. It never reaches into either baseline range.
		/// </summary>
		public readonly double SigmoidRadius;

		public SigmoidDesign(
			Line leftBaseline, Line rightBaseline, Range fullRange,
			double midPoint, double radius)
		{
			LeftBaseline = leftBaseline;
			RightBaseline = rightBaseline;
			FullRange = fullRange;
			SigmoidMidPoint = midPoint;
			SigmoidRadius = radius;
		}
	}

	/// <summary>
	/// Enumerates the predefined sigmoid function shapes.
	/// </summary>
	public enum StockSigmoidFunctionType
	{
		Logistic,
		Pythagorean,
		Change,
		LogisticSigmoid = Logistic,
		PythagoreanSigmoid = Pythagorean
	}

	/// <summary>
	/// Enumerates the kinds of twin exponential functions.
	/// </summary>
	public enum TwinExponentialType
	{
		Eternal,
		Pulse,
		SlopedPulse,
		// The names 028's fitters use: the eternal form has no trigger before which it is zero, and
		// the two pulse forms are the peak-shaped ones.
		HasTrigger = Eternal,
		PositivePeakPlusConstant = Pulse,
		GaussianPlusConstant = SlopedPulse
	}
}
