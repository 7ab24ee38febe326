/*
 * Tests GridControl against a small in-memory matrix that records its edits and sends change
 * events synchronously. Each test shows the grid on a form, sets the matrix, selects a cell,
 * starts an edit with typed text, ends it and reads the matrix columns back. An edit reaches the
 * matrix as startEdit, which notes the cell position, followed by endEdit with the edited cell.
 * endEdit writes the data and reports the change. One test drives TableMatrix over a TableValue
 * directly, and the last sends Tab and Enter key messages to the grid's editor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using NUnit.Framework;
using GaltaVan.UI;
using GaltaVan.Util;

namespace GaltaVan.Tests.UI
{
    public class GridControlTests
    {
        /// <summary>Columns of cells of one type; row y of a column beyond its values is empty and, when edited, appends.</summary>
        class Matrix : IGridMatrix, IGridFormatProvider
        {
            /// <summary>
            /// One list per column holds each cell's data, and the columns may differ in length.
            /// </summary>
            public readonly List<object>[] Columns;
            public readonly CellType[] Types;
            public readonly MatrixMulticaster Data = new MatrixMulticaster();
            public readonly SimpleCellFormat Format = new SimpleCellFormat("0.00");
            /// <summary>
            /// Collects every cell handed to endEdit, including cancelled edits.
            /// </summary>
            public readonly List<IGridCell> Ended = new List<IGridCell>();
            /// <summary>
            /// Cell position of the running edit, set by startEdit and used by endEdit. An endEdit
            /// without a startEdit before it writes to the previous position.
            /// </summary>
            Point editing;

            public Matrix(params CellType[] types)
            {
                Types = types;
                Columns = new List<object>[types.Length];
                for (int i = 0; i < types.Length; i++)
                    Columns[i] = new List<object>();
                // Synchronous events let the grid see a change before endEdit returns, so the
                // asserts that follow an edit see the new value shown.
                Data.setUseSynchronEvents(true);
            }

            public int Height
            {
                // The matrix is as high as its longest column.
                get { int h = 0; foreach (List<object> c in Columns) h = Math.Max(h, c.Count); return h; }
            }

            public void Lock() { }
            public void Unlock() { }

            public IGridCell elementAt(int x, int y)
            {
                // Rows past a column's values give a cell of the column's type with null data.
                return new SimpleGridCell(Types[x], y < Columns[x].Count ? Columns[x][y] : null);
            }

            public RichString ColHeaderAt(int x) { return RichString.FromPlainText("c" + x); }
            public RichString RowHeaderAt(int y) { return RichString.FromPlainText((y + 1).ToString()); }
            public SizeI getSize() { return new SizeI(Columns.Length, Height); }
            public bool getExpandHorizontally() { return false; }
            public bool getExpandVertically() { return true; }

            public IGridCell startEdit(int x, int y)
            {
                editing = new Point(x, y);
                return elementAt(x, y);
            }

            public void endEdit(IGridCell cell)
            {
                Ended.Add(cell);
                List<object> column = Columns[editing.X];
                // Pads the column with null up to the edited row, so an edit below the values
                // appends instead of throwing.
                while (column.Count <= editing.Y)
                    column.Add(null);
                column[editing.Y] = cell.getData();
                // Reports a 1 × 1 change at the edited cell, with the row passed before the
                // column.
                Data.dataChanged(editing.Y, editing.X, 1, 1);
            }

            public bool startUpdate() { return false; }
            public void endUpdate() { }
            public void AddMatrixListener(IEventListener listener) { Data.addListener(listener); }
            public void RemoveMatrixListener(IEventListener listener) { Data.removeListener(listener); }

            public void setDefaultFormatProvider(IDefaultGridPropertiesProvider provider) { }
            public ICellFormat cellFormatAt(int x, int y) { return Format; }
            public ICellFormat cellEditFormatAt(int x, int y) { return Format; }
            public float columnWidthAt(int x) { return -1; }
            public float rowHeightAt(int y) { return -1; }
            public void AddFormatListener(IEventListener listener) { }
            public void RemoveFormatListener(IEventListener listener) { }
        }

        /// <summary>
        /// Adds a grid that fills the form, shows the form and only then hands the grid the matrix.
        /// </summary>
        static GridControl ShowGrid(Form form, IGridMatrix matrix)
        {
            GridControl grid = new GridControl();
            grid.Dock = DockStyle.Fill;
            form.Controls.Add(grid);
            form.Show();
            grid.setMatrix(matrix);
            return grid;
        }

        [Test]
        public void TypedNumberIsWrittenBackToTheMatrixAndShownInTheCellFormat()
        {
            Matrix matrix = new Matrix(CellType.DOUBLE);
            matrix.Columns[0].Add(new CDouble(1));
            using (Form form = new Form())
            {
                GridControl grid = ShowGrid(form, matrix);
                // The expected text formats "0.00" in the current culture, as the cell format
                // does.
                Assert.AreEqual(1.0.ToString("0.00"), grid.cellText(0, 0, matrix.elementAt(0, 0)));

                grid.setSelectedCellPosition(0, 0);
                // beginEdit returns whether an edit started, and endEditing(true) takes the typed
                // text.
                Assert.IsTrue(grid.beginEdit("2.5"));
                grid.endEditing(true);

                Assert.AreEqual(2.5, ((CDouble)matrix.Columns[0][0]).doubleValue());
                Assert.AreEqual(2.5.ToString("0.00"), grid.cellText(0, 0, matrix.elementAt(0, 0)));
            }
        }

        [Test]
        public void TypedNumberIsTakenInTheEditFormatsPrefixOrInThePrefixTypedAfterIt()
        {
            Matrix matrix = new Matrix(CellType.DOUBLE);
            // Numbers typed without a prefix are read in micro, so "10" becomes 10 × 1e-6 = 1e-5
            // and is appended to the empty column.
            matrix.Format.defaultPrefix = Prefix.MICRO;
            using (Form form = new Form())
            {
                GridControl grid = ShowGrid(form, matrix);
                grid.setSelectedCellPosition(0, 0);
                grid.beginEdit("10");
                grid.endEditing(true);
                Assert.AreEqual(1e-5, ((CDouble)matrix.Columns[0][0]).doubleValue(), 1e-12);

                // A typed prefix overrides the default, so "-2 m" is -2e-3, not micro.
                grid.beginEdit("-2 m");
                grid.endEditing(true);
                Assert.AreEqual(-2e-3, ((CDouble)matrix.Columns[0][0]).doubleValue(), 1e-12);
            }
        }

        [Test]
        public void CancelledEditHandsTheMatrixItsCellUnchanged()
        {
            Matrix matrix = new Matrix(CellType.STRING);
            matrix.Columns[0].Add("old");
            using (Form form = new Form())
            {
                GridControl grid = ShowGrid(form, matrix);
                grid.setSelectedCellPosition(0, 0);
                grid.beginEdit("new");
                // Cancelling still hands the unchanged cell to endEdit, so the matrix writes the
                // old value back and records one ended edit.
                grid.endEditing(false);

                Assert.AreEqual("old", matrix.Columns[0][0]);
                Assert.AreEqual(1, matrix.Ended.Count);
            }
        }

        [Test]
        public void EditOfCheckCellAtItsPlaceTogglesItInTheMatrix()
        {
            Matrix matrix = new Matrix(CellType.STRING, CellType.BOOLEAN);
            matrix.Columns[0].Add("a");
            matrix.Columns[1].Add(CBoolean.FALSE);
            using (Form form = new Form())
            {
                GridControl grid = ShowGrid(form, matrix);
                Rectangle cell = grid.cellBounds(1, 0);
                Point centre = new Point(cell.X + cell.Width / 2, cell.Y + cell.Height / 2);
                // The centre of the cell's bounds maps back to column 1, so cellBounds and cellAt
                // agree.
                Assert.AreEqual(1, grid.cellAt(centre).X);

                grid.setSelectedCellPosition(1, 0);
                // On a boolean cell, beginEdit with no text toggles the value at once, so false
                // becomes true in the matrix.
                grid.beginEdit(null);

                Assert.IsTrue(((CBoolean)matrix.Columns[1][0]).booleanValue());
            }
        }

        [Test]
        public void ColumnDataIsWrittenDownFromTheRowAndClearingEmptiesEveryCell()
        {
            Matrix matrix = new Matrix(CellType.DOUBLE, CellType.DOUBLE);
            matrix.Columns[0].AddRange(new object[] { new CDouble(1), new CDouble(2), new CDouble(3) });
            using (Form form = new Form())
            {
                GridControl grid = ShowGrid(form, matrix);
                // Writes the values down column 1 starting at row 1. endEdit pads row 0 with null.
                grid.setColumnData(1, 1, CellType.DOUBLE, new object[] { new CDouble(5), new CDouble(6) });

                Assert.IsNull(matrix.Columns[1][0]);
                Assert.AreEqual(5.0, ((CDouble)matrix.Columns[1][1]).doubleValue());
                Assert.AreEqual(6.0, ((CDouble)matrix.Columns[1][2]).doubleValue());

                // Clearing keeps the column's length and sets each of its three cells to null.
                grid.clearColumn(0);
                Assert.AreEqual(new object[] { null, null, null }, matrix.Columns[0].ToArray());
            }
        }

        [Test]
        public void TextTypedOverATableRowsTextIsWrittenToTheTable()
        {
            // As a results table window's grid over a table with a text column.
            GaltaVan.DataSets.TableValue table = new GaltaVan.DataSets.TableValue();
            table.addStringColumn("name").Add("old");
            GaltaVan.LabAssistant.UI.TableMatrix matrix = new GaltaVan.LabAssistant.UI.TableMatrix();
            matrix.addColumn(table, "name", false);
            // A lock reads the columns in and finds the table editable.
            matrix.Lock();
            matrix.Unlock();

            // startEdit must give a cell for the table's text column. endEdit then writes the new
            // text into the table's row 0.
            Assert.IsNotNull(matrix.startEdit(0, 0));
            matrix.endEdit(new SimpleGridCell(CellType.STRING, "new"));

            Assert.AreEqual("new", table.getStringColumn("name")[0]);
        }

        [Test]
        public void TabAndReturnTypedInACellEndTheEditAndMoveOnBeforeTheFormsAcceptButton()
        {
            // As the Arrhenius form's heat flow grid: its Generate report button is the form's accept button.
            Matrix matrix = new Matrix(CellType.DOUBLE, CellType.DOUBLE);
            using (Form form = new Form())
            {
                Button accept = new Button();
                int accepted = 0;
                accept.Click += delegate { accepted++; };
                form.Controls.Add(accept);
                form.AcceptButton = accept;
                GridControl grid = ShowGrid(form, matrix);
                // The grid's first child is its cell editor, which receives the key messages.
                Control editor = grid.Controls[0];
                grid.setSelectedCellPosition(0, 0);

                grid.beginEdit("60");
                // Builds a message with Keys.Tab for the editor's handle and passes it through
                // PreProcessMessage, which returns true when the editor takes the key.
                Message tab = Message.Create(editor.Handle, 0x100, (IntPtr)Keys.Tab, IntPtr.Zero);
                // Tab ends the edit at (0,0), writing 60, and moves the selection to (1,0) for the
                // next edit.
                Assert.IsTrue(editor.PreProcessMessage(ref tab));
                grid.beginEdit("100");
                Message enter = Message.Create(editor.Handle, 0x100, (IntPtr)Keys.Enter, IntPtr.Zero);
                // Enter ends the edit at (1,0), writing 100, and moves the selection down to
                // (1,1). The grid handles the key, so the form's accept button is not clicked.
                Assert.IsTrue(editor.PreProcessMessage(ref enter));

                Assert.AreEqual(60.0, ((CDouble)matrix.Columns[0][0]).doubleValue());
                Assert.AreEqual(100.0, ((CDouble)matrix.Columns[1][0]).doubleValue());
                Assert.AreEqual(new Point(1, 1), new Point(grid.getSelectedCellPosition().X, grid.getSelectedCellPosition().Y));
                Assert.AreEqual(0, accepted);
            }
        }
    }
}
