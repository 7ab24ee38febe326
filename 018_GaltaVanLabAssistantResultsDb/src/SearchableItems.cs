/*
 * Models a tree of searchable result fields: collections hold child items, and leaf fields carry
 * float, string, time or boolean values. Items round-trip through DataSets as a value type plus a
 * bracketed path such as "[Run].[Sample].Height". Reading such a path rebuilds the enclosing
 * collections as a parent chain with id -1. MatchChild merges items into a collection, either
 * reusing an equal child or appending the item with a fresh negative client id.
 */
using System;
using System.Collections;

using GaltaVan.DataSets;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.ResultsDb {
	[Serializable]
	public abstract class SearchableItem
	{
		/// <summary>
		/// Null for a root; it is set only through SetParent by the enclosing collection.
		/// </summary>
		private SearchableCollection parent;
		private string localizedPath;
		private string path;

		public abstract DbValueType ValueType { get; }

		protected SearchableItem(string path, string localizedPath) {
			this.path = path;
			this.localizedPath = localizedPath;
		}

		/// <summary>
		/// Reads both paths, then wraps this item in new collections with id -1, one per bracketed
		/// name, innermost first. For "[Run].[Sample].Height" the loop builds Sample around this
		/// item and Run around Sample, giving the chain Height, Sample, Run. The substring after
		/// the last "]." then leaves the path "Height". localizedPath must hold at least as many
		/// bracketed names as path, because both arrays share the index i.
		/// </summary>
		protected SearchableItem(Value value) {
			DataSet item = (DataSet)value;
			this.path = item.getString("path");
			this.localizedPath = item.getString("localizedPath");

			string[] collections = GetCollections(path);
			if (collections.Length > 0) {
				string[] localizedCollections = GetCollections(localizedPath);

				SearchableItem inner = this;
				for (int i = collections.Length; --i >= 0;) {
					inner = new SearchableCollection(-1, collections[i], localizedCollections[i], new SearchableItem[] { inner });
				}
			}
			int end = path.LastIndexOf(']');
			if (end >= 0) {
				// No parameter hides the field, so the item keeps only its last name, the one that
				// Matches compares with the database's items; the collections are its parents.
				path = path.Substring(end + 2);
			}

			int end2 = localizedPath.LastIndexOf(']');
			if (end2 >= 0) {
				localizedPath = localizedPath.Substring(end2 + 2);
			}
		}

		/// <summary>
		/// Returns the names between each '[' and its next ']', left to right.
		/// "[Run].[Sample].Height" gives Run and Sample, a path without brackets gives an empty
		/// array, and a '[' with no later ']' throws DataSetException.
		/// </summary>
		private string[] GetCollections(string path) {
			ArrayList collections = new ArrayList();

			for (int start = 0; (start >= 0) && (start < path.Length); ) {
				start = path.IndexOf('[', start);
				if (start >= 0) {
					start++;
					int end = path.IndexOf(']', start);
					if (end < 0) {
						throw new DataSetException("An unmatched collection name was found.");
					}
					collections.Add(path.Substring(start, end - start));
					start = end + 1;
				}
			}

			return (string[])collections.ToArray(typeof(string));
		}

		public string LocalizedPath {
			get { return localizedPath; }
		}

		public string Path {
			get { return path; }
		}

		public SearchableCollection Parent {
			get { return parent; }
		}

		internal void SetParent(SearchableCollection value) {
			this.parent = value;
		}

		public bool HasParentWithId(int collectionId) {
			if (parent != null) {
				if (parent.CollectionId == collectionId)
					return true;
				return parent.HasParentWithId(collectionId);
			}
			return false;
		}

		// does not take id property into account! id must be same in shared tables
		protected internal virtual bool Matches(SearchableItem other) {
			// Requires the exact same runtime type, so a string field and a float field with one
			// path never match; subclasses add their own field checks.
			return (other.GetType() == GetType()) && (path == other.path);
		}

		/// <summary>
		/// Rebuilds the bracketed prefix from the ancestors, outermost first, and stops at the
		/// first ancestor whose id is -1, such as a root or a collection rebuilt from a DataSet.
		/// Height under Sample (-2) under Run (-3) under a root (-1) gives "[Run].[Sample].Height".
		/// </summary>
		public virtual Value ToDataSet() {
			DataSet result = new DataSet();

			result.setInteger("valueType", (int)ValueType);

			string path = "";
			string localizedPath = "";
			for (SearchableCollection container = Parent; container != null; container = container.Parent) {
				if (container.CollectionId == -1) {
					break;
				}
				path = '[' + container.Path + "]." + path;
				localizedPath = '[' + container.LocalizedPath + "]." + localizedPath;
			}

			result.setString("path", path + this.path);
			result.setString("localizedPath", localizedPath + this.localizedPath);

			return result;
		}

		/// <summary>
		/// Dispatches on the stored valueType to the collection, float, string or time reader, and
		/// any other value throws DataSetException. A Value that is not a DataSet is also rethrown
		/// as DataSetException.
		/// </summary>
		public static SearchableItem FromDataSet(Value value) {
			try {
				DataSet item = (DataSet)value;

				DbValueType valueType = (DbValueType)item.getRawInteger("valueType");

				switch (valueType) {
					case DbValueType.CollectionValue:
						return new SearchableCollection(value);
					case DbValueType.FloatValue:
						return new SearchableFloatField(value);
					case DbValueType.StringValue:
						return new SearchableStringField(value);
					case DbValueType.TimeValue:
						return new SearchableTimeField(value);
				}
				throw new DataSetException("Invalid valueType in data.");
			} catch (InvalidCastException e) {
				throw new DataSetException("Invalid Value supplied", e);
			}
		}
	}

	[Serializable]
	public class SearchableCollection : SearchableItem, IEnumerable
	{
		/// <summary>
		/// This is -1 when the collection was built from a DataSet. MatchChild replaces any id of
		/// -1 or higher with a new value below -1.
		/// </summary>
		private int collectionId;
		private SearchableItem[] children;

		public SearchableCollection(int collectionId, string path, string localizedPath, SearchableItem[] children)
			: base(path, localizedPath) {
			this.collectionId = collectionId;
			this.children = children;

			for (int a = 0; a < children.Length; a++) {
				children[a].SetParent(this);
			}
		}

		/// <summary>
		/// Has no children and id -1; the base constructor has already linked any enclosing
		/// collections above it.
		/// </summary>
		internal SearchableCollection(Value value) : base(value) {
			this.collectionId = -1;
			this.children = new SearchableItem[0];
		}

		public int CollectionId {
			get { return collectionId; }
		}

		internal void SetCollectionId(int value) {
			this.collectionId = value;
		}

		/// <summary>
		/// Shared by all instances, so client ids keep falling across every collection. The first
		/// new collection gets -2 and the next gets -3, and fields count the same way separately.
		/// </summary>
		private static int lastClientCollectionId = -1;
		private static int lastClientFieldId = -1;

		public int Count {
			get { return children.Length; }
		}

		public SearchableItem this[int index] {
			get {
				return children[index];
			}
		}

		/// <summary>
		/// Searches direct children only and returns the first collection with that id, or null.
		/// </summary>
		public SearchableCollection GetCollection(int collectionId) {
			for (int i = 0; i < children.Length; i++) {
				SearchableCollection collection = children[i] as SearchableCollection;
				if (collection != null && collection.CollectionId == collectionId) {
					return collection;
				}
			}
			return null;
		}

		/// <summary>
		/// Children are checked in order. With recurse set, each child collection is searched
		/// depth-first before later siblings, and the first hit wins; otherwise the result is null.
		/// </summary>
		public SearchableField GetField(int fieldId, bool recurse) {
			for (int i = 0; i < children.Length; i++) {
				SearchableField field = children[i] as SearchableField;
				if (field != null) {
					if (field.FieldId == fieldId) {
						return field;
					}
				} else if (recurse) {
					SearchableCollection collection = children[i] as SearchableCollection;
					if (collection != null) {
						field = collection.GetField(fieldId, recurse);
						if (field != null) {
							return field;
						}
					}
				}
			}
			return null;
		}

		public SearchableField GetField(int fieldId) {
			return this.GetField(fieldId, false);
		}

		/// <summary>
		/// Returns an existing child that Matches the item regardless of ids, so callers must use
		/// the returned instance. Otherwise the item gets a fresh negative id if its id is -1 or
		/// higher, is appended, and gets this collection as its parent.
		/// </summary>
		public SearchableItem MatchChild(SearchableItem item) {
			for (int i = 0; i < children.Length; i++) {
				SearchableItem test = children[i];
				if (test.Matches(item)) {
					return test;
				}
			}

			if (item is SearchableCollection) {
				SearchableCollection collection = (SearchableCollection)item;
				if (collection.CollectionId >= -1) {
					collection.SetCollectionId(--lastClientCollectionId);
				}
			} else {
				SearchableField field = (SearchableField)item;
				if (field.FieldId >= -1) {
					field.SetFieldId(--lastClientFieldId);
				}
			}
			children = ArrayUtilities.Add(children, item);
			item.SetParent(this);

			return item;
		}

		public IEnumerator GetEnumerator() {
			return children.GetEnumerator();
		}

		public override DbValueType ValueType {
			get { return DbValueType.CollectionValue; }
		}
	}

	[Serializable]
	public abstract class SearchableField : SearchableItem
	{
		protected SearchableField(int fieldId, string path, string localizedPath)
			: base(path, localizedPath) {
			this.fieldId = fieldId;
		}

		protected SearchableField(Value value) : base(value) {
			this.fieldId = -1;
		}

		private int fieldId;

		public int FieldId {
			get { return fieldId; }
		}

		internal void SetFieldId(int value) {
			fieldId = value;
		}
	}

	[Serializable]
	public class SearchableFloatField : SearchableField
	{
		private string unit;
		/// <summary>
		/// Held in the integer form of Prefix, which ToDataSet writes and Matches compares;
		/// DefaultPrefix converts it back.
		/// </summary>
		private int defaultPrefix;

		public SearchableFloatField(int fieldId, string path, string localizedPath, string unit, Prefix defaultPrefix)
			: base(fieldId, path, localizedPath) {
			this.unit = unit;
			this.defaultPrefix = defaultPrefix.ToObsoleteInteger();
		}

		internal SearchableFloatField(Value value) : base(value) {
			DataSet item = (DataSet)value;

			this.defaultPrefix = item.getRawInteger("defaultPrefix");

			this.unit = item.getString("unit");
		}

		public string Unit {
			get { return unit; }
		}

		public Prefix DefaultPrefix {
			get { return Prefix.FromObsoleteInteger(defaultPrefix); }
		}

		public override DbValueType ValueType {
			get { return DbValueType.FloatValue; }
		}

		protected internal override bool Matches(SearchableItem other) {
			if (base.Matches(other)) {
				// base.Matches has already required the same type, so this cast cannot fail.
				SearchableFloatField otherTyped = (SearchableFloatField)other;
				return (defaultPrefix == otherTyped.defaultPrefix) && (unit == otherTyped.unit);
			}
			return false;
		}

		public override Value ToDataSet() {
			DataSet result = (DataSet)base.ToDataSet();

			result.setInteger("defaultPrefix", defaultPrefix);
			result.setString("unit", unit);

			return result;
		}
	}

	[Serializable]
	public class SearchableStringField : SearchableField
	{
		public SearchableStringField(int fieldId, string path, string localizedPath)
			: base(fieldId, path, localizedPath) {
		}

		internal SearchableStringField(Value value) : base(value) { }

		public override DbValueType ValueType {
			get { return DbValueType.StringValue; }
		}
	}

	[Serializable]
	public class SearchableTimeField : SearchableField
	{
		public SearchableTimeField(int fieldId, string path, string localizedPath)
			: base(fieldId, path, localizedPath) {
		}

		internal SearchableTimeField(Value value) : base(value) { }

		public override DbValueType ValueType {
			get { return DbValueType.TimeValue; }
		}
	}

	[Serializable]
	public class SearchableBoolField : SearchableField
	{
		public SearchableBoolField(int fieldId, string path, string localizedPath)
			: base(fieldId, path, localizedPath) {
		}

		internal SearchableBoolField(Value value) : base(value) { }

		public override DbValueType ValueType {
			get { return DbValueType.BoolValue; }
		}
	}
}
