/*
 * Keeps serial number pairs per hardware id in a read-only snapshot, and defines an abstract,
 * remotable configurator that exposes serial numbers, device configs and available units, each
 * with a change event. The event argument and id list types copy their arrays on the way in and
 * out, so edits to one array never show in another; these copies are shallow.
 */
using System;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Core;
using System.Collections.Generic;


namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.Configurator
{
	[Serializable]
	public class SerialNoDatabase : IMiniCalSNDatabase
	{
		/// <summary>
		/// Filled only by the constructor and never modified afterwards, so each instance is a
		/// fixed snapshot.
		/// </summary>
		private Dictionary<MiniCalHardwareId, MiniCalSNs> m_dictionary;
		
		public SerialNoDatabase(Dictionary<MiniCalHardwareId, MiniCalSNs> dictionary)
		{
			m_dictionary = new Dictionary<MiniCalHardwareId, MiniCalSNs>();
			// Copies entry by entry so later changes to the caller's dictionary don't reach this
			// snapshot; a null argument throws.
			foreach (MiniCalHardwareId id in dictionary.Keys)
			{
				m_dictionary.Add(id, dictionary[id]);
			}
		}

		/// <summary>
		/// Returns null for an unknown id, so a missing entry stays distinct from a serial number
		/// of 0.
		/// </summary>
		public int? GetADSN(MiniCalHardwareId id)
		{
			if(!m_dictionary.ContainsKey(id))
				return null;
			return m_dictionary[id].ADSN;
		}

		public int? GetCalorimeterSN(MiniCalHardwareId id)
		{
			if (!m_dictionary.ContainsKey(id))
				return null;
			return m_dictionary[id].CalorimeterSN;
		}

		/// <summary>
		/// Builds a new dictionary on each call; the MiniCalSNs objects are shared with the
		/// snapshot, but their fields are readonly so neither side can change them.
		/// </summary>
		public Dictionary<MiniCalHardwareId, MiniCalSNs> GetDictionaryCopy()
		{
			Dictionary<MiniCalHardwareId, MiniCalSNs> retVal = new Dictionary<MiniCalHardwareId, MiniCalSNs>();
			foreach (MiniCalHardwareId id in m_dictionary.Keys)
			{
				retVal.Add(id, m_dictionary[id]);
			}
			return retVal;
		}

	}


	[Serializable]
	public class MiniCalSNs
	{
		public readonly int ADSN;
		public readonly int CalorimeterSN;

		public MiniCalSNs(int adSN, int calSN)
		{
			ADSN = adSN;
			CalorimeterSN = calSN;
		}
	}



	public abstract class MultiCalConfigurator : MarshalByRefObject, IMultiCalConfigurator
	{
		protected EventDispatcher<SerialNoDatabaseEventArgs> serialNoDatabaseChanged = 
			new EventDispatcher<SerialNoDatabaseEventArgs>();

		protected EventDispatcher<EventArgs> deviceConfigsChanged =
			new EventDispatcher<EventArgs>();

		protected EventDispatcher<MiniCalUnitSetEventArgs> availableUnitsChanged =
			new EventDispatcher<MiniCalUnitSetEventArgs>();

		public EventHandlerCollection<SerialNoDatabaseEventArgs> SerialNoDatabaseChanged
		{
			get { return serialNoDatabaseChanged.Collection; }
		}

		public EventHandlerCollection<EventArgs> DeviceConfigsChanged
		{
			get { return deviceConfigsChanged.Collection; }
		}

		public EventHandlerCollection<MiniCalUnitSetEventArgs> AvailableUnitsChanged
		{
			get { return availableUnitsChanged.Collection; }
		}

		public abstract SerialNoDatabase SerialNoDatabase { get; }

		public abstract MiniCalDeviceConfig[] DeviceConfigs { get; set; }

		public abstract MiniCalUnitOfADs[] AvailableUnits { get; }

		/// <summary>
		/// Returning null gives this remoted object an unlimited lease under .NET Remoting, so it
		/// is not collected while clients still hold references.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}
	}

	[Serializable]
	public class SerialNoDatabaseEventArgs : EventArgs
	{
		public readonly SerialNoDatabase Database;

		public SerialNoDatabaseEventArgs(SerialNoDatabase database)
		{
			Database = database;
		}
	}

	[Serializable]
	public class MiniCalUnitSetEventArgs : EventArgs
	{
		private readonly MiniCalUnitOfADs[] m_units;

		public MiniCalUnitSetEventArgs(MiniCalUnitOfADs[] units)
		{
			// Clone copies the array but not its elements, so later edits to the caller's array
			// don't change the event data; ToArray clones again for the same reason.
			m_units = (MiniCalUnitOfADs[]) units.Clone();
		}

		public int Count
		{
			get { return m_units.Length; }
		}

		public MiniCalUnitOfADs this[int index]
		{
			get { return m_units[index]; }
		}

		public MiniCalUnitOfADs[] ToArray()
		{
			return (MiniCalUnitOfADs[]) m_units.Clone();
		}
	}

	[Serializable]
	public class MiniCalHardwareIdList
	{
		private readonly MiniCalHardwareId[] m_ids;

		public MiniCalHardwareIdList(MiniCalHardwareId[] ids)
		{
			m_ids = (MiniCalHardwareId[]) ids.Clone();
		}

		public int Count
		{
			get { return m_ids.Length; }
		}

		public MiniCalHardwareId this[int index]
		{
			get { return m_ids[index]; }
		}

		/// <summary>
		/// An id without a value matches only an entry without a value; otherwise an entry matches
		/// when both AD and UnitSN are equal, e.g. AD 2 with UnitSN 5 matches an entry holding AD 2
		/// and UnitSN 5.
		/// </summary>
		public bool Contains(MiniCalHardwareId id)
		{
			if (!id.HasValue)
			{
				for (int i = 0; i < m_ids.Length; i++)
				{
					if (!m_ids[i].HasValue)
						return true;
				}
			}
			else
			{
				int ad = (int) id.AD;
				int unitSN = (int) id.UnitSN;
				for (int i = 0; i < m_ids.Length; i++)
				{
					if (m_ids[i].AD == ad && m_ids[i].UnitSN == unitSN)
						return true;
				}
			}
			return false;
		}

		public MiniCalHardwareId[] ToArray()
		{
			return (MiniCalHardwareId[]) m_ids.Clone();
		}
	}
}
