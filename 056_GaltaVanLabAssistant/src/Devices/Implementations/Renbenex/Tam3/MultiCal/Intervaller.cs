namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal
{
	/// <summary>
	/// Throttles result points so a new one is accepted only once interval has passed since the
	/// last accepted time.
	/// </summary>
	public class Intervaller
	{
		private double interval;
		private bool hasBackwardThreshold;
		private double backwardThreshold;
		private bool hasTimeLast;
		private double timeLast;

		public Intervaller(double interval)
		{
			this.interval = interval;
		}

		/// <summary>
		/// Gets / sets the backware threshold
		/// </summary>
		private double BackwareThreshold
		{
			get { return backwardThreshold; }
			set 
			{
				backwardThreshold = value;
				this.hasBackwardThreshold = true;
			}
		}

		/// <summary>
		/// Determines whether it time or not
		/// </summary>
		/// <param name="time">Elapsed time</param>
		/// <returns>True if it's time for a new result point, false otherwise</returns>
		public bool isItTimeYet(double time)
		{
			// The first call, or the first call after a reset, always returns true and sets the
			// reference time.
			if (hasTimeLast)
			{
				if (time-timeLast < interval)
					return false;
				if (hasBackwardThreshold && ((timeLast - time) < backwardThreshold))
				{
					this.hasTimeLast  =false;
					return false;
				}
			}
			timeLast = time;
			hasTimeLast = true;
			return true;
		}
	}
}
