using System;
using System.Threading;
using GaltaVan.Com.Socket;
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Protocols.Scpi;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Server.Device;

namespace GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters.HP34401a
{
/// <summary>
/// An Agilent/HP 34401A multimeter.
/// </summary>
public class  HP34401AServerDevice : HPMultimeterServerDevice {
    internal DataSet hpData;

    private SocketProvider socketProvider;

    private ChannelServer channelServer;

    private ChannelControllerRPC channelRPC;

    private HP34401ADeviceImpl deviceImpl;

    private bool isConnected = false;

private bool isScanning =false;

private int scanInhibitCounter =0;

/// <summary>
	/// number of send commands without a reply
 /// </summary>
private const int ResponseCountout = 2;

/// <summary>
/// A silent meter is dropped only when both this span has passed since the last valid reading and
/// at least ResponseCountout reads came back empty.
/// </summary>
private static readonly TimeSpan ResponseTimeout = TimeSpan.FromSeconds(10);

private static readonly TimeSpan ReadoutTimeout = TimeSpan.FromSeconds(60);

private DataPoller poller;

public HP34401AServerDevice(SocketProvider socketProvider)
	: base("HP34401A",socketProvider)
	{
	this.socketProvider = socketProvider;
	// The poller must exist before startup runs, because startScan and the pause calls all go
	// through it.
	poller = new DataPoller(this);
	this.InitDataSet();
	this.InitLoggers();
	deviceImpl = new HP34401ADeviceImpl(this);
	RPCServerOpener.ServerContext context = RPCServerOpener.createServerContext();
	this.channelServer = new ChannelServer(this, context.ServerSocket);
	RPCServerOpener connector = new RPCServerOpener(context, channelServer, this.channelServer.getRPCInfo());
	connector.RPCServerOpened += new RPCServerOpenedEventHandler(this.onServerOpened);
	connector.Start();
}

internal DataSet HPData { get { return hpData; } }

	public ChannelControllerRPC getChannelControllerRPC() {
		return this.channelRPC;
	}
	
	protected override string getProductNameShort() {
	    return "hp34401a";
	}

protected override string GetGenericName(string hostName)
	{
	return "HP34401A and some id";
	}

/// <summary>
/// Creates the top level data sets for this device:
/// the persistent data, which is saved and restored between sessions,
/// and <i>hpData</i>, which combines the persistent data and the histories.
/// The persistent data holds the channel settings and the scan flag.
/// </summary>
protected  void InitDataSet() {
    try {
	// false: new data is not kept.
	base.InitDataSet(false); //do not keep new data
	this.hpData = new DataSet("HP34401aData:HPMultimeterData:HPData");
	hpData.addValue(PersistentData,"persistentData");
	hpData.addValue(HistoriesData,"histories");

	DataSet pd=PersistentData;
	DataSet volData = VolatileData;

	DataSet channelData = DataSetUtil.addDataSet(pd, "publicData.channelData");

	channelData.setString("name", null);
	channelData.setString("function", "VOLT:DC");
	channelData.setFloat("range", 10.0);
	channelData.setFloat("resolution", 200.0);
	channelData.setFloat("offset", 0.0);
	channelData.setString("unit", null);
	channelData.setBoolean("scalingEnabled", false);
	// The scan flag defaults to true, so readings are polled as soon as setup finishes.
	channelData.setBoolean("scan", true);

	DataSetUtil.addBooleanValue(pd, "publicData.scanAlways", true);
    } catch (DataSetException e) {
	Unexpected.exception(e);
    }
} // end initDataSet


/**
 * Fill in the device setup. This could be a longer procedure 
 * if we have to downlowad some
 * firmware. Even this should be done in a separate thread...
 */
private void sendDeviceSetup() {
	try {
		this.deviceSocket.sendCommand("SYST:REM");
		// Each setup command is followed by a half-second pause, so the whole setup takes about
		// two seconds.
		Thread.Sleep(500);
		this.deviceSocket.sendCommand("TRIG:COUNT INF");

		Thread.Sleep(500);
		this.deviceSocket.sendCommand("TRIG:SOURCE IMM");

		Thread.Sleep(500);
		this.deviceSocket.sendCommand("TRIG:DELAY:AUTO ON");

		Thread.Sleep(500);
	} catch (ThreadInterruptedException e) {
		// just let it die
	}
	// Runs even if the sleeps were interrupted, so scanning always starts after setup.
	this.startScan();
}

/**
 * Initiates device connection and setup in a short separate 
 * thread. This thread is disposable : it will not wait even if the 
 * channel controller RPC connection should stall.
 * Operation will resume when/if the RPC <code>onServerOpened()<code>
 * callback gets called.
 */
private void startup() {
	this.deviceSocket.senderOpen(true);
	// The poller thread starts inhibited and reads nothing until startScan unpauses it.
	ThreadEx tr = new ThreadEx(new ThreadStart(this.poller.run));
	tr.Start();
	sendDeviceSetup();
	ServerDeviceManager.newDevice(this);
	DeviceManager.Local.AddDevice(this.deviceImpl);
	// Set last, so Disconnect does nothing while startup is still running.
	this.isConnected = true;
}

private void Disconnect() {
	// The flag makes Disconnect run only once, even if it is called again.
	if (this.isConnected) {
		this.isConnected = false;
		DeviceManager.Local.RemoveDevice(this.deviceImpl);
		ServerDeviceManager.lostDevice(this);
		this.channelServer.close();
		this.Close();
	}
}

internal SCPIServerDevice.SCPIServerDeviceSocket DeviceSocket { get { return base.getDeviceSocket(); } }

internal DataSet getPublicData() {
	return this.PersistentData.getDataSet("publicData");
}

/**
 * Returns a data set for a specified channel.
 * For this instrument , there is just one channel.
 */
internal  DataSet getChannelData() {
    return PersistentData.getDataSet("publicData.channelData");
}

protected override DataSet GetChannelData(int chIndex)
	{
	return PersistentData.getDataSet("publicData.channelData");
	}

protected override int GetChannelId(int chIndex) {
	// This instrument has a single channel, so every index maps to the same id and the same data
	// set.
	return 101;
}

private void startScan()
    {
    // Polling is held off while the trigger commands are sent, so a READ? is never sent in the
    // middle of them.
    this.poller.pause();
    this.isScanning = true;
    this.scanInhibitCounter = 0;
    try
	{
	DataSet channelData = PersistentData.getDataSet("publicData.channelData");
	// The lock is held only long enough to read the flag, not while commands go out.
	AcquiredLock l = channelData.lockNonRecursive(1);
	bool scan = channelData.getRawBoolean("scan");
	l.Unlock();
	if (scan)
	    {
	    // Overrides the infinite trigger count from setup with one trigger and one sample, so each
	    // READ? returns a single reading.
	    this.deviceSocket.sendCommand("TRIG:COUNT 1");
	    this.deviceSocket.sendCommand("TRIG:SOURCE IMM");
	    this.deviceSocket.sendCommand("SAMP:COUNT 1");
	    this.deviceSocket.sendCommand("TRIG:DELAY:AUTO ON");
	    }
	} catch (DataSetException e)
	{
	Unexpected.exception(e);
	}
    this.poller.unpause();
}


/// <summary>
/// Pausing and unpausing the poller makes the counter change while the poller is between reads; the
/// nonzero counter then stops the reads.
/// </summary>
public void pauseScan() {
	this.poller.pause();	
	this.scanInhibitCounter ++;
	this.poller.unpause();
}

/// <summary>
/// Pauses can nest; scanning restarts only when every pause has been matched, and the counter is
/// clamped at zero if there are extra resumes.
/// </summary>
public void resumeScan() {
	this.scanInhibitCounter--;
	if(this.scanInhibitCounter <= 0) {
		this.scanInhibitCounter = 0;
		if(this.isScanning) {
			this.startScan();
		}
	}
}

/**
 * We don't need it since polling is used...
 */

protected override void processResponse(string response) {
}

private void processDatapoint(string response) {
    try {
	// The reading is parsed with the invariant culture because the meter always uses '.' as the
	// decimal point; replies that cannot be parsed are silently dropped.
	double value = Double.Parse(response,System.Globalization.CultureInfo.InvariantCulture);
	double rtime = this.channelServer.getCurrentRelativeTime();
	// 0 is the sample's channel index; this meter has only one channel.
	this.channelServer.OnSampleRead(rtime, 0, value);
    } catch (Exception) {
    }
}

// Callback to start operation
void onServerOpened(RPCServer server, RPCClient rpcClient) {			
	this.channelRPC = (GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters.ChannelControllerRPC)rpcClient; 
	startup();
}

    /// <summary>
    /// Runs on its own thread; pause and unpause block until this thread has acknowledged the
    /// change, so on return the new state is in effect.
    /// </summary>
    class DataPoller {
        private HP34401AServerDevice owner;
        private bool inhibit = true;
        private EventSemaphore ackEvent = new EventSemaphore();
        private bool shouldTerminate = false;
        private bool waitingForAcknowledge = false;
        private TickCount tickLastValidData;
        private int nAbsentResponses = 0;

        internal DataPoller(HP34401AServerDevice owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// Wakes the poll loop and waits for its acknowledgement; once this returns, no new READ?
        /// will be sent.
        /// </summary>
        internal void pause() {
            lock (this) {
                this.inhibit = true;
                this.waitingForAcknowledge = true;
                Monitor.PulseAll(this);
	    }
	    try {
		   this.ackEvent.await(); //until the other thread sets the event
	    } catch (ThreadInterruptedException) {
	    }
	}

	internal void unpause()
        {
            lock (this) {
		this.inhibit = false;
		this.waitingForAcknowledge = true;
		Monitor.PulseAll(this);
	    }
	    try {
		this.ackEvent.await(); //until the other thread sets the event
	    } catch (ThreadInterruptedException) {
	    }
	}

	internal void run() {
		this.tickLastValidData = TickCount.Now;
		try {
		     while (true) {
			lock (this) {
			     if (!this.waitingForAcknowledge) {
				// Waits up to 100 ms, so a shutdown or inhibit change is noticed without busy
				// spinning.
				Monitor.Wait(this, 100);
			    }
			    // An acknowledgement is handled before the terminate and inhibit checks, so a
			    // waiting caller is never left blocked.
			    if (this.waitingForAcknowledge) {
				this.waitingForAcknowledge = false;
				this.ackEvent.Set();
				continue;
			    }if (this.shouldTerminate) {
				break;
			    }if (this.inhibit) {
				continue;
			    }
			}
			if (owner.isScanning && owner.scanInhibitCounter == 0) {
			    SCPIServerDevice.SCPIServerDeviceSocket socket = owner.getDeviceSocket();
			    // The call blocks for up to 20 seconds; an empty reply counts as a missed reading.
			    string response = socket.sendCommandAndAwaitAnswer("READ?", 20000);
				if (response != null && response.Length > 0) {
				    this.nAbsentResponses = 0;
				    this.tickLastValidData = TickCount.Now;
				    owner.processDatapoint(response);
				    continue;
				}bool disconnect = false;
				if (response == null || response.Length == 0) {
				    this.nAbsentResponses++;
				    TimeSpan span = TickCount.Now - this.tickLastValidData;
				    // Example: two empty replies in a row, each taking 20 seconds, pass the
				    // 10-second limit and trigger a disconnect.
				    if (span >= HP34401AServerDevice.ResponseTimeout 
					&& this.nAbsentResponses >= HP34401AServerDevice.ResponseCountout) {
					disconnect = true;
				    }
				} else {
				    TimeSpan span = TickCount.Now - this.tickLastValidData;
				    if (span >= HP34401AServerDevice.ReadoutTimeout) {
					disconnect = true;
				    }
				}
				if (!disconnect)
				    continue;
				this.shouldTerminate = true;
				// SetLasting leaves the event set, so any later pause or unpause returns at once
				// instead of waiting on a stopped thread.
				this.ackEvent.SetLasting();
				owner.Disconnect();
				return;
			}
			// While not scanning, the miss count is reset, so misses from before a pause do not
			// add up.
			this.nAbsentResponses = 0;
		     } // end while
		} catch (ThreadInterruptedException e) {
			// just let it die
		} catch (System.IO.IOException e) {
			this.shouldTerminate = true;
			this.ackEvent.SetLasting();
			owner.Disconnect();
		}
	}
    }
}
}
