/*
 * Carries one raw reading from a calorimeter channel to event handlers: the channel index, the
 * absolute time, the raw AD value and the raw heat flow. All four are set once in the constructor
 * and exposed read-only.
 */
using System;
using GaltaVan.DataSets;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir
{
    [Serializable]
    public class RawDataEventArgs : EventArgs
    {
        int indexCalorimeter;
        AbsTime absTime;
        /// <summary>
        /// Both readings are stored exactly as passed in, with no unit conversion or range check.
        /// </summary>
        double rawAD, rawHeatflow;

        /// <summary>
        /// The index is not validated here, so callers must pass a valid channel.
        /// </summary>
        public RawDataEventArgs(int indexCalorimeter, AbsTime absTime, double rawAD, double rawHeatflow)
        {
            this.indexCalorimeter = indexCalorimeter;
            this.absTime = absTime;
            this.rawAD = rawAD;
            this.rawHeatflow = rawHeatflow;
        }

        public int IndexCalorimeter
        {
            get
            {
                return this.indexCalorimeter;
            }
        }
        public AbsTime AbsTime
        {
            get
            {
                return this.absTime;
            }
        }
        public double RawAD
        {
            get
            {
                return this.rawAD;
            }
        }

        public double RawHeatflow
        {
            get
            {
                return this.rawHeatflow;
            }
        }
    }
}
