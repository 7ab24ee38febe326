/*
 * Builds a heat-flow table of constant 5e-6 W samples, marks a main section over it with a
 * constant 2e-6 baseline, and exports the results document through BomicExporter into a new
 * temporary folder. An Application.Idle handler waits for the export dialog, ticks the
 * main-sections box, checks that baseline subtraction is already ticked, and accepts. The test
 * then reads run1.A in code page 850 and checks the rows after the "<DATA>" marker and the energy
 * line just before it.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.Security;
using GaltaVan.Util;
using NUnit.Framework;

namespace GaltaVan.Tests.Results
{
	/// <summary>
	/// A results document exported to the legacy "A" files through the export dialog (run under
	/// Xvfb): the dialog is answered as a user does, with main sections and baseline subtraction.
	/// </summary>
	public class BomicExportTests
	{
		[Test]
		public void SubtractBaselineTakesTheMainSectionsBaselineOffHeatFlowAndEnergy()
		{
			PrimitiveTypes.registerTypes();
			UserManagerProxy.InitCurrent(null);
			TableValue table = new TableValue();
			using (table.Lock(LockType.WRITE))
			{
				IDoubleVector time = table.addTimeColumn("time");
				IDoubleVector heatflow = table.addDoubleColumn("heatflow", "Heat flow", null, "W");
				// The bound is inclusive, so this adds 101 samples at times 1000 to 1100, which
				// the main section built below covers completely.
				for (int i = 0; i <= 100; i++)
				{
					time.Add(1000.0 + i);
					heatflow.Add(5e-6);
					table.getConnectionColumn().Add(true);
				}
			}
			TableSection main = new TableSection(SectionType.MAIN, "main", 1000.0, 1100.0);
			// A one-coefficient polynomial is a constant baseline: 5e-6 minus 2e-6 leaves 3e-6 W
			// at every sample.
			main.addBaselineFunction(table, new BaselinePolynom("heatflow", new double[] { 2e-6 }));
			TableSectionsValue.getSectionsFromTable(table, true).add(main);
			DataSet results = new DataSet();
			results.addDataSet("experimentInfo", "experimentInfo", "Experiment info");
			results.addDataSet(null, "dataSeries", "Data series").addValue(table, "heatflow-0", "Heat flow");

			string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(folder);
			EventHandler answer = null;
			answer = delegate
			{
				foreach (Form form in Application.OpenForms)
				{
					if (form.GetType().Name == "BomicExportForm")
					{
						// The handler unhooks itself before touching the dialog, so it acts only
						// once even though Idle keeps firing while the dialog is open.
						Application.Idle -= answer;
						((CheckBox)form.Controls.Find("onlyMainSections", true)[0]).Checked = true;
						Assert.IsTrue(((CheckBox)form.Controls.Find("subtractBaseline", true)[0]).Checked);
						form.DialogResult = DialogResult.OK;
						return;
					}
				}
			};
			Application.Idle += answer;
			try
			{
				new BomicExporter().ExportDocument(null, Path.Combine(folder, "run.A"), new ResultsDocument(results), 0);
				string[] lines = File.ReadAllLines(Path.Combine(folder, "run1.A"), Encoding.GetEncoding(850));
				int data = Array.IndexOf(lines, "\"<DATA>\"");
				// The 101 samples give 100 rows after the marker; 3e-6 W over the 100 s span gives
				// the 3e-4 J checked below.
				Assert.AreEqual(100, lines.Length - data - 1);
				Assert.AreEqual("3", lines[data + 1]);
				Assert.AreEqual("3", lines[lines.Length - 1]);
				// The energies line: end, max and min energy in joules.
				Assert.AreEqual(3e-4, double.Parse(lines[data - 1].Split(',')[0], System.Globalization.CultureInfo.InvariantCulture), 1e-9);
			}
			finally
			{
				// This removal also covers the case where the dialog never appeared, so the
				// handler does not leak into later tests.
				Application.Idle -= answer;
				Directory.Delete(folder, true);
			}
		}
	}
}
