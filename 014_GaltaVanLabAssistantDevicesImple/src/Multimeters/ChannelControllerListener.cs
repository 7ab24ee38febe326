namespace GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters
{
	/// <summary>
	/// This interface describe a listener to a <see cref="ChannelController"/>.
	/// </summary>
	public interface ChannelControllerListener
	{
		/// <summary>
		/// Called for each sample read, with its time, channel and value.
		/// </summary>
		void OnSampleRead(double time, int channel, double value);
	}
}
