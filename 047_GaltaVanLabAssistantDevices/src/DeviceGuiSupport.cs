using System;
using System.Collections;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices
{

	//  -------------------HistoryDescription----------------------------
	/// <summary>
	/// Description of a history of a device, with info about wheather its complete/expired,
	/// and some info about around which values it is interesting.
	/// 
	/// In general, a history of a device knows when the device behaviour changes.
	/// </summary>
	//------------------------------------------------------------------
	// <lock-free>
	
	public class HistoryDescription {

		private string key;
		private string name;

		/// <summary>
		/// Makes a history description
		/// </summary>
		public HistoryDescription(string key, string name) {
			this.key = key;
			this.name = name;
		}

		public string Key {
			get {return key;}
		}
		
		public string Name {
			get {return name;}
		}
		
	}

	/// <summary>
	/// Description of DeviceSorter.
	/// </summary>
	public class DeviceSorter{
		/// <summary>
		/// Sorts a copy and leaves the caller's array untouched.
		/// </summary>
		public static Device[] sortDevices(Device[] devices)
		{
			Device[] r = (Device[])devices.Clone();
			Array.Sort(r, new DeviceComparer());
			return r;
		}
	}
	/// <summary>
	/// Description of CompositeDeviceComparer.
	/// </summary>
	public class DeviceComparer: IComparer{
		// the comparer is voodoo, after a childish effort to make a total order.
		
		public int Compare(Device d1, Device d2) {
			if (d1 == d2)
				return 0;

			Device[] dev1 = ContainedDeviceCacher.GetContainerDevices(d1);
			Device[] dev2 = ContainedDeviceCacher.GetContainerDevices(d2);
			if (dev1.Length >= 1)
			{
				if (dev2.Length >= 1)
				{
					// When both positions are equal, comparison falls through to the category and
					// name rules.
					if (dev1[0] == dev2[0])
					{
						Device[] devs = ContainedDeviceCacher.GetContainedDevices(dev1[0]);
						int j = ArrayUtilities.IndexOf(devs, d1, true);
						int i = ArrayUtilities.IndexOf(devs, d2, true);
						if (i != j)
							return (j < i) ? -1 : 1;
					}
					else return Compare(dev1[0], dev2[0]);
				}
				else
				{
					// if dev2 is a container of dev1, then dev2 < dev1
					if (ArrayUtilities.Contains(dev1, d2))
						return 1;
					// if the container of d1 is less than d2, then so is d1 itself
					return Compare(dev1[0], d2);
				}
			}
			if (dev2.Length >= 1)
			{
				// if dev1 is a container of dev2, then dev1 < dev2
				if (ArrayUtilities.Contains(dev2, d1))
					return -1;
				// if the container of d2 is greater than d1, then so is d1 itself
				return Compare(d1, dev2[0]);
			}


			int cmp = (int)d1.Category, cmp2 = (int)d2.Category;
			if (cmp != cmp2)
				return cmp < cmp2 ? -1 : 1;	// sort standalone(i.e., "nondivisible") devices by type
			return d1.Name.CompareTo(d2.Name);
		}
		int IComparer.Compare(object x, object y){
			Device d1 = x as Device;
			Device d2 = y as Device;
			// Pairs containing a null or a non-Device compare as equal.
			if (x != null && y != null)
			return Compare(d1, d2);
			return 0;
		}
	}
}
