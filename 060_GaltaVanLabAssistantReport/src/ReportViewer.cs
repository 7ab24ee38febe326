namespace GaltaVan.LabAssistant.Report
{
	using System;
	using gdi = System.Drawing; // Branch of System.Drawing namespace
	using System.Collections;
	using GaltaVan;
	using GaltaVan.Drawing;
	using GaltaVan.Util;
	using GaltaVan.UI;
	using GaltaVan.UI.Plots;
	using GaltaVan.LabAssistant.Core;
	using GaltaVan.LabAssistant.Analysis;
	using GaltaVan.WinInterop;
	
	/// <summary>
	/// Each layout object of the report manager has one ElementViewData here, kept at the same
	/// index, so every listener callback must update elementViewDatas in step with the manager.
	/// </summary>
	public class ReportViewer : IDisposable
	/*
		corresponds to model ReportManager
	 */
	{
		/// <summary> 
		/// References to IDisposable objects.
		/// </summary> 
		
		private LowLevelReportManager reportManager;
		private GaltaVan.Drawing.IMetricsGraphicsProvider metricsGraphicsCreator;
		
		/*
			The other objects connected to this viewer, one per layout object.
		 */
		
		public const double DefaultShadowVectorAngle = 60.0;   // degrees	
		
		/// <summary>
		/// Indexed in parallel with reportManager's layout objects; insert, remove and move events
		/// keep the two orders identical.
		/// </summary>
		private ReportViewer.ElementViewData[] elementViewDatas;
		private ReportListener reportListener;
		private int indexPage;
		/// <summary>
		/// Cleared whenever Transform or IndexPage changes; draw re-applies planarTransform to the
		/// current page's elements before painting when it is false.
		/// </summary>
		private bool isTransformUpdated;
		
		/// <summary>
		/// Starts as the scale that turns the unit of UnitUtil.fromPixels back into pixels, with
		/// zero offsets.
		/// </summary>
		private TransformXY planarTransform = new TransformXY(1.0 / UnitUtil.fromPixels(1.0), 0.0, 1.0 / UnitUtil.fromPixels(1.0), 0.0);
		private TransformXY publicTransform = new TransformXY();
		private gdi.Point coordinateOrigin = new gdi.Point();
		/// <summary>
		/// Unit vector at DefaultShadowVectorAngle; at 60 degrees it is about (0.5, 0.866).
		/// </summary>
		private PointD shadowVector = new PointD(Math.Cos(DefaultShadowVectorAngle * Math.PI / 180.0),
												 Math.Sin(DefaultShadowVectorAngle * Math.PI / 180.0));
		
		/// <remarks>
		///   Whenever adding members to this class be sure to check whether additional members should
		///   also be added to the ElementViewData class, which connects views to the finalized layout.
		/// </remarks>
		internal class ElementViewData
		{	
			/// <summary>
			/// Refreshed from the manager by index in updateLayout, so it follows moves even if set
			/// earlier.
			/// </summary>
			internal LayoutObject layoutObject;
			internal LayoutObjectViewer layoutObjectViewer;
			internal ReportViewElement  reportViewElement;
			/// <summary>
			/// draw skips elements with this set.
			/// </summary>
			internal bool isHidden;  // Used to temporarily display anchors as hollow. Not very suitable for a new design.
	
			internal Container  container;
			
			internal ElementViewData(ReportViewer parent)
			{
				// Each element owns its own Container, so viewers can reach both the parent and
				// their own element data.
				container = new Container(parent, this);
			}
	
		}
		
		internal class Container : ViewerContainer
		{
			ReportViewer parent;
			ElementViewData elementViewData;
			
			internal Container(ReportViewer parent, ElementViewData elementViewData)
			{
				this.parent = parent;
				this.elementViewData = elementViewData;
			}
			
			/// <summary> 
			/// Find a LayoutObjectViewer object, which has the specified name.
			/// </summary> 
			/// <param name="name">
			/// A <see cref='string'/> that specifies the name of the LayoutObject.
			/// </param>
			public LayoutObjectViewer findLayoutObjectViewer(string name)
			{
				int i;
				
				// A negative index means no layout object has that name, and null is returned.
				i = parent.reportManager.findLayoutObject(name);
				if (i < 0)
				  return null;
				
				return parent.getElementViewData(i).layoutObjectViewer;
			}
			
			/// <summary> 
			/// Find the viewer of the specified layoutObject.
			/// </summary> 
			/// <param name="layoutObject">
			/// A <see cref='LayoutObject'/> to find viewer for.
			/// </param>
			public LayoutObjectViewer findLayoutObjectViewer(LayoutObject layoutObject)
			{
				return parent.getLayoutObjectViewer(layoutObject);
			}
			
			/// <summary> 
			/// Find a ReportViewElement object, which has the specified name.
			/// </summary> 
			/// <param name="name">
			/// A <see cref='string'/> that specifies the name of the LayoutObject.
			/// </param>
			public ReportViewElement findElementViewer(string name)
			{
				int i;
				
				i = parent.reportManager.findLayoutObject(name);
				if (i < 0)
					return null;
			
				return parent.getElementViewData(i).reportViewElement;
			}
			
			/// <summary>
			/// The vector which is used to define the virtual light source relative to
			/// viewer coordinates. It defaults to the angle defined by DefaultShadowVectorAngle which
			/// represents an angle on the viewer and printer that looks like an ordinary light source
			/// from above.
			/// </summary> 
			public PointD ShadowVector {
				get {
						return parent.shadowVector;
				}
			}
			
			public LayoutObjectViewer getLayoutObjectViewer()
			{
				return elementViewData.layoutObjectViewer;
			}
			
			public ReportViewElement getViewElement()
			{
				return elementViewData.reportViewElement;
			}
			
			public HybridGraphics CreateMetricsGraphics()
			{
				HybridGraphics g;
				
				// Unlike the parent's method, this one also applies the current planar transform,
				// so callers measure in the same coordinates the element is drawn in.
				g = parent.CreateMetricsGraphics();
				g.PageUnit = System.Drawing.GraphicsUnit.Millimeter;
				g.PageScale = 1.0f;
				
				parent.imposeCurrentTransform(g);
				
				return g;
			}
		}
		
		private class ObjectAndContainer
		{	
			internal object _object;
			internal Container  container;
			
			internal ObjectAndContainer(object _object, Container container)
			{
				this._object = _object;
				this.container = container;
			}
		}
		
		/* listenes for changes from reportLayout */
		private class ReportListener : LowLevelReportManager.ReportListener, IEventListener
		{
			ReportViewer parent;
			
			internal ReportListener(ReportViewer parent)
			{
				this.parent = parent;
			}

			/// <summary>
			/// A LayoutObject has been inserted in the report layout.
			/// </summary>
			/// <param name='layoutObject'>The LayoutObject that was added.</param>
			/// <param name='index'>The position at which the LayoutObject was inserted.</param>
			public void layoutObjectInserted(LayoutObject layoutObject, int index)
			{	
				ElementViewData ev;
				
				ev = new ReportViewer.ElementViewData(parent);
				// The new entry must sit at the same index the manager used, or every later index
				// would point at the wrong element.
				parent.elementViewDatas = (ReportViewer.ElementViewData[])(object)ArrayUtilities.Insert(ev, index, parent.elementViewDatas);
				
				// createViewer reads elementViewDatas[index], so the insertion must come first.
				parent.createViewer(index);
				
				// Every viewer is initialized again, since the new element can affect viewers that
				// look others up by name.
				parent.initializeViewers();
			}

			/// <summary>
			/// A LayoutObject is about to be removed from the report layout.
			/// </summary>
			/// <param name='layoutObject'>The LayoutObject that will be removed.</param>
			/// <param name='index'>The position at which the LayoutObject will be removed.</param>
			public void layoutObjectAboutToBeRemoved(LayoutObject layoutObject, int index)
			{	
			}

			/// <summary>
			/// A LayoutObject has been removed from the report layout.
			/// </summary>
			/// <param name='layoutObject'>The LayoutObject that was removed.</param>
			/// <param name='index'>The position from which the LayoutObject was removed.</param>
			public void layoutObjectRemoved(LayoutObject layoutObject, int index)
			{
				// The other entries shift down one place, the same way the manager's list does.
				parent.elementViewDatas = (ReportViewer.ElementViewData[])(object)ArrayUtilities.RemoveAt(parent.elementViewDatas, index);
				
				parent.initializeViewers();
			}

			public void LayoutObjectAboutToBeMoved(LayoutObject layoutObject, int indexFrom, int indexDest) {
			}

			public void LayoutObjectMoved(LayoutObject layoutObject, int indexFrom, int indexDest) {
				// Read before the removal, because removing shifts the indices.
				ReportViewer.ElementViewData ev = parent.elementViewDatas[indexFrom];
				ReportViewer.ElementViewData[] elementViewDatas 
					= (ReportViewer.ElementViewData[])(object)ArrayUtilities.RemoveAt(parent.elementViewDatas, indexFrom);
				// indexDest applies to the array after the removal, as happens with a remove
				// followed by an insert.
				elementViewDatas = (ReportViewer.ElementViewData[])(object)ArrayUtilities.Insert(ev, indexDest, elementViewDatas);
				parent.elementViewDatas = elementViewDatas;
				parent.initializeViewers();
			}

			public void PageAdded(int indexNewPage) {
			}

			public void PageDeleted(int indexNewPage) {
			}
		}
		
		private void init()
		{
			this.reportListener = new ReportListener(this);
		}
	
		/// <summary> 
		/// Construct a ReportViewer object using the specified ReportLayout object.
		/// </summary> 
		/// <param name="reportLayout">
		/// The ReportLayout object that the ReportViewer is going to show.
		/// </param>
		/// <param name="metricsGraphicsCreator">
		/// An IMetricsGraphicsProvider object that represents the display. This is used when the viewer
		/// should accurately represent e.g. margins and wrapping at the metrics level of the printed paper.
		/// Normally this should be a Control object.
		/// </param>
		internal ReportViewer(ReportLayout reportLayout, GaltaVan.Drawing.IMetricsGraphicsProvider metricsGraphicsCreator)

			: this(reportLayout, null, metricsGraphicsCreator)
		{
		}
		
		/// <summary> 
		/// Construct a ReportViewer object using the specified ReportLayout object.
		/// </summary> 
		/// <param name="reportLayout">
		/// The ReportLayout object that the ReportViewer is going to show.
		/// </param>
		/// <param name="reportData">
		/// The report data to which to bind the reportLayout.
		/// </param>
		/// <param name="metricsGraphicsCreator">
		/// An IMetricsGraphicsProvider object that represents the display. This is used when the viewer
		/// should accurately represent e.g. margins and wrapping at the metrics level of the printed paper.
		/// Normally this should be a Control object.
		/// </param>
		internal ReportViewer(ReportLayout reportLayout, ReportData reportData, GaltaVan.Drawing.IMetricsGraphicsProvider metricsGraphicsCreator)

			: this(new LowLevelReportManager(reportLayout, reportData), metricsGraphicsCreator)
		{
		}
		
		internal ReportViewer(LowLevelReportManager reportManager, GaltaVan.Drawing.IMetricsGraphicsProvider metricsGraphicsCreator)
		{
			this.reportManager = reportManager;
			this.metricsGraphicsCreator = metricsGraphicsCreator;
			// The listener must exist before it is registered below.
			init();

			// Registered before the array is filled; callbacks arriving during construction would
			// see a null or partial array.
			reportManager.addListener(reportListener);
			
			int count = reportManager.getNumLayoutObjects();
			elementViewDatas = new ElementViewData[count];
			
			for(int ndx = 0; ndx < count; ndx++)
			{
				elementViewDatas[ndx] = new ElementViewData(this);
				createViewer(ndx);
			}
			
			initializeViewers();
		}
		
		/// <summary> 
		/// Releases any system resources that this ReportViewer object has reserved.
		/// </summary> 
		public void Dispose()
		{
			// Only the listener is released; the manager and the graphics provider are not
			// disposed here.
			reportManager.removeListener(reportListener);
		}
		
		internal gdi.Point getCoordinateOrigin()
		{
			return coordinateOrigin;
		}
		
		internal TransformXY Transform
		{
			get
			{
				return publicTransform;
			}
			set
			{
				// Both transforms take a copy of the values, so the caller's object can change
				// later without affecting the viewer.
				planarTransform.Set(value);
				publicTransform.Set(value);
				isTransformUpdated = false;
			}
		}
		
		internal int IndexPage
		{
			get
			{
				return indexPage;
			}
			set
			{
				indexPage = value;
				isTransformUpdated = false;
			}
		}
		
		private HybridGraphics CreateMetricsGraphics()
		{
			// Every graphics object from the provider is set to millimetres at a page scale of 1.
			HybridGraphics g = metricsGraphicsCreator.CreateMetricsGraphics();
			g.PageUnit = System.Drawing.GraphicsUnit.Millimeter;
			g.PageScale = 1.0f;
			
			return g;
		}
		
		internal void setCoordinateOrigin(int x, int y)
		{
			coordinateOrigin.X = x;
			coordinateOrigin.Y = y;
		}
		
		private LayoutObjectViewer createLayoutObjectViewer(LayoutObject layoutObject)
		{
			return LayoutObject.createViewer(layoutObject);
		}
		
		private ReportViewElement createViewElement(LayoutObject layoutObject, DataObject dataObject)
		{
			return LayoutObjectInfo.createViewElement(layoutObject, dataObject);
		}
		
		/// <summary> 
		/// Creates the LayoutObjectViewer and ReportViewElement of the element at the specified index.
		/// </summary> 
		private void createViewer(int index)
		{
			LayoutObject layoutObject = reportManager.getLayoutObject(index);
			ElementViewData ev = elementViewDatas[index];
			
			ev.layoutObject = layoutObject;
			ev.layoutObjectViewer = createLayoutObjectViewer(layoutObject);
			
			// dataObject may be null when no data matches HandledKey; the view element factory
			// receives it as it is.
			DataObject dataObject = reportManager.findDataObject(layoutObject.HandledKey);
			ev.reportViewElement = createViewElement(layoutObject, dataObject);
		}
		
		/// <summary> 
		/// Initializes ElementViewer, LayoutObjectViewers and ReportViewElements.
		/// </summary> 
		private void initializeViewers()
		{
			ArrayList nav;
			
			nav = new ArrayList();
			
			// Backwards, so elements later in the array are initialized first within each pass.
			for(int ndx = elementViewDatas.Length; --ndx >= 0;)
			{
				ElementViewData ed = elementViewDatas[ndx];
				nav.Add(new ObjectAndContainer(ed.reportViewElement, ed.container));
				nav.Add(new ObjectAndContainer(ed.layoutObjectViewer, ed.container));
			}
			
			bool bProgress;
			// Each initialize may fail until other viewers it depends on are ready, so passes
			// repeat while at least one succeeds. Viewers that never succeed are left
			// uninitialized rather than looping forever.
			do
			{
				bProgress = false;
				// Backwards, so RemoveAt does not shift entries still to be visited.
				for(int ndx = nav.Count; --ndx >= 0;)
				{
					ObjectAndContainer oc = (ObjectAndContainer)(nav[ndx]);
					
					object obj = oc._object;
					
					bool bInitialized = false;
					
					if(obj is ReportViewElement)
					{
						bInitialized = ((ReportViewElement)obj).initialize(oc.container);
					}
					
					if(obj is LayoutObjectViewer)
					{
						bInitialized = ((LayoutObjectViewer)obj).initialize(oc.container);
					}
					
					if(bInitialized)
					{
						nav.RemoveAt(ndx);
						bProgress = true;
					}
				}
			}
			while(nav.Count > 0 && bProgress != false);

			// Runs after initialization so the viewers are ready to take the transform and layout.
			updateTransform();
			updateLayout();
		}
		
		/// <summary> 
		/// Fill a rectangle with current pen (required by LayoutObjectViewer).
		/// </summary> 
		internal static void gdiFillRectangle(IntPtr hDC, float left, float top, float width, float height,
												TransformXY transform)
		{
			// Note: Neither FillRectangle nor FillRectangles seems to fill the outermost pixels so that
			// a PatBlt is the most satisfactory way.
			
			int devLeft = DoubleUtilities.Round(transform.TransformX(left));
			int devTop = DoubleUtilities.Round(transform.TransformY(top));
			int devRight =  DoubleUtilities.Round(transform.TransformX(left + width));
			int devBottom =  DoubleUtilities.Round(transform.TransformY(top + height));
			
			// Right minus left after rounding, so the edges of neighbouring fills meet without
			// gaps or overlap.
			Gdi.PatBlt(hDC, devLeft, devTop, devRight - devLeft, devBottom - devTop, Gdi.PATCOPY);
		}

		internal LayoutObject getLayoutObject(int index)
		{
			return reportManager.getLayoutObject(index);
		}
		
		internal ElementViewData getElementViewData(int index)
		{
			return elementViewDatas[index];
		}
		
		public LayoutObjectViewer getLayoutObjectViewer(LayoutObject layoutObject)
		{
			for(int ndx = 0; ndx < elementViewDatas.Length; ndx++)
			{
				ElementViewData ev = elementViewDatas[ndx];
				
				if(ev.layoutObject == layoutObject)
					return ev.layoutObjectViewer;
			}
			
			return null;
		}
		
		/// <summary> 
		/// Initialize and update the ReportViewElements in elementViewDatas.
		/// </summary> 
		internal void updateLayout()
		{
			for(int n = 0; n < elementViewDatas.Length; n++)
			{
				ElementViewData ev = elementViewDatas[n];
				
				ev.layoutObject = reportManager.getLayoutObject(n);
				
				if(ev.reportViewElement != null)
				{
					// Only elements on the current page get a layout update; the others are
					// updated when their page is shown.
					if (ev.layoutObjectViewer.IndexPage == indexPage)
						ev.reportViewElement.updateLayout(ev.layoutObject);
				}
			}
		}
		
		/// <summary> 
		/// Connect the current planar transform to the elements in elementViewDatas that are on the
		/// current page and update these elements.
		/// </summary> 
		internal void updateTransform()
		{
			for(int ndx = 0; ndx < elementViewDatas.Length; ndx++)
			{
				ElementViewData ev = elementViewDatas[ndx];
				
				// layoutObjectViewer is dereferenced here before the null check below, so every
				// element is expected to have a viewer.
				if (ev.layoutObjectViewer.IndexPage == indexPage)
				{
					if(ev.layoutObjectViewer != null)
						ev.layoutObjectViewer.updateTransform(planarTransform);

					if(ev.reportViewElement != null)
						ev.reportViewElement.updateTransform(planarTransform);
				}
			}

			this.isTransformUpdated = true;
		}
		
		/// <summary> 
		/// Change current transformation of the indicated HybridGraphics to the indicated TransformXY.
		/// </summary> 
		internal void imposeTransform(HybridGraphics g, TransformXY transform)
		{
			float dpiX, dpiY;
			
			// Dots per millimetre, e.g. 96 dpi gives 96 / 25.4 ≈ 3.78.
			dpiX = g.DpiX/25.4f;
			dpiY = g.DpiY/25.4f;
			
			gdi.Drawing2D.Matrix m = g.Transform;
            m.Reset();

			// Dividing by dots per millimetre turns the device-pixel scale of the transform into
			// millimetres for PageUnit Millimeter.
			m.Scale((float)transform.scaleX/dpiX, (float)transform.scaleY/dpiY);
			// Prepend applies the offset in input coordinates before scaling, while the Append
			// below shifts by the denominator offset, converted to millimetres, after scaling.
			m.Translate((float)transform.offsetX, (float)transform.offsetY, 
						gdi.Drawing2D.MatrixOrder.Prepend);
			m.Translate(-(float)transform.denominatorOffsetX/dpiX, 
						-(float)transform.denominatorOffsetY/dpiY, 
						gdi.Drawing2D.MatrixOrder.Append);
			
			// The transform above assumes millimetre page units, so they are set again here, first:
			// Mono moves the world transform's offset when the page unit changes after it is set.
			g.PageUnit = System.Drawing.GraphicsUnit.Millimeter;
			g.PageScale = 1.0f;
			g.Transform = m;
		}
		
		/// <summary> 
		/// Change current transformation of the indicated HybridGraphics to the planarTransform.
		/// </summary> 
		internal void imposeCurrentTransform(HybridGraphics g)
		{
			imposeTransform(g, planarTransform);
		}
		
		private void inverseTransformRectangle(GaltaVan.Util.Rect rectIn, out RectangleD rectOut)
		{
			double x, y, width, height;
			
			x = planarTransform.InverseTransformX(rectIn.left);
			y = planarTransform.InverseTransformY(rectIn.top);
			// Width and height come from the transformed corners; with a negative scale they would
			// come out negative.
			width = planarTransform.InverseTransformX(rectIn.right) - x;
			height = planarTransform.InverseTransformY(rectIn.bottom) - y;
			
			rectOut = new RectangleD(x, y, width, height);
		}
		
		/// <summary> 
		/// Draw the whole report using g.
		/// </summary> 
		public void draw(HybridGraphics g, RectangleD paintRect)
		{
			if (!isTransformUpdated)
				updateTransform();
			
			imposeCurrentTransform(g);
			
			for(int ndx = 0; ndx < elementViewDatas.Length; ndx++)
			{
				ElementViewData ev = elementViewDatas[ndx];
				
				if (ev.isHidden)
					continue;
				if (indexPage != ev.layoutObjectViewer.IndexPage)
					continue;
				
				LayoutObjectViewer lv = ev.layoutObjectViewer;
				ReportViewElement ve = ev.reportViewElement;
				
				RectangleDEx rLv = lv.getBoundingRectangle();
				RectangleDEx rVe = (ve != null) ? ve.getBoundingRectangle() : RectangleDEx.Undefined;
				
				RectangleD r;
				
				if(rLv.Valid)
				{
					// The drawn area is the viewer rectangle grown to contain the view element's
					// rectangle, if both are valid.
					r = (RectangleD)rLv;
					if(rVe.Valid)
						RectangleDUtil.includeIn(ref r, (RectangleD)rVe);
				}
				else
				{
					if(!rVe.Valid)
						continue;
					
					r = (RectangleD)rVe;
				}

				// Touching edges count as visible, since the comparisons are strict.
				if(r.Left > paintRect.Right
					|| r.Right < paintRect.Left
					|| r.Top > paintRect.Bottom
					|| r.Bottom < paintRect.Top)
					continue;
			
				lv.preElementDraw(g, paintRect);
				
				if(ve != null)
					ve.Draw(g, paintRect);

				// ve.Draw may change the transform of g, so it is restored before postElementDraw.
				imposeCurrentTransform(g);
				lv.postElementDraw(g, paintRect);
			}
		}
	}
}
