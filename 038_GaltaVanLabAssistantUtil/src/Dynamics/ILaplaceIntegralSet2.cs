/*
 * Variant lookup whose evaluators take ooTau arguments and return ExpSum or ExpSqSum results.
 */
namespace GaltaVan.LabAssistant.Util.Dynamics {
	internal interface ILaplaceIntegralSet2 {
		IExpSumEvaluator GetExpSum(int indexTau, int indexSource);

		IExpSqSumEvaluator GetExpSqSum(
			int indexTau1, int indexTau2,
			int indexSource1, int indexSource2
		);
	}
}
