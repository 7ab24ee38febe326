/*
 * Builds a printable kinetics analysis report from a fitted model, its measurements and one
 * regression result per measurement. GenerateReport loads a layout data set from the application
 * data folder and drives a ReportGenerator through begin, grouped sections and end. It fills each
 * group with rich text written through the inherited ReportBuilder methods between BeginText and
 * EndText. The header and the model with its fixed inputs come first. Each measurement then gets
 * its own group with its inputs, its fitted parameters and a graph of measured against simulated
 * data.
 */
using System;

using GaltaVan.Util;
using GaltaVan.UI;
using GaltaVan.UI.RichTexts;
using GaltaVan.UI.Plots;
using GaltaVan.UI.DataSets;
using GaltaVan.DataSets.XmlIO;
using GaltaVan.Mathematics;
using GaltaVan.IO;
using GaltaVan.Collections;
using GaltaVan.IO.Streams;
using GaltaVan.ImportExport;
using GaltaVan.Operators;
using GaltaVan.Threading;
using GaltaVan.Documents;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Report;
using GaltaVan.LabAssistant.Experiments;

using GaltaVan.LabAssistant.Report.Generator;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.Analysis;

namespace GaltaVan.LabAssistant.Analysis.Kinetics
{
    /// <summary>
    /// A report generator for kinetics analyses
    /// </summary>
    public class KineticsReportGenerator : ReportBuilder
    {
        /// <summary>
        /// Creates an instance of the KineticsReportGenerator
        /// </summary>
        public KineticsReportGenerator()
        {
        }

        /// <summary>
        /// Gets the report layout to use for printing.
        /// </summary>
        /// <returns>The report layout</returns>
        private DataSet GetReportLayout()
		{
			// Load layout from disk
			string dataStoreRoot = LabAssistantSettings.InternalApplicationDataFolder;
			// Reads the headed value titled "Lab Assistant Report Layout" from
			// Kinetics\Kinetics.lot under the internal application data folder; IOException or
			// DataSetException raised here is caught in GenerateReport, which then returns null.
			DataSet All = HeadedValue.readHeadedValue(dataStoreRoot + "\\Kinetics\\Kinetics.lot", "Lab Assistant Report Layout").HeadedValue.Value;
			// Only the "layout" sub data set is handed to the ReportGenerator.
			DataSet Layout = All.getDataSet("layout");

			return Layout;
		}

        /// <summary>
        /// Generates the report header.
        /// </summary>
        /// <param name="dest">The destination to print the header to.</param>
        private void GenerateHeader(RTFDestination dest)
        {
            this.BeginText(dest);
            // The report title is printed in the second-level header style, with the kinetics name
            // below it in the name style after a vertical tab.
            this.PrintHeader(LabAssistantResources.GetDefaultString("labAssistantAnalysisReport"), ReportBuilder.hfHeader2, false);
            this.VerticalTab();
            this.PrintHeader(LabAssistantResources.GetDefaultString("kr_kinetics"), ReportBuilder.hfName);
            this.EndText();

        }

        /// <summary>
        /// Prints the underlying the kinetics model to a destination
        /// </summary>
        /// <param name="model"></param>
        /// <param name="dest"></param>
        private void GenerateModel(KineticsModel model, RTFDestination dest)
        {
            this.BeginText(dest);

            this.PrintHeader(LabAssistantResources.GetDefaultString("kr_model"), ReportBuilder.hfHeader2);
            // Paragraph and character formats are reset after PrintHeader so the model text uses
            // the normal body style rather than the header's.
            rtfRange.ParagraphFormat = ReportBuilder.pfNormal;
            rtfRange.CharFormat = ReportBuilder.cfNormal;

            string modelString;
            // Each model type maps to a fixed text: a reaction scheme, then its rate equation
            // after the \r line break. A type with no case throws a plain Exception, which
            // GenerateReport does not catch.
            switch (model.Type)
            {
                case KineticsModelType.AC:
                    modelString = "aA <-> cC\r d[C]/dt = k ([A]o - (a/c)([C]-[C]o))^m";
                    break;
                case KineticsModelType.ABC:
                    modelString = "aA + bB <-> cC\r d[C]/dt = k ([A]o - (a/c)([C]-[C]o))^m ([B]o - (b/c)([C]-[C]o))^n";
                    break;
                case KineticsModelType.Autocatalytic:
                    modelString = "Autocatalytic\r d[C]/dt = k([A]o - (a/c)([C]-[C]o)) [C]";
                    break;
                case KineticsModelType.Ng:
                    modelString = "Ng equation\r d[A]/dt = -Ao k((Ao-A)/Ao)^n (A/Ao)^m";
                    break;
                default:
                    throw new System.Exception("Internal error");
            }

            this.PrintLine(modelString);
            this.EndText();
        }

        private void OutputInput(KineticsParameterDictionary dic, string key, string localizedRTFName, Unit unit)
        {   
            // When the dictionary returns null for the key, nothing is printed for that parameter.
            KineticsParameter parameter = dic[key];
            if (parameter == null)
                return;
            string varied = null;
            // Parameters marked to vary in the fit get a "[Varied]" note beside their starting
            // value; fixed ones are printed without a note.
            if (parameter.Vary) 
                varied = "[Varied]";
            OutputFloatField(localizedRTFName, parameter.Value, unit, varied);
        }

        /// <summary>
        /// Prints the model inputs to a destination
        /// </summary>
        /// <param name="model"></param>
        /// <param name="dest"></param>
        private void GenerateModelInput(KineticsModel model, RTFDestination dest)
        {
            this.BeginText(dest);
            
            this.PrintHeader(LabAssistantResources.GetDefaultString("kr_modelInput"), ReportBuilder.hfHeader2);
            rtfRange.ParagraphFormat = ReportBuilder.pfNormal;
            rtfRange.CharFormat = ReportBuilder.cfNormal;

            KineticsParameterDictionary d = model.Parameters;
            // All four shape parameters are tried for every model type, and OutputInput leaves out
            // any the dictionary returns as null; none of them carries a unit.
            OutputInput(d, "a/c", "a/c", null);
            OutputInput(d, "m", "m", null);
            OutputInput(d, "b/c", "b/c", null);
            OutputInput(d, "n", "n", null);
            this.EndText();
        }

        /// <summary>
        /// Extracts a full file path from the signal, if possible, or returns the root name.
        /// </summary>
        /// <param name="signal">signal to extract the path from</param>
        /// <returns>the full path, if possible</returns>
        private string GetFullFilePath(AnalysisSignal signal)
        {
            // Get the value through ExternalValue, to guarantee that the file belongs to a calorimetry document.
            ExternalValue extVal = signal.SignalReference;
            // Only a document root backed by a DiskFile yields a full path; any other root falls
            // back to the root name.
            RootValue rootValue = extVal.RootValue;
            if (rootValue is DocumentRootValue)
            {
                DocumentRootValue documentRootValue = (DocumentRootValue)rootValue;
                if (documentRootValue.File is DiskFile)
                {
                    // Use the path if it has one.
                    return ((DiskFile)documentRootValue.File).FilePath;
                }
            }

            // Otherwise just return the root name
            return extVal.RootName;
        }

        /// <summary>
        /// Returns the unit's physical quantity name, which GenerateMeasurementInput prints as the
        /// label of the amount field.
        /// </summary>
        private string GetAmountQuantity(QuantifiedUnit amountUnit)
        {
            // Determine if the unit is a quantity (mol, mg, ml etc) or concentration (M, mg/l etc)
            return amountUnit.PhysicalQuantity;
         
                      
        }

        /// <summary>
        /// Prints the measurement inputs to a destination
        /// </summary>
        /// <param name="model"></param>
        /// <param name="measurement"></param>
        /// <param name="dest"></param>
        private void GenerateMeasurementInput(KineticsModel model, KineticsMeasurement measurement, 
            AnalysisSignalCollection signalCollection, RTFDestination dest)
        {
            this.BeginText(dest);

            this.PrintHeader(LabAssistantResources.GetDefaultString("kr_measurementInput"), ReportBuilder.hfHeader3);
            rtfRange.ParagraphFormat = ReportBuilder.pfNormal2;
            rtfRange.CharFormat = ReportBuilder.cfNormal;

            String filePath = GetFullFilePath(measurement.Signal);
            // The path is printed bold and italic on a copy of the normal character format, and
            // the normal format is restored before the line ends so later fields are unaffected.
            Print("Results file path:\t");
            CharFormat cf = new CharFormat(ReportBuilder.cfNormal);
            cf.Italic = true;
            cf.Bold = true;
            rtfRange.CharFormat = cf;
            Print(filePath);
            rtfRange.CharFormat = ReportBuilder.cfNormal;
            EndLine();

            OutputField("Measurement signal", measurement.Signal.SignalReference.LocalizedPath);
            
            QuantifiedUnit amountUnit = measurement.AmountUnit;
            // Initial concentrations are shown in moles divided by the amount unit, simplified; an
            // amount unit of litres, for example, gives moles per litre.
            Unit conc_mpms = Unit.DivideUnits(Unit.MOLE, amountUnit.Unit, UnitTransform.SimplifyTransform);

            string amount_mg = GetAmountQuantity(amountUnit);
            OutputFloatField(amount_mg, measurement.Amount.Value, amountUnit.Unit, null); 

            KineticsParameterDictionary d = measurement.Parameters;
            // [A]o and [B]o are starting values taken from the measurement's own parameters, shown
            // in that concentration unit.
            OutputInput(d, "A0", "[A]o", conc_mpms);
            OutputInput(d, "B0", "[B]o", conc_mpms);
          
            this.EndText();
        }


        private Unit GetYColumnUnit(AmpouleAnalysisSignal source)
        {
            // The signal must reference a table value, or the cast throws; the Y column's unit
            // string is parsed and used for Po and the standard deviation.
            TableValue tablevalue = (TableValue)source.SignalReference.GetReferencedValue(false);
            string unitString = tablevalue.getColumnUnit(source.YColumn);
            Unit unit = Unit.Create(unitString);
            return unit;
        }

        private double CalculateP0(KineticsCalculator.Result result)
        {
            // Po is the first element of the vector that CalculateCurve returns for this result
            // with arguments 0, 1 and 1.
            IDoubleVector power = KineticsCalculator.CalculateCurve(result, 0, 1, 1);
            double p0 = power[0];
            return p0;
        }

        /// <summary>
        /// Prints the regression results to a destination
        /// </summary>
        /// <param name="model"></param>
        /// <param name="measurement"></param>
        /// <param name="result"></param>
        /// <param name="dest"></param>
        private void GenerateRegressionResults(KineticsModel model, KineticsMeasurement measurement, KineticsCalculator.Result result, RTFDestination dest)
        {
            this.BeginText(dest);
            this.PrintHeader(LabAssistantResources.GetDefaultString("kr_regressionResults"), ReportBuilder.hfHeader3);
            
            KineticsCalculator.BaseInputParameters p = result.output.modelParameters;
            KineticsCalculator.BaseInputParameters e = result.output.modelParameterErrors;

            rtfRange.ParagraphFormat = ReportBuilder.pfNormal2;
            rtfRange.CharFormat = ReportBuilder.cfNormal;

            Unit YColumnUnit = GetYColumnUnit(measurement.Signal);


            double Po = CalculateP0(result);
            OutputFloatField("Po", Po, YColumnUnit, null);

            KineticsModelType type = model.Type;

            KineticsCalculator.BaseInputParameters input = result.output.modelParameters;
            // kUnit stays null when the fitted parameters are neither solution nor Ng parameters,
            // and k is then passed with a null unit like the dimensionless fields.
            Unit kUnit = null;
            if (input is KineticsCalculator.SolutionInputParameters)
            {
                // The order used in the unit is 1 minus the sum of term powers. Autocatalytic
                // input counts a fixed sum of 2 and gives -1, an AC model with m = 1 gives 0 and
                // so 1/s, and an ABC model with m = n = 1 gives -1.
                double totalOrder = 1.0;
                KineticsCalculator.SolutionInputParameters sinput =
                    (KineticsCalculator.SolutionInputParameters)input;
                if (sinput is KineticsCalculator.AutoCatalyticInput)
                {
                    totalOrder -= 2;
                }
                else
                {
                    for (int i = 0; i < sinput.terms.Length; i++)
                    {
                        totalOrder -= sinput.terms[i].Power.Value;
                    }
                }

                    if (totalOrder == 0)
                {
                    kUnit = Unit.Create("1/s");
                }
                else
                {
                    string totalQn = measurement.AmountUnit.Unit.GetSymbolString(true); ;
                    // For a nonzero order the unit is built from text: an amount unit with symbol
                    // l and order -1 gives "mol^-1/l^-1/s".
                    kUnit = Unit.Create("mol^" + totalOrder + "/" + totalQn + "^" + totalOrder + "/s", UnitTransform.UpDateTransform);
                }
                    
            }

            if (input is KineticsCalculator.NgInputParameters)
            {
                // Ng parameters always get the unit 1/s, whatever m and n are.
                kUnit = Unit.Create("1/s");
            }

            // Errors come from modelParameterErrors, which below is cast to the same parameter
            // type as the fitted values, so both objects must share that type.
            OutputFloatFieldWithError("k", p.k, result.output.modelParameterErrors.k, kUnit, false);
            OutputFloatFieldWithError("dH", result.output.dH, result.output.dHErr, Unit.Create("J/mol"));

            // Only parameters marked to vary are listed with their errors, since fixed values
            // already appear in the input sections; terms[0] holds the A term and terms[1] the B
            // term.
            if (p is KineticsCalculator.SolutionInputParameters)
            {

                KineticsCalculator.SolutionInputParameters sin = (KineticsCalculator.SolutionInputParameters)p;
                KineticsCalculator.SolutionInputParameters min = 
                    (KineticsCalculator.SolutionInputParameters)result.output.modelParameterErrors;
                
                switch (type)
                {
                    case KineticsModelType.AC:
                    case KineticsModelType.ABC:
                        // The result of each lookup here is used directly, so each key must return
                        // a non-null parameter.
                        if (measurement.Parameters["A0"].Vary)
                            OutputFloatFieldWithError("[A]o", sin.terms[0].ConcInitial, min.terms[0].ConcInitial, null);
                        if (model.Parameters["a/c"].Vary)
                            OutputFloatFieldWithError("a/c", sin.terms[0].Stoichiometry, min.terms[0].Stoichiometry, null);
                        if (model.Parameters["m"].Vary)
                            OutputFloatFieldWithError("m", sin.terms[0].Power, min.terms[0].Power, null);

                        if (type == KineticsModelType.ABC)
                        {
                            if (measurement.Parameters["B0"].Vary)
                                OutputFloatFieldWithError("[B]o", sin.terms[1].ConcInitial, min.terms[1].ConcInitial, null);
                            if (model.Parameters["b/c"].Vary)
                                OutputFloatFieldWithError("b/c", sin.terms[1].Stoichiometry, min.terms[1].Stoichiometry, null);
                            if (model.Parameters["n"].Vary)
                                OutputFloatFieldWithError("n", sin.terms[1].Power, min.terms[1].Power, null);
                        }
                        break;
                    case KineticsModelType.Autocatalytic:
                        // Autocatalytic parameters are also read as that subtype to print the
                        // initial C value, which is listed whether or not it varies.
                        KineticsCalculator.AutoCatalyticInput acin = (KineticsCalculator.AutoCatalyticInput)p;
                        KineticsCalculator.AutoCatalyticInput acmin = (KineticsCalculator.AutoCatalyticInput)result.output.modelParameterErrors;

                        if (measurement.Parameters["A0"].Vary)
                            OutputFloatFieldWithError("Ao", sin.terms[0].ConcInitial, min.terms[0].ConcInitial, null);
                        if (model.Parameters["a/c"].Vary)
                            OutputFloatFieldWithError("a/c", sin.terms[0].Stoichiometry, min.terms[0].Stoichiometry, null);
                        OutputFloatFieldWithError("Co", acin.CInitial,  acmin.CInitial, null);
                        break;
                }
            }

            if (p is KineticsCalculator.NgInputParameters)
            {
                KineticsCalculator.NgInputParameters ngin = (KineticsCalculator.NgInputParameters)p;
                KineticsCalculator.NgInputParameters ngmin = (KineticsCalculator.NgInputParameters)result.output.modelParameterErrors;

                if (model.Parameters["m"].Vary)
                    OutputFloatFieldWithError("m", ngin.m, ngmin.m, null);
                if (model.Parameters["n"].Vary)
                    OutputFloatFieldWithError("n", ngin.n, ngmin.n, null);
            }

            // The fit's standard deviation uses the Y column unit, and NDF is printed as plain
            // text.
            OutputFloatField("Standard deviation", result.output.stdDev, YColumnUnit, null);
            OutputField("NDF", result.NDF.ToString());
          
            this.EndText();
        }

        private TableValue GetTableValue(AmpouleAnalysisSignal source)
        {
            // The measured curve is plotted from the signal's baseline-corrected table.
            TableValue table = source.GetBaselineCorrectedTable(true, true);
            return table;
        }
        
        /// <summary>
        /// Generates the graph comparing the meassurement to the simulated results
        /// </summary>
        /// <param name="measurement"></param>
        /// <param name="result"></param>
        /// <param name="graphInterface"></param>
        private void GenerateGraph(KineticsMeasurement measurement, KineticsCalculator.Result result, GraphInterface graphInterface)
        {
            TableValue table = GetTableValue(measurement.Signal);
            // Both tables are plotted with the "time" column against the signal's Y column, so the
            // simulated table must provide columns under those same names.
            graphInterface.addTable(table, "time", measurement.Signal.YColumn, "Measured");

            TableValue fittedTable = Kinetics.KineticsAnalyser.Simulate(measurement, result);
            graphInterface.addTable(fittedTable, "time", measurement.Signal.YColumn, "Calculated");

        }

        private String GetSignalName(AmpouleAnalysisSignal signal)
        {
            // The page heading uses the referenced root name, not a path.
            ExternalValue signalReference = signal.SignalReference;
            string fileName = signalReference.RootName;
            string signalName = fileName;
            return signalName;
        }

        /// <summary>
        /// results[i] must be the fit for measurements[i], and results needs at least as many
        /// entries as measurements.
        /// </summary>
        internal ReportDocument GenerateReport(
            KineticsModel model, 
            KineticsMeasurement[] measurements, 
            KineticsCalculator.Result[] results)
          
        {
            try
            {
                // Get the report layout
                DataSet layout = this.GetReportLayout();

                // Create the report generator and report.
                ReportGenerator generator = new ReportGenerator(layout);
                generator.begin();

                // Generate the header for the report.
                generator.beginGroup();
                // Every text section, including the per-measurement ones, is written to the
                // layout's "header" rich text source; the Generate methods receive null as their
                // destination while this text is open.
                RTFSourceInterface headerRTF = generator.getRTF("header");
                this.BeginText(headerRTF);
                GenerateHeader(null);
                this.EndText();
                generator.endGroup();

                // Generate the model description and its inputs.
                generator.beginGroup();
                this.BeginText(headerRTF);
                GenerateModel(model, null);
                GenerateModelInput(model, null);
                this.EndText();
                generator.endGroup();

                // The collection of all measurement signals supplies the name printed as each
                // measurement page heading.
                AnalysisSignalCollection signalReferences = new AnalysisSignalCollection();
                for(int i = 0; i <measurements.Length; i++)
                    signalReferences.Add(measurements[i].Signal);

                // Generate the measurement pages of the report.
                GraphSourceInterface resultsGraph = generator.getGraph("graph");

                for (int i = 0; i < measurements.Length; i++)
                {
                    KineticsMeasurement measurement = measurements[i];
                    KineticsCalculator.Result result = results[i];

                    generator.beginGroup();
                    this.BeginText(headerRTF);

                    String SignalName = signalReferences.GetSignalName(measurement.Signal);
                    this.PrintHeader(SignalName, ReportBuilder.hfHeader2);
                    GenerateMeasurementInput(model, measurement, signalReferences, null);
                    GenerateRegressionResults(model, measurement, result, null);

                    this.EndText();
                    // Each measurement prints one graph from the layout's "graph" source, titled
                    // "Kinetics graph" and filled after the group's text is closed.
                    GraphInterface resultsCurveGraph = resultsGraph.print("Kinetics graph");
                    GenerateGraph(measurement, result, resultsCurveGraph);
                    generator.endGroup();
                }
                
                ReportDocument reportDocument = generator.end();
                return reportDocument;
            }
            catch (DataSetException ex)
            {
                // Layout or IO failures are reported through Unexpected.exception and the caller
                // gets null instead of a report; other exceptions propagate.
                Unexpected.exception(ex);
                return null;
            }
            catch (System.IO.IOException ex)
            {
                Unexpected.exception(ex);
                return null;
            }
        }
    }
}
