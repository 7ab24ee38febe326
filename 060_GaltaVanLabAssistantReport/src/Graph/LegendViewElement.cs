/*
 * Draws and edits a report legend for a graph found by name: each listed plot of that graph
 * becomes an entry with a small swatch (a line and symbol, or a two-coloured area) next to a
 * rich-text label. initialize stores the viewer container, resolves the graph viewer and calls
 * updateLayout, which runs updateAll to rebuild the entries, measure their texts, place them
 * inside the box rectangle and recreate one sub-interactor per entry. Draw only remeasures when
 * isInternalLayoutUpToDate is false, then paints each entry relative to the box. The font hooks
 * merge character formats across all entries, rewrite each entry's RTF name through the graph
 * manipulator, then rebuild the graph and trim the box. Change notifications from the graph cause
 * a full rebuild and trim, except for axis-only changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

using GaltaVan.Drawing;
using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.Util;
using GaltaVan.UI.RichTexts;
using GaltaVan.UI.Plots;

namespace GaltaVan.LabAssistant.Report.Graph
{
	public partial class LegendViewElement: ReportViewElement, Drawable, ReportEditElement, IDisposable, Dependant, Trimmable, FormattableText
	{
		/// <summary>
		/// Mode for interacting with the legend; used by ELement Container
		/// </summary>
		public static readonly IUIMode modeLegend = new LegendMode();
		/// <summary>
		/// Chooses the area swatch shape: true splits the swatch diagonally into a positive and a
		/// negative triangle, false stacks two half-height rectangles.
		/// </summary>
		private static bool areaAsTriangles = true;

		/// <summary>
		/// Its Info is cast to the legend info in the constructor, so the box must carry
		/// LegendLayoutObjectInfo.
		/// </summary>
		private LayoutBox layoutBox;
        private LegendLayoutObjectInfo legendInfo;
        /// <summary>
        /// Found by graph name through getGraphViewer; it can stay null if the lookup fails, and
        /// updateEntries then yields an empty legend.
        /// </summary>
        private GraphViewElement graphViewer;
        private ViewerContainer viewerContainer;
        /// <summary>
        /// Assigned only in getEditElement, so it is null until editing starts; the layout refresh
        /// and sub-interactor steps check for that.
        /// </summary>
        private ElementContainer elementContainer;

		/// <summary>
		/// Starts empty so every loop works before the first updateEntries; updateEntries replaces
		/// the whole array rather than editing it.
		/// </summary>
		private LegendEntry[] legendEntries = new LegendEntry[0];

		/// <summary>
		/// A shared measuring object: calculateTextExtents loads each entry's text into it in turn,
		/// and updateAll sets its default font to the legend font.
		/// </summary>
		private RichText richText = new RichText(1440);

		/// <summary>
		/// The largest label width and height over all entries; every entry takes a cell of this
		/// size, so findMaxExtent must run after the extents are measured.
		/// </summary>
		private PointD maxExtent = new PointD();

		/// <summary>
		/// Draw remeasures and relays out only while this is false; updateAll clears it after
		/// rebuilding the entries.
		/// </summary>
		private bool isInternalLayoutUpToDate = false;
		/// <summary>
		/// Width of the column left of each label that holds the swatch; swatches use its middle
		/// half, from one quarter to three quarters.
		/// </summary>
		internal static readonly double SYMBOL_HORIZONTAL_SPACE = UnitUtil.fromTwip(700);
		internal static readonly double INTERELEMENT_HORIZONTAL_SPACE = UnitUtil.fromTwip(50);
		/// <summary>
		/// One interactor per entry, handed to the element container; the previous set is disposed
		/// after it has been replaced.
		/// </summary>
		private LegendPlotLayoutInteractor [] subElementInteractors = new LegendPlotLayoutInteractor[0];

		/// <summary>
		/// Dirty hack passing on the LayoutBoxInteractor change notification
		/// </summary>
		internal event EventHandler InteractorViewStateChanged;
		
		private RichTextCore richTextCore = new RichTextCore();
		private RichTextArea richTextArea;
		private static Pen blackPen = new Pen(Color.Black);
		private RtfParser rtfParser = new RtfParser();

		/// <summary>
		/// The cast throws if the box info is not legend info; the rich text area wraps the
		/// instance's own RichTextCore.
		/// </summary>
		public LegendViewElement(LayoutBox layoutBox)
		{
			this.layoutBox = layoutBox;
			this.legendInfo = (LegendLayoutObjectInfo) layoutBox.Info;
			this.richTextArea = new RichTextArea(richTextCore);
		}

		/// <summary>
		/// The order matters: viewerContainer must be set before getGraphViewer and BoxInteractor
		/// can use it, and the graph viewer must exist before updateLayout builds entries from it.
		/// It then forwards box view-state changes as InteractorViewStateChanged, and it always
		/// returns true.
		/// </summary>
		public bool initialize(ViewerContainer viewerContainer)
		{
			this.viewerContainer = viewerContainer;
			getGraphViewer();
			this.updateLayout(layoutBox);
			var interactor = BoxInteractor;
			interactor.ViewStateChanged += new System.EventHandler(this.boxInteractor_ViewStateChanged);
			
			return true;
		}

		internal ElementContainer GetElementContainer()
		{
			return elementContainer;
		}

		/// <summary>
		/// Casts the container's layout object viewer, so it throws InvalidCastException if that
		/// viewer is not a LayoutBoxInteractor.
		/// </summary>
		internal LayoutBoxInteractor BoxInteractor
		{
			get
			{
				// ReSharper disable once UseMethodIsInstanceOfType
				Object o = this.viewerContainer.getLayoutObjectViewer();
				LayoutBoxInteractor interactor = (LayoutBoxInteractor)o;
				return interactor;
			}
		}

		/// <summary>
		/// The box rectangle. Entry origins are relative to its top-left corner, and Draw adds its
		/// X and Y to get page positions.
		/// </summary>
		internal RectangleDEx GetRectangle()
		{
			var interactor = BoxInteractor;
			var rect = interactor.getElementRectangle();
			return rect;
		}

		private HybridPen getPen(Color color, double penWidth)
		{
			return new HybridPen(color, (float) penWidth);
		}

		/// <summary>
		/// The box width is both the wrap width for labels and the row width of the
		/// horizontalThenVertical layout.
		/// </summary>
		private double EffectiveWidth
		{
			get
			{
				var rect = GetRectangle();
				double width = rect.Width;
				return width;
			}
		}

		/// <summary>
		/// Measures every label wrapped to the full box width, converted to whole twips, then
		/// converts the size back and adds the trim margin on both sides. Each entry's extent is
		/// changed in place, and layoutTexts and getTrimmedExtent read it afterwards.
		/// </summary>
		private void calculateTextExtents(HybridGraphics g)
		{
			double totalWidth = this.EffectiveWidth;
			// The cast truncates, so any fraction of a twip in the box width is dropped before
			// measuring.
			int lineWidth = (int)(totalWidth / UnitUtil.fromTwip(1));

			for (int i = 0; i < this.legendEntries.Length; ++i)
			{
				LegendEntry entry = legendEntries[i];
				this.richText.setText(entry.text);
				var size = richText.calculateSize(g, lineWidth);
				entry.extent.X = UnitUtil.fromTwip(size.Width) + 2 * RTFViewElement.RTFTrimMargin;
				entry.extent.Y = UnitUtil.fromTwip(size.Height) + 2 * RTFViewElement.RTFTrimMargin;
			}
		}

		/// <summary>
		/// Resets to zero first, so with no entries maxExtent stays (0, 0) and so do all item sizes
		/// derived from it.
		/// </summary>
		private void findMaxExtent()
		{
			maxExtent.X = 0;
			maxExtent.Y = 0;

			for (int i = 0; i < this.legendEntries.Length; ++i)
			{
				LegendEntry entry = legendEntries[i];
				PointD extent = entry.extent;
				if (extent.X > maxExtent.X)
					maxExtent.X = extent.X;
				if (extent.Y > maxExtent.Y)
					maxExtent.Y = extent.Y;
			}
		}

		/// <summary>
		/// Sets each entry's origin relative to the box. If the rectangle is invalid it returns
		/// early and the previous origins stay.
		/// </summary>
		private void layoutTexts()
		{
			var rect = GetRectangle();
			if (!rect.Valid)
				return;

			try
			{
				findMaxExtent();

				LegendLayoutObjectInfo.LayoutType layoutType = legendInfo.TypeOfLayout;

				double totalWidth = rect.Width;

				double x = 0;
				double y = 0;

				// Each item is its label cell plus the swatch column; rows are as tall as the
				// tallest label.
				double itemWidth = maxExtent.X + SYMBOL_HORIZONTAL_SPACE;
				double itemHeight = maxExtent.Y;

				for (int i = 0; i < this.legendEntries.Length; ++i)
				{
					LegendEntry entry = legendEntries[i];
					entry.origin.X = x;
					// Centres the entry vertically within its row: with maxExtent.Y 10, an entry
					// height of 6 and y 0, origin.Y is 2.
					entry.origin.Y = (y + maxExtent.Y * 0.5) - entry.extent.Y * 0.5;
					switch (layoutType)
					{
						case LegendLayoutObjectInfo.LayoutType.horizontal:
							x += itemWidth + INTERELEMENT_HORIZONTAL_SPACE;
							break;
						case LegendLayoutObjectInfo.LayoutType.vertical:
							y += itemHeight;
							break;
						// Advances without the inter-element gap and wraps when the next item
						// would overflow. With totalWidth 100 and itemWidth 40, entries go to x 0
						// and 40; x then becomes 80, 80+40 exceeds 100, so the third entry starts
						// a new row at x 0. The first item of a row is always placed, even if it
						// is wider than the box.
						case LegendLayoutObjectInfo.LayoutType.horizontalThenVertical:
						{
							x += itemWidth;
							if (x + itemWidth > totalWidth)
							{
								x = 0;
								y += itemHeight;
							}
							break;
						}
					}
				}
			}
			catch (DataSetException e)
			{
				Unexpected.exception(e);
				return;
			}
		}

		/// <summary>
		/// Measuring must come before layout because layoutTexts reads the extents through
		/// findMaxExtent; the flag is set only after both have run.
		/// </summary>
		private void makeSureLayoutIsUpToDate(HybridGraphics g)
		{
			if (!isInternalLayoutUpToDate)
			{
				this.calculateTextExtents(g);
				this.layoutTexts();

				this.isInternalLayoutUpToDate = true;
			}
		}

		/// <summary>
		/// Needs the element container for a graphics object. Without one it returns and leaves the
		/// flag false, so the next Draw does the work with its own graphics.
		/// </summary>
		private void makeSureLayoutIsUpToDate()
		{
			if (elementContainer == null)
			{
				return;
			}

			using (HybridGraphics g = elementContainer.CreateGraphics())
			{
				if (g == null)
				{
					return;
				}

				this.makeSureLayoutIsUpToDate(g);
			}
		}

		/// <summary>
		/// A linear search by plot id that returns null when the id is absent. A null plotId
		/// throws, because Equals is called on it.
		/// </summary>
		internal LegendEntry GetLegendEntry(string plotId)
		{
			for (int i = 0; i < this.legendEntries.Length; ++i)
			{
				if (plotId.Equals(this.legendEntries[i].plotId))
				{
					return this.legendEntries[i];
				}
			}
			return null;
		}

		/// <summary>
		/// Rebuilds the whole graph when the plot part is gone, has no custom data, or its show
		/// flag differs from what the graph viewer currently shows; otherwise it does nothing.
		/// </summary>
		internal void UpdateShown(string plotId)
		{
			PlotPart plotPart = this.graphViewer.GetPlotPart(plotId);
			if (plotPart == null)
			{
				// The plot has been removed; update everything
				this.graphViewer.buildGraph();
				return;
			}

			// ReSharper disable once UseMethodIsInstanceOfType
			var data = (ReportPlotData) plotPart.getCustomData();
			if (data == null)
			{
				// Some plot parts, like grid, don't have custom data
				// We want to rebuild the graph rather than trying to find a legend entry
				this.graphViewer.buildGraph();
				return;
			}
			
			DataSet plotData = data.getPlotData();
			// A missing "show" key counts as shown, so only an explicit false hides the curve.
			var shown = !plotData.isDefined("show") || plotData.getRawBoolean("show");
			if (shown != this.graphViewer.IsCurveShown(plotId))
			{
				this.graphViewer.buildGraph();
			}
		}
		/// <summary>
		/// Converts millimeters to PointF (in system points) unit
		/// </summary>
		/// <param name="mm"></param>
		/// <returns></returns>
		private float toPointF(double mm)
		{
			return (float) (mm / UnitUtil.fromPoint(1));
		}

		private float toCoordPointF(double mmCoord)
		{
			return this.toPointF(mmCoord);
		}

		/// <summary>
		/// Brings the layout up to date first, then for each entry paints the swatch only if the
		/// entry is shown, while the label is always painted.
		/// </summary>
		public void Draw(HybridGraphics g, RectangleD paintRect)
		{
			this.makeSureLayoutIsUpToDate(g);
			
			var previousTransform = g.Transform;
			var currentTransform = previousTransform.Clone();
			currentTransform.Scale((float) UnitUtil.fromPoint(1), (float) UnitUtil.fromPoint(1), MatrixOrder.Prepend);

			RectangleDEx rect = GetRectangle();
			// Returns after the layout step, so with an invalid rectangle nothing is painted.
			if (!rect.Valid)
				return;

			foreach (LegendEntry entry in legendEntries)
			{
				var originMM = entry.origin;
				double x0 = rect.X + originMM.X;
				double y0 = rect.Y + originMM.Y;
				if (entry.shown)
				{
					IPlotAppearance rawAppearance = entry.plotAppearance;
					// ReSharper disable once UseMethodIsInstanceOfType
					if (rawAppearance is LineScatterAppearance)
					{
						LineScatterAppearance appearance = (LineScatterAppearance)rawAppearance;
						HybridPen pen = appearance.pen;
						// The line spans the middle half of the swatch column at the entry's
						// vertical centre, and the symbol sits at the column's centre on that
						// line.
						double y = (y0 + entry.extent.Y/2.0);
						if (pen != null)
							g.DrawLine(pen, (float) (x0+SYMBOL_HORIZONTAL_SPACE/4), (float) y,
							           (float) (x0+SYMBOL_HORIZONTAL_SPACE * 3/4), (float) y);
						if (appearance.symbol != null)
						{
							appearance.symbol.draw(g, (float) (x0 + SYMBOL_HORIZONTAL_SPACE/2), (float) y);
						}
					}
					// ReSharper disable once UseMethodIsInstanceOfType
					if (rawAppearance is AreaAppearance)
					{
						AreaAppearance appearance = (AreaAppearance)rawAppearance;
						// Sizes the swatch from the row height, not the entry height, so every
						// area swatch has the same size. y0 + extent/2 - maxExtent/2 reduces to
						// rect.Y + row y, which is the top of the row cell.
						double yMid0 = y0 + entry.extent.Y*0.5;
						double yE0 = yMid0 - maxExtent.Y*0.5;

						float xLeft = (float) (x0+SYMBOL_HORIZONTAL_SPACE/4);
						float xRight = (float) (x0+SYMBOL_HORIZONTAL_SPACE * 3/4);
						// The swatch covers the middle half of the row vertically: with a row
						// height of 8, it runs from 2 to 6 below the row top.
						float yTop = (float) (yE0+maxExtent.Y/4);
						float yBottom = (float) (yE0+maxExtent.Y * 3/4);
						if (areaAsTriangles)
						{
							// The first triangle is the upper-left half in the positive brush and
							// the second the lower-right half in the negative brush; they share
							// the diagonal from top-right to bottom-left. The point buffer is
							// reused for both.
							tmpTrianglePoints[0] = new PointF(xLeft, yTop);
							tmpTrianglePoints[1] = new PointF(xRight, yTop);
							tmpTrianglePoints[2] = new PointF(xLeft, yBottom);
							g.FillPolygon(appearance.positiveBrush, tmpTrianglePoints);
							tmpTrianglePoints[0] = new PointF(xRight, yTop);
							tmpTrianglePoints[1] = new PointF(xRight, yBottom);
							tmpTrianglePoints[2] = new PointF(xLeft, yBottom);
							g.FillPolygon(appearance.negativeBrush, tmpTrianglePoints);
						}
						else
						{
							// Each rectangle is half the swatch height: positive on top, negative
							// below.
							float width = xRight - xLeft;
							float triangleHeight = (yBottom - yTop) * 0.5f;
							g.FillRectangle(appearance.positiveBrush, xLeft, yTop, width, triangleHeight);
							g.FillRectangle(appearance.negativeBrush, xLeft, yTop+triangleHeight, width, triangleHeight);
						}
					}
				}
				// The label box starts right after the swatch column at the entry's top, is twice
				// the widest label wide, and is as tall as this entry.
				RectangleF rectMM = new RectangleF(
					(float)(x0 + SYMBOL_HORIZONTAL_SPACE),
					(float)y0,
					(float)maxExtent.X * 2.0F,
					(float)entry.extent.Y);
				RectangleF paintRectF = paintRect.ToRectangleF();
				var area = entry.rtfArea;
				area.LayoutRectangle = rectMM;
				area.Draw(g, paintRectF);
			}
		}

		/// <summary>
		/// pen is null for curves that are not drawn with a line and symbol is null for curves
		/// without a symbol; Draw skips whichever is missing.
		/// </summary>
		internal class LineScatterAppearance : IPlotAppearance
		{
			internal HybridPen pen;
			internal DataSymbol symbol;
		}

		/// <summary>
		/// Holds the solid brushes built from the area plot's positive and negative colours.
		/// </summary>
		internal class AreaAppearance : IPlotAppearance
		{
			internal HybridBrush positiveBrush;
			internal HybridBrush negativeBrush;
		}

		/// <summary>
		/// One row of the legend. extent and origin are filled by calculateTextExtents and
		/// layoutTexts, rtfArea draws the label, and commonCharFormat is a lazy cache cleared
		/// whenever the text or the base font changes.
		/// </summary>
		internal class LegendEntry
		{
			
			internal string plotId;
			internal ReportPlotData reportPlotData;
			internal IPlotAppearance plotAppearance;
			internal string text;
			internal bool shown;
			internal PointD extent = new PointD();
			internal PointD origin = new PointD();
			internal RichTextArea rtfArea;
			internal CharFormat commonCharFormat;
		}

		/// <summary>
		/// Looks up the graph element by the name stored in the legend info and casts it. A
		/// DataSetException is reported and graphViewer keeps its previous value.
		/// </summary>
		private void getGraphViewer()
		{
			try
			{
				var graphName = this.legendInfo.GraphName;
				// ReSharper disable once UseMethodIsInstanceOfType
				var element = viewerContainer.findElementViewer(graphName);
				this.graphViewer = (GraphViewElement)element;
			}
			catch (DataSetException e)
			{
				Unexpected.exception(e);
			}
		}

		/// <summary>
		/// Retries the lookup whenever the viewer is still null, so callers get null only if the
		/// lookup keeps failing.
		/// </summary>
		internal GraphViewElement GraphViewElement
		{
			get
			{
				if (this.graphViewer == null)
				{
					getGraphViewer();
				}
				return this.graphViewer;
			}
		}

		/// <summary>
		/// Rebuilds the entry list in the key order of the graph's plot data. It skips keys without
		/// a plot part, parts without report data, baselines, and plots whose
		/// nameAssembly.showInLegend is explicitly false. Parts that are neither an XYCurve nor an
		/// AreaPlotPart keep a null appearance, so Draw paints only their label.
		/// </summary>
		private void updateEntries()
		{
			if (graphViewer == null)
			{
				legendEntries = new LegendEntry[0];
				return;
			}

			DataSet plotData = graphViewer.PlotsData;
			// A scale of one physical millimetre, used to read the curve pen width and to set up
			// the copied symbol.
			var graphicsScale = GraphicsScale.FromPhysical(1, GraphicsUnit.Millimeter);
			KeyEnumerator ke = plotData.enumerateKeys();
			List<LegendEntry> resultingEntries = new List<LegendEntry>();

			while (ke.hasMoreKeys())
			{
				String plotId = ke.nextKey();
				PlotPart plotPart = graphViewer.GetPlotPart(plotId);
				if (plotPart == null)
				{
					continue;
				}
				// ReSharper disable once UseMethodIsInstanceOfType
				var rawData = (ReportPlotData) plotPart.getCustomData();
				if (rawData == null || rawData.IsBaseline)
				{
					continue;
				}

				var data = rawData.getPlotData();
				if (data != null && data.exists("nameAssembly.showInLegend") && !data.getRawBoolean("nameAssembly.showInLegend"))
				{
					continue;
				}

				// Immediately make sure the curve is taken into account by QC.
				BooleanValue shownValue = LabAssistant.DataSets.DataSetUtil.addBooleanValue(data, "show", true);
				bool shown = shownValue.GetRaw();

				LegendEntry legendEntry = new LegendEntry();
				legendEntry.shown = shown;

				// ReSharper disable once UseMethodIsInstanceOfType
				if (plotPart is XYCurve)
				{
					XYCurve curve = (XYCurve) plotPart;
					LineScatterAppearance appearance = new LineScatterAppearance();
					// The entry gets a line pen only when dataConnect equals 1; otherwise the
					// swatch shows only the symbol.
					if (curve.curveAppearance.dataConnect == 1)
					{
						double linePenWidth = curve.curveAppearance.curvePen.GetWidth(graphicsScale);
						Color lineColor = curve.getCurveLinePenColor();
						HybridPen legendLinePen = getPen(lineColor, linePenWidth);
						appearance.pen = legendLinePen;
					}
					if (curve.curveAppearance.symbol != null)
					{
						// The symbol is copied and set up with a metrics graphics object, which is
						// disposed straight after.
						appearance.symbol = new DataSymbol(curve.curveAppearance.symbol);
						using (HybridGraphics g = viewerContainer.CreateMetricsGraphics())
						{
							appearance.symbol.initGraphics(g, graphicsScale);
						}
					}

					legendEntry.plotAppearance = appearance;
				}
				// ReSharper disable once UseMethodIsInstanceOfType
				if (plotPart is AreaPlotPart)
				{
					AreaPlotPart areaPlotPart = (AreaPlotPart) plotPart;
					AreaAppearance appearance = new AreaAppearance();
					appearance.positiveBrush = new HybridSolidBrush(areaPlotPart.PositiveColor);
					appearance.negativeBrush = new HybridSolidBrush(areaPlotPart.NegativeColor);
					legendEntry.plotAppearance = appearance;
				}

				legendEntry.plotId = rawData.PlotId;
				legendEntry.reportPlotData = rawData;
				legendEntry.text = plotPart.getName();
				// A missing or empty name becomes "Curve" plus the entry's position among the
				// accepted entries, so the third accepted entry would read Curve3.
				if (legendEntry.text == null || legendEntry.text.Length == 0)
				{
					legendEntry.text = "Curve"+(resultingEntries.Count+1);
				}
				// Each entry gets its own RichTextArea, parsed with the legend font as the default
				// font.
				var rawRichTextData = GetRichTextData(legendEntry.text, legendInfo.Font);
				var eRichTextCore = new RichTextCore(rawRichTextData);
				var rtfText = new RichTextArea(eRichTextCore);
				legendEntry.rtfArea = rtfText;
				resultingEntries.Add(legendEntry);
			}

			this.legendEntries = resultingEntries.ToArray();
		}

		/// <summary>
		/// New interactors are built and handed over only when an element container exists. The old
		/// ones are disposed in every case, after the container already holds the new set.
		/// </summary>
		private void UpdateSubInteractors()
		{
			var oldInteractors = subElementInteractors;
			if (elementContainer != null)
			{
				var n = this.legendEntries.Length;
				this.subElementInteractors = new LegendPlotLayoutInteractor[n];
				var u = 0;
				for (var i = 0; i < this.legendEntries.Length; ++i)
				{
					var entry = legendEntries[i];
					this.subElementInteractors[u++] = new LegendPlotLayoutInteractor(this, entry.reportPlotData);
				}

				this.elementContainer.setSubInteractors(subElementInteractors);
			}

			for (var i = 0; i < oldInteractors.Length; ++i)
				oldInteractors[i].Dispose();
		}

		/// <summary>
		/// The steps run in order: announce the pending change, set the measuring font, rebuild the
		/// entries, mark the layout stale and remeasure, then refresh the interactors and announce
		/// the change. The measuring step depends on the entries being rebuilt first.
		/// </summary>
		private void updateAll()
		{
			// Need to tell ElementContainer to invalidate LayoutObject references to the legend
			if (elementContainer != null)
				elementContainer.NotifyPendingChange(null);
			this.richText.setDefaultFont(this.legendInfo.Font);
			this.updateEntries();
			this.isInternalLayoutUpToDate = false;
			this.makeSureLayoutIsUpToDate();
			this.UpdateSubInteractors();
			// Probably not necessary to Invalidate, but the coverage is not clear.
			// Will lead to multiple repaints otherwise.
			if (elementContainer != null)
				elementContainer.NotifyChange(null);
		}

		/// <summary>
		/// Does nothing, because entry positions depend only on the box rectangle.
		/// </summary>
		public void updateTransform(TransformXY transform)
		{
		}

		/// <summary>
		/// Ignores its argument and always does a full rebuild through updateAll.
		/// </summary>
		public void updateLayout(LayoutObject layout)
		{
			this.updateAll();
		}

		/// <summary>
		/// The only place elementContainer is set, which enables the container-dependent steps
		/// elsewhere.
		/// </summary>
		public ReportEditElement getEditElement(ElementContainer elementContainer)
		{
			this.elementContainer = elementContainer;
			return this;
		}

		public bool needClearBackground()
		{
			return true;
		}

		public RectangleDEx getBoundingRectangle()
		{
			return RectangleDEx.Undefined;
		}

		// How large do we wish to be in millimeters?
		public PointDEx getTrimmedExtent(HybridGraphics g)
		{
			PointDEx trimmedSize;
			try
			{
				this.calculateTextExtents(g);
				this.findMaxExtent();

				LegendLayoutObjectInfo.LayoutType layoutType = legendInfo.TypeOfLayout;

				double itemWidth = maxExtent.X + SYMBOL_HORIZONTAL_SPACE;
				// ReSharper disable once UnusedVariable
				double itemHeight = maxExtent.Y;

				double w = 0;
				double h = 0;
				
				int n = this.legendEntries.Length;

				switch (layoutType)
				{
					case LegendLayoutObjectInfo.LayoutType.horizontal:
						w = itemWidth * n
						    + INTERELEMENT_HORIZONTAL_SPACE * (n-1) + SYMBOL_HORIZONTAL_SPACE / 4;
						h = maxExtent.Y;
						break;
					case LegendLayoutObjectInfo.LayoutType.vertical:
						w = itemWidth + SYMBOL_HORIZONTAL_SPACE / 4; ;
						h = maxExtent.Y * n;
						break;
					case LegendLayoutObjectInfo.LayoutType.horizontalThenVertical:
					{
						w = EffectiveWidth;
						// The number of columns that fit. With w 100, itemWidth 30 and a gap of 2,
						// k = 98/32 = 3; k is never below 1.
						int k = (int) ((w - INTERELEMENT_HORIZONTAL_SPACE)/(itemWidth + INTERELEMENT_HORIZONTAL_SPACE));
						if (k < 1)
							k = 1;
						// The number of rows, rounded up: n = 7 and k = 3 give m = 3, so h = 3
						// rows.
						int m = (n + k - 1)/k;
						h = maxExtent.Y*m;
					}
						break;
				}
				trimmedSize = new PointDEx(w, h);
			}
			catch (DataSetException e)
			{
				Unexpected.exception(e);
				trimmedSize = PointDEx.Undefined;
			}
			return trimmedSize;
		}

		#region Trimmable Members

		/// <summary>
		/// Informs the Trimmable element that it should clear any stored
		/// horizontal auto trim information.
		/// </summary>
		public void ClearHorizontalAutoTrim()
		{
			if (legendInfo.TypeOfLayout == LegendLayoutObjectInfo.LayoutType.horizontal)
				legendInfo.SetTypeOfLayout(LegendLayoutObjectInfo.LayoutType.horizontalThenVertical);
		}

		/// <summary>
		/// Informs the Trimmable element that it should clear any stored vertical
		/// auto trim information.
		/// </summary>
		public void ClearVerticalAutoTrim()
		{
			if (legendInfo.TypeOfLayout == LegendLayoutObjectInfo.LayoutType.vertical)
				legendInfo.SetTypeOfLayout(LegendLayoutObjectInfo.LayoutType.horizontalThenVertical);
		}

		#endregion

		/// <summary>
		/// Asks the container's layout box interactor to trim with a metrics graphics object, so it
		/// needs elementContainer to be set.
		/// </summary>
		private void trimSize()
		{
			// ReSharper disable once UseMethodIsInstanceOfType
			LayoutBoxInteractor interactor = (LayoutBoxInteractor) this.elementContainer.getLayoutObjectInteractor();
			HybridGraphics g = viewerContainer.CreateMetricsGraphics();
			interactor.trim(g, null);
			g.Dispose();
		}

		#region ReportViewElement Members

		public void commit()
		{
			
		}

		public bool canBeActivated()
		{
			return false;
		}

		public void activate()
		{
		}

		public void deactivate()
		{
		}

		/// <summary>
		/// Always returns null, so VerifyDependency always returns false.
		/// </summary>
		public LayoutObjectInteractor GetSubInteractor(String keySubInteractor)
		{
			return null;
		}
		public bool VerifyDependency(string keySubElement)
		{
			return GetSubInteractor(keySubElement) != null;
		}

		/// <summary>
		/// Edits a cloned copy of the graph data and the box data. Only when the dialog returns OK
		/// is the box updated and the graph rebuilt from the clone; a cancel discards both.
		/// </summary>
		public void Edit()
		{
			var clonedGraphData = graphViewer.GetClonedGraphData();

			DataSet basicLayoutData = BoxPropertiesControl.GetLayoutBoxData(this.layoutBox);
			using (var manipulator = new GraphManipulator(clonedGraphData))
			{
				using (var dlg = new LegendPropertiesForm(basicLayoutData, manipulator, this.legendInfo.TypeOfLayout))
				{
					if (dlg.ShowDialog() == DialogResult.OK)
					{
						BoxPropertiesControl.UpdateLayoutBox(this.layoutBox, basicLayoutData);
						this.graphViewer.SetGraphDataAndBuild(clonedGraphData);
					}
				}
			}
		}

		public bool CanActivateMode(IUIMode mode)
		{
			return false;
		}
		public void ActivateMode(IUIMode mode)
		{
		}
		public void DeactivateMode(IUIMode mode)
		{
		}

		/// <summary>
		/// Enables only the Properties command, and processCommand answers it by opening Edit.
		/// </summary>
		public bool updateCommand(UICommand cmd, CommandUpdater cu)
		{
			if (cmd == ReportCommand.PROPERTIES)
			{
				cu.Enabled = true;
				return true;
			}
			return false;
		}

		public bool processCommand(UICommand cmd, CommandState cmdState)
		{
			if (cmd == ReportCommand.PROPERTIES) 
			{  
				this.Edit();  
				return true;  
			}// end if	

			return false;
		}

		public CommandSet getContextMenu()
		{
			return null;
		}

		public UICommand getDefaultCommand()
		{
			return null;
		}

		public bool OnMouseWheel(ViewMouseEvent e)
		{
			return false;
		}

		public bool OnMouseMove(ViewMouseEvent e)
		{
			return false;
		}

		public bool OnMouseDown(ViewMouseEvent e)
		{
			return false;
		}

		public bool OnMouseUp(ViewMouseEvent e)
		{
			return false;
		}

		public bool OnKeyPress(KeyPressEventArgs keyPressEventArgs)
		{
			return false;
		}

		public bool OnKeyDown(KeyEventArgs keyEventArgs)
		{
			return false;
		}

		public bool OnKeyUp(KeyEventArgs keyEventArgs)
		{
			return false;
		}

		public bool OnKeyMessage(Message msg)
		{
			return false;
		}

		public void OnFocus(bool focus)
		{
			
		}

		public bool OnDragDrop(DragEventArgs e)
		{
			return false;
		}

		public Cursor chooseCursor(double x, double y)
		{
			return Cursors.Arrow;
		}

		/// <summary>
		/// Returns null because the per-entry interactors reach the container through
		/// setSubInteractors instead.
		/// </summary>
		public LayoutObjectInteractor[] getSubInteractors()
		{
			return null;
		}

		#endregion

		#region Dependant Members

		/// <summary>
		/// Empties the container's sub-interactors before disposing the old ones, so the container
		/// no longer holds them once they are disposed.
		/// </summary>
		public void Dispose()
		{
			var oldInteractors = subElementInteractors;
			if (elementContainer != null)
				elementContainer.setSubInteractors(new LayoutObjectInteractor[0]);
			for (var i = 0; i < oldInteractors.Length; ++i)
				oldInteractors[i].Dispose();
		}

		/// <summary>
		/// The legend depends only on its graph. If reading the name throws, it returns an empty
		/// array after reporting the error.
		/// </summary>
		public string[] getDependencies()
		{
			String graphName;
			try
			{
				graphName = legendInfo.GraphName;
				return new String[] { graphName };
			}
			catch(DataSetException e) {
				Unexpected.exception(e);
				return new String[] { };
			}
		}

		/// <summary>
		/// Only invalidates the view, and it needs elementContainer to be set.
		/// </summary>
		public void dependencyWillChange(object info)
		{
			elementContainer.Invalidate(false);
		}

		private void TrimAndUpdate()
		{
			elementContainer.Invalidate(false);
			this.trimSize();
			this.updateLayout(layoutBox);
			elementContainer.Invalidate(false);
		}

		/// <summary>
		/// updateAll runs first so the trim measures fresh entries; trimSize may resize the box, so
		/// updateLayout then lays out again for the new rectangle.
		/// </summary>
		private void TrimAndUpdateAll()
		{
			elementContainer.Invalidate(false);
			this.updateAll();
			this.trimSize();
			this.updateLayout(layoutBox);
			elementContainer.Invalidate(false);
		}

		/// <summary>
		/// Axis-range and tick changes are ignored. Any other change resolves the graph by name
		/// again and does a full rebuild and trim.
		/// </summary>
		public void dependencyHasChanged(object info)
		{
			if (this.GraphViewElement.IsAxisChange(info))
			{
				// Just moved the axis range start/end and tick interval; no need
				// to bother.
				return;
			}
			this.getGraphViewer();
			this.TrimAndUpdateAll();
		}

		#endregion

		/// <summary>
		/// Returns the index of the entry, or -1 if it is absent; the static string.Equals lets
		/// plotId be null.
		/// </summary>
		private int FindEntry(String plotId)
		{
			var n = this.legendEntries.Length;
			for (int i = 0; i < n; ++i)
			{
				if (string.Equals(plotId, this.legendEntries[i].plotId))
				{
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// Re-raises the box interactor's event with this legend as the sender.
		/// </summary>
		private void boxInteractor_ViewStateChanged(object sender, EventArgs e)
		{
			var handler = InteractorViewStateChanged;
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Parses the RTF with the physical form of the given font as the default font; the
		/// temporary Font and HybridFont are disposed once parsing is done.
		/// </summary>
		private static RichTextData GetRichTextData(string rtfString, FontDescr defaultFont)
		{
			RtfParser parser = new RtfParser();
			HybridFont hf = defaultFont.ToPhysicalFont();
			Font f = hf.ToFont();
			parser.DefaultFont = f;
			parser.SetRtfString(rtfString);
			var docText = parser.GetDocumentText();
			f.Dispose();
			hf.Dispose();
			return docText;
		}

		/// <summary>
		/// Returns a range over the whole text; GetCharFormat caches that range's CharFormat as the
		/// entry's format.
		/// </summary>
		private static RichTextRange GetRichTextRange(string rtfString, FontDescr defaultFont)
		{
			RichTextData data = GetRichTextData(rtfString, defaultFont);
			RichTextCore rtc = new RichTextCore();
			rtc.RichTextData = data;
			RichTextRange range = rtc.GetRange(0, rtc.TextLength);
			return range;
		}

		/// <summary>
		/// Keeps only the properties that both formats define with equal values, and leaves every
		/// other property undefined. For example, bold 12 merged with bold 14 gives bold only. The
		/// same reference passed twice is returned unchanged.
		/// </summary>
		private static CharFormat MergeCharFormats(CharFormat charFormat1, CharFormat charFormat2)
		{
			if (charFormat1 == charFormat2)
				return charFormat1;
			CharFormat result = new CharFormat();
			if (charFormat1.HasFontFamily && charFormat2.HasFontFamily &&
				charFormat1.FontFamily.Equals(charFormat2.FontFamily))
			{
				result.FontFamily = charFormat1.FontFamily;
			}
			if (charFormat1.HasHeight && charFormat2.HasHeight &&
				charFormat1.Height == charFormat2.Height)
			{
				result.Height = charFormat1.Height;
			}
			if (charFormat1.HasBold && charFormat2.HasBold &&
				charFormat1.Bold == charFormat2.Bold)
			{
				result.Bold = charFormat1.Bold;
			}
			if (charFormat1.HasItalic && charFormat2.HasItalic &&
				charFormat1.Italic == charFormat2.Italic)
			{
				result.Italic = charFormat1.Italic;
			}
			if (charFormat1.HasUnderline && charFormat2.HasUnderline &&
				charFormat1.Underline == charFormat2.Underline)
			{
				result.Underline = charFormat1.Underline;
			}
			return result;
		}

		/// <summary>
		/// Compares property by property; a property that is undefined in both formats counts as
		/// equal.
		/// </summary>
		private static bool CharFormatEquals(CharFormat charFormat1, CharFormat charFormat2)
		{
			if (charFormat1.HasFontFamily != charFormat2.HasFontFamily)
			{
				return false;
			}
			if (charFormat1.HasFontFamily && (!charFormat1.FontFamily.Equals(charFormat2.FontFamily)))
			{
				return false;
			}

			if (charFormat1.HasHeight != charFormat2.HasHeight)
			{
				return false;
			}
			if (charFormat1.HasHeight && (charFormat1.Height != charFormat2.Height))
			{
				return false;
			}

			if (charFormat1.HasBold != charFormat2.HasBold)
			{
				return false;
			}
			if (charFormat1.HasBold && (charFormat1.Bold != charFormat2.Bold))
			{
				return false;
			}

			if (charFormat1.HasItalic != charFormat2.HasItalic)
			{
				return false;
			}
			if (charFormat1.HasItalic && (charFormat1.Italic != charFormat2.Italic))
			{
				return false;
			}

			if (charFormat1.HasUnderline != charFormat2.HasUnderline)
			{
				return false;
			}
			if (charFormat1.HasUnderline && (charFormat1.Underline != charFormat2.Underline))
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Sets or clears one style bit: clearing Bold from Bold|Italic leaves Italic.
		/// </summary>
		private static FontStyle SetStyle(FontStyle srcStyle, FontStyle modifiedStyleBit, bool newState)
		{
			if (newState)
				return srcStyle | modifiedStyleBit;
			else
				return srcStyle & ~modifiedStyleBit;
		}

		/// <summary>
		/// The legend font expressed as a CharFormat; SetBaseCharFormat clears it.
		/// </summary>
		private CharFormat cachedBaseCharFormat;

		/// <summary>
		/// Defines all five properties from the legend font; it is the answer when the legend has
		/// no entries.
		/// </summary>
		private CharFormat GetBaseCharFormat()
		{
			if (cachedBaseCharFormat == null)
			{
				var fd = legendInfo.Font;
				var cf = new CharFormat();
				cf.FontFamily = new FontFamily(fd.Name);
				cf.Height = fd.Size;
				cf.Bold = (fd.Style & FontStyle.Bold) != 0;
				cf.Italic = (fd.Style & FontStyle.Italic) != 0;
				cf.Underline = (fd.Style & FontStyle.Underline) != 0 ? Underline.SingleUnderline : Underline.NoUnderline;
				cachedBaseCharFormat = cf;
			}
			return cachedBaseCharFormat;
		}

		/// <summary>
		/// Copies only the properties that the format defines onto a copy of the legend font and
		/// stores that copy. It then clears the cached formats and tries to turn each entry back
		/// into plain text under the new font.
		/// </summary>
		private void SetBaseCharFormat(CharFormat charFormat)
		{
			FontDescr fd = new FontDescr(legendInfo.Font);
			if (charFormat.HasFontFamily)
			{
				fd.Name = charFormat.FontFamily.Name;
			}
			if (charFormat.HasHeight)
			{
				fd.Size = charFormat.Height;
			}
			if (charFormat.HasBold)
			{
				fd.Style = SetStyle(fd.Style, FontStyle.Bold, charFormat.Bold);
			}
			if (charFormat.HasItalic)
			{
				fd.Style = SetStyle(fd.Style, FontStyle.Italic, charFormat.Italic);
			}
			if (charFormat.HasUnderline)
			{
				fd.Style = SetStyle(fd.Style, FontStyle.Underline, charFormat.Underline != Underline.NoUnderline);
			}

			legendInfo.Font = fd;

			cachedBaseCharFormat = null;
			for (int indexEntry = 0; indexEntry < legendEntries.Length; indexEntry++)
			{
				legendEntries[indexEntry].commonCharFormat = null; // invalidate common char formats
			}

			// Temporary solution to propagate formatting to the RTF definitions.
			for (int indexEntry = 0; indexEntry < legendEntries.Length; indexEntry++)
			{
				ConsiderGoingPlain(indexEntry);
			}
		}

		/// <summary>
		/// Parses the entry's RTF only when the cache is empty; SetEntryName and SetBaseCharFormat
		/// clear that cache.
		/// </summary>
		private CharFormat GetCharFormat(int indexEntry)
		{
			// Valid only until changed!!!
			// Consider making more solid
			LegendEntry entry = legendEntries[indexEntry];
			if (entry.commonCharFormat == null)
			{
				var range = GetRichTextRange(entry.text, legendInfo.Font);
				entry.commonCharFormat = range.CharFormat;
			}
			return entry.commonCharFormat;
		}

		/// <summary>
		/// An unknown plot id gives an empty CharFormat, with every property undefined.
		/// </summary>
		internal CharFormat GetEntryCharFormat(String plotId)
		{
			int indexEntry = FindEntry(plotId);
			if (indexEntry < 0)
				return new CharFormat();
			return GetCharFormat(indexEntry);
		}

		/// <summary>
		/// Stores the name in the graph as the specified name and selects it, then updates the
		/// local text and clears the cached format. It does not rebuild the graph; its callers do
		/// that.
		/// </summary>
		private void SetEntryName(int indexEntry, string name)
		{
			// !!! Char format cache invalidation
			var curveId = legendEntries[indexEntry].plotId;
			var graphManipulator = this.graphViewer.getGraphManipulator();
			graphManipulator.SetSpecifiedName(curveId, name);
			graphManipulator.SelectSpecifiedName(curveId);
			legendEntries[indexEntry].text = name;
			legendEntries[indexEntry].commonCharFormat = null;
		}

		/// <summary>
		/// Parses the text with the given font and writes it back out with RtfWriter, so the result
		/// is the fully spelled-out RTF of that text.
		/// </summary>
		private static string ConvertSimpleRTFToFullRTFByRichTextCore(string rtfString, FontDescr defaultFont)
		{
			var data = GetRichTextData(rtfString, defaultFont);
			RichTextCore rtc = new RichTextCore();
			rtc.RichTextData = data;
			RichTextRange range = rtc.GetRange(0, rtc.TextLength);
            RtfWriter rw = new RtfWriter(data);
            string result = rw.GenerateRTFString();
			return result;
		}

		/// <summary>
		/// If the entry's RTF can be rebuilt exactly from its plain text under the legend font, by
		/// either of the two conversions, the entry is replaced by the simple form. Text that is
		/// already simple returns at once, and richer text that cannot be rebuilt stays as it is.
		/// </summary>
		private void ConsiderGoingPlain(int indexEntry)
		{
			// Check if it is not too late
			var originalText = legendEntries[indexEntry].text;
			var plainText = RichText.convertRTFtoPlainText(originalText);
			var simpleText = RichText.convertPlainTextToRTF(plainText);
			if (string.Equals(originalText, simpleText))
				return; // it is already plain
			// Check if we might have a problem
			var wentthrough = RichText.convertSimpleRTFtoFullRTF(simpleText, this.legendInfo.Font);
			bool compatible = false;
			if (string.Equals(wentthrough, originalText))
			{
				compatible = true;
			}
			else
			{
				// Hopefully content (that may include other content)
				// is still compatible with generation without legendInfo.Font
				var wentthroughAlt = ConvertSimpleRTFToFullRTFByRichTextCore(simpleText, this.legendInfo.Font);
				if (string.Equals(wentthroughAlt, originalText))
					compatible = true;
			}
			if (compatible)
			{
				SetEntryName(indexEntry, simpleText);
			}
		}

		/// <summary>
		/// Treats any string that contains an opening brace as possibly RTF.
		/// </summary>
		private static bool MayBeRTF(string str)
		{
			return (str.IndexOf('{') >= 0);
		}

		/// <summary>
		/// If merging the old and requested formats gives back exactly the request, every requested
		/// property already holds and nothing changes. For example, old bold 12 with a request for
		/// bold alone merges to bold, which equals the request; a request for not bold merges to
		/// nothing and so rewrites the text.
		/// </summary>
		private void SetCharFormat(int indexEntry, CharFormat charFormat)
		{
			LegendEntry entry = legendEntries[indexEntry];
			// Valid only until changed!!!
			// Consider making more solid
			CharFormat oldCharFormat = GetCharFormat(indexEntry);
			CharFormat newCharFormat = MergeCharFormats(oldCharFormat, charFormat);

			if (CharFormatEquals(newCharFormat, charFormat))
			{
				// Desired format already holds; do nothing.
				return;
			}

			var data = GetRichTextData(entry.text, legendInfo.Font);
			RichTextCore rtc = new RichTextCore();
			rtc.RichTextData = data;
			// The whole text gets the requested format; the result is written back as RTF and
			// becomes the entry's name.
			RichTextRange range = rtc.GetRange(0, rtc.TextLength);
			range.CharFormat = charFormat;
			RtfWriter rw = new RtfWriter(data);
			String resultingString = rw.GenerateRTFString();
			SetEntryName(indexEntry, resultingString);

			ConsiderGoingPlain(indexEntry);
		}

		/// <summary>
		/// Ignores unknown ids; otherwise it rebuilds the graph so the new name shows there, then
		/// re-trims and updates the legend.
		/// </summary>
		internal void SetEntryCharFormat(string plotId, CharFormat charFormat)
		{
			int indexEntry = FindEntry(plotId);
			if (indexEntry < 0)
				return;
			SetCharFormat(indexEntry, charFormat);
			this.graphViewer.buildGraph();
			this.TrimAndUpdateAll();
		}

		/// <summary>
		/// Folds MergeCharFormats over all entries, so any property that differs between entries
		/// comes out undefined; the getters below turn that into TF_UNDEFINED, null or -1.
		/// </summary>
		private CharFormat GetActiveCharFormat()
		{
			if (legendEntries.Length == 0)
			{
				return GetBaseCharFormat();
			}

			CharFormat resultFormat = null;
			for (int indexEntry = 0; indexEntry < legendEntries.Length; indexEntry++)
			{
				LegendEntry entry = legendEntries[indexEntry];
				{
					// Keeping this brace to make it easier to analyze changes
					{
						CharFormat entryFormat = GetCharFormat(indexEntry);
						if (resultFormat != null)
						{
							resultFormat = MergeCharFormats(resultFormat, entryFormat);
						}
						else
						{
							resultFormat = entryFormat;
						}
					}
				}
			}
			return resultFormat;
		}

		/// <summary>
		/// The base font is set first so that the plain-text check in each SetCharFormat compares
		/// against the new font; the graph is rebuilt only once, after all entries are done.
		/// </summary>
		private void SetActiveCharFormat(CharFormat charFormat)
		{
			SetBaseCharFormat(charFormat);

			for (int indexEntry = 0; indexEntry < legendEntries.Length; indexEntry++)
			{
				LegendEntry entry = legendEntries[indexEntry];
				{
					// Keeping this brace to make it easier to analyze changes
					{
						SetCharFormat(indexEntry, charFormat);
					}
				}
			}
			this.graphViewer.buildGraph();
			this.TrimAndUpdateAll();
		}

#region Editing GUI hooks
		public string getFaceName()
		{
			CharFormat charFormat = GetActiveCharFormat();
			if (charFormat.HasFontFamily)
			{
				return charFormat.FontFamily.Name;
			}
			return null;
		}

		/// <summary>
		/// Returns -1 when the entries have different sizes.
		/// </summary>
		public float FontSize
		{
			get
			{
				CharFormat charFormat = GetActiveCharFormat();
				if (charFormat.HasHeight)
				{
					return charFormat.Height;
				}
				return -1;
			}
		}

		public FormattableFontStyles getBold()
		{
			CharFormat charFormat = GetActiveCharFormat();
			if (!charFormat.HasBold)
			{
				return FormattableFontStyles.TF_UNDEFINED;
			}
			else if (charFormat.Bold)
			{
				return FormattableFontStyles.TF_TRUE;
			}
			else
			{
				return FormattableFontStyles.TF_FALSE;
			}
		}

		public FormattableFontStyles getItalic()
		{
			CharFormat charFormat = GetActiveCharFormat();
			if (!charFormat.HasItalic)
			{
				return FormattableFontStyles.TF_UNDEFINED;
			}
			else if (charFormat.Italic)
			{
				return FormattableFontStyles.TF_TRUE;
			}
			else
			{
				return FormattableFontStyles.TF_FALSE;
			}
		}

		public FormattableFontStyles getUnderline()
		{
			CharFormat charFormat = GetActiveCharFormat();
			if (!charFormat.HasUnderline)
			{
				return FormattableFontStyles.TF_UNDEFINED;
			}
			else if (charFormat.Underline == Underline.NoUnderline)
			{
				return FormattableFontStyles.TF_FALSE;
			}
			else
			{
				return FormattableFontStyles.TF_TRUE;
			}
		}

		public void setFaceName(string faceName)
		{
			CharFormat charFormat = new CharFormat();
			charFormat.FontFamily = new FontFamily(faceName);
			SetActiveCharFormat(charFormat);
		}

		public void setFontSize(int size)
		{
			CharFormat charFormat = new CharFormat();
			// The argument is divided by 20, so 240 becomes a height of 12.
			charFormat.Height = size / 20f;
			SetActiveCharFormat(charFormat);
		}

		public void setBold(bool bold)
		{
			CharFormat charFormat = new CharFormat();
			charFormat.Bold = bold;
			SetActiveCharFormat(charFormat);
		}

		public void setItalic(bool italic)
		{
			CharFormat charFormat = new CharFormat();
			charFormat.Italic = italic;
			SetActiveCharFormat(charFormat);
		}

		public void setUnderline(bool underline)
		{
			CharFormat charFormat = new CharFormat();
			charFormat.Underline = underline? Underline.SingleUnderline : Underline.NoUnderline;
			SetActiveCharFormat(charFormat);
		}
#endregion

		/// <summary>
		/// A mode with no behaviour of its own; it always allows leaving.
		/// </summary>
		public class LegendMode: IUIMode
		{

			#region UIMode Members

			public void onEnterMode(IUIMode previousMode)
			{
				
			}

			public void onLeaveMode(IUIMode newMode)
			{
				
			}

			public bool canChangeMode()
			{
				return true;
			}
			#endregion
		}

		/// <summary>
		/// A three-point buffer reused by Draw for both area triangles and overwritten for each
		/// one.
		/// </summary>
		private PointF [] tmpTrianglePoints = new PointF[3];

	}
}
