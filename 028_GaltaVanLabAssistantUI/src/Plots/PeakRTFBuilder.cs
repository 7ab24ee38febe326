using System;
using System.Globalization;
using System.Text;

using GaltaVan.Util;
using GaltaVan.UI.Plots;
using GaltaVan.LabAssistant.Analysis;

namespace GaltaVan.LabAssistant.UI.Plots
{
	/// <summary>
	/// Writes the result of a peak analysis of a curve as RTF, one quantity a line with its value
	/// at a tab stop: the peaks (at most MaxNumPeaks: position and amplitude), the onset and
	/// offset (where the inflection tangents meet the baseline) and the area, in the curve's units;
	/// the area in IntegralUnit when it is set and fits.
	/// </summary>
	public class PeakRTFBuilder
	{
		private readonly XYCurve curve;
		private int maxNumPeaks = int.MaxValue;
		private Unit integralUnit;

		public PeakRTFBuilder(XYCurve curve)
		{
			this.curve = curve;
		}

		public int MaxNumPeaks
		{
			get { return maxNumPeaks; }
			set { maxNumPeaks = value; }
		}

		/// <summary>The unit the area is given in; null for x unit times y unit.</summary>
		public Unit IntegralUnit
		{
			get { return integralUnit; }
			set { integralUnit = value; }
		}

		/// <param name="tabCoord">Position of the value column, in twips.</param>
		public string BuildPeakReportRTF(PeakAnalysis analysis, int tabCoord)
		{
			StringBuilder rtf = new StringBuilder();
			rtf.Append(@"{\rtf1\ansi\deff0{\fonttbl{\f0 Arial;}}\pard\tx").Append(tabCoord).Append(' ');
			if (analysis == null)
				return rtf.Append('}').ToString();
			Unit xUnit = unit(curve.UnitX), yUnit = unit(curve.UnitY);
			int numPeaks = Math.Min(maxNumPeaks, analysis.NumPeaks);
			for (int i = 0; i < numPeaks; ++i)
			{
				SinglePeak peak = analysis.GetPeak(i);
				string name = numPeaks == 1 ? "Peak" : "Peak " + (i + 1);
				line(rtf, name, peak.PeakCoord.x, xUnit);
				line(rtf, name + " amplitude", peak.PeakAmplitude, yUnit);
			}
			if (analysis.OnSet != null)
				line(rtf, "Onset", analysis.OnSet.XBaselineIntersection, xUnit);
			if (analysis.OffSet != null)
				line(rtf, "Offset", analysis.OffSet.XBaselineIntersection, xUnit);
			if (analysis.Integral.Valid)
			{
				double area = analysis.Integral.Value;
				Unit areaUnit = Unit.MultiplyUnits(yUnit, xUnit, UnitTransform.None);
				Unit.Conversion conversion = integralUnit == null ? null : areaUnit.WantUnit(integralUnit);
				if (conversion != null)
				{
					area *= conversion.multiplier;
					areaUnit = conversion.unit;
				}
				line(rtf, "Area", area, areaUnit);
			}
			return rtf.Append('}').ToString();
		}

		private static Unit unit(string symbol)
		{
			return Unit.Create(symbol ?? "");
		}

		private static void line(StringBuilder rtf, string name, double value, Unit unit)
		{
			rtf.Append(escape(name)).Append(@":\tab ")
				.Append(escape(value.ToString("G5", CultureInfo.InvariantCulture)));
			string symbol = unit.GetRtfSymbolString(false);
			if (symbol.Length > 0)
				rtf.Append(' ').Append(symbol);
			rtf.Append(@"\par ");
		}

		private static string escape(string text)
		{
			return text.Replace(@"\", @"\\").Replace("{", @"\{").Replace("}", @"\}");
		}
	}
}
