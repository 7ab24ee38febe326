using System;

namespace GaltaVan.Util.StdMath
{
	/// <summary>
	/// Finds positions in a vector sorted ascending, and interpolates a second vector over it.
	/// The scan starts from the position found last, so walking forward through the data costs
	/// little; the vector may grow between calls.
	/// </summary>
	public class IncrementalVectorScanner
	{
		private IDoubleArray vector;
		private int hint;

		public IncrementalVectorScanner() {}

		public IncrementalVectorScanner(IDoubleArray vector) {
			setVector(vector);
		}

		public IncrementalVectorScanner(double[] vector) {
			setVector(vector);
		}

		/// <summary>Scans vector from now on.</summary>
		public void setVector(IDoubleArray vector) {
			this.vector = vector;
			hint = 0;
		}

		public void setVector(double[] vector) {
			setVector(new ArrayView(vector));
		}

		/// <summary>
		/// In ascending values, the index of the last element below x, so that
		/// values[index] &lt; x &lt;= values[index + 1]; -1 when no element is below x.
		/// </summary>
		public static int FindLastLower(double x, double[] values) {
			int low = -1, high = values.Length;
			while (high - low > 1) {
				int middle = (low + high) / 2;
				if (values[middle] < x)
					low = middle;
				else
					high = middle;
			}
			return low;
		}

		/// <summary>The index of the last element at most x, or -1 if every element is above x.</summary>
		public int findLastLower(double x) {
			int n = vector.Count;
			int i = Math.Min(Math.Max(hint, 0), n - 1);
			if (i < 0 || !(vector[0] <= x))
				return -1;
			while (i > 0 && !(vector[i] <= x))
				i--;
			while (i + 1 < n && vector[i + 1] <= x)
				i++;
			hint = i;
			return i;
		}

		/// <summary>The index of the first element at least x, or -1 if every element is below x.</summary>
		public int findFirstHigher(double x) {
			int n = vector.Count;
			if (n == 0 || !(vector[n - 1] >= x))
				return -1;
			int i = Math.Min(Math.Max(hint, 0), n - 1);
			while (i + 1 < n && !(vector[i] >= x))
				i++;
			while (i > 0 && vector[i - 1] >= x)
				i--;
			hint = i;
			return i;
		}

		/// <summary>
		/// y at x, linear between the neighbouring elements of the scanned vector and clamped to the
		/// first or last y outside it; NaN when the vector is empty.
		/// </summary>
		public double interpolate(IDoubleArray y, double x) {
			int n = Math.Min(vector.Count, y.Count);
			if (n == 0)
				return double.NaN;
			int i = findLastLower(x);
			if (i < 0)
				return y[0];
			if (i >= n - 1)
				return y[n - 1];
			double x0 = vector[i], x1 = vector[i + 1];
			if (x1 == x0)
				return y[i];
			return y[i] + (y[i + 1] - y[i]) * (x - x0) / (x1 - x0);
		}

		public double interpolate(double[] y, double x) {
			return interpolate(new ArrayView(y), x);
		}

		/// <summary>y at x, interpolated over the x vector as interpolate does.</summary>
		public static double interpolate(IDoubleArray x, IDoubleArray y, double at) {
			return new IncrementalVectorScanner(x).interpolate(y, at);
		}

		public static double interpolate(double[] x, double[] y, double at) {
			return new IncrementalVectorScanner(x).interpolate(y, at);
		}

		private class ArrayView : IDoubleArray
		{
			private readonly double[] array;
			internal ArrayView(double[] array) { this.array = array; }
			public int Count { get { return array.Length; } }
			public double this[int index] { get { return array[index]; } }
		}
	}
}
