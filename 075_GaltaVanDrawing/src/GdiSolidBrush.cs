using System;
using System.Drawing;

namespace GaltaVan.Drawing
{
	/// <summary>A GDI brush of one colour.</summary>
	public class GdiSolidBrush : GdiBrush
	{
		public GdiSolidBrush(Color color) : base(new SolidBrush(color))
		{
		}
	}
}
