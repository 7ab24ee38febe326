using System;
using System.Threading;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal
{
	/// <summary>
	/// Mock implementation of a generic multimeter that is used when offline operation is to be simulated. Implements a simple way to start a thread,
	/// receive events in it, and then kill it when done. But does therefore not return a value on completion. 
	/// </summary>
	class MockMultimeterImpl : SingleChannelMultimeter, IDisposable
	{
		private SingleChannelMultimeterListener listener;
		private bool shouldTerminate = false;

		/// <summary>
		/// A fixed seed makes every run produce the same sequence of readings, each in [0, 1).
		/// </summary>
		private System.Random rnd = new Random(123456);

        internal MockMultimeterImpl() { }

		/// <summary>
		/// Starts background thread that simulates periodical voltage readings.
		/// </summary>
		public void start()
		{
			// Each call starts a new thread, and stop only sets a flag that a later start does not
			// clear, so a stopped instance cannot be restarted.
			ThreadEx t = new ThreadEx(new ThreadStart(run));
			t.Start();
		}

		public void stop()
		{
			// The loop notices this within one second, after its current sleep, and the check
			// before readout keeps a last value from being delivered after stop.
			shouldTerminate = true;
		}

		/// <summary>Add new listener</summary>
		public void addListener(SingleChannelMultimeterListener listener)
		{
			// Only one listener is kept; adding another replaces the first.
			this.listener = listener;
		}

		/// <summary>Remove a listener</summary>
		public void removeListener(SingleChannelMultimeterListener listener)
		{
			// The argument is ignored, so removing any listener clears the current one.
			this.listener = null;
		}

		/// <summary>
		/// Sets the mode of the mock multimeter. Ignored.
		/// </summary>
		public void setMode(int mode)
		{}


		/// <summary>
		/// Flushes the buffer from already stored readings. Simply returns immediately.
		/// </summary>
		public void FlushBuffer()
		{
		}

		/// <summary>The mock background simulation thread execution</summary>
		private void run()
		{
			try 
			{
				while (!shouldTerminate) 
				{
					Thread.Sleep(1000);
				
					// Local variable to avoid race condition
					SingleChannelMultimeterListener lst = listener;

					if( lst != null && !shouldTerminate ) 
					{
						double now = AbsTime.GetDoubleAbsoluteTime();
						double val = rnd.NextDouble();

						// The readout runs on the background thread, so the listener must be able
						// to handle calls from a thread other than the one that registered it.
						lst.readout(now, val);
					}
				}
			} 
			catch (ThreadInterruptedException) {}
		}

		/// <summary>Disposes the mock multimeter (nothing to release)</summary>
		public void Dispose()
		{
		}
	}
}
