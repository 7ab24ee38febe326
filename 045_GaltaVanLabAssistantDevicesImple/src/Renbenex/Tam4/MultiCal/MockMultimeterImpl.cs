/*
 * Simulates a single-channel multimeter with no hardware behind it. Once start is called, a worker
 * thread sends the current absolute time and a random reading in [0, 1) to the registered listener
 * about once a second, until stop is called. setMode, FlushBuffer and Dispose do nothing.
 */
using System;
using System.Threading;

using GaltaVan.Util;
using GaltaVan.LabAssistant.Devices.Implementations;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal
{
    internal class MockMultimeterImpl : SingleChannelMultimeter, IDisposable
    {
        /// <summary>
        /// The seed is fixed, so every instance produces the same sequence of readings.
        /// </summary>
        System.Random rnd = new System.Random(123456);

        SingleChannelMultimeterListener listener;

        bool shouldTerminate = false;

        //
        //  Constructor
        //
        internal MockMultimeterImpl()
        { }

        public void start()
        {
            ThreadEx worker = new ThreadEx(new ThreadStart(this.run));
            worker.Start();
        }

        public void stop()
        {
            shouldTerminate = true;
        }

        /// <summary>
        /// Only one listener is held: adding one replaces the previous one, and removeListener
        /// clears it whatever argument is passed.
        /// </summary>
        public void addListener(SingleChannelMultimeterListener listener)
        {
            this.listener = listener;
        }

        public void removeListener(SingleChannelMultimeterListener listener)
        {
            this.listener = null;
        }

        public void setMode(int mode)
        { }

        public void FlushBuffer()
        { }

        private void run()
        {
            try
            {
                while (!shouldTerminate)
                {
                    Thread.Sleep(1000);
                    // The listener is copied so a concurrent removeListener cannot null it between
                    // the check and the call. The flag is checked again after the sleep so that no
                    // reading is sent once stop has been called.
                    SingleChannelMultimeterListener localListener = this.listener;
                    if (localListener != null && !shouldTerminate)
                    {
                        double time = AbsTime.GetDoubleAbsoluteTime();
                        double reading = rnd.NextDouble();
                        localListener.readout(time, reading);
                    }
                }
            }
            catch (ThreadInterruptedException) { }
        }

        public void Dispose()
        {
        }
    }
}
