namespace GaltaVan.LabAssistant.Util
{
	/// <summary>
	/// A helpful auxilary structure that represents the value of a discrete function at some time
	/// </summary>
	public class TimedValue
	{
		/// <summary>
		/// The time stamp
		/// </summary>
		public double time;

		/// <summary>
		/// The value
		/// </summary>
		public double value;

		/// <summary>
		/// Constructs an "empty" instance, remember to init the two inherit public fields
		/// </summary>
		public TimedValue()
		{
			
		}
	}

}
