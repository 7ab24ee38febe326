/*
 * Lets a caller edit a detached copy of a value tree and later write only the changed leaves back
 * into the original. The constructor clones the original under a read lock, subscribes to the
 * clone and records, for every node of the clone, the original node it came from. Each leaf change
 * on the clone is collected once in a list. Commit looks up each collected leaf's original,
 * assigns it and then empties the list, so Modified stays false until the next edit.
 */
using System;
using System.Resources;
using System.Collections;
using System.Threading;
using GaltaVan.DataSets;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.DataSets {
	public class DataSetEditHelper {
		Value orgValue;
		Value editValue;
		Subscriber subscriber;
		/// <summary>
		/// Keyed by nodes of the clone and valued by the matching nodes of the original; MapValues
		/// fills it once and Commit reads it.
		/// </summary>
		Hashtable editToOrgValues = new Hashtable ();
		ArrayList changedValues = new ArrayList ();
		
		public DataSetEditHelper (Value orgValue) {
			this.orgValue = orgValue;
			using (orgValue.Lock (LockType.READ)) {
				// The clone is cast to DataSet, so the original must clone to a DataSet or
				// construction fails with an invalid cast.
				editValue = (DataSet) orgValue.Clone ();
				subscriber = new Subscriber (this);
				editValue.subscribe (subscriber);
				MapValues (orgValue, editValue);
			}
		}
		
		/// <summary>
		/// Walks both trees in step, relying on the clone having the same keys and element counts
		/// as the original; a leaf is mapped and ends the recursion.
		/// </summary>
		void MapValues (Value orgValue, Value editValue) {
			editToOrgValues [editValue] = orgValue;
			if (orgValue is DataSet) {
				DataSet orgDs = (DataSet) orgValue;
				DataSet editDs = (DataSet) editValue;
				string[] childKeys = orgDs.getKeys ();
				for (int i = 0; i < childKeys.Length; i++) {
					MapValues (orgDs.getValue (childKeys [i]), editDs.getValue (childKeys [i]));
				}
			} else if (orgValue is VectorValue) {
				VectorValue orgVec = (VectorValue) orgValue;
				VectorValue editVec = (VectorValue) editValue;
				for (int i = 0; i < orgVec.Count; i++) {
					MapValues (orgVec [i], editVec [i]);
				}
			}
		}
		
		public void Commit () {
			using (orgValue.Lock (LockType.WRITE)) {
				using (editValue.Lock (LockType.READ)) {
					foreach (Value editedValue in changedValues) {
						// A changed value with no recorded original gives null here and is skipped
						// rather than assigned.
						Value orgValue = (Value) editToOrgValues [editedValue];
						if (orgValue != null)
							DataSetUtil.AssignPrimitive (orgValue, editedValue);
					}
					lock (changedValues.SyncRoot) {
						changedValues.Clear ();
					}
				}
			}
		}
		
		public bool Modified {
			get {
				lock (changedValues.SyncRoot) {
					return changedValues.Count > 0;
				}
			}
		}
		
		public Value EditValue {
			get {
				return editValue;
			}
		}
		
		sealed class Subscriber : ValueSubscriber {
			DataSetEditHelper owner;
			internal Subscriber (DataSetEditHelper owner) {
				this.owner = owner;
			}
			
			public void initialValue (Value value) {
			}
			
			public void valueChangedWriteLocked (Value value, ValueChange change, AbsTime time) {
			}
			
			public void valueChanged (Value value, ValueChange change, AbsTime time) {
				// Container notifications are ignored so that only leaf values, which
				// AssignPrimitive copies, reach the list; Contains keeps a leaf that is edited
				// several times to a single entry.
				if (value is DataSet || value is VectorValue)
					return;
				lock (owner.changedValues.SyncRoot) {
					if (!owner.changedValues.Contains (value))
						owner.changedValues.Add (value);
				}
			}
		}
	}
}
