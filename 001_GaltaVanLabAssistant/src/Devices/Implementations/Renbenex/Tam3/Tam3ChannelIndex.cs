using GaltaVan;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Devices;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3 
{
	/// <summary>
	/// Specifies a TAM III channel or subchannel.
	/// </summary>
	public struct Tam3ChannelIndex
	{
		/// <summary>
		/// If greater or equal to zero channel is the zero-base index of the selected calorimeter channel
		/// if less than zero no calorimeter channel is selected.
		/// </summary>
		public int Channel;
		/// <summary>
		/// If greater or equal to 0 specifies the zero-base index of the sub-channel within the selected TAM III calorimeter
		/// channel. If less than 0 no sub channel is selected.
		/// </summary>
		public int SubChannel;

		/// <summary>
		/// Gets am empty channel index specifier.
		/// </summary>
		public static Tam3ChannelIndex Empty
		{
			get
			{ 
				// Both fields are -1, so Empty selects neither a channel nor a sub-channel.
				return new Tam3ChannelIndex(-1);
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Tam3ChannelIndex"/> struct with the
		/// specified channel.
		/// </summary>
		/// <param name="channel">
		/// the zero-based index of the calorimeter channel.
		/// </param>
		public Tam3ChannelIndex(int channel)
		{
			this.Channel = channel;
			// A channel-only index always carries -1 here, meaning no sub-channel is selected
			// within that channel.
			this.SubChannel = -1;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Tam3ChannelIndex"/> struct.
		/// </summary>
		/// <param name="channel">
		/// the zero-based index of the calorimeter channel.
		/// </param>
		/// <param name="subChannel">
		/// the zero-based index of the sub-channel.
		/// </param>
		public Tam3ChannelIndex(int channel, int subChannel)
		{
			// No range check is made; any negative value in either argument reads as "not
			// selected".
			this.Channel = channel;
			this.SubChannel = subChannel;
		}
	}
}
