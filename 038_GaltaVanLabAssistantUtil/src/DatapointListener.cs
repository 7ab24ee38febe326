/*
 * Listener contract that receives each data point as a stream id, a time and a value.
 */
namespace GaltaVan.LabAssistant.Util {
	internal interface DatapointListener : GaltaVan.Util.IEventListener {
		void datapoint(int idStream, double time, double value);
	}
}
