using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.UI
{
	/// <summary>
	/// A coordinate shown as an event marker: EventVector holds one event (its "time" the
	/// coordinate, its "description" the text) while a coordinate is set and none while it is
	/// not, so a plot of the vector follows SetEventCoord.
	/// </summary>
	public class SubscriberCoordVector
	{
		private readonly string text;
		private readonly VectorValue eventVector = new VectorValue();

		public SubscriberCoordVector(string text)
		{
			this.text = text;
		}

		public VectorValue EventVector
		{
			get { return eventVector; }
		}

		/// <summary>Shows the event at coord, or no event when coord is null.</summary>
		public void SetEventCoord(double? coord)
		{
			eventVector.Clear();
			if (!coord.HasValue)
				return;
			DataSet evt = new DataSet();
			evt.setTime("time", coord.Value);
			evt.setString("description", text);
			eventVector.Add(evt);
		}
	}
}
