/*
 * Checks the grid and the image combo box editor inside a Windows Forms form. A combo box must
 * select the item that matches a value set before its items exist. A grid bound to a DataTable
 * must show its rows, order its columns by VisibleIndex and write edits back to the table.
 */
using System.Data;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using NUnit.Framework;

namespace GaltaVan.Tests.Stubs
{
    /// <summary>The DevExpress stand-ins hold and show values in a shown form (run under Xvfb).</summary>
    [TestFixture]
    public class DevExpressTests
    {

        [Test]
        public void ImageComboBoxEditSelectsValueSetBeforeItsItems()
        {
            // The audit trail's designer sets EditValue before it adds the items.
            ImageComboBoxEdit combo = new ImageComboBoxEdit();
            combo.EditValue = 1;
            // The second item carries value 1, so once it is added it becomes the selection, at
            // index 1 and with its text.
            combo.Properties.Items.AddRange(new ImageComboBoxItem[] {
                new ImageComboBoxItem("Error", 3, 0), new ImageComboBoxItem("Info", 1, 2) });

            Assert.AreEqual(1, combo.SelectedIndex);
            Assert.AreEqual("Info", combo.Text);
            Assert.AreEqual(1, (int)combo.EditValue);
        }

        [Test]
        public void GridControlShowsTableRowsInColumnOrder()
        {
            DataTable table = new DataTable();
            table.Columns.Add("Name", typeof(string));
            table.Columns.Add("Size", typeof(int));
            table.Rows.Add("a.dat", 10);
            table.Rows.Add("b.dat", 20);

            using (Form form = new Form())
            {
                GridControl grid = new GridControl();
                GridView view = new GridView();
                grid.MainView = view;
                GridColumn size = new GridColumn { FieldName = "Size", Caption = "Bytes" };
                GridColumn name = new GridColumn { FieldName = "Name" };
                // The columns are added with Size first; setting VisibleIndex must still show Name
                // before Size.
                view.Columns.AddRange(new[] { size, name });
                name.VisibleIndex = 0;
                size.VisibleIndex = 1;
                grid.DataSource = table;
                form.Controls.Add(grid);
                form.Show();

                Assert.AreEqual(2, view.RowCount);
                Assert.AreEqual(new[] { name, size }, view.VisibleColumns);
                // The caption Bytes must show as the header of the Size column.
                Assert.AreEqual("Bytes", grid.Columns[view.Columns.IndexOf(size)].HeaderText);
                Assert.AreEqual(20, view.GetRowCellValue(1, size));
                Assert.AreSame(table.Rows[1], view.GetDataRow(1));

                // Editing a cell writes through to the bound DataRow.
                view.SetRowCellValue(0, name, "c.dat");
                Assert.AreEqual("c.dat", table.Rows[0]["Name"]);
            }
        }
    }
}
