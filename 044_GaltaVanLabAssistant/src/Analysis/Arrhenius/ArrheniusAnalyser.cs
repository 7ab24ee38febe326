/*
 * Builds a table of predicted P0 values across a temperature span from an Arrhenius regression
 * result, and plugs the Arrhenius analysis into the results-analyser interface. RunAnalyser only
 * opens the analysis form as a modal dialog. The table is built through GenerateRegressionTable.
 * It finds the temperature span of the data pairs and any rate-constant temperatures, widens that
 * span, samples it evenly, and asks ArrheniusCalculator for P0 at each sample.
 */
namespace GaltaVan.LabAssistant.Analysis.Arrhenius {

    public class ArrheniusAnalyser : IResultsAnalyser {

        #region Constructors (1) 

        public ArrheniusAnalyser() { }

        #endregion Constructors 

        #region Public Methods (3) 

        /// <summary>
        /// Neither argument is read; the using block disposes the form once the dialog closes.
        /// </summary>
        public void RunAnalyser(Results.ResultsDocument results, GaltaVan.DataSets.Value chosenValue) {
            using(ArrheniusAnalysisForm analysisForm = new ArrheniusAnalysisForm()) {
                UI.BaseUIProvider.ShowDialog(analysisForm);
            }
        }

        /// <summary>
        /// Accepts every input without inspecting it.
        /// </summary>
        public bool CanUseInput(Results.ResultsDocument results, GaltaVan.DataSets.Value chosenValue) {
            return true;
        }

        public AnalysisData RefineResults(AnalysisData results) {
            return null;
        }

        #endregion Public Methods 

        #region Static Methods (4) 

        internal static bool IsWatt(GaltaVan.Util.Unit unit) {
            return GaltaVan.Util.Unit.WATT.Equals(unit);
        }

        private static GaltaVan.DataSets.TableValue CalculateP0Table(ArrheniusCalculator.RegressionResult result, GaltaVan.Util.Unit heatFlowUnit, double minTemp, double maxTemp, int numSamples) {
            GaltaVan.DataSets.TableValue table = new GaltaVan.DataSets.TableValue();
            // Both columns are created and filled while the table lock is held, and the using
            // block releases it before the table is returned.
            using(GaltaVan.DataSets.AcquiredLock l = table.lockNonRecursive(3)) {
                ArrheniusCalculator ai = new ArrheniusCalculator();
                int n = numSamples;
                double[] samples = new double[n];
                for(int i = 0;i < n;i++) {
                    // Samples are evenly spaced and include both ends, so minTemp 20, maxTemp 80
                    // and numSamples 4 give 20, 40, 60, 80. At least two samples are needed to
                    // reach both ends.
                    samples[i] = minTemp + (maxTemp - minTemp) * i / (n - 1);
                }

                double[] p0s = ai.CalculateP0s(result,samples);

                GaltaVan.Util.IDoubleVector temperatureVector = table.addDoubleColumn(
                    "temperature",
                    Core.LabAssistantResources.GetDefaultString("temperature"),
                    Core.LabAssistantResources.GetDefaultString("temperature"),
                    "°C");
                // Only the exact WATT unit labels the column Heatflow; any other unit is grouped
                // as normalized heat flow.
                string groupName = IsWatt(heatFlowUnit) ? "Heatflow" : "Normalized heatflow";
                GaltaVan.Util.IDoubleVector resultVector = table.addDoubleColumn(
                    "p0",
                    "P{\\sub 0}",
                    groupName,
                    heatFlowUnit.GetSymbolString(true));
                int n2 = samples.Length;
                // Each row pairs a sample temperature with the P0 at the same index of p0s.
                for(int i = 0;i < n2;i++) {
                    temperatureVector.Add(samples[i]);
                    resultVector.Add(p0s[i]);
                }
            }
            return table;
        }

        private static GaltaVan.Util.Range GetTemperatureRange(ArrheniusDataPair[] dataPairs, double[] rateConstantTemperatures) {
            // dataPairs must hold at least one element, because its first temperature seeds both
            // bounds.
            double minTemp = dataPairs[0].Temp,
                maxTemp = minTemp;
            for(int i = 0;i < dataPairs.Length;i++) {
                double temp = dataPairs[i].Temp;
                if(temp < minTemp)
                    minTemp = temp;
                if(temp > maxTemp)
                    maxTemp = temp;
            }

            // Rate-constant temperatures are optional; when given, they can only widen the range.
            if(rateConstantTemperatures != null) {
                for(int i = 0;i < rateConstantTemperatures.Length;i++) {
                    double temp = rateConstantTemperatures[i];
                    if(temp < minTemp)
                        minTemp = temp;
                    if(temp > maxTemp)
                        maxTemp = temp;
                }
            }

            return new GaltaVan.Util.Range(minTemp,maxTemp);
        }

        internal static GaltaVan.DataSets.TableValue GenerateRegressionTable(ArrheniusCalculator.RegressionResult result, GaltaVan.Util.Unit heatFlowUnit, ArrheniusCalculator.RateConstants rateConstants, int numSamples) {
            double[] temps = null;
            if(rateConstants != null) {
                temps = rateConstants.temperatures;
            }

            GaltaVan.Util.Range range = GetTemperatureRange(result.DataPairs,temps);

            // Half the range's Length is added on each side, so the sampled curve runs past the
            // measured points. A range of 30..70 with Length 40 becomes 10..90.
            double lenPadding = range.Length;
            double minTemp = range.Min - lenPadding / 2;
            double maxTemp = range.Max + lenPadding / 2;

            GaltaVan.DataSets.TableValue table = CalculateP0Table(result,heatFlowUnit,minTemp,maxTemp,numSamples);

            return table;
        }

        #endregion Static Methods 

        #region Properties (3) 

        public string Description {
            get { return ""; }
        }

        public string Name {
            get { return "Arrhenius"; }
        }

        public ResultsAnalyserInput ExpectedInput {
            get { return ResultsAnalyserInput.Calorimetry; }
        }

        #endregion Properties 
    }
}
