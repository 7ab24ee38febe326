/*
 * Holds one step of a temperature profile: a target temperature and an isothermal hold time. Scan
 * entries also hold either a scan rate or a scan duration for reaching that temperature, plus wait
 * and executed scan durations. Every value is paired with a status code, and a value is readable
 * only when its status is NORMAL. Other statuses mark a value as empty, taken from the initial
 * temperature, the fastest scan or a manual hold. The setters fill in scan rate or scan duration
 * one at a time, and the missing one can be derived from the temperature change since the previous
 * entry. ToDataSet and Init store and restore the statuses together with their values.
 */
using System;
using GaltaVan.DataSets;
namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.NonIsothermal {
	[Serializable]
	public class TemperatureProfileEntry {
        /// <summary>
        /// Status codes held in the *Stat fields and written as integers by ToDataSet, so their
        /// values must stay fixed for stored profiles to load back.
        /// </summary>
        private const int NORMAL = 1;
        private const int INITIAL = 2;
        private const int FASTEST = 3;
        private const int MANUAL = 4;
        private const int EMPTY = 5;

        /// <summary>
        /// ApproximateScanDuration divides a temperature change by this speed when the scan is set
        /// to its fastest.
        /// </summary>
        private const double InstrumentMaxSpeed = 0.0005555555555555556;

        private double temperature;
		/// <summary>Desired temperature. Depending on tempStat, may or may not be valid</summary>
		private int tempStat;
        /// <summary>Used to validate temperature during use of initial temperature</summary>
        private bool initialTempSet;
		private double isoThermalDuration;
		/// <summary>Desired isothermal duration. Depending on isoThermalDurationStat, may or may not be valid</summary>
		private int isoThermalDurationStat;

		private double scanRate;
		/// <summary>Desired scanrate. Depending on scanRateStat, may or may not be valid</summary>
		private int scanRateStat;
		private double scanDuration;
		/// <summary>Desired scanduration. Depending on scanDurationStat, may or may not be valid</summary>
		private int scanDurationStat;

		private double waitDuration;
		/// <summary>Desired wait duration. Depending on waitDurationStat, may or may not be valid</summary>
		private int waitDurationStat;
		private double executedScanDuration;
		/// <summary>Duration of previously executed scan. Depending on executedScanDurationStat, may or may not be valid</summary>
		private int executedScanDurationStat;
		
		/// <summary>Indicates if the entry is readonly, i.e. it will never be changed
		/// Readonly entries can be collapsed into the previous and next entries</summary>
		private bool readOnly;
		/// <summary>Indicates if all scanning-related data is valid, i.e. wether it is an "isothermal" entry or not.</summary>
		private bool hasScanData;
		
		/// <summary>
		/// Set copies every value and status but neither readOnly nor initialTempSet. The copy
		/// therefore starts writable, and an INITIAL temperature starts without a supplied value.
		/// </summary>
		public TemperatureProfileEntry(TemperatureProfileEntry other) {
			Set(other);
		}
		public TemperatureProfileEntry(double temperature, double duration, double scanRate) {
			this.temperature = temperature;
			this.tempStat = NORMAL;
			this.isoThermalDuration = duration;
			this.isoThermalDurationStat = NORMAL;
			this.scanRate = scanRate;
			this.scanRateStat = NORMAL;
			// An entry built from numbers is rate based: the duration stays EMPTY so
			// GetScanDuration can derive it.
			this.scanDurationStat = EMPTY;
            waitDurationStat = EMPTY;
            executedScanDurationStat = EMPTY;
            hasScanData = true;
		}
		public TemperatureProfileEntry() {
			// All statuses start EMPTY, yet hasScanData is true, so IsComplete will demand a scan
			// rate or duration.
			this.tempStat = EMPTY;
			this.isoThermalDurationStat = EMPTY;
			this.scanRateStat = EMPTY;
			this.scanDurationStat = EMPTY;
            waitDurationStat = EMPTY;
            executedScanDurationStat = EMPTY;
            hasScanData = true;
        }
		public TemperatureProfileEntry(Value value) {
			Init((DataSet) value);
		}
		public void Set(TemperatureProfileEntry other) {
                        CheckReadOnly();
			this.temperature = other.temperature;
			this.tempStat = other.tempStat;
			this.isoThermalDuration = other.isoThermalDuration;
			this.isoThermalDurationStat = other.isoThermalDurationStat;
			this.scanDuration = other.scanDuration;
			this.scanDurationStat = other.scanDurationStat;
			this.scanRate = other.scanRate;
			this.scanRateStat = other.scanRateStat;
			this.hasScanData = other.hasScanData;
            waitDuration = other.waitDuration;
            waitDurationStat = other.waitDurationStat;
            executedScanDuration = other.executedScanDuration;
            executedScanDurationStat = other.executedScanDurationStat;
		}
		public bool ReadOnly {
			get {
				return readOnly;
			}
		}
		internal void SetReadOnly(bool value) {
			readOnly = value;
		}
		private void CheckReadOnly() {
			if (readOnly) throw new InvalidOperationException("Cannot change settings in a readonly TemperatureProfileEntry");
		}
	
		#region HasScanData
		public bool HasScanData {
			get {
				return hasScanData;
			}
			set {
                                CheckReadOnly();
				hasScanData = value;
			}
		}
		#endregion
	
		#region HasTemperature UseInitial SetTemperature
		public bool HasTemperature {
			get {
				// An INITIAL temperature counts only after SetInitialTemperature has supplied its
				// value.
				return tempStat == NORMAL || ((tempStat == INITIAL) && initialTempSet);
			}
		}
		public bool UseInitialTemperature {
			get {
				return tempStat == INITIAL;
			}
			set {
                                CheckReadOnly();
				if (value) {
					tempStat = INITIAL;
				} else if (tempStat == INITIAL) {
					tempStat = EMPTY;
				}
			}
		}
		public double Temperature {
			get {
				if (tempStat == NORMAL || ((tempStat == INITIAL) && initialTempSet)) {
					return temperature;
				} else {
					throw new InvalidOperationException("Temperature not set");
				}
			}
			set {
				CheckReadOnly();
				temperature = value;
				// Setting an explicit value also ends use of the initial temperature.
				tempStat = NORMAL;
			}
		}

        public void SetInitialTemperature(double temp) {
            // Fills in the value for an entry already marked INITIAL. The status stays INITIAL, so
            // ToDataSet does not store this temperature.
            if (tempStat != INITIAL) throw new InvalidOperationException("Cannot set initial temperature unless it's used.");
            initialTempSet = true;
            temperature = temp;
        }

	    public void ClearTemperature() {
            CheckReadOnly();
			tempStat = EMPTY;
		}
		#endregion
	
		#region IsoThermalDuration
		public double IsoThermalDuration {
			get {
				if (isoThermalDurationStat == NORMAL) {
					return isoThermalDuration;
				} else {
					throw new InvalidOperationException("Isothermal duration not set");
				}
			}
			set {
				CheckReadOnly();
				isoThermalDuration = value;
				isoThermalDurationStat = NORMAL;
			}
		}
		public bool HasIsoThermalDuration {
			get {
				return isoThermalDurationStat == NORMAL;
			}
		}
        public bool UseManualIsoThermalDuration {
            get {
                return isoThermalDurationStat == MANUAL;
            }
            set {
                CheckReadOnly();
                // MANUAL counts as filled for IsComplete, but HasIsoThermalDuration stays false
                // and the getter throws, because no number is held.
                if (value)
                    isoThermalDurationStat = MANUAL;
                else if (isoThermalDurationStat == MANUAL)
                    isoThermalDurationStat = EMPTY;
            }
        }

		public void ClearIsoThermalDuration() {
                        CheckReadOnly();
			isoThermalDurationStat = EMPTY;
		}
		#endregion

		#region ScanRate
		public double GetScanRate(TemperatureProfileEntry prevEntry) {
			if (scanRateStat == NORMAL) return scanRate;
			// Only an EMPTY rate with a usable duration is derived, and both temperatures must be
			// NORMAL; an INITIAL temperature does not qualify even when set. From 20 to 80 over a
			// duration of 1200, the rate is |60/1200| = 0.05. The absolute value drops the
			// direction.
			if ((scanRateStat == EMPTY) && (prevEntry != null) && (scanDurationStat == NORMAL)
				&& (scanDuration != 0) && (prevEntry.tempStat == NORMAL) && (tempStat == NORMAL)) {
				return Math.Abs((temperature - prevEntry.temperature) / scanDuration);
			}
			throw new InvalidOperationException("Scanrate not set");
		}
		public double ScanRate {
			get {
				if (scanRateStat != NORMAL) throw new InvalidOperationException("Scan rate not set");
				return scanRate;
			}
			set {
				CheckReadOnly();
				scanRate = value;
				// The setters make rate and duration exclude each other: setting one empties the
				// other, which is then derived on demand.
				scanRateStat = NORMAL;
				scanDurationStat = EMPTY;
			}
		}
		public bool HasScanRate {
			get {
				return scanRateStat == NORMAL;
			}
		}
		public bool CanCalculateScanRate(TemperatureProfileEntry prevEntry) {
			if (scanRateStat == NORMAL) return true;
			// Same conditions as GetScanRate, so a true result means GetScanRate with the same
			// previous entry will not throw.
			if ((scanRateStat == EMPTY) && (prevEntry != null) && (scanDurationStat == NORMAL)
				&& (scanDuration != 0) && (prevEntry.tempStat == NORMAL) && (tempStat == NORMAL)) {
				return true;
			}
			return false;
		}
		public bool UseFastestScanRate {
			get {
				return scanRateStat == FASTEST;
			}
			set {
                                CheckReadOnly();
				// FASTEST replaces any explicit rate and empties the duration. Clearing the flag
				// empties only a FASTEST rate.
				if (value) {
					scanRateStat = FASTEST;
					scanDurationStat = EMPTY;
				} else if (scanRateStat == FASTEST) {
					scanRateStat = EMPTY;
				}
			}
		}
		public void ClearScanRate() {
                        CheckReadOnly();
			scanRateStat = EMPTY;
			scanDurationStat = EMPTY;
		}

		#endregion
	
		#region Calculated properties
		public bool IsComplete {
			get {
				if (hasScanData) {
					// Either scan status being set is enough, so FASTEST counts. An INITIAL
					// temperature and a MANUAL hold also count, even without numbers.
					return (tempStat != EMPTY) && (isoThermalDurationStat != EMPTY)
						&& ((scanRateStat != EMPTY) || (scanDurationStat != EMPTY));
				} else {
					return (tempStat != EMPTY) && (isoThermalDurationStat != EMPTY);
				}
			}
		}

		public bool IsEmpty {
			get {
				// Wait duration, executed scan duration and hasScanData are not consulted.
				return (tempStat == EMPTY) && (isoThermalDurationStat == EMPTY)
					&& (scanRateStat == EMPTY) && (scanDurationStat == EMPTY);
			}
		}
		#endregion

		#region ScanDuration
		public double GetScanDuration(TemperatureProfileEntry prevEntry) {
			if (scanDurationStat == NORMAL) {
				return scanDuration;
			} else if (scanDurationStat == EMPTY && prevEntry != null && scanRateStat == NORMAL
				&& scanRate != 0 && prevEntry.tempStat == NORMAL && tempStat == NORMAL) {
				return Math.Abs((temperature - prevEntry.temperature) / scanRate);
			} else {
				throw new InvalidOperationException("Scan duration not set");
			}
		}
		/// <summary>
		/// Takes the previous temperature as a number, so no previous entry is needed and tempStat
		/// is not consulted.
		/// </summary>
		public double GetScanDuration(double prevTemp) {
			if (scanDurationStat == NORMAL) {
				return scanDuration;
			} else if (scanDurationStat == EMPTY && scanRateStat == NORMAL
				&& scanRate != 0) {
				return Math.Abs((temperature - prevTemp) / scanRate);
			} else {
				throw new InvalidOperationException("Scan duration not set");
			}
		}
		public double ScanDuration {
			get {
				if (scanDurationStat != NORMAL) throw new InvalidOperationException("Scan duration not set");
				return scanDuration;
			}
			set {
				CheckReadOnly();
				scanDuration = value;
				scanDurationStat = NORMAL;
				scanRateStat = EMPTY;
			}
		}
		public bool HasScanDuration {
			get {
				return scanDurationStat == NORMAL;
			}
		}
		public bool CanCalculateScanDuration(TemperatureProfileEntry prevEntry) {
			if (scanDurationStat == NORMAL) return true;
			if ((scanDurationStat == EMPTY) && (prevEntry != null) && (scanRateStat == NORMAL)
				&& (scanRate != 0) && (prevEntry.tempStat == NORMAL) && (tempStat == NORMAL)) {
				return true;
			}
			return false;
		}
		public bool UseShortestScanDuration {
			get {
				// Uses the same FASTEST status as UseFastestScanRate, seen from the duration side.
				return scanRateStat == FASTEST;
			}
			set {
                                CheckReadOnly();
				if (value) {
					scanRateStat = FASTEST;
					scanDurationStat = EMPTY;
				} else if (scanRateStat == FASTEST) {
					scanRateStat = EMPTY;
				}
			}
		}
		public void ClearScanDuration() {
                        CheckReadOnly();
			scanRateStat = EMPTY;
			scanDurationStat = EMPTY;
		}
		#endregion
	
		#region Approximated ScanDuration
		public bool CanApproximateScanDuration(TemperatureProfileEntry prevEntry, object something) {

			// Besides an exactly derivable duration, a fastest scan between two entries that both
			// have temperatures can be approximated.
			return CanCalculateScanDuration(prevEntry)
				|| ((prevEntry != null) &&
					HasTemperature && prevEntry.HasTemperature
					&& UseShortestScanDuration);
		}
		public double ApproximateScanDuration(TemperatureProfileEntry prevEntry, object something) {
			// An exact duration is preferred. This branch does not itself test
			// UseShortestScanDuration; only CanApproximateScanDuration includes that check.
			if (CanCalculateScanDuration(prevEntry)) {
				return GetScanDuration(prevEntry);
			} else if (HasTemperature && prevEntry.HasTemperature) {
				// Reads through Temperature, so an INITIAL temperature that has been supplied is
				// accepted here, unlike in GetScanDuration.
				return Math.Abs((Temperature - prevEntry.Temperature) / InstrumentMaxSpeed);
			} else throw new InvalidOperationException("Cannot approximate scan duration");
		}
		#endregion
		#region WaitDuration
		public double WaitDuration {
			get {
				if (waitDurationStat == NORMAL)
					return waitDuration;
				else throw new InvalidOperationException("Wait duration not set");
			}
			set {
                                CheckReadOnly();
				waitDuration = value;
				waitDurationStat = NORMAL;
			}
		}
		public void ClearWaitDuration() {
                        CheckReadOnly();
			waitDurationStat = EMPTY;
		}
		public bool HasWaitDuration {
			get {
				return waitDurationStat == NORMAL;
			}
		}
		#endregion WaitDuration

		#region ExecutedScanDuration
		public double ExecutedScanDuration {
			get {
				if (executedScanDurationStat == NORMAL)
					return executedScanDuration;
				else throw new InvalidOperationException("Executed scan duration not set");
			}
			set {
                                CheckReadOnly();
				executedScanDuration = value;
				executedScanDurationStat = NORMAL;
			}
		}
		public void ClearExecutedScanDuration() {
                        CheckReadOnly();
			executedScanDurationStat = EMPTY;
		}
		public bool HasExecutedScanDuration {
			get {
				return executedScanDurationStat == NORMAL;
			}
		}
		#endregion//ExecutedScanDuration
		public Value ToDataSet() {
			DataSet ds = new DataSet();
			// Scan statuses are written only for scan entries; Init uses the presence of
			// scanRateStat to tell the two kinds apart.
			if (hasScanData) {
				ds.setInteger("scanRateStat", scanRateStat);
				if (scanRateStat == NORMAL) {
					ds.setFloat("scanRate", scanRate);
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
			// Only NORMAL values are written, so neither an INITIAL temperature's value nor
			// initialTempSet is stored.
			if (tempStat == NORMAL) {
				ds.setFloat("temperature", temperature);
			}
			// Wait and executed durations have no stored status: the key being present means
			// NORMAL.
			if (waitDurationStat == NORMAL) {
				ds.setFloat("waitDuration", waitDuration);
			}
			if (executedScanDurationStat == NORMAL) {
				ds.setFloat("executedScanDuration", executedScanDuration);
			}
			return ds;
		}
		private void Init(DataSet ds) {
			// hasScanData is set only in this branch; an intermediate entry keeps the field
			// default of false.
			if (ds.exists("scanRateStat")) {//Scan entry
				hasScanData = true;
				scanRateStat = ds.getRawInteger("scanRateStat");
				if (scanRateStat == NORMAL) {scanRate = ds.getRawFloat("scanRate");}
				scanDurationStat = ds.getRawInteger("scanDurationStat");
				if (scanDurationStat == NORMAL) {scanDuration = ds.getRawFloat("scanDuration");}
				// Wait and executed durations are restored only here, for scan entries.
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
			} else {//Intermediate entry
				scanRateStat = scanDurationStat = waitDurationStat = executedScanDurationStat = EMPTY;
			}
			isoThermalDurationStat = ds.getRawInteger("isothermalDurationStat");
			if (isoThermalDurationStat == NORMAL) {
				isoThermalDuration = ds.getRawFloat("isothermalDuration");
			}
			tempStat = ds.getRawInteger("tempStat");
			if (tempStat == NORMAL) {
				temperature = ds.getRawFloat("temperature");
			}
		}
		public override bool Equals(object other) {
			// The exact type check means an instance of a derived type never equals this one.
			if (other != null && other.GetType() == typeof(TemperatureProfileEntry)) {
				TemperatureProfileEntry o = (TemperatureProfileEntry) other;
				// Values are compared only where their status makes them meaningful, so two EMPTY
				// entries holding different leftover numbers are equal. Scan fields are compared
				// only for scan entries; executed scan duration and readOnly are never compared.
				if (tempStat != o.tempStat) return false;
				if (tempStat == NORMAL && temperature != o.temperature) return false;
                                if (tempStat == INITIAL && initialTempSet != o.initialTempSet) return false;
                                if (tempStat == INITIAL && initialTempSet && temperature != o.temperature) return false;
				if (isoThermalDurationStat != o.isoThermalDurationStat) return false;
				if (isoThermalDurationStat == NORMAL && isoThermalDuration != o.isoThermalDuration) return false;
				if (hasScanData != o.hasScanData) return false;
				if (hasScanData) {
					if (scanRateStat != o.scanRateStat) return false;
					if (scanRateStat == NORMAL && scanRate != o.scanRate) return false;
					if (scanDurationStat != o.scanDurationStat) return false;
					if (scanDurationStat == NORMAL && scanDuration != o.scanDuration) return false;
					if (waitDurationStat != o.waitDurationStat) return false;
					if (waitDurationStat == NORMAL && waitDuration != o.waitDuration) return false;
				}
				return true;
			}
			return false; 
		}
		public override int GetHashCode() {
			return base.GetHashCode();
		}
	}
}
