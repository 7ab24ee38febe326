/*
 * Base for layout object interactors. Each instance owns a private InteractorViewStateHandler,
 * exposes its flags and setters, and draws borders through the subclass's drawBorder. Redraws
 * requested by the handler go straight onto graphics created from the element container, while
 * paintBorder serves the normal paint pass. Handler state changes are raised again as
 * ViewStateChanged with the interactor as sender. Mode, command, mouse and keyboard calls go to
 * the container's ReportEditElement; with no edit element each returns false or null, or does
 * nothing.
 */
#region Using directives

using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using GaltaVan.Drawing;
using GaltaVan.UI;
using Graphics = GaltaVan.Drawing.HybridGraphics;

#endregion

namespace GaltaVan.LabAssistant.Report
{
    
    // Base interactor class for handling view states and dependency logic
    public abstract class LayoutBaseInteractor:LayoutObjectInteractor, Dependant, EditElementOwner
    {
        
        /// <summary>
        /// Supplies the container used for immediate border drawing and for finding the edit
        /// element. Its result is used without a null check, so it must be set before either runs.
        /// </summary>
        protected abstract ElementContainer getElementContainer();
        
        // Subclasses should reimplement this to suit their needs
        protected abstract void drawBorder(Graphics g, RectangleD paintRect);

        /// <summary>
        /// Half the side length of bigRectangleD.
        /// </summary>
        private const double bigNumber = 1e6;

        #region Abstract Members

        public abstract string[] getDependencies();

        public abstract void dependencyWillChange(object info);

        public abstract void dependencyHasChanged(object info);

        public abstract void updateLayout();

        public abstract void updateTransform(TransformXY transform);

        public abstract void verifyDependencies();

        public abstract RectangleDEx getZoomRectangle();

        public abstract void anchorMoved(PagedPointEx oldAnchor, bool didReshape);

        public abstract void Dock(Control control, DockStyle dock);

        public abstract void Dock(Control control, RectangleCalculator rectangleCalculator);

        public abstract void Undock(Control control);

        public abstract Margins getZoomMargins();

        public abstract bool Contains(double x, double y, bool grabbablesOnly);

        public abstract bool intersects(RectangleD rect, bool contains);

        public abstract bool canScrollDrag();

        public abstract void grab(double x, double y);

        public abstract void release();

        public abstract void drag(double dx, double dy, Keys modifiers);

        public abstract void plant(double x, double y, bool grab);

        public abstract bool? CanMovePage
        {
            get;
        }

        public abstract void MoveToPage(int indexNewPage);

        public abstract Cursor chooseCursor(double x, double y);

        #endregion

        #region View State Implementation
        
        internal event EventHandler ViewStateChanged;
        
        /// <summary>
        /// Not a group handler: visibility and draw flags here depend only on this interactor.
        /// </summary>
        private InteractorViewStateHandler m_viewStateHandler = new InteractorViewStateHandler();

        #endregion View State Implementation

        // Registers the border drawer and listens for view state changes.
        protected LayoutBaseInteractor()
        {
            // Drawing and notification are wired once here, so every state change that flips
            // visibility redraws at once and is announced through ViewStateChanged.
            m_viewStateHandler.AddBorderDrawer(DrawBorder);
            m_viewStateHandler.StateChanged += new EventHandler(m_viewStateHandler_StateChanged);
        }
        
        public ReportEditElement getEditElement()
        {
            return getElementContainer().getEditElement();
        }
        
        #region View State Manipulation

        protected bool IsGrabbable
        {
            get
            {
                return m_viewStateHandler.IsGrabbable;
            }
        }

        public bool ShouldDrawBlobs
        {
            get
            {
                return m_viewStateHandler.ShouldDrawBlobs;
            }
        }

        public bool ShouldDrawHighlight
        {
            get
            {
                return m_viewStateHandler.ShouldDrawHighlight;
            }
        }

        public bool ShouldDrawSelection
        {
            get
            {
                return m_viewStateHandler.ShouldDrawSelection;
            }
        }

        public bool IsActive
        {
            get
            {
                return m_viewStateHandler.IsActive;
            }
        }

        /// <summary>
        /// Draws outside a paint event, on graphics created from the container and limited to that
        /// graphics' clip bounds; nothing is drawn when no graphics can be created.
        /// </summary>
        private void  DrawBorder()
        {
            ElementContainer container = getElementContainer();
            using (Graphics g = container.CreateGraphics())
            {
                if (g != null)
                {
                    RectangleF clipBounds = g.ClipBounds;
                    drawBorder(g, new RectangleD(clipBounds));
                }
            }
        }

        /// <summary>
        /// Raises the handler's change again with this interactor as sender, so listeners need not
        /// know about the handler.
        /// </summary>
        private void  m_viewStateHandler_StateChanged(object sender, EventArgs e)
        {
            if (ViewStateChanged != null)
                ViewStateChanged(this, EventArgs.Empty);
        }
        
        /// <summary>
        /// Paint-pass entry: unlike the immediate redraw, it draws only while the border is
        /// visible.
        /// </summary>
        public void  paintBorder(Graphics g, RectangleD paintRect)
        {
            if (m_viewStateHandler.IsBorderVisible)
                drawBorder(g, paintRect);
        }
        
        /// <summary>
        /// Returns the previous visibility so a caller can hide the border for a while and then
        /// restore it.
        /// </summary>
        public bool setBorderVisible(bool visible)
        {
            return m_viewStateHandler.SetBorderVisible(visible);
        }
        
        public void  setHighlighted(bool isHighlighted)
        {
            m_viewStateHandler.SetHighlighted(isHighlighted);
        }
        
        public void  setSelected(bool isSelected)
        {
            m_viewStateHandler.SetSelected(isSelected);
        }
        
        /// <summary>
        /// The anchor is updated after the new state is stored, so updateAnchor sees the new
        /// selection.
        /// </summary>
        public void  setExclusivelySelected(bool isExclusivelySelected)
        {
            m_viewStateHandler.SetExclusivelySelected(isExclusivelySelected);
            updateAnchor();
        }
        
        public void  setGrabbable(bool isGrabbable)
        {
            m_viewStateHandler.SetGrabbable(isGrabbable);
        }
        
        /// <summary>
        /// As with exclusive selection, updateAnchor runs after the new active state is stored.
        /// </summary>
        public void  setActive(bool isActive)
        {
            m_viewStateHandler.SetActive(isActive);
            updateAnchor();
        }
        
        protected abstract void updateAnchor();

        #endregion // View State Manipulation

        #region IUIModeClient Members

        /// <summary>
        /// Without an edit element no mode can be activated; otherwise the element decides.
        /// </summary>
        public bool CanActivateMode(IUIMode mode)
        {
            ReportEditElement element = getEditElement();
            if (element == null)
                return false;
            return element.CanActivateMode(mode);
        }

        public void ActivateMode(IUIMode mode)
        {
            ReportEditElement element = getEditElement();
            if (element == null)
                return;

            element.ActivateMode(mode);
        }

        public void DeactivateMode(IUIMode mode)
        {
            ReportEditElement element = getEditElement();
            if (element == null)
                return;

            element.DeactivateMode(mode);
        }

        #endregion

        #region ICommandSource Members

        /// <summary>
        /// Commands, the context menu and the default command all come from the edit element; false
        /// or null means this interactor offers none.
        /// </summary>
        public bool updateCommand(UICommand cmd, CommandUpdater cu)
        {
            ReportEditElement element = getEditElement();
            if (element == null)
                return false;
            return element.updateCommand(cmd, cu);
        }

        public bool processCommand(UICommand cmd, CommandState cmdState)
        {
            ReportEditElement element = getEditElement();
            if (element == null)
                return false;
            return element.processCommand(cmd, cmdState);
        }

        public CommandSet getContextMenu()
        {
            ReportEditElement element = getEditElement();
            if (element == null)
                return null;
            return element.getContextMenu();
        }

        public UICommand getDefaultCommand()
        {
            ReportEditElement element = getEditElement();
            if (element == null)
                return null;
            return element.getDefaultCommand();
        }

        #endregion

        #region IInputEventHandler Members

        /// <summary>
        /// Input events are forwarded unchanged; false tells the caller this interactor did not
        /// handle the event.
        /// </summary>
        public bool OnMouseDown(ViewMouseEvent mouseEvent)
        {
            ReportEditElement element = getEditElement();
            if (element == null)
                return false;
            return element.OnMouseDown(mouseEvent);
        }

        public bool OnMouseMove(ViewMouseEvent mouseEvent)
        {
            ReportEditElement element = getEditElement();
            if (element == null)
                return false;
            return element.OnMouseMove(mouseEvent);
        }

        public bool OnMouseUp(ViewMouseEvent mouseEvent)
        {
            ReportEditElement element = getEditElement();
            if (element == null)
                return false;
            return element.OnMouseUp(mouseEvent);
        }

        public bool OnMouseWheel(ViewMouseEvent mouseEvent)
        {
            ReportEditElement element = getEditElement();
            if (element == null)
                return false;
            return element.OnMouseWheel(mouseEvent);
        }

        public bool OnKeyPress(KeyPressEventArgs keyPressEvent)
        {
            ReportEditElement element = getEditElement();
            if (element == null)
                return false;
            return element.OnKeyPress(keyPressEvent);
        }

        public bool OnKeyDown(KeyEventArgs keyEvent)
        {
            ReportEditElement element = getEditElement();
            if (element == null)
                return false;
            return element.OnKeyDown(keyEvent);
        }

        public bool OnKeyUp(KeyEventArgs keyEvent)
        {
            ReportEditElement element = getEditElement();
            if (element == null)
                return false;
            return element.OnKeyUp(keyEvent);
        }

        public bool OnKeyMessage(Message msg)
        {
            ReportEditElement element = getEditElement();
            if (element == null)
                return false;
            return element.OnKeyMessage(msg);
        }

        /// <summary>
        /// Focus changes are dropped when there is no edit element to receive them.
        /// </summary>
        public void OnFocus(bool focus)
        {
            ReportEditElement element = getEditElement();
            if (element == null)
                return;
            element.OnFocus(focus);
        }

        #endregion

        /// <summary>
        /// Copies view state only from another LayoutBaseInteractor; any other interactor type is
        /// ignored. No redraw or ViewStateChanged follows, so a repaint must come from elsewhere.
        /// </summary>
        public void transferStateFrom(LayoutObjectInteractor from)
        {
            if (!(from is LayoutBaseInteractor))
                return;

            LayoutBaseInteractor attribsFrom = (LayoutBaseInteractor)from;
            m_viewStateHandler.TransferStateFrom(attribsFrom.m_viewStateHandler);
        }

        /// <summary>
        /// Spans -1e6 to 1e6 on both axes, so its width and height are each 2e6.
        /// </summary>
        private static readonly RectangleD bigRectangleD = 
            new RectangleD(-bigNumber, -bigNumber, 2 * bigNumber, 2 * bigNumber);
    }
}
