/*
 * Evaluator contracts that take ooTau values and return ExpSum or ExpSqSum results.
 */
namespace GaltaVan.LabAssistant.Util.Dynamics {
	public interface IExpSumEvaluator {
		ExpSum Evaluate(double ooTau);
	}

	public interface IExpSqSumEvaluator {
		ExpSqSum Evaluate(double ooTau1, double ooTau2);
	}
}
