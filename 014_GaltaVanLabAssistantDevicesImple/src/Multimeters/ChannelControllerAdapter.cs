/*
 * A listener whose OnSampleRead does nothing, so subclasses override only what they need.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters
{
	public class ChannelControllerAdapter : ChannelControllerListener
	{ 
		public virtual void  OnSampleRead(double time, int channel, double value)
		{
		}
	}
}
