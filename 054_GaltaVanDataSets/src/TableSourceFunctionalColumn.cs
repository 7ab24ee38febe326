/*
 * Base for a computed double column that follows one column of a source table. A manufactured
 * column records the source table and column name in its own dataset. A column built from a
 * dataset reads them back lazily. While the column has a value parent, it subscribes to the source
 * and to any write-block values, and it adds change handlers to monitored children. Each of these
 * is undone when the parent is removed. Unit and quantity requested before the column has an owner
 * table are held as pending and applied on InitializeTable. Source changes are mapped to append,
 * element or thorough modifications.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GaltaVan.Util;

namespace GaltaVan.DataSets {

	public abstract class TableSourceFunctionalColumn : FunctionalDoubleColumn {
		#region Fields
		private TableValue source;
		private string sourceColumnName;

		/// <summary>
		/// True only for columns built from a table and column name; only these run InitializeTable
		/// when added to a table.
		/// </summary>
		private bool wasManufactured = false;
		
		private IDoubleVector sourceVector;

		private SourceSubscriber sourceSubscriber;
		private WriteBlockSubscriber writeBlockSubscriber;

        private string pendingUnit;
		private bool hasPendingUnit = false;

		private string pendingQuantity;
		private bool hasPendingQuantity = false;

		/// <summary>
		/// Tracks whether subscriptions are live, so add and remove calls made at other times only
		/// change the lists.
		/// </summary>
		private bool hasValueParent = false;

		private void init() {
			sourceSubscriber = new SourceSubscriber(this);
			writeBlockSubscriber = new WriteBlockSubscriber(this);
		}
		#endregion
		
		#region Methods
		private ArrayList writeBlockValues = new ArrayList();
		private List<Value> monitoredChildren = new List<Value>();
		private Dictionary<string, Value> monitoredChildKeyHash = new Dictionary<string, Value>();
		
		public TableSourceFunctionalColumn(TableValue source, string sourceColumnName) {
			this.init();
			this.wasManufactured = true;
			this.source = source;
			this.sourceColumnName = sourceColumnName;

			DataSet ds = getDataSet();
			// Stores the source under "source" and "columnName" so a column rebuilt from this
			// dataset can find it again through getSource and getSourceColumnName.
			ds.addValue(source, "source");
			ds.setString("columnName", sourceColumnName);
			
			this.sourceVector = source.getDoubleColumn(sourceColumnName);
		}
		
		public TableSourceFunctionalColumn(DataSet data)
			: base(data) {
			this.init();
		}

		/** Creates a clone of the same class. */
		protected TableSourceFunctionalColumn(TableSourceFunctionalColumn src)
			: base((DataSet)(src.getDataSet().Clone())) {
			this.init();
		}

		/** This should set the unit and the quantity of the column.
		 *  This method is guaranteed to be called after the initial construction,
		 *  and can therefore call protected methods such as SetColumnUnit, 
		 *  SetColumnQuantity and TransferUnit
		 * */
		protected virtual void InitializeTable() {
			if (hasPendingUnit)
				DoSetColumnUnit(pendingUnit);
			if (hasPendingQuantity)
				DoSetColumnQuantity(pendingQuantity);
		}

		protected virtual void StartUp() {
		}

		protected override void OnAddedToTable(TableValue table, string columnName) {
			base.OnAddedToTable(table, columnName);
			if(wasManufactured) {
                this.InitializeTable();
			}
			StartUp();
		}
		
		public TableValue getSource() {
			// Lazily read from the dataset's "source" entry; lookup errors are reported through
			// Unexpected, after which null is returned.
			if (source == null) {
				try {
					DataSet ds = getDataSet();
					source = ds.getTable ("source");
				}
				catch (DataSetException e) {
					Unexpected.exception(e);
				}
			}
			return source;
		}

		/** Returns the name of the source column from which this
		 * one is dependent. */
		public String getSourceColumnName() {
			if (sourceColumnName == null) {
				try {
					DataSet ds = getDataSet();
					sourceColumnName = ds.getString("columnName");
				} catch (DataSetException e) {
					Unexpected.exception(e);
				}
			}
			return sourceColumnName;
		}

		/** Caches and returns a vector to the source data as an IDoubleVector. */
		protected IDoubleVector getSourceVector() {
			// Cached after the first successful lookup; it is not refreshed if the source changes
			// later.
			if (sourceVector == null) {
				TableValue source = getSource();
				string name = getSourceColumnName();
				try {
					sourceVector = source.getDoubleColumn(name);
				} catch (DataSetException dse) {
					Unexpected.exception(dse);
				}
			}
			return sourceVector;
		}

		protected bool HasSourceVector(string keyColumn) {
			TableValue source = getSource();
			return source.hasColumn(keyColumn);
		}

		protected IDoubleVector GetSourceVector(string keyColumn) {
			TableValue source = getSource();
			return source.getDoubleColumn(keyColumn);
		}

		override protected int Count {
			get {
				// The row count always follows the source column, so it changes as the source
				// grows.
				return getSourceVector().Count;
			}
		}

		protected override void OnRemovedFromTable(TableValue table) {
			base.OnRemovedFromTable(table);
		}

		protected internal override void addValueParent(ValueParent parent) {
			// When the owner table is itself the source, no source subscription is made; its
			// changes arrive through ownerChanged instead.
			if (!isOwnerSource()) {
				source.subscribe(sourceSubscriber);
			}
			for (int i = 0; i < writeBlockValues.Count; i++) {
				((Value)writeBlockValues[i]).subscribe(writeBlockSubscriber);
			}
			for (int i = 0; i < monitoredChildren.Count; i++) {
				monitoredChildren[i].ValueChanged.Add(new ValueChangedEventHandler(monitoredChild_ValueChanged));
			}
			// Set only after all subscriptions are in place, so values added later subscribe
			// themselves at once.
			hasValueParent = true;
		}

		protected internal override void removeValueParent(ValueParent parent) {
			// Cleared first, so handlers stop being added while teardown runs.
			hasValueParent = false;
			for (int i = 0; i < writeBlockValues.Count; i++) {
				((Value)writeBlockValues[i]).unSubscribe(writeBlockSubscriber); //Some of the block values are probably unSubscribed by the source
			}
			for (int i = 0; i < monitoredChildren.Count; i++) {
				monitoredChildren[i].ValueChanged.Remove(new ValueChangedEventHandler(monitoredChild_ValueChanged));
			}
			if (!isOwnerSource()) {
				source.unSubscribe(sourceSubscriber);
			}
		}

		protected internal override void initiateLock(int lockType, LockContext lockContext) {
			DataSet ds = getDataSet();
			// Locks go through this column's own dataset.
			ds.initiateLock(lockType, lockContext, true);
		}

		protected void initiateOwnerWriteLock(LockContext lockContext) {
			TableValue owner = Owner;
			if (owner != null) {
				// Lock type 3 is requested on the owner table, which may be null before the column
				// is added.
				owner.initiateLock(3, lockContext, false);
			}
		}

		protected void addWriteBlockValue(Value value) {
			// Duplicates are ignored, so each value is subscribed at most once.
			if (writeBlockValues.Contains(value))
				return;
			writeBlockValues.Add(value);
			if (hasValueParent) {
				value.subscribe(writeBlockSubscriber);
			}
		}

		protected void removeWriteBlockValue(Value value) {
			if (hasValueParent) {
				value.unSubscribe(writeBlockSubscriber);
			}
			writeBlockValues.Remove(value);
		}

		protected void removeAllWriteBlockValues() {
			if (hasValueParent) {
				for (int i = 0; i < writeBlockValues.Count; i++) {
					((Value)writeBlockValues[i]).unSubscribe(writeBlockSubscriber);
				}
			}
			writeBlockValues.Clear();
		}

		/** Monitors the changes of a value. This method will eventually result in calls to
		 * MonitoredChildValueChanged(...)*/
		protected void AddMonitoredChildValue(Value value) {
			if (monitoredChildren.Contains(value))
				return;
			monitoredChildren.Add(value);
			if (hasValueParent) {
				value.ValueChanged.Add(new ValueChangedEventHandler(monitoredChild_ValueChanged));
			}
		}

		protected void RemoveMonitoredChildValue(Value value) {
			if (hasValueParent) {
				value.ValueChanged.Remove(new ValueChangedEventHandler(monitoredChild_ValueChanged));
			}
			monitoredChildren.Remove(value);

			// Also drops the first key that maps to this value, keeping the key map in step with
			// the list.
			string key = null;
			foreach (string candKey in monitoredChildKeyHash.Keys) {
				if (monitoredChildKeyHash[candKey] == value) {
					key = candKey;
					break;
				}
			}

			if (key != null)
				monitoredChildKeyHash.Remove(key);
		}

		protected void RemoveAllMonitoredChildren() {
			if (hasValueParent) {
    			for (int i = 0; i < monitoredChildren.Count; i++) {
    				monitoredChildren[i].ValueChanged.Remove(new ValueChangedEventHandler(monitoredChild_ValueChanged));
    			}
			}
			monitoredChildren.Clear();
			monitoredChildKeyHash.Clear();
		}

		protected void SetMonitoredChildValue(string key, Value value) {
			// Replacing a key's value unmonitors the previous value. Passing the same value does
			// nothing, and passing null only clears the key.
			if (monitoredChildKeyHash.ContainsKey(key)) {
				Value previous = monitoredChildKeyHash[key];
				if (previous == value)
					return;
				monitoredChildKeyHash.Remove(key);
				RemoveMonitoredChildValue(previous);
			}

			if (value != null) {
				this.AddMonitoredChildValue(value);
				monitoredChildKeyHash.Add(key, value);
			}
		}

		protected internal override void ownerChanged(ValueChange change) {
			base.ownerChanged(change);
			if (isOwnerSource()) {
				// Only when the owner is the source; the base sourceChanged returns at once in
				// that case, so only an override acts on it.
				sourceChanged(change);
			}
		}

		/** This method is needed because getOwner can change. */
		protected bool isOwnerSource() {
			return Owner == getSource();
		}

		protected virtual void sourceChangedWriteLocked(ValueChange change) {}

		private void DoSetColumnUnit(string unit) {
			string columnName = this.ColumnName;
			TableValue owner = Owner;
			// Requires an owner; SetColumnUnit only calls this when one exists.
			owner.SetColumnUnit(columnName, unit, false);

			// Clear pending unit
			this.pendingUnit = null;
			this.hasPendingUnit = false;
		}

		protected void SetColumnUnit(string unit) {
			// Without an owner the unit is kept as pending and applied later by InitializeTable.
			if (this.HasOwner) {
				DoSetColumnUnit(unit);
			}
			else {
				this.pendingUnit = unit;
				this.hasPendingUnit = true;
			}
		}

		private void DoSetColumnQuantity(string quantity) {
			string columnName = this.ColumnName;
			TableValue owner = Owner;
			owner.SetColumnQuantity(columnName, quantity, false);

			this.pendingQuantity = null;
			this.hasPendingQuantity = false;
		}

        protected void SetColumnQuantity(string quantity) {
			if (this.HasOwner) {
				DoSetColumnQuantity(quantity);
			}
			else {
				this.pendingQuantity = quantity;
				this.hasPendingQuantity = true;
			}
		}

		protected void SetColumnExpectedNoise(double? expectedNoise) {
			TableValue owner = Owner;
			string colName = this.ColumnName;

			DataSet colInfo;
			// A value creates or reuses the column info entry and sets it. No value removes the
			// entry, if any. Both paths need an owner.
			if (expectedNoise.HasValue) {
				colInfo = owner.createColumnInfo(colName);
				colInfo.setFloat("expectedNoise", (DoubleEx)expectedNoise.Value);
			}
			else {
				colInfo = owner.getColumnInfo(colName);
				if (colInfo != null) {
					colInfo.removeValue("expectedNoise");
				}
			}
		}

		protected void TransferUnit() {
			string srcColName = getSourceColumnName();
			// The unit is copied from the source column and goes through SetColumnUnit, so it is
			// deferred if there is no owner yet.
			string unit = source.getColumnUnit(srcColName);
			this.SetColumnUnit(unit);
		}

		protected void TransferExpectedNoise() {
			string srcColName = getSourceColumnName();
			DataSet colInfo = source.getColumnInfo(srcColName);
			double? expectedNoise = null;
			// Noise is copied only when defined; otherwise the target's setting is removed.
			if (colInfo != null && colInfo.HasDefinedFloat("expectedNoise")) {
				expectedNoise = colInfo.GetFloat("expectedNoise").ToNullable();
			}
			this.SetColumnExpectedNoise(expectedNoise);
		}

		protected virtual void sourceChanged(ValueChange change) {
			if (isOwnerSource())
				return;

			// An append maps to an append modification, a single-element change to that element's
			// index, and any other change to a thorough recompute.
			if (change is TableValue.TableAppendChange) {
			   
				setModificationAppend();
			} else if (change is TableValue.TableElementChange) {
				setModificationElementChanged(
					  ((TableValue.TableElementChange)change).getIndexModifiedElement());
			} else {
				setModificationThorough();
			}
		}
		protected virtual void onInitialValue(Value value) {}

		protected virtual void writeBlockedValueChangedWriteLocked(Value value, ValueChange change) {
		}

		protected virtual void writeBlockedValueChanged(Value value, ValueChange change) {
		}

		protected virtual void MonitoredChildValueChanged(Value value, ValueChange change) {
		}

		void monitoredChild_ValueChanged(object sender, ValueChangedEventArgs e) {
			this.MonitoredChildValueChanged(e.Value, e.ValueChange);
		}

		protected virtual void update() { }

        private class SourceSubscriber : WriteBlockedValueSubscriber {
			TableSourceFunctionalColumn owner;

			internal SourceSubscriber(TableSourceFunctionalColumn owner) {
				this.owner = owner;
			}

			public void initialValue(Value value) {
				owner.onInitialValue(value);
			}

			public void valueChangedWriteLocked(Value value, ValueChange change, AbsTime time) {
				// Events are forwarded only for the current source; other senders are just logged
				// to the console.
				if (value == owner.getSource()) {
					owner.sourceChangedWriteLocked(change);
				}
				else {
					Console.WriteLine("value != source ???");
				}
			}
			public void valueChanged(Value value, ValueChange change, AbsTime time) {
				if (value == this.owner.getSource()) {
					owner.sourceChanged(change);
				}
				else {
					Console.WriteLine("value != source ???");
				}
			}

			public void initiateWriteLock(Value source, LockContext lockContext) {
				// Write-lock requests from the source are forwarded to the owner table.
				owner.initiateOwnerWriteLock(lockContext);
			}
		}


		private class WriteBlockSubscriber : WriteBlockedValueSubscriber {
			TableSourceFunctionalColumn owner;

			internal WriteBlockSubscriber(TableSourceFunctionalColumn owner) {
				this.owner = owner;
			}

			public void initialValue(Value value) {
				//Does not need any special requests on initial values
			}

			public void valueChangedWriteLocked(Value value, ValueChange change, AbsTime time) {
				// Forwards block-value changes to the column's overridable hooks, with no check on
				// which value sent them.
				owner.writeBlockedValueChangedWriteLocked(value, change);
			}

            public void valueChanged(Value value, ValueChange change, AbsTime time)
			{
				owner.writeBlockedValueChanged(value, change);
			}

			public void initiateWriteLock(Value source, LockContext lockContext) {
				owner.initiateOwnerWriteLock(lockContext);
			}
		}



		#endregion
	}
}
