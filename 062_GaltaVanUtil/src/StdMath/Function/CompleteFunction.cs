namespace GaltaVan.Util.StdMath.Function
{
	/// <summary>
	/// A SimpleFunction defined everywhere by one formula: a single interval over the whole real
	/// line that hands evaluation on to evaluateCompleteFunction.
	/// </summary>
	public abstract class CompleteFunction : SimpleFunction
	{
		private class CompleteInterval : Interval
		{
			private readonly CompleteFunction owner;

			internal CompleteInterval(CompleteFunction owner)
				: base(double.NegativeInfinity, true, double.PositiveInfinity, true) {
				this.owner = owner;
			}

			public override double evaluate(double x) {
				return owner.evaluateCompleteFunction(x);
			}
		}

		protected CompleteFunction() {
			intervals = new Interval[] { new CompleteInterval(this) };
		}

		/// <summary>The value at x.</summary>
		protected abstract double evaluateCompleteFunction(double x);
	}
}
