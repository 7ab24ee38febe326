using GaltaVan.LabAssistant.Analysis.ChemModel;

namespace GaltaVan.LabAssistant.Analysis.Ligand
{
	#region FixVolume

	/// <summary>
	/// Sets whether volume is fixed: not at all, delayed, or at once.
	/// </summary>
	internal enum FixVolume
	{
		No,
		Delayed,
		Immediate
	}
	#endregion

	#region TableMethod

	/// <summary>
	/// A callback that takes one table value and returns nothing.
	/// </summary>
	internal delegate void TableMethod(GaltaVan.DataSets.TableValue table);
	#endregion

}
