/*
 * Caches a Hart 1522 device's answers so that each value, existence check, history and localized
 * history name reaches the device only once per key. Each method locks the instance, looks in its
 * own Hashtable, and on a miss queries the device and stores what it returns. No shown code
 * removes entries, so they live as long as the cache. PreCache fetches the temperature history in
 * advance.
 */
using System;
using System.Collections;

//additional usings for current projekt, additional using will be added via manual updates.
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.Util;



namespace GaltaVan.LabAssistant.Devices.Implementations.Hart.Thermometers.Hart1522
{
	/// <summary>
	/// Summary description for Hart1522DeviceCache.
	/// </summary>
	internal class Hart1522DeviceCache : DeviceCache
	{
		private Hart1522Device device;

		/// <summary>
		/// Existence results are stored as CBoolean objects, because a missing Hashtable key reads
		/// as null and must not be confused with a stored false.
		/// </summary>
		private Hashtable cachedHasValues = new Hashtable();
		private Hashtable cachedValues = new Hashtable();
		private Hashtable cachedHistories = new Hashtable();
		private Hashtable cachedHistoryLocNames = new Hashtable();

		public Hart1522DeviceCache(Device device) : base(device)
		{
			this.device = (Hart1522Device)device;
		}

		protected override void Start()
		{
			base.Start();
		}
		protected override void Stop()
		{
			base.Stop();
		}


		public Hart1522Device Device
		{
			get {return this.device;}
		}


		public bool HasValue(String path)
		{
			// Locking keeps the miss check and the Add in one step. Otherwise two threads could
			// both miss, and the second Add of the same key would throw ArgumentException.
			lock (this)
			{
				// A path whose value is already cached and non-null exists, so cachedHasValues is
				// not consulted.
				if (this.cachedValues[path] != null)
					return true;

				CBoolean prevHasValue = (CBoolean)this.cachedHasValues[path];
				if (prevHasValue != null)
					return prevHasValue.booleanValue();

				bool hasValue = device.HasValue(path);
				this.cachedHasValues.Add(path, hasValue ? CBoolean.TRUE : CBoolean.FALSE);

				return hasValue;
			}
		}

		public Value GetValue(String path)
		{
			lock (this)
			{
				Value value = (Value)this.cachedValues[path];

				// A null result from the device is stored too; ContainsKey tells it apart from a
				// miss, so Add is never called twice for the same key.
				if (value == null && !this.cachedValues.ContainsKey(path))
				{
					value = device.GetValue(path);
					this.cachedValues.Add(path, value);
				}

				return value;
			}
		}
		
		public TableValue GetHistory(String historyName)
		{
			lock (this)
			{
				TableValue table = (TableValue)this.cachedHistories[historyName];

				if (table == null)
				{
					table = (TableValue)device.GetHistory(historyName);
					this.cachedHistories.Add(historyName, table);
				}

				return table;
			}
		}

		public String GetHistoryLocalizedName(string historyName)
		{
			lock (this)
			{
				// CString wraps the name so that even a null name from the device leaves a
				// non-null entry and is treated as cached.
				CString locName = (CString)this.cachedHistoryLocNames[historyName];

				if (locName == null)
				{
					String locNameStr = device.GetHistoryLocalizedName(historyName);
					locName = new CString(locNameStr);
					this.cachedHistoryLocNames.Add(historyName, locName);
				}

				return locName.String;
			}
		}





		protected override void PreCache()
		{
			// Loads the "temperature" history ahead of use, so the first GetHistory call for it
			// does not go to the device.
			GetHistory("temperature");
		}

		private class CString
		{
			private String str;
			public CString(String str) {this.str = str;}
			public String String { get {return str;}}
		}
	}
}
