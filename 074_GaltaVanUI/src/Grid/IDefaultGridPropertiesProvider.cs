using System.Drawing;

namespace GaltaVan.UI
{
	/// <summary>The grid's default pens, brushes and text colour, which a matrix's cell formats start from.</summary>
	public interface IDefaultGridPropertiesProvider
	{
		Pen IntermediateCellBrdr { get; }
		Pen DefaultBrdr { get; }
		Color ForeColor { get; }
		Brush DefaultCellPattern { get; }
		Brush OutsideCellPattern { get; }
		Brush IntermediateCellPattern { get; }
	}
}
