using System;

namespace GaltaVan.Util.StdMath.Optimizer
{
	/// <summary>
	/// Estimates the standard errors of fitted parameters from the curvature of the squared error
	/// at the fit: covariance = s² (JᵀJ)⁻¹, with J the derivatives of the equation residuals by
	/// the parameters and s² = chi-square / degrees of freedom. Free linear parameters that are
	/// not among the setters are fitted as well, so they count in the degrees of freedom.
	/// </summary>
	public class ErrorEstimator
	{
		private readonly LinearOptimizer linearOptimizer;
		private readonly ParameterSetter[] parameters;

		public ErrorEstimator(LinearOptimizer linearOptimizer, ParameterSetter[] parameters)
		{
			this.linearOptimizer = linearOptimizer;
			this.parameters = parameters;
		}

		public class ErrorEstimate
		{
			private readonly int ndf;
			private readonly double chiSquare;
			private readonly double[] errors;

			internal ErrorEstimate(int ndf, double chiSquare, double[] errors)
			{
				this.ndf = ndf;
				this.chiSquare = chiSquare;
				this.errors = errors;
			}

			/// <summary>Number of degrees of freedom: equations less fitted parameters.</summary>
			public int getNDF() { return ndf; }

			/// <summary>The sum of the squared residuals.</summary>
			public double getCHISQ() { return chiSquare; }

			/// <summary>The standard error of parameter index (NaN where it is undetermined).</summary>
			public double getEstimatedError(int index) { return errors[index]; }
		}

		/// <summary>The estimate at values, parallel to the setters.</summary>
		public ErrorEstimate estimateError(double[] values)
		{
			int nLinear = linearOptimizer.getNumParameters();
			double[] linearValues = new double[nLinear];
			for (int j = 0; j < nLinear; j++)
				linearValues[j] = linearOptimizer.getValue(j);
			int[] linearColumn = new int[nLinear];
			for (int j = 0; j < nLinear; j++)
				linearColumn[j] = -1;
			for (int i = 0; i < parameters.Length; i++)
			{
				int index = linearOptimizer.getLinearIndex(parameters[i]);
				if (index >= 0)
				{
					linearValues[index] = values[i];
					linearColumn[index] = i;
				}
				else
					parameters[i].Set(values[i]);
			}
			int nColumns = parameters.Length;
			for (int j = 0; j < nLinear; j++)
				if (linearColumn[j] < 0 && linearOptimizer.isFree(j))
					linearColumn[j] = nColumns++;

			linearOptimizer.update();
			double[] residuals = linearOptimizer.getResiduals(linearValues);
			int nEquations = residuals.Length;
			double chiSquare = LinearOptimizer.sumOfSquares(residuals);
			int ndf = nEquations - nColumns;

			double[][] jacobian = MatrixUtilities.createPrimitiveMatrix(nEquations, nColumns);
			for (int j = 0; j < nLinear; j++)
				if (linearColumn[j] >= 0)
					for (int e = 0; e < nEquations; e++)
						jacobian[e][linearColumn[j]] = linearOptimizer.getEquation(e)[j];
			for (int i = 0; i < parameters.Length; i++)
			{
				if (linearOptimizer.getLinearIndex(parameters[i]) >= 0)
					continue;
				double step = values[i] == 0 ? 1e-6 : 1e-6 * Math.Abs(values[i]);
				parameters[i].Set(values[i] + step);
				linearOptimizer.update();
				double[] shifted = linearOptimizer.getResiduals(linearValues);
				for (int e = 0; e < nEquations; e++)
					jacobian[e][i] = (shifted[e] - residuals[e]) / step;
				parameters[i].Set(values[i]);
			}
			linearOptimizer.update();

			double[][] curvature = MatrixUtilities.createPrimitiveMatrix(nColumns, nColumns);
			for (int a = 0; a < nColumns; a++)
				for (int b = 0; b < nColumns; b++)
					for (int e = 0; e < nEquations; e++)
						curvature[a][b] += jacobian[e][a] * jacobian[e][b];
			double variance = ndf > 0 ? chiSquare / ndf : double.NaN;
			double[] errors = new double[parameters.Length];
			for (int i = 0; i < parameters.Length; i++)
			{
				double[] unit = new double[nColumns];
				double[] column = new double[nColumns];
				unit[i] = 1;
				errors[i] = MatrixUtilities.getThreadInstance().solve(curvature, unit, column)
					? Math.Sqrt(variance * column[i]) : double.NaN;
			}
			return new ErrorEstimate(ndf, chiSquare, errors);
		}
	}
}
