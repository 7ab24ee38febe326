/*
 * Static helpers keep temperature calibration points in a VectorValue, each entry a DataSet
 * holding a "temperature" and a "value" float. AddSingleValuePoint first removes points near the
 * new temperature through Clear and then appends the new one. Points can be read back as
 * TemperatureCalibrationPoint arrays, removed by exact match, or converted to and from a
 * comma-separated "temperature:value" string. Every method holds the vector's lock while it works:
 * a write lock for changes and a read lock for reads.
 */
using System;
using System.Text;
using GaltaVan.DataSets;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex
{
    public class TemperatureRangeCalibrationDefs
    {
        public const bool DEBUG = false;
        /// <summary>
        /// With append set, removes each entry whose temperature lies strictly within 2 of the
        /// given one; otherwise empties the vector. For temperature 25, entries at 23.5 and 26.9
        /// go, while 23 and 27 stay.
        /// </summary>
        public static void Clear(VectorValue temperatureCalibrationVector, double temperature, bool append)
        {
            try
            {
                if (append)
                {
                    using (AcquiredLock acquiredLock = temperatureCalibrationVector.Lock(LockType.WRITE))
                    {
                        int size = temperatureCalibrationVector.Count;
                        // Walking from the end keeps RemoveAt from shifting entries that have not
                        // been checked yet.
                        while (--size >= 0)
                        {
                            DataSet entry = (DataSet)temperatureCalibrationVector[size];
                            double nextTemp = entry.getRawFloat("temperature");
                            if (Math.Abs(nextTemp - temperature) < 2)
                            {
                                temperatureCalibrationVector.RemoveAt(size);
                            }
                        }
                    }
                }
                else
                {
                    temperatureCalibrationVector.Clear();
                }
            }
            catch (DataSetException e)
            {
                // If reading an entry fails, the error is reported and the whole vector is emptied
                // rather than left partly filtered.
                Unexpected.exception(e);
                temperatureCalibrationVector.Clear();
            }
        }

        /// <summary>
        /// Dropping points within 2 of the new temperature first means re-calibrating near an
        /// existing temperature replaces that point instead of adding a second one. The write lock
        /// spans both the removal and the append.
        /// </summary>
        public static void AddSingleValuePoint(VectorValue singleValueTemperatureCalibrationVector, double temperature, double val)
        {
            using (AcquiredLock acquiredLock = singleValueTemperatureCalibrationVector.Lock(LockType.WRITE))
            {
                Clear(singleValueTemperatureCalibrationVector, temperature, true);

                DataSet newEntry = new DataSet();
                newEntry.setFloat("temperature", (DoubleEx)temperature);
                newEntry.setFloat("value", (DoubleEx)val);
                singleValueTemperatureCalibrationVector.Add(newEntry);
            }
        }

        /// <summary>
        /// Copies the entries in stored order into an array sized from Count, under the read lock
        /// so the count and the entries agree.
        /// </summary>
        public static TemperatureCalibrationPoint[] GetCalibrationPoints(VectorValue singleValueTemperatureCalibrationVector)
        {
            using (AcquiredLock acquiredLock = singleValueTemperatureCalibrationVector.Lock(LockType.READ))
            {
                TemperatureCalibrationPoint[] points = new TemperatureCalibrationPoint[singleValueTemperatureCalibrationVector.Count];

                for (int i = 0; i < points.Length; i++)
                {
                    DataSet ds = (DataSet)singleValueTemperatureCalibrationVector[i];
                    double temp = ds.getRawFloat("temperature");
                    double val = ds.getRawFloat("value");

                    points[i] = new TemperatureCalibrationPoint(temp, val);
                }

                return points;
            }
        }

        /// <summary>
        /// Removes at most one entry whose temperature and value both equal the point exactly,
        /// searching from the end, and returns whether one was removed. Because the comparison is
        /// exact, the point must carry the very numbers read from the vector, as
        /// GetCalibrationPoints returns them.
        /// </summary>
        public static bool RemoveCalibrationPoint(VectorValue singleValueTemperatureCalibrationVector, TemperatureCalibrationPoint pt)
        {
            bool result = false;

            using (AcquiredLock acquiredLock = singleValueTemperatureCalibrationVector.Lock(LockType.WRITE))
            {
                int size = singleValueTemperatureCalibrationVector.Count;
                while (--size >= 0)
                {
                    DataSet entry = (DataSet)singleValueTemperatureCalibrationVector[size];
                    double temp = entry.getRawFloat("temperature");
                    double val = entry.getRawFloat("value");

                    if (temp == pt.Temperature && val == pt.Value)
                    {
                        singleValueTemperatureCalibrationVector.RemoveAt(size);
                        result = true;

                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Joins entries in stored order as temperature:value pairs separated by commas, so two
        /// points give "t1:v1,t2:v2" and an empty vector gives an empty string.
        /// </summary>
        public static String GetCalibrationVecStringRep(VectorValue singleValueTemperatureCalibrationVector)
        {
            StringBuilder stringBuilder = new StringBuilder();

            using (AcquiredLock acquiredLock = singleValueTemperatureCalibrationVector.Lock(LockType.READ))
            {
                for (int i = 0; i < singleValueTemperatureCalibrationVector.Count; i++)
                {
                    DataSet ds = (DataSet)singleValueTemperatureCalibrationVector[i];
                    double temp = ds.getRawFloat("temperature");
                    double val = ds.getRawFloat("value");
                    if (i != 0)
                    {
                        stringBuilder.Append(",");
                    }
                    stringBuilder.Append(DoubleUtilities.toString(temp));
                    stringBuilder.Append(':');
                    stringBuilder.Append(DoubleUtilities.toString(val));
                }
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Parses the form written by GetCalibrationVecStringRep into a new vector, expecting a
        /// comma before every pair but the first and a colon inside each pair.
        /// </summary>
        public static VectorValue GetStringRepCalibrationVec(String stringRep)
        {
            VectorValue vec = new VectorValue();
            using (AcquiredLock acquiredLock = vec.Lock(LockType.WRITE))
            {
                StringDatasetInputStream @in = new StringDatasetInputStream(stringRep);
                bool firstTime = true;
                while (!@in.endOfStream())
                {
                    if (!firstTime)
                    {
                        @in.expectDecoration(",");
                    }
                    firstTime = false;

                    double temp = @in.readRawDouble();
                    @in.expectDecoration(":");

                    double val = @in.readRawDouble();

                    DataSet newDs = new DataSet();
                    newDs.setFloat("temperature", (DoubleEx)temp);
                    newDs.setFloat("value", (DoubleEx)val);

                    vec.Add(newDs);
                }
            }

            return vec;
        }
    }
}
