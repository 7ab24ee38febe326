using System;
using System.Collections.Generic;
using System.Collections;
using GaltaVan;
using GaltaVan.Expressions;
using GaltaVan.Documents;
using GaltaVan.InterpolationManager;
using GaltaVan.LabAssistant.Core;
using GaltaVan.Util;
using GaltaVan.DataSets;


	/**
	 * Utility class used for processing of the DataSets. Many of the functions
	 * operate on DataSet in such a way that they are added if necessary or return
	 * the added DataSet.<br />
     * It also operates on multiple datasets at once using the index operator 
	 * ({0} imbued into the input string).
     */
namespace GaltaVan.LabAssistant.DataSets
{
    //! Data set utility routines
    public static class DataSetUtil
    {
        //! Bit flags to be used with addTimedTable and addTimedHistory.
        /**
         * is the same as a call with parameter disconnect = true
         */
        public const int AT_DISCONNECT = 0x01;
        /**
         * The table will always be deleted and created if it allready exists
         */
        public const int AT_CLEAR_ALWAYS = 0x02;        //will always delete table and create a new one.
        /**
         * If a table exists then all columns removed and are inserted if the
         * the units does not match.
         */
        public const int AT_CLEAR_ON_UNIT_MISMATCH = 0x04;      //will delete table and create a new one if the units are not the same.

        //! Max value for the info version flags.
        public const int MaskVersion = 0x7fffffff;

        //! Flag used to monitor when user has manually modified a value.
        /**
         * When set (true) the methods like DataCore.regiserDefaultParameters
         * will not update the value as the user wants to use the value typed in
         * or updated by the user
         */
        public const int BitUserModified = -2147483648;//0x80000000;

        //! Finds a unique name (or path) of by using a template.
        /**
         * The template is formated with str.Format by using the "{0}"
         * argument as the replacement string. 
	 *
         * @return Returns the first strings that does not exist if the template
	 * has been used.
         */
        public static string FindUniqueKey(string format, DataSet dest)
        {
            // The template must contain the "{0}" placeholder, because otherwise every formatted
            // candidate would be the same string and the search below would never end.
            if(format.IndexOf("{0}") < 0)
                throw new ArgumentException("format must contain an argument injection");
            // The search has no upper bound and returns the first free index, counting from zero.
            // For example, with "run{0}", where "run0" and "run1" exist, the result is "run2".
            for(int i=0;;i++)
            {
                string test_key = String.Format(format, i.ToString());
                if(!dest.exists(test_key))
                    return test_key;
            }
        }

        /**
         * Converts existing value to an integer or creates a new integer value
         * @param data A reference to the dataset.
         * @param key The final key in the input data set.
         * @param val The integer to set.
         */
        public static void SetInteger(DataSet data, string key, int val)
        {
            // An existing value of another type is removed first, so setInteger creates a value of
            // the integer type instead of writing into a value of the wrong type.
            if(data.exists(key))
            {
                Value old_val = data.getValue(key);
                if(old_val is IntegerValue)
                {
                    // If reading the old value fails, the exception is swallowed and the value is
                    // written anyway.
                    try
                    {
                        IntEx integer = data.GetIntEx(key);
                        // The value is not rewritten when it is already valid and equal. An
                        // undefined old integer is always overwritten.
                        if(integer.Valid && integer.Value == val)
                            return;
                    }
                    catch (Exception ) { }
                }
                else
                    data.removeValue(key);
            }
            data.setInteger(key, val);
        }

        /**
         * Converts existing value to a float value or creates a new float value.
         * @param data A reference to the dataset.
         * @param key The final key in the input data set.
         * @param val The float to set (or null).
         */
        public static void SetFloat(DataSet data, string key, Nullable<double> val)
        {
            if(data.exists(key))
            {
                Value old_val = data.getValue(key);
                if(old_val is FloatValue)
                {
                    try
                    {
                        // Both sides are compared as nullable doubles, so an undefined old value
                        // equals a null val and is left as it is.
                        if(CDouble.ToNullable(data.getFloat(key)) == val)
                            return;
                    }
                    catch (Exception ) { }
                }
                else
                    data.removeValue(key);
            }
            data.setFloat(key, DoubleEx.FromNullable(val));
        }

        /**
         * Converts existing value to a time value or creates a new time value.
         * @param data A reference to the dataset.
         * @param key The final key in the input data set.
         * @param val The time to set.
         */
        public static void SetTime(DataSet data, string key, CDouble val)
        {
            if(data.exists(key))
            {
                Value old_val = data.getValue(key);
                if(old_val is TimeValue)
                {
                    try
                    {
                        // Object.Equals also treats two null times as equal, so an undefined time
                        // is not rewritten with null.
                        if(Object.Equals(data.getTime(key), val))
                            return;
                    }
                    catch (Exception ) { }
                }
                else
                    data.removeValue(key);
            }
            data.setTime(key, val);
        }

        /**
         * Converts existing value to a time value or creates a new time value.
         * @param data A reference to the dataset.
         * @param key The final key in the input data set.
         * @param val The time to set.
         */
        public static void SetTime(DataSet data, string key, double val)
        {
            SetTime(data, key, new CDouble(val));
        }

        /**
         * Converts existing value to a string value or creates a new string value.
         * @param data A reference to the dataset.
         * @param key The final key in the input data set.
         * @param val The String to set.
         * @return True if the string is changed
         */
        public static bool SetString(DataSet data, string key, string val)
        {
            // The return value tells the caller whether anything was written. It is false only
            // when an existing string value already holds an equal string.
            if(data.exists(key))
            {
                Value old_val = data.getValue(key);
                if(old_val is StringValue)
                {
                    try
                    {
                        string old_str = data.getString(key);
                        if (StringUtilities.Equals(old_str, val))
                            return false;						// No change
                    }
                    catch (Exception ) { }
                }
                else
                    data.removeValue(key);
            }
            data.setString(key, val);
            return true;
        }

        /**
         * Converts existing value to a boolean value or creates a boolean string value.
         * @param data A reference to the dataset.
         * @param key The final key in the input data set.
         * @param val The boolean to set.
         */
        public static void SetBoolean(DataSet data, string key, bool val)
        {
            if(data.exists(key))
            {
                Value old_val = data.getValue(key);
                if(old_val is BooleanValue)
                {
                    try
                    {
                        bool old_bool = data.getRawBoolean(key);
                        if (old_bool == val)
                            return;
                    }
                    catch (Exception ) { }
                }
                else
                    data.removeValue(key);
            }
            data.setBoolean(key, val);
        }

        /**
         * Sets an existing boolean value unless it is already equal or creates a new boolean value.
         * Throws if the existing value is not a boolean value.
         * @param parent A reference to the dataset.
         * @param key The final key in the input data set.
         * @param value The boolean to set (or null).
         */
        public static void SetBooleanIfDiff(this DataSet parent, string key, Nullable<bool> value)
        {
            // Unlike SetBoolean, an existing value of another type is not replaced. It throws, as
            // documented above.
            Value val = parent.getValueWeak(key);
            if(val == null)
            {
                parent.setBoolean(key, CBoolean.FromNullable(value));
                return;
            }
            BooleanValue bVal = val as BooleanValue;
            if(bVal == null)
            {
                throw new GaltaVan.DataSets.DataSetException("Invalid cast");
            }
            Nullable<bool> optVal = CBoolean.ToNullable(bVal.Get());
            if(optVal == value)
                return;
            // The existing value object is updated in place, so references other code holds to it
            // stay valid.
            bVal.Set(CBoolean.FromNullable(value));
        }

        //! Converts existing value to an integer (constant) or creates a new integer (constant) value.
        /**
         * Convenience routine to make reading the code more intuitive.
         * @param dataset A reference to the dataset.
         * @param key The final key in the input data set.
         * @param val The integer to set.
         */
        public static void SetIntegerConstant(DataSet dataset, string key, int val)
        {
		    SetInteger(dataset, key, val);
            // The constant flag is set even when SetInteger left the value unchanged, so calling
            // this marks an existing value as constant.
            dataset.getValue(key).IsConstant = true;
        }

        //! Sets a value to an existing float value (constant) or creates a new float (constant) value.
        /**
         * Convenience routine to make reading the code more intuitive.
         * @param dataset A reference to the dataset.
         * @param key The final key in the input data set.
         * @param val The float to set.
         */
        public static void SetFloatConstant(DataSet dataset, string key, double val)
        {
            SetFloat(dataset, key, val);
            dataset.getValue(key).IsConstant = true;
        }

	    //! Sets a value to an existing time value (constant) or creates a new time value (constant).
	    /**
	     * Convenience routine to make reading the code more intuitive.
	     * @param dataset A reference to the dataset.
	     * @param key The final key in the input data set.
	     * @param val The time to set.
	     */
        public static void SetTimeConstant(DataSet dataset, string key, CDouble val)
        {
            SetTime(dataset, key, val);
            dataset.getValue(key).IsConstant = true;
        }

        //! Sets a value to an existing time value (constant) or creates a new time value (constant).
        /**
         * Convenience routine to make reading the code more intuitive.
         * @param dataset A reference to the dataset.
         * @param key The final key in the input data set.
         * @param val The time to set.
         */
        public static void SetTimeConstant(DataSet dataset, string key, double val)
        {
		    SetTime(dataset, key, val);
            dataset.getValue(key).IsConstant = true;
        }

        //! Sets a value to an existing string value (constant) or creates a new string value (constant).
        /**
         * Convenience routine to make reading the code more intuitive.
         * @param dataset A reference to the dataset.
         * @param key The final key in the input data set.
         * @param data The string to set.
         */
        public static void SetStringConstant(DataSet dataset, string key, string data)
        {
		    SetString(dataset, key, data);
            dataset.getValue(key).IsConstant = true;
        }

        //! Sets a value to an existing boolean value (constant) or creates a new boolean value (constant).
        /**
         * Convenience routine to make reading the code more intuitive.
         * @param dataset A reference to the dataset.
         * @param key The final key in the input data set.
         * @param val The bool to set.
         */
        public static void SetBoolConstant(DataSet dataset, string key, bool val)
        {
		    SetBoolean(dataset, key, val);
            dataset.getValue(key).IsConstant = true;
        }

        //! Checks if a float value differs from the given value.
        /**
         * @return Returns true if the value does not exist as a float value or
         * if it differs from the given value.
         */
        public static bool IsFloatDiff(this DataSet parent, string key, Nullable<double> value)
		{
			// A missing value and a value of another type both count as different, so the caller
			// will write the value.
			FloatValue val = parent.getValueWeak(key) as FloatValue;
			if(val == null)
				return true;									// new value
			DoubleEx optVal = val.Get();
			// Comparing as nullable doubles makes undefined equal to a null value, so
			// undefined-to-null is not a difference.
			return (optVal.ToNullable() != value);				// Old value is different
		}

		//! Sets a value to an existing float value or creates a new if the value does not exists.
		/**
		 * If the value is already equal it is not rewritten, so no change
		 * is signalled. Throws if the existing value is not a float value.
		 */
		public static void SetFloatIfDiff(this DataSet parent, string key, Nullable<double> value)
		{
			Value val = parent.getValueWeak(key);
			if(val == null)
			{
				parent.setFloat(key, DoubleEx.FromNullable(value));
				return;
			}
			FloatValue fVal = val as FloatValue;
			if(fVal == null)
			{
				throw new DataSetException("Invalid cast");
			}
			DoubleEx optVal = fVal.Get();
			if(optVal.ToNullable() == value)
				return;
			fVal.Set(DoubleEx.FromNullable(value));
		}
		
	    /** 
	     * Returns an optional int value. It is null if the value
	     * does not exist.
	     */
	    public static Nullable<int> GetOptionalInt(this DataSet parent, string key)
	    {
		    // A value of a type other than integer also gives null, not only a missing key.
		    IntegerValue val = parent.getValueWeak(key) as IntegerValue;
		    if(val == null)
			    return null;
		    return CInteger.ToNullable(val.Get());
	    }
	
	    /** 
	     * Returns an optional boolean value. It is null if the value
	     * does not exist.
	     */
	    public static Nullable<bool> GetOptionalBool(this DataSet parent, string key)
	    {
		    BooleanValue val = parent.getValueWeak(key) as BooleanValue;
		    if(val == null)
			    return null;
		    return CBoolean.ToNullable(val.Get());
	    }
	
	    /**
	     * Appends data to an existing TableValue at the following rows
	     * time, yColumnName, connect
	     * If the table does not exists nothing is done.
	     * @param silentAutoOrder This is a workaround for the auto order case. If the
	     * data is added in a reverse order then the new value replaces the old value. This flag
	     * will disable the connect flag to be set to false (when silentAutoOrder set to true) the
	     * x-value is the same as an existing.
	     */
	    public static void appendTimedDataToTable(TableValue table, string yColumnName, 
			    AbsTime time, double yValue, bool silentAutoOrder) 
	    {
		    if(table == null)
			    return;
		    // The write lock covers the whole read-trim-append sequence, so the time, y and
		    // connection columns keep the same length for other readers.
		    using(AcquiredLock Lock = table.lockNonRecursive(LockType.WRITE))
		    {
                try
                {
                    IDoubleVector yvalues = table.getDoubleColumn(yColumnName);
                    IDoubleVector times = table.getDoubleColumn("time");
                    IBoolVector connections = table.getConnectionColumn();
                    double newTime = time.ToDouble();
                    //for r3.0 tables with not interpolation hints set the connection column may be non existent if work around that
                    //allows continous growth
                    //The connection column is also allowed to not exist even tho it is set to true
                    // if it is viewed as a history and not all finished calculated data for
                    //the table

                    if (times.Count > 0 && times[times.Count - 1] - newTime > 0)
                    {
                        //if there is data for a timespan in the future - remove that data
                        //or if the difference is less than 2 seconds ignore the value.
                        if (times[times.Count - 1] - newTime < 2)
                            return;
                        // Samples are removed from the end backwards while their time is at or
                        // after the new time, so every column shrinks by the same count.
                        for (int i = times.Count - 1; i >= 0 && times[i] >= newTime; i--)
                        {
                            times.RemoveAt(i);
                            yvalues.RemoveAt(i);
                            connections.RemoveAt(i);
                            //Even while updating a silent autoorder all new added values are always
                            //connected as they should not be considered as a change by the end user
                            //only by the test itself only older values must be marked unconnected
                            if (!silentAutoOrder && i > 0)
                                connections[i - 1] = false;
                        }
                    }
                    yvalues.Add(yValue);
                    times.Add(newTime);
                    // A new point is always stored as connected. Only breakTimedTable or
                    // AT_DISCONNECT marks the end of a line.
                    connections.Add(true);
                }
                catch (DataSetException ex)
                {
                    Unexpected.exception(ex);
                }
            }
	    }

	    public static void appendTimedDataToTable(TableValue table, string yColumnName, 
			      AbsTime time, double yValue) 
	    {
		    appendTimedDataToTable(table, yColumnName, time, yValue, false);
	    }

	    /**
	     * Will append something the write null the next time data is added to a table 
	     * (which creates a new graph line). Invalid usage:
	     * change data, change data-sec, run test, check results
	     */
	    public static void breakTimedTable(TableValue table)
	    {
		    if(table == null)
			    return;
		    // The lock is released by an explicit Unlock and not by using, so an exception from
		    // getConnectionColumn leaves the lock held.
		    AcquiredLock Lock = table.lockNonRecursive(LockType.WRITE);
		    IBoolVector connections = table.getConnectionColumn();
		    int count = connections.Count;
		    // Only the last sample is marked, so the next appended point starts a new line. An
		    // empty table is left unchanged.
		    if(count > 0)
			    connections[count-1] = false;
		    Lock.Unlock();
	    }

	    /**
	     * @param dataSet The dataset where the result shall be placed.
	     * @param tableName Path to table name 
	     * @param localizedTableName A name to be displayed. May be null if tableName is
	     * already localized.
	     * @param yValuesName The column to be shown in plots by default.
	     * @param localizedYValuesName The localized name of the column.
	     * @param quantity Column information.
	     * @param unit Column information.
	     */
	    public static TableValue addTimedTable(DataSet dataSet, string tableName, 
			    string localizedTableName, string yValuesName, 
			    string localizedYValuesName, string quantity, 
			    string unit, int flags, double expectedNoise)
	    {
		    //Check for name for component -> not localized at this level
            int error_idx = -1;

		    // An existing table is kept and updated unless a flag or a column mismatch requires it
		    // to be rebuilt. It is then removed and recreated at the same position.
		    if(dataSet.exists(tableName))
		    {
			    TableValue found = dataSet.getTable(tableName);
                using (found.lockNonRecursive(LockType.WRITE))
                {
                    bool breakTable = (flags & AT_CLEAR_ALWAYS) != 0;
                    // A table that lacks the requested y column is always rebuilt, whatever the
                    // flags say.
                    if (found.hasColumn(yValuesName) == false)
                        breakTable = true;
                    if ((flags & AT_CLEAR_ON_UNIT_MISMATCH) != 0)
                    {
                        if (found.hasColumn(yValuesName))
                        {
                            // Quantity is checked first and unit second. A difference in either
                            // one rebuilds the table.
                            if (StringUtilities.Equals(found.getColumnQuantity(yValuesName), quantity) == false)
                                breakTable = true;
                            else if (StringUtilities.Equals(found.getColumnUnit(yValuesName), unit) == false)
                                breakTable = true;
                        }
                        else
                            breakTable = true;
                    }
                    if (breakTable)
                    {
                        // The position is remembered before removal, so the recreated table is
                        // inserted where the old one was and the order of the parent data set is
                        // kept.
                        error_idx = dataSet.IndexOf(tableName);
                        dataSet.removeValue(tableName);
                    }
                    else
                    {
                        //Update the localized name if it has changed
                        if (StringUtilities.Equals(dataSet.getLocalizedPath(tableName), localizedTableName) == false)
                            dataSet.setLocalizedName(tableName, localizedTableName);
                        //Make sure that all existing connections is marked as stopped
                        //this needs to be done if the test is disconnected else a mismach
                        //between a new x-value will/can occur
                        if ((flags & AT_DISCONNECT) != 0)
                        {
                            IBoolVector connections = found.getConnectionColumn();
                            if (connections.Count > 0)
                                connections[connections.Count - 1] = false;
                        }
                        if (StringUtilities.Equals(found.getLocalizedName(yValuesName), localizedYValuesName) == false)
                            found.setLocalizedName(yValuesName, localizedYValuesName);
                        // An expectedNoise of zero means "not given". The existing column info is
                        // then left as it is, not cleared.
                        if (expectedNoise != 0)
                        {
                            DataSet info = found.createColumnInfo(yValuesName);
                            info.setFloat("expectedNoise", expectedNoise);
                        }
                        // This returns while still inside the lock's using block, so the lock is
                        // released on this path as well.
                        return found;
                    }
                }
		    }
		    TableValue val = new TableValue();
		    // Every table created here gets the fixed column name "time", which
		    // appendTimedDataToTable reads by that name.
		    val.addTimeColumn("time", LabAssistantResources.GetDefaultString("time"));
		    val.addDoubleColumn(yValuesName, localizedYValuesName);
		    val.setColumnQuantity(yValuesName, quantity);
		    val.setColumnUnit(yValuesName, unit);
		    if(expectedNoise != 0)
		    {
			    DataSet info = val.createColumnInfo(yValuesName);
			    info.setFloat("expectedNoise", expectedNoise);
		    }

		    // error_idx is non-negative only when an existing table was removed above.
		    if(error_idx >= 0)
			    dataSet.insertValueAt(val, tableName, localizedTableName, error_idx);
		    else
			    dataSet.addValue(val, tableName, localizedTableName);
		    return val;
	    }

	    public static TableValue addTimedTable(DataSet dataSet, string tableName, 
			      string localizedTableName, string yValuesName, 
			      string localizedYValuesName, string type, 
			      string unit, int flags)
	    {
		    return addTimedTable(dataSet, tableName, localizedTableName,
				    yValuesName, localizedYValuesName, type, unit, flags, 0);
	    }

	    /**
	     * Just calls addTimedTable with different parameter list for backwards compability
	     */
	    public static TableValue addTimedTable(DataSet dataSet, string tableName, 
			      string localizedTableName, string yValuesName, 
			      string localizedYValuesName, string type, 
			      string unit, bool disconnect)
	    {
		    // The bool is mapped only to AT_DISCONNECT. The clear flags cannot be requested
		    // through this overload.
		    return addTimedTable(dataSet, tableName, localizedTableName, 
						yValuesName, localizedYValuesName, type, 
						unit, disconnect ? AT_DISCONNECT : 0);
	    }

	    /**
	     * Same as calling addTimedTable and attaching a history to it.
	     * Flags supports AT_DISCONNECT, AT_CLEAR_ALWAYS and AT_CLEAR_ON_UNIT_MISMATCH
	     * and expected noise - depending on if it should be displayed as
	     * real time data or done data.
	     */
	    public static TableValue addTimedHistory(DataSet dataSet, string tableName, 
			      string localizedTableName, string yValuesName, 
			      string localizedYValuesName, string type, 
			      string unit, int flags, double expectedNoise)
	    {
		    TableValue val = addTimedTable(dataSet, tableName, localizedTableName,
				      yValuesName, localizedYValuesName, type, 
				      unit, flags, expectedNoise);
		    // A reducer is created and started on every call, also when addTimedTable returned an
		    // already existing table.
		    ITableReducerInterface reducer = TableReducerManager.CreateTableReducer(val, "time", TableReducer2.RegisteredReducer);
		    reducer.Start();
		    // Marks the table as a history in its info data set. This is the only difference from
		    // a plain timed table apart from the reducer.
		    val.createInfo().setBoolean("isHistory", true);
		    return val;
	    }

	    public static TableValue addTimedHistory(DataSet dataSet, string tableName, 
			      string localizedTableName, string yValuesName, 
			      string localizedYValuesName, string type, 
			      string unit, int flags)
	    {
		    return addTimedHistory(dataSet, tableName, localizedTableName,
				    yValuesName, localizedYValuesName, type, unit,
				    flags, 0);
	    }

	    public static TableValue addTimedHistory(DataSet dataSet, string tableName, 
			      string localizedTableName, string yValuesName, 
			      string localizedYValuesName, string type, 
			      string unit, double expectedNoise)
	    {
		    // Overloads without a flags argument default to AT_DISCONNECT, so any existing line is
		    // ended before new data arrives.
		    return addTimedHistory(dataSet, tableName, localizedTableName,
				    yValuesName, localizedYValuesName, type, unit,
				    AT_DISCONNECT, expectedNoise);
	    }

	    public static TableValue addTimedHistory(DataSet dataSet, string tableName, 
			      string localizedTableName, string yValuesName, 
			      string localizedYValuesName, string type, 
			      string unit)
	    {
		    return addTimedHistory(dataSet, tableName, localizedTableName,
				    yValuesName, localizedYValuesName, type, unit,
				    AT_DISCONNECT, 0);
	    }

	    public static TableValue addTimedHistory(DataSet dataSet, string tableName, 
			      string localizedTableName, string yValuesName, 
			      string localizedYValuesName, string unit)
	    {
		    // The localized column name is also passed as the quantity, so the unit check of
		    // AT_CLEAR_ON_UNIT_MISMATCH compares against it.
		    return addTimedHistory(dataSet, tableName, localizedTableName, 
				      yValuesName, localizedYValuesName, localizedYValuesName, 
				      unit, AT_DISCONNECT, 0);
	    }

	    public static TableValue addTimedHistory(DataSet dataSet, string tableName, 
			      string localizedTableName, string yValuesName, 
			      string localizedYValuesName, string unit,
			      double expectedNoise)
	    {
		    return addTimedHistory(dataSet, tableName, localizedTableName, 
				      yValuesName, localizedYValuesName, localizedYValuesName, 
				      unit, AT_DISCONNECT, expectedNoise);
	    }

        public static TableValue addTimedHistory(DataSet dataSet, string tableName, string yValuesName, string type, string unit)
	    {
		    // Both localized names are null, so the table and column names are shown as they are.
		    return addTimedHistory(dataSet, tableName, null, yValuesName, null, 
				    type, unit, AT_DISCONNECT, 0);
	    }

        public static TableValue addTimedTable(DataSet dataSet, string tableName, string yValuesName, string type, string unit, bool disconnect)
	    {
		    return addTimedTable(dataSet, tableName, null, yValuesName, null, 
				    type, unit, disconnect);
	    }

	    /**
	     * Removes all data before or later than the sent time.
	     * @param after If set only data that are later than the set time are removed instead.
	     */
	    public static void removeTimeInterval(TableValue table, double time, bool after)
	    {
		    using(AcquiredLock table_lock = table.lockNonRecursive(LockType.WRITE))
		    {
                try
                {
                    TableInfoDistiller.ColumnInfo tInfo = TableInfoDistiller.findTimeColumn(table);
                    TableInfoDistiller.ColumnInfo[] floats = TableInfoDistiller.findFloatColumns(table);
                    TableInfoDistiller.ColumnInfo[] strings = TableInfoDistiller.findStringColumns(table);
                    // A table without a time column is left unchanged.
                    if (tInfo == null)
                        return;

                    IDoubleVector time_vec = table.getDoubleColumn(tInfo.name);
                    IDoubleVector[] float_vec = new IDoubleVector[floats.Length];
                    StringVector[] string_vec = new StringVector[strings.Length];
                    IBoolVector connections = table.getConnectionColumn();

                    for (int i = 0; i < floats.Length; i++)
                        float_vec[i] = table.getDoubleColumn(floats[i].name);

                    for (int i = 0; i < strings.Length; i++)
                        string_vec[i] = table.getStringColumn(strings[i].name);

                    if (after)
                    {
                        //find first index larger than time
                        int idx = time_vec.Count;
                        // This scans backwards past every sample later than time, leaving idx at
                        // the last sample at or before time, or at -1.
                        while (--idx >= 0 && time_vec[idx] > time)
                            ;
                        if (idx >= time_vec.Count)
                            return;
                        // Everything after idx is removed. For example, with times 1, 2, 3, 4 and
                        // time 2.5, idx becomes 2 and two samples are removed, leaving 1 and 2.
                        idx++; //exclude the found idx.
                        time_vec.removeElements(idx, time_vec.Count - idx);
                        for (int i = 0; i < float_vec.Length; i++)
                            float_vec[i].removeElements(idx, float_vec[i].Count - idx);
                        for (int i = 0; i < string_vec.Length; i++)
                            string_vec[i].removeElements(idx, string_vec[i].Count - idx);
                        // The connection column may be absent, so it is trimmed only if it exists.
                        if (connections != null)
                            connections.removeElements(idx, connections.Count - idx);
                    }
                    else
                    {
                        //find first index not smaller than time
                        int idx = 0;
                        // This stops at the first sample whose time is not earlier than time.
                        while (idx < time_vec.Count && time_vec[idx] < time)
                            idx++;
                        // Nothing lies before time, so there is nothing to remove.
                        if (idx == 0)
                            return;
                        // Stepping back one keeps the last sample before time. For example, with
                        // times 1, 2, 3, 4 and time 3, the scan stops at 2, idx becomes 1, and
                        // only the sample at 1 is removed, leaving 2, 3, 4.
                        idx--;
                        time_vec.removeElements(0, idx);
                        for (int i = 0; i < float_vec.Length; i++)
                            float_vec[i].removeElements(0, idx);
                        for (int i = 0; i < string_vec.Length; i++)
                            string_vec[i].removeElements(0, idx);
                        if (connections != null)
                            connections.removeElements(0, idx);
                    }
                }
                catch (DataSetException ex)
                {
                    Unexpected.exception(ex);
                }
            }
	    }

        public static VectorValue addEventHistory(DataSet dataSet, string historyName, string localizedHistoryName)
	    {
		    VectorValue history;
		    if(dataSet.exists(historyName) == true)
			    history = (VectorValue)dataSet.getValue(historyName);
		    else
		    {
			    history = new VectorValue();
			    dataSet.addValue(history, historyName, localizedHistoryName);
		    }
		    // A new reducer is attached on every call, also for an existing history. The object
		    // itself is not kept here.
		    new EventHistoryReducer(history);
		    return history;
	    }

	    public static VectorValue addEventHistory(DataSet dataSet, string historyName)
	    {
		    return addEventHistory(dataSet, historyName, null);
	    }


	    private static void removeInfoValue(Value val, string key)
	    {
		    DataSet infos = val.getInfo();
		    if(infos == null)
			    return;
		    if(infos.exists(key))
			    infos.removeValue(key);
		    // An info data set left empty is dropped entirely, so values without info carry none.
		    if(infos.size() == 0)
			    val.setInfo(null);
	    }

	    private static void setInfoString(Value val, string key, string infoStr)
	    {
		    // A null string removes the info entry instead of storing null.
		    if(infoStr != null)
			    val.setInfoString(key, infoStr);
		    else
                removeInfoValue(val, key);
	    }

	    /**
         * Adds a float value or updates an existing one to the correct version
	     * and default value.
         * Checks the value of a special info tag (version) to se if it
         * needs to be updated. This works in the following fashion:<br />
         * If no tag exists in the value the value is updated and the vesion
         * tag is set.<br />
         * If a version exists and the version form the input is greater 
         * than the version already in the value (existing version & 0x7fffffff)
         * it is updated and the new version number is set. The version number
         * written is formated so that the most significant bit (BitUserModified)
         * is withheld.<br />
         * If the version exists and the version flag from the input parameter
         * is equal then the BitUserModified is checked. If this bit is set the
         * value is not updated. If the bit is not set the value is updated and
         * the old version flag is left unchanged.<br />
         * The user modified bit is set by the property panel when the user manually
         * modifies a property. DataSetUtil.FlagUserModified is also called when
         * reading a value with getCDouble, getBoolean and getCInteger as the user
         * will use the value found - not default.
         * @param valueVersion Version number (or Undefined to disable version
         * checking). The most significant bit is ignored and always set to zero
         * when setting the flag.
         */
	    public static FloatValue AddFloatValue(DataSet dataSet, string valueName, 
		    DoubleEx defaultValue, string unit, Prefix defaultPrefix, 
		    IntEx valueVersion)
	    {
		    // The cast throws if an existing value with this name is not a float.
		    FloatValue val = (FloatValue)dataSet.getValueWeak(valueName);
		    if(val == null)
		    {
			    val = dataSet.setFloat(valueName, defaultValue, unit);
                // An undefined version creates the value without a version tag. Such a value can
                // never be flagged as user-modified later.
                if (valueVersion.Valid == true)
				    val.setInfoInt("version", CInteger.FromIntEx(valueVersion));
		    }
		    else
		    {
			    // The unit is always brought up to date, even when the value itself is kept.
			    val.Unit = unit;
                if (valueVersion.Valid == true)
                {
                    CInteger version = val.getInfoInt("version");
                    bool updatevalue = false;
                    if (version == null)
                        updatevalue = true;                                     //If there is no version we need to update it to the correct version. TO asure that legacy files are updated the correct way!
                    else
                    {
                        int integer = version.intValue();
                        // The low 31 bits hold the version number and the sign bit is the
                        // user-modified flag. For example, a stored -2147483645 has the flag set
                        // and version 3. A default of version 4 overwrites it, while a default of
                        // version 3 keeps the user's value.
                        int fileVersionNumber = integer & MaskVersion;          //Only use the first 31 bits to create the version number. The last bit flags manually modification.
                        bool userModifiedFlag = ((integer & BitUserModified) != 0);
                        
                        // A stored version higher than the requested one never triggers an update.
                        if(fileVersionNumber < valueVersion.Value)
                            updatevalue = true;                                 //If new default value has a higher version number we need to update it to the correct version.
                        else if(((IntEx)fileVersionNumber) == valueVersion && !userModifiedFlag)
                            updatevalue = true;                                 // If all is equal it does not matter what value we create
                    }
                    if(updatevalue)
                    {
					    val.Set(defaultValue);
                        // The version is written without the user-modified bit, so an update
                        // clears the user's flag.
                        val.setInfoInt("version", CInteger.FromIntEx(valueVersion));
                    }
                }
		    }
			    // The default prefix is refreshed on every call, for new and existing values
			    // alike. A prefix that is NONE or invalid removes the tag.
			    if(defaultPrefix.Valid && defaultPrefix != Prefix.NONE)
				    val.setInfoInt("defaultPrefix", new CInteger(defaultPrefix.Exponent));
			    else
				    removeInfoValue(val, "defaultPrefix");
		    return val;
	    }



	    public static FloatValue addFloatValue(this DataSet dataSet, string valueName, 
			      CDouble defaultValue, string unit, Prefix defaultPrefix)
	    {
		    return AddFloatValue(dataSet, valueName, CDouble.ToDoubleEx(defaultValue),
                unit, defaultPrefix, IntEx.Undefined);
	    }

	    public static FloatValue addFloatValue(this DataSet dataSet, string valueName, 
			      double defaultValue, string unit, Prefix defaultPrefix)
	    {
		    return addFloatValue(dataSet, valueName, new CDouble(defaultValue), unit, defaultPrefix);
	    }

	    public static FloatValue addFloatValue(this DataSet dataSet, string valueName, 
			      double defaultValue, string unit)
	    {
		    return addFloatValue(dataSet, valueName, new CDouble(defaultValue), 
				      unit, Prefix.NONE);
	    }

	    public static FloatValue AddFloatValue(DataSet dataSet, string valueName, DoubleEx defaultValue, string unit, IntEx valueVersion)
	    {
		    return AddFloatValue(dataSet, valueName, defaultValue, unit, Prefix.NONE, valueVersion);
	    }

	    public static FloatValue addFloatValue(this DataSet dataSet, string valueName, string unit)
	    {
		    return addFloatValue(dataSet, valueName, null, unit, Prefix.NONE);
	    }

	    public static FloatValue addFloatValue(this DataSet dataSet, string valueName, 
			      string unit, Prefix defaultPrefix)
	    {
		    return addFloatValue(dataSet, valueName, null, unit, defaultPrefix);
	    }

	    public static FloatValue addFloatValue(this DataSet dataSet, string valueName, Nullable<double> defaultValue)
	    {
		    return addFloatValue(dataSet, valueName, CDouble.FromNullable(defaultValue), null, Prefix.NONE);
	    }

	    public static FloatValue AddFloatValue(DataSet dataSet, string valueName, DoubleEx defaultValue, IntEx valueVersion)
	    {
		    return AddFloatValue(dataSet, valueName, defaultValue, null, Prefix.NONE, valueVersion);
	    }

	    public static FloatValue addFloatValue(this DataSet dataSet, string valueName)
	    {
		    return addFloatValue(dataSet, valueName, null, null, Prefix.NONE);
	    }

	    /**
	     * @param dataSet Dataset where the parameter is added if not present.
	     * @param valueName The key of the value to add.
	     * @param srcDataSet If dataSet does not contain valueName this is searched instead
	     * and if the value is present here it is set in dataset instead of the specifed
	     * default.
	     * @return Returns true if the value is copied from srcValue
	     */
	    public static bool addFloatValue(this DataSet dataSet, string valueName, 
			      DataSet srcDataSet, CDouble defaultValue, string unit)
	    {
		    bool value_updated = false;

		    // An existing value keeps its content. Only its unit is refreshed and false is
		    // returned.
		    FloatValue val = (FloatValue)dataSet.getValueWeak(valueName);
		    if(val == null)
		    {
			    if(srcDataSet != null)
			    {
				    FloatValue srcVal = 
							    (FloatValue)srcDataSet.getValueWeak(valueName);
				    if(srcVal != null)
				    {
					    // The source value's content replaces the default, but the unit argument
					    // is still used.
					    defaultValue = CDouble.FromDoubleEx(srcVal.Get());
					    value_updated = true;
				    }
			    }
			    dataSet.setFloat(valueName, defaultValue, unit);
		    }
		    else
			    val.Unit = unit;
		    return value_updated;
	    }

	    public static bool addFloatValue(this DataSet dataSet, string valueName, 
			      DataSet srcDataSet, double defaultValue, string unit)
	    {
		    return addFloatValue(dataSet, valueName, srcDataSet, new CDouble(defaultValue), unit);
	    }

	    public static bool addFloatValue(this DataSet dataSet, string valueName, 
			      DataSet srcDataSet, double defaultValue)
	    {
		    return addFloatValue(dataSet, valueName, srcDataSet, 
						    new CDouble(defaultValue), null);
	    }

	    /**
	     * @return Returns the added or existing value
	     */
	    public static FloatValue addLocalFloatValue(DataSet dataSet, 
				  string valueName, string localizedName, double defaultValue, 
				  string unit)
	    {
		    FloatValue val = (FloatValue)dataSet.getValueWeak(valueName);
		    if(val == null)
		    {
			    val = dataSet.setFloat(valueName, defaultValue, unit);
		    }
		    else
			    val.Unit = unit;
		    dataSet.setLocalizedName(valueName, localizedName);
		    return val;
	    }

	    /**
	     * @return Returns the added or existing value
	     */
	    public static FloatValue addLocalFloatValue(DataSet dataSet, string valueName, 
				      string localizedName, double defaultValue)
	    {
		    FloatValue val = (FloatValue)dataSet.getValueWeak(valueName);
		    if(val == null)
		    {
			    // No unit is given here, and an existing value's unit is left untouched, unlike
			    // the overload that takes a unit.
			    val = dataSet.setFloat(valueName, defaultValue);
		    }
		    dataSet.setLocalizedName(valueName, localizedName);
		    return val;
	    }

	    /**
	     * @return Returns the added or existing value
	     */
	    public static FloatValue addLocalFloatValue(DataSet dataSet, string valueName, string localizedName)
	    {
		    FloatValue val = (FloatValue)dataSet.getValueWeak(valueName);
		    if(val == null)
		    {
			    val = dataSet.setFloat(valueName, null);
		    }
		    dataSet.setLocalizedName(valueName, localizedName);
		    return val;
	    }

	    /**
	     * @return Returns the added or existing value
	     */
	    public static FloatValue addLocalFloatValue(DataSet dataSet, 
				  string valueName, string localizedName, string unit)
	    {
		    FloatValue val = (FloatValue)dataSet.getValueWeak(valueName);
		    if(val == null)
		    {
			    val = dataSet.setFloat(valueName, null, unit);
		    }
		    else
			    val.Unit = unit;
		    dataSet.setLocalizedName(valueName, localizedName);
		    return val;
	    }

	    public static bool addLocalFloatValue(DataSet dataSet, 
				  string valueName, string localizedName, 
				  DataSet srcDataSet, CDouble defaultValue, 
				  string unit)
	    {
		    bool value_updated = false;

		    FloatValue val = (FloatValue)dataSet.getValueWeak(valueName);
		    if(val == null)
		    {
			    if(srcDataSet != null)
			    {
				    FloatValue srcVal = (FloatValue)srcDataSet.getValueWeak(valueName);
				    if(srcVal != null)
				    {
					    defaultValue = CDouble.FromDoubleEx(srcVal.Get());
					    value_updated = true;
				    }
			    }
			    dataSet.setFloat(valueName, defaultValue, unit);
		    }
		    else
			    val.Unit = unit;
		    dataSet.setLocalizedName(valueName, localizedName);
		    return value_updated;
	    }

	    public static bool addLocalFloatValue(DataSet dataSet, 
				  string valueName, string localizedName, 
				  DataSet srcDataSet, double defaultValue, 
				  string unit)
	    {
		    return addLocalFloatValue(dataSet, valueName, localizedName, srcDataSet, 
						    new CDouble(defaultValue), unit);
	    }

	    public static FloatValue addTimeValue(this DataSet dataSet, string valueName)
	    {
		    TimeValue val = (TimeValue)dataSet.getValueWeak(valueName);
		    if(val == null)
		    {
			    val = dataSet.setTime(valueName, null);
		    }
		    return val;
	    }

	    public static IntegerValue addIntegerValue(this DataSet dataSet, string valueName, int defaultValue)
	    {
		    IntegerValue val = (IntegerValue)dataSet.getValueWeak(valueName);
		    if(val == null)
		    {
			    val = dataSet.setInteger(valueName, new CInteger(defaultValue));
		    }
		    return val;
	    }

	    public static IntegerValue addIntegerValue(this DataSet dataSet, string valueName)
	    {
		    IntegerValue val = (IntegerValue)dataSet.getValueWeak(valueName);
		    if(val == null)
		    {
			    val = dataSet.setInteger(valueName, null);
		    }
		    return val;
	    }

	    /**
	     * The value is copied from srcDataSet if it does not exist in dataSet
	     * but does in srcDataSet. If it could not be copied the value set is equal
	     * to defaultValue.
	     * @param dataSet The dataset where the value shall be added unless present.
	     * @param valueName The key of the value to add.
	     * @param srcDataSet Source where the value is copied from.
	     * @param defaultValue The default value is no present.
	     * @return True if the value is present in srcDataSet.
	     */
	    public static bool addIntegerValue(this DataSet dataSet, string valueName, 
			      DataSet srcDataSet, CInteger defaultValue)
	    {
		    bool val_found = false;

		    IntegerValue val = (IntegerValue)dataSet.getValueWeak(valueName);
		    if(val == null)
		    {
			    if(srcDataSet != null)
			    {
				    IntegerValue srcVal = (IntegerValue)srcDataSet.getValueWeak(valueName);
				    if(srcVal != null)
				    {
					    // The value is copied as it is, so an undefined source value produces an
					    // undefined value here too.
					    defaultValue = srcVal.Get();
					    val_found = true;
				    }
			    }
			    dataSet.setInteger(valueName, defaultValue);
		    }
		    return val_found;
	    }

	    public static bool addIntegerValue(this DataSet dataSet, string valueName, 
			      DataSet srcDataSet, int defaultValue)
	    {
		    bool val_found = false;

		    IntegerValue val = (IntegerValue)dataSet.getValueWeak(valueName);
		    if(val == null)
		    {
			    IntegerValue srcVal;
			    CInteger default_val;
			    if(srcDataSet != null)
			    {
				    srcVal = (IntegerValue)srcDataSet.getValueWeak(valueName);
				    if(srcVal != null)
				    {
					    default_val = srcVal.Get();
					    val_found = true;
				    }
				    else
					    default_val = new CInteger(defaultValue);
			    }
			    else
				    default_val = new CInteger(defaultValue);
			    dataSet.setInteger(valueName, default_val);
		    }
		    return val_found;
	    }

	    public static IntegerValue addLocalIntegerValue(DataSet dataSet, 
				    string valueName, string localizedName, int defaultValue)
	    {
		    IntegerValue val = (IntegerValue)dataSet.getValueWeak(valueName);
		    if(val == null)
		    {
			    val = dataSet.setInteger(valueName, new CInteger(defaultValue));
		    }
		    dataSet.setLocalizedName(valueName, localizedName);
		    return val;
	    }

	    public static IntegerValue addLocalIntegerValue(DataSet dataSet, string valueName, string localizedName)
	    {
		    IntegerValue val = (IntegerValue)dataSet.getValueWeak(valueName);
		    if(val == null)
		    {
			    val = dataSet.setInteger(valueName, null);
		    }
		    dataSet.setLocalizedName(valueName, localizedName);
		    return val;
	    }

	    public static bool addLocalIntegerValue(DataSet dataSet, string valueName, 
				      string localizedName, DataSet srcDataSet, 
				      CInteger defaultValue)
	    {
		    bool val_found = false;

		    IntegerValue val = (IntegerValue)dataSet.getValueWeak(valueName);
		    if(val == null)
		    {
			    if(srcDataSet != null)
			    {
				    IntegerValue srcVal = 
						    (IntegerValue)srcDataSet.getValueWeak(valueName);
				    if(srcVal != null)
				    {
					    defaultValue = srcVal.Get();
					    val_found = true;
				    }
			    }
			    dataSet.setInteger(valueName, defaultValue);
		    }
		    dataSet.setLocalizedName(valueName, localizedName);
		    return val_found;
	    }

	    public static bool addLocalIntegerValue(DataSet dataSet, string valueName, 
				      string localizedName, DataSet srcDataSet, 
				      int defaultValue)
	    {
		    bool val_found = false;

		    IntegerValue val = (IntegerValue)dataSet.getValueWeak(valueName);
		    if(val == null)
		    {
			    IntegerValue srcVal;
			    CInteger default_val;
			    if(srcDataSet != null)
			    {
				    srcVal = (IntegerValue)srcDataSet.getValueWeak(valueName);
				    if(srcVal != null)
				    {
					    default_val = srcVal.Get();
					    val_found = true;
				    }
				    else
					    default_val = new CInteger(defaultValue);
			    }
			    else
				    default_val = new CInteger(defaultValue);
			    dataSet.setInteger(valueName, default_val);
		    }
		    dataSet.setLocalizedName(valueName, localizedName);
		    return val_found;
	    }

	    /// <summary>
	    /// This follows the same version and user-modified rules as AddFloatValue, without unit or
	    /// prefix handling.
	    /// </summary>
	    public static BooleanValue AddBooleanValue(DataSet dataSet, string valueName, bool defaultValue, IntEx valueVersion)
	    {
		    BooleanValue val = (BooleanValue)dataSet.getValueWeak(valueName);
		    if(val == null)
		    {
			    val = dataSet.setBoolean(valueName, new CBoolean(defaultValue));
			    if(valueVersion.Valid == true)
				    val.setInfoInt("version", CInteger.FromIntEx(valueVersion));
		    }
		    else
		    {
                if (valueVersion.Valid == true)
                {
                    CInteger version = val.getInfoInt("version");
                    bool updatevalue = false;
                    if (version == null)
                        updatevalue = true;                                     //If there is no version we need to update it to the correct version. TO asure that legacy files are updated the correct way!
                    else
                    {
                        int integer = version.intValue();
                        int fileVersionNumber = integer & MaskVersion;              //Only use the first 31 bits to create the version number. The last bit flags manually modification.
                        bool userModifiedFlag = ((integer & BitUserModified) != 0);
                        
                        if(fileVersionNumber < valueVersion.Value)
                            updatevalue = true;                                 //If new default value has a higher version number we need to update it to the correct version.
                        else if(((IntEx)fileVersionNumber) == valueVersion && !userModifiedFlag)
                            updatevalue = true;                                 // If all is equal it does not matter what value we create
                    }
                    if(updatevalue)
                    {
						val.Set(defaultValue);
						val.setInfoInt("version", CInteger.FromIntEx(valueVersion));
                    }
                }
		    }
		    return val;
	    }

	    public static BooleanValue addBooleanValue(this DataSet dataSet, string valueName, bool defaultValue)
	    {
		    return AddBooleanValue(dataSet, valueName, defaultValue, IntEx.Undefined);
	    }

	    public static BooleanValue addBooleanValue(this DataSet dataSet, string valueName)
	    {
		    BooleanValue val = (BooleanValue)dataSet.getValueWeak(valueName);
		    if(val == null)
		    {
			    val = dataSet.setBoolean(valueName, null);
		    }
		    return val;
	    }

	    public static bool addBooleanValue(this DataSet dataSet, string valueName, DataSet srcDataSet, 
			      CBoolean defaultValue)
	    {
		    bool val_found = false;

		    BooleanValue val = (BooleanValue)dataSet.getValueWeak(valueName);
		    if(val == null)
		    {
			    if(srcDataSet != null)
			    {
				    BooleanValue srcVal = 
							    (BooleanValue)srcDataSet.getValueWeak(valueName);
				    if(srcVal != null)
				    {
					    defaultValue = srcVal.Get();
					    val_found = true;
				    }
			    }
			    dataSet.setBoolean(valueName, defaultValue);
		    }
		    return val_found;
	    }

	    public static bool addBooleanValue(this DataSet dataSet, string valueName, DataSet srcDataSet, 
			      bool defaultValue)
	    {
		    return addBooleanValue(dataSet, valueName, srcDataSet, 
				    defaultValue ? CBoolean.TRUE : CBoolean.FALSE);
	    }

	    public static BooleanValue addLocalBooleanValue(DataSet dataSet, 
				    string valueName, string localizedName, bool defaultValue)
	    {
		    BooleanValue val = (BooleanValue)dataSet.getValueWeak(valueName);
		    if(val == null)
		    {
			    val = dataSet.setBoolean(valueName, new CBoolean(defaultValue));
		    }
		    dataSet.setLocalizedName(valueName, localizedName);
		    return val;
	    }

	    public static BooleanValue addLocalBooleanValue(DataSet dataSet, string valueName, string localizedName)
	    {
		    BooleanValue val = (BooleanValue)dataSet.getValueWeak(valueName);
		    if(val == null)
		    {
			    val = dataSet.setBoolean(valueName, null);
		    }
		    dataSet.setLocalizedName(valueName, localizedName);
		    return val;
	    }

	    public static bool addLocalBooleanValue(DataSet dataSet, 
				      string valueName, string localizedName, 
				      DataSet srcDataSet, CBoolean defaultValue)
	    {
		    bool val_found = false;

		    BooleanValue val = (BooleanValue)dataSet.getValueWeak(valueName);
		    if(val == null)
		    {
			    if(srcDataSet != null)
			    {
				    BooleanValue srcVal = 
						    (BooleanValue)srcDataSet.getValueWeak(valueName);
				    if(srcVal != null)
				    {
					    defaultValue = srcVal.Get();
					    val_found = true;
				    }
			    }
			    dataSet.setBoolean(valueName, defaultValue);
		    }
		    dataSet.setLocalizedName(valueName, localizedName);
		    return val_found;
	    }

	    public static bool addLocalBooleanValue(DataSet dataSet, string valueName, 
				      string localizedName, DataSet srcDataSet, 
				      bool defaultValue)
	    {
		    // This delegates to addBooleanValue, so the localized name is set even when the value
		    // already existed.
		    bool ret_val = addBooleanValue(dataSet, valueName, srcDataSet, 
				    defaultValue ? CBoolean.TRUE : CBoolean.FALSE);
		    dataSet.setLocalizedName(valueName, localizedName);
		    return ret_val;
	    }

	    public static StringValue addStringValue(this DataSet dataSet, 
			      string valueName, string defaultValue)
	    {
		    StringValue val = (StringValue)dataSet.getValueWeak(valueName);
		    if(val == null)
			    val = dataSet.setString(valueName, defaultValue);
		    return val;
	    }

	    public static bool addStringValue(this DataSet dataSet, 
			      string valueName, DataSet srcDataSet, 
			      string defaultValue)
	    {
		    bool val_found = false;

		    StringValue val = (StringValue)dataSet.getValueWeak(valueName);
		    if(val == null)
		    {
			    if(srcDataSet != null)
			    {
				    StringValue srcVal = (StringValue)srcDataSet.getValueWeak(valueName);
				    if(srcVal != null)
				    {
					    defaultValue = srcVal.Get();
					    val_found = true;
				    }
			    }
			    dataSet.setString(valueName, defaultValue);
		    }
		    return val_found;
	    }

	    public static StringValue addLocalStringValue(DataSet dataSet, 
			      string valueName, string localizedName, 
			      string defaultValue)
	    {
		    StringValue val = (StringValue)dataSet.getValueWeak(valueName);
		    if(val == null)
			    val = dataSet.setString(valueName, defaultValue);
		    dataSet.setLocalizedName(valueName, localizedName);
		    return val;
	    }

	    public static bool addLocalStringValue(DataSet dataSet, 
			      string valueName, string localizedName, 
			      DataSet srcDataSet, string defaultValue)
	    {
		    bool val_found = false;

		    StringValue val = (StringValue)dataSet.getValueWeak(valueName);
		    if(val == null)
		    {
			    if(srcDataSet != null)
			    {
				    StringValue srcVal = (StringValue)srcDataSet.getValueWeak(valueName);
				    if(srcVal != null)
				    {
					    defaultValue = srcVal.Get();
					    val_found = true;
				    }
			    }
			    dataSet.setString(valueName, defaultValue);
		    }
		    dataSet.setLocalizedName(valueName, localizedName);
		    return val_found;
	    }

	    public static DataSet addDataSet(DataSet dataSet, string name)
	    {
		    DataSet retVal = (DataSet)dataSet.getValueWeak(name);
		    if(retVal == null)
			    retVal = dataSet.addDataSet(null, name);
		    return retVal;
	    }

	    public static DataSet addDataSet(VectorValue vectorValue, int index)
	    {
		    // An existing element at index must be a data set, otherwise the call throws.
		    if(index < vectorValue.Count)
		    {
                Value val = vectorValue[index];
			    if(val is DataSet == false)
				    throw new DataSetException("Illegal type - DataSet was expected");
                return (DataSet)val;
		    }
		    else if(index > vectorValue.Count)
			    throw new DataSetException("Illegal index");

		    DataSet ret = new DataSet();
		    vectorValue.Add(ret);
		    return ret;
	    }

	    public static DataSet addLocalDataSet(DataSet dataSet, string name, string localizedName)
	    {
		    DataSet retVal = (DataSet)dataSet.getValueWeak(name);
		    if(retVal == null)
			    retVal = dataSet.addDataSet(null, name);
		    try
		    {
			    dataSet.setLocalizedName(name, localizedName);
		    }
		    catch(DataSetException ex)
		    {
                Unexpected.exception(ex);
            }
		    return retVal;
	    }

	    /**
	     * @param type The type of the DataSet to add to parent. If parent
	     * does not exist a new type is created. Otherwise the DataSet specified
	     * type must match the input type. If type is null any type is accepted
	     * and if a new child is created the type is set to null.
	     * @param keyChild The key of the child to add to parent or null if added
	     * at end of parent.
	     */
        public static DataSet AddDataSet(DataSet parent, string type, string keyChild)
	    {
		    // An existing child is returned whatever its type is, so the type argument affects
		    // only newly created children.
		    if(parent.exists(keyChild))
		    {
			    return parent.getDataSet(keyChild);
		    }
		    else
		    {
			    DataSet res = parent.addDataSet(type, keyChild);
			    return res;
		    }
	    }


	    /**
	     * Creates a vector value or finds a already existing value
	     * with the same name. The create value is not added to the sequence.
	     */
	    public static VectorValue addVector(this DataSet dataSet, string name)
	    {
		    if(dataSet.exists(name))
		    {
			    try 
			    {
				    // If an existing value is not a vector, the exception is reported and a new
				    // vector is created under the same name.
				    return dataSet.getVector(name);
			    }
			    catch(DataSetException ex)
			    {
                    Unexpected.exception(ex);
                }
		    }
		    return dataSet.newVector(name);
	    }

	    public static VectorValue addLocalVector(DataSet dataSet, string name, string localizedName)
	    {
		    VectorValue retVal = (VectorValue)dataSet.getValueWeak(name);
		    if(retVal == null)
			    retVal = dataSet.newVector(name, localizedName);
		    else
			    dataSet.setLocalizedName(name, localizedName);
		    return retVal;
	    }

	    /**
	     * Adds a vector to a vector value. If index is equal to parents count
	     * the vector is added to the end of the vector.
	     */
	    public static VectorValue addVector(VectorValue parent, int index)
	    {
		    if(index < parent.Count)
		    {
			    Value val = parent[index];
			    if(val is VectorValue == false)
				    throw new DataSetException("Illegal type - VectorValue was expected");
			    return (VectorValue)val;
		    }
		    else if(index > parent.Count)
			    throw new DataSetException("Illegal index");

		    VectorValue ret = new VectorValue();
		    parent.Add(ret);
		    return ret;
	    }

	    /**
	     * Modifies the value version to include the user modified bit.
	     */
	    public static void FlagUserModified(Value val)
	    {
		    CInteger infoVer = val.getInfoInt("version");
		    // A value without a version tag is left unflagged, because there is no number to
		    // attach the bit to.
		    if(infoVer == null)
			    return;
		    int ver = infoVer.intValue();
		    int verNumber = ver & MaskVersion;
		    // The version number is kept and the sign bit is set. For example, version 5 becomes
		    // -2147483643.
		    int newVer = verNumber | BitUserModified;
		    val.setInfoInt("version", CInteger.FromIntEx((IntEx)newVer));
	    }

	    /**
	     * Modifies the value version to include the user modified bit.
	     */
	    public static void FlagUserModified(this DataSet dataset, string key)
	    {
		    Value val = dataset.getValue(key);
		    FlagUserModified(val);
	    }

	    public static void AssignPrimitive(Value dest, Value source, bool ignoreMismatches)
	    {
            try
            {
                Type type = dest.GetType();
                // Types must match exactly, so a TimeValue and a FloatValue count as a mismatch
                // even though the TimeValue is handled through the FloatValue cast below.
                if (type != source.GetType())
                {
                    if (!ignoreMismatches)
                        throw new ArgumentException("Source and destination value must be of the same type");
                    // With ignoreMismatches set, a type mismatch is skipped without any change.
                    return;
                }
                if (type == typeof(FloatValue) || type == typeof(TimeValue))
                    ((FloatValue)dest).Set(((FloatValue)source).Get());
                else if (type == typeof(IntegerValue))
                    ((IntegerValue)dest).Set(((IntegerValue)source).Get());
                else if (type == typeof(BooleanValue))
                    ((BooleanValue)dest).Set(((BooleanValue)source).Get());
                else if (type == typeof(StringValue))
                    ((StringValue)dest).Set(((StringValue)source).Get());
                else
                    throw new ArgumentException("Can only assign primitive values");
            }
            catch (InvalidCastException ex)
            {
                throw new ArgumentException("Destination and source types do not match.", ex);
            }
        }

		
        public static void AssignPrimitive(Value dest, Value source)
        {
            AssignPrimitive(dest, source, false);
        }

		
        public static void AssignDataSet(DataSet dest, DataSet source, bool ignoreMismatches)
        {
	        // The source read lock is taken before the destination write lock. Keeping this order
	        // in other callers avoids two locks being taken in opposite order.
	        using(source.Lock(LockType.READ))
	        using(dest.Lock(LockType.WRITE))
	        {
                foreach (string key in source.getKeys())
                {
                    // Only keys present in both data sets are copied. Keys missing from the
                    // destination are not added, and extra destination keys are not removed.
                    if (dest.exists(key))
                    {
                        Value sourceVal = source.getValue(key);
                        Value destVal = dest.getValue(key);
                        if (sourceVal is DataSet)
                        {
                            if (destVal is DataSet)
                            {
                                DataSetUtil.AssignDataSet((DataSet)destVal, (DataSet)sourceVal, ignoreMismatches);
                            }
                            else
                            {
                                if (!ignoreMismatches)
                                    throw new ArgumentException("Destination and source children do not match");
                            }
                        }
                        else
                            DataSetUtil.AssignPrimitive(destVal, sourceVal, ignoreMismatches);
                    }
                }
            }
        }

		
        public static void AssignDataSet(DataSet dest, DataSet source)
        {
            AssignDataSet(dest, source, false);
        }

	    /**
	     * Function private, should only be used by the core. 
	     */
	    public static DataSet addPIDParameters(DataSet dataSet, string valueName, double defaultP, double defaultI, double defaultD)
	    {
		    // An existing set is returned as it is, so the default gains never overwrite gains
		    // already stored.
		    DataSet PID = (DataSet)dataSet.getValueWeak(valueName);
		    if(PID == null)
		    {
			    PID = dataSet.addDataSet(null, valueName);
			    PID.setFloat("p", defaultP);
			    PID.setFloat("i", defaultI);
			    PID.setFloat("d", defaultD);
		    }
		    return PID;
	    }

	    /**
	     * Function private, should only be used by the core
	     */
	    public static DataSet addPIDParameters(DataSet dataSet, string valueName)
	    {
		    DataSet PID = (DataSet)dataSet.getValueWeak(valueName);
		    if(PID == null)
		    {
			    PID = dataSet.addDataSet(null, valueName);
			    PID.setFloat("p", null);
			    PID.setFloat("i", null);
			    PID.setFloat("d", null);
		    }
		    return PID;
	    }

	    /**
	     * @param dataSet The PID parameter set which gain values should be set.
	     * @param p New p-gain.
	     * @param i New i-gain.
	     * @param d New d-gain.
	     */
	    public static void setPIDParameters(DataSet dataSet, double p, double i, double d, 
			  AbsTime time)
	    {
		    // The three gains are written under one write lock and released with the given time,
		    // so they change together as one step.
		    AcquiredLock Lock = dataSet.Lock(LockType.WRITE);
		    dataSet.setFloat("p", p);
		    dataSet.setFloat("i", i);
		    dataSet.setFloat("d", d);
		    // The lock is released by an explicit Unlock, so an exception from setFloat leaves the
		    // lock held.
		    Lock.Unlock(time);
	    }
    
	    /**
	     * @param recurse Also check all cild DataSets
	     * @param onlyLocalizedValues Check only or all values.
	     * @param retVal Receives a list of relative or absolute paths as strings.
	     */
        private static void getFilteredValues(DataSet dataSet, IDataSetFilter dataSetFilter,
		        bool recurse, bool onlyLocalizedValues, string path, ArrayList retVal)
	    {
            KeyEnumerator enumerator = dataSet.enumerateKeys();
            while (enumerator.hasMoreKeys())
            {
                string key = enumerator.nextKey();
                try
                {
                    // Values without a localized path are skipped together with their children.
                    if (onlyLocalizedValues && dataSet.getLocalizedPath(key) == null)
                        continue;
                    Value val = dataSet.getValue(key);
                    if (dataSetFilter == null || dataSetFilter.Filter(val, key, dataSet))
                    {
                        retVal.Add(path + key);
                    }
                    // Recursion does not depend on the filter, so children of a rejected data set
                    // are still visited.
                    if (recurse && val is DataSet)
                    {
                        // Child paths are built with a dot separator on top of the parent's path,
                        // for example "a.b.c".
                        getFilteredValues((DataSet)val, dataSetFilter, recurse, onlyLocalizedValues, path + key + ".", retVal);
                    }
                }
                catch (DataSetException ex)
                {
                    Unexpected.exception(ex);
                }
            }
	    }

	    /**
	     * Returns a list of paths of the values accepted by the filter. If recurse is true
	     * the function searches all child datasets.
	     */
    public static string[] getFilteredValues(DataSet dataSet,
		    IDataSetFilter dataSetFilter, bool recurse, bool onlyLocalizedValues)
	    {
            ArrayList list = new ArrayList();
            getFilteredValues(dataSet, dataSetFilter, recurse, onlyLocalizedValues, "", list);
            string[] retVal = new string[list.Count];
            list.CopyTo(retVal);
		    return retVal;
	    }


	    public static string[] getFilteredValues(DataSet dataSet,
			    Type[] types, bool recurse, bool onlyLocalizedValues)
	    {
		    return getFilteredValues(dataSet, new TypeFilter(types), recurse, onlyLocalizedValues);
	    }

	    public static string[] getFilteredValues(DataSet dataSet,
		    Type type, bool recurse, bool onlyLocalizedValues)
	    {
		    return getFilteredValues(dataSet, new Type[] { type }, recurse, onlyLocalizedValues);
	    }

	    /**
	     * Same as calling getFilteredValues with a type equal to null and true,true 
	     */
	    public static string[] GetAllPaths(DataSet dataSet, bool onlyLocalized)
	    {
		    ArrayList list = new ArrayList();
            getFilteredValues(dataSet, null, true, onlyLocalized, "", list);
            string[] retVal = new string[list.Count];
            list.CopyTo(retVal);
		    return retVal;
	    }

	    /**
	     * Creates an event data set
	     * @param time time when event occured.
	     * @param text event text.
	     */
	    public static DataSet createEvent(double time, string text)
	    {
		    DataSet retVal = new DataSet();
		    retVal.setTime("time", time);
		    retVal.setString("text", text);
		    return retVal;
	    }

	    /**
	     * Retrievs the value with with the specified name in a list of DataSet.
	     * It does not travel recursively.
	     */
	    public static Value[] GetValues(DataSet[] dataSets, string path)
	    {
		    Value[] retVal = new Value[dataSets.Length];
		    for(int i = 0; i < retVal.Length; i++)
			    retVal[i] = dataSets[i].getValue(path);
		    return retVal;
	    }

	    /**
	     * @return The common value if all values are valid and equal,
	     * else Undefined.
	     */
	    public static DoubleEx GetCommonFloat(Value[] values)
	    {
		    // An empty array leaves allValid false and gives Undefined, the same as a split or an
		    // invalid entry.
		    bool allValid = false;
		    double value = 0;
		    for(int i = 0; i < values.Length; i++)
		    {
			    // Every element must be a FloatValue, otherwise the cast throws.
			    DoubleEx cVal = ((FloatValue)values[i]).Get();
			    if(cVal.Valid)
			    {
				    if(allValid)
				    {
					    // Values are compared by exact double equality, with no tolerance.
					    if(cVal.Value == value)
						    continue;
					    allValid = false;
					    break;
				    }
				    value = cVal.Value;
				    allValid = true;
			    }
			    else
			    {
				    allValid = false;
				    break;
			    }
		    }
		    if(!allValid)
			    return DoubleEx.Undefined;
		    return new DoubleEx(value);
	    }

	    /**
	     * @return An equal value if all values are indentical and equals.
	     */
	    public static DoubleEx GetCommonFloat(DataSet[] dataSets, string path)
	    {
		    Value[] values = new Value[dataSets.Length];
		    for(int i=0;  i < values.Length; i++)
			    values[i] = dataSets[i].getValue(path);
		    return GetCommonFloat(values);
	    }

	    /**
	     * @return An equal value if all values are equal and of the FloatValue type.
	     */
	    public static DoubleEx GetCommonFloatWeak(DataSet[] dataSets, string path)
	    {
		    Value[] values = new Value[dataSets.Length];
		    for(int i=0;  i < values.Length; i++)
		    {
			    values[i] = dataSets[i].getValueWeak(path);
			    if(!(values[i] is FloatValue))
				    return DoubleEx.Undefined;
		    }
		    return GetCommonFloat(values);
	    }

	    /**
	     * Set all float values to value
	     * @param values Float values to se value to.
	     */
	    public static void SetCommonFloat(Value[] values, double val)
	    {
		    for(int i = 0; i < values.Length; i++)
			    ((FloatValue)values[i]).Set(new DoubleEx(val));
	    }

	    public static void SetCommonFloat(DataSet[] dataSets, string path, float val)
	    {
		    for(int i = 0; i < dataSets.Length; i++)
			    dataSets[i].setFloat(path, val);
	    }

	    public static void SetCommonFloat(Value[] values, DoubleEx val)
	    {
		    for(int i = 0; i < values.Length; i++)
			    ((FloatValue)values[i]).Set(val);
	    }

	    public static void SetCommonFloat(DataSet[] dataSets, string path, DoubleEx val)
	    {
		    // An undefined DoubleEx is written as a null value in every data set.
		    CDouble cVal = val.Valid ? new CDouble(val.Value) : null;

		    for(int i = 0; i < dataSets.Length; i++)
			    dataSets[i].setFloat(path, cVal);
	    }


	    private static IntEx ToIntEx(CInteger cInt)
	    {
		    if(cInt == null)
			    return IntEx.Undefined;
		    return (IntEx)cInt.intValue();
	    }

	    /**
	     * If all input values are either undefined or defined and equal, an IntExEx is
	     * returned with the set flag to true and the valid flag which indicates if all values
	     * are equal is set to true if all input values are equal (and/or one or more undefined).
	     */
        public static IntExEx GetCommonIntEx(Value[] values)
	    {
		    // Undefined counts as an ordinary value here. All-undefined gives a set result holding
		    // Undefined, while a mix of defined and undefined gives IntExEx.Undefined. An empty
		    // array also gives IntExEx.Undefined.
		    bool allEqual = false;
		    IntEx equalValue = IntEx.Undefined;
		    for(int i = 0; i < values.Length; i++)
		    {
			    CInteger cInt = ((IntegerValue)values[i]).Get();
			    IntEx curVal = ToIntEx(cInt);
			    if(allEqual)
			    {
				    if(equalValue == curVal)
					    continue;
				    allEqual = false;
				    break;
			    }
			    equalValue = curVal;
			    allEqual = true;
		    }
		    if(!allEqual)
			    return IntExEx.Undefined;
		    return new IntExEx(equalValue);
	    }

	    public static IntEx GetCommonInt(Value[] values)
	    {
		    IntExEx retVal = GetCommonIntEx(values);
		    // This collapses "split" and "all undefined" into the same IntEx.Undefined.
		    if(!retVal.Valid)
			    return IntEx.Undefined;
		    return retVal.Value;
	    }

	    public static IntEx GetCommonInt(DataSet[] dataSets, string path)
	    {
		    Value[] values = new Value[dataSets.Length];
		    for(int i=0;  i < values.Length; i++)
			    values[i] = dataSets[i].getValue(path);
		    return GetCommonInt(values);
	    }

	    public static IntEx GetCommonIntWeak(DataSet[] dataSets, string path)
	    {
		    Value[] values = new Value[dataSets.Length];
		    for(int i=0;  i < values.Length; i++)
		    {
			    values[i] = dataSets[i].getValueWeak(path);
			    // Any missing or non-integer entry makes the whole result Undefined.
			    if(!(values[i] is IntegerValue))
				    return IntEx.Undefined;
		    }
		    return GetCommonInt(values);
	    }

	    public static IntExEx GetCommonIntEx(DataSet[] dataSets, string path)
	    {
		    Value[] values = new Value[dataSets.Length];
		    for(int i=0;  i < values.Length; i++)
			    values[i] = dataSets[i].getValue(path);
		    return GetCommonIntEx(values);
	    }

	    public static IntExEx GetCommonIntExWeak(DataSet[] dataSets, string path)
	    {
		    Value[] values = new Value[dataSets.Length];
		    for(int i=0;  i < values.Length; i++)
		    {
			    values[i] = dataSets[i].getValueWeak(path);
			    if(!(values[i] is IntegerValue))
				    return IntExEx.Undefined;
		    }
		    return GetCommonIntEx(values);
	    }

	    /**
	     * Set all int values to value
	     * @param values Int values to se value to.
	     */
	    public static void SetCommonInt(Value[] values, int val)
	    {
		    for(int i = 0; i < values.Length; i++)
			    ((IntegerValue)values[i]).Set(val);
	    }

	    public static void SetCommonInt(DataSet[] dataSets, string path, int val)
	    {
		    for(int i = 0; i < dataSets.Length; i++)
			    dataSets[i].setInteger(path, val);
	    }

	    public static void SetCommonInt(Value[] values, IntEx val)
	    {
		    for(int i = 0; i < values.Length; i++)
			    ((IntegerValue)values[i]).Set(CInteger.FromIntEx(val));
	    }

	    public static void SetCommonInt(DataSet[] dataSets, string path, IntEx val)
	    {
		    for(int i = 0; i < dataSets.Length; i++)
			    dataSets[i].SetIntEx(path, val);
	    }

	    /**
	     * @return Returns true if all are true, false if all are false
	     * else it returns Undefined (split)
	     */
	    public static BooleanEx GetCommonBool(Value[] values)
	    {
            bool allEqual = false;
		    bool equalValue = false;
		    for(int i = 0; i < values.Length; i++)
		    {
			    CBoolean cInt = ((BooleanValue)values[i]).Get();
			    // Any undefined boolean gives Undefined, unlike the integer version, which accepts
			    // all-undefined.
			    if(cInt != null)
			    {
				    if(allEqual)
				    {
					    if(cInt.booleanValue() == equalValue)
						    continue;
					    allEqual = false;
					    break;
				    }
				    equalValue = cInt.booleanValue();
				    allEqual = true;
			    }
			    else
			    {
				    allEqual = false;
				    break;
			    }
		    }
		    if(!allEqual)
			    return BooleanEx.Undefined;
		    return new BooleanEx(equalValue);
	    }

	    public static BooleanEx GetCommonBool(DataSet[] dataSets, string path)
	    {
		    Value[] values = new Value[dataSets.Length];
		    for(int i=0;  i < values.Length; i++)
			    values[i] = dataSets[i].getValue(path);
		    return GetCommonBool(values);
	    }

	    public static BooleanEx GetCommonBoolWeak(DataSet[] dataSets, string path)
	    {
		    Value[] values = new Value[dataSets.Length];
		    for(int i=0;  i < values.Length; i++)
		    {
			    values[i] = dataSets[i].getValueWeak(path);
			    if(!(values[i] is BooleanValue))
				    return BooleanEx.Undefined;
		    }
		    return GetCommonBool(values);
	    }

	    public static void SetCommonString(Value[] values, bool val)
	    {
		    for(int i = 0; i < values.Length; i++)
			    ((BooleanValue)values[i]).Set(val);
	    }

	    public static void SetCommonBool(DataSet[] dataSets, string path, bool val)
	    {
		    for(int i = 0; i < dataSets.Length; i++)
			    dataSets[i].setBoolean(path, val);
	    }

	    /**
	     * @return Common string for the values or null if not all values are equal.
	     */
	    public static string GetCommonString(Value[] values, out bool allEqual)
	    {
            // An empty array returns null with allEqual true, so callers must use allEqual and not
            // the null to detect a split.
            allEqual = true;
		    string retVal = null;
		    for(int i = 0; i < values.Length; i++)
		    {
			    string cInt = ((StringValue)values[i]).Get();
			    if(i > 0)
			    {
				    // Object.Equals treats two null strings as equal, so an all-null set returns
				    // null with allEqual true.
				    if(Object.Equals(retVal, cInt))
					    continue;
				    allEqual = false;
				    break;
			    }
			    retVal = cInt;
		    }
		    if(!allEqual)
			    return null;
		    return retVal;
	    }

	    public static string GetCommonString(Value[] values)
	    {
            bool b;
            return GetCommonString(values, out b);
	    }

	    public static string GetCommonString(DataSet[] dataSets, string path, out bool allEqual)
	    {
		    Value[] values = new Value[dataSets.Length];
		    for(int i=0;  i < values.Length; i++)
			    values[i] = dataSets[i].getValue(path);
		    return GetCommonString(values, out allEqual);
	    }

	    public static string GetCommonString(DataSet[] dataSets, string path)
	    {
            bool b;
            return GetCommonString(dataSets, path, out b);
	    }

	    public static string GetCommonStringWeak(DataSet[] dataSets, string path)
	    {
		    Value[] values = new Value[dataSets.Length];
		    for(int i=0;  i < values.Length; i++)
		    {
			    values[i] = dataSets[i].getValueWeak(path);
			    if(!(values[i] is StringValue))
				    return null;
		    }
		    return GetCommonString(values);
	    }

	    public static void SetCommonString(Value[] values, string val)
	    {
		    for(int i = 0; i < values.Length; i++)
			    ((StringValue)values[i]).Set(val);
	    }

	    public static void SetCommonString(DataSet[] dataSets, string path, string val)
	    {
		    for(int i = 0; i < dataSets.Length; i++)
			    dataSets[i].setString(path, val);
	    }

        public static bool Equals(Value x, Value y)
        {
            if (object.ReferenceEquals(x, y))
                return true;

            if (object.ReferenceEquals(x, null) || object.ReferenceEquals(y, null))
                return false;
            // Values are compared through their string forms, so values whose text is the same
            // count as equal even if their types differ.
            return x.ToString() == y.ToString();
        }

        [Serializable]
        public class TypeFilter: IDataSetFilter
        {
            Type[] types;

            public TypeFilter(Type[] types)
            {
                this.types = types;
            }

            public TypeFilter(Type type)
            {
                this.types = new Type[] { type };
            }

            public bool Filter(Value value, string path, DataSet baseDataset)
            {
                // IsInstanceOfType also accepts subclasses of the listed types. An empty type list
                // accepts nothing.
                for (int i = 0; i < types.Length; i++)
                    if (types[i].IsInstanceOfType(value))
                        return true;
                return false;
            }
        }

    }
}
