/*
 * Checks two export paths for results data. In the first, a data series is saved to a results
 * file, read back, and written to CSV by the export wizard. In the second, the plain exporter
 * writes a blank line where a table's rows are not connected. The first test works in a random
 * temporary folder that its finally block deletes.
 */
using System.IO;
using GaltaVan.DataSets;
using GaltaVan.Documents;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.Security;
using GaltaVan.Util;
using NUnit.Framework;

namespace GaltaVan.Tests.Results
{
	public class DataSeriesExportTests
	{
		/// <summary>A results file's data series exported to CSV as the export wizard offers it at
		/// first (each data series' columns against its time column).</summary>
		[Test]
		public void DataSeriesIsExportedToCsvAgainstItsTimeColumn()
		{
			PrimitiveTypes.registerTypes();
			UserManagerProxy.InitCurrent(null);
			DataSet results = new DataSet();
			results.addDataSet("experimentInfo", "experimentInfo", "Experiment info");
			TableValue table = new TableValue();
			IDoubleVector time = table.addTimeColumn("time");
			IDoubleVector heatflow = table.addDoubleColumn("heatflow");
			// Four rows: time 0, 10, 20 and 30, and heat flow equal to 1.5e-6 times the row index.
			for (int i = 0; i < 4; i++)
			{
				time.Add(10.0 * i);
				heatflow.Add(1.5e-6 * i);
			}
			results.addDataSet(null, "dataSeries", "Data series").addValue(table, "heatflowA", "Heat flow A");

			string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(folder);
			try
			{
				string path = Path.Combine(folder, "run.rslt");
				new ResultsDocument(results).SaveAs(new DiskFile(path), new LabAssistantResultsFileWriter());
				ResultsDocument read = (ResultsDocument)new LabAssistantResultsFileReader().ReadDocument(new DiskFile(path));

				string csv = Path.Combine(folder, "run.csv");
				using (ResultsExportWizardForm wizard = new ResultsExportWizardForm(csv, read.RootData, read.File, DataSeriesExportTypeIndex.CSV))
					wizard.Export(null);
				string[] lines = File.ReadAllLines(csv);
				// The header quotes the column names, and the data column is named after its data
				// series value and its column, joined by a hyphen.
				Assert.AreEqual("\"time\",\"heatflowA-heatflow\"", lines[0]);
				// lines[4] is the last row, i = 3: time 30 and heat flow 3 × 1.5e-6 = 4.5E-06.
				Assert.AreEqual("30,4.5E-06", lines[4]);
			}
			finally
			{
				Directory.Delete(folder, true);
			}
		}

		/// <summary>A table exported with gaps: the blank line comes after the row that is not
		/// connected to the next one.</summary>
		[Test]
		public void GapIsWrittenAfterTheRowNotConnectedToTheNext()
		{
			PrimitiveTypes.registerTypes();
			TableValue table = new TableValue();
			using (table.Lock(LockType.WRITE))
			{
				IDoubleVector time = table.addTimeColumn("time");
				for (int i = 0; i < 4; i++)
				{
					time.Add(i);
					// Only row 1 is marked as not connected to the next row.
					table.getConnectionColumn().Add(i != 1);
				}
			}
			StringWriter text = new StringWriter();
			new PlainExporter(0).exportTableRaw(table, text, false, PlainExporter.ConnectExport.AS_GAP, false, null, ",", false);
			// With AS_GAP the empty string follows "1", and the last empty element comes from the
			// newline that ends the text.
			Assert.AreEqual(new string[] { "0", "1", "", "2", "3", "" }, text.ToString().Split(new string[] { text.NewLine }, System.StringSplitOptions.None));
		}
	}
}
