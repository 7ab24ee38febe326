using System;
using System.Collections.Generic;
using System.Drawing;

using GaltaVan.Drawing;
using GaltaVan.Util;
using GaltaVan.Util.StdMath.Function;

namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// A filled area over an x range (setAreaRange) between a positive and a negative curve, each
	/// a function, a data array or a straight line; a curve that is not set is y = 0. It is
	/// filled with PositiveColor where the positive curve lies above the negative one and with
	/// NegativeColor where below (see AreaFiller).
	/// </summary>
	public class AreaPlotPart : ScalarPlotPart
	{
		/// <summary>A boundary as it was set, added to a filler at each drawing.</summary>
		private class Curve
		{
			internal SimpleFunction Function;
			internal PlotDataArray Data;
			internal double[] Line;
		}

		private double areaFrom = double.NaN, areaTo = double.NaN;
		private Color positiveColor = Color.FromArgb(128, Color.Green);
		private Color negativeColor = Color.FromArgb(128, Color.Red);
		private readonly Dictionary<CurveType, Curve> curves = new Dictionary<CurveType, Curve>();

		public AreaPlotPart(ScalarAxis xAxis, ScalarAxis yAxis) : base(xAxis, yAxis)
		{
		}

		public AreaPlotPart(ScalarAxisScaler xAxisScaler, ScalarAxisScaler yAxisScaler) : this(xAxisScaler.Axis, yAxisScaler.Axis)
		{
		}

		public void setAreaRange(double from, double to)
		{
			areaFrom = from;
			areaTo = to;
			changed();
		}

		public Range GetAreaRange()
		{
			return new Range(areaFrom, areaTo);
		}

		public Color PositiveColor
		{
			get { return positiveColor; }
			set { positiveColor = value; changed(); }
		}

		public Color NegativeColor
		{
			get { return negativeColor; }
			set { negativeColor = value; changed(); }
		}

		public void SetPositiveColor(Color color)
		{
			PositiveColor = color;
		}

		public void SetNegativeColor(Color color)
		{
			NegativeColor = color;
		}

		public void SetCurve(SimpleFunction function, CurveType curveType)
		{
			set(new Curve { Function = function }, curveType);
		}

		public void SetCurve(PlotDataArray plotDataArray, CurveType curveType)
		{
			set(new Curve { Data = plotDataArray }, curveType);
		}

		/// <summary>Sets a curve measured against the given axes' scalers, which are the part's.</summary>
		public void SetCurve(ScalarAxisScaler xAxisScaler, ScalarAxisScaler yAxisScaler, SimpleFunction function, CurveType curveType)
		{
			SetCurve(function, curveType);
		}

		public void SetCurve(ScalarAxisScaler xAxisScaler, ScalarAxisScaler yAxisScaler, PlotDataArray plotDataArray, CurveType curveType)
		{
			SetCurve(plotDataArray, curveType);
		}

		/// <summary>Sets a curve that is the straight line from (x1, y1) to (x2, y2) and beyond.</summary>
		public void SetLine(double x1, double y1, double x2, double y2, CurveType curveType)
		{
			set(new Curve { Line = new[] { x1, y1, x2, y2 } }, curveType);
		}

		public void SetLine(ScalarAxisScaler xAxisScaler, ScalarAxisScaler yAxisScaler, double x1, double y1, double x2, double y2, CurveType curveType)
		{
			SetLine(x1, y1, x2, y2, curveType);
		}

		private void set(Curve curve, CurveType curveType)
		{
			release(curveType);
			curves[curveType] = curve;
			if (curve.Data != null)
			{
				curve.Data.AddReference();
				curve.Data.Changed += new EventHandler(dataChanged);
				curve.Data.Appended += new EventHandler(dataChanged);
			}
			changed();
		}

		private void release(CurveType curveType)
		{
			Curve old;
			if (!curves.TryGetValue(curveType, out old) || old.Data == null)
				return;
			old.Data.Changed -= new EventHandler(dataChanged);
			old.Data.Appended -= new EventHandler(dataChanged);
			old.Data.RemoveReference();
		}

		private void dataChanged(object sender, EventArgs e)
		{
			changed();
		}

		public override void Dispose()
		{
			release(CurveType.TwoComponentPositive);
			release(CurveType.TwoComponentNegative);
			curves.Clear();
			base.Dispose();
		}

		private AreaFiller filler()
		{
			AreaFiller filler = new AreaFiller();
			filler.init(new ScalarAxisScaler(xAxis), new ScalarAxisScaler(yAxis), areaFrom, areaTo);
			foreach (KeyValuePair<CurveType, Curve> entry in curves)
			{
				Curve curve = entry.Value;
				if (curve.Data != null)
					filler.addCurve(curve.Data, entry.Key);
				else if (curve.Line != null)
					filler.addLine(curve.Line[0], curve.Line[1], curve.Line[2], curve.Line[3], entry.Key);
				else
					filler.addCurve(curve.Function, entry.Key);
			}
			return filler;
		}

		public override void draw(HybridGraphics g, Rectangle plotPartArea)
		{
			using (HybridSolidBrush positive = new HybridSolidBrush(positiveColor))
			using (HybridSolidBrush negative = new HybridSolidBrush(negativeColor))
			{
				Plot plot = getPlot();
				filler().Draw(g, positive, negative, plot != null ? plot.getPlotPartBkColor() : Color.White, false);
			}
		}

		/// <summary>The area range along x; along y the span of both curves over it.</summary>
		public override Range getDataRange(Axis axis)
		{
			if (axis == xAxis)
				return GetAreaRange().IsValid ? new Range(Math.Min(areaFrom, areaTo), Math.Max(areaFrom, areaTo)) : Range.Undefined;
			if (axis != yAxis || !GetAreaRange().IsValid)
				return Range.Undefined;
			double min = double.PositiveInfinity, max = double.NegativeInfinity;
			foreach (double[] sample in filler().Sample())
				for (int i = 1; i <= 2; ++i)
					if (!double.IsNaN(sample[i]) && !double.IsInfinity(sample[i]))
					{
						min = Math.Min(min, sample[i]);
						max = Math.Max(max, sample[i]);
					}
			return min <= max ? new Range(min, max) : Range.Undefined;
		}
	}
}
