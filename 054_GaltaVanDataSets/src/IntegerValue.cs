/*
 * Holds an integer data value as a CInteger, where null means undefined, and reads and changes it
 * under the base Value optimistic locks. Instances share one IntegerType named "int", which
 * registerType hands to DataTypeManager so a stream can recreate values through
 * IntegerType.readValue. The value can also carry enum constants, kept in the "enums" string of
 * its info DataSet as comma-separated name=number pairs. updateEnums parses that string lazily
 * into a cached array, and addEnum appends to both the array and the string.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Text;

using GaltaVan.Util;

namespace GaltaVan.DataSets
{
    [Serializable]
    public class IntegerValue : Value
    {
        #region types

        public class IntegerType : DataType
        {
            internal IntegerType()
                : base("int", 16)
            {
            }

            public IntegerType(String name, int baseType)
                : base(name, baseType)
            {
            }

            /// <summary>
            /// Used when reading this type from a stream; it delegates to the protected stream
            /// constructor.
            /// </summary>
            protected internal override Value readValue(DatasetInputStream input, CreationContext context)
            {
                return new IntegerValue(input, context);
            }
        }

        #endregion

        #region data

        /// <summary>
        /// A single shared descriptor, passed to the base by every constructor except the DataType
        /// and copy ones.
        /// </summary>
        static private readonly IntegerType type = new IntegerType();

        protected CInteger data;

        #endregion

        #region methods

        public IntegerValue(CInteger value)
            : base(type)
        {
            this.RecursiveChange = false;
            this.data = value;
        }

        public IntegerValue(int value)
            : this(new CInteger(value))
        {
        }

        public IntegerValue(CInteger value, Heritage heritage)
            : this(value)
        {
            setHeritage(heritage);
        }

        /// <summary>
        /// Base construction runs first, then RecursiveChange is cleared before read fills the
        /// value from the stream.
        /// </summary>
        protected IntegerValue(DatasetInputStream input, CreationContext context)
            : base(type, input, context)
        {
            this.RecursiveChange = false;
            read(input, context);
        }

        protected IntegerValue()
            : base(type)
        {
            this.RecursiveChange = false;
        }

        /// <summary>
        /// Here the parameter named type hides the static field, so the caller's DataType is the
        /// one passed to the base.
        /// </summary>
        protected IntegerValue(CInteger value, DataType type)
            : base(type)
        {
            this.RecursiveChange = false;
            this.data = value;
        }

        /// <summary>
        /// Copies the data field directly; the enum cache fields are not copied, so the copy parses
        /// its enums again on first use.
        /// </summary>
        protected IntegerValue(IntegerValue src)
            : base(src)
        {
            this.RecursiveChange = false;
            this.data = src.data;
        }

        static public void registerType()
        {
            DataTypeManager.register(type);
        }

        protected override bool NeedsChangeConfirmation
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Clearing the flag after the base lock is taken makes hasBeenModified report only
        /// flagModified calls made during the current write lock, such as the one in Set.
        /// </summary>
        protected override void beginWriteLock()
        {
            base.beginWriteLock();
            this.hasBeenModified = false;
        }

        protected override void writeData(DatasetOutputStream output,
                WriteContext writeContext)
        {
            output.writeInteger(data);
        }

        protected override void readData(DatasetInputStream input, ReadContext readContext)
        {
            this.data = input.readInteger();
        }

        /// <summary>
        /// Reads inside a non-recursive optimistic read lock and may return null for an undefined
        /// value, which callers must check, as GetRaw does.
        /// </summary>
        public new CInteger Get()
        {
            CInteger rc;
			using(OptLockReadNonRecursive(true))
			{
				rc = data;
			}
            return rc;
        }

        public int GetRaw()
        {
            CInteger val = this.Get();
            // An undefined value has no int form, so it is reported as an error instead of
            // returning a default.
            if (val == null) {
            throw new DataSetException("Use of undefined value");
            }
            return val.intValue();
        }

        public new void Set(CInteger value, AbsTime time)
        {
            using(OptLockWriteNonRecursive(true))
            {
                // flagModified runs inside the same write lock as the assignment.
                flagModified();
                data = value;
            }
        }

        /// <summary>
        /// Construct a CInteger from int, and call Set(value, time)
        /// </summary>
        public new void Set(int value, AbsTime time)
        {
            this.Set(new CInteger(value), time);
        }

        /// <summary>
        /// Call Set(value, undefinedTime)
        /// </summary>
        public new void Set(CInteger value)
        {
            Set(value, AbsTime.Undefined);
        }

        /// <summary>
        /// Construct a CInteger from int, and call Set(value)
        /// </summary>
        public new void Set(int value)
        {
            this.Set(new CInteger(value));
        }

        /// <summary>
        /// Rebuilds the enum cache from the info DataSet while holding this object's monitor and a
        /// read lock on the info.
        /// </summary>
        private void updateEnums()
        {
            lock (this)
            {
                // Clearing first means a missing "enums" entry or a parse error leaves the value
                // with no enums.
                enumConstants = null;

                DataSet info = this.getInfo();
                if (info == null)
                {
                    areEnumsUpToDate = true;
                    return;
                }

                using (info.Lock(LockType.READ))
                {
                    try
                    {
                        String str = info.getString("enums");
                        // Returning here still runs the finally below, so a missing entry counts
                        // as parsed.
                        if (str == null)
                            return;
                        List<EnumConstant> sList = new List<EnumConstant>();
                        while (true)
                        {
                            // For "Low=0,High=1", i is 3, so the name is "Low" and str becomes
                            // "0,High=1"; j is 1, giving 0, then str becomes "High=1", the next
                            // pass yields High and 1, and a j of -1 becomes the length, ending the
                            // loop.
                            int i = str.IndexOf('=');
                            // A name may not be empty, so an entry that starts with '=' or has no
                            // '=' at all is rejected.
                            if (i <= 0 && str.Length > 0)
                                throw new DataSetException("Malformed enums");
                            String s = str.Substring(0, i - 0);
                            str = str.Substring(i + 1, str.Length - i - 1);
                            int j = str.IndexOf(',');
                            if (j < 0)
                                j = str.Length;
                            // A non-numeric number is rejected as malformed and reported below, and
                            // the flag set in finally still marks the enums as read.
                            int number;
                            if (!Int32.TryParse(str.Substring(0, j - 0), out number))
                                throw new DataSetException("Malformed enums");
                            EnumConstant ec = new EnumConstant(number, s);
                            sList.Add(ec);
                            if (j >= str.Length)
                                break;
                            str = str.Substring(j + 1, str.Length - j - 1);
                        }
                        EnumConstant[] L = new EnumConstant[sList.Count];
                        for (int i = 0; i < sList.Count; i++)
                        {
                            L[i] = sList[i];
                        }
                        enumConstants = L;
                    }
                    catch (DataSetException ex)
                    {
                        // Parse errors are reported rather than thrown, leaving enumConstants
                        // null.
                        GaltaVan.Util.Unexpected.exception(ex);
                    }
                    finally
                    {
                        // Nothing in this class sets the flag back to false, so the info string is
                        // parsed at most once per instance.
                        areEnumsUpToDate = true;
                    }
                }
            }
            
        }

        /// <summary>
        /// Returns true if this value has enumerated constants and their
        ///  associated strings
        /// </summary>
        public bool hasEnums()
        {
            // hasEnums is true only when the "enums" entry existed and parsed without error.
            if (!areEnumsUpToDate)
                updateEnums();
            return enumConstants != null;
        }

        /// <summary>
        /// Return the enumerated constants and their associated strings
        /// </summary>
        public EnumConstant[] getEnums()
        {
            if (!areEnumsUpToDate)
                updateEnums();
            return enumConstants;
        }

        /// <summary>
        /// Adds a new enumerated constant to this value.
        /// </summary>
        public void addEnum(EnumConstant enumConstant)
        {
            lock (this)
            {
                if (!areEnumsUpToDate)
                    updateEnums();
                DataSet info = null;
                // With no enums yet, an empty entry is created so the append below starts from an
                // empty string.
                if (enumConstants == null)
                {
                    enumConstants = new EnumConstant[0];
                    info = createInfo();
                    info.setString("enums", "");
                }
                // first decides whether a separating comma is needed before the new pair.
                bool first = enumConstants.Length == 0;
                enumConstants = ArrayUtilities.Add(
                    enumConstants, enumConstant);
                info = createInfo();
                AcquiredLock infoLock = info.Lock(LockType.READ);
                try
                {
                    try
                    {
                        String str = info.getString("enums");
                        StringBuilder sb = new StringBuilder();
                        sb.Append(str);
                        if (!first)
                            sb.Append(',');
                        // The pair is written as name=number, the format updateEnums parses;
                        // adding High with 1 to "Low=0" gives "Low=0,High=1".
                        sb.Append(enumConstant.str);
                        sb.Append('=');
                        sb.Append(enumConstant.constant);
                        info.setString("enums", sb.ToString());
                    }
                    catch (DataSetException ex)
                    {
                        GaltaVan.Util.Unexpected.exception(ex);
                    }
                }
                finally
                {
                    // Unlocking in finally releases the info lock even if building the string
                    // throws something other than DataSetException.
                    infoLock.Unlock();
                }
                
            }
        }

        /// <summary>
        /// Call addEnum(EnumConstant)
        /// </summary>
        public void addEnum(int constant, String str)
        {
            addEnum(new EnumConstant(constant, str));
        }

        /// <summary>
        /// Cached parse of the enums entry; null means the value has no enums.
        /// </summary>
        protected EnumConstant[] enumConstants;
        /// <summary>
        /// Starts false, so the first enum query runs updateEnums.
        /// </summary>
        protected bool areEnumsUpToDate;

        #endregion 
        /// <summary>
        /// Clones through the copy constructor, which copies the data field as it stands.
        /// </summary>
        protected override Value cloneMe()
        {
            return new IntegerValue(this);
        }
        

    }
}
