using System;

namespace GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters
{
	/// <summary>
	/// This interface defines methods for configuring the device layouts.
	/// </summary>
	public interface IChannelDefinitionSetter
	{
		/// <summary>
		/// Sets how a channel is named, what it measures and how long it waits before a reading.
		/// </summary>
		void setChannelName(int ch, String name);

		/// <summary>
		/// The function and range are given as integer codes here, while the resolution is a
		/// double.
		/// </summary>
		void setChannelFunction(int ch, int function, int range, double resolution);

		void setChannelDelay(int ch, double delay);
	}
}
