/*
 * Builds calculated tables whose columns are filled by an evaluator that reads columns of other
 * tables. Static helpers set up a destination table with an optional coordinate column, a value
 * column and a connection column, all built on one root DataSet. Each column looks up its shared
 * TableCalculator through a static weak-reference dictionary. When a value or coordinate column
 * joins a table, the calculator has an idle executor build an EvaluatorCreation, which gets a row
 * evaluator from the factory and listens to every source table that evaluator reads. Source
 * changes lead to an append, a flush of the last row, a flush of all rows, or a full recreation.
 * Output rows are cached in parallel arrays stamped with a cookie, and bumping the cookie counter
 * makes every row stale without touching the arrays.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using GaltaVan.DataSets;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra {
	
	public class TableCalculator {
		/// <summary>
		/// Default column keys. InitializeTable and SetCoordColumnInfo compare a coordinate key
		/// with DefaultKeyColumnTime to choose between a time column and a double column.
		/// </summary>
		public static readonly String DefaultKeyColumnData = "data";
		public static readonly String DefaultKeyColumnCoord = "coord";
		public static readonly String DefaultKeyColumnTime = "time";
		public static readonly ColumnInfo DefaultColumnInfoTime = new ColumnInfo(DefaultKeyColumnTime, "Time", "Time", "s");
		public static readonly ColumnInfo DefaultColumnInfoCoord = new ColumnInfo(DefaultKeyColumnCoord, "Coordinate", null, null);
		public static readonly ColumnInfo DefaultColumnInfoData = new ColumnInfo(DefaultKeyColumnData, "Calculated", null, null);

		/// <summary>
		/// Maps a calculator DataSet to its calculator. Values are held through GenWeakReference,
		/// and GetTableCalculator(DataSet) treats a null Target as missing and creates a fresh
		/// calculator.
		/// </summary>
		private static WeakReferenceDictionary<DataSet, GenWeakReference<TableCalculator>> s_dataToCalculatorHash = new WeakReferenceDictionary<DataSet, GenWeakReference<TableCalculator>>();
		/// <summary>
		/// Shared by every set wrapper and interleaver built by any calculator, for the per-row
		/// double arrays they hand out.
		/// </summary>
		private static DoubleArrayPool s_arrayPool = new DoubleArrayPool();

		private EvaluatorFactoryManager m_evaluatorFactory = EvaluatorFactoryManager.Instance;

		/// <summary>
		/// The evaluator description this calculator watches. Any ValueChanged on it triggers a
		/// full evaluator recreation.
		/// </summary>
		private readonly DataSet m_calculatorData;
		/// <summary>
		/// Table that holds this calculator's columns. It is null until the first column is added,
		/// and again once the add count drops back to zero.
		/// </summary>
		private TableValue m_destTable;
		/// <summary>
		/// Net count of value and coordinate columns currently in a table. ConnectColumn does not
		/// take part, so a table from InitializeTable with a coordinate column gives 2.
		/// </summary>
		private int m_numAdds;
		private bool m_hasBeenAddedToTable;
		/// <summary>
		/// Current evaluator and its source registrations. It stays null until the idle executor
		/// first runs, and AllocateOutputCache and UpdateOutputCacheEntry both dereference it.
		/// </summary>
		private EvaluatorCreation m_evaluatorCreation;
		/// <summary>
		/// Runs IdleEvaluator_CreateEvaluator. It is triggered on data changes and on Recreate, and
		/// enabled by ColumnWasAddedToTable or after a thread read completes.
		/// </summary>
		private IdleExecutor m_idleEvaluatorCreator;

		/// <summary>
		/// Shared with each EvaluatorCreation's commit executor, so both idle tasks run in the same
		/// idle context.
		/// </summary>
		private IdleContext m_idleContext = new IdleContext();

		/// <summary>
		/// Per-row output caches, all indexed by row. Row i is current when m_cacheCookies[i]
		/// equals m_cookieCounter. For example, with a counter of 5, a FlushCache makes it 6, so
		/// every row stamped 5 is recomputed on its next read.
		/// </summary>
		double[] m_dataCache = new double[0];
		/// <summary>
		/// Stays null whenever the current evaluator supplies no coordinates (see
		/// AllocateOutputCache).
		/// </summary>
		double[] m_coordCache;
		bool[] m_connectCache = new bool[0];
		int[] m_cacheCookies = new int[0];
		/// <summary>
		/// Row count reported by every calculated column. It is set from RowEvaluator.Count in
		/// SetEvaluator and after each change is handled.
		/// </summary>
		int m_cachedCount;
		int m_cookieCounter;

		/// <summary>
		/// Predicate used by FindFnColumn to select a functional column by its type.
		/// </summary>
		delegate bool FunctionColumnFilter(FunctionalColumn fnCol);

		/// <summary>
		/// In the code shown, only GetTableCalculator(DataSet) constructs calculators, one per
		/// calculator DataSet. Subscribing to ValueChanged makes any edit of that data rebuild the
		/// evaluator.
		/// </summary>
		internal TableCalculator(DataSet calculatorData) {
			m_calculatorData = calculatorData;

			m_idleEvaluatorCreator = new IdleExecutor(
				new ThreadStart(IdleEvaluator_CreateEvaluator), m_idleContext);

			m_calculatorData.ValueChanged.Add(m_calculatorData_ValueChanged);
		}

		/// <summary>
		/// Registers each of the three functional column classes with TableValue under a string
		/// name.
		/// </summary>
		public static void RegisterFunctions() {
			TableValue.registerFunction(typeof(CoordColumn), "TableCalcCoord");
			TableValue.registerFunction(typeof(ValueColumn), "TableCalcData");
			TableValue.registerFunction(typeof(ConnectColumn), "TableCalcConnect");
		}

		/// <summary>
		/// Make sure no calculation and flushing is in progress.
		/// </summary>
		public void WaitForIdleUpdateDone() {
			// The field is read into a local once, so the null check and the wait use the same
			// instance even if SetEvaluator replaces it meanwhile.
			EvaluatorCreation evaluator = m_evaluatorCreation;
			if (evaluator != null) {
				evaluator.WaitForIdleUpdateDone();
			}
			// Also waits for a pending evaluator recreation, not just the current evaluator's
			// change handling.
			m_idleEvaluatorCreator.Wait();

		}

		#region Creation of tables and columns.

		/// <summary>
		/// Without a coordinate column the "plots" entry is removed. Otherwise info/plots keeps
		/// only a "calculated" plot with x set to the coordinate key, y set to the value key, and
		/// default set to true.
		/// </summary>
		static void InitializePlots(TableValue table, ColumnInfo valueColumnInfo, ColumnInfo coordColumnInfo) {
			if (coordColumnInfo == null) {
				DataSet tInfo = table.getInfo();
				if (tInfo != null) {
					tInfo.removeValue("plots");
				}
				return;
			}

			DataSet info = table.createInfo();
			DataSet plots = (DataSet)info.getValueWeak("plots");

			if (plots == null) {
				plots = new DataSet();
				info.addValue(plots, "plots");
			}

			// Remove any children other that the 'calculated'.
			foreach (String key in plots.getKeys()) {
				if (key != "calculated") {
					plots.removeValue(key);
				}
			}

			// An existing "calculated" entry is reused and only updated. A new one is added at the
			// end, after its fields are set.
			DataSet calcData = (DataSet)plots.getValueWeak("calculated");
			if (calcData == null) {
				calcData = new DataSet();
			}

			calcData.setString("x", coordColumnInfo.Key);
			calcData.setString("y", valueColumnInfo.Key);
			calcData.setBoolean("default", true);

			if (!plots.exists("calculated")) {
				plots.addValue(calcData, "calculated");
			}
		}

		/// <summary>
		/// Runs entirely under the table's write lock. It drops every existing column, wraps the
		/// evaluator id and data via CreateManagedData under "data" in a fresh root DataSet, and
		/// builds all three columns on that same root instance, so each column's calculator lookup
		/// starts from the same data.
		/// </summary>
		public static void InitializeTable(TableValue table, String idEvaluator, DataSet evaluatorData,
			ColumnInfo valueColumnInfo, ColumnInfo coordColumnInfo) {
			using (AcquiredLock l = table.Lock(LockType.WRITE)) {

				// Remove all columns
				String[] oldKeys = table.GetKeys(false);
				for (int i = 0; i < oldKeys.Length; i++) {
					table.removeColumn(oldKeys[i]);
				}

				DataSet managedData = EvaluatorFactoryManager.CreateManagedData(idEvaluator, evaluatorData);
				DataSet columnRootData = new DataSet();
				columnRootData.addValue(managedData, "data");

				if (coordColumnInfo != null) {
					CoordColumn ccol = new CoordColumn(columnRootData);
					// A time coordinate becomes a time column named "Time". The info's LocName,
					// Quantity and Unit are not applied to it.
					if (coordColumnInfo.Key == DefaultKeyColumnTime) {
						table.addFunctionalTimeColumn(coordColumnInfo.Key, "Time", ccol);
					} else {
						table.addFunctionalDoubleColumn(
							coordColumnInfo.Key,
							coordColumnInfo.LocName,
							ccol,
							coordColumnInfo.Quantity,
							coordColumnInfo.Unit
							);
					}
				}

				ValueColumn vcol = new ValueColumn(columnRootData);
				table.addFunctionalDoubleColumn(
					valueColumnInfo.Key,
					valueColumnInfo.LocName,
					vcol,
					valueColumnInfo.Quantity,
					valueColumnInfo.Unit
					);

				// The connection column is installed through setConnectionColumn rather than added
				// under a key, so the key-based helpers below never return it.
				ConnectColumn cccol = new ConnectColumn(columnRootData);
				table.setConnectionColumn(cccol);

				InitializePlots(table, valueColumnInfo, coordColumnInfo);
			}
		}

		/// <summary>
		/// No coordinate info means no coordinate column and no "plots" entry.
		/// </summary>
		public static void InitializeTable(TableValue table, String idEvaluator, DataSet evaluatorData,
			ColumnInfo valueColumnInfo) {
			InitializeTable(table, idEvaluator, evaluatorData, valueColumnInfo, null);
		}

		public static TableValue CreateTable(String idEvaluator, DataSet evaluatorData,
			ColumnInfo valueColumnInfo, ColumnInfo coordColumnInfo) {
			TableValue resultTable = new TableValue();
			InitializeTable(resultTable, idEvaluator, evaluatorData, valueColumnInfo, coordColumnInfo);
			return resultTable;
		}

		public static TableValue CreateTable(String idEvaluator, DataSet evaluatorData, ColumnInfo valueColumnInfo) {
			return CreateTable(idEvaluator, evaluatorData, valueColumnInfo, null);
		}

		/// <summary>
		/// Throws InvalidOperationException if the table has no coordinate column. With the same
		/// key, it only updates the name, quantity and unit, and leaves a time column as it is.
		/// With a new key, it replaces the column with one built on the existing root data.
		/// </summary>
		public static void SetCoordColumnInfo(TableValue table, ColumnInfo coordColumnInfo) {

			using (AcquiredLock l = table.Lock(LockType.WRITE)) {
				// Find coordinate column
				string keyCoordCol = GetKeyCoordColumn(table);
				if (keyCoordCol == null) {
					throw new InvalidOperationException("Cannot set properties of a non-existant coordinate column");
				}

				if (keyCoordCol == coordColumnInfo.Key) {
					// Don't change the 'time' properties, since that would make the column non-functional
					// (it is attached to the 'TimeRoot').

					if (keyCoordCol != DefaultKeyColumnTime) {
						table.setLocalizedName(keyCoordCol, coordColumnInfo.LocName);
						table.setColumnQuantity(keyCoordCol, coordColumnInfo.Quantity);
						table.setColumnUnit(keyCoordCol, coordColumnInfo.Unit);
					}
					return;
				}

				// Read before the removal, while the column list is still unchanged, so the new
				// column shares the other columns' root data.
				DataSet columnRootData = GetColumnRootData(table);

				table.removeColumn(keyCoordCol);

				CoordColumn ccol = new CoordColumn(columnRootData);
				if (coordColumnInfo.Key == DefaultKeyColumnTime) {
					table.addFunctionalTimeColumn(coordColumnInfo.Key, "Time", ccol);
				} else {
					table.addFunctionalDoubleColumn(
						coordColumnInfo.Key,
						coordColumnInfo.LocName,
						ccol,
						coordColumnInfo.Quantity,
						coordColumnInfo.Unit
						);
				}
			}
		}

		/// <summary>
		/// Looks at the first key only. It returns null for an empty table, for a non-functional
		/// first column, or for a functional column that is not a CalculatedColumn.
		/// </summary>
		static CalculatedColumn PickSomeColumn(TableValue table) {
			String[] keys = table.GetKeys(false);
			if (keys.Length == 0) {
				return null;
			}

			String key = keys[0];
			if (!table.isFunctionColumn(key)) {
				return null;
			}

			FunctionalColumn fncol = table.getFunctionColumn(key);
			if (!(fncol is CalculatedColumn)) {
				return null;
			}

			return (CalculatedColumn)fncol;
		}

		static DataSet GetColumnRootData(TableValue table) {
			CalculatedColumn col = PickSomeColumn(table);
			return col.ColumnRootData;
		}

		/// <summary>
		/// Returns the data needed to re-create this calculator, or null it this is an incomplete calculator.
		/// </summary>
		static DataSet GetCalculatorData(TableValue table) {
			CalculatedColumn calculatedCol = PickSomeColumn(table);
			if (calculatedCol == null) {
				return null;
			}

			DataSet calcData = calculatedCol.GetSubclassData();
			return calcData;
		}

		public static DataSet GetEvaluatorData(TableValue table) {
			DataSet calcData = GetCalculatorData(table);
			if (calcData == null) {
				return null;
			}

			DataSet evalData = EvaluatorFactoryManager.GetEvaluatorData(calcData);
			return evalData;
		}

		public static String GetIdEvaluator(TableValue table) {
			DataSet calcData = GetCalculatorData(table);
			if (calcData == null) {
				return null;
			}

			String idEvaluator = EvaluatorFactoryManager.GetIdEvaluator(calcData);
			return idEvaluator;
		}

		/// <summary>
		/// Scans keys in order and returns the first functional column the filter accepts, or null
		/// if none does. Non-functional columns are skipped without calling the filter.
		/// </summary>
		static String FindFnColumn(TableValue table, FunctionColumnFilter filter) {
			String[] keys = table.GetKeys(false);
			for (int i = 0; i < keys.Length; i++) {
				String key = keys[i];

				if (!table.isFunctionColumn(key)) {
					continue;
				}

				FunctionalColumn col = table.getFunctionColumn(key);
				if (filter(col)) {
					return key;
				}
			}
			return null;
		}

		public static String GetKeyDataColumn(TableValue table) {
			return FindFnColumn(table, delegate(FunctionalColumn fnCol) { return fnCol is ValueColumn; });
		}

		public static String GetKeyCoordColumn(TableValue table) {
			return FindFnColumn(table, delegate(FunctionalColumn fnCol) { return fnCol is CoordColumn; });
		}

		/// <summary>
		/// Unlike the DataSet overload, this only looks up an existing calculator: it never creates
		/// one and does not lock the dictionary.
		/// </summary>
		public static TableCalculator GetTableCalculator(TableValue table) {
			DataSet calculatorData = GetCalculatorData(table);
			if (calculatorData == null) {
				return null;
			}

			GenWeakReference<TableCalculator> calcWr;
			if (s_dataToCalculatorHash.TryGet(calculatorData, out calcWr)) {
				TableCalculator tableCalc = calcWr.Target;
				Debug.Assert(tableCalc != null);
				return tableCalc;
			}

			return null;
		}

		/// <summary>
		/// Called from CalculatedColumn.OnAddedToTable. The first add with no evaluator triggers
		/// recreation. During a thread read, enabling is deferred to OnReadComplete, because an
		/// idle pass would not come while the main thread reads. For example, three columns added
		/// while loading subscribe only on the first add, when wasNull is true.
		/// </summary>
		private void ColumnWasAddedToTable(TableValue table) {
			Debug.Assert(m_destTable == null || m_destTable == table);

			bool wasNull = (m_destTable == null);

			m_destTable = table;
			m_numAdds++;
			m_hasBeenAddedToTable = true;

			if (m_evaluatorCreation == null) {
				TrigEvaluatorRecreation();
				if (ThreadReadContext.IsBeingRead) {
					// Since it is reading the table in the main thread it would never get an idle loop.
					if (wasNull) {
						ThreadReadContext.OnReadComplete += ThreadReadContext_OnReadComplete;
					}
				} else {
					m_idleEvaluatorCreator.Enabled = true;
				}
			}
		}

		/// <summary>
		/// Enables recreation only if some column is still in a table when the read finishes.
		/// </summary>
		void ThreadReadContext_OnReadComplete(object sender, EventArgs e) {

			if (m_numAdds > 0) {
				m_idleEvaluatorCreator.Enabled = true;
			}

		}

		/// <summary>
		/// When the last counted column leaves, the destination table is forgotten.
		/// ReplaceEvaluator then disposes any newly built evaluator instead of installing it.
		/// </summary>
		private void ColumnWasRemovedFromTable() {
			m_numAdds--;
			if (m_numAdds == 0) {
				m_destTable = null;
			}
		}

		internal TableValue DestTable {
			get { return m_destTable; }
		}

		#endregion

		#region Cache.

		/// <summary>
		/// Grows the per-row arrays to hold at least m_cachedCount rows and never shrinks them. The
		/// first allocation is exact. Later growth adds 25% plus 5: for example, a count of 100
		/// with arrays of length 80 reallocates to 100*5/4+5 = 130. The coordinate cache exists
		/// only while the evaluator has coordinates.
		/// </summary>
		private void AllocateOutputCache() {
			int? newCacheSizeReq = null;
			if (m_cacheCookies == null || m_cacheCookies.Length == 0) {
				newCacheSizeReq = m_cachedCount;
			} else if (m_cacheCookies.Length < m_cachedCount) {
				newCacheSizeReq = m_cachedCount * 5 / 4 + 5;
			}

			if (newCacheSizeReq.HasValue) {
				m_cacheCookies = MemUtilities.realloc(m_cacheCookies, newCacheSizeReq.Value);

				m_dataCache = MemUtilities.realloc(m_dataCache, newCacheSizeReq.Value);
				m_connectCache = MemUtilities.realloc(m_connectCache, newCacheSizeReq.Value);

				if (m_evaluatorCreation.HasCoordinates) {
					if (m_coordCache != null) {
						m_coordCache = MemUtilities.realloc(m_coordCache, newCacheSizeReq.Value);
					} else {
						m_coordCache = new double[newCacheSizeReq.Value];
					}
				}
			}

			if (!m_evaluatorCreation.HasCoordinates) {
				m_coordCache = null;
			}
		}

		/// <summary>
		/// Rows are not cleared. Each reader notices the cookie mismatch and recomputes its row.
		/// </summary>
		private void FlushCache() {
			// Invalidate the cache (lazily).
			m_cookieCounter++;
		}

		/// <summary>
		/// Change notifications go through the first key's column of the destination table. This
		/// requires m_destTable to be set and that column to be a CalculatedColumn.
		/// </summary>
		CalculatedColumn GetSomeCalculatedColumn() {
			String[] columnKeys = m_destTable.GetKeys(false);
			String someColumnKey = columnKeys[0];
			CalculatedColumn calcColumn = (CalculatedColumn)m_destTable.getFunctionColumn(someColumnKey);
			return calcColumn;
		}

		private void NotifyAppendChange() {
			CalculatedColumn calcColumn = GetSomeCalculatedColumn();
			calcColumn.NotifyAppendChange();
		}

		private void NotifyThoroughChange() {
			CalculatedColumn calcColumn = GetSomeCalculatedColumn();
			calcColumn.NotifyThoroughChange();
		}

		#endregion

		/// <summary>
		/// Disposes the previous evaluator and its source subscriptions, then adopts the new row
		/// count and grows the caches. Bumping the cookie last marks every cached row stale, since
		/// those rows came from the old evaluator.
		/// </summary>
		private void SetEvaluator(EvaluatorCreation evaluatorCreation) {
			if (m_evaluatorCreation != null) {
				m_evaluatorCreation.Dispose();
				m_evaluatorCreation = null;
			}

			m_evaluatorCreation = evaluatorCreation;
			m_cachedCount = m_evaluatorCreation.RowEvaluator.Count;
			AllocateOutputCache();

			m_cookieCounter++;
		}

		private void ReplaceEvaluator(EvaluatorCreation evaluatorCreation) {
			TableValue table = m_destTable;
			// With no destination table there is nothing to lock or notify, so the new evaluator
			// is disposed unused, which releases its source tables' handlers and idle executor.
			if (table == null) {
				evaluatorCreation.Dispose();
				return;
			}

			// Under the destination write lock, readers never see the new evaluator with an old
			// row count. A thorough notification follows because every value may have changed.
			using (table.lockNonRecursive(LockType.WRITE)) {
				SetEvaluator(evaluatorCreation);

				NotifyThoroughChange();
			}
		}

		private void CreateInitialEvaluator() {
			Debug.Assert(m_evaluatorCreation == null);

			EvaluatorCreation newCreation = new EvaluatorCreation(this);
			SetEvaluator(newCreation);
		}

		/// <summary>
		/// The new evaluator is built, registering its source tables, before the destination table
		/// is locked for the swap.
		/// </summary>
		private void CreateUpdatedEvaluator() {
			EvaluatorCreation newCreation = new EvaluatorCreation(this);
			ReplaceEvaluator(newCreation);
		}

		private void IdleEvaluator_CreateEvaluator() {
			CreateUpdatedEvaluator();
		}

		private void TrigEvaluatorRecreation() {
			m_idleEvaluatorCreator.TrigExecution();
		}

		/// <summary>
		/// Any change to the calculator data, however small, leads to a full evaluator rebuild on
		/// the next idle pass.
		/// </summary>
		private void m_calculatorData_ValueChanged(object sender, ValueChangedEventArgs e) {
			TrigEvaluatorRecreation();
		}

		/// <summary>
		/// Get-or-create under the dictionary lock, so concurrent column constructors on the same
		/// data receive one calculator. A collected calculator is replaced by a new one.
		/// </summary>
		private static TableCalculator GetTableCalculator(DataSet calculatorData) {
			lock (s_dataToCalculatorHash) {
				GenWeakReference<TableCalculator> calculatorWr;

				if (s_dataToCalculatorHash.TryGet(calculatorData, out calculatorWr)) {
					TableCalculator calculator = calculatorWr.Target;
					if (calculator != null) {
						return calculator;
					}
				}

				// No calculator was found, create one.

				TableCalculator newCalculator = new TableCalculator(calculatorData);
				s_dataToCalculatorHash.Add(calculatorData, new GenWeakReference<TableCalculator>(newCalculator));

				return newCalculator;
			}
		}

		/// <summary>
		/// Returns the approximate coordinate origin of the specified table source.
		/// The coordinate origin will be the coordinate of the first point in the 
		/// table. For a table of topped column, 0 is returned.
		/// </summary>
		public static double? GetApproximateCoordOrigin(TableSourcePair source) {
			TableValue coordSourceTable = (TableValue)source.CoordSource.Table.GetReferencedValue(false);
			if (coordSourceTable == null) {
				return null;
			}

			// The steady state time column is special; all the values are the same as the first value.
			if (coordSourceTable.getColumnTypeId(source.CoordSource.KeyColumn) != 2) {
				return 0;
			}

			DataSet tInfo = coordSourceTable.getInfo();
			if (tInfo != null && tInfo.isDefined("timeOrigin")) {
				double origin = tInfo.getRawFloat("timeOrigin");
				return origin;
			}

			using (AcquiredLock l = coordSourceTable.lockNonRecursive(LockType.READ)) {
				IDoubleVector coordColumn = coordSourceTable.getDoubleColumn(source.CoordSource.KeyColumn);
				if (coordColumn.Count == 0) {
					return null;
				}
				double origin = coordColumn[0];
				return origin;
			}

		}

		/// <summary>
		/// Recomputes one row of all the caches at once through the current evaluator.
		/// </summary>
		private void UpdateOutputCacheEntry(int index) {
			m_evaluatorCreation.UpdateCacheEntry(index);
		}

		#region Nest classes

		/// <summary>
		/// Warps a IColumn, per row caching the source.
		/// The warapper must be updateable with the same lock state
		/// as before the update.
		/// </summary>
		private class CachedSourceColumnWrapper : IColumn {
			private readonly TableSource m_tableSource;
			private readonly SourceColumnOptions m_options;

			private IDisposableColumn m_sourceColumn;
			int? m_count;
			IDisposableColumn m_pendingSourceColumn;

			#region Constructors and maintenance functions.

			internal CachedSourceColumnWrapper(TableSource tableSource, SourceColumnOptions options) {
				m_tableSource = tableSource;
				m_options = options;

				PrepareUpdate();
				CommitUpdate();
			}

			#endregion  Constructors and maintenance functions.

			internal void PrepareUpdate() {
				TableValue sourceTable = (TableValue)m_tableSource.Table.GetReferencedValue(false);
				// The cached column is looked up by source table, key and options. The pair and
				// set wrappers make this call inside a BeginGroup so their columns are fetched
				// together.
				ICurrentColumn newCachedColumn = ColumnCacheGroupSynchronizer.Instance.GetCachedColumn(sourceTable, m_tableSource.KeyColumn, m_options);
				newCachedColumn.SourceChanged += sourceColumn_SourceChanged;
				m_pendingSourceColumn = newCachedColumn;
			}

			internal void CommitUpdate() {
				IDisposableColumn oldColumn = m_sourceColumn;
				m_sourceColumn = m_pendingSourceColumn;
				if (oldColumn != null) {
					oldColumn.Dispose();
				}
				m_count = null;
			}

			#region IDisposable Members

			public void Dispose() {
				if (m_sourceColumn != null) {
					m_sourceColumn.Dispose();
					m_sourceColumn = null;
				}
			}

			#endregion

			#region R1Evaluator Members

			/// <summary>
			/// Memoized from the source column until the next CommitUpdate resets it.
			/// </summary>
			public int Count {
				get {
					if (m_count == null) {
						m_count = m_sourceColumn.Count;
					}

					return m_count.Value;
				}
			}

			public R1Eval this[int index] {
				get { return m_sourceColumn[index]; }
			}

			#endregion

			void sourceColumn_SourceChanged(object sender, ColumnSourceChangeEventArgs e) {
			}
		}

		/// <summary>
		/// Pairs a value column with its coordinate column, both fetched in one cache group and
		/// given the same baseline option. The row count comes from the value column alone.
		/// </summary>
		private class CachedSourceColumnPairWrapper : IR2Evaluator {
			private readonly TableSourcePair m_tableSourcePair;
			private readonly CachedSourceColumnWrapper m_dataColumnWrapper;
			private readonly CachedSourceColumnWrapper m_coordColumnWrapper;

			private int? m_count;

			#region Constructors and maintainence functions.

			internal CachedSourceColumnPairWrapper(TableSourcePair tableSourcePair) {
				m_tableSourcePair = tableSourcePair;

				SourceColumnOptions columnOptions;
				columnOptions = tableSourcePair.SubtractBaseline ? SourceColumnOptions.SubtractBaseline : SourceColumnOptions.None;

				using (ColumnCacheGroupSynchronizer.Instance.BeginGroup()) {
					m_dataColumnWrapper = new CachedSourceColumnWrapper(tableSourcePair.ValueSource, columnOptions);
					m_coordColumnWrapper = new CachedSourceColumnWrapper(tableSourcePair.CoordSource, columnOptions);
				}
			}

			internal void PrepareUpdate() {
				using (ColumnCacheGroupSynchronizer.Instance.BeginGroup()) {
					m_dataColumnWrapper.PrepareUpdate();
					m_coordColumnWrapper.PrepareUpdate();
				}
			}

			internal void CommitUpdate() {
				m_dataColumnWrapper.CommitUpdate();
				m_coordColumnWrapper.CommitUpdate();

				m_count = null;
			}

			#endregion Constructors and main tainence functions.

			#region IDisposable Members

			public void Dispose() {
				m_dataColumnWrapper.Dispose();
				m_coordColumnWrapper.Dispose();
			}

			#endregion

			#region R2Evaluator Members

			public int Count {
				get {
					if (m_count == null) {
						m_count = m_dataColumnWrapper.Count;
					}
					return m_count.Value;
				}
			}

			public R2Eval this[int index] {
				get {
					R1Eval dataval = m_dataColumnWrapper[index];
					R1Eval coordVal = m_coordColumnWrapper[index];
					// A row connects to the next only if both parts do. For example, a value that
					// connects but a coordinate that does not gives false.
					bool connectWithNext = dataval.ConnectWithNext && coordVal.ConnectWithNext;

					return new R2Eval(dataval.Value, coordVal.Value, connectWithNext);
				}
			}

			#endregion

		}

		/// <summary>
		/// Wraps one column per source and needs at least one source, otherwise it throws
		/// ArgumentException. The sources array is cloned, so later changes by the caller have no
		/// effect. The row count comes from the first column.
		/// </summary>
		private class CachedSourceColumnSetWrapper : IRNEvaluator {
			private readonly TableSource[] m_tableSources;
			private readonly DoubleArrayPool m_arrayPool;
			private readonly CachedSourceColumnWrapper[] m_columnWrappers;
			private int? m_count;

			#region Constructors and main tainence functions.

			internal CachedSourceColumnSetWrapper(TableSource[] tableSources, DoubleArrayPool arrayPool) {
				if (tableSources.Length == 0) {
					throw new ArgumentException("tableSources");
				}

				m_tableSources = (TableSource[])tableSources.Clone();
				m_arrayPool = arrayPool;
				m_columnWrappers = new CachedSourceColumnWrapper[m_tableSources.Length];
				using (ColumnCacheGroupSynchronizer.Instance.BeginGroup()) {
					for (int i = 0; i < m_tableSources.Length; i++) {
						m_columnWrappers[i] = new CachedSourceColumnWrapper(m_tableSources[i], SourceColumnOptions.None);
					}
				}
			}


			internal void PrepareUpdate() {
				using (ColumnCacheGroupSynchronizer.Instance.BeginGroup()) {
					foreach (CachedSourceColumnWrapper wrapper in m_columnWrappers) {
						wrapper.PrepareUpdate();
					}
				}
			}

			internal void CommitUpdate() {
				foreach (CachedSourceColumnWrapper wrapper in m_columnWrappers) {
					wrapper.CommitUpdate();
				}

				m_count = null;
			}

			#endregion Constructors and main tainence functions.

			#region IDisposable Members

			public void Dispose() {
				for (int i = 0; i < m_columnWrappers.Length; i++) {
					m_columnWrappers[i].Dispose();
				}
			}

			#endregion

			#region RNEvaluator Members

			public int ColumnCount {
				get { return m_columnWrappers.Length; }
			}

			public int Count {
				get {
					if (m_count == null) {
						m_count = m_columnWrappers[0].Count;
					}

					return m_count.Value;
				}
			}

			public RNEval this[int index] {
				get {
					// Each row read takes a pooled array sized to the column count and passes the
					// pool along with it into the RNEval.
					double[] values = m_arrayPool.AllocateArray(m_columnWrappers.Length);
					bool connect = true;
					for (int i = 0; i < values.Length; i++) {
						R1Eval columnVal = m_columnWrappers[i][index];

						values[i] = columnVal.Value;
						// Connection is the AND across all columns, so one breaking column breaks
						// the row.
						connect &= columnVal.ConnectWithNext;
					}

					return new RNEval(m_arrayPool, values, null, connect);
				}
			}

			#endregion
		}

		/// <summary>
		/// Keeps track of an Interleaver so that the coordinate sources
		/// can update.
		/// </summary>
		private class InterleavedWrapper : IDisposable {
			IColumn[] m_coordColumns;
			IColumn[] m_dataColumns;

			Interleaver.InterleavedColumn m_interleavedCol;

			InterleavedEvaluator m_evaluator;

			internal InterleavedWrapper(IColumn[] coordColumns, IColumn[] dataColumns, Interleaver.InterleavedColumn interleavedCol) {
				m_coordColumns = coordColumns;
				m_dataColumns = dataColumns;
				m_interleavedCol = interleavedCol;
				m_evaluator = new InterleavedEvaluator(interleavedCol, dataColumns, s_arrayPool);
			}

			internal void PrepareUpdate() {
			}

			/// <summary>
			/// Relies on the coordinate wrappers being committed first. CommitUpdateColumns handles
			/// the cached column wrappers before the interleaved ones.
			/// </summary>
			internal void CommitUpdate() {
				m_interleavedCol.Update(m_coordColumns);
			}

			internal void UpdateForAppend() {
				using (ColumnCacheGroupSynchronizer.Instance.BeginGroup()) {
					m_interleavedCol.Pad(m_coordColumns);
				}
			}

			internal void PrepareUpdateForAppend() {
			}

			internal void CommitUpdateForAppend() {
				m_interleavedCol.Pad(m_coordColumns);
			}

			internal InterleavedEvaluator Evaluator {
				get { return m_evaluator; }
			}

			#region IDisposable Members

			public void Dispose() {
				// Nothing to do.
			}

			#endregion
		}

		/// <summary>
		/// Helper class for EvaluatorFactoryManager.CreateEvaluator, which is a clearer
		/// place for most of the comments.
		/// </summary>
		private class EvaluatorCreation : IColumnProvider, IDisposable {
			/// <summary>
			/// Ordered by severity. table_ValueChanged only raises a table's state (None, then
			/// Append, then Thorough) until PonderChangeConsequence resets it to None.
			/// </summary>
			private enum TableChange {
				/// <summary>
				/// No change.
				/// </summary>
				None,

				/// <summary>
				/// A change where the table has been appended to since last time.
				/// </summary>
				Append,

				/// <summary>
				/// Any kind of change.
				/// </summary>
				Thorough
			}


			private readonly TableCalculator m_owner;
			/// <summary>
			/// m_r1Evaluator and m_r2Evaluator are casts of this object. UpdateCacheEntry uses r2
			/// when present and otherwise r1.
			/// </summary>
			internal readonly IManufacturedRowEvaluator RowEvaluator;
			internal readonly IManufacturedR1Evaluator m_r1Evaluator;
			internal readonly IManufacturedR2Evaluator m_r2Evaluator;

			/// <summary>
			/// Keyed by table reference. m_addedTables holds the same tables in add order for
			/// iteration and unsubscription, and m_lockSet locks them all together.
			/// </summary>
			private ReferenceDictionary<TableValue, TableChange> m_tableChangeHash
				= new ReferenceDictionary<TableValue, TableChange>();
			private List<TableValue> m_addedTables
				= new List<TableValue>();
			private ValueLockSet m_lockSet = new ValueLockSet();
			/// <summary>
			/// The most severe change across all source tables since the last
			/// PonderChangeConsequence.
			/// </summary>
			private TableChange m_unionChange;
			private IdleExecutor m_commitChangeExecutor;
			/// <summary>
			/// Once set, PonderChangeConsequence returns immediately, so this instance stops
			/// reacting until the owner replaces it.
			/// </summary>
			private bool m_hasTriggedRecreation;

			private List<CachedSourceColumnWrapper> m_cachedColumnWrappers = new List<CachedSourceColumnWrapper>();
			private List<CachedSourceColumnPairWrapper> m_cachedColumnPairWrappers = new List<CachedSourceColumnPairWrapper>();
			private List<CachedSourceColumnSetWrapper> m_cachedColumnSetWrappers = new List<CachedSourceColumnSetWrapper>();
			private List<InterleavedWrapper> m_interleavedWrappers = new List<InterleavedWrapper>();

			internal EvaluatorCreation(TableCalculator owner) {
				m_owner = owner;
				m_commitChangeExecutor = new IdleExecutor(
					new ThreadStart(PonderChangeConsequence), m_owner.m_idleContext);

				// The Create methods below may run during this call, before m_r1Evaluator and
				// m_r2Evaluator are assigned.
				RowEvaluator = m_owner.m_evaluatorFactory.CreateEvaluator(this, m_owner.m_calculatorData);
				m_r1Evaluator = RowEvaluator as IManufacturedR1Evaluator;
				m_r2Evaluator = RowEvaluator as IManufacturedR2Evaluator;

				// Initially trig the check if any source is modified.
				m_commitChangeExecutor.Enabled = true;
			}

			#region IDisposable Members

			/// <summary>
			/// The commit executor is disabled first, so no change handling starts while
			/// subscriptions and wrappers are torn down.
			/// </summary>
			public void Dispose() {
				m_commitChangeExecutor.Enabled = false;

				for (int i = 0; i < m_addedTables.Count; i++) {
					TableValue iTable = m_addedTables[i];
					iTable.ValueChanged.Remove(table_ValueChanged);
				}

				m_addedTables.Clear();
				m_tableChangeHash.Clear();

				for (int i = 0; i < m_cachedColumnWrappers.Count; i++) {
					m_cachedColumnWrappers[i].Dispose();
				}

				for (int i = 0; i < m_cachedColumnPairWrappers.Count; i++) {
					m_cachedColumnPairWrappers[i].Dispose();
				}

				for (int i = 0; i < m_cachedColumnSetWrappers.Count; i++) {
					m_cachedColumnSetWrappers[i].Dispose();
				}
			}

			#endregion


			/// <summary>
			/// Returns true if a coordinate is provided when refering columns.
			/// </summary>
			internal bool HasCoordinates {
				get { return m_r2Evaluator != null; }
			}

			/// <summary>
			/// Make sure any calculation and flush is complete.
			/// </summary>
			internal void WaitForIdleUpdateDone() {
				m_commitChangeExecutor.Wait();
			}

			/// <summary>
			/// Fills every cache array for the row and stamps it with the current cookie. The index
			/// must be within the allocated cache length. The coordinate cache is written only when
			/// coordinates exist, matching AllocateOutputCache.
			/// </summary>
			internal void UpdateCacheEntry(int index) {
				if (m_r2Evaluator != null) {
					R2Eval val = m_r2Evaluator[index];
					m_owner.m_dataCache[index] = val.Value;
					m_owner.m_coordCache[index] = val.Coord;
					m_owner.m_connectCache[index] = val.ConnectWithNext;
				} else {
					R1Eval val = m_r1Evaluator[index];
					m_owner.m_dataCache[index] = val.Value;
					m_owner.m_connectCache[index] = val.ConnectWithNext;
				}

				m_owner.m_cacheCookies[index] = m_owner.m_cookieCounter;
			}

			/// <summary>
			/// Append and FlushLast use the interleaver's append path. Every other consequence
			/// fetches full updates. It runs under read locks on all source tables.
			/// </summary>
			internal void PrepareUpdateColumns(EvaluatorModificationConsequence extent) {
				for (int i = 0; i < m_cachedColumnWrappers.Count; i++) {
					m_cachedColumnWrappers[i].PrepareUpdate();
				}

				for (int i = 0; i < m_cachedColumnPairWrappers.Count; i++) {
					m_cachedColumnPairWrappers[i].PrepareUpdate();
				}

				for (int i = 0; i < m_cachedColumnSetWrappers.Count; i++) {
					m_cachedColumnSetWrappers[i].PrepareUpdate();
				}

				for (int i = 0; i < m_interleavedWrappers.Count; i++) {
					InterleavedWrapper wrapper = m_interleavedWrappers[i];
					if (extent == EvaluatorModificationConsequence.Append ||
						extent == EvaluatorModificationConsequence.FlushLast) {
						wrapper.PrepareUpdateForAppend();
					} else {
						wrapper.PrepareUpdate();
					}
				}
			}

			/// <summary>
			/// Runs under the destination write lock, so readers of the calculated table never see
			/// half-swapped sources.
			/// </summary>
			internal void CommitUpdateColumns(EvaluatorModificationConsequence extent) {
				for (int i = 0; i < m_cachedColumnWrappers.Count; i++) {
					m_cachedColumnWrappers[i].CommitUpdate();
				}

				for (int i = 0; i < m_cachedColumnPairWrappers.Count; i++) {
					m_cachedColumnPairWrappers[i].CommitUpdate();
				}

				for (int i = 0; i < m_cachedColumnSetWrappers.Count; i++) {
					m_cachedColumnSetWrappers[i].CommitUpdate();
				}

				for (int i = 0; i < m_interleavedWrappers.Count; i++) {
					InterleavedWrapper wrapper = m_interleavedWrappers[i];
					if (extent == EvaluatorModificationConsequence.Append ||
						extent == EvaluatorModificationConsequence.FlushLast) {
						wrapper.CommitUpdateForAppend();
					} else {
						wrapper.CommitUpdate();
					}
				}
			}

			#region destData creation functions.

			/// <summary>
			/// Idempotent. A table used by several sources, such as one that supplies both the
			/// value and the coordinate of a pair, is locked and subscribed only once.
			/// </summary>
			private void AddTable(TableValue table) {
				if (m_tableChangeHash.ContainsKey(table)) {
					// Table already added
					return;
				}

				m_tableChangeHash.Add(table, TableChange.None);
				m_addedTables.Add(table);
				m_lockSet.AddNonRecursive(table);

				table.ValueChanged.Add(table_ValueChanged);
			}

			private TableValue GetTable(TableSource source) {
				TableValue coordSourceTable = (TableValue)source.Table.GetReferencedValue(false);
				return coordSourceTable;
			}

			private TableValue AddTableSource(TableSource source) {
				TableValue coordSourceTable = GetTable(source);
				AddTable(coordSourceTable);
				return coordSourceTable;
			}

			/// <summary>
			/// Every wrapper made here is kept, so it receives prepare/commit updates and is
			/// disposed along with this object.
			/// </summary>
			private IColumn CreateColumnEvaluator(TableSource source, SourceColumnOptions options) {
				AddTableSource(source);

				CachedSourceColumnWrapper wrapper = new CachedSourceColumnWrapper(source, options);
				m_cachedColumnWrappers.Add(wrapper);
				return wrapper;
			}

			public IColumn CreateColumnEvaluator(TableSource source) {
				return CreateColumnEvaluator(source, SourceColumnOptions.None);
			}

			/// <summary>
			/// Registers every source table, then builds one set wrapper with no column options.
			/// </summary>
			public IRNEvaluator CreateIndexRowEvaluator(TableSource[] sources) {
				for (int i = 0; i < sources.Length; i++) {
					TableSource source = sources[i];
					AddTableSource(source);
				}

				CachedSourceColumnSetWrapper wrapper = new CachedSourceColumnSetWrapper(sources, s_arrayPool);
				m_cachedColumnSetWrappers.Add(wrapper);
				return wrapper;
			}

			/// <summary>
			/// Registers the tables of both halves of the pair before the wrapper fetches its
			/// columns.
			/// </summary>
			public IR2Evaluator CreateCoordSourceEvaluator(TableSourcePair source) {
				AddTableSource(source.ValueSource);
				AddTableSource(source.CoordSource);

				CachedSourceColumnPairWrapper wrapper;
				wrapper = new CachedSourceColumnPairWrapper(source);
				m_cachedColumnPairWrappers.Add(wrapper);
				return wrapper;
			}

			public IRNEvaluator CreateInterleavedRowEvaluator(TableSourcePair[] sources, bool absolute, double? minInterval, double? maxInterval) {
				Interleaver interleaver = new Interleaver(s_arrayPool, minInterval, maxInterval);
				IColumn[] coordColumns = new IColumn[sources.Length];
				IColumn[] dataColumns = new IColumn[sources.Length];

				SourceColumnOptions baseOptions;
				// For example, with absolute false and SubtractBaseline set, coordinates get
				// SubtractOrigin|SubtractBaseline and data gets SubtractBaseline.
				baseOptions = absolute ? SourceColumnOptions.None : SourceColumnOptions.SubtractOrigin;

				for (int i = 0; i < sources.Length; i++) {
					TableSourcePair iSource = sources[i];

					// The coordinate and data columns of one source are fetched in the same cache
					// group so they match. Coordinates also get SubtractOrigin when not absolute;
					// data gets only the baseline option.
					using (ColumnCacheGroupSynchronizer.Instance.BeginGroup()) {
						SourceColumnOptions iOptions = iSource.SubtractBaseline ? SourceColumnOptions.SubtractBaseline : SourceColumnOptions.None;
						SourceColumnOptions iTotalOptions = baseOptions | iOptions;

						coordColumns[i] = CreateColumnEvaluator(iSource.CoordSource, iTotalOptions);
						dataColumns[i] = CreateColumnEvaluator(iSource.ValueSource, iOptions);
					}
				}

				// Interleaving starts only after every coordinate column exists. The wrapper keeps
				// the same arrays for later Update and Pad calls.
				Interleaver.InterleavedColumn interleavedCol = interleaver.Interleave(coordColumns);

				InterleavedWrapper evaluatorWrapper
					= new InterleavedWrapper(coordColumns, dataColumns, interleavedCol);
				m_interleavedWrappers.Add(evaluatorWrapper);

				return evaluatorWrapper.Evaluator;
			}


			/// <summary>
			/// Same rules as GetApproximateCoordOrigin, but it registers the table and reads
			/// through a cached wrapper, which is also registered so it follows later source
			/// updates.
			/// </summary>
			public double? GetCoordOrigin(TableSourcePair source) {
				TableValue coordSourceTable = AddTableSource(source.CoordSource);

				// The steady state time column is special; all the 
				// values are the same as the first value.
				if (coordSourceTable.getColumnTypeId(source.CoordSource.KeyColumn) != 2) {
					return 0;
				}

				DataSet tInfo = coordSourceTable.getInfo();
				if (tInfo != null && tInfo.isDefined("timeOrigin")) {
					double offsetRel = tInfo.getRawFloat("timeOrigin");
					return offsetRel;
				}

				IColumn coordColumn = CreateColumnEvaluator(source.CoordSource);

				if (coordColumn.Count == 0) {
					return null;
				}

				double origin = coordColumn[0].Value;
				return origin;
			}

			#endregion

			#region Synchronization functions.

			/// <summary>
			/// Works in two phases. Under read locks on all sources, it asks the evaluator how the
			/// accumulated change affects it, prepares the wrappers and resets the change states.
			/// Under the destination write lock, it commits and notifies. The first run, with no
			/// recorded change, is reported as Append.
			/// </summary>
			void PonderChangeConsequence() {
				if (m_hasTriggedRecreation) {
					return;
				}

				EvaluatorModificationConsequence consequence;

				using (m_lockSet.Lock(LockType.READ)) {
					SourceModificationType modType = (m_unionChange == TableChange.Thorough) ?
						SourceModificationType.Thorough : SourceModificationType.Append;

					consequence = RowEvaluator.HandleSourceModified(modType);

					switch (consequence) {
						case EvaluatorModificationConsequence.Append:
							PrepareUpdateColumns(consequence);
							break;
						case EvaluatorModificationConsequence.FlushLast:
							PrepareUpdateColumns(consequence);
							break;
						case EvaluatorModificationConsequence.FlushAll:
							PrepareUpdateColumns(consequence);
							break;
						case EvaluatorModificationConsequence.Recreate:
							// Soon after this function, the tables will be modified.
							// In the next idle period the evaluator will be recreated.
							break;
						default:
							Debug.Assert(false);
							break;
					}

					// Reset while sources are still read-locked, so a change arriving after this
					// point is recorded for the next pass.
					m_unionChange = TableChange.None;
					foreach (TableValue iTable in m_addedTables) {
						m_tableChangeHash[iTable] = TableChange.None;
					}
				}

				// Do the modification (must be done with the table locked in WRITE mode).
				using (AcquiredLock l = m_owner.m_destTable.Lock(LockType.WRITE)) {
					switch (consequence) {
						case EvaluatorModificationConsequence.Append:
							CommitUpdateColumns(consequence);
							m_owner.NotifyAppendChange();
							break;
						case EvaluatorModificationConsequence.FlushLast: {
								// Only the previously last row is marked stale, by stamping it
								// with the old cookie value. For example, with a counter of 7 and
								// 10 cached rows, row 9 gets 6 and rows 0 to 8 stay valid.
								int oldCachedCount = m_owner.m_cachedCount;
								CommitUpdateColumns(consequence);
								if (oldCachedCount > 0) {
									m_owner.m_cacheCookies[oldCachedCount - 1] = m_owner.m_cookieCounter - 1;
								}
								m_owner.NotifyThoroughChange();
							}
							break;
						case EvaluatorModificationConsequence.FlushAll:
							CommitUpdateColumns(consequence);
							m_owner.FlushCache();
							m_owner.NotifyThoroughChange();
							break;
						// The owner's idle executor later builds a fresh EvaluatorCreation, and
						// ReplaceEvaluator disposes this one.
						case EvaluatorModificationConsequence.Recreate:
							if (!m_hasTriggedRecreation) {
								m_hasTriggedRecreation = true;

								// Trig an evaluator recreation.
								m_owner.TrigEvaluatorRecreation();
							}
							break;
					}


					// Updated in every case, including Recreate, so Count matches the evaluator
					// and the caches can hold that many rows.
					m_owner.m_cachedCount = RowEvaluator.Count;
					m_owner.AllocateOutputCache();
				}
			}

			/// <summary>
			/// Records the change kind per table and in the union, then triggers the executor.
			/// Several changes before the next idle pass are therefore handled together. For
			/// example, an append on table A and a thorough change on table B make the union
			/// Thorough.
			/// </summary>
			void table_ValueChanged(object sender, ValueChangedEventArgs e) {
				if (!(e.Value is TableValue)) {
					return;
				}
				TableValue table = (TableValue)e.Value;

				// Check that we don't listen to this table any more. This should not happen. But better
				// safe than sorry.
				if (!m_tableChangeHash.ContainsKey(table)) {
					return;
				}

				if (e.ValueChange is TableValue.TableAppendChange
					&& m_tableChangeHash[table] != TableChange.Thorough) {
					// Append
					m_tableChangeHash[table] = TableChange.Append;

					if (m_unionChange != TableChange.Thorough) {
						m_unionChange = TableChange.Append;
					}
				} else {
					m_tableChangeHash[table] = TableChange.Thorough;
					m_unionChange = TableChange.Thorough;
				}

				m_commitChangeExecutor.TrigExecution();
			}

			#endregion
		}

		/// <summary>
		/// Base class of ValueColumn and CoordColumn.
		/// </summary>
		private abstract class CalculatedColumn : FunctionalDoubleColumn {
			protected readonly TableCalculator m_owner;

			internal CalculatedColumn(DataSet ds)
				: base(ds) {
				DataSet calcData = GetSubclassData();
				m_owner = GetTableCalculator(calcData);
			}

			protected CalculatedColumn(CalculatedColumn src)
				: base(src.GetDataSetClone()) {
				DataSet calcData = GetSubclassData();
				m_owner = GetTableCalculator(calcData);
			}

			internal DataSet ColumnRootData {
				get { return RootData; }
			}

			internal void NotifyAppendChange() {
				setModificationAppend();
			}

			internal void NotifyThoroughChange() {
				setModificationThorough();
			}

			/// <summary>
			/// The base hook runs before the owner counts the add. On removal the owner is told
			/// first.
			/// </summary>
			protected override void OnAddedToTable(TableValue table, String columnName) {
				base.OnAddedToTable(table, columnName);
				m_owner.ColumnWasAddedToTable(table);
			}

			protected override void OnRemovedFromTable(TableValue table) {
				m_owner.ColumnWasRemovedFromTable();
				base.OnRemovedFromTable(table);
			}

			protected abstract override double this[int index] {
				get;
			}

			/// <summary>
			/// Shared with every other column of the same calculator.
			/// </summary>
			protected override int Count {
				get { return m_owner.m_cachedCount; }
			}

			protected internal override void addValueParent(ValueParent parent) {
			}

			protected internal override void removeValueParent(ValueParent parent) {
			}

			protected abstract override FunctionalColumn cloneMe();
		}

		private class CoordColumn : CalculatedColumn {
			internal CoordColumn(DataSet ds)
				: base(ds) {
			}

			private CoordColumn(CoordColumn src)
				: base(src) {
			}

			/// <summary>
			/// A stale row is recomputed in full, so reading one column also refreshes the value
			/// and connection entries of that row for the other columns.
			/// </summary>
			protected override double this[int index] {
				get {
					if (m_owner.m_cacheCookies[index] != m_owner.m_cookieCounter) {
						m_owner.UpdateOutputCacheEntry(index);
					}

					return m_owner.m_coordCache[index];
				}
			}

			protected override FunctionalColumn cloneMe() {
				CoordColumn cln = new CoordColumn(this);
				return cln;
			}
		}

		private class ValueColumn : CalculatedColumn {
			internal ValueColumn(DataSet ds)
				: base(ds) {
			}

			private ValueColumn(ValueColumn src)
				: base(src) {
			}


			protected override double this[int index] {
				get {
					if (m_owner.m_cacheCookies[index] != m_owner.m_cookieCounter) {
						m_owner.UpdateOutputCacheEntry(index);
					}

					return m_owner.m_dataCache[index];
				}
			}

			protected override FunctionalColumn cloneMe() {
				ValueColumn cln = new ValueColumn(this);
				return cln;
			}
		}

		/// <summary>
		/// Mirrors CalculatedColumn for boolean connection flags. It has no added/removed hooks, so
		/// it does not change the owner's add count.
		/// </summary>
		private class ConnectColumn : FunctionalBooleanColumn {
			protected readonly TableCalculator m_owner;

			internal ConnectColumn(DataSet ds)
				: base(ds) {
				DataSet calcData = GetSubclassData();
				m_owner = GetTableCalculator(calcData);
			}

			private ConnectColumn(ConnectColumn src)
				: base(src.GetDataSetClone()) {
				DataSet calcData = GetSubclassData();
				m_owner = GetTableCalculator(calcData);
			}

			protected internal override bool this[int index] {
				get {
					if (m_owner.m_cacheCookies[index] != m_owner.m_cookieCounter) {
						m_owner.UpdateOutputCacheEntry(index);
					}

					return m_owner.m_connectCache[index];
				}
			}

			protected override int Count {
				get { return m_owner.m_cachedCount; }
			}

			protected internal override void addValueParent(ValueParent parent) {
			}

			protected internal override void removeValueParent(ValueParent parent) {
			}

			/// <summary>
			/// Before returning the clone, it enables the clone owner's recreation executor and
			/// then waits for it and any change handling to finish.
			/// </summary>
			protected override FunctionalColumn cloneMe() {
				ConnectColumn cln = new ConnectColumn(this);
				if (cln.m_owner.m_idleEvaluatorCreator != null) {
					// A calculator that is about to be recreated needs to
					// to ignore the recreation.
					cln.m_owner.m_idleEvaluatorCreator.Enabled = true;
				}
				// It should be OK to wait since this is called seldom and after
				// all, SaveToXml has no deterministic behaviour.
				cln.m_owner.WaitForIdleUpdateDone();

				return cln;
			}
		}

		/// <summary>
		/// Name and unit data for one column. Quantity and Unit may be null, as in the default
		/// coordinate and data infos. Extract copies these values from an existing table column.
		/// </summary>
		public class ColumnInfo {
			internal readonly String Key;
			internal readonly String LocName;
			internal readonly String Quantity;
			internal readonly String Unit;

			public ColumnInfo(String key, String localizedName, String quantity, String unit) {
				Key = key;
				LocName = localizedName;
				Quantity = quantity;
				Unit = unit;
			}

			public static ColumnInfo Extract(TableValue table, String keyColumn) {
				String locName = table.getLocalizedName(keyColumn);
				String quantity = table.getColumnQuantity(keyColumn);
				String unit = table.getColumnUnit(keyColumn);
				return new ColumnInfo(keyColumn, locName, quantity, unit);
			}
		}
		#endregion
	}
}
