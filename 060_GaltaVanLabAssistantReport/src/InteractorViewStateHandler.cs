/*
 * Tracks how a layout object should look while it is used: highlight, selection, grab blobs,
 * activity and border visibility. It redraws the border when the visible result changes. Every
 * setter except SetIsGrabbed and TransferStateFrom wraps its change in SetBorderVisible(false) and
 * a restore, so a visible border is redrawn around the change. Registered border drawers do the
 * drawing, and StateChanged follows each redraw. The group subclass lets several handlers share
 * one GroupContext, so visibility and the draw flags are answered for the whole group, and one
 * member's change redraws every member whose combined visibility flipped.
 */
using System;
using System.Collections.Generic;

namespace GaltaVan.LabAssistant.Report
{
    public class InteractorViewStateHandler : IDisposable
    {
        /// <summary>
        /// Multicast delegate holding every registered border drawer; it is null until the first
        /// AddBorderDrawer and again once all are removed, which is why DrawBorder checks it.
        /// </summary>
        private DrawBorderHandler DrawBorderHandlers;

        #region View State Implementation

        /// <summary>
        /// Raised after the border drawers run in DrawBorder, so listeners learn of a visible
        /// change only after the redraw.
        /// </summary>
        internal event EventHandler StateChanged;

        protected bool isHighlighted = false;
        /// <summary>
        /// Borders start visible and every other flag starts false, so a new handler draws only its
        /// border.
        /// </summary>
        protected bool isBorderVisible = true;
        protected bool isSelected = false;
        protected bool isExclusivelySelected = false;
        protected bool isGrabbable = false;
        protected bool isActive = false;
        protected bool isGrabbed = false;
        #endregion // View State Implementation

        public InteractorViewStateHandler()
        {
        }

        public void AddBorderDrawer(DrawBorderHandler borderDrawer)
        {
            DrawBorderHandlers += borderDrawer;
        }

        public void RemoveBorderDrawer(DrawBorderHandler borderDrawer)
        {
            DrawBorderHandlers -= borderDrawer;
        }

        /// <summary>
        /// Runs the border drawers and then raises StateChanged; it runs only when the effective
        /// border visibility flips, not on every flag change.
        /// </summary>
        protected void DrawBorder()
        {
            if (DrawBorderHandlers != null)
                DrawBorderHandlers();

            if (StateChanged != null)
                StateChanged(this, EventArgs.Empty);
        }

        #region View State Manipulation

        public virtual bool IsBorderVisible
        {
            get
            {
                return isBorderVisible;
            }
        }

        /// <summary>
        /// A selected or exclusively selected object shows no highlight even while highlighted, so
        /// selection wins over highlight.
        /// </summary>
        public virtual bool ShouldDrawHighlight
        {
            get
            {
                return isHighlighted && !isSelected && !isExclusivelySelected;
            }
        }

        public virtual bool ShouldDrawSelection
        {
            get
            {
                return isSelected;
            }
        }

        /// <summary>
        /// Blobs show only while the object is grabbable and not grabbed, so they disappear while
        /// it is held.
        /// </summary>
        public virtual bool ShouldDrawBlobs
        {
            get
            {
                return isGrabbable && !isGrabbed;
            }
        }

        public virtual bool IsActive
        {
            get
            {
                return isActive;
            }
        }

        public bool IsGrabbable
        {
            get
            {
                return isGrabbable;
            }
        }

        /// <summary>
        /// Returns the previous visibility so callers can restore it later. DrawBorder runs only if
        /// IsBorderVisible reports a change, so a subclass that derives visibility from more than
        /// its own flag decides what counts as a change.
        /// </summary>
        public virtual bool SetBorderVisible(bool visible)
        {
            bool oldValue = IsBorderVisible;
            isBorderVisible = visible;
            bool changed = IsBorderVisible != oldValue;
            if (changed)
                DrawBorder();

            return oldValue;
        }

        public virtual void SetHighlighted(bool isHighlighted)
        {
            // An unchanged value causes no redraw.
            if (isHighlighted == this.isHighlighted)
                return;

            // While selected the highlight is not drawn, so the flag can change without touching
            // the border.
            if (isSelected)
            {
                // This does not affect the current visible set of borders.
                this.isHighlighted = isHighlighted;
                return;
            }

            // Hide, change, restore: if the border was visible, DrawBorder runs once on hiding and
            // once on showing, so the new look replaces the old. If it was already hidden, both
            // calls change nothing and the flag changes without a redraw.
            bool oldBorderVisible = SetBorderVisible(false);
            this.isHighlighted = isHighlighted;
            SetBorderVisible(oldBorderVisible);
        }

        /// <summary>
        /// Same hide-change-restore pattern but with no early exit, so setting an unchanged value
        /// still redraws a visible border twice.
        /// </summary>
        public virtual void SetSelected(bool isSelected)
        {
            bool oldBorderVisible = SetBorderVisible(false);
            this.isSelected = isSelected;
            SetBorderVisible(oldBorderVisible);
        }

        public virtual void SetExclusivelySelected(bool isExclusivelySelected)
        {
            bool oldBorderVisible = SetBorderVisible(false);
            this.isExclusivelySelected = isExclusivelySelected;
            SetBorderVisible(oldBorderVisible);
        }

        public virtual void SetGrabbable(bool isGrabbable)
        {
            bool oldBorderVisible = SetBorderVisible(false);
            this.isGrabbable = isGrabbable;
            SetBorderVisible(oldBorderVisible);
        }

        public virtual void SetActive(bool isActive)
        {
            bool oldBorderVisible = SetBorderVisible(false);
            this.isActive = isActive;
            SetBorderVisible(oldBorderVisible);
        }

        /// <summary>
        /// Only the flag changes, with no redraw or StateChanged; ShouldDrawBlobs picks it up on
        /// the next paint.
        /// </summary>
        public virtual void SetIsGrabbed(bool isGrabbed)
        {
            this.isGrabbed = isGrabbed;
        }

        /// <summary>
        /// Copies every flag straight from the other handler without redrawing or raising
        /// StateChanged. The other handler's border drawers are not copied.
        /// </summary>
        public virtual void TransferStateFrom(InteractorViewStateHandler from)
        {
            isBorderVisible = from.isBorderVisible;
            isHighlighted = from.isHighlighted;
            isSelected = from.isSelected;
            isExclusivelySelected = from.isExclusivelySelected;
            isGrabbable = from.isGrabbable;
            isGrabbed = from.isGrabbed;
            isActive = from.isActive;
        }
        #endregion // View State Manipulation

        #region IDisposable Members

        public virtual void Dispose()
        {

        }

        #endregion
    }

    /// <summary>
    /// Member of a group that shares one GroupContext: the constructor registers it, Dispose
    /// unregisters it, and its visibility and draw flags combine over all current members.
    /// </summary>
    public class InteractorGroupViewStateHandler : InteractorViewStateHandler
    {
        /// <summary>
        /// Holds the members of one group; a handler stays in the list, and in the combined flags,
        /// until it is disposed.
        /// </summary>
        public class GroupContext
        {
            internal void Add(InteractorGroupViewStateHandler member)
            {
                members.Add(member);
            }

            internal void Remove(InteractorGroupViewStateHandler member)
            {
                members.Remove(member);
            }

            /// <summary>
            /// Asks every member to compare its combined visibility with its last value, so each
            /// member whose visible border flipped redraws itself.
            /// </summary>
            internal void CheckVisibilityChange()
            {
                for (int i = 0; i < members.Count; i++)
                {
                    members[i].CheckVisibilityChange();
                }
            }

            internal List<InteractorGroupViewStateHandler> members = 
                new List<InteractorGroupViewStateHandler>();
        }

        public static GroupContext CreateGroupContext()
        {
            return new GroupContext();
        }

        private GroupContext groupContext;
        /// <summary>
        /// Last combined visibility seen by CheckVisibilityChange; it starts true to match the
        /// initial border state.
        /// </summary>
        private bool wasBorderVisible = true;

        public InteractorGroupViewStateHandler(GroupContext groupContext)
        {
            this.groupContext = groupContext;
            groupContext.Add(this);
        }

        /// <summary>
        /// Changes only this member's own flag, then lets the group recheck every member. Example:
        /// members A and B are both visible; A.SetBorderVisible(false) turns the combined value
        /// false, so A and B both redraw. A later B.SetBorderVisible(false) leaves it false, so
        /// nobody redraws.
        /// </summary>
        public override bool SetBorderVisible(bool visible)
        {
            if (visible == isBorderVisible)
            {
                return isBorderVisible;
            }

            bool oldValue = isBorderVisible;
            isBorderVisible = visible;
            groupContext.CheckVisibilityChange();
            return oldValue;
        }

        public override void SetHighlighted(bool isHighlighted)
        {
            if (isHighlighted == this.isHighlighted)
                return;

            // Uses the group's selection state, so while any member is selected a highlight change
            // causes no redraw.
            if (ShouldDrawSelection)
            {
                // This does not affect the current visible set of borders.
                this.isHighlighted = isHighlighted;
                return;
            }

            bool oldBorderVisible = SetBorderVisible(false);
            this.isHighlighted = isHighlighted;
            SetBorderVisible(oldBorderVisible);
        }

        private void CheckVisibilityChange()
        {
            // Stores the new value before drawing, so a repeated check with no change draws
            // nothing.
            bool currentBorderVisible = IsBorderVisible;
            bool changed = currentBorderVisible != wasBorderVisible;
            wasBorderVisible = currentBorderVisible;
            if (changed)
                DrawBorder();
        }

        /// <summary>
        /// Visible only while every member's own flag is true; one hidden member hides the border
        /// of the whole group.
        /// </summary>
        public override bool IsBorderVisible
        {
            get
            {
                for (int i = 0; i < groupContext.members.Count; i++)
                {
                    if (!groupContext.members[i].isBorderVisible)
                        return false;
                }
                return true;
            }
        }

        public override bool ShouldDrawHighlight
        {
            get
            {
                for (int i = 0; i < groupContext.members.Count; i++)
                {
                    InteractorGroupViewStateHandler member = groupContext.members[i];
                    if (member.isHighlighted && !isSelected && !isExclusivelySelected)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// True when any member is selected, so selecting one member makes every member draw its
        /// selection.
        /// </summary>
        public override bool ShouldDrawSelection
        {
            get
            {
                for (int i = 0; i < groupContext.members.Count; i++)
                {
                    InteractorGroupViewStateHandler member = groupContext.members[i];
                    if (member.isSelected)
                        return true;
                }
                return false;
            }
        }

        public override bool ShouldDrawBlobs
        {
            get
            {
                for (int i = 0; i < groupContext.members.Count; i++)
                {
                    InteractorGroupViewStateHandler member = groupContext.members[i];
                    if (member.isGrabbable && !isGrabbed)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Leaves the group, so this member no longer affects the combined flags of the others.
        /// </summary>
        public override void Dispose()
        {
            groupContext.Remove(this);
        }
    }
}
