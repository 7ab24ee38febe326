using System;

namespace GaltaVan.Util.StdMath
{
	/// <summary>
	/// The residuals of a model at one set of parameters, as a MultiParameterFunction returns them
	/// to a solver. Illegal marks parameters where the model is not defined: it has no residuals
	/// and an infinite squared error, so a minimiser never accepts it.
	/// </summary>
	public class ErrorVector
	{
		/// <summary>The result for parameters outside the model's domain.</summary>
		public static readonly ErrorVector Illegal = new ErrorVector(null, 0);

		private readonly double[] array;
		private readonly int count;

		/// <summary>All of errors are residuals.</summary>
		public ErrorVector(double[] errors) : this(errors, errors == null ? 0 : errors.Length) {}

		/// <summary>The first count entries of errors are residuals (the array may be longer).</summary>
		public ErrorVector(double[] errors, int count) {
			this.array = errors;
			this.count = count;
		}

		/// <summary>The residuals (their first Count entries); null for Illegal.</summary>
		public double[] Array { get { return array; } }

		/// <summary>Number of residuals.</summary>
		public int Count { get { return count; } }

		/// <summary>True unless this marks parameters outside the model's domain.</summary>
		public bool IsLegal { get { return array != null; } }

		/// <summary>The sum of the squared residuals; +infinity for Illegal.</summary>
		public double SumSqError() {
			if (array == null)
				return double.PositiveInfinity;
			double sum = 0;
			for (int i = 0; i < count; i++)
				sum += array[i] * array[i];
			return sum;
		}
	}
}
