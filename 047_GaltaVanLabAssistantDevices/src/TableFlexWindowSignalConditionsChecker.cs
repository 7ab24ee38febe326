/*
 * Tracks several signal tables, each with its own FlexWindowSignalConditionsChecker over a
 * trailing window of fixed length. That checker tests its fit against slope and standard-deviation
 * conditions. rebuild refills a checker from the rows inside its window, and a ValueSubscriber
 * adds newly appended rows or triggers a rebuild after other changes. GetSignalFit turns the
 * checker's satisfying fit, or else its half-window fit, into a cached SignalFitHelper.SignalFit.
 * The instance monitor guards the per-index arrays used by setters, notifications and getters;
 * Start and Stop subscribe to and unsubscribe from the tables.
 */
using System;
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Devices;
using System.Threading;

namespace GaltaVan.LabAssistant.Devices
{
    /// <summary>
    /// Summary description for TableFlexWindowSignalConditionsChecker.
    /// </summary>
    public class TableFlexWindowSignalConditionsChecker : MarshalByRefObject, ISignalFitDataProvider
    {
        private TableValue[] signalTables;
        private SignalFitHelper.SignalFit[] signalFits;
        private double[] windowLengths;
        /// <summary>
        /// True once a length setter has run for the index; GetWindowLength and GetSignalFit depend
        /// on it.
        /// </summary>
        private bool[] hasWindowLengths;
        /// <summary>
        /// Slots stay null until a length setter runs for the index, so the condition accessors
        /// need a window length to have been set first.
        /// </summary>
        private FlexWindowSignalConditionsChecker[] conditionsCheckers;
        private double[] timeOrigins;
        private Subscriber[] subscribers;
        private bool isStarted;

        public event EventHandler Started;
        public event EventHandler Stopped;

        private string timeColumnName = "time";
        private string yColumnName = "heatFlow";

        public TableFlexWindowSignalConditionsChecker(TableValue[] signalTables)
        {
            this.signalTables = signalTables;
            hasWindowLengths = new bool[signalTables.Length];
            windowLengths = new double[signalTables.Length];
            signalFits = new SignalFitHelper.SignalFit[signalTables.Length];
            conditionsCheckers = new FlexWindowSignalConditionsChecker[signalTables.Length];
            timeOrigins = new double[signalTables.Length];
            subscribers = new Subscriber[signalTables.Length];

            double now = AbsTime.GetDoubleAbsoluteTime();
            for (int i = 0; i < signalTables.Length; i++)
            {
                subscribers[i] = new Subscriber(this, i);
                timeOrigins[i] = now;
            }
        }

        /// <summary>
        /// Idempotent: each table is rebuilt before subscribing, so existing rows are loaded once
        /// and only later changes arrive through the subscriber.
        /// </summary>
        public void Start()
        {
            lock (this)
            {
                if (!isStarted)
                {
                    isStarted = true;
                    for (int i = 0; i < signalTables.Length; i++)
                    {
                        rebuild(i);
                        signalTables[i].subscribe(subscribers[i]);
                    }
                    this.OnStarted();
                }
            }
        }

        public void Stop()
        {
            lock (this)
            {
                if (isStarted)
                {
                    // Started and Stopped are raised while the monitor is held.
                    this.OnStopped();
                    for (int i = 0; i < signalTables.Length; i++)
                    {
                        signalTables[i].unSubscribe(subscribers[i]);
                    }
                    isStarted = false;
                }
            }
        }

        /// <summary>
        /// Resets one checker and refills it with the rows of its trailing window. The table write
        /// lock is taken before the monitor.
        /// </summary>
        private void rebuild(int index)
        {
            TableValue signalTable = signalTables[index];
            using (AcquiredLock al = signalTable.Lock(LockType.WRITE))
            {
                lock (this)
                {
                    timeOrigins[index] = AbsTime.GetDoubleAbsoluteTime();
                    // Invalidates even when no checker exists yet, so a cached fit never outlives
                    // a rebuild.
                    InvalidateFit(index);
                    FlexWindowSignalConditionsChecker scs = conditionsCheckers[index];
                    if (scs == null)
                    {
                        return;
                    }
                    scs.Reset();
                    IDoubleVector yColumn = signalTable.getDoubleColumn(yColumnName);
                    IDoubleVector timeColumn = signalTable.getTimeColumn(timeColumnName);
                    IBoolVector connectionColumn = signalTable.getConnectionColumn();
                    if (timeColumn.Count == 0)
                        return;
                    if (!hasWindowLengths[index])
                    {
                        return;
                    }
                    // Example: last time 10, length 3.5 gives endTime 6.5.
                    double endTime = timeColumn[timeColumn.Count - 1] - windowLengths[index];
                    int j = timeColumn.Count;
                    // Walks back over connected rows at or after endTime; for rows at times 0..10
                    // it stops at j = 7, and a disconnected row also ends the walk.
                    for (; j - 1 >= 0 && (timeColumn[j - 1] >= endTime && connectionColumn[j - 1]); j--) ;
                    // Includes one more connected row before endTime: j becomes 6, so rows 6..10
                    // are added.
                    if (j > 0 && connectionColumn[j - 1])
                        j--;
                    int limit = timeColumn.Count;
                    for (int i = j; i < limit; i++)
                    {
                        // The checker takes time first and value second.
                        scs.AddPoint(timeColumn[i], yColumn[i]);
                    }
                }
            }
        }

        protected virtual void OnStarted()
        {
            if (this.Started != null)
                this.Started(this, EventArgs.Empty);
        }

        protected virtual void OnStopped()
        {
            if (this.Stopped != null)
                this.Stopped(this, EventArgs.Empty);
        }

        /// <summary>
        /// Keeps the existing checker when the length is unchanged; otherwise a new checker takes
        /// over the previous conditions. Its points are then supplied by the rebuild each caller
        /// runs next.
        /// </summary>
        private void ReCreateChecker(int index, double windowLength)
        {
            FlexWindowSignalConditionsChecker oldChecker = conditionsCheckers[index];
            if (oldChecker != null && oldChecker.WindowLength == windowLength)
            {
                return;
            }
            conditionsCheckers[index] = new FlexWindowSignalConditionsChecker(windowLength);
            if (oldChecker != null)
            {
                conditionsCheckers[index].ConditionSlope = oldChecker.ConditionSlope;
                conditionsCheckers[index].ConditionStdDev = oldChecker.ConditionStdDev;
            }
        }

        /// <summary>
        /// The count is checked first, but a non-positive entry throws only when reached, after
        /// earlier indices have been updated.
        /// </summary>
        public void SetWindowLengths(double[] windowLengths)
        {
            if (windowLengths.Length != this.windowLengths.Length)
            {
                throw new ArgumentException("Wrong number of window lengths supplied.");
            }
            lock (this)
            {
                for (int i = 0; i < windowLengths.Length; i++)
                {
                    if (windowLengths[i] <= 0)
                        throw new ArgumentException("Window length must be greater than 0");
                    this.windowLengths[i] = windowLengths[i];
                    hasWindowLengths[i] = true;
                    ReCreateChecker(i, windowLengths[i]);
                    rebuild(i);
                }
            }
        }

        /// <summary>
        /// Validates once, then applies the same length and rebuild to every index.
        /// </summary>
        public void SetAllWindowLengths(double windowLength)
        {
            if (windowLength <= 0)
                throw new ArgumentException("Window length must be greater than 0");
            lock (this)
            {
                for (int i = 0; i < windowLengths.Length; i++)
                {
                    windowLengths[i] = windowLength;
                    hasWindowLengths[i] = true;
                    ReCreateChecker(i, windowLength);
                    rebuild(i);
                }
            }
        }

        public void SetWindowLength(int index, double windowLength)
        {
            if (windowLength <= 0)
                throw new ArgumentException("Window length must be greater than 0");
            lock (this)
            {
                windowLengths[index] = windowLength;
                hasWindowLengths[index] = true;
                ReCreateChecker(index, windowLength);
                rebuild(index);
            }
        }

        public void ClearAllWindowStartsAndLengths()
        {
        }

        /// <summary>
        /// Throws until a length setter has run for the index.
        /// </summary>
        public double GetWindowLength(int index)
        {
            double result;
            lock (this)
            {
                if (!hasWindowLengths[index])
                {
                    throw new InvalidOperationException("Window length has not been set");
                }
                result = windowLengths[index];
            }
            return result;
        }

        /// <summary>
        /// Replaces both conditions on the current checker; a later length change that recreates
        /// the checker carries them over.
        /// </summary>
        public void SetConditions(int index, double stdDevCondition, double slopeCondition)
        {
            FlexWindowSignalConditionsChecker sc;
            lock (this)
            {
                sc = conditionsCheckers[index];
                sc.ConditionStdDev = stdDevCondition;
                sc.ConditionSlope = slopeCondition;
            }
        }

        public double GetStdDevCondition(int index)
        {
            FlexWindowSignalConditionsChecker sc;
            double result;
            lock (this)
            {
                sc = conditionsCheckers[index];
                result = sc.ConditionStdDev;
            }
            return result;
        }

        public double GetSlopeCondition(int index)
        {
            FlexWindowSignalConditionsChecker sc;
            double result;
            lock (this)
            {
                sc = conditionsCheckers[index];
                result = sc.ConditionSlope;
            }
            return result;
        }

        /// <summary>
        /// Returns the cached fit if complete, otherwise derives one from the checker and caches
        /// it. Returns null when no length is set or the checker has no fit.
        /// </summary>
        public SignalFitHelper.SignalFit GetSignalFit(int index)
        {
            SignalFitHelper.SignalFit result;
            lock (this)
            {
                if (!hasWindowLengths[index] || conditionsCheckers[index] == null)
                {
                    return null;
                }
                result = signalFits[index];
                if (result != null && result.initialized)
                {
                    return result;
                }
                // A placeholder with initialized false is cached first; if no fit is available it
                // stays cached and the next call tries again.
                result = new SignalFitHelper.SignalFit();
                signalFits[index] = result;
                FlexWindowSignalConditionsChecker signalChecker = conditionsCheckers[index];
                FlexWindowSignalConditionsChecker.Fit fit;
                // Uses the fit that meets the conditions when there is one, otherwise the
                // checker's half-window fit.
                if (signalChecker.AreConditionsSatisfied)
                {
                    fit = signalChecker.SatisfyingFit;
                }
                else
                {
                    fit = signalChecker.HalfWindowFit;
                }
                if (fit != null)
                {
                    double slope = fit.Slope;
                    // Shifts the line's value at T0 to TimeStart: Y0 5, slope 0.5, T0 100 and
                    // TimeStart 104 give offset 7.
                    double offset = fit.Y0 + slope * (fit.TimeStart - fit.T0);
                    result.Set(offset, slope, fit.StdDev,
                       fit.TimeStart, fit.TimeEnd, signalChecker.IsHistoryFull);
                }
                else
                {
                    result = null;
                }
            }
            return result;
        }

        protected void InvalidateFit(int index)
        {
            lock (this)
            {
                signalFits[index] = null;
            }
        }

        /// <summary>
        /// Receives change notifications for one table once Start subscribes it.
        /// </summary>
        class Subscriber : ValueSubscriber
        {
            TableFlexWindowSignalConditionsChecker owner;
            int index;
            internal Subscriber(TableFlexWindowSignalConditionsChecker owner, int index)
            {
                this.owner = owner;
                this.index = index;
            }
            public void initialValue(Value value) { }

            public void valueChangedWriteLocked(Value value,
               ValueChange change,
               AbsTime time)
            { }

            /// <summary>
            /// All work happens under the owner's monitor, and only for notifications about this
            /// subscriber's own table.
            /// </summary>
            public void valueChanged(Value value,
               ValueChange change,
               AbsTime time)
            {
                lock (owner)
                {
                    if (value == owner.signalTables[index])
                    {
                        if (owner.conditionsCheckers[index] == null)
                        {
                            return;
                        }
                        if (change is TableValue.TableAppendChange)
                        {
                            TableValue.TableAppendChange tac = (TableValue.TableAppendChange)change;
                            TableValue table = (TableValue)value;
                            // Rows from the first appended index up to the current table height
                            // are added.
                            int iStart = tac.getIndexFirstAppendedValue();
                            int iLimit = table.getHeight();
                            IDoubleVector signalColumn = table.getDoubleColumn(owner.yColumnName);
                            IDoubleVector timeColumn = table.getTimeColumn(owner.timeColumnName);
                            for (int i = iStart; i < iLimit; i++)
                            {
                                owner.conditionsCheckers[index].AddPoint(timeColumn[i], signalColumn[i]);
                            }
                        }
                        else
                        {
                            // Any other kind of change refills the checker from the whole table.
                            owner.rebuild(index);
                        }
                        owner.InvalidateFit(index);
                    }
                }
            }
        }

        /// <summary>
        /// Requires a window length to have been set for the index so that a checker exists.
        /// </summary>
        public bool GetAreConditionsSatisfied(int index)
        {
            bool result;
            lock (this)
            {
                result = conditionsCheckers[index].AreConditionsSatisfied;
            }
            return result;
        }
    }
}
