using System;

using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.Devices
{
	/// <summary>
	/// Helps a container device (a thermostat holding calorimeters) with its containees: the devices
	/// it may contain are its "friends", the devices of the same server, and a device taking a place
	/// in the container takes the short name of the device that held that place before.
	/// </summary>
	public sealed class DeviceContaineeUtil
	{
		private DeviceContaineeUtil()
		{
		}

		/// <summary>
		/// The devices of the server that the given device belongs to, the device itself included, as
		/// the <see cref="DeviceTracker"/> knows them. A device of no known connection has none.
		/// </summary>
		public static Device[] GetFriendDevices(Device device)
		{
			ServerConnection connection = DeviceTracker.Current.GetConnection(device);
			if (connection == null)
				return new Device[0];

			return DeviceTracker.Current.GetDevices(connection.ConnectionInfo);
		}

		/// <summary>
		/// Hands the short names of the containees on to the devices that take their places: the device
		/// at index i of <paramref name="newDevices"/> gets the short name of the one at index i of
		/// <paramref name="oldDevices"/>, or, where that had none, <paramref name="shortNameFormat"/>
		/// formatted with the place's number (1 for index 0), if a format is given. A device that leaves
		/// the container loses its short name. Null entries are empty places.
		/// </summary>
		public static void SetContaineeShortNames(Device[] oldDevices, Device[] newDevices, string shortNameFormat)
		{
			string[] oldShortNames = new string[oldDevices.Length];
			for (int i = 0; i < oldDevices.Length; i++)
			{
				if (oldDevices[i] != null)
					oldShortNames[i] = oldDevices[i].ShortName;
			}

			// The leaving devices are cleared first, so that a device that only moves to another
			// place keeps the name that it gets there.
			foreach (Device oldDevice in oldDevices)
			{
				if (oldDevice != null && Array.IndexOf(newDevices, oldDevice) < 0)
					oldDevice.ShortName = "";
			}

			for (int i = 0; i < newDevices.Length; i++)
			{
				Device newDevice = newDevices[i];
				if (newDevice == null || (i < oldDevices.Length && oldDevices[i] == newDevice))
					continue;

				string shortName = i < oldShortNames.Length ? oldShortNames[i] : null;
				if (string.IsNullOrEmpty(shortName) && shortNameFormat != null)
					shortName = string.Format(shortNameFormat, i + 1);

				if (!string.IsNullOrEmpty(shortName))
					newDevice.ShortName = shortName;
			}
		}
	}
}
