/*
 * Rebuilds an audit trail from a stored data set that carries its own change log, and hands each
 * entry to abstract emit methods that subclasses turn into output. The stream is loaded into a
 * DataSetState whose root holds a changeHistory vector of revisions and a removedValues vector of
 * values no longer in the tree. Entries are read from newest to oldest, and after each one the
 * tracked values are rolled back to their earlier contents, so the old and new values passed to
 * each emit call match the tree at that revision. ValueInfo records cached by id carry each
 * value's paths and state from one entry to the next, and NullAuditFilter lets every revision and
 * path through.
 */
using System;
using System.Collections;
using System.IO;

using GaltaVan.Util;
using GaltaVan.Collections;
using GaltaVan.Documents;
using GaltaVan.DataSets;

using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Fragments;
using GaltaVan.LabAssistant.ResultsDb;
using GaltaVan.LabAssistant.DocumentWindows;

using Rsr = GaltaVan.LabAssistant.Results;

namespace GaltaVan.LabAssistant.DataSets.Logger
{
	public class NullAuditFilter : IAuditFilter {
		public bool Accept (Guid revisionId) {
			return true;
		}
		public bool Accept (string path) {
			return true;
		}
	}
	
	public abstract class ValueLogAuditPrinter
	{
		private Stream srcStream;
		private DataSet root;
		private DataSetState state;
		private VectorValue changeHistory;
		private VectorValue removedValues;

		protected abstract void BeginParagraph (Guid revisionId);
		protected abstract void EndParagraph ();
		
		protected abstract void EmitAuditAdd 
			(string localizedPath, Value val);
		
		protected abstract void EmitAuditChange 
			(string localizedPath, Value oldVal, Value newVal);
		
		protected abstract void EmitAuditBigChange 
			(string localizedPath, Value oldVal, Value newVal);
		
		protected abstract void EmitAuditBigChange 
			(string localizedPath);
		
		protected abstract void EmitAuditRemoval 
			(string localizedPath, Value val);

		/// <summary>
		/// Cache of ValueInfo by change-log id. Init seeds it for removed values and GetValueInfo
		/// fills it on demand; it keeps rolled-back values alive across entries.
		/// </summary>
		private Hashtable infoById = new Hashtable();
		
		/// <summary>
		/// Tracks one logged value while the log is replayed backwards. Value is replaced when a
		/// removal is undone, State moves between Unborn, Live and Terminated, and HeavilyModified
		/// marks a value already reported as heavily modified at a newer revision.
		/// </summary>
		private class ValueInfo {
			Value val;
			string path;
			string localizedPath;
			bool isInterestingToUser;
			ValueState state;
			
			bool isHeavilyModified;
			
			internal ValueInfo (Value val, ValueState state, string path, string localizedPath, bool isInterestingToUser) {
				this.val = val;
				this.state = state;
				this.path = path;
				this.isInterestingToUser = isInterestingToUser;
				this.localizedPath = localizedPath;
			}
			internal Value Value {
				get { return val; }
				set { val = value; }
			}
			internal ValueState State {
				get { return state; }
				set { state = value; }
			}
			internal string Path {
				get { return path; }
			}
			internal string LocalizedPath {
				get { return localizedPath; }
			}
			internal bool IsInterestingToUser {
				get { return isInterestingToUser; }
			}
			internal bool HeavilyModified {
				get { return isHeavilyModified; }
				set { isHeavilyModified = value; }
			}
		}
		
		private enum ValueState {
			Unborn,
			Live,
			Terminated
		}
		
		public ValueLogAuditPrinter (Stream streamedValue)
		{
			srcStream = streamedValue;
			state = new DataSetState (streamedValue);
			root = state.Root;
			Init ();
		}
		
		/// <summary>
		/// Removed values are no longer in the tree, so their id, path and localized path come from
		/// the removedValues entries and are stored as Terminated with no value; a duplicate id
		/// there makes Hashtable.Add throw.
		/// </summary>
		private void Init () {
			if (root.exists ("changeHistory")) {
				changeHistory = root.getVector ("changeHistory");
				
			}
			if (root.exists ("removedValues")) {
				removedValues = root.getVector ("removedValues");
			}
			if (removedValues != null) {
				for (int i = 0; i < removedValues.Count; i++) {
					DataSet deleted = (DataSet)removedValues [i];
					string path = deleted.getString ("path");
					int id = deleted.getRawInteger ("id");
					string localPath = GetLocalizedPath (null, path);
					ValueInfo info = new ValueInfo (null, ValueState.Terminated, path, localPath, true);
					infoById.Add (id, info);
				}
			}
		}
		
		protected Stream SourceStream {
			get { return srcStream; }
		}
		
		/// <summary>
		/// A change names either one value under "id" or several under an "ids" integer vector, and
		/// both forms are returned as an array; for example, id 7 gives {7}.
		/// </summary>
		private int[] GetChangeIds (DataSet change)
		{
			if (change.exists ("id")) {
				int[] ids = new int [1];
				ids [0] = change.getRawInteger ("id");
				return ids;
			} else { 
				IntegerVectorValue idVector = (IntegerVectorValue) change.getValue ("ids");
				int[] ids = new int [idVector.Count];
				for (int i = 0; i < ids.Length; i++) {
					ids [i] = idVector [i];
				}
				return ids;
			}
		}
		
		private static string GetInfoString (Value val, string path) {
			DataSet info = val.getInfo ();
			if (info == null)
				return null;
			bool exists = info.exists (path);
			if (!exists)
				return null;
			return info.getString (path);
		}

		/// <summary>
		/// Formats a primitive for display, taking the float format from valInfo's info so that a
		/// logged old value can be shown with the current value's format. A float uses the info
		/// "format" if it is non-empty, else "#####.p" when a unit is set, else "#####e", and gets
		/// the unit text appended. An undefined value gives "undefined", and a non-primitive type
		/// gives null, which callers treat as no value to show.
		/// </summary>
		protected string GenerateShortStringRep (Value val, Value valInfo) {
			if (val is FloatValue) {
				FloatValue fVal = (FloatValue) val;
				DoubleEx valEx = ((FloatValue) val).Get ();
				if (!valEx.Valid)
					return "undefined";
				string format = "#####e";
				string infoFormat = GetInfoString (valInfo, "format");
				string inputUnit = fVal.Unit;
				if (infoFormat != null && infoFormat.Length > 0) {
					format = infoFormat;
				} else if (inputUnit != null && inputUnit.Length > 0) {
					format = "#####.p";
				}
				string valueString;
				if (inputUnit != null) {
					Unit unit = Unit.Create (inputUnit);
					valueString = NumberConvert.DoubleToString (valEx.Value, format, unit);
					valueString += inputUnit;
				} else
					valueString = NumberConvert.DoubleToString (valEx.Value, format);
				return valueString;
			} else if (val is IntegerValue) {
				CInteger valEx = ((IntegerValue) val).Get ();
				if (valEx == null)
					return "undefined";
				return valEx.intValue().ToString ();
			} else if (val is StringValue) {
				string valEx = ((StringValue) val).Get ();
				if (valEx == null)
					return "undefined";
				return '"' + valEx + '"';
			} else if (val is BooleanValue) {
				CBoolean valEx = ((BooleanValue) val).Get ();
				if (valEx == null)
					return "undefined";
				else if (valEx.Value)
					return "true";
				else
					return "false";
			}
			return null;
		}
		
		protected string GenerateShortStringRep (Value val) {
			return GenerateShortStringRep (val, val);
		}
		
		/// <summary>
		/// Falls back to the raw key when the parent is not a DataSet, has no localized name, or
		/// throws while the name is looked up.
		/// </summary>
		string GetLocalizedKey (Value parent, string key)
		{
			if (parent is DataSet) {
				DataSet parentDs = (DataSet) parent;
				try {
					string locKey = parentDs.getLocalizedName (key);
					if (locKey != null)
						return locKey;
				} catch (DataSetException) {
				}
			}
			return key;
		}
		
		/// <summary>
		/// Localizes one key per level and descends into the matching child. Once a child can't be
		/// found, nextParent stays null and the remaining keys come back unlocalized. An index part
		/// is joined without a dot: a rest of "[2]" gives "Key[2]", while a rest of "Name" gives
		/// "Key.Name".
		/// </summary>
		string RecursiveGetLocalizedPath (Value parent, string path)
		{
			int keyEnd = ValuePathDiver.ExtractFirstKey (path, 0);
			string firstKey = path.Substring (0, keyEnd);
			string restPath = ValuePathDiver.GetAllButFirstKey (path, 0);
			string locKey = GetLocalizedKey (parent, firstKey);
			
			if (restPath == null)
				return locKey;
			
			Value nextParent = null;
			
			if (parent != null) {
				try {
					nextParent = ValuePathDiver.GetValue (parent, firstKey);
				} catch (DataSetException) {}
			}
	
			string recPath = RecursiveGetLocalizedPath (nextParent, restPath);
			
			if (recPath.Length > 0 && recPath [0] == '[')
				return locKey + recPath;
			else
				return locKey + '.' + recPath;
		}
		
		/// <summary>
		/// Always resolves from the root; val is not consulted.
		/// </summary>
		string GetLocalizedPath (Value val, string path)
		{
			string res = RecursiveGetLocalizedPath (root, path);
			return res;
		}
		
		/// <summary>
		/// Returns the cached record if there is one, else builds one from the value currently in
		/// the tree under that id; an id found in neither place throws rather than returning null.
		/// </summary>
		ValueInfo GetValueInfo (int id)
		{
			ValueInfo info = (ValueInfo)infoById [id];
			if (info != null)
				return info;
			Value val = state.GetValue (id);
			if (val != null) {
				string path = state.GetPath (val);
				string localizedPath = GetLocalizedPath (val, path);
				info = new ValueInfo (val, ValueState.Live, path, localizedPath, true);
				infoById.Add (id, info);
				return info;
			}
			throw new DataSetException ("Unknown id");
		}

		/// <summary>
		/// Overwrites dst's contents with src's for the four primitive types; a Modified entry uses
		/// this to roll a value back so that older entries see it as it was.
		/// </summary>
		void TransferValueData (Value src, Value dst) {
			if (src is FloatValue) {
				((FloatValue) dst).Set (((FloatValue) src).Get ());
			}
			if (src is IntegerValue) {
				((IntegerValue) dst).Set (((IntegerValue) src).Get ());
			}
			if (src is StringValue) {
				((StringValue) dst).Set (((StringValue) src).Get ());
			}
			if (src is BooleanValue) {
				((BooleanValue) dst).Set (((BooleanValue) src).Get ());
			}
		}

		/// <summary>
		/// Takes the write lock because replaying the log rewrites values in the tree. The loop
		/// counts down from the last entry, so with three revisions it handles index 2, then 1,
		/// then 0; an entry with no changes is skipped without a paragraph.
		/// </summary>
		protected void EnumerateChanges (IAuditFilter filter)
		{
			using (root.Lock (LockType.WRITE)) {
				if (changeHistory == null)
					return;
				int size = changeHistory.Count;
				while (--size >= 0) {
					DataSet nextEntry = (DataSet) changeHistory [size];
					VectorValue changes = nextEntry.getVector ("changes");
					if (changes.Count == 0)
						continue;
					string fileIdString = nextEntry.getString ("revisionId");
					Guid revisionId = new Guid (fileIdString);
					// A rejected revision still runs through the loop below, because its rollback
					// steps are needed for older revisions to show correct values; only the emit
					// calls are gated.
					bool accepted = filter.Accept (revisionId);
					if (accepted) 
						BeginParagraph (revisionId);
					for(int t = 0; t < changes.Count; t++) {
						DataSet change = (DataSet) changes [t];
						ValueChangeEntryType type = ValueChangeLogger.GetChangeType (change);
						int[] ids = GetChangeIds (change);
						Value oldValue = null;
						if (change.exists ("oldValue")) {
							oldValue = change.getValue ("oldValue");
						}
						for (int i = 0; i < ids.Length; i++) {
							int id = ids [i];
							ValueInfo idInfo = GetValueInfo (id);
							if (idInfo != null) {
							switch (type) {
								case ValueChangeEntryType.Modified:
									if (oldValue == null) {
										throw new DataSetException ("Illegal log format");
									}
									if (accepted && filter.Accept (idInfo.Path))
										EmitAuditChange (idInfo.LocalizedPath, oldValue, idInfo.Value);
									// Rolls back after emitting, so the emit call sees the newer
									// value and older entries see oldValue.
									TransferValueData (oldValue, idInfo.Value);
									break;
								case ValueChangeEntryType.RemovedSpecific:
									// Undoing a removal brings the value back as a clone of its
									// logged content under the same id, so older entries can refer
									// to it as live.
									Value newValue = (Value) oldValue.Clone ();
									newValue.AssignedId = (IntEx) id;
									idInfo.Value = newValue;
									idInfo.State = ValueState.Live;
									if (accepted && filter.Accept (idInfo.Path))
										EmitAuditRemoval (idInfo.LocalizedPath,  oldValue);
									break;
								case ValueChangeEntryType.Added:
									if (accepted && filter.Accept (idInfo.Path))
										EmitAuditAdd (idInfo.LocalizedPath,  idInfo.Value);
									// Before this revision the value did not exist.
									idInfo.State = ValueState.Unborn;
									break;
								case ValueChangeEntryType.HeavilyModified:
									if (accepted && filter.Accept (idInfo.Path)) {
										// Reading newest first, only the first heavily-modified
										// entry for a value gets old and new values; older entries
										// report the path alone.
										if (idInfo.HeavilyModified)
											EmitAuditBigChange (idInfo.LocalizedPath);
										else
											EmitAuditBigChange (idInfo.LocalizedPath, oldValue, idInfo.Value);
									}
									idInfo.HeavilyModified = true;
									break;
								}
							}
						}
					}
					if (accepted)
						EndParagraph ();
				}
			}
		}
		
		/// <summary>
		/// Handles only the newest history entry and applies no revision-level filter, so
		/// BeginParagraph and EndParagraph are always paired when that entry has changes; an empty
		/// or missing history emits nothing.
		/// </summary>
		protected void EnumerateLastChange (IAuditFilter filter)
		{
			using (root.Lock (LockType.READ)) {
				if (changeHistory == null || changeHistory.Count == 0)
					return;
				DataSet nextEntry = (DataSet) changeHistory [changeHistory.Count - 1];
				VectorValue changes = nextEntry.getVector ("changes");
				if (changes.Count == 0)
					return;
				string fileIdString = nextEntry.getString ("revisionId");
				Guid revisionId = new Guid (fileIdString);
				BeginParagraph (revisionId);
				for(int t = 0; t < changes.Count; t++) {
					DataSet change = (DataSet) changes [t];
					ValueChangeEntryType type = ValueChangeLogger.GetChangeType (change);
					int[] ids = GetChangeIds (change);
					Value oldValue = null;
					if (change.exists ("oldValue")) {
						oldValue = change.getValue ("oldValue");
					}
					for (int i = 0; i < ids.Length; i++) {
						int id = ids [i];
						ValueInfo idInfo = GetValueInfo (id);
						if (idInfo == null) {
							throw new DataSetException ("Illegal log format");
						}
						switch (type) {
							case ValueChangeEntryType.Modified:
								if (oldValue == null) {
									throw new DataSetException ("Illegal log format");
								}
								if (filter.Accept (idInfo.Path))
									EmitAuditChange (idInfo.LocalizedPath, oldValue, idInfo.Value);
								TransferValueData (oldValue, idInfo.Value);
								break;
							case ValueChangeEntryType.RemovedSpecific:
								Value newValue = (Value) oldValue.Clone ();
								newValue.AssignedId = (IntEx) id;
								idInfo.Value = newValue;
								idInfo.State = ValueState.Live;
								if (filter.Accept (idInfo.Path))
									EmitAuditRemoval (idInfo.LocalizedPath,  oldValue);
								break;
							case ValueChangeEntryType.Added:
								if (filter.Accept (idInfo.Path))
									EmitAuditAdd (idInfo.LocalizedPath,  idInfo.Value);
								idInfo.State = ValueState.Unborn;
								break;
							case ValueChangeEntryType.HeavilyModified:
								if (filter.Accept (idInfo.Path)) {
									if (idInfo.HeavilyModified)
										EmitAuditBigChange (idInfo.LocalizedPath);
									else
										EmitAuditBigChange (idInfo.LocalizedPath, oldValue, idInfo.Value);
								}
								idInfo.HeavilyModified = true;
								break;
						}
					}
				}
				EndParagraph ();
			}
		}
	}
}
