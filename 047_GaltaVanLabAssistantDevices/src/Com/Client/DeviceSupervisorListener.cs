/*
 * Callback contract through which a listener receives a device's name and short name, each with a
 * time value.
 */
namespace GaltaVan.LabAssistant.Devices.Com.Client
{
	public interface DeviceSupervisorListener
	{
		void setNameCallback( double _time, string name );

		void setShortNameCallback( double _time, string name );
	}
}
