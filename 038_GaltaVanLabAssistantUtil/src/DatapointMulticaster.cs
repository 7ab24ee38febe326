/*
 * Delivers datapoints (an id, a time and a value) to registered listeners through the base event
 * multicaster.
 */
namespace GaltaVan.LabAssistant.Util {
	public class DatapointMulticaster : GaltaVan.Util.Event.EventMulticaster {
		private DatapointEvent myDatapoint = new DatapointEvent();

		/// <summary>
		/// Each listener must be a DatapointListener or the cast throws. Events of any other type
		/// are ignored, and null is always returned.
		/// </summary>
		protected override object callListener(GaltaVan.Util.IEventListener eventListener, object _event) {
			DatapointListener myListener = (DatapointListener) eventListener;

			if(_event is DatapointEvent) {
				DatapointEvent myExperiment = (DatapointEvent) _event;
				myListener.datapoint(myExperiment.idEvent, myExperiment.time, myExperiment.value);
			}
			return null;
		}

		public void callListeners(int id, double time, double value) {
			DatapointEvent myExperiment = new DatapointEvent();
			myExperiment.idEvent = id;
			myExperiment.time = time;
			myExperiment.value = value;

			callListeners(myExperiment);
		}
	}
}
