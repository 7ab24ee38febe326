/*
 * Runs the acquisition loop on its own thread. Each pass reads every enabled interface channel in
 * turn and normalizes the counts. It then hands the values to the owner's Report methods, per
 * calorimeter, per side channel and for the three auxiliary sensors. Pause, Unpause and Terminate
 * reach the loop through the object's monitor and two event semaphores, and each caller waits
 * until the loop has acknowledged. A timer watches the time since the last readout and disconnects
 * the device when data stops arriving.
 */
using GaltaVan.DataSets;
using GaltaVan.Diagnostics;
using GaltaVan.LabAssistant.Devices.Protocols;
using GaltaVan.LabAssistant.Devices.Protocols.HRDL;
using GaltaVan.Util;
using System;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir
{
    public partial class TAMAirServerDevice
    {
        /// <summary>
        /// Owns the channel configuration and the run loop. inhibit starts true, so nothing is
        /// collected until Unpause.
        /// </summary>
        private class DataPoller
        {
            private TAMAirServerDevice owner;

            /// <summary>
            /// Configuration and last readout of one interface channel. adLastReadout is the
            /// normalized 0..1 reading, and timeLastReadout is when it was taken.
            /// </summary>
            private class ChannelData
            {
                internal AbsTime timeLastReadout;
                internal double adLastReadout;
                internal HRDLRange range = HRDLRange._1250mV;
                internal HRDLConversionTime conversionTime = HRDLConversionTime._340ms;
                internal HRDLSingleEndedSetting singleEndedSetting
                    = HRDLSingleEndedSetting.SingleEnded;
                internal bool enabled = true;
            }

            // True if we should stop polling and shut down after waiting the specified delay.
            private bool shouldTerminate = false;

            // Semaphore that is unlocked when run() has exited.
            private EventSemaphore eventExited = new EventSemaphore(false);

            // Monitor lock on this is used to tell if when changes must be picked up.

            // True if we're waiting for the next collect to finish.
            private bool waitingForAcknowledge = false;

            // Event that will be triggered when run() sees waitingForAcknowledge = true.
            private EventSemaphore ackEvent = new EventSemaphore();

            // True if we shouldn't collect the next readout.
            private bool inhibit = true;

            /// <summary>
            /// TrigFetchSettings sets this from another thread, and the loop reloads the ranges at
            /// the start of its next pass.
            /// </summary>
            private bool pendingFetchSettings;

            /// <summary>
            /// tickLastData is refreshed after each successful readout and checked by timer_Tick.
            /// </summary>
            private TickCount tickLastData = TickCount.Now;
            private TickCount tickLastValidData = TickCount.Now;
            private int nAbsentResponses = 0;

            private ChannelData[] channelDatas;

            private VanillaTimer timer;
            /// <summary>
            /// Counts consecutive timer ticks that found no readout for more than 30 seconds.
            /// </summary>
            private int nTimeouts = 0;


            /// <summary>
            /// Sets the channel layout. Channels 0-11 start at the 313 mV range, the even channels
            /// 0, 2, 4 and 6 are differential, 12 and 13 use 2500 mV, 14 is differential at 2500
            /// mV, and 15 is disabled. Writing index 15 requires the interface to report at least
            /// 16 channels.
            /// </summary>
            internal DataPoller(TAMAirServerDevice owner)
            {
                this.owner = owner;
                int numChannels = owner.hrdlInterface.NumChannels;
                channelDatas = new ChannelData[numChannels];

                for (int i = 0; i < channelDatas.Length; ++i)
                {
                    channelDatas[i] = new ChannelData();
                }

                // Set up all ranges.
                for (int i = 0; i < IndexChannelHeatsinkBottomTemperature; ++i)
                    channelDatas[i].range = HRDLRange._313mV;

                // Every second channel should be differential.
                for (int i = 0; i < 4; ++i)
                    channelDatas[i * 2].singleEndedSetting
                        = HRDLSingleEndedSetting.Differential;

                channelDatas[IndexChannelHeatsinkBottomTemperature].range = HRDLRange._2500mV;
                channelDatas[IndexChannelHeatsinkTopTemperature].range = HRDLRange._2500mV;
                channelDatas[IndexChannelRefResistor].singleEndedSetting
                    = HRDLSingleEndedSetting.Differential;
                channelDatas[IndexChannelRefResistor].range = HRDLRange._2500mV;

                // Disable unused channels.
                channelDatas[15].enabled = false;

                // The watchdog runs from construction on, but timer_Tick resets its count while
                // the loop is inhibited.
                timer = new VanillaTimer(new EventHandler(timer_Tick), 1000);
                timer.Enabled = true;
            }

            /// <summary>
            /// Sets the stop flag, wakes the loop, waits until run has signalled its exit, and then
            /// disables the watchdog. The inner retry loops also test shouldTerminate, so a readout
            /// that keeps failing ends once this is called.
            /// </summary>
            internal void Terminate()
            {
                shouldTerminate = true;

                lock (this)
                {
                    System.Threading.Monitor.PulseAll(this);
                }

                eventExited.@await();
                timer.Enabled = false;
            }

            /// <summary>
            /// Sets inhibit and waits for the loop's acknowledgment. The loop checks the flag only
            /// at the top of a pass, so when Pause returns, any pass in progress has finished and
            /// no new one has begun.
            /// </summary>
            internal void Pause()
            {
                lock (this)
                {
                    inhibit = true;
                    waitingForAcknowledge = true;
                    System.Threading.Monitor.PulseAll(this);
                }
                try
                {
                    ackEvent.@await();
                }
                catch (System.Threading.ThreadInterruptedException)
                {
                    // Ignore.
                }
            }

            /// <summary>
            /// Reloads the ranges on the calling thread first, then lifts inhibit and waits for the
            /// same acknowledgment as Pause.
            /// </summary>
            internal void Unpause()
            {
                this.FetchSettings();
                lock (this)
                {
                    inhibit = false;
                    waitingForAcknowledge = true;
                    System.Threading.Monitor.PulseAll(this);
                }
                try
                {
                    ackEvent.@await();
                }
                catch (System.Threading.ThreadInterruptedException)
                {
                    // Ignore.
                }
            }

            internal void TrigFetchSettings()
            {
                pendingFetchSettings = true;
            }

            /// <summary>
            /// Applies the persisted default range to each calorimeter, or
            /// DefaultDefaultCalorimeterRange when the default is invalid, unless the calorimeter's
            /// setting holds a valid override. Calorimeters 0-3 set their channels 2i and 2i+1, and
            /// calorimeters 4-7 set channel i + 4. Calorimeter 1, for example, sets channels 2 and
            /// 3, and calorimeter 5 sets channel 9.
            /// </summary>
            private void FetchCalorimeterRange()
            {
                int defaultRange = owner.TAMAirData.getRawInteger("persistentData.publicData.defaultCalorimeterRange");
                HRDLRange hrdlRange = (HRDLRange)(IsValidRange((HRDLRange)defaultRange)
                    ? defaultRange : (int)(DefaultDefaultCalorimeterRange));

                for (int i = 0; i < owner.NumCalorimeters; ++i)
                {
                    DataSet settingDataset = owner.TAMAirData
                        .getDataSet("persistentData.publicData.settings[" + i + "]");
                    IntEx settingOverride = settingDataset.GetIntEx("calorimeterRangeOverride");
                    HRDLRange hrdlRangeCalorimeter = hrdlRange;
                    if (settingOverride.Valid && IsValidRange((HRDLRange)settingOverride.Value))
                    {
                        hrdlRangeCalorimeter = (HRDLRange)settingOverride.Value;
                    }

                    if (i >= 4)
                    {
                        channelDatas[8 + i - 4].range = hrdlRangeCalorimeter;
                    }
                    else
                    {
                        channelDatas[2 * i].range = hrdlRangeCalorimeter;
                        channelDatas[2 * i + 1].range = hrdlRangeCalorimeter;
                    }
                }
            }

            /// <summary>
            /// The pending flag is cleared before the read, so a TrigFetchSettings call made during
            /// the read causes another fetch. After an interface exception, it waits 20 ms and sets
            /// the flag again so that the next pass retries.
            /// </summary>
            private void FetchSettings()
            {
                try
                {
                    this.pendingFetchSettings = false;
                    this.FetchCalorimeterRange();
                }
                catch (PicoException e)
                {
                    dbgLogger.Warn(
                        String.Format("Caught exception on FetchCalorimeterRange. \"{0}\".", e.Message), e);
                    System.Threading.Thread.Sleep(TimeSpan.FromMilliseconds(20));
                    this.pendingFetchSettings = true;
                }
            }

            /// <summary>
            /// Maps the normalized 0..1 reading to a symmetric voltage for the channel's range. If
            /// GetRange returns 2.5, a reading of 0.75 gives (0.75 - 0.5) * 2 * 2.5 = 1.25 V, and
            /// 0.5 gives 0.
            /// </summary>
            private double GetChannelUReadout(int indexChannel)
            {
                ChannelData channelData = channelDatas[indexChannel];
                double fullVoltage = HRDLInterface.GetRange(channelData.range);

                // internal HRDL range ([0,1]) -> Physical voltages ([-fv, fv])
                double adReadout = (channelData.adLastReadout - 0.5) * 2 * fullVoltage;
                return adReadout;
            }

            /// <summary>
            /// One pass reads all channels first and reports afterwards, so every report uses
            /// readings from the same pass. A pending handshake is served before the stop flag and
            /// the inhibit check.
            /// </summary>
            internal void run()
            {

                tickLastValidData = TickCount.Now;
                try
                {
                    while (true)
                    {
                        lock (this)
                        {
                            // Waits at most 100 ms per turn, so the flags are re-checked even
                            // without a pulse.
                            if (!waitingForAcknowledge)
                                System.Threading.Monitor.Wait(this, 100);

                            // Acknowledges a Pause or Unpause and starts the loop over, so a
                            // pending handshake is answered before any further collection.
                            if (waitingForAcknowledge)
                            {
                                waitingForAcknowledge = false;
                                ackEvent.Set();
                                continue;
                            }

                            if (shouldTerminate)
                                break;

                            // While inhibited, the loop only serves handshakes and the stop flag.
                            if (inhibit)
                            {
                                continue;
                            }
                        }

                        // Checked outside the monitor; a TrigFetchSettings call is picked up at
                        // the latest on the next pass.
                        if (this.pendingFetchSettings)
                        {
                            this.FetchSettings();
                        }

                        // The owner's counter is read once per pass. PauseScan and StartScan
                        // change it only while the loop is paused.
                        if (owner.isScanning)
                        {
                            // The rest of the data collection outside synchronized block below - this.scanInhibitCounter should be checked only once.
                            if (owner.scanInhibitCounter == 0)
                            {
                                for (int channel = 0; channel < channelDatas.Length; ++channel)
                                {
                                    ChannelData channelData = channelDatas[channel];
                                    if (channelData.enabled)
                                    {
                                        HRDLRange range = channelData.range;
                                        HRDLConversionTime conversionTime = channelData.conversionTime;
                                        short status;
                                        int adCounts;
                                        // The interface lock is held through all retries for this
                                        // channel, so TransmitDigitalOuts cannot write while it is
                                        // being read.
                                        lock (owner.hrdlInterface)
                                        {
                                            while (true)
                                            {
                                                if (shouldTerminate)
                                                {
                                                    return;
                                                }
                                                try
                                                {
                                                    // Interface channel numbers start at 1, so array
                                                    // index 0 is interface channel 1. A null result is
                                                    // retried at once, and an exception is logged and
                                                    // retried after 20 ms, with no limit on attempts.
                                                    int? res = owner.hrdlInterface.GetSingleValueCareful(channel + 1, range, conversionTime, channelData.singleEndedSetting, out status);
                                                    if (!res.HasValue)
                                                    {
                                                        dbgLogger.Warn("PicoLogger collect timed out. Trying again");
                                                        continue;
                                                    }
                                                    adCounts = res.Value;
                                                    break;
                                                }
                                                catch (PicoException e)
                                                {
                                                    dbgLogger.Warn(
                                                        String.Format("Caught exception on Collect, Wait or Get. \"{0}\". Trying again.", e.Message), e);
                                                    System.Threading.Thread.Sleep(TimeSpan.FromMilliseconds(20));
                                                }
                                            }
                                        }
                                        // Set right after the readout succeeds, so the watchdog
                                        // counts only successful reads.
                                        tickLastData = TickCount.Now;


                                        // A non-zero status only adds a half-second pause; the
                                        // value is still used.
                                        if (status != 0)
                                        {
                                            System.Threading.Thread.Sleep(TimeSpan.FromSeconds(0.5));
                                        }

                                        // Get the max and min AD counts to test the validity of the
                                        // value.
                                        int minCount;
                                        int maxCount;

                                        while (true)
                                        {
                                            try
                                            {
                                                if (shouldTerminate)
                                                {
                                                    return;
                                                }
                                                // Retried until it succeeds or termination is
                                                // requested.
                                                owner.hrdlInterface
                                                    .GetMinMaxAdcCounts(out minCount, out maxCount, channel);
                                                break;
                                            }
                                            catch (PicoException e)
                                            {
                                                dbgLogger.Warn(
                                                    String.Format("Caught exception on GetMinMaxAdcCounts. \"{0}\". Trying again.", e.Message), e);
                                                System.Threading.Thread.Sleep(TimeSpan.FromMilliseconds(20));
                                            }
                                        }

                                        // Transform first.
                                        double adLastReadout
                                            = (adCounts - minCount) / (double)(maxCount - minCount);

                                        // Counts are normalized against the channel's minimum and
                                        // maximum; 300 with min 100 and max 500, for example,
                                        // gives 0.5.
                                        channelData.adLastReadout = adLastReadout;
                                        channelData.timeLastReadout = AbsTime.Now;
                                    }
                                }

                                // Ok, continue for real.
                                for (int i = 0; i < owner.NumCalorimeters; ++i)
                                {
                                    // Calorimeter i reads its differential channel through
                                    // IndexChannelDiffSignals.
                                    int indexChannel = TAMAirServerDevice.IndexChannelDiffSignals[i];

                                    ChannelData channelData = channelDatas[indexChannel];
                                    double uReadout = this.GetChannelUReadout(indexChannel);
                                    owner.ReportDifferentialReadout(i, channelData.timeLastReadout, channelData.adLastReadout, uReadout);
                                }

                                // Side readings exist only for calorimeters with a separate side
                                // channel: 3 on the three-channel type, otherwise 4. The side
                                // channel is the one after the differential channel.
                                int N = owner.deviceImpl.GetCalorimeterType() == CalorimeterType.TamAir3Channel ? 3 : 4;
                                for (int i = 0; i < N; ++i)
                                {
                                    int indexChannelDiff = TAMAirServerDevice.IndexChannelDiffSignals[i];
                                    int indexChannelA = indexChannelDiff + 1;

                                    ChannelData channelDataDiff = channelDatas[indexChannelDiff];
                                    ChannelData channelDataA = channelDatas[indexChannelA];
                                    double uReadoutDiff = this.GetChannelUReadout(indexChannelDiff);
                                    double uReadoutA = this.GetChannelUReadout(indexChannelA);
                                    owner.ReportNonDiffReadout(i, channelDataA.timeLastReadout,
                                        uReadoutA, uReadoutDiff);
                                }

                                {
                                    // The three auxiliary channels are reported after all
                                    // calorimeters, each with its own readout time.
                                    ChannelData channelDataUB = channelDatas[IndexChannelHeatsinkBottomTemperature];
                                    double uNtcReadoutB = this.GetChannelUReadout(IndexChannelHeatsinkBottomTemperature);
                                    owner.ReportHeatsinkBottomTemperatureReadout(
                                        channelDataUB.timeLastReadout, uNtcReadoutB);
                                }

                                {
                                    ChannelData channelDataUT = channelDatas[IndexChannelHeatsinkTopTemperature];
                                    double uNtcReadoutT = this.GetChannelUReadout(IndexChannelHeatsinkTopTemperature);
                                    // ReportRovingSensorReadout decides from the cached location
                                    // which history this channel lands in.
                                    owner.ReportRovingSensorReadout(
                                        channelDataUT.timeLastReadout, uNtcReadoutT);
                                }

                                {
                                    ChannelData channelDataU = channelDatas[IndexChannelRefResistor];
                                    double uReadout = this.GetChannelUReadout(IndexChannelRefResistor);
                                    owner.ReportRefResistorReadout(
                                        channelDataU.timeLastReadout, uReadout);
                                }
                            }
                        }
                    }
                }
                catch (System.Threading.ThreadInterruptedException)
                {
                    // Ignore - we have been asked to shutdown.
                }
                catch (Exception e)
                {
                    dbgLogger.Warn("Poller threw an exception (possibly because hrdlInterface was closed?)", e);
                    // Set before Disconnect, because Disconnect terminates this poller and waits
                    // on this event from this very thread; otherwise the thread would wait for
                    // itself.
                    this.eventExited.SetLasting();
                    owner.Disconnect();
                    // Shutdown; we have been interrupted.
                }
                finally
                {
                    // Signals exit on every way out of run, including the early returns from the
                    // retry loops when termination is requested.
                    this.eventExited.SetLasting();
                }
            }

            /// <summary>
            /// Watchdog: after more than 5 consecutive ticks that each find the last readout over
            /// 30 seconds old, it closes the interface and disconnects the device. Any tick with
            /// fresher data, or while the loop is inhibited, resets the count.
            /// </summary>
            internal void timer_Tick(object sender, EventArgs e)
            {
                if (this.inhibit)
                {
                    this.nTimeouts = 0;
                    return;
                }

                if (TickCount.Now - this.tickLastData > TimeSpan.FromSeconds(30))
                {
                    ++this.nTimeouts;
                    if (this.nTimeouts > 5)
                    {
                        try
                        {
                            if (this.shouldTerminate)
                            {
                                dbgLogger.Warn("HRDL seems to have stuck when shutting down. Closing");
                            }
                            else
                            {
                                dbgLogger.Error("Not receiving data from PicoLogger. Closing");
                            }
                            owner.hrdlInterface.Close();
                        }
                        catch (Exception)
                        {

                        }
                        // Errors from closing are ignored, and Disconnect runs in any case.
                        owner.Disconnect();
                        return;
                    }
                }
                else
                {
                    this.nTimeouts = 0;
                }
            }
        }
    }
}
