// Stand-in for DevExpress.XtraGrid.Views.Base.BaseView and ColumnView: a view of a GridControl's data,
// holding the columns and the shown order. Row handles are the rows of the DataGridView in display order.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using DevExpress.XtraGrid.Columns;

namespace DevExpress.XtraGrid.Views.Base
{
    public class BaseView : Component, ISupportInitialize
    {
        private int initCount;

        public string Name { get; set; }

        /// <summary>The grid control that shows this view.</summary>
        public GridControl GridControl { get; set; }

        public event EventHandler DoubleClick;

        internal void RaiseDoubleClick(EventArgs e)
        {
            if (DoubleClick != null) DoubleClick(this, e);
        }

        public void BeginInit() { BeginUpdateCore(); }
        public void EndInit() { EndUpdateCore(); }

        internal void BeginUpdateCore() { initCount++; }

        internal void EndUpdateCore()
        {
            if (initCount > 0 && --initCount == 0) LayoutChanged();
        }

        protected bool IsUpdating { get { return initCount > 0 || GridControl == null || GridControl.IsUpdating; } }

        /// <summary>Writes the open cell editor's value into its cell.</summary>
        public virtual void PostEditor() { }

        /// <summary>Writes and closes the open cell editor.</summary>
        public virtual void CloseEditor() { }

        /// <summary>Shows the view's settings and data again.</summary>
        public virtual void LayoutChanged()
        {
            if (GridControl != null) GridControl.Invalidate();
        }
    }

    public class ColumnView : BaseView
    {
        private readonly GridColumnCollection columns;
        private readonly List<GridColumn> visibleOrder = new List<GridColumn>();

        public ColumnView()
        {
            columns = new GridColumnCollection(this);
        }

        public GridColumnCollection Columns { get { return columns; } }

        /// <summary>The shown columns, in shown order.</summary>
        public IList<GridColumn> VisibleColumns { get { return visibleOrder.AsReadOnly(); } }

        internal int GetVisibleIndex(GridColumn column) { return visibleOrder.IndexOf(column); }

        internal void SetVisibleIndex(GridColumn column, int index)
        {
            visibleOrder.Remove(column);
            if (index >= 0) visibleOrder.Insert(Math.Min(index, visibleOrder.Count), column);
            OnColumnsChanged();
        }

        internal virtual int GetVisibleWidth(GridColumn column) { return column.Visible ? column.Width : 0; }

        internal virtual void BestFitColumn(GridColumn column) { }

        internal void OnColumnRemoved(GridColumn column) { visibleOrder.Remove(column); }

        internal virtual void OnColumnsChanged()
        {
            if (!IsUpdating) LayoutChanged();
        }

        internal virtual void OnColumnChanged(GridColumn column)
        {
            if (!IsUpdating) LayoutChanged();
        }
    }
}
