using System;
using System.Collections;
using GaltaVan.Util;

namespace GaltaVan.DataSets
{
	/// <summary>An integer vector contains a vector of integers. It uses the
	/// GaltaVan.Util.IntVector implement to store its values.
	/// 
	/// Optionally it also contains a dictionary relating each integer to a string. 
	/// You should not use this capability directly: use the TableValue.getEnum
	/// and TableValue.getEnums methods to access the enums and the DataModifier
	/// classes EnumSetter, EnumSetter2 and EnumStripper to manipulate the integers
	/// and enums of TableValues.
	/// </summary>
    [Serializable]
    public class IntegerVectorValue : Value
    {
        /// <summary>
        /// Cached parse of the "enums" string of the info data set; null means there are no enums.
        /// </summary>
        private EnumConstant[] enumConstants;
        private bool areEnumsUpToDate = false;
        // these are used to cache enums

        // the actual contents of the vector -- there is probably room for optimization
        // by making our own class.
        private IntVector intVector = new IntVector();

        public IntegerVectorValue(int[] data)
            : base(type)
        {
            for (int i = 0; i < data.Length; ++i)
            {
                intVector.Add(data[i]);
            }
        }

        // copies the given vector
        public IntegerVectorValue(IntVector srcVector)
            : base(type)
        {
            // Copies by index instead of enumerating, so no lock is taken on the source.
            for (int i = srcVector.Count, j = 0; i > j; ++j)
            {
                intVector.Add(srcVector[j]);
            }
        }

        protected IntegerVectorValue(DatasetInputStream input, CreationContext context)
            : base(type, input, context)
        {
            read(input, context);
        }

        public IntegerVectorValue() : base(type)
        {
        }

        protected IntegerVectorValue(IntegerVectorValue src) : base(src)
		{
			IntVector srcList = src.intVector;
			// Using foreach syntax with enum will not work, since this
			// will cause a lock to be taken which can cause
			// deadlock.
			for (int i = srcList.Count, j = 0; i > j; ++j)
			{
				intVector.Add(srcList[j]);
			}
        }

        public class IntegerVectorType : DataType
        {
            internal IntegerVectorType() : base("int[]", 32)
            {
            }

            public IntegerVectorType(String name, int baseType) : base(name, baseType)
            {
            }

            /// <summary>Called by Heritage.writeTo when it encounters a
            /// syperclass instance of this type.
            /// 
            /// </summary>
            internal override void WriteTo(DatasetOutputStream output)
            {
                output.writeToken("int");
                output.beginBlock(4); // argument list
                output.endBlock(4);
            }

            protected internal override Value readValue(DatasetInputStream input, CreationContext context)
            {
                return new IntegerVectorValue(input, context);
            }
        }
        private static readonly IntegerVectorType type = new IntegerVectorType();
		
		/// <summary>Register the IntegerVectorValue type with the DataTypeManager.
		/// </summary>
		public static void  registerType()
		{
			DataTypeManager.register(type);
		}

        /// <summary>
        /// Each write lock starts with a clear modified flag, which the mutators then set.
        /// </summary>
        protected override void beginWriteLock()
        {
            base.beginWriteLock();
            hasBeenModified = false;
        }

        /// <summary>Called by the Value.write methods after heritage data has
        /// been written.
        /// 
        /// </summary>
        /// <param name="output">
        /// The output stream to write the value to.
        /// </param>
        protected override void writeData(DatasetOutputStream output, WriteContext writeContext)
        {
            // Writes "{ 1, 2, 3 }"-style output: a comma between elements but not after the last.
            int count = intVector.Count;
            output.beginBlock(1);
            output.space();

            for (int i = 0; i < count; ++i)
            {
                output.writeInt32(intVector[i]);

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

            // Reads until the closing block, accepting an optional comma after every element.
            while (input.peekBlockEnd(1) != 1)
            {
                int v = input.readInt();
                intVector.Add(v);
                input.ignoreDecoration(",");
            }

            input.expectBlockEnd(1);
        }

		#region ICollection properties
		/// <summary>Returns the number of elements in this vector.  The
		/// getMaximumIndex method in the TableValue class may be preferable to using
		/// Count.
		/// When no read lock is already taken by the current thread
		/// then the size is the count for the latest update and not
		/// updates that may be queued.
		/// </summary>
		/// <seealso cref="TableValue.getMaximumIndex()">
		/// </seealso>
		public int Count
		{
            get
            {
			    int returnValue;
                // The read lock keeps Count consistent with concurrent writers.
                using (AcquiredLock acquiredLock = OptLockReadNonRecursive(true))
                {
                    returnValue = intVector.Count;
                }

                return returnValue;
            }
	    }
	    #endregion

		#region IList members
		/// <summary>Gets the element value at position index of the vector.
		/// A read lock is acquired unless this thread currently
		/// has the write lock.
		/// The element must exist.
		/// </summary>
		public int this[int index]
		{
			get
			{
				int returnValue;

                using (AcquiredLock acquiredLock = OptLockReadNonRecursive(true))
                {
                    returnValue = intVector[index];
                }

                return returnValue;
			}
			set
			{
				setElementAt(value, index, AbsTime.Undefined);
			}
		}

		/// <summary>Sets the element at position index of the vector to value.
		/// </summary>
		public void  setElementAt(int value, int index, AbsTime time)
		{
            using (OptLockWriteNonRecursive(true))
			{
				flagModified();

				intVector[index] = value;
			}
		}

		/// <summary>Inserts a value at index position index. Nothing
		/// is returned. The values in the vector are shifted one
		/// index to the right.
		/// </summary>
		public void  Insert(int index, AbsTime time, int value)
		{
            using (OptLockWriteNonRecursive(true))
			{
				flagModified();

				intVector.Insert(index, value);
			}
		}

		/// <summary>Insert an element at the given index.</summary>
		public void  Insert(int index, int value)
		{
			Insert(index, AbsTime.Undefined, value);
		}

		/// <summary>Adds an element at the end of the vector. </summary>
		public void  Add(int value, AbsTime time)
		{
            using (OptLockWriteNonRecursive(true))
			{
				flagModified();

				intVector.Add(value);
			}
		}


		/// <summary>Appends an element to the end of the vector. </summary>
		public void  Add(int value)
		{
			Add(value, AbsTime.Undefined);
		}

		private void RemoveAt(int index, AbsTime time, bool autolock)
		{
            using (OptLockWriteNonRecursive(autolock))
			{
				flagModified();

				intVector.RemoveAt(index);
			}
		}

        /// <summary>Removes an element at the specified position.
		/// </summary>
		public void  RemoveAt(int index, AbsTime time)
		{
		    RemoveAt(index, time, true);
		}

		/// <summary>Removes an element at the specified position.
		/// </summary>
		public void  RemoveAt(int index)
		{
			RemoveAt(index, AbsTime.Undefined);
		}

		/// <summary>Removes the value of the element.
		/// </summary>
		public void Remove(int value)
		{
			// Like the other mutators, this flags the value modified.
			using (OptLockWriteNonRecursive(true))
			{
				flagModified();

				intVector.Remove(value);
			}
		}

		/// <summary>Removes all elements.
		/// </summary>
		public void Clear()
		{
            using (AcquiredLock acquiredLock = OptLockWriteNonRecursive(true))
            {
                // Don't set hasBeenModified here (it will be called in RemoveAt).
				for (int i = Count; (--i) >= 0; )
				{
                    RemoveAt(i, AbsTime.Undefined, false);
				}
			}
		}

		/// <summary>Checks whether the vector contains the specified value. </summary>
		public bool Contains(int value)
		{
			using (OptLockReadNonRecursive(true))
			{
				return intVector.Contains(value);
			}
		}

		/// <summary>Copies the complete vector into an array.
		/// The user must ensure that adequate room has total been
		/// allocated in the array. The array must be at least
		/// as big as the value of the Count property.
		/// </summary>
		/// <param name="dest"> The destination array.
		/// </param>

		public void CopyTo(int[] dest)
		{
			using (OptLockReadNonRecursive(true))
			{
				intVector.CopyTo(dest);
			}
		}

		/// <summary>
		/// Converts the complete vector into an int array.
		/// </summary>
		/// <returns>A new int array containing the elements of this vector.</returns>
		public int[] toIntArray()
		{
			// Reads without a lock, so a concurrent writer can change the size between the count
			// and the copy.
			int size = intVector.Count;

			int[] intList = new int[size];
			for (int i = 0; i < size; ++i)
			{
				intList[i] = intVector[i];
			}

			return intList;
		}

		#endregion
		#region enums handling
		
		private void  updateEnums()
		{
			// Locks the instance so the cache and its flag change together.
			lock (this)
			{
				enumConstants = null;
				
				DataSet info = getInfo();
				
				if (info == null)
				{
					areEnumsUpToDate = true;
					return ;
				}
				
				// read the info in a single lock since otherwise
				// two read locks will be required
				AcquiredLock readLock = info.Lock(1);
				
				try
				{
					String enums = info.getString("enums");
					
					// No enums string leaves enumConstants null, and the finally block still marks
					// the cache as current.
					if (enums == null)
					{
						return ;
					}
					
					System.Collections.ArrayList enumList = new System.Collections.ArrayList();
					
					// Parses "name=value,name=value", e.g. "a=1,b=2" gives ("a",1) and ("b",2); a
					// non-number value throws and leaves the cache null.
					while (true)
					{
						int sidx = enums.IndexOf('=');
						// A name must be non-empty: "=1" is rejected.
						if (sidx <= 0 && enums.Length > 0)
						{
							throw new DataSetException("Malformed enums");
						}
						
						String enumStr = enums.Substring(0, (sidx) - (0));
						enums = enums.Substring(sidx + 1, enums.Length - (sidx + 1));
						
						int vidx = enums.IndexOf(',');
						
						if (vidx < 0)
						{
							vidx = enums.Length;
						}
						
						int enumConstant = System.Int32.Parse(enums.Substring(0, (vidx) - (0)));
						// will throw an exception if invalid
						
						EnumConstant constant = new EnumConstant(enumConstant, enumStr);
						enumList.Add(constant);
						
						if (vidx >= enums.Length)
						{
							break;
						}
						
						enums = enums.Substring(vidx + 1, enums.Length - (vidx + 1));
					}
					
					EnumConstant[] constants = new EnumConstant[enumList.Count];
					for (int i = 0; i < enumList.Count; ++i)
					{
						constants[i] = (EnumConstant) enumList[i];
					}
					
					enumConstants = constants;
				}
				catch (Exception e)
				{
					GaltaVan.Util.Unexpected.exception(e);
				}
				finally
				{
					readLock.Unlock();
					// Set even after a failure, so a malformed string is not reparsed on every
					// call.
					areEnumsUpToDate = true;
				}
			}
		}
		
		public bool hasEnums()
		{
			if (!areEnumsUpToDate)
			{
				updateEnums();
			}
			return enumConstants != null;
		}
		
		/// <summary>Returns the array of enums or null if the this does not have any
		/// enums.
		/// <p>
		/// Use the TableValue.getEnums methods in new code.
		/// </summary>
		public EnumConstant[] getEnums()
		{
			if (!areEnumsUpToDate)
			{
				updateEnums();
			}
			
			return enumConstants;
		}
		
		/// <summary>Adds an enum to the integer vector. This method does not check
		/// if the enum already exists, duplicated enums are allowed.
		/// </summary>
		public void  addEnum(EnumConstant enumConstant)
		{
			lock (this)
			{
				if (!areEnumsUpToDate)
				{
					updateEnums();
				}
				
				DataSet info = null;
				
				// The first enum creates the info data set with an empty enums string.
				if (enumConstants == null)
				{
					enumConstants = new EnumConstant[0];
					info = createInfo();
					info.setString("enums", ""); // will allocate dataset if needed
				}
				
				// True when the list was empty, so no leading comma is written before the first
				// entry.
				bool secondEnum = enumConstants.Length == 0;
				enumConstants = GaltaVan.Util.ArrayUtilities.Add(enumConstants, enumConstant);
				info = createInfo();
				
				AcquiredLock readLock = info.Lock(1);
				
				try
				{
					String enums = info.getString("enums");
					
					System.Text.StringBuilder result = new System.Text.StringBuilder();
					result.Append(enums);
					
					if (!secondEnum)
					{
						result.Append(',');
					}
					
					result.Append(enumConstant.str);
					result.Append('=');
					result.Append(enumConstant.constant);
					
					info.setString("enums", result.ToString());
				}
				catch (DataSetException e)
				{
					Unexpected.exception(e);
				}
				finally
				{
					readLock.Unlock();
				}
			}
		}
		
		/// <summary>Convenience method for addEnum(EnumConstant enumConstant). It calls:
		/// <code>addEnum(new EnumConstant(constant, str));</code>
		/// </summary>
		public void  addEnum(int constant, String str)
		{
			addEnum(new EnumConstant(constant, str));
		}
		#endregion

        protected override Value cloneMe()
        {
            return new IntegerVectorValue(this);
        }
	}
}
