namespace GaltaVan.LabAssistant.Report {

	using System;
	using System.Drawing;
	using System.Windows.Forms;

	using GaltaVan.Util;
	using GaltaVan.Collections;
	using GaltaVan.Drawing;
	using GaltaVan.DataSets;

	using GaltaVan.UI;
	using Core;

	/// <summary>
	///		The Drawable interface is implemented by a class,
	///		whos visual representation depends on an
	///		external state (e.g. in MVC patterns).
	///		
	///		A class implementing Drawable will be repainted
	///		at the earliest convenience, but may be repainted
	///		at other times as well.
	/// </summary>
	public interface Drawable {
		void Draw(HybridGraphics g, RectangleD paintRect);
	}

	/// <summary>
	///		Interface for elements that can be put
	///		into an ElementContainer.
	/// </summary>
	public interface ElementContainer {
		HybridGraphics CreateGraphics();
		Control getControl();
		bool shouldDragBordersOnly();
		LayoutObjectInteractor getLayoutObjectInteractor();
		ReportEditElement getEditElement();
		LayoutObject[] getInverseDependencies();
		void deleteSelf();
		void setSubInteractors(LayoutObjectInteractor[] interactors);
		void Invalidate(bool interiorRegionOnly);
        void Invalidate(Rectangle rect);
		void InvalidateAll();
		void Update();
		void scroll(int dx,int dy,Rectangle scrollRect,Rectangle clipRect);
		void hideBorders(bool hide);
		void NotifyPendingChange(Object info);
		void NotifyChange(Object info);
        void NotifyAnchorMove(PagedPointEx oldAnchor, bool didReshape);
		DisposableHandle addAnchor(string anchorName);
		void updateMyLayout();
        void objectHasReshaped();
        void moveObject(double dx, double dy);
        void hideElement(bool hide);
		void Add(Control control, DockStyle dock);
		void Add(Control control, RectangleCalculator rectangleCalculator);
		void Remove(Control control);
		TransformXY getTransform();
		ReportManipulator getReportManipulator();
        ReportEditor getReportEditor();
		UndoRedoManager getUndoRedoManager();
		LowLevelReportManager getLowLevelReportManager();
		void showToolForm(Form form);
		ModeTracker getModeTracker();
        IUIMode getMode();
		RootReference getInternalRootReference();
	}

	/// <summary>
	///		Interface for ReportEditElements
	/// </summary>
	public interface EditElementOwner {
		ReportEditElement getEditElement();
	}

	/// <summary>
	/// The Row and Column aliases give the offset of each row and column: position equals row plus
	/// column. Example: RowBottom + ColumnRight = 6 + 2 = BottomRight (8).
	/// </summary>
	public enum BoxAnchorPosition {
		TopLeft=0, TopMiddle, TopRight,
		MiddleLeft, Middle, MiddleRight,
		BottomLeft, BottomMiddle, BottomRight,

		RowTop=0, RowMiddle=3, RowBottom=6,
		ColumnLeft=0, ColumnMiddle, ColumnRight
	}

	/// <summary>
	/// The style names alias the TF_ values: NORMAL means false, and BOLD, ITALIC and UNDERLINE all
	/// mean true. TF_UNDEFINED (-1) marks a mixed or unknown state.
	/// </summary>
	public enum FormattableFontStyles {
		TF_UNDEFINED=-1,
		TF_FALSE=0,
		TF_TRUE=1,
		TF_NORMAL=0,
		TF_BOLD=1,
		TF_ITALIC=1,
		TF_UNDERLINE=1
	}
    /// <summary>
    ///		Formattable text
    /// </summary>
    public interface FormattableText {
        string getFaceName();
        /// <summary>
        /// Zero or less is treated as "no single size" by TextFormatCommandProcessor.
        /// </summary>
        float FontSize {
            get;
        }
	    FormattableFontStyles getBold();
	    FormattableFontStyles getItalic();
	    FormattableFontStyles getUnderline();
        void setFaceName(string faceName);
        /// <summary>
        /// Takes the size times 20 as an int, as TextFormatCommandProcessor passes it, for example
        /// 10.5 as 210.
        /// </summary>
        void setFontSize(int size);
        void setBold(bool bold);
        void setItalic(bool italic);
        void setUnderline(bool underline);
    }

	/// <summary>
	/// The methods take an array plus a count; only the first nInteractors entries are used.
	/// </summary>
	public interface GroupCommandProcessor {
		bool updateCommand(UICommand cmd,CommandUpdater cu,LayoutObjectInteractor[] interactors,
				int nInteractors);
		bool processCommand(UICommand cmd,CommandState cmdState,LayoutObjectInteractor[] interactors,
				int nInteractors);
		CommandSet getContextMenu(LayoutObjectInteractor[] interactors,
				int nInteractors);
		UICommand getDefaultCommand(LayoutObjectInteractor[] interactors,
				int nInteractors);
	}

    public interface IShadowCasterViewer {
        GaltaVan.Util.DoubleEx ShadowOffset {
            get;
        }
        GaltaVan.Util.BooleanEx WantShadow {
            get;
            set;
        }

        void DrawShadow(HybridGraphics g, PointD offset, Color color);
    }

	/// <summary>
	///		Interface used for objects that
	///		InteractorManager's should listen to. Note
	///		that it is not nescessary to observe this interface;
	///		InteractorManager(s) only listens to this interface
	///		when the corresponding function setInteractorListener
	///		is called.
	/// </summary>
	public interface IPickListener {
		/// <summary>
		///		Called when the interactor manager was put into
		///		pick mode, and was given a candidate interactor
		///		of type IPickableInteractor.
		///		@param layoutObjectInteractor is the picked element
		///		@return true if the interactor can be picked by
		///		        this pickListener
		/// </summary>
		bool CanPick(LayoutObjectInteractor layoutObjectInteractor);

		/// <summary>
		///		Called when the interactor manager was put into
		///		pick mode, and was given a candidate interactor
		///		of type IPickableInteractor and CanPick returned true.
		///		@param layoutObjectInteractor
		/// </summary>
		void Picked(LayoutObjectInteractor layoutObjectInteractor);

		/// <summary>
		///		Called when the pick operation was cancelled,
		///		which may occur if the interaction tool is deselected
		///		or the escape key is pressed.
        ///		See also GaltaVan.UI.ModeTracker
		/// </summary>
		void Cancelled();
	}

	public delegate void IntEventHandler(Object sender, IntEventArgs e);

	/// <summary>
	/// Raised when an object is removed from an interactor manager
	/// </summary>
	public interface IRemovalListener {
		void ElementRemoved();
	}

	public interface IZMovableInteractor {
		void ZMove(ZDestination zDestination);
	}

	/// <summary>
	/// Removable interactors are also Dependants, so they take part in change notification.
	/// </summary>
	public interface IRemovableInteractor : LayoutObjectInteractor, Dependant {
		bool CanBeRemoved(bool trying);
		bool Remove();
	}

    /// <summary>
    /// Similar to EventHandler, but in an "immediate" version
    /// The event will be fired as it is issued, no queuing
    /// will occur. This is required so that the updater can lock
    /// the control fast enough to avoid exploding. Please don't delegate
    /// to the main thread, The LayoutObject will be updated in the thread
    /// it was raised in, not in the main thread.
    /// </summary>
    public delegate void LayoutObjectEventHandler(object source, LayoutObjectEventArgs e); 
}
