/*
 * Cached column arrays shared by reference-counted users and handed out by a ColumnCacheManager.
 * While unused, the column is registered in the owner's free list through the handle in
 * m_freeEntry. The first AddUser reports it occupied under the user's key, and the last RemoveUser
 * frees it again. Counts change only under the owner's SyncRoot.
 */
using System;
using GaltaVan.DataSets;
using GaltaVan.DataSets.Schema;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra
{
	class ColumnData
	{
		readonly ColumnCacheManager m_owner;
		internal readonly double[] Array;
		internal readonly int[] ConnectArray;
		int m_numUsers;
		ColumnCacheManager.HandleFreeEntry m_freeEntry;
		/// <summary>
		/// Largest Count among current users; reset to 0 once the column is free.
		/// </summary>
		int m_numValidRows;

		internal ColumnData(ColumnCacheManager owner, double[] array, int[] connectArray)
		{
			m_owner = owner;
			Array = array;
			ConnectArray = connectArray;

			m_freeEntry = m_owner.RegisterFreeColumn(this);
		}

		public double[] InternalArray
		{
			get { return Array; }
		}

		internal int NumValidRows
		{
			get { return m_numValidRows; }
		}

		internal void NotifySourceChanged(SourceColumnChangeType changeType)
		{
			
		}

		public int[] InternalConnectArray
		{
			get { return ConnectArray; }
		}


		internal bool IsUsed
		{
			get
			{
				return m_numUsers > 0;
			}
		}


		internal void AddUser(CachedColumn cachedColumn)
		{
			lock (m_owner.SyncRoot)
			{
				// Only the transition from zero users reports occupation and drops the free
				// handle.
				bool wasFree = !IsUsed;
				m_numUsers++;
				ColumnCacheManager.FullColumnKey key = cachedColumn.ColumnKey;
				if (wasFree)
				{
					m_owner.ColumnWasOccupied(this, m_freeEntry, key);
					m_freeEntry = null;
				}
				m_numValidRows = Math.Max(m_numValidRows, cachedColumn.Count);
			}
		}

		internal void RemoveUser()
		{
			lock (m_owner.SyncRoot)
			{
				m_numUsers--;
				// The last user leaving re-registers the column as free and keeps the new handle.
				if (m_numUsers == 0)
				{
					m_freeEntry = m_owner.ColumnWasFreed(this);
					m_numValidRows = 0;
				}
			}
		}
	}
}
