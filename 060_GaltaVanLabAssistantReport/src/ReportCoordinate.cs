/*
 * Value types for report views. ViewCoordinate pairs a double-precision coordinate with an integer
 * native point. ViewMouseEvent adds the mouse button, click count, wheel delta and modifier keys
 * as public fields.
 */
using GaltaVan.UI;
using System.Windows.Forms;
using System.Drawing;

namespace GaltaVan.LabAssistant.Report
{
	public class ViewCoordinate {
    
		protected PointD coordinate;
		protected Point nativeCoordinate;

		/// <summary>
		/// The two coordinate pairs are stored as given and never checked against each other.
		/// </summary>
		public ViewCoordinate(double x, double y, int xNative, int yNative) 
		{
			coordinate = new PointD( x, y );
			nativeCoordinate = new Point(xNative,yNative);
		}

		public ViewCoordinate( PointD coordinate, Point nativeCoordinate ) 
		{
			this.coordinate = coordinate;
			this.nativeCoordinate = nativeCoordinate;
		}

		/// <summary>
		/// Leaves both coordinates at their defaults for subclasses that fill them later.
		/// </summary>
		protected ViewCoordinate()
		{
			;
		}

		public double getX() 
		{
			return coordinate.X;
		}

		public double getY() 
		{
			return coordinate.Y;
		}

		public PointD getCoordinate()
		{
			return coordinate;
		}

		public Point getNativeCoordinate()
		{
			return nativeCoordinate;
		}
		
	}

	public class ViewMouseEvent : ViewCoordinate {
		public MouseButtons button;
		public int clicks;
		public int delta;
		public Keys modifiers;

		/// <summary>
		/// Forwards the position to ViewCoordinate and stores the mouse details unchanged.
		/// </summary>
		public ViewMouseEvent( MouseButtons button, int clicks, int delta, Keys modifiers,
			double x, double y, int xNative, int yNative ) : base( x, y, xNative, yNative )
		{
			this.button = button;
			this.clicks = clicks;
			this.delta = delta;
			this.modifiers = modifiers;
		}
	}


}
