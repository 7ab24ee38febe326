/*
 * Supplies an ElementContainer whose members do nothing: void members have empty bodies,
 * object-returning members return null, shouldDragBordersOnly returns false and getShadowVector
 * returns a zero vector. The graphics object handed to the constructor is kept in a private field.
 * Code that takes an ElementContainer can be given this object where no window, editor, undo
 * manager or transform is involved, but it must then cope with the null results.
 */
using System.Drawing;
using System.Windows.Forms;
using GaltaVan.Drawing;
using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.Documents;

namespace GaltaVan.LabAssistant.Report.Generator
{
	/// <summary>
	/// Summary description for TrimContainer.
	/// </summary>
	internal class TrimContainer : ElementContainer
	{
		private HybridGraphics g;

		internal TrimContainer(HybridGraphics g)
		{
			this.g = g;
		}

		public HybridGraphics CreateGraphics()
		{
			return null;
		}

		public System.Windows.Forms.Control getControl()
		{
			return null;
		}

		public bool shouldDragBordersOnly()
		{
			return false;
		}

		public LayoutObjectInteractor getLayoutObjectInteractor()
		{
			return null;
		}

		public ReportEditElement getEditElement()
		{
			return null;
		}

		public LayoutObject[] getInverseDependencies()
		{
			return null;
		}

		/// <summary>
		/// Returns a zero vector, so adding it to a point leaves the point where it was.
		/// </summary>
		public PointD getShadowVector()
		{
			return new PointD(0, 0);
		}

		public void deleteSelf()
		{
		}

		public void setSubInteractors(LayoutObjectInteractor[] interactors)
		{
		}

		public void Invalidate(bool interiorRegionOnly)
		{
		}

		public void Invalidate(System.Drawing.Rectangle rect)
		{
		}

		public void InvalidateAll()
		{
		}

		public void Update()
		{
		}


		public void scroll(int dx, int dy, Rectangle scrollRect, Rectangle clipRect)
		{
		}

		public void hideBorders(bool hide)
		{
		}

		public void NotifyPendingChange(object info)
		{
		}

		public void NotifyChange(object info)
		{
		}

		public void NotifyAnchorMove(PagedPointEx oldAnchor, bool didReshape)
		{
		}

		/// <summary>
		/// No anchor is created, so callers receive null instead of a handle to dispose.
		/// </summary>
		public DisposableHandle addAnchor(string anchorName)
		{
			return null;
		}

		public void updateMyLayout()
		{
		}

		public void objectHasReshaped()
		{
		}

		public void moveObject(double dx, double dy)
		{
		}

		public void hideElement(bool hide)
		{
		}

		public void Add(Control control, DockStyle dock)
		{
		}

		public void Add(Control control, RectangleCalculator rectangleCalculator)
		{
		}

		public void Remove(Control control)
		{
		}

		/// <summary>
		/// There is no transform, so a caller that maps coordinates through this container receives
		/// null.
		/// </summary>
		public TransformXY getTransform()
		{
			return null;
		}

		public ReportManipulator getReportManipulator()
		{
			return null;
		}

		public ReportEditor getReportEditor()
		{
			return null;
		}

		public UndoRedoManager getUndoRedoManager()
		{
			return null;
		}

		public LowLevelReportManager getLowLevelReportManager()
		{
			return null;
		}

		public void showToolForm(Form form)
		{
		}

		public ModeTracker getModeTracker()
		{
			return null;
		}

		public IUIMode getMode()
		{
			return null;
		}

		public RootReference getInternalRootReference()
		{
			return null;
		}
	}
}
