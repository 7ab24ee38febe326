/*
 * Caches reads from a TAM3 calorimeter device so that each data path, history or localized history
 * name is asked of the device only once. HasValue, GetValue, GetHistory and
 * GetHistoryLocalizedName share one lock and four Hashtables keyed by path or history name, and
 * this class never removes their entries. PreCache fills these tables ahead of time and must run
 * before CalorimeterType is read. Start and Stop attach and detach device change handlers, which
 * pass the events on from the cache and, for the Peltier regulator flag, also drop the stored
 * state.
 */
using System;
using System.Collections;
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Generic;
using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter
{
	/// <summary>
	/// Summary description for CalorimeterDeviceCache.
	/// </summary>
	public class CalorimeterDeviceCache : DeviceCache
	{
		/// <summary>
		/// Stores a CBoolean per path rather than a bool, so a null lookup result means the device
		/// has not been asked yet.
		/// </summary>
		private Hashtable cachedHasValues = new Hashtable();
		private Hashtable cachedValues = new Hashtable();
		private Hashtable cachedHistories = new Hashtable();
		private Hashtable cachedHistoryLocNames = new Hashtable();

		private TAM3CalorimeterDevice device;

		private bool isPeltierRegulatorEnabled;
		private bool knowPeltierRegulatorEnabled;

		/// <summary>
		/// Set by PreCache, and dereferenced by the CalorimeterType getter, so reading that
		/// property before PreCache has run throws NullReferenceException.
		/// </summary>
		private IntegerValue calorimeterTypeVal;

		public CalorimeterDeviceCache(Device device) : base(device)
		{
			this.device = (TAM3CalorimeterDevice)device;
		}

		protected override void Start()
		{
			base.Start ();
			device.MeasurementTypeChanged.AddMainThread(new EventHandler(Device_MeasurementTypeChanged));
		    device.PeltierRegulatorEnabledChanged.AddMainThread(new EventHandler(Device_PeltierRegulatorEnabledChanged));
		    device.PeltierModeChanged.AddMainThread(new EventHandler(Device_PeltierModeChanged));
		}

		protected override void Stop()
		{
			base.Stop ();
			device.MeasurementTypeChanged.Remove(new EventHandler(Device_MeasurementTypeChanged));
			device.PeltierRegulatorEnabledChanged.Remove(new EventHandler(Device_PeltierRegulatorEnabledChanged));
		    device.PeltierModeChanged.Remove(new EventHandler(Device_PeltierModeChanged));
		}

		public TAM3CalorimeterDevice Device
		{
			get { return device; }
		}

		#region Calorimeter type property

		public CalorimeterType CalorimeterType
		{
			get { return (CalorimeterType)calorimeterTypeVal.GetRaw(); }
			set { device.CalorimeterType = value; }
		}

		#endregion

		#region MeasurementType property

		public TAM3CalorimeterMeasurementType MeasurementType
		{
			get { return device.MeasurementType; }
			set { device.SetMeasurementType(value); }
		}

		public event EventHandler MeasurementTypeChanged;

		private void Device_MeasurementTypeChanged(object source, EventArgs e)
		{
			if(MeasurementTypeChanged != null)
				MeasurementTypeChanged(this, e);
		}

		#endregion

		#region PeltierRegulatorEnabled property

		public bool PeltierRegulatorEnabled
		{
			get
			{
				// The first read after construction, and the first read after each change event,
				// asks the device; later reads return the stored flag.
				if(!knowPeltierRegulatorEnabled)
				{
					isPeltierRegulatorEnabled = device.PeltierRegulatorEnabled;
					knowPeltierRegulatorEnabled = true;
				}

				return isPeltierRegulatorEnabled;
			}
		}

		public event EventHandler PeltierRegulatorEnabledChanged;

		private void Device_PeltierRegulatorEnabledChanged(object source, EventArgs e)
		{
			// The flag is cleared before the event is raised, so a handler that reads
			// PeltierRegulatorEnabled gets the new device value instead of the stale one.
			knowPeltierRegulatorEnabled = false;

			if(PeltierRegulatorEnabledChanged != null)
				PeltierRegulatorEnabledChanged(this, e);
		}
		#endregion

		#region PeltierMode property

		public PeltierMode PeltierMode
		{
			get { return device.PeltierMode; }
			set { device.PeltierMode = value; }
		}

		public event EventHandler PeltierModeChanged;

		private void Device_PeltierModeChanged(object source, EventArgs e)
		{
			if(PeltierModeChanged != null)
				PeltierModeChanged(this, e);
		}

		#endregion
		public bool HasValue(string path)
		{
			lock(this)
			{
				// A path that already has a cached Value is known to exist, so the device is not
				// asked again.
				Value cachedValue = (Value)cachedValues[path];

				if(cachedValue != null)
					return true;

				CBoolean cached = (CBoolean)cachedHasValues[path];

				if(cached != null)
					return cached.booleanValue();

				// The device call runs inside the lock, so callers of any of the four lookup
				// methods wait for it; because the check and the Add happen under the same lock,
				// Add does not meet a key that another thread has just inserted.
				bool val = device.HasValue(path);

				cachedHasValues.Add(path, val ? CBoolean.TRUE : CBoolean.FALSE);

				return val;
			}
		}

		public Value GetValue(string path)
		{
			lock(this)
			{
				Value cached = (Value)cachedValues[path];

				if(cached == null)
				{
					cached = device.GetValue(path);
					cachedValues.Add(path, cached);
				}

				return cached;
			}
		}
		
		public TableValue GetHistory(string historyName)
		{
			lock(this)
			{
				TableValue cached = (TableValue)cachedHistories[historyName];

				if(cached == null)
				{
					cached = device.GetHistory(historyName);
					cachedHistories.Add(historyName, cached);
				}

				return cached;
			}
		}

		public string GetHistoryLocalizedName(string historyName)
		{
			lock(this)
			{
				CString cached = (CString)cachedHistoryLocNames[historyName];

				if(cached == null)
				{
					string name = device.GetHistoryLocalizedName(historyName);
					// Wrapping the name in CString lets a null name from the device still be
					// cached: the wrapper is non-null, so the next call does not query the device
					// again.
					cached = new CString(name);
					cachedHistoryLocNames.Add(historyName, cached);
				}

				return cached.String;
			}
		}

		/// <summary>
		/// Adapts GetHistory to the StringProcessorCallback shape for queued jobs; the result is
		/// discarded because the call is made only to fill the cache.
		/// </summary>
		private void PreGetHistory(string path)
		{
			GetHistory(path);
		}

		private void PreGetValue(string path)
		{
			GetValue(path);
		}

		protected override void PreCache()
		{
			// Fetched synchronously, before any job is queued, because the CalorimeterType getter
			// depends on this field.
			calorimeterTypeVal = (IntegerValue)GetValue("persistentData.publicData.calorimeterType");

			QueuePreCacheJob(new StringProcessorCallback(this.PreGetHistory), "signal");

			// The five state flags are fetched in advance only outside the login domain; the
			// signal history is queued in both cases.
			if(!LabAssistantCore.IsLoginDomain)
			{
				QueuePreCacheJob(new StringProcessorCallback(this.PreGetValue), 
					"volatileData.publicData.stateData.isPerformingHeaterPulse");
				QueuePreCacheJob(new StringProcessorCallback(this.PreGetValue), 
					"volatileData.publicData.stateData.isCalibratingGain");
				QueuePreCacheJob(new StringProcessorCallback(this.PreGetValue), 
					"volatileData.publicData.stateData.isCalibratingRawDyn");
				QueuePreCacheJob(new StringProcessorCallback(this.PreGetValue), 
					"volatileData.publicData.stateData.isCalibratingGainRatio");
				QueuePreCacheJob(new StringProcessorCallback(this.PreGetValue), 
					"volatileData.publicData.stateData.isVacant");
			}

			// Called last so that the jobs queued above are waited on before PreCache returns.
			AwaitJobsInProgress();
		}

		private class CString
		{
			private string str;

			public CString(string str)
			{
				this.str = str;
			}

			public string String
			{
				get { return str; }
			}
		}
	}
}
