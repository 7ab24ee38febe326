/*
 * Two strings with equal text but separate instances become two keys when the dictionary compares
 * keys by reference, so each key keeps its own value.
 */
using System.Collections.Specialized;
using GaltaVan.Util;
using NUnit.Framework;

namespace GaltaVan.Tests.Util
{
	[TestFixture]
	public class ReferenceComparerTests
	{
		[Test]
		public void EqualButDistinctKeysAreTwoKeys()
		{
			string a = new string('k', 2), b = new string('k', 2);
			ListDictionary dictionary = new ListDictionary(new ReferenceComparer());
			dictionary[a] = 1;
			dictionary[b] = 2;
			Assert.AreEqual(2, dictionary.Count);
			Assert.AreEqual(1, dictionary[a]);
		}
	}
}
