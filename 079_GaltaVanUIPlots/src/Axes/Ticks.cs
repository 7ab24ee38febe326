using System;
using System.Drawing;

namespace GaltaVan.UI.Plots
{
	/// <summary>How an axis draws one kind of ticks (major or minor): how many it wants, their
	/// length inwards and outwards, and whether they go on as grid lines across the plot part area.</summary>
	public class Ticks
	{
		public int NumWanted;
		public float SizeIn;
		public float SizeOut;
		public GraphicsUnit Unit = GraphicsUnit.Pixel;
		public bool LinesInPlotPartArea;
		public Color Color = Color.Black;
		public Color GridColor = Color.LightGray;
		/// <summary>The pens of the ticks drawn inwards and outwards and of the grid lines; null: the plot's colours.</summary>
		public PenDescr TickInPen;
		public PenDescr TickOutPen;
		public PenDescr PlotPartAreaPen;

		public Ticks(int numWanted, float size)
		{
			NumWanted = numWanted;
			SizeIn = 0;
			SizeOut = size;
		}
	}
}
