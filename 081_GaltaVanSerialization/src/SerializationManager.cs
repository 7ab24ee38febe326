using System;
using System.Globalization;
using System.Reflection;
using System.Runtime.Serialization;

namespace GaltaVan.Serialization
{
	/// <summary>
	/// Names serialized types in stored data and finds them again: a type string is the type's
	/// full name, its assembly's simple name and its layout revision, as in
	/// "GaltaVan.X.Y, GaltaVan, Revision=1".
	/// </summary>
	public static class SerializationManager
	{
		private const string RevisionKey = ", Revision=";

		/// <summary>The revision a type's <see cref="SerializableRevisionAttribute"/> names; 0 without one.</summary>
		private static int GetRevision(Type type)
		{
			SerializableRevisionAttribute attribute = (SerializableRevisionAttribute)
				Attribute.GetCustomAttribute(type, typeof(SerializableRevisionAttribute), true);
			return attribute == null ? 0 : attribute.Revision;
		}

		public static string GetTypeString(Type type)
		{
			return type.FullName + ", " + type.Assembly.GetName().Name + RevisionKey
				+ GetRevision(type).ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// The type that a type string names, and the revision it was written with (0 when the
		/// string names none).
		/// </summary>
		/// <exception cref="SerializationException">No loaded assembly holds the type.</exception>
		public static Type GetTypeFromString(string typeString, out SerializableVersion version)
		{
			string typeName = typeString;
			int revision = 0;
			int at = typeString.LastIndexOf(RevisionKey, StringComparison.Ordinal);
			if (at >= 0)
			{
				revision = int.Parse(typeString.Substring(at + RevisionKey.Length), CultureInfo.InvariantCulture);
				typeName = typeString.Substring(0, at);
			}
			version = new SerializableVersion(revision);

			Type type = Type.GetType(typeName, false);
			if (type == null)
			{
				string fullName = typeName;
				int comma = typeName.IndexOf(',');
				if (comma >= 0)
					fullName = typeName.Substring(0, comma).Trim();
				foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
				{
					type = assembly.GetType(fullName, false);
					if (type != null)
						break;
				}
			}
			if (type == null)
				throw new SerializationException("Unknown serialized type \"" + typeString + "\".");
			return type;
		}

		/// <summary>
		/// A new instance of the type, made by its constructor without arguments (public or not);
		/// a type without one (a run sequence set, made with its experiment) is made without a
		/// constructor, its fields left for its InitFromDataSet to set.
		/// </summary>
		public static object CreateInstance(Type type)
		{
			if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null)
				return FormatterServices.GetUninitializedObject(type);
			return Activator.CreateInstance(type, true);
		}
	}
}
