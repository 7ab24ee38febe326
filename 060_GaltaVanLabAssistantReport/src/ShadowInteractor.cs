/*
 * Shows the shadow of another layout object, the caster, which it finds by name through the viewer
 * container and caches until updateLayout. Its bounds, zoom rectangle and hit tests are the
 * caster's, shifted by the shadow offset. That offset is the container's shadow vector times a
 * length taken from the caster when it gives a valid one, and otherwise from the shadow object.
 * preElementDraw has the caster draw the shadow, and editing actions do nothing. When the caster
 * is missing, cannot cast shadows or wants none, the shadow deletes its own element after a
 * dependency change or through Remove.
 */
#region Using directives

using System;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan.UI;
using GaltaVan.Drawing;
using Graphics = GaltaVan.Drawing.HybridGraphics;

#endregion

namespace GaltaVan.LabAssistant.Report
{
    public class ShadowInteractor:LayoutBaseInteractor, LayoutObjectViewer, IRemovableInteractor
    {
        
        private static readonly System.Drawing.Color shadowSolidColor = Color.Black;
        /// <summary>
        /// Alpha 128 black is the color in use, since UseOpaqueShadows returns false; the solid
        /// color applies only if that changes.
        /// </summary>
        private static readonly System.Drawing.Color shadowAlphaColor = Color.FromArgb(128, Color.Black);
        
        /// <summary>
        /// Reused for every GetOffset result, so the next call overwrites the returned point;
        /// callers here read it at once.
        /// </summary>
        private PointD tmpShadowOffset = new PointD();
        
        private TransformXY tmpTransform = new TransformXY();
        
        // Interactors and how they are bound...
        private ShadowObject shadowObject;
        
        /// <summary>
        /// Set by initialize and needed for the caster lookup and the shadow vector, so initialize
        /// must run before any offset or bounds query.
        /// </summary>
        private ViewerContainer viewerContainer;
        
        /// <summary>
        /// Set by getInteractor; used to invalidate, update layout and delete the shadow's own
        /// element.
        /// </summary>
        private ElementContainer elementContainer;
        
        /// <summary>
        /// Cached caster; null until first use and again after updateLayout.
        /// </summary>
        private LayoutObjectViewer casterViewer;
        
        internal ShadowInteractor(ShadowObject shadowObject)
        {
            this.shadowObject = shadowObject;
        }
        
        #region LayoutObjectViewer Implementation
        
        public LayoutObjectInteractor getInteractor(ElementContainer container)
        {
            elementContainer = container;
            return this;
        }
        
        protected override ElementContainer getElementContainer()
        {
            return elementContainer;
        }
        
        private bool UseOpaqueShadows
        {
            get
            {
                return false;
            }
        }
        
        private bool shouldDrawBlobs()
        {
            return IsGrabbable;
        }
        
        /// <summary>
        /// The length comes from the caster when it is a shadow caster with a valid value, and that
        /// value is also stored on the shadow object; otherwise the stored value is used. Example:
        /// shadow vector (1, 0.5) and length 4 give an offset of (4, 2).
        /// </summary>
        private PointD GetOffset()
        {
            double offset = shadowObject.shadowOffset;
            IShadowCasterViewer viewer = CasterViewer as IShadowCasterViewer;
            if (viewer != null)
            {
                GaltaVan.Util.DoubleEx val = viewer.ShadowOffset;
                if (val.Valid)
                {
                    offset = val.Value;
                    shadowObject.shadowOffset = offset;
                }
            }

            PointD vector = viewerContainer.ShadowVector;

            tmpShadowOffset.X = vector.X * offset;
            tmpShadowOffset.Y = vector.Y * offset;
            return tmpShadowOffset;
        }
        
        protected override void  drawBorder(Graphics g, RectangleD paintRect)
        {
            /* nothing to do here */
        }
        
        public PagedPointEx getAnchorRoot()
        {
            return PagedPointEx.Undefined;
        }
        
        /// <summary>
        /// The shadow sits on the caster's page; there is no null check, so the caster must be
        /// found.
        /// </summary>
        public int IndexPage
        {
            get
            {
                LayoutObjectViewer viewer = CasterViewer;
                return CasterViewer.IndexPage;
            }
        }
        
        /// <summary>
        /// Caster bounds moved by the offset with the size kept; Undefined when the caster is
        /// missing or its bounds are undefined. Example: a caster at (10, 20) sized 30×15 with
        /// offset (2, 2) gives (12, 22) sized 30×15.
        /// </summary>
        public RectangleDEx getBoundingRectangle()
        {
            if (CasterViewer == null)
                return RectangleDEx.Undefined;

            PointD offset = GetOffset();
            RectangleDEx enclosingRectEx = CasterViewer.getBoundingRectangle();
            if (!enclosingRectEx.Valid)
                return RectangleDEx.Undefined;
            RectangleD enclosingRect = (RectangleD)enclosingRectEx;
            enclosingRect.X += offset.X;
            enclosingRect.Y += offset.Y;
            return (RectangleDEx)enclosingRect;
        }
        
        /// <summary>
        /// The caster draws its own shape in the shadow color at the offset; a caster that is not a
        /// shadow caster gets no shadow.
        /// </summary>
        public void  preElementDraw(Graphics g, RectangleD paintRect)
        {
            IShadowCasterViewer shadowViewer = CasterViewer as IShadowCasterViewer;
            if (shadowViewer == null)
                return; // Nothing to draw...

            PointD offset = GetOffset();
            bool drawSolidShadow = UseOpaqueShadows;

            Color shadowColor = drawSolidShadow?
                shadowSolidColor:
                shadowAlphaColor;

            shadowViewer.DrawShadow(g, offset, shadowColor);
        }
        
        public void  postElementDraw(Graphics g, RectangleD paintRect)
        {
            /* nothing to do here */
        }
        
        public void drawShadow(Graphics g, PointD offset, Color color)
        {
            // This drawer should never need to be called externally, as it serves as
            // a proxy for another drawer interactor.
        }
        
        public System.Drawing.Region imposeClipRegion(System.Drawing.Region currentClipRegion, TransformXY transform)
        {
            return null;
        }
        
        public void  trim(Graphics g, DataObject data)
        {
            /* do nothing here */
        }
        
        /// <summary>
        /// Accepts any container and keeps it for lookups and the shadow vector.
        /// </summary>
        public bool initialize(ViewerContainer viewerContainer)
        {
            this.viewerContainer = viewerContainer;
            return true;
        }
        
        #endregion LayoutObjectViewer Implementation

        #region LayoutObjectInteractor Implementation
        
        /// <summary>
        /// Clears the caster cache, so the next access looks the caster up again by name.
        /// </summary>
        public override void  updateLayout()
        {
            casterViewer = null;
        }
        
        public override void  updateTransform(TransformXY transform)
        {
            /* nothing to do here */
        }
        
        public override void  verifyDependencies()
        {
            /* nothing to do here */
        }
        
        /// <summary>
        /// Reports an intersection for any rectangle.
        /// </summary>
        public bool doesBorderIntersect(RectangleD pixRect, TransformXY transform)
        {
            return true;
        }
        
        /// <summary>
        /// Reads the cached field rather than the CasterViewer property, so it returns Undefined
        /// while the cache is empty. The cast requires the cached caster viewer to also be a
        /// LayoutObjectInteractor.
        /// </summary>
        public override RectangleDEx getZoomRectangle()
        {
            LayoutObjectInteractor casterInteractor = (LayoutObjectInteractor) casterViewer;
            if (casterInteractor == null)
                return RectangleDEx.Undefined;

            PointD offset = GetOffset();
            RectangleDEx zoomRect = casterInteractor.getZoomRectangle();
            if (!zoomRect.Valid)
                return zoomRect;

            RectangleDEx retVal = new RectangleDEx(zoomRect.X + offset.X, zoomRect.Y + offset.Y, zoomRect.Width, zoomRect.Height);
            return retVal;
        }
        
        #endregion LayoutObjectInteractor Implementation
        
        #region Dependant implementation
        
        /// <summary>
        /// The only dependency is the caster, named by the shadow object.
        /// </summary>
        public override string[] getDependencies()
        {
            return new string[]{shadowObject.nameCaster.getName()};
        }
        
        /// <summary>
        /// Invalidates the container before the caster changes, so the area of the current shadow
        /// is repainted.
        /// </summary>
        public override void  dependencyWillChange(System.Object info)
        {
            elementContainer.Invalidate(false);
        }

        /// <summary>
        /// Looks the caster up by name on first use; when no viewer has that name it stays null and
        /// is looked up again on every access.
        /// </summary>
        private LayoutObjectViewer CasterViewer
        {
            get
            {
                if (casterViewer == null)
                {
                    casterViewer = viewerContainer.findLayoutObjectViewer(shadowObject.nameCaster.Name);
                }
                return casterViewer;
            }
        }

        /// <summary>
        /// Deletes the element when the caster is missing or not a shadow caster, or when it
        /// clearly wants no shadow; an undetermined WantShadow keeps the shadow.
        /// </summary>
        private void ConsiderRemoval()
        {
            IShadowCasterViewer shadowViewer = CasterViewer as IShadowCasterViewer;

            bool mustBeRemoved = true;
            if (shadowViewer != null)
            {
                GaltaVan.Util.BooleanEx wantsShadow = shadowViewer.WantShadow;
                mustBeRemoved = false;
                if(wantsShadow.Valid && !wantsShadow.Value)
                    mustBeRemoved = true; // If caster doesn't want the shadow, then remove it. 
            }

            if(mustBeRemoved)
            {
                elementContainer.deleteSelf();
            }
        }

        /// <summary>
        /// Layout is refreshed and repainted first, and only then is removal considered, so a
        /// shadow that stays reflects the caster's new state.
        /// </summary>
        public override void  dependencyHasChanged(System.Object info)
        {
            elementContainer.updateMyLayout();
            elementContainer.Invalidate(false);

            ConsiderRemoval();
        }
        
        #endregion
        
        #region EditElementFactory Implementation
        
        public override void  anchorMoved(PagedPointEx oldAnchor, bool didReshape)
        {
            /* nothing to do here */
        }
        
        public override Margins getZoomMargins()
        {
            return null;
        }
        
        public override void  Dock(Control control, DockStyle dock)
        {
            /* nothing to do here */
        }
        
        public override void  Dock(Control control, RectangleCalculator rectangleCalculator)
        {
            /* nothing to do here */
        }
        
        public override void  Undock(Control control)
        {
            /* nothing to do here */
        }
        
        /// <summary>
        /// Shadows are never grab targets. Otherwise the point is shifted back by the offset and
        /// tested on the caster: with offset (2, 2), the point (10, 10) hits the shadow when (8, 8)
        /// hits the caster.
        /// </summary>
        public override bool Contains(double x, double y, bool grabbablesOnly)
        {
            if (grabbablesOnly)
                return false;
            LayoutObjectInteractor casterInteractor = CasterViewer as LayoutObjectInteractor;
            if (casterInteractor != null)
            {
                PointD offset = GetOffset();
                return casterInteractor.Contains(x - offset.X, y - offset.Y, false);
            }
            return false;
        }

        /// <summary>
        /// Same backward shift as Contains, applied to the rectangle's corner, with its size kept.
        /// </summary>
        public override bool intersects(RectangleD rect, bool contains)
        {
            LayoutObjectInteractor casterInteractor = CasterViewer as LayoutObjectInteractor;
            if (casterInteractor != null)
            {
                PointD offset = GetOffset();
                return casterInteractor.intersects(new RectangleD(
                    rect.X - offset.X, rect.Y - offset.Y, rect.Width, rect.Height), contains);
            }
            return false;
        }
        
        protected override void updateAnchor()
        {
            // nothing to do here as long as we do not support relative anchoring.
        }
        
        public override void  grab(double x, double y)
        {
            /* nothing to do here */
        }
        
        public override void release()
        {
            /* do nothing here */
        }

        public override void drag(double dx, double dy, Keys modifiers)
        {
            /* nothing to do here */
        }
        
        public override bool canScrollDrag()
        {
            return false;
        }
        
        public override void plant(double x, double y, bool grab)
        {
            /* nothing to do here */
        }
        
        public override bool? CanMovePage
        {
            get {
                // Returns no answer on whether the shadow can move to another page.
                return null;
            }
        }
        
        public override void MoveToPage(int indexNewPage)
        {
            /* Nothing to do */
        }
        
        public override Cursor chooseCursor(double x, double y)
        {
            // don't return a cursor, this will cause the default one to be used if appropriate
            return null;
        }

        #endregion
        
        #region IRemovableInteractor Implementation
        
        /// <summary>
        /// Removable only while the caster can cast shadows, since removal works by turning the
        /// caster's shadow off.
        /// </summary>
        public bool CanBeRemoved(bool trying)
        {
            return CasterViewer is IShadowCasterViewer;
        }
        
        /// <summary>
        /// Turns the caster's shadow off, which makes ConsiderRemoval delete this element. It
        /// returns whether the caster now reports that it wants no shadow, and false when there is
        /// no shadow caster.
        /// </summary>
        public bool Remove()
        {
            IShadowCasterViewer shadowViewer = CasterViewer as IShadowCasterViewer;

            if (shadowViewer != null)
            {
                shadowViewer.WantShadow = (GaltaVan.Util.BooleanEx)false;

                ConsiderRemoval();

                return !(bool) shadowViewer.WantShadow;
            }
            return false;
        }

        #endregion
    }
}
