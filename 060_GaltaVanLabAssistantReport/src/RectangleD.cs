/*
 * Holds a rectangle as a double origin and size, with edge properties derived from them. It offers
 * containment and overlap tests, and converts from the System.Drawing float rectangle and from
 * RectangleDEx, and back to the float rectangle.
 */
namespace GaltaVan.LabAssistant.Report
{
	using gdi = System.Drawing;  // For explicit glue (cast) code.
	using System.Drawing;
	using GaltaVan;
	using GaltaVan.Util;
	using GaltaVan.UI;
	using GaltaVan.UI.Plots;
	using GaltaVan.LabAssistant.Core;
	
	public struct RectangleD
	{
		/// <summary>
		/// Empty is an all-zero rectangle at the origin, so Contains on it is true only for the
		/// point (0,0).
		/// </summary>
		public static readonly RectangleD Empty = new RectangleD(0, 0, 0, 0);
		
		private double x, y, width, height;
		
		public RectangleD(double x, double y, double width, double height) {
			this.x = x;
			this.y = y;
			this.width = width;
			this.height = height;
		}
		
		public RectangleD(RectangleDEx rectDEx) {
			this.x = rectDEx.X;
			this.y = rectDEx.Y;
			this.width = rectDEx.Width;
			this.height = rectDEx.Height;		
		}
		
		public RectangleD(gdi.RectangleF rectF)
			: this((double)rectF.X, (double)rectF.Y, (double)rectF.Width, (double)rectF.Height){}
		
		public double X {
			get { return x; }
			set { x = value; }
		}
		
		public double Y {
			get { return y; }
			set { y = value; }
		}
		
		public double Width {
			get { return width; }
			set { width = value; }
		}
		
		public double Height {
			get { return height; }
			set { height = value; }
		}
		
		public double Left {
			get { return x; }
		}
		
		public double Right {
			get { return x + width; }
		}
		
		public double Top {
			get { return y; }
		}
		
		public double Bottom {
			get { return y + height; }
		}
		
		public bool Contains(double x, double y)
		{
			// Edges are inclusive: for a rectangle at (0,0) with size 10x10, the point (10,10) is
			// contained.
			return x >= this.x && y >= this.y
				&& x <= this.Right && y <= this.Bottom;
		}
		
		public bool Contains(PointD pt)
		{
			return pt.X >= this.x && pt.Y >= this.y
				&& pt.X <= this.Right && pt.Y <= this.Bottom;
		}
		
		public bool Contains(RectangleD rect)
		{
			return rect.Left >= this.Left && rect.Top >= this.Top
				&& rect.Right <= this.Right && rect.Bottom <= this.Bottom;
		}
		
		public bool IntersectsWith(RectangleD rect)
		{
			// Rectangles that only touch along an edge count as intersecting, because only strict
			// separation returns false.
			if (rect.Top > Bottom || rect.Bottom < Top || rect.Left > Right || rect.Right < Left)
				return false;
			else
				return true;
		}
		
		public gdi.RectangleF ToRectangleF()
		{
			// Converting to float can lose precision for large or finely fractional values.
			return new gdi.RectangleF((float)x, (float)y, (float)width, (float)height);
		}
	}
}
