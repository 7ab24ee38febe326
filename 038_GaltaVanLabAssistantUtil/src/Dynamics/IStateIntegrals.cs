/*
 * Evaluator contracts for one or two time constants. The plain forms take tau and return a double,
 * and the forms ending in 2 take ooTau and return an ExponentialValue.
 */
namespace GaltaVan.LabAssistant.Util.Dynamics {
    internal interface ITauEvaluator {
		double Evaluate(double tau1);
	}
    internal interface ITauEvaluator2 {
    	ExponentialValue Evaluate(double ooTau);
    }

	internal interface ITwinTauEvaluator {
		double Evaluate(double tau1, double tau2);
	}
	internal interface ITwinTauEvaluator2 {
		ExponentialValue Evaluate(double ooTau1, double ooTau2);
	}
}
