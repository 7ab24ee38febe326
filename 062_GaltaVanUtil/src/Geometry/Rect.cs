using System;

namespace GaltaVan.Util
{
	/// <summary>
	/// A rectangle of whole pixels by its edges; right and bottom lie just outside it.
	/// </summary>
	[Serializable]
	public class Rect
	{
		public int left;
		public int top;
		public int right;
		public int bottom;

		public Rect(int left, int top, int right, int bottom) {
			this.left = left;
			this.top = top;
			this.right = right;
			this.bottom = bottom;
		}

		public int Width { get { return right - left; } }
		public int Height { get { return bottom - top; } }
	}
}
