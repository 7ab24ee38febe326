/*
 * Holds the four int margins of a rectangle in public fields. They are set by the four-argument
 * constructor or later by Set; the parameterless constructor leaves all four at zero.
 */
using System;

namespace GaltaVan.UI
{
	/// <summary>The four margins of a rectangle.</summary>
	public class Margins
	{
		public int left;
		public int top;
		public int right;
		public int bottom;

		public Margins()
		{
		}

		public Margins(int left, int top, int right, int bottom)
		{
			this.left = left;
			this.top = top;
			this.right = right;
			this.bottom = bottom;
		}

		public void Set(int left, int top, int right, int bottom)
		{
			this.left = left;
			this.top = top;
			this.right = right;
			this.bottom = bottom;
		}
	}
}
