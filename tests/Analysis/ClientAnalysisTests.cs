using System;
using System.IO;
using System.Windows.Forms;
using NUnit.Framework;
using Assert = NUnit.Framework.Assert;
using GaltaVan.DataSets;
using GaltaVan.Documents;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Analysis;
using GaltaVan.LabAssistant.Analysis.Arrhenius;
using GaltaVan.LabAssistant.Analysis.Compatibility;
using GaltaVan.LabAssistant.Analysis.StandardCompliance.STANAG4582;
using GaltaVan.LabAssistant.Analysis.HeatCapacity;
using GaltaVan.LabAssistant.Analysis.HeatCapacityValidation;
using GaltaVan.LabAssistant.Analysis.Validation;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Report;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.UI;
using GaltaVan.Util;

namespace GaltaVan.Tests.Analysis
{
	/// <summary>
	/// The analyses as the client runs them: a results file opened through the document manager,
	/// the analyser that the add-on registers run on it, and the report it shows.
	/// </summary>
	[TestFixture]
	public class ClientAnalysisTests
	{
		class Shower : IDocumentFormShower
		{
			internal Form Shown;
			internal System.Collections.Generic.List<Form> All = new System.Collections.Generic.List<Form>();
			public event DocumentFormShownEventHandler DocumentFormShown { add { } remove { } }
			public void ShowDocumentForm(Form documentForm) { Shown = documentForm; All.Add(documentForm); }
			public Form[] GetShownDocumentForms() { return Shown == null ? new Form[0] : new Form[] { Shown }; }
		}

		Form mainForm;
		Shower shower;
		string path;
		IDocument[] openBefore;

		[SetUp]
		public void OpenClient() {
			PrimitiveTypes.registerTypes();
			UserManagerProxy.InitCurrent(null);
			DocumentManager.RegisterReader(typeof(LabAssistantResultsFileReader));
			mainForm = new Form();
			shower = new Shower();
			BaseUIProvider.Init(mainForm, shower, null, false);
			path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".rslt");
			openBefore = DocumentManager.Documents;
		}

		[TearDown]
		public void CloseClient() {
			foreach (Form shown in shower.All)
				shown.Dispose();
			mainForm.Dispose();
			foreach (IDocument document in DocumentManager.Documents)
				if (Array.IndexOf(openBefore, document) < 0)
					DocumentManager.RemoveDocument(document);
			File.Delete(path);
		}

		// Saves the results as the experiment does and opens the file as the client's Open does.
		ResultsDocument SaveAndOpen(DataSet results) {
			new ResultsDocument(results).SaveAs(new DiskFile(path), new LabAssistantResultsFileWriter());
			return (ResultsDocument)DocumentManager.ReadDocument(new DiskFile(path));
		}

		static IResultsAnalyser Registered(Type type) {
			foreach (IResultsAnalyser analyser in AnalysisManager.getResultsAnalyser())
				if (analyser.GetType() == type)
					return analyser;
			AnalysisManager.addAnalyser(type);
			return Registered(type);
		}

		static string ReportText(Form shown) {
			Assert.IsInstanceOf<ReportForm>(shown, "the analysis showed no report");
			return ((ReportDocument)((ReportForm)shown).Document).getCommitData().Value.ToString();
		}

		// Presses a button of an analysis form as its user does.
		static void Press(Form form, string button) {
			((Button)form.GetType().GetField(button, System.Reflection.BindingFlags.NonPublic
				| System.Reflection.BindingFlags.Instance).GetValue(form)).PerformClick();
		}

		static object Field(Form form, string name) {
			return form.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic
				| System.Reflection.BindingFlags.Instance).GetValue(form);
		}

		// Runs a dialog analysis: its user's steps are taken once the dialog is open; a dialog
		// still open after them is closed, so the test ends.
		static void RunDialog(IResultsAnalyser analyser, ResultsDocument doc, Type formType, Action<Form> user) {
			Exception failed = null;
			using (Timer timer = new Timer()) {
				timer.Interval = 100;
				timer.Tick += delegate {
					foreach (Form open in Application.OpenForms) {
						if (open.GetType() == formType && open.Visible) {
							timer.Stop();
							try {
								user(open);
							} catch (Exception ex) {
								failed = ex;
							} finally {
								if (open.Visible)
									open.Close();
							}
							return;
						}
					}
				};
				timer.Start();
				// Messages left in this thread's queue by earlier tests' windows would end the
				// dialog's loop before it shows.
				Application.DoEvents();
				analyser.RunAnalyser(doc, null);
			}
			if (failed != null)
				throw failed;
		}

		static TableValue Series(DataSet results, string key, params string[] columns) {
			DataSet dataSeries = results.exists("dataSeries") ? results.getDataSet("dataSeries")
				: results.addDataSet(null, "dataSeries", "Data series");
			TableValue table = new TableValue();
			table.addTimeColumn("time", "Time");
			for (int i = 0; i < columns.Length; i += 2)
				table.addDoubleColumn(columns[i], columns[i], columns[i], columns[i + 1]);
			dataSeries.addValue(table, key, key);
			return table;
		}

		// A scan from 25 to 35 C at 0.01 K/s taking in 10 mW: 1 J/K.
		static DataSet TemperatureScan() {
			DataSet results = new DataSet();
			TableValue signal = Series(results, "heatFlowA", "heatFlow", "W", "temperature", "\u00b0C");
			TableValue bath = Series(results, "currentTemperature", "temperature", "\u00b0C");
			for (int i = 0; i <= 130; i++) {
				double temperature = i < 20 ? 25 : Math.Min(35, 25 + 0.1 * (i - 20));
				signal.getTimeColumn("time").Add(10.0 * i);
				signal.getDoubleColumn("heatFlow").Add(i < 20 || temperature >= 35 ? 0 : -0.01);
				signal.getDoubleColumn("temperature").Add(temperature);
				bath.getTimeColumn("time").Add(10.0 * i);
				bath.getDoubleColumn("temperature").Add(temperature);
			}
			TableSectionsValue.getSectionsFromTable(signal, true).add(new TableSection(SectionType.MAIN, "Scan", 200));
			return results;
		}

		[Test]
		public void HeatCapacityOfATemperatureScan() {
			DataSet results = TemperatureScan();
			ResultsDocument doc = SaveAndOpen(results);
			IResultsAnalyser analyser = Registered(typeof(HeatCapacityResultsAnalyser));
			Assert.IsTrue(analyser.CanUseInput(doc, null));
			analyser.RunAnalyser(doc, null);
			Form form = mainForm.OwnedForms[0];
			Press(form, "doneButton");

			// The report's plot holds the heat capacity of each 0.1 K of the scan.
			string text = ReportText(shower.Shown);
			StringAssert.Contains("Apparent heat capacity, 25.1->35", text);
			System.Text.RegularExpressions.MatchCollection rows = System.Text.RegularExpressions.Regex.Matches(
				text, @"\n\t+(2[6-9]|3[0-3])\.\d+\t(\S+)");
			Assert.AreEqual(80, rows.Count);
			foreach (System.Text.RegularExpressions.Match row in rows)
				Assert.AreEqual(1, double.Parse(row.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture), 1e-9);
		}

		[Test]
		public void ArrheniusAnalysisOfHeatFlowsAtThreeTemperatures() {
			IResultsAnalyser analyser = Registered(typeof(ArrheniusAnalyser));
			DialogResult outcome = DialogResult.None;
			RunDialog(analyser, null, typeof(ArrheniusAnalysisForm), delegate(Form form) {
				// Heat flows of a reaction with Ea 80 kJ/mol that gives 2 mW at 50 C.
				TableValue heatFlows = (TableValue)Field(form, "heatFlowTable");
				using (heatFlows.Lock(LockType.WRITE)) {
					foreach (double celsius in new double[] { 40, 50, 60 }) {
						heatFlows.getDoubleColumn("temperature").Add(celsius);
						heatFlows.getDoubleColumn("p0").Add(2e-3 * Math.Exp(-80000 / 8.3145 * (1 / (celsius + 273.15) - 1 / 323.15)));
					}
				}
				Press(form, "calculateButton");
				outcome = form.DialogResult;
			});
			Assert.AreEqual(DialogResult.OK, outcome);
			// The report gives the activation energy of the fit (its input in µW and mW).
			string text = ReportText(shower.Shown);
			StringAssert.Contains(@"40\\u176?C\\tab 772.85\\u181?W", text);
			// The fit is exact: its error is 0, so the value gets all its digits, the unit kept after a
			// hard space (RTF's \~).
			StringAssert.Contains(@"Ea:\\tab 80.0000\\~kJ/mol \\u177? 0.0\\~J/mol", text);
			StringAssert.Contains(@"NDF:\\tab 1}", text);
		}

		[Test]
		public void HeatCapacityValidationOfATemperatureScan() {
			ResultsDocument doc = SaveAndOpen(TemperatureScan());
			IResultsAnalyser analyser = Registered(typeof(HeatCapacityValidationAnalyser));
			string[] outcome = null;
			RunDialog(analyser, doc, typeof(HeatCapacityValidationForm), delegate(Form form) {
				ComboBox files = (ComboBox)Field(form, "resultsCombo");
				files.SelectedIndex = files.Items.IndexOf(doc.Name);
				// The heat flow and temperature of the file's data series are picked for the user.
				Assert.AreEqual("heatFlowA [heatFlow]", ((ComboBox)Field(form, "heatflowCombo")).Text);
				((TextBox)Field(form, "expectedEdit")).Text = "1.01";
				((TextBox)Field(form, "toleranceEdit")).Text = "3";
				Press(form, "calculateButton");
				ListViewItem step = ((ListView)Field(form, "resultList")).Items[0];
				outcome = new string[] { step.SubItems[0].Text, step.SubItems[2].Text, step.SubItems[3].Text,
					((Label)Field(form, "verdictLabel")).Text };
			});
			// 1 J/K over the scan, less at its ends (half a slot at 25.1 C): 2.46 % below the
			// reference's 1.01 J/K, within the tolerance of 3 %.
			Assert.AreEqual(new string[] { "25.1 - 35.1", "-2.46", "Passed", "The calorimeter passed the validation." }, outcome);
		}

		[Test]
		public void ValidationReportComparesHeatFlowStepWithHeaterPower() {
			DataSet results = new DataSet();
			results.addDataSet(null, "controllerData", "Controller").setString("controllerName", "Controller", "CalorimeterValidationWizard");
			DataSet info = results.addDataSet(null, "experimentInfo", "Experiment info");
			info.addDataSet(null, "administrative", "Administrative").setString("operator", "Operator", "lab");
			DataSet general = info.addDataSet(null, "general", "General");
			// Heater power 5 V x 0.01 A, then 10 V x 0.02 A: a step of 0.15 W.
			general.setFloat("rRef", "R ref", 10, "ohm");
			general.setFloat("u0Ref", "U0 ref", 0.1, "V");
			general.setFloat("u0Heater", "U0 heater", 5, "V");
			general.setFloat("u1Ref", "U1 ref", 0.2, "V");
			general.setFloat("u1Heater", "U1 heater", 10, "V");
			TableValue signal = new TableValue();
			IDoubleVector time = signal.addTimeColumn("time", "Time");
			IDoubleVector heatFlow = signal.addDoubleColumn("heatFlow", "Heat flow", "Heat flow", "W");
			for (int i = 0; i <= 30; i++) {
				time.Add(10.0 * i);
				heatFlow.Add(i < 15 ? 0.001 : 0.148);
			}
			TableSectionsValue sections = TableSectionsValue.getSectionsFromTable(signal, true);
			sections.add(new TableSection(SectionType.BASELINE, "Baseline", 0, 100));
			sections.add(new TableSection(SectionType.MAIN, "Equilibration", 200, 300));
			results.addDataSet(null, "dataSeries", "Data series").addValue(signal, "signalA", "Signal A");

			ResultsDocument doc = SaveAndOpen(results);
			IResultsAnalyser analyser = Registered(typeof(ValidationAnalyser));
			Assert.IsTrue(analyser.CanUseInput(doc, null));
			analyser.RunAnalyser(doc, null);

			string text = ReportText(shower.Shown);
			// 0.147 W measured against 0.15 W put in: a gain error of -2 %.
			StringAssert.Contains(@"dP, input:\\tab 0.15W", text);
			StringAssert.Contains(@"dP, measured:\\tab 0.147W", text);
			StringAssert.Contains(@"Gain error:\\tab -2%", text);
		}
			// Ampoule runs of one file, each a heat flow from the reaction start (the first time
		// marker) at 1000 s for 20000 s.
		AmpouleAnalysisSignal[] AmpouleRuns(ResultsDocument[] doc, params double[] heatFlows) {
			DataSet results = new DataSet();
			for (int run = 0; run < heatFlows.Length; run++) {
				TableValue table = Series(results, "heatFlow" + run, "heatFlow", "W");
				for (int i = 0; i <= 200; i++) {
					table.getTimeColumn("time").Add(1000 + 100.0 * i);
					table.getDoubleColumn("heatFlow").Add(heatFlows[run]);
				}
				TableSectionsValue.getSectionsFromTable(table, true).add(new TableSection(SectionType.MAIN, "Main", 1000));
			}
			VectorValue markers = (VectorValue)results.getDataSet("dataSeries").addValue(new VectorValue("EventVector"), "timeMarkers", "Time markers");
			DataSet start = new DataSet();
			start.setInteger("markerId", 0);
			start.setTime("time", "Time", 1000);
			markers.Add(start);
			doc[0] = SaveAndOpen(results);
			return CalorimetricAnalyser.ExtractSignals(doc[0]);
		}

		[Test]
		public void CompatibilityOfAMixtureWithItsComponents() {
			ResultsDocument[] doc = new ResultsDocument[1];
			// 1 g of A alone gives 1 mW, 1 g of B 2 mW, their mixture of 1 g each 4 mW: 1 mW of interaction.
			AmpouleAnalysisSignal[] signals = AmpouleRuns(doc, 1e-3, 2e-3, 4e-3);
			CompatibilityComponent a = new CompatibilityComponent("A"), b = new CompatibilityComponent("B");
			a.Signal = signals[0];
			b.Signal = signals[1];
			foreach (CompatibilityComponent component in new CompatibilityComponent[] { a, b }) {
				component.Amount = 1.0;
				component.AmountUnit = CompatibilityAnalyser.DefaultAmountUnits[0];
			}
			CompatibilityMixture mixture = new CompatibilityMixture("A+B", signals[2]);
			mixture.Components = new CompatibilityComponent[] { a, b };
			mixture.ComponentAmounts = new DoubleEx[] { 1.0, 1.0 };

			RunDialog(Registered(typeof(CompatibilityAnalyser)), doc[0], typeof(CompatibilityAnalysisForm), delegate(Form form) {
				// What the add mixture dialog hands the form.
				System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
				form.GetType().GetMethod("AddSingleComponents", flags).Invoke(form, new object[] { new CompatibilityComponent[] { a, b } });
				form.GetType().GetMethod("AddSignals", flags).Invoke(form, new object[] { signals });
				form.GetType().GetMethod("AddMixtures", flags).Invoke(form, new object[] { new CompatibilityMixture[] { mixture } });
				foreach (string normalize in new string[] { "cbNormalizeMixtureSignals", "cbNormalizeInteractionSignals", "cbNormalizeComponentSignals" })
					((CheckBox)Field(form, normalize)).Checked = false;
				Press(form, "calculateButton");
			});
			string text = ReportText(shower.Shown);
			// The interaction over the 19900 s that all three runs cover.
			StringAssert.Contains(@"ca_Integral:\\tab 19.9\\~W\\u183?s", text);
			StringAssert.Contains(@"ca_AverageHeatflow:\\tab 1\\~mW", text);
		}

		[Test]
		public void StanagDataSheetOfAPropellant() {
			ResultsDocument[] doc = new ResultsDocument[1];
			// 2 g giving 2 mW: 1 mW/g, the 5 J/g of pre-heat after 5000 s.
			AmpouleAnalysisSignal[] signals = AmpouleRuns(doc, 2e-3);
			RunDialog(Registered(typeof(StanagAnalyser)), doc[0], typeof(StanagForm), delegate(Form form) {
				((System.Collections.Generic.List<AmpouleAnalysisSignal>)Field(form, "m_signals")).Add(signals[0]);
				DataGridView grid = (DataGridView)Field(form, "measurementGrid");
				grid.Rows.Add(signals[0].ToString(), "80", "2", "5", "glass", "1000");
				Press(form, "reportButton");
			});
			Assert.AreEqual(2, shower.All.Count, "a data sheet and the plot at 80 C");
			string sheet = ((ReportDocument)((ReportForm)shower.All[0]).Document).getCommitData().Value.ToString();
			StringAssert.Contains(@"Sample weight (g):\\tab 2", sheet);
			StringAssert.Contains(@"Pre-heat (J/g):\\tab 5", sheet);
			StringAssert.Contains(@"Max. heat flow (\\u181?W):\\tab 1000", sheet);
		}
	}
}
