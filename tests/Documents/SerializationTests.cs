/*
 * Checks that SerializationManager writes a type string that reads back to the same type and to
 * the revision from its SerializableRevision attribute. It also checks that a type without that
 * attribute reads back as revision 0, and that an unknown type string throws
 * SerializationException.
 */
using System;
using System.Runtime.Serialization;
using GaltaVan.Serialization;
using NUnit.Framework;

namespace GaltaVan.Tests.Documents
{
	[SerializableRevision(3)]
	class RevisedSettings
	{
		/// <summary>
		/// Private, so the CreateInstance assertion covers a type with no public constructor.
		/// </summary>
		RevisedSettings() { }
	}

	[TestFixture]
	public class SerializationTests
	{
		[Test]
		public void TypeStringNamesTheTypeAndTheRevisionItWasWrittenWith()
		{
			string typeString = SerializationManager.GetTypeString(typeof(RevisedSettings));
			SerializableVersion version;

			Type type = SerializationManager.GetTypeFromString(typeString, out version);

			Assert.AreEqual(typeof(RevisedSettings), type);
			Assert.AreEqual(3, version.Revision);
			Assert.IsInstanceOf<RevisedSettings>(SerializationManager.CreateInstance(type));
			SerializationManager.GetTypeFromString(SerializationManager.GetTypeString(typeof(SerializationTests)), out version);
			Assert.AreEqual(0, version.Revision);
		}

		[Test]
		public void UnknownTypeStringFails()
		{
			SerializableVersion version;
			Assert.Throws<SerializationException>(() =>
				SerializationManager.GetTypeFromString("GaltaVan.Nowhere.Gone, GaltaVan, Revision=1", out version));
		}
	}
}
