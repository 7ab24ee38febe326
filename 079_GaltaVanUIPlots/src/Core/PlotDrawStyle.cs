/*
 * Holds a plot's colours, fonts, axis line width and drawing switches as public fields with
 * defaults, so a caller changes the look by setting fields on one instance.
 */
using System;
using System.Drawing;

namespace GaltaVan.UI.Plots
{
	/// <summary>What a plot draws around its parts and in which colours and fonts (the
	/// appearance properties of PlotControl).</summary>
	public class PlotDrawStyle
	{
		public Color BackColor = SystemColors.Control;
		public Color PlotPartBackColor = Color.White;
		public Color BoundingRectColor = Color.Black;
		/// <summary>
		/// Major grid lines are a slightly darker grey than minor ones, 220 against 240 in each
		/// channel.
		/// </summary>
		public Color MajorGridLineColor = Color.FromArgb(220, 220, 220);
		public Color MinorGridLineColor = Color.FromArgb(240, 240, 240);
		public Color MajorTickColor = Color.Black;
		public Color MinorTickColor = Color.Black;
		public Color TickTextColor = Color.Black;
		public Color ZoomRectColor = Color.Gray;
		public Color DefaultAxisColor = Color.Black;
		public float AxisLineWidth = 1;
		public bool DrawTicks = true;
		public bool DrawTickTexts = true;
		public bool DrawAxisTexts = true;
		public bool DrawBoundingRect = true;
		public bool DrawMajorGridLines = true;
		/// <summary>
		/// Left at its default of false, so minor grid lines stay off unless set, while major ones
		/// are on.
		/// </summary>
		public bool DrawMinorGridLines;
		/// <summary>
		/// Each instance creates its own two Font objects rather than sharing them.
		/// </summary>
		public Font TickFont = new Font(FontFamily.GenericSansSerif, 8f);
		public Font AxisTextFont = new Font(FontFamily.GenericSansSerif, 8.25f);
	}
}
