/*
 * Contract for a symmetric function of x, plus the shift choices for bumps.
 */
using GaltaVan.LabAssistant.Util;

namespace GaltaVan.LabAssistant.Util.Filter {
	public interface ISymmetricFunction {
		double Evaluate(double x);
	}

	public enum SmoothBumpShift { Symmetric, Positive, Negative }

}
