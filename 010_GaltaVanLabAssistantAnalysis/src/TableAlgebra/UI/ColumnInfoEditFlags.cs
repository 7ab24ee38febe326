using System;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra.UI
{
	/// <summary>Which column settings a calculated table's properties editor lets the user change.</summary>
	[Flags]
	public enum ColumnInfoEditFlags
	{
		None = 0,
		DataInfo = 1,
		CoordInfo = 2,
		Unit = 4,
		All = DataInfo | CoordInfo | Unit
	}
}
