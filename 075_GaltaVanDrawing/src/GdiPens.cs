using System;
using System.Drawing;

namespace GaltaVan.Drawing
{
	/// <summary>Shared cosmetic pens of the plain colours.</summary>
	public static class GdiPens
	{
		public static readonly GdiPen White = new GdiPen(Color.White, 0);
		public static readonly GdiPen Black = new GdiPen(Color.Black, 0);
	}
}
