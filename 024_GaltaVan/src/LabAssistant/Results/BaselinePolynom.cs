/*
 * Represents a baseline as a polynomial in (x − xOffset) for one named column, with coefficients
 * stored lowest power first. Evaluation and integration both shift x by the offset before applying
 * them.
 */
using GaltaVan.LabAssistant.DataSets;

namespace GaltaVan.LabAssistant.Results {
	public class BaselinePolynom : BaselineFunction {

		double xOffset;
		double[] polynom;

		public BaselinePolynom(string columnName, double[] polynom, double xOffset) 
				: base(columnName)  {
			this.polynom = (double[])polynom.Clone();
			this.xOffset = xOffset;					
		}
	
		public BaselinePolynom(string columnName, double[] polynom) : this(columnName, polynom, 0.0) {}

		public int getDegree() {
			return polynom.Length - 1;
		}
		public double getXOffset() {
			return xOffset;
		}
		public double getCoefficient(int index) {
			return polynom[index];
		}
	

		#region BaselineFunction Members

		/// <summary>
		/// Builds each power from the previous one: with coefficients {1, 2} and offset 0, x = 3
		/// gives 1·1 + 2·3 = 7.
		/// </summary>
		public override double evaluate(double x) {
			x -= xOffset;
			double sum = 0.0;
			double curX = 1.0;
			for(int i=0; i < polynom.Length; i++) {
				sum += curX*polynom[i];
				curX *= x;
			}
			return sum;
		}

		/// <summary>
		/// Applies the exact antiderivative term by term, c_i·x^(i+1)/(i+1). For {1, 2} from 0 to 1
		/// the terms are 1 and 1, giving 2.
		/// </summary>
		public override double integrate(double from, double to) {
			from -= xOffset;
			to -= xOffset;
			double curFrom = 1.0;
			double curTo = 1.0;
			double sum = 0.0;
			for(int i=0; i < polynom.Length; i++) {				
				curFrom *= from;
				curTo *= to;
				sum += (curTo - curFrom)*polynom[i]/(i+1);
			}
			return sum;
		}
	
		#endregion
		#region BaselineFunction Members

		public double[] getPolynomCoefficients() {
			return polynom;
		}

		#endregion
	}
}
