/*
 * Drives Hart 1521/1522-family thermometers over an SCPI socket. A DataPoller thread sends "t" and
 * passes each non-empty answer to ProcessDatapoint. That method keeps only answers of the form
 * "t:" followed by a number and a space. Readings go through a SequentialWorker into a timed
 * history and the volatile currentTemperature value. Scan state is changed only under a
 * Pause/Unpause handshake with the poller thread. The poller disconnects and unregisters the
 * device after repeated empty answers or an IOException.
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

namespace GaltaVan.LabAssistant.Devices.Implementations.Hart.Thermometers.Hart1522
{
	public class Hart1522ServerDevice : SCPIServerDevice
	{
		private Hart1522DeviceImpl deviceImpl;
		private DataPoller poller;

		/// <summary>
		/// Shared by the history appender and the temperature setter. It is started in the
		/// constructor before InitDataSet creates them.
		/// </summary>
		private SequentialWorker workPostponer = new SequentialWorker();

		/// <summary> Contains acquired data. </summary>
		private DataSet data;

		private bool isConnected;

		// Command state
		private bool isScanning = true;

		/// <summary>
		/// Count of outstanding PauseScan calls. Queries are sent only while it is zero.
		/// </summary>
		private int scanInhibitCounter;

		// Logging state.
		private DelayedAppender temperatureHistory;

		private DelayedSetter temperatureSetter;

		public Hart1522ServerDevice(SocketProvider socketProvider)
			: base("Hart1522", socketProvider)
		{
			this.workPostponer.Start(ThreadPriority.Normal, true, "Hart1522");
			this.poller = new DataPoller(this);

			this.InitDataSet();
			this.InitLoggers();
			// Must follow InitDataSet because its base constructor is passed this.Data, which is
			// null before that.
			this.deviceImpl = new Hart1522DeviceImpl(this);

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
			// Started before SendDeviceSetup, since StartScan's Pause and Unpause wait for this
			// thread's acknowledgement and would block otherwise.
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
			// Only the first call unregisters and closes. The poller thread calls this when it
			// stops polling.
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

				// Exposed data set that nests the base persistent, volatile and history sets under
				// fixed keys.
				this.data = new DataSet("Hart1522Data:HartData");
				this.data.addValue(this.PersistentData, "persistentData");
				this.data.addValue(this.VolatileData, "volatileData");
				this.data.addValue(this.HistoriesData, "histories");

				DataSet persistentDataSet = this.PersistentData;
				DataSet volatileDataSet = this.VolatileData;

				// Keeps the latest reading under publicData.currentTemperature.
				// ReadCurrentTemperature reads it back from here.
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
			// Pause blocks until the poller acknowledges and stops querying, so these fields
			// change between scans. Unpause then re-enables scanning.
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
			// Only the call that brings the count to zero restarts scanning. For example, 1
			// becomes 0 and StartScan runs, while 3 becomes 2 and scanning stays held. A count
			// driven below zero is reset to 0.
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

			// The size and the first and last times are read together under the lock. The
			// integrator then averages the temperature column over [maxTime - windowWidth,
			// maxTime].
			using(history.lockNonRecursive(1))
			{
				int size = history.getHeight();
				if (size == 0)
					return DoubleEx.Undefined;

				IDoubleVector timeHistory = history.getTimeColumn("time");

				maxTime = timeHistory[size - 1];
				// Example: samples at times 0 to 120 with windowWidth 60 give an average over 60
				// to 120. With windowWidth 200 the window would start at -80, before the first
				// sample, so the result is Undefined.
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

			// Answers without a colon, or with the colon anywhere but index 1, are ignored. A
			// leading 'f' is accepted and ignored, and any other letter is dropped.
			int colonIndex = strDatapoint.IndexOf(':');
			if(colonIndex < 0)
				return;

			if(colonIndex == 1)
			{
				switch(strDatapoint[0])
				{
				case 'f':
					break;
				case 't':
					int valueIndex = colonIndex + 1;
					// Skips everything that is neither a digit nor '-', so a leading '+' is
					// skipped too. The number must be followed by a space. Example: "t: 23.456 C"
					// gives valueIndex 3 and endIndex 9, so "23.456" is parsed; "t: 23.456" with
					// no trailing space is dropped.
					while(valueIndex < strDatapoint.Length && !Char.IsDigit(strDatapoint[valueIndex]) && strDatapoint[valueIndex] != '-')
						valueIndex++;

					int endIndex = strDatapoint.IndexOf(' ', valueIndex);
					if(endIndex < 0)
						return;
					try
					{
						string strVal = strDatapoint.Substring(valueIndex, endIndex - valueIndex);
						double value = Double.Parse(strVal, CultureInfo.InvariantCulture);

						AbsTime now = AbsTime.Now;

						this.temperatureHistory.Append(now, value);
						this.temperatureSetter.Set(value);
					}
					catch(Exception)
					{
					}
					break;
				default:
					return;
				}
			}
		}

		private static readonly TimeSpan ResponseTimeout = TimeSpan.FromSeconds(5.0);

		private class DataPoller
		{
			private Hart1522ServerDevice owner;
			/// <summary>
			/// Starts inhibited; StartScan's Unpause clears it and lets queries begin.
			/// </summary>
			private bool inhibit = true;
			private bool shouldTerminate = false;
			private bool waitingForAcknowledge = false;
			private TickCount tickLastValidData;
			private int nAbsentResponses;

			/// <summary>
			/// The loop sets this once per consumed waitingForAcknowledge. Pause and Unpause wait
			/// on it.
			/// </summary>
			private EventSemaphore ackEvent = new EventSemaphore();

			internal DataPoller(Hart1522ServerDevice owner)
			{
				this.owner = owner;
			}

			/// <summary>
			/// Raises inhibit and requests an acknowledgement under the lock, then waits. A query
			/// already running finishes before the loop acknowledges.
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
								// Waits up to 100 ms unless an acknowledgement is pending.
								// PulseAll from Pause or Unpause wakes it early.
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

						// Read without the lock. StartScan and PauseScan change these only while
						// the loop sits in the inhibit branch.
						if (this.owner.isScanning)
						{
							// If not inhibited - perform a scan
							if (this.owner.scanInhibitCounter == 0)
							{
								s = this.owner.getDeviceSocket();

								string answerString = s.sendCommandAndAwaitAnswer("t", 5000);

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

									// Both limits must hold. Example: if each empty answer takes 3
									// seconds, the first comes at about 3 seconds with a count of
									// 1 and polling continues. The second comes at about 6 seconds
									// with a count of 2, past 5 seconds, so the poller stops.
									if (sinceLastGoodResponse >= Hart1522ServerDevice.ResponseTimeout
										&& this.nAbsentResponses >= ResponseCountout)
									{
										// Give up and disconnect after ResponseTimeout and ResponseCountout consecutive empty responses
										break;
									}
								}
							}
						}
					}

					// Nothing will acknowledge after this, so ackEvent is set with SetLasting
					// before the owner disconnects.
					this.shouldTerminate = true;
					this.ackEvent.SetLasting();
					this.owner.Disconnect();
				}
				catch (ThreadInterruptedException)
				{
				}
				catch (System.IO.IOException)
				{
					// Socket IOException ends polling like giving up. An interrupt exits without
					// disconnecting.
					this.shouldTerminate = true;
					this.ackEvent.SetLasting();
					this.owner.Disconnect();
				}
			}
		}

		/// <summary>
		/// Consecutive empty answers needed, alongside ResponseTimeout, before the poller gives up.
		/// </summary>
		private const int ResponseCountout = 2;
	}
}
