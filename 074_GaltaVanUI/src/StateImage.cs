using System;
using System.Drawing;

namespace GaltaVan.UI
{
	/// <summary>Image of one state of a picture element, placed at its offset within the whole picture.</summary>
	public class StateImage : IDisposable
	{
		private readonly int x;
		private readonly int y;
		private Image image;

		public StateImage(int x, int y, Image image)
		{
			this.x = x;
			this.y = y;
			this.image = image;
		}

		public int X { get { return x; } }
		public int Y { get { return y; } }
		public Image Image { get { return image; } }

		/// <summary>Where the image lies within the whole picture.</summary>
		public Rectangle Bounds
		{
			get { return image == null ? new Rectangle(x, y, 0, 0) : new Rectangle(x, y, image.Width, image.Height); }
		}

		/// <summary>Draws the image at its offset from the given origin of the whole picture.</summary>
		public void draw(Graphics g, Point origin)
		{
			if (image != null)
				g.DrawImage(image, origin.X + x, origin.Y + y, image.Width, image.Height);
		}

		public void Dispose()
		{
			if (image != null)
			{
				image.Dispose();
				image = null;
			}
		}
	}
}
