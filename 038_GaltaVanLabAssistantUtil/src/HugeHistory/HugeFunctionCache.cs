/*
 * Per-function memo of value and range slots read through a HugeHistoryReader. Each handle carries
 * its own cache, and BeginAccess just returns it. Slots are read lazily on first request and kept
 * until EndAccess, Flush or UnregisterFunction clears them. A static list, locked on itself,
 * records the registered handles.
 */
using System.Collections.Generic;

namespace GaltaVan.LabAssistant.Util.HugeHistory
{
	/// <summary>
	/// The measurement cache of the history functions: the value and range slots that a function
	/// reads between BeginAccess and EndAccess are read from its file once and kept until the
	/// access ends or the function's data are flushed.
	/// </summary>
	public class HugeFunctionCache
	{
		private static readonly List<HugeFunctionHandle> handles = new List<HugeFunctionHandle>();

		private readonly HugeHistoryReader reader;
		private readonly Dictionary<int, ValueSlot> values = new Dictionary<int, ValueSlot>();
		private readonly Dictionary<long, RangeSlot> ranges = new Dictionary<long, RangeSlot>();

		internal HugeFunctionCache(HugeHistoryReader reader)
		{
			this.reader = reader;
		}

		public static HugeFunctionHandle RegisterFunction(HugeHistoryFunction function, HugeHistoryReader reader)
		{
			HugeFunctionHandle handle = new HugeFunctionHandle(function, reader);
			// The list is locked on itself, so registration is safe to call from several threads.
			lock (handles)
				handles.Add(handle);
			return handle;
		}

		public static void UnregisterFunction(HugeFunctionHandle handle)
		{
			lock (handles)
				handles.Remove(handle);
			Flush(handle);
		}

		public static void Flush(HugeFunctionHandle handle)
		{
			handle.cache.Clear();
		}

		public static HugeFunctionCache BeginAccess(HugeFunctionHandle handle)
		{
			// No reading happens here. Slots load on first request.
			return handle.cache;
		}

		public static void EndAccess(HugeFunctionHandle handle)
		{
			handle.cache.Clear();
		}

		private void Clear()
		{
			// Uses the same lock as the getters, so a clear cannot interleave with a
			// read-and-store.
			lock (this)
			{
				values.Clear();
				ranges.Clear();
			}
		}

		public ValueSlot GetValueSlot(int number)
		{
			lock (this)
			{
				ValueSlot slot;
				// Only the first request for a number reads from the reader, and later ones return
				// the stored slot. The read happens inside the lock, so other callers on this
				// cache wait for it.
				if (!values.TryGetValue(number, out slot))
				{
					slot = reader.ReadValueSlot(number);
					values[number] = slot;
				}
				return slot;
			}
		}

		public double GetValue(int number)
		{
			return GetValueSlot(number).val;
		}

		public RangeSlot GetRangeSlot(int reduction, int number)
		{
			// Packs the reduction into the high 32 bits and the number into the low 32. The uint
			// cast stops a negative number from sign-extending over the reduction. For example,
			// reduction 2 and number 5 give 0x0000000200000005, and number -1 fills only the low
			// 32 bits.
			long key = ((long)reduction << 32) | (uint)number;
			lock (this)
			{
				RangeSlot slot;
				if (!ranges.TryGetValue(key, out slot))
				{
					slot = reader.ReadRangeSlot(reduction, number);
					ranges[key] = slot;
				}
				return slot;
			}
		}

		public SimpleRange GetRange(int reduction, int number)
		{
			return GetRangeSlot(reduction, number).singleRange.range;
		}
	}
}
