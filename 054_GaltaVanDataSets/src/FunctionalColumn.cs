using System;
namespace GaltaVan.DataSets {
  
  using System;
  using GaltaVan.DataSets.Lock;

  /// <summary>
  /// A column of a table value that is defined by a function.
  /// </summary>
  public abstract class FunctionalColumn : ICloneable {
    /// <summary>
    /// Codes passed to the owner table; a thorough change disables incremental transmission, an
    /// append change keeps it.
    /// </summary>
    private const int THOROUGH_MODIFICATION = 2;
    private const int APPEND_MODIFICATION = 3;

      private DataSet dataset;
    /// <summary>
    /// Returns the number of elements in the column.
    /// </summary>
    protected abstract int Count {get;}

    /// <summary>
    /// Persistent state lives in a private dataset, with a "data" subset kept for subclasses.
    /// </summary>
    protected FunctionalColumn() {
      dataset = new DataSet();
        subclassData = dataset.addDataSet(null, "data");
    }

    /// <summary>
    /// Reuses an existing "data" subset so data saved earlier is read back rather than replaced.
    /// </summary>
    protected FunctionalColumn(DataSet dataset) {
      this.dataset = dataset;
        if (dataset.exists("data"))
            subclassData = dataset.getDataSet("data");
        else
            subclassData = dataset.addDataSet(null, "data");
    }

    internal int InternalCount {get {return Count;}}

    private TableValue ownerTable;
    private string columnName;

    /// <summary>
    /// Called after this column is added to a table.
    /// </summary>
    /// <param name="table">The new owner table.</param>
    /// <param name="columnName">The name of the column in the
    /// new owner table.</param>
    protected virtual void OnAddedToTable(TableValue table, string columnName) {
      ownerTable = table;
      this.columnName = columnName;
    }

    internal void InvokeOnAddedToTable(TableValue table,
					      string columnName) {
      OnAddedToTable(table, columnName);
    }

    /// <summary>
    /// Called after this column is removed from its owner table.
    /// </summary>
    /// <param name="table">The former owner table.</param>
    protected virtual void OnRemovedFromTable(TableValue table) {
      ownerTable = null;
    }
      
    internal void InvokeOnRemovedFromTable(TableValue table) {
      OnRemovedFromTable(table);
    }

    /// <summary>
    /// Reports a modification that kills incremental transmission.
    /// </summary>
    protected void setModificationThorough() {
      // These reporters do nothing while the column belongs to no table.
      if (ownerTable != null)
	ownerTable.functionColumnWasModified(THOROUGH_MODIFICATION);
    }

    /// <summary>
    /// The owner of this column.
    /// </summary>
    protected TableValue Owner {get {return ownerTable;}}

    /// <summary>
    /// Checks if this column has an owner.
    /// </summary>
    protected bool HasOwner {get {return ownerTable != null;}}

    /// <summary>
    /// The name of the column in the owner table.
    /// </summary>
    protected string ColumnName {get {return columnName;}}

    /// <summary>
    /// Reports a modification at the end of the column.
    /// </summary>
    /// <remarks>
    /// This modification is compatible with incremental transmission.
    /// </remarks>
    protected void setModificationAppend() {
      if (ownerTable != null)
	ownerTable.functionColumnWasModified(APPEND_MODIFICATION);
    }

    /// <summary>
    /// Reports a change to an element of the column.
    /// </summary>
    /// <param name="index">The index of the modified element in
    /// the column.</param>
    protected void setModificationElementChanged(int index) {
      if (ownerTable != null)
	ownerTable.functionColumnElementWasModified(index, this);
    }

    private DataSet subclassData;

    internal DataSet getDataSet() {
      return dataset;
    }

    /// <summary>
    /// The <c>DataSet</c> used to save persistent data of this column.
    /// </summary>
    /// <remarks>
    /// This method can be used by subclasses to access the
    /// dataset object used for automatic dataset based persistence.
    /// In particular, this method can be used to access the top dataset
    /// where future subclasses may put their persistent data without having
    /// to worry about DataSet naming conflicts with their superclasses.
    /// </remarks>
    protected DataSet RootData {get {return dataset;}}

    /// <summary>
    /// Retrieves a copy of the underlying dataset.
    /// </summary>
    /// <remarks>
    /// This method is used for persistence of this object.
    /// </remarks>
    public DataSet GetDataSetClone() {
      // Copies under a read lock so the clone is never taken in the middle of a write.
      DataSet clone;
      using (dataset.Lock(LockType.READ)) {
	clone = (DataSet) dataset.Clone();
      }
      return clone;
    }

    /// <summary>
    /// The dataset that may be used by a subclass to store persistent data.
    /// </summary>
    /// <remarks>
    /// This method can be used by subclasses to access a prefabricated
    /// dataset object that could be used for automatic dataset based
    /// persistence. Note that this method returns a <c>DataSet</c> that
    /// may already contain columns and/or values inserted by subclasses.
    /// If automatic dataset based persistence is used, the subclass should
    /// read back any persistent data in this dataset in the constructor or
    /// initialization methods, and it should store all its persistent data
    /// in this dataset when needed.
    /// </remarks>
    protected DataSet getSubclassData() {
      return subclassData;
    }

    /// <summary>
    /// Retrieves a copy of the <c>DataSet</c> for subclass data.
    /// </summary>
    public DataSet GetSubclassDataClone() {
      DataSet clone;
      using (subclassData.Lock(LockType.READ)) {
	clone = (DataSet) subclassData.Clone();
      }
      return clone;
    }

    public DataSet GetSubclassData() {
      return subclassData;
    }

    protected internal virtual void initiateLock(int lockType,
                                                        LockContext lockContext) {}

    protected internal virtual void ownerChanged(ValueChange change) {}

    protected internal abstract void addValueParent(ValueParent parent);
    protected internal abstract void removeValueParent(ValueParent parent);

    /// <summary>
    /// Called after a modification queued by this column was performed.
    /// </summary>
    protected virtual void QueuedThoroughUpdatePerformed() {}
    /// <summary>
    /// Called by the owning table after running an update queued through QueueThoroughUpdate.
    /// </summary>
    internal void InvokeQueuedThoroughUpdatePerformed() {
      QueuedThoroughUpdatePerformed();
    }

    /// <summary>
    /// Queues a modification for execution after the table has been unlocked.
    /// </summary>
    protected void QueueThoroughUpdate() {
      if (ownerTable != null)
	ownerTable.QueueThoroughUpdate();
    }

    protected abstract FunctionalColumn cloneMe();
    public object Clone() {
      return cloneMe();
    }
  }
}
