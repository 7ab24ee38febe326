/*
 * Caches answers from an HP34970Device, so that values, has-value checks, history keys, histories
 * and localized history names, once found, are served from memory. Each lookup takes the lock on
 * this object and checks its Hashtable; on a miss it asks the device and stores the result. Start
 * subscribes to the device's HistorySetChanged event, and Stop removes the handler. When the event
 * fires, every history cache is dropped, the cached public value of each channel path is removed,
 * and the event is passed on to this cache's own listeners.
 */
using System;
using System.Collections;

using GaltaVan.Util;
using GaltaVan.DataSets;

using GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters.HP34970a;

namespace GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters.HP34970a
{
	/// <summary>
	/// Summary description for HP34970DeviceCache.
	/// </summary>
	internal class HP34970DeviceCache : DeviceCache
	{
		/// <summary>
		/// Wraps a string so that a null localized name can still be cached; a raw null entry would
		/// read back the same as a miss.
		/// </summary>
		private class CString
		{
			string str;

			public CString(string str)
			{
				this.str = str;
			}

			public string String
			{
				get
				{
					return str;
				}
			}
		}

		private HP34970Device device;


		/// <summary>
		/// Maps a path to a CBoolean and keeps both true and false answers, unlike cachedValues,
		/// which skips null results.
		/// </summary>
		private Hashtable cachedHasValues = new Hashtable();
		private Hashtable cachedValues = new Hashtable();
		private string[] cachedHistoryKeys;
		private Hashtable
			cachedHistories = new Hashtable(),
			cachedHistoryLocNames = new Hashtable();

		public HP34970DeviceCache(Device device) : base(device)
		{
			this.device = (HP34970Device) device;
		}

		override protected void Start()
		{
			base.Start();
			device.HistorySetChanged.AddMainThread(new EventHandler(Device_HistorySetChanged));
		}

		override protected void Stop()
		{
			base.Stop();
			device.HistorySetChanged.Remove(new EventHandler(Device_HistorySetChanged));
		}

		public HP34970Device Device
		{
			get
			{
				return device;
			}
		}

		/// <summary>
		/// Caches the device's answer per path. A path with a cached value reports true without
		/// asking the device.
		/// </summary>
		public bool HasValue(string path)
		{
			lock (this)
			{
				// A path with a cached Value counts as having a value without consulting
				// cachedHasValues.
				if (cachedValues[path] != null)  return true;
				CBoolean res = (CBoolean) cachedHasValues[path];
				if(res != null) return res.booleanValue();

				bool hasValue = device.HasValue(path);
    
				cachedHasValues.Add(path, hasValue ? CBoolean.TRUE : CBoolean.FALSE);
				return hasValue;
			}
		}

		public Value GetValue(string path)
		{
			lock (this)
			{
				Value res = (Value) cachedValues[path];
				if(res == null)
				{
					res = device.GetValue(path);
					// Null results are not stored, so a path with no value is asked of the device
					// again on every call.
					if(res != null) cachedValues.Add(path, res);
				}
				return res;
			}
		}
		public string[] GetHistoryKeys()
		{
			lock (this)
			{
				// The same array is returned to every caller until the history set changes.
				if(cachedHistoryKeys == null)
				{
					cachedHistoryKeys = device.GetHistoryKeys();
				}
				return cachedHistoryKeys;
			}
		}

		public TableValue GetHistory(string historyName)
		{
			lock (this)
			{
				TableValue tbl = (TableValue) cachedHistories[historyName];
				if (tbl == null)
				{
					tbl = device.GetHistory(historyName);
					if (tbl != null) cachedHistories.Add(historyName, tbl);
				}
				return tbl;
			}
		}

		public string GetHistoryLocalizedName(string historyName)
		{
			lock (this)
			{
				CString  cstr = (CString) cachedHistoryLocNames[historyName];
				if (cstr == null)
				{
					string name = device.GetHistoryLocalizedName(historyName);
					cstr = new CString(name);
					cachedHistoryLocNames.Add(historyName, cstr);
				}
				return cstr.String;
			}
		}	

		override protected void PreCache()
		{
		}

		private void Device_HistorySetChanged(object source, EventArgs e)
		{
			lock (this)
			{
				cachedHistoryKeys = null;
				cachedHistories.Clear();
				cachedHistoryLocNames.Clear();

				int numChannels = device.NumChannels;
				for(int inx = 0; inx < numChannels; inx++)
				{
					// Channel paths are numbered from 101: channel 0 is "<101>" and channel 2 is
					// "<103>".
					string path = "<" + (101 + inx) + ">";
					RemoveCachedPublicValue(path);					
				}
			}
			// Listeners are raised outside the lock, after every cache above is cleared.
			if(HistorySetChanged != null)
			{
				HistorySetChanged(this,e);
			}
		}

		public event EventHandler HistorySetChanged;
	}
}
