using System;
using System.Resources;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.Documents;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Util;
using System.Runtime.Serialization;

namespace GaltaVan.LabAssistant.Experiments
{
	/// <summary>Represents a collection of information values.</summary>
	/// <seealso cref="InfoCollectionManager"/>
	/// <seealso cref="InfoCollectionMap"/>
	/// <seealso cref="InfoCollectionVector"/>
	/// <seealso cref="AbstractInfoCollectionVector"/>
	[Serializable]
	public abstract class InfoCollection : ISerializable
	{
		/// <summary>
		/// The value tree that holds every item added by the add* methods. It is written out as
		/// text on serialization and parsed back on deserialization.
		/// </summary>
		private DataSet data;

		private string collectionName;

		private string collectionId;

		/// <summary>
		/// Not serialized, so a deserialized instance has no ResourceManager until InfoResources is
		/// set again.
		/// </summary>
		[NonSerialized]	
		private ResourceManager resources = null;


		/// <summary>Creates an InfoCollection.</summary>
		/// <param name="collectionNameKey">Resource key for this InfoCollection's name.</param>
		/// <param name="resources">The ResourceManager to use for resolving key names.</param>
		/// <exception cref="ArgumentException">Thrown if the parameter collectionKey is not a valid resource key.</exception>
		protected InfoCollection(string collectionNameKey, ResourceManager resources)
		{
			this.data = new DataSet();
            this.resources = resources;

			// The id keeps the raw resource key; CollectionName holds the translated text looked
			// up from it.
			this.collectionId = collectionNameKey;
            // ResourceManager.GetString returns null for an unknown key. That null is turned into
            // an ArgumentException so a collection never gets built without a display name.
            this.collectionName = resources.GetString(collectionNameKey);

			if (this.collectionName == null)
			{
				throw new ArgumentException("Illegal collectionNameKey: \"" + collectionNameKey + "\"");
			}
		}

        /// <summary>Creates an InfoCollection.</summary>
        /// <param name="collectionNameKey">Resource key for this InfoCollection's name.</param>
        /// <exception cref="ArgumentException">Thrown if the parameter collectionKey is not a valid resource key.</exception>
        protected InfoCollection(string collectionNameKey)
            : this( collectionNameKey, LabAssistantResources.GetDefault() )
        {        
        }

		/// <summary>Creates an InfoCollection.</summary>
		/// <param name="data">The create with a pre-existing DataSet</param>
		/// <param name="collectionName">Name of the info collection.</param>
		internal InfoCollection(DataSet data, string collectionName)
		{
			// This path leaves collectionId and resources unset. Only the add* methods that call
			// setLocalizedName directly, or that skip name lookup, can be used until InfoResources
			// is assigned.
			this.data = data;
			this.collectionName = collectionName;
		}

		/// <summary>Creates an InfoCollection.</summary>
		/// <param name="info">The serialization info.</param>
		/// <param name="context">The serialization context.</param>
		protected InfoCollection(SerializationInfo info, StreamingContext context)
		{
			// The key names must match those written in GetObjectData: "collectionName",
			// "collectionId" and "data".
			collectionName = info.GetString("collectionName");
			collectionId = info.GetString("collectionId");

			// The data set was stored as its text form, data.ToString(). Here it is parsed back
			// through DataTypeManager and the single value read is cast to DataSet.
			string serializedData = info.GetString("data");
			using (StringDatasetInputStream stream = new StringDatasetInputStream(serializedData))
			{
				NamedValue val = DataTypeManager.readValue(stream);
				data = (DataSet)val.Value;
			}
		}



		/// <summary>Convert this <code>InfoCollection</code> to a <code>DataSet</code>.</summary>
		/// <returns>The corresponding <code>DataSet</code>.</returns>
		public DataSet ToDataSet()
		{
			// The clone is returned, so the collectionName entry written into its info, and any
			// later edits by the caller, do not reach this instance's data.
			DataSet retVal = (DataSet)data.Clone();
			retVal.createInfo().setString("collectionName", collectionName);
			return retVal;
		}

		/// <summary>Creates an  <code>InfoCollection</code> from a <code>DataSet</code>.</summary>
		/// <param name="value">A <code>DataSet</code> - typically modified.</param>
		/// <returns>The <code>InfoCollection</code> corresponding to the <code>DataSet</code>.</returns>
		public static InfoCollection FromDataSet(Value value)
		{			
			// The value must actually be a DataSet, otherwise the cast throws
			// InvalidCastException.
			return new DataSetInfoCollection((DataSet)value);
		}

		/// <summary>Gets or sets the ResourceManager to use for resolving key names of 
		/// this InfoCollection's items.</summary>
		protected ResourceManager InfoResources
		{
			get 
			{
				return this.resources;			
			}
			set
			{
				this.resources = value;
			}
		}

		/// <summary>Sets the name of this collection.</summary>
		protected void SetCollectionName(string value)
		{
			this.collectionName = value;
		}

		/// <summary>Returns the name of this collection. The name could be a localized string.</summary>
		public string CollectionName
		{
			get { return this.collectionName; }
		}

        /// <summary>Returns the non-localized string id of this collection.</summary>
		public string CollectionId
		{
			get { return this.collectionId; }
		}

		/// <summary>Returns the collection name.</summary>
		/// <returns>The collection name.</returns>
		public override string ToString()
		{
			return this.collectionName;
		}

		/// <summary>Returns the internal <code>DataSet</code>.</summary>
		/// <returns>The data.</returns>
		internal DataSet getDataSet()
		{
			return this.data;
		}

		/// <summary>
		/// Sets the display name of an item from resources. Only the last dotted segment of the key
		/// is used as the resource key. For example, "a.b.volume" is looked up as "volume", and a
		/// key without a dot is used whole.
		/// </summary>
		private void fixLocalizedName( string key )
		{
			string localKey = key;
			int ix = localKey.LastIndexOf ( '.' );
			if ( ix >= 0 )
			{
				localKey = localKey.Substring ( ix + 1 );
			}
			// If no resource set can be found, the item is left without a localized name and no
			// error is raised.
			try
			{				
				data.setLocalizedName( key, this.resources.GetString( localKey ) );
			}
			catch ( MissingManifestResourceException )
			{
			}
		}


		/// <summary>Adds an <code>InfoCollectionVector</code>.</summary>
		/// <param name="key">The value key.</param>
		/// <param name="collectionName">The name of the <code>InfoCollectionVector</code>.</param>
		/// <param name="infoCollectionClasses">Array of infoCollection-classes that may be inserted into the vector.</param>
		/// <param name="minEntries">Minimum number of entries that the vector must contain.</param>
		/// <param name="initialEntriesClasses">Classes for null of more InfoCollection's that will be added to the
		///	vector.</param>
		protected void addInfoCollectionVector( string key, string collectionName, 
												Type[] infoCollectionClasses, int minEntries, 
												Type[] initialEntriesClasses )
		{
			// newTemplates is the vector value that gets stored under key. newInfoCollection only
			// lists the allowed entry types and ends up in its info as "templates".
			VectorValue newTemplates = new VectorValue();
			VectorValue newInfoCollection = new VectorValue();
            
            int i;
			for (i = 0; i < infoCollectionClasses.Length; i++)
			{
				InfoCollection infoCollection;
				infoCollection = InfoCollectionManager.GetInfoCollection( infoCollectionClasses[i] );

				// Each template is a clone of the registered collection's data, so edits to the
				// vector never change what InfoCollectionManager hands out.
				DataSet cl = (DataSet)infoCollection.getDataSet().Clone();
				
				newInfoCollection.Add(cl);
			}

			DataSet infoValue = newTemplates.createInfo();
			infoValue.addValue( newInfoCollection, "templates" );

			// "minEntries" is written only when it differs from 1, so readers must treat its
			// absence as 1.
			if (minEntries != 1)
			{
				infoValue.setInteger( "minEntries", minEntries );
			}

			// A null initialEntriesClasses means the vector starts empty. Each listed type adds
			// one entry, in array order, and duplicates add duplicate entries.
			if (initialEntriesClasses != null)
			{
				for (i = 0; i < initialEntriesClasses.Length; i++)
				{
					InfoCollection infoCollection;
                    infoCollection = InfoCollectionManager.GetInfoCollection( initialEntriesClasses[i] );

					DataSet cl = (DataSet)infoCollection.getDataSet().Clone();
					InfoCollectionManager.addInfo( newTemplates, cl );
				}
			}
			
			// Unlike the other overloads, the caller supplies the display name here instead of
			// taking it from the template collection.
			this.data.addValue(newTemplates, key, collectionName);
		}

		/// <summary>Adds an <code>InfoCollectionVector</code>.</summary>
		/// <param name="key">The value key.</param>
		/// <param name="infoCollectionClass">The <code>InfoCollection</code> class that may be inserted into the vector.</param>
		/// <param name="minEntries">Minimum number of entries that the vector must contain.</param>
		/// <param name="initialEntries">Number of <code>InfoCollection</code>'s that will be added to the
		///	vector.</param>
		protected void addInfoCollectionVector( string key, Type infoCollectionClass, int minEntries, int initialEntries )
		{
			InfoCollection infoCollection;
			infoCollection = InfoCollectionManager.GetInfoCollection( infoCollectionClass );

			// This single-type form stores one template under "template" (singular), not a
			// "templates" vector.
			DataSet newTemplates =  (DataSet)infoCollection.getDataSet().Clone();


			VectorValue newInfoCollection = new VectorValue();

			DataSet infoValue = newInfoCollection.createInfo();
			infoValue.addValue( newTemplates, "template" );

			if (minEntries != 1)
			{
				infoValue.setInteger( "minEntries", minEntries );
			}
			
			// Every initial entry is added from the same newTemplates object. initialEntries of 0
			// or less adds none.
			for (int i = 0; i < initialEntries; i++)
			{
				InfoCollectionManager.addInfo( newInfoCollection, newTemplates );
			}
			
			// The display name comes from the template collection's CollectionName, not from this
			// collection's resources.
			data.addValue(newInfoCollection, key, infoCollection.CollectionName);
		}

		/// <summary>Adds an <code>InfoCollectionVector</code>.</summary>
		/// <param name="key">The value key.</param>
		/// <param name="infoCollectionClass">The <code>InfoCollection</code> class that may be inserted into the vector.</param>
		/// <param name="minEntries">Minimum number of entries that the vector must contain; also the number of
		/// <code>InfoCollection</code>'s that will be added to the vector.</param>
		protected void addInfoCollectionVector( string key, Type infoCollectionClass, int minEntries )
		{
			// minEntries also sets how many entries start in the vector. For example, 2 gives a
			// vector that starts with 2 entries and requires at least 2.
			addInfoCollectionVector( key, infoCollectionClass, minEntries, minEntries );
		}

		/// <summary>Adds an <code>InfoCollectionVector</code>.</summary>
		/// <param name="key">The value key.</param>
		/// <param name="infoCollectionClass">The <code>InfoCollection</code> class that may be inserted into the vector.</param>
		protected void addInfoCollectionVector( string key, Type infoCollectionClass )
		{
			addInfoCollectionVector( key, infoCollectionClass, 1, 1 );
		}


		/// <summary>Adds an <code>InfoCollection</code>.</summary>
		/// <param name="key">The value key.</param>

		/// <param name="infoCollectionClass">The <code>InfoCollection</code> class that may be inserted into the vector.</param>
		protected void addInfoCollection( string key, Type infoCollectionClass )
		{
			InfoCollection infoCollection;
			infoCollection = InfoCollectionManager.GetInfoCollection( infoCollectionClass );

			DataSet newInfoCollection =  (DataSet)infoCollection.getDataSet().Clone();

			data.addValue( newInfoCollection, key, infoCollection.CollectionName );
		}


		/// <summary>Adds a <code>StringVectorValue</code> containing the valueKeys in the info data set of the
		/// collection.</summary>
		/// <param name="valueKeys">The array of value keys.</param>
		/// <param name="indexActiveValue">Index of the currently active value in <code>valueKeys[]</code>.</param>
		protected void addMutuallyExclusiveValues( string[] valueKeys, int indexActiveValue )
		{
			// All groups share one "mutuallyExclusiveValues" vector in the collection info. Each
			// call appends one group rather than replacing earlier ones.
			DataSet infoValue = data.createInfo();

			VectorValue mutuallyExclusiveValues = (VectorValue) infoValue.getValueWeak( "mutuallyExclusiveValues" );
			if (mutuallyExclusiveValues == null)
			{
				mutuallyExclusiveValues = new VectorValue();
				infoValue.addValue( mutuallyExclusiveValues, "mutuallyExclusiveValues" );
			}

			StringVectorValue newValue = new StringVectorValue( valueKeys );
			mutuallyExclusiveValues.Add( newValue );

			// Every key must already be in data, because getValue is called on each one. The items
			// have to be added before their group is declared.
			for (int i = 0; i < valueKeys.Length; i++)
			{
				Value val = data.getValue( valueKeys[i] );
				// Only the item at indexActiveValue keeps an "active" flag, and any flag on the
				// others is removed. An index outside the array leaves no item in the group
				// active.
				if (i == indexActiveValue)
				{
					DataSet info = val.createInfo();
					info.setBoolean( "active", true );
				}
				else
				{
					DataSet info = val.getInfo();
					if (info != null && info.exists( "active" ))
					{
						info.setBoolean( "active", false );
						info.removeValue( "active" );
					}
				}
			}
		}

		/// <summary>Adds a <code>StringVectorValue</code> containing the standard values keys in the info data set of the
		/// collection.</summary>
		/// <param name="stdValues">The array of value keys.</param>
		protected void setStandardValues( string[] stdValues )
		{
			// replaceValue overwrites any earlier list, so only the last call to setStandardValues
			// takes effect.
			DataSet infoValue = data.createInfo();

			StringVectorValue value = new StringVectorValue( stdValues );
			infoValue.replaceValue( value, "stdValues" );
		}

		/// <summary>Adds a <code>StringVectorValue</code> containing the additional values keys in the info data set of the
		/// collection.</summary>
		/// <param name="moreValues">The array of value keys.</param>
		protected void setMoreValues( string[] moreValues )
		{
			// Like setStandardValues, a later call replaces the earlier "moreValues" list.
			DataSet infoValue = data.createInfo();

			StringVectorValue value = new StringVectorValue( moreValues );
			infoValue.replaceValue( value, "moreValues" );
		}


		/// <summary>
		/// Walks backwards so that RemoveAt does not shift entries that have not been checked yet.
		/// All copies of the key are removed, not only the first.
		/// </summary>
		private static void removeKeyFromStringVector( StringVectorValue stringVector, string key )
		{
			for (int i = stringVector.Count; --i >= 0; )
			{
				if (StringUtilities.Equals( stringVector[i], key ))
				{
					stringVector.RemoveAt( i );
				}
			}
		}


		/// <summary>Removes an entry from this <code>InfoCollection</code>.</summary>
		/// <param name="key">Value key of the entry tob e removed.</param>
		protected void remove( string key )
		{
			// After the item is removed, every reference to its key is cleared from the info
			// lists, so none still names a missing value.
			data.removeValue( key );

			try
			{
				DataSet infoValue = data.getInfo();
				if (infoValue != null)
				{
					if (infoValue.exists( "stdValues" ))
					{
						removeKeyFromStringVector( (StringVectorValue) infoValue.getValue( "stdValues" ), key );
					}

					if (infoValue.exists( "moreValues" ))
					{
						removeKeyFromStringVector( (StringVectorValue) infoValue.getValue( "moreValues" ), key );
					}

					if (infoValue.exists( "mutuallyExclusiveValues" ))
					{
						VectorValue mutuallyExclusiveValues = (VectorValue) infoValue.getValue( "mutuallyExclusiveValues" );
						// Again walks backwards because emptied groups are removed as the loop
						// goes.
						for (int i = mutuallyExclusiveValues.Count; --i >= 0; )
						{
							StringVectorValue mutualValue = (StringVectorValue) mutuallyExclusiveValues[i];
							removeKeyFromStringVector( mutualValue, key );
							// A group left with no keys is dropped entirely.
							if (mutualValue.Count == 0)
							{
								mutuallyExclusiveValues.RemoveAt( i );
							}
						}

						// If no group remains, the info entry itself is removed, so it exists only
						// while at least one group is present.
						if (mutuallyExclusiveValues.Count == 0)
						{
							infoValue.removeValue( "mutuallyExclusiveValues" );
						}
					}
				}
			}
			catch (DataSetException ex)
			{
                // A DataSetException is passed to Unexpected.exception and not rethrown. The value
                // removal above has already happened by then.
                Unexpected.exception(ex);
			}
		}


		/// <summary>Adds a <code>CBoolean</code> value to this <code>InfoCollection</code>.</summary>
		/// <param name="key">Value key.</param>
		protected void addBoolean( string key )
		{
			// The null value means the item starts with no default.
			data.setBoolean( key, null );
			fixLocalizedName( key );
		}

		/// <summary>Adds a <code>CBoolean</code> value to this <code>InfoCollection</code>.</summary>
		/// <param name="key">Value key.</param>
		/// <param name="defaultValue">Default value.</param>
		protected void addBoolean( string key, bool defaultValue )
		{
			data.setBoolean( key, defaultValue ? CBoolean.TRUE : CBoolean.FALSE );
			fixLocalizedName( key );
		}


		/// <summary>Adds a <code>CInteger</code> value to this <code>InfoCollection</code>.</summary>
		/// <param name="key">Value key.</param>
		protected void addInteger( string key )
		{
			data.setInteger( key, null );
			fixLocalizedName( key );
		}

		/// <summary>Adds a <code>CInteger</code> value to this <code>InfoCollection</code>.</summary>
		/// <param name="key">Value key.</param>
		/// <param name="defaultValue">Default value.</param>
		protected void addInteger( string key, int defaultValue )
		{
			data.setInteger( key, defaultValue );
			fixLocalizedName( key );
		}


		/// <summary>Adds an  <code>IntegerValue</code>with enumerated values.</summary>
		/// <param name="key">Value key.</param>
		/// <param name="enums">Array of enumerated values.</param>
		protected void addEnum( string key, string[] enums )
		{
			// The item is created before the enum labels are attached, and it starts without a
			// default.
			IntegerValue intVal = data.setInteger( key, null );
			fixLocalizedName( key );
			
			// Each label's number is its position in enums. If a resource is missing, that number
			// is skipped and the others are not renumbered. For example, with {"a","b","c"} and
			// "b" missing, only 0 and 2 get labels.
			for (int i = 0; i < enums.Length; i++)
			{
				try
				{
					string enumVal = resources.GetString( enums[i] );
					if (enumVal != null)
					{
						intVal.addEnum( i, enumVal );
					}
				}
				catch ( MissingManifestResourceException )
				{
				}
			}
		}

		/// <summary>Adds an  <code>IntegerValue</code>with enumerated values.</summary>
		/// <param name="key">Value key.</param>
		/// <param name="enums">Array of enumerated values.</param>
		/// <param name="defaultValue">Default value.</param>
		protected void addEnum( string key, string[] enums, int defaultValue )
		{
			IntegerValue intVal = data.setInteger( key, defaultValue );
			fixLocalizedName( key );

			for (int i = 0; i < enums.Length; i++)
			{
				try
				{
					string enumVal = resources.GetString( enums[i] );
					if (enumVal != null)
					{
						intVal.addEnum( i, enumVal );
					}
				}
				catch ( MissingManifestResourceException )
				{
				}
			}
		}


		/// <summary>Adds an <code>TimeValue</code> representing a time value to this <code>InfoCollection</code>.</summary>
		/// <param name="key">Value key.</param>
		/// <param name="defaultValue">The default value given in minutes.</param>
		/// <param name="maxTimeBase">The maximum <code>TimeBase</code> that may be used in the
		/// human representation of time value.</param>
		/// <param name="precision">The <code>TimeBase</code> used when converting the time value to a 
		/// humnan representation.</param>
		protected void addTime( string key, CDouble defaultValue, TimeBase maxTimeBase, TimeBase precision )
		{
			TimeValue timeValue = data.setTime( key, defaultValue );
			fixLocalizedName( key );

			// "maxTimeBase" is stored only when it is at least precision, not negative, and below
			// UNDEFINED. The default overloads pass UNDEFINED, so nothing is stored for them.
			if ((maxTimeBase >= precision) && (maxTimeBase >= 0) && (maxTimeBase < TimeBase.UNDEFINED))
			{
				DataSet info = timeValue.createInfo();

				info.setInteger( "maxTimeBase", (int) maxTimeBase );
			}

			// "precision" is stored only when it is greater than 0, not above UNDEFINED, and not
			// above maxTimeBase. Otherwise no precision entry is written.
			if ((precision <= maxTimeBase) && (precision > 0) && (precision <= TimeBase.UNDEFINED))
			{
				DataSet info = timeValue.createInfo();
				info.setInteger( "precision", (int) precision );
			}
		}

		/// <summary>Adds an <code>TimeValue</code> representing a time value to this <code>InfoCollection</code>.</summary>
		/// <param name="key">Value key.</param>
		protected void addTime( string key )
		{
			// With no default, the value is null, there is no upper time base, and the precision
			// is minutes.
			addTime( key, CDouble.NULL, TimeBase.UNDEFINED, TimeBase.MINUTE );
		}

		/// <summary>Adds an <code>TimeValue</code> representing a time value to this <code>InfoCollection</code>.</summary>
		/// <param name="key">Value key.</param>
		/// <param name="defaultValue">The default value given in minutes.</param>
		protected void addTime( string key, double defaultValue )
		{
			addTime( key, new CDouble( defaultValue ), TimeBase.UNDEFINED, TimeBase.MINUTE );
		}

		/// <summary>Adds an <code>TimeValue</code> representing a time value to this <code>InfoCollection</code>.</summary>
		/// <param name="key">Value key.</param>
		/// <param name="maxTimeBase">The maximum <code>TimeBase</code> that may be used in the
		/// human representation of time value.</param>
		/// <param name="precision">The <code>TimeBase</code> used when converting the time value to a 
		/// humnan representation.</param>
		protected void addTime( string key, TimeBase maxTimeBase, TimeBase precision )
		{
			addTime( key, CDouble.NULL, maxTimeBase, precision );
		}

		/// <summary>Adds an <code>TimeValue</code> representing a time value to this <code>InfoCollection</code>.</summary>
		/// <param name="key">Value key.</param>
		/// <param name="defaultValue">The default value given in minutes.</param>
		/// <param name="maxTimeBase">The maximum <code>TimeBase</code> that may be used in the
		/// human representation of time value.</param>
		/// <param name="precision">The <code>TimeBase</code> used when converting the time value to a 
		/// humnan representation.</param>
		protected void addTime( string key, double defaultValue, TimeBase maxTimeBase, TimeBase precision )
		{
			addTime( key, new CDouble( defaultValue ), maxTimeBase, precision );
		}



		/// <summary>Adds an <code>FloatValue</code> representing a <code>CDouble</code> to this <code>InfoCollection</code>.</summary>
		/// <param name="key">Value key.</param>
		/// <param name="unit">The unit of measurement.</param>
		/// <param name="defaultPrefix">The initial prefix in human representation.</param>
		/// <param name="format">The format of the human representation.</param>
		/// <param name="defaultValue">The default value.</param>
		protected void addFloat( string key, string unit, Prefix defaultPrefix, string format, CDouble defaultValue )
		{
			FloatValue floatValue = data.setFloat( key, defaultValue, unit );

			// The info set is created only when there is a format or a real prefix, so plain
			// floats carry no info set.
			if ((defaultPrefix.Valid && defaultPrefix != Prefix.NONE) || format != null)
			{
				DataSet info = floatValue.createInfo();

				if (format != null)
				{
					info.setString( "format", format );
				}

				// Prefix.NONE and invalid prefixes are not stored. Only the prefix's Exponent is
				// saved, not the prefix object.
				if (defaultPrefix.Valid && defaultPrefix != Prefix.NONE)
				{
					info.setInteger( "defaultPrefix", defaultPrefix.Exponent );
				}
			}

			// The name is fixed after the info is written, and this is the only step here that
			// uses resources.
			fixLocalizedName( key );
		}
		
		/// <summary>Adds an <code>FloatValue</code> representing a <code>CDouble</code> to this <code>InfoCollection</code>.</summary>
		/// <param name="key">Value key.</param>
		protected void addFloat( string key )
		{
			// Everything but the key is null or UNDEFINED, so the item has no unit, format, prefix
			// or default.
			addFloat( key, null, Prefix.UNDEFINED, null, null );
		}

		/// <summary>Adds an <code>FloatValue</code> representing a <code>CDouble</code> to this <code>InfoCollection</code>.</summary>
		/// <param name="key">Value key.</param>
		/// <param name="unit">The unit of measurement.</param>
		protected void addFloat( string key, string unit )
		{
			addFloat( key, unit, Prefix.UNDEFINED, null, null );
		}

		/// <summary>Adds an <code>FloatValue</code> representing a <code>CDouble</code> to this <code>InfoCollection</code>.</summary>
		/// <param name="key">Value key.</param>

		/// <param name="unit">The unit of measurement.</param>
		/// <param name="format">The format of the human representation.</param>
		protected void addFloat( string key, string unit, string format )
		{
			addFloat( key, unit, Prefix.UNDEFINED, format, null );
		}

		/// <summary>Adds an <code>FloatValue</code> representing a <code>CDouble</code> to this <code>InfoCollection</code>.</summary>
		/// <param name="key">Value key.</param>

		/// <param name="unit">The unit of measurement.</param>
		/// <param name="defaultPrefix">The initial prefix in human representation.</param>
		protected void addFloat( string key, string unit, Prefix defaultPrefix )
		{
			addFloat( key, unit, defaultPrefix, null, null );
		}

		/// <summary>Adds an <code>FloatValue</code> representing a <code>CDouble</code> to this <code>InfoCollection</code>.</summary>
		/// <param name="key">Value key.</param>

		/// <param name="unit">The unit of measurement.</param>
		/// <param name="defaultPrefix">The initial prefix in human representation.</param>
		/// <param name="format">The format of the human representation.</param>
		protected void addFloat( string key, string unit, Prefix defaultPrefix, string format )
		{
			addFloat( key, unit, defaultPrefix, format, null );
		}

		/// <summary>Adds an <code>FloatValue</code> representing a <code>CDouble</code> to this <code>InfoCollection</code>.</summary>
		/// <param name="key">Value key.</param>
		/// <param name="defaultValue">The default value.</param>
		protected void addFloat( string key, double defaultValue )
		{
			addFloat( key, null, Prefix.UNDEFINED, null, new CDouble( defaultValue ) );
		}

		/// <summary>Adds an <code>FloatValue</code> representing a <code>CDouble</code> to this <code>InfoCollection</code>.</summary>
		/// <param name="key">Value key.</param>
		/// <param name="unit">The unit of measurement.</param>
		/// <param name="defaultValue">The default value.</param>
		protected void addFloat( string key, string unit, double defaultValue )
		{
			addFloat( key, unit, Prefix.UNDEFINED, null, new CDouble( defaultValue ) );
		}

		/// <summary>Adds an <code>FloatValue</code> representing a <code>CDouble</code> to this <code>InfoCollection</code>.</summary>
		/// <param name="key">Value key.</param>
		/// <param name="unit">The unit of measurement.</param>
		/// <param name="format">The format of the human representation.</param>
		/// <param name="defaultValue">The default value.</param>
		protected void addFloat( string key, string unit, string format, double defaultValue )
		{
			addFloat( key, unit, Prefix.UNDEFINED, format, new CDouble( defaultValue ) );
		}

		/// <summary>Adds an <code>FloatValue</code> representing a <code>CDouble</code> to this <code>InfoCollection</code>.</summary>
		/// <param name="key">Value key.</param>
		/// <param name="unit">The unit of measurement.</param>
		/// <param name="defaultPrefix">The initial prefix in human representation.</param>
		/// <param name="defaultValue">The default value.</param>
		protected void addFloat( string key, string unit, Prefix defaultPrefix, double defaultValue )
		{
			addFloat( key, unit, defaultPrefix, null, new CDouble( defaultValue ) );
		}

		/// <summary>Adds an <code>FloatValue</code> representing a <code>CDouble</code> to this <code>InfoCollection</code>.</summary>
		/// <param name="key">Value key.</param>
		/// <param name="unit">The unit of measurement.</param>
		/// <param name="defaultPrefix">The initial prefix in human representation.</param>
		/// <param name="format">The format of the human representation.</param>
		/// <param name="defaultValue">The default value.</param>
		protected void addFloat( string key, string unit, Prefix defaultPrefix, string format, double defaultValue )
		{
			addFloat( key, unit, defaultPrefix, format, new CDouble( defaultValue ) );
		}



		/// <summary>Adds an <code>FloatValue</code> representing a <code>CDouble</code> to this <code>InfoCollection</code>.</summary>
		/// <param name="key">Value key.</param>
		/// <param name="localizedName">Localized name of this FloatValue.</param>
		/// <param name="unit">The unit of measurement.</param>
		/// <param name="defaultPrefix">The initial prefix in human representation.</param>
		/// <param name="format">The format of the human representation.</param>
		/// <param name="defaultValue">The default value.</param>
		protected void addLocalFloat( string key, string localizedName, string unit, Prefix defaultPrefix, string format, CDouble defaultValue )
		{
			// Same storage as addFloat, but the display name is the caller's text, so no
			// ResourceManager is needed.
			FloatValue floatValue = data.setFloat( key, defaultValue, unit );

			if ((defaultPrefix.Valid && defaultPrefix != Prefix.NONE) || format != null)
			{
				DataSet info = floatValue.createInfo();

				if (format != null)
				{
					info.setString( "format", format );
				}

				if (defaultPrefix.Valid && defaultPrefix != Prefix.NONE)
				{
					info.setInteger( "defaultPrefix", defaultPrefix.Exponent );
				}
			}

			// localizedName is set as given. Nothing is looked up, so the text must already be
			// translated.
			data.setLocalizedName( key, localizedName );

		}

		/// <summary>Adds an <code>FloatValue</code> representing a <code>CDouble</code> to this <code>InfoCollection</code>.</summary>
		/// <param name="key">Value key.</param>
		/// <param name="localizedName">Localized name of this FloatValue.</param>
		protected void addLocalFloat( string key, string localizedName )
		{
			addLocalFloat( key, localizedName, null, Prefix.UNDEFINED, null, null );
		}

		/// <summary>Adds an <code>FloatValue</code> representing a <code>CDouble</code> to this <code>InfoCollection</code>.</summary>
		/// <param name="key">Value key.</param>
		/// <param name="localizedName">Localized name of this FloatValue.</param>
		/// <param name="unit">The unit of measurement.</param>
		protected void addLocalFloat( string key, string localizedName, string unit )
		{
			addLocalFloat( key, localizedName, unit, Prefix.UNDEFINED, null, null );
		}

		/// <summary>Adds an <code>FloatValue</code> representing a <code>CDouble</code> to this <code>InfoCollection</code>.</summary>
		/// <param name="key">Value key.</param>
		/// <param name="localizedName">Localized name of this FloatValue.</param>

		/// <param name="unit">The unit of measurement.</param>
		/// <param name="format">The format of the human representation.</param>
		protected void addLocalFloat( string key, string localizedName, string unit, string format )
		{
			addLocalFloat( key, localizedName, unit, Prefix.UNDEFINED, format, null );
		}

		/// <summary>Adds an <code>FloatValue</code> representing a <code>CDouble</code> to this <code>InfoCollection</code>.</summary>
		/// <param name="key">Value key.</param>
		/// <param name="localizedName">Localized name of this FloatValue.</param>
		/// <param name="unit">The unit of measurement.</param>
		/// <param name="defaultPrefix">The initial prefix in human representation.</param>
		protected void addLocalFloat( string key, string localizedName, string unit, Prefix defaultPrefix )
		{
			addLocalFloat( key, localizedName, unit, defaultPrefix, null, null );
		}

		/// <summary>Adds an <code>FloatValue</code> representing a <code>CDouble</code> to this <code>InfoCollection</code>.</summary>
		/// <param name="key">Value key.</param>
		/// <param name="localizedName">Localized name of this FloatValue.</param>
		/// <param name="unit">The unit of measurement.</param>
		/// <param name="defaultPrefix">The initial prefix in human representation.</param>
		/// <param name="format">The format of the human representation.</param>
		protected void addLocalFloat( string key, string localizedName, string unit, Prefix defaultPrefix, string format )
		{
			addLocalFloat( key, localizedName, unit, defaultPrefix, format, null );
		}

		/// <summary>Adds an <code>FloatValue</code> representing a <code>CDouble</code> to this <code>InfoCollection</code>.</summary>
		/// <param name="key">Value key.</param>
		/// <param name="localizedName">Localized name of this FloatValue.</param>
		/// <param name="defaultValue">The default value.</param>
		protected void addLocalFloat( string key, string localizedName, double defaultValue )
		{
			addLocalFloat( key, localizedName, null, Prefix.UNDEFINED, null, new CDouble( defaultValue ) );
		}

		/// <summary>Adds an <code>FloatValue</code> representing a <code>CDouble</code> to this <code>InfoCollection</code>.</summary>
		/// <param name="key">Value key.</param>
		/// <param name="localizedName">Localized name of this FloatValue.</param>
		/// <param name="unit">The unit of measurement.</param>
		/// <param name="defaultValue">The default value.</param>
		protected void addLocalFloat( string key, string localizedName, string unit, double defaultValue )
		{
			addLocalFloat( key, localizedName, unit, Prefix.UNDEFINED, null, new CDouble( defaultValue ) );
		}

		/// <summary>Adds an <code>FloatValue</code> representing a <code>CDouble</code> to this <code>InfoCollection</code>.</summary>
		/// <param name="key">Value key.</param>
		/// <param name="localizedName">Localized name of this FloatValue.</param>
		/// <param name="unit">The unit of measurement.</param>
		/// <param name="format">The format of the human representation.</param>
		/// <param name="defaultValue">The default value.</param>
		protected void addLocalFloat( string key, string localizedName, string unit, string format, double defaultValue )
		{
			addLocalFloat( key, localizedName, unit, Prefix.UNDEFINED, format, new CDouble( defaultValue ) );
		}

		/// <summary>Adds an <code>FloatValue</code> representing a <code>CDouble</code> to this <code>InfoCollection</code>.</summary>
		/// <param name="key">Value key.</param>
		/// <param name="localizedName">Localized name of this FloatValue.</param>
		/// <param name="unit">The unit of measurement.</param>
		/// <param name="defaultPrefix">The initial prefix in human representation.</param>
		/// <param name="defaultValue">The default value.</param>
		protected void addLocalFloat( string key, string localizedName, string unit, Prefix defaultPrefix, double defaultValue )
		{
			addLocalFloat( key, localizedName, unit, defaultPrefix, null, new CDouble( defaultValue ) );
		}

		/// <summary>Adds an <code>FloatValue</code> representing a <code>CDouble</code> to this <code>InfoCollection</code>.</summary>
		/// <param name="key">Value key.</param>
		/// <param name="localizedName">Localized name of this FloatValue.</param>
		/// <param name="unit">The unit of measurement.</param>
		/// <param name="defaultPrefix">The initial prefix in human representation.</param>
		/// <param name="format">The format of the human representation.</param>
		/// <param name="defaultValue">The default value.</param>
		protected void addLocalFloat( string key, string localizedName, string unit, Prefix defaultPrefix, string format, double defaultValue )
		{
			addLocalFloat( key, localizedName, unit, defaultPrefix, format, new CDouble( defaultValue ) );
		}


		/// <summary>Adds a <code>StringValue</code> to this <code>InfoCollection</code>.</summary>
		/// <param name="key">Value key.</param>
		protected void addString( string key )
		{
			// A null default means the string item starts empty.
			data.setString( key, null );
			fixLocalizedName( key );
		}

		/// <summary>Adds a <code>StringValue</code> to this <code>InfoCollection</code>.</summary>
		/// <param name="key">Value key.</param>
		/// <param name="nColumns">Number of columns of text.</param>
		/// <param name="nRows">Number of rows.</param>
		protected void addString( string key, int nColumns, int nRows )
		{
			StringValue val;
			val = data.setString( key, null );

			// "width" and "height" are stored as given, with no range check.
			// SolutionInfoCollection passes -1 columns.
			DataSet info = val.createInfo();
			info.setInteger( "width", nColumns );
			info.setInteger( "height", nRows );

			fixLocalizedName( key );
		}

		/// <summary>Adds a <code>StringValue</code> to this <code>InfoCollection</code>.</summary>
		/// <param name="key">Value key.</param>
		/// <param name="defaultValue">Default value.</param>
		protected void addString( string key, string defaultValue )
		{
			data.setString( key, defaultValue );
			fixLocalizedName( key );
		}

		/// <summary>Adds a <code>StringValue</code> to this <code>InfoCollection</code>.</summary>
		/// <param name="key">Value key.</param>
		/// <param name="nColumns">Number of columns of text.</param>
		/// <param name="nRows">Number of rows.</param>
		/// <param name="defaultValue">Default value.</param>
		protected void addString( string key, int nColumns, int nRows, string defaultValue )
		{
			StringValue val;
			val = data.setString( key, defaultValue );

			DataSet info = val.createInfo();
			info.setInteger( "width", nColumns );
			info.setInteger( "height", nRows );

			fixLocalizedName( key );
		}

		/// <summary>Adds a <code>StringValue</code> with a string history to this <code>InfoCollection</code>.</summary>
		/// <param name="key">Value key.</param>
		/// <param name="enumVals">Resource keys of the strings to merge into the history.</param>
		protected void addHistoryString( string key, string[] enumVals )
		{
			// The history is keyed by the value key alone, so every collection using the same key
			// shares one RegistryStringHistory.
			string historyKey = key;
			RegistryStringHistory stringHistory = RegistryStringHistory.getHistoryOf( historyKey );
            
			// make the enums localized and remember it in the history
			string[] enums = new string[enumVals.Length];
			int i;
			for (i = 0; i < enumVals.Length; ++i)
			{
				try 
				{
					// If a label has no translation, the raw key is used in its place. The history
					// therefore gets one entry per element of enumVals, none null.
					enums[i] = resources.GetString( enumVals[i] );
					if (enums[i] == null)
						enums[i] = enumVals[i];
				} 
				catch( MissingManifestResourceException )
				{
					enums[i] = enumVals[i];
				}
			}
			// The strings are merged into the history before the value exists, so they are there
			// even before this item is first used.
			stringHistory.mergeStrings(enums );

			StringValue val;
			val = data.setString( key, null );

			DataSet info = val.createInfo();
			// Only the history key is stored with the value, not the strings themselves.
			info.setString( "history", historyKey );

			fixLocalizedName( key );
		}

		/// <summary>Adds a <code>StringValue</code> with a string history to this <code>InfoCollection</code>.</summary>
		/// <param name="key">Value key.</param>
		/// <param name="enumVals">Resource keys of the strings to merge into the history.</param>
		/// <param name="defaultValue">Default value.</param>
		protected void addHistoryString( string key, string[] enumVals, string defaultValue )
		{
			string historyKey = key;
			// The same shared-history and fallback rules as the overload without a default apply
			// here.
			RegistryStringHistory stringHistory = RegistryStringHistory.getHistoryOf( historyKey );
            
			// make the enums localized and remember it in the history
			string[] enums = new string[enumVals.Length];
			int i;
			for (i = 0; i < enumVals.Length; ++i)
			{
				try 
				{
					enums[i] = resources.GetString( enumVals[i] );
					if (enums[i] == null)
						enums[i] = enumVals[i];
				} 
				catch( MissingManifestResourceException )
				{
					enums[i] = enumVals[i];
				}
			}
			stringHistory.mergeStrings(enums );

			StringValue val;
			val = data.setString( key, defaultValue );

			DataSet info = val.createInfo();
			info.setString( "history", historyKey );

			fixLocalizedName( key );
		}

		/// <summary>Adds a <code>DataSet</code> to this <code>InfoCollection</code>.</summary>
		/// <param name="key">Value key.</param>
		protected void addDataSet( string key )
		{
			// A null first and third argument adds an empty nested data set with no extra details.
			data.addDataSet( null, key, null );
			fixLocalizedName( key );
		}

		#region ISerializable Members

		/// <summary>
		/// The field names must match those read in the serialization constructor. resources is not
		/// written.
		/// </summary>
		void ISerializable.GetObjectData( SerializationInfo info, StreamingContext context )
		{
			info.AddValue( "collectionName", collectionName );
			info.AddValue( "collectionId", collectionId );

			// data is stored as text and parsed back with DataTypeManager.readValue when read.
			string serializedData = data.ToString();
			info.AddValue( "data", serializedData );
		}

		#endregion
	}
}
