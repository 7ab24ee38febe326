/*
 * Evaluates the calibration table at a temperature by straight-line interpolation between the two
 * table points that bracket it, or by extrapolation along the end segment outside the table. The
 * chosen segment is cached and reused while the temperature stays inside it (within a small
 * hysteresis) and the base table's modification count is unchanged. A full scan runs only when
 * either of those fails.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations
{
    using GaltaVan.DataSets;

    /// <summary>
    /// A TemperatureFunction which linearly interpolates to calculate its
    /// values.
    /// </summary>
    public class TemperatureLinearInterpolator : TemperatureFunction
    {
        /// <summary>
        /// Margin allowed beyond a bounded end of the cached segment before the range is searched
        /// again.
        /// </summary>
        private const double TEMPERATURE_HYSTERESIS = .0001;
        /// <summary>
        /// Defaults to 0 while the base count starts at 1, so the first getValue always searches.
        /// </summary>
        private int modCount;
        private bool hasCurrentRange;
        private double rangeLowTemp;
        private double rangeLowVal;
        private bool isRangeLowBounded;
        private double rangeHighTemp;
        private double rangeHighVal;
        private bool isRangeHighBounded;

        /// <summary>
        /// Constructor.
        /// </summary>
        public TemperatureLinearInterpolator(VectorValue vector, string path)
            : base(vector, path)
        { }

        private void findCurrentRange(double targetTemperature)
        {
            CalibratedValues cal = this.getCalibratedValues();
            double[] values = cal.values;
            double[] temperatures = cal.temperatures;
            int n = cal.nEntries;

            // Fewer than two points leave hasCurrentRange false, and getValue then handles the
            // zero and one point cases.
            if (n < 2)
            {
                return;
            }

            // The first pass finds the lowest and highest temperatures; these ends stay unbounded
            // unless an interior point replaces them.
            this.rangeLowTemp = this.rangeHighTemp = temperatures[0];
            this.rangeLowVal = this.rangeHighVal = values[0];
            this.isRangeLowBounded = this.isRangeHighBounded = false;
            for (int i = 1; i < n; ++i)
            {
                double t = temperatures[i];
                if (t < this.rangeLowTemp)
                {
                    this.rangeLowTemp = t;
                    this.rangeLowVal = values[i];
                }
                if (t > this.rangeHighTemp)
                {
                    this.rangeHighTemp = t;
                    this.rangeHighVal = values[i];
                }
            }

            // If there's only one temperature in the calibration data,
            // don't try to find the range.
            if (this.rangeLowTemp == this.rangeHighTemp)
            {
                return;
            }

            // The second pass narrows the ends. Points at or outside the current ends are skipped,
            // so low becomes the largest interior point at or below the target and high the
            // smallest one above it. With temperatures 20, 25, 30, 35 and target 27 the segment is
            // 25 to 30, both ends bounded. With target 40 it is 30 to 35 with only the low end
            // bounded, so values beyond 35 are extrapolated.
            for (int i = 0; i < n; ++i)
            {
                double t = temperatures[i];
                if (t <= this.rangeLowTemp || t >= this.rangeHighTemp)
                {
                    continue;
                }
                if (t <= targetTemperature)
                {
                    this.rangeLowTemp = t;
                    this.rangeLowVal = values[i];
                    this.isRangeLowBounded = true;
                }
                if (t > targetTemperature)
                {
                    this.rangeHighTemp = t;
                    this.rangeHighVal = values[i];
                    this.isRangeHighBounded = true;
                }
            }

            this.hasCurrentRange = true;
        }

        /// <summary>
        /// Returns the value for the specified temperatures.
        /// </summary>
        public override double getValue(double temperature)
        {
            // Check if range no longer fits.
            if (this.hasCurrentRange)
            {
                if (this.isRangeLowBounded &&
                    temperature < this.rangeLowTemp - TEMPERATURE_HYSTERESIS)
                {
                    this.hasCurrentRange = false;
                }
                if (this.isRangeHighBounded &&
                    temperature > this.rangeHighTemp + TEMPERATURE_HYSTERESIS)
                {
                    this.hasCurrentRange = false;
                }
            }

            // Check for new data.
            int mc = this.getModificationCount();
            if (this.modCount != mc)
            {
                this.hasCurrentRange = false;
                this.modCount = mc;
            }

            // Look for a range if range:
            // - data has changed, or
            // - the currentrange does not fit.
            if (!this.hasCurrentRange)
            {
                this.findCurrentRange(temperature);
            }

            if (!this.hasCurrentRange)
            {
                CalibratedValues cal = this.getCalibratedValues();
                // Give special treatment if there's no range:
                //  nEntries == 0 -> use NaN
                //  nEntries == 1 -> use the only entry.
                if (cal.nEntries == 1)
                {
                    // Use only data point.
                    return cal.values[0];
                }
                // Also reached when two or more points all share one temperature.
                return double.NaN;
            }
            // For low 25 at 1.0, high 30 at 2.0 and temperature 27: 1.0 + 1.0 × 2 / 5 = 1.4.
            double val = this.rangeLowVal +
                (this.rangeHighVal - this.rangeLowVal) *
                (temperature - this.rangeLowTemp) /
                (this.rangeHighTemp - this.rangeLowTemp);

            return val;
        }
    }
}
