/*
 * Wraps one allocated HP34401A device as a single-channel multimeter that hands samples to one
 * listener on its own thread. OnSampleRead queues each sample under a lock on dataVec and pulses
 * any waiter. run, started by start, drains the queue and calls the listener outside that lock.
 * setMode reconfigures channel 0 for DC voltage or DC current and restarts the scan. stop ends the
 * loop and releases the allocation handle, and Dispose only calls stop.
 */
using System;
using System.Threading;
using GaltaVan.LabAssistant.Devices.Implementations;
using GaltaVan.LabAssistant.Devices.Implementations.LabServer;
using GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters;
using GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters.HP34401a;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4;
using GaltaVan.LabAssistant.Util;
using GaltaVan.Util;
using System.Collections.Generic;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal
{
    /// <summary>
    /// This HP impl will always run in scanning mode, and it will not set the output.
    /// It is meant as a tool to control from within this server, not by the (hp-) client.
    /// </summary>
    internal class HackHPMultimeterImpl : ChannelControllerAdapter, SingleChannelMultimeter, IDisposable
    {
        private const int MODE_VOLTAGE = 0;
        private const int MODE_CURRENT = 1;

        private readonly MultiMeterManager m_multimeterManager;
        private MultiMeterManager.AllocHandle m_allocHandle;
        private HP34401AServerDevice hpDevice;
        private SingleChannelMultimeterListener listener;
        private bool shouldTerminate = false;
        /// <summary>
        /// Starts at -1, so the first setMode call always configures the channel.
        /// </summary>
        private int mode = -1;

        class DataPoint
        {
            internal double time;
            internal double value;

            internal DataPoint(double time, double value)
            {
                this.time = time;
                this.value = value;
            }
        }

        /// <summary>
        /// Shared between the device callback and the run thread. Every access locks on the queue
        /// itself, which is also the monitor used for Wait and PulseAll.
        /// </summary>
        private Queue<DataPoint> dataVec = new Queue<DataPoint>();

        // Called from a MultiMeterManager
        internal HackHPMultimeterImpl(MultiMeterManager multimeterManager, MultiMeterManager.AllocHandle allocHandle)
        {
            m_multimeterManager = multimeterManager;
            m_allocHandle = allocHandle;
            hpDevice = multimeterManager.GetDevice(allocHandle);
        }

        /// <summary>
        /// Each call launches run on a new ThreadEx. Samples reach the queue only after addListener
        /// has registered this object with the device.
        /// </summary>
        public void start()
        {
            ThreadEx thr = new ThreadEx(run);
            thr.Start();
        }

        public void stop()
        {
            // The flag is set before PulseAll, so a run loop woken from Wait sees it and exits
            // instead of waiting again.
            shouldTerminate = true;
            lock (dataVec) {
                Monitor.PulseAll(dataVec);
                if (m_allocHandle != null) {
                    m_allocHandle.Dispose();
                    m_allocHandle = null;
                }
            }
        }

        public void addListener(SingleChannelMultimeterListener listener)
        {
            // Only one listener is kept, and a second addListener replaces the first. This object
            // registers with the device instead of the caller's listener, so samples pass through
            // OnSampleRead and the queue.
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
            // An unchanged mode skips both the channel reconfiguration and restartScan.
            if (mode == this.mode)
                return;
            this.mode = mode;
            try {
                ChannelControllerRPC crpc = hpDevice.getChannelControllerRPC();
                switch (mode) {
                    case MODE_VOLTAGE:
                        crpc.setChannelFunction(0, "VOLT:DC", Double.NaN, 100);
                        break;
                    case MODE_CURRENT:
                        crpc.setChannelFunction(0, "CURR:DC", Double.NaN, 100);
                        break;
                }
                // restartScan also runs for a mode matching neither case; the channel function is
                // then left as it was.
                crpc.restartScan();
            } catch (GaltaVan.LabAssistant.Devices.Com.Rpc.RPCException) {
                // Just move on, but let the next call with this mode configure the channel again
                this.mode = -1;
            }
        }

        public void FlushBuffer()
        {
            lock (dataVec) {
                // HeaterCalibrator calls this when its settle time runs out, so readings queued
                // before then are never averaged. Samples arriving afterwards are kept.
                dataVec.Clear();
            }
        }

        /// <summary>
        /// OnSampleRead triggered from a Listener in HP34401A
        /// </summary>
        public override void OnSampleRead(double time, int channel, double value)
        {
            lock (dataVec) {
                dataVec.Enqueue(new DataPoint(time, value));
                Monitor.PulseAll(dataVec);
            }
        }

        private void run()
        {
            try {
                while (!shouldTerminate) {
                    lock (dataVec) {
                        if (shouldTerminate)
                            break;
                        // The wait lasts at most 1000 ms, so the loop rechecks shouldTerminate
                        // even when no sample or pulse arrives.
                        if (dataVec.Count == 0)
                            Monitor.Wait(dataVec, 1000);
                        if (shouldTerminate)
                            break;
                    }
                    while (true) {
                        DataPoint p;
                        // Each point is taken under the lock but delivered after the lock is
                        // released. OnSampleRead can therefore keep enqueuing while a listener
                        // call runs.
                        lock (dataVec) {
                            if (dataVec.Count > 0) {
                                p = dataVec.Dequeue();
                            } else {
                                p = null;
                            }
                        }
                        if (p == null)
                            break;

                        // The local copy keeps a concurrent removeListener from nulling the field
                        // between the check and the call.
                        SingleChannelMultimeterListener _listener = listener;
                        if (_listener != null) {
                            if (!shouldTerminate) {
                                _listener.readout(p.time, p.value);
                            }
                        }
                    }
                }
            } catch (ThreadInterruptedException) {
            }
        }

        public void Dispose() { stop(); }
    }
}
