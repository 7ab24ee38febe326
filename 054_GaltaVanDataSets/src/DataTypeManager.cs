using System;
using GaltaVan.Util;
using GaltaVan.DataSets.Lock;
using System.Collections;
namespace GaltaVan.DataSets
{
	/// <summary> Maintains a hashtable of types, for fast constructor lookup.
	/// </summary>
	public class DataTypeManager
	{
		/// <summary>
		/// The list keeps registration order; the hashtable indexes the same types by name.
		/// </summary>
		private static ArrayList dataTypes = new ArrayList();
		private static Hashtable datatypeHashtable = new Hashtable();
		
        private static string optimizeString(string str)
        {
            if (str == null)
                return str;

            // Returns the interned copy only when one already exists; strings are never added to
            // the intern pool, so unseen names keep their own instance.
            string internedString = string.IsInterned(str);
            if (internedString != null)
                return internedString;

            return str;
        }
		/// <summary> Returns a new instance of the type, if the type name exists, null otherwise.
		/// </summary>
		/// <param name="typeName">The name of the type.
		/// </param>
		/// <returns>
		/// </returns>
		public static DataType findType(System.String typeName)
		{
			
			System.Object tmpObject;
			tmpObject = datatypeHashtable[typeName];
			return (DataType) tmpObject;
		}
		
		/// <summary> Returns true if typeName is a qualfied Java name.</summary>
		private static bool isQualified(System.String typeName)
		{
			if (typeName.IndexOf('.') < 0)
				return false;
			return true;
		}
		
		/// <summary> Returns a new instance of the type. 
		/// A DatasetType instance is always returned where (findType(typeName) == null)
		/// </summary>
		/// <param name="typeName">The name of the type.
		/// </param>
		/// <returns>
		/// </returns>
		public static DataType getType(System.String typeName)
		{
			if (typeName == null)
				return DataSetType.getType();
			
			DataType type = findType(typeName);
			if (type != null)
				return type;
			
			// A dotted unknown name such as "a.b" becomes a FullyQualifiedType; an undotted
			// unknown name becomes a new DataSetType. Neither is registered.
			if (isQualified(typeName) == true)
				return new FullyQualifiedType(typeName);
			
			return new DataSetType(typeName);
		}

		/// <summary>
		/// Tag references are resolved at once and fail if the tag has not been read yet; id
		/// references are resolved only when delayedLookup is false.
		/// </summary>
		public static Value lookupReference(Value value, DatasetInputStream input, bool delayedLookup)
		{
			if (value is ReferenceValue)
			{
				ReferenceValue refValue = (ReferenceValue) value;
				int tag = refValue.Get();
				Value refedValue = (Value) input.getTaggedObject(tag);
				
				if (refedValue == null)
					throw new DatasetStreamException("Reference not satisfied");
				
				return refedValue;
			}
			
			if (value is RefByIdValue && !delayedLookup)
			{
				RefByIdValue refValue = (RefByIdValue) value;
				return refValue.ReferencedValue;
			}
			
			return value;
		}

		/// <summary> Static method that reads a value from the input stream. If there is no value at
		/// that particular place, null is returned, otherwise a value is returned.
		/// </summary>
		/// <param name="type">The type of the value to be read.
		/// </param>
		/// <param name="input">The input stream to read the value from.
		/// </param>
		/// <param name="creationContext">If non-null, this context will be used by the ValueClient
		/// object to create a locally non-lockable value. If null, the a lockable local
		/// value will be constructed.
		/// </param>
		/// <returns> The value read from the stream, or null.
		/// </returns>
		internal static Value readValue(System.String type, DatasetInputStream input, CreationContext creationContext)
		{
			if (input.endOfStream())
				return null; // End of block or end of stream
			
			// Test again for nill
			int endBlock = input.peekBlockEnd(3);
			if (endBlock != 0)
				return null;
			
			if (input.matchAndEat("nill") == true)
				return null;
			
			DataType o = getType(type);
			Value value = o.readValue(input, creationContext);
			
			value = lookupReference(value, input, false);
			
			return value;
		}
		
		/// <summary> Static method that reads a value from the input stream. If there is no value at
		/// that particular place, null is returned, otherwise a value is returned.
		/// </summary>
		/// <param name="type">The type of the value to be read.
		/// </param>
		/// <param name="input">The input stream to read the value from.
		/// </param>
		/// <returns> The value read from the stream, or null.
		/// </returns>
		public static Value readValue(System.String type, DatasetInputStream input)
		{
			return readValue(type, input, null);
		}
		
        private static string readType(DatasetInputStream input)
        {
            string typeName = input.readToken();
            // Each empty pair of block type 4 adds one array level, so "int" followed by two pairs
            // becomes "int[][]".
            while (true)
            {
                if (input.peekBlockBegin(4) != 4)
                    break;
                
                input.expectBlockBegin(4);
                input.expectBlockEnd(4);
                
                typeName += "[]";
            }
            
            // Optimize type string
            typeName = optimizeString(typeName);

            return typeName;
        }

        private static string ReadHeritage(DatasetInputStream input)
        {
            // Colon-separated chain, read as tokens and joined, so "a : b : c" becomes "a:b:c".
            string heritageString = input.readToken();
            while (input.matchAndEat(":"))
            {
                string superHeritageString = input.readToken();
                heritageString = heritageString + ":" + superHeritageString;
            }

            // Optimize
            heritageString = optimizeString(heritageString);
            return heritageString;
        }

        /// <summary> The main method in DataTypeManager. Reads a name-object pair from
        /// the input stream. A name is optionally precedes the type name.
		/// </summary>
		/// <param name="input">The DatasetInputStream to read type and objects from.
		/// </param>
        /// <param name="keyFilter">Filter that defines the set to read.</param>
        /// <param name="readContext">A service object used to construct objects during the duration of the read.</param>
        /// <param name="valueId">Known identifer of the read value, or null if not known.</param>
        /// <param name="delayedLookup">Whether to postpone resolution object and referenced ids.</param>
		/// <returns> A new NamedValue instance reflecting the read key-type-value dataset expression
		/// from the stream.
		/// </returns>
        internal static NamedValue readValue(DatasetInputStream input, KeyFilter keyFilter, ReadContext readContext, ValueID valueId, bool delayedLookup)
        {
            if (input.endOfStream())
                return null; // End of block or end of stream

            int endBlock = input.peekBlockEnd(3);
            if (endBlock != 0)
                return null;
            
            DataType type = null;
            Heritage heritage = null;

            // A type name appears only when the next item is not a block of type 8, which holds
            // the key.
            if (input.peekBlockBegin(8) == 0)
            {
                string typeName = readType(input);
                // From source version 0.91 on, an unknown type keeps its name as UnknownTypeValue,
                // and the heritage is written after the type. Older streams read an unknown type
                // as a dataset and keep the name as heritage.
                if (input.getSourceVersion() >= 0.91)
                {
                    type = findType(typeName);
                    if (type == null)
                    {
                        type = new UnknownTypeValue.Type(typeName, false);
                    }

                    if (input.peekBlockBegin(8) == 0)
                    {
                        string heritageString = ReadHeritage(input);
                        heritage = new Heritage(heritageString);
                    }
                }
                else
                {
                    type = findType(typeName);
                    if (type == null)
                    {
                        type = DataSetType.getType();
                        heritage = new Heritage(typeName);
                    }
                }
            }

            // Use ordinary DatasetType if v0.9 1 syntax
            if (type == null)
                type = DataSetType.getType();
			
            // Read the name
            input.expectBlockBegin(8);
            // From version 0.93 on the key is quoted, so it may contain characters a plain token
            // cannot hold.
            string key = (input.getSourceVersion() >= 0.93)?(input.readQuote()):(input.readToken());
            key = optimizeString(key);
            input.expectBlockEnd(8);
            
            // Read known key-value-pairs
            String localizedName = null;
            if (input.peekBlockBegin(2) == 2)
            {
                input.expectBlockBegin(2);
                bool first = true;
                // An optional localized name may open the attribute block, with no comma before
                // it; every later key=value pair needs a leading comma.
                if (input.peekBlockBegin(8) == 8)
                {
                    input.expectBlockBegin(8);
                    localizedName = input.readQuote();
                    input.expectBlockEnd(8);
                    first = false;
                }
                while (input.peekBlockEnd(2) != 2)
                {
                    if (!first){
                        input.expectDecoration(",");
                    }
                    first = false;
                    string keyKey = input.readToken();
                    input.expectDecoration("=");
                    if (keyKey.Equals("tag"))
                    {
                        int tag = input.readInt();
                        input.passTag(tag);
                    }
                    else if(keyKey.Equals("id"))
                    {
                        int id = input.readInt();
                        // An id in the stream must match a known id, otherwise the read fails;
                        // with no known id, the stream's id is used.
                        if (valueId != null && valueId.Id != id)
                        {
                            throw new DatasetStreamException("Mismatching ids");
                        }
                        else
                            valueId = new ValueID(id);
                    }
                    else if (keyKey.Equals("aid"))
                    {
                        int id = input.readInt();
                        input.PassAssignedId((IntEx)id);
                    }
                    else if (keyKey.Equals("caid"))
                    {
                        int id = input.readInt();
                        input.PassAssignedCommentId((IntEx)id);
                    }
                    else
			        {
                        throw new DatasetStreamException("Unknown key \"" + keyKey + "\"");
			        }
                }
                input.expectBlockEnd(2);
            }
            
            input.expectToken("=");
            
            // Test with 'isAccepted'
            if (keyFilter != null)
            {
                // The filter sees the dotted full path, for example base "a.b" and key "c" give
                // "a.b.c". A rejected value is still parsed, but as an unknown type, so the stream
                // stays in position.
                string basePath = readContext.BasePath;
                string fullpath;
                
                if (basePath.Length > 0)
                    fullpath = basePath + "." + key;
                else
                    fullpath = key;
                
                if (!keyFilter.accept(fullpath))
                {
                    // If rejected, assign the special unknown type
                    type = new UnknownTypeValue.Type(type.Name, true);
                }
            }
            
            // Get a subcontext, if name is present in the context
            CreationContext creationContext = ReadContext.getSubContext(readContext, key);
            
            // creationContext must not be null here, or setting the id throws.
            if (valueId != null)
            {
                // Set the id on the new creation context
                creationContext.id = valueId;
            }
            
			// Ok, continue read in the tokens
			Value value = type.readValue(input, creationContext);
			
			value = lookupReference(value, input, delayedLookup);

            // The heritage is set after reference lookup, so it applies to the referenced value
            // itself.
            if (heritage != null)
                value.setHeritage(heritage);
            
            NamedValue namedValue = new NamedValue();
            namedValue.key = key;
            namedValue.localizedName = localizedName;
            namedValue.value = value;
            
            return namedValue;
        }
		
		/// <summary> Static method that reads a value from the input stream. If there is no value at
		/// that particular place, null is returned, otherwise a value is returned.
		/// </summary>
		/// <param name="input">The DatasetInputStream to read type and objects from.
		/// </param>
		/// <returns> A new NamedValue instance reflecting the read key-type-value dataset expression
		/// from the stream.
		/// </returns>
        internal static NamedValue readValue(DatasetInputStream input, ReadContext readContext, ValueID valueId)
        {
            return readValue(input, null, readContext, valueId, false);
        }

		public static NamedValue readValue(DatasetInputStream input)
		{
            return readValue(input, null, null, null, false);
		}
		
        /// <summary>
        /// The first registration of a name wins; later ones with the same name are silently
        /// ignored.
        /// </summary>
        public static void register(DataType dataType)
        {
			// Ensure no one hosts two instances of the same type, that is assumed to be a lockable standalone
			System.Object tmpObject;
			tmpObject = datatypeHashtable[dataType.Name];
			System.Object testObject = null;
			if (tmpObject == testObject)
			{
				dataTypes.Add(dataType);
				datatypeHashtable[dataType.Name] = dataType;
			}
        }
	}
	
}
