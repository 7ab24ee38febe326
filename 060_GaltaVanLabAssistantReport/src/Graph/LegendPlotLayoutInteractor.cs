/*
 * Makes one plot's entry in a graph legend selectable and formattable, and shows a visibility
 * checkbox beside it while the entry, the legend or the graph is in focus. The constructor joins a
 * view-state handler built on the plot's ViewStateGroup and listens to that handler, the legend
 * and the graph. Each of those events reruns UpdateDockedCheckbox, which adds the checkbox to the
 * element container or removes it. The checkbox writes into the plot data set's "show" value, and
 * a change there makes the legend update the entry. Removal, z-order and font edits go to the
 * graph or legend element by plot id, and Dispose undoes the container add and the subscriptions.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

using GaltaVan.Drawing;
using GaltaVan.UI;
using GaltaVan.Util;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.UI;

namespace GaltaVan.LabAssistant.Report.Graph
{
	internal class LegendPlotLayoutInteractor : SubElementLayoutInteractor, IRemovableInteractor, IZMovableInteractor, FormattableText
	{
		static GaltaVan.Drawing.GdiPen xorDottedPen;
		static GaltaVan.Drawing.GdiPen xorHighlightPen;
		/// <summary>
		/// Both pens draw dotted outlines for use with an XOR raster operation, so drawing the same
		/// rectangle a second time restores the pixels beneath. The highlight colour is Silver with
		/// its RGB bits inverted. OR-ing in 0xFF000000 makes the colour fully opaque again, because
		/// inverting the bits would otherwise have cleared the alpha.
		/// </summary>
		static LegendPlotLayoutInteractor() {
			xorHighlightPen = new GaltaVan.Drawing.GdiPen(
					Color.FromArgb(~Color.Silver.ToArgb() | unchecked((int)0xFF000000)), -1);
				xorHighlightPen.DashStyle = DashStyle.Dot;
            
			xorDottedPen = new GaltaVan.Drawing.GdiPen(Color.White, -1);
			xorDottedPen.DashStyle = DashStyle.Dot;
		}

        /// <summary>
        /// The checkbox is created once per interactor and reused. It can be added to and removed
        /// from the container many times, but it is disposed only in Dispose.
        /// </summary>
        private SubscriberCheckbox m_checkBox = new SubscriberCheckbox();
		LegendViewElement legendViewElement;
        readonly ReportPlotData m_reportPlotData;
		string plotId;
		/// <summary>
		/// Tracks whether m_checkBox is currently in the element container, so UpdateDockedCheckbox
		/// and Dispose never add it twice and never remove it when it is absent.
		/// </summary>
		bool m_isCheckBoxAdded = false;
        GaltaVan.DataSets.BooleanValue m_showValue;
		/// <summary>
		/// Holds the graph element subscribed to in the constructor, so Dispose unsubscribes from
		/// that same instance. It is null when the legend had no graph at construction, and then no
		/// graph handler is attached or detached.
		/// </summary>
		GraphViewElement m_hGraphViewElement_InteractorViewStateChanged;

		internal LegendPlotLayoutInteractor(LegendViewElement legendViewElement, ReportPlotData reportPlotData) : base(legendViewElement.GetElementContainer()) {
			this.legendViewElement = legendViewElement;
            m_reportPlotData = reportPlotData;
            plotId = reportPlotData.PlotId;

            InteractorViewStateHandler viewStateHandler = new InteractorGroupViewStateHandler(reportPlotData.ViewStateGroup);
            // The handler is installed silently, so the base class swaps handlers without erasing
            // or redrawing a border.
            this.SetViewStateHandler(viewStateHandler, true);
            viewStateHandler.StateChanged += new EventHandler(viewState_StateChanged);

			legendViewElement.InteractorViewStateChanged += new EventHandler(legendViewElement_InteractorViewStateChanged);

			// Setup checkbox
			m_checkBox.Subscribe = true;
			// GuiToDataSet means clicks are written into m_showValue. Together with the
			// ValueChanged handler added below, a click reaches legendViewElement.UpdateShown on
			// the main thread.
			m_checkBox.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.GuiToDataSet;

            GaltaVan.DataSets.DataSet dataSet = reportPlotData.getPlotData();
			// Adds a "show" boolean with a default of true to the plot data set and binds the
			// checkbox to it.
			m_showValue = DataSetUtil.addBooleanValue(dataSet, "show", true);
			m_checkBox.SetDataSetValue(m_showValue);
			m_showValue.ValueChanged.AddMainThread(new GaltaVan.DataSets.ValueChangedEventHandler(showValue_ValueChanged));

			// Only valid to get the contain. container in ctor
            m_hGraphViewElement_InteractorViewStateChanged = legendViewElement.GraphViewElement;
			if (m_hGraphViewElement_InteractorViewStateChanged != null)
				m_hGraphViewElement_InteractorViewStateChanged.InteractorViewStateChanged += new EventHandler(graphViewElement_InteractorViewStateChanged);
		}

		/// <summary>
		/// Two interactors are equal when they serve the same legend element instance and the same
		/// plot id. GetHashCode hashes only plotId, which stays consistent with Equals because
		/// equal objects always share it.
		/// </summary>
		public override bool Equals(object other) {
			if (other is LegendPlotLayoutInteractor) {
				LegendPlotLayoutInteractor that = (LegendPlotLayoutInteractor)other;

				if (this.legendViewElement != that.legendViewElement)
					return false;
                if (!plotId.Equals(that.plotId))
					return false;

				return true;
			} else
				return false;
		}

		public override int GetHashCode() {
			return plotId.GetHashCode();
		}


		/**
		 * Returns the area where we allocate space for the checkbox in the legend view element.
		 */
		RectangleEx GetCheckBoxBounds(TransformXY transform) {
			// Places the checkbox so its right edge lies on the right end of the symbol space and
			// it is centred vertically on the entry, in transformed coordinates. Example: a legend
			// at (100, 50), an entry origin of (10, 20) and an extent height of 12 give symbolTop
			// 70 and a centre of 76. A 13x13 checkbox then gets top = y - floor(6.5) = y - 6 and
			// left = x - 13.
			int checkBoxWidth = m_checkBox.Width;
			int checkBoxHeight = m_checkBox.Height;

			RectangleDEx legendRect = legendViewElement.GetRectangle();
			// Returns Undefined while the legend has no valid rectangle.
			if (!legendRect.Valid) return RectangleEx.Undefined;

			LegendViewElement.LegendEntry entry = LegendEntry;
			double symbolHeight = entry.extent.Y;
			double symbolWidth = entry.extent.X;
			double symbolTop = legendRect.Top + entry.origin.Y;
			double symbolCenterY = symbolTop + (symbolHeight * 0.5);
			double symbolLeft = legendRect.Left + entry.origin.X;
			double symbolRight = symbolLeft + LegendViewElement.SYMBOL_HORIZONTAL_SPACE;

			// Update symbol transform
			int x = DoubleUtilities.Round(transform.TransformX(symbolRight));
			int y = DoubleUtilities.Round(transform.TransformY(symbolCenterY));
			int top = y  - (int) Math.Floor((double)checkBoxHeight/2);
			int left = x - checkBoxWidth;

			return new Rectangle(left, top, checkBoxWidth, checkBoxHeight);
		}

		/**
		 * Checks whether or not this plot item has the focus (==some viewstate flag true). If so, dock the checkbox,
		 * otherwise undock it.
		 */
		void UpdateDockedCheckbox() {
			// The checkbox is shown only while neither the legend box nor the graph box is being
			// dragged, and when this entry is highlighted or selected or the legend or graph box
			// is selected. In every other case it is taken out of the container.
			LayoutBoxInteractor legendBoxInteractor = legendViewElement.BoxInteractor;

			// Get drag state of graph
			LayoutBoxInteractor graphBoxInteractor = null;
			GraphViewElement graphViewElement = legendViewElement.GraphViewElement;
			if (graphViewElement != null)
				graphBoxInteractor = graphViewElement.BoxInteractor;


			bool shouldDrawCheckBox = false;
			bool someBoxIsDragged = legendBoxInteractor.IsDragged;
			if (graphBoxInteractor != null)
				someBoxIsDragged |= graphBoxInteractor.IsDragged;

			if (!someBoxIsDragged) 
				shouldDrawCheckBox = ShouldDrawHighlight || ShouldDrawSelection
										|| legendBoxInteractor.ShouldDrawSelection
										|| (graphBoxInteractor != null && graphBoxInteractor.ShouldDrawSelection);

			if (shouldDrawCheckBox) {
				if (!m_isCheckBoxAdded) {
					// Calc size of checkbox
					using (GaltaVan.Drawing.HybridGraphics g = legendViewElement.GetElementContainer().CreateGraphics()) {
						// The glyph size is measured only when the checkbox is about to be added.
						// If no graphics can be created, the checkbox keeps its previous size.
						if (g != null) {
							System.Drawing.Size checkBoxSize = CheckBoxRenderer.GetGlyphSize(g.Graphics, System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal);
							m_checkBox.Size = checkBoxSize;
						}
					}
			
					// Hands over GetCheckBoxBounds as a RectangleCalculator instead of a fixed
					// rectangle, so the container can ask for the position later.
					legendViewElement.GetElementContainer().Add(m_checkBox, new RectangleCalculator(this.GetCheckBoxBounds));
					m_isCheckBoxAdded = true;
				}
			} else {
				if (m_isCheckBoxAdded) {
					legendViewElement.GetElementContainer().Remove(m_checkBox);
					m_isCheckBoxAdded = false;
				}
			}
		}

		/// <summary>
		/// All three view-state events lead to UpdateDockedCheckbox, and the m_isCheckBoxAdded
		/// guard makes repeated calls harmless.
		/// </summary>
		void viewState_StateChanged(object sender, EventArgs e)
		{
			UpdateDockedCheckbox();
		}

		void legendViewElement_InteractorViewStateChanged(object sender, EventArgs e) {
			UpdateDockedCheckbox();
		}

		void graphViewElement_InteractorViewStateChanged(object sender, EventArgs e) {
			UpdateDockedCheckbox();
		}

				
		public System.Drawing.Region getInvalidationRegion(TransformXY transform) {
			return null;
		}

		internal LegendViewElement LegendViewElement
		{
			get { return legendViewElement; }
		}

		LegendViewElement.LegendEntry LegendEntry {
			get {
				LegendViewElement.LegendEntry legend = legendViewElement.GetLegendEntry(plotId);
				return legend;
			}
		}


		/// <summary>
		/// Gives the entry's hit and border area in legend coordinates. It starts half of
		/// INTERELEMENT_HORIZONTAL_SPACE to the right of the entry origin, is
		/// SYMBOL_HORIZONTAL_SPACE wider than the entry extent and has the extent's height.
		/// </summary>
		RectangleDEx GetRectangle() {
			LegendViewElement.LegendEntry legend = LegendEntry;

			RectangleDEx legendRect = legendViewElement.GetRectangle();
			if (!legendRect.Valid) 
				return RectangleDEx.Undefined;

			PointD topLeft = new PointD(legendRect.Left + legend.origin.X + LegendViewElement.INTERELEMENT_HORIZONTAL_SPACE * 0.5,
								legendRect.Top + legend.origin.Y);
			PointD sizes = new PointD(legend.extent.X + LegendViewElement.SYMBOL_HORIZONTAL_SPACE, (legend.extent.Y));

			RectangleD rect = RectangleDUtil.createFromTopLeftAndSize(topLeft, sizes);

			return rect;
		}
		
		public override bool Contains(double x, double y, bool grabbablesOnly)
		{
			// Never reports a hit for grab-only queries, which matches the empty grab, drag, plant
			// and release below. The entry can be clicked for selection but not moved.
			if (grabbablesOnly)
				return false;

			RectangleDEx rect = this.GetRectangle();
			if (!rect.Valid) return false;

			return rect.Contains(x, y);
		}

		/**
		 * Used for marquee selection of plots
		 */
		public override bool intersects(RectangleD boundingRect, bool contains)
		{
			RectangleDEx rect = this.GetRectangle();
			if (!rect.Valid) return false;

			// When contains is true, the whole entry must lie inside the marquee. When it is
			// false, any overlap is enough.
			if (contains)
				return boundingRect.Contains((RectangleD)rect);
			else
				return boundingRect.IntersectsWith((RectangleD)rect);
		}

		internal string PlotId {
			get { return plotId; }
		}

		public override void grab(double x, double y) {
		}

		public override void release() {
		}

		public override void drag(double dx, double dy, Keys modifiers)
		{
		}

		public override void plant(double x, double y, bool grab)
		{
		}

		public override Cursor chooseCursor(double x, double y)
		{
			return null;
		}

		protected override void drawBorder(HybridGraphics g, RectangleD paintRect) {
			LegendViewElement.LegendEntry legend = LegendEntry;
			if (legend == null) return;

			RectangleDEx rect = this.GetRectangle();
			if (!rect.Valid) return;
			
			// Selection takes precedence over highlight. Both outlines use XOR, so the outline
			// vanishes when the same call is repeated.
			if(this.ShouldDrawSelection) {
				g.GdiGraphics.DrawRectangle(xorDottedPen, rect.ToRectangleF(), RasterOp.TargetXorPen);
			}
			else if(this.ShouldDrawHighlight) {
				g.GdiGraphics.DrawRectangle(xorHighlightPen, rect.ToRectangleF(), RasterOp.TargetXorPen);
			}
		}

		private void showValue_ValueChanged(object sender, GaltaVan.DataSets.ValueChangedEventArgs e) {
            legendViewElement.UpdateShown(plotId);
		}

		public bool CanBeRemoved(bool trying) { return true; }
		public bool Remove() {
			GraphViewElement graphElement = legendViewElement.GraphViewElement;
			
			LegendViewElement.LegendEntry legendEntry = LegendEntry;
            // Baseline entries are not removed from the graph. Instead, their "baseline.show" flag
            // is cleared in the plot data set and the graph is rebuilt. Other plots are removed by
            // id, and both paths report success.
            if (legendEntry.reportPlotData.IsBaseline)
            {
                GraphManipulator manip = graphElement.getGraphManipulator();
                GaltaVan.DataSets.DataSet plotDataSet = manip.getPlotData(legendEntry.reportPlotData.PlotId);
                plotDataSet.setBoolean("baseline.show", false);
                graphElement.buildGraph();
            }
            else
            {
                graphElement.RemovePlot(plotId);
            }

			return true;
		}

		public void ZMove(ZDestination zDestination) {
			GraphViewElement graphElement = legendViewElement.GraphViewElement;
			GraphManipulator manip = graphElement.getGraphManipulator();
			// Only Back maps to Back; every other destination brings the plot to the front.
			GraphManipulator.AddDestination destination = (zDestination == ZDestination.Back)
				? GraphManipulator.AddDestination.Back
				: GraphManipulator.AddDestination.Front;
			manip.ReAddPlot(plotId, destination);
			graphElement.buildGraph();
		}

		public override void Dispose() {
			// Takes the checkbox out of the container before disposing it. It then detaches the
			// show-value, legend and graph handlers, using the stored graph element rather than
			// the one the legend reports now.
			base.Dispose ();

			if (m_isCheckBoxAdded) {
				legendViewElement.GetElementContainer().Remove(m_checkBox);
				m_isCheckBoxAdded = false;
			}

			m_checkBox.Dispose();
			m_showValue.ValueChanged.Remove(new GaltaVan.DataSets.ValueChangedEventHandler(showValue_ValueChanged));
			legendViewElement.InteractorViewStateChanged -= new EventHandler(legendViewElement_InteractorViewStateChanged);
			if (m_hGraphViewElement_InteractorViewStateChanged != null)
				m_hGraphViewElement_InteractorViewStateChanged.InteractorViewStateChanged -= new EventHandler(graphViewElement_InteractorViewStateChanged);
		}

		public override RectangleDEx getZoomRectangle() {
			// Undefined means there is no specific region to zoom to.
			return RectangleDEx.Undefined;
		}

		GaltaVan.UI.RichTexts.CharFormat GetCharFormat() {
			return legendViewElement.GetEntryCharFormat(this.PlotId);
		}

		void SetCharFormat(GaltaVan.UI.RichTexts.CharFormat charFormat) {
			legendViewElement.SetEntryCharFormat(this.PlotId, charFormat);
		}

		/// <summary>
		/// The getters return a third state when the entry's char format has no value for that
		/// attribute: null for the face name, -1 for the size and TF_UNDEFINED for the styles.
		/// </summary>
		public string getFaceName() {
			GaltaVan.UI.RichTexts.CharFormat charFormat = this.GetCharFormat();
			if (charFormat.HasFontFamily)
				return charFormat.FontFamily.Name;
			else
				return null;
		}

		public float FontSize {
			get {
				GaltaVan.UI.RichTexts.CharFormat charFormat = this.GetCharFormat();
				if (charFormat.HasHeight)
					return charFormat.Height;
				else
					return -1;
			}
		}

		public FormattableFontStyles getBold() {
			GaltaVan.UI.RichTexts.CharFormat charFormat = this.GetCharFormat();
			if (!charFormat.HasBold)
				return FormattableFontStyles.TF_UNDEFINED;
			else if (!charFormat.Bold)
				return FormattableFontStyles.TF_FALSE;
			else
				return FormattableFontStyles.TF_TRUE;
		}

		public FormattableFontStyles getItalic() {
			GaltaVan.UI.RichTexts.CharFormat charFormat = this.GetCharFormat();
			if (!charFormat.HasItalic)
				return FormattableFontStyles.TF_UNDEFINED;
			else if (!charFormat.Italic)
				return FormattableFontStyles.TF_FALSE;
			else
				return FormattableFontStyles.TF_TRUE;
		}

		public FormattableFontStyles getUnderline() {
			GaltaVan.UI.RichTexts.CharFormat charFormat = this.GetCharFormat();
			if (!charFormat.HasUnderline)
				return FormattableFontStyles.TF_UNDEFINED;
			else if (charFormat.Underline == GaltaVan.UI.RichTexts.Underline.none)
				return FormattableFontStyles.TF_FALSE;
			else
				return FormattableFontStyles.TF_TRUE;
		}

		public void setFaceName(string faceName) {
			// Each setter builds a new CharFormat with only one attribute set and sends it to
			// SetEntryCharFormat.
			GaltaVan.UI.RichTexts.CharFormat charFormat = new GaltaVan.UI.RichTexts.CharFormat();
			charFormat.FontFamily = new FontFamily(faceName);
			this.SetCharFormat(charFormat);
		}

		public void setFontSize(int size) {
			GaltaVan.UI.RichTexts.CharFormat charFormat = new GaltaVan.UI.RichTexts.CharFormat();
			// The size is divided by 20, so setFontSize(240) sets a Height of 12. The FontSize
			// getter returns Height without multiplying it back.
			charFormat.Height = (float)size / 20;
			this.SetCharFormat(charFormat);
		}

		public void setBold(bool bold) {
			GaltaVan.UI.RichTexts.CharFormat charFormat = new GaltaVan.UI.RichTexts.CharFormat();
			charFormat.Bold = bold;
			this.SetCharFormat(charFormat);
		}

		public void setItalic(bool italic) {
			GaltaVan.UI.RichTexts.CharFormat charFormat = new GaltaVan.UI.RichTexts.CharFormat();
			charFormat.Italic = italic;
			this.SetCharFormat(charFormat);
		}

		public void setUnderline(bool underline) {
			GaltaVan.UI.RichTexts.CharFormat charFormat = new GaltaVan.UI.RichTexts.CharFormat();
			charFormat.Underline = (underline) ? GaltaVan.UI.RichTexts.Underline.normal : GaltaVan.UI.RichTexts.Underline.none;
			this.SetCharFormat(charFormat);
		}
	}
}
