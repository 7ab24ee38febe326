/*
 * Caches copies of table columns as double arrays with packed per-row connection bits, keyed by
 * table, key column and SourceColumnOptions, and recycles the arrays through a free list.
 * GetCachedColumn works under one shared lock: it reuses the stored data for a key, extending it
 * in place after appends, or else takes a weakly held free array or a new one and fills it with
 * source values plus an optional origin offset, or with baseline-corrected data. ColumnWasOccupied
 * and ColumnWasFreed keep two maps between data and keys, a per-key occupancy count and the
 * per-table TableMonitor in step. Each monitor subscribes to its table. On an append it drops
 * baseline-subtracted entries and sends Append to its listeners; on any other change it drops
 * every entry for the table, detaches itself and sends Thorough.
 */
using System;
using System.Collections.Generic;
using GaltaVan;
using GaltaVan.DataSets;
using NUnit.Framework;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra
{
	public class ColumnCacheManager
	{
		/// <summary>
		/// Pairs the corrected values with their connection flags so GetBaselineCorrectedData can
		/// return both from one call.
		/// </summary>
		private class BaselineCorrectedData
		{
			internal readonly IDoubleVector DoubleVec;
			internal readonly IBoolVector ConnectVec;
			internal BaselineCorrectedData(IDoubleVector doubleVec, IBoolVector connectVec)
			{
				DoubleVec = doubleVec;
				ConnectVec = connectVec;
			}
		}

		#region Private classes
		/// <summary>
		/// There is one monitor per table, subscribed to that table's changes. It records which
		/// (key column, options) pairs are cached and which ColumnDatas listen. It removes itself
		/// from the owner's map and unsubscribes when its last key is unmonitored or when a
		/// non-append change arrives.
		/// </summary>
		private class TableMonitor
		{
			private ColumnCacheManager m_owner;

			private TableValue m_table;

			private Subscriber m_subscriber;

			/// <summary>
			/// Reused for looking up and removing keys in the owner's key-to-data map.
			/// </summary>
			private FullColumnKey m_tmpColKey = new FullColumnKey();

			/// <summary>
			/// A dictionary of PartialColumnKeys that has been monitored. The value is
			/// always 'true', so this is just used as a set.
			/// </summary>
			private Dictionary<PartialColumnKey,bool> m_keyColumns =
				new Dictionary<PartialColumnKey,bool>();

			/// <summary>
			/// A list of all the PartialColumnKeys that a column has been registered on as a key column.
			/// </summary>
			private List<PartialColumnKey> m_monitoredColumns = new List<PartialColumnKey>();

			/// <summary>
			/// ColumnDatas that receive NotifySourceChanged; changed only while holding the owner's
			/// sync root.
			/// </summary>
			private List<ColumnData> m_listeningColumns = new List<ColumnData>();

			internal TableMonitor(ColumnCacheManager owner, TableValue table)
			{
				m_owner = owner;
				m_table = table;
				m_subscriber = new Subscriber(this);
				// Subscribing in the constructor means the monitor receives changes from the
				// moment GetMonitor creates it.
				m_table.subscribe(m_subscriber);
			}

			private void RemoveSelf()
			{
				// After this, the next GetMonitor call for the same table builds and subscribes a
				// fresh monitor.
				m_owner.m_tableMonitors.Remove(m_table);
				m_table.unSubscribe(m_subscriber);
			}

			/// <summary>
			/// Each key is monitored only once; a repeated request for a monitored key is ignored.
			/// </summary>
			internal void MonitorColumn(string keyColumn, SourceColumnOptions options)
			{
				PartialColumnKey key = new PartialColumnKey(keyColumn, options);
				if (m_keyColumns.ContainsKey(key))
				{
					return;
				}
				m_keyColumns[key] = true;
				m_monitoredColumns.Add(key);
			}

			internal void UnmonitorColumn(string keyColumn, SourceColumnOptions options)
			{
				PartialColumnKey key = new PartialColumnKey(keyColumn, options);
				m_keyColumns.Remove(key);
				m_monitoredColumns.Remove(key);
				// Once the last key is gone the monitor detaches itself, so a later user of the
				// table starts with a new one.
				if (m_monitoredColumns.Count == 0)
				{
					RemoveSelf();
				}
			}

			internal void AddListener(ColumnData colData)
			{
				// Locks the owner's root; when called from inside the change handler, which
				// already holds it, the nested lock is reentrant.
				lock (m_owner.m_syncRoot)
				{
					m_listeningColumns.Add(colData);
				}
			}
			internal void RemoveListener(ColumnData colData)
			{
				lock (m_owner.m_syncRoot)
				{
					m_listeningColumns.Remove(colData);
				}
			}

			private void m_table_ValueChangedWriteLocked(Value value, ValueChange valueChange)
			{
				// Ignores changes raised by any value other than the monitored table.
				if (value != m_table)
				{
					return;
				}
				TableValue.TableValueChange change = (TableValue.TableValueChange)valueChange;

				if (valueChange is TableValue.TableAppendChange)
				{
					lock (m_owner.m_syncRoot)
					{
						//from a table being appended to,
						//but we can only append to columns which don't SubtractBaseline.
						List<PartialColumnKey> keysToRemove = null;
						// Keys are gathered first and removed afterwards because UnmonitorColumn
						// removes from m_monitoredColumns, which this loop walks by index.
						for (int i = 0; i < m_monitoredColumns.Count; i++)
						{
							PartialColumnKey curKey = m_monitoredColumns[i];
							if ((curKey.Options & SourceColumnOptions.SubtractBaseline) != 0)
							{
								if (keysToRemove == null)
								{
									keysToRemove = new List<PartialColumnKey>();
								}
								keysToRemove.Add(curKey);
							}
						}
						//Now delete the keys we monitored that involve SubtractBaseline
						//(we can't just leave them - the baseline needs to be recalculated,
						//and is no longer simply appending.
						if (keysToRemove != null)
						{
							for (int i = 0; i < keysToRemove.Count; i++)
							{
								PartialColumnKey keyToRemove = keysToRemove[i];
								// The scratch key is reset for each lookup; it can stand in for a
								// stored key because FullColumnKey compares by table, column and
								// options.
								m_tmpColKey.Set(m_table, keyToRemove.KeyColumn, keyToRemove.Options);
								ColumnData existingColData = null;
								if (m_owner.m_keyToData.TryGetValue(m_tmpColKey, out existingColData))
								{
									RemoveListener(existingColData);
									// Only the key-to-data entry goes; m_dataToKey and the
									// occupancy count stay, so a later ColumnWasFreed for this
									// data still finds its key.
									m_owner.m_keyToData.Remove(m_tmpColKey);
								}
								// This may detach the whole monitor if the baseline keys were its
								// only ones; listeners that were not removed still get the Append
								// below.
								this.UnmonitorColumn(keyToRemove.KeyColumn, keyToRemove.Options);
							}
						}
						//Tell all still-monitored ColumnDatas that an append happened
						foreach (ColumnData colData in m_listeningColumns)
						{
							// For example, with one plain and one baseline-subtracted column
							// cached, the baseline one was dropped above and only the plain one
							// hears of the append and can extend itself.
							colData.NotifySourceChanged(SourceColumnChangeType.Append);
						}
					}
				}
				else
				{
					lock (m_owner.m_syncRoot)
					{
						//any other change invalidates every cached column of this table.
						for (int i = 0; i < m_monitoredColumns.Count; i++)
						{
							PartialColumnKey curKey = m_monitoredColumns[i];
							m_tmpColKey.Set(m_table, curKey.KeyColumn, curKey.Options);
							m_owner.m_keyToData.Remove(m_tmpColKey);
						}
						// Detaches before notifying, so a listener that asks for a column again
						// during notification gets a new monitor rather than this one.
						RemoveSelf();
						//Tell all still monitored ColumnDatas that the source has changed wholesale
						foreach (ColumnData colData in m_listeningColumns)
						{
							colData.NotifySourceChanged(SourceColumnChangeType.Thorough);
						}
						// Cleared after notifying so this detached monitor keeps no references to
						// the ColumnDatas.
						m_listeningColumns.Clear();
					}
				}
			}

			#region Subscriber and event handlers
			/// <summary>
			/// Only the write-locked change callback is forwarded; the initial value and unlocked
			/// change callbacks are ignored.
			/// </summary>
			private class Subscriber : ValueSubscriber
			{
				private TableMonitor m_owner;
				internal Subscriber(TableMonitor owner)
				{
					m_owner = owner;
				}

				#region ValueSubscriber Members

				public void initialValue(Value value) { }

				public void valueChangedWriteLocked(Value value, ValueChange change, AbsTime time)
				{
					m_owner.m_table_ValueChangedWriteLocked(value, change);
				}

				public void valueChanged(Value value, ValueChange change, AbsTime time) { }

				#endregion
			}
			#endregion
		}

		/// <summary>
		/// Identifies a cached column within one table by column name and options; equality and
		/// hash use both fields.
		/// </summary>
		private class PartialColumnKey
		{
			private string m_keyColumn;
			private SourceColumnOptions m_options;

			internal PartialColumnKey() { }

			internal PartialColumnKey(string keyColumn, SourceColumnOptions options)
			{
				m_keyColumn = keyColumn;
				m_options = options;
			}

			internal void Set(string keyColumn, SourceColumnOptions options)
			{
				m_keyColumn = keyColumn;
				m_options = options;
			}

			internal string KeyColumn { get { return m_keyColumn; } }
			internal SourceColumnOptions Options { get { return m_options; } }

			public override int GetHashCode()
			{
				return m_keyColumn.GetHashCode() + m_options.GetHashCode();
			}
			public override bool Equals(object obj)
			{
				PartialColumnKey other = (PartialColumnKey)obj;
				return other.m_keyColumn == m_keyColumn && other.m_options == m_options;
			}
		}

		/// <summary>
		/// Identifies a cached column across tables. The hash uses the table's identity hash
		/// together with the column and options. A key stored in a dictionary must not be changed
		/// with Set afterwards, so lookups use separate scratch keys.
		/// </summary>
		internal class FullColumnKey
		{
			private TableValue m_table;
			private string m_keyColumn;
			private SourceColumnOptions m_options;

			internal FullColumnKey() { }

			internal FullColumnKey(TableValue table, string keyColumn, SourceColumnOptions options)
			{
				m_table = table;
				m_keyColumn = keyColumn;
				m_options = options;
			}
			internal void Set(TableValue table, string keyColumn, SourceColumnOptions options)
			{
				m_table = table;
				m_keyColumn = keyColumn;
				m_options = options;
			}

			internal TableValue Table { get { return m_table; } }
			internal string KeyColumn { get { return m_keyColumn; } }
			internal SourceColumnOptions Options { get { return m_options; } }

			public override int GetHashCode()
			{
				return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(m_table) + m_keyColumn.GetHashCode()
					+ m_options.GetHashCode();
			}
			public override bool Equals(object obj)
			{
				FullColumnKey othKey = (FullColumnKey)obj;
				return othKey.m_table == m_table && othKey.m_keyColumn == m_keyColumn
					&& othKey.m_options == m_options;
			}
		}

		#endregion
		#region Main class code

		/// <summary>
		/// Shared instance; the public constructor still allows separate managers.
		/// </summary>
		public static readonly ColumnCacheManager Instance = new ColumnCacheManager();

		/// <summary>
		/// Guards every map and list below; exposed through SyncRoot so callers can hold it across
		/// several calls.
		/// </summary>
		private object m_syncRoot = new object();

		/// <summary>
		/// Weak references let unused free arrays be garbage collected; dead entries are pruned
		/// when GetFreeColumnData walks the list.
		/// </summary>
		private LinkedList<GenWeakReference<ColumnData>> m_freeColumnDatas =
			new LinkedList<GenWeakReference<ColumnData>>();

		/// <summary>
		/// Holds every occupied ColumnData with its key; several ColumnDatas may share one key.
		/// </summary>
		private Dictionary<ColumnData, FullColumnKey> m_dataToKey =
			new Dictionary<ColumnData, FullColumnKey>();

		/// <summary>
		/// Holds the most recently occupied ColumnData for each key; this is what GetCachedColumn
		/// reuses.
		/// </summary>
		private Dictionary<FullColumnKey, ColumnData> m_keyToData =
			new Dictionary<FullColumnKey, ColumnData>();

		/// <summary>
		/// Counts occupied ColumnDatas per key; the table monitor stops watching a key only when
		/// its count falls to zero.
		/// </summary>
		private Dictionary<FullColumnKey, int> m_columnOccupancyCount =
			new Dictionary<FullColumnKey, int>();

		private ReferenceDictionary<TableValue, TableMonitor> m_tableMonitors =
			new ReferenceDictionary<TableValue, TableMonitor>();

		/// <summary>
		/// Scratch key for lookups in GetCachedColumn, valid only while the lock is held.
		/// </summary>
		private readonly FullColumnKey m_tmpColKey = new FullColumnKey();

		public ColumnCacheManager() { }

		internal object SyncRoot { get { return m_syncRoot; } }

		/// <summary>
		/// Caller must hold the lock. The first user of a key starts monitoring; later users raise
		/// the count and restore monitoring if the table's monitor has dropped the key.
		/// </summary>
		internal void ColumnWasOccupied(ColumnData colData, HandleFreeEntry handleFreeEntry,
			FullColumnKey colKey)
		{
			// Dictionary.Add throws if this ColumnData is already occupied.
			m_dataToKey.Add(colData, colKey);
			// The indexer overwrites, so the newest occupant becomes the one later lookups return.
			m_keyToData[colKey] = colData;
			TableMonitor monitor = GetMonitor(colKey.Table);
			if (m_columnOccupancyCount.ContainsKey(colKey))
			{
				//count of existing
				m_columnOccupancyCount[colKey] = m_columnOccupancyCount[colKey] + 1;
				// MonitorColumn ignores keys it already has, so calling it again restores a key
				// that an append had dropped.
				monitor.MonitorColumn(colKey.KeyColumn, colKey.Options);
			}
			else
			{
				//new entry, add to monitoring columns for table.
				m_columnOccupancyCount[colKey] = 1;
				monitor.MonitorColumn(colKey.KeyColumn, colKey.Options);
			}
			monitor.AddListener(colData);

			LinkedListNode<GenWeakReference<ColumnData>> node = handleFreeEntry.Node;
			// The handle must come from RegisterFreeColumn and its node must still be in the free
			// list, or LinkedList.Remove throws.
			m_freeColumnDatas.Remove(node);
		}

		internal HandleFreeEntry RegisterFreeColumn(ColumnData colData)
		{
			// Stores only a weak reference, so a free array nobody else holds can be collected.
			GenWeakReference<ColumnData> wr =
				new GenWeakReference<ColumnData>(colData);
			LinkedListNode<GenWeakReference<ColumnData>> node =
				m_freeColumnDatas.AddLast(wr);
			return new HandleFreeEntry(node);
		}


		/// <summary>
		/// Undoes ColumnWasOccupied. It throws KeyNotFoundException if the data was never occupied,
		/// and it removes the key-to-data entry only when that entry still points at this data, so
		/// a newer occupant keeps its entry. For example, a count of 2 drops to 1 and monitoring
		/// continues; 1 drops to 0 and the key is unmonitored, which may detach the monitor.
		/// </summary>
		internal HandleFreeEntry ColumnWasFreed(ColumnData colData)
		{
			FullColumnKey key = m_dataToKey[colData];
			m_dataToKey.Remove(colData);
			if (m_keyToData.ContainsKey(key) && m_keyToData[key] == colData)
			{
				m_keyToData.Remove(key);
			}
			TableMonitor monitor = GetMonitor(key.Table);
			monitor.RemoveListener(colData);
			int newCount = m_columnOccupancyCount[key] - 1;
			// NUnit's Assert throws an AssertionException if the count would go negative.
			Assert.IsTrue(newCount >= 0);
			//no one else is using this column key, remove it
			if (newCount == 0)
			{
				m_columnOccupancyCount.Remove(key);
				monitor.UnmonitorColumn(key.KeyColumn, key.Options);
			}
			else
			{
				m_columnOccupancyCount[key] = newCount;
			}
			// The freed data goes to the end of the free list and a new handle is returned for its
			// later reuse.
			return RegisterFreeColumn(colData);
		}

		//requires lock
		private ColumnData GetFreeColumnData(int minHeight)
		{
			//the two cases are combined - we'd like to free the smallest possible free column,
			//but if the one that's just being freed is big enough, we may as well return it.
			//probably making this more complex and fuzzy won't really improve performance.
			for (LinkedListNode<GenWeakReference<ColumnData>> curNode = m_freeColumnDatas.First;
				curNode != null; )
			{
				GenWeakReference<ColumnData> wr = curNode.Value;
				// Next is read before any removal, because a removed node loses its link to the
				// following node.
				LinkedListNode<GenWeakReference<ColumnData>> nextNode = curNode.Next;
				ColumnData colData = wr.Target;
				if (colData == null)
				{
					m_freeColumnDatas.Remove(curNode);
				}
				else
				{
					int size = colData.InternalArray.Length;
					// Accepts the first live array whose length is at least minHeight and under
					// 1.5 times it: for minHeight 100, lengths 100 to 149 qualify. The returned
					// data stays in the free list until ColumnWasOccupied removes it.
					if (size >= minHeight && size < minHeight * 3 / 2)
					{
						return colData;
					}
				}
				curNode = nextNode;
			}
			// Null tells AllocateColumnData to create a new array.
			return null;
		}

		private ColumnData CreateColumnData(int height)
		{
			double[] arr = new double[height];
			// Connection flags are packed 32 per int, rounded up: a height of 33 needs 2 ints and
			// a height of 0 needs none.
			int[] connectArr = new int[(height + 31) >> 5];
			ColumnData colData = new ColumnData(this, arr, connectArr);
			return colData;
		}

		private ColumnData AllocateColumnData(int height, bool pad)
		{
			ColumnData colData = GetFreeColumnData(height);
			if (colData != null)
			{
				return colData;
			}
			// Only new arrays are padded, by a quarter: a height of 100 with pad gives 125,
			// leaving room for later appends.
			int size = pad ? height * 5 / 4 : height;
			return CreateColumnData(size);
		}

		private CachedColumn AllocateColumn(int height, FullColumnKey colKey, bool pad)
		{
			// GetCachedColumn already holds this lock, and taking it again is reentrant; the
			// CachedColumn gets the requested height, not the array length.
			lock (m_syncRoot)
			{
				ColumnData colData = AllocateColumnData(height, pad);
				CachedColumn cachedCol = new CachedColumn(this, colData, height, colKey);
				return cachedCol;
			}
		}


		/// <summary>
		/// Writes only rows from nValidEntries up to the column's Count, leaving earlier rows
		/// untouched, so an append copies only the new rows.
		/// </summary>
		private void FillInColumn(CachedColumn cachedCol, int nValidEntries,
			IDoubleVector sourceVec, IBoolVector sourceConnectVec, double offset)
		{
			int newHeight = cachedCol.Count;
			double[] columnArr = cachedCol.InternalColumnData.Array;
			int[] connectArr = cachedCol.InternalColumnData.ConnectArray;
			for (int i = nValidEntries; i < newHeight; i++)
			{
				columnArr[i] = sourceVec[i] + offset;
				int connectIndex = i >> 5;
				// Row i uses bit i&31 of word i>>5; for example row 37 is bit 5 of word 1.
				int connectMask = 1<< (i & 31);
				// The bit is cleared first, so adding the mask sets it exactly once.
				connectArr[connectIndex] = (connectArr[connectIndex] & ~connectMask)
					+ (sourceConnectVec[i] ? connectMask : 0);
			}
		}

		/// <summary>
		/// Reuses the existing data with a larger height and the key stored for it. For example,
		/// 100 valid rows and a source of 120 copy only rows 100 to 119.
		/// </summary>
		private CachedColumn CreateUpdatedCachedColumn(ColumnData prevColData,
			IDoubleVector sourceVec, IBoolVector sourceConnectVec,
			double offset)
		{
			double[] prevArr = prevColData.InternalArray; //for a side effect.
			int prevValidEntries = prevColData.NumValidRows;
			int newHeight = sourceVec.Count;
			// A source shorter than the stored valid rows cannot be extended in place;
			// GetCachedColumn checks this before calling.
			Assert.IsTrue(newHeight >= prevValidEntries);

			FullColumnKey key = m_dataToKey[prevColData];
			CachedColumn cachedCol = new CachedColumn(this, prevColData, newHeight, key);

			FillInColumn(cachedCol, prevValidEntries, sourceVec, sourceConnectVec, offset);
			return cachedCol;
		}


		/// <summary>
		/// Creates and subscribes a monitor the first time a table is requested, then returns that
		/// one until it detaches.
		/// </summary>
		private TableMonitor GetMonitor(TableValue table)
		{
			if (m_tableMonitors.ContainsKey(table))
			{
				return m_tableMonitors[table];
			}
			TableMonitor monitor = new TableMonitor(this, table);
			m_tableMonitors.Add(table, monitor);
			return monitor;
		}


		private void MonitorTable(TableValue table, string keyColumn, SourceColumnOptions options)
		{
			TableMonitor monitor = GetMonitor(table);
			monitor.MonitorColumn(keyColumn, options);
		}

		/// <summary>
		/// For a double column it prefers a valid "timeOrigin" float from the table's info dataset.
		/// Otherwise, for a double or int column, it uses the first row's value. For any other
		/// type, or an empty column, it returns 0.0.
		/// </summary>
		private double GetOrigin(TableValue table, string keyColumn)
		{
			int type = table.getColumnTypeId(keyColumn);
			if (type == STDTypes.DOUBLE)
			{
				DataSet dataset = table.getInfo();
				FloatValue origin = dataset.getValueWeak("timeOrigin") as FloatValue;
				if (origin != null)
				{
					DoubleEx doubleEx = origin.Get();
					if (doubleEx.Valid)
					{
						return doubleEx.Value;
					}
				}
			}
			if (type == STDTypes.DOUBLE || type == STDTypes.INT)
			{
				IDoubleVector timeVec = table.getDoubleColumn(keyColumn);
				if (timeVec.Count > 0)
				{
					return timeVec[0];
				}
			}
			return 0.0;
		}

		/// <summary>
		/// Returns the first key other than "time", or null if the table has none.
		/// </summary>
		private static string PickSomeBaselinedColumn(TableValue table)
		{
			foreach (string key in table.GetKeys(false))
			{
				if (key != "time")
				{
					return key;
				}
			}
			return null;
		}

		/// <summary>
		/// For the "time" key, baseline correction runs on some other column and its time data is
		/// returned; for any other key, that column's corrected Y data is returned. It throws
		/// ArgumentException when no column can be picked or no corrected data comes back.
		/// </summary>
		private static BaselineCorrectedData GetBaselineCorrectedData(TableValue table, string keyColumn)
		{
			string baseColumn = null;
			if (keyColumn == "time")
			{
				baseColumn = PickSomeBaselinedColumn(table);
			}
			else
			{
				baseColumn = keyColumn;
			}
			if (baseColumn == null)
			{
				throw new ArgumentException("Failed to retrieve column");
			}
			RawCurveData curveData = BaselineSubtractor.GetBaselineCorrectedData(table, baseColumn, "time", new Range(), 0, false);
			if (curveData == null)
			{
				throw new ArgumentException("Failed to retrieve column");
			}
			double[] dataArr = keyColumn == "time" ? curveData.TimeData : curveData.YData;
			IDoubleVector doubleVec =
				new ReadOnlyDoubleVector(dataArr);
			IBoolVector connectVec =
				new ReadOnlyBoolVector(curveData.ConnectData);
			return new BaselineCorrectedData(doubleVec, connectVec);
		}


		/// <summary>
		/// Returns a column for the table, key column and options. It reuses or extends stored data
		/// when it can, and otherwise fills a newly allocated or recycled array.
		/// </summary>
		internal ICurrentColumn GetCachedColumn(TableValue table, string keyColumn,
			SourceColumnOptions options)
		{
			bool subtractOrigin = (options & SourceColumnOptions.SubtractOrigin) != 0;
			bool subtractBaseline = (options & SourceColumnOptions.SubtractBaseline) != 0;
			lock (m_syncRoot)
			{
				double offset = 0.0;
				if (subtractOrigin)
				{
					// The origin is negated so it is subtracted: an origin of 5.0 turns 7.5 into
					// 2.5.
					offset = -GetOrigin(table, keyColumn);
				}
				bool hasBaselineColumn = false;
				if (subtractBaseline)
				{
					hasBaselineColumn = BaselineSubtractor.HasBaseline(table);
				}

				IDoubleVector sourceVec = table.getDoubleColumn(keyColumn);
				IBoolVector sourceConnectVec = table.getConnectionColumn();
				if (sourceVec == null)
				{
					// An unknown key column throws before any cache state is touched.
					throw new ArgumentException("Unknown column");
				}
				int sourceHeight = table.getHeight();

				bool repad = false;

				//check if there is a current valid column of the right type.
				m_tmpColKey.Set(table, keyColumn, options);

				// A stored entry is reused, extended or dropped here; a hit that returns nothing
				// falls through to a new allocation.
				if (m_keyToData.ContainsKey(m_tmpColKey))
				{
					ColumnData colData = m_keyToData[m_tmpColKey];
					//if we're doing baseline subtraction, return exactly the stored data.
					//It's enough to check that there are as many entries, because it's an
					//append-only change. This saves the (somewhat better than) linear time 
					//check that ensures that there is no clipping involved.
					if (subtractBaseline)
					{
						FullColumnKey oldKey = m_dataToKey[colData];  //pointless really, only grabbing it
						//for symmetry.
						CachedColumn newCachedCol =
							new CachedColumn(this, colData, colData.NumValidRows, oldKey);
						// Reuses the stored rows as they are, sized by their valid row count,
						// without reading the table again.
						return newCachedCol;
					}
					// For example, 100 valid rows with a table height of 120 and an array of 125
					// are updated in place; a height of 130 does not fit, so a new padded array of
					// 162 is allocated.
					if (colData.NumValidRows <= sourceHeight)
					{
						if (sourceHeight <= colData.Array.Length)
						{
							CachedColumn newCachedCol =
								CreateUpdatedCachedColumn(colData, sourceVec,
								sourceConnectVec, offset);
							return newCachedCol;
						}
						//if it won't fit when padded, repad it.
						repad = true;
					}
					else
					{
						//we happen to have a key that points to
						//a too-recently-modified (ie clipped) column,
						//so just invalidate the old column.
						m_keyToData.Remove(m_tmpColKey);
					}
				}
				// When the table has a baseline, corrected data replaces the raw column and sets
				// the height; the origin offset still applies on top.
				if (hasBaselineColumn)
				{
					BaselineCorrectedData data =
						GetBaselineCorrectedData(table, keyColumn);
					if (data == null)
					{
						throw new ArgumentException("Failed to retrieve column");
					}
					else
					{
						sourceVec = data.DoubleVec;
						sourceConnectVec = data.ConnectVec;
						sourceHeight = sourceVec.Count;
					}
				}
				//otherwise, allocate a new column.
				FullColumnKey colKey = new FullColumnKey(table, keyColumn, options);
				// Padding is requested only when a stored column outgrew its array, on the
				// assumption that it will grow again.
				CachedColumn cachedCol = AllocateColumn(sourceHeight, colKey, repad);

				// Every row is filled from zero, since a recycled array may hold another column's
				// data.
				FillInColumn(cachedCol, 0, sourceVec, sourceConnectVec, offset);
				return cachedCol;
			}
		}
		#endregion

		#region Supporting classes
		/// <summary>
		/// Wraps the free-list node so ColumnWasOccupied can remove the entry in constant time.
		/// </summary>
		internal class HandleFreeEntry
		{
			internal readonly LinkedListNode<GenWeakReference<ColumnData>> Node;
			internal HandleFreeEntry(LinkedListNode<GenWeakReference<ColumnData>> node)
			{
				this.Node = node;
			}
		}
		#endregion
	}
}
