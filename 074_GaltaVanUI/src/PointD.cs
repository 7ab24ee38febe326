/*
 * A mutable value type holding an x and a y double. The copy constructor duplicates another point,
 * and ToPointF narrows both coordinates to float for System.Drawing.
 */
using System;
using System.Drawing;

namespace GaltaVan.UI
{
	/// <summary>A point (or an extent) with double coordinates.</summary>
	public struct PointD
	{
		private double x;
		private double y;

		public PointD(double x, double y)
		{
			this.x = x;
			this.y = y;
		}

		public PointD(PointD other) : this(other.x, other.y)
		{
		}

		public double X
		{
			get { return x; }
			set { x = value; }
		}

		public double Y
		{
			get { return y; }
			set { y = value; }
		}

		public PointF ToPointF()
		{
			return new PointF((float) x, (float) y);
		}

		public override string ToString()
		{
			// Both numbers are formatted in the current culture, so the decimal separator can
			// differ between machines.
			return "(" + x + ", " + y + ")";
		}
	}
}
