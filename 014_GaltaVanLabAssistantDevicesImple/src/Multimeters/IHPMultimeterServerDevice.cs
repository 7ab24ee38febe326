/*
 * A server-device contract that adds a lookup of each channel's ID string.
 */
using System;

using GaltaVan.LabAssistant.Devices;

namespace GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters
{
	public interface IHPMultimeterServerDevice : IServerDeviceBase
   {
		String GetChannelIDString(int chIndex);
	}
}
