/*
 * Wraps an experiment's info data set and its "samples" child, in which each sample is a child
 * data set stored under its key, or under key plus id when the id is appended. All AddSample
 * overloads lead to one private method. It gets or creates the sample, records its base key and id
 * in the sample's info and attaches an info collection. If a device interface is given, it also
 * stores an in-memory association from key plus id to that device and a name pattern. Lookups by
 * key and id try the plain key first, while the dataset-key overloads read the base key and id
 * back from the sample's info. When an experiment is attached, adds and removes notify it, and
 * removed samples are passed to its storeRemovedSample.
 */
using System;
using System.Collections;
using System.Collections.Specialized;

using GaltaVan.LabAssistant.Devices;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Experiments {
	/// <summary>
	/// Descibes a new measurement. Access methods for experimental comments, reactants stored in 
    /// experiment info internal structures.
    /// </summary>
	[Serializable]
    public class ExperimentInfo {
        /// <summary>
        /// Remembers, per sample, the device interface it was added for, its base key and the name
        /// pattern given. These live only in sampleAssociations, not in the samples data set.
        /// </summary>
        [Serializable]
        private class SampleAssociation
        {
            internal SampleAssociation (DeviceInterface devInterface, String sampleKey, String namePattern)
            {
                this.devInterface = devInterface;
                this.namePattern = namePattern;
                this.sampleKey = sampleKey;
            }

            internal DeviceInterface devInterface;
            internal String sampleKey;
            internal String namePattern;
        }

		/// <summary>
		/// experiment may be null through the public constructor; AddSample and RemoveSample then
		/// skip the calls that reach the experiment.
		/// </summary>
		internal ExperimentInfo(Experiment experiment, DataSet expInfo) {
			if (expInfo == null) {
				throw new ArgumentNullException("The expInfo dataSet should no be null.");
			}
            this.experiment = experiment;
			this.expInfo = expInfo;
			// samples is read once here, so if the "samples" entry in expInfo is later replaced,
			// this instance keeps the data set it found now.
			samples = expInfo.getDataSet("samples");
		}

        /// <summary>
        /// Detached form: without an experiment, no default samples are looked up, removed samples
        /// are not stored anywhere, and no change notifications are sent.
        /// </summary>
        public ExperimentInfo(DataSet expInfo)
            : this(null, expInfo)
        {
        }

        /// <summary>
        /// Passes rwLock unchanged to the experiment info data set's Lock and returns the lock it
        /// acquires; this covers the whole info, not only samples.
        /// </summary>
        public AcquiredLock LockData(int rwLock)
        {
            return expInfo.Lock(rwLock);
        }

		public DataSet ExperimentInfoDataSet {
			get { return expInfo; }
		}

		public DataSet SampleInfosDataSet {
			get { return samples; }
		}

		/// <summary>
		/// Writes directly into the experiment info data set, so no sample association is recorded
		/// and the experiment is not notified.
		/// </summary>
		public void AddValue(GaltaVan.DataSets.Value value, String path) {
			expInfo.addValue(value, path);
		}

		public void RemoveValue(String path) {
			expInfo.removeValue(path);
		}

		/// <summary>
		/// Shared body of all AddSample overloads. The storage key is key, or key+id when appendId
		/// is set; for example, key "cell" and id "A2" give "cellA2". An existing sample is reused.
		/// Otherwise the experiment's default sample for key and id is inserted, or an empty one is
		/// created. A DataSetException yields null instead of propagating.
		/// </summary>
		private DataSet AddSample(String key, String id, DeviceInterface devInterface, bool appendId, string namePattern, InfoCollection sampleInfoCollection, bool matchSingleSample) {
			try {
                string dataKey = key;
				if (appendId) {
					dataKey += id;
				}
				DataSet ds;
				if (!samples.exists(dataKey)) {
					// The default sample is looked up by the base key and id, not by the combined
					// storage key.
					DataSet defaultSample = this.experiment != null ? this.experiment.getDefaultSample(key, id, matchSingleSample) : null;
					if (defaultSample != null) {
                        ds = defaultSample;
						samples.addValue(ds, dataKey, namePattern);
					}
					else
					{
                        ds = samples.addDataSet(null, dataKey, namePattern);
					}
				}
                else
                {
                    ds = samples.getDataSet(dataKey);
                    // Re-adding an existing key keeps its content but overwrites its localized
                    // name with the new pattern.
                    samples.setLocalizedName(dataKey, namePattern);
                }

				DataSet sampleInfo = null;
				// Info is written only when there is something to record: sampleBaseKey when the
				// key was extended, and sampleId whenever an id exists. GetKeyAndId and
				// RemoveSample read these entries back.
				if (appendId || id != null) {
                    sampleInfo = ds.createInfo();
					if (appendId) {
						sampleInfo.setString("sampleBaseKey", key);
					}
					if (id != null) {
						sampleInfo.setString("sampleId", id);
					}
				}
                
				// Called for reused samples as well as new ones, so every AddSample call passes
				// its info collection to the manager.
				InfoCollectionManager.addSampleInfo(ds, sampleInfoCollection);
                if (devInterface != null)
                {
                    // Associations are keyed by key+id whenever id is non-null, even if appendId
                    // is false and the data sits under the bare key. The lookup and removal
                    // methods build their keys the same way.
                    String associationKey = key;
                    if (id != null)
                    {
                        associationKey += id;
                    }
                    // Indexer assignment replaces any earlier association under the same key.
                    sampleAssociations[associationKey] = new SampleAssociation(devInterface, key, namePattern);
                }
				if (this.experiment != null) this.experiment.OnSamplesChanged();
                return ds;
			} catch (DataSetException) {
				return null; // Should not happen.
			}
		}

		/// <summary>
		/// The device interface's identifier becomes the id, so devInterface must not be null. With
		/// appendId the sample is stored per device; for example, key "cell" for a device
		/// identified "D1" becomes "cellD1".
		/// </summary>
		public DataSet AddSample(String key, DeviceInterface devInterface, bool appendId, string namePattern, InfoCollection sampleInfoCollection, bool matchSingleSample ) {
			return AddSample(key, devInterface.getIdentifier(), devInterface, appendId, namePattern, sampleInfoCollection, matchSingleSample);
		}

        /// <summary>
        /// Same as above, but the info collection is obtained from InfoCollectionManager for the
        /// given type.
        /// </summary>
        public DataSet AddSample(String key, DeviceInterface devInterface, bool appendId, string namePattern, Type sampleInfoCollectionClass, bool matchSingleSample ) {
			return AddSample(key, devInterface.getIdentifier(), devInterface, appendId, namePattern,
                InfoCollectionManager.GetInfoCollection(sampleInfoCollectionClass), matchSingleSample);
		}

        /// <summary>
        /// This form records no device association, so the association lookups return null for this
        /// sample unless another call set one.
        /// </summary>
        public DataSet AddSample(String key, String id, bool appendId, string name, InfoCollection sampleInfoCollection, bool matchSingleSample)
        {
            return AddSample(key, id, null, appendId, name, sampleInfoCollection, matchSingleSample);
        }

        public DataSet AddSample(String key, String id, bool appendId, string name, Type sampleInfoCollectionClass, bool matchSingleSample)
        {
            return AddSample(key, id, null, appendId, name, InfoCollectionManager.GetInfoCollection(sampleInfoCollectionClass), matchSingleSample);
        }

		/// <summary>
		/// Tries the bare key before key+id, so a sample stored without an appended id wins even
		/// when an id is given; with key "cell" and id "A", "cell" is checked, then "cellA". A null
		/// id makes the second lookup repeat key. Returns null when neither exists or the data set
		/// layer throws.
		/// </summary>
		public DataSet GetSample(String key, String id) {
			try {
				if (samples.exists(key)) {
					return samples.getDataSet(key);
				} else {
                    String dataKey = key + id;
					if (samples.exists(dataKey)) {
						return samples.getDataSet(dataKey);
					} else {
						return null;
					}
				}
			}catch (DataSetException) {
				return null;
			}
		}

        /// <summary>
        /// Same lookup order as GetSample, but returns the localized name stored for the sample.
        /// </summary>
        public String GetSampleName(String key, String id)
        {
            try
            {
                if (samples.exists(key))
                {
                    return samples.getLocalizedName(key);
                }
                else
                {
                    String dataKey = key + id;
                    if (samples.exists(dataKey))
                    {
                        return samples.getLocalizedName(dataKey);
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            catch (DataSetException)
            {
                return null;
            }
        }

        /// <summary>
        /// Immutable pair of a sample's base key and optional id, as read back from the sample's
        /// info.
        /// </summary>
        public sealed class KeyIdPair
        {
            private string key;
            private string id;

            internal KeyIdPair(string key, string id)
            {
                this.key = key;
                this.id = id;
            }

            public String Key
            {
                get { return key; }
            }

            public String Id
            {
                get { return id; }
            }
        }

        /// <summary>
        /// Recovers the key and id a sample was added with from its info: sampleBaseKey if present,
        /// otherwise the data set key itself, and sampleId or null. For example, "cellA2" with
        /// sampleBaseKey "cell" and sampleId "A2" yields ("cell", "A2"). Returns null if the data
        /// set layer throws.
        /// </summary>
        private KeyIdPair GetKeyAndId(string datasetKey)
        {
            try
            {
                DataSet ds = samples.getDataSet(datasetKey);
                DataSet info = ds.getInfo();

                String key = datasetKey;
                String id = null;

                if (info != null)
                {
                    if (info.exists("sampleBaseKey"))
                    {
                        key = info.getString("sampleBaseKey");
                    }
                    if (info.exists("sampleId"))
                    {
                        id = info.getString("sampleId");
                    }
                }
                return new KeyIdPair(key, id);
            }
            catch (DataSetException)
            {
                // Should not happen.
            }
            return null;
        }

        /// <summary>
        /// Static, so any samples data set can be scanned. It holds a non-recursive lock on samples
        /// for the whole scan and takes one on each sample's info while reading it. The result has
        /// one pair per child, in the order getKeys returns, with the same fallbacks as
        /// GetKeyAndId.
        /// </summary>
        public static KeyIdPair[] GetSampleKeyAndIds(DataSet samples)
        {
            using (GaltaVan.DataSets.AcquiredLock dataLock = samples.lockNonRecursive(1))
            {
                string[] sampleDataKeys = samples.getKeys();
                KeyIdPair[] pairs = new KeyIdPair[sampleDataKeys.Length];
                for (int i = 0; i < sampleDataKeys.Length; i++)
                {
                    String datasetKey = sampleDataKeys[i];
                    DataSet ds = samples.getDataSet(datasetKey);
                    DataSet info = ds.getInfo();

                    String key = datasetKey;
                    String id = null;

                    if (info != null)
                    {
                        using (info.lockNonRecursive(1))
                        {
                            if (info.exists("sampleBaseKey"))
                            {
                                key = info.getString("sampleBaseKey");
                            }
                            if (info.exists("sampleId"))
                            {
                                id = info.getString("sampleId");
                            }
                        }
                    }
                    pairs[i] = new KeyIdPair(key, id);
                }
                return pairs;
            }
        }

        public KeyIdPair[] GetSampleKeyAndIds()
        {
            return GetSampleKeyAndIds(this.samples);
        }

        /// <summary>
        /// Stores the sample under the bare key with no id and no device association.
        /// </summary>
        public DataSet AddSample(String key, String name, Type sampleInfoCollectionClass)
        {
            return AddSample(key, null, null, false, name, InfoCollectionManager.GetInfoCollection(sampleInfoCollectionClass), false);
        }

        public DataSet AddSample(String key, String name, InfoCollection sampleInfoCollection)
        {
            return AddSample(key, null, null, false, name, sampleInfoCollection, false);
        }

		/// <summary>
		/// Removes the sample stored under key+id, or the one under the bare key when its info
		/// records the same id. In the first case the removed data set is handed to the experiment
		/// before removal, in the second after; the association under key+id is dropped in both.
		/// Data set errors go to Unexpected.exception rather than to the caller.
		/// </summary>
		public void RemoveSample(String key, String id) {
			try 
			{
				String dataKey = key;
				if (id != null) {
					dataKey += id;
				}
				if (samples.exists(dataKey)) 
				{
                    DataSet removedDs = samples.getDataSet(dataKey);
                    if (experiment != null) experiment.storeRemovedSample(key, id, removedDs);
					samples.removeValue(dataKey);
					sampleAssociations.Remove(dataKey);

				} else if (samples.exists(key)) {
                    DataSet removedDs = samples.getDataSet(key);
					DataSet info = removedDs.getInfo();
					if (info != null && info.exists("sampleId")) {
						// sampleId is compared with Equals, so a null id never matches a recorded
						// id.
						if (info.getString("sampleId").Equals(id)) {
							samples.removeValue(key);
							sampleAssociations.Remove(dataKey);
							if (this.experiment != null) this.experiment.storeRemovedSample(key, id, removedDs);
						}
					} else if (id == null) {
						samples.removeValue(key);
						sampleAssociations.Remove(dataKey);
						if (this.experiment != null) this.experiment.storeRemovedSample(key, id, removedDs);
					}
				}
				// The experiment, if any, is notified even when nothing was removed.
				if (this.experiment != null) this.experiment.OnSamplesChanged();
			} catch (DataSetException ex) {
				Unexpected.exception(ex);
			}
		}

        /// <summary>
        /// Looks up the in-memory association under key+id, or under key when id is null. Returns
        /// null when the sample was added without a device or its association was removed.
        /// </summary>
        public DeviceInterface GetSampleAssociatedDeviceInterface(string key, string id)
        {
            string dataKey = key;
            if (id != null)
            {
                dataKey += id;
            }
            SampleAssociation association = (SampleAssociation)sampleAssociations[dataKey];
            if (association != null)
                return association.devInterface;
            else
                return null;
        }

        /// <summary>
        /// Collects the base keys, not the storage keys, of associations whose device interface is
        /// == devInterface. The result is empty when none match; devInterface must not be null
        /// because its identifier is read first.
        /// </summary>
        public String[] GetDeviceInterfaceSamples(DeviceInterface devInterface)
        {
            ArrayList sampleKeys = new ArrayList();
            String devInterfaceId = devInterface.getIdentifier();
            foreach (SampleAssociation association in sampleAssociations.Values)
            {
                if (association.devInterface == devInterface)
                {
                    sampleKeys.Add(association.sampleKey);
                }
            }
            return (String[])sampleKeys.ToArray(typeof(String));
        }

        /// <summary>
        /// Same keying as GetSampleAssociatedDeviceInterface. Returns the name pattern given to
        /// AddSample, or null when there is no association.
        /// </summary>
        public String GetSampleNamePattern(string key, string id)
        {
            string dataKey;
            if (id != null)
            {
                dataKey = key + id;
            }
            else
            {
                dataKey = key;
            }
            SampleAssociation association = (SampleAssociation)sampleAssociations[dataKey];
            if (association != null)
                return association.namePattern;
            else return null;
        }

        /// <summary>
        /// Accepts a storage key from the samples data set, such as "cellA2", and translates it
        /// through GetKeyAndId into the key and id the association was stored under.
        /// </summary>
        public DeviceInterface GetSampleAssociatedDeviceInterface(string datasetKey)
        {
            KeyIdPair pair = GetKeyAndId(datasetKey);
            if (pair != null)
            {
                return GetSampleAssociatedDeviceInterface(pair.Key, pair.Id);
            }
            else
                return null;
        }

        public String GetSampleNamePattern(string datasetKey)
        {
            KeyIdPair pair = GetKeyAndId(datasetKey);
            if (pair != null)
            {
                return GetSampleNamePattern(pair.Key, pair.Id);
            }
            else
                return null;
        }

        /// <summary>
        /// Gets or creates the "general" child of the experiment info, then passes infoCollection
        /// to it if one is given. The child is returned even with a null collection. If the data
        /// set layer throws, the error goes to Unexpected.exception and whatever was obtained so
        /// far, possibly null, is returned.
        /// </summary>
        public DataSet AddGeneralInfo(InfoCollection infoCollection)
        {
            DataSet generalIC = null;
            try
            {
                if (!expInfo.exists("general"))
                {
                    generalIC = expInfo.addDataSet(null, "general");
                }
                else
                {
                    generalIC = expInfo.getDataSet("general");
                }

                if (infoCollection != null)
                {
                    InfoCollectionManager.addGeneralInfo(generalIC, infoCollection);
                }
            }
            catch (DataSetException ex)
            {
                Unexpected.exception(ex);
            }
            return generalIC;
        }

        public DataSet AddGeneralInfo(System.Type infoCollectionClass)
        {
            return AddGeneralInfo(InfoCollectionManager.GetInfoCollection(infoCollectionClass));
        }

        public bool HasGeneralInfo
        {
            get
            {
                return expInfo.exists("general");
            }
        }

        public const String DEFAULT_ID = "<default>";

        /// <summary>
        /// Null in the detached form; every use in this class is null-checked.
        /// </summary>
        private Experiment experiment;
		private  DataSet expInfo;
		private  DataSet samples;
        /// <summary>
        /// Keyed by key+id, or by key when there is no id, with SampleAssociation values. It is
        /// kept outside the data sets, so it is not part of expInfo.
        /// </summary>
        private ListDictionary sampleAssociations = new ListDictionary();
	}
}
