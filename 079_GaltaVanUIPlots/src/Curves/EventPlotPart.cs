using System;
using System.Drawing;

using GaltaVan.Drawing;
using GaltaVan.Util;

namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// Events along one axis: for each point of its data array a line across the plot at the
	/// point's coordinate (the first X or Y column; the first column when neither is typed), with
	/// the point's text (the first Label column) beside it. Events on an x axis are vertical lines,
	/// on a y axis horizontal ones.
	/// </summary>
	public class EventPlotPart : PlotPart
	{
		private readonly ScalarAxis axis;
		private readonly AxisType axisType;
		private PlotDataArray plotDataArray;
		private Color eventLinePenColor = Color.Black;
		private Color textColor = Color.Black;
		private int orientation = (int) TextOrientation.NORTH;
		private int textAlign;
		private bool isRichText;
		private Font font = SystemFonts.DefaultFont;

		/// <summary>Where the text sits along the line (Near: at the start of the axis' range side).</summary>
		public StringAlignment VerticalAlignment = StringAlignment.Far;
		/// <summary>Where the text sits across the line.</summary>
		public StringAlignment HorizontalAlignment = StringAlignment.Near;

		public EventPlotPart(ScalarAxis axis, AxisType axisType, PlotDataArray plotDataArray)
		{
			this.axis = axis;
			this.axisType = axisType;
			this.plotDataArray = plotDataArray;
			plotDataArray.AddReference();
			plotDataArray.Changed += new EventHandler(dataChanged);
			plotDataArray.Appended += new EventHandler(dataChanged);
		}

		public ScalarAxis getAxis() { return axis; }
		public AxisType getAxisType() { return axisType; }
		public PlotDataArray getPlotDataArray() { return plotDataArray; }

		public void setEventLinePenColor(Color color) { eventLinePenColor = color; changed(); }
		public void setTextColor(Color color) { textColor = color; changed(); }

		/// <summary>Text direction in tenths of a degree (TextOrientation).</summary>
		public void setOrientation(int orientation) { this.orientation = orientation; changed(); }
		public int getOrientation() { return orientation; }

		/// <summary>Alignment of the lines of a text among themselves (StringAlignment as int).</summary>
		public void setTextAlign(int textAlign) { this.textAlign = textAlign; changed(); }

		/// <summary>Whether the texts are rich text; they are drawn as their plain text.</summary>
		public void setIsRichText(bool isRichText) { this.isRichText = isRichText; changed(); }
		public bool getIsRichText() { return isRichText; }

		private bool vertical
		{
			get { return axisType == AxisType.X; }
		}

		public override PlotPartInfo getPlotPartInfo()
		{
			return new EventPlotPartInfo(this);
		}

		private void dataChanged(object sender, EventArgs e)
		{
			changed();
		}

		public override void Dispose()
		{
			if (plotDataArray != null)
			{
				plotDataArray.Changed -= new EventHandler(dataChanged);
				plotDataArray.Appended -= new EventHandler(dataChanged);
				plotDataArray.RemoveReference();
				plotDataArray = null;
			}
			base.Dispose();
		}

		/// <summary>The events' coordinates and texts, read under the data's lock.</summary>
		private void read(out double[] coords, out string[] texts)
		{
			int icoord = plotDataArray.IndexOf(vertical ? PlotDataType.X : PlotDataType.Y);
			if (icoord < 0)
				icoord = Math.Max(0, plotDataArray.IndexOf(vertical ? PlotDataType.Y : PlotDataType.X));
			int ilabel = plotDataArray.IndexOf(PlotDataType.Label);
			plotDataArray.Lock();
			try
			{
				PlotData data = new PlotData(plotDataArray.getDataTypes().Length);
				int n = plotDataArray.getNumData();
				coords = new double[n];
				texts = new string[n];
				for (int i = 0; i < n; ++i)
				{
					plotDataArray.getDataAt(i, data);
					coords[i] = data.entries[icoord].val;
					object text = ilabel >= 0 ? data.entries[ilabel].data : null;
					texts[i] = text == null ? null : text.ToString();
				}
			}
			finally
			{
				plotDataArray.Unlock();
			}
		}

		public override Range getDataRange(Axis axis)
		{
			if (axis != this.axis || plotDataArray == null)
				return Range.Undefined;
			double[] coords;
			string[] texts;
			read(out coords, out texts);
			double min = double.PositiveInfinity, max = double.NegativeInfinity;
			foreach (double c in coords)
				if (!double.IsNaN(c) && !double.IsInfinity(c))
				{
					min = Math.Min(min, c);
					max = Math.Max(max, c);
				}
			return min <= max ? new Range(min, max) : Range.Undefined;
		}

		public override void draw(HybridGraphics g, Rectangle plotPartArea)
		{
			if (plotDataArray == null)
				return;
			double[] coords;
			string[] texts;
			read(out coords, out texts);
			Graphics graphics = g.Graphics;
			using (Pen pen = new Pen(eventLinePenColor))
			using (Brush brush = new SolidBrush(textColor))
			using (StringFormat format = new StringFormat())
			{
				format.Alignment = VerticalAlignment;
				format.LineAlignment = HorizontalAlignment;
				for (int i = 0; i < coords.Length; ++i)
				{
					if (double.IsNaN(coords[i]) || double.IsInfinity(coords[i]))
						continue;
					float p = (float) axis.AxisToScreenDouble(coords[i]);
					if (vertical)
						graphics.DrawLine(pen, p, plotPartArea.Top, p, plotPartArea.Bottom);
					else
						graphics.DrawLine(pen, plotPartArea.Left, p, plotPartArea.Right, p);
					if (!string.IsNullOrEmpty(texts[i]))
						drawText(graphics, texts[i], brush, format, p, plotPartArea);
				}
			}
		}

		/// <summary>
		/// Draws a text along its event line, turned by the orientation, in a box the length of the
		/// line; VerticalAlignment places it along the line, HorizontalAlignment beside it.
		/// </summary>
		private void drawText(Graphics graphics, string text, Brush brush, StringFormat format, float p, Rectangle area)
		{
			var state = graphics.Save();
			float angle = -orientation / 10.0f;
			float length = vertical ? area.Height : area.Width;
			float depth = font.GetHeight(graphics) * 2;
			if (vertical)
				graphics.TranslateTransform(p, area.Top + area.Height / 2.0f);
			else
				graphics.TranslateTransform(area.Left + area.Width / 2.0f, p);
			graphics.RotateTransform(angle);
			graphics.DrawString(text, font, brush, new RectangleF(-length / 2, -depth, length, depth), format);
			graphics.Restore(state);
		}

		/// <summary>Pixel distance from pt to the nearest event line.</summary>
		public override float distanceFromPoint(PointF pt)
		{
			float best;
			nearestEvent(pt, out best);
			return best;
		}

		/// <summary>The index of the event whose line lies nearest to pt (-1 when none), and its pixel distance.</summary>
		internal int nearestEvent(PointF pt, out float distance)
		{
			distance = float.MaxValue;
			if (plotDataArray == null)
				return -1;
			double[] coords;
			string[] texts;
			read(out coords, out texts);
			int index = -1;
			for (int i = 0; i < coords.Length; ++i)
			{
				if (double.IsNaN(coords[i]))
					continue;
				float d = Math.Abs((float) axis.AxisToScreenDouble(coords[i]) - (vertical ? pt.X : pt.Y));
				if (d < distance)
				{
					distance = d;
					index = i;
				}
			}
			return index;
		}
	}
}
