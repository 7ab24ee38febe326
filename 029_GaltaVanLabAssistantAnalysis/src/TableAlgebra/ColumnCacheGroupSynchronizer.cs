/*
 * Defers lookups of cached columns so that columns requested together are resolved in one batch
 * under a shared read lock. BeginGroup opens or joins the group held in m_currentGroup and returns
 * a counter whose disposal closes one nesting level. GetCachedColumn registers a GroupedColumn in
 * the sub-group for its table's value-server context. When the outermost level closes, the group
 * is detached and each sub-group read-locks all of its tables at once, then has each registered
 * column fetch its source from ColumnCacheManager. Until then, reading a grouped column throws.
 */
using System;
using System.Collections.Generic;

using GaltaVan.DataSets;
using GaltaVan.DataSets.Lock;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra {
	/// <summary>
	/// Manages groups of columns from the same column source and synchronizes
	/// their locks.
	/// </summary>
	internal class ColumnCacheGroupSynchronizer {
		internal static readonly ColumnCacheGroupSynchronizer Instance
					= new ColumnCacheGroupSynchronizer();

		private readonly ColumnCacheManager m_columnManager = ColumnCacheManager.Instance;
		private readonly ThreadInstanceVariable<ColumnGroup> m_currentGroup
					= new ThreadInstanceVariable<ColumnGroup>();

		/// <summary>
		/// Calls nest: only a call with no current group creates one; later calls share it and just
		/// raise its nesting count, so counters should be disposed in reverse order of creation.
		/// </summary>
		internal IDisposable BeginGroup() {
			if (m_currentGroup.Value == null) {
				m_currentGroup.Value = new ColumnGroup(this);
			}

			return new GroupNestingCounter(m_currentGroup.Value);
		}

		/// <summary>
		/// With no group open, this opens and closes its own level, so the returned column is
		/// already resolved; inside an open group it stays empty until the outermost level is
		/// disposed.
		/// </summary>
		internal ICurrentColumn GetCachedColumn(TableValue table, string keyColumn, SourceColumnOptions options) {
			using (BeginGroup()) {
				ColumnGroup group = m_currentGroup.Value;
				ColumnSubGroup subGroup = group.GetSubGroup(table);

				return new GroupedColumn(subGroup, table, keyColumn, options);
			}
		}

		private class GroupNestingCounter : IDisposable {
			private readonly ColumnGroup m_group;

			internal GroupNestingCounter(ColumnGroup group) {
				m_group = group;

				m_group.IncreateNesting();
			}

			public void Dispose() {
				m_group.DecreaseNesting();
			}
		}

		private class ColumnSubGroup {
			internal readonly ColumnGroup Group;
			private readonly IValueServerContext m_valueServerContext;
			private readonly List<GroupedColumn> m_groupedCols
						= new List<GroupedColumn>();
			/// <summary>
			/// Records which tables have already been put into the lock set, so a table shared by
			/// several columns is added to it once.
			/// </summary>
			private readonly ReferenceDictionary<TableValue, bool> m_addedTables
						= new ReferenceDictionary<TableValue, bool>();
			private readonly ValueLockSet m_valueLockSet = new ValueLockSet();

			internal ColumnSubGroup(ColumnGroup group, IValueServerContext valueServerContext) {
				Group = group;
				m_valueServerContext = valueServerContext;
			}

			internal void MemberAdded(GroupedColumn groupedColumn) {
				m_groupedCols.Add(groupedColumn);

				var table = groupedColumn.Table;
				if (!m_addedTables.ContainsKey(table)) {
					m_addedTables.Add(table, true);
					m_valueLockSet.AddNonRecursive(table);
				}
			}

			internal void MemberDisposed(GroupedColumn groupedColumn) {
				m_groupedCols.Remove(groupedColumn);
			}

			/// <summary>
			/// Takes one read lock over every table of this sub-group before any column fetches its
			/// data, so all its columns are read while the tables are held together.
			/// </summary>
			internal void Update() {
				using (m_valueLockSet.Lock(LockType.READ)) {
					for (int i = 0; i < m_groupedCols.Count; i++) {
						var groupedCol = m_groupedCols[i];
						groupedCol.Update();
					}
				}
			}
		}

		private class ColumnGroup {
			private readonly Dictionary<IValueServerContext, ColumnSubGroup> m_subGroups
						= new Dictionary<IValueServerContext, ColumnSubGroup>();
			private readonly List<ColumnSubGroup> m_subGroupList
						= new List<ColumnSubGroup>();
			private readonly ColumnCacheGroupSynchronizer m_owner;
			private readonly ColumnSubGroup m_nullSubGroup;
			private int m_nestingCount;

			internal ColumnGroup(ColumnCacheGroupSynchronizer owner) {
				m_owner = owner;
				// Tables without a value-server context all share this sub-group, which is created
				// up front and so is updated first.
				m_nullSubGroup = new ColumnSubGroup(this, null);
				m_subGroupList.Add(m_nullSubGroup);
			}

			internal ColumnSubGroup GetSubGroup(TableValue table) {
				IValueServerContext valueServerContext = table.ValueServerContext;
				if (valueServerContext == null) {
					return m_nullSubGroup;
				}

				// groups combine all tables from the same context
				if (!m_subGroups.ContainsKey(valueServerContext)) {
					ColumnSubGroup subGroup = new ColumnSubGroup(this, valueServerContext);
					m_subGroups.Add(valueServerContext, subGroup);
					m_subGroupList.Add(subGroup);
				}

				return m_subGroups[valueServerContext];
			}

			internal IDisposableColumn DoGetColumn(TableValue table, string keyColumn, SourceColumnOptions options) {
				return m_owner.DoGetColumn(table, keyColumn, options);
			}

			private void Update() {
				for (int i = 0; i < m_subGroupList.Count; i++) {
					var subGroup = m_subGroupList[i];
					subGroup.Update();
				}
			}

			internal void IncreateNesting() {
				m_nestingCount++;
			}

			internal void DecreaseNesting() {
				m_nestingCount--;

				// Example: two BeginGroup calls give a count of 2; the first dispose leaves 1 and
				// nothing happens, and the second reaches 0 and triggers the update. The current
				// group is cleared before Update, so any group begun while updating starts fresh
				// instead of reusing this one.
				if (m_nestingCount == 0) {
					m_owner.m_currentGroup.Value = null;
					Update();
				}
			}
		}

		private IDisposableColumn DoGetColumn(TableValue table, string keyColumn, SourceColumnOptions options) {
			return m_columnManager.GetCachedColumn(table, keyColumn, options);
		}

		private class GroupedColumn : ICurrentColumn {
			private readonly ColumnSubGroup m_subGroup;
			private readonly TableValue m_table;
			private readonly string m_keyColumn;
			private readonly SourceColumnOptions m_options;
			private IDisposableColumn m_sourceColumn;
			private bool m_isDisposed;

			/// <summary>
			/// The table should NOT be locked when this constructor is called.
			/// </summary>
			internal GroupedColumn(ColumnSubGroup subGroup, TableValue table, string keyColumn, SourceColumnOptions options) {
				m_subGroup = subGroup;
				m_table = table;
				m_keyColumn = keyColumn;
				m_options = options;

				m_subGroup.MemberAdded(this);
			}

			internal TableValue Table {
				get { return m_table; }
			}

			/// <summary>
			/// Valid only after the owning group's update has set m_sourceColumn and before
			/// Dispose.
			/// </summary>
			public R1Eval this[int index] {
				get {
					if (m_isDisposed)
						throw new InvalidOperationException(
									"The column has been disposed");

					if (m_sourceColumn == null)
						throw new InvalidOperationException(
									"The group operation has not been completed");

					return m_sourceColumn[index];
				}
			}

			public int Count {
				get {
					if (m_isDisposed)
						throw new InvalidOperationException(
									"The column has been disposed");

					if (m_sourceColumn == null)
						throw new InvalidOperationException(
									"The group operation has not been completed");

					return m_sourceColumn.Count;
				}
			}

			/// <summary>
			/// Repeated calls do nothing. It removes the column from its sub-group so later updates
			/// skip it, and releases the source column only if one was fetched.
			/// </summary>
			public void Dispose() {
				if (m_isDisposed) return;
				m_isDisposed = true;

				m_subGroup.MemberDisposed(this);
				if (m_sourceColumn != null)
					m_sourceColumn.Dispose();
			}

			#region ICurrentColumn implementation
			public event ColumnSourceChangedHandler SourceChanged;
			#endregion

			/// <summary>
			/// Runs under the sub-group's read lock and replaces m_sourceColumn with a column
			/// obtained through the group from ColumnCacheManager.
			/// </summary>
			internal void Update() {
				m_sourceColumn = m_subGroup.Group.DoGetColumn(
							m_table, m_keyColumn, m_options);
			}
		}
	}
}
