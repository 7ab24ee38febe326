namespace GaltaVan.LabAssistant.Util {
	
	/// <summary>
	/// Simple container for one (time,y)-pair.
	/// </summary>
	public struct DataPoint {
		/// <summary>
		/// The time of the data point...
		/// </summary>
		public readonly double Time;

		/// <summary>
		/// The y-value at that time.
		/// </summary>
		public readonly double Y;
		
		/// <summary>
		/// Creates a new datapoint.
		/// </summary>
		/// <param name="time">The time of the data point...</param>
		/// <param name="y">the y-value at that time.</param>
		public DataPoint(double time, double y) {
			// Both fields are readonly, so a point cannot change after it is built.
			Time = time;
			Y = y;
		}
	}
}
