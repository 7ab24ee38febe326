using System;

namespace GaltaVan.Util.StdMath
{
	/// <summary>
	/// Rates a least-squares minimum of a MultiParameterFunction's residuals: the sum of squared
	/// residuals, the degrees of freedom (residuals less parameters) and each parameter's standard
	/// error, sqrt(C_ii * S / NDF) with C from CovarianceCalculator over the given steps.
	/// </summary>
	public class MinimumAnalyser
	{
		/// <summary>What AnalyseMinimum finds.</summary>
		public class Analysis
		{
			private readonly int ndf;
			private readonly double squareErrSum;
			private readonly double[] errors;
			private readonly double[][] covariance;

			internal Analysis(int ndf, double squareErrSum, double[] errors, double[][] covariance) {
				this.ndf = ndf;
				this.squareErrSum = squareErrSum;
				this.errors = errors;
				this.covariance = covariance;
			}

			/// <summary>Number of residuals less number of parameters.</summary>
			public int NDF { get { return ndf; } }
			/// <summary>Sum of the squared residuals at the minimum.</summary>
			public double SquareErrSum { get { return squareErrSum; } }
			/// <summary>Standard error of each parameter.</summary>
			public double[] Errors { get { return errors; } }
			/// <summary>The covariance matrix of the parameters (times the residual variance).</summary>
			public double[][] Covariance { get { return covariance; } }
		}

		private class SquareSum : MinimizedFunction
		{
			private readonly MultiParameterFunction function;

			internal SquareSum(MultiParameterFunction function) {
				this.function = function;
			}

			public double evaluate(double[] parameters) {
				return function.evaluate(parameters).SumSqError();
			}
		}

		private readonly MultiParameterFunction function;
		private readonly double[] steps;

		public MinimumAnalyser(MultiParameterFunction function, double[] steps) {
			this.function = function;
			this.steps = steps;
		}

		/// <summary>Rates the minimum at parameters.</summary>
		public Analysis AnalyseMinimum(double[] parameters) {
			ErrorVector ev = function.evaluate(parameters);
			int ndf = ev.Count - parameters.Length;
			double sum = ev.SumSqError();
			double[][] cov = new CovarianceCalculator(new SquareSum(function), steps).calculateCovarianceMatrix(parameters);
			double[] errors = new double[parameters.Length];
			for (int i = 0; i < errors.Length; i++)
				errors[i] = Math.Sqrt(cov[i][i] * sum / ndf);
			return new Analysis(ndf, sum, errors, cov);
		}
	}
}
