/*
 * Creates a SolidBrush of one colour through the base class, which owns and disposes it, and keeps
 * that colour readable.
 */
using System;
using System.Drawing;

namespace GaltaVan.Drawing
{
	/// <summary>A brush of one colour.</summary>
	public class HybridSolidBrush : HybridBrush
	{
		private readonly Color color;

		public HybridSolidBrush(Color color) : base(new SolidBrush(color))
		{
			this.color = color;
		}

		public Color Color
		{
			get { return color; }
		}
	}
}
