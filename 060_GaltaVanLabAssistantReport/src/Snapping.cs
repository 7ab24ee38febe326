using System;
using GaltaVan.UI;

namespace GaltaVan.LabAssistant.Report
{
	/// <summary>
	/// A RectangleEx represents a rectangle, similar to the .Net Framework <code>System.Drawing.Rectangle</code>,
	/// but with added possibility to get an invalid rectangle.
	/// </summary>
	public struct RectangleEx
	{
		/// <summary>
		/// These fields are kept even for an invalid rectangle, but every getter checks isValid
		/// first.
		/// </summary>
		private int x;
		private int y;
		private int width;
		private int height;
		private bool isValid;

		/// <summary>
		/// The Undefined rectangle constant can be used as a return value to signal an invalid rectangle.
		/// </summary>
		public static readonly RectangleEx Undefined = new RectangleEx();

		/// <summary>
		/// Constructs a new RectangleEx.
		/// </summary>
		/// <param name="x">The x-value of the left limiting side of the rectangle.</param>
		/// <param name="y">The y-value of the top limiting side of the rectangle.</param>
		/// <param name="width">The width of the rectangle.</param>
		/// <param name="height">The height of the rectangle.</param>
		public RectangleEx(int x, int y, int width, int height) {
			this.x = x;
			this.y = y;
			this.width = width;
			this.height = height;
			isValid = true;
		}

		/// <summary>
		/// Constructs a new RectangleEx from a .Net Framework System.Drawing.Rectangle.
		/// </summary>
		/// <param name="rect">A System.Drawing.Rectangle.</param>
		public RectangleEx(System.Drawing.Rectangle rect) : this(rect.X, rect.Y, rect.Width, rect.Height) {}

		/// <returns>true if the rectangle is valid, false if not.</returns>
		public bool Valid {
			get {
				return isValid;
			}
		}

		/// <returns>X if not invalid.</returns>
		public int X {
			get {
				if (!isValid) throw new InvalidOperationException("Invalid RectangleEx was read");
				return x;
			}
		}

		/// <returns>Y if not invalid.</returns>
		public int Y {
			get {
				if (!isValid) throw new InvalidOperationException("Invalid RectangleEx was read");
				return y;
			}
		}

		/// <returns>width if not invalid.</returns>
		public int Width {
			get {
				if (!isValid) throw new InvalidOperationException("Invalid RectangleDEx was read");
				return width;
			}
		}

		/// <returns>height if not invalid.</returns>
		public int Height {
			get {
				if (!isValid) throw new InvalidOperationException("Invalid RectangleEx was read");
				return height;
			}
		}

		/// <returns>x if not invalid.</returns>
		public int Left {
			get {
				if (!isValid) throw new InvalidOperationException("Invalid RectangleEx was read");
				return x;
			}
		}

		/// <returns>x+width if not invalid.</returns>
		public int Right {
			get {
				if (!isValid) throw new InvalidOperationException("Invalid RectangleEx was read");
				// Right and Bottom are exclusive edges, as in System.Drawing.Rectangle. For
				// example, x 10 and width 5 give Right 15. The sum can overflow for extreme
				// values.
				return x+width;
			}
		}

		/// <returns>y if not invalid.</returns>
		public int Top {
			get {
				if (!isValid) throw new InvalidOperationException("Invalid RectangleEx was read");
				return y;
			}
		}

		/// <returns>y+height if not invalid.</returns>
		public int Bottom {
			get {
				if (!isValid) throw new InvalidOperationException("Invalid RectangleDEx was read");
				return y+height;
			}
		}

		/// <param name="rect">A RectangleD object.</param>
		/// <returns>true if this rectangle contains param rect, false otherwise.</returns>
		public bool Contains(RectangleD rect) {
			if (!isValid) throw new InvalidOperationException("Invalid RectangleDEx was read");
			// Compares a double rectangle against the integer edges; touching edges count as
			// contained.
			return (rect.Left >= this.Left && rect.Top >= this.Top && rect.Right <= this.Right && rect.Bottom <= this.Bottom);
		}

		/// <param name="rect">A Rectangle object.</param>
		/// <returns>true if this rectangle intersects with param rect, false otherwise.</returns>
		public bool IntersectsWith(System.Drawing.Rectangle rect) {
			if (!isValid) throw new InvalidOperationException("Invalid RectangleEx was read");
			// Rectangles that only share an edge count as intersecting here, because the
			// comparisons are strict. System.Drawing.Rectangle.IntersectsWith treats that case as
			// no intersection.
			if (rect.Top > this.Bottom || rect.Bottom < this.Top || rect.Left > this.Right || rect.Right < this.Left) return false;
			return true;
		}

		/// <returns>The rectangle, converted in to a System.Drawing.Rectangle.</returns>
		public System.Drawing.Rectangle ToRectangle() {
			// Goes through the checked getters, so converting an invalid rectangle throws
			// InvalidOperationException.
			return new System.Drawing.Rectangle(X, Y, Width, Height);
		}

		/// <summary>
		/// Cast from RectangleEx to Rectangle operator (convert to Rectangle).
		/// </summary>
		/// <param name="rectEx">A RectangleEx to convert.</param>
		/// <returns>Equal Rectangle.</returns>
		public static explicit operator System.Drawing.Rectangle(RectangleEx rectEx) {
			return new System.Drawing.Rectangle(rectEx.X, rectEx.Y, rectEx.Width, rectEx.Height);
		}

		/// <summary>
		/// Cast from Rectangle to RectangleEx operator (implicit convert to RectangleEx).
		/// </summary>
		/// <param name="rect">A Rectangle to convert.</param>
		/// <returns>Equal RectangleEx.</returns>
		public static implicit operator RectangleEx(System.Drawing.Rectangle rect) {
			// Any Rectangle, including an empty one, becomes a valid RectangleEx; Undefined can
			// never come from a conversion.
			return new RectangleEx(rect.X, rect.Y, rect.Width, rect.Height);
		}
	}

	/// <summary>
	/// A ratedSnappable is a snappable object rated by "how snappable" a certain snappable is in relationship to another snappable.
	/// </summary>
	public class RatedSnappable
	{
		private Snappable snappable;
		private double distance;

		/// <summary>
		/// Constructs a new ratedSnappable.
		/// </summary>
		/// <param name="snappable">A Snappable object that should be rated.</param>
		/// <param name="distance">The distance between "this" snappable and the snappable to be rated.</param>
		internal RatedSnappable(Snappable snappable, double distance) {
			// The rating is only the stored distance; nothing in this class computes or checks it.
			this.snappable = snappable;
			this.distance = distance;
		}

		/// <returns>The distance between "this" snappable and the snappable to be rated.</returns>
		public double getDistance() {
			return distance;
		}

		/// <returns>The snappable to be rated.</returns>
		public Snappable getSnappable() {
			return snappable;
		}
	}
}
