/*
 * Tracks injection intervals by index and answers which of them are active at a given time. It
 * caches the window between the surrounding start and end points, so repeated queries inside that
 * window skip recomputation. The Specify calls replace or append intervals and invalidate the
 * cache. UpdateState scans every interval, filling the active flags and the window bounds.
 * TimeNextChange reuses the cache, while GetState always recomputes. InjectionInterval holds a
 * start time and an optional duration; a null duration keeps the injection active indefinitely
 * once it starts.
 */
using System;
using System.Collections.Generic;

using GaltaVan.Util;
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Titration.SignalProcessor
{
	public class InjectionIntervalManager
	{
		private List<InjectionInterval> injections = new List<InjectionInterval>();
		private bool[] activeInjections = new bool[0];

		private bool isStateValid = false;

		private double timeLastChange;
		private double timeNextChange;

		internal void SpecifyInjection(int index, double timeStart, double? duration)
		{
			// The index may equal Count, which appends, or be below it, which replaces; a gap
			// throws. With 2 intervals, index 2 appends and index 3 throws.
			if (index > this.injections.Count)
				throw new ArgumentException("Injections must be specified in order");
			var injection = new InjectionInterval(timeStart, duration);

			if (index == this.injections.Count)
				this.injections.Add(injection);
			else
				this.injections[index] = injection;

			isStateValid = false;
		}

		internal void SpecifyInjections(InjectionInterval[] injectionIntervals)
		{
			for (int i = 0; i < injectionIntervals.Length; i++)
			{
				var injection = injectionIntervals[i];
				SpecifyInjection(i, injection.TimeStart, injection.Duration);
			}
			// Trims trailing intervals beyond the new array, so a shorter array replaces the whole
			// list.
			while (injections.Count > injectionIntervals.Length)
				injections.RemoveAt(injections.Count - 1);
			// This is needed when the array is empty, since no SpecifyInjection call then
			// invalidates the cache.
			isStateValid = false;
		}

		internal int InjectionCount { get { return injections.Count; } }
		/// <summary>
		/// Returns a copy, so changes to the array do not reach the internal list.
		/// </summary>
		internal InjectionInterval[] InjectionIntervals { get { return injections.ToArray(); } }

		/// <summary>
		/// Recomputes the active flags and narrows the window to the latest start or end at or before
		/// the time and the earliest start or end after it.
		/// </summary>
		private void UpdateState(double time)
		{
			timeLastChange = double.NegativeInfinity;
			timeNextChange = double.PositiveInfinity;

			// The flag array is reallocated only when the count changes; GetState hands out this
			// same array, so later updates overwrite what callers hold.
			if (this.activeInjections.Length != injections.Count)
				this.activeInjections = new bool[injections.Count];

			for (int i = 0; i < injections.Count; i++)
			{
				InjectionInterval injection = injections[i];
				double timeStart = injection.TimeStart;
				double? duration = injection.Duration;

				bool isActive = false;
				if (time >= timeStart)
				{
					// Example: intervals [0,10) and [5, open) at time 7 are both active, with the
					// last change at 5 and the next change at 10.
					if (timeStart > timeLastChange)
						timeLastChange = timeStart;
					if (duration == null)
					{
						isActive = true;
					}
					else
					{
						double timeEnd = timeStart + duration.Value;
						if (time < timeEnd)
						{
							isActive = true;
							if (timeEnd < timeNextChange)
								timeNextChange = timeEnd;
						}
						else if (timeEnd > timeLastChange)
						{
							timeLastChange = timeEnd;
						}
					}
				}
				else
				{
					// Future starts cap the window from above.
					if (timeStart < timeNextChange)
						timeNextChange = timeStart;
				}
				activeInjections[i] = isActive;
			}
			isStateValid = true;
		}

		/// <summary>
		/// The lower bound is inclusive and the upper bound exclusive, so a time exactly on the next
		/// change point belongs to the state that begins there.
		/// </summary>
		internal bool IsSameState(double time)
		{
			if (isStateValid == false)
				return false;
			return time >= timeLastChange && time < timeNextChange;
		}

		internal bool[] GetState(double time)
		{
			UpdateState(time);
			// Always recomputes, unlike TimeNextChange, and returns the shared internal array.
			return activeInjections;
		}

		internal double TimeNextChange(double time)
		{
			// Rescans only when the time falls outside the cached window or a Specify call has
			// invalidated it.
			if (!IsSameState(time))
				UpdateState(time);
			return timeNextChange;
		}
	}

	[Serializable]
	public struct InjectionInterval
	{
		public readonly double TimeStart;
		public readonly double? Duration;

		public InjectionInterval(double timeStart, double? duration)
		{
			TimeStart = timeStart;
			Duration = duration;
		}

		public static InjectionInterval FromDataSet(DataSet injectionData)
		{
			double timeStart = injectionData.getRawFloat("time");
			// Duration is read as a raw float and always stored as non-null, so intervals loaded
			// this way are never open-ended.
			double duration = injectionData.getRawFloat("duration");
			return new InjectionInterval(timeStart, duration);
		}

		public static InjectionInterval[] ArrayFromVectorValue(VectorValue injections)
		{
			// A null vector yields an empty array rather than an exception.
			if (injections == null)
				return new InjectionInterval[0];

			// The count and the elements are read under the vector's lock.
			using (injections.Lock())
			{
				int numInjections = injections.Count;
				var result = new InjectionInterval[numInjections];

				for (int i = 0; i < numInjections; i++)
				{
					var injectionData = (DataSet)injections[i];
					result[i] = InjectionInterval.FromDataSet(injectionData);
				}
				return result;
			}
		}
	}
}
