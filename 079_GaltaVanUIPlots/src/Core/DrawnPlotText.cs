using System;
using System.Drawing;

namespace GaltaVan.UI.Plots
{
	/// <summary>A text that a plot drew at its last paint (tick texts, axis texts), with what it
	/// belongs to and where it was drawn, for hit tests.</summary>
	public class DrawnPlotText
	{
		private readonly object plotTextObjectId;
		private readonly RectangleF rectangle;
		private readonly string text;

		public DrawnPlotText(object plotTextObjectId, string text, RectangleF rectangle)
		{
			this.plotTextObjectId = plotTextObjectId;
			this.text = text;
			this.rectangle = rectangle;
		}

		public object getPlotTextObjectId() { return plotTextObjectId; }
		public RectangleF Rectangle { get { return rectangle; } }
		public string Text { get { return text; } }
	}
}
