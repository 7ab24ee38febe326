/*
 * Round trip of a results file: a data set with a nested sample name and a two-column table is
 * saved to a temporary file, read back through the file reader, and looked up again by dotted
 * paths.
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
	public class ResultsFileTests
	{
		[Test]
		public void ResultsFileIsSavedOpenedAndItsTablesRead()
		{
			PrimitiveTypes.registerTypes();
			UserManagerProxy.InitCurrent(null);
			DataSet results = new DataSet();
			DataSet sample = results.addDataSet(null, "experimentInfo", "Experiment info")
				.addDataSet(null, "samples", "Samples").addDataSet(null, "A", "Sample A");
			sample.setString("name", "Name", "Glycine");
			TableValue table = new TableValue();
			IDoubleVector time = table.addDoubleColumn("time");
			IDoubleVector heatflow = table.addDoubleColumn("heatflow");
			// Four rows: time 0, 10, 20, 30 and heat flow 0 to 4.5e-6 in steps of 1.5e-6, so the
			// last row checked below holds 30 and 4.5e-6.
			for (int i = 0; i < 4; i++)
			{
				time.Add(10.0 * i);
				heatflow.Add(1.5e-6 * i);
			}
			results.addDataSet(null, "dataSeries", "Data series").addValue(table, "heatflowA", "Heat flow A");

			string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".rslt");
			try
			{
				new ResultsDocument(results).SaveAs(new DiskFile(path), new LabAssistantResultsFileWriter());

				ResultsDocument read = (ResultsDocument)new LabAssistantResultsFileReader().ReadDocument(new DiskFile(path));
				Assert.AreEqual("Glycine", read.RootData.getString("experimentInfo.samples.A.name"));
				Assert.AreEqual("Heat flow A", read.RootData.getLocalizedName("dataSeries.heatflowA"));
				TableValue readTable = (TableValue)read.RootData.getValue("dataSeries.heatflowA");
				Assert.AreEqual(4, readTable.getHeight());
				Assert.AreEqual(30.0, readTable.getDoubleColumn("time")[3]);
				// 3 × 1.5e-6 need not equal 4.5e-6 exactly as a double, hence the tolerance.
				Assert.AreEqual(4.5e-6, readTable.getDoubleColumn("heatflow")[3], 1e-18);
			}
			finally
			{
				File.Delete(path);
			}
		}
	}
}
