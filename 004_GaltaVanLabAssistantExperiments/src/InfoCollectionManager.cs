/*
 * Keeps a static registry of info collections and merges their template data sets into experiment
 * data. Each collection class is created once through its parameterless constructor and cached by
 * type. Registration pairs that shared instance with a category string. addGeneralInfo and
 * addSampleInfo lock both sides and call a recursive mergeDataSets, which uses mergeVectors,
 * mergeInfos and valueEquals. Together they bring a destination's structure, display names and
 * managed info keys in line with the template while keeping existing primitive values. Vector
 * helpers add or remove template-built entries and produce display names for entries.
 */
namespace GaltaVan.LabAssistant.Experiments {
    using System;
    using System.Collections;
    using System.Reflection;
	using GaltaVan.DataSets;
    using GaltaVan.Util;

	public class InfoCollectionManager {
		/// <summary>
		/// Maps each collection Type to its single instance; filled only by
		/// GetInfoCollection(Type), and nothing is ever removed.
		/// </summary>
		private static Hashtable cachedCollections = new Hashtable();
		/// <summary>
		/// Category/collection pairs as InfoCollectionEntry objects, kept in registration order;
		/// GetInfoCollections returns matches in this order.
		/// </summary>
		private static ArrayList registeredCollections = new ArrayList();

		/// <summary>
		/// The info keys that mergeInfos synchronises; any other keys in a destination info are
		/// left as they are.
		/// </summary>
		private static string[] infoKeys = new string[] {"mutuallyExclusiveValues", "stdValues", "moreValues"};

		/// <summary>
		/// Runs before first use of any static member, so the experimentInfo category holds this
		/// collection before any lookup.
		/// </summary>
		static InfoCollectionManager() {
			RegisterInfoCollection("experimentInfo", typeof(SimpleGeneralInfoCollection));
		}

		internal static void addInfo(VectorValue dest, DataSet template) {
			// The new entry is a clone of the template rather than the template object itself.
			DataSet newTemplate = (DataSet)template.Clone();

			DataSet infoTemplate = template.getInfo();

			if ( infoTemplate != null ) {
				try {
					// Each of the three keys present on the template's info is written onto the
					// clone's info with replaceValue; keys the template lacks are not touched.
					if ( infoTemplate.exists("mutuallyExclusiveValues") ) {
						newTemplate.getInfo().replaceValue(infoTemplate.getValue("mutuallyExclusiveValues"), "mutuallyExclusiveValues");
					}
					if ( infoTemplate.exists("stdValues") ) {
						newTemplate.getInfo().replaceValue(infoTemplate.getValue("stdValues"), "stdValues");
					}
					if ( infoTemplate.exists("moreValues") ) {
						newTemplate.getInfo().replaceValue(infoTemplate.getValue("moreValues"), "moreValues");
					}
				} catch (DataSetException ex) {
					Unexpected.exception(ex);
				}
			}

			dest.Add(newTemplate);
		}

		public static void addVectorEntry(VectorValue vector) {
			// The write lock on the vector is held while its info is read and the new entry
			// appended.
			using ( vector.lockNonRecursive(LockType.WRITE) ) {
				try {
					DataSet info = vector.getInfo();

					if ( info != null ) {
						using ( info.Lock(LockType.READ) ) {
							DataSet template = null;
							// A single template takes precedence over a templates list, and from
							// the list only the first entry is used; with neither present nothing
							// is appended.
							if ( info.exists("template") ) {
								template = info.getDataSet("template");
							} else if ( info.exists("templates") ) {
								VectorValue templates = (VectorValue)info.getValue("templates");
								template = (DataSet)templates[0];
							}

							if ( template != null ) {
								addInfo(vector, template);
							}
						}
					}
				} catch (DataSetException ex) {
					Unexpected.exception(ex);
				}
			}
		}

		// returns true if an entry was removed, false if the vector already contained the minimum number of entries
		public static bool removeVectorEntry(VectorValue vector) {
			using ( vector.lockNonRecursive(LockType.WRITE) )
				try {
					DataSet info = vector.getInfo();

					// using accepts a null resource, so a vector without info goes through the
					// same block and keeps the default minimum.
					using ( info == null ? null : info.Lock(LockType.READ) ) {
						// Default minimum is one entry. Example: with minEntries 2, a vector of 3
						// loses its last entry and returns true, while a vector of 2 is left alone
						// and returns false.
						int minEntries = 1;
						if ( info != null && info.exists("minEntries") ) {
							minEntries = info.getRawInteger("minEntries");
						}

						if ( vector.Count > minEntries ) {
							vector.RemoveAt(vector.Count - 1);
							return true;
						}
					}
				} catch (DataSetException ex) {
					Unexpected.exception(ex);
				}

			return false;
		}

		private static string getActiveValueKey(DataSet dataSet, StringVectorValue group) {
			// Keys are checked in group order, so the first key whose value info has active set to
			// true wins; null if none is active.
			for (int i = 0; i < group.Count; i++) {
				string key = group[i];

				Value val = dataSet.getValue(key);

				DataSet valInfo = val.getInfo();

				if ( valInfo != null && valInfo.exists("active") && valInfo.getRawBoolean("active") )
					return key;
			}
			return null;
		}

		/** Returns the name of the currently active value in one of the "mutually exclusive value lists" of the info data set.
		 *  The key is the name of a value which must also be present in the data set's info.
		 *  Returns null if there is no active value in the group or if the data set has no info.
		 */
		public static string getActiveValueKey(DataSet dataSet, string key) {
			try {
				DataSet info = dataSet.getInfo();
				if ( info == null )
					return null;

				VectorValue mutExVals = (VectorValue)info.getValue("mutuallyExclusiveValues");
				// Only the first group containing key is examined; if that group has no active
				// value, null is returned even if key appears in a later group.
				for (int i = 0; i < mutExVals.Count; i++) {
					StringVectorValue vect = (StringVectorValue)mutExVals[i];
					for (int j = 0; j < vect.Count; j++) {
						if ( StringUtilities.Equals(key, vect[j]) )
							return getActiveValueKey(dataSet, vect);
					}
				}

			} catch (DataSetException ex) {
				Unexpected.exception(ex);
			}
			return null;
		}
		public static string getUnnamedEntryName(int index) {
			// One-based label: index 0 gives Unnamed 1.
			return "Unnamed " + (index + 1);
		}

		public static StringValue getEntryNameValue(GaltaVan.DataSets.VectorValue vector, int index) {
			try {
				DataSet entry = (DataSet)vector[index];
				DataSet info = entry.getInfo();
				string valName = null;

				// The entry's info may name which value holds the display name; otherwise the
				// value under name is used.
				if ( info != null && info.exists("nameValue") ) {
					valName = info.getString("nameValue");
				} else {
					valName = "name";
				}

				if ( valName != null ) {
					Value val = entry.getValueWeak(valName);

					// Only a string value counts; a missing value or one of another type yields
					// null.
					if ( val is StringValue ) {
						return (StringValue)val;
					}
				}
			} catch (DataSetException ex) {
				Unexpected.exception(ex);
			}

			return null;
		}

		public static string getEntryName(GaltaVan.DataSets.VectorValue vector, int index) {
			StringValue nameVal = getEntryNameValue(vector, index);

			// A missing name value and one holding null both fall back to the Unnamed label for
			// this index.
			string name = nameVal != null ? nameVal.Get() : null;

			if ( name == null )
				return getUnnamedEntryName(index);
			else
				return name;
		}

		#region Info collection registry
		public InfoCollectionManager() {
		}

		/// <summary>
		/// Registering the same category with the same class twice is ignored; the same class under
		/// another category gets its own entry but shares the cached instance.
		/// </summary>
		public static void RegisterInfoCollection(string category, Type infoCollectionClass) {
			for (int i = 0; i < registeredCollections.Count; i++) {
				InfoCollectionEntry entry = (InfoCollectionEntry)registeredCollections[i];

				if ( String.Equals(entry.category, category) && (entry.infoCollection.GetType() == infoCollectionClass) ) {
					return;
				}
			}

			// Throws ArgumentException for an unusable class before anything is added to the
			// registry.
			InfoCollection infoCollection = GetInfoCollection(infoCollectionClass);

			registeredCollections.Add(new InfoCollectionEntry(category, infoCollection));
		}

		public static InfoCollection[] GetInfoCollections(string category) {
			// Returns a new array, empty when the category has no registrations.
			ArrayList collections = new ArrayList();

			for (int i = 0; i < registeredCollections.Count; i++) {
				InfoCollectionEntry entry = (InfoCollectionEntry)registeredCollections[i];

				if ( String.Equals(entry.category, category) ) {
					collections.Add(entry.infoCollection);
				}
			}

			InfoCollection[] infoCollections = new InfoCollection[collections.Count];
			collections.CopyTo(infoCollections);

			return infoCollections;
		}

		public static InfoCollection GetInfoCollection(string infoCollectionId) {
			// Searches only instances already created through the Type overload, matching on
			// CollectionId; a collection never requested by type is not found.
			foreach (InfoCollection inf in cachedCollections.Values) {
				if ( String.Equals(inf.CollectionId, infoCollectionId) )
					return inf;
			}

			return null;
		}

		public static InfoCollection GetInfoCollection(Type infoCollectionClass) {
			// A cache hit skips construction, so every caller asking for a class gets the same
			// instance.
			InfoCollection inf = (InfoCollection)cachedCollections[infoCollectionClass];

			try {
				if ( inf == null ) {
					// GetConstructor returns null when there is no public parameterless
					// constructor, which surfaces as the NullReferenceException caught below; an
					// object that is not an InfoCollection fails the cast.
					ConstructorInfo constr = infoCollectionClass.GetConstructor(Type.EmptyTypes);
					inf = (InfoCollection)constr.Invoke(null);

					cachedCollections[infoCollectionClass] = inf;
				}
			} catch ( NullReferenceException ) {
			} catch ( System.Security.SecurityException ) {
			} catch ( InvalidCastException ) {
			}

			// Each swallowed failure leaves inf null and ends here, and nothing is cached, so a
			// later call tries again. An exception thrown inside the constructor arrives as
			// TargetInvocationException and is not caught.
			if ( inf == null ) {
				throw new ArgumentException("The supplied class is not a correct InfoCollection class");
			}

			return inf;
		}

		/// <summary>
		/// Pairs a category with its shared collection instance in the registry list.
		/// </summary>
		private sealed class InfoCollectionEntry {
			internal string category;
			internal InfoCollection infoCollection;

			internal InfoCollectionEntry(string category, InfoCollection infoCollection) {
				this.category = category;
				this.infoCollection = infoCollection;
			}
		}

		#endregion

		#region Copying of info
		/// <summary>
		/// Scalar kinds whose stored content mergeDataSets keeps in place; other types are merged
		/// recursively or replaced.
		/// </summary>
		private static bool isPrimitive(Value val) {
			int type = val.getType().Type;
			return type == DataType.STRING || type == DataType.INTEGER || type == DataType.TIME || type == DataType.BOOLEAN || type == DataType.FLOAT;
		}

		private static bool valueEquals(Value val1, Value val2) {
			// The same reference, including both null, counts as equal; after that, a single null
			// or differing data types count as unequal.
			if ( val1 == val2 ) {
				return true;
			} else if ( val1 == null || val2 == null ) {
				return false;
			} else {
				int type = val1.getType().Type;

				if ( type != val2.getType().Type ) {
					return false;
				}

				switch (type) {
					case DataType.BOOLEAN:
						CBoolean booleanWrapper1 = ((BooleanValue)val1).Get();
						CBoolean booleanWrapper2 = ((BooleanValue)val2).Get();
						// Boolean and integer wrappers are compared by reference first, so two
						// null wrappers match, then by their unwrapped values.
						if ( booleanWrapper1 == booleanWrapper2 ) {
							return true;
						} else if ( booleanWrapper1 == null || booleanWrapper2 == null ) {
							return false;
						} else {
							return booleanWrapper1.booleanValue() == booleanWrapper2.booleanValue();
						}
					case DataType.INTEGER:
						CInteger intWrapper1 = ((IntegerValue)val1).Get();
						CInteger intWrapper2 = ((IntegerValue)val2).Get();
						if ( intWrapper1 == intWrapper2 ) {
							return true;
						} else if ( intWrapper1 == null || intWrapper2 == null ) {
							return false;
						} else {
							return intWrapper1.intValue() == intWrapper2.intValue();
						}
					case DataType.FLOAT:
						return ((FloatValue)val1).Get() == ((FloatValue)val2).Get();
					case DataType.TIME:
						return ((TimeValue)val1).Get() == ((TimeValue)val2).Get();
					case DataType.STRING:
						string string1 = ((StringValue)val1).Get();
						string string2 = ((StringValue)val2).Get();
						return StringUtilities.Equals(string1, string2);
					case DataType.BOOLEANVECTOR: {
							BooleanVectorValue boolVector1 = (BooleanVectorValue)val1;
							BooleanVectorValue boolVector2 = (BooleanVectorValue)val2;

							if ( boolVector1.Count != boolVector2.Count ) {
								return false;
							}

							for (int i = 0; i < boolVector1.Count; i++) {
								if ( boolVector1[i] != boolVector2[i] ) {
									return false;
								}
							}

							return true;
						}
					case DataType.INTEGERVECTOR: {
							IntegerVectorValue intVector1 = (IntegerVectorValue)val1;
							IntegerVectorValue intVector2 = (IntegerVectorValue)val2;

							if ( intVector1.Count != intVector2.Count ) {
								return false;
							}

							for (int i = 0; i < intVector1.Count; i++) {
								if ( intVector1[i] != intVector2[i] ) {
									return false;
								}
							}

							return true;
						}
					case DataType.FLOATVECTOR: {
							FloatVectorValue floatVector1 = (FloatVectorValue)val1;
							FloatVectorValue floatVector2 = (FloatVectorValue)val2;

							if ( floatVector1.Count != floatVector2.Count ) {
								return false;
							}

							for (int i = 0; i < floatVector1.Count; i++) {
								if ( floatVector1[i] != floatVector2[i] ) {
									return false;
								}
							}

							return true;
						}
					case DataType.STRINGVECTOR: {
							StringVectorValue stringVector1 = (StringVectorValue)val1;
							StringVectorValue stringVector2 = (StringVectorValue)val2;

							if ( stringVector1.Count != stringVector2.Count ) {
								return false;
							}

							for (int i = 0; i < stringVector1.Count; i++) {
								if ( !StringUtilities.Equals(stringVector1[i], stringVector2[i]) ) {
									return false;
								}
							}

							return true;
						}
					// Generic vectors compare element by element through recursion, so nested
					// vectors are compared deeply; a data set element equals only itself.
					case DataType.VECTOR: {
							VectorValue vector1 = (VectorValue)val1;
							VectorValue vector2 = (VectorValue)val2;

							if ( vector1.Count != vector2.Count ) {
								return false;
							}

							for (int i = 0; i < vector1.Count; i++) {
								Value val = vector1[i];
								Value other = vector2[i];

								if ( !valueEquals(val, other) ) {
									return false;
								}
							}

							return true;
						}
					// Data sets and any other type compare unequal unless they were the same
					// reference checked above.
					default:
						return false;
				}
			}
		}
		/// <summary>
		/// Picks a vector's template the same way as addVectorEntry: template first, else the first
		/// entry of templates, else null.
		/// </summary>
		private static DataSet getTemplate(VectorValue vector) {
            DataSet template = null;
            DataSet dataSet = vector.getInfo();
            if ( dataSet != null ) {
                using ( dataSet.Lock(LockType.READ) ) {
                    if ( dataSet.exists("template") ) {
                        template = dataSet.getDataSet("template");
                    } else if ( dataSet.exists("templates") ) {
                        VectorValue templates = (VectorValue)dataSet.getValue("templates"); // pick the first one
						template = (DataSet)templates[0];
                    }
                }
			}
			return template;
		}

		private sealed class ValueWithLock {
			internal Value value;
			internal AcquiredLock _lock;

			internal ValueWithLock(Value value, AcquiredLock _lock) {
				this.value = value;
				this._lock = _lock;
			}
		}

		private static void mergeInfos(Value dest, Value source) {
			DataSet sourceInfo = source.getInfo();
			// A source with no info, or an empty one, strips the three managed keys from the
			// destination and drops the destination info once nothing else is left in it.
			if ( sourceInfo == null || sourceInfo.Count == 0 ) {
				DataSet destInfo = dest.getInfo();
				if ( destInfo != null ) {
					for (int i = 0; i < infoKeys.Length; i++) {
						destInfo.removeValue(infoKeys[i]);
					}

					if ( destInfo.Count == 0 ) {
						dest.setInfo(null);
					}
				}
			} else {
				DataSet destInfo = dest.createInfo();
				try {
					// Per key: one missing on dest is added as a clone, one present but unequal is
					// replaced by a clone, an equal one is left alone, and one the source lacks is
					// removed. Example: source stdValues [1,2] replaces dest stdValues [1,3], and
					// a dest moreValues is removed when the source has none.
					for (int i = 0; i < infoKeys.Length; i++) {
						string key = infoKeys[i];

						if ( sourceInfo.exists(key) ) {
							Value sourceVal = sourceInfo.getValue(key);

							if ( destInfo.exists(key) ) {
								Value destVal = destInfo.getValue(key);
								if ( !valueEquals(sourceVal, destVal) ) {
									destInfo.replaceValue((Value)sourceVal.Clone(), key);
								}
							} else {
								destInfo.addValue((Value)sourceVal.Clone(), key);
							}
						} else {
							destInfo.removeValue(key);
						}
					}
				} catch (DataSetException ex) {
					Unexpected.exception(ex);
				}
			}

			// Besides info, the unit is carried over when both values are read-only floats; the
			// number stored in dest is not touched.
			if ( dest is ReadOnlyFloatValue && source is ReadOnlyFloatValue ) {
				// Copy unit
				ReadOnlyFloatValue destFloat = (ReadOnlyFloatValue)dest;
				ReadOnlyFloatValue sourceFloat = (ReadOnlyFloatValue)source;

				destFloat.Unit = sourceFloat.Unit;
			}
		}

		private static void mergeVectors(VectorValue dest, VectorValue source, bool hideUnmatched) {
			// The minimum comes from the source info and defaults to 1.
			int minEntries = 1;
			DataSet sourceInfo = source.getInfo();
			if ( sourceInfo != null && sourceInfo.exists("minEntries") ) {
				minEntries = sourceInfo.getRawInteger("minEntries");
			}

			DataSet template = getTemplate(source);

			// Every existing destination entry is reshaped against the template; entries beyond
			// the minimum are kept, never removed.
			for (int i = 0; i < dest.Count; i++) {
				DataSet dbDataSet = (DataSet)dest[i];

				if ( template != null ) {
					mergeDataSets(dbDataSet, template, hideUnmatched);
				}
			}

			// Pads up to minEntries with fresh template clones: a dest with 0 entries and
			// minEntries 2 gets two new entries, while one with 3 gets none. Without a template
			// nothing is merged or added.
			for (int i = dest.Count; i < minEntries; i++) {
				if ( template != null ) {
					addInfo(dest, template);
				}
			}
		}

		private static void mergeDataSets(DataSet dest, DataSet source, bool hideUnmatched) {
			// Destination keys are read before any change, so the cleanup loop below looks only at
			// keys that existed originally.
			string[] destKeys = dest.getKeys();
			string[] keys = source.getKeys();

			foreach (string key in keys) {
				string displayName = source.getLocalizedName(key);
				Value sourceVal = source.getValue(key);

				// A matching key of the same type is kept. Its display name follows the source,
				// data sets and vectors merge recursively, and primitives keep their content while
				// only their info is synced.
				if ( dest.exists(key) ) {
					Value destVal = dest.getValue(key);

					int sourceType = sourceVal.getType().Type;
					int destType = destVal.getType().Type;

					if ( destType == sourceType ) {
						string destDisplayName = dest.getLocalizedName(key);

						if ( !String.Equals(displayName, destDisplayName) ) {
							dest.setLocalizedName(key, displayName);
						}

						if ( sourceType == DataType.DATASET ) {
							mergeDataSets((DataSet)destVal, (DataSet)sourceVal, hideUnmatched);
							mergeInfos(destVal, sourceVal);
							continue;
						} else if ( sourceType == DataType.VECTOR ) {
							mergeVectors((VectorValue)destVal, (VectorValue)sourceVal, hideUnmatched);
							mergeInfos(destVal, sourceVal);
							continue;
						} else if ( isPrimitive(sourceVal) ) {
							mergeInfos(destVal, sourceVal);
							continue;
						}
					}

					// Reached on a type mismatch or for a same-typed non-primitive such as a
					// string vector. The old value is dropped and replaced by a source clone; for
					// example, an integer where the template now has a string is discarded.
					dest.removeValue(key);
				}

				// Keys absent from dest also arrive here and are added as source clones with the
				// source display name.
				Value newVal = (Value)sourceVal.Clone();
				dest.addValue(newVal, key, displayName);
			}

			for (int i = 0; i < destKeys.Length; i++) {
				string key = destKeys[i];

				// Keys the template lacks are either hidden by clearing their display name,
				// keeping the data, or removed entirely when hideUnmatched is false.
				if ( !source.exists(key) ) {
					if ( hideUnmatched ) {
						string displayName = dest.getLocalizedName(key);
						if ( displayName != null ) {
							dest.setLocalizedName(key, null);
						}
					} else {
						dest.removeValue(key);
					}
				}
			}
		}

		internal static void addSampleInfo(DataSet dest, InfoCollection infoCollection) {
			DataSet templateDataSet = infoCollection.getDataSet();

			// The destination is write-locked before the template is read-locked; both locks are
			// released when the using block ends.
			using ( AcquiredLock destLock = dest.Lock(LockType.WRITE), templateLock = templateDataSet.Lock(LockType.READ) ) {
				try {
					// With hideUnmatched true, fields the collection does not define stay in dest
					// without a display name instead of being deleted; the top-level info is
					// merged afterwards.
					mergeDataSets(dest, templateDataSet, true);
					mergeInfos(dest, templateDataSet);
				} catch (DataSetException ex) {
					Unexpected.exception(ex);
				}
			}
		}

		internal static void addSampleInfo(DataSet dest, Type infoCollectionClass) {
			// An unusable class throws ArgumentException here, before any lock is taken.
			InfoCollection inf = GetInfoCollection(infoCollectionClass);

			addSampleInfo(dest, inf);
		}

		internal static void addGeneralInfo(DataSet dest, InfoCollection infoCollection) {
			DataSet templateDataSet = infoCollection.getDataSet();

			// Takes the locks in the same order and runs the same merge steps as addSampleInfo.
			using ( AcquiredLock destLock = dest.Lock(LockType.WRITE), templateLock = templateDataSet.Lock(LockType.READ) ) {
				try {
					mergeDataSets(dest, templateDataSet, true);
					mergeInfos(dest, templateDataSet);
				} catch (DataSetException ex) {
					Unexpected.exception(ex);
				}
			}
		}

		internal static void addGeneralInfo(DataSet dest, Type infoCollectionClass) {
			InfoCollection inf = GetInfoCollection(infoCollectionClass);

			addGeneralInfo(dest, inf);
		}
		#endregion
	}
}
