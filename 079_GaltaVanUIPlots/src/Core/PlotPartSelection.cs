using System;
using System.Drawing;

using GaltaVan.Drawing;

namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// Marks selected plot parts: createSelectionBitmap draws the parts into a mask the size of
	/// the plot part area; drawSelectionBitmap paints the mask's pixels, widened by a pixel, in
	/// a colour over the plot.
	/// </summary>
	public class PlotPartSelection : IDisposable
	{
		private readonly Plot plot;
		private Bitmap mask;
		private Rectangle maskArea;

		public PlotPartSelection(Plot plot)
		{
			this.plot = plot;
		}

		public void createSelectionBitmap(PlotPart[] parts)
		{
			Dispose();
			maskArea = plot.PlotPartArea;
			if (maskArea.Width <= 0 || maskArea.Height <= 0)
				return;
			mask = new Bitmap(maskArea.Width, maskArea.Height);
			using (Graphics g = Graphics.FromImage(mask))
			{
				g.Clear(Color.Transparent);
				g.TranslateTransform(-maskArea.Left, -maskArea.Top);
				using (HybridGraphics hg = new HybridGraphics(g, GraphicsType.Normal))
				{
					foreach (PlotPart part in parts)
						if (part != null)
							part.draw(hg, maskArea);
				}
			}
		}

		public void drawSelectionBitmap(HybridGraphics g, Color color)
		{
			if (mask == null)
				return;
			using (Brush brush = new SolidBrush(color))
			{
				for (int y = 0; y < mask.Height; y++)
					for (int x = 0; x < mask.Width; x++)
						if (mask.GetPixel(x, y).A != 0)
							g.Graphics.FillRectangle(brush, maskArea.Left + x - 1, maskArea.Top + y - 1, 3, 3);
			}
		}

		public void Dispose()
		{
			if (mask != null)
			{
				mask.Dispose();
				mask = null;
			}
		}
	}
}
