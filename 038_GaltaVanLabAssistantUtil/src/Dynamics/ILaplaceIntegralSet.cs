/*
 * Internal lookup of evaluators selected by tau and source indices: exponential sums, integrated
 * and squared sums, decay integrals, and decay convolutions. Single-tau evaluators return a double
 * for one tau, and twin-tau evaluators take two.
 */
namespace GaltaVan.LabAssistant.Util.Dynamics {
    internal interface ILaplaceIntegralSet {
        ITauEvaluator GetExpSum(int indexTau, int indexSource);

        ITauEvaluator GetIntExpSum(
            int indexTau, int indexSource1, int indexSource2
        );

		ITwinTauEvaluator GetExpSqSum(
			int indexTau1, int indexTau2,
			int indexSource1, int indexSource2
		);

		ITauEvaluator GetDecayIntegral(int indexTau, int indexSource);

		ITwinTauEvaluator GetDecayConvoIntegral(
			int indexTau1, int indexTau2, int indexSource
		);

		ITwinTauEvaluator GetDecayDecayIntegral(
			int indexTau1, int indexTau2
		);
    }
}
