/*
 * Wraps another simulated temperature source and adds a slowly drifting noise offset to each
 * reading. Uniform random noise is scaled and passed through two RC low-pass filters in series,
 * the short one first. The offset is recomputed at most once per simulated second and held between
 * updates. Because the random seed is fixed, the noise sequence repeats from run to run.
 */
using GaltaVan.LabAssistant.Devices.Implementations;
using GaltaVan.LabAssistant.Server.MockBus;
using GaltaVan.LabAssistant.Util.Filter;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal
{
    ///<summary>
    ///A simulated temperature source with noise.
    ///</summary>
    public class NoisedTemperatureSource : SimulatedTemperatureSource
    {
        public NoisedTemperatureSource(SimulatedTemperatureSource source, double amplitude, double timeConstant)
        {
            this.source = source;
            this.noiseAmplitude = amplitude;

            // The second filter's time constant is one twelfth of the main one. Both start at
            // zero, so the offset begins at zero.
            lowFreqFilter = new RCFilter(timeConstant);
            initialFilter = new RCFilter(timeConstant / 12);
            lowFreqFilter.Set(0);
            initialFilter.Set(0);
        }

        public double GetTemperature(SimTime simTime)
        {
            double temp = source.GetTemperature(simTime);
            double now = simTime.Value;
            // timeLastThink starts at 0, so the first update happens once simulated time reaches
            // 1.0.
            if (now - timeLastThink >= 1.0)
            {
                double randomNoise = (rnd.NextDouble() * 2.0 - 1.0) * noiseAmplitude;
                timeLastThink = now;
                double timeConstant = lowFreqFilter.TimeConstant; //filter time constant
                // The scaling grows with the square root of the time constant, e.g. 3600 gives 60,
                // so amplitude 0.001 becomes an input within ±0.06.
                double randomLinearNoise = System.Math.Sqrt(timeConstant / 1.0) * randomNoise;
                double noiseLowPassPart =
                    initialFilter.filterAbsolute(randomLinearNoise, now)
                    ;
                double noiseLowPassAndIntegratorAndLowPassPart =
                    lowFreqFilter.filterAbsolute(noiseLowPassPart, now)
                    ;
                currentLowFreqOffset = noiseLowPassAndIntegratorAndLowPassPart;
            }
            return temp + currentLowFreqOffset;
        }
        SimulatedTemperatureSource source;
        double noiseAmplitude;
        double timeLastThink;
        /// <summary>
        /// The constructor replaces these default filters.
        /// </summary>
        RCFilter lowFreqFilter = new RCFilter(12 * 3600.0);
        RCFilter initialFilter = new RCFilter(1 * 3600.0);
        double currentLowFreqOffset;
        System.Random rnd = new System.Random(4324230);
    }
}
