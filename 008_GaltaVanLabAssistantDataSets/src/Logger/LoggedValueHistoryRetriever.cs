using System;
using System.Collections;
using GaltaVan.Util;
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.DataSets.Logger {
    /// <summary>
    /// Given a root DataSet (which should contain a 'changeHistory' VectorValue) retrieve the history of a value.
    /// Iterates over each entry in the changeHistory for change entries of or concerning the requested value. This can be an modification to the value
    /// or a to one of it's subelements. If a modification event concerning another value concurred to change the requested value, this value is
    /// also checked for history recursively.
	/// <p>
	/// The result of the LoggedValueHistoryRetriever is a History instance which is used to present a history for a given value.
    /// </summary>
    public class LoggedValueHistoryRetriever {

        /// <summary>
        /// A chronological list of the history entries for the value
        /// </summary>
        public class History {
            /// <summary>
            /// Entries are found newest first, so prepending keeps the list in chronological order.
            /// </summary>
            internal void Prepend(HistoryEntry entry) {
                if (this.history == null) {
                    this.history = new ArrayList();
                }
                this.history.Insert(0, entry);
            }

            ArrayList history;
        }

        /// <summary>
        /// A change event concerning this value.
        /// </summary>
        public class HistoryEntry {
            internal HistoryEntry(ValueChangeEntryType changeType, AbsTime date, Guid guidUser, Value oldValue, Value newValue) {
                this.changeType = changeType;
                this.date = date;
                this.guidUser = guidUser;
                this.oldValue = oldValue;
                this.newValue = newValue;
            }

            ValueChangeEntryType changeType;
            AbsTime date;
            Guid guidUser;
            Value oldValue;
            Value newValue;
        }

        DataSet root;

        public LoggedValueHistoryRetriever(DataSet root) {
            this.root = root;
        }

        private bool IsInIdSet(DataSet changeEntry, int id) {
            // Test if the single id match
            if (changeEntry.exists("id")) {
                int entryId = changeEntry.getRawInteger("id");
                if (entryId == id) {
                    return true;
                }
            }

            // Test if the multiple id-field has a match
            if (changeEntry.exists("ids")) {
                IntegerVectorValue ids = changeEntry.getIntegerVector("ids");
                int m = ids.Count;
                while (--m >= 0) {
                    if (ids[m] == id) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Iterate over the change history and find all changes concerning the target value (or 
        /// one of it's children). The result is an ordered chronological list (History instance)
        /// of HistoryEntries.
        /// </summary>
        public History GetHistory(Value val) {
            // No history vector means there is nothing recorded, so the result is empty.
            if (!this.root.exists("changeHistory")) {
                return new History();
            }


            VectorValue changeHistory = this.root.getVector("changeHistory");

            IntEx id = val.AssignedId;

            // Value has no id: Nothing has ever been stored in the database about it. We're basically done. (Not current state included)
            if (!id.Valid) {
                return new History();
            }
            int idInteger = id.Value;

            Value modelValue = val;

            History res = new History();

            // Iterate over the snapshot history from the most recent entry
            int entryCount = changeHistory.Count;
            // Walks backwards through snapshots and changes so each step's oldValue becomes the
            // model value for the step before it.
            while (--entryCount >= 0) {
                DataSet historyEntry = (DataSet)changeHistory[entryCount];

                VectorValue changes = historyEntry.getVector("changes");

                // Iterate over each change
                int n = changes.Count;
                while (--n >= 0) {
                    DataSet changeEntry = (DataSet)changes[n];

                    if (IsInIdSet(changeEntry, idInteger)) {
                        // Get the user and date information for this change
                        Value oldValue = null;
                        if (changeEntry.exists("oldValue")) {
                            // Will only exist if this change entry alters (or is an addition of) a value contained below
                            // the variable being queried for, not for a change concerning the variable itself
                            oldValue = changeEntry.getValue("oldValue");
                        }

                        // Each snapshot entry must have "timeOfSign" and "guidUser"; a missing or
                        // malformed guid throws here.
                        AbsTime date = AbsTime.FromDouble(historyEntry.getRawTime("timeOfSign"));
                        String stringGuidUser = historyEntry.getString("guidUser");
                        Guid guidUser = new Guid(stringGuidUser);

                        ValueChangeEntryType changeType
                            = ValueChangeLogger.GetChangeType(changeEntry);

						switch(changeType) {
							case ValueChangeEntryType.HeavilyModified:
							case ValueChangeEntryType.Modified:
                            case ValueChangeEntryType.Added: {
                                res.Prepend(new HistoryEntry(changeType, date, guidUser, oldValue, modelValue));
								break;
                            }
							case ValueChangeEntryType.RemovedSpecific:
								// We can't do much with it.
								break;
                        }
                        // Go one step back in the history of the variable
                        // Get the optionally included (because the change concerned the reference above 'variable', not variable itself) historic model value to use in the result
                        modelValue = oldValue;
                    } // if
                } // for each changeEntry
            } // for each history entry


            return res;

        }

        /// <summary>
        /// Static shortcut for getting a history for a value. Not efficient if more than one value needs to be retrieved!
        /// </summary>
        public static History GetHistory(DataSet root, Value val) {
            LoggedValueHistoryRetriever retriever = new LoggedValueHistoryRetriever(root);
            return retriever.GetHistory(val);
        }
    }
}
