using System;
using System.Collections;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Text;

using GaltaVan.Drawing;
using GaltaVan.WinInterop;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.Util;
using GaltaVan.DataSets;

using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.Reporting.Documents;
using GaltaVan.LabAssistant.Reporting;
using GaltaVan.LabAssistant.Analysis;

namespace GaltaVan.LabAssistant.Report
{
  ///<summary>
  ///Performs a dual purpose of displaying and allowing editing (to certain degree) of a report.
  ///</summary>
  public partial class ReportEditor: Control, ReportManipulator
  {
      private void transformRectangle(RectangleD rectangleIn, out RectangleD rectangleOut)
      {
          TransformXY transform = viewer.Transform;
          double left = transform.TransformX(rectangleIn.X);
          double top = transform.TransformY(rectangleIn.Y);
          double width = transform.TransformX(rectangleIn.X + rectangleIn.Width) - left;
          double height = transform.TransformY(rectangleIn.Y + rectangleIn.Height) - top;
          rectangleOut = new RectangleD(left, top, width, height);
      }
      
      private void inverseTransformRectangle(System.Drawing.Rectangle rectangleIn, out RectangleD rectangleOut)
      {
          TransformXY transform = viewer.Transform;
          double left = transform.InverseTransformX(rectangleIn.X);
          double top = transform.InverseTransformY(rectangleIn.Y);
          double width =  transform.InverseTransformX(rectangleIn.X + rectangleIn.Width) - left;
          double height =  transform.InverseTransformY(rectangleIn.Y + rectangleIn.Height) - top;
          
          rectangleOut = new RectangleD(left, top, width, height);
      }
      
      private RectangleD inverseTransformRectangle(System.Drawing.Rectangle rectangleIn)
      {
          RectangleD rectangleOut;
          inverseTransformRectangle(rectangleIn, out rectangleOut);
          return rectangleOut;
      }
      
      ///<summary>Determine if the grid is sparse in a current logic view. A sparse grid is when
      ///raster dots appear more than maxSnapPixDistance pixels apart.
      ///</summary>
      public bool isGridSparse()
      {
          TransformXY xyTransform = getTransformXY();
          // Converts the pixel snap tolerance into logical units at the current zoom. For example,
          // with a tolerance of 8 pixels and 4 pixels per unit, maxDist is 2, so any grid spacing
          // above 2 counts as sparse.
          double maxDist = xyTransform.InverseScaleX(maxSnapPixDistance);
          return gridSpacing > maxDist;
      }
      
      ///<summary>Finds the snapping to a grid point for a given coordinate</summary>
      ///<param name="coord">coordinate to find a snapping point for</param>
      ///<param name="isHorizontal">indicates if the coordinate is horizontal</param>
      ///<returns>the snap point</returns>
      public double snapToGrid(double coord, bool isHorizontal)
      {
          PaperInfo paperInfo = reportManager.PaperInfo;
          double originCoord =  isHorizontal ? paperInfo.topLeftMargin.X : paperInfo.topLeftMargin.Y;
          double spacing = UnitUtil.fromInch(0.0625);
          // Rounds to the nearest multiple of the spacing, measured from the margin origin rather
          // than from 0. For example, with origin 1, spacing 2 and coord 4.2: (4.2-1)/2 = 1.6,
          // which rounds to 2, giving 2*2+1 = 5.
          double gridCoordinate = Math.Round((coord - originCoord) / spacing) * spacing + originCoord;
          return gridCoordinate;
      }
      
      ///<summary>Finds a snapping point in a given direction for a given coordinate</summary>
      ///<param name="coordinate">Coordinate</param>
      ///<param name="isHorizontal">indicates if the coordinate is horizontal</param>
      ///<returns>Nearest snapping point in the specified direction</returns>
     public RatedSnappable findSnappable(double coordinate, bool isHorizontal)
     {
      // Distances are compared in pixels so the snap tolerance stays the same on screen at every
      // zoom level.
      double pixCoord = toPixel(coordinate, isHorizontal);
      Snappable nearestSnappable = null;
      double minDist = 0;
      
      foreach(Tab tab in reportManager.getTabs(isHorizontal))
      {
          // calculate where the origin is
          double cmpCoordinate = toPixel(tab.getOrigin(), isHorizontal);
          double diff = Math.Abs(cmpCoordinate - pixCoord);
          if (diff <= maxSnapPixDistance)
          {
              // Strict < means the first candidate found keeps a tie. Tabs are scanned first, so
              // they win ties against paper setup positions.
              if (nearestSnappable == null || diff < minDist)
              {
                  nearestSnappable = tab;
                  minDist = diff;
              }
          }
      }
      // Paper setup positions replace a tab only when they are strictly closer.
      foreach(PaperSetupSnappable paperSetupSnappable in isHorizontal ?
          horizontalPaperSetupSnappables : verticalPaperSetupSnappables)
      {
          double cmpCoordinate = toPixel(paperSetupSnappable.getOrigin(), isHorizontal);
          double diff = Math.Abs(cmpCoordinate - pixCoord);
          if (diff <= maxSnapPixDistance)
          {
              if (nearestSnappable == null || diff < minDist)
              {
                  nearestSnappable = paperSetupSnappable;
                  minDist = diff;
              }
          }
      }
      // Returns null when nothing lies within maxSnapPixDistance. The distance returned is in
      // pixels.
      if (nearestSnappable != null)
        return new RatedSnappable(nearestSnappable, minDist);
      else
        return null;
     }
    
    ///<summary>Find the snapping location for a given coordinate. The snapping location
    ///is either the nearest tab or grid spot if snapToGridEnabled is true. If it is false,
    ///the coordinate is simply returned.</summary>
    private double findSnap(double coordinate, bool isHorizontal)
    {
      // Tabs and paper setup positions take priority. The grid is used only when none of them is
      // within range, and even then only if isSnapToGridEnabled is set.
      RatedSnappable rated = findSnappable(coordinate, isHorizontal);
      if (rated != null)
        return rated.getSnappable().getOrigin();
      else if (isSnapToGridEnabled)
      {
        double coord = snapToGrid(coordinate, isHorizontal);
        return coord;
      }
      else
        return coordinate;
    }
    
    ///<summary>Finds the edit element that contains the given layout object interactor is the
    ///collection of elements.</summary>
    ///<returns>The ReportEditElement that contains <paramref name="interactor">interactor</paramref>,
    ///or  <c>null</c> if <paramref name="interactor">interactor</paramref>
    ///is not contained in this editor.</returns>
    public ReportEditElement getEditElement(LayoutObjectInteractor interactor)
    {
      // Caching improve performance of e.g. Z-order operations.
      if (cachedGetEditElementInteractor == interactor)
        return cachedGetEditElementElement;
      for (int index = 0; index < reportElements.Length; index++)
        if (getLayoutObjectInteractor(index) == interactor)
        {
          cachedGetEditElementInteractor = interactor;
          cachedGetEditElementElement = getEditElement(index);
          return cachedGetEditElementElement;
        }
        
      return null;
    }
      
    ///<summary>Gets the boundary rectangle of the current logical 
    ///viewing area.</summary>
    private RectangleD getLogicalView()
    {
      // Cached until isLogicalViewRectangleValid is cleared. Whatever changes the size or the
      // transform must clear that flag, or a stale view rectangle is returned.
      if (isLogicalViewRectangleValid)
        return logicalViewRectangle;
      
      Size size = this.Size;
      logicalViewRectangle = inverseTransformRectangle(
        new System.Drawing.Rectangle(0, 0, size.Width, size.Height));
      isLogicalViewRectangleValid = true;
      return logicalViewRectangle;
    }
    
    private RectangleD getObjectBoundingRectangle(int index)
    {
      ReportViewer.ElementViewData elementViewData = getElementViewData(index);
      LayoutObjectViewer viewer = elementViewData.layoutObjectViewer;
      ReportViewElement viewElement = elementViewData.reportViewElement;
      
      RectangleDEx bound1 = viewer.getBoundingRectangle();
      RectangleDEx bound2  = viewElement != null ?
        viewElement.getBoundingRectangle() : RectangleDEx.Undefined;
      
      // Returns the union of the viewer bounds and the view element bounds. Either one alone is
      // used if the other is undefined, and an empty rectangle if both are.
      if (bound1.Valid)
      {
        RectangleD rect = (RectangleD) bound1;
        if (bound2.Valid)
          RectangleDUtil.includeIn(ref rect, (RectangleD) bound2);
        return rect;
      }
      else if (bound2.Valid)
        return (RectangleD) bound2;
      else
        return RectangleD.Empty;
    }
    
    ///<summary>Invalidates the specified object.</summary>
    private void invalidateObject(HybridGraphics g, int index, bool isScreenRectValid, 
        System.Drawing.Rectangle screenRect)
    {
      RectangleD rect = getObjectBoundingRectangle(index);
      TransformXY xyTransform = viewer.Transform;
      // Widened by one pixel on each side, with the right and bottom edges rounded up, so edge
      // pixels that only partly overlap the object are repainted too.
      int left = (int) xyTransform.TransformX(rect.X) - 1;
      int top = (int) xyTransform.TransformY(rect.Y) - 1;
      int right = (int) Math.Ceiling(xyTransform.TransformX(rect.Right)) + 1;
      int bottom = (int) Math.Ceiling(xyTransform.TransformY(rect.Bottom)) + 1;
      
      RectangleUtil.setAbsolute(ref tmpRectangle, left, top, right, bottom);
      // Clamping is applied only when the caller passes a valid screen rectangle.
      if (isScreenRectValid)
        RectangleUtil.clampAbsolute(ref tmpRectangle, screenRect);
      
      Invalidate(tmpRectangle);
    }
    
    ///<summary>Invalidates the specified object with the specified screen rectangle.</summary>
    private void invalidateObject(HybridGraphics g, int index,  System.Drawing.Rectangle screenRect)
    {
      invalidateObject(g, index, true, screenRect);
    }
    
    private void invalidateObject(HybridGraphics g, int index)
    {
      invalidateObject(g, index, false, System.Drawing.Rectangle.Empty);
    }
    
    private void drawPaper(HybridGraphics g)
    {
      if (isPaperEnabled)
      {
        TransformXY xyTransform = getTransform(g);
                
        g.DrawRectangle(blackPen, (float) paperRectangle.X, (float) paperRectangle.Y, 
            (float) paperRectangle.Width, (float) paperRectangle.Height);

        float shadX = (float)paperShadowOffset.X;
        float shadY = (float)paperShadowOffset.Y;

        double left = (shadX < 0) ? (paperRectangle.Left - shadX) : paperRectangle.Right;
        double top = (shadY < 0) ? (paperRectangle.Top - shadY) : paperRectangle.Bottom;

        IntPtr hdc = g.GetHdc();
        IntPtr hOldBrush = Gdi.SelectObject(hdc, hGreyBrush);

        ReportViewer.gdiFillRectangle(hdc,
          (float) left, (float) (paperRectangle.Y + shadY),
          shadX, (float) paperRectangle.Height, viewer.Transform);
        ReportViewer.gdiFillRectangle(hdc,
          (float) (paperRectangle.X + shadX), (float)top,
          (float) paperRectangle.Width, shadY, viewer.Transform);
        
        Gdi.SelectObject(hdc, hOldBrush);
        g.ReleaseHdc(hdc);
      }
    }

    private void drawMaskedBitmap(HybridGraphics g,
      Bitmap maskBitmap, Bitmap colorBitmap,
      PointD logicalOrigin, Point hotSpotOffset)
    {
      TransformXY oldTransform = getTransform(g);
      
      setPixelTransform(g);
                  
      PointD numOrigin = viewer.Transform.Transform(logicalOrigin);
      numOrigin.X -=  hotSpotOffset.X;
      numOrigin.Y -=  hotSpotOffset.Y;
      
      viewer.imposeTransform(g, oldTransform);
    }
    
    private void invalidateBitmap(Bitmap bitmap, PointD logicalOrigin, Point hotSpotOffset)
    {
      PointD numOrigin = viewer.Transform.Transform(logicalOrigin);
      numOrigin.X -=  hotSpotOffset.X;
      numOrigin.Y -=  hotSpotOffset.Y;
      
      System.Drawing.Size size = bitmap.Size;
      // Rounds outwards, floor for left/top and ceiling for right/bottom, so a bitmap at a
      // fractional position is fully covered. For example, X=10.4 with width 16 invalidates
      // 10..27.
      int left = (int) Math.Floor(numOrigin.X);
      int top = (int) Math.Floor(numOrigin.Y);
      
      System.Drawing.Rectangle invalidRect = new System.Drawing.Rectangle(left, top,
        (int) Math.Ceiling(numOrigin.X + size.Width) - left,
        (int) Math.Ceiling(numOrigin.Y + size.Height) - top);
      Invalidate(invalidRect);
    }

    private void drawAnchor(HybridGraphics g, PointD origin)
    {
      drawMaskedBitmap(g, anchorMaskBitmap, anchorColorBitmap, origin, new Point(0, 0));
    }
    
    ///<summary>Draws all markers.</summary>
    private void drawMarkers(HybridGraphics g)
    {
      for (int indexMarker = 0; indexMarker < activeMarkers.Count; indexMarker++)
      {
        Marker marker = (Marker) activeMarkers[indexMarker];
        marker.draw(g);
      }
    }

    ///<summary>Draws the background. If no custom background has
    ///been specified, it simply calls drawingArea.fillRectangle with
    ///backgroundBrush.</summary>
    private void drawBackground(HybridGraphics g, System.Drawing.Rectangle rect)
    {
      if (backgroundBitmap != null)
      {
        viewer.imposeCurrentTransform(g);

        TransformXY xyTransform = viewer.Transform;
      }
      else
      {
        g.FillRectangle(backgroundBrush, rect);
      }
    }

    private void getTransform(HybridGraphics g, TransformXY transformOut)
    {
    }
    
    private TransformXY getTransform(HybridGraphics g)
    {
      TransformXY transform = new TransformXY();
      getTransform(g, transform);
      return transform;
    }

    ///<summary>Sets the transform to map standard pixel coordinates (0, 0=lower-left, 1=one pixel)
    ///.</summary>
    private void setPixelTransform(HybridGraphics g)
    {
      g.Transform.Reset();
    }

    ///<summary>Draws the rubber band box.</summary>
    private void drawRubberBox(HybridGraphics g)
    {
      if (hasRubberBox)
      {
        IntPtr hdc = g.GetHdc();
        IntPtr hOldPen = Gdi.SelectObject(hdc, hXorDottedPen);
        Gdi.SetBkColor(hdc, crColorBlack);
        Gdi.SelectObject(hdc, hNullBrush);

        // The rubber box is drawn with an XOR pen, so drawing the same rectangle a second time
        // restores the pixels underneath. Every erase therefore depends on currentRubberBox still
        // holding the rectangle that was last drawn.
        Gdi.SetROP2(hdc, RasterOP.R2_XORPEN);
        // GDI Rectangle leaves out the right and bottom edges, so both get +1 to cover the
        // rectangle's last pixel. For example, a box at X=10 with Right=20 is passed as 10..21.
        Gdi.Rectangle(hdc, currentRubberBox.X, currentRubberBox.Y,
          currentRubberBox.Right + 1, currentRubberBox.Bottom + 1);
        
        Gdi.SelectObject(hdc, hOldPen);
        g.ReleaseHdc(hdc);
      }

    }

    private void setBrushOrigin(HybridGraphics g)
    {
    }
    
    ///<summary>Draws the whole editor using the given pixelGraphics object</summary>
    private void drawAll(HybridGraphics g, System.Drawing.Rectangle clipRectangle)
    {
      setBrushOrigin(g);
      
      // The paper is drawn under the content, so it comes before viewer.draw.
      viewer.imposeCurrentTransform(g);
      drawPaper(g);

      // Clipping is converted to logical coordinates so the viewer can skip elements outside the
      // dirty area.
      RectangleD clipRectD = inverseTransformRectangle(clipRectangle);
      viewer.draw(g, clipRectD);
      drawSelection(g, clipRectD);
      drawMarkers(g);
      // Drawn last so the XOR outline sits on top of everything else. Drawing over it afterwards
      // would break the XOR erase in setRubberBox and clearRubberBox.
      drawRubberBox(g);
    }
    
    ///<summary>Free up any bitmap that has been allocated using
    ///getCompatibleBitmap.</summary>
    private void deleteAllocatedBitmap()
    {
      if (isBitmapAllocated)
      {
        Gdi.DeleteObject(hAllocatedBitmap);
        isBitmapAllocated= false;
      }
    }
    
    ///<summary>Gets a bitmap that is compatible with the specified hDC.
    ///</summary>
    ///<param name="hDC">A handle to a DC to which the bitmap is to be compatible.</param> 
    ///<param name="width">The width, in bits, of the bitmap that is to be returned.
    ///This represents either the maximum width needed or the current
    ///width of the bitmap.
    ///</param> 
    ///<param name="height">The height, in bits, of the bitmap that is to be returned.
    ///This represents either the maximum height needed or the current
    ///height of the bitmap.
    ///</param> 
    ///<returns>The surface handle to the newly-created bitmap.</returns>
    ///<remarks>
    ///If the width or height of the currently allocated bitmap is 
    ///smaller than the specified width or height, a new bitmap is
    ///allocated. This means that this method can be called to get a bitmap
    ///of the exact size wanted, or to get a bitmap with a size at least
    ///as large as requested.
    ///</remarks>
    private IntPtr getCompatibleBitmap(IntPtr hDC, int width, int height)
    {
      // The cached bitmap only ever grows. With 800x600 allocated, a 640x480 request reuses it; a
      // 1024x600 request deletes it and creates a new 1024x600 one. Callers may therefore get a
      // bitmap larger than they asked for.
      if (isBitmapAllocated)
      {
        if (allocatedBitmapWidth < width
          || allocatedBitmapHeight < height)
          deleteAllocatedBitmap();
      }
      if (!isBitmapAllocated)
      {
        hAllocatedBitmap = Gdi.CreateCompatibleBitmap(hDC, width, height);
        allocatedBitmapWidth = width;
        allocatedBitmapHeight = height;
        isBitmapAllocated = true;
      }
      
      return hAllocatedBitmap;
    }
    
    private HybridGraphics CreatePlainHybridGraphics()
    {
        Graphics graphics = CreateGraphics();
        // The page unit is millimetres with scale 1, which matches the memory Graphics set up in
        // OnPaint.
        graphics.PageUnit = GraphicsUnit.Millimeter;
        graphics.PageScale = 1.0f;
        HybridGraphics g = new HybridGraphics(graphics, graphicsType, true);
        g.PageUnit = GraphicsUnit.Millimeter;
        g.PageScale = 1.0f;
        g.ResolutionIndependentText = true;
        return g;
    }

    private HybridGraphics CreateHybridGraphics()
    {
        HybridGraphics g = CreatePlainHybridGraphics();
        viewer.imposeCurrentTransform(g);

        return g;
    }

      protected override void OnPaint(PaintEventArgs e)
      {
          base.OnPaint(e);

          GraphicsUnit pageUnit = e.Graphics.PageUnit;
        if (!isSubscribingToParents)
          addToParentHierarchy();

        // The initial zoom and trim run once, on the first paint, when the control has its real
        // size. The flags keep them from running again.
        if (!hasPerformedInitialZoom)
        {
            PerformInitialZoom();
            hasPerformedInitialZoom = true;
        }
        
        if (!hasPerformedInitialTrim)
        {
            // The counter suppresses change notifications while the initial trim runs. The
            // increment and decrement must stay paired, or notifications stay blocked.
            ++m_changeNotificationBlockCount;
            PerformInitialTrim();
            hasPerformedInitialTrim = true;
            --m_changeNotificationBlockCount;
        }

        using (HybridGraphics hybridGraphics = new HybridGraphics(e.Graphics, graphicsType))
        {
            System.Drawing.Rectangle clipRect = e.ClipRectangle;
        
          // Off-screen path. The whole control is drawn into a memory bitmap and then copied in
          // one BitBlt, so the screen never shows a half-drawn page.
          if (useBitmapDC)
          {
            IntPtr hdc = hybridGraphics.GetHdc();
            IntPtr hMemDC = Gdi.CreateCompatibleDC(hdc);
            
        
            int width = this.Width;
            int height = this.Height;
        
            IntPtr hBitmap = getCompatibleBitmap(hdc,width, height);
            // The screen HDC is released before any drawing goes through GDI+. GDI+ cannot use the
            // Graphics while its HDC is checked out.
            hybridGraphics.ReleaseHdc(hdc);
            
            // Select bitmap to hMemDC
            IntPtr hOldBitmap = Gdi.SelectObject(hMemDC, hBitmap);
            
            // Clear area
            IntPtr hOldBrush = Gdi.SelectObject(hMemDC, hWhiteBrush);
            Gdi.PatBlt(hMemDC, 0, 0, width, height, RasterOP.PATCOPY);
            Gdi.SelectObject(hMemDC, hOldBrush);
            
            // Flushes the queued GDI PatBlt so the white clear is finished before GDI+ starts
            // drawing on the same memory DC.
            Gdi.GdiFlush();
            
            using (HybridGraphics memGraphics = new HybridGraphics(Graphics.FromHdc(hMemDC), graphicsType, true))
            {
                memGraphics.PageUnit = GraphicsUnit.Millimeter;
                memGraphics.PageScale = 1.0f;
                memGraphics.ResolutionIndependentText = true;
                // The whole window is drawn, as the whole bitmap is copied: the window's DC here
                // has no clip to the repainted area (Windows clips the copy to it).
                drawAll(memGraphics, ClientRectangle);
                
                IntPtr hdcMem = memGraphics.GetHdc();
                hdc = hybridGraphics.GetHdc();
                // The memory graphics draws on hMemDC, so hMemDC is the DC that is copied from.
                Gdi.BitBlt(hdc, 0, 0, width, height,
                  hMemDC, 0, 0, RasterOP.SRCCOPY);
                hybridGraphics.ReleaseHdc(hdc);
                memGraphics.ReleaseHdc(hdcMem);
                
                // The old bitmap is put back before DeleteDC so the shared bitmap is not left
                // selected into a DC being destroyed. The bitmap itself is kept for reuse by
                // getCompatibleBitmap and freed only in deleteAllocatedBitmap.
                Gdi.SelectObject(hMemDC, hOldBitmap);
            }
            
            Gdi.DeleteDC(hMemDC);
          }
          else
          {
            drawAll(hybridGraphics, clipRect);
          }
        }
        
      }

    
    ///<summary>Sets the current rubber band box to the specified rectangle.</summary>
    ///<remarks>This control remains the current mode after this method is called. For a fully
    ///version that both starts and stops the current mode, and raises the OperationPerformed
    ///event, see @ref doRubberBox() instead.
    ///</remarks>
    private void setRubberBox(System.Drawing.Rectangle rectangle)
    {
      using(HybridGraphics g = CreateHybridGraphics())
      {
        setBrushOrigin(g);
        // Redraws the old box first, which erases it through XOR, before currentRubberBox is
        // overwritten. If the order were reversed, the old outline would stay on screen.
        if (hasRubberBox)
          drawRubberBox(g);
        
        currentRubberBox = rectangle;
        hasRubberBox = true;
        
        // Draws the new box. hasRubberBox was just set, so this always runs.
        if (hasRubberBox)
          drawRubberBox(g);
      }
    }
    
    ///<summary>Clears the current rubber band box.</summary>
    ///<remarks>This does not stop the current mode. For a fully
    ///version that both stops the current mode, and raises the
    ///OperationPerformed event, see @ref cancelRubberBox() instead.</remarks>
    private void clearRubberBox()
    {
      using(HybridGraphics g = CreateHybridGraphics())
      {
        setBrushOrigin(g);
        // Drawing the still-current box once more erases it through XOR. The flag must be cleared
        // only after this draw, or the box would stay visible.
        if (hasRubberBox)
          drawRubberBox(g);
        hasRubberBox = false;
      }
    }
    
    private void positionObjectInView(int indexObject)
    {
      System.Drawing.Size viewSize = Size;
      // The horizontal scrollbar height is always subtracted. The vertical scrollbar width is
      // subtracted only when a vertical scroller exists.
      viewSize.Height -= SystemInformation.HorizontalScrollBarHeight;
      if (verticalScroller != null)
        viewSize.Width -= SystemInformation.VerticalScrollBarWidth;
      
      LayoutObjectInteractor layoutObjectInteractor = 
          getElementEditData(indexObject).layoutObjectInteractor;
      RectangleDEx boundsRect = layoutObjectInteractor.getZoomRectangle();

      TransformXY transform = viewer.Transform;
      double viewWidth = transform.InverseScaleX(viewSize.Width);
      double viewHeight = transform.InverseScaleY(viewSize.Height);
      
      // An object larger than the visible area cannot be scrolled fully into view, so it is zoomed
      // to fit instead.
      if (boundsRect.Width > viewWidth || boundsRect.Height > viewHeight)
      {
          zoomObjectsToWindow(new LayoutInteractorReference[]{
                    new LayoutInteractorIndexReference(this, indexObject)});
        return;
      }

      PointD upperLeft = transform.InverseTransform(new PointD(0, 0));
      PointD lowerRight = transform.InverseTransform(new PointD(viewSize.Width, viewSize.Height));
      
      // Only one correction per axis can apply, because the object fits in the view at this point.
      // For example, with the view spanning 0..100 and an object at 120..140, offsetX changes by
      // 100-140 = -40.
      if (boundsRect.X < upperLeft.X)
        transform.offsetX += upperLeft.X - boundsRect.X;
      if (boundsRect.Y < upperLeft.Y)
        transform.offsetY += upperLeft.Y - boundsRect.Y;
      
      if (boundsRect.X + boundsRect.Width > lowerRight.X)
        transform.offsetX += lowerRight.X - boundsRect.X - boundsRect.Width;
      if (boundsRect.Y + boundsRect.Height > lowerRight.Y)
        transform.offsetY += lowerRight.Y - boundsRect.Y - boundsRect.Height;
      
      // The transform, the scrollbars and the rulers are updated together, then the whole control
      // is repainted.
      updateTransform();
      updateScrollbarPosition(false);
      updateRulerPosition(true);
      Invalidate();
    }

    ///<summary>Determines if a layout object contains a given position.</summary>
    ///<param name="indexObject">Index of layout object</param>
    ///<param name="x">x-coordinate of position</param>
    ///<param name="y">y-coordinate of position</param>
    ///<param name="grabbablesOnly">If <c>true</c>, only contain checks on grabbable borders are tested.</param>
    ///<returns><c>true</c> if the specified object contains the position,
    ///<c>false</c> otherwise.</returns>
    private bool Contains(int indexObject,
      double x, double y, bool grabbablesOnly)
    {
      ReportViewer.ElementViewData viewData = viewer.getElementViewData(indexObject);
      
      // Objects on a page other than the one being viewed never hit.
      if(viewData.layoutObjectViewer.IndexPage != viewer.IndexPage)
        return false;
      ReportEditor.ElementEditData editData = getElementEditData(indexObject);
      LayoutObjectInteractor layoutInteractor = editData.layoutObjectInteractor;
      return layoutInteractor.Contains(x, y, grabbablesOnly);
    }

    ///<summary>Determines if a layout object intersects a given area.</summary>
    ///<param name="indexObject">Index of layout object</param>
    ///<param name="rect">Rectangle that is used in intersection test.</param>
    ///<param name="contains">If <c>true</c>, only layout objects that completely contains
    ///the rectangle will pass the test. If <c>false</c>, the standard test is used.</param>
    ///<returns><c>true</c> if the specified layout object intersects the given area,
    ///<c>false</c> otherwise.</returns>
    private bool Intersects(int indexObject,
      RectangleD rect, bool contains)
    {
      ReportViewer.ElementViewData viewData = viewer.getElementViewData(indexObject);
      
      if(viewData.layoutObjectViewer.IndexPage != viewer.IndexPage)
        return false;
      ReportEditor.ElementEditData editData = getElementEditData(indexObject);
      LayoutObjectInteractor layoutInteractor = editData.layoutObjectInteractor;
      return layoutInteractor.intersects(rect, contains);
    }
    
    ///<summary>Returns a reference to the layout object at a given position.</summary>
    ///<param name="x">x-coordinate of position.</param>
    ///<param name="y">x-coordinate of position.</param>
    ///<param name="refAvoid">If not <c>null</c>, the contains check will
    ///favor any layout object <em>below</em> the specified one.
    ///</param>
    ///<returns>A reference to a layout interactor.</returns>
    private ReportEditor.LayoutInteractorReference findLayoutObject(
      double x, double y, LayoutInteractorReference refAvoid)
    {
      LayoutInteractorReference result = null;
      bool afterAvoid = false, hasAvoid = false;
      
      // Scans from the last index to the first. Sub-interactors are tested before their parent, so
      // children are preferred.
      int indexObject = reportElements.Length;
      while (--indexObject >= 0)
      {
        bool contains = Contains(indexObject, x, y, false);
        if (contains)
        {
          ReportEditor.ElementEditData editData =
            getElementEditData(indexObject);
          LayoutObjectInteractor interactor = editData.layoutObjectInteractor;
          LayoutObjectInteractor[] subInteractors = editData.subInteractors;
          
          if (subInteractors != null)
          {
            for (int i = 0; i < subInteractors.Length; i++)
            {
              LayoutObjectInteractor subInteractor = subInteractors[i];
              if (subInteractor.Contains(x, y, false))
              {
                // The first hit is kept unless refAvoid is set. In that case the first hit found
                // after refAvoid has been passed replaces it, once. hasAvoid records whether the
                // current result was already found after the avoided one.
                if (result == null)
                {
                  result = new SubLayoutInteractorReference(this, indexObject, subInteractor);
                  hasAvoid = afterAvoid;
                }
                else if (refAvoid != null)
                {
                  if (afterAvoid && !hasAvoid)
                  {
                    result = new SubLayoutInteractorReference(this, indexObject, subInteractor);
                    hasAvoid = afterAvoid;
                  }
                    
                }
              }
              // Reused temporary references avoid an allocation per test. The Equals check marks
              // the point from which later hits count as being below refAvoid.
              tmpSubLayoutInteractorReference.Set(indexObject, subInteractor);
              if (tmpSubLayoutInteractorReference.Equals(refAvoid))
                afterAvoid = true;
            }
          }
        }
        if (contains)
        {
          if (result == null)
          {
            result = new LayoutInteractorIndexReference(this, indexObject);
            hasAvoid = afterAvoid;
          }
          else if (refAvoid != null)
          {
            if (afterAvoid && !hasAvoid)
            {
              result = new LayoutInteractorIndexReference(this, indexObject);
              hasAvoid = afterAvoid;
            }
                    
          }
        }
        
        tmpLayoutInteractorIndexReference.setIndex(indexObject);
        if (tmpLayoutInteractorIndexReference.Equals(refAvoid))
          afterAvoid = true;
      }
      
      return result;
    }
    
    ///<summary>Returns an enumeration of all layout objects at the given (x, y) position.</summary>
    ///<param name="x">x-coordinate</param>
    ///<param name="y">y-coordinate</param>
    ///<returns>A enumerator with the result.</returns>
    private LayoutInteractorEnumeration findAllLayoutObjects(double x, double y)
    {
      int count = 0;
      int indexObject = reportElements.Length;
      while (--indexObject >= 0)
      {
        bool contains = Contains(indexObject, x, y, false);
        if (contains)
        {
          ReportEditor.ElementEditData editData =
            getElementEditData(indexObject);
          LayoutObjectInteractor interactor = editData.layoutObjectInteractor;
          LayoutObjectInteractor[] subInteractors = editData.subInteractors;
          
          if (subInteractors != null)
          {
            for (int i = 0; i < subInteractors.Length; i++)
            {
              LayoutObjectInteractor subInteractor = subInteractors[i];
              if (subInteractor.Contains(x, y, false))
              {
                if (count >= tmpHitInteractors.Length)
                {
                  tmpHitInteractors = MemUtilities.realloc(tmpHitInteractors);
                }
                tmpHitInteractors[count++] = subInteractor;
              }
            }
          }
          if (count >= tmpHitInteractors.Length)
          {
            tmpHitInteractors = MemUtilities.realloc(tmpHitInteractors);
          }
          tmpHitInteractors[count++] = interactor;
        }
      }
      
      // The result is stored in shared fields (the array and the enumerator). It stays valid only
      // until the next find call, and callers must not keep it.
      tmpHitInteractorEnum.setInput(tmpHitInteractors,count);
      return tmpHitInteractorEnum;
    }
    
    ///<summary>Returns an enumeration of all layout references at the given (x, y) position.</summary>
    ///<param name="x">x-coordinate</param>
    ///<param name="y">y-coordinate</param>
    ///<returns>A enumerator with the result.</returns>
    private LayoutInteractorRefEnumeration findAllLayoutRefs(double x, double y)
    {
      int count = 0;
      int indexRefs = 0;
      int indexSubRefs = 0;
      
      
      int indexObject = reportElements.Length;
      while (--indexObject >= 0)
      {
        bool contains = Contains(indexObject, x, y, false);
        if (contains)
        {
          ReportEditor.ElementEditData editData =
            getElementEditData(indexObject);
          LayoutObjectInteractor interactor = editData.layoutObjectInteractor;
          LayoutObjectInteractor[] subInteractors = editData.subInteractors;
          
          if (subInteractors != null)
          {
            for (int i = 0; i < subInteractors.Length; i++)
            {
              LayoutObjectInteractor subInteractor = subInteractors[i];
              if (subInteractor.Contains(x, y, false))
              {
                if (count >= tmpHitInteractorRefs.Length)
                {
                  tmpHitInteractorRefs = MemUtilities.realloc(tmpHitInteractorRefs);
                }
                // The pool of reusable sub references grows one entry at a time. Entries are
                // overwritten with Set on each call instead of being reallocated.
                if (indexSubRefs >= tmpHitSubRefs.Length)
                {
                  tmpHitSubRefs = 
                    ArrayUtilities.Add(tmpHitSubRefs,
                      new SubLayoutInteractorReference(this, -1, null));
                }
                tmpHitSubRefs[indexSubRefs].Set(indexObject, subInteractor);
                tmpHitInteractorRefs[count++] = tmpHitSubRefs[indexSubRefs++];
              }
            }
          }
          if (count >= tmpHitInteractorRefs.Length)
          {
            tmpHitInteractorRefs = MemUtilities.realloc(tmpHitInteractorRefs);
          }
          if (indexRefs >= tmpHitIndexRefs.Length)
          {
            tmpHitIndexRefs = 
              ArrayUtilities.Add(tmpHitIndexRefs,
                new LayoutInteractorIndexReference(this, -1));
          }
          tmpHitIndexRefs[indexRefs].setIndex(indexObject);
          tmpHitInteractorRefs[count++] = tmpHitIndexRefs[indexRefs++];
        }
      }
      
      // Returns the shared enumerator over the shared buffers. A later call overwrites these
      // references.
      tmpHitInteractorRefEnum.setInput(tmpHitInteractorRefs, count);
      return tmpHitInteractorRefEnum;
    }

    ///<summary>Returns an enumeration of all layout references that 
    ///intersects a given area.</summary>
    ///<param name="rectangle">Area to test.</param>
    ///<param name="contains">If <c>true</c>, only layout objects that lies completely within the area
    ///will be returned. If <c>false</c>, the standard intersect. test will be used.</param>
    ///<returns>A enumerator with the result.</returns>
    private LayoutInteractorRefEnumeration findAllLayoutRefs(RectangleD rectangle, bool contains)
    {
      int count = 0;
      int indexRefs = 0;
      int indexSubRefs = 0;
      
      
      int indexObject = reportElements.Length;
      while (--indexObject >= 0)
      {
        bool intersect = Intersects(indexObject, rectangle, contains);
        if (intersect)
        {
          ReportEditor.ElementEditData editData =
            getElementEditData(indexObject);
          LayoutObjectInteractor interactor = editData.layoutObjectInteractor;
          LayoutObjectInteractor[] subInteractors = editData.subInteractors;
          
          if (subInteractors != null)
          {
            for (int i = 0; i < subInteractors.Length; i++)
            {
              LayoutObjectInteractor subInteractor = subInteractors[i];
              if (subInteractor.intersects(rectangle, contains))
              {
                if (count >= tmpHitInteractorRefs.Length)
                {
                  tmpHitInteractorRefs = MemUtilities.realloc(tmpHitInteractorRefs);
                }
                if (indexSubRefs >= tmpHitSubRefs.Length)
                {
                  tmpHitSubRefs = 
                    ArrayUtilities.Add(tmpHitSubRefs,
                      new SubLayoutInteractorReference(this, -1, null));
                }
                tmpHitSubRefs[indexSubRefs].Set(indexObject, subInteractor);
                tmpHitInteractorRefs[count++] = tmpHitSubRefs[indexSubRefs++];
              }
            }
          }
          if (count >= tmpHitInteractorRefs.Length)
          {
            tmpHitInteractorRefs = MemUtilities.realloc(tmpHitInteractorRefs);
          }
          if (indexRefs >= tmpHitIndexRefs.Length)
          {
            tmpHitIndexRefs = 
              ArrayUtilities.Add(tmpHitIndexRefs,
                new LayoutInteractorIndexReference(this, -1));
          }
          tmpHitIndexRefs[indexRefs].setIndex(indexObject);
          tmpHitInteractorRefs[count++] = tmpHitIndexRefs[indexRefs++];
        }
      }
      
      tmpHitInteractorRefEnum.setInput(tmpHitInteractorRefs, count);
      return tmpHitInteractorRefEnum;
    }
    
    ///<summary>Determines if two references are equal, even if one or both
    ///references are <c>null</c></summary>
    ///<param name="interactorRef1">First reference.</param>
    ///<param name="interactorRef2">First reference.</param>
    ///<returns><c>true</c> if the two references are equal (or both <c>null</c>), <c>false</c>
    ///otherwise.</returns>
    private bool refEquals(LayoutInteractorReference interactorRef1,
      LayoutInteractorReference interactorRef2)
    {
      // Two null references count as equal. A null first reference equals only null.
      if (interactorRef1 == null)
        return interactorRef2 == null;
      else
        return interactorRef1.Equals(interactorRef2);
    }

    
    ///<summary>Indicates if there is an exclusively selected object.</summary>
    ///<returns><c>true</c> if there is an exclusively selected object, <c>false</c> otherwise.</returns>
    private bool HasExclusiveSelection
    {
      get {return hasExclusiveSelection;}
    }
    
    ///<summary>Gets a reference to the exclusively selected object.</summary>
    private LayoutInteractorReference RefExclusivelySelectedObject
    {
      // Requires at least one selected reference. Callers check HasExclusiveSelection first.
      get {return refSelectedObjects.References[0];}
    }
    
    ///<summary>Update the status associated with the exclusivly selected object, if any.</summary>
    private void updateExclusivelySelectedMode()
    {
      // Exclusive mode applies only when exactly one object is selected.
      if (refSelectedObjects.References.Length != 1)
        return;
      
      IUIMode currentMode = modeTracker.getCurrentMode();
      // The object counts as active in any mode other than a ReportMode.
      bool isObjectActive = !(currentMode is ReportMode);
      bool isSelectMode = currentMode == modeSelect;
      
      LayoutInteractorReference currentObjectRef = refSelectedObjects.References[0];
      LayoutObjectInteractor currentObject = currentObjectRef.LayoutObjectInteractor;
      currentObject.setExclusivelySelected(true);
      if (!isObjectActive)
      {
        currentObject.OnFocus(false);
      }

      exclusiveModeOwnership.SetInteractor(isObjectActive ? currentObject : null);
      // Grabbing is turned off when the selection is expanded or the editor is in read mode.
      if (isSelectMode && areSelectedObjectsExpanded())
        isSelectMode = false;
      if (ReadMode)
        isSelectMode = false;
      currentObject.setGrabbable(isSelectMode);
      if (isObjectActive && Focused)
        currentObject.OnFocus(true);
      hasExclusiveSelection = true;
      isExclusiveObjectActive = isObjectActive;
    }
    
    ///<summary>Clears the exclusive selection status, if any.</summary>
    ///<returns>The layout object interactor reference of the previously 
    ///exclusively selected object, if any. <c>null</c> if there was no
    ///exclusively selected object.</returns>
    private LayoutInteractorReference clearExclusiveSelection()
    {
      if (!hasExclusiveSelection)
        return null;
      
      hasExclusiveSelection = false;

      LayoutInteractorReference[] currentObjectRefs = refSelectedObjects.References;
      
      LayoutInteractorReference currentObjectRef = currentObjectRefs[0];
      LayoutObjectInteractor currentObject = currentObjectRef.LayoutObjectInteractor;

      // The border is hidden while the state changes and its previous visibility restored
      // afterwards. The selection set is then emptied.
      bool borderVisible = currentObject.setBorderVisible(false);
        currentObject.OnFocus(false);
      exclusiveModeOwnership.Clear();
      currentObject.setGrabbable(false);
      currentObject.setExclusivelySelected(false);
        
      currentObject.setBorderVisible(borderVisible);
      SetSelectedObjectSet(new LayoutInteractorRefSet(this));

      return currentObjectRef;
    }
    
    ///<summary>Selects one object.</summary>
    ///<remarks>If there already was a selected object, it is deselected first.<br>
    ///The exclusively selected object of the current mode is also cleared.
    ///</remarks>
    ///<param name="interactorReference">Reference to object to select, can be <c>null</c>.</param>
    ///<param name="additional"><c>true</c> if the object should simply be added (or removed)
    ///to the current selection,
    ///<c>false</c> if the old selection should be cleared before the specified
    ///object is selected.</param>
    ///<returns><c>true</c> if an object was selected, <c>false</c> if no object
    ///could be selected.</returns>
    private bool select(LayoutInteractorReference interactorReference, bool additional)
    {
      // A copy is stored, because callers pass reusable temporary references that change later.
      if (interactorReference != null)
        interactorReference = interactorReference.cloneSelf();
      bool borderVisible = false;
      if (interactorReference != null)
        borderVisible = interactorReference.LayoutObjectInteractor.setBorderVisible(false);
        

      // The finally block restores border visibility on every return path, including the early
      // returns.
      try
      {
        
        if (!additional)
        {
          // Clear previous selection
          LayoutInteractorReference[] selectedObjectRefs = refSelectedObjects.References;
          bool alreadySelected = false;
          for (int i = 0; i < selectedObjectRefs.Length; i++)
          {
            LayoutInteractorReference lastObjectRef = selectedObjectRefs[i];
            if (refEquals(lastObjectRef, interactorReference))
            {
              alreadySelected = true;
            }
            else
            {
              lastObjectRef.LayoutObjectInteractor.setSelected(false);
            }
          }
          // Reselecting the only object already selected keeps it selected instead of toggling it.
          // The other objects were deselected above.
          if (alreadySelected)
          {
            SetSelectedObjectSet(new LayoutInteractorRefSet(this, interactorReference));
            return true;
          }
          SetSelectedObjectSet(new LayoutInteractorRefSet(this));
        }
        
        // In additive mode the object is toggled: removed if already present, added otherwise.
        // Passing null selects nothing and returns false.
        if (additional)
        {
          if (interactorReference == null)
            return false;
          
          LayoutInteractorRefSet refSelectedObjectsLocal = refSelectedObjects; 
          clearExclusiveSelection();
          LayoutObjectInteractor interactor = interactorReference.LayoutObjectInteractor;
          int indexOf = ArrayUtilities.IndexOf(refSelectedObjectsLocal.References,
            interactorReference);  
          LayoutInteractorRefSet newRefSet;
  
          if (indexOf >= 0)
          {
            newRefSet = refSelectedObjectsLocal.Remove(interactorReference);
            interactor.setSelected(false);
          }
          else
          {
            newRefSet = refSelectedObjectsLocal.Add(interactorReference);
            interactor.setSelected(true);
          }
  
          SetSelectedObjectSet(newRefSet);
        }
        else
        {
          if (hasExclusiveSelection)
          {
            LayoutInteractorReference lastRef = clearExclusiveSelection();

            if (lastRef != null)
            {
              LayoutObjectInteractor lastObject = lastRef.LayoutObjectInteractor;
              lastObject.setSelected(false);
            }
          }
          if (interactorReference != null)
          {
            LayoutObjectInteractor interactor = interactorReference.LayoutObjectInteractor;
            interactor.setSelected(true);
            SetSelectedObjectSet(new LayoutInteractorRefSet(this, interactorReference));
          }
        }
        
        return true;
      }
      finally
      {
        if (interactorReference != null)
          interactorReference.LayoutObjectInteractor.setBorderVisible(borderVisible);
      }
    }

    internal bool select(LayoutInteractorReference interactorReference)
    {
      return select(interactorReference, false);
    }

    ///<summary>Selects one object.</summary>
    ///<param name="index">Index of the object to select, or <c>-1</c> if no object
    ///should be selected.</param>
    ///<param name="additional"><c>true</c> if the object should simply be added (or removed)
    ///to the current selection,
    ///<c>false</c> if the old selection should be cleared before the specified
    ///object is selected.</param>
    ///<returns><c>true</c> if the object was selected, <c>false</c> if no such object
    ///could be selected. </returns>
    private bool select(int index, bool additional)
    {
      // A negative index means no object. With additional=false this clears the selection.
      if (index < 0)
        return select(null, additional);
      else
        return select(
          new LayoutInteractorIndexReference(this, index),
          additional);
    }

    ///<summary>Selects one object (first clears all previous selections).</summary>
    ///<param name="index">Index of the object to select, or <c>-1</c> if no object
    ///should be selected.</param>
    ///<returns><c>true</c> if the object was selected, <c>false</c> if no such object
    ///could be selected. </returns>
    private bool select(int index)
    {
      return select(index, false);
    }

    
    private ViewMouseEvent createViewMouseEvent(
      System.Windows.Forms.MouseEventArgs e, bool screenCoordinates)
    {
        // tmpPoint1 is a shared field. The point is copied out before the event is built.
        tmpPoint1.X = e.X;
        tmpPoint1.Y = e.Y;
        Point point = tmpPoint1;
        if (screenCoordinates)
          point = PointToClient(tmpPoint1);
        
        // Converts pixels to logical coordinates. The event carries both the logical and the pixel
        // position.
        PointD numPoint = viewer.Transform.InverseTransform(point);
      
        ViewMouseEvent viewMouseEvent = new ViewMouseEvent(e.Button, e.Clicks, e.Delta, Control.ModifierKeys,
          numPoint.X, numPoint.Y, point.X, point.Y);
        
        return viewMouseEvent;
    }
    
    ///<summary>Determines if the vertical scrollbar should be currently visible.</summary>
    ///<returns><c>true</c> if the vertical scrollbar should be visible, <c>false</c> otherwise.</returns>
    private bool IsVertScrollbarVisible()
    {
      // Hidden in the fit modes that fit height or the whole window, because those views need no
      // vertical scrolling.
      switch (zoomMode)
      {
        case ReportEditor.ZoomModes.FitHeight:
        case ReportEditor.ZoomModes.FitWindow:
          return false;
        default:
          break;
      }
      return true;
    }
    
    ///<summary>Determines if the horizontal scrollbar should be currently visible.</summary>
    ///<returns><c>true</c> if the horizontal scrollbar should be visible, <c>false</c> otherwise.</returns>
    private bool IsHorzScrollbarVisible()
    {
      switch (zoomMode)
      {
        case ReportEditor.ZoomModes.FitHeight:
        case ReportEditor.ZoomModes.FitWindow:
        case ReportEditor.ZoomModes.FitWidth:
          return false;
        default:
          break;
      }
      return true;
    }



  }
}
