using System;
using System.Collections;

using GaltaVan.Util;
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.ResultsDb
{

	#region Classes SearchCriterionBase, SearchCriterionCollection, SearchFieldCriterion, SearchStringFieldCriterion and SearchFloatFieldCriterion
	/// <summary>
	/// Abstract base class for all search criterion objects.
	/// </summary>
	[Serializable]
	public abstract class SearchCriterionBase
	{
		public abstract DbValueType ValueType{
			get;
		}
	}

	/// <summary>
	/// Represents a collection of search criteria.
	/// </summary>
	[System.Serializable()]
	public class SearchCriterionCollection : SearchCriterionBase
	{
		#region Fields
		private int collectionId;
		private SearchCriterionBase[] searchItems;
		#endregion

		#region Constructors

		/// <summary>
		/// Create a SearchCriterionCollection object.
		/// </summary>
		public SearchCriterionCollection()
		{
			// -1 is the collection id used when none is given.
			this.collectionId = -1;
			// Starts empty so Count, the indexer and the searches never meet a null array.
			searchItems = new SearchCriterionBase[] {};
		}

		/// <summary>
		/// Construct a SearchCriterionCollection object with a collection id.
		/// </summary>
		/// <param name="collectionId">The collection id.</param>
		public SearchCriterionCollection( int collectionId)
		{
			this.collectionId = collectionId;
			searchItems = new SearchCriterionBase[] {};
		}

		#endregion

		#region Properties

		/// <summary>
		/// The collection id of the records that are to be searched for.
		/// </summary>
		public int CollectionId{
			get{ return collectionId;}
			set{ collectionId = value;}
		}


		#endregion

		#region Methods

		/// <summary>
		/// Determine whether there are already a field with the given field id.
		/// </summary>
		/// <param name="fieldId"></param>
		/// <returns>True if a field with the given field id is found, false otherwise.</returns>
		public bool ContainsField( int fieldId)
		{
			// Looks only at the top level; nested collections are not searched.
			foreach( SearchCriterionBase f in searchItems){
				if( (f is SearchFieldCriterion) && (((SearchFieldCriterion)f).FieldId == fieldId)){
					return true;
				}
			}
			return false;
		}
		
		/// <summary>
		/// Internal helper function to retrieve fields recursively.
		/// </summary>
		/// <param name="fieldId"></param>
		/// <param name="recurse"></param>
		/// <param name="fields"></param>
		private void GetFields( int fieldId, bool recurse, ArrayList fields)
		{
			foreach( SearchCriterionBase f in searchItems){
				if( f is SearchFieldCriterion){
					if( ((SearchFieldCriterion)f).FieldId == fieldId){
						fields.Add( f);
					}
				} else if( recurse && (f is SearchCriterionCollection)){
					((SearchCriterionCollection)f).GetFields( fieldId, recurse, fields);
				}
			}
		}

		/// <summary>
		/// Get all fields with the given field id. If recurse is false then only
		/// the fields at the top level in this collection are returned.
		/// </summary>
		/// <param name="fieldId">The fieldId of the fields to get.</param>
		/// <param name="recurse">False to only get top level fields.</param>
		/// <returns></returns>
		public SearchFieldCriterion[] GetFields( int fieldId, bool recurse)
		{
			ArrayList fields = new ArrayList();
			GetFields( fieldId, recurse, fields);
			return (SearchFieldCriterion[])fields.ToArray( typeof( SearchFieldCriterion));
		}

		/// <summary>
		/// Helper function to recursively get sub collections.
		/// </summary>
		/// <param name="collectionId"></param>
		/// <param name="recurse"></param>
		/// <param name="collections"></param>
		private void GetCollections( int collectionId, bool recurse, ArrayList collections)
		{
			foreach( SearchCriterionBase c in searchItems){
				if( c is SearchCriterionCollection) {
					if( ((SearchCriterionCollection)c).CollectionId == collectionId){
						// A matching collection is returned but not searched further, so matches
						// nested inside a match are not reported.
						collections.Add( c);
					}else if(recurse){
						((SearchCriterionCollection)c).GetCollections( collectionId, recurse, collections);
					}
				}
			}			
		}

		/// <summary>
		/// Counts the number of sub collections with the given collection id in this collection. If recurse is
		/// false then only the sub collections at the top level in this collection are counted.
		/// </summary>
		/// <param name="collectionId">Collection id of the sub collections to count.</param>
		/// <param name="recurse">False to only count top level sub collections</param>
		/// <returns>The number of sub collections found with the given collection id.</returns>
		public int GetCollectionCount( int collectionId, bool recurse)
		{
			int count = 0;
			foreach( SearchCriterionBase c in searchItems){
					if( c is SearchCriterionCollection){
					if( ((SearchCriterionCollection)c).CollectionId == collectionId){
						count++;
					}else if(recurse){
						// Same rule as GetCollections: a counted collection is not descended into,
						// so nested matches inside it add nothing.
						count += ((SearchCriterionCollection)c).GetCollectionCount( collectionId, recurse);
					}
				}
			}			
			return count;
		}

		public int GetCollectionCount( int collectionId){
			return GetCollectionCount( collectionId, false);
		}

		/// <summary>
		/// Get all sub collections with the given collection id. If recurse is false then only sub collections
		/// at the top level in this collection are returned.
		/// </summary>
		/// <param name="collectionId">The collection id of the sub collections to get.</param>
		/// <param name="recurse">False to only get top level sub collections.</param>
		/// <returns>An array of SearchCriteronCollection objects</returns>
		public SearchCriterionCollection[] GetCollections( int collectionId, bool recurse)
		{
			ArrayList c = new ArrayList();
			GetCollections( collectionId, recurse, c);
			return (SearchCriterionCollection[])c.ToArray( typeof( SearchCriterionCollection));
		}

		/// <summary>
		/// Add a new SearchCriterionBase to the collection.
		/// </summary>
		/// <param name="item">Item to add.</param>
		public void Add( SearchCriterionBase item) {
			if(item == null){
				throw new ArgumentNullException("Cannot add a null item");
			}
			// Each add or remove replaces the array with a new one, so an index read before a
			// change still refers to the old contents.
			searchItems = ArrayUtilities.Add( searchItems, item);
		}

		/// <summary>
		/// Remove a SearchCriterionBase from the collection.
		/// </summary>
		/// <param name="item">Item to remove.</param>
		public void Remove( SearchCriterionBase item) {
			if(item == null){
				throw new ArgumentNullException("Cannot remove a null item");
			}
			searchItems = ArrayUtilities.Remove( searchItems, item);
		}

		/// <summary>
		/// The number of items that this collection contains.
		/// </summary>
		public int Count{
			get{ return searchItems.Length;}
		}

		/// <summary>
		/// Indexer.
		/// </summary>
		public SearchCriterionBase this[ int index]{
			get{ return searchItems[index];}
		}

		public override DbValueType ValueType{
			get{ return DbValueType.CollectionValue;}
		}

		#endregion
	}

	/// <summary>
	/// Abstract base class for field search parameters. 
	/// </summary>
	[Serializable]
	public abstract class SearchFieldCriterion : SearchCriterionBase
	{
		#region Fields

		private int fieldId;
		#endregion

		#region Constructors

		/// <summary>
		/// Construt a SearchFieldCriteron with a specific field id.
		/// </summary>
		/// <param name="fieldId"></param>
		protected SearchFieldCriterion( int fieldId)
		{
			this.fieldId = fieldId;
		}
		#endregion

		#region Properties

		/// <summary>
		/// The field id that each record in the search will be searched for.
		/// </summary>
		public int FieldId{
			get{ return fieldId;}
			set{ fieldId = value;}
		}

		#endregion

		#region Methods

		/// <summary>
		/// Writes only the value type; subclasses add their own keys. The field id is not stored
		/// and must be supplied again to FromDataSet.
		/// </summary>
		public virtual Value ToDataSet()
		{
			DataSet ds = new DataSet();
			ds.setInteger( "valueType", (int)ValueType);
			return ds;
		}

		/// <summary>
		/// Picks the subclass from the stored "valueType"; only float and string criteria can be
		/// read back, any other type throws.
		/// </summary>
		public static SearchFieldCriterion FromDataSet( int fieldId, Value value){
			DataSet ds = (DataSet)value;
			
			DbValueType type = (DbValueType)ds.getRawInteger("valueType");
			switch( type){
				case DbValueType.FloatValue:
					return new SearchFloatFieldCriterion( fieldId, value );
				case DbValueType.StringValue:
					return new SearchStringFieldCriterion( fieldId, value);
				default:
					throw new DataSetException("Invalid format of criterion data.");
			}
		}

		/// <summary>
		/// Only float and string searchable fields have a matching criterion type.
		/// </summary>
		public static SearchFieldCriterion Create( SearchableField searchableField){
			if( searchableField is SearchableFloatField){
				return new SearchFloatFieldCriterion( searchableField.FieldId);
			} else if( searchableField is SearchableStringField){
				return new SearchStringFieldCriterion( searchableField.FieldId);
			} else {
				throw new System.NotImplementedException("Unexpected field type");
			}
		}

		#endregion

		#region Properties
		public abstract bool IsValid{
			get;
		}
		#endregion
	}

	/// <summary>
	/// Class that defines search parameters for a string search.
	/// </summary>
	[System.Serializable()]
	public class SearchStringFieldCriterion : SearchFieldCriterion
	{
		#region Fields

		private string pattern;
		private StringMatch match;

		#endregion

		#region Constructors

		/// <summary>
		/// Construct a SearchStringFieldCriterion with field id, pattern string and match type.
		/// </summary>
		/// <param name="fieldId">The field id of the searchable string field.</param>
		/// <param name="pattern">The pattern that will be mached with the string pattern.</param>
		/// <param name="match">The match type.</param>
		public SearchStringFieldCriterion( int fieldId, string pattern, StringMatch match) : base( fieldId)
		{
			// A null pattern is turned into an empty one, which IsValid then rejects.
			this.pattern = pattern ?? "";
			this.match = match;
		}

		/// <summary>
		/// Construct a SearchStringFieldCriterion with the given field id, using the default match type and a
		/// zero length pattern string.
		/// </summary>
		/// <param name="fieldId">Th ID of the string field to search.</param>
		public SearchStringFieldCriterion( int fieldId) : base( fieldId)
		{
			this.pattern = "";
		}

		internal SearchStringFieldCriterion( int fieldId, GaltaVan.DataSets.Value value) : base( fieldId){
			GaltaVan.DataSets.DataSet ds = (DataSet)value;
			
			match = (StringMatch)ds.getRawInteger("match");
			this.pattern = ds.getString("pattern");	

		}
		#endregion

		#region Properties

		/// <summary>
		/// The pattern string that will be matched with the value of the string field using the match type of the class.
		/// </summary>
		public string Pattern{ 
			get{ return pattern;}
			set{ 
				if(value == null){
					throw new System.ArgumentNullException("Cannot set null pattern");
				}
				pattern = value; 
			}
		}
		/// <summary>
		/// The match type that will be used when comparing the pattern with the value of the string field.
		/// </summary>
		public StringMatch Match{ 
			get{ return match;}
			// Only the four listed match types are accepted, so an out-of-range cast value throws
			// here.
			set{ switch( value){
					case StringMatch.Equals:
					case StringMatch.EqualsAnyWord:
					case StringMatch.PartialMatch:
					case StringMatch.PartialMatchAnyWord: 
						if( value != match){ 
							match = value;
						}
						break;
					default:
						throw new System.ArgumentException("Illegal argument supplied");
				}
			}
		}

		#endregion
	
		#region Methods
		public override GaltaVan.DataSets.Value ToDataSet()
		{
			GaltaVan.DataSets.DataSet ds = (DataSet)base.ToDataSet();
			ds.setInteger("match", (int)match);
			ds.setString("pattern", pattern);
			return ds;
		}

		#endregion

		#region
		public override DbValueType ValueType{
			get{ return DbValueType.StringValue;}
		}

		public override bool IsValid{
			// An empty pattern makes the criterion invalid, so it is not used as a filter.
			get{ return pattern.Length > 0;}
		}

		#endregion
	}


	/// <summary>
	/// Class that defines search parameters for a float search.
	/// </summary>
	[System.Serializable()]
	public class SearchFloatFieldCriterion : SearchFieldCriterion
	{
		#region Fields
		private SearchInterval searchInterval;
		private GaltaVan.Util.DoubleEx lower;
		private GaltaVan.Util.DoubleEx upper;

		#endregion

		#region Constructors
		public SearchFloatFieldCriterion( int fieldId) : base( fieldId)
		{
		}

		internal SearchFloatFieldCriterion( int fieldId, Value value) : base( fieldId){
			GaltaVan.DataSets.DataSet ds = (DataSet)value;

			searchInterval = (SearchInterval)ds.getRawInteger("interval");
			CDouble ld = ds.getFloat("lower");
			// A missing bound stays as the unset default, which ToDataSet writes back as null.
			if(ld != null){
				lower = ld.doubleValue();
			}
			CDouble ud = ds.getFloat("upper");
			if(ud != null){
				upper = ud.doubleValue();
			}

		}
		#endregion

		#region Properties
		public SearchInterval Interval{
			get{ return searchInterval;}
			set{ searchInterval = value;}
		}

		/// <summary>
		/// The lower limit of the interval.
		/// </summary>
		public GaltaVan.Util.DoubleEx Lower{
			get{ return this.lower;}
			set{ this.lower = value;}
		}

		/// <summary>
		/// The upper limit of the interval.
		/// </summary>
		public GaltaVan.Util.DoubleEx Upper{
			get{ return this.upper;}
			set{ this.upper = value;}
		}
		#endregion

		#region Methods
		public override GaltaVan.DataSets.Value ToDataSet()
		{
			GaltaVan.DataSets.DataSet ds = (DataSet)base.ToDataSet();
			ds.setInteger("interval", (int)this.searchInterval);
			// Unset bounds are stored as null so a round trip through FromDataSet keeps them
			// unset.
			ds.setFloat("lower", lower.Valid ? new GaltaVan.Util.CDouble(lower.Value) : null);
			ds.setFloat("upper", upper.Valid ? new GaltaVan.Util.CDouble(upper.Value) : null);
			return ds;
		}
		#endregion

		#region
		public override DbValueType ValueType{
			get{ return DbValueType.FloatValue;}
		}

		/// <summary>
		/// Only the bounds the interval needs must be set: Below needs Upper, Above needs Lower,
		/// Between needs both.
		/// </summary>
		public override bool IsValid{
			get{
				switch( searchInterval){
					case SearchInterval.Below:
						return upper.Valid;
					case SearchInterval.Above:
						return lower.Valid;
					case SearchInterval.Between:
						return (lower.Valid && upper.Valid);
					default:
						return false;
				}
			}
		}

		#endregion
	}

	#endregion
}
