using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan;
using GaltaVan.UI;
using GaltaVan.Drawing;
using GaltaVan.UI.Controls;
using GaltaVan.UI.Plots;
using GaltaVan.Documents;
using GaltaVan.Documents.Common;
using GaltaVan.Util;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.DataSets.Utils;
using GaltaVan.LabAssistant.Report.Graph;


namespace GaltaVan.LabAssistant.Report
{
    public partial class ReportEditor : Control, ReportManipulator {

        /// <summary>
        /// Records which button went down and where, in pixels and logical units, then routes the
        /// press: to the capturing interactor if there is one, otherwise (outside report mode) to
        /// the pick listener or the first interactor under the cursor that accepts it, and finally
        /// to mode-specific handling for select, zoom, text and legend modes. The local
        /// clearRubberBox becomes true when something consumed the press; while it stays false, the
        /// mode fallback runs.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);

            // Set on every press that gets this far and cleared on every release in OnMouseUp.
            ReportCapture = true;

            lastMousePosition.X = e.X;
            lastMousePosition.Y = e.Y;

            // Read once, so every branch below sees the Control key state as it was at press time.
            Keys modifierKeys = ModifierKeys;

            // Takes keyboard focus so later key input goes to the editor.
            Focus();

            double mouseX = xToLogical(e.X);
            double mouseY = yToLogical(e.Y);

            if (e.Button == MouseButtons.Left) {
                // A second press of the same button without a release is ignored entirely, so the
                // press position stored by the first press stays in place for OnMouseUp.
                if (isLeftMouseButtonDown)
                    return;

                // The pixel position drives the click-versus-drag tests in OnMouseUp; the logical
                // position anchors rubber boxes and new text or legend rectangles.
                leftMouseDownPosition = new Point(e.X, e.Y);
                leftMouseDownLogicalPosition = new PointD(mouseX, mouseY);

                isLeftMouseButtonDown = true;
            }
            if (e.Button == MouseButtons.Right) {
                if (isRightMouseButtonDown)
                    return;
                rightMouseDownPosition = new Point(e.X, e.Y);
                rightMouseDownLogicalPosition = new PointD(mouseX, mouseY);

                isRightMouseButtonDown = true;
            }

            IUIMode mode = modeTracker.getCurrentMode();

            ViewMouseEvent viewMouseEvent = createViewMouseEvent(e, false);
            bool clearRubberBox = false;

            // While an interactor holds capture, every press goes to it alone and its capture is
            // renewed, so no hit testing or mode fallback happens.
            if (refMouseCapture != null) {
                refMouseCapture.LayoutObjectInteractor.OnMouseDown(viewMouseEvent);
                setCapture(refMouseCapture);

                clearRubberBox = true;
            } else {
                // Hit testing of individual objects is skipped in report mode, so the press falls
                // through to the mode handling below.
                if (!isReportMode(mode)) {
                    getAllSelectedObjects();
                    LayoutInteractorRefEnumeration enumeration = findAllLayoutRefs(mouseX, mouseY);
                    while (enumeration.hasMoreElements()) {
                        LayoutInteractorReference refInteractor = enumeration.nextReference();
                        LayoutObjectInteractor interactor = refInteractor.LayoutObjectInteractor;

                        // With a pick listener installed, the first interactor under the cursor
                        // that it accepts is picked and the loop stops; interactors it rejects are
                        // skipped without being offered the press.
                        if (pickListener != null) {
                            if (!pickListener.CanPick(interactor))
                                continue;

                            DoPick(interactor);
                            clearRubberBox = true;
                            break;
                        }

                        // Without a pick listener, each interactor that can work in the current
                        // mode is selected, replacing the selection, and offered the press. The
                        // first one returning true takes capture and ends the search; one
                        // returning false still leaves itself selected while the loop moves on.
                        if (interactor.CanActivateMode(mode)) {
                            select(refInteractor, false);
                            clearRubberBox = interactor.OnMouseDown(viewMouseEvent);
                            if (clearRubberBox) {
                                setCapture(refInteractor);
                                break;
                            }
                        }
                    }
                    // With a pick listener active, the mode fallback is suppressed even when
                    // nothing under the cursor was picked.
                    if (pickListener != null)
                        clearRubberBox = true;
                }
            }

            if (!clearRubberBox) {
                if (mode == modeSelect) {
                    if (e.Button == MouseButtons.Left) {
                        // Control held means the hit object is added to the selection instead of
                        // replacing it.
                        bool isSelectMore = (modifierKeys & Keys.Control) != 0;

                        // If the single exclusively selected object contains the point, the press
                        // is left to that object, and no reselection or rubber box starts.
                        if (HasExclusiveSelection
                            &&
                            RefExclusivelySelectedObject.LayoutObjectInteractor.Contains(mouseX, mouseY, true)
                            // We already selected the actual contained item in ref above, so we need not directly active the internal here
                            ) {
                            return;
                        }

                        LayoutInteractorReference refIdx = findLayoutObject(mouseX, mouseY, null);
                        LayoutInteractorReference[] selectedObjects = getAllSelectedObjects();
                        bool isMouseDownOnSelected = false;
                        for (int i = 0; i < selectedObjects.Length; i++) {
                            if (refEquals(selectedObjects[i], refIdx))
                                isMouseDownOnSelected = true;
                        }
                        // A press on an already selected object without Control keeps the whole
                        // selection, so a group of objects can be grabbed together; otherwise the
                        // hit object, or nothing, becomes the selection, or with Control is added
                        // to it.
                        if (isSelectMore || !isMouseDownOnSelected) {
                            select(refIdx, isSelectMore);
                        }
                        // A press on empty space starts a rubber box, which OnMouseUp turns into
                        // an area selection.
                        isRubberBoxing = refIdx == null;
                    }
                    // A right press builds a context menu for the objects it concerns: the whole
                    // selection if the press lands on a selected object, the single hit object
                    // otherwise, or no objects on empty space, in which case no menu is shown.
                    if (e.Button == MouseButtons.Right) {
                        LayoutInteractorReference refIdx = findLayoutObject(mouseX, mouseY, null);
                        LayoutInteractorReference[] selectedObjects = getAllSelectedObjects();
                        bool isMouseDownOnSelected = false;
                        for (int i = 0; i < selectedObjects.Length; i++) {
                            if (refEquals(selectedObjects[i], refIdx))
                                isMouseDownOnSelected = true;
                        }

                        LayoutObjectInteractor[] conInteractors;
                        int count;

                        bool selectInteractor = false;

                        if (isMouseDownOnSelected) {
                            conInteractors = refsToInteractors(selectedObjects);
                            count = conInteractors == null ? 0 : conInteractors.Length;
                        } else if (refIdx != null) {
                            conInteractors = new LayoutObjectInteractor[1];
                            conInteractors[0] = refIdx.LayoutObjectInteractor;
                            count = 1;

                            selectInteractor = true;
                        } else {
                            conInteractors = new LayoutObjectInteractor[0];
                            count = 0;
                        }

                        CommandSet menuItems = null;
                        if (count > 0) {
                            // Group command processors are asked in order and the first non-null
                            // menu wins; a single object falls back to its own menu when no
                            // processor offers one.
                            for (int i = 0; i < groupCommandProcessors.Length; i++) {
                                GroupCommandProcessor groupCommandProcessor = groupCommandProcessors[i];
                                menuItems = groupCommandProcessor.getContextMenu(conInteractors, count);
                                if (menuItems != null)
                                    break;
                            }
                        }
                        if (menuItems == null && count == 1) {
                            menuItems = conInteractors[0].getContextMenu();
                        }
                        if (menuItems != null) {
                            // Clearing the right-button flag makes OnMouseUp drop the matching
                            // release, since the menu has consumed the click.
                            isRightMouseButtonDown = false;

                            // An unselected hit object is selected only once a menu is actually
                            // going to be shown.
                            if (selectInteractor)
                                select(refIdx);

                            // The stored press position is converted to screen coordinates because
                            // the menu is placed in screen space.
                            Point screenPoint = PointToScreen(rightMouseDownPosition);
                            UICommandManager.ShowContextMenu(screenPoint, menuItems, uiListener);

                            return;
                        }
                    }
                }


                // In zoom mode a right press during a left drag cancels the zoom drag; clearing
                // the right flag stops the following right release from zooming out.
                if (mode == modeZoom && e.Button == MouseButtons.Right && isLeftMouseButtonDown) {
                    cancelZoom();
                    isRightMouseButtonDown = false;
                }

                // In text and legend placement modes, a right press cancels the rubber box being
                // drawn, and its release is then dropped.
                if (mode == RTFViewElement.modeEditText || mode == LegendViewElement.modeLegend) {
                    switch (e.Button) {
                        case MouseButtons.Right :
                            CancelRubberBox();
                            isRightMouseButtonDown = false;
                            break;
                    }
                }
            }

            // The cursor is refreshed for the logical point, except where an earlier return
            // already left the method.
            setCursor(mouseX, mouseY);
        }

        /// <summary>
        /// Mirrors OnMouseDown: the release goes to the capturing interactor or to the first
        /// interactor under the cursor that handles it, and otherwise completes what the current
        /// mode started, such as a rubber-box selection, dropping grabbed objects, a zoom click or
        /// drag, or placing a text or legend element. Capture, rubber box and the released button's
        /// flag are cleared at the end.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);

            ReportCapture = false;

            lastMousePosition.X = e.X;
            lastMousePosition.Y = e.Y;

            // A release whose press was never recorded, or was consumed by a context menu or a
            // zoom cancel, is dropped here, leaving capture and the rubber box untouched.
            if (e.Button == MouseButtons.Left && !isLeftMouseButtonDown)
                return;
            if (e.Button == MouseButtons.Right && !isRightMouseButtonDown)
                return;

            Keys modifierKeys = ModifierKeys;

            double mouseX = xToLogical(e.X);
            double mouseY = yToLogical(e.Y);

            IUIMode mode = modeTracker.getCurrentMode();

            ViewMouseEvent viewMouseEvent = createViewMouseEvent(e, false);

            bool mouseUpHandled = false;
            // Unlike OnMouseDown, interactors under the cursor are only asked to handle the
            // release; none is selected here.
            if (refMouseCapture != null) {
                refMouseCapture.LayoutObjectInteractor.OnMouseUp(viewMouseEvent);
                mouseUpHandled = true;
            } else if (!isReportMode(mode)) {
                LayoutInteractorEnumeration enumeration = findAllLayoutObjects(mouseX, mouseY);
                while (enumeration.hasMoreElements()) {
                    LayoutObjectInteractor interactor = enumeration.nextInteractor();
                    mouseUpHandled = interactor.OnMouseUp(viewMouseEvent);
                    if (mouseUpHandled)
                        break;
                }
            }

            if (!mouseUpHandled) {
                if (mode == modeSelect && e.Button == MouseButtons.Left) {
                    if (isRubberBoxing) {
                        isRubberBoxing = false;

                        // The rectangle spans from the logical press point to the release point;
                        // every object findAllLayoutRefs reports for it is added to the selection
                        // without clearing what is already selected.
                        RectangleD rect = fixupRectangle(leftMouseDownLogicalPosition, new PointD(mouseX, mouseY));

                        // Select all items inside rect
                        LayoutInteractorRefEnumeration en = findAllLayoutRefs(rect, false);
                        while (en.hasMoreElements()) {
                            LayoutInteractorReference refInteractor = en.nextReference();
                            select(refInteractor, true);
                        }
                    } else if (isObjectGrabbed) {
                        isObjectGrabbed = false;

                        LayoutInteractorReference[] refEditedObjects = getAllSelectedObjects();
                        for (int i = 0; i < refEditedObjects.Length; i++) {
                            LayoutInteractorReference refIdx = refEditedObjects[i];
                            refIdx.LayoutObjectInteractor.release();
                        }
                        setHighlightedObjects(viewMouseEvent);
                    }
                }

                if (mode == modeZoom) {
                    if (e.Button == MouseButtons.Left && isLeftMouseButtonDown) {
                        // Movement under 10 pixels, counted as horizontal plus vertical distance,
                        // is a click. A press at (100, 100) released at (104, 103) gives 4 + 3 =
                        // 7, so the view zooms in by 2 around the pressed point instead of zooming
                        // to a dragged box.
                        int totalDelta = Math.Abs(e.X - leftMouseDownPosition.X) + Math.Abs(e.Y - leftMouseDownPosition.Y);
                        if (totalDelta < 10) {
                            TransformXY transform = viewer.Transform;
                            // The logical point under the press is read before the scale doubles;
                            // the offsets are then set from InverseScale of the client centre so
                            // that point ends up in the middle of the window, with the denominator
                            // offsets zeroed.
                            PointD centerLocation = transform.InverseTransform(leftMouseDownPosition);

                            transform.scaleX *= 2;
                            transform.scaleY *= 2;

                            Size clientSize = ClientSize;
                            PointD center = new PointD(clientSize.Width/2.0, clientSize.Height/2.0);

                            PointD newCenter = transform.InverseScale(center);
                            transform.offsetX = -centerLocation.X + newCenter.X;
                            transform.offsetY = -centerLocation.Y + newCenter.Y;
                            transform.denominatorOffsetX = 0;
                            transform.denominatorOffsetY = 0;

                            viewer.Transform = transform;

                            clearZoomToWindowMode();
                            updateTransform();
                            updateScrollbarPosition();
                            updateRulerPosition(true);
                            Invalidate();
                        } else {
                            Rectangle rect = fixupZoomRectangle(leftMouseDownPosition, new Point(e.X, e.Y));

                            // The dragged pixel rectangle from fixupZoomRectangle is checked
                            // again, since its width plus height can still fall below 10; in that
                            // case the view does not change.
                            totalDelta = rect.Width + rect.Height;
                            if (totalDelta >= 10) {
                                TransformXY transform = viewer.Transform;
                                // Both corners go back to logical units and the top-left becomes
                                // the new origin. The scale is fitted to the rectangle's width
                                // only, so the drag's height does not limit the zoom: an 800 pixel
                                // wide client and a drag covering 200 logical units across give a
                                // scale of 4 on both axes.
                                PointD leftTop = transform.InverseTransform(new PointD(rect.X, rect.Y));
                                PointD rightBottom = transform.InverseTransform(new PointD(rect.X + rect.Width, rect.Y + rect.Height));

                                transform.denominatorOffsetX = 0;
                                transform.denominatorOffsetY = 0;
                                transform.offsetX = -leftTop.X;
                                transform.offsetY = -leftTop.Y;

                                Size rs = ClientSize;
                                double scale = rs.Width/(rightBottom.X - leftTop.X);
                                transform.scaleX = transform.scaleY = scale;

                                viewer.Transform = transform;

                                clearZoomToWindowMode();
                                updateTransform();
                                updateScrollbarPosition();
                                updateRulerPosition(true);
                                Invalidate();
                            }
                        }
                    }


                    // A right click in zoom mode halves the scale around the pressed point, using
                    // the same centring steps as the zoom-in click; this button has no drag
                    // threshold.
                    if (e.Button == MouseButtons.Right && isRightMouseButtonDown) {
                        TransformXY transform = viewer.Transform;
                        PointD centerLocation = transform.InverseTransform(rightMouseDownPosition);

                        transform.scaleX /= 2;
                        transform.scaleY /= 2;

                        Size clientSize = ClientSize;
                        PointD center = new PointD(clientSize.Width/2.0, clientSize.Height/2.0);

                        PointD newCenter = transform.InverseScale(center);
                        transform.offsetX = -centerLocation.X + newCenter.X;
                        transform.offsetY = -centerLocation.Y + newCenter.Y;
                        transform.denominatorOffsetX = 0;
                        transform.denominatorOffsetY = 0;

                        viewer.Transform = transform;

                        clearZoomToWindowMode();
                        updateTransform();
                        updateScrollbarPosition();
                        updateRulerPosition(true);
                        Invalidate();
                    }
                }

                // A left release in text mode creates a text element, but only when no interactor
                // held capture.
                if (mode == RTFViewElement.modeEditText && e.Button == MouseButtons.Left && isLeftMouseButtonDown && refMouseCapture == null) {
                    int deltaX = Math.Abs(e.X - leftMouseDownPosition.X);
                    int deltaY = Math.Abs(e.Y - leftMouseDownPosition.Y);

                    LayoutInteractorReference refIdx = null;
                    // The drag counts as a sized box only if it moved more than 10 pixels across,
                    // more than 3 pixels vertically, and more than RTFBOX_HORZ_LOG_SIZE_TRESHOLD
                    // in logical width; otherwise a 50 by 10 mm element is placed at the release
                    // point. A drag of 40 by 2 pixels fails the vertical test, so the default size
                    // is used.
                    if (deltaX > 10 && deltaY > 3
						&& Math.Abs(leftMouseDownLogicalPosition.X - mouseX) > RTFBOX_HORZ_LOG_SIZE_TRESHOLD) {
                        double ox = leftMouseDownLogicalPosition.X;
                        double oy = leftMouseDownLogicalPosition.Y;
                        // mouseX - ox and mouseY - oy are negative when the drag went left or up;
                        // the rectangle is passed through makePositive before use.
                        RectangleD size = RectangleDUtil.makePositive(new RectangleD(ox, oy, mouseX - ox, mouseY - oy));

                        refIdx = createRTFElement(size, viewer.IndexPage, false);
                    } else {
                        refIdx = createRTFElement(new RectangleD(mouseX, mouseY, UnitUtil.fromMM(50), UnitUtil.fromMM(10)), viewer.IndexPage, true);
                    }

                    // The new element is selected and receives the release event; a null result
                    // from createRTFElement skips this, but text mode is still left afterwards.
                    if (refIdx != null) {
                        LayoutObjectInteractor dataObjectInteractor = refIdx.LayoutObjectInteractor;
                        select(refIdx);
                        dataObjectInteractor.OnMouseUp(viewMouseEvent);
                    }

                    modeTracker.leaveMode(false);
                }


                // Legend placement follows the same drag test, with
                // LEGENDBOX_HORZ_LOG_SIZE_TRESHOLD and a 100 by 20 mm default. Afterwards it
                // clears m_parentElementName and switches to select mode instead of leaving the
                // mode, and the release is not forwarded to the new element.
                if (mode == LegendViewElement.modeLegend && e.Button == MouseButtons.Left && isLeftMouseButtonDown && refMouseCapture == null) {
                    int deltaX = Math.Abs(e.X - leftMouseDownPosition.X);
                    int deltaY = Math.Abs(e.Y - leftMouseDownPosition.Y);

                    LayoutInteractorReference refIdx = null;
                    if (deltaX > 10 && deltaY > 3
						&& Math.Abs(leftMouseDownLogicalPosition.X - mouseX) > LEGENDBOX_HORZ_LOG_SIZE_TRESHOLD) {
                        double ox = leftMouseDownLogicalPosition.X;
                        double oy = leftMouseDownLogicalPosition.Y;
                        RectangleD size = RectangleDUtil.makePositive(new RectangleD(ox, oy, mouseX - ox, mouseY - oy));

                        refIdx = createLegendElement(size, viewer.IndexPage, false);
                    } else {
                        refIdx = createLegendElement(new RectangleD(mouseX, mouseY, UnitUtil.fromMM(100), UnitUtil.fromMM(20)), viewer.IndexPage, true);
                    }

                    m_parentElementName = null;
                    modeTracker.enterMode(modeSelect, false);

                    if (refIdx != null) {
                        LayoutObjectInteractor dataObjectInteractor = refIdx.LayoutObjectInteractor;
                        select(refIdx);
                    }
                }
            }

            // Cleanup runs for handled and unhandled releases alike; only the released button's
            // flag is cleared, so a press of the other button stays tracked.
            releaseCapture();
            clearRubberBox();
            if (e.Button == MouseButtons.Left)
                isLeftMouseButtonDown = false;
            if (e.Button == MouseButtons.Right)
                isRightMouseButtonDown = false;

            setCursor(mouseX, mouseY);
        }

        /// <summary>
        /// The wheel event goes either to the capturing interactor, which then loses capture, or to
        /// the first interactor under the cursor that handles it; the editor itself neither scrolls
        /// nor zooms here. Any rubber box in progress is cleared first.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e) {
            base.OnMouseWheel(e);

            double mouseX = xToLogical(e.X);
            double mouseY = yToLogical(e.Y);

            clearRubberBox();

            IUIMode mode = modeTracker.getCurrentMode();

            ViewMouseEvent viewMouseEvent = createViewMouseEvent(e, false);

            bool mouseWheelHandled = false;
            if (refMouseCapture != null) {
                refMouseCapture.LayoutObjectInteractor.OnMouseWheel(viewMouseEvent);
                releaseCapture();
                mouseWheelHandled = true;
                return;
            }
            if (!isReportMode(mode)) {
                LayoutInteractorEnumeration enumeration = findAllLayoutObjects(mouseX, mouseY);
                while (enumeration.hasMoreElements()) {
                    LayoutObjectInteractor interactor = enumeration.nextInteractor();
                    mouseWheelHandled = interactor.OnMouseWheel(viewMouseEvent);
                    if (mouseWheelHandled)
                        break;
                }
            }
        }

        /// <summary>
        /// In select mode a double click runs a default command for the selection. It takes the
        /// first non-null command from the group command processors, then the single selected
        /// object's own default, and finally ReportCommand.PROPERTIES, so some command is always
        /// issued, even with nothing selected.
        /// </summary>
        protected override void OnDoubleClick(EventArgs e) {
            base.OnDoubleClick(e);

            IUIMode mode = modeTracker.getCurrentMode();
            if (mode == modeSelect) {
                // WinForms raises DoubleClick before the second button release; clearing the left
                // flag makes OnMouseUp drop that release, so it does not complete a drag or rubber
                // box.
                isLeftMouseButtonDown = false;
                releaseCapture();


                UICommand defaultCommand = null;

                LayoutInteractorReference[] selectedObjects = getAllSelectedObjects();
                if (selectedObjects != null && selectedObjects.Length != 0) {
                    LayoutObjectInteractor[] interactors = refsToInteractors(selectedObjects);
                    for (int i = 0; i < groupCommandProcessors.Length; i++) {
                        GroupCommandProcessor groupCommandProcessor = groupCommandProcessors[i];
                        defaultCommand = groupCommandProcessor.getDefaultCommand(interactors, interactors.Length);
                        if (defaultCommand != null)
                            break;
                    }
                }
                if (defaultCommand == null && selectedObjects != null && selectedObjects.Length == 1) {
                    defaultCommand = selectedObjects[0].LayoutObjectInteractor.getDefaultCommand();
                }

                if (defaultCommand == null)
                    defaultCommand = ReportCommand.PROPERTIES;

                uiListener.processCommand(defaultCommand, null);
            }
        }

        protected override void OnMouseEnter(EventArgs e) {
            base.OnMouseEnter(e);
        }

        /// <summary>
        /// Clearing highlights is deferred to the next idle pass, which gives a child control the
        /// pointer moved into the chance to register first through MouseEnteredChild.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) {
            base.OnMouseLeave(e);

            SafeApplication.Idle += new EventHandler(MouseLeft);
        }

        /// <summary>
        /// Unsubscribes itself first, so each subscription runs once; highlights are cleared only
        /// when no child control is still hovered.
        /// </summary>
        private void MouseLeft(object source, EventArgs e) {
            SafeApplication.Idle -= new EventHandler(MouseLeft);
            if (hoveredChildControls.Count == 0)
                clearHighlightedObjects();
        }

        /// <summary>
        /// Each child is recorded at most once, so a single MouseLeftChild call removes it.
        /// </summary>
        internal void MouseEnteredChild(Control child) {
            if (hoveredChildControls.Contains(child))
                return;

            hoveredChildControls.Add(child);
        }

        /// <summary>
        /// Leaving a child schedules the same idle check as leaving the editor, so highlights clear
        /// once the pointer is outside both.
        /// </summary>
        internal void MouseLeftChild(Control child) {
            hoveredChildControls.Remove(child);
            SafeApplication.Idle += new EventHandler(MouseLeft);
        }

        /// <summary>
        /// The scrollbar value is an offset from the top of workAreaRectangle in logical units. It
        /// is mapped to a pixel row and compared with the top of the trimmed client area; if that
        /// row sits 120 pixels below the top, scrollView receives -120.
        /// </summary>
        protected void OnScrollVertically(object o, ScrollEventArgs e) {
            int newValue = e.NewValue;

            double logN = newValue + workAreaRectangle.Y;

            Rectangle clientRectangle = getTrimmedClientRectangle();
            TransformXY transform = viewer.Transform;

            double pixelN = transform.TransformY(logN);

            int totalDeltaPixelN = (int)(pixelN - clientRectangle.Y);

            scrollView(0, -totalDeltaPixelN, true);
        }

        /// <summary>
        /// Same conversion as vertical scrolling, but along X and measured from the left edge of
        /// workAreaRectangle.
        /// </summary>
        protected void OnScrollHorizontally(object o, ScrollEventArgs e) {
            int newValue = e.NewValue;

            double logN = newValue + workAreaRectangle.X;

            Rectangle clientRectangle = getTrimmedClientRectangle();
            TransformXY transform = viewer.Transform;

            double pixelN = transform.TransformX(logN);
            int totalDeltaPixelN = (int)(pixelN - clientRectangle.X);

            scrollView(-totalDeltaPixelN, 0, true);
        }

        /// <summary>
        /// Tells each report element's container that the current page changed.
        /// </summary>
        private void UpdateIndexPage() {
            for (int i = 0; i < reportElements.Length; i++) {
                reportElements[i].elementEditData.container.updateIndexPage();
            }
        }

        /// <summary>
        /// The viewer page is set and its layout recomputed before the elements update their page,
        /// and only then is the editor repainted.
        /// </summary>
        protected void OnCurrentPageChanged(object source, EventArgs e) {
            int newIndex = pageSelector.CurrentPage;
            viewer.IndexPage = newIndex;
            viewer.updateLayout();
            UpdateIndexPage();
            Invalidate();
        }

        internal void SetCurrentPage(int indexPage) {
            pageSelector.CurrentPage = indexPage;
        }

        /// <summary>
        /// The index returned by AddPage becomes the selector's current page.
        /// </summary>
        protected void pageSelector_PageAdd(object sender, EventArgs e) {
            int newIndex = reportManager.AddPage();
            pageSelector.CurrentPage = newIndex;
        }

        protected void pageSelector_PageDelete(object sender, IntEventArgs e) {
            int indexPage = e.Value;

            // The deletion runs inside an undo group, so what DeletePage records is grouped
            // together for undo.
            using (undoRedoManager.beginGroup()) {
                reportManager.DeletePage(indexPage);
            }
        }

        /// <summary>
        /// A move that lands exactly on the origin recorded by positionFormNearObject is ignored;
        /// any other move sets indexToolFormRootObject to -1.
        /// </summary>
        protected void OnToolFormMoved(object o, EventArgs e) {
            if (currentToolForm == null)
                return;

            Rectangle bounds = currentToolForm.Bounds;
            if (bounds.X == expectedToolFormOrigin.point.X && bounds.Y == expectedToolFormOrigin.point.Y)
                return;

            indexToolFormRootObject = -1;
        }

        /// <summary>
        /// Detaches all three handlers from the closed form and forgets it.
        /// </summary>
        private void currentToolForm_Closed(object source, EventArgs e) {
            currentToolForm.Move -= new EventHandler(OnToolFormMoved);
            currentToolForm.Resize -= new EventHandler(OnToolFormResized);
            currentToolForm.Closed -= new EventHandler(currentToolForm_Closed);

            currentToolForm = null;
            indexToolFormRootObject = -1;
        }

        protected void OnToolFormResized(object source, EventArgs e) {
            updateToolFormPosition();
        }

        /// <summary>
        /// Places a form beside an anchor: either the layout object at indexObject, using its zoom
        /// rectangle mapped to screen space, or the editor's bounds when the index is negative. It
        /// uses whichever side has more room in the screen's working area. On the left the form
        /// ends at the anchor's left edge, clamped to the screen edge; on the right it starts at
        /// the anchor's right edge, pulled in so it does not pass the screen's right edge.
        /// </summary>
        protected Point positionFormNearObject(Form form, int indexObject, PointWrapper outPosition) {
            Point pointTopRight;
            Point pointTopLeft;

            if (indexObject >= 0) {
                LayoutObjectInteractor interactor = getLayoutObjectInteractor(indexObject);
                RectangleD rect = (RectangleD)interactor.getZoomRectangle();

                TransformXY transform = viewer.Transform;

                PointD logTopLeft = transform.Transform(new PointD(rect.Left, rect.Top));
                PointD logTopRight = transform.Transform(new PointD(rect.Right, rect.Top));

                pointTopLeft = PointToScreen(new Point(DoubleUtilities.Round(logTopLeft.X), DoubleUtilities.Round(logTopLeft.Y)));
                pointTopRight = PointToScreen(new Point(DoubleUtilities.Round(logTopRight.X), DoubleUtilities.Round(logTopRight.Y)));
                int scrollbarWidth = SystemInformation.VerticalScrollBarWidth;
                // The right anchor is pushed out by one vertical scrollbar width.
                pointTopRight.X += scrollbarWidth;
            } else {
                Rectangle rect = Bounds;

                pointTopRight = PointToScreen(new Point(rect.Right, rect.Top));
                pointTopLeft = PointToScreen(new Point(rect.Left, rect.Top));
            }

            Screen topLeftScreen = Screen.FromPoint(pointTopLeft);
            Screen topRightScreen = Screen.FromPoint(pointTopRight);

            Rectangle topLeftRect = topLeftScreen.WorkingArea;
            Rectangle topRightRect = topRightScreen.WorkingArea;

            // With a working area from 0 to 1920 and anchor edges at 1500 and 1700, leftSpace is
            // 1500 and rightSpace 220, so a 400 wide form goes on the left at 1500 - 400 = 1100.
            int rightSpace = topRightRect.Right - pointTopRight.X;
            int leftSpace = pointTopLeft.X - topLeftRect.Left;

            Point preferedPoint;
            int testLeft;
            if (leftSpace > rightSpace) {
                testLeft = pointTopLeft.X - form.Width;
                if (testLeft < topLeftRect.Left) {
                    preferedPoint = new Point(topLeftRect.Left, pointTopLeft.Y);
                } else {
                    preferedPoint = new Point(testLeft, pointTopLeft.Y);
                }
            } else {
                if (pointTopRight.X + form.Width > topRightRect.Right) {
                    preferedPoint = new Point(topRightRect.Right - form.Width, pointTopRight.Y);
                } else {
                    preferedPoint = pointTopRight;
                }
            }

            outPosition.point = preferedPoint;
            // Parent must be a Form here, since the cast throws otherwise; the chosen point is
            // also stored in outPosition and returned.
            Form owner = (Form)Parent;
            form.Owner = owner;

            form.Bounds = new Rectangle(preferedPoint.X, preferedPoint.Y, form.Width, form.Height);
            return preferedPoint;
        }

        /// <summary>
        /// Replaces any current tool form, detaching the handlers from the old one without closing
        /// it. It places the new form relative to the editor itself, since -2 is negative, then
        /// shows it. Handlers are attached after placement, so the initial positioning does not
        /// reach OnToolFormMoved.
        /// </summary>
        public void ShowToolForm(Form form) {
            if (currentToolForm != null) {
                currentToolForm.Move -= new EventHandler(OnToolFormMoved);
                currentToolForm.Resize -= new EventHandler(OnToolFormResized);
                currentToolForm.Closed -= new EventHandler(currentToolForm_Closed);

                currentToolForm = null;
            }

            currentToolForm = form;
            indexToolFormRootObject = -2;

            // Manual start position keeps the Bounds set by positionFormNearObject from being
            // overridden when the form is shown.
            form.StartPosition = FormStartPosition.Manual;

            positionFormNearObject(form, indexToolFormRootObject, expectedToolFormOrigin);

            form.Visible = true;
            form.Move += new EventHandler(OnToolFormMoved);
            form.Resize += new EventHandler(OnToolFormResized);
            form.Closed += new EventHandler(currentToolForm_Closed);
        }

        /// <summary>
        /// Leaves zoom-to-objects mode: forgets the zoomed objects and the zoom command state,
        /// returns zoomMode to ZOOM_MODE_BOTH, and then refreshes exclusive-selection mode and the
        /// scrollbars.
        /// </summary>
        private void clearZoomToWindowMode() {
            refZoomedObjects = null;
            zoomMode = ZOOM_MODE_BOTH;
            currentZoomState = null;
            updateExclusivelySelectedMode();
            positionScrollbars();
        }

        private bool isObjectZoomed() {
            return refZoomedObjects != null;
        }

        /// <summary>
        /// Fits a logical rectangle into the trimmed client area less any margins, keeping the area
        /// at least 32 by 32 pixels. One scale is used for both axes, taken from whichever axis is
        /// tighter, so the whole rectangle fits. A width or height of zero or less leaves that axis
        /// at positive infinity, so only the other axis sets the scale.
        /// </summary>
        private void zoomRectangleToPage(RectangleD zoomRectangle, Margins margins, int xZoomType, int yZoomType) {
            Rectangle dataRectangle = getTrimmedClientRectangle();

            if (margins != null) {
                dataRectangle.X += margins.left;
                dataRectangle.Width -= margins.left + margins.right;
                dataRectangle.Y += margins.top;
                dataRectangle.Height -= margins.top + margins.bottom;
            }
            if (dataRectangle.Width < 32) {
                dataRectangle.Width = 32;
            }
            if (dataRectangle.Height < 32) {
                dataRectangle.Height = 32;
            }

            TransformXY transform = viewer.Transform;

            double clientCalcWidth = double.PositiveInfinity;
            if (zoomRectangle.Width > 0)
                clientCalcWidth = (dataRectangle.Width)/zoomRectangle.Width;

            double clientCalcHeight = double.PositiveInfinity;
            if (zoomRectangle.Height > 0)
                clientCalcHeight = (dataRectangle.Height)/zoomRectangle.Height;

            double scale;
            // For a 640 by 480 area and a 200 by 100 rectangle, width gives 3.2 and height 4.8, so
            // 3.2 is used.
            if (clientCalcWidth > clientCalcHeight)
                scale = clientCalcHeight;
            else
                scale = clientCalcWidth;

            transform.scaleX = transform.scaleY = scale;

            // In ZOOM_MODE_BOTH the offsets move the rectangle's left edge, or its centre when the
            // width is not negative, to the origin, while the denominator offsets hold the data
            // area's matching pixel position, so the two line up. Any other X mode keeps the
            // current horizontal offsets.
            switch (xZoomType) {
                case ZOOM_MODE_BOTH:
                    transform.offsetX = -zoomRectangle.X;
                    // Offset for denominator, to position on current scroll
                    transform.denominatorOffsetX = -dataRectangle.X;
                    if (zoomRectangle.Width >= 0) {
                        transform.offsetX -= (zoomRectangle.Width/2.0);
                        // Offset for denominator, to position on current scroll
                        transform.denominatorOffsetX -= dataRectangle.Width/2;
                    }
                    break;
                default:
                    break;
            }

            switch (yZoomType) {
                case ZOOM_MODE_BOTH:
                    transform.offsetY = -zoomRectangle.Y;
                    // Offset for denominator, to position on current scroll
                    transform.denominatorOffsetY = -dataRectangle.Y;
                    if (zoomRectangle.Height >= 0) {
                        transform.offsetY -= (zoomRectangle.Height/2.0);
                        // Offset for denominator, to position on current scroll
                        transform.denominatorOffsetY -= dataRectangle.Height/2;
                    }
                    break;
                // ZOOM_MODE_VERTICAL always aligns the rectangle's top with the data area's top,
                // without centring.
                case ZOOM_MODE_VERTICAL:
                    transform.offsetY = -zoomRectangle.Y;
                    // Offset for denominator, to position on current scroll
                    transform.denominatorOffsetY = -dataRectangle.Y;
                    break;
            }

            viewer.Transform = transform;
            updateTransform();
            updateScrollbarPosition();
            updateRulerPosition(true);
            Invalidate();
        }

        /// <summary>
        /// Zooms to the union of the given objects' zoom rectangles, skipping invalid ones; each
        /// margin side is the largest any object asks for. If no object has a valid rectangle,
        /// nothing changes. tmpZoomMargins is a field reset at the start of each call.
        /// </summary>
        private void zoomObjectsToWindow(LayoutInteractorReference[] refObjects) {
            if (refObjects == null || refObjects.Length == 0)
                return;

            bool active = false;
            RectangleD zoomRectangle = RectangleD.Empty;
            tmpZoomMargins.Set(0, 0, 0, 0);

            for (int i = 0; i < refObjects.Length; i++) {
                LayoutInteractorReference refInteractor = refObjects[i];
                LayoutObjectInteractor interactor = refInteractor.LayoutObjectInteractor;
                RectangleDEx rectZoom = interactor.getZoomRectangle();
                if (!rectZoom.Valid)
                    continue;

                Margins marginsZoom = interactor.getZoomMargins();
                if (!active) {
                    zoomRectangle = (RectangleD)rectZoom;
                    active = true;
                } else {
                    RectangleDUtil.includeIn(ref zoomRectangle, (RectangleD)rectZoom);
                }

                if (marginsZoom != null) {
                    tmpZoomMargins.left = Math.Max(tmpZoomMargins.left, marginsZoom.left);
                    tmpZoomMargins.top = Math.Max(tmpZoomMargins.top, marginsZoom.top);
                    tmpZoomMargins.right = Math.Max(tmpZoomMargins.right, marginsZoom.right);
                    tmpZoomMargins.bottom = Math.Max(tmpZoomMargins.bottom, marginsZoom.bottom);
                }
            }

            if (active) {
                zoomRectangleToPage(zoomRectangle, tmpZoomMargins, ZOOM_MODE_BOTH, ZOOM_MODE_BOTH);
            }
        }

        /// <summary>
        /// Reapplies the stored zoom mode. Paper mode fits the paper rectangle grown by
        /// ZOOM_EXTENT_MARGIN on each side plus the shadow offset. Paper-width mode sets a height
        /// of -1, so only the width limits the scale, and its top stays at -ZOOM_EXTENT_MARGIN
        /// through ZOOM_MODE_VERTICAL. Object mode refits refZoomedObjects.
        /// </summary>
        private void updateZoom() {
            switch (zoomMode) {
                case ZOOM_MODE_NONE:
                    break;
                case ZOOM_MODE_BOTH:
                    TransformXY transform = viewer.Transform;

                    break;
                case ZOOM_MODE_PAPER:
                    RectangleD zoomRectangle = paperRectangle;

                    zoomRectangle.X -= ZOOM_EXTENT_MARGIN;
                    zoomRectangle.Y -= ZOOM_EXTENT_MARGIN;
                    zoomRectangle.Width += 2*ZOOM_EXTENT_MARGIN + paperShadowOffset.X;
                    zoomRectangle.Height += 2*ZOOM_EXTENT_MARGIN + paperShadowOffset.Y;

                    zoomRectangleToPage(zoomRectangle, null, ZOOM_MODE_BOTH, ZOOM_MODE_BOTH);
                    break;
                case ZOOM_MODE_PAPER_WIDTH:
                    RectangleD paperWidthZoomRectangle = paperRectangle;

                    paperWidthZoomRectangle.Y = -ZOOM_EXTENT_MARGIN;
                    paperWidthZoomRectangle.Height = -1;

                    paperWidthZoomRectangle.X -= ZOOM_EXTENT_MARGIN;
                    paperWidthZoomRectangle.Width += 2*ZOOM_EXTENT_MARGIN + paperShadowOffset.X;

                    zoomRectangleToPage(paperWidthZoomRectangle, null, ZOOM_MODE_BOTH, ZOOM_MODE_VERTICAL);
                    break;
                case ZOOM_MODE_OBJECTS:
                    // Display all objects  
                    zoomObjectsToWindow(refZoomedObjects);

                    break;
            }
        }

        /// <summary>
        /// Treats a null list as empty and requires equal lengths, then checks that each element of
        /// the first list has a refEquals match in the second. Duplicates are not counted, so [a,
        /// a] against [a, b] compares equal.
        /// </summary>
        private bool refListEquals(LayoutInteractorReference[] list1, LayoutInteractorReference[] list2) {
            int length1 = list1 == null ? 0 : list1.Length;
            int length2 = list2 == null ? 0 : list2.Length;

            if (length1 != length2)
                return false;

            for (int i = 0; i < length1; i++) {
                LayoutInteractorReference refLeft = list1[i];
                bool isEqual = false;
                for (int j = 0; j < length2; j++) {
                    if (refEquals(refLeft, list2[j])) {
                        isEqual = true;
                        break;
                    }
                }
                if (!isEqual)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Collects into refs this reference and, for index references, everything reachable
        /// through its element's dependencies and inverse dependencies, depth first. The Contains
        /// check uses the ArrayList's own equality, not refEquals, and stops repeats and cycles.
        /// </summary>
        private void BuildGraph(LayoutInteractorReference refInteractor, System.Collections.ArrayList refs) {
            if (refs.Contains(refInteractor))
                return;

            refs.Add(refInteractor);

            if (refInteractor is LayoutInteractorIndexReference) {
                LayoutInteractorIndexReference refIdx = (LayoutInteractorIndexReference)refInteractor;
                // Add all dependencies
                ElementEditData eed = this.getElementEditData(refIdx.Index);
                if (eed.dependencies != null) {
                    for (int i = 0; i < eed.dependencies.Length; i++) {
                        BuildGraph(eed.dependencies[i], refs);
                    }
                }

                for (int i = 0; i < eed.inverseDependencies.Count; i++) {
                    BuildGraph((LayoutInteractorReference)eed.inverseDependencies[i], refs);
                }
            }
        }

        /// <summary>
        /// Zooms to the selection together with all objects linked to it by dependencies in either
        /// direction. It stores that set in refZoomedObjects under ZOOM_MODE_OBJECTS so updateZoom
        /// can refit it. An empty selection returns early with zoom-to-window mode cleared.
        /// updateExclusivelySelectedMode runs in finally, so it runs on that early return and when
        /// zooming throws.
        /// </summary>
        public void setExpandSelectedObjects() {
            try {
                if (refZoomedObjects != null) {
                    clearZoomToWindowMode();
                }

                LayoutInteractorReference[] selectedObjects = getAllSelectedObjects();
                if (selectedObjects.Length == 0)
                    return;

                System.Collections.ArrayList refList = new System.Collections.ArrayList();
                for (int j = 0; j < selectedObjects.Length; j++) {
                    BuildGraph(selectedObjects[j], refList);
                }

                this.refZoomedObjects = (LayoutInteractorReference[])refList.ToArray(typeof(LayoutInteractorReference));
                zoomMode = ZOOM_MODE_OBJECTS;
                currentZoomState = null;

                zoomObjectsToWindow(refZoomedObjects);
                positionScrollbars();
            } finally {
                updateExclusivelySelectedMode();
            }
        }

        /// <summary>
        /// Switches between zoom-to-objects and normal zoom, depending on whether refZoomedObjects
        /// is set.
        /// </summary>
        private void toggleZoomObjectsToWindow() {
            if (refZoomedObjects != null) {
                clearZoomToWindowMode();
                updateExclusivelySelectedMode();
            } else {
                setExpandSelectedObjects();
            }
            positionScrollbars();
        }

        /// <summary>
        /// Selects an object by name through reportManager; an unknown name gives a negative index
        /// and leaves the selection as it is.
        /// </summary>
        public void SetSelectedObject(string objectName) {
            int indexObject = reportManager.findLayoutObject(objectName);
            if (indexObject >= 0) {
                select(indexObject);
            }
        }

        /// <summary>
        /// The first name found replaces the selection and later ones are added to it. Names not
        /// found are skipped and not counted, so if only the second and third names exist, the
        /// second replaces the selection. With no names found, the selection is unchanged.
        /// </summary>
        public void SetSelectedObjects(params string[] objectNames) {
            int refCount = 0;
            for (int i = 0; i < objectNames.Length; i++) {
                string name = objectNames[i];

                int indexObject = reportManager.findLayoutObject(name);
                if (indexObject >= 0) {
                    bool isSelectMore = refCount > 0;
                    select(new LayoutInteractorIndexReference(this, indexObject), isSelectMore);
                    refCount++;
                }
            }
        }

        /// <summary>
        /// Sets an absolute zoom where 100 percent is a scale of 1 / fromPixels(1), so 200 percent
        /// gives 2 / fromPixels(1). The logical point at the client centre stays fixed: the offsets
        /// move it to the origin and the denominator offsets move it back to the centre in pixels.
        /// </summary>
        public void setZoom(double zoomPercent) {
            clearZoomToWindowMode();
            double scale = zoomPercent/100.0;

            TransformXY transform = viewer.Transform;
            Size ClientSize = this.ClientSize;
            PointD center = transform.InverseTransform(new PointD(ClientSize.Width/2.0, ClientSize.Height/2.0));

            transform.scaleX = transform.scaleY = scale/ UnitUtil.fromPixels(1);
            transform.offsetX = -center.X;
            transform.offsetY = -center.Y;
            transform.denominatorOffsetX = -ClientSize.Width/2.0;
            transform.denominatorOffsetY = -ClientSize.Height/2.0;

            viewer.Transform = transform;

            updateTransform();
            updateScrollbarPosition();
            updateRulerPosition(true);

            Invalidate();
        }

        /// <summary>
        /// Inverse of setZoom: scaleX times fromPixels(1) times 100, so setZoom(150) reads back as
        /// 150. Only the X scale is read.
        /// </summary>
        public double getCurrentZoom() {
            TransformXY transform = viewer.Transform;
            double dotToLogicalScale = 1.0/UnitUtil.fromPixels(1);

            double zoom = 100.0*(transform.scaleX)* UnitUtil.fromPixels(1);

            return zoom;
        }

        /// <summary>
        /// Records zoomSetToPage as the current zoom state for paper mode before updateZoom refits
        /// the view.
        /// </summary>
        private void zoomPaperToWindow() {
            clearZoomToWindowMode();
            zoomMode = ZOOM_MODE_PAPER;
            currentZoomState = ReportCommand.zoomSetToPage;

            updateZoom();
        }
    }
}
