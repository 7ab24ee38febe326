/*
 * Checks how a grid flow layout places a panel's child labels, with expected positions worked out
 * from the fixed spacing that Layout sets. Target builds a 300 by 200 panel holding one label per
 * given size, and Layout attaches a GridFlowLayout to it. Each test then changes a setting, runs
 * layout() or adds a child, and compares locations and sizes. The cases cover row-first and
 * column-first flow, row alignment and stretching, fitting the panel height, filled columns,
 * placement of a newly added child and trimming of rich text labels.
 */
using System.Drawing;
using System.Windows.Forms;
using GaltaVan.UI;
using GaltaVan.UI.Layouts;
using NUnit.Framework;
using VerticalAlignment = GaltaVan.UI.VerticalAlignment;
using FlowDirection = GaltaVan.UI.FlowDirection;
using AutoResize = GaltaVan.UI.AutoResize;

namespace GaltaVan.Tests.UI
{
    /// <summary>A grid flow layout places its target's children in rows and columns.</summary>
    [TestFixture]
    public class LayoutGridFlowTests
    {
        /// <summary>
        /// Children keep the order of the sizes, so Controls[i] is the label built from sizes[i].
        /// The panel width of 300, less the margin, is what stretched and filled children reach.
        /// </summary>
        private static Panel Target(params Size[] sizes)
        {
            Panel panel = new Panel();
            panel.Size = new Size(300, 200);
            foreach (Size size in sizes)
            {
                Label label = new Label();
                label.Size = size;
                panel.Controls.Add(label);
            }
            return panel;
        }

        private static GridFlowLayout Layout(Panel target)
        {
            GridFlowLayout layout = new GridFlowLayout();
            // Every expected value in the tests is built from these numbers: 5 at the left and
            // right, 3 at the top and bottom, 4 between columns, 2 between rows, and at most two
            // children per row.
            layout.HorizontalMargin = 5;
            layout.TopMargin = 3;
            layout.BottomMargin = 3;
            layout.HorizontalGap = 4;
            layout.VerticalGap = 2;
            layout.MaxColumns = 2;
            layout.Target = target;
            return layout;
        }

        [Test]
        public void ChildrenFillRowsOfMaxColumnsWithColumnsAsWideAsTheirWidestChild()
        {
            using (Panel target = Target(new Size(40, 20), new Size(60, 10), new Size(50, 15)))
            using (GridFlowLayout layout = Layout(target))
            {
                // The rows are {40x20, 60x10} and {50x15}. Column 0 takes the wider of 40 and 50,
                // and row 0 the taller of 20 and 10, so the second child sits at x 5 + 50 + 4 = 59
                // and the third at y 3 + 20 + 2 = 25.
                layout.layout();
                Assert.AreEqual(new Point(5, 3), target.Controls[0].Location);
                Assert.AreEqual(new Point(5 + 50 + 4, 3), target.Controls[1].Location);
                Assert.AreEqual(new Point(5, 3 + 20 + 2), target.Controls[2].Location);
            }
        }

        [Test]
        public void VerticalFlowFillsColumnsFirst()
        {
            using (Panel target = Target(new Size(40, 20), new Size(60, 10), new Size(50, 15)))
            using (GridFlowLayout layout = Layout(target))
            {
                // With two rows per column, column 0 holds the first two children and column 1 the
                // third. Column 0 is 60 wide from the second child and row 0 is 20 high, so the
                // third child lands at x 69 and the second at y 25.
                layout.FlowDirection = FlowDirection.Vertical;
                layout.MaxRows = 2;
                layout.layout();
                Assert.AreEqual(new Point(5, 3 + 20 + 2), target.Controls[1].Location);
                Assert.AreEqual(new Point(5 + 60 + 4, 3), target.Controls[2].Location);
            }
        }

        [Test]
        public void RowsAlignTheirChildrenAndAFilledRowStretchesItsLastChild()
        {
            using (Panel target = Target(new Size(40, 20), new Size(60, 10)))
            using (GridFlowLayout layout = Layout(target))
            {
                // The single row is centred and built with true. The 60x10 child in the 20-high
                // row gets top 3 + (20 - 10) / 2 = 8. As the last child of a full row it is
                // widened to the right margin at 295, while the first child keeps its width of 40.
                layout.addRow(new GridRow(VerticalAlignment.Center, true));
                Assert.AreEqual(1, layout.getRowCount());
                layout.layout();
                Assert.AreEqual(3 + 5, target.Controls[1].Top);
                Assert.AreEqual(300 - 5, target.Controls[1].Right);
                Assert.AreEqual(40, target.Controls[0].Width);
            }
        }

        [Test]
        public void AutoResizeFitsTheTargetHeightToTheGrid()
        {
            using (Panel target = Target(new Size(40, 20), new Size(60, 10), new Size(50, 15)))
            using (GridFlowLayout layout = Layout(target))
            {
                // Two rows of heights 20 and 15 give a client height of 3 + 20 + 2 + 15 + 3 = 43
                // in place of the panel's 200.
                layout.AutoResizeTarget = AutoResize.Height;
                layout.layout();
                Assert.AreEqual(3 + 20 + 2 + 15 + 3, target.ClientSize.Height);
            }
        }

        [Test]
        public void FilledColumnsShareTheWidthLeftOver()
        {
            using (Panel target = Target(new Size(40, 20), new Size(60, 10)))
            using (GridFlowLayout layout = Layout(target))
            {
                // Only the second column is right aligned and built with true. It absorbs the
                // width left over, so its child ends at the right margin while the first child
                // stays at the left margin.
                layout.FillColumns = true;
                layout.Columns = new GridColumn[] { new GridColumn(HorizontalAlignment.Left, false), new GridColumn(HorizontalAlignment.Right, true) };
                layout.layout();
                Assert.AreEqual(5, target.Controls[0].Left);
                Assert.AreEqual(300 - 5, target.Controls[1].Right);
            }
        }

        [Test]
        public void TargetLayoutPlacesNewChildren()
        {
            using (Panel target = Target(new Size(40, 20)))
            using (GridFlowLayout layout = Layout(target))
            {
                // There is no layout() call here: adding a child to the target is enough to place
                // it beside the existing 40-wide label, at x 5 + 40 + 4 = 49.
                Label added = new Label();
                added.Size = new Size(30, 30);
                target.Controls.Add(added);
                Assert.AreEqual(new Point(5 + 40 + 4, 3), added.Location);
            }
        }

        [Test]
        public void TrimmingGridSizesRichTextLabelsToTheirTextAgainWhenItChanges()
        {
            using (Panel target = Target())
            using (GridFlowLayout layout = Layout(target))
            {
                // With one column, each label sits alone in its row, so its size follows only its
                // own text.
                layout.MaxColumns = 1;
                layout.TrimChildren = true;
                RichTextLabel label = new RichTextLabel();
                label.RTF = "C:";
                target.Controls.Add(label);
                // This first width is the reference for the later text, which is much longer and
                // must make the label more than three times as wide without another layout() call.
                int nameWidth = label.Width;
                Assert.Greater(nameWidth, 0);
                Assert.Greater(label.Height, 0);
                label.RTF = @"\tqr\tx1250\tx1270 C:\tab 25.0006\tab \u177?0.000017 K";
                Assert.Greater(label.Width, nameWidth * 3);
            }
        }
    }
}
