/*
 * Read-only carriers that BoxPreviewControl fills when it raises its interior events. They carry
 * the graphics to draw with, the clip rectangle and the interior rectangle in pixels. Only this
 * assembly can construct them.
 */
using System.Drawing;
using GaltaVan.Drawing;

namespace GaltaVan.LabAssistant.Report
{
    public struct PaintInteriorEventArgs
	{
		private HybridGraphics g;
		private Rectangle clipRect;
		private RectangleF interiorRect;
		internal PaintInteriorEventArgs(HybridGraphics g, Rectangle clipRect, RectangleF interiorRect)
		{
			this.g = g;
			this.clipRect = clipRect;
			this.interiorRect = interiorRect;
		}

		internal HybridGraphics Graphics
		{
			get { return g; }
		}

		internal Rectangle ClipRect
		{
			get { return clipRect; }
		}

		internal RectangleF InteriorRect
		{
			get { return interiorRect; }
		}
	}

	public struct PaintInteriorShadowEventArgs
	{
		private HybridGraphics g;
		private Rectangle clipRect;
		private RectangleF interiorRect;
		private Color color;
		/// <summary>
		/// Adds the shadow colour. The event is raised only for non-opaque boxes, so subscribers
		/// get alpha-64 black to match the box's shadow.
		/// </summary>
		internal PaintInteriorShadowEventArgs(HybridGraphics g, Rectangle clipRect, RectangleF interiorRect, Color color)
		{
			this.g = g;
			this.clipRect = clipRect;
			this.interiorRect = interiorRect;
			this.color = color;
		}

		internal HybridGraphics Graphics
		{
			get { return g; }
		}

		internal Rectangle ClipRect
		{
			get { return clipRect; }
		}

		internal RectangleF InteriorRect
		{
			get { return interiorRect; }
		}

		internal Color Color
		{
			get { return color; }
		}
	}
}
