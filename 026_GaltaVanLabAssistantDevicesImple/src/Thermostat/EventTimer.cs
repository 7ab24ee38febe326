/*
 * Remembers when an event was last triggered and reports whether a given time lies less than the
 * timeout after it; before any trigger, no time counts as recent.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
	public class EventTimer
	{
		private double timeout;
		private double timeLastEvent;
		private bool hasLastEvent;


		public EventTimer(double timeout)
		{
			this.timeout = timeout;
		}


		public void trigEvent(double time)
		{
			this.timeLastEvent = time;
			this.hasLastEvent = true;
		}
		public bool isEventRecent(double time)
		{
			if(!this.hasLastEvent)
				return false;
			double dt = time - this.timeLastEvent;
			return (dt<this.timeout);
		}
	}
}
