/*
 * Orders device caches for display so that a contained device comes after its container and near
 * its siblings. Compare first checks whether either device sits in a container, using
 * ContainedDeviceCacher. Devices with a common first container are ordered by their position in
 * that container's child list. Devices with different containers are ordered by recursively
 * comparing those containers. Otherwise the order falls back to device category and then to name.
 */
using System;
using System.Collections;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices
{
	public class DeviceCacheComparer : IComparer
	{
		private bool ContainerContains(Device[] containerDevices, DeviceCache value)
		{
			for (int i = 0; i < containerDevices.Length; i++)
			{
				if (DeviceCacheManager.GetDeviceCache(containerDevices[i]) == value)
					return true;
			}
			return false;
		}

		public int Compare(DeviceCache d1, DeviceCache d2)
		{
			// Two caches for the same device count as equal before any container lookup.
			if (d1 == d2 || d1.Device == d2.Device)
				return 0;

			var parent1 = ContainedDeviceCacher.GetContainerDevices(d1.Device);
			var parent2 = ContainedDeviceCacher.GetContainerDevices(d2.Device);
			if (parent1.Length >= 1) // d1 is contained in a container
			{
				if (parent2.Length >= 1) // d2 is also contained in a container
				{
					// Only the first container of each device is used. If both children hold the
					// same index, the code falls through to the category and name comparison
					// below.
					if (parent1[0] == parent2[0]) // If both parents are the same,...
					{
						Device[] children = ContainedDeviceCacher.GetContainedDevices(parent1[0]);
						int i1 = ArrayUtilities.IndexOf(children, d1.Device, true);
						int i2 = ArrayUtilities.IndexOf(children, d2.Device, true);
						if (i1 != i2)
						{
							return (i1 < i2) ? -1 : 1;
						}
					}
					else // ...otherwise compare parents.
					{
						return this.Compare(DeviceCacheManager.GetDeviceCache(parent1[0]), DeviceCacheManager.GetDeviceCache(parent2[0]));
					}
				}
				else // d2 is not contained in a container
				{
					// A container sorts before its own children. Example: device A lives in C and
					// d2 is C's cache, so the result is 1 and A follows C. For any other top-level
					// d2, A takes the place of its container C.
					if (ContainerContains(parent1, d2))
						return 1;
					return this.Compare(DeviceCacheManager.GetDeviceCache(parent1[0]), d2);
				}
			}

			else if (parent2.Length >= 1) // d2 is contained in a container
			{
				if (ContainerContains(parent2, d1))
					return -1;
				return this.Compare(d1, DeviceCacheManager.GetDeviceCache(parent2[0]));
			}

			int cat1 = (int)d1.Category;
			int cat2 = (int)d2.Category;
			if (cat1 != cat2)
				return (cat1 < cat2) ? -1 : 1;

			// Reached only when neither device is contained; a lower category value comes first.
			return d1.Name.CompareTo(d2.Name);
		}

		int IComparer.Compare(object x, object y)
		{
			DeviceCache d1 = x as DeviceCache;
			DeviceCache d2 = y as DeviceCache;
			// If either argument is null the result is 0, so null ties with everything.
			if (x != null && y != null)
				return Compare(d1, d2);

			return 0;
		}
	}
}
