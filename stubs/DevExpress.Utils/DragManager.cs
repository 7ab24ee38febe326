// Stand-in for DevExpress.Utils.DragDrop.DragManager: drags a painted window with the mouse. DoDragDrop
// shows a borderless window of the given size (painted through PaintDragWindow) that follows the pointer
// and holds the mouse capture; each move calls OnDragMove and GetDragState/SetDragCursor, releasing the
// button calls OnDragDrop, and Escape calls OnDragCancel. Points are in screen coordinates.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace DevExpress.Utils.DragDrop
{
    public enum DragState { None, Move, Copy }

    public class DragManager : Component
    {
        private DragWindow window;
        private Point offset;

        public event PaintEventHandler PaintDragWindow;

        protected static Keys ModifierKeys { get { return Control.ModifierKeys; } }

        public bool IsDragging { get { return window != null; } }

        /// <summary>Starts a drag: shows a window of dragSize whose corner sits at startPoint's offset from the pointer.</summary>
        public void DoDragDrop(Size dragSize, Point startPoint)
        {
            EndDrag();
            offset = new Point(-Math.Min(startPoint.X, dragSize.Width / 2), -Math.Min(startPoint.Y, dragSize.Height / 2));
            window = new DragWindow(this);
            window.Size = dragSize;
            window.Location = Point.Add(Control.MousePosition, new Size(offset));
            window.Show();
            window.Capture = true;
            OnDragMove(Control.MousePosition);
        }

        protected virtual void OnDragMove(Point p)
        {
            if (window != null) window.Location = Point.Add(p, new Size(offset));
            SetDragCursor(GetDragState(p));
        }

        protected virtual void OnDragDrop(Point p)
        {
        }

        protected virtual void OnDragCancel()
        {
        }

        protected virtual DragState GetDragState(Point p)
        {
            return DragState.Move;
        }

        public virtual void SetDragCursor(DragState e)
        {
            Cursor.Current = e == DragState.None ? Cursors.No : Cursors.Default;
        }

        private void EndDrag()
        {
            DragWindow w = window;
            window = null;
            if (w != null)
            {
                w.Capture = false;
                w.Close();
                w.Dispose();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) EndDrag();
            base.Dispose(disposing);
        }

        private class DragWindow : Form
        {
            private readonly DragManager owner;

            internal DragWindow(DragManager owner)
            {
                this.owner = owner;
                FormBorderStyle = FormBorderStyle.None;
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.Manual;
                TopMost = true;
                Opacity = 0.7;
                KeyPreview = true;
            }

            protected override bool ShowWithoutActivation { get { return true; } }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                if (owner.PaintDragWindow != null) owner.PaintDragWindow(owner, e);
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);
                if (owner.window == this) owner.OnDragMove(Control.MousePosition);
            }

            protected override void OnMouseUp(MouseEventArgs e)
            {
                base.OnMouseUp(e);
                if (owner.window != this) return;
                Point p = Control.MousePosition;
                owner.EndDrag();
                owner.OnDragDrop(p);
            }

            protected override void OnKeyDown(KeyEventArgs e)
            {
                base.OnKeyDown(e);
                if (e.KeyCode == Keys.Escape && owner.window == this)
                {
                    owner.EndDrag();
                    owner.OnDragCancel();
                }
            }

            protected override void OnMouseCaptureChanged(EventArgs e)
            {
                base.OnMouseCaptureChanged(e);
                if (owner.window == this && !Capture)
                {
                    owner.EndDrag();
                    owner.OnDragCancel();
                }
            }
        }
    }
}
