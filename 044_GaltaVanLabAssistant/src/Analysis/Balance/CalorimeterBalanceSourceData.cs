/*
 * Holds two read-only curve references, a differential curve and a side-B curve, set once at
 * construction.
 */
namespace GaltaVan.LabAssistant.Analysis.Balance
{
	public class CalorimeterBalanceSourceData
	{
		public readonly CurveRef Differential;
		public readonly CurveRef SideB;

		public CalorimeterBalanceSourceData(CurveRef differential, CurveRef sideB)
		{
			this.Differential = differential;
			this.SideB = sideB;
		}
	}
}
