/*
 * Lets the report editor treat one class of text on one graph axis as a selectable, formattable
 * object: the axis title, the tick and offset labels, or the quantity-and-unit label. Hit testing
 * and rubber-band selection turn report coordinates into pixels, subtract the graph box offset,
 * and test the rectangles of the texts the graph has drawn, filtered by text type and by axis.
 * Selection and highlight are drawn as XOR dotted outlines through GDI. Font getters read the
 * axis's current font. Setters copy that font, change one attribute, store it through the graph
 * manipulator and rebuild the graph. Grab, drag, plant and release do nothing, so the text cannot
 * be moved from here.
 */
using System;
using System.Drawing;
using System.Security.Permissions; 
using System.Windows.Forms;

using GaltaVan; 
using GaltaVan.Drawing;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.WinInterop; 

namespace  GaltaVan.LabAssistant.Report.Graph
{

    public class GraphTextLayoutInteractor : GraphSubElementLayoutInteractor, FormattableText 
    {
        private Axis axis;
        private string axisId;

        /// <summary>
        /// Static, so all instances share this pen. XOR with a white pen inverts pixels, so drawing
        /// the same outline twice restores the original image.
        /// </summary>
        private static IntPtr hXorDottedPen = Gdi.CreatePen(PenStyles.PS_DOT,
            0, Gdi.RGB(Color.White));

        /// <summary>
        /// Takes the bitwise complement of silver's ARGB value as its colour, so the highlight XORs
        /// to a different tint than the white selection pen.
        /// </summary>
        private static IntPtr hXorHighlightPen = Gdi.CreatePen(
            PenStyles.PS_DOT, 0, Gdi.RGB(~Color.Silver.ToArgb()));

        private static int crColorBlack = Gdi.RGB(Color.Black);
        /// <summary>
        /// A null brush makes Gdi.Rectangle draw only the outline and leave the text inside
        /// untouched.
        /// </summary>
        private static IntPtr hNullBrush = Gdi.GetStockObject(StockObjectFlags.NULL_BRUSH);

        /// <summary>
        /// Holds one of the TextType constants. It selects which drawn texts belong to this
        /// interactor and which axis font it reads and edits.
        /// </summary>
        private int textType;

        /// <summary>
        /// The axis is matched by reference against drawn texts. axisId keys the axis data for font
        /// changes and takes part in equality.
        /// </summary>
        internal GraphTextLayoutInteractor(GraphViewElement graphViewElement,
                                           Axis axis, string axisId , int textType) : base(graphViewElement)
        {
            this.axis = axis;
            this.axisId = axisId; 
            this.textType = textType;
        }

        /// <summary>
        /// Two interactors are equal when they share the graph view element, the axis id and the
        /// text type. The Axis reference itself is not compared.
        /// </summary>
        public override bool Equals(Object other)
        {
            if (other is GraphTextLayoutInteractor)
            {
                GraphTextLayoutInteractor o = (GraphTextLayoutInteractor)other;
                return getGraphViewElement() == o.getGraphViewElement()
                    && axisId.Equals( o.axisId ) 
                    && textType == o.textType;
            }

            return false;
        }

        public override int GetHashCode()
        {
            // Uses the same three fields as Equals, so equal interactors get equal hash codes.
            return getGraphViewElement().GetHashCode() + axisId.GetHashCode() + textType;
        }

        internal int getTextType()
        {
            return this.textType;
        }

        public Region getInvalidationRegion(TransformXY transform)
        {
            return null;
        }

        /// <summary>
        /// Maps the text type to the object id classes it owns; TICK_AND_OFFSET accepts both tick
        /// and offset ids. An unknown type matches nothing, so the interactor is then never hit,
        /// selected or outlined.
        /// </summary>
        private bool isWantedObjectId(Object objectId)
        {
            switch (textType)
            {
                case TextType.AXIS:
                    return objectId is AxisTextObjectId;
                case TextType.TICK_AND_OFFSET:
                    return objectId is TickTextObjectId || objectId is OffsetTextObjectId;
                case TextType.QUANTITY_AND_UNIT:
                    return objectId is QuantityAndUnitTextObjectId;
            }
            return false;
        }

        public String AxisId
        {
            get
            {
                return axisId;
            }
        }

        /// <summary>
        /// Never reports a hit when only grabbable objects are wanted, since these texts cannot be
        /// dragged. Otherwise the point is converted to pixels relative to the graph box, and the
        /// first matching text rectangle that holds it returns true. Example: a transformed point
        /// (150.4, 80.6) with box offset (100, 50) is tested as pixel (50, 31).
        /// </summary>
        public override bool Contains(double x, double y, bool grabbablesOnly)
        {
            if (grabbablesOnly)
                return false;

            Point boxOffset = graphViewElement.getBoxOffset();
            TransformXY t = getParentContainer().getTransform();
            int xp = (int)Math.Round(t.TransformX(x) - boxOffset.X);
            int yp = (int)Math.Round(t.TransformY(y) - boxOffset.Y);
            DrawnPlotText[] drawnPlotTexts = graphViewElement.GetPlotTexts();
            for (int i = 0; i < drawnPlotTexts.Length; i++)
            {
                DrawnPlotText dpt = drawnPlotTexts[i];
                Object plotTextObjectId = dpt.getPlotTextObjectId();
                if (isWantedObjectId(plotTextObjectId))
                {
                    // Throws InvalidCastException if an accepted id is not an AxisObjectId.
                    AxisObjectId axisObjectId = (AxisObjectId)plotTextObjectId;
                    // Reference comparison, so texts of another axis with the same text type are
                    // ignored.
                    if (axisObjectId.getAxis() == axis)
                    {
                        if (dpt.Rectangle.Contains(xp, yp))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Converts the selection rectangle to pixels relative to the graph box. With contains
        /// true, every matching text must lie wholly inside it: any text outside returns false at
        /// once, and at least one match is needed. With contains false, the first overlapping text
        /// returns true. When no text matches, both modes return false.
        /// </summary>
        public override bool intersects(RectangleD boundingRect, bool contains)
        {
            Point boxOffset = graphViewElement.getBoxOffset();
            TransformXY t = getParentContainer().getTransform();
            RectangleF rectPx = RectangleF.FromLTRB(
                (float)t.TransformX(boundingRect.X), (float)t.TransformY(boundingRect.Y),
                (float)t.TransformX(boundingRect.Right), (float)t.TransformY(boundingRect.Bottom));
            rectPx.X -= boxOffset.X;
            rectPx.Y -= boxOffset.Y;
              
            DrawnPlotText[] drawnPlotTexts = graphViewElement.Plot.getDrawnPlotTexts();
            bool found = false;
            for (int i = 0; i < drawnPlotTexts.Length; i++)
            {
                DrawnPlotText dpt = drawnPlotTexts[i];
                Object plotTextObjectId = dpt.getPlotTextObjectId();

                if (isWantedObjectId(plotTextObjectId))
                {
                    AxisObjectId axisObjectId = (AxisObjectId)plotTextObjectId;
                    if (axisObjectId.getAxis() == axis)
                    {
                        RectangleF intRect = dpt.Rectangle;
                        if (contains)
                        {
                            if (!rectPx.Contains(intRect))
                                return false;
                            else
                                found = true;
                        }
                        else if (intRect.IntersectsWith(rectPx))
                            return true;
                    }
                }
            }
            return found;
        }

        public override void grab(double x, double y)
        {
        }

        public override void release()
        {
        }

        public override void drag(double dx, double dy, Keys modifiers)
        {
        }

        public override void plant(double x, double y, bool grab)
        {
        }

        public override Cursor chooseCursor(double x, double y)
        {
            return null;
        }

        /// <summary>
        /// Draws nothing unless the element is highlighted or selected, and highlight wins when
        /// both hold. Each matching text gets an outline grown by 2 pixels on every side.
        /// </summary>
        protected override void drawBorder(HybridGraphics g, RectangleD paintRect)
        {
            graphViewElement.setPixelTransform(g);
            IntPtr pen = IntPtr.Zero;

            if (ShouldDrawHighlight)
            {
                pen = hXorHighlightPen;
            }
            else if (ShouldDrawSelection)
            {
                pen = hXorDottedPen;
            }

            if (pen != IntPtr.Zero)
            {
                IntPtr hdc = g.GetHdc();
                IntPtr oldPen = Gdi.SelectObject(hdc, pen);
                // Black is the identity for XOR, so the gaps of the dotted pen, filled with the
                // background colour, leave pixels unchanged.
                Gdi.SetBkColor(hdc, crColorBlack);
                Gdi.SelectObject(hdc, hNullBrush);
                Gdi.SetROP2(hdc, BinaryRasterOperation.R2_XORPEN);

                Point boxOffset = graphViewElement.getBoxOffset();
                DrawnPlotText[] drawnPlotTexts = graphViewElement.Plot.getDrawnPlotTexts();
                for (int i = 0; i < drawnPlotTexts.Length; i++)
                {
                    DrawnPlotText dpt = drawnPlotTexts[i];
                    Object plotTextObjectId = dpt.getPlotTextObjectId();

                    if (isWantedObjectId(plotTextObjectId))
                    {
                        AxisObjectId axisObjectId = (AxisObjectId)plotTextObjectId;
                        if (axisObjectId.getAxis() == axis)
                        {
                            RectangleF intRect = dpt.Rectangle;
                            Gdi.Rectangle(hdc, (int)intRect.Left - 2, (int)intRect.Top - 2,
                                (int)intRect.Right + 2, (int)intRect.Bottom + 2);
                        }
                    }
                }

                // Restores the previous pen before the device context is handed back.
                Gdi.SelectObject(hdc, oldPen);
                g.ReleaseHdc(hdc);
            }
        }

        public override void Dispose()
        {
        }

        public override RectangleDEx getZoomRectangle()
        {
            return RectangleDEx.Undefined;
        }

        /// <summary>
        /// Only a ScalarAxis carries these fonts. Any other axis or text type gives null, and then
        /// the getters below report undefined or -1 and the setters do nothing.
        /// </summary>
        private FontDescr getFont()
        {
            if (axis is ScalarAxis)
            {
                ScalarAxis sa = (ScalarAxis)axis;
                switch (textType)
                {
                    case TextType.AXIS: return sa.getAxisTextFont();
                    case TextType.QUANTITY_AND_UNIT: return sa.getTypeNUnitFont();
                    case TextType.TICK_AND_OFFSET: return sa.getTickFont();
                }
            }
            return null;
        }

        /// <summary>
        /// Writes through the manipulator's axis type and data found by axisId, not through the
        /// Axis object. It then rebuilds the graph so the drawn texts and their rectangles follow
        /// the new font; the rebuild runs even when the axis type is not scalar.
        /// </summary>
        private void setFont(FontDescr font)
        {
            GraphManipulator gManip = this.getGraphViewElement().getGraphManipulator();
            ReportAxisData radat = gManip.getAxisData(axisId);
            ReportAxisType type = gManip.getAxisType(axisId);
            if ( type is ScalarAxisType )
            {
				switch (textType)
				{
					case TextType.AXIS: ((ScalarAxisType)type).setAxisTextFont ( radat, font ); break;
					case TextType.QUANTITY_AND_UNIT: ((ScalarAxisType)type).setQuantityAndUnitFont (radat, font); break;
					case TextType.TICK_AND_OFFSET: ((ScalarAxisType)type).setTickAndOffsetFont (radat, font); break;
				}
            }
			 getGraphViewElement().buildGraph();

        }

        public string getFaceName()
        {
            FontDescr f = getFont();
            if (f != null)
                return f.Name;
            return null;
        }

        /// <summary>
        /// Measured in points, using a scale of one point per unit. Returns -1 when the axis has no
        /// font for this text type.
        /// </summary>
        public float FontSize
        {
            get
            {
                FontDescr f = getFont();
                if (f != null)
                    return f.GetSize(GraphicsScale.FromPhysical(1f, GraphicsUnit.Point));
                else
                    return -1;
            }
        }

        public FormattableFontStyles getBold()
        {
            FontDescr f = getFont();
            if (f != null)
            {
                if ((f.Style & FontStyle.Bold) == 0)
                    return FormattableFontStyles.TF_FALSE;
                else
                    return FormattableFontStyles.TF_TRUE;
            }
            return FormattableFontStyles.TF_UNDEFINED;
        }

        public FormattableFontStyles getItalic()
        {
            FontDescr f = getFont();
            if (f != null)
            {
                if ((f.Style & FontStyle.Italic) == 0)
                    return FormattableFontStyles.TF_FALSE;
                else
                    return FormattableFontStyles.TF_TRUE;
            }
            return FormattableFontStyles.TF_UNDEFINED;
        }

        public FormattableFontStyles getUnderline()
        {
            FontDescr f = getFont();
            if (f != null)
            {
                if ((f.Style & FontStyle.Underline) == 0)
                    return FormattableFontStyles.TF_FALSE;
                else
                    return FormattableFontStyles.TF_TRUE;
            }
            return FormattableFontStyles.TF_UNDEFINED;
        }

        public void setFaceName(String faceName)
        {
            FontDescr oldFont = getFont();
            if (oldFont != null)
            {
                FontDescr newFont = new FontDescr(oldFont);
                newFont.Name = faceName;
                setFont(newFont);
            }
        }

        /// <summary>
        /// The size arrives in twentieths of a point, so 240 becomes 12 points and 250 becomes
        /// 12.5. The unit is set to points whatever the old font used.
        /// </summary>
        public void setFontSize(int size)
        {
            FontDescr oldFont = getFont();
            if (oldFont != null)
            {
                FontDescr newFont = new FontDescr(oldFont);
                newFont.Size = size / 20.0f;
                newFont.Unit = GraphicsUnit.Point;
                setFont(newFont);
            }
        }

        /// <summary>
        /// Each style setter changes only its own flag and keeps the others; for example, setting
        /// bold on an italic font gives Bold and Italic.
        /// </summary>
        public void setBold(bool bold)
        {
            FontDescr oldFont = getFont();
            if (oldFont != null)
            {
                FontDescr newFont = new FontDescr(oldFont);
                if (bold)
                    newFont.Style |= FontStyle.Bold;
                else
                    newFont.Style &= ~FontStyle.Bold;
                setFont(newFont);
            }
        }

        public void setItalic(bool italic)
        {
            FontDescr oldFont = getFont();
            if (oldFont != null)
            {
                FontDescr newFont = new FontDescr(oldFont);
                if (italic)
                    newFont.Style |= FontStyle.Italic;
                else
                    newFont.Style &= ~FontStyle.Italic;
                setFont(newFont);
            }
        }

        public void setUnderline(bool underline)
        {
            FontDescr oldFont = getFont();
            if (oldFont != null)
            {
                FontDescr newFont = new FontDescr(oldFont);
                if (underline)
                    newFont.Style |= FontStyle.Underline;
                else
                    newFont.Style &= ~FontStyle.Underline;
                setFont(newFont);
            }
        }
    }

    /// <summary>
    /// Integer codes kept in textType, compared by value in Equals and switched on in
    /// isWantedObjectId, getFont and setFont.
    /// </summary>
    sealed class TextType
    {
        internal const int TICK_AND_OFFSET = 0;
        internal const int AXIS = 1;
        internal const int QUANTITY_AND_UNIT = 2;
    }


}
