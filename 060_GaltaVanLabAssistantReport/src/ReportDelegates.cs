using GaltaVan;
using GaltaVan.UI;
using GaltaVan.Drawing;

namespace GaltaVan.LabAssistant.Report {
	/// <summary>
	/// Raised when a layout object is moved.
	/// </summary>
	public delegate void LayoutObjectMoveEventHandler(object source, LayoutObjectMoveEventArgs e);

	public delegate void PaintInteriorHandler(object source, PaintInteriorEventArgs e);

	/// <summary>
	/// Used for painting the shadow of an interior, separate from the interior itself.
	/// </summary>
	public delegate void PaintInteriorShadowHandler(object source, PaintInteriorShadowEventArgs e);

	/// <summary>
	/// Calculates the rectangle a docked control occupies for a given transform.
	/// </summary>
	public delegate RectangleEx RectangleCalculator(TransformXY transform);
}
