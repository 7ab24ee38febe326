/*
 * Supplies subclasses with a table of temperature and value pairs read from a vector of data sets,
 * where each entry holds "temperature" and the field named by path. The table is extracted lazily
 * under a read lock, the first time getCalibratedValues is called after construction or after the
 * vector changes. The nested Subscriber, active between start and stop, marks the table stale and
 * increments a modification count. Callers compare that count against their own copy to tell when
 * results they derived from the table are out of date.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations
{
    using System;
    using GaltaVan.DataSets;
    using GaltaVan.Util;

    /// <summary>
    ///  Supports looking up values which in some way are a function of temperature.
    /// </summary>
    public abstract class TemperatureFunction
    {
        private VectorValue vector;
        private string path;
        private bool isExtractedDataValid;
        private double[] values;
        private double[] temperatures;
        /// <summary>
        /// Starts at 1, so a caller whose stored count defaults to 0 sees a mismatch on its first
        /// check.
        /// </summary>
        private int modificationCount = 1;
        private bool isStarted;
        private Subscriber subscriber;
        /// <summary>
        /// Every getCalibratedValues call returns this one shared instance; extraction replaces its
        /// arrays in place.
        /// </summary>
        private CalibratedValues tmpCalibratedValues =
            new CalibratedValues();

        /// <summary>
        /// Constructor.
        /// </summary>
        protected TemperatureFunction(VectorValue vector, String path)
        {
            this.vector = vector;
            this.path = path;
            this.subscriber = new Subscriber(this);
        }

        /// <summary>
        /// Starts the TemperatureFunction lookups.
        /// </summary>
        public void start()
        {
            if (this.isStarted)
            {
                return;
            }
            this.vector.subscribe(this.subscriber);
            this.isStarted = true;
        }

        /// <summary>
        /// Stops the TemperatureFunction lookups.
        /// </summary>
        public void stop()
        {
            if (!this.isStarted)
            {
                return;
            }
            this.vector.unSubscribe(this.subscriber);
            this.isStarted = false;
        }

        private void clearCalibratedValues()
        {
            // Empty arrays together with a valid flag mean extraction is not retried until the
            // vector changes again.
            this.values = new double[0];
            this.temperatures = new double[0];

            this.tmpCalibratedValues.nEntries = 0;
            this.tmpCalibratedValues.values = this.values;
            this.tmpCalibratedValues.temperatures = this.temperatures;
            this.isExtractedDataValid = true;
        }

        private void extractData()
        {
            // The read lock holds the vector steady while its Count and entries are read; the
            // finally block releases it on every exit, including the early return.
            AcquiredLock lck = this.vector.lockNonRecursive(LockType.READ);
            try
            {
                this.values = new double[this.vector.Count];
                this.temperatures = new double[this.vector.Count];

                for (int i = 0; i < this.vector.Count; ++i)
                {
                    DataSet dataSet = (DataSet) this.vector[i];
                    // All or nothing: one entry missing either field empties the whole table
                    // instead of leaving a partial one.
                    if (!dataSet.exists("temperature") ||
                        !dataSet.exists(this.path))
                    {
                        this.clearCalibratedValues();
                        return;
                    }

                    double temperature = dataSet.getRawFloat("temperature");
                    double val = dataSet.getRawFloat(this.path);
                    this.temperatures[i] = temperature;
                    this.values[i] = val;
                }

                // The pairs keep the vector's order; they are not sorted by temperature.
                this.tmpCalibratedValues.nEntries = this.vector.Count;
                this.tmpCalibratedValues.values = this.values;
                this.tmpCalibratedValues.temperatures = this.temperatures;
                this.isExtractedDataValid = true;
            }
            catch (DataSetException)
            {
                // A data set read failure also leaves an empty table.
                this.clearCalibratedValues();
            }
            finally
            {
                lck.Unlock();
            }
        }

        /// <summary>
        /// Returns the modification count of the TemperatureFunction.
        /// </summary>
        public int getModificationCount()
        {
            return this.modificationCount;
        }

        /// <summary>
        /// Returns the value for the specified temperatures.
        /// </summary>
        public abstract double getValue(double temperature);

        /// <summary>
        /// Returns the calibrated values.
        /// </summary>
        protected CalibratedValues getCalibratedValues()
        {
            // Without start the vector is not watched, so a table extracted once stays as it is.
            if (!this.isExtractedDataValid)
            {
                this.extractData();
            }
            return this.tmpCalibratedValues;
        }

        private class Subscriber : ValueSubscriberAdapter
        {
            private TemperatureFunction owner;

            internal Subscriber(TemperatureFunction owner)
            {
                this.owner = owner;
            }

            public override void valueChanged(Value value,
                                              ValueChange change,
                                              AbsTime time)
            {
                if (value == this.owner.vector)
                {
                    // This only marks the table stale, and extraction waits for the next
                    // getCalibratedValues call. The count increment tells consumers that cache
                    // lookups, such as TemperatureCorrectedConstant and subclasses, to redo them.
                    this.owner.isExtractedDataValid = false;
                    ++this.owner.modificationCount;
                }
            }
        }

        /// <summary>
        /// The calibrated values for a given thermometer channel and current.
        /// </summary>
        protected class CalibratedValues
        {
            /// <summary>
            /// The number of valid values in <c>values</c> and
            /// <c>temperatures</c>.
            /// </summary>
            public int nEntries;
            /// <summary>
            /// The calibrated values.
            /// </summary>
            public double[] values;
            /// <summary>
            /// The calibrated temperatures.
            /// </summary>
            public double[] temperatures;
        }
    }
}
