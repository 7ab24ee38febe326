using System;

namespace GaltaVan.Util
{
	/// <summary>
	/// A point in the plane, in plot (data) coordinates.
	/// </summary>
	[Serializable]
	public class Point2d
	{
		public double x;
		public double y;

		public Point2d(double x, double y) {
			this.x = x;
			this.y = y;
		}

		public Point2d(Point2d src) : this(src.x, src.y) {}

		public override string ToString() {
			return "(" + x + ", " + y + ")";
		}
	}
}
