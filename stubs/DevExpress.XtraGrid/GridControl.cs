// Stand-in for DevExpress.XtraGrid.GridControl over DataGridView: shows its MainView (a GridView) over
// DataSource (a DataTable, a list or an array of objects). The view's GridColumns become the
// DataGridView's columns. A cell whose editor (the column's ColumnEdit or CustomRowCellEdit's choice) is
// a combo box, button, date, spin or popup edit opens that DevExpress editor over the cell; its value is
// written back when it closes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;

namespace DevExpress.XtraGrid
{
    public class StyleFormatCondition
    {
        public GridColumn Column { get; set; }
        public object Value1 { get; set; }
        public object Value2 { get; set; }
        public AppearanceObject Appearance { get; } = new AppearanceObject();
        public bool ApplyToRow { get; set; }
    }

    public class StyleFormatConditionCollection : CollectionBase
    {
        public StyleFormatCondition this[int index] { get { return (StyleFormatCondition)List[index]; } }

        public void AddRange(StyleFormatCondition[] conditions)
        {
            foreach (StyleFormatCondition condition in conditions) List.Add(condition);
        }
    }

    public class ViewRepositoryCollection : CollectionBase
    {
        public BaseView this[int index] { get { return (BaseView)List[index]; } }

        public void AddRange(BaseView[] views)
        {
            foreach (BaseView view in views) List.Add(view);
        }
    }

    /// <summary>The record navigator under the grid (not shown).</summary>
    public class ControlNavigator
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// This grid is a DataGridView, so DataGridView members and events show through. The library's
    /// GridControl is not a DataGridView.
    /// </summary>
    public class GridControl : DataGridView
    {
        private GridView mainView;
        private int updateCount;
        private BaseEdit inPlaceEditor;
        private int editorRow = -1, editorColumn = -1;

        public GridControl()
        {
            AutoGenerateColumns = false;
            AllowUserToAddRows = false;
            AllowUserToDeleteRows = false;
            SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            MultiSelect = false;
            BackgroundColor = System.Drawing.SystemColors.Window;
        }

        public ViewRepositoryCollection ViewCollection { get; } = new ViewRepositoryCollection();
        public RepositoryItemCollection RepositoryItems { get; } = new RepositoryItemCollection();
        public PersistentRepository ExternalRepository { get; set; }
        public ViewStyleCollection Styles { get; } = new ViewStyleCollection();
        public ControlNavigator EmbeddedNavigator { get; } = new ControlNavigator();

        /// <summary>The view shown.</summary>
        public BaseView MainView
        {
            get { return mainView; }
            set
            {
                if (mainView != null) mainView.GridControl = null;
                // Only a GridView is kept. Any other kind of view becomes null here, so nothing is
                // shown, while the library accepts any BaseView as MainView.
                mainView = value as GridView;
                if (mainView != null)
                {
                    mainView.GridControl = this;
                    mainView.LayoutChanged();
                }
            }
        }

        public BaseView DefaultView { get { return mainView; } }

        public new object DataSource
        {
            get { return base.DataSource; }
            set
            {
                CloseInPlaceEditor();
                base.DataSource = value;
                if (mainView != null) mainView.LayoutChanged();
            }
        }

        internal bool IsUpdating { get { return updateCount > 0; } }

        public void BeginUpdate() { updateCount++; }

        public void EndUpdate()
        {
            if (updateCount > 0 && --updateCount == 0 && mainView != null) mainView.LayoutChanged();
        }

        protected override void OnCurrentCellChanged(EventArgs e)
        {
            base.OnCurrentCellChanged(e);
            if (mainView != null) mainView.OnCurrentCellChanged();
        }

        /// <summary>A check box cell is a check editor: its value reaches the row with the click.</summary>
        protected override void OnCellContentClick(DataGridViewCellEventArgs e)
        {
            base.OnCellContentClick(e);
            if (CurrentCell is DataGridViewCheckBoxCell && IsCurrentCellInEditMode) EndEdit();
        }

        protected override void OnSelectionChanged(EventArgs e)
        {
            base.OnSelectionChanged(e);
            if (mainView != null) mainView.OnSelectionChanged();
        }

        protected override void OnCellValueChanged(DataGridViewCellEventArgs e)
        {
            base.OnCellValueChanged(e);
            if (mainView != null) mainView.OnCellValueChanged(e.RowIndex, e.ColumnIndex);
        }

        protected override void OnDoubleClick(EventArgs e)
        {
            base.OnDoubleClick(e);
            if (mainView != null) mainView.RaiseDoubleClick(e);
        }

        protected override void OnColumnWidthChanged(DataGridViewColumnEventArgs e)
        {
            base.OnColumnWidthChanged(e);
            GridColumn column = e.Column.Tag as GridColumn;
            if (column != null && column.Width != e.Column.Width && !IsUpdating) column.Width = e.Column.Width;
        }

        protected override void OnSorted(EventArgs e)
        {
            base.OnSorted(e);
            if (mainView != null) mainView.OnEndSorting();
        }

        protected override void OnCellFormatting(DataGridViewCellFormattingEventArgs e)
        {
            base.OnCellFormatting(e);
            if (mainView == null || e.RowIndex < 0) return;
            string text = mainView.FormatCell(e.ColumnIndex, e.Value);
            if (text != null && !(Columns[e.ColumnIndex] is DataGridViewCheckBoxColumn))
            {
                e.Value = text;
                e.FormattingApplied = true;
            }
        }

        protected override void OnDataError(bool displayErrorDialogIfNoHandler, DataGridViewDataErrorEventArgs e)
        {
            // A value the cell cannot show or parse is left as it is, as the grid does.
            e.ThrowException = false;
            base.OnDataError(false, e);
        }

        /// <summary>Header clicks on a custom-sorted column sort the rows through the view's CustomColumnSort.</summary>
        protected override void OnColumnHeaderMouseClick(DataGridViewCellMouseEventArgs e)
        {
            base.OnColumnHeaderMouseClick(e);
            DataGridViewColumn gridColumn = Columns[e.ColumnIndex];
            GridColumn column = gridColumn.Tag as GridColumn;
            if (mainView == null || column == null || gridColumn.SortMode != DataGridViewColumnSortMode.Programmatic) return;
            ColumnSortOrder order = column.SortOrder == ColumnSortOrder.Ascending ? ColumnSortOrder.Descending : ColumnSortOrder.Ascending;
            if (SortRows(column, gridColumn.Index, order))
            {
                foreach (DataGridViewColumn c in Columns) c.HeaderCell.SortGlyphDirection = SortOrder.None;
                gridColumn.HeaderCell.SortGlyphDirection = order == ColumnSortOrder.Ascending ? SortOrder.Ascending : SortOrder.Descending;
            }
        }

        /// <summary>Reorders the source rows of a table or list by one column; false where the source cannot be reordered.</summary>
        private bool SortRows(GridColumn column, int gridColumnIndex, ColumnSortOrder order)
        {
            List<object> items = new List<object>();
            List<object> keys = new List<object>();
            for (int i = 0; i < Rows.Count; i++)
            {
                items.Add(Rows[i].DataBoundItem);
                keys.Add(Rows[i].Cells[gridColumnIndex].Value);
            }
            int[] index = new int[items.Count];
            for (int i = 0; i < index.Length; i++) index[i] = i;
            int sign = order == ColumnSortOrder.Descending ? -1 : 1;
            Array.Sort(index, (a, b) =>
            {
                int r = mainView.CompareValues(column, keys[a], keys[b], order) * sign;
                return r != 0 ? r : a.CompareTo(b);
            });
            object source = base.DataSource;
            System.Data.DataTable table = source as System.Data.DataTable;
            IList list = source as IList;
            if (table == null && source is System.Data.DataView) table = ((System.Data.DataView)source).Table;
            // Sorting here rewrites the bound source itself. A DataTable has its rows cleared and
            // added again in the new order, so they come back in the Added state, and a list has
            // its items reassigned in place. The library's grid sorts only in its view and leaves
            // the order of the source as it is.
            if (table != null)
            {
                List<object[]> rows = new List<object[]>();
                foreach (int i in index) rows.Add(((System.Data.DataRowView)items[i]).Row.ItemArray);
                table.BeginLoadData();
                table.Rows.Clear();
                foreach (object[] values in rows) table.Rows.Add(values);
                table.EndLoadData();
            }
            else if (list != null && !list.IsReadOnly && !list.IsFixedSize || list is Array)
            {
                object[] sorted = new object[index.Length];
                for (int i = 0; i < index.Length; i++) sorted[i] = items[index[i]];
                for (int i = 0; i < sorted.Length; i++) list[i] = sorted[i];
                CurrencyManager cm = BindingContext != null ? BindingContext[source] as CurrencyManager : null;
                if (cm != null) cm.Refresh();
            }
            else return false;
            column.SortOrder = order;
            mainView.OnEndSorting();
            return true;
        }

        // ---- in-place editors ----

        protected override void OnCellBeginEdit(DataGridViewCellCancelEventArgs e)
        {
            base.OnCellBeginEdit(e);
            if (e.Cancel || mainView == null) return;
            if (!mainView.OnShowingEditor())
            {
                e.Cancel = true;
                return;
            }
            GridColumn column = mainView.ColumnOf(e.ColumnIndex);
            RepositoryItem item = column == null ? null : mainView.GetCellEditor(e.RowIndex, column);
            if (item == null || item.GetType() == typeof(RepositoryItemTextEdit) || item is RepositoryItemCheckEdit) return;
            e.Cancel = true;
            OpenInPlaceEditor(item, e.RowIndex, e.ColumnIndex);
        }

        private void OpenInPlaceEditor(RepositoryItem item, int row, int col)
        {
            CloseInPlaceEditor();
            BaseEdit editor = item.CreateEditor();
            editor.Properties.Assign(item);
            editor.EditValue = Rows[row].Cells[col].Value;
            editor.Bounds = GetCellDisplayRectangle(col, row, false);
            editorRow = row;
            editorColumn = col;
            inPlaceEditor = editor;
            editor.Leave += delegate { BeginInvoke((MethodInvoker)CloseInPlaceEditor); };
            Controls.Add(editor);
            editor.Focus();
        }

        internal void PostInPlaceEditor()
        {
            if (inPlaceEditor == null || editorRow >= Rows.Count || editorColumn >= Columns.Count) return;
            DataGridViewCell cell = Rows[editorRow].Cells[editorColumn];
            if (!Equals(cell.Value, inPlaceEditor.EditValue)) cell.Value = inPlaceEditor.EditValue ?? DBNull.Value;
        }

        internal void CloseInPlaceEditor()
        {
            if (inPlaceEditor == null) return;
            PostInPlaceEditor();
            BaseEdit editor = inPlaceEditor;
            inPlaceEditor = null;
            Controls.Remove(editor);
            editor.Dispose();
        }

        protected override void OnScroll(ScrollEventArgs e)
        {
            CloseInPlaceEditor();
            base.OnScroll(e);
        }
    }
}
