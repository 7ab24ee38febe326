using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using GaltaVan.Util;
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.DataSets.Logger {
	/// <summary>
	/// Logger class helper for keeping track of delta changes in a value, by logging the changes using
	/// DataSets (base for the commandlog functionality)
	/// 
	/// Use:
	///	0. Heritage.setSuperclass(Streamable) on val to enable streaming and indexing.
	/// 1. Construct on value (need stream of initial state of value to calc delta)
	///	2. Enable
	/// 3. Log change
	/// </summary>
	public class ValueChangeLogger {
		/// <summary>
		/// The stream must hold the value's state at construction time, since it becomes the
		/// baseline that the first LogDelta compares against.
		/// </summary>
		public ValueChangeLogger(GaltaVan.DataSets.DataSet rootValue, Stream streamedValue) {
			this.rootValue = rootValue;
			this.currentState = new DataSetState(rootValue, streamedValue);

			// Subscribes to the root's ValueChanged event, so changes are recorded from
			// construction on.
			this.Enabled = true;
		}

		/// <summary>
		/// Builds the baseline straight from the live value instead of from a stream.
		/// </summary>
		public ValueChangeLogger(GaltaVan.DataSets.DataSet rootValue) {
			this.rootValue = rootValue;
			this.currentState = new DataSetState(rootValue);

			this.Enabled = true;
		}

		/// <summary>
		/// EradicateId and LogDelta use the path held by this property.
		/// </summary>
		string changeHistoryPath = "changeHistory";
		/**
		 * The path to the changehistory vector inside the value
		 * Default is "changeHistory". Useful if val is the componets vector of a model object
		 */
		public string ChangeHistoryPath {
			get { return this.changeHistoryPath; }
			set { this.changeHistoryPath = value; }
		}

		// ValueEntries are kept in the value entry cache which maps values to ValueEntry instances.
		System.Collections.Hashtable valueEntryCache = new System.Collections.Hashtable();
		// ChangedValueEntries are kept in the changedValues hashtable which maps WeakKeys (pointers to values) to ChangedValueEntries
		System.Collections.Hashtable changedValues = new System.Collections.Hashtable();


		class ValueEntry {
			string path;

			internal ValueEntry(string path) {
				this.path = path;
			}

			internal ValueEntry() {
			}

			internal string Path {
				get { return path; }
				set { this.path = value; }
			}
		}

		/// <summary>
		/// Accepts only paths that resolve under the root to a value already held in
		/// valueEntryCache; unknown paths and paths that resolve to nothing are rejected.
		/// </summary>
		class FlaggedValueKeyFilter : KeyFilter {
			ValueChangeLogger owner;

			internal FlaggedValueKeyFilter(ValueChangeLogger owner) {
				this.owner = owner;
			}

			public bool accept(string path) {
				GaltaVan.DataSets.DataSet root = owner.rootValue;
				GaltaVan.DataSets.Value val = root.getValueWeak(path);
				if(val == null) {
					return false;
				}
				ValueEntry entry = owner.valueEntryCache[val] as ValueEntry;
				if(entry == null) {
					return false;
				}
				return true;
			}
		}

		class ChangedValueEntry {
			public ChangedValueEntry() {
			}
		}


		readonly GaltaVan.DataSets.DataSet rootValue;
		bool isEnabled;

		IEqualityComparer valComparer = new PrimitiveValueComparer();

		DataSetState currentState;

		/// <summary>
		/// Reads and writes lock this instance, the same lock the event handler and LogDelta take,
		/// so toggling cannot interleave with logging.
		/// </summary>
		public bool Enabled {
			get {
				lock(this) { 
					return isEnabled; 
				}
			}
			set {
				lock(this) {
					// Not modified, nothing to do.
					if (isEnabled == value) {
						return;
					}
					
					this.isEnabled = value;
					if (isEnabled) {
						// Was disabled, enable it.
						rootValue.ValueChanged.Add(new ValueChangedEventHandler(RootValue_Changed));
					} else {
						// Was enabled, now disable it.
						rootValue.ValueChanged.Remove(new ValueChangedEventHandler(RootValue_Changed));
					}
				}
			}
		}

		/// <summary>
		/// Entries without a "change" field count as Modified, so plain modification entries can be
		/// stored without a type.
		/// </summary>
		public static ValueChangeEntryType GetChangeType(GaltaVan.DataSets.DataSet changeEntry) {
			ValueChangeEntryType res;
			if(changeEntry.exists("change")) {
				res = (ValueChangeEntryType)changeEntry.getRawInteger("change");
			} else {
				res = ValueChangeEntryType.Modified;
			}
			return res;
		}

		enum ChangeSeverity : int {
			NotModified = 0,
			Modified = 1,
			HeavilyModified = 2
		}

		/// <summary>
		/// The type codes are compared directly; only values of these five types are compared by
		/// content and cloned by ShallowCloneValue.
		/// </summary>
		static bool IsPrimitive(Value val) {
			int t = val.getType().Type;
			return (t == 19 || t == 17 || t == 16 
				|| t == 20 || t == 18);
		}


		/// <summary>
		/// Anything that is not a primitive, or whose type changed, counts as HeavilyModified
		/// without its content being compared.
		/// </summary>
		ChangeSeverity Compare(Value valBefore, Value valAfter) {
			if(!IsPrimitive(valBefore) || !IsPrimitive(valAfter)) {
				return ValueChangeLogger.ChangeSeverity.HeavilyModified;
			}
			DataType beforeType = valBefore.getType();
			DataType afterType = valAfter.getType();
			if(beforeType != afterType) {
				return ValueChangeLogger.ChangeSeverity.HeavilyModified;
			}
			bool equals = valComparer.Equals(valBefore, valAfter);
			if(equals) {
				return ValueChangeLogger.ChangeSeverity.NotModified;
			}
			return ValueChangeLogger.ChangeSeverity.Modified;
		}


		/// <summary>
		/// Looks up the value by id in the given state and drops its pending change note; an id the
		/// state no longer knows is ignored.
		/// </summary>
		void RemoveChangeNote(int id, DataSetState modifiedState) {
			Value val = modifiedState.GetValue(id);
			if(val != null) {
				// A temporary weak key is used only for the lookup, so no lasting key is stored in
				// the table.
				using(DisposableObject key = WeakKey.GetTmpKey(val)) {
					if(this.changedValues[key] != null) {
						this.changedValues.Remove(key);
					}
				}
			}
		}


		/// <summary>
		/// Removes every reference to the id from all recorded history, both single "id" entries
		/// and members of "ids" lists.
		/// </summary>
		void EradicateId(int id, DataSetState modifiedState) {
			lock(this) {
				if(this.rootValue.exists(this.changeHistoryPath)) {
					VectorValue changeHistory = this.rootValue.getVector(this.changeHistoryPath);
					for(int i = 0; i < changeHistory.Count; i++) {
						DataSet historyEntry = (DataSet)changeHistory[i];
						VectorValue changes = historyEntry.getVector("changes");

						int n = changes.Count;
						// Walks backwards so RemoveAt does not shift entries that have not been
						// visited yet.
						while(--n >= 0) {
							DataSet changeEntry = (DataSet)changes[n];

							if(changeEntry.exists("id")) {
								int entryId = changeEntry.getRawInteger("id");
								if(entryId == id) {
									changes.RemoveAt(n);
									// A matching single-id entry is already gone, so its "ids"
									// field must not be checked.
									continue;
								}
							}

							if(changeEntry.exists("ids")) {
								IntegerVectorValue ids = changeEntry.getIntegerVector("ids");
								int m = ids.Count;
								while(--m >= 0) {
									if(ids[m] == id) {
										ids.RemoveAt(m);
									}
								}
								// If the ids array is empty, remove this entry
								if(ids.Count == 0) {
									changes.RemoveAt(n);
								}
							}
						}
					}
				}
				// Also remove id from the modifiedState
				RemoveChangeNote(id, modifiedState);
			}
		}

		/// <summary>
		/// Creates the "removedValues" vector only when it is first needed, so roots without
		/// removals never get it.
		/// </summary>
		VectorValue GetOrCreateRemovedValues() {
			if(!this.rootValue.exists("removedValues")) {
				this.rootValue.newVector("removedValues");
			}

			
			VectorValue removedValues = this.rootValue.getVector("removedValues");
			return removedValues;
		}
		


		/// <summary>
		/// Handles removed values that had ids: any id in the last state that the new state no
		/// longer resolves.
		/// </summary>
		void TerminateRemovedIddValues(DataSetState lastState, DataSetState modifiedState, DataSetState newState, VectorValue changesOut) {
			lock(this) {
				IDictionary lastStateIdDictionary = lastState.IdDictionary;

				VectorValue removedValues = null;
			
				foreach (int id in lastStateIdDictionary.Keys) {
					// If 'id' disappeared from 'newState' it has been removed
					Value val = newState.GetValue(id);
					if (val == null) {
						Value lastVal = (Value)lastStateIdDictionary[id];
						string path = lastState.GetPath(lastVal);
						// With no path in the last state there is nothing to record, so every
						// trace of the id is erased from history.
						if (path == null) {
							// Remove this reference from everywhere...
							EradicateId(id, modifiedState);
						} else {
							// Clears the id on the old value before it is stored as "oldValue", so
							// the stored copy does not carry the id.
							lastVal.AssignedId = IntEx.Undefined;

							// Mark that the id was removed in recording
							DataSet changeEntry = new DataSet();
							changeEntry.setInteger("change", (int)ValueChangeEntryType.RemovedSpecific);
							changeEntry.setInteger("id", id);
							changeEntry.addValue(lastVal, "oldValue");

							changesOut.Add(changeEntry);


							// Register the removal in the DataSet. This needs to be reconstructed in RecoverChanges()
							// so the reference is also recreated
							
							DataSet ds = new DataSet();
							ds.setInteger("id", id);
							ds.setString("path", path);

							if (removedValues == null) {
								removedValues = GetOrCreateRemovedValues();
							}

							removedValues.Add(ds);
							// Needed - remove all notes of an id that has been disposed off.
							RemoveChangeNote(id, modifiedState);
						}
					}
				}
			}
		}


		/// <summary>
		/// Handles removed values without ids, found by path; a value that is removed gets an id
		/// here so the change entry can refer to it.
		/// </summary>
		void TerminateRemovedValueByPath(DataSetState lastState, DataSetState modifiedState, DataSetState newState, VectorValue changesOut) {

			lock(this) {
				VectorValue removedValues = null;

				foreach (Value lastVal in lastState.AllValues) {
					IntEx id = lastVal.AssignedId;
					// Only values that don't have ids
					if(!id.Valid) {
						string path = lastState.GetPath(lastVal);
						if(lastState.GetValue(path) != null) {
							// The result of this call is discarded.
							lastState.GetValueByInitialPath(path);

							// Does the path still exist?
							Value modifiedVal = newState.GetValue(path);
							if (modifiedVal == null) {
								// Nope! -> has been removed. Figure out what value to serialize since dataset may have
								// been modified prior to this call
								
								modifiedVal = modifiedState.GetValueByInitialPath(path);
								string pathInOldState = newState.GetPath(modifiedVal);
				
								if (pathInOldState == null) {
									if (!modifiedVal.AssignedId.Valid) {
										modifiedState.AssignNewId(modifiedVal);
									}
									id = modifiedVal.AssignedId;
						
									// Mark that the path was removed in recording
									DataSet changeEntry = new DataSet();
									changeEntry.setInteger("change", (int)ValueChangeEntryType.RemovedSpecific);
									changeEntry.setInteger("id", id.Value);
									changeEntry.addValue(lastVal, "oldValue");
						
									changesOut.Add(changeEntry);
				
									// Register the removal in the DataSet. This needs to be reconstructed in RecoverChanges()
									// so the reference is also recreated
							
									DataSet ds = new DataSet();
									ds.setInteger("id", id.Value);
									ds.setString("path", path);

									if (removedValues == null) {
										removedValues = GetOrCreateRemovedValues();
									}

									removedValues.Add(ds);
									// Needed - remove all notes of an id that has been disposed off.
									RemoveChangeNote(id.Value, modifiedState);
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Only new values with sticky ids are logged. Their change notes are dropped so they are
		/// not reported again as modifications.
		/// </summary>
		void IntroduceAddedValues(DataSetState lastState, DataSetState modifiedState, DataSetState newState, VectorValue changesOut) {
			lock(this) {
				IntVector addedIds = new IntVector();

				ICollection newStateComponents = newState.AllValues;

				foreach (Value val in newStateComponents) {
					if (modifiedState.IsNew(val))	{
						// This id has been added
						IntEx id = val.AssignedId;
						if(val.IsAssignedIdSticky) {
							// Only log sticky...
							addedIds.Add(id.Value);
						}
						
						RemoveChangeNote(id.Value, modifiedState);
					} // if
				} // for
				
				if (addedIds.Count > 0) {
					DataSet changeEntry = new DataSet();
					changeEntry.setInteger("change", (int)ValueChangeEntryType.Added);
					
					// One id is written as "id" and two or more as an "ids" vector; readers check
					// both fields.
					if (addedIds.Count > 1) {
						IntegerVectorValue idsValue = new IntegerVectorValue();
						for (int i = 0; i < addedIds.Count; i++) {
							idsValue.Add(addedIds[i]);
						}
						changeEntry.addValue(idsValue, "ids");
					} else {
						changeEntry.setInteger("id", addedIds[0]);
					}
					
					changesOut.Add(changeEntry);
				}
			}
		}

		/// <summary>
		/// Only primitives are copied; composites are returned as the same instance, so an
		/// "oldValue" of a composite shares the object.
		/// </summary>
		Value ShallowCloneValue(Value val) {
			if(!IsPrimitive(val)) {
				return val;
			}
			if(val is FloatValue) {
				return new FloatValue(((FloatValue)val).Get());
			}
			if (val is IntegerValue) {
				return new IntegerValue(((IntegerValue)val).Get());
			}
			if(val is StringValue) {
				return new StringValue(((StringValue)val).Get());
			}
			if(val is BooleanValue) {
				return new BooleanValue(((BooleanValue)val).Get());
			}
			return val;
		}

		/// <summary>
		/// Sticky changed values whose previous value is found by path are compared.
		/// HeavilyModified gives an entry per value; plain modifications are grouped by their
		/// previous value.
		/// </summary>
		void EnumerateChanges(DataSetState lastState, DataSetState modifiedState, VectorValue changesOut) {
			// Group changes on a path. Use the value from the 'lastState' to get the path (modified state may have additions).
			Hashtable allModified = new Hashtable();
			foreach(WeakKey key in changedValues.Keys) {
				ChangedValueEntry changedEntry = changedValues[key] as ChangedValueEntry;
				Value changedVal = key.Value as Value;
				if(changedEntry == null || changedVal == null) {
					continue;
				}

				// Modified
				IntEx changedValAssignedId = changedVal.AssignedId;
				int id = changedValAssignedId.Value;

				// Check sticky, else just don't bother at all
				if(changedVal.IsAssignedIdSticky) {

					// The path comes from the modified state because lastState may not know the
					// value; with no path or no previous value the change is skipped.
					string path = modifiedState.GetPath(changedVal);
					Value lastVal = null;
					if(path != null) {
						lastVal = lastState.GetValue(path);
					}
					if(lastVal != null) {

						ChangeSeverity equals = Compare(lastVal, changedVal);
						switch(equals) {
							case ChangeSeverity.HeavilyModified: {

								DataSet changeEntry = new DataSet();
								changeEntry.setInteger("change", (int)ValueChangeEntryType.HeavilyModified);
								changeEntry.setInteger("id", id);
								changesOut.Add(changeEntry);

							}
								break;
							case ChangeSeverity.Modified: {

								// Grouping by a proxy of the old value puts all values changed
								// from the same previous value into one entry with an "ids" list.
								PrimitiveValueProxy lastValProxy = PrimitiveValueProxyFactory.CreateProxy(lastVal);
								
								ArrayList lastValModifications = allModified[lastValProxy] as ArrayList;
								if(lastValModifications == null) {
									lastValModifications = new ArrayList();
									allModified[lastValProxy] = lastValModifications;
								}
								lastValModifications.Add(changedVal);
							}
								break;
								// (Not modified, skip)
							default:
								break;
						} // switch
					} // if - lastVal != null
				} // if - sticky change (else don't care)
			} // foreach
			foreach(PrimitiveValueProxy proxy in allModified.Keys) {
				ArrayList modifiedRefs = (ArrayList)allModified[proxy];
				Value originalValue = proxy.Value;
				DataSet changeEntry = new DataSet();
				// The id is cleared before cloning so the stored old value carries no id.
				originalValue.AssignedId = IntEx.Undefined;
				Value oldValue = ShallowCloneValue(originalValue);
				changeEntry.addValue(oldValue, "oldValue");
				IntVector changedIds = new IntVector();
				for(int i = 0; i < modifiedRefs.Count; i++) {
					Value val = (Value)modifiedRefs[i];
					//  Diff with same associated path
					IntEx lastId = val.AssignedId;

					int id = lastId.Value;
					changedIds.Add(id);
				}

				if(changedIds.Count > 1) {
					IntegerVectorValue idsValue = new IntegerVectorValue();
					for (int i = 0; i < changedIds.Count; i++) {
						idsValue.Add(changedIds[i]);
					}
					changeEntry.addValue(idsValue, "ids");

				} else {
					// Every group has at least one member, so index 0 exists here.
					changeEntry.setInteger("id", changedIds[0]);
				}

				changesOut.Add(changeEntry);

			} // foreach
		}


		/// <summary>
		/// Output the changes created in the ValueChangeLogger since the stream is timeStamp
		/// was generated in 'changedValue'.
		/// </summary>
		/// <param name="compareStream">The stream containing the original value</param>
		/// <param name="revisionId">The GUID of the revision which originated the changes</param>
		/// <throws> DataSetException </throws>
		/// <throws> StreamException </throws>
		/// <throws> IOException </throws>
		public void LogDelta(Stream compareStream, Guid revisionId) {

			// Runs under the instance lock so the event handler cannot add notes while the delta
			// is built.
			lock(this) {
				DataSetState lastState = new DataSetState(compareStream);
				DataSetState modifiedState = this.currentState;
				DataSetState newState = new DataSetState(this.rootValue);

				DataSet wholeChange = new DataSet();

				VectorValue changes = new VectorValue();

				// Stop listening for changes
				bool curEnabled = this.Enabled;
				// Listening is turned off so changes made to the root below (history entries,
				// removedValues, cleared ids) are not recorded as user changes.
				this.Enabled = false;

				// Removals are computed first because they drop change notes that would otherwise
				// turn into Modified entries.
				TerminateRemovedValueByPath(lastState, modifiedState, newState, changes);
				TerminateRemovedIddValues(lastState, modifiedState, newState, changes);

				// NOTE
				// Within EnumarateChanges(), an Added might be emitted following a Modified. This is not an error
				IntroduceAddedValues(lastState, modifiedState, newState, changes);
				EnumerateChanges(lastState, modifiedState, changes);

				DataSet historyEntry = new DataSet();
				historyEntry.setString("revisionId", revisionId.ToString());
				historyEntry.addValue(changes, "changes");

				if(!this.rootValue.exists(this.changeHistoryPath)) {
					this.rootValue.addValue(new VectorValue(), this.changeHistoryPath);
				}

				VectorValue changeHistory = this.rootValue.getVector(this.changeHistoryPath);
				changeHistory.Add(historyEntry);

				// Restore 'listening'
				this.Enabled = curEnabled;

				// Reset 
				this.currentState = newState;
				this.changedValues.Clear();
				this.valueEntryCache.Clear();

			}
		}




		/// <summary>
		/// Gives ids to a value and all its descendants that the current state does not know yet; a
		/// value already known stops the recursion.
		/// </summary>
		void RecursivelyAddNewValues(Value val) {
			lock(this) {
				if(this.currentState.KnowValue(val)) {
					return; // Already got it
				}
				if(!val.AssignedId.Valid) {
					// New value. 
					this.currentState.AssignNewId(val);
				}

				// Recurse
				foreach (NamedValue child in val.Children) {
					// *NOTE* val may not be assigned an id (NamelessValue) but that's ok: These always have to be recreated from the refs
					Value childValue = child.Value;
					RecursivelyAddNewValues(childValue);
				} // for each
			}
		}

		/// <summary>
		/// Event handler: gives ids to new subtrees, then records the changed value once through a
		/// weak key so the note does not keep the value alive.
		/// </summary>
		void RootValue_Changed(object source, ValueChangedEventArgs e) {
			lock(this) {
				Value changedVal = e.Value;
				
				RecursivelyAddNewValues(changedVal);

				GaltaVan.DataSets.ValueChange change = e.ValueChange;
				if (changedVal is DataSet) {
					// The casts assume a DataSet always raises DataSetChange and a vector always
					// raises VectorValueChange.
					DataSet.DataSetChange dsChange = (DataSet.DataSetChange)change;
					for (int i = 0; i < dsChange.NumChanges; i++) {
						DataSet.ChangeData changeEntry = dsChange.GetChange(i);
						if (changeEntry is DataSet.AddedValue) {
							DataSet.AddedValue addedChild = (DataSet.AddedValue)changeEntry;
							RecursivelyAddNewValues(addedChild.Value);
						}
					}
				}

				if(changedVal is VectorValue) {
					VectorValue.VectorValueChange vecChange = (VectorValue.VectorValueChange)change;
					for (int i = 0; i < vecChange.NumChanges; i++) {
						VectorValue.ChangeData changeEntry = vecChange.GetChange(i);
						if (changeEntry is VectorValue.InsertedValue) {
							VectorValue.InsertedValue addedChild = (VectorValue.InsertedValue)changeEntry;
							RecursivelyAddNewValues(addedChild.Value);
						}
					}
				}

				DisposableObject tmpKey = WeakKey.GetTmpKey(changedVal);
				using(tmpKey) {
					if(changedValues[tmpKey] != null) {
						// A value already noted is not noted a second time; one note per value
						// between deltas.
						return; // Already known changed
					}

				}

				if(!changedVal.AssignedId.Valid) {
					// This value doesn't have an id (i.e. it hasn't been seen before) Give it one.
					// This value will be introduced to the user when changes are enumerated,
					// otherwise the value might not appear
					this.currentState.AssignNewId(changedVal);
				}

				ChangedValueEntry chEntry = new ChangedValueEntry();
				WeakKey newKey = new WeakKey(changedVal);

				changedValues.Add(newKey, chEntry);
			}
		}
	}
}
