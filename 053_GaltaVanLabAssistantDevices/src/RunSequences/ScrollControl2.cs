namespace GaltaVan.LabAssistant.Devices.RunSequences
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// Base of a control that draws contents larger than its client area (the run sequence editor):
    /// the subclass gives the size of its contents (<see cref="GetContentsSize"/>) and draws them moved
    /// by <see cref="DisplayOrigin"/>, the point of the contents shown at the client area's top left;
    /// this control shows the scroll bars that move that origin.
    /// </summary>
    public class ScrollControl2 : ScrollableControl
    {
        private bool scrollContents = true;

        public ScrollControl2()
        {
            this.AutoScroll = true;
        }

        /// <summary>
        /// Whether scrolling moves what is already drawn. When false the control is drawn again
        /// whole at the new <see cref="DisplayOrigin"/>.
        /// </summary>
        protected bool ScrollContents
        {
            get { return scrollContents; }
            set { scrollContents = value; }
        }

        /// <summary>
        /// The point of the contents shown at the top left of the client area.
        /// </summary>
        public Point DisplayOrigin
        {
            get
            {
                Point position = this.AutoScrollPosition;
                return new Point(-position.X, -position.Y);
            }
        }

        /// <summary>
        /// The size of the contents for the given client area; by default the client area's own.
        /// </summary>
        protected virtual Size GetContentsSize(Rectangle clientRect)
        {
            return clientRect.Size;
        }

        /// <summary>
        /// Sets the scroll bars from the contents' size, after the contents changed.
        /// </summary>
        public void AdjustScrollbars()
        {
            this.AutoScrollMinSize = GetContentsSize(this.ClientRectangle);
        }

        /// <summary>
        /// Scrolls so that the contents' point (x, y) shows at the top left of the client area.
        /// </summary>
        public void ScrollTo(int x, int y)
        {
            this.AutoScrollPosition = new Point(x, y);
            if (!scrollContents)
                this.Invalidate();
        }

        protected override void OnScroll(ScrollEventArgs se)
        {
            base.OnScroll(se);
            if (!scrollContents)
                this.Invalidate();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            if (!scrollContents)
                this.Invalidate();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            AdjustScrollbars();
        }
    }
}
