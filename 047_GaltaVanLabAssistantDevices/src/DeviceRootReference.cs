/*
 * Wraps one Device as a data-set root reference, so data paths can read the device's name, values
 * and localized paths through it. GetRootReference reuses the wrapper already registered with
 * RootReferenceManager for that device and only creates and registers one when none is found.
 * Values come from a cache supplied by the static ValueCacheManager when one is set, otherwise
 * straight from the device. Non-fatal device failures are rethrown as
 * RootReferenceInvalidException.
 */
using System;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Util;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices
{
	//  ---------------------------------DeviceRootReference-------------------------
	/// <summary>	An implementation of RootReference used in DataPathDescription to wrap Device instances.
	/// </summary>
	/// <remarks>	Only one such object should exist for each device, 
	/// 			since DataPathDescription.equals returns true only when two
	/// 			RootReferences are identical </remarks>
	//-----------------------------------------------------------------------------

	public class DeviceRootReference : GaltaVan.DataSets.RootReference
	{
		/// <summary>
		/// Shared by every instance; replacing it takes effect in each instance on its next
		/// GetValue call.
		/// </summary>
		private static IDeviceValueCacheManager valueCacheManager;

		private GaltaVan.LabAssistant.Devices.Device device;
		private DataSets.IValueCache valueCache;
		/// <summary>
		/// Records which manager produced valueCache, so GetValue can tell that the static manager
		/// has been replaced and fetch a new cache.
		/// </summary>
		private IDeviceValueCacheManager valueCacheSource;

		private EventDispatcher nameChanged = new EventDispatcher();
		public override EventHandlerCollection NameChanged
		{
			get { return nameChanged.Collection; }
		}

		private EventDispatcher valuesChanged = new EventDispatcher();
		public override EventHandlerCollection ValuesChanged
		{
			get { return valuesChanged.Collection; }
		}

		internal DeviceRootReference(GaltaVan.LabAssistant.Devices.Device device)
		{
			this.device = device;
			// If no manager is set yet, valueCache stays null and GetValue reads from the device
			// directly.
			this.valueCacheSource = valueCacheManager;
			if (valueCacheSource != null)
			{
				valueCache = valueCacheSource.GetValueCache(device);
			}
		}


		public override int ValuesChangeCount
		{
			get { return 0; }
		}

		public static DeviceRootReference GetRootReference(Device device)
		{
			if (device == null)
			{
				throw new ArgumentNullException("device");
			}

			// Holding the manager's lock across both the search and the add means two threads
			// asking for the same device cannot each register their own wrapper.
			lock (GaltaVan.DataSets.RootReferenceManager.SyncRoot)
			{
				foreach (GaltaVan.DataSets.RootReference rr in GaltaVan.DataSets.RootReferenceManager.GetRootReferences())
				{
					DeviceRootReference drr = rr as DeviceRootReference;
					if (drr != null && drr.device == device)
					{
						return drr;
					}
				}

				DeviceRootReference drr2 = new DeviceRootReference(device);
				GaltaVan.DataSets.RootReferenceManager.AddRootReference(drr2);
				return drr2;
			}
		}

		public static IDeviceValueCacheManager ValueCacheManager
		{
			get { return valueCacheManager; }
			set { valueCacheManager = value; }
		}

		public override string Name
		{
			get
			{
				try
				{
					return device.Name;
				}
				catch (Exception ex)
				{
					// Fatal exceptions propagate unchanged; anything else is wrapped so callers
					// treat this root reference as invalid.
					if (ExceptionManager.IsFatalException(ex)) throw;
					throw new GaltaVan.DataSets.RootReferenceInvalidException("Failed to retrieve device name.", ex);
				}
			}
		}

		public override GaltaVan.DataSets.Value GetValue(string path)
		{
			// Reference comparison. If a manager is set after construction, the first call fetches
			// its cache. If the manager is set back to null, the cache is dropped and values come
			// from the device.
			if (this.valueCacheSource != valueCacheManager)
			{
				valueCacheSource = valueCacheManager;
				valueCache = valueCacheSource != null ? valueCacheSource.GetValueCache(device) : null;
			}

			// Reading the field once means the null check and the lookup use the same cache, even
			// if another thread swaps valueCache in between.
			DataSets.IValueCache cache = valueCache;
			if (cache != null)
				return cache.GetValue(path);

			try
			{
				return device.GetPublicValue(path);
			}
			catch (Exception ex)
			{
				if (ExceptionManager.IsFatalException(ex)) throw;
				throw new GaltaVan.DataSets.RootReferenceInvalidException("Failed to retrieve device value.", ex);
			}
		}

		public override string GetLocalizedPath(string path)
		{
			try
			{
				return device.GetPublicLocalizedPath(path);
			}
			catch (Exception ex)
			{
				if (ExceptionManager.IsFatalException(ex)) throw;
				throw new GaltaVan.DataSets.RootReferenceInvalidException("Failed to retrieve localized value path from device.", ex);
			}
		}

		public override GaltaVan.DataSets.LocalizedPath[] GetValuePaths(GaltaVan.DataSets.IDataSetFilter filter, bool recurse, bool onlyIncludeLocalizedValues)
		{
			try
			{
				return device.GetPublicValuePaths(filter, recurse, onlyIncludeLocalizedValues);
			}
			catch (Exception ex)
			{
				if (ExceptionManager.IsFatalException(ex)) throw;
				throw new GaltaVan.DataSets.RootReferenceInvalidException("Failed to retrieve device value paths.", ex);
			}
		}

		public override AbsTime TimeOrigin
		{
			get
			{
				// The origin is the application's start time, the same for every device.
				return AbsTime.FromDouble(LabAssistantCore.ApplicationStartTime);
			}
		}

		public Device getDevice()
		{
			return device;
		}

		public override bool IsTracking
		{
			get { return false; }
		}

		/// <summary>
		/// Tracking is not supported, so both tracking calls return this same object and IsTracking
		/// stays false.
		/// </summary>
		public override GaltaVan.DataSets.RootReference StartTracking()
		{
			return this;
			// No-op for now
		}

		public override GaltaVan.DataSets.RootReference StopTracking()
		{
			return this;
			// No-op for now
		}
	}
	
}
