using System.Drawing;
using System.Windows.Forms;
using GaltaVan;
using GaltaVan.UI;
using GaltaVan.Drawing;
using GaltaVan.UI.Widgets;
using System.ComponentModel;

namespace GaltaVan.LabAssistant.Report {
	/// <summary>
	/// Viewer interface for objects that can be
	/// put into the report layout.
	/// </summary>
	public interface LayoutObjectViewer {

		/// <summary>
		/// Initializes the viewer's object with a viewer container, used for accessing
		/// the view's DataObject so that it can be inserted into the view. Returns
		/// a value indicating whether initialization was sucessful.
		/// </summary>
		bool initialize(ViewerContainer viewerContainer);

		/// <summary>
		/// Returns the interactor used for this.
		/// </summary>
		LayoutObjectInteractor getInteractor(ElementContainer container);

		/// <summary>
		/// Returns the root of the anchor hierarchy.
		/// </summary>
		PagedPointEx getAnchorRoot();
		/// <summary>
		/// Zero-based index of the page the viewer's anchor root lies on; an element on several
		/// pages still reports one index here.
		/// </summary>
		int IndexPage {get;}
		
		/// <summary>
		/// Returns the bounding rectangle of this view object.
		/// </summary>
		RectangleDEx getBoundingRectangle();

		/// <summary>
		/// Receives an updated transform from the LabAssistant.LayoutObject
		/// this viewer is associated with.
		/// </summary>
		void updateTransform(TransformXY transform);

		/// <summary>
		/// Performs any significant drawing that occurs before drawing of the layout object.
		/// </summary>
		/// <param name="g"> the graphics object to use for drawing</param>
		/// <param name="paintRect"> The paint area of the viewer</param>
		void preElementDraw(HybridGraphics g, RectangleD paintRect);

		/// <summary>
		/// Performs any drawing that occurs after drawing of the layout object.
		/// </summary>
		/// <param name="g"> the graphics object to use for drawing.</param>
		/// <param name="paintRect"> The paint area of the viewer.</param>
		void postElementDraw(HybridGraphics g, RectangleD paintRect);

		/// <summary>
		/// This is used to add modifications to the overall clipping region.
		/// </summary>
		/// <param name="currentRegion"> the current clipping region..</param>
		/// <param name="transform"> The current transform.</param>
		Region imposeClipRegion(Region currentRegion, TransformXY transform);
		
		/// <summary>
		/// Attempts to trim the paper selection down to the element with the current MatrixTransform applied.
		/// </summary>
		/// <param name="g">The graphics context with which to attempt trimming.</param>
		/// <param name="data">The data object to update with the trimmed selection.</param>
		void trim(HybridGraphics g, DataObject data);
	}

	/// <summary>
	/// Interface for objects that 
	/// can be put into the layout and act on mouse
	/// and keyboard.
	/// </summary>
	public interface LayoutObjectInteractor : Dependant {

		/// <summary>
		/// Tells the object to update its layout information
		/// according to its layout object.
		/// </summary>
		void updateLayout();

		/// <summary>
		/// Tells the the subobject to verify its dependencies.
		/// Should be call after its layout has been updated.
		/// </summary>
		void verifyDependencies();

		/// <summary>
		/// Tells the object that it is to paint its border in a currently applied transformation.
		/// </summary>
		void paintBorder(HybridGraphics g, RectangleD paintRect);

		/// <summary>
		/// Sets whether the border can be visible or not.
		/// Returns whether this changes the object or not.
		/// </summary>
		bool setBorderVisible(bool visible);

		/// <summary>
		/// Returns the rectangle used for zooming.
		/// </summary>
		RectangleDEx getZoomRectangle();

		/// <summary>
		/// Invoked when an anchor belonging to this object is moved.
		/// </summary>
		/// <param name="oldAnchor">The anchor before the move occurred</param>
		/// <param name="didReshape">If true, this element was reshaped as a result of the move of the anchor</param>
		void anchorMoved(PagedPointEx oldAnchor, bool didReshape);

		/// <summary>
		/// Returns the margins for zoom. The zoom rectangle is margined by these margins.
		/// </summary>
		Margins getZoomMargins();

		/// <summary>
		/// Docks a control to a border of this object according to a dock style.
		/// </summary>
		/// <param name="control">The control to dock.</param>
		/// <param name="dock">The border to dock the control to.</param>
		void Dock(Control control, DockStyle dock);

		/// <summary>
		/// Docks a control to a border according to a RectangleCalculator. When the docked
		/// control is painted, the viewer will give the control a graphics object transformed
		/// such that its upper left will be the same as the RectangleCalculator's upper left,
		/// and its bottom right will be the same as the RectangleCalculator's bottom right
		/// </summary>
		/// <param name="control">The control to dock.</param>
		/// <param name="rectangleCalculator">The rectangle calculator that can figure out where to dock this object.</param>
		void Dock(Control control, RectangleCalculator rectangleCalculator);

		/// <summary>
		/// Undocks a control docked with Dock()
		/// </summary>
		/// <param name="control">The control to undock.</param>
		void Undock(Control control);

		/// <summary>
		/// Tells whether this object contains the point x,y. The x and y coordinate are in the view transformation.
		/// </summary>
		/// <param name="grabbablesOnly">whether to test against the grabbable button or consider this button as a positive</param>
		bool Contains(double x, double y, bool grabbablesOnly);

		/// <summary>
		/// Returns whether this object intersects or contains the rectangle rect. 
		/// The rectangle coordinates are in the view transformation
		/// </summary>
		bool intersects(RectangleD rect, bool contains);
		/// <summary>
		/// Highlighted, selected, exclusively selected, grabbable and active are separate flags, so
		/// a caller sets each one on its own and they may combine.
		/// </summary>
		void setHighlighted(bool isHighlighted);
		void setSelected(bool isSelected);
		void setExclusivelySelected(bool isExclusivelySelected);
		void setGrabbable(bool isGrabbable);
		void setActive(bool isActive);
		/// <summary>
		/// Starts a drag at x,y in view coordinates; the drag deltas that follow are measured from
		/// this point until release is called.
		/// </summary>
		void grab(double x, double y);
		void release();
		/// <summary>
		/// The deltas are relative movements, not positions; the modifier keys are passed along so
		/// the object can change its behaviour while dragging.
		/// </summary>
		void drag(double dx, double dy, Keys modifiers);
		bool canScrollDrag();
		/// <summary>
		/// Places the object at x,y; when grab is true the object is also grabbed there, so a drag
		/// can follow right away.
		/// </summary>
		void plant(double x, double y, bool grab);
		/// <summary>
		/// Nullable, so null is a third answer besides true and false.
		/// </summary>
		bool? CanMovePage { get; }
		void MoveToPage(int indexPage);
		Cursor chooseCursor(double x, double y);
		bool CanActivateMode(IUIMode mode);
		void ActivateMode(IUIMode mode);
		void DeactivateMode(IUIMode mode);
		/// <summary>
		/// True tells the caller that this object has handled the command's update state.
		/// </summary>
		bool updateCommand(UICommand cmd, CommandUpdater cu);
		/// <summary>
		/// True means the command was consumed by this object.
		/// </summary>
		bool processCommand(UICommand cmd, CommandState cmdState);
		CommandSet getContextMenu();
		UICommand getDefaultCommand();
		bool OnMouseDown(ViewMouseEvent mouseEvent);
		bool OnMouseMove(ViewMouseEvent mouseEvent);
		bool OnMouseUp(ViewMouseEvent mouseEvent);
		bool OnMouseWheel(ViewMouseEvent mouseEvent);
		bool OnKeyPress(KeyPressEventArgs keyPressEvent);
		bool OnKeyDown(KeyEventArgs keyEvent);
		bool OnKeyUp(KeyEventArgs keyEvent);
		void OnFocus(bool focus);
		/// <summary>
		/// Copies interaction state from another interactor, so a replacement can carry on where
		/// the old one left off.
		/// </summary>
		void transferStateFrom(LayoutObjectInteractor from);
	}
}
