/*
 * Supplies the editor's inner helpers: command-state updates, paper-edge snap positions, XOR line
 * and bitmap markers, tracking of active and moded interactors, and the per-element container that
 * links each element's interactor back to the editor. Command availability is decided in one pass
 * through several layers. Markers register in the editor's activeMarkers list and drop out of it
 * when disposed. ActiveInteractorSet counts repeated activations of one interactor.
 * LayoutObjectModeOwnership feeds it a single interactor at a time. Each ContainerImpl works on
 * one ReportElement, whose edit data holds the sub-interactors and the inverse dependencies it
 * notifies.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using GaltaVan.Drawing;
using GaltaVan.Documents;
using GaltaVan.UI;
using GaltaVan.WinInterop;
using GaltaVan.LabAssistant.Report.Graph;

namespace GaltaVan.LabAssistant.Report
{
    public partial class ReportEditor : System.Windows.Forms.Control, ReportManipulator
    {
        internal partial class UIListener : IUICommandListener
        {
            /// <summary>
            /// Decides the state of a command in fixed order: read-only filter, associated UI mode,
            /// group processors for the selection, the single selected interactor, then the fixed
            /// command list below. The first layer that returns true ends the search. Returning
            /// true means the command was handled here, even if cu was left untouched. Returning
            /// false lets the caller look elsewhere.
            /// </summary>
            public bool updateCommand(UICommand cmd, CommandUpdater cu)
            {
                // In read mode, returning true for these commands stops every later layer from
                // enabling them. Whatever state cu already had is left in place.
                if (owner.ReadMode)
                {
                    // Editing commands stay disabled in read-only mode
                    if (cmd == UICommand.DELETE)
                        return true;
                    if (cmd == ReportCommand.EDIT_TEXT)
                        return true;
                    if (cmd == TextFormatCommand.FACE_NAME
                        || cmd == TextFormatCommand.FONT_SIZE
                        || cmd == TextFormatCommand.BOLD
                        || cmd == TextFormatCommand.ITALIC
                        || cmd == TextFormatCommand.UNDERLINE)
                        return true;
                }

                // First see if there is a mode associated with the
                // command. In that case enable it regardless.
                IUIMode associatedMode = owner.getAssociatedMode(cmd);
                // A command tied to a UI mode is reported as checked only while that mode is the
                // tracker's current mode.
                if (associatedMode != null)
                {
                    IUIMode mode = owner.modeTracker.getCurrentMode();
                    if (mode == associatedMode)
                    {
                        cu.Checked = true;
                        cu.Enabled = true;
                    }

                    cu.Enabled = true; // All modes are always enabled for now
                    return true;
                }

                // Then check the selected objects, and allow them to
                // dictate the availability of the command.
                LayoutInteractorReference[] selectedRefs = owner.getAllSelectedObjects();
                // Group processors get the whole selection at once and can claim a command before
                // the exclusive-selection interactor sees it. The first processor that returns
                // true wins.
                if (selectedRefs != null && selectedRefs.Length != 0)
                {
                    LayoutObjectInteractor[] interactors = owner.refsToInteractors(selectedRefs);
                    // We run through the group command processors first, since the
                    // commands are implemented in a more optimal way there.
                    for (int i = 0; i < owner.groupCommandProcessors.Length; ++i)
                    {
                        GroupCommandProcessor gcp = owner.groupCommandProcessors[i];
                        if (gcp.updateCommand(cmd, cu, interactors, interactors.Length))
                            return true;
                    }
                }

                // Then see if there is just a single selected object...
                if (owner.HasExclusiveSelection)
                    if (owner.RefExclusivelySelectedObject.LayoutObjectInteractor.updateCommand(cmd, cu))
                        return true;

                // While objects are zoomed, the command shows as checked so it can be used to
                // leave the zoom. Otherwise it is enabled only if every selected object has a
                // valid zoom rectangle. For example, with three selected and one invalid, it is
                // disabled. With nothing selected, Enabled is not touched.
                if (cmd == ReportCommand.ITEM_EXPAND)
                {
                    if (owner.refZoomedObjects != null)
                    {
                        cu.Enabled = true;
                        cu.Checked = true;
                    }
                    else
                    {
                        if (owner.getNumSelectedObjects() > 0)
                        {
                            LayoutInteractorReference[] layoutInteractorRefs = owner.getAllSelectedObjects();
                            bool noZoomRect = false;
                            for (int i = 0; i < layoutInteractorRefs.Length; ++i)
                            {
                                if (!layoutInteractorRefs[i].LayoutObjectInteractor.getZoomRectangle().Valid)
                                {
                                    noZoomRect = true;
                                }
                            }
                            cu.Enabled = !noZoomRect;
                        }
                    }

                    return true;
                }
                // Delete is enabled only if every selected reference is a top-level element
                // reference, or a sub-reference whose interactor implements IRemovableInteractor.
                // One other kind of reference disables it for the whole selection.
                if (cmd == UICommand.DELETE)
                {
                    LayoutInteractorReference[] selectedLayoutInteractors = owner.getAllSelectedObjects();
                    // An empty selection is claimed without changing Enabled.
                    if (selectedLayoutInteractors.Length == 0)
                    {
                        // Nothing selected
                        return true;
                    }
                    bool enabled = true;
                    for (int i = 0; i < selectedLayoutInteractors.Length; ++i)
                    {
                        LayoutInteractorReference layoutInteractorRef = selectedLayoutInteractors[i];
                        if (!(layoutInteractorRef is LayoutInteractorIndexReference))
                        {
                            if (layoutInteractorRef is SubLayoutInteractorReference)
                            {
                                SubLayoutInteractorReference subLayoutInteractorRef = (SubLayoutInteractorReference)layoutInteractorRef;
                                if (subLayoutInteractorRef.LayoutObjectInteractor is IRemovableInteractor)
                                    continue;
                            }
                            enabled = false;
                            break;
                        }
                    }
                    cu.Enabled = enabled;
                    return true;
                }
                if (cmd == UICommand.UNDO)
                {
                    cu.Enabled = owner.undoRedoManager.canUndo();
                    return true;
                }
                if (cmd == UICommand.REDO)
                {
                    cu.Enabled = owner.undoRedoManager.canRedo();
                    return true;
                }
                if (cmd == UICommand.COPY)
                {
                    cu.Enabled = owner.getNumSelectedObjects() > 0;
                    return true;
                }
                if ((cmd == UICommand.CUT) || (cmd == UICommand.PASTE))
                {
                    cu.Enabled = false;
                    return true;
                }
                // Z-order commands need at least one movable item. That is a top-level element
                // reference or a sub-interactor that implements IZMovableInteractor. The first
                // match enables the command and stops the scan.
                if ((cmd == ReportCommand.BRING_TO_FRONT) || (cmd == ReportCommand.BRING_TO_BACK))
                {
                    if (owner.ReadMode)
                        return true;

                    LayoutInteractorReference[] selectedLayoutInteractors = owner.getAllSelectedObjects();

                    bool enabled = false;
                    for (int i = 0; i < selectedLayoutInteractors.Length; ++i)
                    {
                        LayoutInteractorReference layoutInteractorRef = selectedLayoutInteractors[i];
                        if (layoutInteractorRef is LayoutInteractorIndexReference)
                        {
                            enabled = true;
                            break;
                        }
                        if (layoutInteractorRef is SubLayoutInteractorReference)
                        {
                            SubLayoutInteractorReference subLayoutInteractorRef = (SubLayoutInteractorReference)layoutInteractorRef;
                            if (subLayoutInteractorRef.LayoutObjectInteractor is IZMovableInteractor)
                            {
                                enabled = true;
                                break;
                            }
                        }
                    }

                    cu.Enabled = enabled;
                    return true;
                }
                // The updater for this command is expected to be a combo box updater; the cast
                // throws if it is not. The cached zoom state is reused while its percent equals
                // the rounded current zoom.
                if (cmd == ReportCommand.ZOOM_SET)
                {
                    ComboBoxCommandUpdater comboBoxCu = (ComboBoxCommandUpdater)cu;

                    // Update the currently selected zoom
                    if (owner.currentSelectedZoomState != null && owner.currentSelectedZoomState.getZoomPercent() == (int)Math.Round(owner.getCurrentZoom()))
                    {
                        // Do nothing; the selected zoom state is correct
                        comboBoxCu.SetSelectedItem(owner.currentSelectedZoomState);
                    }
                    else
                    {
                        // Get the current zoom state and create a new NumberZoomState for 
                        // this specific value
                        double curZoom = owner.getCurrentZoom();
                        // Example: a zoom of 74.6 rounds to 75. If the cached state holds 100, a
                        // new NumberZoomState(75) replaces it and becomes the combo selection.
                        int curZoomPercent = (int)Math.Round(curZoom);
                        owner.currentSelectedZoomState = new ReportCommand.NumberZoomState(curZoomPercent);

                        comboBoxCu.SetSelectedItem(owner.currentSelectedZoomState);
                    }

                    cu.Enabled = true;

                    return true;
                }
                // Enabled only when the graph command processor finds a graph view element among
                // the selected interactors.
                if (cmd == ReportCommand.CREATE_LEGEND)
                {
                    if (selectedRefs != null && selectedRefs.Length != 0)
                    {
                        LayoutObjectInteractor[] interactors = owner.refsToInteractors(selectedRefs);
                        GraphViewElement graph = owner.m_graphCommandProcessor.GetInteractorGraph(interactors);

                        if (graph != null)
                        {
                            cu.Enabled = true;
                        }
                    }
                }
                // The checked state mirrors the editor's useBitmapDC flag.
                if (cmd == ReportCommand.USE_BITMAPDC)
                {
                    cu.enable();
                    cu.Checked = owner.useBitmapDC;
                    return true;
                }

                // No layer claimed the command.
                return false;
            }
        }

        /// <summary>
        /// A snap target at one paper edge or margin line, read from the current PaperInfo on each
        /// call so it follows paper setup changes.
        /// </summary>
        internal class PaperSetupSnappable : Snappable
        {
            protected ReportEditor owner;
            /// <summary>
            /// 0 is the leading paper edge, 1 the top-left margin, 2 the far margin, and 3 the far
            /// paper edge. Any other value yields 0.
            /// </summary>
            private int location;
            /// <summary>
            /// True selects X coordinates and false selects Y coordinates.
            /// </summary>
            private bool isHorizontal;

            internal PaperSetupSnappable(ReportEditor owner, int location, bool isHorizontal)
            {
                this.owner = owner;
                this.location = location;
                this.isHorizontal = isHorizontal;
            }

            /// <summary>
            /// Returns the snap coordinate in paper units. Example: with extent.X 210 and
            /// bottomRightMargin.X 20, a horizontal snappable at location 2 returns 190.
            /// </summary>
            public double getOrigin()
            {
                PaperInfo paperInfo = owner.reportManager.PaperInfo;

                if (isHorizontal)
                {
                    switch (location)
                    {
                        case 0: return 0;
                        case 1: return paperInfo.topLeftMargin.X;
                        case 2: return paperInfo.extent.X - paperInfo.bottomRightMargin.X;
                        case 3: return paperInfo.extent.X;
                    }
                }
                else
                {
                    switch (location)
                    {
                        case 0: return 0;
                        case 1: return paperInfo.topLeftMargin.Y;
                        case 2: return paperInfo.extent.Y - paperInfo.bottomRightMargin.Y;
                        case 3: return paperInfo.extent.Y;
                    }
                }

                return 0;
            }
        }

        /// <summary>
        /// Base for overlay graphics the editor draws on top of the report. Creators add the marker
        /// to owner.activeMarkers (see addAnchor); disposing removes it.
        /// </summary>
        internal abstract class Marker : DisposableHandle
        {
            protected ReportEditor owner;

            public abstract void draw(HybridGraphics g);

            internal Marker(ReportEditor owner)
            {
                this.owner = owner;
            }

            public virtual void Dispose()
            {
                owner.activeMarkers.Remove(this);
            }
        }

        /// <summary>
        /// Draws a masked bitmap at a fixed logical origin. The area under it is invalidated both
        /// when the marker is created and when it is disposed, so it appears and later disappears
        /// on the next repaint.
        /// </summary>
        internal class BitmapMarker : Marker
        {
            private PointD origin;
            private Bitmap maskBitmap;
            private Bitmap colorBitmap;

            internal BitmapMarker(ReportEditor owner, PointD origin, Bitmap maskBitmap, Bitmap colorBitmap)
                : base(owner)
            {
                this.origin = origin;
                this.maskBitmap = maskBitmap;
                this.colorBitmap = colorBitmap;
                owner.invalidateBitmap(colorBitmap, origin, Point.Empty);
            }

            public override void Dispose()
            {
                // Removal from activeMarkers comes first, so the repaint triggered next no longer
                // draws this marker.
                base.Dispose();
                owner.invalidateBitmap(colorBitmap, origin, Point.Empty);
            }

            public override void draw(HybridGraphics g)
            {
                owner.drawMaskedBitmap(g, maskBitmap, colorBitmap, origin, Point.Empty);
            }
        }

        /// <summary>
        /// A dotted full-length guide line drawn with XOR. Drawing the same line twice restores the
        /// pixels, so the same draw call both shows and hides it.
        /// </summary>
        internal abstract class LineMarker : Marker
        {
            /// <summary>
            /// Position in logical report coordinates; the subclass draw methods convert it to
            /// device pixels.
            /// </summary>
            protected double logPosition;
            protected internal bool isVisible;
            protected IntPtr hPen;
            /// <summary>
            /// True only for a pen this marker created itself. The shared hXorDottedPen is never
            /// deleted here.
            /// </summary>
            protected bool ownsPen;

            internal LineMarker(ReportEditor owner, double logPosition, IntPtr hPen, bool ownPen)
                : base(owner)
            {
                this.logPosition = logPosition;
                this.hPen = hPen;
                this.ownsPen = ownPen;
            }

            internal LineMarker(ReportEditor owner, double logPosition)
                : this(owner, logPosition, ReportEditor.hXorDottedPen, false)
            {
            }

            /// <summary>
            /// A transparent colour keeps the shared XOR dotted pen. Any other colour creates a
            /// dotted pen of the XOR-adjusted colour, which this marker then owns.
            /// </summary>
            internal LineMarker(ReportEditor owner, double logPosition, Color color)
                : this(owner, logPosition)
            {
                if (color != Color.Transparent)
                {
                    hPen = Gdi.CreatePen(Gdi.PS_DOT,
                        1,
                        Gdi.RGB(owner.calculateXorColor(color)));

                    ownsPen = true;
                }
            }

            /// <summary>
            /// Draws only when the visibility actually flips, because a second XOR draw would erase
            /// the line. Returns the previous visibility, so callers can hide the line for a while
            /// and restore it.
            /// </summary>
            internal protected bool setVisible(bool visible)
            {
                bool oldVisible = isVisible;
                isVisible = visible;

                if (isVisible != oldVisible)
                {
                    using (HybridGraphics g = owner.CreateHybridGraphics())
                    {
                        if (owner.viewer != null)
                            owner.viewer.imposeCurrentTransform(g);

                        draw(g);
                    }
                }

                return oldVisible;
            }

            /// <summary>
            /// Hides the line at the old position before moving it, then redraws at the new
            /// position only if it was visible. Without this, XOR would leave a stale line behind.
            /// </summary>
            internal void setPosition(double logPosition)
            {
                bool wasVisible = setVisible(false);
                this.logPosition = logPosition;
                setVisible(wasVisible);
            }

            /// <summary>
            /// The line is hidden before an owned pen is deleted, because erasing it needs that
            /// pen.
            /// </summary>
            public override void Dispose()
            {
                setVisible(false);

                if (ownsPen)
                {
                    Gdi.DeleteObject(hPen);
                    hPen = IntPtr.Zero;
                }

                base.Dispose();
            }
        }

        /// <summary>
        /// The base constructors only set the fields. Each subclass shows its line once
        /// construction is done, so the position and pen are ready before the first draw.
        /// </summary>
        internal class VLineMarker : LineMarker
        {
            internal VLineMarker(ReportEditor owner, double logPosition)
                : base(owner, logPosition)
            {
                setVisible(true);
            }

            internal VLineMarker(ReportEditor owner, double logPosition, Color color)
                :
                base(owner, logPosition, color)
            {
                setVisible(true);
            }

            /// <summary>
            /// Converts the logical X to a device column, rounded to the nearest pixel. It then
            /// XOR-draws a vertical line from the top of the control to its height. The previous
            /// pen is restored before the HDC is released.
            /// </summary>
            public override void draw(HybridGraphics g)
            {
                TransformXY transform = owner.getTransformXY();
                int devX = (int)Math.Round(transform.TransformX(logPosition));

                IntPtr hDC = g.GetHdc();

                IntPtr hOldPen = Gdi.SelectObject(hDC, hPen);
                Gdi.SetBkColor(hDC, ReportEditor.crColorBlack);
                Gdi.SelectObject(hDC, ReportEditor.hNullBrush);
                Gdi.SetROP2(hDC, Gdi.R2_XORPEN);
                Gdi.MoveToEx(hDC, devX, 0, null);
                Gdi.LineTo(hDC, devX, owner.Height);
                Gdi.SelectObject(hDC, hOldPen);

                g.ReleaseHdc(hDC);
            }
        }

        internal class HLineMarker : LineMarker
        {
            internal HLineMarker(ReportEditor owner, double logPosition)
                : base(owner, logPosition)
            {
                setVisible(true);
            }

            internal HLineMarker(ReportEditor owner, double logPosition, Color color)
                :
                base(owner, logPosition, color)
            {
                setVisible(true);
            }

            /// <summary>
            /// Same as the vertical marker, but converts logical Y to a device row and spans the
            /// control's width.
            /// </summary>
            public override void draw(HybridGraphics g)
            {
                TransformXY transform = owner.getTransformXY();
                int devY = (int)Math.Round(transform.TransformY(logPosition));

                IntPtr hDC = g.GetHdc();

                IntPtr hOldPen = Gdi.SelectObject(hDC, hPen);
                Gdi.SetBkColor(hDC, ReportEditor.crColorBlack);
                Gdi.SelectObject(hDC, ReportEditor.hNullBrush);
                Gdi.SetROP2(hDC, Gdi.R2_XORPEN);
                Gdi.MoveToEx(hDC, 0, devY, null);
                Gdi.LineTo(hDC, owner.Width, devY);
                Gdi.SelectObject(hDC, hOldPen);

                g.ReleaseHdc(hDC);
            }
        }

        /// <summary>
        /// Tracks which interactors are active and which have had the current UI mode applied.
        /// activeInteractors may hold the same interactor more than once: it stays active while at
        /// least one copy remains. Example: adding A twice and B once gives [A, A, B]. Removing A
        /// once leaves A active; removing it again deactivates it.
        /// </summary>
        private class ActiveInteractorSet
        {
            private ReportEditor owner;
            private ArrayList activeInteractors = new ArrayList();
            /// <summary>
            /// Interactors that received ActivateMode for currentMode. Each appears at most once,
            /// so DeactivateMode is called once per interactor.
            /// </summary>
            private ArrayList modedInteractors = new ArrayList();
            private IUIMode currentMode;

            internal ActiveInteractorSet(ReportEditor owner)
            {
                this.owner = owner;
            }

            /// <summary>
            /// Deactivates the old mode in reverse order of activation, clears the moded list, then
            /// applies the new mode to each eligible active interactor. The Contains check skips
            /// duplicate copies. A null mode just deactivates everything.
            /// </summary>
            private void SetMode(IUIMode mode)
            {
                if (mode == currentMode)
                    return; // Nothing to do

                if (currentMode != null)
                    for (int i = modedInteractors.Count; --i >= 0; )
                    {
                        LayoutObjectInteractor interactor = (LayoutObjectInteractor)modedInteractors[i];
                        interactor.DeactivateMode(currentMode);
                    }

                modedInteractors.Clear();

                currentMode = mode;

                if (currentMode != null)
                    for (int j = 0; j < activeInteractors.Count; ++j)
                    {
                        LayoutObjectInteractor interactor = (LayoutObjectInteractor)activeInteractors[j];
                        if (interactor.CanActivateMode(currentMode) && !modedInteractors.Contains(interactor))
                        {
                            interactor.ActivateMode(currentMode);
                            modedInteractors.Add(interactor);
                        }
                    }
            }

            internal void LeaveMode()
            {
                SetMode(null);
            }

            internal void UpdateCurrentMode()
            {
                IUIMode mode = owner.ModeTracker.getCurrentMode();
                SetMode(mode);
            }

            /// <summary>
            /// Only the first copy of an interactor calls setActive(true) and, if it supports the
            /// current mode, ActivateMode. Further copies only raise the count.
            /// </summary>
            internal void addInteractor(LayoutObjectInteractor interactor)
            {
                // This variable shows if the active interactor list already
                // including the LayoutObjectInteractor.
                bool interactorInActiveList = activeInteractors.Contains(interactor);

                // Add the interactor to the list of active interactors.
                activeInteractors.Add(interactor);

                // Activate the object if needed.
                if (!interactorInActiveList)
                {
                    interactor.setActive(true);

                    if (currentMode != null && interactor.CanActivateMode(currentMode))
                    {
                        interactor.ActivateMode(currentMode);
                        modedInteractors.Add(interactor);
                    }
                }
            }

            /// <summary>
            /// Only one copy is removed per call. Deactivation and setActive(false) happen once no
            /// copy is left. If the interactor was never added, nothing is removed and it is still
            /// set inactive.
            /// </summary>
            internal void removeInteractor(LayoutObjectInteractor interactor)
            {
                // Find the last copy of the interactor and remove it. Search
                // from last to first to maintain the order of the interactors.
                int amountInteractors = activeInteractors.Count;
                while (--amountInteractors >= 0)
                {
                    if (activeInteractors[amountInteractors] == interactor)
                    {
                        activeInteractors.RemoveAt(amountInteractors);
                        break;
                    }
                }

                // Ok, if the interactor is now totally removed from the active
                // interactor list then deactivate it.
                bool noActiveInteractor = !activeInteractors.Contains(interactor);
                if (noActiveInteractor)
                {
                    if (modedInteractors.Contains(interactor))
                    {
                        modedInteractors.Remove(interactor);
                        if (currentMode != null)
                            interactor.DeactivateMode(currentMode);
                    }

                    interactor.setActive(false);
                }
            }
        }

        /// <summary>
        /// Holds at most one interactor in the editor's active set on behalf of one owner of a
        /// mode. Switching interactors removes the old copy before adding the new one.
        /// </summary>
        private class LayoutObjectModeOwnership
        {
            private ReportEditor owner;
            private LayoutObjectInteractor interactor;

            internal LayoutObjectModeOwnership(ReportEditor owner)
            {
                this.owner = owner;
            }

            internal void SetInteractor(LayoutObjectInteractor interactor)
            {
                // Setting the same interactor again would add a second copy to the active set, so
                // it returns early.
                if (this.interactor == interactor)
                    return; // Nothing to do

                if (this.interactor != null)
                    owner.activeInteractorSet.removeInteractor(this.interactor);

                this.interactor = interactor;

                if (this.interactor != null)
                    owner.activeInteractorSet.addInteractor(this.interactor);
            }

            internal void Clear()
            {
                SetInteractor(null);
            }
        }
		
		/// <summary>
		/// Gives layout code a plain graphics from the editor for measuring. The returned graphics
		/// is not disposed here; the caller owns it.
		/// </summary>
		private class MetricsGraphicsCreator : IMetricsGraphicsProvider
		{
			private ReportEditor owner;

			internal MetricsGraphicsCreator(ReportEditor owner)
			{
				this.owner = owner;
			}

			public HybridGraphics CreateMetricsGraphics()
			{
				HybridGraphics g = owner.CreatePlainHybridGraphics();
				return g;
			}
		}

        /// <summary>
        /// Carries one interactor reference for LayoutInteractorRefEventHandler.
        /// </summary>
        private struct LayoutInteractorRefEventArgs
        {
            private LayoutInteractorReference layoutInteractorReference;

            internal LayoutInteractorRefEventArgs(LayoutInteractorReference layoutInteractorReference)
            {
                this.layoutInteractorReference = layoutInteractorReference;
            }

            internal LayoutInteractorReference Reference { get { return layoutInteractorReference; } }
        }

        /// <summary>
        /// Carries the parent element reference and the new sub-interactor array, the same array
        /// handed to setSubInteractors, for the SubInteractorSetSwapped event.
        /// </summary>
        private struct SubInteractorSetEventArgs
        {
            private LayoutInteractorIndexReference refParent;
            private LayoutObjectInteractor[] newSubInteractors;

            internal SubInteractorSetEventArgs(LayoutInteractorIndexReference refParent,
                LayoutObjectInteractor[] newSubInteractors)
            {
                this.refParent = refParent;
                this.newSubInteractors = newSubInteractors;
            }

            internal LayoutInteractorIndexReference RefParent { get { return refParent; } }

            internal LayoutObjectInteractor[] NewSubInteractors { get { return newSubInteractors; } }
        }

        /// <summary>
        /// The editor-side services for one report element. Its interactor uses this to repaint,
        /// find other elements, embed controls, and notify dependent elements. Several calls are
        /// ignored once the element's index is negative.
        /// </summary>
        private class ContainerImpl : ElementContainer
        {
            private ReportEditor owner;
            private ReportElement reportElement;
            private ArrayList addedControls;
            private bool isDeleted;

            /// <summary>
            /// Re-entry guards, one per notification kind. A dependent that triggers the same
            /// notification on this element while it is being sent is ignored.
            /// </summary>
            private bool isNotifyingPendingChange = false;
            private bool isNotifyingChange = false;
            private bool isNotifyingAnchorMove = false;

            internal ContainerImpl(ReportEditor owner, ReportElement reportElement)
            {
                this.owner = owner;
                this.reportElement = reportElement;
            }

            /// <summary>
            /// Returns null when the element lies on a page other than the viewer's current one.
            /// Otherwise it returns a graphics with the viewer's current transform applied.
            /// </summary>
            public HybridGraphics CreateGraphics()
            {
                // Check if the page is current one 
                if (reportElement.elementViewData.layoutObjectViewer.IndexPage != owner.viewer.IndexPage)
                    return null;

                HybridGraphics result = owner.CreateHybridGraphics();
                if (owner.viewer != null)
                    owner.viewer.imposeCurrentTransform(result);

                return result;
            }

            public Region getClipRegion()
            {
                return null;
            }

            public Control getControl()
            {
                return owner;
            }

            public UIInterface getUIInterface()
            {
                return owner.uiInterface;
            }

            public bool shouldDragBordersOnly()
            {
                return owner.dragBordersOnly;
            }

            /// <summary>
            /// Looks up another element by name. A negative index from findViewObject means no such
            /// element, and null is returned.
            /// </summary>
            public LayoutObjectViewer findLayoutObjectViewer(string name)
            {
                int index = owner.findViewObject(name);
                if (index < 0)
                    return null;

                return owner.viewer.getElementViewData(index).layoutObjectViewer;
            }

            public LayoutObjectViewer findLayoutObjectViewer(LayoutObject layoutObject)
            {
                return owner.viewer.getLayoutObjectViewer(layoutObject);
            }

            public ReportViewElement findElementViewer(string name)
            {
                int index = owner.findViewObject(name);
                if (index < 0)
                    return null;

                return owner.viewer.getElementViewData(index).reportViewElement;
            }

            public LayoutObjectInteractor getLayoutObjectInteractor()
            {
                return reportElement.elementEditData.layoutObjectInteractor;
            }

            public ReportViewElement getViewElement()
            {
                return reportElement.elementViewData.reportViewElement;
            }

            public ReportEditElement getEditElement()
            {
                return reportElement.elementEditData.editElement;
            }

            /// <summary>
            /// Builds the layout objects of elements that depend on this one. Only top-level index
            /// references are converted and other entries are skipped, so the array is shrunk to
            /// the count found. Example: three entries with one sub-reference give two objects.
            /// With no entries, the shared empty array is returned.
            /// </summary>
            public LayoutObject[] getInverseDependencies()
            {
                ArrayList inverseDependencies = reportElement.elementEditData.inverseDependencies;
                if (inverseDependencies.Count == 0)
                    return EmptyLayoutObjectArray;

                LayoutObject[] result = new LayoutObject[inverseDependencies.Count];

                int j = 0;
                for (int i = 0; i < inverseDependencies.Count; ++i)
                {
                    LayoutInteractorIndexReference reference = inverseDependencies[i] as LayoutInteractorIndexReference;
                    if (reference != null)
                        result[j++] = owner.getReportElement(reference.Index).elementViewData.layoutObject;
                }

                if (j < result.Length)
                {
                    result = GaltaVan.Util.MemUtilities.realloc(result, j);
                }

                return result;
            }

            /// <summary>
            /// isDeleted is set before removal, so a call that comes back during removeLayoutObject
            /// returns at once. An element already detached (negative index) is ignored.
            /// </summary>
            public void deleteSelf()
            {
                if (reportElement.index < 0 || isDeleted)
                    return;
                isDeleted = true;
                owner.removeLayoutObject(reportElement.index);
            }

            /// <summary>
            /// Finds the old sub-interactor that Equals the new one. With clear set, its slot is
            /// nulled, so the same old interactor cannot be matched to a second new one.
            /// </summary>
            private LayoutObjectInteractor resolve(LayoutObjectInteractor newInteractor, bool clear)
            {
                ElementEditData elementEditData = reportElement.elementEditData;
                LayoutObjectInteractor[] subInteractors = elementEditData.subInteractors;

                if (subInteractors == null)
                    return null;

                for (int i = 0; i < subInteractors.Length; ++i)
                {
                    LayoutObjectInteractor oldInteractor = subInteractors[i];
                    if (newInteractor.Equals(oldInteractor))
                    {
                        // A match was found
                        if (clear)
                            // Nullify reference to old interactor; it won't be used anymore
                            subInteractors[i] = null;
                        return oldInteractor;
                    }
                }
                return null;
            }

            /// <summary>
            /// Replaces this element's sub-interactors in this order: notify listeners, fix up
            /// zoomed references, clear highlights, carry state from matching old interactors to
            /// the new ones, then store. Example: with old [a, b] and new [a2, c] where a2 Equals
            /// a, a2 takes a's state, c starts fresh and b is dropped.
            /// </summary>
            public void setSubInteractors
                (LayoutObjectInteractor[] interactors)
            {
                ElementEditData elementEditData = reportElement.elementEditData;

                // Special case; two empty arrays
                if (interactors.Length == 0
                    && elementEditData.subInteractors.Length == 0)
                    return;

                // Notify that change has been done to sub-interactors
                if (owner.SubInteractorSetSwapped != null)
                {
                    LayoutInteractorIndexReference refParent = new LayoutInteractorIndexReference(owner, reportElement.index);
                    owner.SubInteractorSetSwapped.Invoke(owner, new SubInteractorSetEventArgs(refParent, interactors));
                }

                // Update the refZoomedObjects; if any of the old sub-interactors are gone;
                // get rid of them from the zoomed objects list also (or replace them
                // if they have an equivalent new object)
                if (owner.refZoomedObjects != null)
                {
                    // Walks backwards so that ArrayUtilities.RemoveAt does not shift entries that
                    // have not been checked yet. Each zoomed reference is either remapped to its
                    // counterpart among the new interactors or removed.
                    int i = owner.refZoomedObjects.Length;
                    while (--i >= 0)
                    {
                        LayoutInteractorReference oldRef = owner.refZoomedObjects[i];
                        LayoutInteractorReference newRef = owner.ResolveRef(reportElement.index, oldRef, interactors);
                        if (newRef != null)
                        {
                            owner.refZoomedObjects[i] = newRef;
                        }
                        else
                        {
                            owner.refZoomedObjects = GaltaVan.Util.ArrayUtilities.RemoveAt(owner.refZoomedObjects, i);
                        }
                    }

                    // Once no zoomed object is left, the zoom is dropped and zoomMode goes back to
                    // ZOOMMODE_NONE.
                    if (owner.refZoomedObjects.Length == 0)
                    {
                        owner.refZoomedObjects = null;
                        owner.zoomMode = ZOOMMODE_NONE;
                    }
                }

                owner.clearHighlightedObjects();

                // Resolve old interactors to new ones if possible; call
                // transferStateFrom on the new ones to keep their state
                // For each new interactor resolve to an old one to keep the state of the
                // old one.
                for (int i = 0; i < interactors.Length; ++i)
                {
                    LayoutObjectInteractor newInteractor = interactors[i];
                    LayoutObjectInteractor oldInteractor = resolve(newInteractor, true);
                    // State is transferred only between distinct instances; an interactor passed
                    // again as itself keeps its own state.
                    if (oldInteractor != null && newInteractor != oldInteractor)
                        newInteractor.transferStateFrom(oldInteractor);
                }

                // The caller's array is never kept. A length change stores a clone; the same
                // length copies into the existing array, overwriting the slots that resolve
                // nulled.
                if (elementEditData.subInteractors.Length != interactors.Length)
                    elementEditData.subInteractors = (LayoutObjectInteractor[])interactors.Clone();
                else
                    Array.Copy(interactors, 0, elementEditData.subInteractors, 0, interactors.Length);
            }

            /// <summary>
            /// While borders-only dragging is on and this element is grabbed and selected, repaint
            /// requests for it are dropped.
            /// </summary>
            public void Invalidate(bool interiorRegionOnly)
            {
                // Is the client doing partial drag and drop?
                if (owner.dragBordersOnly && owner.isObjectGrabbed && owner.isObjectSelected(reportElement.index))
                    return;

                using (HybridGraphics g = this.CreateGraphics())
                    owner.invalidateObject(g, reportElement.index);
            }

            public void Invalidate(Rectangle rect)
            {
                // Is the client doing partial drag and drop?
                if (owner.dragBordersOnly && owner.isObjectGrabbed && owner.isObjectSelected(reportElement.index))
                    return;

                using (HybridGraphics g = this.CreateGraphics())
                    owner.invalidateObject(g, reportElement.index, rect);
            }

            public void InvalidateAll()
            {
                owner.Invalidate();
            }

            public void Update()
            {
                owner.Update();
            }

            /// <summary>
            /// No pixels are moved; dx, dy and clipRect are unused. The scroll rectangle is
            /// invalidated so the element repaints that area.
            /// </summary>
            public void scroll(int dx, int dy, Rectangle scrollRectangle, Rectangle clipRect)
            {
                using (HybridGraphics g = this.CreateGraphics())
                    owner.invalidateObject(g, reportElement.index, scrollRectangle);
            }

            /// <summary>
            /// Applies the border visibility to the element's main interactor and to each of its
            /// sub-interactors.
            /// </summary>
            public void hideBorders(bool hide)
            {
                getLayoutObjectInteractor().setBorderVisible(!hide);
                ElementEditData sei = reportElement.elementEditData;
                LayoutObjectInteractor[] subInteractors = sei.subInteractors;
                if (subInteractors != null)
                    for (int i = 0; i < subInteractors.Length; ++i)
                        subInteractors[i].setBorderVisible(!hide);
            }

            /// <summary>
            /// Tells every element that depends on this one that a change is coming. The matching
            /// NotifyChange follows the same pattern, with its own guard.
            /// </summary>
            public void NotifyPendingChange(object info)
            {
                // Avoid sending duplicate notifications
                if (reportElement.index < 0)
                    return;

                if (isNotifyingPendingChange)
                    return;

                isNotifyingPendingChange = true;

                ElementEditData elementEditData = owner.getElementEditData(reportElement.index);
                ArrayList inverseDependencies = elementEditData.inverseDependencies;
                for (int i = 0; i < inverseDependencies.Count; ++i)
                {
                    LayoutInteractorReference layoutInteractorRef = (LayoutInteractorReference)inverseDependencies[i];
                    layoutInteractorRef.LayoutObjectInteractor.dependencyWillChange(info);
                }

                isNotifyingPendingChange = false;
            }

            public void NotifyChange(object info)
            {
                // Avoid sending duplicate notifications
                if (reportElement.index < 0)
                    return;

                if (isNotifyingChange)
                    return;

                isNotifyingChange = true;

                ElementEditData elementEditData = owner.getElementEditData(reportElement.index);
                ArrayList inverseDependencies = elementEditData.inverseDependencies;
                for (int i = 0; i < inverseDependencies.Count; ++i)
                {
                    LayoutInteractorReference layoutInteractorRef = (LayoutInteractorReference)inverseDependencies[i];
                    layoutInteractorRef.LayoutObjectInteractor.dependencyHasChanged(info);
                }

                isNotifyingChange = false;
            }

            /// <summary>
            /// Passes the old anchor point and the reshape flag to each dependent element so it can
            /// follow the move.
            /// </summary>
            public void NotifyAnchorMove(PagedPointEx oldAnchor, bool didReshape)
            {
                // Avoid sending duplicate notifications
                if (reportElement.index < 0)
                    return;

                if (isNotifyingAnchorMove)
                    return;

                isNotifyingAnchorMove = true;

                ElementEditData elementEditData = owner.getElementEditData(reportElement.index);
                ArrayList inverseDependencies = elementEditData.inverseDependencies;
                for (int i = 0; i < inverseDependencies.Count; ++i)
                {
                    LayoutInteractorReference layoutInteractorRef = (LayoutInteractorReference)inverseDependencies[i];
                    layoutInteractorRef.LayoutObjectInteractor.anchorMoved(oldAnchor, didReshape);
                }

                isNotifyingAnchorMove = false;
            }

            /// <summary>
            /// Returns null when the named element is missing or has no valid anchor root.
            /// Otherwise it shows the anchor bitmap at that point and registers it. Disposing the
            /// returned handle removes the marker and repaints its area.
            /// </summary>
            public DisposableHandle addAnchor(string anchorName)
            {
                LayoutObjectViewer anchorViewer = findLayoutObjectViewer(anchorName);
                if (anchorViewer == null)
                    return null;

                PagedPointEx anchorPoint = anchorViewer.getAnchorRoot();
                if (!anchorPoint.Valid)
                    return null;

                BitmapMarker anchorMarker = new BitmapMarker(owner, anchorPoint.Point, ReportEditor.anchorMaskBitmap, ReportEditor.anchorColorBitmap);
                owner.activeMarkers.Add(anchorMarker);

                return anchorMarker;
            }

            /// <summary>
            /// Re-lays out this element, then refreshes the editor's work area.
            /// </summary>
            public void updateMyLayout()
            {
                owner.updateObjectLayout(reportElement.index);
                owner.updateWorkArea(false);
            }

            public void objectHasReshaped()
            {
            }

            /// <summary>
            /// Converts logical offsets to device pixels with the viewer's scale, rounding each
            /// one. Example: dx 2.5 at a scale of 4 gives a 10-pixel move.
            /// </summary>
            public void moveObject(double dx, double dy)
            {
                // Avoid unnecessary redrawing
                if (dx == 0 && dy == 0)
                    return;

                TransformXY transform = owner.viewer.Transform;
                int ndx = (int)Math.Round(transform.ScaleX(dx));
                int ndy = (int)Math.Round(transform.ScaleY(dy));
                owner.invalidateMoveObject(reportElement.index, ndx, ndy);
            }

            /// <summary>
            /// The hidden flag is read during painting, so the element is repainted after it
            /// changes.
            /// </summary>
            public void hideElement(bool hide)
            {
                reportElement.elementViewData.isHidden = hide;
                Invalidate(false);
            }

            /// <summary>
            /// Embedded controls become children of the editor and are recorded in addedControls,
            /// so updateIndexPage can show or hide them with page changes. The element's interactor
            /// positions the control by dock style; the overload below uses a rectangle calculator
            /// instead.
            /// </summary>
            public void Add(Control control, DockStyle dock)
            {
                if (addedControls == null)
                    addedControls = new ArrayList();
                addedControls.Add(control);
                owner.Controls.Add(control);
                owner.getLayoutObjectInteractor(reportElement.index).Dock(control, dock);
                control.Update();
            }

            public void Add(Control control, RectangleCalculator rectangleCalculator)
            {
                if (addedControls == null)
                    addedControls = new ArrayList();
                addedControls.Add(control);
                owner.Controls.Add(control);
                owner.getLayoutObjectInteractor(reportElement.index).Dock(control, rectangleCalculator);
                control.Update();
            }

            /// <summary>
            /// Undoes Add in reverse order: undock, detach from the editor, then stop tracking.
            /// </summary>
            public void Remove(Control control)
            {
                owner.getLayoutObjectInteractor(reportElement.index).Undock(control);
                owner.Controls.Remove(control);
                addedControls.Remove(control);
            }

            /// <summary>
            /// Falls back to a fixed default transform when the editor has no viewer.
            /// </summary>
            public TransformXY getTransform()
            {
                if (owner.viewer == null)
                    return new TransformXY(1.0, 0, 1.0, 0);
                return owner.viewer.Transform;
            }

            public ReportManipulator getReportManipulator()
            {
                return owner;
            }

            public ReportEditor getReportEditor()
            {
                return owner;
            }

            public UndoRedoManager getUndoRedoManager()
            {
                return owner.undoRedoManager;
            }

            public LowLevelReportManager getLowLevelReportManager()
            {
                return owner.reportManager;
            }

            public void showToolForm(Form form)
            {
                owner.ShowToolForm(form);
            }

            public ModeTracker getModeTracker()
            {
                return owner.modeTracker;
            }

            public IUIMode getMode()
            {
                return owner.modeTracker.getCurrentMode();
            }

            public GaltaVan.DataSets.RootReference getInternalRootReference()
            {
                return owner.rootReference;
            }

            /// <summary>
            /// Embedded controls are visible only while the viewer shows the page this element
            /// lives on.
            /// </summary>
            internal void updateIndexPage()
            {
                int indexPage = owner.viewer.IndexPage;
                bool visible = (indexPage == reportElement.elementViewData.layoutObjectViewer.IndexPage);

                if (addedControls != null)
                    foreach (Control control in addedControls)
                        control.Visible = visible;
            }
        }

        /// <summary>
        /// Edit-side state of one element, kept next to its view data in ReportElement.
        /// </summary>
        private class ElementEditData
        {
            internal ContainerImpl container;
            internal LayoutObjectInteractor layoutObjectInteractor;
            internal ReportEditElement editElement;
            internal LayoutInteractorReference[] dependencies;
            /// <summary>
            /// References to elements that depend on this one; the Notify methods of ContainerImpl
            /// call each of them. getInverseDependencies resolves only the index references among
            /// them.
            /// </summary>
            internal ArrayList inverseDependencies = new ArrayList();
            /// <summary>
            /// Starts as an empty array rather than null, because setSubInteractors reads its
            /// Length directly.
            /// </summary>
            internal LayoutObjectInteractor[] subInteractors = EmptyLayoutObjectInteractorArray;
        }

        private class ReportElement
        {
            /// <summary>
            /// Position of the element in the editor's lists. The container methods treat a
            /// negative value as no longer part of the report.
            /// </summary>
            internal int index;
            internal ElementEditData elementEditData;
            internal ReportViewer.ElementViewData elementViewData;
        }

        /// <summary>
        /// Boxes a Point in a class so it can be passed and changed by reference.
        /// </summary>
        protected class PointWrapper
        {
            internal Point point;
        }

        private delegate void LayoutInteractorRefEventHandler(object sender, LayoutInteractorRefEventArgs e);

        private delegate void SubInteractorSetEventHandler(object sender, SubInteractorSetEventArgs e);

        /// <summary>
        /// Points at an interactor, either a top-level element (LayoutInteractorIndexReference) or
        /// a sub-interactor (SubLayoutInteractorReference). cloneSelf returns a separate reference
        /// to the same target.
        /// </summary>
        internal interface LayoutInteractorReference
        {
            LayoutObjectInteractor LayoutObjectInteractor { get; }
            LayoutInteractorReference cloneSelf();
        }

    }

}
