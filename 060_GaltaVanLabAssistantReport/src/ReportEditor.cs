/*
 * A Windows Forms control for editing a report layout, built on a LowLevelReportManager and a
 * ReportViewer that draws it. The constructor wires listeners, rulers, scrollbars and a page
 * selector, then builds one ReportElement per layout object. Each element pairs the viewer's data
 * with edit data: an interactor, an optional edit element and forward and inverse dependency lists
 * resolved from names. Layout and transform refreshes go through the viewer first, then drop the
 * cached logical view rectangle and reposition any tool form. The work area is the paper plus
 * margins and shadow, grown to cover object zoom rectangles and the visible window, and it drives
 * the scrollbars.
 */
namespace GaltaVan.LabAssistant.Report
{
	using System;
	using System.Collections;
    using System.Collections.Generic;
	using System.Drawing;
	using System.Drawing.Drawing2D;
	using System.Drawing.Printing;
	using System.Reflection;
	using GaltaVan.UI;
	using GaltaVan.Drawing;
    using GaltaVan.DataSets;
	using GaltaVan.Util;
	using Graphics = GaltaVan.Drawing.HybridGraphics;
    using GaltaVan.LabAssistant.Report.Graph;
    using Math = System.Math;
    using Encoding = System.Text.Encoding;
    using Control = System.Windows.Forms.Control;
    using Message = System.Windows.Forms.Message;
    using Keys = System.Windows.Forms.Keys;
    using ScrollEventArgs = System.Windows.Forms.ScrollEventArgs;
    using MouseButtons = System.Windows.Forms.MouseButtons;
    using Cursor = System.Windows.Forms.Cursor;
    using Cursors = System.Windows.Forms.Cursors;
    using Clipboard = System.Windows.Forms.Clipboard;
    using ScrollBar = System.Windows.Forms.ScrollBar;
    using HScrollBar = System.Windows.Forms.HScrollBar;
    using VScrollBar = System.Windows.Forms.VScrollBar;
    using ControlStyles = System.Windows.Forms.ControlStyles;
    using SystemInformation = System.Windows.Forms.SystemInformation;
    using Point = System.Drawing.Point;
    using Form = System.Windows.Forms.Form;
    using DragEventArgs = System.Windows.Forms.DragEventArgs;

	public partial class ReportEditor:Control,ReportManipulator
	{
		/// <summary>
		/// Edge and margin positions of the paper setup, numbered 0 to 3 to match the indices the
		/// constructor gives the four PaperSetupSnappable objects on each axis.
		/// </summary>
		public const int LOCATION_PAPERSETUP_LOWEDGE = 0;
		public const int LOCATION_PAPERSETUP_LOWMARGIN = 1;
		public const int LOCATION_PAPERSETUP_HIGHMARGIN = 2;
		public const int LOCATION_PAPERSETUP_HIGHEDGE = 3;
		
		private const int Z_MOVE_TO_FRONT = 0;
		private const int Z_MOVE_TO_BACK = 1;

		/// <summary>
		/// Fit modes for zoomMode, which starts at ZOOMMODE_NONE until a fit command or the initial
		/// zoom sets it.
		/// </summary>
		private const int ZOOMMODE_NONE = 0;
		private const int ZOOMMODE_PAGE = 1;
		private const int ZOOMMODE_WIDTH = 2;
		private const int ZOOMMODE_OBJECTS = 3;

		private const int ZOOM_CENTER = 0;
		private const int ZOOM_TOP = 1;
		private const int ZOOM_BOTTOM = 2;

		// The zoom modes as updateZoom names them. ZOOM_MODE_BOTH and ZOOM_MODE_VERTICAL are also
		// how zoomRectangleToPage fits each axis (centred, or top aligned); as a mode BOTH is the
		// zoom that the user set, which nothing refits. NONE is a mode that zoomMode never takes.
		private const int ZOOM_MODE_BOTH = ZOOM_CENTER;
		private const int ZOOM_MODE_VERTICAL = ZOOM_TOP;
		private const int ZOOM_MODE_NONE = -1;
		private const int ZOOM_MODE_PAPER = ZOOMMODE_PAGE;
		private const int ZOOM_MODE_PAPER_WIDTH = ZOOMMODE_WIDTH;
		private const int ZOOM_MODE_OBJECTS = ZOOMMODE_OBJECTS;

		/// <summary>The fit modes as the scrollbar rules name them; no command fits the height
		/// alone, so FitHeight is a mode that zoomMode never takes.</summary>
		private static class ZoomModes
		{
			internal const int FitWindow = ZOOMMODE_PAGE;
			internal const int FitWidth = ZOOMMODE_WIDTH;
			internal const int FitHeight = -2;
		}

		/// <summary>
		/// Index values below zero, so they never collide with a real element index from 0 to
		/// reportElements.Length-1; init builds its scratch references with INDEX_RELATIVE_NONE.
		/// </summary>
		private const int INDEX_RELATIVE_NONE = -1;
		private const int INDEX_RELATIVE_REPORT = -2;

		private const int SCROLL_SMALL = 10;
		private const int RUBBERBOX_SIZE_TRESHOLD = 10;
		private const int RTFBOX_HORZ_PIX_SIZE_TRESHOLD = 10;
		private const int RTFBOX_VERT_PIX_SIZE_TRESHOLD = 3;
		private const int LEGENDBOX_HORZ_PIX_SIZE_TRESHOLD = 10;
		private const int LEGENDBOX_VERT_PIX_SIZE_TRESHOLD = 3;

	    private GraphCommandProcessor m_graphCommandProcessor;

		/// <summary>
		/// Appends to a static list shared by every editor, so only editors constructed after the
		/// call get an instance. createProcessors looks for a public constructor that takes a
		/// single ReportEditor.
		/// </summary>
		public static void registerGroupCommandProcessor(Type processorClass) {
			groupCommandProcessorClasses = ArrayUtilities.Add(groupCommandProcessorClasses,processorClass);
		}

		/// <summary>
		/// Starts empty and grows by one entry for each registered type that createProcessors
		/// manages to construct.
		/// </summary>
		private GroupCommandProcessor[] groupCommandProcessors = new GroupCommandProcessor[0];

		GraphicsType graphicsType;

		private ModeTracker modeTracker = new ModeTracker();

		private Hashtable commandToModeHash = new Hashtable();

		ReportMode modeSelect = new ReportMode();
		ReportMode modePan = new ReportMode();
		ReportMode modeZoom = new ReportMode();

		private int maxSnapPixDistance = 10;
		/// <summary>
		/// The default grid step is one sixteenth of an inch, converted into logical units by
		/// UnitUtil.
		/// </summary>
		private double gridSpacing = UnitUtil.fromInch(0.0625);
		private bool isSnapToGridEnabled = true;

		private bool useBitmapDC = true;
        private bool dragBordersOnly = false;

		private Ruler.RulerPad rulerPad = new Ruler.RulerPad();

		private bool displayRuler = true;
		
		private LowLevelReportManager reportManager;
		private ReportViewer viewer;
        private RootReference rootReference;

		private UndoRedoManager undoRedoManager = new UndoRedoManager();

		private bool isPaperEnabled = true;
		/// <summary>
		/// Default paper size of 210 by 297 mm; the constructor replaces it with the extent from
		/// the report manager's PaperInfo.
		/// </summary>
		private RectangleD paperRectangle = new RectangleD(0,0,UnitUtil.fromMM(210),UnitUtil.fromMM(297));

		/// <summary>
		/// calculateXorColor XORs against this colour, so it must stay in step with the colour the
		/// background is actually painted in.
		/// </summary>
		private Color backgroundColor = Color.White;
		private HybridBrush backgroundBrush = new HybridSolidBrush(Color.White);

		private bool doCenterZoomRectangles = true;

		private ArrayList activeMarkers = new ArrayList();

		/// <summary>
		/// -1 means no tool form is tied to an element; updateToolFormPosition repositions the form
		/// only when this holds a real index.
		/// </summary>
		int indexToolFormRootObject = -1;
		PointWrapper expectedToolFormOrigin = new PointWrapper();

		ArrayList refHighlightedObjects = new ArrayList();
        private List<System.Windows.Forms.Control> hoveredChildControls = new List<Control>();

		ArrayList parentHierarchy = new ArrayList();

		RectangleD workAreaRectangle = new RectangleD();
		Point lastMousePosition = new Point();
		
		bool m_allowDragPageFlip = false;

        /// <summary>
        /// While above zero, OnLayoutChanged returns without raising LayoutChanged.
        /// </summary>
        int m_changeNotificationBlockCount = 0;

		protected ScrollBar verticalScroller = new VScrollBar();
		protected ScrollBar horizontalScroller = new HScrollBar();
		
		private UIListener uiListener;
		private ReportListener reportListener;
		private HorizontalRuler horizontalRuler;
		private VerticalRuler verticalRuler;
		private PageSelector pageSelector;

		private UIInterface uiInterface;

		#region ReportManipulator Members

        private PrinterSettings printerSettings = new PrinterSettings();

        private ReportElement[] reportElements;
		private Bitmap backgroundBitmap;

        private LayoutInteractorRefSet refSelectedObjects;
		private bool hasExclusiveSelection = false;
		private bool isExclusiveObjectActive = false;
		private LayoutObjectModeOwnership exclusiveModeOwnership;
		private ActiveInteractorSet activeInteractorSet;
		private bool isObjectGrabbed = false;
		private LayoutObjectModeOwnership hoverModeOwnership;
		private LayoutInteractorReference refHoverModeOwner = null;

		private int verifyInhibitCounter = 0;

		private int zoomMode = ZOOMMODE_NONE;
		private ReportCommand.ZoomState currentZoomState;
		private ReportCommand.NumberZoomState currentSelectedZoomState;

		private LayoutInteractorReference[] refZoomedObjects;

		private Form currentToolForm = null;
		private LayoutObjectInteractor pendingLayoutInteractor = null;

		private bool isSubscribingToParents = false;
		private bool hasWorkAreaRectangle = false;

		private HandledName m_parentElementName;

		private bool hasPerformedInitialZoom = false;
		private bool hasPerformedInitialTrim = false;

		#endregion

		/// <summary>
		/// Holds a bitmap handle and its size; Dispose calls deleteAllocatedBitmap whether or not
		/// disposing is true.
		/// </summary>
		private bool isBitmapAllocated = false;
		private IntPtr hAllocatedBitmap;
		private int allocatedBitmapWidth;
		private int allocatedBitmapHeight;

		/// <summary>
		/// Creates the listeners, ownership objects, selection set and scratch references. It runs
		/// before the viewer is made and attaches the mode tracker handlers before the
		/// constructor's enterMode call.
		/// </summary>
		private void init() {
			uiListener = new UIListener(this);
			reportListener = new ReportListener(this);

			tmpLayoutInteractorIndexReference = new LayoutInteractorIndexReference(this,INDEX_RELATIVE_NONE);

			activeInteractorSet = new ActiveInteractorSet(this);
			exclusiveModeOwnership = new LayoutObjectModeOwnership(this);
			hoverModeOwnership = new LayoutObjectModeOwnership(this);

			modeTracker.ModeAboutToChange += new UIModeChangedEventHandler(OnModeAboutToChange);
			modeTracker.ModeChanged += new UIModeChangedEventHandler(OnModeChanged);

			refSelectedObjects = new LayoutInteractorRefSet(this, new ArrayList());

			tmpSubLayoutInteractorReference = new SubLayoutInteractorReference(this, INDEX_RELATIVE_NONE, null);
		}
		
		/// <summary>
		/// The order matters: init runs first, then the viewer, then the rulers, scrollbars and
		/// page selector as child controls. Paper data and snappables come next, then pan mode, and
		/// last the processors followed by the interactors, which need the viewer, rulers and page
		/// state to be ready.
		/// </summary>
		public ReportEditor(LowLevelReportManager reportManager, UIInterface uiInterface, RootReference rootReference) {
			this.uiInterface = uiInterface;
			this.reportManager = reportManager;
            this.rootReference = rootReference;
			init();
			viewer = new ReportViewer(reportManager, new MetricsGraphicsCreator(this));
			reportManager.addListener(reportListener);
			horizontalRuler = new HorizontalRuler(this);
			verticalRuler = new VerticalRuler(this);
			Controls.Add(verticalScroller);
			Controls.Add(horizontalScroller);
			Controls.Add(horizontalRuler);
			Controls.Add(verticalRuler);
			Controls.Add(rulerPad);
			verticalScroller.Scroll += new System.Windows.Forms.ScrollEventHandler(this.OnScrollVertically);
			horizontalScroller.Scroll += new System.Windows.Forms.ScrollEventHandler(this.OnScrollHorizontally);
			verticalScroller.Cursor = Cursors.Arrow;
			horizontalScroller.Cursor = Cursors.Arrow;

			// Page selector
			pageSelector = new PageSelector();
			this.Controls.Add(this.pageSelector);
			pageSelector.CurrentPageChanged += new EventHandler(OnCurrentPageChanged);
			pageSelector.PageAdd += new EventHandler(pageSelector_PageAdd);
			pageSelector.PageDelete += new IntEventHandler(pageSelector_PageDelete);

			backgroundBitmap = ImageLoader.loadBitmapFromResource(typeof(ReportEditor),"GaltaVan.LabAssistant.Report.paperbackground.bmp", false);
			
			// With Opaque set, Windows Forms skips background erasing, so this control's own
			// painting must cover every pixel of its client area.
			SetStyle(ControlStyles.UserPaint, true);
			SetStyle(ControlStyles.Opaque, true);
			SetStyle(ControlStyles.StandardClick, true);
            
            PaperInfo info = reportManager.PaperInfo;
            paperRectangle = new RectangleD(0, 0, info.extent.X, info.extent.Y);

			horizontalPaperSetupSnappables = new PaperSetupSnappable[4];
			verticalPaperSetupSnappables = new PaperSetupSnappable[4];

			// One snappable per LOCATION_PAPERSETUP_* value on each axis; the bool picks
			// horizontal (true) or vertical.
			for(int index = 0; index<4; index++) {
				horizontalPaperSetupSnappables[index] = new PaperSetupSnappable(this,index,true);
				verticalPaperSetupSnappables[index] = new PaperSetupSnappable(this,index,false);
			}

			// Pan is the mode the editor starts in.
			modeTracker.enterMode(modePan, true);
			undoRedoManager.OnAddUndoableDeed += new UndoRedoManager.AddUndoableDeedHandler(onAddUndoableDeed);

			pageSelector.NumPages = reportManager.NumPages;

			createProcessors();
			createInteractors();
		}

        /// <summary>
        /// Builds a fresh LowLevelReportManager from the layout and data and hands it to the main
        /// constructor.
        /// </summary>
        public ReportEditor(ReportLayout reportLayout, ReportData reportData, UIInterface uiInterface, RootReference rootReference)
            : this(new LowLevelReportManager(reportLayout, reportData), uiInterface, rootReference)
        {
        }

        /// <summary>
        /// Same as the overload above, with null report data.
        /// </summary>
        public ReportEditor(ReportLayout reportLayout, UIInterface uiInterface, RootReference rootReference)
            : this(reportLayout, null, uiInterface, rootReference)
        {
        }

		public LowLevelReportManager ReportManager {
			get {
				return reportManager;
			}
		}
		
		public GaltaVan.UI.ModeTracker ModeTracker {
			get {
				return modeTracker;
			}
		}

		internal ReportViewer Viewer {
			get {return viewer;}
		}

		public GaltaVan.UI.IUICommandListener CommandListener {
			get {
				return uiListener;
			}
		}

		#region ReportManipulator Members
		/// <summary>
		/// Each colour channel is XORed with the background, and alpha is kept. With a white
		/// background (255,255,255), red (255,0,0) becomes (0,255,255); XORing the result again
		/// restores red.
		/// </summary>
		public Color calculateXorColor(Color color) {
			return Color.FromArgb(color.A,
				color.R ^ backgroundColor.R,
				color.G ^ backgroundColor.G,
				color.B ^ backgroundColor.B);
		}

		/// <summary>
		/// Shrinks the client rectangle to the drawable area. The horizontal scrollbar height is
		/// always taken off, the vertical scrollbar width only when that bar is visible, and the
		/// rulers move the origin when shown. For an 800x600 client, 17 px scrollbars and 20 px
		/// rulers, the result is X=20, Y=20, W=763, H=563.
		/// </summary>
		private Rectangle getTrimmedClientRectangle() {
			Rectangle clientRectangle = ClientRectangle;

			if(IsVertScrollbarVisible()) {
				clientRectangle.Width -= SystemInformation.VerticalScrollBarWidth;
			}
			clientRectangle.Height -= SystemInformation.HorizontalScrollBarHeight;

			if(displayRuler) {
				int rulerWidth = verticalRuler.getDefaultWidth();
				clientRectangle.X += rulerWidth;
				clientRectangle.Width -= rulerWidth;
				int rulerHeight = horizontalRuler.getDefaultHeight();
				clientRectangle.Y += rulerHeight;
				clientRectangle.Height -= rulerHeight;
			}

			return clientRectangle;
		}

		public PrinterSettings getPrinterSettings() {
			return printerSettings;
		}

		public bool ReadOnly {
			get {
				return false;
			}
		}

		/// <summary>
		/// ReadOnly always returns false, so this is false as well.
		/// </summary>
		public bool ReadMode {
			get {
				if(ReadOnly) return true;
				return false;
			}
		}

		#endregion
		#region Control Members
		/// <summary>
		/// Wraps Control.Capture, the mouse capture of this control.
		/// </summary>
		bool ReportCapture {
			get {
				return Capture;
			}
			set {
				Capture = value;
			}
		}
		#endregion
		#region Event methods
		/// <summary>
		/// The handler is copied to a local before the null check, so a handler removed between the
		/// check and the call cannot cause a null invocation.
		/// </summary>
		private void OnLayoutChanged() 
		{
            if (m_changeNotificationBlockCount > 0)
            {
                return;
            }

			EventHandler layoutChanged = LayoutChanged;
			if(layoutChanged != null) layoutChanged(this,EventArgs.Empty);
		}
		#endregion
		/// <summary>
		/// These accessors need an index from 0 to reportElements.Length-1, and reportElements
		/// exists only after createInteractors has run.
		/// </summary>
		private ReportElement getReportElement(int index) {
			return reportElements[index];
		}
		private ElementEditData getElementEditData(int index) {
			return reportElements[index].elementEditData;
		}
		private ReportViewer.ElementViewData getElementViewData(int index) {
			return reportElements[index].elementViewData;
		}
		/// <summary>
		/// On disposing, it disposes each edit element and the viewer, and detaches the Move
		/// handler from every ancestor recorded by addToParentHierarchy. The bitmap handle is
		/// released on both the Dispose and the finalizer path.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if(disposing) {
				for(int i = 0; i<reportElements.Length; i++) {
					ReportEditElement element = getElementEditData(i).editElement;
					if(element != null) element.Dispose();
				}
				while(parentHierarchy.Count>0) {
					Control c = (Control)parentHierarchy[0];
					parentHierarchy.RemoveAt(0);
					// A new delegate instance removes the old one, because delegate equality
					// compares target and method.
					c.Move -= new EventHandler(OnParentHierarchyMove);
				}
				isSubscribingToParents = false;
				viewer.Dispose();
			}
			deleteAllocatedBitmap();
			base.Dispose(disposing);
		}

		/// <summary>
		/// Subscribes to Move on this control and every ancestor found at call time, so moving any
		/// container raises OnParentHierarchyMove. The flag stops a second subscription, and
		/// Dispose clears it.
		/// </summary>
		private void addToParentHierarchy() {
			if(isSubscribingToParents) return;
			for(Control c = this; c!=null; c=c.Parent) {
				c.Move+=new EventHandler(OnParentHierarchyMove);
				parentHierarchy.Add(c);
			}
			isSubscribingToParents = true;
		}

		/// <summary>
		/// Builds one processor per registered type through reflection. If a type lacks the
		/// constructor or the constructor throws, the exception goes to Unexpected.exception and
		/// the loop moves on to the next type.
		/// </summary>
		private void createProcessors() {
			Type[] constructorParms = new Type[] {typeof(ReportEditor)};
			object[] parms = new object[] {this};
			for(int i = 0; i<groupCommandProcessorClasses.Length; i++) {
				try {
					Type classType = groupCommandProcessorClasses[i];
					ConstructorInfo constructor = classType.GetConstructor(constructorParms);
					object groupCommandProcessorObject = constructor.Invoke(parms);
		    GroupCommandProcessor groupCommandProcessor = (GroupCommandProcessor) groupCommandProcessorObject;
		    groupCommandProcessors = ArrayUtilities.Add(groupCommandProcessors,groupCommandProcessor);
		    // If more than one GraphCommandProcessor is registered, the last one built is the one
		    // kept here.
		    if (groupCommandProcessor is GraphCommandProcessor)
		        m_graphCommandProcessor = (GraphCommandProcessor)groupCommandProcessor;
				}
				catch(Exception e) {
					Unexpected.exception(e);
				}
			}
		}
	#region Interactors and Dependencies		

		/// <summary>
		/// Links element index with the viewer's data at the same index, so both lists must have
		/// the same order and length. The ContainerImpl is shared by the interactor and the edit
		/// element, and editElement is set only when the viewer has a view element.
		/// </summary>
		private void CreateInteractor(int index)
		{
			ReportElement reportElement = this.getReportElement(index);
            reportElement.index = index;
            ElementEditData editData = reportElement.elementEditData;
			ContainerImpl containerImpl = new ContainerImpl(this,reportElement);
			editData.container = containerImpl;
			ReportViewer.ElementViewData viewData = viewer.getElementViewData(index);
			reportElement.elementViewData = viewData;
			editData.layoutObjectInteractor = viewData.layoutObjectViewer.getInteractor(containerImpl);
			if(viewData.reportViewElement!=null)
				editData.editElement = viewData.reportViewElement.getEditElement(containerImpl);
		}

		/// <summary>
		/// Sizes reportElements from the manager's count, then resolves dependencies, layout and
		/// transform in that order, since layout and transform work on the interactors made here.
		/// </summary>
		private void createInteractors()
		{
			int numObjects = reportManager.getNumLayoutObjects();
			this.reportElements = new ReportElement[numObjects];
			for(int index = 0; index<numObjects; index++) {
				this.reportElements[index] = new ReportElement();
				this.reportElements[index].elementEditData = new ElementEditData();
				CreateInteractor(index);
			}
			updateDependencies();
			updateLayout();
			updateTransform();
		}

		/// <summary>
		/// Shows page 0 in both viewer and page selector, sets the vertical transform offsets and
		/// fits the page width to the window.
		/// </summary>
		private void PerformInitialZoom() {
			TransformXY transform = viewer.Transform;
			transform.denominatorOffsetY = -horizontalRuler.getDefaultHeight();
			transform.offsetY = ZOOM_EXTENT_MARGIN;
			viewer.Transform = transform;
			viewer.IndexPage = 0;
			pageSelector.CurrentPage = 0;
			zoomWidthToWindow();
		}

		/// <summary>
		/// Runs one layout pass so that Trim sees current geometry, then trims each element in
		/// index order.
		/// </summary>
		private void PerformInitialTrim() {
			updateLayout();
			for(int index = 0; index<this.reportElements.Length; index++) {
				Trim(index);
			}			
		}

		private int findViewObject(String name) {
			return reportManager.findLayoutObject(name);
		}

		/// <summary>
		/// First empties every non-empty inverse list, then rebuilds from each interactor's
		/// dependency names. Names that do not resolve are skipped. Only
		/// LayoutInteractorIndexReference targets record the dependent in their inverse list: if
		/// element 3 depends on "title" at index 0, element 0's list gains a reference to 3.
		/// </summary>
		private void updateDependencies() {
			for(int index = 0; index<this.reportElements.Length; index++) {
				ElementEditData editData = getElementEditData(index);
				if(editData.inverseDependencies.Count>0) {
					editData.inverseDependencies = new ArrayList();
				}
			}
			for(int index = 0; index<this.reportElements.Length; index++) {
				ElementEditData editData = getElementEditData(index);
                LayoutObjectInteractor lo = getLayoutObjectInteractor(index);
				String[] dependencies = lo.getDependencies();
				if(dependencies.Length>0) {
					LayoutInteractorReference reference = new LayoutInteractorIndexReference(this,index);
					ArrayList lorList = new ArrayList();
					for(int i=0;i<dependencies.Length;i++) {
						LayoutInteractorReference lor = FindInteractorRef(dependencies[i]);
						if(lor!=null) {
							lorList.Add(lor);
							if(lor is LayoutInteractorIndexReference) {
								int dependsIndex = ((LayoutInteractorIndexReference)lor).Index;
								ElementEditData ed2 = getElementEditData(dependsIndex);
								ed2.inverseDependencies.Add(reference);
							}
						}
					}
					// The forward array is replaced only when the interactor lists at least one
					// dependency name.
					editData.dependencies = (LayoutInteractorReference[])lorList.ToArray(typeof(LayoutInteractorReference));
				}
				// Sub-interactor dependencies feed only the target's inverse list; no forward
				// array is kept for them.
				LayoutObjectInteractor[] subInteractors = editData.subInteractors;
				if(subInteractors!=null) {
					for(int i = 0; i<subInteractors.Length; i++) {
						LayoutObjectInteractor subInteractor = subInteractors[i];
						String[] subDependencies = subInteractor.getDependencies();
						if(subDependencies.Length==0) continue;
						LayoutInteractorReference reference = new SubLayoutInteractorReference(this,index,subInteractor);
						for(int j = 0; j<subDependencies.Length; j++) {
							LayoutInteractorReference refDep = FindInteractorRef(subDependencies[j]);
							if(refDep is LayoutInteractorIndexReference) {
								int dependsIndex = ((LayoutInteractorIndexReference)refDep).Index;
								ElementEditData ed2 = getElementEditData(dependsIndex);
								ed2.inverseDependencies.Add(reference);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Splits at the first dot: "chart.axis.x" looks up element "chart" and asks its edit
		/// element for "axis.x". It returns null only when the element name is unknown, and a
		/// dotted path without an edit element still gives a reference holding a null
		/// sub-interactor.
		/// </summary>
		internal LayoutInteractorReference FindInteractorRef(String pathInteractor) {
			int index = pathInteractor.IndexOf('.');
			String element = index>=0 ? pathInteractor.Substring(0,index) : pathInteractor;
			int viewIndex = findViewObject(element);
			if(viewIndex<0) return null;
			if(index>=0) {
				string sub = pathInteractor.Substring(index+1);
				ReportEditElement editElement = getEditElement(viewIndex);
				LayoutObjectInteractor subInteractor = editElement!=null ? editElement.GetSubInteractor(sub) : null;
				return new SubLayoutInteractorReference(this,viewIndex,subInteractor);
			} else {
				return new LayoutInteractorIndexReference(this,viewIndex);
			}
		}

		/// <summary>
		/// Uses the same first-dot split as FindInteractorRef, but returns the interactor itself
		/// rather than a reference.
		/// </summary>
		internal LayoutObjectInteractor FindInteractor(String pathInteractor) {
			int index = pathInteractor.IndexOf('.');
			String element = index>=0 ? pathInteractor.Substring(0,index) : pathInteractor;
			int viewIndex = findViewObject(element);
			if(viewIndex<0) return null;
			if(index>=0) {
				String sub = pathInteractor.Substring(index+1);
				ReportEditElement editElement = getEditElement(viewIndex);
				LayoutObjectInteractor subInteractor = editElement.GetSubInteractor(sub);
				return subInteractor;
			} else {
				return getLayoutObjectInteractor(viewIndex);
			}
		}

		/// <summary>
		/// Returns false as soon as a top-level element name in a dependency path is not found. For
		/// a dotted path such as "chart.axis", the sub-path is verified as well, and false is
		/// returned at once if that check fails; otherwise later entries are examined. Returns
		/// true when the list is empty.
		/// </summary>
		private bool FindAllDependencies(LayoutObjectInteractor interactor) {
			String[] dependencies = interactor.getDependencies();
			foreach(String pathInteractor in dependencies) {
				int index = pathInteractor.IndexOf('.');
				String element = index>=0 ? pathInteractor.Substring(0,index) : pathInteractor;
				int viewIndex = findViewObject(element);
				if(viewIndex<0) return false;
				if(index>=0) {
					String sub = pathInteractor.Substring(index+1);
					ReportEditElement editElement = getEditElement(viewIndex);
					if(editElement==null || !editElement.VerifyDependency(sub)) return false;
				} 
			}
			return true;
		}

		/// <summary>
		/// Walks elements from last to first and restarts from the end after any change that can
		/// shift indices: a new manager modification count, a removed element or a removed
		/// sub-interactor. At most one sub-interactor is removed per pass. An element's own
		/// verifyDependencies runs only when none of its sub-interactors was removed.
		/// </summary>
		public void verifyDependencies() {
			int mod = reportManager.ModificationCount;
			int i = reportElements.Length;
			while(--i>=0) {
				if(mod!=reportManager.ModificationCount) {
					mod = reportManager.ModificationCount;
					i = reportElements.Length;
					continue;
				}
				ElementEditData editData = getElementEditData(i);
				LayoutObjectInteractor interactor = getLayoutObjectInteractor(i);
				if(!FindAllDependencies(interactor)) {
					removeLayoutObject(i);
					i = reportElements.Length;
				} else {
					LayoutObjectInteractor[] subInteractors = editData.subInteractors;
					bool isSubInteractorRemoved = false;
					for(int j = 0; subInteractors!=null && j<subInteractors.Length; j++) {
						LayoutObjectInteractor subInteractor = subInteractors[j];
						if(subInteractor is IRemovableInteractor) {
							if(!FindAllDependencies(subInteractor)) {
								// The border is hidden before the sub-interactor removes itself.
								subInteractor.setBorderVisible(false);
								IRemovableInteractor removableInteractor = (IRemovableInteractor)subInteractor;
								removableInteractor.Remove();
								isSubInteractorRemoved = true;
								break;
							}
						}
					}
					if(isSubInteractorRemoved) {
						i = reportElements.Length;
					} else {
						interactor.verifyDependencies();
					}
				}
			}
		}
				
	#endregion
	#region Modification update methods
		
		/// <summary>
		/// Updates the interactor first, then the view element's layout, then its transform from
		/// the viewer's current transform.
		/// </summary>
		private void updateObjectLayout(int index)
		{
			LayoutObjectInteractor interactor = getElementEditData(index).layoutObjectInteractor;
			interactor.updateLayout();
			ReportViewer.ElementViewData viewData = getElementViewData(index);
			if(viewData.reportViewElement!=null) {
				viewData.reportViewElement.updateLayout(viewData.layoutObject);
				viewData.reportViewElement.updateTransform(viewer.Transform);
			}
		}

		private void updateToolFormPosition() {
			if(currentToolForm!=null) {
				if(indexToolFormRootObject!=-1) {
					positionFormNearObject(currentToolForm,indexToolFormRootObject,expectedToolFormOrigin);
				} 
			}
		}

		/// <summary>
		/// The viewer updates before the elements so they see its new state. Marking the logical
		/// view rectangle invalid forces getLogicalView to recompute it, and the tool form moves
		/// last, after positions have settled.
		/// </summary>
		private void updateLayout()
		{
			viewer.updateLayout();
			for(int index = 0; index<this.reportElements.Length; index++)
			{
				updateObjectLayout(index);
			}
			isLogicalViewRectangleValid = false;
			getLogicalView();
			updateToolFormPosition();
		}

		/// <summary>
		/// Same as updateLayout but without per-element layout, for zoom or scroll changes that
		/// leave geometry alone.
		/// </summary>
		private void updateTransform()
		{
			viewer.updateTransform();
			isLogicalViewRectangleValid = false;
			getLogicalView();
			updateToolFormPosition();
		}
	#endregion
	#region Button handling methods, with helper methods
		internal LayoutObjectInteractor getLayoutObjectInteractor(int index) {
			return getElementEditData(index).layoutObjectInteractor;
		}

		/// <summary>
		/// Linear search by layout object; returns -1 when no element holds it.
		/// </summary>
		internal int FindLayoutLayoutObject(LayoutObject layoutObject) {
			for(int index = 0; index<this.reportElements.Length; index++) {
				ReportElement re = reportElements[index];
				if(re.elementViewData.layoutObject==layoutObject) return index;
			}
			return -1;
		}

		private ReportEditElement getEditElement(int index) {
			return getElementEditData(index).editElement;
		}

		protected internal TransformXY getTransformXY() {
			return viewer.Transform;
		}

		#endregion

		internal void addMarker(Marker marker) {
			activeMarkers.Add(marker);
		}

		private PaperSetupSnappable[] horizontalPaperSetupSnappables;
		private PaperSetupSnappable[] verticalPaperSetupSnappables;

		/// <summary>
		/// Starts from the paper grown by the margin on every side, plus the shadow offset on the
		/// right and bottom. For paper (0,0,210,297), X and Y become -margin and the width
		/// 210+2*margin+shadow X. It then includes each valid zoom rectangle and the visible
		/// window, inset by 1 pixel per side.
		/// </summary>
		bool calculateWorkArea(bool contain)
		{
			bool hadWorkAreaRectangle = hasWorkAreaRectangle;
			RectangleD oldWorkAreaRectangle = workAreaRectangle;

			workAreaRectangle = paperRectangle;
			workAreaRectangle.X-= ZOOM_EXTENT_MARGIN;
			workAreaRectangle.Y-= ZOOM_EXTENT_MARGIN;
			workAreaRectangle.Width+=2*ZOOM_EXTENT_MARGIN + paperShadowOffset.X;
			workAreaRectangle.Height+=2*ZOOM_EXTENT_MARGIN + paperShadowOffset.Y;
			hasWorkAreaRectangle = true;

			for(int i = 0; i<reportElements.Length; i++) {
				RectangleDEx zoomRect = getLayoutObjectInteractor(i).getZoomRectangle();
				if(zoomRect.Valid)
					RectangleDUtil.includeIn(ref workAreaRectangle,(RectangleD)zoomRect);
			}

			TransformXY transform = viewer.Transform;
			Rectangle trimmedClientRectangle = getTrimmedClientRectangle();
			const int LITTLE_OFFSET = 1;
			double d_minX = transform.InverseTransformX(trimmedClientRectangle.X+LITTLE_OFFSET);
			double d_minY = transform.InverseTransformY(trimmedClientRectangle.Y+LITTLE_OFFSET);
			double d_maxX = transform.InverseTransformX(trimmedClientRectangle.X+trimmedClientRectangle.Width-LITTLE_OFFSET);
			double d_maxY = transform.InverseTransformY(trimmedClientRectangle.Y+trimmedClientRectangle.Height-LITTLE_OFFSET);
			RectangleD windowRectangle = new RectangleD(d_minX,d_minY,d_maxX-d_minX,d_maxY-d_minY);
			RectangleDUtil.includeIn(ref workAreaRectangle,windowRectangle);

			// The first call always reports a change, since there is no earlier rectangle to
			// compare with.
			if(!hadWorkAreaRectangle) return true;

			if(contain) {
				// With contain set, the new rectangle is clamped against the previous one before
				// the comparison.
				RectangleDUtil.clampAbsolute(ref workAreaRectangle,oldWorkAreaRectangle);
			}

			return !workAreaRectangle.Equals(oldWorkAreaRectangle);
		}
        
        /// <summary>
        /// Scrollbars are touched only when the work area actually changed.
        /// </summary>
        void updateWorkArea(bool contain)
		{
			bool isUpdated = calculateWorkArea(contain);
			if(isUpdated) {
				updateScrollbarPosition(contain);
			}
		}

		/// <summary>
		/// Draws borders only for elements on the viewer's current page. The view transform is set
		/// again before each paintBorder so each painter starts from it whatever the last one left,
		/// and once more at the end.
		/// </summary>
		private void drawSelection(Graphics g, RectangleD clipRect)
		{
			// NEW: paint border of all objects TO GET A BETTER VIEW
			for(int index = 0; index<reportElements.Length; index++) {
				ReportViewer.ElementViewData viewData = viewer.getElementViewData(index);
				if(viewData.layoutObjectViewer.IndexPage!=viewer.IndexPage) continue;
				ElementEditData editData = getElementEditData(index);
				LayoutObjectInteractor layoutInteractor = editData.layoutObjectInteractor;
				viewer.imposeCurrentTransform(g);
				layoutInteractor.paintBorder(g,clipRect);
				LayoutObjectInteractor[] subInteractors = editData.subInteractors;
				if(subInteractors!=null) {
					for(int i = 0; i<subInteractors.Length; i++) {
						LayoutObjectInteractor subInteractor = subInteractors[i];
						viewer.imposeCurrentTransform(g);
						subInteractor.paintBorder(g,clipRect);
					}
				}
			}
			viewer.imposeCurrentTransform(g);
		}

		private double xToPixel(double xLogical) {
			return viewer.Transform.TransformX(xLogical);
		}

		private double yToPixel(double yLogical) {
			return viewer.Transform.TransformY(yLogical);
		}

		/// <summary>
		/// horizontal picks the X mapping, otherwise Y.
		/// </summary>
		private double toPixel(double logical, bool horizontal) {
			if(!horizontal) return yToPixel(logical);
			return xToPixel(logical);
		}

		private double xToLogical(int xPix) {
			return viewer.Transform.InverseTransformX(xPix);
		}

		private double yToLogical(int yPix) {
			return viewer.Transform.InverseTransformY(yPix);
		}

		/// <summary>
		/// horizontal picks the X inverse mapping, otherwise Y; input is in whole pixels.
		/// </summary>
		private double toLogical(int pix, bool horizontal) {
			if(!horizontal) return yToLogical(pix);
			return xToLogical(pix);
		}
		
        #region Private Members

		/// <summary>
		/// Reusable scratch objects, kept as fields so they need not be made again on each use.
		/// </summary>
		private Point tmpPoint1 = new Point();
		private TransformXY tmpTransform = new TransformXY(0,0,0,0);
		private Rectangle tmpRectangle = new Rectangle();

		
		/// <summary>
		/// Fixed-size arrays reused for a single selected reference and for an empty selection.
		/// </summary>
		private LayoutInteractorReference[] tmpRefSingleSelectedObject = new LayoutInteractorReference[1];
		private LayoutInteractorReference[] tmpRefNoSelectedObject = new LayoutInteractorReference[0];
		private LayoutObjectInteractor[] tmpInteractorArray = new LayoutObjectInteractor[1];
        private LayoutObjectInteractor[] tmpHitInteractors = new LayoutObjectInteractor[0];
		private LayoutInteractorEnumeration tmpHitInteractorEnum = new LayoutInteractorEnumeration();
		private LayoutInteractorReference[] tmpHitInteractorRefs = new LayoutInteractorReference[0];
		private LayoutInteractorIndexReference[] tmpHitIndexRefs = new LayoutInteractorIndexReference[0];
		private SubLayoutInteractorReference[] tmpHitSubRefs = new SubLayoutInteractorReference[0];
		private LayoutInteractorRefEnumeration tmpHitInteractorRefEnum = new LayoutInteractorRefEnumeration();
		private CommandUpdater tmpCommandUpdater = new CommandUpdater();
		private Region tmpScrollInvalidationRegion = new Region();
		private GaltaVan.UI.Margins tmpZoomMargins = new GaltaVan.UI.Margins();
		private ArrayList tmpVector = new ArrayList();

		#endregion
		#region Mouse and keyboard eventhandling

		/// <summary>
		/// Button state and the press position both in pixels and in logical units, recorded at
		/// mouse down.
		/// </summary>
		private bool isLeftMouseButtonDown = false;
		private bool isRightMouseButtonDown = false;
		private Point leftMouseDownPosition = new Point();
		private PointD leftMouseDownLogicalPosition;
		private Point rightMouseDownPosition = new Point();
		private PointD rightMouseDownLogicalPosition;

		private Rectangle currentRubberBox;
		private bool hasRubberBox = false;

		#endregion

		private bool isRubberBoxing = false;

		private LayoutInteractorReference refMouseCapture = null;
		private int nMouseCapture = 0;

		/// <summary>
		/// Cache of the visible area in logical units; updateLayout and updateTransform clear the
		/// flag and recompute it at once.
		/// </summary>
		private RectangleD logicalViewRectangle;
		private bool isLogicalViewRectangleValid = false;
		
		/// <summary>
		/// A cached pairing of one interactor with its edit element.
		/// </summary>
		LayoutObjectInteractor cachedGetEditElementInteractor = null;
		ReportEditElement cachedGetEditElementElement = null;

		Brush testBrushBlack = new SolidBrush(Color.Black);
		Brush testBrushRed = new SolidBrush(Color.Red);
		Brush testBrushWhite = new SolidBrush(Color.White);

        #region Delegates
		#region Events
		private event SubInteractorSetEventHandler SubInteractorSetSwapped;
		internal event EventHandler LayoutChanged;
		#endregion

		#region Method pickers
		private IPickListener pickListener = null;
        #endregion

		/// <summary>
		/// Scratch references built in init with INDEX_RELATIVE_NONE, so they point at no element
		/// until set.
		/// </summary>
		private LayoutInteractorIndexReference tmpLayoutInteractorIndexReference = null;
		private SubLayoutInteractorReference tmpSubLayoutInteractorReference = null;
        #endregion
    }
}
