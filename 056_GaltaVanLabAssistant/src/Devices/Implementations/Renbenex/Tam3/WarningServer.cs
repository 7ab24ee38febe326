#region using
 using System;

using GaltaVan;
using GaltaVan.Util;
using GaltaVan.Logging;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Data;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.RemoteExec.Impl;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat;
using GaltaVan.DataSets;
#endregion

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3
{
	/// <summary>
	/// Abstract class for the WarningServer, which holds the warning history
	/// for this TAM3 and allows other objects to watch for newly added warnings.
	/// </summary>
	public abstract class WarningServer : ServerSponsoredMbrObject
	{
        /// <summary>
        /// Raised only by Notify_WarningAdded in a subclass; the base never fires it by itself.
        /// </summary>
        private readonly EventDispatcher m_warningAdded = new EventDispatcher();
		/// <summary>
        /// Get the WarningAdded EventHandlerCollection belonging to this instance
        /// which other objects may add event handlers to.  Dispatched after a new
        /// warning was added to the end of the warning History.
        /// </summary>
		
        public EventHandlerCollection WarningAdded { get { return m_warningAdded.Collection; } }

        private readonly EventDispatcher m_listChanged = new EventDispatcher();
        /// <summary>
        /// Separate from WarningAdded, so observers that only want new entries are not woken by
        /// removals.
        /// </summary>
        public EventHandlerCollection ListChanged { get { return m_listChanged.Collection; } }

        /// <summary>
        /// Get an array containing all warnings which the WarningServer keeps.
        /// </summary>
		public abstract WarningEntry[] List
		{
			get;
		}

        public abstract void Remove(WarningEntry entry);

        public abstract void RemoveAll();

        protected void Notify_WarningAdded()
        {
            m_warningAdded.Invoke(this, EventArgs.Empty);
        }

        protected void Notify_ListChanged()
        {
            m_listChanged.Invoke(this, EventArgs.Empty);
        }
	}

	/// <summary>Contains one warning entry (read-only).</summary>
	[Serializable]
    public struct WarningEntry
    {
        /// <summary>
        /// All fields are readonly, so an entry cannot change after it is created; a copy returned
        /// from List is a snapshot.
        /// </summary>
        public readonly AbsTime Time;
        public readonly LogLevel LogLevel;
        public readonly string Message;
        public WarningEntry(AbsTime time, LogLevel logLevel,
            string message)
        {
            this.Time = time;
            this.LogLevel = logLevel;
            this.Message = message;
        }
    }
}
