/*
 * Checks the SQL text that the results database builds for a single search field criterion,
 * without a server. FieldSql creates a Database without running any constructor and calls its
 * private CreateFieldSql with the criterion, the project ids and false.
 */
using System.Globalization;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using GaltaVan.LabAssistant.ResultsDb;
using GaltaVan.Util;
using NUnit.Framework;

namespace GaltaVan.Tests.Results
{
	/// <summary>The SQL that the results database builds for a search criterion, without a server.</summary>
	public class DatabaseSearchSqlTests
	{
		static string FieldSql(SearchFieldCriterion criterion, int[] projectIds)
		{
			Database database = (Database)FormatterServices.GetUninitializedObject(typeof(Database));
			MethodInfo createFieldSql = typeof(Database).GetMethod("CreateFieldSql", BindingFlags.Instance | BindingFlags.NonPublic);
			return (string)createFieldSql.Invoke(database, new object[] { criterion, projectIds, false });
		}

		[Test]
		public void NumberIntervalTakesItsBoundsInOrderWrittenWithAPoint()
		{
			CultureInfo culture = Thread.CurrentThread.CurrentCulture;
			// German culture writes decimals with a comma. Seeing "2.5" and "-1.25" in the SQL
			// shows the numbers are formatted independently of the culture.
			Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
			try
			{
				SearchFloatFieldCriterion criterion = new SearchFloatFieldCriterion(7);
				criterion.Interval = SearchInterval.Between;
				criterion.Lower = 2.5;
				// Lower is larger than Upper, yet the SQL uses -1.25 as the lower bound and 2.5 as
				// the upper one. A single project id becomes "= 3".
				criterion.Upper = -1.25;
				Assert.AreEqual("SELECT ValuePath AS MatchedValuePath FROM FloatValues WHERE (ValueIdentification = 7 AND "
					+ "(FloatValue >= -1.25 AND FloatValue <= 2.5) AND ProjectId = 3)", FieldSql(criterion, new int[] { 3 }));

				// Below uses only Upper, and null project ids add no project condition.
				criterion.Interval = SearchInterval.Below;
				Assert.AreEqual("SELECT ValuePath AS MatchedValuePath FROM FloatValues WHERE (ValueIdentification = 7 AND "
					+ "FloatValue <= -1.25)", FieldSql(criterion, null));

				criterion.Interval = SearchInterval.Above;
				// Above with an undefined Lower has no bound, so no SQL is built and the result is
				// null.
				criterion.Lower = DoubleEx.Undefined;
				Assert.IsNull(FieldSql(criterion, null));
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = culture;
			}
		}

		[Test]
		public void TextSearchMatchesAnyWordWithItsQuotesDoubled()
		{
			// The text is split into words at the comma. Each word becomes a LIKE with % on both
			// sides, the words are joined by OR, and the single quote is doubled.
			SearchStringFieldCriterion criterion = new SearchStringFieldCriterion(4, "O'Brien, glycine", StringMatch.PartialMatchAnyWord);
			Assert.AreEqual("SELECT ValuePath AS MatchedValuePath FROM StringValues WHERE (ValueIdentification = 4 AND "
				+ "(StringValue LIKE '%O''Brien%' OR StringValue LIKE '%glycine%') AND ProjectId IN (1, 2))",
				FieldSql(criterion, new int[] { 1, 2 }));
			// No project asked (a search of the whole database): no project condition, not "IN ()".
			Assert.AreEqual("SELECT ValuePath AS MatchedValuePath FROM StringValues WHERE (ValueIdentification = 4 AND "
				+ "(StringValue LIKE '%O''Brien%' OR StringValue LIKE '%glycine%'))", FieldSql(criterion, new int[0]));

			// Equals matches the whole text, comma included, with no % wildcards.
			criterion.Match = StringMatch.Equals;
			Assert.AreEqual("SELECT ValuePath AS MatchedValuePath FROM StringValues WHERE (ValueIdentification = 4 AND "
				+ "StringValue LIKE 'O''Brien, glycine')", FieldSql(criterion, null));
		}
	}
}
