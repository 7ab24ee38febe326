using System;

namespace GaltaVan.UI
{
	/// <summary>A scale in x and in y, each a fraction of two integers.</summary>
	public class ScaleXY
	{
		public int xNum = 1;
		public int xDenom = 1;
		public int yNum = 1;
		public int yDenom = 1;

		public ScaleXY()
		{
		}

		public ScaleXY(int xNum, int xDenom, int yNum, int yDenom)
		{
			this.xNum = xNum;
			this.xDenom = xDenom;
			this.yNum = yNum;
			this.yDenom = yDenom;
		}

		public double ScaleX
		{
			get { return (double) xNum / xDenom; }
		}

		public double ScaleY
		{
			get { return (double) yNum / yDenom; }
		}
	}
}
