/*
 * Provides a double-precision rectangle that can also be undefined, plus two event argument
 * structs for layout object changes. A RectangleDEx built by any constructor is valid. The default
 * value, exposed as Undefined, is invalid: every coordinate getter and test then throws
 * InvalidOperationException, so callers check Valid first. It converts implicitly from RectangleD
 * and explicitly back, and the explicit direction throws on an undefined value.
 */
using System;
using System.Drawing;
using GaltaVan;
using GaltaVan.UI; 

namespace  GaltaVan.LabAssistant.Report
{
	public struct RectangleDEx
	{
		private double x;
		private double y;
		private double width;
		private double height;
		private bool isValid;
		
		
		public RectangleDEx (double x, double y, double width, double height)
		{
			this.x = x;
			this.y = y;
			this.width = width;
			this.height = height;
			this.isValid = true;
		}

        public RectangleDEx(RectangleD rect) : this(rect.X, rect.Y, rect.Width, rect.Height)
        { 
        }

        public RectangleDEx(RectangleF rectF)
            : this((double)rectF.X, (double)rectF.Y, (double)rectF.Width, (double)rectF.Height)
        { 
        }

		public bool Valid 
		{
			get
			{
				return this.isValid;
			}
		}
		
		/// <summary>
		/// A parameterless struct constructor zeroes every field, so isValid is false here.
		/// </summary>
		public static readonly RectangleDEx Undefined = new RectangleDEx ();
		
		public double X
		{
			get
			{
				if (!isValid)
					throw new System.InvalidOperationException ( "Invalid RectangleDEx was read");
				
				return this.x;
			}
		}
		
		public double Y
		{
			get
			{
				if (!isValid)
					throw new System.InvalidOperationException ( "Invalid RectangleDEx was read");
				return this.y;
			}
		}
		
		public double Width
		{
			get
			{
				if (!isValid)
					throw new System.InvalidOperationException ( "Invalid RectangleDEx was read");
				return this.width;
			}
		}
		
		public double Height
		{
			get
			{
				if (!isValid)
					throw new System.InvalidOperationException ( "Invalid RectangleDEx was read");
				return this.height;
			}
		}
		
		public double Left
		{
			get
			{
				if (!isValid)
					throw new System.InvalidOperationException ( "Invalid RectangleDEx was read");
				return this.x;
			}
		}
		
		public double Right
		{
			get
			{
				if (!isValid)
					throw new System.InvalidOperationException ( "Invalid RectangleDEx was read");
				// Derived from the stored values: x 10 with width 5 gives Right 15.
				return x + width;
			}
		}
		
		public double Top
		{
			get
			{
				if (!isValid)
					throw new System.InvalidOperationException ( "Invalid RectangleDEx was read");
				return y;
			}
		}
		
		public double Bottom
		{
			get
			{
				if (!isValid)
					throw new System.InvalidOperationException ( "Invalid RectangleDEx was read");
				return y + height;
			}
		}
		
		public bool Contains (double x, double y)
		{
			if (!isValid)
				throw new System.InvalidOperationException ( "Invalid RectangleDEx was read");

			// Edges are inclusive: with x 0 and width 10, points at 0 and at 10 are both inside.
			return (x >= this.x) && (y >= this.y) && (x <= this.Right) && (y <= this.Bottom);
		}

		public bool Contains (PointD pt)
		{
			if (!isValid)
				throw new System.InvalidOperationException ( "Invalid RectangleDEx was read");

			return (pt.X >= this.x) && (pt.Y >= this.y) && (pt.X <= this.Right) && (pt.Y <= this.Bottom);
		}
		
		public bool Contains (RectangleD rect)
		{
			if (!isValid)
				throw new System.InvalidOperationException ( "Invalid RectangleDEx was read");
			
			// A rectangle that shares an edge with this one still counts as contained.
			return ((rect.Left >= Left) && (rect.Top >= Top) && (rect.Right <= Right) && (rect.Bottom <= Bottom));
		}

		public bool IntersectsWith (RectangleD rect)
		{
			if (!isValid)
				throw new System.InvalidOperationException ( "Invalid RectangleDEx was read");
			
			// Uses strict comparisons, so rectangles that only touch along an edge count as
			// intersecting.
			if (rect.Top > Bottom || rect.Bottom < Top || rect.Left > Right || rect.Right < Left)
				return false;
			
			return true;
		
		}

		public System.Drawing.RectangleF ToRectangleF ( )
		{
			// Goes through the checked getters, so Undefined throws here; values are narrowed to
			// float.
			return new System.Drawing.RectangleF((float)X, (float)Y, (float)Width, (float)Height);
		}
		
		public static explicit operator RectangleD ( RectangleDEx rectDEx)
		{
			return new RectangleD (rectDEx.X, rectDEx.Y, rectDEx.Width, rectDEx.Height);
		}
		
		/// <summary>
		/// The result is always valid, since it goes through the four-value constructor.
		/// </summary>
		public static implicit operator RectangleDEx ( RectangleD rectD)
		{
			return new RectangleDEx (rectD.X, rectD.Y, rectD.Width, rectD.Height);
		}		
	}
	
    public struct LayoutObjectEventArgs
    {
        private LayoutObject layoutObject;
        private int index;

        /// <summary>
        /// An internal constructor, so these arguments are only created inside this assembly; other
        /// code only reads them.
        /// </summary>
        internal LayoutObjectEventArgs(LayoutObject layoutObject, int index)
        {
            this.layoutObject = layoutObject;
            this.index = index;
        }

        public LayoutObject LayoutObject
        {
            get { return this.layoutObject; }
        }

        public int Index
        {
            get { return this.index; }
        }
    }
	
    public struct LayoutObjectMoveEventArgs
    {
        private LayoutObject layoutObject;
        private int indexFrom;
        private int indexDest;

        internal LayoutObjectMoveEventArgs(LayoutObject layoutObject, int indexFrom, int indexDest)
        {
            this.layoutObject = layoutObject;
            this.indexFrom = indexFrom;
            this.indexDest = indexDest;
        }

        public LayoutObject LayoutObject
        {
            get { return this.layoutObject; }
        }

        public int IndexFrom
        {
            get { return this.indexFrom; }
        }
        public int IndexDest
        {
            get { return this.indexDest; }
        }

    }
	
}
