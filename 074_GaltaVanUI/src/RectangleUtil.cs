using System.Drawing;

namespace GaltaVan.UI
{
	/// <summary>Changes a rectangle in place by its edges.</summary>
	public static class RectangleUtil
	{
		public static void Set(ref Rectangle r, int x, int y, int width, int height)
		{
			r = new Rectangle(x, y, width, height);
		}

		/// <summary>Sets the rectangle from its edges.</summary>
		public static void setAbsolute(ref Rectangle r, int left, int top, int right, int bottom)
		{
			r = Rectangle.FromLTRB(left, top, right, bottom);
		}

		/// <summary>Cuts the rectangle to the part that lies within the bounds.</summary>
		public static void clampAbsolute(ref Rectangle r, Rectangle bounds)
		{
			int left = System.Math.Max(r.Left, bounds.Left);
			int top = System.Math.Max(r.Top, bounds.Top);
			int right = System.Math.Max(left, System.Math.Min(r.Right, bounds.Right));
			int bottom = System.Math.Max(top, System.Math.Min(r.Bottom, bounds.Bottom));
			r = Rectangle.FromLTRB(left, top, right, bottom);
		}

		/// <summary>Moves the left edge, keeping the right one.</summary>
		public static void setLeft(ref Rectangle r, int left)
		{
			r = Rectangle.FromLTRB(left, r.Top, r.Right, r.Bottom);
		}

		/// <summary>Moves the top edge, keeping the bottom one.</summary>
		public static void setTop(ref Rectangle r, int top)
		{
			r = Rectangle.FromLTRB(r.Left, top, r.Right, r.Bottom);
		}

		/// <summary>Moves the right edge, keeping the left one.</summary>
		public static void setRight(ref Rectangle r, int right)
		{
			r = Rectangle.FromLTRB(r.Left, r.Top, right, r.Bottom);
		}

		/// <summary>Moves the bottom edge, keeping the top one.</summary>
		public static void setBottom(ref Rectangle r, int bottom)
		{
			r = Rectangle.FromLTRB(r.Left, r.Top, r.Right, bottom);
		}
	}
}
