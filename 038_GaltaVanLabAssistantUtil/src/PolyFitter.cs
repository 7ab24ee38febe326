using GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Util
{
	/// <summary>
	/// Least-squares polynomial through points added one by one: Solve gives the coefficients
	/// c[0] + c[1] x + ... + c[degree] x^degree.
	/// </summary>
	public class PolyFitter
	{
		private readonly int degree;
		private readonly LeastSquareFitter fitter;
		private readonly double[] line;

		public PolyFitter(int degree) {
			this.degree = degree;
			fitter = new LeastSquareFitter(degree + 1);
			line = new double[degree + 1];
		}

		/// <summary>Forgets the points added so far.</summary>
		public void BeginFit() {
			fitter.beginFit();
		}

		/// <summary>Adds the point (x, y).</summary>
		public void Add(double x, double y) {
			double power = 1;
			for (int i = 0; i <= degree; i++) {
				line[i] = power;
				power *= x;
			}
			fitter.addLine(line, y);
		}

		/// <summary>The coefficients, lowest power first; null when the points don't fix them.</summary>
		public double[] Solve() {
			return fitter.solve();
		}
	}
}
