/*
 * Checks that a RowLayouter lines up the cells of successive rows in shared columns. Fixed columns
 * are sized to their content plus cell margins, and the column weighted 1 receives the remaining
 * width. The expected numbers show 4 pixels both around the target's edge and between columns and
 * rows.
 */
using System.Drawing;
using System.Windows.Forms;
using GaltaVan.UI;
using GaltaVan.UI.Layouts;
using NUnit.Framework;

namespace GaltaVan.Tests.UI
{
    /// <summary>A row layouter places rows of cells in shared columns.</summary>
    [TestFixture]
    public class LayoutRowTests
    {
        private static Label Box(int width, int height)
        {
            Label label = new Label();
            label.Size = new Size(width, height);
            return label;
        }

        [Test]
        public void CellsShareColumnWidthsAndTheStretchColumnTakesTheRest()
        {
            using (Panel target = new Panel())
            {
                target.Size = new Size(200, 100);
                RowLayouter layouter = new RowLayouter();
                // Columns 0 and 2 have weight 0 and take their content width; column 1 has weight
                // 1 and takes the rest.
                layouter.SetColumns(new LayoutColumn(0f), new LayoutColumn(1f), new LayoutColumn(0f));
                Label a = Box(30, 10), b = Box(20, 10), c = Box(10, 10), wide = Box(40, 12), last = Box(10, 10);
                target.Controls.AddRange(new Control[] { a, b, c, wide, last });

                // In row 1, a has a left margin of 5, b sits in the stretch column with cell
                // weight 1 so it fills that column, and c is alone in the last column.
                layouter.AddRow(target, new LayoutRow(new LayoutCell(a, 1, 0f, new Margins(5, 0, 0, 0)), new LayoutCell(b, 1, 1f), new LayoutCell(c)));
                // In row 2, wide spans the first two columns with weight 0, so it keeps its width
                // of 40, and last sits in column 2 under c.
                layouter.AddRow(target, new LayoutRow(new LayoutCell(wide, 2, 0f), new LayoutCell(last)));

                // Column 0 is 35 wide (30 + margin 5); column 2 is 10; column 1 takes the rest.
                Assert.AreEqual(new Point(4 + 5, 4), a.Location);
                int col1 = 4 + 35 + 4;
                Assert.AreEqual(col1, b.Left);
                // Column 1 starts at 43, so its width is 200 - 4 - 10 - 4 - 43 = 139, the space
                // left between the fixed columns.
                Assert.AreEqual(200 - 4 - 10 - 4 - col1, b.Width);
                Assert.AreEqual(200 - 4 - 10, c.Left);
                // Row 2 starts below row 1's height of 10 plus the gap of 4, at y 18.
                Assert.AreEqual(new Point(4, 4 + 10 + 4), wide.Location);
                Assert.AreEqual(40, wide.Width);
                Assert.AreEqual(c.Left, last.Left);
            }
        }
    }
}
