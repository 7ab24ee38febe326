/*
 * An affine 2D mapping applied on each axis: add an offset, multiply by the scale held in
 * ScaleXyD, then subtract denominatorOffset, giving out = (in + offset) * scale -
 * denominatorOffset. Forward and inverse overloads exist for PointF, PointD, Point and single
 * coordinates. Float variants compute in double and narrow the result. Equality compares the base
 * scale and all four offsets.
 */
using System;
using GaltaVan.DataSets;
using GaltaVan.Diagnostics;
using GaltaVan.UI;

namespace GaltaVan.LabAssistant.Report
{
    public class TransformXY : ScaleXyD
    {
        /// <remarks>C-style FIELD</remarks>
        public double denominatorOffsetX = 0;
        /// <remarks>C-style FIELD</remarks>
        public double denominatorOffsetY = 0;
        /// <remarks>C-style FIELD</remarks>
        public double offsetX = 0;
        /// <remarks>C-style FIELD</remarks>
        public double offsetY = 0;

        /// <summary>
        /// Leaves both denominator offsets at 0, so out = (in + offset) * scale. For example,
        /// scaleX 2 and offsetX 3 map x=1 to (1+3)*2 = 8.
        /// </summary>
        public TransformXY(double scaleX, double offsetX, double scaleY, double offsetY) :
            base(scaleX, scaleY)
        {
            this.offsetX = offsetX;
            this.offsetY = offsetY;
        }

        /// <summary>
        /// Identity transform, with scale 1 and offset 0 on both axes.
        /// </summary>
        public TransformXY() : this(1.0, 0.0, 1.0, 0.0)
        {
        }

        #region Methods

        /// <summary>
        /// Copies the base values and all four offsets from other.
        /// </summary>
        public void Set(TransformXY other)
        {
            base.Set(other);
            this.offsetX = other.offsetX;
            this.offsetY = other.offsetY;
            this.denominatorOffsetX = other.denominatorOffsetX;
            this.denominatorOffsetY = other.denominatorOffsetY;
        }

        /// <summary>
        /// Computes the PointF (x,y) to a new output format based on this canvas transform 
        ///  values. 
        /// _out = scale*(_in + offset) - denominatorOffset
        /// </summary>
        /// <param name="_in">Input points to be transformed.
        /// Non-Transformed value </param>
        /// <param name="_out">Output points. Transformed values.</param>
        public void Transform(System.Drawing.PointF _in, out System.Drawing.PointF _out)
        {
            // The arithmetic runs in double, and only the result is narrowed to float.
            _out = new System.Drawing.PointF((float)((_in.X + offsetX) * scaleX - denominatorOffsetX),
                (float)((_in.Y + offsetY) * scaleY - denominatorOffsetY));
        }

        public System.Drawing.PointF Transform(System.Drawing.PointF _in)
        {
            System.Drawing.PointF pt;
            Transform(_in, out pt);
            return pt;
        }

        public void Transform(PointD _in, out PointD _out)
        {
            _out = new PointD((_in.X + offsetX) * scaleX - denominatorOffsetX, (_in.Y + offsetY) * scaleY - denominatorOffsetY);
        }

        public PointD Transform(PointD _in)
        {
            PointD pt;
            Transform(_in, out pt);
            return pt;
        }

        public float TransformX(float xIn)
        {
            return (float) ((xIn + offsetX)* scaleX - denominatorOffsetX);
        }

        public double TransformX(double xIn)
        {
            return (xIn + offsetX) * scaleX - denominatorOffsetX;
        }

        public float TransformY(float yIn)
        {
            return (float) ((yIn + offsetY)*scaleY - denominatorOffsetY);
        }

        public double TransformY(double yIn)
        {
            return (yIn + offsetY) * scaleY - denominatorOffsetY;
        }




        /// <summary>
        /// Solves the forward formula for the input: in = (out + denominatorOffset) / scale -
        /// offset. Continuing the example, 8 maps back to 8/2 - 3 = 1. A zero scale gives infinity
        /// or NaN from double division rather than an exception.
        /// </summary>
        public void InverseTransform(System.Drawing.PointF _in, ref System.Drawing.PointF _out)
        {
            _out = new System.Drawing.PointF((float)((_in.X + denominatorOffsetX) / scaleX - offsetX),
                (float)((_in.Y + denominatorOffsetY) / scaleY - offsetY));
        }

        /// <summary>
        /// The ref overload ignores the incoming value of _out, so a default PointF is passed only
        /// to satisfy ref.
        /// </summary>
        public System.Drawing.PointF InverseTransform(System.Drawing.PointF _in)
        {
            System.Drawing.PointF pt = new System.Drawing.PointF();
            InverseTransform(_in, ref pt);
            return pt;
        }

        public void InverseTransform(PointD _in, out PointD _out)
        {
            _out = new PointD((_in.X + denominatorOffsetX) / scaleX - offsetX,
                (_in.Y + denominatorOffsetY) / scaleY - offsetY);
        }

        public PointD InverseTransform(PointD _in)
        {
            PointD pt;
            InverseTransform(_in, out pt);
            return pt;
        }

        /// <summary>
        /// Integer device coordinates are widened to PointD before inverting.
        /// </summary>
        public void InverseTransform(System.Drawing.Point _in, out PointD _out)
        {
            PointD pt = new PointD(_in.X, _in.Y);

            InverseTransform(pt, out _out);
        }

        public PointD InverseTransform(System.Drawing.Point _in)
        {
            PointD pt = new PointD(_in.X, _in.Y);
            return InverseTransform(pt);
        }

        public float InverseTransformX(float x)
        {
            return (float) ((x + denominatorOffsetX)/scaleX - offsetX);
        }

        public float InverseTransformY(float y)
        {
            return (float) ((y + denominatorOffsetY)/scaleY - offsetY);
        }

        public double InverseTransformX(double x)
        {
            return (x + denominatorOffsetX) / scaleX - offsetX;
        }

        public double InverseTransformY(double y)
        {
            return (y + denominatorOffsetY) / scaleY - offsetY;
        }

        #endregion

        #region Equals & GetHashCode Methods

        /// <summary>
        /// Requires base equality first, then exact comparison of all four offsets, with no
        /// tolerance for floating-point values.
        /// </summary>
        public override bool Equals(object cmpObject)
        {
            if (!base.Equals(cmpObject))
                return false;
            if (!(cmpObject is TransformXY))
                return false;
            TransformXY other = (TransformXY) cmpObject;
            return ((other.offsetX == this.offsetX) &&
                (other.offsetY == this.offsetY) &&
                (other.denominatorOffsetX == this.denominatorOffsetX) &&
                (other.denominatorOffsetY == this.denominatorOffsetY));
        }

        /// <summary>
        /// Combines the base hash with offsetX and offsetY; equal transforms still hash alike
        /// because Equals compares both.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode() + offsetX.GetHashCode() + offsetY.GetHashCode();
        }


        #endregion
    }
}
