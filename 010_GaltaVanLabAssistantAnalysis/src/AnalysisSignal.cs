/*
 * Keeps a list of analysis signals and builds short display names for them. Every change through
 * the list hooks or AddRange rebuilds two pieces of derived state: the dotted path prefix all
 * signals share, and the paths that occur more than once. GetSignalName trims that shared prefix
 * from a signal's path. When the path collides or the signal has an extra name, it then formats
 * the result through a localized resource string. AnalysisSignal is the abstract element type,
 * holding the referenced external value and an optional extra name.
 */
using System;
using System.Collections;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Core;
using GaltaVan.Util;
using GaltaVan.Util.ObjectModel;

namespace GaltaVan.LabAssistant.Analysis
{

	public class AnalysisSignalCollection: System.Collections.CollectionBase {
        private string commonPathStart;
        private string[] paths;
        /// <summary>
        /// Holds each path that appears more than once; a path repeated n times is added n times,
        /// which does not affect the Contains check.
        /// </summary>
        private ArrayList nameCollisions = new ArrayList();
        
		public AnalysisSignalCollection() {}

        // Helper function to the event handlers.
        private void UpdateCommonPathStartAndNameCollisions() {
		    nameCollisions.Clear();        
		    // The buffer is reused and grown to the list capacity only when it is too small, so
		    // entries past Count may be stale; the calls below pass Count to ignore them.
		    if (paths == null || paths.Length < this.Count)
		        paths = new string[this.InnerList.Capacity];
		    for (int i = 0; i < this.Count; i++) {
		        paths[i] = this[i].SignalReference.LocalizedPath;
		    }
            commonPathStart = StringUtilities.GetCommonDotStrStart(paths, this.Count, false);
            
            // Update collision names:
            for (int i = 0; i < this.Count; i++) {
                // A path collides when its first and last positions within the first Count entries
                // differ; for paths x, y, x, both x entries are recorded.
                if (Array.IndexOf(paths, paths[i], 0, this.Count)
                        != Array.LastIndexOf(paths, paths[i], this.Count - 1, this.Count))
                    nameCollisions.Add(paths[i]);
            }
		}

		public AnalysisSignal this[int index] {
		    get { return (AnalysisSignal)this.InnerList[index]; }
		}
		
		public int Add(AnalysisSignal signal) {
            return List.Add(signal);
		}

		/// <summary>
		/// Copies the signals into an array (of AnalysisSignal or a subclass that they all are).
		/// </summary>
		public void CopyTo(Array array, int index) {
		    InnerList.CopyTo(array, index);
		}
						
		/// <summary>
		/// Every insert through List, which is how Add reaches the list, is type-checked here.
		/// </summary>
		protected override void OnInsert(int index, object value) {
            if (!(value is AnalysisSignal))
                throw new System.ArgumentException("Wrong type");
        }
        protected override void OnInsertComplete(int index, object value) {
            UpdateCommonPathStartAndNameCollisions();
        }
        protected override void OnRemoveComplete(int index, object value) {
            UpdateCommonPathStartAndNameCollisions();
        }
        /// <summary>
        /// Clearing skips the rebuild and resets the derived state directly to no prefix and no
        /// collisions.
        /// </summary>
        protected override void OnClearComplete() {
            commonPathStart = "";
            nameCollisions.Clear();
        }

		/// <summary>
		/// Adds through InnerList, which does not run the insert hooks, so the prefix and
		/// collisions are rebuilt once after all items rather than per item.
		/// </summary>
		public void AddRange(AnalysisSignal[] signals) {
		    for (int i = 0; i < signals.Length; i++) {
		        this.InnerList.Add(signals[i]);			    
			}
            UpdateCommonPathStartAndNameCollisions();
		}
		
		public void AddRange(AnalysisSignalCollection signals) {
		    for (int i = 0; i < signals.Count; i++) {
			    this.InnerList.Add(signals[i]);
			}
            UpdateCommonPathStartAndNameCollisions();
		}
		
		public string GetSignalName(
			AnalysisSignal signal, bool includeSourceOnCollision)
		{
		    if (signal == null)
		        return "";
		        
		    string name = signal.SignalReference.LocalizedPath;
		    bool collision = nameCollisions.Contains(
                signal.SignalReference.LocalizedPath);
            
            
            // Removes the shared prefix plus the one separator character after it; with a common
            // start of "a.b" (3 characters), "a.b.x" becomes "x".
            if (commonPathStart.Length > 0)
                name = name.Substring(commonPathStart.Length+1);
            
            string messageId = null;
            // A colliding path uses the full form when an extra name exists and the no-column form
            // otherwise; a unique path uses the no-source form only with an extra name, and is
            // otherwise returned as the trimmed path.
            if (collision) {
                if (signal.AdditionalName != null
                    && signal.AdditionalName.Length > 0)
				{
					messageId = "analysis_signalNameFull";
                } else {
                    messageId = "analysis_signalNameNoColumn";
                }

            } else if (signal.AdditionalName != null
                && signal.AdditionalName.Length > 0)
			{
                messageId = "analysis_signalNameNoSource";
			}
            if (messageId != null) {
		        // Format arguments are, in order, the trimmed name, the extra name and the root
		        // name of the referenced value.
		        name = string.Format(LabAssistantResources.GetDefaultString(messageId),
		            name, signal.AdditionalName, signal.SignalReference.RootValue.RootName);
            }
            return name;
		}
		
		public string GetSignalName(AnalysisSignal signal)
		{
			return GetSignalName(signal, true);		
		}
		
		public AnalysisSignal[] ToArray() {
		  return (AnalysisSignal[])InnerList.ToArray(typeof(AnalysisSignal));
		}
	}
	
	/// <summary>
	/// Subclasses decide signal identity through SameSignal and copying through Clone.
	/// </summary>
	public abstract class AnalysisSignal: ICloneable {
        private ExternalValue signalReference;
        private string additionalName;

        public abstract bool SameSignal(AnalysisSignal other);
        public abstract object Clone();

        protected AnalysisSignal(AnalysisSignal other) {
		    this.signalReference = other.signalReference;
		    this.additionalName = other.additionalName;
		}			

        protected AnalysisSignal(ExternalValue signalReference, string additionalName) {
            this.signalReference = signalReference;
            this.additionalName = additionalName;
        }

        /// <summary>
        /// Leaves the extra name null, which GetSignalName treats the same as an empty one.
        /// </summary>
        protected AnalysisSignal(ExternalValue signalReference) {
            this.signalReference = signalReference;
        }
        
        public ExternalValue SignalReference {
            get { return signalReference; }
        }

        public string AdditionalName {
            get { return additionalName; }
        }
	}
}
