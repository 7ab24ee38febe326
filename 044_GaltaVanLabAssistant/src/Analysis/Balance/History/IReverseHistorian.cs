/*
 * Declares a single operation, UnAge, that maps one representation array to another.
 */
namespace GaltaVan.LabAssistant.Analysis.Balance.History
{
	public interface IReverseHistorian
	{
		double[] UnAge(double[] rep);
	}
}
