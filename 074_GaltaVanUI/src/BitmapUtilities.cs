using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace GaltaVan.UI
{
	/// <summary>Cuts, pastes and masks bitmaps (for pictures made of state images).</summary>
	public static class BitmapUtilities
	{
		/// <summary>A new bitmap of the part of the source in the rectangle (parts outside the source stay transparent).</summary>
		public static Bitmap Cut(Bitmap source, Rectangle rect)
		{
			Bitmap result = new Bitmap(Math.Max(1, rect.Width), Math.Max(1, rect.Height));
			using (Graphics g = Graphics.FromImage(result))
			{
				g.CompositingMode = CompositingMode.SourceCopy;
				g.DrawImage(source, new Rectangle(0, 0, rect.Width, rect.Height), rect, GraphicsUnit.Pixel);
			}
			return result;
		}

		/// <summary>
		/// Draws the source onto the destination at the point and gives the destination back. With
		/// blend, the source's transparent pixels let the destination show through; without, its
		/// pixels replace the destination's as they are.
		/// </summary>
		public static Bitmap Paste(Bitmap destination, Bitmap source, Point location, bool blend)
		{
			using (Graphics g = Graphics.FromImage(destination))
			{
				g.CompositingMode = blend ? CompositingMode.SourceOver : CompositingMode.SourceCopy;
				g.DrawImage(source, new Rectangle(location, source.Size), new Rectangle(Point.Empty, source.Size), GraphicsUnit.Pixel);
			}
			return destination;
		}

		/// <summary>
		/// The part of the source in sourceRect, with every pixel made transparent where the mask,
		/// placed at maskOffset within that part, shows its background: the colour of its top left
		/// pixel, or no pixel at all.
		/// </summary>
		public static Bitmap CreateTransparentBitmap(Bitmap source, Rectangle sourceRect, Bitmap mask, Point maskOffset)
		{
			Bitmap result = Cut(source, sourceRect);
			Color background = mask.GetPixel(0, 0);
			for (int y = 0; y < result.Height; y++)
			{
				for (int x = 0; x < result.Width; x++)
				{
					int mx = x - maskOffset.X, my = y - maskOffset.Y;
					bool inside = mx >= 0 && my >= 0 && mx < mask.Width && my < mask.Height;
					if (!inside || mask.GetPixel(mx, my).ToArgb() == background.ToArgb())
						result.SetPixel(x, y, Color.Transparent);
				}
			}
			return result;
		}
	}
}
