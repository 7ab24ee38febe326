namespace GaltaVan.Util.StdMath
{
	/// <summary>A Parameter that always has one value.</summary>
	public class NumericConstant : Parameter
	{
		private readonly double value;

		public NumericConstant(double value) {
			this.value = value;
		}

		public double Value { get { return value; } }
	}
}
