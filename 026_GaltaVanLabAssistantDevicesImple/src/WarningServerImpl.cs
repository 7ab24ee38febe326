/*
 * Serves a list of warnings that is stored as data sets (time, level, message) in a shared
 * VectorValue. Add merges entries by their (level, message) key, using an index map kept beside a
 * cached array. Listing requires view permission, and removing requires advanced-settings
 * permission. Each change to the vector triggers the IdleExecutor, which runs BroadcastUpdate to
 * rebuild the cache and send ListChanged, and also WarningAdded when one is pending. The vector
 * lock is always taken before m_listSyncRoot.
 */
using System;
using System.Collections.Generic;
using GaltaVan.DataSets;
using GaltaVan.Diagnostics;
using GaltaVan.LabAssistant.Analysis.TableAlgebra;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.LabAssistant.ServerCore;
using GaltaVan.Util;

// Implemetations of Renbenex.Tam3 specific server classes

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3 {
	public class WarningServerImpl : WarningServer, IDisposable {
		private readonly VectorValue m_warningList;
		private readonly object m_listSyncRoot = new object();
		private readonly ServerDevice m_serverDevice;
		private readonly Device m_device;

		/// <summary>
		/// Maps each (level, message) pair to its position in m_warningList. UpdateList rebuilds it
		/// and Add extends it.
		/// </summary>
		private Dictionary<EntryKey, int> m_entryIndices = new Dictionary<EntryKey, int>();
		/// <summary>
		/// Snapshot read by the List getter. UpdateList replaces it whole rather than editing it.
		/// </summary>
		private WarningEntry[] m_cachedListArray;
		/// <summary>
		/// Add sets this for levels of Warning and above. BroadcastUpdate consumes it to send a
		/// single WarningAdded notice.
		/// </summary>
		private bool m_pendingAddReport;
		private readonly IdleExecutor m_idleUpdater;

		public WarningServerImpl(VectorValue warningList, ServerDevice serverDevice, Device device)
		{
			m_warningList = warningList;
			m_serverDevice = serverDevice;
			m_device = device;
			m_idleUpdater = new IdleExecutor(BroadcastUpdate);

			m_warningList.ValueChanged.Add(warningList_ValueChanged);
			ServerSponsoredMbrObject.AddSponsorTo(this);
			// Builds the initial cache so that List has an array before any change event arrives.
			UpdateList();
		}

		#region IDisposable Members

		public void Dispose() {
			m_warningList.ValueChanged.Remove(warningList_ValueChanged);
			ServerSponsoredMbrObject.RemoveSponsorFrom(this);
		}

		#endregion

		private void DemandChangeAdvancedSettings()
		{
			if (!m_device.CanChangeAdvancedSettings()) {
				string message = "The current user does not have permission to advanced change settings on this device";
				m_serverDevice.SecurityLogger.Error(message);
				throw new System.UnauthorizedAccessException(message);
			}
		}


		private void DemandView()
		{
			if (!m_device.CanViewDevice()) {
				string message = "The current user does not have permission to view this device.";
				m_serverDevice.SecurityLogger.Error(message);
				throw new System.UnauthorizedAccessException(message);
			}
		}

		public override WarningEntry[] List
		{
			get
			{
				DemandView();
				// Returns a clone so callers cannot alter the cached array.
				return (WarningEntry[])m_cachedListArray.Clone();
			}
		}

		private void UpdateList()
		{
			// The vector lock comes before m_listSyncRoot, the same order Add uses.
			using (AcquiredLock lck = m_warningList.Lock(LockType.READ)) {
				lock (m_listSyncRoot) {
					m_entryIndices.Clear();

					int count = m_warningList.Count;
					WarningEntry[] res = new WarningEntry[count];

					for (int i = 0; i < count; ++i) {
						DataSet dset = (DataSet)m_warningList[i];

						AbsTime time = dset.GetTime("time");
						LogLevel logLevel = (LogLevel)dset.getRawInteger("level");
						string message = dset.getString("message");

						res[i] = new WarningEntry(time, logLevel, message);
						// Each (level, message) pair must appear only once in the list, because
						// Dictionary.Add throws on a repeated key.
						m_entryIndices.Add(new EntryKey(logLevel, message), i);
					}

					m_cachedListArray = res;
				}
			}
		}

		internal void Add(LogLevel logLevel, string message)
		{
			WarningEntry warning = new WarningEntry(AbsTime.Now, logLevel, message);
			using (AcquiredLock lck = m_warningList.lockNonRecursive(LockType.WRITE)) {
				EntryKey key = new EntryKey(logLevel, message);

				lock (m_listSyncRoot) {
					int pos = 0;
					
					// A duplicate (level, message) is not appended again. The existing entry only
					// takes the new time.
					if (m_entryIndices.TryGetValue(key, out pos)) {
						DataSet dset = (DataSet)m_warningList[pos];
						dset.SetTime("time", warning.Time);
					}
					else {
						DataSet dset = new DataSet();
						dset.SetTime("time", warning.Time);
						dset.setInteger("level", (int)warning.LogLevel);
						dset.setString("message", warning.Message);

						// The new index is the count before appending. For example, with 3 entries
						// the new one gets index 3.
						pos = m_warningList.Count;
						this.m_warningList.Add(dset);
						this.m_entryIndices.Add(key, pos);
					}

					// Only levels of Warning and above request a WarningAdded notice. Lower levels
					// still change the list.
					if (warning.LogLevel >= LogLevel.Warning)
						m_pendingAddReport = true;
				}
			}

			// Reported after both locks have been released.
			m_serverDevice.ActionSuccess(string.Format("Warning added: Level:{0} \"{1}\"", warning.LogLevel, warning.Message));
		}

		public override void Remove(WarningEntry warningEntry)
		{
			DemandChangeAdvancedSettings();
			
			bool removed = false;

			using(AcquiredLock lck = m_warningList.lockNonRecursive(LockType.WRITE)) {
							
				// The loop walks backward so that RemoveAt(i) does not shift entries still to be
				// visited. Every matching entry is removed, not just the first.
				int i = m_warningList.Count;
				while(--i >= 0) {
					DataSet dset = (DataSet)m_warningList[i];
					
					string message = dset.getString("message");
					if(message != warningEntry.Message)
						continue;

					LogLevel logLevel = (LogLevel)dset.getRawInteger("level");
					if(logLevel != warningEntry.LogLevel)
						continue;

					m_warningList.RemoveAt(i);
					removed = true;
				} // While
				// Removal shifts later entries down, so the index map is rebuilt before the write
				// lock is released.
				if(removed)
					UpdateList();
			}

			if (removed) {
				m_serverDevice.ActionSuccess(string.Format("Warning removed: Level:{0} \"{1}\"", warningEntry.LogLevel, warningEntry.Message));
			}
			else {
				m_serverDevice.ActionFailure(string.Format("Failed to remove warning: Level:{0} \"{1}\"", warningEntry.LogLevel, warningEntry.Message));
			}
		}

		public override void RemoveAll()
		{
			DemandChangeAdvancedSettings();

			// The index map is rebuilt while the write lock is still held, so an Add that follows
			// finds no index into the emptied list. Notices are sent when the change event
			// triggers BroadcastUpdate.
			using (m_warningList.lockNonRecursive(LockType.WRITE)) {
				m_warningList.Clear();
				UpdateList();
			}
			m_serverDevice.ActionSuccess(string.Format("All warnings removed"));
		}

		private void BroadcastUpdate() {
			bool pendingReport;
			// The read lock shuts out Add's write lock, so a report that Add sets cannot slip in
			// between reading the flag and clearing it. Notices go out after the lock is released.
			using (m_warningList.lockNonRecursive(LockType.READ)) {
				UpdateList();
				pendingReport = m_pendingAddReport;
				m_pendingAddReport = false;
			}

			Notify_ListChanged();
			if(pendingReport)
				Notify_WarningAdded();
		}

		private void warningList_ValueChanged(object sender, ValueChangedEventArgs e) {
			// This only schedules work. The cache and the notices catch up later, when
			// BroadcastUpdate runs.
			m_idleUpdater.TrigExecution();
		}

		private class EntryKey {
			private LogLevel m_logLevel;
			private string m_message;

			internal EntryKey(LogLevel logLevel, string message) {
				this.m_logLevel = logLevel;
				this.m_message = message;
			}

			public override bool Equals(object obj) {
				if (!(obj is EntryKey))
					return false;

				EntryKey key = (EntryKey)obj;
				if (key.m_logLevel != this.m_logLevel)
					return false;

				if (key.m_message != this.m_message)
					return false;

				return true;
			}

			public override int GetHashCode() {
				// Equal keys give equal sums, because both parts come from the fields that Equals
				// compares.
				return m_message.GetHashCode() + m_logLevel.GetHashCode();
			}
		}
	}


}
