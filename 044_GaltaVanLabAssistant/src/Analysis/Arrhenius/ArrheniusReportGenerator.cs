/*
 * Builds the Arrhenius analysis report from regression results, plus optional
 * enthalpy-from-reference-rate and rate-constant results. GenerateReport loads a layout data set
 * and drives a ReportGenerator through begin, several begin/end groups, and end. For each group it
 * opens text on an RTF source and calls one of the Generate methods. Those methods print headings,
 * tab-separated tables and value fields with formats inherited from ReportBuilder. The regression
 * group also draws a graph of measured points against a calculated curve. The rate-constant and dH
 * units are derived from the heat-flow unit's symbol, and data-set or IO failures are reported
 * through Unexpected.exception and make the result null.
 */
using System.IO;

using GaltaVan;
using GaltaVan.DataSets;
using GaltaVan.Documents;
using GaltaVan.UI;
using GaltaVan.Util;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Report.Generator;
using GaltaVan.LabAssistant.Report;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.ExperimentsCommon;

namespace GaltaVan.LabAssistant.Analysis.Arrhenius
{
    public class ArrheniusReportGenerator : ReportBuilder
    {
		public ArrheniusReportGenerator()
		{
		}

        #region Report generation

        /// <summary>
        /// Reads the "Arrhenius.lot" headed value from the Arrhenius subfolder of the internal
        /// application data folder and returns its nested "layout" data set; GenerateReport catches
        /// the DataSetException and IOException that can come out of this step.
        /// </summary>
        DataSet GetReportLayout()
        {
            string folder = LabAssistantSettings.InternalApplicationDataFolder;
            HeadedValue hv = HeadedValue.readHeadedValue(folder + "\\Arrhenius\\Arrhenius.lot",
                "Lab Assistant Report Layout").HeadedValue;
            DataSet data = hv.Value;
            DataSet layout = data.getDataSet("layout");
            return layout;
        }

        /// <summary>
        /// Prints the report title and, after a vertical tab, the analysis name; GenerateReport
        /// passes a null dest here after it has already opened text on the "header" source itself.
        /// </summary>
        void GenerateHeader(RTFDestination dest)
        {
            this.BeginText(dest);
            this.PrintHeader(LabAssistantResources.GetDefaultString("labAssistantAnalysisReport"), hfHeader2, false);
            this.VerticalTab();
            this.PrintHeader(LabAssistantResources.GetDefaultString("ar_arrhenius"), hfName);
            this.EndText();
        }

        void GenerateRegressionInputAndResults(ArrheniusCalculator.RegressionResult result, Unit heatFlowUnit,
            RTFDestination dest)
        {
            this.BeginText(dest);
            this.PrintHeader(LabAssistantResources.GetDefaultString("ar_regressionInput"), hfHeader2);

            // The column caption line uses table-header formats, then the body rows switch to
            // table formats; a tab separates the two columns in both.
            this.rtfRange.CharFormat = hfTableHeader.charFormat;
            this.rtfRange.ParagraphFormat = hfTableHeader.paragraphFormat;
            this.PrintLine("Temperature\tPo");

            this.rtfRange.CharFormat = hfTable.charFormat;
            this.rtfRange.ParagraphFormat = hfTable.paragraphFormat;

            // One row per data pair: the temperature is always formatted in Celsius, and P0 in the
            // heat-flow unit chosen by the caller.
            for (int i = 0; i < result.DataPairs.Length; i++)
            {
                ArrheniusDataPair dp = result.DataPairs[i];
                string temp = GetFloatStringRep(dp.Temp, Unit.CELCIUS);
                string p0 = GetFloatStringRep(dp.P0, heatFlowUnit);
                this.PrintLine(temp + "\t" + p0);
            }
            this.PrintHeader(LabAssistantResources.GetDefaultString("ar_regressionResults"), hfHeader2);
            // Fields under the results heading go back to normal formats so that they do not
            // inherit the table formats set above.
            this.rtfRange.ParagraphFormat = pfNormal;
            this.rtfRange.CharFormat = cfNormal;

            // Ea is always shown in J/mol, while dH A, the standard deviation and the error values
            // follow the heat-flow unit.
            this.OutputFloatFieldWithError("Ea", result.EA, result.EAErr, Unit.Create("J/mol"));
            this.OutputFloatFieldWithError("dH A", result.DHA, result.DHAErr, heatFlowUnit);
            this.OutputFloatField("Standard deviation", result.StdDev, heatFlowUnit, null);
            this.OutputField("NDF", result.NDF.ToString());

            this.EndText();
        }

        /// <summary>
        /// Builds the measured-points table for the graph; the column keys "temperature" and "p0"
        /// must match the keys that GenerateRegressionGraph passes to addScatterTable.
        /// </summary>
        TableValue GetSourceTable(ArrheniusDataPair[] dataPairs, Unit heatFlowUnit)
        {
            TableValue values = new TableValue();
            // Both columns are added and filled while the lock is held, and the lock is released
            // when the using block ends.
            using (values.lockNonRecursive(3))
            {
                IDoubleVector temperatures = values.addDoubleColumn(
                    "temperature",
                    LabAssistantResources.GetDefaultString("temperature"),
                    LabAssistantResources.GetDefaultString("temperature"),
                    "°C");

                // The P0 column title depends on ArrheniusAnalyser.IsWatt: a plain watt unit gets
                // "Heatflow", any other unit gets "Normalized heatflow", and the column's unit
                // label is the unit's symbol.
                string heatflowTitle = ArrheniusAnalyser.IsWatt(heatFlowUnit) ? "Heatflow" : "Normalized heatflow";
                IDoubleVector p0Values = values.addDoubleColumn(
                    "p0", "P{\\sub 0}", heatflowTitle,
                    heatFlowUnit.GetSymbolString(true));

                for (int i = 0; i < dataPairs.Length; i++)
                {
                    temperatures.Add(dataPairs[i].Temp);                          // Keep Celsius
                    p0Values.Add(dataPairs[i].P0);
                }
            }
            return values;
        }

        /// <summary>
        /// Overlays a "Measured" scatter series and a "Calculated" table on the same graph, both
        /// keyed by the temperature and p0 columns; rateConstants is passed on unchanged, including
        /// when GenerateReport received null for it.
        /// </summary>
        void GenerateRegressionGraph(ArrheniusCalculator.RegressionResult result, Unit heatFlowUnit,
            ArrheniusCalculator.RateConstants rateConstants,
            GraphInterface graphInterface)
        {
            TableValue sourceTable = GetSourceTable(result.DataPairs, heatFlowUnit);
            graphInterface.addScatterTable(sourceTable, "temperature", "p0", "Measured");

            TableValue values = ArrheniusAnalyser.GenerateRegressionTable(result, heatFlowUnit, rateConstants, 1000);
            graphInterface.addTable(values, "temperature", "p0", "Calculated");
        }

        /// <summary>
        /// A one-character heat-flow symbol such as "W" gives mol/s; any longer symbol gives 1/s.
        /// </summary>
        Unit GetRateConstantUnit( Unit heatFlowUnit )
        {
            string s = heatFlowUnit.GetSymbolString(true);
            if( s.Length == 1 )
                return Unit.Create( "mol/s" );
            return Unit.Create( "1/s" );
        }

        /// <summary>
        /// For a one-character symbol such as "W" this gives J/mol; otherwise the first two
        /// characters are dropped, so "W/g" gives "g" and the result is J/g.
        /// </summary>
        Unit GetDHUnit( Unit heatFlowUnit )
        {
            string s = heatFlowUnit.GetSymbolString(true);
            if( s.Length == 1 )
                return Unit.Create( "J/mol" );
            string moles = s.Substring( 2 );
            return Unit.Create( "J/" + moles );
        }

        /// <summary>
        /// Prints the reference rate constant k(Tref), whose unit comes from GetRateConstantUnit,
        /// and the reference temperature in Celsius, then prints dH with its error in the unit from
        /// GetDHUnit.
        /// </summary>
        void GenerateEnthalpyInputAndResults(ArrheniusCalculator.EnthalpyFromRefRate enthalpyFromRefRate, Unit heatFlowUnit, 
            RTFDestination dest)
        {
            this.BeginText(dest);
            this.PrintHeader(LabAssistantResources.GetDefaultString("ar_enthalpyInput"), hfHeader2);
            this.rtfRange.ParagraphFormat = pfNormal;
            this.rtfRange.CharFormat = cfNormal;

            Unit rateConstantUnit = GetRateConstantUnit(heatFlowUnit);
            this.OutputFloatField("k(Tref)", enthalpyFromRefRate.rateConstantAtRef, rateConstantUnit, null);
            this.OutputFloatField("Tref", enthalpyFromRefRate.refTemperature, Unit.CELCIUS, null);

            this.PrintHeader(LabAssistantResources.GetDefaultString("ar_enthalpyResults"), hfHeader2);
            this.rtfRange.ParagraphFormat = pfNormal;
            this.rtfRange.CharFormat = cfNormal;

            Unit dhUnit = GetDHUnit(heatFlowUnit);
            this.OutputFloatFieldWithError("dH", enthalpyFromRefRate.dH.Value, enthalpyFromRefRate.dH.Error,
                dhUnit);

            this.EndText();
        }

        void GenerateRateConstantsInputAndResults(ArrheniusCalculator.RateConstants rateConstants, Unit heatFlowUnit, 
            RTFDestination dest)
        {
            this.BeginText(dest);
            Unit rateConstantUnit = GetRateConstantUnit(heatFlowUnit);

            // The input section appears only for RateConstantsFromDH, where it shows the dH the
            // constants were computed from; other RateConstants subclasses go straight to the
            // results table.
            if (rateConstants is ArrheniusCalculator.RateConstantsFromDH)
            {
                this.PrintHeader(LabAssistantResources.GetDefaultString("ar_rateConstantsInput"), hfHeader2);
                this.rtfRange.ParagraphFormat = pfNormal;
                this.rtfRange.CharFormat = cfNormal;

                if (rateConstants is ArrheniusCalculator.RateConstantsFromDH)
                {
                    ArrheniusCalculator.RateConstantsFromDH fromDH = (ArrheniusCalculator.RateConstantsFromDH)rateConstants;
                    Unit dhUnit = GetDHUnit(heatFlowUnit);
                    this.OutputFloatField("dH", fromDH.dH, dhUnit, null);
                }
            }


            this.PrintHeader(LabAssistantResources.GetDefaultString("ar_rateConstantsResults"), hfHeader2);

            this.rtfRange.CharFormat = hfTableHeader.charFormat;
            this.rtfRange.ParagraphFormat = hfTableHeader.paragraphFormat;
            this.PrintLine("Temperature\tk");

            this.rtfRange.CharFormat = hfTable.charFormat;
            this.rtfRange.ParagraphFormat = hfTable.paragraphFormat;

            // The rateConstants and temperatures arrays are read by the same index, so
            // temperatures needs at least as many entries; only each constant's value is printed,
            // not its uncertainty.
            for (int i = 0; i < rateConstants.rateConstants.Length; i++)
            {
                UncertainValue rateConstant = rateConstants.rateConstants[i];
                string temp = GetFloatStringRep(rateConstants.temperatures[i], Unit.CELCIUS);
                string k = GetFloatStringRep(rateConstant.Value.Value, rateConstantUnit);
                this.PrintLine(temp + "\t" + k);
            }

            this.EndText();
        }


        /// <summary>
        /// Returns the finished report document, or null after reporting a layout-read or data-set
        /// error; enthalpyFromRefRate and rateConstants may each be null, in which case their
        /// section is left out.
        /// </summary>
        internal ReportDocument GenerateReport(ArrheniusCalculator.RegressionResult result,
            Unit heatFlowUnit, ArrheniusCalculator.EnthalpyFromRefRate enthalpyFromRefRate,
            ArrheniusCalculator.RateConstants rateConstants)
        {
            try
            {
                // The layout must be loaded before the generator is built, and begin must be
                // called before any group is opened.
                DataSet layout = GetReportLayout();
                ReportGenerator repGen = new ReportGenerator(layout);
                repGen.begin();
                repGen.beginGroup();
                // The "header" RTF source is reused as the text target for the enthalpy and
                // rate-constant groups further down.
                RTFSourceInterface header = repGen.getRTF("header");
                this.BeginText(header);
                GenerateHeader(null);
                this.EndText();
                repGen.endGroup();

                RTFSourceInterface graphHeader = repGen.getRTF("graphHeader");
                repGen.beginGroup();
                this.BeginText(graphHeader);
                GenerateRegressionInputAndResults(result, heatFlowUnit, null);
                this.EndText();
                // The graph is fetched inside the same group as the regression text, so both
                // belong to one section of the layout.
                GraphSourceInterface graphSource = repGen.getGraph("graph");
                GraphInterface graphInterface = graphSource.print("Arrhenius graph");
                GenerateRegressionGraph(result, heatFlowUnit, rateConstants, graphInterface);
                repGen.endGroup();

                if (enthalpyFromRefRate != null)
                {
                    repGen.beginGroup();
                    this.BeginText(header);
                    GenerateEnthalpyInputAndResults(enthalpyFromRefRate, heatFlowUnit, null);
                    this.EndText();
                    repGen.endGroup();
                }

                if (rateConstants != null)
                {
                    repGen.beginGroup();
                    this.BeginText(header);
                    GenerateRateConstantsInputAndResults(rateConstants, heatFlowUnit, null);
                    this.EndText();
                    repGen.endGroup();
                }

                // end is called only after every group has been closed and returns the assembled
                // document.
                ReportDocument report = repGen.end();
                return report;
            }
            catch (DataSetException de)
            {
                GaltaVan.Util.Unexpected.exception(de);
                return null;
            }
            catch (IOException ioe)
            {
                GaltaVan.Util.Unexpected.exception(ioe);
                return null;
            }
        }

        #endregion
        static readonly char[] digits = "0123456789".ToCharArray();
    }
}
