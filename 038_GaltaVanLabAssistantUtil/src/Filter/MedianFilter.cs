/*
 * Returns the median of the last windowWidth values passed to filter or filterAbsolute, whose time
 * arguments are not used. Each value lives once in a sorted linked list and once in a FIFO queue
 * of the same entries, so the oldest value can be unlinked in order of arrival.
 */
using System.Collections.Generic;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Util.Filter
{
	public class MedianFilter : Filter
	{
		private class Data
		{
			internal double m_value;
		}

		private readonly int m_windowWidth;
		private LinkedList m_sortedEntries = new LinkedList(true);
		private Queue<LinkedListEntry> m_window = new Queue<LinkedListEntry>();

		public MedianFilter(int windowWidth)
		{
			m_windowWidth = windowWidth;
		}

		private void Input(double value) 
		{
			Data data;

			// Once the window is full, the oldest entry's Data object is reused to hold the new
			// value.
			if (m_window.Count >= m_windowWidth)
			{
				LinkedListEntry oldEntry = m_window.Dequeue();
				data = (Data) oldEntry.Value;

				m_sortedEntries.Remove(oldEntry);
				m_sortedEntries.Deallocate(oldEntry);
			}
			else
			{
				data = new Data();
			}
			data.m_value = value;

			LinkedListEntry cp;
			// The insertion point is found by a linear scan, and a new value goes before any
			// existing equal values.
			for (cp = m_sortedEntries.Head; cp != null; cp = cp.Next) 
			{
				Data compData = (Data) cp.Value;
				if (compData.m_value >= value) 
				{
					break;
				}
			}

			LinkedListEntry entry;
			if (cp == null)
			{
				entry = m_sortedEntries.AddLast(data);
			}
			else
			{
				entry = m_sortedEntries.AddBefore(data, cp);
			}

			m_window.Enqueue(entry);
		}

		public double Get() 
		{
			if (m_sortedEntries.Count == 0)
			{
				return double.NaN;
			}

			// Count/2 picks the upper middle value for even counts: 1, 3, 5, 7 gives index 2,
			// value 5. An empty list returns NaN instead.
			int medianIndex = m_sortedEntries.Count / 2;

			LinkedListEntry median = m_sortedEntries.Head;
			int i;
			for (i = 0; i < medianIndex; i++)
			{
				median = median.Next;
			}

			Data medianData = (Data) median.Value;
			
			return medianData.m_value;
		}

		public double filter(double value, double deltaTime) 
		{
			Input(value);
			return Get();
		}
		
		public double filterAbsolute(double value, double absoluteTime) 
		{
			Input(value);
			return Get();
		}

		public void shift(double delta)
		{
			// Adding the same delta to every stored value keeps the list sorted.
			for (LinkedListEntry cp = m_sortedEntries.Head; cp != null; cp = cp.Next) 
			{
				Data data = (Data) cp.Value;
				data.m_value += delta;
			}

		}
		public void resetFilter() 
		{
			m_sortedEntries = new LinkedList();
			m_window.Clear();
		}
	}

}
