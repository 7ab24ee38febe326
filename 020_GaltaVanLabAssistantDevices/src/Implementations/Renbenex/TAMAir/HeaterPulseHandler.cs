using System;
using System.Collections.Generic;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir
{
	#region Internal classes

	internal class HeaterPulseHandler : ICalibrator
	{
		internal HeaterPulseHandler(TAMAirServerDevice serverDevice)
		{
			this.serverDevice = serverDevice;
		}

		/// <summary>
		/// If the pulse has already finished, the listener is called at once with the stored
		/// results, outside the lock. Otherwise it is queued and called by the timer tick.
		/// </summary>
		internal void AddCompletionListener(IHeaterPulseCompletedListener completionListener)
		{
			bool completed = false;

			lock(syncRoot)
			{
				if (isCompleted)
					completed = true;
				else
					completionListeners.Enqueue(completionListener);
			}

			if (completed)
				completionListener.HeaterPulseComplete(actualPower,actualDuration);
		}

		#region ICalibrator Members

		/// <summary>
		/// The duration is in seconds. The timer interval is whole milliseconds, so 2.5 s gives
		/// 2500 ms.
		/// </summary>
		internal void Start(double duration)
		{
			lock (syncRoot)
			{
				wantedPulseDuration = duration;
				timer = new VanillaTimer(new EventHandler(timer_Tick), (int)(duration * 1000));

				// Notera att timern delar synkroniseringsobjektet med hanteraren för att undvika låsning.
				timer.SyncRootObject = syncRoot;

				// Power is switched on before the start time is taken, so the measured duration
				// covers the whole time the heater was on.
				serverDevice.CalibrationPowerEnabled = true;
				timePulseStarted = AbsTime.Now;
				timer.Enabled = true;
				isActive = true;
			}
		}

		public void Stop()
		{
			lock (syncRoot)
			{
				// After completion the timer and heater are already off, so there is nothing to
				// stop.
				if (isCompleted)
					return;

				timer.Enabled = false;
				serverDevice.CalibrationPowerEnabled = false;
				isActive = false;
			}
		}

		public bool IsActive
		{
			get
			{
				return isActive;
			}
		}

		public double ApproxRemainingDuration
		{
			get
			{
				// Returns 0 before Start and after completion. It never returns a negative value
				// once the wanted duration has passed.
				if (!isActive || isCompleted)
					return 0;

				double elapsed = (AbsTime.Now - timePulseStarted).TotalSeconds;
				return Math.Max(wantedPulseDuration - elapsed, 0.0);
			}
		}
		#endregion

		#region Internal interfaces        

		internal interface IHeaterPulseCompletedListener
		{
			void HeaterPulseComplete(double truePower,double trueDuration);	
		}
		#endregion

		#region Private methods
		

		/// <summary>
		/// The duration is measured from the actual tick time, not the requested duration, so timer
		/// lateness shows up in the reported value.
		/// </summary>
		private void timer_Tick(object sender, EventArgs e)
		{
			// Get approxiamte current heater power output
			DoubleEx power = serverDevice.GetApproximateCurrentAmpouleHeaterOutput();


			// Shut off the power.
			timer.Enabled = false;
			serverDevice.CalibrationPowerEnabled = false;			

			AbsTime now = AbsTime.Now;

			if(power.Valid)
			{
				actualPower = power.Value;
			}
			else
			{
				// Without a valid reading, power is computed from fixed values: 50 / (100*8 + 25)
				// = 0.0606, and 0.0606² * 100 ≈ 0.367.
				double tgain = 100;
				double sup = tgain * 8 + 25;
				double goal = 50;
				double x = goal / sup;
				double f = x * x * tgain;
				actualPower = f;
			}

			actualDuration = (now - timePulseStarted).TotalSeconds;
			isActive = false;
			isCompleted = true;

            // The invokes MUST occur outside of the lock-region.
            // The event may cause the user to issue new commands, which in turn 
            // will cause a new lock attemt to be made. We must therefore not hold any 
            // locks when we invoke the event. By making the invokes outside of lock-regions
            // we avoid deadlocs (user thinks that the calibration is unreliable since additional 
            // commands are not served before the first event handler returns).
			while (completionListeners.Count > 0)
			{
				// Each listener is dequeued before it is called, so it is notified only once.
				IHeaterPulseCompletedListener completionListener = completionListeners.Dequeue();
				completionListener.HeaterPulseComplete(actualPower,actualDuration);
			}
		}

		#endregion

		#region Fields
		private object syncRoot = new object();

		private TAMAirServerDevice serverDevice;			
		private bool isActive;
		private VanillaTimer timer;
		private AbsTime timePulseStarted;
		private double wantedPulseDuration;
		private Queue<IHeaterPulseCompletedListener> completionListeners = new Queue<IHeaterPulseCompletedListener>();
		private bool isCompleted = false;
		private double actualPower;
		private double actualDuration;
		#endregion
	}

	#endregion
}
