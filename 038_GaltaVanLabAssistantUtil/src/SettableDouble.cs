namespace GaltaVan.LabAssistant.Util
{
	/// <summary>
	/// A double that is not valid until it is first set.
	/// </summary>
	public class SettableDouble
	{
		private double value;
		private bool valid;

		public void Set(double value) {
			this.value = value;
			valid = true;
		}

		/// <summary>The value last set.</summary>
		public double Get() {
			return value;
		}

		/// <summary>True once a value has been set.</summary>
		public bool isValid() {
			return valid;
		}
	}
}
