using System;
using System.Collections;

using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.Util.StdMath.Function;
using GaltaVan.UI.Plots;

namespace GaltaVan.LabAssistant.UI.Plots {
	/// <summary>
	/// Data array that plots one column of a data table against another. A string Y column is
	/// plotted as X labels. A point is joined to the one before it where that row's connect flag
	/// is set. Times are shown relative to the time origin where asked, and baseline functions
	/// (SubtractFunctionX/Y) may be subtracted: of the X (time) column, of the Y column, or, with
	/// a subtract column set, both as functions of that column. While locked, the table (and the
	/// values added with AddLockee) are read-locked and the columns are read from it.
	/// </summary>
	public class TablePlotDataArray : RelativeCoordPlotDataArray, ValueSubscriber {
		protected TableValue table;
		protected RootedValue externalTableValue;
		protected string xColumnName;
		protected string yColumnName;
		protected string subtractXColumnName;
		protected bool yIsString;
		protected PlotDataType[] dataTypes;

		/// <summary>The columns, valid while the array is locked.</summary>
		protected IDoubleVector xColumn;
		protected IDoubleVector yColumn;
		protected StringVector yStringColumn;
		protected IBoolVector dataConnectColumn;
		protected IDoubleVector subtractXColumn;

		protected SimpleFunction subtractFunctionX;
		protected SimpleFunction subtractFunctionY;

		private readonly ArrayList lockees = new ArrayList();
		private readonly ArrayList acquiredLocks = new ArrayList();

		public TablePlotDataArray(TableValue table, string xColumnName, string yColumnName)
			: base(table) {
			init(table, xColumnName, yColumnName);
		}

		public TablePlotDataArray(RootedValue externalTableValue, string xColumnName, string yColumnName)
			: base(externalTableValue.Value) {
			this.externalTableValue = externalTableValue;
			SetExternalValue(externalTableValue);
			init((TableValue)externalTableValue.Value, xColumnName, yColumnName);
		}

		private void init(TableValue table, string xColumnName, string yColumnName) {
			if (table == null) {
				throw new ArgumentException("table must not be null");
			}
			this.table = table;
			this.xColumnName = xColumnName;
			this.yColumnName = yColumnName;
			DataType yType = table.getColumnType(yColumnName);
			yIsString = yType != null && yType.Type == DataType.STRING;
			// The time origin shifts time columns alone: a signal plotted against time keeps its values.
			if (!IsAxisTimeAxis(AxisType.X)) m_timeOriginX = 0;
			if (!IsAxisTimeAxis(AxisType.Y)) m_timeOriginY = 0;
			// Without a "timeOrigin" in the table's info its times count from its first row, as its
			// baseline functions take them (BaselineFunctionBase.AcquireTimeOrigin).
			DataSet info = table.getInfo();
			if ((info == null || !info.exists("timeOrigin")) && IsAxisTimeAxis(AxisType.X))
				using (table.lockNonRecursive(LockType.READ))
					if (table.getDoubleColumn(xColumnName).Count > 0)
						m_timeOriginX = table.getDoubleColumn(xColumnName)[0];
			dataTypes = new PlotDataType[] { PlotDataType.X, yIsString ? PlotDataType.Xlabel : PlotDataType.Y };
		}

		#region Accessors
		public TableValue getTable() {
			return table;
		}

		public string getXColumnName() {
			return xColumnName;
		}

		public string getYColumnName() {
			return yColumnName;
		}

		/// <summary>The column that the subtracted functions take as argument when both are set.</summary>
		public void setSubtractXColumn(string columnName) {
			subtractXColumnName = columnName;
			DataChanged();
		}

		public SimpleFunction SubtractFunctionX {
			get { return subtractFunctionX; }
			set {
				subtractFunctionX = value;
				DataChanged();
			}
		}

		public SimpleFunction SubtractFunctionY {
			get { return subtractFunctionY; }
			set {
				subtractFunctionY = value;
				DataChanged();
			}
		}

		/// <summary>1 while the array is in use (Active), else 0.</summary>
		protected int nReferences {
			get { return Active ? 1 : 0; }
		}

		/// <summary>Locks value with the table whenever the array is locked (a write lock if write is set).</summary>
		protected void AddLockee(Value value, bool write) {
			if (value != null) {
				lockees.Add(new DictionaryEntry(value, write));
			}
		}

		protected override bool IsAxisTimeAxis(AxisType axisType) {
			string column = axisType == AxisType.X ? xColumnName
				: axisType == AxisType.Y ? yColumnName : null;
			if (column == null) {
				return false;
			}
			DataType type = table.getColumnType(column);
			return type != null && type.Type == DataType.TIME;
		}
		#endregion

		#region Locking
		protected override void doLock() {
			base.doLock();
			acquiredLocks.Add(table.Lock(LockType.READ));
			foreach (DictionaryEntry lockee in lockees) {
				acquiredLocks.Add(((Value)lockee.Key).Lock((bool)lockee.Value ? LockType.WRITE : LockType.READ));
			}
			xColumn = table.getDoubleColumn(xColumnName);
			if (yIsString) {
				yStringColumn = table.getStringColumn(yColumnName);
			} else {
				yColumn = table.getDoubleColumn(yColumnName);
			}
			dataConnectColumn = table.getConnectionColumn();
			subtractXColumn = subtractXColumnName != null ? table.getDoubleColumn(subtractXColumnName) : null;
		}

		protected override void doUnlock() {
			xColumn = null;
			yColumn = null;
			yStringColumn = null;
			dataConnectColumn = null;
			subtractXColumn = null;
			for (int i = acquiredLocks.Count - 1; i >= 0; i--) {
				((AcquiredLock)acquiredLocks[i]).Unlock();
			}
			acquiredLocks.Clear();
			base.doUnlock();
		}
		#endregion

		#region PlotDataArray
		public override PlotDataType[] getDataTypes() {
			return dataTypes;
		}

		/// <summary>The number of rows that both columns hold; call while locked.</summary>
		public override int getNumData() {
			int nY = yIsString ? yStringColumn.Count : yColumn.Count;
			return Math.Min(xColumn.Count, nY);
		}

		public override bool getDataAt(int pos, PlotData plotData) {
			bool connected = pos > 0 && pos - 1 < dataConnectColumn.Count && dataConnectColumn[pos - 1];
			double x = xColumn[pos];
			if (m_subtractTimeOriginX) {
				x -= m_timeOriginX;
			}
			if (yIsString) {
				plotData.entries[0].val = x;
				plotData.entries[1].data = yStringColumn[pos];
				return connected;
			}
			double y = yColumn[pos];
			if (m_subtractTimeOriginY) {
				y -= m_timeOriginY;
			}
			double argument = subtractXColumn != null ? subtractXColumn[pos] - (m_subtractTimeOriginX ? m_timeOriginX : 0) : double.NaN;
			if (subtractFunctionY != null) {
				y = subtract(subtractFunctionY, y, subtractXColumn != null ? argument : x, ref connected);
			}
			if (subtractFunctionX != null) {
				x = subtract(subtractFunctionX, x, subtractXColumn != null ? argument : y, ref connected);
			}
			plotData.entries[0].val = x;
			plotData.entries[1].val = y;
			return connected;
		}

		/// <summary>
		/// value less the function at argument; outside the function's domain the point is hidden
		/// (NaN) and not joined.
		/// </summary>
		private static double subtract(SimpleFunction function, double value, double argument, ref bool connected) {
			SimpleFunction.Interval interval = function.getIntervalAt(argument);
			if (interval == null) {
				connected = false;
				return double.NaN;
			}
			return value - interval.evaluate(argument);
		}

		protected override void OnActiveChanged(EventArgs e) {
			base.OnActiveChanged(e);
			if (Active) {
				table.subscribe(this);
			} else {
				table.unSubscribe(this);
			}
		}
		#endregion

		#region ValueSubscriber
		public virtual void initialValue(Value value) {
		}

		/// <summary>Rows appended at the end are told as appended; any other change as changed.</summary>
		public virtual void valueChangedWriteLocked(Value value, ValueChange valueChange, AbsTime absTime) {
			if (valueChange is TableValue.TableAppendChange) {
				DataAppended();
			} else {
				DataChanged();
			}
		}

		public virtual void valueChanged(Value value, ValueChange valueChange, AbsTime absTime) {
		}
		#endregion
	}
}
