using System;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow
{
	/// <summary>
	///  A utility class for performing RH ramps using stepwise changes in RH
	/// </summary>
	class Stepper
	{
		FlowServerDevice serverDevice;
		double start;
		double end;
		double duration;
		int nSteps;
		/// <summary>
		/// -1 lies outside the 0–100 range, so no real RH matches it before Start sets the first
		/// value.
		/// </summary>
		double currentSetRH = -1;
		bool isActive;
		int indexCurrentStep;
	
		bool hasTimeStart;
		AbsTime timeStart;
	
		/// <summary>
		///  Creates a new instance
		/// </summary>
		/// <param name="start">
		///  Starting RH, in percent
		/// </param>
		/// <param name="end">
		///  Ending RH, in percent
		/// </param>
		/// <param name="duration">
		///  Total duration of the ramp, in seconds
		/// </param>
		/// <param name="nSteps">
		///  Number of steps in ramp
		/// </param>
		internal Stepper(FlowServerDevice serverDevice, double start, double end, double duration, int nSteps)
		{
			this.serverDevice = serverDevice;
			this.start = start;
			this.end = end;
			this.duration = duration;
			this.nSteps = nSteps;
			// Fields are assigned before the check, but a throwing constructor yields no instance,
			// so nSteps is always at least 1 in a live Stepper.
			if (nSteps < 1)
			{
				throw new ArgumentException("nSteps must be positive");
			}
		}
	
		/// <summary>
		///  Starts the ramp
		/// </summary>
		internal void Start()
		{
			isActive = true;
			this.currentSetRH = start;
			// The start RH is sent immediately; the ramp clock only starts at the first Poll, so
			// time before that poll is not counted.
			serverDevice.unit.SetRH(start/100.0);
			serverDevice.UpdateIsRampActive();
		}
	
		/// <summary>
		///  Stops the ramp
		/// </summary>
		/// <remarks>
		///  Intentionally doesn't change the RH, just stops polling for updates.
		/// </remarks>
		internal void Stop()
		{
			if (!isActive)
				return;
			// UpdateIsRampActive is called both before and after clearing the flag, so the server
			// device sees the ramp active and then inactive.
			serverDevice.UpdateIsRampActive();
			isActive = false;
			serverDevice.UpdateIsRampActive();
		}
	
		/// <summary>
		///  Whether the ramp is currently active
		/// </summary>
		internal bool IsActive
		{
			get { return isActive; }
		}
	
		/// <summary>
		///  The number of steps performed in the ramp.
		/// </summary>
		internal int NumPerformedSteps
		{
			get { return indexCurrentStep; }
		}
	
		/// <summary>
		///  Returns the number of seconds left in the ramp, using
		///  the specified absolute time.
		/// </summary>
		internal double GetTimeLeft(AbsTime time)
		{
			if (!hasTimeStart)
			{
				// Before the first poll the full duration is reported, because the clock has not
				// started.
				return duration;
			} else
			{
				double diff = time.ToDouble() - timeStart.ToDouble();
				return duration - diff;
			}
		}
	
		/// <summary>
		///  Polls for updates, using the specified absolute time
		/// </summary>
		internal void Poll(AbsTime time)
		{
			if (!isActive)
			{
				return;
			}
			if (!hasTimeStart)
			{
				// The first poll fixes the ramp's start time; later polls measure elapsed time
				// from it.
				timeStart = time;
				hasTimeStart = true;
			}
			UpdateRH(time);
		}
	
		void UpdateRH(AbsTime time)
		{
			double diff = time.ToDouble() - timeStart.ToDouble();
			// Once the duration has elapsed, the exact end value is sent and the step count is
			// forced to nSteps, avoiding rounding in the last step.
			if (diff >= duration)
			{
				serverDevice.unit.SetRH(end/100.0);
				indexCurrentStep = nSteps;
				Stop();
				return;
			}
			// Adding 0.5 before flooring rounds to the nearest step; with 4 steps over 400 s, at
			// 150 s the step is floor(1.5+0.5) = 2.
			int i = (int)Math.Floor(diff*nSteps/duration+0.5);
			indexCurrentStep = i;
			double rh = start + i*(end-start)/nSteps;
			// The unit is only written when the step changes, so repeated polls within one step
			// send nothing.
			if (rh != currentSetRH)
			{
				currentSetRH = rh;
				serverDevice.unit.SetRH(rh/100.0);
				serverDevice.UpdateIsRampActive();
			}
		}
	}
}
