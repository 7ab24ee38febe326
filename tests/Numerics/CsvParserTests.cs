using System.Globalization;
using NUnit.Framework;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Util;

namespace GaltaVan.Tests.Numerics
{
	[TestFixture]
	public class CsvParserTests
	{
		[Test]
		public void TableTakesTheSeparatorThatParsesAndKeepsTextColumns() {
			// No separator given: tab parses both columns as numbers, comma gives one text column.
			TableValue numbers = CSVParser.ParseCSVToTable("1.5\t2\r\n3\t4.25", null, CultureInfo.InvariantCulture);
			Assert.AreEqual(new double[] { 1.5, 3 }, numbers.getDoubleColumn("column0").ToArray());
			Assert.AreEqual(new double[] { 2, 4.25 }, numbers.getDoubleColumn("column1").ToArray());

			// A quoted field is text: its quotes go and a doubled quote inside stands for one.
			TableValue mixed = CSVParser.ParseCSVToTable("\"a\";1\n\"b\"\"c\";2", ";", CultureInfo.InvariantCulture);
			Assert.AreEqual(new string[] { "a", "b\"c" }, mixed.getStringColumn("column0").ToArray());
			Assert.AreEqual(new double[] { 1, 2 }, mixed.getDoubleColumn("column1").ToArray());
		}

		[Test]
		public void OneColumnAskedForTwoGivesNullWhenEmptyRowsAreFlushed() {
			// The binding analyser asks for two columns first and falls back to one on null.
			System.Array[] columns = CSVParser.ParseCSVToArrays("1.5\r\n2.5\r\n", null, CultureInfo.InvariantCulture);
			Assert.IsNull(CSVParser.GetDoubleColumns(columns, 2, true));
			Assert.AreEqual(2, CSVParser.GetDoubleColumns(columns, 1, true).GetLength(0));
		}
	}
}
