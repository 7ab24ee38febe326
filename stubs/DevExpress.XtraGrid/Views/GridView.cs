// Stand-in for DevExpress.XtraGrid.Views.Grid.GridView and its option classes: the table view of a
// GridControl. It lays its GridColumns out as the DataGridView's columns (field, caption, width, shown
// order, read-only, format and look), maps row handles to DataGridView rows (display order) and data
// source rows, and raises the view events from the DataGridView's events. Grouping and format
// conditions are kept but not drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;

namespace DevExpress.XtraGrid.Views.Grid
{
    public class GridOptionsView
    {
        public bool ShowGroupPanel { get; set; } = true;
        public bool ShowIndicator { get; set; } = true;
        public bool ShowHorzLines { get; set; } = true;
        public bool ShowVertLines { get; set; } = true;
        public bool ColumnAutoWidth { get; set; } = true;
        public bool ShowFilterPanel { get; set; } = true;
        public bool ShowDetailButtons { get; set; } = true;
    }

    public class GridOptionsBehavior
    {
        public bool Editable { get; set; } = true;
        public bool AutoSelectAllInEditor { get; set; } = true;
    }

    public class GridOptionsCustomization
    {
        public bool AllowFilter { get; set; } = true;
        public bool AllowGroup { get; set; } = true;
        public bool AllowSort { get; set; } = true;
    }

    public class GridOptionsSelection
    {
        public bool MultiSelect { get; set; }
    }

    public class GridOptionsNavigation
    {
        public bool AutoMoveRowFocus { get; set; } = true;
    }

    public class GridOptionsDetail
    {
        public bool EnableMasterViewMode { get; set; } = true;
    }

    public class GridViewAppearances
    {
        public AppearanceObject FocusedCell { get; } = new AppearanceObject();
        public AppearanceObject HeaderPanel { get; } = new AppearanceObject();
        public AppearanceObject HideSelectionRow { get; } = new AppearanceObject();
        public AppearanceObject SelectedRow { get; } = new AppearanceObject();
        public AppearanceObject FocusedRow { get; } = new AppearanceObject();
        public AppearanceObject Row { get; } = new AppearanceObject();
    }

    public class GridView : ColumnView
    {
        public event FocusedRowChangedEventHandler FocusedRowChanged;
        public event SelectionChangedEventHandler SelectionChanged;
        public event CellValueChangedEventHandler CellValueChanged;
        public event CustomColumnSortEventHandler CustomColumnSort;
        public event CustomRowCellEditEventHandler CustomRowCellEdit;
        public event CancelEventHandler ShowingEditor;
        public event EventHandler EndSorting;
        public event DragObjectStartEventHandler DragObjectStart;
        public event DragObjectOverEventHandler DragObjectOver;
        public event DragObjectDropEventHandler DragObjectDrop;

        private readonly Dictionary<GridColumn, DataGridViewColumn> gridColumns = new Dictionary<GridColumn, DataGridViewColumn>();
        private int lastFocusedRow = -1;

        public GridView() { }

        public GridView(GridControl grid) { grid.MainView = this; }

        public GridOptionsView OptionsView { get; } = new GridOptionsView();
        public GridOptionsBehavior OptionsBehavior { get; } = new GridOptionsBehavior();
        public GridOptionsCustomization OptionsCustomization { get; } = new GridOptionsCustomization();
        public GridOptionsSelection OptionsSelection { get; } = new GridOptionsSelection();
        public GridOptionsNavigation OptionsNavigation { get; } = new GridOptionsNavigation();
        public GridOptionsDetail OptionsDetail { get; } = new GridOptionsDetail();
        public GridViewAppearances Appearance { get; } = new GridViewAppearances();
        public StyleFormatConditionCollection FormatConditions { get; } = new StyleFormatConditionCollection();
        public GridColumnSortInfoCollection SortInfo { get; } = new GridColumnSortInfoCollection();
        public ShowButtonModeEnum ShowButtonMode { get; set; }
        public DrawFocusRectStyle FocusRectStyle { get; set; }
        public string GroupFormat { get; set; }
        public int GroupCount { get; set; }
        public int ColumnPanelRowHeight { get; set; } = -1;

        private DataGridView Grid { get { return GridControl; } }
        private bool refreshing, inCellValueChanged;

        // ---- layout ----

        public override void LayoutChanged()
        {
            if (IsUpdating) return;
            DataGridView grid = Grid;
            grid.SuspendLayout();
            try
            {
                foreach (GridColumn gone in new List<GridColumn>(gridColumns.Keys))
                {
                    if (Columns.Contains(gone)) continue;
                    grid.Columns.Remove(gridColumns[gone]);
                    gridColumns.Remove(gone);
                }
                for (int i = 0; i < Columns.Count; i++) SyncColumn(Columns[i], i);
                int displayIndex = 0;
                foreach (GridColumn column in VisibleColumns) gridColumns[column].DisplayIndex = displayIndex++;
                ApplyOptions(grid);
                // A plain list tells no one of its changes: its rows are read again, as a layout change does.
                // A layout change selects nothing: the selection is kept and no selection event is raised.
                if (grid.DataSource is IList && !(grid.DataSource is IBindingList) && grid.BindingContext != null)
                {
                    List<int> selected = new List<int>();
                    foreach (DataGridViewRow row in grid.SelectedRows) selected.Add(row.Index);
                    Point current = grid.CurrentCellAddress;
                    refreshing = true;
                    try
                    {
                        ((CurrencyManager)grid.BindingContext[grid.DataSource]).Refresh();
                        if (current.Y >= 0 && current.Y < grid.Rows.Count && current.X >= 0 && grid.Columns[current.X].Visible)
                            grid.CurrentCell = grid.Rows[current.Y].Cells[current.X];
                        grid.ClearSelection();
                        foreach (int index in selected) if (index < grid.Rows.Count) grid.Rows[index].Selected = true;
                    }
                    finally
                    {
                        refreshing = false;
                    }
                }
            }
            finally
            {
                grid.ResumeLayout();
            }
            grid.Invalidate();
        }

        private void SyncColumn(GridColumn column, int index)
        {
            DataGridViewColumn gridColumn;
            // Only a RepositoryItemCheckEdit changes the cell kind, to a check box column. Every
            // other editor is shown as a plain text column, where DevExpress shows the editor
            // itself.
            bool check = column.ColumnEdit is RepositoryItemCheckEdit;
            if (gridColumns.TryGetValue(column, out gridColumn) && (gridColumn is DataGridViewCheckBoxColumn) != check)
            {
                Grid.Columns.Remove(gridColumn);
                gridColumns.Remove(column);
                gridColumn = null;
            }
            if (gridColumn == null)
            {
                gridColumn = check ? (DataGridViewColumn)new DataGridViewCheckBoxColumn() : new DataGridViewTextBoxColumn();
                gridColumn.Tag = column;
                gridColumns[column] = gridColumn;
                Grid.Columns.Add(gridColumn);
            }
            gridColumn.Name = column.Name.Length > 0 ? column.Name : "column" + index;
            gridColumn.DataPropertyName = column.FieldName;
            gridColumn.HeaderText = column.Caption;
            gridColumn.Width = Math.Max(column.Width, gridColumn.MinimumWidth);
            gridColumn.Visible = column.Visible;
            gridColumn.ReadOnly = column.IsReadOnly;
            gridColumn.Resizable = column.OptionsColumn.AllowSize && !column.OptionsColumn.FixedWidth ? DataGridViewTriState.True : DataGridViewTriState.False;
            bool sortable = OptionsCustomization.AllowSort && column.OptionsColumn.AllowSort != DefaultBoolean.False && column.SortMode != ColumnSortMode.Custom;
            gridColumn.SortMode = sortable ? DataGridViewColumnSortMode.Automatic
                : column.SortMode == ColumnSortMode.Custom ? DataGridViewColumnSortMode.Programmatic : DataGridViewColumnSortMode.NotSortable;
            DataGridViewCellStyle style = new DataGridViewCellStyle();
            ViewStyle viewStyle = column.Style;
            if (viewStyle != null)
            {
                if ((viewStyle.Options & StyleOptions.UseBackColor) != 0) style.BackColor = viewStyle.BackColor;
                if ((viewStyle.Options & StyleOptions.UseForeColor) != 0) style.ForeColor = viewStyle.ForeColor;
                if ((viewStyle.Options & StyleOptions.UseFont) != 0 && viewStyle.Font != null) style.Font = viewStyle.Font;
                if ((viewStyle.Options & StyleOptions.UseHorzAlignment) != 0) style.Alignment = Align(viewStyle.HAlignment, viewStyle.VAlignment);
            }
            AppearanceObject cell = column.AppearanceCell;
            if (cell.Options.UseBackColor) style.BackColor = cell.BackColor;
            if (cell.Options.UseForeColor) style.ForeColor = cell.ForeColor;
            if (cell.Options.UseTextOptions) style.Alignment = Align(cell.TextOptions.HAlignment, cell.TextOptions.VAlignment);
            gridColumn.DefaultCellStyle = style;
            if (column.AppearanceHeader.Options.UseTextOptions)
                gridColumn.HeaderCell.Style.Alignment = Align(column.AppearanceHeader.TextOptions.HAlignment, column.AppearanceHeader.TextOptions.VAlignment);
        }

        private static DataGridViewContentAlignment Align(HorzAlignment h, VertAlignment v)
        {
            int col = h == HorzAlignment.Center ? 1 : h == HorzAlignment.Far ? 2 : 0;
            int row = v == VertAlignment.Top ? 0 : v == VertAlignment.Bottom ? 2 : 1;
            return (DataGridViewContentAlignment)(1 << (row * 4 + col));
        }

        private void ApplyOptions(DataGridView grid)
        {
            grid.RowHeadersVisible = OptionsView.ShowIndicator;
            grid.MultiSelect = OptionsSelection.MultiSelect;
            grid.AutoSizeColumnsMode = OptionsView.ColumnAutoWidth ? DataGridViewAutoSizeColumnsMode.Fill : DataGridViewAutoSizeColumnsMode.None;
            grid.CellBorderStyle = OptionsView.ShowHorzLines && OptionsView.ShowVertLines ? DataGridViewCellBorderStyle.Single
                : OptionsView.ShowHorzLines ? DataGridViewCellBorderStyle.SingleHorizontal
                : OptionsView.ShowVertLines ? DataGridViewCellBorderStyle.SingleVertical : DataGridViewCellBorderStyle.None;
            grid.ReadOnly = !OptionsBehavior.Editable;
            if (ColumnPanelRowHeight > 0)
            {
                grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
                grid.ColumnHeadersHeight = ColumnPanelRowHeight;
            }
            AppearanceObject header = Appearance.HeaderPanel;
            if (header.Options.UseTextOptions)
            {
                grid.ColumnHeadersDefaultCellStyle.Alignment = Align(header.TextOptions.HAlignment, header.TextOptions.VAlignment);
                grid.ColumnHeadersDefaultCellStyle.WrapMode = header.TextOptions.WordWrap == WordWrap.Wrap ? DataGridViewTriState.True : DataGridViewTriState.NotSet;
            }
            if (Appearance.SelectedRow.Options.UseForeColor) grid.DefaultCellStyle.SelectionForeColor = Appearance.SelectedRow.ForeColor;
            if (Appearance.SelectedRow.Options.UseBackColor) grid.DefaultCellStyle.SelectionBackColor = Appearance.SelectedRow.BackColor;
        }

        internal override int GetVisibleWidth(GridColumn column)
        {
            DataGridViewColumn c;
            return GridControl != null && gridColumns.TryGetValue(column, out c) && c.Visible ? c.Width : base.GetVisibleWidth(column);
        }

        internal override void BestFitColumn(GridColumn column)
        {
            DataGridViewColumn c;
            if (GridControl == null || !gridColumns.TryGetValue(column, out c)) return;
            c.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            Grid.AutoResizeColumn(c.Index, DataGridViewAutoSizeColumnMode.AllCells);
            column.Width = c.Width;
        }

        public void BestFitColumns()
        {
            foreach (GridColumn column in VisibleColumns) BestFitColumn(column);
        }

        /// <summary>The GridColumn shown by a DataGridView column.</summary>
        internal GridColumn ColumnOf(int gridColumnIndex)
        {
            return gridColumnIndex >= 0 && gridColumnIndex < Grid.Columns.Count ? Grid.Columns[gridColumnIndex].Tag as GridColumn : null;
        }

        internal int GridIndexOf(GridColumn column)
        {
            DataGridViewColumn c;
            return column != null && gridColumns.TryGetValue(column, out c) ? c.Index : -1;
        }

        // ---- rows ----

        public int RowCount { get { return GridControl == null ? 0 : Grid.Rows.Count; } }

        /// <summary>
        /// Equal to RowCount because no group rows are ever built here. In DevExpress, RowCount
        /// also counts group rows and DataRowCount does not.
        /// </summary>
        public int DataRowCount { get { return RowCount; } }

        /// <summary>
        /// Only handles from 0 to RowCount - 1 pass here. DevExpress also treats the negative
        /// handles of group rows as valid.
        /// </summary>
        public bool IsValidRowHandle(int rowHandle) { return rowHandle >= 0 && rowHandle < RowCount; }

        /// <summary>The data source object shown in a row (a DataRowView for tables).</summary>
        public object GetRow(int rowHandle)
        {
            return IsValidRowHandle(rowHandle) ? Grid.Rows[rowHandle].DataBoundItem : null;
        }

        public DataRow GetDataRow(int rowHandle)
        {
            DataRowView view = GetRow(rowHandle) as DataRowView;
            return view != null ? view.Row : null;
        }

        /// <summary>The index in the data source of the row shown at rowHandle.</summary>
        public int GetDataSourceRowIndex(int rowHandle)
        {
            object item = GetRow(rowHandle);
            if (item == null) return -1;
            DataRowView view = item as DataRowView;
            if (view != null) return view.Row.Table.Rows.IndexOf(view.Row);
            IList list = DataList;
            return list != null ? list.IndexOf(item) : rowHandle;
        }

        /// <summary>The row handle that shows the data source row at dataSourceIndex.</summary>
        public int GetRowHandle(int dataSourceIndex)
        {
            // A data source row that no row shows gives -1 here, where DevExpress gives
            // GridControl.InvalidRowHandle.
            for (int i = 0; i < RowCount; i++)
                if (GetDataSourceRowIndex(i) == dataSourceIndex) return i;
            return -1;
        }

        private IList DataList
        {
            get
            {
                object source = GridControl == null ? null : GridControl.DataSource;
                IListSource listSource = source as IListSource;
                return listSource != null ? listSource.GetList() : source as IList;
            }
        }

        public object GetRowCellValue(int rowHandle, GridColumn column)
        {
            int c = GridIndexOf(column);
            if (!IsValidRowHandle(rowHandle)) return null;
            if (c >= 0) return Grid.Rows[rowHandle].Cells[c].Value;
            object item = GetRow(rowHandle);
            PropertyDescriptor p = item == null ? null : TypeDescriptor.GetProperties(item).Find(column.FieldName, true);
            return p != null ? p.GetValue(item) : null;
        }

        public object GetRowCellValue(int rowHandle, string fieldName)
        {
            GridColumn column = Columns[fieldName];
            return column != null ? GetRowCellValue(rowHandle, column) : null;
        }

        public void SetRowCellValue(int rowHandle, GridColumn column, object value)
        {
            int c = GridIndexOf(column);
            if (!IsValidRowHandle(rowHandle) || c < 0) return;
            Grid.Rows[rowHandle].Cells[c].Value = value;
            Grid.InvalidateCell(c, rowHandle);
        }

        // ---- focus and selection ----

        public int FocusedRowHandle
        {
            get { return GridControl == null || Grid.CurrentCell == null ? -1 : Grid.CurrentCell.RowIndex; }
            set
            {
                if (!IsValidRowHandle(value)) return;
                int c = Grid.CurrentCell != null ? Grid.CurrentCell.ColumnIndex : FirstVisibleGridColumn();
                if (c >= 0) Grid.CurrentCell = Grid.Rows[value].Cells[c];
                if (!OptionsSelection.MultiSelect) Grid.Rows[value].Selected = true;
            }
        }

        private int FirstVisibleGridColumn()
        {
            DataGridViewColumn first = Grid.Columns.GetFirstColumn(DataGridViewElementStates.Visible);
            return first != null ? first.Index : -1;
        }

        public GridColumn FocusedColumn
        {
            get { return GridControl == null || Grid.CurrentCell == null ? null : ColumnOf(Grid.CurrentCell.ColumnIndex); }
            set
            {
                int c = GridIndexOf(value);
                int r = FocusedRowHandle;
                if (c >= 0 && r >= 0) Grid.CurrentCell = Grid.Rows[r].Cells[c];
            }
        }

        /// <summary>The selected row handles in ascending order (the focused row without multi-select).</summary>
        public int[] GetSelectedRows()
        {
            if (GridControl == null) return new int[0];
            List<int> rows = new List<int>();
            foreach (DataGridViewRow row in Grid.SelectedRows) rows.Add(row.Index);
            if (rows.Count == 0 && FocusedRowHandle >= 0 && !OptionsSelection.MultiSelect) rows.Add(FocusedRowHandle);
            rows.Sort();
            return rows.ToArray();
        }

        public void SelectRow(int rowHandle)
        {
            if (IsValidRowHandle(rowHandle)) Grid.Rows[rowHandle].Selected = true;
        }

        public void ClearSelection()
        {
            if (GridControl != null) Grid.ClearSelection();
        }

        public int LeftCoord
        {
            get { return GridControl == null ? 0 : (Grid.RowHeadersVisible ? Grid.RowHeadersWidth : 0) - Grid.HorizontalScrollingOffset; }
        }

        public GridHitInfo CalcHitInfo(Point pt)
        {
            DataGridView.HitTestInfo hit = Grid.HitTest(pt.X, pt.Y);
            return new GridHitInfo(pt, hit.RowIndex, ColumnOf(hit.ColumnIndex), hit.Type == DataGridViewHitTestType.Cell || hit.Type == DataGridViewHitTestType.RowHeader);
        }

        // ---- editing ----

        /// <summary>Writes the open editor's value into its cell.</summary>
        public override void PostEditor()
        {
            if (GridControl == null) return;
            GridControl.PostInPlaceEditor();
            if (Grid.IsCurrentCellDirty) Grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        }

        public override void CloseEditor()
        {
            if (GridControl == null) return;
            PostEditor();
            GridControl.CloseInPlaceEditor();
            Grid.EndEdit();
        }

        public void UpdateCurrentRow()
        {
            // This only ends the cell edit and repaints the row. DevExpress also validates the
            // focused row and saves it to the data source.
            if (GridControl == null) return;
            CloseEditor();
            if (Grid.CurrentRow != null) Grid.InvalidateRow(Grid.CurrentRow.Index);
        }

        /// <summary>
        /// Does nothing, since no group rows exist here. DevExpress expands every group row.
        /// </summary>
        public void ExpandAllGroups() { }

        // ---- events from the DataGridView ----

        internal void OnCurrentCellChanged()
        {
            if (refreshing) return;
            int row = FocusedRowHandle;
            if (row == lastFocusedRow) return;
            int prev = lastFocusedRow;
            lastFocusedRow = row;
            if (FocusedRowChanged != null) FocusedRowChanged(this, new FocusedRowChangedEventArgs(prev, row));
        }

        internal void OnSelectionChanged()
        {
            if (refreshing) return;
            if (SelectionChanged != null) SelectionChanged(this, new SelectionChangedEventArgs());
        }

        internal void OnCellValueChanged(int row, int gridColumn)
        {
            GridColumn column = ColumnOf(gridColumn);
            // A handler that posts the row (UpdateCurrentRow) changes no value: no second event.
            if (column == null || CellValueChanged == null || row < 0 || inCellValueChanged) return;
            inCellValueChanged = true;
            try
            {
                CellValueChanged(this, new CellValueChangedEventArgs(row, column, Grid.Rows[row].Cells[gridColumn].Value));
            }
            finally
            {
                inCellValueChanged = false;
            }
        }

        internal bool OnShowingEditor()
        {
            CancelEventArgs e = new CancelEventArgs();
            if (ShowingEditor != null) ShowingEditor(this, e);
            return !e.Cancel;
        }

        /// <summary>The editor of a cell: the column's ColumnEdit, or what CustomRowCellEdit gives.</summary>
        internal RepositoryItem GetCellEditor(int row, GridColumn column)
        {
            CustomRowCellEditEventArgs e = new CustomRowCellEditEventArgs(row, column, column.ColumnEdit);
            if (CustomRowCellEdit != null) CustomRowCellEdit(this, e);
            return e.RepositoryItem;
        }

        /// <summary>Compares two values of a column through CustomColumnSort, else by their natural order.</summary>
        internal int CompareValues(GridColumn column, object a, object b, ColumnSortOrder order)
        {
            CustomColumnSortEventArgs e = new CustomColumnSortEventArgs(column, a, b, order);
            if (CustomColumnSort != null) CustomColumnSort(this, e);
            if (e.Handled) return e.Result;
            if (a == null || a == DBNull.Value) return b == null || b == DBNull.Value ? 0 : -1;
            if (b == null || b == DBNull.Value) return 1;
            IComparable ca = a as IComparable;
            return ca != null && a.GetType() == b.GetType() ? ca.CompareTo(b) : string.CompareOrdinal(a.ToString(), b.ToString());
        }

        internal void OnEndSorting()
        {
            if (EndSorting != null) EndSorting(this, EventArgs.Empty);
        }

        /// <summary>The cell text under the column's editor or DisplayFormat, or null to leave the DataGridView's own.</summary>
        internal string FormatCell(int gridColumn, object value)
        {
            GridColumn column = ColumnOf(gridColumn);
            RepositoryItemImageComboBox imageCombo = column == null ? null : column.ColumnEdit as RepositoryItemImageComboBox;
            DevExpress.XtraEditors.Controls.ImageComboBoxItem item = imageCombo == null ? null : imageCombo.Items.GetItem(value);
            if (item != null) return item.Description;
            if (column == null || column.DisplayFormat.FormatType == FormatType.None) return null;
            return column.DisplayFormat.GetDisplayText(value);
        }
    }
}

namespace DevExpress.XtraGrid.Views.Grid.ViewInfo
{
    /// <summary>What lies under a point of the grid.</summary>
    public class GridHitInfo
    {
        public GridHitInfo(Point hitPoint, int rowHandle, GridColumn column, bool inRow)
        {
            HitPoint = hitPoint;
            RowHandle = rowHandle;
            Column = column;
            InRow = inRow && rowHandle >= 0;
        }

        public Point HitPoint { get; private set; }
        public int RowHandle { get; private set; }
        public GridColumn Column { get; private set; }
        public bool InRow { get; private set; }
    }
}
