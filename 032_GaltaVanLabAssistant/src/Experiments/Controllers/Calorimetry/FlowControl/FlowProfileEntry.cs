/*
 * Holds one step of a flow profile: an RH level, an isothermal hold, the move from the previous
 * step as scan rate or scan duration, plus a wait time and a recorded executed scan duration. Each
 * value is paired with a status code telling whether it is set, inherited from the previous step,
 * fastest, manual or empty, and getters throw InvalidOperationException unless the status allows a
 * value. Scan rate and scan duration exclude each other; the missing one can be derived from the
 * RH change against a previous entry. The setters call CheckReadOnly, and ToDataSet and the
 * DataSet constructor persist status codes next to the values.
 */
using System;

using GaltaVan.Util;
using GaltaVan.DataSets;


namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.FlowControl
{
	[Serializable]
	public class FlowProfileEntry
	{
        /// <summary>
        /// Status codes are written to and read from the DataSet as integers, so renumbering them
        /// changes how stored profiles load.
        /// </summary>
        private const int NORMAL = 1;
        private const int INITIAL = 2;
        /// <summary>
        /// Among the setters, FASTEST is assigned only to scanRateStat, MANUAL only to
        /// isoThermalDurationStat and INITIAL only to tempStat.
        /// </summary>
        private const int FASTEST = 3;
        private const int MANUAL = 4;
        private const int EMPTY = 5;

        /// <summary>
        /// Meaningful only while tempStat is NORMAL, or INITIAL after SetInitialRH has supplied a
        /// value.
        /// </summary>
        private double rh;
        private int tempStat;
        /// <summary>
        /// Set only by SetInitialRH; it is neither copied by Set nor written by ToDataSet, so a
        /// reloaded INITIAL entry has no RH until SetInitialRH runs again.
        /// </summary>
        private bool initialTempSet = false;

        private double isoThermalDuration;
        private int isoThermalDurationStat;

        private double scanRate;
        private int scanRateStat;

        private double scanDuration;
        private int scanDurationStat;

        private double waitDuration;
        private int waitDurationStat;

        private double executedScanDuration;
        private int executedScanDurationStat;

        /// <summary>
        /// Changed only through SetReadOnly; while true, CheckReadOnly makes the setters, Clear
        /// methods and Set throw InvalidOperationException.
        /// </summary>
        private bool readOnly = false;

        /// <summary>
        /// When false the entry has no scan step: scan values are not saved or compared, and
        /// IsComplete ignores them.
        /// </summary>
        private bool hasScanData = false;

        #region Constructors

        /// <summary>
        /// Copies through Set; the new entry starts writable whatever other's read-only flag is.
        /// </summary>
        public FlowProfileEntry(FlowProfileEntry other)
        {
            Set(other);
        }

        /// <summary>
        /// A fully specified entry with RH, hold and rate given, leaving the scan duration to be
        /// derived.
        /// </summary>
        public FlowProfileEntry(double rh, double duration, double scanRate)
        {
            this.rh = rh;
            this.tempStat = NORMAL;

            isoThermalDuration = duration;
            isoThermalDurationStat = NORMAL;

            this.scanRate = scanRate;
            scanRateStat = NORMAL;
            scanDurationStat = EMPTY;
            waitDurationStat = EMPTY;
            executedScanDurationStat = EMPTY;

            hasScanData = true;
        }

        /// <summary>
        /// Everything starts empty, but the entry is still marked as having scan data.
        /// </summary>
        public FlowProfileEntry()
        {
            tempStat = EMPTY;

            isoThermalDurationStat = EMPTY;

            scanRateStat = EMPTY;
            scanDurationStat = EMPTY;
            waitDurationStat = EMPTY;
            executedScanDurationStat = EMPTY;

            hasScanData = true;
        }

        /// <summary>
        /// value must be a DataSet, or the cast throws.
        /// </summary>
        public FlowProfileEntry(GaltaVan.DataSets.Value value)
        {
            Init((DataSet)value);
        }

        /// <summary>
        /// Copies each value/status pair and hasScanData from other; this entry's readOnly flag
        /// stays as it is.
        /// </summary>
        public void Set(FlowProfileEntry other)
        {
            CheckReadOnly();
            rh = other.rh;
            tempStat = other.tempStat;
            isoThermalDuration = other.isoThermalDuration;
            isoThermalDurationStat = other.isoThermalDurationStat;
            scanDuration = other.scanDuration;
            scanDurationStat = other.scanDurationStat;
            scanRate = other.scanRate;
            scanRateStat = other.scanRateStat;
            hasScanData = other.hasScanData;
            waitDuration = other.waitDuration;
            waitDurationStat = other.waitDurationStat;
            executedScanDuration = other.executedScanDuration;
            executedScanDurationStat = other.executedScanDurationStat;
        }
        #endregion

        #region Readonly

        public bool ReadOnly
        {
            get
            {
                return readOnly;
            }
        }

        internal void SetReadOnly(bool value)
        {
            readOnly = value;
        }

        private void CheckReadOnly()
        {
            if (readOnly) {
                throw new InvalidOperationException("Cannot change settings in a readonly TemperatureProfileEntry");
            }
        }
        #endregion

        #region Scan data

        public bool HasScanData
        {
            get
            {
                return hasScanData;
            }
            set
            {
                CheckReadOnly();
                hasScanData = value;
            }
        }
        #endregion

        #region Temperature logic

        /// <summary>
        /// True when an RH is available, either set directly or inherited via INITIAL once
        /// SetInitialRH has filled it in.
        /// </summary>
        public bool HasRH
        {
            get
            {
                return tempStat == NORMAL ||
                    (tempStat == INITIAL && initialTempSet);
            }
        }

        /// <summary>
        /// Indicates whether to use the initial set temperature from the previous temperature data entry
        /// </summary>
        public bool UseInitialRH
        {
            get
            {
                return tempStat == INITIAL;
            }
            // Assigning false resets only an INITIAL status; a directly set RH survives.
            set
            {
                CheckReadOnly();
                if (value) {
                    tempStat = INITIAL;
                } else if (tempStat == INITIAL) {
                    tempStat = EMPTY;
                }
            }
        }

        /// <summary>
        /// Indicates the temperature, or sets it to the given temperature
        /// </summary>
        public double RH
        {
            get
            {
                // Same rule as HasRH; test HasRH first to avoid the exception.
                if (tempStat == NORMAL || (tempStat == INITIAL) && initialTempSet) {
                    return rh;

                } else {
                    throw new InvalidOperationException("Temperature not set");
                }
            }
            set
            {
                CheckReadOnly();
                rh = value;
                tempStat = NORMAL;
            }
        }

        /// <summary>
        /// Fills in the inherited RH of an INITIAL entry and throws in any other state; it does not
        /// call CheckReadOnly, so it also works on a read-only entry.
        /// </summary>
        public void SetInitialRH(double rh)
        {
            if (tempStat != INITIAL) {
                throw new InvalidOperationException("Cannot set initial temperature unless it's used.");
            }
            initialTempSet = true;
            this.rh = rh;
        }

        /// <summary>
        /// Only the status changes; the old rh stays in the field but no getter returns it.
        /// </summary>
        public void ClearTemperature()
        {
            CheckReadOnly();
            tempStat = EMPTY;
        }

        #endregion

        #region Isothermal duration logic

        public double IsoThermalDuration
        {
            get
            {
                if (isoThermalDurationStat != NORMAL) {
                    throw new InvalidOperationException("Isothermal duration not set");
                }
                return isoThermalDuration;
            }
            set
            {
                CheckReadOnly();
                isoThermalDuration = value;
                isoThermalDurationStat = NORMAL;
            }
        }

        public bool HasIsoThermalDuration
        {
            get
            {
                return isoThermalDurationStat == NORMAL;
            }
        }

        /// <summary>
        /// A manual hold reports HasIsoThermalDuration false and IsoThermalDuration throws, yet
        /// IsComplete counts it as filled in.
        /// </summary>
        public bool UseManualIsoThermalDuration
        {
            get
            {
                return isoThermalDurationStat == MANUAL;
            }
            set
            {
                CheckReadOnly();
                if (value) {
                    isoThermalDurationStat = MANUAL;
                }
                else if (isoThermalDurationStat == MANUAL) {
                    isoThermalDurationStat = EMPTY;
                }
            }
        }

        public void ClearIsoThermalDuration()
        {
            CheckReadOnly();
            isoThermalDurationStat = EMPTY;
        }
        #endregion

        #region Scan rate logic

        /// <summary>
        /// Returns the explicit rate, or derives one from the RH change over an explicit nonzero
        /// scan duration. Both entries need a directly set RH; an inherited one is not used.
        /// Example: RH 20 to 80 over 600 gives |60/600| = 0.1. CanCalculateScanRate tests the same
        /// conditions without throwing.
        /// </summary>
        public double GetScanRate(FlowProfileEntry prevEntry)
        {
            if (scanRateStat == NORMAL) {
                return scanRate;
            } else if (scanRateStat == EMPTY
                        && prevEntry != null
                        && scanDurationStat == NORMAL
                        && scanDuration != 0
                        && prevEntry.tempStat == NORMAL
                        && this.tempStat == NORMAL) {
                return Math.Abs((rh - prevEntry.rh) / scanDuration);
            } else {
                throw new InvalidOperationException("Scanrate not set");
            }
        }

        public double ScanRate
        {
            get
            {
                if (scanRateStat != NORMAL) {
                    throw new InvalidOperationException("Scan rate not set");
                }
                return scanRate;
            }
            // Setting a rate empties the scan duration, so only one of the two defines the scan.
            set
            {
                CheckReadOnly();
                scanRate = value;
                scanRateStat = NORMAL;
                scanDurationStat = EMPTY;
            }
        }

        public bool HasScanRate
        {
            get
            {
                return scanRateStat == NORMAL;
            }
        }

        public bool CanCalculateScanRate(FlowProfileEntry prevEntry)
        {
            if (scanRateStat == NORMAL) {
                return true;
            } else if (scanRateStat == EMPTY
                        && prevEntry != null
                        && scanDurationStat == NORMAL
                        && scanDuration != 0
                        && prevEntry.tempStat == NORMAL
                        && this.tempStat == NORMAL) {
                return true;
            } else {
                return false;
            }
        }

        /// <summary>
        /// Shares the FASTEST state with UseShortestScanDuration; both read and write scanRateStat.
        /// </summary>
        public bool UseFastestScanRate
        {
            get
            {
                return scanRateStat == FASTEST;
            }
            set
            {
                CheckReadOnly();
                if (value) {
                    scanRateStat = FASTEST;
                    scanDurationStat = EMPTY;
                } else if (scanRateStat == FASTEST) {
                    scanRateStat = EMPTY;
                }
            }
        }

        /// <summary>
        /// Same effect as ClearScanDuration: both scan statuses become empty.
        /// </summary>
        public void ClearScanRate()
        {
            CheckReadOnly();
            scanRateStat = EMPTY;
            scanDurationStat = EMPTY;
        }

        #endregion

        /// <summary>
        /// With scan data, RH, hold and scan must each be non-empty; INITIAL, MANUAL and FASTEST
        /// count as filled in, and either a rate or a duration suffices. Example: inherited RH,
        /// manual hold and fastest rate make a complete entry.
        /// </summary>
        public bool IsComplete
        {
            get
            {
                if (hasScanData) {
                    return tempStat != EMPTY && this.isoThermalDurationStat != EMPTY && !(scanRateStat == EMPTY && scanDurationStat == EMPTY);
                } else {
                    return tempStat != EMPTY && !(isoThermalDurationStat == EMPTY);
                }
                    
            }
        }

        /// <summary>
        /// Wait and executed durations are not considered.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return (tempStat == EMPTY && isoThermalDurationStat == EMPTY && scanRateStat == EMPTY && scanDurationStat == EMPTY);
            }
        }

        #region Scan duration logic

        /// <summary>
        /// Mirror of GetScanRate: divides the RH change by an explicit nonzero rate, so RH 20 to 80
        /// at 0.1 gives 600.
        /// </summary>
        public double GetScanDuration(FlowProfileEntry prevEntry)
        {
            if (scanDurationStat == NORMAL) {
                return scanDuration;
            } else if (scanDurationStat == EMPTY
                        && prevEntry != null
                        && scanRateStat == NORMAL
                        && scanRate != 0
                        && prevEntry.tempStat == NORMAL
                        && this.tempStat == NORMAL) {
                return Math.Abs((rh - prevEntry.rh) / scanRate);
            } else {
                throw new InvalidOperationException("Scan duration not set");
            }
        }

        /// <summary>
        /// For callers that already know the previous RH; this entry's rh field is used as stored,
        /// and only the duration and rate statuses are checked.
        /// </summary>
        public double GetScanDuration(double prevRH)
        {
            if (scanDurationStat == NORMAL) {
                return scanDuration;
            } else if (scanDurationStat == EMPTY
                            && scanRateStat == NORMAL
                            && scanRate != 0) {
                return Math.Abs((rh - prevRH) / scanRate);
            } else {
                throw new InvalidOperationException("Scan duration not set");
            }
        }


        public double ScanDuration
        {
            get
            {
                if (scanDurationStat != NORMAL) {
                    throw new InvalidOperationException("Scan duration not set");
                }
                return scanDuration;
            }
            set
            {
                CheckReadOnly();
                scanDuration = value;
                scanDurationStat = NORMAL;
                scanRateStat = EMPTY;
            }
        }

        public bool HasScanDuration
        {
            get
            {
                return scanDurationStat == NORMAL;
            }
        }

        public bool CanCalculateScanDuration(FlowProfileEntry prevEntry)
        {
            if (scanDurationStat == NORMAL) {
                return true;
            } else if (scanDurationStat == EMPTY
                        && prevEntry != null
                        && scanRateStat == NORMAL
                        && scanRate != 0
                        && prevEntry.tempStat == NORMAL
                        && this.tempStat == NORMAL) {
                return true;
            } else {
                return false;
            }
        }

        /// <summary>
        /// Same state as UseFastestScanRate, so fastest rate and shortest duration are one setting.
        /// </summary>
        public bool UseShortestScanDuration
        {
            get
            {
                return scanRateStat == FASTEST;
            }
            set
            {
                CheckReadOnly();
                if (value) {
                    scanRateStat = FASTEST;
                    scanDurationStat = EMPTY;
                } else if (scanRateStat == FASTEST) {
                    scanRateStat = EMPTY;
                }
            }
        }

        public void ClearScanDuration()
        {
            CheckReadOnly();
            scanRateStat = EMPTY;
            scanDurationStat = EMPTY;
        }

        /// <summary>
        /// True when an exact duration can be had, or when the fastest setting is on and both
        /// entries have an RH, which lets ApproximateScanDuration estimate one.
        /// </summary>
        public bool CanApproximateScanDuration(FlowProfileEntry prevEntry, object something)
        {
            return CanCalculateScanDuration(prevEntry)
                || (prevEntry != null
                && HasRH
                && prevEntry.HasRH
                && UseShortestScanDuration);
        }

        /// <summary>
        /// Call CanApproximateScanDuration first; the fallback only tests that both entries have an
        /// RH and divides their difference by 100, so RH 20 to 80 gives 0.6.
        /// </summary>
        public double ApproximateScanDuration(FlowProfileEntry prevEntry, object something)
        {
            if (CanCalculateScanDuration(prevEntry))
            {
                return GetScanDuration(prevEntry);
            }
            else if (HasRH && prevEntry.HasRH)
            {
                return 1.0 * Math.Abs(this.RH - prevEntry.RH) / 100;
            }
            else
            {
                throw new InvalidOperationException("Cannot approximate scan duration");
            }
        }
        #endregion

        #region Halt

        public double WaitDuration
        {
            get
            {
                if (waitDurationStat == NORMAL) {
                    return waitDuration;
                } else {
                    throw new InvalidOperationException("Wait duration not set");
                }
            }
            set
            {
                CheckReadOnly();
                waitDuration = value;
                waitDurationStat = NORMAL;
            }
        }

        public void ClearWaitDuration()
        {
            CheckReadOnly();
            waitDurationStat = EMPTY;
        }

        public bool HasWaitDuration
        {
            get
            {
                return waitDurationStat == NORMAL;
            }
        }
        #endregion

        #region Executed scan duration

        public double ExecutedScanDuration
        {
            get
            {
                if (executedScanDurationStat == NORMAL) {
                    return executedScanDuration;
                } else {
                    throw new InvalidOperationException("Executed scan duration not set");
                }
            }
            set
            {
                CheckReadOnly();
                executedScanDuration = value;
                executedScanDurationStat = NORMAL;
            }
        }

        public void ClearExecutedScanDuration()
        {
            CheckReadOnly();
            executedScanDurationStat = EMPTY;
        }

        public bool HasExecutedScanDuration
        {
            get
            {
                return executedScanDurationStat == NORMAL;
            }
        }
        #endregion

        /// <summary>
        /// Writes each status code and, only for NORMAL, its value. Scan statuses are written only
        /// with scan data, wait and executed durations have no status key and appear only when set,
        /// and an inherited RH is not stored.
        /// </summary>
        public Value ToDataSet()
		{
			DataSet ds = new DataSet();

			if (hasScanData) {
				ds.setInteger("scanRateStat", scanRateStat);
				if (scanRateStat == NORMAL) {
					ds.setFloat( "scanRate", scanRate);
				}

				ds.setInteger("scanDurationStat", scanDurationStat);
				if (scanDurationStat == NORMAL) {
					ds.setFloat("scanDuration", scanDuration);
				}
			}

			ds.setInteger("isothermalDurationStat", isoThermalDurationStat);
			if (isoThermalDurationStat == NORMAL) {
				ds.setFloat("isothermalDuration", isoThermalDuration);
			}

			ds.setInteger("tempStat", tempStat);
			if (tempStat == NORMAL) {
				ds.setFloat("rh", rh);
			}

			if (waitDurationStat == NORMAL) {
				ds.setFloat("waitDuration", waitDuration);
			}
			
			if (executedScanDurationStat == NORMAL) {
				ds.setFloat("executedScanDuration", executedScanDuration);
			}

			return ds;
		}

		/// <summary>
		/// The scanRateStat key decides hasScanData, which otherwise keeps its false default; wait
		/// and executed durations are read only in that branch, so without scan data they load
		/// empty. Each NORMAL status needs its matching value key.
		/// </summary>
		private void Init(DataSet ds)
		{
			if (ds.exists("scanRateStat")) {
				hasScanData = true;

				this.scanRateStat = ds.getRawInteger("scanRateStat");
				if (scanRateStat == NORMAL) {
					this.scanRate = ds.getRawFloat("scanRate");
				}
				this.scanDurationStat = ds.getRawInteger("scanDurationStat");
				if (scanDurationStat == NORMAL) {
					this.scanDuration = ds.getRawFloat("scanDuration");
				}

				if (ds.exists("waitDuration")) {
					waitDuration = ds.getRawFloat("waitDuration");
					waitDurationStat = NORMAL;
				} else {
					waitDurationStat = EMPTY;
				}

				if (ds.exists("executedScanDuration")) {
					executedScanDuration = ds.getRawFloat("executedScanDuration");
					executedScanDurationStat = NORMAL;
				} else {
					executedScanDurationStat = EMPTY;
				}

			} else {
				scanRateStat = EMPTY;
				scanDurationStat = EMPTY;
				waitDurationStat = EMPTY;
				executedScanDurationStat = EMPTY;
			}

            this.isoThermalDurationStat = ds.getRawInteger("isothermalDurationStat");
            if (isoThermalDurationStat == NORMAL)
            {
                this.isoThermalDuration = ds.getRawFloat("isothermalDuration");
            }

            this.tempStat = ds.getRawInteger("tempStat");

            if (tempStat == NORMAL)
            {
                this.rh = ds.getRawFloat("rh");
            }
		}

        /// <summary>
        /// Compares status codes, and values only where the status is NORMAL or an inherited RH is
        /// present, so values hidden behind an empty status don't matter. The exact type must
        /// match; wait duration counts only with scan data, and executed scan duration and readOnly
        /// are not compared.
        /// </summary>
        public override bool Equals(object other)
        {
            if (other == null || other.GetType() != typeof(FlowProfileEntry)) {
                return false;
            } else {
                FlowProfileEntry otherEntry = (FlowProfileEntry)other;
                if (this.tempStat != otherEntry.tempStat) {
                    return false;
                } else if (this.tempStat == NORMAL && this.rh != otherEntry.rh) {
                    return false;
                } else if (this.tempStat == INITIAL && this.initialTempSet != otherEntry.initialTempSet) {
                    return false;
                } else if (this.tempStat == INITIAL && this.initialTempSet && this.rh != otherEntry.rh) {
                    return false;
                } else if (this.isoThermalDurationStat != otherEntry.isoThermalDurationStat) {
                    return false;
                } else if (this.isoThermalDurationStat == NORMAL && this.isoThermalDuration != otherEntry.isoThermalDuration) {
                    return false;
                } else if (this.hasScanData != otherEntry.hasScanData) {
                    return false;
                } else if (this.hasScanData) {
                    if (this.scanRateStat != otherEntry.scanRateStat) {
                        return false;
                    } else if (this.scanRateStat == NORMAL && this.scanRate != otherEntry.scanRate) {
                        return false;
                    } else if (this.scanDurationStat != otherEntry.scanDurationStat) {
                        return false;
                    } else if (this.scanDurationStat == NORMAL && this.scanDuration != otherEntry.scanDuration) {
                        return false;
                    } else if (this.waitDurationStat != otherEntry.waitDurationStat) {
                        return false;
                    } else if (this.waitDurationStat == NORMAL && this.waitDuration != otherEntry.waitDuration) {
                        return false;
                    }
                }
                return true;
            }
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
