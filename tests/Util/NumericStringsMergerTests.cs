/*
 * Checks that MergeNumericStrings folds names that differ only in a number into one name with
 * sorted, comma-separated ranges, and keeps the surrounding text and the order of the groups.
 */
using GaltaVan.UI;
using NUnit.Framework;

namespace GaltaVan.Tests.Util
{
	[TestFixture]
	public class NumericStringsMergerTests
	{
		[Test]
		public void ConsecutiveNumbersBecomeSortedRanges()
		{
			// The numbers 3, 1, 5 and 2 sort to 1, 2, 3, 5, so the run 1-3 becomes a range and 5
			// stays alone.
			Assert.AreEqual("Channel 1-3,5",
				NumericStringsMerger.MergeNumericStrings(new[] { "Channel 3", "Channel 1", "Channel 5", "Channel 2" }));
		}

		[Test]
		public void GroupsKeepTheirTextAndOrderAndPlainNamesStay()
		{
			Assert.AreEqual("Heat 1-2, Bath, Cal 4-5 flow",
				NumericStringsMerger.MergeNumericStrings(new[] { "Heat 2", "Bath", "Cal 4 flow", "Heat 1", "Cal 5 flow" }));
		}
	}
}
