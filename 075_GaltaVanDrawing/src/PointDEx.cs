using System;
using GaltaVan.UI;

namespace GaltaVan.Drawing
{
	/// <summary>
	/// A point that can be undefined; every read of the coordinates of an undefined one throws
	/// InvalidOperationException.
	/// </summary>
	public struct PointDEx
	{
		private double x;
		private double y;
		private bool isValid;

		/// <summary>Created by the default constructor, so isValid is false.</summary>
		public static readonly PointDEx Undefined = new PointDEx();

		public PointDEx(double x, double y)
		{
			this.x = x;
			this.y = y;
			this.isValid = true;
		}

		public bool Valid
		{
			get { return isValid; }
		}

		public double X
		{
			get
			{
				if (!isValid)
					throw new InvalidOperationException("Invalid PointDEx was read");
				return x;
			}
		}

		public double Y
		{
			get
			{
				if (!isValid)
					throw new InvalidOperationException("Invalid PointDEx was read");
				return y;
			}
		}

		public static implicit operator PointDEx(PointD pt)
		{
			return new PointDEx(pt.X, pt.Y);
		}

		public static explicit operator PointD(PointDEx pt)
		{
			return new PointD(pt.X, pt.Y);
		}
	}
}
