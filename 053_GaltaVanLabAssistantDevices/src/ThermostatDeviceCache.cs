using System;
using System.Collections;

using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat;

namespace GaltaVan.LabAssistant.Devices
{
	/// <summary>
	/// The client's cache of a TAM III thermostat (and of the TAM4 thermostat built on it): its
	/// values, histories and their localized names are fetched from the device once per path, and
	/// whether its vacuum pump runs once per change that the device reports.
	/// </summary>
	public class ThermostatDeviceCache : DeviceCache
	{
		private TAM3ThermostatDevice device;

		private Hashtable cachedHasValues = new Hashtable();
		private Hashtable cachedValues = new Hashtable();
		private Hashtable cachedHistories = new Hashtable();
		private Hashtable cachedHistoryLocNames = new Hashtable();

		private bool vacuumPumpActive;
		private bool knowVacuumPumpActive;

		public ThermostatDeviceCache(Device device) : base(device)
		{
			this.device = (TAM3ThermostatDevice)device;
		}

		protected override void Start()
		{
			base.Start();
			device.VacuumPumpActiveChanged.AddMainThread(new EventHandler(Device_VacuumPumpActiveChanged));
		}

		protected override void Stop()
		{
			base.Stop();
			device.VacuumPumpActiveChanged.Remove(new EventHandler(Device_VacuumPumpActiveChanged));
		}

		public bool HasValue(string path)
		{
			lock(this)
			{
				if(cachedValues[path] != null)
					return true;

				CBoolean cached = (CBoolean)cachedHasValues[path];
				if(cached != null)
					return cached.booleanValue();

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
				// Held in an array of one, so that a null name is cached too.
				string[] cached = (string[])cachedHistoryLocNames[historyName];
				if(cached == null)
				{
					cached = new string[] { device.GetHistoryLocalizedName(historyName) };
					cachedHistoryLocNames.Add(historyName, cached);
				}
				return cached[0];
			}
		}

		/// <summary>
		/// Whether the temperature is within the range that the thermostat can be set to.
		/// </summary>
		public bool IsTemperatureValid(double temperature)
		{
			return device.IsTemperatureValid(temperature);
		}

		public bool VacuumPumpActive
		{
			get
			{
				// Read from the device once, and again after each change it reports.
				if(!knowVacuumPumpActive)
				{
					vacuumPumpActive = device.VacuumPumpActive;
					knowVacuumPumpActive = true;
				}
				return vacuumPumpActive;
			}
		}

		public event EventHandler VacuumPumpActiveChanged;

		private void Device_VacuumPumpActiveChanged(object source, EventArgs e)
		{
			knowVacuumPumpActive = false;

			if(VacuumPumpActiveChanged != null)
				VacuumPumpActiveChanged(this, e);
		}

		private void PreGetHistory(string path)
		{
			GetHistory(path);
		}

		protected override void PreCache()
		{
			QueuePreCacheJob(new StringProcessorCallback(this.PreGetHistory), "temperature");
			AwaitJobsInProgress();
		}
	}
}
