/*
 * Turns a vector of calibration data sets into paired temperature and response arrays for
 * subclasses that map a temperature to a value. getCalibratedValues reads the vector lazily, and
 * only after the cached result has been marked stale. Once start has been called, the nested
 * Subscriber marks the cache stale and raises modificationCount on each change of the vector, so
 * subclasses can compare counts to decide when to refit. Before start or after stop, changes go
 * unnoticed.
 */
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations
{
	public abstract class TemperatureFunction
	{
		VectorValue vector;
		/// <summary>
		/// Name of the field read from each data set as the response. Every entry must also carry a
		/// "temperature" field.
		/// </summary>
		string path;
		bool isExtractedDataValid;
		double[] values;        // Values are the calibration cell responses
		double[] temperatures;  // Temperature are the corresponding calibration cell temperatures
		bool isStarted;
		Subscriber subscriber;

		public abstract double getValue(double temperature);

		protected TemperatureFunction(VectorValue vector, string path) {
			this.vector = vector;
			this.path = path;
			this.subscriber = new Subscriber(this);
		}

		public void start() {
			if (isStarted)
				return;

			vector.subscribe(subscriber);
			isStarted = true;
		}

		public void stop() {
			if (!isStarted)
				return;

			vector.unSubscribe(subscriber);
			isStarted = false;
		}

		protected class CalibratedValues
		{
			public int nEntries;
			public double[] values;
			public double[] temperatures;
		}

		/// <summary>
		/// Marks the empty result as valid, so a failed extraction is not retried until the vector
		/// changes again.
		/// </summary>
		private void clearCalibratedValues() {
			values = new double[0];
			temperatures = new double[0];
			tmpCalibratedValues.nEntries = 0;
			tmpCalibratedValues.values = values;
			tmpCalibratedValues.temperatures = temperatures;
			isExtractedDataValid = true;
		}

		// If failed, nEntries = 0 and the arrays are empty.
		//
		private void extractData() {
			// The read lock covers the whole loop, so Count and the entries stay consistent while
			// they are copied. The finally block releases it even when an exception escapes.
			AcquiredLock lock2 = vector.lockNonRecursive(LockType.READ);
			try {
				try {
					values = new double[vector.Count];
					temperatures = new double[vector.Count];

					for (int i = 0; i < vector.Count; i++) {
						DataSet p = (DataSet) vector[i];
						// One entry lacking either field discards every entry, not just that one.
						if (!p.exists("temperature") || !p.exists(path)) {
							clearCalibratedValues();
							return;
						}
						double temp = p.getRawFloat("temperature");
						double val = p.getRawFloat(path);
						temperatures[i] = temp;
						values[i] = val;
					}
					tmpCalibratedValues.nEntries = vector.Count;
					tmpCalibratedValues.values = values;
					tmpCalibratedValues.temperatures = temperatures;
					isExtractedDataValid = true;
				}
				catch (DataSetException) {
					clearCalibratedValues();
				}
			}
			finally {
				lock2.Unlock();
			}
		}

		/// <summary>
		/// Every caller gets this same instance, and it is refilled in place on each extraction.
		/// </summary>
		private CalibratedValues tmpCalibratedValues = new CalibratedValues();
		protected CalibratedValues getCalibratedValues() {
			if (!isExtractedDataValid)
				extractData();

			return tmpCalibratedValues;
		}

		// Incremented for each change in the calibration vector. Functions that
		// maintain a polynom can compare this to their maintained version to tell if the polynom
		// must be recalculated.
		private int modificationCount = 1;
		/// <summary>
		/// The count starts at 1, so a subclass counter left at the int default of 0 differs on its
		/// first comparison and triggers an initial fit.
		/// </summary>
		public int getModificationCount() { return modificationCount; }

		private class Subscriber : ValueSubscriberAdapter
		{
			private TemperatureFunction owner;

			internal Subscriber(TemperatureFunction owner) {
				this.owner = owner;
			}

			public override void valueChanged(Value value, ValueChange change, AbsTime time) {
				if (value == owner.vector) {
					owner.isExtractedDataValid = false;
					owner.modificationCount++;
				}
			}
		}
	}
}
