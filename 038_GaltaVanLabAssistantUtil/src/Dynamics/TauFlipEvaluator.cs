/*
 * Wraps another twin-tau evaluator and forwards each Evaluate call with its two time constants
 * swapped.
 */
namespace GaltaVan.LabAssistant.Util.Dynamics
{
	internal class TauFlipEvaluator : ITwinTauEvaluator
	{
		private readonly ITwinTauEvaluator m_twinTauEvaluator;
		public TauFlipEvaluator(ITwinTauEvaluator twinTauEvaluator)
		{
			m_twinTauEvaluator = twinTauEvaluator;
		}
		public double Evaluate(double tau1, double tau2)
		{
			return m_twinTauEvaluator.Evaluate(tau2, tau1);
		}
	}

}
