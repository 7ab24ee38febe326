/*
 * Computes a constant adjusted for temperature from four parts: a stored calibrated value, the
 * temperature at which it was calibrated, a TemperatureFunction and a TemperatureSource.
 * getCorrectedConstant reads both calibration values lazily into caches, looks up the function at
 * the calibration temperature and at the current temperature, and hands the three numbers to the
 * subclass's calculateCorrectedValue. The nested Subscriber invalidates the cache when either
 * calibration value changes, and the function's modification count invalidates the
 * calibration-temperature lookup, so cached numbers are rebuilt only on the next call. Undefined
 * inputs become NaN and lead to fallback returns instead of reaching the subclass.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations
{
    using GaltaVan.DataSets;
    using GaltaVan.Util;

    /// <summary>
    /// A constant that can be corrected as a function of temperature.
    /// </summary>
    public abstract class TemperatureCorrectedConstant
    {
        private TemperatureFunction function;
        private FloatValue calibratedValue;
        private FloatValue calibrationTemperature;
        private TemperatureSource temperatureSource;
        /// <summary>
        /// False until the first getCorrectedConstant call, and again after either calibration
        /// value changes; it guards the two cached doubles below.
        /// </summary>
        private bool areCachedConstantsValid;
        private double cachedCalibratedValue;
        private double cachedCalibrationTemperature;
        /// <summary>
        /// Guards cachedRangeCalibratedValueAtCalTemp; it stays false while the calibration
        /// temperature is undefined.
        /// </summary>
        private bool areCachedFnLookupsValid;
        /// <summary>
        /// The function's modification count seen at the last calibration-temperature lookup; a
        /// mismatch forces a new lookup.
        /// </summary>
        private int functionModCount;
        private double cachedRangeCalibratedValueAtCalTemp;
        private bool isStarted;
        private Subscriber subscriber;

        /// <summary>
        /// Constructor.
        /// </summary>
        protected TemperatureCorrectedConstant(TemperatureFunction function,
                                               FloatValue calibratedValue,
                                               FloatValue calibrationTemperature,
                                               TemperatureSource temperatureSource)
        {
            this.function = function;
            this.calibratedValue = calibratedValue;
            this.calibrationTemperature = calibrationTemperature;
            this.temperatureSource = temperatureSource;
            this.subscriber = new Subscriber(this);
            // Both function.start and start return early when already started, so the second start
            // of the function inside start does nothing; construction leaves the object
            // subscribed.
            this.function.start();
            this.start();
        }

        /// <summary>
        /// Constructor.
        ///
        /// Convenience constructor for TemperatureCorrectedConstants.
        /// </summary>
        protected TemperatureCorrectedConstant(TemperatureFunction function,
                                               DataSet calibrationData,
                                               string path,
                                               TemperatureSource temperatureSource)
            : this(function,
                   (FloatValue) calibrationData.getValue(path),
                   (FloatValue) calibrationData.getValue(
                        "temperatureLastCalibration"),
                   temperatureSource)
        { }

        /// <summary>
        /// Starts the TemperatureCorrectedConstant.
        /// </summary>
        public void start()
        {
            if (this.isStarted)
            {
                return;
            }
            this.function.start();
            this.calibratedValue.subscribe(this.subscriber);
            this.calibrationTemperature.subscribe(this.subscriber);
            this.isStarted = true;
        }

        /// <summary>
        /// Stops the TemperatureCorrectedConstant.
        /// </summary>
        public void stop()
        {
            if (!this.isStarted)
            {
                return;
            }
            // While stopped, changes to the two calibration values no longer clear the cache, so
            // getCorrectedConstant keeps using the values read before stop.
            this.calibratedValue.unSubscribe(this.subscriber);
            this.calibrationTemperature.unSubscribe(this.subscriber);
            this.function.stop();
            this.isStarted = false;
        }

        /// <summary>
        /// Returns the corrected constant for the temperature that the
        /// <c>TemperatureSource</c> gives at the specified <c>AbsTime</c>.
        /// </summary>
        public double getCorrectedConstant(AbsTime absTime)
        {
            double t = this.temperatureSource.getTemperature(absTime);

            // If calibration values have been changed, update constants.
            if (!this.areCachedConstantsValid)
            {
                // New calibration values may bring a new calibration temperature, so the function
                // lookup at that temperature must be redone too.
                this.areCachedFnLookupsValid = false;
                
                DoubleEx calValue = this.calibratedValue.Get();
                // Undefined values become NaN, which the checks below treat as missing.
                this.cachedCalibratedValue = calValue.Valid ?
                    calValue.Value : double.NaN;

                DoubleEx calTemp = this.calibrationTemperature.Get();
                this.cachedCalibrationTemperature = calTemp.Valid ?
                    calTemp.Value : double.NaN;

                this.areCachedConstantsValid = true;
            }

            // If TemperatureFunction data has changed, look it up.
            if (!this.areCachedFnLookupsValid ||
                this.functionModCount != this.function.getModificationCount())
            {
                // With no calibration temperature the lookup is skipped and the flag stays false,
                // so the lookup is retried on every call until a temperature arrives.
                if (!double.IsNaN(cachedCalibrationTemperature))
                {
                    this.functionModCount =
                        this.function.getModificationCount();
                    this.cachedRangeCalibratedValueAtCalTemp =
                        this.function.getValue(
                            this.cachedCalibrationTemperature);
                    this.areCachedFnLookupsValid = true;
                }
            }

            // Look up the current value. Check for errors invalid and
            // undefined cached values.
            if (double.IsNaN(t) ||
                double.IsInfinity(t))
            {
                // With no usable temperature this falls back to the calibrated value, which is
                // itself NaN when that value is undefined.
                return this.cachedCalibratedValue;
            }

            double rangeCalibratedValueAtCurrTemp =
                this.function.getValue(t);
            if (double.IsNaN(
                rangeCalibratedValueAtCurrTemp))
            {
                // Special case: Function undefined but temperature
                // found, return calibrated value.
                return this.cachedCalibratedValue;
            }
            // The flag is tested first because the cached lookup may be left over from an older
            // calibration temperature.
            if (!this.areCachedFnLookupsValid ||
                double.IsNaN(
                    this.cachedRangeCalibratedValueAtCalTemp))
            {
                // Special case: Temperature undefined, function defined,
                // return current value.
                return rangeCalibratedValueAtCurrTemp;
            }
            if (double.IsNaN(this.cachedCalibratedValue))
            {
                // Calibrated value undefined but function defined,
                // return current value.
                return rangeCalibratedValueAtCurrTemp;
            }

            // Reached only when the current temperature, both function lookups and the calibrated
            // value are all defined.
            double val = this.calculateCorrectedValue(
                this.cachedCalibratedValue,
                rangeCalibratedValueAtCurrTemp,
                this.cachedRangeCalibratedValueAtCalTemp);

            return val;
        }

        /// <summary>
        /// Calculates the corrected constant.
        /// </summary>
        protected abstract double calculateCorrectedValue(
            double calibratedValue,
            double rangeCalibratedValueAtCurrTemp,
            double rangeCalibratedValueAtCalTemp);

        private class Subscriber : ValueSubscriberAdapter
        {
            private TemperatureCorrectedConstant owner;

            internal Subscriber(TemperatureCorrectedConstant owner)
            {
                this.owner = owner;
            }

            public override void valueChanged(Value value,
                                              ValueChange change,
                                              AbsTime time)
            {
                // The comparison is by reference. Any kind of change to either value only marks
                // the cache stale; the values are read again on the next getCorrectedConstant
                // call.
                if (value == this.owner.calibratedValue ||
                    value == this.owner.calibrationTemperature)
                {
                    this.owner.areCachedConstantsValid = false;
                }
            }
        }
    }
}
