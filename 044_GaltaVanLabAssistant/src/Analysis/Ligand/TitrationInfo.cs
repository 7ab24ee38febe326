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
		Immediate,
		/// <summary>
		/// The name that the binding simulation gives No: nothing leaves the vessel, so the weight
		/// of its first contents stays fixed while the injections add to its volume.
		/// </summary>
		Weight = No
	}
	#endregion

	#region TableMethod

	/// <summary>
	/// A callback that takes one table value and returns nothing.
	/// </summary>
	internal delegate void TableMethod(GaltaVan.DataSets.TableValue table);
	#endregion

}
