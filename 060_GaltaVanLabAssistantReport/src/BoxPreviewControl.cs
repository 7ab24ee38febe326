/*
 * Draws a preview of a layout box's appearance over a word-patterned background. The box's
 * paper-unit size is converted to pixels and placed near the control's centre, then its shadow,
 * fill and edge are painted from its BoxAppearance. Setting LayoutBox or BackgroundColor repaints
 * at once, while a new ShadowVector shows only on the next paint. What goes inside the box is left
 * to subscribers. PaintInteriorShadow is raised for the shadow of a non-opaque box, and
 * PaintInterior is raised last. Each receives the rectangle left after the edge and corner margin.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

using GaltaVan;
using GaltaVan.UI;
using GaltaVan.Drawing;
using GaltaVan.DataAnalysis;

namespace GaltaVan.LabAssistant.Report
{
	public class BoxPreviewControl : System.Windows.Forms.UserControl, IDisplayStateListener
	{
		private System.ComponentModel.Container components = null;
		private const double DefaultShadowVectorAngle = 60.0;
		/// <summary>
		/// Dotted pen used with XOR to outline a box that would otherwise show nothing. Its colour
		/// is Silver's ARGB inverted with alpha forced back to opaque (OR with Black's 0xFF000000),
		/// which gives 0xFF3F3F3F; XORed onto a white background it gives Silver.
		/// </summary>
		private static GdiPen xorHighlightPen = new GdiPen(Color.FromArgb(~(Color.Silver.ToArgb()) | Color.Black.ToArgb()), -1);
		private LayoutBox layoutBox = null;
		private Color backgroundColor = Color.White;
		/// <summary>
		/// The explicit add/remove accessors keep subscribers in this field, so OnPaintInterior can
		/// take a snapshot of it.
		/// </summary>
		private PaintInteriorHandler paintInterior = null;
		public event PaintInteriorHandler PaintInterior
		{
			add { paintInterior = (PaintInteriorHandler)System.Delegate.Combine(paintInterior, value); }
			remove { paintInterior = (PaintInteriorHandler)System.Delegate.Remove(paintInterior, value); }
		}
		private PaintInteriorShadowHandler paintInteriorShadow = null;
		public event PaintInteriorShadowHandler PaintInteriorShadow
		{
			add { paintInteriorShadow = (PaintInteriorShadowHandler)System.Delegate.Combine(paintInteriorShadow, value); }
			remove { paintInteriorShadow = (PaintInteriorShadowHandler)System.Delegate.Remove(paintInteriorShadow, value); }
		}
		/// <summary>
		/// Unit vector at 60 degrees, about (0.5, 0.866); since screen y grows downward, the shadow
		/// falls right and down. OnPaint multiplies it by the shadow length, so a vector that is
		/// not unit length scales the offset by its own length.
		/// </summary>
		private PointD shadowVector = new PointD(Math.Cos(Math.PI / 3.0), Math.Sin(Math.PI / 3.0));

		static BoxPreviewControl()
		{
			xorHighlightPen.DashStyle = DashStyle.Dot;
		}

		public BoxPreviewControl() : base()
		{
			InitializeComponent();

			// The control paints every pixel itself in OnPaint. Opaque skips the background erase,
			// which is why OnPaint fills the clip rectangle first, and double buffering avoids
			// flicker.
			SetStyle(System.Windows.Forms.ControlStyles.UserPaint, true);
			SetStyle(System.Windows.Forms.ControlStyles.Opaque, true);
			SetStyle(System.Windows.Forms.ControlStyles.DoubleBuffer, true);
			SetStyle(System.Windows.Forms.ControlStyles.AllPaintingInWmPaint, true);
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
		#endregion Component Designer generated code

		internal Color BackgroundColor
		{
			get { return backgroundColor; }
			set
			{
				backgroundColor = value;
				// Before the handle exists there is nothing to invalidate, and the first paint
				// reads the new value anyway.
				if (IsHandleCreated)
				{
					Invalidate();
				}
			}
		}

		internal LayoutBox LayoutBox
		{
			get { return layoutBox; }
			set
			{
				layoutBox = value;
				if (IsHandleCreated)
				{
					Invalidate();
				}
			}
		}

		internal PointD ShadowVector
		{
			get { return shadowVector; }
			// No Invalidate here, so a new vector shows only when something else triggers a
			// repaint.
			set { shadowVector = value; }
		}

		void IDisplayStateListener.OnShow()
		{
		}
		void IDisplayStateListener.OnHide()
		{
		}

		/// <summary>
		/// Gap in paper units between the box bounds and its interior. It is the base EdgeMargin,
		/// plus half the edge pen width because the stroke is centred on the bounds, plus the
		/// corner radius scaled by CornerRadiusMargin. It is reached only once layoutBox is known
		/// to be non-null.
		/// </summary>
		private double GetElementMargin()
		{
			BoxAppearance appearance = layoutBox.appearance;
			double margin = LayoutBoxInteractor.EdgeMargin;
			if (appearance.hasEdge)
			{
				double width = appearance.edgePen.Width;
				margin += (width + 0.0) / 2.0;
			}
			if (appearance.hasRoundedCorners)
			{
				double radius = appearance.cornerRadius;
				margin += (appearance.cornerRadius * LayoutBoxInteractor.CornerRadiusMargin);
			}
			return margin;
		}

		/// <summary>
		/// Centres a pixel size in the control, then clamps its bottom-right corner to stay 15% of
		/// the smaller side inside the right and bottom edges. Example: a 200x100 control and size
		/// 80x40 give a bottom-right of (140, 70), within (185, 85), so the rect is (60, 30, 80,
		/// 40). A width of 300 clamps x to 185 and the left to -115, so oversized boxes overflow to
		/// the left and top.
		/// </summary>
		private RectangleF Centre(SizeF size)
		{
			float cx = Width / 2.0f;
			float cy = Height / 2.0f;
			float cw = size.Width / 2.0f;
			float ch = size.Height / 2.0f;
			float x = cx + cw;
			float y = cy + ch;
			float m = Math.Min(Width, Height);
			float margin = m * 0.15f;
			float maxX = Width - margin;
			float maxY = Height - margin;
			if (x > maxX)
			{
				x = maxX;
			}
			if (y > maxY)
			{
				y = maxY;
			}

			return new RectangleF(x - size.Width, y - size.Height, size.Width, size.Height);
		}

		private RectangleF GetTransformedRectangle(PointD paperSpaceExtent)
		{
			// fromPixels(1.0) is the paper length of one pixel, so dividing by it converts paper
			// extents to pixels.
			double tmp = UnitUtil.fromPixels(1.0);
			float width = (float)(paperSpaceExtent.X / tmp);
			float height = (float)(paperSpaceExtent.Y / tmp);
			return Centre(new SizeF(width, height));
		}

		/// <summary>
		/// Picks the box's pixel bounds by subtype. Paper-space boxes use their current extent.
		/// Plot-space boxes use their logical extent when hasPlotSpaceExtent is false, and
		/// otherwise a fixed rectangle half the smaller control side wide and a fifth of it high.
		/// Any other subtype throws.
		/// </summary>
		private RectangleF GetTransformedRectangle()
		{
			if (layoutBox is PaperSpaceLayoutBox)
			{
				PaperSpaceLayoutBox layoutBox = (PaperSpaceLayoutBox)this.layoutBox;
				return GetTransformedRectangle(layoutBox.currentExtent);
			}
			else if(layoutBox is PlotSpaceLayoutBox)
			{
				PlotSpaceLayoutBox layoutBox = (PlotSpaceLayoutBox)this.layoutBox;
				if (!layoutBox.hasPlotSpaceExtent)
				{
					return GetTransformedRectangle(layoutBox.logicalExtent);
				}
				{
					float minSize = Math.Min(Width, Height);
					return Centre(new SizeF(minSize * 0.5f, minSize * 0.2f));
				}
			}
			else
			{
				throw new System.NotImplementedException("Neither Paper nor plot?");
			}
		}

		/// <summary>
		/// Same paper-to-pixel conversion for a single length such as a pen width or corner radius;
		/// if a pixel is 0.25 units long, 2 units become 8 pixels.
		/// </summary>
		private float TransformWidth(double width)
		{
			double tmp = UnitUtil.fromPixels(1.0);
			return (float)(width / tmp);
		}

		/// <summary>
		/// Bounds shifted by the translation (the shadow offset, or zero) and then shrunk on every
		/// side by the element margin converted to pixels.
		/// </summary>
		private RectangleF GetInteriorRectangle(PointF translation)
		{
			RectangleF rect = GetTransformedRectangle();
			rect.X += translation.X;
			rect.Y += translation.Y;
			float margin = TransformWidth(GetElementMargin());
			rect.Inflate(-margin, -margin);
			return rect;
		}

		protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
		{
			base.OnPaint (e);
			
			using(HybridGraphics hybrid = new HybridGraphics(e.Graphics, GraphicsType.Gdi))
			{
				using(HybridBrush backgroundBrush = new HybridSolidBrush(backgroundColor))
				{
					// Under the Opaque style nothing erased the background, so the clip rectangle
					// is filled here.
					hybrid.FillRectangle(backgroundBrush, e.ClipRectangle);

					// Draw background grid.
					bool resolutionIndependentText = hybrid.ResolutionIndependentText;
					// The text setting is switched on only for the pattern and restored
					// afterwards, so the box drawing below uses the caller's setting.
					hybrid.ResolutionIndependentText = true;
					
					using(HybridFont backgroundFont = new HybridFont(new FontFamily("Times New Roman"), Height * 0.25f, System.Drawing.FontStyle.Regular, GraphicsUnit.Pixel))
					{
						using(HybridBrush backgroundFontBrush = new HybridSolidBrush(Color.LightGray))
						{
							string backgroundStr = "Background";
							SizeF sz = hybrid.MeasureString(backgroundStr, backgroundFont);
							// Four rows tile the word across the control, each a quarter of the
							// height with a font that tall. Odd rows start half a word to the
							// left, giving a brick pattern; at height 100, rows start at y 0, 25,
							// 50 and 75.
							for(int y = 0; y < 4; y++)
							{
								float pagePosY = Height * (float)y / 4.0f;
								float xOffset = (((y & 1) != 0) ? (-sz.Width * 0.5f) : 0.0f);
								for(float x = xOffset; x < Width; x += sz.Width)
								{
									RectangleF rect = new RectangleF(x, pagePosY, sz.Width, Height * 0.25f);
									hybrid.DrawString(backgroundStr, backgroundFont, backgroundFontBrush, rect);
								}
							}
						}
					}
					hybrid.ResolutionIndependentText = resolutionIndependentText;
				}
				if (layoutBox != null)
				{
					RectangleF bounds = GetTransformedRectangle();
					BoxAppearance appearance = layoutBox.appearance;
					// Records whether anything visible was drawn for the box; if nothing was, a
					// XOR outline is added so its bounds still show.
					bool highlight = false;
					if (appearance.hasShadow)
					{
						double shadowLength = TransformWidth(appearance.shadowLength);
						double shadowX = shadowVector.X * shadowLength;
						double shadowY = shadowVector.Y * shadowLength;
						RectangleF shadowRect = new RectangleF(
							bounds.X + (float)shadowX, bounds.Y + (float)shadowY,
							bounds.Width, bounds.Height);
						// Opaque boxes get a denser shadow (alpha 128) than transparent ones
						// (alpha 64).
						int blendFactor = appearance.isOpaque ? 128 : 64;
						Color blend = Color.FromArgb(blendFactor, Color.Black);
						if (appearance.isOpaque)
						{
							if (appearance.hasEdge)
							{
								float edgeWidth = TransformWidth(appearance.edgePen.Width);
								// The edge stroke reaches half its width beyond the bounds, so the
								// solid shadow is grown to match the outer edge.
								shadowRect.Inflate(edgeWidth * 0.5f, edgeWidth * 0.5f);
							}
							using(HybridBrush brush = new HybridSolidBrush(blend))
							{
								if (appearance.hasRoundedCorners && appearance.cornerRadius > 0.0)
								{
									float cornerRadius = TransformWidth(appearance.cornerRadius);
									hybrid.FillRoundedRectangle(
										brush, shadowRect,
										new SizeF(cornerRadius, cornerRadius));
								}
								else
								{
									hybrid.FillRectangle(brush, shadowRect);
								}
							}
							highlight = true;
						}
						else
						{
							// A transparent box's shadow is only its outline plus whatever
							// PaintInteriorShadow subscribers draw inside the offset interior, in
							// the translucent shadow colour.
							if (appearance.hasEdge)
							{
								using(HybridPen pen = new HybridPen(blend, TransformWidth(appearance.edgePen.Width)))
								{
									if (appearance.hasRoundedCorners && appearance.cornerRadius > 0.0)
									{
										float cornerRadius = TransformWidth(appearance.cornerRadius);
										hybrid.DrawRoundedRectangle(
											pen, shadowRect,
											new SizeF(cornerRadius, cornerRadius));
									}
									else
									{
										hybrid.DrawRectangle(pen, shadowRect);
									}
									highlight = true;
								}
							}
							if (paintInteriorShadow != null)
							{
								RectangleF interior = GetInteriorRectangle(new PointF((float)shadowX, (float)shadowY));
								OnPaintInteriorShadow(hybrid, e.ClipRectangle, interior, blend);
								highlight = true;
							}
						}
					}
					// The fill is drawn after the shadow so it covers the part of the shadow that
					// overlaps the box.
					if (appearance.isOpaque && appearance.fillColor != Color.Transparent)
					{
						using(HybridBrush brush = new HybridSolidBrush(appearance.fillColor))
						{
							if (appearance.hasRoundedCorners && appearance.cornerRadius > 0.0)
							{
								float cornerRadius = TransformWidth(appearance.cornerRadius);
								hybrid.FillRoundedRectangle(
									brush, bounds,
									new SizeF(cornerRadius, cornerRadius));
							}
							else
							{
								hybrid.FillRectangle(brush, bounds);
							}
						}

						// Compared by ARGB because Color equality also compares names, so
						// Color.White would not equal FromArgb(255, White). An opaque white fill
						// does not count as visible.
						if (appearance.fillColor.ToArgb() != Color.FromArgb(255, Color.White).ToArgb())
						{
							highlight = true;
						}
					}
					if (appearance.hasEdge)
					{
						using(HybridPen pen = new HybridPen(appearance.edgePen.Color, TransformWidth(appearance.edgePen.Width)))
						{
							if (appearance.hasRoundedCorners && appearance.cornerRadius > 0.0)
							{
								float cornerRadius = TransformWidth(appearance.cornerRadius);
								hybrid.DrawRoundedRectangle(
									pen, bounds,
									new SizeF(cornerRadius, cornerRadius));
							}
							else
							{
								hybrid.DrawRectangle(pen, bounds);
							}
						}
						highlight = true;
					}
					// Nothing visible was drawn, so the dotted pen is XORed over the bounds, with
					// rounded corners when the appearance has them.
					if (!highlight)
					{
						if (appearance.hasRoundedCorners && appearance.cornerRadius > 0.0)
						{
							float cornerRadius = TransformWidth(appearance.cornerRadius);
							hybrid.GdiGraphics.DrawRoundedRectangle(
								xorHighlightPen, bounds,
								new SizeF(cornerRadius, cornerRadius), RasterOp.TargetXorPen);
						}
						else
						{
							hybrid.GdiGraphics.DrawRectangle(xorHighlightPen, bounds, RasterOp.TargetXorPen);
						}
					}
					{
						// The interior event is raised whatever was drawn above, and last, so its
						// content paints on top.
						RectangleF interior = GetInteriorRectangle(new PointF(0.0f, 0.0f));
						OnPaintInterior(hybrid, e.ClipRectangle, interior);
					}
				}
			}
		}

		private void OnPaintInterior(HybridGraphics g, Rectangle clipRect, RectangleF interiorRect)
		{
			// Copying the delegate first means a handler removed between the null check and the
			// call cannot leave a null to invoke.
			PaintInteriorHandler temp = paintInterior;
			if (temp != null)
			{
				PaintInteriorEventArgs e = new PaintInteriorEventArgs(g, clipRect, interiorRect);
				temp(this, e);
			}
		}
		private void OnPaintInteriorShadow(HybridGraphics g, Rectangle clipRect, RectangleF interiorRect, Color color)
		{
			PaintInteriorShadowHandler temp = paintInteriorShadow;
			if (temp != null)
			{
				PaintInteriorShadowEventArgs e = new PaintInteriorShadowEventArgs(g, clipRect, interiorRect, color);
				temp(this, e);
			}
		}
	}
}
