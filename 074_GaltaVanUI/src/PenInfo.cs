using System;
using System.Drawing;

namespace GaltaVan.UI
{
	/// <summary>The colour and width of a pen, kept without a GDI+ pen.</summary>
	public class PenInfo
	{
		private Color color;
		private float width;

		public PenInfo(Color color, float width)
		{
			this.color = color;
			this.width = width;
		}

		public Color Color
		{
			get { return color; }
			set { color = value; }
		}

		public float Width
		{
			get { return width; }
			set { width = value; }
		}
	}
}
