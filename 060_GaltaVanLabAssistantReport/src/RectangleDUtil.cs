using System.Drawing;

using GaltaVan.UI;

namespace GaltaVan.LabAssistant.Report
{
	/// <summary><see cref="RectangleD"/> helper methods commonly used by Report classes.</summary>
	public class RectangleDUtil
	{
		/// <summary>Common method for initalization of <c>Rectangle()</c> implicitly.</summary>
		public static void Set( out RectangleD rectangle, double x, double y, double width, double height )
		{
			rectangle = new RectangleD( x, y, width, height );
		}

		/// <summary>Sets <c>Rectangle()</c> by absoulte coordinates.</summary>
		/// <param name="rectangle">Output parameter, new rectangle.</param>
		/// <param name="left">Left value of new rectangle.</param>
		/// <param name="top">Top value of new rectangle.</param>
		/// <param name="right">Right value of new rectangle.</param>
		/// <param name="bottom">Bottom value of new rectangle.</param>
		public static void setAbsolute( out RectangleD rectangle, double left, double top, double right, double bottom )
		{
			rectangle = new RectangleD( left, top, right - left, bottom - top );
		}

		public static RectangleD createAbsolute( double left, double top, double right, double bottom )
		{
			return new RectangleD( left, top, right - left, bottom - top );
		}

		public static RectangleD createAbsolute( PointD topLeft, PointD bottomRight )
		{
			return createAbsolute( topLeft.X, topLeft.Y, bottomRight.X, bottomRight.Y );
		}

		public static RectangleD createFromTopLeftAndSize( PointD topLeft, PointD size )
		{
			return new RectangleD( topLeft.X, topLeft.Y, size.X, size.Y );
		}

		/// <summary>Sets Left coordinate of the given rectangle.</summary>
		public static void setLeft( ref RectangleD rectangle, double left )
		{
			// Moving the left edge shrinks the width by the same amount so the right edge stays
			// put, e.g. X=10, W=50 with left=20 gives X=20, W=40.
			double add = left - rectangle.X;
			rectangle.X += add;
			rectangle.Width -= add;
		}

		/// <summary>Sets Top coordinate of the given rectangle.</summary>
		public static void setTop( ref RectangleD rectangle, double top )
		{
			// Same as setLeft for the vertical axis: the bottom edge stays fixed while top moves.
			double add = top - rectangle.Y;
			rectangle.Y += add;
			rectangle.Height -= add;
		}

		/// <summary>Sets Right coordinate of the given rectangle.</summary>
		public static void setRight( ref RectangleD rectangle, double right )
		{
			// Only the width changes, so the left edge keeps its position.
			rectangle.Width = right - rectangle.X;
		}

		/// <summary>Sets Bottom coordinate of the given rectangle.</summary>
		public static void setBottom( ref RectangleD rectangle, double bottom )
		{
			rectangle.Height = bottom - rectangle.Y;
		}

		/// <summary>Prevents the given rectangle to span outside the given constraint rectangle.</summary>
		/// <remarks>Coordinates outside are they are normally shifted to the edge of the constraint.</remarks>		
		public static void clampAbsolute( ref RectangleD rectangle, double left, double top, double right, double bottom )
		{
			// Left and top are clamped first, because setRight and setBottom measure from the
			// already adjusted X and Y.
			if( rectangle.X < left )
				setLeft( ref rectangle, left );
			if( rectangle.Y < top )
				setTop( ref rectangle, top );
			// If the rectangle lies wholly outside the constraint, the width or height can end up
			// zero or negative; nothing here rejects that.
			if( rectangle.X + rectangle.Width > right )
				setRight( ref rectangle, right );
			if( rectangle.Y + rectangle.Height > bottom )
				setBottom( ref rectangle, bottom );
		}

		public static void clampAbsolute( ref RectangleD rectangle, RectangleD clampRectangle )
		{
			clampAbsolute( ref rectangle, clampRectangle.X, clampRectangle.Y, clampRectangle.X+clampRectangle.Width, clampRectangle.Y+clampRectangle.Height );
		}

		/// <summary>Expands the first rectangle by including boundaries of the second, if parts of the it lies outside the first.</summary>
		/// <param name="rect">An extendable rectangle.</param>
		/// <param name="otherRect">A constant rectangle.</param>
		public static void includeIn( ref RectangleD rect, RectangleD otherRect )
		{
			// The width grows by the distance X moves left, which keeps the old right edge; the
			// right edge test below then uses the new X.
			if( otherRect.X < rect.X ) {
				rect.Width += rect.X - otherRect.X;
				rect.X = otherRect.X;
			}
			if( otherRect.Y < rect.Y ) {
				rect.Height += rect.Y - otherRect.Y;
				rect.Y = otherRect.Y;
			}
			// Width is recomputed from the current X, so the right edge lands exactly on the other
			// rectangle's right edge.
			if( otherRect.X+otherRect.Width > rect.X+rect.Width ) {
				rect.Width = otherRect.X+otherRect.Width - rect.X;
			}
			if( otherRect.Y+otherRect.Height > rect.Y+rect.Height ) {
				rect.Height = otherRect.Y+otherRect.Height - rect.Y;
			}
		}

		/// <summary>True if area of <c>Rectangle</c> is zero or negative</summary>
		public static bool isAreaZeroOrNegative( RectangleD rectangle )
		{
			return rectangle.Width <= 0 || rectangle.Height <= 0;
		}

		/// <summary>True if <c>Rectangle</c> inverted.</summary>
		public static bool isInverted( RectangleD rectangle )
		{
			return rectangle.Width < 0 || rectangle.Height < 0;
		}

		/// <summary>Makes the given rectangle positive by switching</summary>
		/// <remarks>
		/// In negative rectangle, left > right || top > bottom
		/// <para>Normally, a input = output</para></remarks>
		public static void makePositive( RectangleD rectangleIn, out RectangleD rectangleOut )
		{
			double left = rectangleIn.X;
			double top = rectangleIn.Y;
			double width = rectangleIn.Width;
			double height = rectangleIn.Height;

			// A negative width means X is the right edge, e.g. X=30, W=-10 becomes X=20, W=10,
			// covering the same span.
			if( width < 0 ) {
				left += width;
				width = -width;
			}

			if( height < 0 ) {
				top += height;
				height = -height;				
			}

			RectangleDUtil.Set( out rectangleOut, left, top, width, height );
		}

		public static RectangleD makePositive( RectangleD rectangleIn )
		{
			RectangleD ret;
			makePositive( rectangleIn, out ret );
			return ret;
		}

		public static bool intersect( RectangleD rect1, RectangleD rect2 )
		{
			// Edges that only touch count as intersecting, since the comparisons are strict.
			if( rect1.Top > rect2.Bottom
				|| rect1.Bottom < rect2.Top
				|| rect1.Left > rect2.Right
				|| rect1.Right < rect2.Left)
				return false;

			return true;
		}

		public static bool contains( RectangleD inner, RectangleD outer )
		{
			// Shared edges still count as contained; note that the first argument is the inner
			// rectangle.
			if( inner.X < outer.X || inner.Y < outer.Y ||
				inner.X+inner.Width > outer.X+outer.Width || inner.Y+inner.Height > outer.Y+outer.Height )
				return false;

			return true;
		}

	}
}
