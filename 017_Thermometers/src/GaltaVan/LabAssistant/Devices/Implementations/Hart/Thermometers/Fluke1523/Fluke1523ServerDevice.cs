/*
 * Drives a Fluke 1523 over an SCPI socket. A background DataPoller thread repeatedly sends
 * "fetc?". Each numeric answer is appended with the current time to a timed temperature history
 * and pushed into the volatile currentTemperature value, both through a SequentialWorker. Scanning
 * depends on isScanning and scanInhibitCounter, and StartScan and PauseScan change these only
 * between a Pause and Unpause handshake with the poller. After repeated empty answers or an
 * IOException, the poller disconnects and unregisters the device.
 */
using System;
using System.Globalization;
using System.Threading;

using GaltaVan;
using GaltaVan.Com.Socket;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Analysis;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Protocols.Scpi;
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Hart.Thermometers.Fluke1523
{
	public class Fluke1523ServerDevice : SCPIServerDevice
	{
		private Fluke1523DeviceImpl deviceImpl;
		private DataPoller poller;

		/// <summary>
		/// Shared by temperatureSetter and temperatureHistory. It is started in the constructor
		/// before either of them is created.
		/// </summary>
		private SequentialWorker workPostponer = new SequentialWorker();

		/// <summary> Contains acquired data. </summary>
		private DataSet data;

		private bool isConnected;

		// Command state
		private bool isScanning = true;

		/// <summary>
		/// Number of outstanding PauseScan calls. The poller only sends a query while this is zero.
		/// </summary>
		private int scanInhibitCounter;

		// Logging state.
		private DelayedAppender temperatureHistory;

		private DelayedSetter temperatureSetter;

		public Fluke1523ServerDevice(SocketProvider socketProvider)
			: base("Fluke1523", socketProvider)
		{
			this.workPostponer.Start(ThreadPriority.Normal, true, "Fluke1523");
			this.poller = new DataPoller(this);

			this.InitDataSet();
			this.InitLoggers();
			// Created after InitDataSet because its constructor passes this.Data to its base.
			// Created any earlier, it would receive null.
			this.deviceImpl = new Fluke1523DeviceImpl(this);

			this.Startup();
		}

		/// <summary>
		/// Sends "DeviceSetup" messages to controller. Does not alter messages or device state, 
		/// but can alter the state of the controller.
		/// </summary>
		private void SendDeviceSetup()
		{
			this.StartScan();
		}

		/// <summary>
		/// Starts polling and sends DeviceSetup messages. 
		/// </summary>
		private void Startup()
		{
			// Setup communication sockets
			this.deviceSocket.senderOpen(true);

			// Schedule device to run on thread
			ThreadEx newThread = new ThreadEx(new ThreadStart(poller.run));
			// The poller thread must be running before SendDeviceSetup, because StartScan's Pause
			// and Unpause block until this thread acknowledges them.
			newThread.Start();

			this.SendDeviceSetup();
			ServerDeviceManager.newDevice(this);
			DeviceManager.Local.AddDevice(this.deviceImpl);

			this.isConnected = true;
		}

		/// <summary>
		/// Disconects the device from the controller. 
		/// Does not alter messages or device state, but may alter the state of the controller.
		/// </summary>
		private void Disconnect()
		{
			// Guarded so that only the first call unregisters and closes. The poller thread
			// reaches this when it gives up.
			if (this.isConnected)
			{
				this.isConnected = false;

				DeviceManager.Local.RemoveDevice(this.deviceImpl);
				ServerDeviceManager.lostDevice(this);
				this.Close();
			}
		}

		internal DataSet Data
		{
			get { return this.data; }
		}

		private void AddHistories()
		{
			DataSet historiesDataSet = this.HistoriesData;

			this.temperatureHistory = new DelayedAppender(workPostponer,
				DataSetUtil.addTimedHistory(historiesDataSet,
					"temperature",
					"Temperature",
					"temperature",
					"Temperature",
					"°C"),
				"temperature");
		}

		protected void InitDataSet()
		{
			try
			{
				this.InitDataSet(false);

				// The exposed data set nests the three base data sets under fixed keys.
				// Fluke1523DeviceImpl is given this object.
				this.data = new DataSet("Fluke1523Data:HartData");
				this.data.addValue(this.PersistentData, "persistentData");
				this.data.addValue(this.VolatileData, "volatileData");
				this.data.addValue(this.HistoriesData, "histories");

				DataSet persistentDataSet = this.PersistentData;
				DataSet volatileDataSet = this.VolatileData;

				// Holds the latest reading under publicData.currentTemperature in the volatile
				// data. ReadCurrentTemperature reads it back through this setter.
				this.temperatureSetter =
					new DelayedSetter(workPostponer, DataSetUtil.addFloatValue(volatileDataSet, "publicData.currentTemperature"),
					                  DelayedSetMethod.SetterThreshold);
				AddHistories();
			}
			catch (DataSetException e)
			{
				Unexpected.exception(e);
			}
		}

		/// <summary>
		/// Starts periodic scanning of the instrument. Thread-safe method, throws no exceptions.
		/// </summary>
		private void StartScan()
		{
			// Pause returns only after the poller has acknowledged and stopped querying, so these
			// fields are not changed mid-scan. Any outstanding PauseScan counts are also cleared.
			this.poller.Pause();
			this.isScanning = true;
			this.scanInhibitCounter = 0;
			this.poller.Unpause();
		}

		/// <summary>
		/// Pauses periodic scanning of the instrument. Thread-safe method, throws no exceptions.
		/// </summary>
		internal void PauseScan()
		{
			this.poller.Pause();
			this.scanInhibitCounter++;
			this.poller.Unpause();
		}

		/// <summary>
		/// Resumes periodic scanning of the instrument. Thread-safe method, throws no exceptions.
		/// </summary>
		internal void ResumeScan()
		{
			// Does not pause the poller itself; StartScan does the handshake once the count
			// reaches zero. For example, two PauseScan calls give 2. The first ResumeScan leaves
			// 1, so scanning stays held, and the second reaches 0 and restarts scanning. An
			// unmatched ResumeScan goes to -1 and is reset to 0.
			this.scanInhibitCounter--;
			if (this.scanInhibitCounter <= 0)
			{
				this.scanInhibitCounter = 0;
				if (this.isScanning)
					this.StartScan();
			}
		}

		internal double ReadCurrentTemperature()
		{
			return temperatureSetter.Value.Get().Value;
		}

		internal DoubleEx GetAverageTemperature(double windowWidth)
		{
			TableValue history = this.temperatureHistory.History;
			double maxTime;

			// Size and first and last times are read under the history lock so they agree with
			// each other. The integration below runs after the lock is released.
			using(history.lockNonRecursive(1))
			{
				int size = history.getHeight();
				if (size == 0)
					return DoubleEx.Undefined;

				IDoubleVector timeHistory = history.getTimeColumn("time");

				maxTime = timeHistory[size - 1];
				// Undefined unless the history covers the whole window. Example: samples at times
				// 10 through 70 with windowWidth 30 give maxTime 70. Since 10 is not after 40, the
				// average runs from 40 to 70. With windowWidth 100 the window would start at -30,
				// before the first sample, so the result is Undefined.
				if(timeHistory[0] > maxTime - windowWidth)
					return DoubleEx.Undefined; // insufficient data
			}

			Integrator integrator = new Integrator(history, "temperature", "time");
			double averageValue = integrator.calculateAverage(maxTime - windowWidth, maxTime);

			if (!DoubleUtilities.IsValid(averageValue))
				return DoubleEx.Undefined;

			return averageValue;
		}

		/// <summary> Processes a valid datapoint. </summary>
		/// <param name="strDatapoint">Incoming response string.</param>
		private void ProcessDatapoint(String strDatapoint)
		{
			Console.WriteLine("Received: " + strDatapoint);

			string tempStr = strDatapoint;
			double a;
			// Only answers that parse as a float in the invariant culture are kept, such as
			// "23.512" or "2.3512E+01". Anything else is dropped without a history entry.
			if(!Double.TryParse( strDatapoint, NumberStyles.Float, CultureInfo.InvariantCulture, out a))
				return;

			double value = Double.Parse(tempStr, CultureInfo.InvariantCulture);

			AbsTime now = AbsTime.Now;

			// The history row is stamped with the time of processing, not the time of the query.
			this.temperatureHistory.Append(now, value);
			this.temperatureSetter.Set(value);
		}

		private static readonly TimeSpan ResponseTimeout = TimeSpan.FromSeconds(5.0);

		private class DataPoller
		{
			private Fluke1523ServerDevice owner;
			/// <summary>
			/// Starts inhibited, so no query is sent until StartScan's Unpause clears this.
			/// </summary>
			private bool inhibit = true;
			private bool shouldTerminate = false;
			private bool waitingForAcknowledge = false;
			private TickCount tickLastValidData;
			private int nAbsentResponses;

			/// <summary>
			/// Set by the run loop each time it consumes waitingForAcknowledge. Pause and Unpause
			/// wait on it.
			/// </summary>
			private EventSemaphore ackEvent = new EventSemaphore();

			internal DataPoller(Fluke1523ServerDevice owner)
			{
				this.owner = owner;
			}

			/// <summary>
			/// Sets the flags under the lock and wakes the loop, then waits for the loop to
			/// acknowledge. A query already in progress finishes first, so once this returns no new
			/// query starts until Unpause.
			/// </summary>
			internal void Pause()
			{
				lock (this)
				{
					this.inhibit = true;
					this.waitingForAcknowledge = true;
					Monitor.PulseAll(this);
				}

				try
				{
					this.ackEvent.await();
				}
				catch (ThreadInterruptedException)
				{
				}
			}

			internal void Unpause()
			{
				lock (this)
				{
					this.inhibit = false;
					this.waitingForAcknowledge = true;
					Monitor.PulseAll(this);
				}

				try
				{
					this.ackEvent.await();
				}
				catch (ThreadInterruptedException)
				{
				}
			}

			internal void run()
			{
				this.tickLastValidData = TickCount.Now;

				try
				{
					while (true)
					{
						SCPIServerDeviceSocket s;

						lock (this)
						{
							if (!this.waitingForAcknowledge)
							{
								// Sleeps up to 100 ms between iterations unless an acknowledgement
								// is already pending. Pause and Unpause cut the sleep short with
								// PulseAll.
								Monitor.Wait(this, 100);
							}

							if (this.waitingForAcknowledge)
							{
								this.waitingForAcknowledge = false;
								this.ackEvent.Set();
								continue;
							}

							if (this.shouldTerminate)
								break;

							if (this.inhibit)
								continue;
						}

						// The owner's fields are read outside the lock. StartScan and PauseScan
						// change them only while this loop is held in the inhibit branch.
						if (this.owner.isScanning)
						{
							// If not inhibited - perform a scan
							if (this.owner.scanInhibitCounter == 0)
							{
								s = this.owner.getDeviceSocket();

								string answerString = s.sendCommandAndAwaitAnswer("fetc?", 5000);

								if (answerString != null && answerString.Length > 0)
								{
									this.nAbsentResponses = 0;
									this.tickLastValidData = TickCount.Now;
									this.owner.ProcessDatapoint(answerString);
								}
								else
								{
									// Did not get a good response...

									this.nAbsentResponses++;
									TimeSpan sinceLastGoodResponse = TickCount.Now - this.tickLastValidData;

									// Gives up only when both limits are met. Fast empty answers
									// reach the count of 2, but polling continues until 5 seconds
									// have passed since the last good answer or since the thread
									// started.
									if (sinceLastGoodResponse >= Fluke1523ServerDevice.ResponseTimeout
										&& this.nAbsentResponses >= ResponseCountout)
									{
										// Give up and disconnect after ResponseTimeout and ResponseCountout consecutive empty responses
										break;
									}
								}
							}
						}
					}

					// No thread will acknowledge after this point, so the event is set with
					// SetLasting rather than Set before the owner unregisters and closes.
					this.shouldTerminate = true;
					this.ackEvent.SetLasting();
					this.owner.Disconnect();
				}
				catch (ThreadInterruptedException)
				{
				}
				catch (System.IO.IOException)
				{
					// An IOException from the socket ends polling the same way as giving up. An
					// interrupt ends the thread without these steps.
					this.shouldTerminate = true;
					this.ackEvent.SetLasting();
					this.owner.Disconnect();
				}
			}
		}

		/// <summary>
		/// Number of consecutive empty answers needed, together with ResponseTimeout, before the
		/// poller gives up.
		/// </summary>
		private const int ResponseCountout = 2;
	}
}
