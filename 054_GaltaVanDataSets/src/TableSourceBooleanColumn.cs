/*
 * Boolean functional column that reads from a named boolean column of a source table, or from the
 * table's connection column when the name is null. The table and the name are stored in the
 * column's dataset, so the dataset-based constructors can rebuild the column. Those constructors
 * leave the table and vector unset until getSource and getSourceVector resolve them on first use.
 */
namespace GaltaVan.DataSets {
  using GaltaVan.Util;

  public abstract class TableSourceBooleanColumn : FunctionalBooleanColumn {

    TableValue source;
    protected string columnName;
    IBoolVector sourceVector;

    public TableSourceBooleanColumn(TableValue source, string columnName) {
      this.source = source;
      this.columnName = columnName;
      // The implicit base constructor has already created a fresh dataset here; the table is
      // stored under "source" for later reloading.
      DataSet data = getDataSet();
      data.addValue(source, "source");
      data.setString("columnName", columnName);
      if (columnName != null)
	sourceVector = source.getBooleanColumn(columnName);
      else
	sourceVector = source.getConnectionColumn();
    }

    public TableSourceBooleanColumn(TableValue source) :
      this(source, null) {
    }

    /// <summary>
    /// Only the name is read here; source and sourceVector stay null until first use.
    /// </summary>
    public TableSourceBooleanColumn(DataSet data) : base(data) {
      DataSet dataset = getDataSet();
      columnName = dataset.getString("columnName");
    }

    protected TableSourceBooleanColumn(TableSourceBooleanColumn src) :
      base((DataSet) (src.getDataSet().Clone())) {
      DataSet dataset = getDataSet();
      columnName = dataset.getString("columnName");
    }

    public TableValue getSource() {
      // If reading "source" fails, the exception goes to Unexpected.exception and source stays
      // null.
      if (source == null) {
	try {
	  DataSet dataset = getDataSet();
	  source = dataset.getTable("source");
	}
	catch (DataSetException e) {
	  Unexpected.exception(e);
	}
      }
      return source;
    }

    /// <summary>
    /// Returns the cached boolean vector used as source column for this
    /// functional column.
    /// </summary>
    protected IBoolVector getSourceVector() {
      if (sourceVector == null) {
	TableValue src = getSource();
	try {
	  if (columnName != null)
	    sourceVector = src.getBooleanColumn(columnName);
	  else
	    sourceVector = src.getConnectionColumn();
	}
	catch (DataSetException e) {
	  Unexpected.exception(e);
	}
      }
      return sourceVector;
    }

    /// <summary>
    /// Calling Count may trigger lazy loading of the source table and vector.
    /// </summary>
    protected override int Count {get {return getSourceVector().Count;}}

    protected internal override void addValueParent(ValueParent parent) {
    }

    protected internal override void removeValueParent(ValueParent parent) {
    }

    protected internal override void initiateLock(int lockType,
						  LockContext lockContext) {
      DataSet dataset = getDataSet();
      // Locks the column's own dataset, which holds the source table as the value "source".
      dataset.initiateLock(lockType, lockContext, true);
    }
  }
}
