/*
 * Lets the report editor hit-test, select, outline and delete one axis of a graph view element.
 * Document coordinates are mapped into the element's pixel space through the parent container's
 * transform, minus the element's box offset. They are then tested against the left and right axis
 * areas of a ScalarAxis; other axis kinds are never hit. Grab, drag and plant do nothing, so the
 * axis can be selected but not moved. Removal is refused while any plot uses the axis.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using GaltaVan.Util;
using GaltaVan.Drawing;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.WinInterop;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.UI;

namespace GaltaVan.LabAssistant.Report.Graph
{
	internal class GraphAxisLayoutInteractor : GraphSubElementLayoutInteractor, IRemovableInteractor
	{
		private Axis axis;
		private string axisId;

		internal GraphAxisLayoutInteractor(GraphViewElement graphViewElement, Axis axis, string axisId)
			: base(graphViewElement)
		{
			this.axis = axis;
			this.axisId = axisId;
		}

		public override bool Equals(object other)
		{
			// Two interactors with the same axis id on the same graph element count as equal, so
			// interactors rebuilt for one axis compare equal. GetHashCode adds the same two hashes
			// to stay consistent.
			if(! (other is GraphAxisLayoutInteractor))
				return false;
			GraphAxisLayoutInteractor o = (GraphAxisLayoutInteractor)other;
			return this.getGraphViewElement() == o.getGraphViewElement()
				&& this.axisId.Equals(o.axisId);
		}

		public override int GetHashCode()
		{
			return getGraphViewElement().GetHashCode() + axisId.GetHashCode();
		}

		public System.Drawing.Region getInvalidationRegion(TransformXY transform)
		{
			return null;
		}

		public override bool Contains(double x, double y, bool grabbablesOnly)
		{
			// The axis has no grab handles, so a search limited to grabbables never finds it.
			if(grabbablesOnly)
				return false;
			Point boundOffset = graphViewElement.getBoxOffset();
			TransformXY transform = getParentContainer().getTransform();
			// Example: a point that maps to pixel (130.6, 42.2) with box offset (10, 20) becomes
			// (121, 22), the position inside the element where the axis areas are measured.
			int mx = (int)System.Math.Round(transform.TransformX(x) - boundOffset.X);
			int my = (int)System.Math.Round(transform.TransformY(y) - boundOffset.Y);
			if(axis is ScalarAxis) {
				ScalarAxis scalarAxis = (ScalarAxis)axis;
				if(scalarAxis.GetAxisArea(Axis.Left, false, false).Contains(
					mx, my))
					return true;
				if(scalarAxis.GetAxisArea(Axis.Right, false, false).Contains(
					mx, my))
					return true;
			}
			return false;
		}

		public override bool intersects(RectangleD boundingRect, bool contains)
		{
			Point boundOffset = graphViewElement.getBoxOffset();
			TransformXY transform = getParentContainer().getTransform();

			RectangleF rect = RectangleF.FromLTRB(
				(float)transform.TransformX(boundingRect.X),
				(float)transform.TransformY(boundingRect.Y),
				(float)transform.TransformX(boundingRect.Right),
				(float)transform.TransformY(boundingRect.Bottom));
			rect.X -= boundOffset.X;
			rect.Y -= boundOffset.Y;
			// In contains mode this ends true only if both axis areas lie inside the rectangle. In
			// intersect mode any overlap returns true early, so reaching the end means no overlap.
			// Example: with contains set, a rectangle that covers the left area but only part of
			// the right returns false.
			bool intersectsAny = false;
			if(axis is ScalarAxis) {
				ScalarAxis scalarAxis = (ScalarAxis)axis;
				RectangleF scalarRect = scalarAxis.GetAxisArea(Axis.Left, false, false);
				if(contains) {
					if(! rect.Contains(scalarRect))
						return false;
					intersectsAny = true;
				} else {
					if(rect.IntersectsWith(scalarRect))
						return true;
				}
				scalarRect = scalarAxis.GetAxisArea(Axis.Right, false, false);
				if(contains) {
					if(! rect.Contains(scalarRect))
						return false;
					intersectsAny = true;
				} else {
					if(rect.IntersectsWith(scalarRect))
						return true;
				}
			}
			return intersectsAny;
		}


		public string AxisId
		{
			get
			{
				return axisId;
			}
		}

		#region Implementation of HandleInteractor (not using GrabbableLayoutInteractor)

		public override void grab(double x, double y)
		{
		}

		public override void release()
		{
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

		protected override void drawBorder(HybridGraphics g,
			RectangleD paintRect)
		{
			graphViewElement.setPixelTransform(g);
			IntPtr pen = IntPtr.Zero;
			// Highlight takes priority over selection; with neither set, nothing is drawn.
			if(ShouldDrawHighlight)
				pen = hXorHighlightPen;
			else if(ShouldDrawSelection)
				pen = hXorDottedPen;
			if(pen != IntPtr.Zero) {
				int bgColor;

				IntPtr hdc = g.GetHdc();
				IntPtr oldPen = Gdi.SelectObject(hdc, pen);

				bgColor = crColorBlack;
				Gdi.SetBkColor(hdc, bgColor);
				Gdi.SelectObject(hdc, hNullBrush);
				// With XOR drawing, a second identical draw erases the outline and restores the
				// pixels below. The null brush leaves the inside unfilled.
				Gdi.SetROP2(hdc, Gdi.R2_XORPEN);

				Point offset = graphViewElement.getBoxOffset();
				if(axis is ScalarAxis) {
					ScalarAxis scalarAxis = ((ScalarAxis)axis);
					RectangleF rect;
					rect = scalarAxis.GetAxisArea(Axis.Left, false, false);
					// Each outline is grown by 2 pixels on every side so it sits just outside the
					// axis area.
					Gdi.Rectangle(hdc, 
						(int)rect.Left - 2, 
						(int)rect.Top - 2,
						(int)rect.Right + 2,
						(int)rect.Bottom + 2);
					rect = scalarAxis.GetAxisArea(Axis.Right, false, false);
					Gdi.Rectangle(hdc,
						(int)rect.Left - 2,
						(int)rect.Top - 2,
						(int)rect.Right + 2,
						(int)rect.Bottom + 2);
				}
				// The previous pen is put back into the device context before the handle is
				// released.
				Gdi.SelectObject(hdc, oldPen);
				g.ReleaseHdc(hdc);
			}
		} // drawBorder()


		#endregion

		#region Implementation of LayoutObjectInteractor

		public override void Dispose()
		{
		}

		public override RectangleDEx getZoomRectangle()
		{
			return RectangleDEx.Undefined;
		}

		#endregion

		/// <summary>
		/// These GDI objects are created once for the type and shared by every instance.
		/// </summary>
		static IntPtr hXorDottedPen = Gdi.CreatePen(
			Gdi.PS_DOT, 0, Gdi.RGB(Color.White));

		/// <summary>
		/// The pen colour is the bitwise complement of Silver's ARGB value.
		/// </summary>
		static IntPtr hXorHighlightPen = Gdi.CreatePen(
			Gdi.PS_DOT, 0, Gdi.RGB(~Color.Silver.ToArgb()));

		static int crColorBlack = Gdi.RGB(Color.Black);
		static IntPtr hNullBrush = Gdi.GetStockObject(Gdi.NULL_BRUSH);

		#region IRemovableInteractor Members

		public bool CanBeRemoved(bool trying)
		{
			GraphViewElement viewElement = this.getGraphViewElement();
			GraphManipulator manipulator = viewElement.getGraphManipulator();
			if(manipulator.isPlotUsingAxis(axisId)) {
				// The user sees the axisInUse message only when trying is true; otherwise the
				// refusal is silent.
				if(trying) {
					LabAssistantMessage.Show(this.getParentContainer().getControl(),
						"axisInUse", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
				}
				return false;
			}
			return true;
		}

		public bool Remove()
		{
			GraphViewElement viewElement = this.getGraphViewElement();
			GraphManipulator manipulator = viewElement.getGraphManipulator();
			if(manipulator.isPlotUsingAxis(axisId)) {
				LabAssistantMessage.Show(this.getParentContainer().getControl(),
					"axisInUse", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
				return false;
			}
			// The graph is rebuilt once the manipulator has dropped the axis.
			manipulator.RemoveAxis(axisId);
			viewElement.buildGraph();
			return true;
		}

		#endregion
	}
}
