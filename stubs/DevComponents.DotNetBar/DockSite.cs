// Stand-in for DevComponents.DotNetBar (outside UI library): a dock site, the panel along one
// edge of a form that holds the bars docked there. It is as tall (or wide) as its visible bars.
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using DevComponents.DotNetBar.Docking;

namespace DevComponents.DotNetBar
{
    public class DockSite : Panel
    {
        public byte BackgroundImageAlpha { get; set; }
        public DocumentDockContainer DocumentDockContainer { get; set; }
        public bool NeedsLayout { get; set; }

        bool Horizontal
        {
            get { return Dock == DockStyle.Top || Dock == DockStyle.Bottom; }
        }

        /// <summary>Shows the bars of this side: dock line 0 at the outer edge, later lines inward.</summary>
        internal void Arrange(IList<Bar> bars)
        {
            SuspendLayout();
            Controls.Clear();
            int extent = 0;
            // Docked controls are laid out from the last one added, so the outermost line goes last.
            foreach (Bar bar in bars.Select((b, i) => new { b, i })
                .OrderByDescending(x => x.b.DockLine).ThenByDescending(x => x.i).Select(x => x.b))
            {
                ToolStrip strip = bar.Strip;
                strip.Dock = Horizontal ? Dock : (Dock == DockStyle.Right ? DockStyle.Right : DockStyle.Left);
                strip.LayoutStyle = Horizontal ? ToolStripLayoutStyle.HorizontalStackWithOverflow
                    : ToolStripLayoutStyle.VerticalStackWithOverflow;
                Controls.Add(strip);
                if (bar.Visible)
                {
                    System.Drawing.Size size = strip.GetPreferredSize(System.Drawing.Size.Empty);
                    extent += Horizontal ? size.Height : size.Width;
                }
            }
            if (Horizontal)
                Height = extent;
            else
                Width = extent;
            ResumeLayout(true);
        }
    }
}
