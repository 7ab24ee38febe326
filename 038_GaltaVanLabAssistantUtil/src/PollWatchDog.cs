/*
 * Checks a polling timeout: isTimedOut compares the duration the stopwatch reports for a given
 * absolute time against the limit in seconds, and reset restarts the stopwatch.
 */
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Util
{
	public class PollWatchdog
	{
		private double timeOut;
		private StopWatch stopWatch = new StopWatch();

		/// <summary>
		/// timeOut is in seconds.
		/// </summary>
		public PollWatchdog(double timeOut)
		{
			this.timeOut = timeOut;
		}
		public bool isTimedOut(double time)
		{
			double duration = stopWatch.getDuration(time);
			// Strictly greater, so a duration equal to the limit is not yet a timeout.
			return (duration > timeOut);

		}

		public bool isTimedOut()
		{
			return isTimedOut(GaltaVan.Util.AbsTime.GetDoubleAbsoluteTime());
		}
		public void reset()
		{
			stopWatch.reset();
		}
	}
}
