using System;
using System.Drawing;

using GaltaVan.Drawing;

namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// The mark drawn at each point of a curve: a shape (SymbolType), its size in Unit, the pen
	/// of its outline and the colour that fills it. initGraphics sizes the pen and shape for a
	/// graphics scale; draw then draws the mark centred on a point.
	/// </summary>
	[Serializable]
	public class DataSymbol
	{
		private int type;
		private SizeF size;
		private GraphicsUnit unit = GraphicsUnit.Pixel;
		private PenDescr pen;
		private Color fillColor = Color.Transparent;

		[NonSerialized]
		private SizeF drawSize;
		[NonSerialized]
		private HybridPen drawPen;

		public DataSymbol() : this(SymbolType.None, new Size(0, 0), new PenDescr(Color.Black, 0, GraphicsUnit.Point))
		{
		}

		public DataSymbol(int type, Size size, PenDescr pen) : this(type, size, pen, Color.Transparent)
		{
		}

		public DataSymbol(int type, Size size, PenDescr pen, Color fillColor)
		{
			this.type = type;
			this.size = size;
			this.pen = pen;
			this.fillColor = fillColor;
		}

		public DataSymbol(DataSymbol other)
		{
			type = other.type;
			size = other.size;
			unit = other.unit;
			pen = other.pen == null ? null : new PenDescr(other.pen);
			fillColor = other.fillColor;
		}

		public int Type
		{
			get { return type; }
			set { type = value; }
		}

		public SizeF Size
		{
			get { return size; }
			set { size = value; }
		}

		/// <summary>The unit of Size.</summary>
		public GraphicsUnit Unit
		{
			get { return unit; }
			set { unit = value; }
		}

		public Color FillColor
		{
			get { return fillColor; }
			set { fillColor = value; }
		}

		public void setPen(PenDescr pen)
		{
			this.pen = pen;
		}

		/// <summary>Sizes the symbol and its pen for drawing on g at the given scale.</summary>
		public void initGraphics(HybridGraphics g, GraphicsScale scale)
		{
			drawSize = scale == null ? size
				: new SizeF(scale.Convert(size.Width, unit), scale.Convert(size.Height, unit));
			if (drawPen != null)
				drawPen.Dispose();
			drawPen = pen == null ? null : pen.CreatePen(scale);
		}

		/// <summary>Draws the symbol centred on (x, y); initGraphics must have run.</summary>
		public void draw(HybridGraphics g, float x, float y)
		{
			if (type == SymbolType.None)
				return;
			float w = drawSize.Width, h = drawSize.Height;
			RectangleF box = new RectangleF(x - w / 2, y - h / 2, w, h);
			Graphics graphics = g.Graphics;
			Pen outline = drawPen == null ? null : drawPen.ToPen();
			PointF[] polygon = null;
			switch (type)
			{
				case SymbolType.Circle:
					if (fillColor.A != 0)
						using (Brush brush = new SolidBrush(fillColor))
							graphics.FillEllipse(brush, box);
					if (outline != null)
						graphics.DrawEllipse(outline, box.X, box.Y, box.Width, box.Height);
					return;
				case SymbolType.Square:
					polygon = new PointF[] { new PointF(box.Left, box.Top), new PointF(box.Right, box.Top),
						new PointF(box.Right, box.Bottom), new PointF(box.Left, box.Bottom) };
					break;
				case SymbolType.Triangle:
					polygon = new PointF[] { new PointF(x, box.Top), new PointF(box.Right, box.Bottom),
						new PointF(box.Left, box.Bottom) };
					break;
				case SymbolType.Diamond:
					polygon = new PointF[] { new PointF(x, box.Top), new PointF(box.Right, y),
						new PointF(x, box.Bottom), new PointF(box.Left, y) };
					break;
				case SymbolType.X:
					if (outline != null)
					{
						graphics.DrawLine(outline, box.Left, box.Top, box.Right, box.Bottom);
						graphics.DrawLine(outline, box.Left, box.Bottom, box.Right, box.Top);
					}
					return;
				default:
					// Star: a cross laid over an X.
					if (outline != null)
					{
						graphics.DrawLine(outline, box.Left, box.Top, box.Right, box.Bottom);
						graphics.DrawLine(outline, box.Left, box.Bottom, box.Right, box.Top);
						graphics.DrawLine(outline, x, box.Top, x, box.Bottom);
						graphics.DrawLine(outline, box.Left, y, box.Right, y);
					}
					return;
			}
			if (fillColor.A != 0)
				using (Brush brush = new SolidBrush(fillColor))
					graphics.FillPolygon(brush, polygon);
			if (outline != null)
				graphics.DrawPolygon(outline, polygon);
		}
	}
}
