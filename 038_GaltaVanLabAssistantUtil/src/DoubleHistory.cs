/*
 * Keeps a ring buffer of recent samples, each stored with the time step since the sample before
 * it, and answers questions measured backwards from the newest sample: values by age, time spans,
 * interpolation, averages and least-squares line and quadratic fits. Age 0 is the newest sample,
 * and the time of age k is the sum of the k newest steps. add writes at addIndex and overwrites
 * the oldest sample once the buffer is full. It also keeps a running step sum, which lets a window
 * with a duration double its capacity while it covers less time than windowDuration. The fits
 * share scratch arrays held in fields, so each call overwrites the previous call's work.
 */
using System;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Util
{
    public class DoubleHistory
    {
        /// <summary>
        /// Used only by addAbsolute to turn absolute times into steps.
        /// </summary>
        private DoubleDelta lastTime = new DoubleDelta();

        private int windowSize;
        private double windowDuration;
        /// <summary>
        /// When true, averages and fits stop at windowDuration and add may grow the buffer; set by
        /// the duration constructor and by setWindowDuration.
        /// </summary>
        private bool hasDuration;
        /// <summary>
        /// Number of additions between full recomputes of sumDeltaTime, kept at ten times the
        /// window size.
        /// </summary>
        private int deltaRefreshInterval;

        /// <summary>
        /// Supplies the TimedValue objects handed out by Get(int); callers give them back through
        /// returnObject.
        /// </summary>
        private ObjectPool valuePool = new ObjectPool(typeof(TimedValue));
        private TimedValue tmpTimedValue = new TimedValue();

        /// <summary>
        /// Parallel ring arrays: a slot holds a value and the step between it and the sample before
        /// it. nDatas counts valid slots and addIndex is the next slot to write, so the newest
        /// sample sits at addIndex - 1, wrapping to windowSize - 1.
        /// </summary>
        double[] deltaTimes;
        double[] values;
        int nDatas;
        int addIndex;

        /// <summary>
        /// Running sum of the stored steps, updated on each add and recomputed from the arrays
        /// every deltaRefreshInterval additions.
        /// </summary>
        private double sumDeltaTime = 0;
        private int nAddedDatapointsSinceRefresh = 0;

        public DoubleHistory(int windowSize)
        {
            this.windowSize = windowSize;
            matrix22 = new double[][]{new double[2], new double[2]};
            matrix33 = new double[][]{new double[3], new double[3], new double[3]};
            values = new double[windowSize];
            deltaTimes = new double[windowSize];
            deltaRefreshInterval = windowSize*10;
       }

        /// <summary>
        /// Starts with 100 slots; add doubles the capacity while a full buffer spans less than
        /// windowDuration.
        /// </summary>
        public DoubleHistory(double windowDuration)
            : this(100)
        {
            this.windowDuration = windowDuration;
            this.hasDuration = true;
        }

        private int getWindowSize()
        {
            return windowSize;
        }


        /// <summary>
        /// Walks back age slots from the newest sample and sums each passed slot's step. Example:
        /// with steps 0.5, 1, 2 from oldest to newest, Get(2) gives the oldest value with time 2 +
        /// 1 = 3. Callers keep age below Count, because larger ages wrap around the ring.
        /// </summary>
        public void Get(int age, TimedValue timedValueOut)
        {
            int index = addIndex - 1;

            double time = 0;

            for (int i = 0; i < age; i++)
            {
                if (index < 0)
                    index += windowSize;
                time += deltaTimes[index];
                index--;
            }
            if (index < 0)
                index += windowSize;
            timedValueOut.value = values[index];
            timedValueOut.time = time;
        }

        /// <summary>
        /// Takes a TimedValue from the pool; give it back through returnObject when done.
        /// </summary>
        public TimedValue Get(int age)
        {
            TimedValue ret = (TimedValue)valuePool.getObject();
            Get(age, ret);
            return ret;
        }

        public void returnObject(TimedValue value)
        {
            valuePool.returnObject(value);
        }

        public double getLastData()
        {
            if (nDatas == 0)
                return 0;
            return Get(0).value;
        }

        /// <summary>
        /// Time back to the oldest sample, which is the sum of every step except the oldest
        /// sample's own step.
        /// </summary>
        public double getTimespan()
        {
            int count = Count;
            if (count == 0)
                return 0;
            TimedValue last = Get(count - 1);
            return last.time;                
        }

        /// <summary>
        /// Returns the first age i whose time is at most time while the time of age i + 1 exceeds
        /// it. Example: newest steps 1, 1, 1 and time 1.5 return 1. Returns Count when time is at
        /// least the sum of all stored steps.
        /// </summary>
        public int getIndex(double time)
        {
            int index = addIndex - 1;

            double time2 = 0;

            for (int i = 0; i < nDatas; i++)
            {
                if (index < 0)
                    index += windowSize;
                time2 += deltaTimes[index];
                if (time2 > time)
                    return i;
                index--;
            }
            return nDatas;
        }

        /// <summary>
        /// Linearly interpolates between the ages i and i + 1 whose times, time1 and time2, bracket
        /// time; the older neighbour is the slot one below index. Example: newest value 10, next
        /// value 4, newest step 2 and time 0.5 give 10 + (4 - 10) * 0.5 / 2 = 8.5. Returns NaN when
        /// fewer than two samples exist or when time lies past the oldest sample's time.
        /// </summary>
        public double interpolate(double time)
        {

            int index = addIndex - 1;

            double time1 = 0;
            double time2 = 0;

            for (int i = 0; i < nDatas - 1; i++)
            {
                if (index < 0)
                    index += windowSize;
                double t = deltaTimes[index];
                time2 = time1 + t;
                if (time2 > time)
                {
                    return values[index] + (values[(index + windowSize - 1) % windowSize] - values[index]) *
                      (time - time1) / (time2 - time1); ;
                }
                time1 = time2;
                // An exact hit on the older sample's time returns that sample's value directly.
                if (time1 == time)
                    return values[(index + windowSize - 1) % windowSize];

                index--;
            };
            return Double.NaN;
        }


        // Symmetrical and pos def
        double[][] matrix22;
        double[] rgtVec2 = new double[2];
        double[] resultVec2 = new double[2];

        /// <summary>
        /// value is the fitted value at the newest sample's time, and dValuedTime is the slope per
        /// unit time.
        /// </summary>
        public class LineFit
        {
            public double value;
            public double dValuedTime;
        }

        /// <summary>
        /// Least-squares line p = a + b*h through the newest nAvgDatas samples, where h is minus
        /// each sample's age time and p is its value minus the newest value v0. The 2x2 normal
        /// equations are summed into matrix22 and rgtVec2, and a + v0 becomes the result's value.
        /// An nAvgDatas of 0, or one above Count, means all samples. Returns null when the solve
        /// fails.
        /// </summary>
        public LineFit fitLine(int nAvgDatas)
        {
            int i, j;
            for (i = 0; i < 2; i++)
            {
                for (j = 0; j < 2; j++)
                {
                    matrix22[i][j] = 0;
                }
                rgtVec2[i] = 0;
            }


            if (nAvgDatas == 0)
                nAvgDatas = nDatas;

            if (nAvgDatas > nDatas)
                nAvgDatas = nDatas;

            int bufptr = addIndex - 1;
            if (bufptr < 0)
                bufptr += windowSize;
            double v0 = values[bufptr];

            double h = 0;
            double p;
            for (i = 0; i < nAvgDatas; i++)
            {
                if (bufptr < 0)
                    bufptr += windowSize;

                p = values[bufptr] - v0;
                matrix22[0][0] += 1;
                matrix22[0][1] += h;
                matrix22[1][0] += h;
                matrix22[1][1] += h * h;

                rgtVec2[0] += p;
                rgtVec2[1] += p * h;


                h -= deltaTimes[bufptr];
                // With a duration set, the loop stops once the next sample's age time would reach
                // windowDuration, so only samples younger than that are fitted.
                if (hasDuration)
                {
                    if (-h >= windowDuration)
                        break;
                }
                bufptr--;
            }

            LineFit ret = new LineFit();
            if (MatrixUtilities.lazyInstance.solve(matrix22, rgtVec2, resultVec2))
            {
                ret.value = resultVec2[0] + v0;
                ret.dValuedTime = resultVec2[1];
            }
            else
                return null;

            return ret;
        }

        public LineFit fitLine()
        {
            return fitLine(getWindowSize());
        }

        /// <summary>
        /// Plain mean of the newest nAvgDatas samples, where 0 means all of them; returns 0 when no
        /// samples are stored. With a duration set, samples whose age time reaches windowDuration
        /// are left out.
        /// </summary>
        public double average(int nAvgDatas)
        {

            double sum = 0;
            int bufptr = addIndex - 1;

            if (nAvgDatas == 0)
                nAvgDatas = nDatas;

            if (nAvgDatas > nDatas)
                nAvgDatas = nDatas;

            if (nAvgDatas == 0)
                return 0;

            int i = 0;
            int nSummed = 0;
            double time = 0;
            for (i = 0; i < nAvgDatas; i++)
            {
                if (bufptr < 0)
                    bufptr += windowSize;
                double v = values[bufptr];
                sum += v;
                nSummed++;
                if (hasDuration)
                {
                    time -= deltaTimes[bufptr];
                    if (-time >= windowDuration)
                        break;
                }
                bufptr--;
            }
            return sum / nSummed;
        }

        public double average()
        {
            return average(getWindowSize());
        }

        /// <summary>
        /// Returns fitLine's value, which is the fitted line evaluated at the newest sample's time.
        /// </summary>
        public double averageByLine(int nAvgDatas)
        {
            LineFit fit = fitLine(nAvgDatas);
            return fit.value;
        }

        public double averageByLine()
        {
            return averageByLine(getWindowSize());
        }

        double[] powVec = new double[5];
        double[] rgtVec3 = new double[3];
        double[] resultVec3 = new double[3];

        double[][] matrix33;

        /// <summary>
        /// Fits a least-squares quadratic in h (minus the age time) over the newest samples and
        /// returns its constant term, the fitted value at the newest sample's time. powVec[k]
        /// collects the sum of h^k for k from 0 to 4, and the normal matrix takes entry [k][m] =
        /// powVec[k + m]. Falls back to the newest value when fewer than three samples are stored
        /// or the solve fails.
        /// </summary>
        public double averageByPolynom(int nAvgDatas)
        {
            int i;
            for (i = 0; i < 5; i++)
            {
                powVec[i] = 0;
            }
            for (i = 0; i < 3; i++)
            {
                rgtVec3[i] = 0;
            }


            if (nAvgDatas == 0)
                nAvgDatas = nDatas;

            if (nAvgDatas > nDatas)
                nAvgDatas = nDatas;


            if (nDatas < 3)
                return getLastData();

            int bufptr = addIndex - 1;

            double h = 0;
            for (i = 0; i < nAvgDatas; i++)
            {
                if (bufptr < 0)
                    bufptr += windowSize;

                double v = values[bufptr];
                powVec[0] += 1;
                powVec[1] += h;
                double h2 = h * h;
                powVec[2] += h2;
                powVec[3] += h2 * h;
                powVec[4] += h2 * h2;

                rgtVec3[0] += v;
                rgtVec3[1] += v * h;
                rgtVec3[2] += v * h2;
                h -= deltaTimes[bufptr];

                if (hasDuration)
                {
                    if (-h >= windowDuration)
                        break;
                }
                bufptr--;
            }

            for (int k = 0; k < 3; k++)
            {
                for (int m = 0; m < 3; m++)
                {
                    matrix33[k][m] = powVec[k + m];
                }
            }

            if (MatrixUtilities.lazyInstance.solve(matrix33, rgtVec3, resultVec3))
            {
                return resultVec3[(0)];
            }
            return getLastData();
        }

        public double averageByPolynom()
        {
            return averageByPolynom(getWindowSize());
        }

        /// <summary>
        /// Evaluates the full-window line extrapolationTime after the newest sample; returns NaN
        /// when no line can be fitted.
        /// </summary>
        public double extrapolateLine(double extrapolationTime)
        {
            LineFit fit = fitLine();
            if (fit == null)
                return Double.NaN;
            return fit.value + fit.dValuedTime * extrapolationTime;
        }

        /**
        Retrieves the number of data entries in the current window. This will be 
        less or equal to the window size.
        */
        public int Count
        {
            get { return nDatas; }
        }

        /// <summary>
        /// Recomputes the step sum from the stored slots, which clears the rounding that builds up
        /// from adding and subtracting steps one at a time.
        /// </summary>
        private void refreshSumDeltaTime()
        {
            int index = addIndex - 1;
            sumDeltaTime = 0;
            for (int i = 0; i < nDatas; i++)
            {
                if (index < 0)
                    index += windowSize;
                sumDeltaTime += deltaTimes[index];
                index--;
            }
            nAddedDatapointsSinceRefresh = 0;
        }

        private void expand()
        {
            setWindowSize(windowSize * 2);
        }

        public bool isFull()
        {
            return nDatas == windowSize;
        }

        /// <summary>
        /// Stores at addIndex; once the buffer is full, the step of the overwritten slot is first
        /// taken out of sumDeltaTime. A full buffer whose steps sum to less than windowDuration
        /// doubles through expand and keeps the sample just written. Example: a window of 4 holding
        /// steps 1, 1, 1, 1 with duration 10 sums to 4 &lt; 10 on the next add and grows to 8
        /// slots.
        /// </summary>
        public void add(double value, double deltaTime)
        {
            if (nDatas >= windowSize)
            {
                sumDeltaTime -= deltaTimes[addIndex];
            }
            values[addIndex] = value;
            deltaTimes[addIndex++] = deltaTime;
            sumDeltaTime += deltaTime;

            if (addIndex >= windowSize)
                addIndex = 0;
            if (nDatas < windowSize)
            {
                nDatas++;
            }
            else if (sumDeltaTime < windowDuration)
            {
                expand();
            }
            if (deltaRefreshInterval >= 0)
            {
                nAddedDatapointsSinceRefresh++;
                if (nAddedDatapointsSinceRefresh >= deltaRefreshInterval)
                {
                    refreshSumDeltaTime();
                }
            }
        }


        /// <summary>
        /// Turns the absolute time into a step through lastTime, then stores it the same way as
        /// add.
        /// </summary>
        public void addAbsolute(double value, double time)
        {
            double delta = lastTime.delta(time);
            add(value, delta);
        }

        /// <summary>
        /// Empties the buffer by zeroing the counters; the old slots stay in place until they are
        /// overwritten.
        /// </summary>
        public void reset()
        {
            nDatas = 0;
            addIndex = 0;
        }

        /// <summary>
        /// Copies the newest min(Count, newWindowSize) samples into new arrays, oldest first, so
        /// the newest sample lands at nDatas - 1 and writing resumes at nDatas, or at slot 0 if the
        /// buffer is full. Shrinking drops the oldest samples. Reads wrap with the old windowSize,
        /// which is replaced only after the copy, and then the refresh interval and step sum are
        /// reset to match.
        /// </summary>
        public void setWindowSize(int newWindowSize)
        {
            double[] newDeltas = new double[newWindowSize];
            double[] newValues = new double[newWindowSize];
            int i, j;
            if (newWindowSize < nDatas)
            {
                nDatas = newWindowSize;
            }
            int index = addIndex - 1;

            for (i = 0; i < nDatas; i++)
            {
                j = index;
                if (j < 0)
                    j += windowSize;
                newValues[nDatas - i - 1] = values[j];
                newDeltas[nDatas - i - 1] = deltaTimes[j];
                index--;
            }

            values = newValues;
            deltaTimes = newDeltas;

            windowSize = newWindowSize;
            addIndex = nDatas;

            if (addIndex >= windowSize)
                addIndex = 0;

            if (deltaRefreshInterval >= 0)
            {
                deltaRefreshInterval = windowSize * 10;
            }
            refreshSumDeltaTime();
        }

        /// <summary>
        /// Turns on the duration limit for later fits, averages and growth.
        /// </summary>
        public void setWindowDuration(double duration)
        {
            this.windowDuration = duration;
            hasDuration = true;
        }



    }
}
