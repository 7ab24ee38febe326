/*
 * Exports experiment information as CSV from a small results tree with start and end times,
 * general fields, three sample channels and an operator. Export writes channels A, B and C and
 * splits the text into lines with carriage returns removed, so either line ending works. The first
 * test uses the default settings, which put the channels side by side in columns. The second uses
 * tabs, German number format and a list layout, and keeps empty fields.
 */
using System.IO;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Results;
using GaltaVan.Util;
using NUnit.Framework;

namespace GaltaVan.Tests.Results
{
	public class ExpInfoExportTests
	{
		static DataSet CreateResults()
		{
			PrimitiveTypes.registerTypes();
			DataSet results = new DataSet();
			DataSet experimentInfo = results.addDataSet(null, "experimentInfo", "Experiment info");
			experimentInfo.setTime("startTime", "Start time", 1.5e9);
			experimentInfo.setTime("endTime", "End time", 1.5e9 + 3600);
			DataSet general = experimentInfo.addDataSet(null, "general", "General");
			general.setString("method", "Method", "Titration, 25 injections");
			general.setFloat("temperature", "Temperature", (DoubleEx)298.15, "K");
			DataSet samples = experimentInfo.addDataSet(null, "samples", "Samples");
			DataSet a = samples.addDataSet(null, "A", "Channel 1");
			a.setString("name", "Name", "Glycine");
			a.setFloat("mass", "Mass", (DoubleEx)0.0015, "g");
			DataSet b = samples.addDataSet(null, "B", "Channel 2");
			b.setString("name", "Name", "Water");
			// Channel B's mass is undefined and channel C has only an empty name; these are the
			// empty-field cases.
			b.setFloat("mass", "Mass", DoubleEx.Undefined, "g");
			samples.addDataSet(null, "C", "Channel 3").setString("name", "Name", "");
			DataSet administrative = experimentInfo.addDataSet(null, "administrative", "Administrative");
			administrative.setString("operator", "Operator", "Anna");
			return results;
		}

		static string[] Export(ExpInfoCSVExporter exporter, ExpInfoExporter.ExportSettings settings)
		{
			StringWriter writer = new StringWriter();
			exporter.Write(writer, settings, new string[] { "A", "B", "C" });
			return writer.ToString().Replace("\r", "").Split('\n');
		}

		[Test]
		public void ExperimentInformationIsExportedWithSamplesSideBySide()
		{
			string[] lines = Export(new ExpInfoCSVExporter(CreateResults(), null), ExpInfoExporter.DefaultExportSettings);

			StringAssert.StartsWith("startTime,\"20", lines[1]);
			// A mass of 0.0015 g is shown as 1.5mg, and B's undefined mass leaves an empty last
			// cell. Channel C gets no column in the header.
			CollectionAssert.IsSubsetOf(new string[] { "Method,\"Titration, 25 injections\"", "Temperature,\"298.15K\"",
				",Channel 1,Channel 2", "Name,\"Glycine\",\"Water\"", "Mass,\"1.5mg\",", "Operator,\"Anna\"" }, lines);
			Assert.Less(System.Array.IndexOf(lines, "generalExperimentInfo"), System.Array.IndexOf(lines, ",Channel 1,Channel 2"));
		}

		[Test]
		public void SampleListInTheUsersCultureShowsEmptyFieldsUnlessHidden()
		{
			ExpInfoCSVExporter exporter = new ExpInfoCSVExporter(CreateResults(), null);
			exporter.Separator = GaltaVan.LabAssistant.Util.CSVSeparator.Tab;
			exporter.CultureInfo = new System.Globalization.CultureInfo("de-DE");
			ExpInfoExporter.ExportSettings settings = ExpInfoExporter.DefaultExportSettings;
			settings.useTables = false;
			settings.hideEmptyFields = false;

			string[] lines = Export(exporter, settings);

			// German culture writes 298,15. In the list layout each channel is a heading indented
			// by two spaces, each field is label, colon, tab and value, and B's empty mass stays
			// as "Mass:\t".
			CollectionAssert.IsSubsetOf(new string[] { "Temperature:\t\"298,15K\"", "  Channel 1", "Mass:\t\"1,5mg\"",
				"  Channel 2", "Mass:\t" }, lines);
			// Channel C is still left out, even though empty fields are shown.
			CollectionAssert.DoesNotContain(lines, "  Channel 3");
		}
	}
}
