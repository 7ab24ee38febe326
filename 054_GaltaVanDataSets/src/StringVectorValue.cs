/*
 * Stores a growable list of strings, nulls included, as a dataset Value and exposes it through
 * both the generic and non-generic list interfaces. The public readers take
 * OptLockReadNonRecursive, and the public mutators take OptLockWriteNonRecursive and call
 * flagModified, so access is coordinated by the Value base class. writeData serializes the
 * elements as a block of quoted strings with the bare token undefined for null, and readData
 * parses the same layout back. The nested StringVectorType names the type for the DataTypeManager
 * and builds instances from a stream, while the Enumerator holds one lock for a whole enumeration.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GaltaVan.Util;

namespace GaltaVan.DataSets
{
	/// <summary>A string vector value contains a vector of strings. It uses the
	/// GaltaVan.Util.StringVector implement to store its values.
	/// </summary>
    [Serializable]
    public class StringVectorValue : Value, IList, IList<string>
    {
        /// <summary>
        /// Reads the owner's StringVector directly rather than through the indexer, so instead of
        /// locking per element it holds a single lock from the first MoveNext until Reset or
        /// Dispose.
        /// </summary>
        private class Enumerator : IEnumerator<string>, IEnumerator, IDisposable
        {
            private StringVectorValue owner;
            private AcquiredLock acquiredLock;
            private string current;
            /// <summary>
            /// A value of -1 means enumeration has not started; MoveNext uses it to decide when to
            /// take the lock.
            /// </summary>
            private int index = -1;
            private bool hasCurrent;

            internal Enumerator(StringVectorValue owner)
            {
                this.owner = owner;
            }

            public bool MoveNext()
            {
                // Only the first call after construction or Reset takes the lock, so later
                // MoveNext calls do not lock again.
                if (index < 0)
                {
                    acquiredLock = owner.lockNonRecursive(1);
                }

                ++index;
                // Count is reread on each step while the lock is held. Example: with two elements,
                // the third call raises index to 2, hasCurrent becomes false and current is
                // cleared.
                hasCurrent = index < owner.stringVector.Count;
                if (hasCurrent)
                {
                    current = owner.stringVector[index];
                }
                else
                {
                    current = null;
                }

                // Null elements are enumerated; only the end of the vector stops enumeration.
                return hasCurrent;
            }

            /// <summary>
            /// Releases the lock and rewinds to before the first element, so the next MoveNext
            /// takes the lock again and starts over at index 0.
            /// </summary>
            public void Reset()
            {
                if (acquiredLock != null)
                {
                    acquiredLock.Unlock();
                }
                index = -1;
                hasCurrent = false;
            }

            object IEnumerator.Current
            {
                get
                {
                    // Reading Current before the first MoveNext, or after MoveNext has returned
                    // false, throws.
                    if (!hasCurrent)
                    {
                        throw new InvalidOperationException("Tried to get value outside of enumerator");
                    }

                    return current;
                }
            }

            public string Current
            {
                get
                {
                    if (!hasCurrent)
                    {
                        throw new InvalidOperationException("Tried to get value outside of enumerator");
                    }

                    return current;
                }
            }

            /// <summary>
            /// foreach calls Dispose, which releases the lock taken by MoveNext; code that drives
            /// the enumerator by hand has to dispose it as well, or the lock stays held.
            /// </summary>
            public void Dispose()
            {
                if (acquiredLock != null)
                {
                    acquiredLock.Unlock();
                }
                GC.SuppressFinalize(this);
            }
        }

		private StringVector stringVector = new StringVector();

		/// <summary>
		/// Copies the array elements in order, nulls included; a null array throws at data.Length.
		/// </summary>
		public StringVectorValue(String[] data) : base(stringVecType)
		{
			for (int i = 0; i < data.Length; ++i)
			{
				stringVector.Add(data[i]);
			}
		}

		public StringVectorValue(StringVector srcVector) : base(stringVecType)
		{
			// i holds srcVector.Count, read once, so j runs from 0 to Count - 1 and the elements
			// are appended in their original order.
			for (int i = srcVector.Count, j = 0; i > j; ++j)
			{
				stringVector.Add(srcVector[j]);
			}
		}

		/// <summary>
		/// Called only by StringVectorType.readValue; it passes the stream to the base constructor
		/// and then calls read to fill the vector.
		/// </summary>
		private StringVectorValue(DatasetInputStream input, CreationContext context) : base(stringVecType, input, context)
		{
			read(input, context);
		}

        public StringVectorValue() : base(stringVecType)
        {
        }

		/// <summary>
		/// Used by cloneMe; it copies src.stringVector element by element without going through
		/// src's lock-taking members.
		/// </summary>
		protected StringVectorValue(StringVectorValue src) : base(src)
		{
			StringVector srcList = src.stringVector;
			// Using foreach syntax with enum will not work, since this
			// will cause a lock to be taken which can cause
			// deadlock.
			for (int i = srcList.Count, j = 0; i > j; ++j)
			{
				stringVector.Add(srcList[j]);
			}
		}

        public class StringVectorType : DataType
        {
            internal StringVectorType() : base("string[]", 34)
            {
            }

            /// <summary>
            /// Lets derived types supply their own type name and base type instead of the fixed
            /// pair used by the internal constructor.
            /// </summary>
            protected StringVectorType(String name, int baseType)
                : base(name, baseType)
            {
            }

            /// <summary>Called by Heritage.writeTo when it encounters a
            /// syperclass instance of this type.
            /// 
            /// </summary>
            internal override void WriteTo(DatasetOutputStream output)
            {
                // Heritage entries for this type are written as the token string followed by an
                // empty argument block.
                output.writeToken("string");
                output.beginBlock(4); // argument list
                output.endBlock(4);
            }

            protected internal override Value readValue(DatasetInputStream input, CreationContext context)
            {
                return new StringVectorValue(input, context);
            }
        }
        /// <summary>
        /// The single shared type instance, passed to every non-copy constructor's base call and
        /// registered by registerType.
        /// </summary>
        private static readonly StringVectorType stringVecType = new StringVectorType();
		
		/// <summary>Register the StringVectorValue type with the DataTypeManager.
		/// </summary>
		public static void  registerType()
		{
			DataTypeManager.register(stringVecType);
		}

        protected override void beginWriteLock()
        {
            base.beginWriteLock();
            // Clears hasBeenModified after the base write lock has begun, so the flag starts false
            // for each write lock; the mutators below call flagModified inside their own write
            // locks.
            hasBeenModified = false;
        }

        /// <summary>Called by the Value.write methods after heritage data has
        /// been written.
        /// </summary>
        /// <param name="output">
        /// The output stream to write the value to.
        /// </param>
        protected override void writeData(DatasetOutputStream output, WriteContext writeContext)
        {
            // Example: the vector {"a", null} is written as block 1 open, a space, "a" quoted
            // inside block 8, a comma, a space, the token undefined, a space, then block 1 close;
            // the last element gets no comma.
            int count = stringVector.Count;
            output.beginBlock(1);
            output.space();

            for (int i = 0; i < count; ++i)
            {
                String data = stringVector[i];
                // Null has no quoted form, so it is written as the bare token undefined, which
                // readData maps back to null.
                if (data != null)
                {
                    output.beginBlock(8);
                    output.writeQuote(data);
                    output.endBlock(8);
                }
                else
                {
                    output.writeToken("undefined");
                }

                if ((i + 1) < count)
                {
                    output.writeDecoration(",");
                }

                output.space();
            }

            output.endBlock(1);
        }

        protected override void readData(DatasetInputStream input, ReadContext readContext)
        {
            input.expectBlockBegin(1);

            // Reads elements until peekBlockEnd(1) reports 1; an empty vector writes no elements,
            // so for it the loop body never runs.
            while (input.peekBlockEnd(1) != 1)
            {
                String s;

                // undefined is tested first because a null element is written as that bare token
                // rather than as a quoted block.
                if (input.matchAndEat("undefined"))
                {
                    s = null;
                }
                else
                {
                    input.expectBlockBegin(8);

                    s = input.readQuote();

                    input.expectBlockEnd(8);
                }

                stringVector.Add(s);
                // Skips the comma that writeData places between elements; the last element has
                // none after it.
                input.ignoreDecoration(",");
            }

            input.expectBlockEnd(1);
        }

        #region ICollection<string> members
        /// <summary>Returns the number of elements in this vector.
        /// </summary>
        public int Count
        {
            get
            {
                int returnValue;
                // The count is taken under the read lock, but it can change once the using block
                // releases that lock.
                using (AcquiredLock acquiredLock = OptLockReadNonRecursive(true))
                {
                    returnValue = stringVector.Count;
                }

                return returnValue;
            }
        }

        public object SyncRoot
        {
            get
            {
                return this;
            }
        }

        public bool IsSynchronized
        {
            get
            {
                return false;
            }
        }

        public bool IsFixedSize
        {
            get
            {
                return false;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

        /// <summary>Checks whether the vector contains the specified value.</summary>
        public bool Contains(string item)
        {
            bool retVal;
            using (OptLockReadNonRecursive(true))
            {
                retVal = stringVector.Contains(item);
            }

            return retVal;
        }

        bool IList.Contains(object item)
        {
            // A non-string argument makes the cast throw InvalidCastException; a null argument
            // passes through as a null string.
            return Contains((string)item);
        }

        public int IndexOf(string item)
        {
            int retVal;
            using (OptLockReadNonRecursive(true))
            {
                // Returns the result of StringVector.IndexOf unchanged, taken under the read lock.
                retVal = stringVector.IndexOf(item);
            }

            return retVal;
        }

        int IList.IndexOf(object item)
        {
            return IndexOf((string)item);
        }

        /// <summary>
        /// Like the other mutators, Clear takes the write lock and flags the value modified.
        /// </summary>
        public void Clear()
        {
            using (OptLockWriteNonRecursive(true))
            {
                flagModified();
                stringVector.Clear();
            }
        }
        #endregion

        #region IList<string> members
        /// <summary>Gets the element value at position index of the vector.
        /// The element must exist.
        /// </summary>
        public string this[int index]
        {
            get
            {
                string result;
                using (OptLockReadNonRecursive(true))
                {
                    result = stringVector[index];
                }

                return result;
            }
            set
            {
                // The setter goes through setElementAt with AbsTime.Undefined, so it takes the
                // write lock and flags the value modified.
                setElementAt(value, index, AbsTime.Undefined);
            }
        }

        object IList.this[int index]
        {
            get
            {
                // Delegates to the typed indexer, so the same locks apply; setting a value that is
                // not a string throws on the cast.
                return this[index];
            }
            set
            {
                this[index] = (string)value;
            }
        }

        /// <summary>Sets the element at position index of the vector to value.
        /// </summary>
        public void setElementAt(string value, int index, AbsTime time)
        {
            using (OptLockWriteNonRecursive(true))
            {
                // flagModified runs before the store, so an index that makes the store throw still
                // leaves the value flagged modified.
                flagModified();

                stringVector[index] = value;
            }
        }

        /// <summary>Inserts a value at index position index. Nothing
        /// is returned. The values in the vector are shifted one
        /// index to the right.
        /// </summary>
        public void Insert(int index, AbsTime time, string value)
        {
            using (OptLockWriteNonRecursive(true))
            {
                flagModified();

                // Elements from index onward move up one position; for example, inserting "x" at 1
                // into {"a", "b"} gives {"a", "x", "b"}.
                stringVector.Insert(index, value);
            }
        }

        /// <summary>Insert an element at the given index.</summary>
        public void Insert(int index, string value)
        {
            Insert(index, AbsTime.Undefined, value);
        }

        void IList.Insert(int index, object value)
        {
            Insert(index, AbsTime.Undefined, (string)value);
        }

        /// <summary>Adds an element at the end of the vector.</summary>
        public int Add(string value, AbsTime time)
        {
            int returnValue;
            using (OptLockWriteNonRecursive(true))
            {
                flagModified();

                // Passes on the int returned by StringVector.Add, which IList.Add and the typed
                // Add overloads hand back to their callers.
                returnValue = stringVector.Add(value);
            }

            return returnValue;
        }


        public void AddRange(string[] value)
        {
            using (OptLockWriteNonRecursive(true))
            {
                // One lock and one flagModified cover the whole array; an empty array still flags
                // the value modified, and a null array throws inside the lock.
                flagModified();
                for (int i = 0; i < value.Length; ++i)
                {
                    stringVector.Add(value[i]);
                }
            }
        }

        /// <summary>Appends an element to the end of the vector.</summary>
        public int Add(string value)
        {
            return Add(value, AbsTime.Undefined);
        }

        int IList.Add(object value)
        {
            return Add((string)value, AbsTime.Undefined);
        }

        void ICollection<string>.Add(string value)
        {
            // ICollection<string>.Add returns nothing, so the int from Add is dropped.
            Add(value, AbsTime.Undefined);
        }

        /// <summary>Removes an element at the specified position.
        /// </summary>
        public void RemoveAt(int index, AbsTime time)
        {
            using (OptLockWriteNonRecursive(true))
            {
                flagModified();
                stringVector.RemoveAt(index);
            }
        }

        /// <summary>Removes an element at the specified position.
        /// </summary>
        public void RemoveAt(int index)
        {
            RemoveAt(index, AbsTime.Undefined);
        }

        /// <summary>Removes the value of the element.
        /// </summary>
        public void Remove(string item, AbsTime time)
        {
            using (OptLockWriteNonRecursive(true))
            {
                // flagModified runs even when item is absent and nothing is removed.
                flagModified();

                stringVector.Remove(item);
            }
        }

        /// <summary>Removes the value of the element.
        /// </summary>
        public void Remove(string item)
        {
            Remove(item, AbsTime.Undefined);
        }

        void IList.Remove(object item)
        {
            Remove((string)item, AbsTime.Undefined);
        }

        bool ICollection<string>.Remove(string item)
        {
            // Contains and Remove each take their own lock; the returned bool reports whether
            // Contains found the item.
            if (Contains(item))
            {
                Remove(item, AbsTime.Undefined);
                return true;
            }
            return false;
        }

        #endregion

        #region IEnumerable implementations
        IEnumerator IEnumerable.GetEnumerator()
        {
            // Both GetEnumerator methods return a fresh Enumerator, which takes no lock until its
            // first MoveNext.
            return new Enumerator(this);
        }

        #endregion

        public void CopyTo(string[] dest)
        {
            using (OptLockReadNonRecursive(true))
            {
                // The copy runs while the read lock is held, the same lock the other public
                // readers take.
                stringVector.CopyTo(dest);
            }
        }

        /// <summary>
        /// The copy starts at the given destination index.
        /// </summary>
        void ICollection.CopyTo(Array dest, int index)
        {
            // The non-generic ICollection.CopyTo of StringVector is used so that the destination
            // can be any Array, filled from index.
            using (OptLockReadNonRecursive(true))
            {
                ((ICollection)stringVector).CopyTo(dest, index);
            }
        }

        protected override Value cloneMe()
        {
            // Builds the clone through the protected copy constructor.
            return new StringVectorValue(this);
        }

        #region ICollection<string> Members

        /// <summary>
        /// As above, copying starts at arrayIndex.
        /// </summary>
        public void CopyTo(string[] array, int arrayIndex)
        {
            // Uses the same ICollection cast as the non-generic CopyTo, so arrayIndex sets where
            // the first copied element goes.
            using (OptLockReadNonRecursive(true))
            {
                ((ICollection)stringVector).CopyTo(array, arrayIndex);
            }
        }

        #endregion

        #region IEnumerable<string> Members

        public IEnumerator<string> GetEnumerator()
        {
            return new Enumerator(this);
        }

        #endregion
    }
}
