using GaltaVan.DataSets;
using GaltaVan.DataSets.Schema;
using GaltaVan.LabAssistant.DataSets;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra.Implementations
{
	/// <summary>
	/// How to shift an <see cref="IR2Evaluator"/>.
	/// </summary>
	public enum CoordShiftType
	{
		/// <summary>
		/// Shifting the coords by a constant.
		/// </summary>
		Shift,
		/// <summary>
		/// Relocating the coord by linear transformation.
		/// </summary>
		Relocation
	}

}
