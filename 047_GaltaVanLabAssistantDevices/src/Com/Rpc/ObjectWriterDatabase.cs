using System;
using System.Collections;
using System.IO;
using System.Text;

namespace GaltaVan.LabAssistant.Devices.Com.Rpc
{
	public class ObjectWriterDatabase
	{
		/// <summary>
		/// Object Writer interface, which is implemented by object writer 
		/// classes. An object writer returns a readable string for the given
		/// object.
		/// </summary>
		public interface Writer
		{
			/// <summary>
			/// Returns a readble string representation of the given object.
			/// </summary>
			/// <param name="_object"> Any object</param>
			/// <returns>Readable string which represents the given object</returns>
			String write(object _object);
		}

		/// <summary>
		/// Writers keyed by runtime Type; typeHashtable is keyed by type-name strings registered
		/// through addStruct.
		/// </summary>
		static Hashtable classHashtable;
		static Hashtable typeHashtable;

		#region Writers

		//  ---------------------------
		//  Object set writer
		//  ---------------------------
		public class ObjectSetWriter : Writer
		{
			private string[] fieldTypes;
			private string[] fieldNames;

			public ObjectSetWriter(string[] fieldTypes, string[] fieldNames)
			{
				this.fieldTypes = fieldTypes;
				this.fieldNames = fieldNames;
			}

			public string write(object _object)
			{
				// Field types and names are indexed in step with the array, so both must be at
				// least as long as the object set.
				return writeObjectSet((Object[]) _object, fieldTypes, fieldNames);
			}
		}

		private class GenericObjectSetWriter : Writer
		{
			public string write(object _object)
			{
				// just an array of object
				// to get a decision between the two diffferent kinds of object
				// sets: fields with names or an array with single values

				return writeObjectSet((Object[]) _object);
			}
		}

		private class StringWriter : Writer
		{
			public string write(object _object)
			{
				if (_object == null)
				{
					return "null";
				}
				else
				{
					string s = _object.ToString();

					return "\"" + s + "\"";
				}
			}
		}

		#endregion

		static ObjectWriterDatabase()
		{
			classHashtable = new Hashtable();
			typeHashtable = new Hashtable();

			addWriter(typeof (string), new StringWriter());

			addWriter(typeof (object[]), new GenericObjectSetWriter());
		}

		public static void addWriter(Type typeClass, Writer writer)
		{
			// A later registration for the same key replaces the earlier writer.
			classHashtable[typeClass] = writer;
		}

		public static void addWriter(string type, Writer writer)
		{
			typeHashtable[type] = writer;
		}

		/// <summary>
		/// Add a description for struct. The contained objects are deployed 
		/// as values, which are seperated by commas.
		/// </summary>
		public static void addStruct(String name, String[] fieldTypes,
		                             String[] fieldNames)
		{
			addWriter(name, new ObjectSetWriter(fieldTypes, fieldNames));
		}

		public static string writeObject(object _object)
		{
			if (_object != null)

			{
				// search class
				Writer w = (Writer) classHashtable[_object.GetType()];

				if (w != null)
				{
					return w.write(_object);
				}

				// lets see if the object is an object array. this helps to deal
				// with parameter lists in remote calls
				if (_object is object[])
				{
					return writeObjectSet((object[]) _object);
				}
			}


			if (_object == null)
			{
				return "null";
			}

			// last resort use toString() 
			return _object.ToString();
		}

		public static string writeObject(object _object, string type)
		{
			if (type != null)
			{
				// search type
				Writer w = (Writer) typeHashtable[type];

				if (w != null)
				{
					return w.write(_object);
				}
			}


			// type not found try class
			return writeObject(_object);
		}

		/// <summary>
		/// Returns an string with all values of the given object set.
		/// </summary>
		public static String writeObjectSet(Object[] objects, String[] types,
		                                    String[] names)
		{
			StringBuilder buffer = new StringBuilder();

			bool notFirst = false;

			for (int index = 0; index < objects.Length; index++)
			{
				if (notFirst)
				{
					buffer.Append(", ");
				}

				// Produces text like "a = 1, b = \"x\"", where string values are quoted by
				// StringWriter.
				buffer.Append(names[index] + " = " +
				              writeObject(objects[index],
				                          types[index]));

				notFirst = true;
			}

			return buffer.ToString();
		}

		public static String writeObjectSet(Object[] objects)
		{
			StringBuilder buffer = new StringBuilder();

			bool notFirst = false;

			for (int index = 0; index < objects.Length; index++)
			{
				if (notFirst)
				{
					buffer.Append(", ");
				}

				buffer.Append(writeObject(objects[index]));

				notFirst = true;
			}

			return buffer.ToString();
		}
	}
}
