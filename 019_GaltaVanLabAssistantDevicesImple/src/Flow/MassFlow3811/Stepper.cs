/*
 * Ramps a relative-humidity setpoint from start to end in nSteps equal increments over duration,
 * sending each value to serverDevice.unit as percent divided by 100. Start sends the start value,
 * then Poll must be called repeatedly: the first Poll fixes the time origin and each later one
 * sends the nearest step only when it changes. Once duration has elapsed, the end value is sent
 * and the ramp stops.
 */
using System;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow.MassFlow3811
{
	internal class Stepper {
		private MassFlowServerDevice serverDevice;
		private double start, end, duration;
		private int nSteps;
		private bool isActive;
		private double currentSetRH = -1;
		private int indexCurrentStep;
		private bool hasTimeStart;
		private AbsTime timeStart;
		
		internal Stepper(MassFlowServerDevice serverDevice, double start, double end, double duration, int nSteps) {
			this.serverDevice = serverDevice;
			this.start = start;
			this.end = end;
			this.duration = duration;
			this.nSteps = nSteps;
			
			if (nSteps < 1)
				throw new ArgumentException("nSteps must be positive");
		}
		
		internal void Start() {
			isActive = true;
			currentSetRH = start;
			serverDevice.unit.SetRH(start/100.0);
			
			serverDevice.UpdateIsRampActive();
		}
		
		internal void Stop() {
			if (!isActive)
				return;
			isActive = false;
			
			serverDevice.UpdateIsRampActive();
		}
		
		internal bool IsActive {
			get {
				return isActive;
			}
		}
		
		internal int NumPerformedSteps {
			get {
				return indexCurrentStep;
			}
		}
		
		internal double GetTimeLeft(AbsTime time) {
			if (!hasTimeStart)
				return duration;
			double timePassed = time.ToDouble() - timeStart.ToDouble();
			return duration - timePassed;
		}
		
		internal void Poll(AbsTime time) {
			if (!isActive)
				return;
			
			if (!hasTimeStart) {
				timeStart = time;
				hasTimeStart = true;
			}
			
			UpdateRH(time);
		}

		private void UpdateRH(AbsTime time) {
			double timePassed = time.ToDouble() - timeStart.ToDouble();
			if (timePassed >= duration) {
				serverDevice.unit.SetRH(end/100.0);
				indexCurrentStep = nSteps;
				Stop();
				return;
			}
			// Rounds to the nearest step. With duration 100 and nSteps 4, timePassed 30 gives
			// floor(1.2 + 0.5) = 1, so RH is start + (end - start) / 4.
			int indexStep = (int)Math.Floor(timePassed * nSteps / duration + 0.5);
			indexCurrentStep = indexStep;
			double RH = start + indexStep * (end - start) / nSteps;
			if (RH != currentSetRH) {
				currentSetRH = RH;
				serverDevice.unit.SetRH(RH/100.0);
			}
		}
	}
}
