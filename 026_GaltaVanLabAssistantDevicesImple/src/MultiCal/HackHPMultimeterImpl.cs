/*
 * Adapts an HP 34401A server device, taken from a manager allocation, into a single-channel
 * multimeter. Samples arriving through OnSampleRead are queued under a lock on dataVec. A worker
 * thread started by start() drains them in arrival order to the current listener. Samples only
 * flow after addListener registers this object with the device's channel controller. stop() sets
 * the terminate flag, wakes the worker and disposes the allocation handle; Dispose just calls
 * stop.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using GaltaVan.Util;
using GaltaVan.LabAssistant.Devices.Com.Rpc;

using GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters;
using GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters.HP34401a;


namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal
{
	// Скотство. 
	// !!!:  только, чтобы все работало!
	class HackHPMultimeterImpl : ChannelControllerAdapter, SingleChannelMultimeter, IDisposable
	{
		private readonly MultiMeterManager m_multimeterManager;
		private MultiMeterManager.AllocHandle m_allocHandle;
		private HP34401AServerDevice hpDevice = null;
		private SingleChannelMultimeterListener listener = null;
		
		private bool shouldTerminate = false;


		/// <summary>
		/// -1 means no mode is applied; setMode resets it to -1 on an RPC failure, so a later call
		/// with the same mode retries instead of returning early.
		/// </summary>
		private int mode = -1;


		private class DataPoint
		{
			internal DataPoint(double time, double value)
			{
				this.time = time;
				this.value = value;
			}

			internal double time;
			internal double value;
		}

		/// <summary>
		/// Shared by the RPC callback thread and the worker; every access locks on it, and it also
		/// serves as the monitor for Wait and PulseAll.
		/// </summary>
		private Queue<DataPoint> dataVec = new Queue<DataPoint>();


		internal HackHPMultimeterImpl(MultiMeterManager multimeterManager, MultiMeterManager.AllocHandle allocHandle)
		{
			m_multimeterManager = multimeterManager;
			m_allocHandle = allocHandle;

			hpDevice = multimeterManager.GetDevice(allocHandle);
		}


		
		public void start()
		{
			ThreadEx thread = new ThreadEx(new ThreadStart(run));
			thread.Start();
		}

		
		public void stop()
		{
			// Set before taking the lock, so a worker woken by PulseAll sees it and breaks out.
			shouldTerminate = true;

			lock(dataVec)
			{
				Monitor.PulseAll(dataVec);

				if(m_allocHandle != null)
				{
					m_allocHandle.Dispose();
					m_allocHandle = null;
				}
			}
		}

		
		public void addListener(SingleChannelMultimeterListener listener)
		{
			this.listener = listener;
			hpDevice.getChannelControllerRPC().addListener(this);
		}

		
		public void removeListener(SingleChannelMultimeterListener listener)
		{
			hpDevice.getChannelControllerRPC().removeListener(this);
			this.listener = null;
		}

		
		public void setMode(int mode)
		{
			if(mode == this.mode)
			{
				return;
			}

			this.mode = mode;
			try 
			{
				ChannelControllerRPC channelController = hpDevice.getChannelControllerRPC();
				// Mode 0 selects DC voltage and mode 1 DC current; any other value configures
				// nothing, yet the scan is still restarted.
				switch(mode)
				{
					case 0:
						channelController.setChannelFunction(0, "VOLT:DC", Double.NaN, 100);
						break;
					case 1:
						channelController.setChannelFunction(0, "CURR:DC", Double.NaN, 100);
						break;
				}
				channelController.restartScan();
			}
			catch(RPCException)
			{
				this.mode = -1;
			}
		}



		public void FlushBuffer()
		{
			lock(dataVec)
			{
				dataVec.Clear();
			}
		}

		

		// Для разработанного HP34401A
		public override void OnSampleRead(double time, int channel, double value)
		{
			lock(dataVec)
			{
				dataVec.Enqueue(new DataPoint(time, value));
				Monitor.PulseAll(dataVec);
			}
		}


		
		// Взаимодействие с потоком.
		private void run()
		{
			try
			{
				while(!shouldTerminate)
				{		
					lock(dataVec)
					{
						if(shouldTerminate)
						{
							break;
						}

						if(dataVec.Count == 0)
						{
							// The 1000 ms timeout makes the loop recheck shouldTerminate even if
							// no pulse arrives.
							Monitor.Wait(dataVec, 1000);
						}

						if(shouldTerminate)
						{
							break;
						}
					}



					// Пробег по всему массиву принятых значений и вывод их с соответствующими
					// временными метками в исходном порядке.
					while(true)
					{
						DataPoint dataPoint;

						lock(dataVec)
						{
							if(dataVec.Count > 0)
							{
								// Points are taken one at a time under the lock, so the listener
								// call runs outside it and never blocks OnSampleRead.
								dataPoint = (DataPoint)dataVec.Dequeue();
							}
							else
							{
								dataPoint = null;
							}
						} // lock dataVec

						if(dataPoint == null)
						{
							break;
						}


						// Защита от гонок. В любой момент listener может быть обнулен.
						SingleChannelMultimeterListener localListener = listener;
						if(localListener != null)
						{
							// Points still queued after stop are dequeued and dropped, not
							// delivered.
							if(!shouldTerminate)
							{
								localListener.readout(dataPoint.time, dataPoint.value);
							}
						}

					} // while(true)
				} // while(!shouldTerminate)

			}
			catch(ThreadInterruptedException)
			{
			}
		}


		public void Dispose()
		{
			stop();
		}
	}
}
