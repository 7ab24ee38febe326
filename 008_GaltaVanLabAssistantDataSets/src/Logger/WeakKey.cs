/*
 * Weak hashtable key: it holds its object through a WeakReference and caches the object's hash so
 * the key keeps its bucket after collection. Keys compare by reference identity of their targets.
 * StrongReference can pin the target. TmpWeakKey is a pooled lookup key that compares equal to a
 * WeakKey for the same object, so a lookup needs no new WeakReference. Callers get one from
 * GetTmpKey and Dispose it to return it to the pool.
 */
namespace GaltaVan.LabAssistant.DataSets.Logger
{
	public class WeakKey
	{
        System.WeakReference weakRef;
        object strongRef;
        /// <summary>
        /// Cached at construction; it stays valid after the target is collected, so removal still
        /// finds the entry's bucket.
        /// </summary>
        int hashcode;

        public WeakKey(object obj) {
            weakRef = new System.WeakReference(obj);
            // obj must not be null, because GetHashCode is called on it.
            hashcode = obj.GetHashCode();
        }

        public object Value {
            get {
                return weakRef.Target;
            }
        }

        /// <summary>
        /// Setting true copies the current target into a strong field. If the target is already
        /// gone, the field gets null and this stays false.
        /// </summary>
        public bool StrongReference {
            get {
                return (strongRef != null);

            }
            set {
                if(value)
                    strongRef = Value;
                else
                    strongRef = null;
            }
        }

        /// <summary>
        /// Disposed TmpWeakKey objects waiting for reuse, guarded by locking the list itself.
        /// </summary>
        static System.Collections.ArrayList temporaries = new System.Collections.ArrayList();
        private class TmpWeakKey : DisposableObject {
            object val;

            internal TmpWeakKey() {
            }

            internal object Value {
                get {
                    return val;
                }
                set {
                    val = value;
                }
            }

            /// <summary>
            /// Dropping val lets the key object be collected; the TmpWeakKey goes back to the pool
            /// instead of being freed.
            /// </summary>
            public override void Dispose() {
                lock(temporaries) {
                    val = null;
                    temporaries.Add(this);
                }
            }

            public override int GetHashCode() {
                // Uses the same object hash a WeakKey cached, so both kinds of key fall in the
                // same bucket while that hash stays unchanged.
                return val.GetHashCode();
            }

            public override bool Equals(object obj) {
                if (obj is TmpWeakKey) {
                    TmpWeakKey tmpk = (TmpWeakKey)obj;
                    return tmpk.val == this.val;
                } else if (obj is WeakKey) {
                    WeakKey k = (WeakKey)obj;
                    return k.Value == this.val;
                } else
                    return false;
            } 
        }

        /// <summary>
        /// Pops the most recently returned key, or creates one when the pool is empty; the caller
        /// must Dispose it after the lookup.
        /// </summary>
        public static DisposableObject GetTmpKey(object key) {
            lock(temporaries) {
                if(temporaries.Count > 0) {
                    int i = temporaries.Count - 1;
                    TmpWeakKey tmpr = (TmpWeakKey)temporaries[i];
                    temporaries.RemoveAt(i);
                    tmpr.Value = key;
                    return tmpr;
                } else {
                    TmpWeakKey tmp = new TmpWeakKey();
                    tmp.Value = key;
                    return tmp;
                }
            }
        }


        public override int GetHashCode() {
            return hashcode;
        }

        public override bool Equals(object obj) {
            object thisValue = weakRef.Target;
            // A key whose target was collected equals nothing, not even itself.
            if(thisValue == null)
                return false;

            if (obj is TmpWeakKey) {
                TmpWeakKey tmpk = (TmpWeakKey)obj;
                return tmpk.Value == thisValue;
            } else if (obj is WeakKey) {
                WeakKey k = (WeakKey)obj;
                object val = k.Value;
                return val == thisValue;
            } else
                return false;
        }
	}
}
