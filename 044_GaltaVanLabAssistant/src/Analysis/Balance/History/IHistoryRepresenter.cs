/*
 * A factory builds one history representer per history id, and each representer takes input values
 * and computes a unit response.
 */
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Analysis.Balance.History;

namespace GaltaVan.LabAssistant.Analysis.Balance.History
{
	public interface IHistoryRepFactory
	{
		IHistoryRepresenter Create(IHistoryId id);
	}

	public interface IHistoryRepresenter
	{
		double[] Input(double value);
		double[] CalculateUnitResponse();
	}
}
