using System;

namespace GaltaVan.Util
{
	/// <summary>Measures seconds, as absolute times in seconds (<see cref="AbsTime.GetDoubleAbsoluteTime"/>), from its creation or last reset.</summary>
	[Serializable]
	public class StopWatch
	{
		private double m_start = AbsTime.GetDoubleAbsoluteTime();

		public void reset()
		{
			m_start = AbsTime.GetDoubleAbsoluteTime();
		}

		/// <summary>Seconds from the start to <paramref name="time"/>.</summary>
		public double getDuration(double time)
		{
			return time - m_start;
		}
	}
}
