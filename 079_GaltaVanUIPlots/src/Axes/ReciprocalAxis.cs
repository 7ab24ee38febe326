using System;
using System.Globalization;

namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// An axis spaced by the reciprocal of value + ReciprocalOffset (an Arrhenius axis of
	/// 1/T with the temperature in °C and an offset of 273.15).
	/// </summary>
	public class ReciprocalAxis : ScalarAxis
	{
		private double reciprocalOffset;

		public ReciprocalAxis(AxisType axisType) : base(axisType)
		{
		}

		public ReciprocalAxis(AxisType axisType, string typeStr, string unitStr, int flags)
			: base(axisType, typeStr, unitStr, flags)
		{
		}

		public double ReciprocalOffset
		{
			get { return reciprocalOffset; }
			set { reciprocalOffset = value; }
		}

		protected internal override double ToScale(double value) { return 1.0 / (value + reciprocalOffset); }
		protected internal override double FromScale(double scaled) { return 1.0 / scaled - reciprocalOffset; }
	}
}
