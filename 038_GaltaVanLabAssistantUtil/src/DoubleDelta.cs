namespace GaltaVan.LabAssistant.Util
{
	using DoubleEx = GaltaVan.Util.DoubleEx;

	/// <summary>
	/// Turns a series of absolute values (usually times) into the steps between them. The first
	/// value after construction or reset gives a step of 0.
	/// </summary>
	public class DoubleDelta
	{
		private double lastValue = double.NaN;

		/// <summary>The last value given to delta; undefined before the first.</summary>
		public DoubleEx LastValue {
			get { return double.IsNaN(lastValue) ? DoubleEx.Undefined : new DoubleEx(lastValue); }
		}

		/// <summary>value less the previous value (0 for the first), and remembers value.</summary>
		public double delta(double value) {
			double result = Peek(value);
			lastValue = value;
			return result;
		}

		/// <summary>What delta(value) would return, without remembering value.</summary>
		public double Peek(double value) {
			return double.IsNaN(lastValue) ? 0 : value - lastValue;
		}

		/// <summary>Forgets the previous value.</summary>
		public void reset() {
			lastValue = double.NaN;
		}

		/// <summary>Takes over the state of src.</summary>
		public void Set(DoubleDelta src) {
			lastValue = src.lastValue;
		}
	}
}
