namespace GaltaVan.LabAssistant.Util
{
	/// <summary>
	/// One data point of a stream: the id of its source, its time and its value, as
	/// DatapointMulticaster hands it to DatapointListener.datapoint.
	/// </summary>
	public class DatapointEvent
	{
		public int idEvent;
		public double time;
		public double value;
	}
}
