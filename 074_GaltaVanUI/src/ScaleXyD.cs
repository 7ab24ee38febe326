/*
 * Multiplies x and y by separate factors, and the inverse methods divide by the same factors to
 * turn scaled values back. A zero factor makes an inverse come out as Infinity or NaN, as double
 * division gives.
 */
using System;

namespace GaltaVan.UI
{
	/// <summary>A scale in x and in y, in double precision.</summary>
	public class ScaleXyD
	{
		/// <remarks>C-style FIELD</remarks>
		public double scaleX = 1;
		/// <remarks>C-style FIELD</remarks>
		public double scaleY = 1;

		public ScaleXyD()
		{
		}

		public ScaleXyD(double scaleX, double scaleY)
		{
			this.scaleX = scaleX;
			this.scaleY = scaleY;
		}

		public void Set(ScaleXyD other)
		{
			scaleX = other.scaleX;
			scaleY = other.scaleY;
		}

		public double ScaleX(double x)
		{
			return x * scaleX;
		}

		public double ScaleY(double y)
		{
			return y * scaleY;
		}

		public double InverseScaleX(double x)
		{
			return x / scaleX;
		}

		public double InverseScaleY(double y)
		{
			return y / scaleY;
		}

		public PointD InverseScale(PointD pt)
		{
			return new PointD(pt.X / scaleX, pt.Y / scaleY);
		}

		public override bool Equals(object obj)
		{
			ScaleXyD other = obj as ScaleXyD;
			// Two scales are equal only when the other object is a ScaleXyD with exactly the same
			// factors; GetHashCode combines both factors so it agrees with this.
			return other != null && other.scaleX == scaleX && other.scaleY == scaleY;
		}

		public override int GetHashCode()
		{
			return scaleX.GetHashCode() ^ (scaleY.GetHashCode() * 31);
		}
	}
}
