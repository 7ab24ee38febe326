/*
 * Draws a pair of small curved marks beside a ListView to show where a dragged item would land,
 * either in the gap before an item or on the item itself. OnPaint converts ListView item
 * rectangles into this control's client coordinates and draws an arc at one or both of the chosen
 * vertical positions. Nothing is drawn until both ListView and Destination are set. Setting
 * Destination repaints only when the new value differs from the old one.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.Configurator
{
    public class ListViewDestIndicator : UserControl
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // ListViewDestIndicator
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "ListViewDestIndicator";
            this.Size = new System.Drawing.Size(14, 282);
            this.ResumeLayout(false);
        }
        #endregion

        public ListViewDestIndicator()
        {
            InitializeComponent();
            // OnPaint below does all the drawing, so the control must paint itself.
            this.SetStyle(ControlStyles.UserPaint, true);
        }

        private ListView m_listView;

        public ListView ListView
        {
            get { return m_listView; }
            set
            {
                m_listView = value;
                this.Update();
            }
        }

        private ListViewDestination m_destination;

        public ListViewDestination Destination
        {
            get { return m_destination; }
            set
            {
                // Object.Equals also copes with either side being null, so clearing an already
                // empty destination causes no repaint.
                if (Object.Equals(m_destination, value))
                    return;

                m_destination = value;
                this.Invalidate();
            }
        }

        /// <summary>
        /// Returns null for any index outside 0..Count-1, and callers treat null as "no such item",
        /// for example index -1 when the destination is before item 0.
        /// </summary>
        private Rectangle? GetItemLocalRect(int index)
        {
            if (index < 0 || index >= m_listView.Items.Count)
                return null;

            // The item rectangle is relative to the ListView; passing it through screen
            // coordinates gives y values relative to this control, which can sit anywhere next to
            // the list.
            Rectangle itemLocalRect = m_listView.GetItemRect(index);
            Rectangle itemRect = m_listView.RectangleToScreen(itemLocalRect);
            Rectangle destRect = this.RectangleToClient(itemRect);
            return destRect;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            if (m_listView == null || m_destination == null)
                return;

            // Arc size comes from the destination item's height, or from item 0 when the index is
            // past the end (a drop after the last item); on an empty list nothing is drawn.
            Rectangle? middleRect = GetItemLocalRect(m_destination.Index);
            int height;
            if (middleRect != null)
                height = middleRect.Value.Height;
            else
            {
                Rectangle? firstRect = GetItemLocalRect(0);
                if (firstRect == null)
                    return;

                height = firstRect.Value.Height;
            }

            int? y1 = null, y2 = null;
            // Before marks the gap: y1 is the previous item's bottom and y2 the destination item's
            // top, so index 0 gets only the y2 mark. Otherwise both edges of the destination item
            // are marked, or only the last item's bottom when the index is past the end.
            if (m_destination.Before)
            {
                var y1Rect = GetItemLocalRect(m_destination.Index - 1);
                if (y1Rect != null)
                    y1 = y1Rect.Value.Bottom;

                if (middleRect != null)
                    y2 = middleRect.Value.Top;
            }
            else if (middleRect != null)
            {
                y1 = middleRect.Value.Top;
                y2 = middleRect.Value.Bottom;
            }
            else
            {
                var y1Rect = GetItemLocalRect(m_destination.Index - 1);
                if (y1Rect != null)
                    y1 = y1Rect.Value.Bottom;
            }

            Graphics graph = e.Graphics;

            // The arc ellipse is three control widths wide and centred on the right edge; with
            // Width 14, cx is 42 and cx2 is -7, so the ellipse spans x -7..35 with its centre at
            // 14. With an item height of 16, cy is 24.
            int cx = Width * 3;
            int cx2 = Width - cx / 2;
            int cy = height * 3 / 2;
            int angle = 80;

            if (y1 != null)
            {
                Rectangle curveRect1 = new Rectangle(cx2, y1.Value - cy, cx, cy);
                // In GDI+ 90 degrees is the ellipse's bottom point, so this arc ends exactly at
                // (right edge, y1) and curves up and left over 80 degrees.
                graph.DrawArc(Pens.Black, curveRect1, 90, angle);
            }

            if (y2 != null)
            {
                Rectangle curveRect2 = new Rectangle(cx2, y2.Value, cx, cy);
                // This sweep runs from 190 to 270 degrees and ends at the ellipse's top point,
                // (right edge, y2), mirroring the first arc below the gap.
                graph.DrawArc(Pens.Black, curveRect2, 270 - angle, angle);
            }
        }
    }
}
