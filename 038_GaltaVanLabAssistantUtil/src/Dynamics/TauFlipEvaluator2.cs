/*
 * Adapters that swap their two time-constant arguments before passing them to a wrapped evaluator.
 * This lets an evaluator written for (a, b) serve requests phrased as (b, a).
 */
namespace GaltaVan.LabAssistant.Util.Dynamics {
	class TauFlipEvaluator2 : ITwinTauEvaluator2{
		private readonly ITwinTauEvaluator2 m_twinTauEvaluator;
		public TauFlipEvaluator2(ITwinTauEvaluator2 twinTauEvaluator) {
			this.m_twinTauEvaluator = twinTauEvaluator;
		}
		public ExponentialValue Evaluate(double tau1, double tau2) {
			return m_twinTauEvaluator.Evaluate(tau2, tau1);
		}
	}

	class TauFlipExpSqSumEvaluator : IExpSqSumEvaluator {
		private readonly IExpSqSumEvaluator m_twinTauEvaluator;
		public TauFlipExpSqSumEvaluator(IExpSqSumEvaluator twinTauEvaluator) {
			this.m_twinTauEvaluator = twinTauEvaluator;
		}
		/// <summary>
		/// The arguments here are reciprocals of the time constants, swapped the same way.
		/// </summary>
		public ExpSqSum Evaluate(double ooTau1, double ooTau2) {
			return m_twinTauEvaluator.Evaluate(ooTau2, ooTau1);
		}
	}
}
