/*
 * Runs one HysteresisSignalConditionsChecker per TableValue, feeding it the table's time and
 * heatFlow columns and exposing per-table condition results and a cached linear fit. All per-table
 * state sits in parallel arrays indexed by table position. Setting a condition builds a new
 * checker and refills it from the whole table. After Start, a subscriber per table feeds appended
 * rows to the checker point by point and rebuilds on any other change. Most members lock on the
 * instance, and each table change discards that table's cached fit.
 */
using System;
using GaltaVan.DataSets;
using GaltaVan.Util;
using System.Threading;

namespace GaltaVan.LabAssistant.Devices
{
    /// <summary>
    /// Checks hysteresis conditions on TableValues. 
    /// </summary>
    /// <threadsafety static="false" instance="true"/>
    public class TableHysteresisConditionsChecker : MarshalByRefObject, ISignalFitDataProvider {

        #region Fields

        TableValue[] signalTables;
        SignalFitHelper.SignalFit[] signalFits;
        HysteresisCondition[][] conditionSets;
        HysteresisSignalConditionsChecker[] conditionsCheckers;
        HandleCondition[][] hConditions;
        private string timeColumnName = "time";
        private string yColumnName = "heatFlow";
        double[] timeOrigins;
        Subscriber[] subscribers;

        bool isStarted;

        #endregion

        #region Constructors and initialization

        public TableHysteresisConditionsChecker(TableValue[] signalTables) {
            this.signalTables = signalTables;

            // Every array is sized to the table count and shares its indexing, so slot i of each
            // describes signalTables[i].
            signalFits = new SignalFitHelper.SignalFit[signalTables.Length];
            conditionSets = new HysteresisCondition[signalTables.Length][];
            conditionsCheckers = new HysteresisSignalConditionsChecker[signalTables.Length];
            hConditions = new HandleCondition[signalTables.Length][];
            timeOrigins = new double[signalTables.Length];
            subscribers = new Subscriber[signalTables.Length];

            double time = AbsTime.GetDoubleAbsoluteTime();
            for (int i = 0; i < signalTables.Length; i++) {
                // Null tables get no subscriber; Start, Stop and rebuild skip them.
                if (signalTables[i] != null) {
                    subscribers[i] = new Subscriber(this, i);
                }
                timeOrigins[i] = time;
                // Slots start with no conditions and no checker, so results stay unavailable until
                // a condition is set.
                conditionSets[i] = new HysteresisCondition[0];
                hConditions[i] = new HandleCondition[0];
            }
        }

        public void Start() {
            lock (this) {
                // Repeated Start calls do nothing until Stop; Started is raised once per start,
                // inside the lock.
                if (isStarted) {
                    return;
                }
                isStarted = true;
                for (int i = 0; i < signalTables.Length; i++) {
                    if (signalTables[i] != null) {
                        // Rebuilding before subscribing fills the checker with the rows already
                        // present before appends start arriving.
                        rebuild(i);
                        signalTables[i].subscribe(subscribers[i]);
                    }
                }
                OnStarted();
            }
        }
        public void Stop() {
            lock (this) {
                if (isStarted) {
                    // Stopped is raised while the subscriptions are still in place.
                    OnStopped();
                    for (int i = 0; i < signalTables.Length; i++) {
                        if (signalTables[i] != null) {
                            signalTables[i].unSubscribe(subscribers[i]);
                        }
                    }
                    isStarted = false;
                }
            }
        }


        void rebuild(int index) {
            TableValue table = signalTables[index];
            if (table == null) {
                return;
            }
            // The table read lock is taken before the instance lock, so the columns cannot change
            // between the checker reset and the refill.
            using (AcquiredLock readLock = table.lockNonRecursive(LockType.READ)) // Lock reads: We don't want the table to be modified while we present it
            {
                lock (this) // Lock TableHysteresisConditionsChecker: We don't want the conditions to be modified while we access them
                {
                    timeOrigins[index] = AbsTime.GetDoubleAbsoluteTime();
                    InvalidateFit(index);
                    HysteresisSignalConditionsChecker hysteresisChecker = conditionsCheckers[index];
                    // A slot with no condition set has no checker; only the time origin and the
                    // fit are reset.
                    if (hysteresisChecker == null) {
                        return;
                    }
                    hysteresisChecker.Reset();

                    IDoubleVector yValues = table.getDoubleColumn(yColumnName);
                    IDoubleVector timeValues = table.getTimeColumn(timeColumnName);
                    IBoolVector connectionVector = table.getConnectionColumn();

                    int length = timeValues.Count;
                    // An empty table leaves the checker freshly reset.
                    if (length == 0) {
                        return;
                    }

                    hysteresisChecker.ReverseFillWindow(timeValues, yValues, connectionVector);
                }
            }
        }

        public event EventHandler Started;
        public event EventHandler Stopped;

        protected virtual void OnStarted() {
            if (Started != null) {
                Started(this, EventArgs.Empty);
            }
        }

        protected virtual void OnStopped() {
            if (Stopped != null) {
                Stopped(this, EventArgs.Empty);
            }
        }
        #endregion

        #region Setting conditions and window lengths


        /// <summary>
        /// Must run under the instance lock: the checker is replaced and hConditions[index] is
        /// rebuilt so its handles line up position by position with conditionSets[index].
        /// </summary>
        void ReCreateChecker(int index) {
            conditionsCheckers[index] = new HysteresisSignalConditionsChecker();

            HysteresisCondition[] conditionSet = conditionSets[index];
            hConditions[index] = new HandleCondition[conditionSet.Length];

            for (int i = 0; i < conditionSet.Length; i++) {
                HysteresisCondition condition = conditionSets[index][i];
                hConditions[index][i] = conditionsCheckers[index].AddCondition(condition);
            }
        }

        public void SetSingleConditions(HysteresisCondition[] conditions) {
            // One condition per table is required; a count mismatch throws before any slot
            // changes.
            if (conditions.Length != conditionsCheckers.Length) {
                throw new ArgumentException("Wrong number of conditions supplied.");
            }
            lock (this) {
                for (int i = 0; i < conditions.Length; i++) {
                    SetSingleCondition(i, conditions[i]);
                }
            }
        }

        /// <summary>
        /// The same condition object is installed in every slot, each with its own checker.
        /// </summary>
        public void SetAllSingleConditions(HysteresisCondition condition) {
            lock (this) {
                for (int i = 0; i < conditionsCheckers.Length; i++) {
                    SetSingleCondition(i, condition);
                }
            }
        }

        public void SetSingleCondition(int index, HysteresisCondition condition) {
            lock (this) {
                conditionSets[index] = new HysteresisCondition[] { condition };

                // A new checker discards the old window; rebuild then refills it from the current
                // table rows.
                ReCreateChecker(index);
                rebuild(index);
            }
        }

        public void SetSingleWindowLength(int index, double windowLength) {
            lock (this) {
                // Only slots holding exactly one condition accept a window change; a slot never
                // configured has none and throws.
                if (conditionSets[index].Length != 1) {
                    throw new ArgumentException("Can only set window length of a single condition");
                }
                HysteresisCondition oldCond = conditionSets[index][0];
                // An exactly equal width returns early, avoiding a needless rebuild from the
                // table.
                if (oldCond.WindowWidth == windowLength) {
                    return;
                }
                HysteresisCondition newCond = new HysteresisCondition(windowLength, oldCond.CondAccept, oldCond.CondReject);
                SetSingleCondition(index, newCond);
            }
        }

        public void SetAllWindowLengths(double windowLength) {
            // Each slot locks on its own, so a throw at an unconfigured slot leaves the earlier
            // slots already changed.
            for (int i = 0; i < conditionsCheckers.Length; i++) {
                SetSingleWindowLength(i, windowLength);
            }
        }

        public void SetWindowLengths(double[] windowLengths) {
            if (windowLengths.Length != conditionsCheckers.Length) {
                throw new ArgumentException("Wrong number of window lengths supplied.");
            }
            for (int i = 0; i < conditionsCheckers.Length; i++) {
                SetSingleWindowLength(i, windowLengths[i]);
            }
        }
        #endregion

        #region Results

        public SignalFitHelper.SignalFit GetSignalFit(int index) {
            lock (this) {
                if (conditionSets[index].Length != 1 || conditionsCheckers[index]==null) {
                    return null;
                }
                // A cached fit flagged initialized is reused until InvalidateFit clears the slot.
                SignalFitHelper.SignalFit signalFit = signalFits[index];
                if (signalFit != null && signalFit.initialized) {
                    return signalFit;
                }
                signalFit = new SignalFitHelper.SignalFit();
                signalFits[index] = signalFit;

                HysteresisSignalConditionsChecker conditionChecker = conditionsCheckers[index];
                HysteresisSignalConditionsChecker.Fit fit = conditionChecker.GetFit(hConditions[index][0]);
                if (fit != null) {
                    double slope = fit.Slope;
                    // The fit's intercept refers to T0 and is moved to the window start. Example:
                    // Y0 = 2, slope 0.5, T0 = 10, TimeStart = 14 gives y0 = 2 + 0.5 * 4 = 4.
                    double y0 = fit.Y0 + slope * (fit.TimeStart - fit.T0);
                    signalFit.Set(y0, slope, fit.StdDev, fit.TimeStart, fit.TimeEnd, fit.IsWindowSaturated);
                } else {
                    // Null goes back to the caller while the unset SignalFit created above stays
                    // in signalFits[index].
                    signalFit = null;
                }
                return signalFit; // Fit may be null
            }
        }

        /// <summary>
        /// Called from rebuild and after each table change, so the next GetSignalFit recomputes.
        /// </summary>
        protected void InvalidateFit(int index) {
            lock (this) {
                signalFits[index] = null;
            }
        }

        public bool GetAreConditionsSatisfied(int index) {
            lock (this) {
                // Unlike GetSignalFit, which returns null, these queries throw unless exactly one
                // condition is set.
                if (conditionSets[index].Length != 1) {
                    throw new InvalidOperationException("Single condition not specified");
                }
                HandleCondition hCond = hConditions[index][0];
                return conditionsCheckers[index].GetAreConditionsSatisfied(hCond);
            }
        }

        public bool GetIsWindowSaturated(int index) {
            lock (this) {
                if (conditionSets[index].Length != 1) {
                    throw new InvalidOperationException("Single condition not specified");
                }
                HandleCondition hCond = hConditions[index][0];
                return conditionsCheckers[index].GetIsWindowSaturated(hCond);
            }
        }
        #endregion


        #region Private helper classes
        /// <summary>
        /// Forwards the change notifications of one table to its owner's slot; it holds the slot
        /// index so one class serves all tables.
        /// </summary>
        sealed class Subscriber : ValueSubscriber {
            TableHysteresisConditionsChecker owner;
            int index;

            internal Subscriber(TableHysteresisConditionsChecker owner, int index) {
                this.owner = owner;
                this.index = index;
            }

            public void initialValue(Value value) { }

            public void valueChangedWriteLocked(Value value, ValueChange change, AbsTime time) { }

            public void valueChanged(Value value, ValueChange change, AbsTime time) {
                // Takes the owner's lock, so changes are applied one at a time and never
                // interleave with condition setting or queries.
                lock (owner) {
                    if (value == owner.signalTables[index]) {
                        if (owner.conditionsCheckers[index] == null) {
                            return;
                        }
                        if (change is TableValue.TableAppendChange) {
                            TableValue.TableAppendChange appendChange = (TableValue.TableAppendChange)change;
                            TableValue table = (TableValue)value;

                            // Only rows from the first appended index up to the current height go
                            // to the checker; the connection column is not passed here.
                            int appendStart = appendChange.getIndexFirstAppendedValue();
                            int endIndex = table.getHeight();
                            IDoubleVector yValues = table.getDoubleColumn(owner.yColumnName);
                            IDoubleVector timeValues = table.getTimeColumn(owner.timeColumnName);
                            for (int i = appendStart; i < endIndex; i++) {
                                owner.conditionsCheckers[index].AddPoint(timeValues[i], yValues[i]);
                            }
                        } else {
                            // Any change other than an append refills the checker from the whole
                            // table.
                            owner.rebuild(index);
                        }
                        owner.InvalidateFit(index);
                    }
                }
            }
        }
        #endregion
    }
}
