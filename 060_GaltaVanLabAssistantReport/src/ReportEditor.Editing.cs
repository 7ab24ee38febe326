/*
 * Adds, removes, trims, restacks and copies the report's layout objects, and handles pick requests
 * and mode switches for the editor control. Layout objects live in reportManager and are addressed
 * by index, and undoRedoManager records each change so it can be undone. Selections are held as
 * references: an index reference names a top-level element, a sub-reference names an interactor
 * inside a parent element, and both are mapped back to indices before the report manager is
 * changed. Copying draws the selection through a separate ReportViewer into an enhanced metafile
 * measured against the printer, or the screen when there is no printer, and puts it on the
 * clipboard.
 */
#region Using directives

using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Drawing2D; 
using System.Drawing.Imaging;
using System.Drawing.Printing;

using System.ComponentModel.Design;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.Drawing;
using GaltaVan.Drawing.Primitives;
using GaltaVan.Drawing.Requests;
using GaltaVan.UI;

using GaltaVan.Util;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Core.WorkBooks;
using GaltaVan.WinInterop;

using GaltaVan.LabAssistant.Core.DataSets.Helpers;
using GaltaVan.LabAssistant.Core.DataSets;
using GaltaVan.LabAssistant.ResultsCommon;
using GaltaVan.DataSets;

#endregion
namespace GaltaVan.LabAssistant.Report
{
	public partial class ReportEditor : System.Windows.Forms.Control, ReportManipulator
	{
		/// <summary>
		/// Creates an off-screen graphics object, which `realizes' a metafile as
		/// conforming to its resolution.
		/// </summary>
		private class ClipMetricsGraphicsCreator : GaltaVan.Drawing.IMetricsGraphicsProvider
		{
			/// <summary>
			/// One measurement Graphics is created with the instance and reused by every
			/// CreateMetricsGraphics call, so all metrics come from the same reference device as
			/// the copied metafile.
			/// </summary>
			System.Drawing.Graphics measurementGraphics;
			/// <summary>
			/// Null when no printer document can be made; CreateMetaFileReferenceGraphics then
			/// falls back to the control's screen Graphics.
			/// </summary>
			PrintDocument printDocument = CreatePhonyPrintDocument();

			internal ClipMetricsGraphicsCreator(ReportEditor owner)
			{
				measurementGraphics =  owner.CreateMetaFileReferenceGraphics(printDocument); 
			}

			public GaltaVan.Drawing.HybridGraphics CreateMetricsGraphics()
			{
				// Each call wraps the shared measurement Graphics in a new metafile-type
				// HybridGraphics and resets it to millimetres at scale 1.
				GaltaVan.Drawing.HybridGraphics g = new GaltaVan.Drawing.HybridGraphics(measurementGraphics, GraphicsType.Metafile, false);
				g.PageScale = 1.0F;
				g.PageUnit = GraphicsUnit.Millimeter;
				return g;
			}
		}

		/// <summary>
		/// Undo record for a removed layout object; undo puts the captured object back at its old
		/// index.
		/// </summary>
		private class RemovedElement : Undoer
		{
			private ReportEditor owner;
			private int index;
			private LayoutObject layoutObject;

			internal RemovedElement(ReportEditor owner, int index)
			{
				this.owner = owner;
				this.index = index;
				// The object is read at construction, so the deed must be created before the
				// object is removed from reportManager, as removeLayoutObject does.
				layoutObject = owner.reportManager.getLayoutObject(index);
			}

			public void undo(object data)
			{
				owner.insertLayoutObjectAt(layoutObject, index);
			}
		}

		internal partial class LayoutInteractorIndexReference : ReportEditor.LayoutInteractorReference
		{
			private ReportEditor owner;
			/// <summary>
			/// Holds the element rather than a plain integer, so Index returns whatever index that
			/// element holds now; a negative index leaves it unbound.
			/// </summary>
			private ReportEditor.ReportElement reportElement;

			internal LayoutInteractorIndexReference(ReportEditor owner, int index)
			{
				this.owner = owner;
				if (index >= 0)
				{
					reportElement = owner.reportElements[index];
					return;
				}
				reportElement = null;
			}

			internal int Index
			{
				get { return reportElement.index; }
			}

			public LayoutObjectInteractor LayoutObjectInteractor
			{
				// Looked up on every read, so it returns the interactor currently attached to the
				// element's position.
				get { return owner.getElementEditData(Index).layoutObjectInteractor; }
			}

			public ReportEditor.LayoutInteractorReference cloneSelf()
			{
				return new ReportEditor.LayoutInteractorIndexReference(owner, Index);
			}

			public void setIndex(int index)
			{
				if (index >= 0)
				{
					reportElement = owner.reportElements[index];
					return;
				}
				reportElement = null;
			}
		}

		/// <summary>
		/// Distances are converted from twips into the report's logical units once, when the type
		/// is initialised.
		/// </summary>
		static readonly double ZOOM_EXTENT_MARGIN = UnitUtil.fromTwip(300.0);

		static readonly double RTFBOX_HORZ_LOG_SIZE_TRESHOLD = UnitUtil.fromTwip(150);
		static readonly double LEGENDBOX_HORZ_LOG_SIZE_TRESHOLD = UnitUtil.fromTwip(150);

		private void zoomWidthToWindow()
		{
			// The fit-to-window mode is cleared before width mode is set, so the two zoom modes
			// are not active together.
			clearZoomToWindowMode();
			zoomMode = ZOOMMODE_WIDTH;
			currentZoomState = ReportCommand.zoomSetToWidth;
			updateZoom();
		}

		static readonly LayoutObject[] EmptyLayoutObjectArray = new LayoutObject[0];

		private void DoPick(LayoutObjectInteractor interactor)
		{
			// The listener field is cleared before Picked runs, so the callback can start a new
			// pick through PickObject without its new listener being cancelled or overwritten.
			IPickListener pickListenerTemp = pickListener;
			pickListener = null;
			pickListenerTemp.Picked(interactor);
		}

		public void PickObject(IPickListener pickListener)
		{
			// Any pick still pending is cancelled first, so the earlier listener always receives
			// Cancelled before it is replaced.
			AbortPickObject();
			this.pickListener = pickListener;
		}

		public void AbortPickObject()
		{
			if (pickListener != null)
			{
				IPickListener pickListenerTemp = pickListener;
				pickListener = null; // prevents infinite recursion!!
				pickListenerTemp.Cancelled();
			}
		}


		private void insertLayoutObjectAt(LayoutObject layoutObject, int index)
		{
			reportManager.insertLayoutObjectAt(layoutObject, index);
		}

		private int addLayoutObject(LayoutObject layoutObject)
		{
			// Appends by inserting at the current count; with 4 objects the new one gets index 4,
			// which is returned.
			int index = reportManager.getNumLayoutObjects();
			insertLayoutObjectAt(layoutObject, index);
			return index;
		}

		private void onAddUndoableDeed(UndoableAction deed)
		{
			// When a new deed arrives, the previous deed is marked final if it records a box
			// position, and then the layout-changed notification is raised.
			UndoableAction lastDeed = undoRedoManager.peekLastDeed();
			if (lastDeed != null && lastDeed.data is LayoutBoxInteractor.UndoPosition)
				( (LayoutBoxInteractor.UndoPosition) lastDeed.data).isFinal = true;
			OnLayoutChanged();
		}

		
		private void removeLayoutObject(int index)
		{			
			// Unselect the object if it is selected.
			if (HasExclusiveSelection)
			{
				// The exclusive selection is cleared when it is the object being removed, so it
				// never refers to a removed element.
				int selectionIndex = getIndex(RefExclusivelySelectedObject);
				if (selectionIndex == index)
					select(-1);
			}

			// Alert the editdata object that the layout object is being removed.
			object ed = getEditElement(index);
			if (ed is IRemovalListener) 
				((IRemovalListener) ed).ElementRemoved();
			
			// The undo deed is recorded before the removal because RemovedElement copies the
			// object from its index.
			RemovedElement deed = new RemovedElement(this, index);
			undoRedoManager.addDeed(deed);
			reportManager.removeLayoutObject(index);
		}

		private void Trim(int index)
		{
			// Only box interactors can be trimmed; other interactors are ignored.
			LayoutObjectInteractor interactor = getLayoutObjectInteractor(index);
			if (interactor is LayoutBoxInteractor)
			{
				LayoutBoxInteractor boxInteractor = (LayoutBoxInteractor) interactor;

				ReportViewer.ElementViewData data = getElementViewData(index);
				LayoutObject layoutObject = data.layoutObject;
				// The box is trimmed against the data object found by the layout object's key,
				// using a Graphics with no viewer transform applied.
				DataObject dataObject = reportManager.findDataObject(layoutObject.Key);

				using (GaltaVan.Drawing.HybridGraphics g = CreateHybridGraphics())
					boxInteractor.trim(g, dataObject);
			}
		}

		public void trim()
		{
			// Acts only on an exclusive selection; a negative index means there is nothing to
			// trim.
			int index = getIndex(RefExclusivelySelectedObject);
			if (index >= 0)
				Trim(index);
		}
		public void undo()
		{
			undoRedoManager.undo();
			OnLayoutChanged();
		}

		public void redo()
		{
			undoRedoManager.redo();
			OnLayoutChanged();
		}

		/// <summary>
		/// Find the vertical position of the lowest thing in the flow
		/// </summary>
		internal VerticalPosition GetFlowPosition()
		{
			// The search starts at page 0 on the top margin, so a report with no box elements
			// returns that position.
			double topY = reportManager.PaperInfo.topLeftMargin.Y;

			VerticalPosition bestPos = new VerticalPosition(0, topY);
			int numObjects = reportManager.getNumLayoutObjects();

			// For each object ...
			for (int curIndex = 0; curIndex < numObjects; curIndex++)
			{
				// Get the object, and its bounds...
				LayoutObject layoutObject = viewer.getLayoutObject(curIndex);
				// Non-box interactors and boxes with invalid rectangles are skipped; the result is
				// the largest bottom edge as ordered by VerticalPosition's comparison, which
				// carries the page index.
				ReportViewer.ElementViewData elementViewData = viewer.getElementViewData(curIndex);
				LayoutObjectInteractor interactor = getLayoutObjectInteractor(curIndex);

				// Only worry about box elements in the flow
				if (interactor is LayoutBoxInteractor)
				{
					LayoutBoxInteractor boxInteractor = (LayoutBoxInteractor) interactor;

					RectangleDEx elementRectangle = boxInteractor.getElementRectangle();
				
					if (elementRectangle.Valid)
					{
						VerticalPosition vpos = new VerticalPosition(elementViewData.layoutObjectViewer.IndexPage, elementRectangle.Bottom);
						if (vpos > bestPos)
							bestPos = vpos;
					}
				}
			}

			return bestPos;		
		}

		internal VerticalPosition AllocateFlowSpace(double height)
		{
			double topY = reportManager.PaperInfo.topLeftMargin.Y;
			// Usable area ends at the paper height minus the bottom margin; for example extent 297
			// and margin 20 give bottomY 277.
			double bottomY = reportManager.PaperInfo.extent.Y - reportManager.PaperInfo.bottomRightMargin.Y;
			
			// New space starts directly at the lowest box's bottom edge, with no gap added.
			VerticalPosition vpos = GetFlowPosition();
			
			// With vpos.Y 250 and height 20, 270 fits within 277 and the same position is
			// returned; with height 40, 290 does not fit, so the block moves to the top of the
			// next page.
			if (vpos.Y + height <= bottomY)
				return vpos;
			else
			{
				vpos = new VerticalPosition(vpos.IndexPage + 1, topY);
				// At most one page is added, and the position is returned even when height is
				// taller than a whole page.
				if (vpos.IndexPage >= reportManager.NumPages)
					reportManager.AddPage();
				return vpos;
			}
			
		}

		/// <summary>
		/// Create an off-screen graphics object, which `realizes' a metafile as
		/// conforming to its resolution.
		/// </summary>
		
		private System.Drawing.Graphics CreateMetaFileReferenceGraphics(PrintDocument printDocument)
		{
			System.Drawing.Graphics g;
			// A printer measurement Graphics gives metrics at printer resolution; otherwise the
			// control's screen Graphics is used.
			if (printDocument != null)
				g =           printDocument.PrinterSettings.CreateMeasurementGraphics();
			else
				g = CreateGraphics();

			// Units are set to millimetres at scale 1 on both paths, so callers measure in the
			// same units.
			g.PageScale = 1.0f;
			g.PageUnit = GraphicsUnit.Millimeter;

			return g;
		}

		private int[] GetIndexAllSelectedObjects()
		{
			// Converts the selection into distinct top-level element indices; a sub-reference
			// counts as its parent element.
			ReportEditor.LayoutInteractorReference[] refs = this.getAllSelectedObjects();

			Hashtable indexHash = new Hashtable();

			for (int refNum = 0; refNum < refs.Length; refNum++)
			{
				LayoutInteractorReference r = refs[refNum];
				int index = -1;
				if (r is ReportEditor.LayoutInteractorIndexReference)
				{
					ReportEditor.LayoutInteractorIndexReference rr = (ReportEditor.LayoutInteractorIndexReference) r;
					index = rr.Index;
				}
				if (r is ReportEditor.SubLayoutInteractorReference)
				{
					ReportEditor.SubLayoutInteractorReference rr = (ReportEditor.SubLayoutInteractorReference) r;
					index = rr.IndexParentObject;
				}

				// References of other kinds, and negative indices, are dropped.
				if (index >= 0)
				{
					MutableInt im = new MutableInt(index);
					// A Hashtable keyed on MutableInt removes duplicates, so several sub-objects
					// of one parent yield one index.
					if (indexHash[im] == null)
						indexHash.Add(im, im);
				}
			}
			
			// The array follows Hashtable enumeration order, not selection order.
			int[] indexList = new int[indexHash.Count];
			int i = 0;

			// build the array
			foreach (MutableInt key in indexHash.Keys)
				indexList[i++] = key.Value;

			return indexList;
		}

		private static PrintDocument CreatePhonyPrintDocument()
		{
			try
			{
				PrintDocument pd = new System.Drawing.Printing.PrintDocument();
				// The measurement Graphics is created once as a test and disposed; any exception,
				// such as no usable printer, makes the method return null.
				pd.PrinterSettings.CreateMeasurementGraphics().Dispose(); // to prove that this can be done...
				return pd;
			}
			catch (Exception)
			{
				return null;
			}
		}

		public void CopySelection()
		{
			IntPtr hMetaFile = IntPtr.Zero;

			using (GaltaVan.UI.LengthyOperation op = GaltaVan.UI.LengthyOperation.Begin(this))
			{
				// get the PrintDocument for the default printer and
				// use the PrinterResolution for reconstructing the metafile
			PrintDocument printDocument = CreatePhonyPrintDocument();
						
			// This Graphics is the metafile's reference device, so the recorded metafile takes its
			// resolution.
			System.Drawing.Graphics measurementGraphics = CreateMetaFileReferenceGraphics(printDocument);

			try
			{
			IntPtr measurementGraphicsHandle;
			// The HDC stays held until the inner finally releases it, and it is released before
			// the Graphics is disposed in the outer finally.
			measurementGraphicsHandle = measurementGraphics.GetHdc();
			try
			{
				using (System.Drawing.Imaging.Metafile metafile = new Metafile(measurementGraphicsHandle, EmfType.EmfOnly))
				{
				using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(metafile) )
				{

					// Element indices are collected before drawing; an empty selection later
					// leaves bounds invalid and throws.
					int[] indexAllSelected = GetIndexAllSelectedObjects();
					
					using (GaltaVan.Drawing.HybridGraphics hg = new HybridGraphics(g, GraphicsType.Metafile))
					{
					// A separate viewer over the same report manager measures through the
					// printer-based creator, so the on-screen viewer's state is not changed.
					ClipMetricsGraphicsCreator mgc = new ClipMetricsGraphicsCreator(this);
					using (ReportViewer v = new ReportViewer(this.reportManager, mgc))
					{
						int numElement = reportManager.getNumLayoutObjects();
						for (int curElement = 0; curElement < numElement; curElement ++)
						{
							// Every element is hidden first, then only the selected ones are shown
							// again, so the metafile contains just the selection.
							ReportViewer.ElementViewData evd = v.getElementViewData(curElement);
							evd.isHidden = true;
						}

						for (int curElementNum = 0; curElementNum < indexAllSelected.Length; curElementNum ++)
						{
							int element = indexAllSelected[curElementNum];
							ReportViewer.ElementViewData evd = v.getElementViewData(element);
							evd.isHidden = false;
						}
							
						// The union of the selected elements' zoom rectangles gives the area to
						// capture; elements without a valid rectangle add nothing.
						RectangleDEx bounds = RectangleDEx.Undefined;
						int selectionPage = -1;

						/// calculate bounds which include all selected objects
				  
						for (int curElementNum = 0; curElementNum < indexAllSelected.Length; curElementNum ++)
						{
							// Every selected element must be on the page of the first one;
							// otherwise the copy stops with an exception and the clipboard is left
							// untouched.
							int element = indexAllSelected[curElementNum];
							LayoutObjectInteractor interactor = getLayoutObjectInteractor(element);
							RectangleDEx elementBounds = interactor.getZoomRectangle();
							
							if (elementBounds.Valid)
							{
								if (!bounds.Valid)
									bounds = elementBounds;
								else
								{
									RectangleD rr = (RectangleD) bounds;
									RectangleDUtil.includeIn(ref rr, (RectangleD) elementBounds);
									bounds = new RectangleDEx(rr);
								}
							}

							int page = v.getElementViewData(element).layoutObjectViewer.IndexPage;
							if (selectionPage < 0)
								selectionPage = page;
							else if (selectionPage != page)
								throw AllObjectsMustBeOnSamePageException;
						}

						if (! bounds.Valid || selectionPage < 0)
							throw BoundsCouldNotBeDeterminedException;
						v.IndexPage = selectionPage;
						double scale;

						// Resolution is in dots per inch, from the printer when there is one,
						// otherwise a fixed 600.
						if (printDocument != null)
							scale = printDocument.DefaultPageSettings.PrinterResolution.X; //  conversion factor: dots per inch.
						else
						{
							
							scale = (600.0); //  conversion factor: default dots per inch on a LaserJET
						}

						// Converts dots per inch into dots per logical millimetre; at 600 dpi this
						// gives 600 / 25.4, about 23.6, if both conversions use the same unit.
						double xscale = scale * UnitUtil.fromMM(1) / UnitUtil.fromInch(1);
						double yscale = xscale;

						// The transform scales by that factor and offsets by the bounds' top-left
						// corner, so the selection is drawn near the metafile's origin.
						TransformXY transform = new TransformXY(
							xscale, -bounds.Left, yscale, -bounds.Top);
						v.Transform = transform;
						// Layout is updated before the transform so positions are recomputed with
						// the printer-based metrics before drawing.
						v.updateLayout();
						v.updateTransform();

						RectangleD clipRectangle = (RectangleD) bounds;
						hg.PageUnit = GraphicsUnit.Millimeter;
						hg.PageScale = 1.0F;

						// Drawing is clipped to the selection bounds, so parts of the page outside
						// them are not recorded.
						v.draw(hg, clipRectangle);
					}
					}
				}
				
				// The handle is taken only after the recording Graphics has been disposed, because
				// GDI+ completes a metafile only when its recording Graphics is closed.
				hMetaFile = metafile.GetHenhmetafile();
				}
			}
			finally
			{
				measurementGraphics.ReleaseHdc(measurementGraphicsHandle);
			}
			}
			finally
			{
				measurementGraphics.Dispose();
			}

			/// if there is a metafile, then send it to the clipboard
			if (hMetaFile != IntPtr.Zero)
			{

				// The clipboard is emptied and given the enhanced-metafile handle under the
				// standard format id; after SetClipboardData the clipboard owns that handle.
				User.OpenClipboard(this.Handle);
				User.EmptyClipboard();
				User.SetClipboardData(System.Windows.Forms.DataFormats.GetFormat(System.Windows.Forms.DataFormats.EnhancedMetafile).Id, hMetaFile);
				User.CloseClipboard();
			}
			}
		}

		public void deleteObject()
		{

			// Deletion does nothing in read mode or without exactly one selected object.
			if (ReadMode)
				return;
			if (!HasExclusiveSelection) return;

			// Every deed created during the deletion goes into one undo group, so a single undo
			// restores it.
			using (IDisposable undoGroup = undoRedoManager.beginGroup())
			{
				LayoutInteractorReference r = RefExclusivelySelectedObject;

				LayoutObjectInteractor interactor = r.LayoutObjectInteractor;
				
				// A removable interactor gets the first chance to remove itself; the whole layout
				// object is removed only if that does not complete.
				if (interactor is IRemovableInteractor)
				{
					IRemovableInteractor removable = (IRemovableInteractor) interactor;
					if (removable.CanBeRemoved(true))
					{
						/// The problem here is that if the following code is called while the interactor
						/// is running its hideOverlay() function, then we cannot reenter its mainloop()
						/// function.
						/// 
						/// The solution:
						/// redraw the interactor BEFORE removing it from the window.
						bool oldBorderVisible = interactor.setBorderVisible(false); // set border invisible
						// Remove returning false means only part was removed, so the border is
						// restored and the layout object itself is removed below.
						bool ret = removable.Remove();
						if (ret) // returned true only if it was completely removed.
							return;
						if (!ret)
							interactor.setBorderVisible(oldBorderVisible);
					}
				}
				// The index is read again after the interactor's attempt, from the current
				// exclusive selection.
				int index = getIndex(this.RefExclusivelySelectedObject);
				if (index >= 0)
					this.removeLayoutObject(index);

			}
		}

		/// <summary>
		/// Cursors and bitmaps are loaded once from embedded resources and shared by all editor
		/// instances.
		/// </summary>
		private static readonly System.Windows.Forms.Cursor handCursor = GaltaVan.UI.ImageLoader.loadCursorFromResource(
			typeof(ReportEditor), "GaltaVan.LabAssistant.Report.hand.cur");

		private static readonly System.Windows.Forms.Cursor closedHandCursor = GaltaVan.UI.ImageLoader.loadCursorFromResource(
			typeof(ReportEditor), "GaltaVan.LabAssistant.Report.closedhand.cur");

		private static readonly System.Windows.Forms.Cursor zoomCursor = GaltaVan.UI.ImageLoader.loadCursorFromResource(
			typeof(ReportEditor), "GaltaVan.LabAssistant.Report.zoom.cur");

		private static readonly System.Drawing.Bitmap anchorMaskBitmap = GaltaVan.UI.ImageLoader.loadBitmapFromResource(
			typeof(ReportEditor), "anchorMask.bmp", false);

		private static readonly System.Drawing.Bitmap anchorColorBitmap = GaltaVan.UI.ImageLoader.loadBitmapFromResource(
			typeof(ReportEditor), "anchorColor.bmp", false);

		/// <summary>
		/// Thrown by CopySelection when the selected elements lie on different pages or have no
		/// usable bounds.
		/// </summary>
		private static readonly InvalidOperationException AllObjectsMustBeOnSamePageException =
			new InvalidOperationException("All objects must be on the same page");

		private static readonly InvalidOperationException BoundsCouldNotBeDeterminedException =
			new InvalidOperationException("Bounds could not be determined");


		/// <summary>
		/// Builds a paper-space RTF box at the given rectangle and page, appends it, and returns an
		/// index reference to the new element.
		/// </summary>
		ReportEditor.LayoutInteractorIndexReference createRTFElement(RectangleD rectangle, int indexPage, bool xTrim, string rtfStr)
		{
			PaperSpaceLayoutBox layoutBox = new PaperSpaceLayoutBox();

			layoutBox.topLeft = new PointD(rectangle.X, rectangle.Y);
			layoutBox.currentExtent = new PointD(rectangle.Width, rectangle.Height);
	
			layoutBox.SetIndexPage(indexPage);
			// The naming context gives each element a unique key with the prefix rtf; legends get
			// the prefix legend.
			layoutBox.HandledKey = reportManager.getNamingContext().createUniqueName("rtf");

			RTFLabelLayoutObjectInfo rtfInfo = new RTFLabelLayoutObjectInfo();
			rtfInfo.defaultFont = new FontDescr(new Font("Times New Roman", 12.0f));
			rtfInfo.rtfLabel = rtfStr;
			rtfInfo.xTrim = xTrim;

			layoutBox.SetInfo(rtfInfo);
			
			BoxAppearance appearanceInfo = new BoxAppearance();
			layoutBox.appearance = appearanceInfo;

			appearanceInfo.edgePen = new PenInfo(Color.Black, 0.0f);
			appearanceInfo.fillColor =  Color.FromArgb(Color.White.ToArgb() | unchecked((int) 0xFF000000));
			// The box starts with no opaque fill, edge, shadow or rounded corners; addRTFElement
			// later makes it opaque white.
			appearanceInfo.isOpaque = false;
			appearanceInfo.hasEdge = false;
			appearanceInfo.shadowLength = 2.5;
			appearanceInfo.cornerRadius = 4;
			appearanceInfo.hasShadow = false;
			appearanceInfo.hasRoundedCorners = false;

			int index = addLayoutObject(layoutBox);
			
			return new ReportEditor.LayoutInteractorIndexReference(this, index);
		}

		ReportEditor.LayoutInteractorIndexReference createRTFElement(RectangleD rectangle, int indexPage, bool xTrim)
		{
			return createRTFElement(rectangle, indexPage, xTrim, " ");
		}


		private LayoutInteractorReference createLegendElement(RectangleD rectangle, int indexPage, bool xTrim)
		{
			// Needs the parent graph key that getAssociatedMode stores for the legend command;
			// without it no legend is created and null is returned.
			if (m_parentElementName == null)
				return null;
			PaperSpaceLayoutBox layoutBox = new PaperSpaceLayoutBox();

			layoutBox.topLeft = new PointD(rectangle.Left, rectangle.Top);
			layoutBox.currentExtent = new PointD(rectangle.Width, rectangle.Height);
	
			layoutBox.SetIndexPage(indexPage);
			layoutBox.HandledKey = reportManager.getNamingContext().createUniqueName("legend");

			FontDescr fd = new FontDescr(new Font("Times New Roman", 12.0f));
			GaltaVan.LabAssistant.Report.Graph.LegendLayoutObjectInfo leg = 
				new GaltaVan.LabAssistant.Report.Graph.LegendLayoutObjectInfo(
				m_parentElementName,
				GaltaVan.LabAssistant.Report.Graph.LegendLayoutObjectInfo.LayoutType.horizontalThenVertical,
				fd);
		
			layoutBox.SetInfo(leg);

			
			BoxAppearance appearanceInfo = new BoxAppearance();
			layoutBox.appearance = appearanceInfo;
			appearanceInfo.hasEdge = false;
			// With xTrim the fill is transparent and non-opaque; otherwise BoxAppearance defaults
			// are kept.
			if (xTrim)
			{
				appearanceInfo.fillColor =  Color.Transparent;
				appearanceInfo.isOpaque = false;
			}
			
			int index = addLayoutObject(layoutBox);
			
			return new ReportEditor.LayoutInteractorIndexReference(this, index);
		}

		public void addRTFElement(string rtfString)
		{
			// The new text box measures 10 by 5 millimetres in logical units.
			GaltaVan.UI.PointD defaultLogExtent = new GaltaVan.UI.PointD(UnitUtil.fromMM(10), UnitUtil.fromMM(5));
			
			using (IDisposable undoGroup = undoRedoManager.beginGroup())
			{
				
				LayoutObjectInteractor[] interactors = this.GetSelectedInteractors();
				RectangleD rectangle = new RectangleD(0, 0, 0, 0);
				int indexPage = -1;
				bool done = false;
				// With exactly one selected interactor with a valid zoom rectangle, the box is
				// centred on it; for a rectangle from x 20 to 60 and y 30 to 50 the centre is (40,
				// 40) and the box starts at (35, 37.5).
				if (interactors.Length == 1)
				{
					RectangleDEx zoomRectangle = interactors[0].getZoomRectangle();
					if (zoomRectangle.Valid)
					{
						GaltaVan.UI.PointD zoomReferencePoint = 
							new PointD( (zoomRectangle.Left + zoomRectangle.Right) / 2.0, 
							(zoomRectangle.Top + zoomRectangle.Bottom) / 2.0);
						
						rectangle = new RectangleD(
							zoomReferencePoint.X - defaultLogExtent.X / 2.0, 
							zoomReferencePoint.Y - defaultLogExtent.Y / 2.0, 
							defaultLogExtent.X, defaultLogExtent.Y); // in log coords

						done = true;

						// now get the indexPage of the corresponding object
						LayoutInteractorReference[] refs = getAllSelectedObjects();
						// The page comes from the first selection reference; for a sub-reference
						// it stays -1 and the viewer's page is used below.
						LayoutInteractorIndexReference indexRef = refs[0] as LayoutInteractorIndexReference;
						if (indexRef != null)
						{
							LayoutObjectViewer lov = viewer.getElementViewData(indexRef.Index).layoutObjectViewer;
							indexPage = lov.IndexPage;
						}
					}
				}
				if (done == false)
				{	
					Rectangle clientRectangle = this.ClientRectangle;
					TransformXY t = viewer.Transform;
					// Otherwise the box is centred on the visible client area, whose corners are
					// turned into logical coordinates through the inverse view transform.
					GaltaVan.UI.PointD pointTopLeft = t.InverseTransform(new PointD(clientRectangle.Left, clientRectangle.Top));
					GaltaVan.UI.PointD pointBottomRight = t.InverseTransform(new PointD(clientRectangle.Right, clientRectangle.Bottom));
					
					GaltaVan.UI.PointD referencePointLog = 
						new PointD( (pointTopLeft.X + pointBottomRight.X) / 2.0, 
						(pointTopLeft.Y + pointBottomRight.Y) / 2.0);
					
					rectangle = new RectangleD(
						referencePointLog.X - defaultLogExtent.X / 2.0, 
						referencePointLog.Y - defaultLogExtent.Y / 2.0, 
						defaultLogExtent.X, defaultLogExtent.Y); // in log coords

					indexPage = viewer.IndexPage;;
				}

				if (indexPage < 0)
					indexPage = viewer.IndexPage;
				

				// The box is created, trimmed to its text with the current view transform, and
				// only then filled opaque white, all in one undo group.
				ReportEditor.LayoutInteractorIndexReference ir = createRTFElement(rectangle, indexPage, true, rtfString);
				LayoutBoxInteractor interactor = (LayoutBoxInteractor) ir.LayoutObjectInteractor;
				using (HybridGraphics g = this.CreateHybridGraphics())
				{
					this.viewer.imposeCurrentTransform(g);
					interactor.trim(g, null);
				}
				ReportViewer.ElementViewData evd = getElementViewData(ir.Index);
				LayoutBox layoutBox = (LayoutBox) evd.layoutObject;
				layoutBox.appearance.fillColor = Color.White;
				layoutBox.appearance.isOpaque = true;
			} // undo group
		}

		internal void TrimElement(int indexElement)
		{
			// Unlike Trim, this imposes the viewer's transform and passes no data object; non-box
			// elements are ignored.
			LayoutBoxInteractor lbi = getLayoutObjectInteractor(indexElement) as LayoutBoxInteractor;
			if (lbi == null)
				return;

			using (GaltaVan.Drawing.HybridGraphics g = this.CreateHybridGraphics())
			{
				this.viewer.imposeCurrentTransform(g);
				lbi.trim(g, null);
			}
		}


		private LayoutInteractorReference GetCaster(LayoutInteractorIndexReference refInteractor)
		{
			// Only a shadow interactor with exactly one dependency has a caster; in every other
			// case the result is null.
			if (! (refInteractor.LayoutObjectInteractor is ShadowInteractor))
				return null;
			int index = refInteractor.Index;
			ElementEditData data = getElementEditData(index);
			if (data.dependencies.Length == 1)
				return data.dependencies[0];
			return null;
		}

		private LayoutInteractorReference GetShadow(LayoutInteractorIndexReference refInteractor)
		{
			int index = refInteractor.Index;
			ElementEditData data = getElementEditData(index);
			// Returns the first inverse dependency that is a shadow, or null when there is none.
			for (int dependentNum = 0; dependentNum < data.inverseDependencies.Count; dependentNum++)
			{
				LayoutInteractorReference refInteractorDependent = (LayoutInteractorReference) data.inverseDependencies[dependentNum];
				if (refInteractorDependent.LayoutObjectInteractor is ShadowInteractor)
					return refInteractorDependent;
			}
			return null;
		}


		private void zMoveSelection(int zMove)
		{
			// Dependency checks are held off while objects are restacked, then run once at the end
			// through verifyDependencies.
			verifyInhibitCounter++;
			LayoutInteractorRefSet rs = new LayoutInteractorRefSet(refSelectedObjects);
			// The original selection is kept in rs so it can be restored after moving; the array
			// copy is what the loop walks.
			LayoutInteractorReference[] refsToRaise = (LayoutInteractorReference[]) rs.References.Clone();

			/// we want to associate objects with their associated shadows 
			/// we go thru each element in the selected objects and
			/// - if moving down, use getCaster
			/// - if moving up, use getShadow
			/// to look for other objects to be moved....

			LayoutInteractorRefSet enhanced = new LayoutInteractorRefSet(rs);
			for (int i = 0; i < refsToRaise.Length; i++)
			{
				LayoutInteractorReference r = refsToRaise[i];
				LayoutInteractorIndexReference index = r as LayoutInteractorIndexReference;
				if (index != null)
				{
					LayoutInteractorReference associatedRef;
					// zMove 0 sends objects to the back; any other value brings them to the front.
					if (zMove == 0)
						associatedRef = GetCaster(index);
					else
						associatedRef = GetShadow(index);
					if (associatedRef != null && !enhanced.Contains(associatedRef))
					{
						// Add returns a new set, so the old one is disposed and replaced.
						LayoutInteractorRefSet newEnhanced = enhanced.Add(associatedRef);
						enhanced.Dispose();
						enhanced = newEnhanced;
						// no use to support a case where there are three objects to
						// move: A -> B -> C, moving C will move B but not A.
					}
				}
			}

			// if there is one thing to downgrade, we downgrade it!
			/// do at the interactor level.
			/// twice the work as upgradeInteractorIndexReference,
			/// but much simpler.
			LayoutInteractorReference [] references = (LayoutInteractorReference[] ) enhanced.References.Clone();
			// Selection is cleared before restacking, because moving objects changes their
			// indices.
			this.select( null);
			int directionAdjust = 0;
			if (zMove == 0) // downgrade
				directionAdjust = -1;
			else 
				directionAdjust = 1;
			
			/// put references in zMove order
			/// vary the object being moved...
			for (int i = 1;  i < references.Length; i++)
			{
				// Insertion sort by element index: ascending when sending to the back, descending
				// when bringing to the front, so [2, 5] moved to the front becomes [5, 2]; other
				// reference kinds do not stop the shifting.
				LayoutInteractorReference refChange = references[i];
				if (refChange is LayoutInteractorIndexReference)
				{
					LayoutInteractorIndexReference indexChange = (LayoutInteractorIndexReference) refChange;
					int iChangeIndex = indexChange.Index;
					int jj = i;
					for (int j = jj-1; j >=0; j--)
					{
						LayoutInteractorIndexReference indexJ = references[j] as LayoutInteractorIndexReference;
						if (indexJ != null && (indexJ.Index - iChangeIndex) * directionAdjust >=0)
							break;
						references[jj] = references[j];
						references[j] = indexChange;
						jj = j;
					}
				}
			}

			// what we want to do here is sort the z-order, so that we handle the objects in
			// decreasing order. here we just move them as necessary....
			LowLevelReportManager.DestinationPosition dir = zMove == 0 ?
				LowLevelReportManager.DestinationPosition.First :
				LowLevelReportManager.DestinationPosition.Last; // to top!

			// Top-level elements are moved within reportManager to the first or last position;
			// sub-interactors that support it are moved within their parent by the matching
			// ZDestination.
			ZDestination destination = zMove == 0 ? ZDestination.Back : ZDestination.Front;

			for (int refNum = 0; refNum < references.Length; refNum++)
			{
				LayoutInteractorReference refio = references[refNum];
				if (refio is LayoutInteractorIndexReference)
				{
					LayoutInteractorIndexReference refiio = (LayoutInteractorIndexReference) refio;
					int i1 = refiio.Index;
					// An index reference that is not bound to an element yet is skipped.
					if (i1 < 0) // not yet created
						continue;
					this.ReportManager.MoveLayoutObject(i1, dir);
				}
				if (refio is SubLayoutInteractorReference)
				{
					SubLayoutInteractorReference subRefi = (SubLayoutInteractorReference) refio;
					LayoutObjectInteractor subInteractor = subRefi.LayoutObjectInteractor;
					if (subInteractor is IZMovableInteractor)
					{
						((IZMovableInteractor) subInteractor).ZMove(destination);
					}
				}
			}
			enhanced.Dispose();
			this.select( null);
			/// reselect....
			for (int refNum = 0; refNum < rs.Count; refNum++)
			{
				// The first original reference replaces the selection, and each later one is added
				// to it.
				bool addRef = refNum > 0;
				LayoutInteractorReference r = rs.References[refNum];
				this.select(r, addRef);
			}
			rs.Dispose();
			// recalculate dependencies....
			verifyInhibitCounter--;
			verifyDependencies();
		}


		private LayoutInteractorReference ResolveRef(int indexParent, LayoutInteractorReference oldRef, LayoutObjectInteractor[] newInteractors)
		{
			// Maps an old selection reference onto a parent element's new interactors: references
			// of other kinds or to other parents are returned unchanged.
			if (! (oldRef is SubLayoutInteractorReference))
				return oldRef;
			SubLayoutInteractorReference oldSubRef = (SubLayoutInteractorReference) oldRef;
			if (oldSubRef.IndexParentObject != indexParent)
				return oldRef;
			LayoutObjectInteractor li = oldSubRef.LayoutObjectInteractor;
			for (int i = 0; i < newInteractors.Length; i++)
			{
				// The same instance keeps the old reference; an equal but different instance gets
				// a new sub-reference to it; no match returns null.
				if (li == newInteractors[i])
					return oldRef;
				if (li.Equals(newInteractors[i]))
					return new SubLayoutInteractorReference(this, indexParent, newInteractors[i]);
			}
			return null; // this will guarantee NOT changing our selection!
		}

		private static readonly LayoutObjectInteractor[] EmptyLayoutObjectInteractorArray = new LayoutObjectInteractor[0];

		private GaltaVan.UI.IUIMode getAssociatedMode(GaltaVan.UI.UICommand cmd)
		{
			// Commands are matched by reference identity against the shared command objects, not
			// by value.
			if (object.ReferenceEquals(cmd, ReportCommand.SELECT_MODE))
				return modeSelect;
				
			if (object.ReferenceEquals(cmd, ReportCommand.PAN_MODE))
				return modePan;

			if (object.ReferenceEquals(cmd, ReportCommand.ZOOM_MODE))
				return modeZoom;

			if (object.ReferenceEquals(cmd, ReportCommand.EDIT_TEXT))
				return GaltaVan.LabAssistant.Report.RTFViewElement.modeEditText;

			// The legend mode is returned only when the selection belongs to one graph; that
			// graph's key is stored for createLegendElement, and otherwise the method falls
			// through to null.
			if (object.ReferenceEquals(cmd, ReportCommand.CREATE_LEGEND))
			{
				// check to see if all points are in the same box.
				LayoutInteractorReference[] refs = getAllSelectedObjects();
				if (refs != null && refs.Length != 0)
				{
					LayoutObjectInteractor[] interactors = this.refsToInteractors(refs);
					GaltaVan.LabAssistant.Report.Graph.GraphViewElement ge = m_graphCommandProcessor.GetInteractorGraph(interactors);
					if (ge != null)
					{
						m_parentElementName = ge.LayoutBox.HandledKey;
					    return GaltaVan.LabAssistant.Report.Graph.LegendViewElement.modeLegend;
					}
				}
			}
			
			if (object.ReferenceEquals(cmd, GaltaVan.UI.Plots.PlotCommand.ZOOM_MODE))
				return GaltaVan.LabAssistant.Report.Graph.PlotModes.modeZoom;

			if (object.ReferenceEquals(cmd, GaltaVan.UI.Plots.PlotCommand.DATA_READER))
				return GaltaVan.LabAssistant.Report.Graph.PlotModes.modeDataReader;

			if (cmd is GaltaVan.LabAssistant.Report.Graph.ReportPlotCalculationsCommand)
			{
				// Calculation modes are created once per command instance and cached in
				// commandToModeHash, so the same command always returns the same mode.
				GaltaVan.UI.IUIMode mode = (GaltaVan.UI.IUIMode) commandToModeHash[cmd];
				if (mode == null)
				{
					GaltaVan.LabAssistant.Report.Graph.IReportPlotCalculator calculator = ((GaltaVan.LabAssistant.Report.Graph.ReportPlotCalculationsCommand) cmd).Calculator;
					mode = calculator.CreateMode(this);
					commandToModeHash.Add(cmd, mode);
				}
				return mode;
			}

			return null;
		}

		private bool isTemporary(GaltaVan.UI.IUIMode mode)
		{
			
			return false;
		}


		private void OnModeAboutToChange(object source, GaltaVan.UI.UIModeChangedEventArgs e)
		{
			// A pending pick is cancelled and the active interactors leave their mode before the
			// switch takes place.
			AbortPickObject();
			activeInteractorSet.LeaveMode();
		}
		
		private void OnModeChanged(object source, GaltaVan.UI.UIModeChangedEventArgs e)
		{
			
			GaltaVan.UI.IUIMode newMode = e.ToMode;
			
			// Selection survives a switch to select, pan or zoom, or when the single selected
			// interactor accepts the new mode; in any other case it is cleared.
			bool keepSelection = false;
			if (object.ReferenceEquals(newMode, modeSelect) ||
				object.ReferenceEquals(newMode, modePan) ||
				object.ReferenceEquals(newMode, modeZoom)) 
				keepSelection = true;

			LayoutInteractorReference [] refs = this.getAllSelectedObjects();
			if (refs.Length == 1)
			{
				/// if this object can accept the mode, then don't deselect all.
				LayoutObjectInteractor interactor = refs[0].LayoutObjectInteractor;
				if (interactor.CanActivateMode(newMode))
					keepSelection = true;
			}

			if (!keepSelection)
				select( null, false);

			updateExclusivelySelectedMode();
			activeInteractorSet.UpdateCurrentMode();
		}

		private static GaltaVan.Drawing.HybridPen blackPen = new GaltaVan.Drawing.HybridPen(Color.Black, 0);
		private static System.Drawing.Brush greyBrush = new SolidBrush(Color.Gray);
		/// <summary>
		/// Stock GDI objects are shared by the system, so these handles are fetched once and kept
		/// for the life of the process.
		/// </summary>
		private static IntPtr hGreyBrush = GaltaVan.WinInterop.Gdi.GetStockObject(GaltaVan.WinInterop.GdiStockObject.GRAY_BRUSH);
		private static IntPtr hWhiteBrush = GaltaVan.WinInterop.Gdi.GetStockObject(GaltaVan.WinInterop.GdiStockObject.WHITE_BRUSH);
		private static GaltaVan.UI.PointD paperShadowOffset = new GaltaVan.UI.PointD(UnitUtil.fromMM(5.0), UnitUtil.fromMM(2.0));
		private static IntPtr hXorDottedPen = GaltaVan.WinInterop.Gdi.CreatePen(PenStyles.PS_DOT , 0, GaltaVan.WinInterop.Gdi.RGB(Color.White));

		private static IntPtr hNullBrush = GaltaVan.WinInterop.Gdi.GetStockObject(GaltaVan.WinInterop.GdiStockObject.NULL_BRUSH);
		private static int crColorBlack = GaltaVan.WinInterop.Gdi.RGB(Color.Black);
		private static System.Drawing.Point unitPoint = new Point(1,1);
		private static System.Drawing.Point nullPoint = new Point(0,0);
		private static Type[] groupCommandProcessorClasses = new Type[] {};
	}
}
