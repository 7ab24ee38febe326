using GaltaVan.LabAssistant.Analysis.TableAlgebra;

namespace GaltaVan.LabAssistant.UI.Plots
{
	/// <summary>
	/// A fit interactor whose fitted function can be subtracted from the source data: it makes
	/// the table of the source less the fit (null when the fit's parameters are not valid).
	/// </summary>
	public interface IInteractiveFitSubtractionExtension
	{
		ResidualTable CreateResidualTable(TableSourcePair source, InteractiveFitResults results);
	}
}
