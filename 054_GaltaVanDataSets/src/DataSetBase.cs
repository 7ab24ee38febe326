using System;
using System.Collections;
using GaltaVan.Util;

namespace GaltaVan.DataSets {
	/// <summary>
	/// Base class for both read only datasets and (mutable) datasets.
	/// </summary>
	public abstract class DataSetBase : ValueParentValue, KeyedCollection {
		/// <summary>
		/// Block type passed to beginBlock and endBlock when this dataset is serialized; the copy
		/// constructor carries it over and subclasses change it through setBlockType.
		/// </summary>
		protected int blockType = 1;

		protected DataSetBase(DataType type) : base(type) {
		}

		protected DataSetBase(DataSetBase src) : base(src) {
			blockType = src.blockType;
		}

		protected DataSetBase(DataType type, DatasetInputStream input,
		                      CreationContext context) : base(type, input, context) {
		}

		/// <summary>
		/// Acquiring exclusive write rights on a dataset also acquires them on every direct child,
		/// and each child does the same for its own children, so the whole subtree is covered.
		/// </summary>
		protected internal override void executeExclusiveWriteAquisition(GaltaVan.DataSets.Value.ExclusiveWriteRight exclusive) {
			base.executeExclusiveWriteAquisition(exclusive);

			KeyEnumerator keys = enumerateKeys();
			while (keys.hasMoreKeys()) {
				String key = keys.nextKey();
				// A length of -1 takes the whole key as the local name, so each key is looked up
				// without path splitting.
				Value val = getLocalValue(key, 0, -1);
				val.executeExclusiveWriteAquisition(exclusive);
			}
		}

		protected abstract void addLocalValue(Value value, String key, int index, String localizedName, bool autolock);
		protected abstract void addLocalValue(Value value, String key, int index, String localizedName);
		protected abstract bool removeLocalValue(String key);
		protected abstract String getLocalLocalizedName(String key);
		protected abstract void setLocalLocalizedName(String key, String richName);
		internal abstract KeyEnumerator EnumerateKeys(bool autolock);

		/// <summary>
		/// Returns the number of items in this dataset.
		/// </summary>
		/// <returns>the number of items in this dataset</returns>
		/// <seealso cref="GaltaVan.Util.KeyedCollection.size()"/>
		public int size() {
			return this.Count;
		}

		/// <summary>
		/// Returns <code>true</code> if the specified key is implicit in this
		/// dataset, <code>false</code> if it's not. Always returns
		/// <code>false</code> if this dataset does not have a type, but
		/// different dataset implementations may have different rules as to
		/// when and how a dataset type is determined.
		/// </summary>
		/// <param name="key">the name of the value whose implicitness is to be determined</param>
		/// <returns><code>true</code> if the specified key is an implicit member key of this
		/// dataset, <code>false</code> if it is not (or if there is no type for this dataset).</returns>
		/// <seealso cref="DataSetType.isKeyImplicit"/>
		internal bool isKeyImplicit(String key) {
			DataType type = getType();
			if (type is DataSetType) {
				DataSetType dataSetType = (DataSetType)type;
				return dataSetType.isKeyImplicit(key);
			}
			return false;
		}

		/// <summary>
		/// Enumerates all keys in this dataset.
		/// </summary>
		/// <returns>A <see cref="GaltaVan.Util.KeyEnumerator"/>object with (only) the keys
		/// in this dataset.</returns>
		public abstract KeyEnumerator enumerateKeys();

		/// <summary>
		/// Returns a list of the keys in this dataset.
		/// </summary>
		/// <returns>an array containing the keys in this dataset.</returns>
		public abstract String[] getKeys();

		public abstract DataSet addDataSet(String type, String name, String localizedName);

		/// <summary>
		/// The path is split into the enclosing dataset and the last key, and the name is read from
		/// that dataset's local table. For "a.b.c" the lookup is "c" inside dataset "a.b".
		/// </summary>
		public override String getLocalizedName(String path) {
			DataSet parent = getDataSet(ValuePathDiver.GetAllButLastKey(path, 0));
			return parent.getLocalLocalizedName(ValuePathDiver.GetLastKey(path, 0));
		}

		/// <summary>
		/// Uses the same split as getLocalizedName, so a nested key is renamed in its enclosing
		/// dataset.
		/// </summary>
		public void setLocalizedName(String key, String localizedName) {
			DataSet parent = getDataSet(ValuePathDiver.GetAllButLastKey(key, 0));
			parent.setLocalLocalizedName(ValuePathDiver.GetLastKey(key, 0),
			                             localizedName);
		}

		/// <summary>
		/// Returns <code>true</code> if there is a value assigned with the
		/// specified path, <code>false</code> if not.
		/// </summary>
		/// <param name="path">is the path of the value</param>
		/// <returns><code>true</code> if there is a value assigned with the
		/// specified path, <code>false</code> if not.</returns>
		public bool exists(String path) {
			// The weak lookup returns null instead of throwing, so a missing path gives false
			// here.
			Value val = this.getValueWeak(path);
			return (val != null);
		}

		//-----< value adding >-----------------------------------------

		protected Value addValue(Value value, String path, int start,
		                         String localizedName) {
			AcquiredLock mutualLock = null;
			// Only the dataset doing the current step is locked, and the lock is released before
			// this method returns, after the recursive call into the child has finished.
			if (this.ShouldAutoWriteLock) {
				mutualLock = this.lockNonRecursive(LockType.WRITE);
			}
			try {
				int localKeyLength = ValuePathDiver.ExtractFirstKey(path, start);
				int pathlen = path.Length;
				// True when the first key reaches the end of the path, so this dataset is the
				// final container and the rest of the path is the local key.
				if ((start + localKeyLength) >= pathlen) {
					String key = path.Substring(start, pathlen - start);
					// Passing false for autolock avoids taking a second lock, because the lock
					// above is already held when auto write locking is on.
					this.addLocalValue(value, key, -1, localizedName, false);
					return value;
				}
				// The cast throws if an intermediate key already names a value that is not a
				// dataset, so a leaf cannot be turned into a container.
				DataSet Lvalue = (DataSet)this.getLocalValue(path,
				                                             start, localKeyLength,
				                                             false);
				if (Lvalue == null) {
					// A missing intermediate dataset is created with a null type and is given the
					// same localizedName as the final value.
					Lvalue = this.addDataSet(null, path.Substring(start, localKeyLength),
					                         localizedName);
				}
				// The next key starts past the separator, for example with path "ab.cd", start 0
				// and key length 2, the recursion continues at index 3.
				return Lvalue.addValue(value, path, start + localKeyLength + 1,
				                       localizedName);
			} finally {
				if (mutualLock != null) {
					mutualLock.Unlock();
				}
			}
		}

		/// <summary>
		/// Assigns a value to the specified path. If the path implies
		/// nested contained DataSets, such datasets are created if they
		/// are not already present. If a Value is already assigned to the
		/// destination path, an exception is raised.
		///
		/// <p>The name of the value must be a key name. Key names must contain
		/// only letters, digits, and underscores; they must not begin with
		/// a digit; no case differentiation is used; and the must not collide
		/// with the reserved key names "Type" and nil".
		///
		///
		/// <p>A value may not be assigned to an dataset more than once. A
		/// value may not be assigned to a dataset if the value is already
		/// assigned (at it's top level, the root dataset) to another dataset.
		///
		/// </summary>
		/// <param name="value">is the value to assign to the path.</param>
		/// <param name="path">is the path of the value.</param>
		/// <exception cref="DataSetException">If a value is already assigned to the path
		/// or if the path contains an illegal key.</exception>
		/// <seealso cref="DataSetBase.addValue(GaltaVan.DataSets.Value, String)"/>
		/// <seealso cref="DataSetBase.addDataSet(String)"/>
		/// <seealso cref="Value.Value()"/>
		public Value addValue(Value value, String path,
						   String localizedName) {
			return addValue(value, path, 0, localizedName);
		}

		public Value addValue(Value value, String path) {
			return addValue(value, path, null);
		}

		/// <summary>
		/// Remove and add are separate calls, so the old value and the new one are never present at
		/// once, and other writers can act between the two steps.
		/// </summary>
		public Value replaceValue(Value value, String path, String localizedName) {
			if (this.exists(path)) {
				this.removeValue(path);
			}
			return this.addValue(value, path, localizedName);
		}

		/// <summary>
		/// The existing localized name is kept when the path is already taken. A new path is added
		/// with a null name.
		/// </summary>
		public Value replaceValue(Value value, String path) {
			String name = null;
			if (this.exists(path)) {
				name = this.getLocalizedName(path);
			}
			return this.replaceValue(value, path, name);
		}

		public bool removeValue(String path) {
			try {
				// ExtractLastKey gives the length of the final key. For "a.b.c" the length is 1,
				// the enclosing path is "a.b" and the local key is "c".
				int localKeyLength = ValuePathDiver.ExtractLastKey(path, 0);

				DataSetBase set = this;
				if (localKeyLength < path.Length) {
					String enclPath = path.Substring(0, path.Length - localKeyLength - 1);
					set = this.getDataSet(enclPath);
				}
				String localKey = path.Substring(path.Length - localKeyLength);
				return set.removeLocalValue(localKey);
			} catch (DataSetException) {
				return false;
			}
		}

		/// <summary>
		/// Creates a new DataSet of this name and type and assigns it as a
		/// nested dataset of this dataset.
		///
		/// <p>
		/// A new DataSet is always assigned as an embedded dataset of this
		/// dataset.
		/// This method does not accept path names.
		///</summary>
		/// <param name="type">the dataset type</param>
		/// <param name="name">the name of the nested dataset.</param>
		/// <returns>The Dataset created.</returns>
		/// <exception cref="DataSetException">If the name is already in use.</exception>
		public DataSet addDataSet(String type, String name) {
			return addDataSet(type, name, null);
		}

		/// <summary>
		/// Adds an untyped data set at the path, making the data sets that the path implies; the
		/// data set already there (as read from a device file) where there is one.
		/// </summary>
		public DataSet addDataSet(String path) {
			DataSet existing = getValueWeak(path) as DataSet;
			return existing ?? addDataSet(null, path, null);
		}

		public DataSet getDataSet(String path) {
			return (DataSet)getValue(path);
		}

		//-----< typed access methods >---------------------------------

		public bool isDefined(String path) {
			Value val = this.getValueWeak(path);
			if (val == null) {
				return false;
			}
			if (val is FloatValue) {
				return ((FloatValue)val).Get().Valid;
			}
			if (val is IntegerValue) {
				return ((IntegerValue)val).Get() != null;
			}
			if (val is BooleanValue) {
				return ((BooleanValue)val).Get() != null;
			}
			return (!(val is StringValue)) ||
			       (((StringValue)val).Get() != null);
		}

		/// <summary>
		/// Returns the <code>DoubleEx</code> value associated with the specified
		/// path.
		///
		/// Floating point values
		/// accessed through this method must be defined and will cause a
		/// <code>DataSetException</code> to be raised if they are accessed
		/// when they are not defined.
		///
		/// </summary>
		/// <param name="path">is the path to the value</param>
		/// <returns>A double extended structure containing the value.</returns>
		/// <exception cref="DataSetException">If the value in undefined or if the value
		/// at the specified path is not a floating point value.</exception>
		/// <seealso cref="DataSetBase.SetFloat(String, String, DoubleEx, AbsTime)"/>
		public DoubleEx GetFloat(String path) {
			Value val = getValue(path);
			// The check is against ReadOnlyFloatValue, so any value of that type is accepted,
			// while HasFloat only tests for FloatValue.
			if (!(val is ReadOnlyFloatValue)) {
				throw new DataSetException("Illegal cast when getting Float \"" +
				                           path + "\"");
			}
			ReadOnlyFloatValue flt = (ReadOnlyFloatValue)val;
			return flt.Get();
		}

		public CDouble getFloat(String path) {
			return CDouble.FromDoubleEx(GetFloat(path));
		}

		/// <summary>
		/// This throws when the converted value is null, so an undefined float is an error here
		/// while getFloat passes it through.
		/// </summary>
		public double getRawFloat(String path) {
			CDouble val = this.getFloat(path);
			if (val == null) {
				throw new DataSetException("Value was undefined: \"" +
				                           path + "\"");
			}
			return val.doubleValue();
		}

		public bool HasFloat(String path) {
			return (getValueWeak(path) is FloatValue);
		}

		public bool HasDefinedFloat(String path) {
			FloatValue val = getValueWeak(path) as FloatValue;
			if (val != null) {
				return val.Get().Valid;
			}
			return false;
		}

		/// <summary>
		/// Assigns a floating point value to the specified path.
		/// </summary>
		/// <param name="path">the path of the value</param>
		/// <param name="localizedName">the localized name of the value. If the
		/// path already exists, the localized name may be null, in which case the
		/// old localized name is reused.</param>
		/// <param name="value">The value to assign (may be undefined)</param>
		/// <param name="time">The timestamp (may be undefined)</param>
		public FloatValue SetFloat(String path, String localizedName,
		                           DoubleEx value, AbsTime time) {
			// An existing value of another type is rejected instead of being replaced. When the
			// path is new, the value is added without a timestamp, so time is only applied to
			// values that already exist.
			Value val = getValueWeak(path);
			if ((val != null) && !(val is FloatValue)) {
				throw new DataSetException("Value must be a FloatValue");
			}
			FloatValue flt = (FloatValue)val;
			if (flt == null) {
				flt = new FloatValue(value);
				addValue(flt, path, localizedName);
			} else {
				flt.Set(value, time);
			}
			return flt;
		}

		public FloatValue SetFloat(String path, String localizedName, DoubleEx value,
		                           String unit, AbsTime time) {
			FloatValue flt = this.SetFloat(path, localizedName, value, time);
			// The unit is set after the value, so an existing value gets its unit overwritten too,
			// even when the unit is null.
			flt.Unit = unit;
			return flt;
		}

		public FloatValue setFloat(String path, String localizedName, CDouble value,
		                           String unit, AbsTime time) {
			return this.SetFloat(path, localizedName, CDouble.ToDoubleEx(value),
			                     unit, time);
		}

		public FloatValue setFloat(String path, String localizedName, CDouble value,
		                           AbsTime time) {
			return this.SetFloat(path, localizedName, CDouble.ToDoubleEx(value), time);
		}

		public FloatValue setFloat(String path, String localizedName, CDouble value,
		                           String unit) {
			return this.SetFloat(path, localizedName, CDouble.ToDoubleEx(value),
			                     unit, AbsTime.Undefined);
		}

		public FloatValue setFloat(String path, String localizedName, CDouble value) {
			return this.SetFloat(path, localizedName, CDouble.ToDoubleEx(value),
			                     AbsTime.Undefined);
		}

		public FloatValue setFloat(String path, String localizedName, double value,
		                           String unit) {
			return this.SetFloat(path, localizedName, new DoubleEx(value),
			                     unit, AbsTime.Undefined);
		}

		public FloatValue setFloat(String path, String localizedName, double value,
		                           AbsTime time) {
			return this.SetFloat(path, localizedName, new DoubleEx(value), time);
		}

		public FloatValue setFloat(String path, CDouble value, String unit,
		                           AbsTime time) {
			return this.setFloat(path, null, value, unit, time);
		}

		public FloatValue setFloat(String path, CDouble value, AbsTime time) {
			return this.setFloat(path, null, value, time);
		}

		public FloatValue setFloat(String path, CDouble value, String unit) {
			return this.setFloat(path, null, value, unit);
		}

		public FloatValue setFloat(String path, CDouble value) {
			return this.setFloat(path, null, value);
		}

		public FloatValue setFloat(String path, String localizedName, DoubleEx val, String unit) {
			return this.SetFloat(path, localizedName, val, unit, AbsTime.Undefined);
		}

		public FloatValue setFloat(String path, DoubleEx val, String unit) {
			return this.setFloat(path, null, val, unit);
		}

		public FloatValue setFloat(String path, String localizedName, DoubleEx val) {
			return this.SetFloat(path, localizedName, val, AbsTime.Undefined);
		}

		public FloatValue setFloat(String path, DoubleEx val) {
			return this.SetFloat(path, null, val, AbsTime.Undefined);
		}

		public CDouble getTime(String path) {
			return this.getFloat(path);
		}

		/// <summary>
		/// An invalid stored double maps to AbsTime.Undefined, and only valid numbers are converted
		/// to a time.
		/// </summary>
		public AbsTime GetTime(String path) {
			DoubleEx value = GetFloat(path);
			if (!value.Valid) {
				return AbsTime.Undefined;
			}
			return AbsTime.FromDouble(value.Value);
		}

		public double getRawTime(String path) {
			return this.getRawFloat(path);
		}

		public bool HasTime(String path) {
			return (getValueWeak(path) is TimeValue);
		}

		public bool HasDefinedTime(String path) {
			TimeValue val = getValueWeak(path) as TimeValue;
			if (val != null) {
				return val.Get().Valid;
			}
			return false;
		}

		public TimeValue SetTime(String path, String localizedName,
		                         DoubleEx value, AbsTime time) {
			Value val = getValueWeak(path);
			if ((val != null) && !(val is TimeValue)) {
				throw new DataSetException("Value must be a TimeValue");
			}
			TimeValue flt = (TimeValue)val;
			if (flt == null) {
				flt = new TimeValue(value);
				addValue(flt, path, localizedName);
			} else {
				flt.Set(value, time);
			}
			return flt;
		}

		public TimeValue setTime(String path, String localizedName, CDouble value,
		                         AbsTime time) {
			return SetTime(path, localizedName, CDouble.ToDoubleEx(value), time);
		}

		public TimeValue setTime(String path, String localizedName,
		                         CDouble value) {
			return this.setTime(path, localizedName, value, AbsTime.Undefined);
		}

		public TimeValue setTime(String path, String localizedName, double value) {
			return SetTime(path, localizedName, new DoubleEx(value), AbsTime.Undefined);
		}

		public TimeValue setTime(String path, String localizedName, double value,
		                         AbsTime time) {
			return SetTime(path, localizedName, new DoubleEx(value), time);
		}

		public TimeValue setTime(String path, CDouble value, AbsTime time) {
			return this.setTime(path, null, value, time);
		}

		public TimeValue setTime(String path, CDouble value) {
			return this.setTime(path, null, value);
		}

		public TimeValue setTime(String path, double value) {
			return SetTime(path, null, new DoubleEx(value), AbsTime.Undefined);
		}

		public TimeValue setTime(String path, double value, AbsTime time) {
			return SetTime(path, null, new DoubleEx(value), time);
		}

		/// <summary>
		/// An invalid AbsTime is stored as DoubleEx.Undefined, so the time value stays present but
		/// undefined.
		/// </summary>
		public TimeValue SetTime(String path, AbsTime val) {
			return SetTime(path, null, val.Valid ? new DoubleEx(val.ToDouble()) : DoubleEx.Undefined, AbsTime.Undefined);
		}

		public CInteger getInteger(String path) {
			Value val = getValue(path);
			if (!(val is IntegerValue)) {
				throw new DataSetException("Illegal cast when getting Integer \""
				                           + path + "\"");
			}
			IntegerValue iVal = (IntegerValue)val;
			return iVal.Get();
		}

		public int getRawInteger(String path) {
			CInteger res = this.getInteger(path);
			if (res == null) {
				throw new DataSetException("Value was undefined: \"" +
				                           path + "\"");
			}
			return res.intValue();
		}

		public IntEx GetIntEx(String path) {
			CInteger val = this.getInteger(path);
			if (val == null) {
				return IntEx.Undefined;
			}
			return new IntEx(val.intValue());
		}

		/// <summary>
		/// Assigns a integer value to the specified path.
		/// </summary>
		/// <param name="path">the path of the value</param>
		/// <param name="localizedName">the localized name of the value. If the
		/// path already exists, the localized name may be null, in which case the
		/// old localized name is reused.</param>
		/// <param name="value">The value to assign (may be undefined)</param>
		/// <param name="time">The timestamp (may be undefined)</param>
		public IntegerValue setInteger(String path, String localizedName,
		                               CInteger value, AbsTime time) {
			// Unlike SetFloat, this uses a direct cast with no type check, so a value of another
			// type at this path throws an invalid cast exception and not a DataSetException.
			IntegerValue iVal = (IntegerValue)getValueWeak(path);
			if (iVal == null) {
				iVal = new IntegerValue(value);
				addValue(iVal, path, localizedName);
			} else {
				iVal.Set(value, time);
			}
			return iVal;
		}

		public IntegerValue setInteger(String path, String localizedName,
		                               CInteger value) {
			return this.setInteger(path, localizedName, value, AbsTime.Undefined);
		}

		public IntegerValue setInteger(String path, String localizedName,
		                               int value, AbsTime time) {
			return this.setInteger(path, localizedName, new CInteger(value), time);
		}

		public IntegerValue setInteger(String path, String localizedName, int value) {
			return this.setInteger(path, localizedName, new CInteger(value));
		}

		public IntegerValue setInteger(String path, CInteger value, AbsTime time) {
			return this.setInteger(path, null, value, time);
		}

		public IntegerValue setInteger(String path, CInteger value) {
			return this.setInteger(path, null, value);
		}

		public IntegerValue setInteger(String path, int value, AbsTime time) {
			return this.setInteger(path, null, value, time);
		}

		public IntegerValue setInteger(String path, int value) {
			return this.setInteger(path, null, value);
		}

		public IntegerValue SetIntEx(String path, String localizedName,
		                             IntEx value) {
			// An invalid IntEx is stored as a null CInteger, which isDefined reports as undefined.
			return this.setInteger(path, localizedName, value.Valid ?
			                                            new CInteger(value.Value) : null, AbsTime.Undefined);
		}

		public IntegerValue SetIntEx(String path, IntEx value) {
			return this.setInteger(path, null, value.Valid ?
			                                   new CInteger(value.Value) : null);
		}

		/// <summary>
		/// The constant flag is set after the write, so the value is assigned before the flag is
		/// applied.
		/// </summary>
		public void SetIntegerConstant(String path, int val) {
			IntegerValue iv = this.setInteger(path, val);
			iv.IsConstant = true;
		}

		public LongEx GetLong(String path) {
			Value val = getValue(path);
			if (!(val is LongValue)) {
				throw new DataSetException("Illegal cast when getting Long \""
				                           + path + "\"");
			}
			LongValue iVal = (LongValue)val;
			return iVal.Get();
		}

		public LongValue SetLong(String path, String localizedName, LongEx value) {
			Value val = getValueWeak(path);
			if ((val != null) && !(val is LongValue)) {
				throw new DataSetException("Value must be a LongValue");
			}
			LongValue iVal = (LongValue)val;
			if (iVal == null) {
				iVal = new LongValue(value);
				addValue(iVal, path, localizedName);
			} else {
				iVal.Set(value);
			}
			return iVal;
		}

		public LongValue SetLong(String path, LongEx value) {
			return SetLong(path, null, value);
		}

		public CBoolean getBoolean(String path) {
			Value val = getValue(path);
			if (!(val is BooleanValue)) {
				throw new DataSetException("Illegal cast when getting CBoolean \""
				                           + path + "\"");
			}
			BooleanValue iVal = (BooleanValue)val;
			return iVal.Get();
		}

		public bool getRawBoolean(String path) {
			CBoolean res = this.getBoolean(path);
			if (res == null) {
				throw new DataSetException("Value was undefined: \"" +
				                           path + "\"");
			}
			return res.booleanValue();
		}

		public bool HasBoolean(String path) {
			return (getValueWeak(path) is BooleanValue);
		}

		public bool HasDefinedBoolean(String path) {
			BooleanValue val = getValueWeak(path) as BooleanValue;
			return ((val != null) && (val.Get() != null));
		}

		/// <summary>
		/// Assigns a boolean value to the specified path.
		/// </summary>
		/// <param name="path">the path of the value</param>
		/// <param name="localizedName">the localized name of the value. If the
		/// path already exists, the localized name may be null, in which case the
		/// old localized name is reused.</param>
		/// <param name="value">The value to assign (may be undefined)</param>
		/// <param name="time">The timestamp (may be undefined)</param>
		public BooleanValue setBoolean(String path, String localizedName,
		                               CBoolean value, AbsTime time) {
			// There is no type check before this direct cast, so a value of another type at this
			// path raises a cast exception.
			BooleanValue iVal = (BooleanValue)getValueWeak(path);
			if (iVal == null) {
				iVal = new BooleanValue(value);
				addValue(iVal, path, localizedName);
			} else {
				iVal.Set(value, time);
			}
			return iVal;
		}

		public BooleanValue setBoolean(String path, String localizedName,
		                               CBoolean value) {
			return this.setBoolean(path, localizedName, value, AbsTime.Undefined);
		}

		public BooleanValue setBoolean(String path, String localizedName,
		                               bool value, AbsTime time) {
			return this.setBoolean(path, localizedName, new CBoolean(value), time);
		}

		public BooleanValue setBoolean(String path, String localizedName, bool value) {
			return this.setBoolean(path, localizedName,
			                       new CBoolean(value));
		}

		public BooleanValue setBoolean(String path, CBoolean value, AbsTime time) {
			return this.setBoolean(path, null, value, time);
		}

		public BooleanValue setBoolean(String path, CBoolean value) {
			return this.setBoolean(path, null, value);
		}

		public BooleanValue setBoolean(String path, bool value, AbsTime time) {
			return this.setBoolean(path, null, value, time);
		}

		public BooleanValue setBoolean(String path, bool value) {
			return this.setBoolean(path, null, value);
		}

		public void SetBooleanConstant(String path, bool value) {
			BooleanValue bv = this.setBoolean(path, value);
			bv.IsConstant = true;
		}

		public String getString(String path) {
			Value val = getValue(path);
			if (!(val is StringValue)) {
				throw new DataSetException("Illegal cast when getting String \""
				                           + path + "\"");
			}
			StringValue iVal = (StringValue)val;
			return iVal.Get();
		}

		public bool HasString(String path) {
			return (getValueWeak(path) is StringValue);
		}

		public bool HasDefinedString(String path) {
			StringValue val = getValueWeak(path) as StringValue;
			return ((val != null) && (val.Get() != null));
		}

		/// <summary>
		/// Assigns a String value to the specified path.
		/// </summary>
		/// <param name="path">the path of the value</param>
		/// <param name="localizedName">the localized name of the value. If the
		/// path already exists, the localized name may be null, in which case the
		/// old localized name is reused.</param>
		/// <param name="str">The value to assign (may be null)</param>
		/// <param name="time">The timestamp (may be undefined)</param>
		public StringValue setString(String path, String localizedName, String str, AbsTime time) {
			// There is no type check before this direct cast. A new value is created without the
			// time, so time is only used when the value already exists.
			StringValue iVal = (StringValue)getValueWeak(path);
			if (iVal == null) {
				iVal = new StringValue(str);
				addValue(iVal, path, localizedName);
			} else {
				iVal.Set(str, time);
			}
			return iVal;
		}

		public StringValue setString(String path, String localizedName, String str) {
			return setString(path, localizedName, str, AbsTime.Undefined);
		}

		public StringValue setString(String path, String str, AbsTime time) {
			return setString(path, null, str, time);
		}

		public StringValue setString(String path, String str) {
			return setString(path, null, str);
		}

		public void SetStringConstant(String path, String str) {
			StringValue sv = this.setString(path, str);
			sv.IsConstant = true;
		}

		public TableValue getTable(String path) {
			Value val = getValue(path);
			if (!(val is TableValue)) {
				throw new DataSetException("Illegal cast when getting Table \""
				                           + path + "\"");
			}
			TableValue iVal = (TableValue)val;
			return iVal;
		}

		/// <summary>
		/// This always adds a new value, so it throws through addValue when the path is already
		/// taken.
		/// </summary>
		public TableValue newTable(String path, String localizedName) {
			TableValue iVal = new TableValue();
			addValue(iVal, path, localizedName);
			return iVal;
		}

		public TableValue newTable(String path) {
			return newTable(path, null);
		}

		public VectorValue getVector(String path) {
			Value val = getValue(path);
			if (!(val is VectorValue)) {
				throw new DataSetException("Illegal cast when getting ArrayList \""
				                           + path + "\"");
			}
			return (VectorValue)val;
		}

		public VectorValue newVector(String path,
		                             String localizedName) {
			VectorValue val = new VectorValue();
			addValue(val, path, localizedName);
			return val;
		}

		public VectorValue newVector(String path) {
			return this.newVector(path, null);
		}

		public IntegerVectorValue getIntegerVector(String path) {
			Value val = getValue(path);
			if (!(val is IntegerVectorValue)) {
				throw new DataSetException("Illegal cast when getting IntegerVector \""
				                           + path + "\"");
			}
			IntegerVectorValue iVal = (IntegerVectorValue)val;
			return iVal;
		}

		public IntegerVectorValue newIntegerVector(String path,
		                                           String localizedName) {
			IntegerVectorValue iVal = new IntegerVectorValue();
			addValue(iVal, path, localizedName);
			return iVal;
		}

		public IntegerVectorValue newIntegerVector(String path) {
			return newIntegerVector(path, null);
		}

		/// <summary>
		/// Puts a tab in front of every line. The buffer allows two extra characters per line plus
		/// ten, and the first loop counts the lines, with one extra count for the text after the
		/// last newline.
		/// </summary>
		private static String indentString(String str) {
			int pos = 0;
			int count = 0;
			while (pos >= 0) {
				count++;
				pos = str.IndexOf('\n', pos);
				if (pos >= 0) {
					pos++;
				}
			}
			int resultLength = str.Length + 2 * count + 10;
			char[] resultChars = new char[resultLength];
			int resultPos = 0;
			int strLength = str.Length;
			int lastPos = 0;
			// Each pass copies one line together with its newline. An empty string produces an
			// empty result, and a trailing newline does not add an empty indented line.
			while (lastPos >= 0 && lastPos < strLength) {
				int newPos = str.IndexOf('\n', lastPos);
				resultChars[resultPos++] = '\t';
				int len = newPos >= 0 ? newPos - lastPos + 1 :
				          strLength - lastPos;
				str.CopyTo(lastPos, resultChars, resultPos, len);
				resultPos += len;
				lastPos += len;
			}
			return new string(resultChars, 0, resultPos);
		}

		protected override bool initializeWrite(DatasetOutputStream output) {
			if (!base.initializeWrite(output)) {
				return false;
			}

			// Children are prepared only for recursive output, and keys are enumerated without
			// taking locks.
			if (output.Recurse) {
				KeyEnumerator keys = this.EnumerateKeys(false);
				while (keys.hasMoreKeys()) {
					String key = keys.nextKey();
					Value val = getLocalValue(key, 0, -1, false);
					Value.initializeWriteValue(val, output);
				}
			}

			return true;
		}

		private void writeData(DatasetOutputStream output, WriteContext writeContext,
		                       NamedValue[] additionalValues) {
			// Fix is paired with UnFix in the finally block, so the dataset is released even when
			// writing throws.
			this.Fix();
			try {
				output.beginBlock(blockType);
				output.endLine();
				output.addTabPrefix();
				KeyEnumerator keys = this.EnumerateKeys(false);
				DataSetType dataSetType = null;
				ArrayList implicitKeys = null;
				int implIndex = 0;
				DataType dsType = getType();
				if (dsType is DataSetType) {
					dataSetType = (DataSetType)dsType;
					implicitKeys = dataSetType.getImplicitKeyVector();
				}
				bool prevWasImplicit = false;
				bool first = true;
				while (keys.hasMoreKeys()) {
					String key = null;
					// Implicit keys are written first, in the order the type defines, whether or
					// not the keys are present. After that, the remaining keys are written in
					// enumeration order and implicit keys are skipped, so none is written twice.
					if (implicitKeys != null && (implIndex < implicitKeys.Count)) {
						key = ((ImplicitKey)implicitKeys[implIndex++]).name;
					} else {
						while (keys.hasMoreKeys()) {
							key = keys.nextKey();
							if (implicitKeys != null && dataSetType.isKeyImplicit(key)) {
								key = null;
							}
							if (key != null) {
								break;
							}
						}
					}
					// The loop ends when no non-implicit key remains. The outer hasMoreKeys test
					// alone would not catch this after the implicit keys are consumed.
					if (key == null) {
						break;
					}
					Value val = getLocalValue(key, 0, -1, false);
					bool isImplicit = this.isKeyImplicit(key);

					// Implicit values stay on one line. A line break goes before each explicit
					// entry except the first, and a comma goes after every implicit entry.
					if (!first && !isImplicit) {
						output.endLine();
					}
					if (prevWasImplicit) {
						output.writeDecoration(",");
						output.space();
					}
					WriteContext valueWriteContext = writeContext.CreateSubContext(key);
					if (isImplicit) {
						if (val == null) {
							// An implicit key with no value is written as this literal token so
							// that positions are kept.
							output.writeToken("nill");
						} else {
							writeChildData(val, output, valueWriteContext);
						}
					} else {
						String locName = null;
						try {
							locName = this.getLocalizedName(key);
						} catch (DataSetException) {
							// The value has been added without a localized name.
						}
						writeChild(val, key, locName, output, valueWriteContext);
					}

					prevWasImplicit = isImplicit;
					first = false;
				}

				// Extra values are written after the stored entries and always as explicit named
				// children.
				if (additionalValues != null) {
					for (int additionalIndex = 0; additionalIndex < additionalValues.Length; additionalIndex++) {
						NamedValue addValuePair = additionalValues[additionalIndex];
						if (!first) {
							output.endLine();
						}
						if (prevWasImplicit) {
							output.writeDecoration(",");
							output.space();
						}
						String key = addValuePair.key;
						String locName = addValuePair.localizedName;
						WriteContext valueWriteContext = writeContext.CreateSubContext(key);
						this.writeChild(addValuePair.value, key, locName, output,
						                valueWriteContext);
						prevWasImplicit = false;
						first = false;
					}
				}

				output.removeTabPrefix();
				output.endLine();
				output.endBlock(blockType);
			} finally {
				this.UnFix();
			}
		}

		protected override void writeData(DatasetOutputStream output, WriteContext writeContext) {
			this.writeData(output, writeContext, null);
		}

		protected void setBlockType(int blockType) {
			this.blockType = blockType;
		}
	}
}
