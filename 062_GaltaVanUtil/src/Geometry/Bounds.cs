namespace GaltaVan.Util
{
	/// <summary>
	/// The least and greatest of a set of values, filled in by include or set directly; isValid
	/// tells whether any value has been taken in.
	/// </summary>
	public class Bounds
	{
		public double min;
		public double max;
		public bool isValid;

		/// <summary>Bounds that hold no value yet.</summary>
		public Bounds() {}

		/// <summary>The bounds from min to max.</summary>
		public Bounds(double min, double max) {
			this.min = min;
			this.max = max;
			isValid = true;
		}

		/// <summary>Widens the bounds to take in v; NaN is skipped.</summary>
		public void include(double v) {
			if (double.IsNaN(v))
				return;
			if (!isValid) {
				min = max = v;
				isValid = true;
			} else if (v < min) {
				min = v;
			} else if (v > max) {
				max = v;
			}
		}
	}
}
