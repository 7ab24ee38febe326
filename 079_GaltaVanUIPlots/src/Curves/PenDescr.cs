using System.Drawing;
using System.Drawing.Drawing2D;

using GaltaVan.Drawing;

namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// A pen described by its colour, its width in a physical unit and its dash style, so that
	/// it draws alike on screen and paper; CreatePen makes the pen for one graphics scale.
	/// </summary>
	[System.Serializable]
	public class PenDescr
	{
		public Color Color;
		/// <summary>Width in Unit; 0 draws the thinnest line of the device.</summary>
		public float Width;
		public GraphicsUnit Unit;
		public DashStyle DashStyle = DashStyle.Solid;

		public PenDescr(Color color, float width, GraphicsUnit unit)
		{
			Color = color;
			Width = width;
			Unit = unit;
		}

		public PenDescr(PenDescr other) : this(other.Color, other.Width, other.Unit)
		{
			DashStyle = other.DashStyle;
		}

		/// <summary>The width in the drawing units of the scale.</summary>
		public double GetWidth(GraphicsScale scale)
		{
			return scale == null ? Width : scale.Convert(Width, Unit);
		}

		public HybridPen CreatePen(GraphicsScale scale)
		{
			HybridPen pen = new HybridPen(Color, (float) GetWidth(scale));
			pen.ToPen().DashStyle = DashStyle;
			return pen;
		}
	}
}
