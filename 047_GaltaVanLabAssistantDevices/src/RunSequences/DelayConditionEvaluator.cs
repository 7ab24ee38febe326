/*
 * Decides whether a delay has elapsed by comparing the time since the given start time with the
 * condition's configured duration, and reports the time remaining; it holds nothing, so Dispose
 * does nothing.
 */
using System;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.RunSequences
{
	internal class DelayConditionEvaluator : ISequenceConditionEvaluator
	{
		private DelaySequenceCondition m_condition;
		private AbsTime m_startTime;

		internal DelayConditionEvaluator(DelaySequenceCondition condition, AbsTime startTime)
		{
			m_condition = condition;
			m_startTime = startTime;
		}

		public bool IsConditionMet()
		{
			return AbsTime.Now - m_startTime >= m_condition.Settings.Duration.Value;
		}

		public TimeSpan? EstimatedTimeUntilConditionMet
		{
			// Goes negative once the duration has passed: with 300 s configured and 320 s elapsed
			// it returns -20 s. Requires a duration to be set, because Nullable.Value throws
			// otherwise.
			get { return m_condition.Settings.Duration.Value - (AbsTime.Now - m_startTime); }
		}

		public string Status
		{
			get { return null; }
		}

		public void Dispose() { }
	}
}
