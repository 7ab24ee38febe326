/*
 * Records the time of the last triggered event and reports whether a later time is less than the
 * timeout after it; before any event nothing counts as recent.
 */
using GaltaVan.LabAssistant.Util.Filter;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat {
	public class EventTimer {
		private double timeout;
		private double timeLastEvent;
		private bool hasLastEvent;
		
		public EventTimer(double timeout) { this.timeout = timeout; }
		
		public void trigEvent(double time) {
			this.timeLastEvent = time;
			this.hasLastEvent = true;
		}
		
		public bool isEventRecent(double time) {
			if(!this.hasLastEvent) return false;
			double dt = time - this.timeLastEvent;
			return dt < this.timeout;
		}
	}
}
