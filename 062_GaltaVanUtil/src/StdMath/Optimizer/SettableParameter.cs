namespace GaltaVan.Util.StdMath.Optimizer
{
	/// <summary>
	/// A model Parameter that is set through its ParameterSetter side; not valid until set.
	/// </summary>
	public class SettableParameter : Parameter, ParameterSetter
	{
		private double value;
		private bool valid;

		public void Set(double value) {
			this.value = value;
			valid = true;
		}

		public bool Valid { get { return valid; } }

		public double Value { get { return value; } }
	}
}
