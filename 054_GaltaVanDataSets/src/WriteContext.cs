/*
 * Tracks which values have been written, and where they sit, while a nested structure is written
 * out. The abstract context says whether values may be streamed ahead and which are already
 * written. Sub contexts pass those questions to their base and build paths only when the base has
 * a listener. Written reports each value with its path to that listener.
 */
using System;

namespace GaltaVan.DataSets {
	public abstract class WriteContext {
		internal IValueWrittenListener valueWrittenListener;

		internal abstract bool MayStreamPreemptively { get; }
		
		internal abstract bool HasValueBeenWritten(Value val);

		internal abstract void FlagValueWritten(Value val);

		/// <summary>
		/// True only when a listener is set; sub contexts check it to decide whether to build
		/// paths.
		/// </summary>
		internal bool TrackPath {
			get {
				return valueWrittenListener != null;
			}
		}

		internal virtual WriteContext CreateSubContext( string key) {
			return new WriteSubContext(this, key);
		}

		internal void NotifyWritten(Value val, string path, GaltaVan.Util.IntEx assignedId) {
			if(valueWrittenListener != null) {
				valueWrittenListener.Written(val, path, assignedId);
			}
		}

		internal virtual void Written(Value val, GaltaVan.Util.IntEx assignedId) {
			// A root context reports values with an empty path.
			string path = "";
			NotifyWritten(val, path, assignedId);
		}

	}

	internal class WriteSubContext : WriteContext {
		WriteContext baseContext;
		string path;

		internal WriteSubContext(WriteContext baseContext, string path) {
			this.baseContext = baseContext;
			this.path = path;
		}

		internal override bool MayStreamPreemptively {
			get {
				return baseContext.MayStreamPreemptively;
			}
		}

		internal override bool HasValueBeenWritten(Value val) {
			return baseContext.HasValueBeenWritten(val);
		}

		internal override void FlagValueWritten(Value val) {
			baseContext.FlagValueWritten(val);
		}

		internal override WriteContext CreateSubContext(string key) {
			if(baseContext == null || baseContext.TrackPath) {
				string newPath;
				// For example, path "a" with key "[2]" gives "a[2]", and path "a" with key "b"
				// gives "a.b".
				if(key.Length > 1 && key[0] == '[') { // Simple array index
					newPath = path + key;
				} else {
					newPath = path + '.' + key;
				}
				return new WriteSubContext(baseContext, newPath);
			}
			if(path == null) { // Don't track path, and no need to create new context
				return this;
			}
			// Don't track path but we need a new context
			return new WriteSubContext(baseContext, null);
		}

		internal override void Written(Value val, GaltaVan.Util.IntEx assignedId) {
			// Reports through the base, so the base's listener gets this context's accumulated
			// path.
			baseContext.NotifyWritten(val, path, assignedId);
		}
	}

	public class PlainWriteContext : WriteContext {
		public readonly static PlainWriteContext WriteContext = new PlainWriteContext();

		public static PlainWriteContext CreateWriteContext(IValueWrittenListener writeListener) {
			PlainWriteContext context = new PlainWriteContext();
			context.valueWrittenListener = writeListener;
			return context;
		}

		/// <summary>
		/// A plain context never streams ahead, so no value counts as already written and flagging
		/// one is refused.
		/// </summary>
		internal override bool MayStreamPreemptively {
			get { return false; }
		}

		internal override bool HasValueBeenWritten(Value val) {
			return false;
		}

		internal override void FlagValueWritten(Value val) {
			throw new InvalidOperationException("Values may not be streamed preemptively in a PlainWriteContext");
		}
	}
}
