// Stand-in for DevExpress.XtraGrid.Columns.GridColumn and its option, sort and collection types: a grid
// column (the field it shows, caption, width, visible position, editor, format, look). Every change tells
// its view, which lays the DataGridView columns of its GridControl out again.
using System;
using System.Collections;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Views.Base;

namespace DevExpress.XtraGrid.Columns
{
    /// <summary>The column flags of older grids; ReadOnly and NonEditable make the column read-only.</summary>
    [Flags]
    public enum ColumnOptions
    {
        CanMoved = 1, CanGrouped = 2, CanResized = 4, CanSorted = 8, ReadOnly = 16, CanFiltered = 32,
        ShowInCustomizationForm = 64, NonEditable = 128, FixedWidth = 256, CanFocused = 512
    }

    public enum ColumnSortMode { Default, Value, DisplayText, Custom }

    public class OptionsColumn
    {
        public bool AllowEdit { get; set; } = true;
        public bool AllowFocus { get; set; } = true;
        public DefaultBoolean AllowGroup { get; set; } = DefaultBoolean.Default;
        public DefaultBoolean AllowSort { get; set; } = DefaultBoolean.Default;
        public bool AllowIncrementalSearch { get; set; } = true;
        public bool AllowMove { get; set; } = true;
        public bool AllowSize { get; set; } = true;
        public bool FixedWidth { get; set; }
        public bool ReadOnly { get; set; }
        public bool ShowInCustomizationForm { get; set; } = true;
    }

    public class OptionsColumnFilter
    {
        public bool AllowFilter { get; set; } = true;
    }

    public class GridColumn
    {
        private string caption, fieldName = "", name = "";
        private int width = 75, groupIndex = -1;
        private ColumnSortOrder sortOrder;
        private RepositoryItem columnEdit;
        private ViewStyle style;
        private ColumnOptions options = (ColumnOptions)0x2ff & ~(ColumnOptions.ReadOnly | ColumnOptions.NonEditable);

        public GridColumn()
        {
            AppearanceCell.Changed += delegate { Changed(); };
            AppearanceHeader.Changed += delegate { Changed(); };
        }

        /// <summary>The view whose Columns hold this column.</summary>
        public ColumnView View { get; internal set; }

        public string Name { get { return name; } set { name = value ?? ""; } }
        public string FieldName { get { return fieldName; } set { fieldName = value ?? ""; Changed(); } }
        public string Caption { get { return caption ?? fieldName; } set { caption = value; Changed(); } }
        public int Width { get { return width; } set { width = value; Changed(); } }
        /// <summary>
        /// Only the value is kept here, with no new layout; in DevExpress, setting GroupIndex to 0
        /// or more groups the view's rows by this column.
        /// </summary>
        public int GroupIndex { get { return groupIndex; } set { groupIndex = value; } }
        public ColumnSortOrder SortOrder { get { return sortOrder; } set { sortOrder = value; Changed(); } }
        public ColumnSortMode SortMode { get; set; }
        /// <summary>
        /// Only stored in this stub; in DevExpress a value other than Bound makes the column
        /// unbound, with its cell values supplied through the view's CustomUnboundColumnData event.
        /// </summary>
        public UnboundColumnType UnboundType { get; set; }
        public RepositoryItem ColumnEdit { get { return columnEdit; } set { columnEdit = value; Changed(); } }
        public ViewStyle Style { get { return style; } set { style = value; Changed(); } }
        public string StyleName { get; set; }
        public ColumnOptions Options { get { return options; } set { options = value; Changed(); } }
        public OptionsColumn OptionsColumn { get; } = new OptionsColumn();
        public OptionsColumnFilter OptionsFilter { get; } = new OptionsColumnFilter();
        public FormatInfo DisplayFormat { get; } = new FormatInfo();
        public AppearanceObject AppearanceCell { get; } = new AppearanceObject();
        public AppearanceObject AppearanceHeader { get; } = new AppearanceObject();

        /// <summary>Position in the view's Columns; -1 when in none.</summary>
        public int AbsoluteIndex { get { return View == null ? -1 : View.Columns.IndexOf(this); } }

        /// <summary>Position among the shown columns; -1 when hidden. Setting it shows the column there.</summary>
        public int VisibleIndex
        {
            get { return View == null ? -1 : View.GetVisibleIndex(this); }
            set { if (View != null) View.SetVisibleIndex(this, value); }
        }

        public bool Visible
        {
            get { return VisibleIndex >= 0; }
            set
            {
                if (value == Visible) return;
                VisibleIndex = value ? int.MaxValue : -1;
            }
        }

        /// <summary>The width the column takes on screen (0 when hidden).</summary>
        public int VisibleWidth { get { return View == null ? 0 : View.GetVisibleWidth(this); } }

        /// <summary>Whether the column's cells can be edited.</summary>
        public bool IsReadOnly
        {
            get { return !OptionsColumn.AllowEdit || OptionsColumn.ReadOnly || (options & (ColumnOptions.ReadOnly | ColumnOptions.NonEditable)) != 0; }
        }

        /// <summary>Sizes the column to its contents.</summary>
        public void BestFit()
        {
            if (View != null) View.BestFitColumn(this);
        }

        private void Changed()
        {
            if (View != null) View.OnColumnChanged(this);
        }

        public override string ToString() { return Caption; }
    }

    public class GridColumnCollection : CollectionBase
    {
        private readonly ColumnView view;

        public GridColumnCollection(ColumnView view) { this.view = view; }

        public GridColumn this[int index] { get { return (GridColumn)List[index]; } }

        /// <summary>The column that shows fieldName, else the column of that name; null if none.</summary>
        public GridColumn this[string fieldName]
        {
            get
            {
                foreach (GridColumn c in List) if (c.FieldName == fieldName) return c;
                foreach (GridColumn c in List) if (c.Name == fieldName) return c;
                return null;
            }
        }

        /// <summary>Adds a new hidden column.</summary>
        public GridColumn Add()
        {
            GridColumn column = new GridColumn();
            Add(column);
            return column;
        }

        public int Add(GridColumn column) { return List.Add(column); }

        public void AddRange(GridColumn[] columns)
        {
            view.BeginUpdateCore();
            try
            {
                foreach (GridColumn column in columns) List.Add(column);
            }
            finally
            {
                view.EndUpdateCore();
            }
        }

        public void Remove(GridColumn column) { List.Remove(column); }
        public int IndexOf(GridColumn column) { return List.IndexOf(column); }
        public bool Contains(GridColumn column) { return List.Contains(column); }

        protected override void OnInsertComplete(int index, object value)
        {
            ((GridColumn)value).View = view;
            view.OnColumnsChanged();
        }

        protected override void OnRemoveComplete(int index, object value)
        {
            view.OnColumnRemoved((GridColumn)value);
            ((GridColumn)value).View = null;
            view.OnColumnsChanged();
        }

        protected override void OnClear()
        {
            foreach (GridColumn column in List) { view.OnColumnRemoved(column); column.View = null; }
        }

        protected override void OnClearComplete() { view.OnColumnsChanged(); }
    }

    public class GridColumnSortInfo
    {
        public GridColumnSortInfo(GridColumn column, ColumnSortOrder sortOrder)
        {
            Column = column;
            SortOrder = sortOrder;
        }

        public GridColumn Column { get; private set; }
        public ColumnSortOrder SortOrder { get; private set; }
    }

    public class GridColumnSortInfoCollection : CollectionBase
    {
        public GridColumnSortInfo this[int index] { get { return (GridColumnSortInfo)List[index]; } }

        public void AddRange(GridColumnSortInfo[] infos)
        {
            foreach (GridColumnSortInfo info in infos)
            {
                List.Add(info);
                info.Column.SortOrder = info.SortOrder;
            }
        }
    }
}
