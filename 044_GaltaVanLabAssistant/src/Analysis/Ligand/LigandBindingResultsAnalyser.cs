/*
 * Analyses ligand-binding titration calorimetry data: it opens the binding analysis form and, from
 * the form's analysis and fit-result datasets, builds an RTF report through a ReportGenerator
 * whose layout is read from a layout file. The report lists the reaction model, the fitted k, ΔH
 * and n with their errors, ΔG and ΔS derived from them, the fit statistics, a normalized heat plot
 * with a simulated curve, other fitted parameters grouped by source, and a table and
 * accumulated-heat plot for each source. Each parameter's error is found by matching its path in
 * the results "parameters" vector. Measured heats have dilution heat subtracted before they are
 * shown or plotted. Sections must be written between generator.begin() and generator.end(), and
 * each beginGroup must be matched by an endGroup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Text;

using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.UI.Plots;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.Analysis.Fit;
using GaltaVan.LabAssistant.Analysis.ChemModel;
using GaltaVan.LabAssistant.Report;
using GaltaVan.LabAssistant.Report.Generator;

namespace GaltaVan.LabAssistant.Analysis.Ligand
{
    /// <summary>
    /// Analyser registered for calorimetry results; RunAnalyser and RefineResults open the form,
    /// and the form calls generateReport to produce the finished report document.
    /// </summary>
    public class LigandBindingResultsAnalyser : IResultsAnalyser
    {
        /// <summary>
        /// Added to a Celsius temperature to get kelvin, e.g. 25 °C becomes 298.15 K for the ΔG and
        /// ΔS formulas.
        /// </summary>
        const double CELSIUS_OFFSET = 273.15;
        /// <summary>
        /// Gas constant in J/(mol·K), used in ΔG = −R·T·ln k.
        /// </summary>
        const double FundamentalConstant_R = 8.314;

        /// <summary>
        /// Vessel model for the normalized-curve simulation: each injection puts the vessel in a
        /// preset weight/volume state rather than adding the injected volume, so one calculation
        /// gives the heat at one chosen mixing ratio.
        /// </summary>
        private class SimulationVesselModel : VesselModel
        {
            double m_fixVesselWeight;
            double m_fixVesselVolume;

            /// <summary>
            /// Both the initial and the fixed volume start at vesselVolume, and the fixed weight
            /// starts at 1.0, until SetFixPars changes them.
            /// </summary>
            internal SimulationVesselModel(double vesselVolume)
            {
                this.initialVesselVolume = vesselVolume;
                this.m_fixVesselWeight = 1.0;
                this.m_fixVesselVolume = vesselVolume;
            }

            /// <summary>
            /// Must be called before each energy calculation; the values are copied into
            /// vesselWeight and vesselVolume on the next inject call.
            /// </summary>
            internal void SetFixPars(double fixVesselWeight, double fixVesselVolume)
            {
                this.m_fixVesselWeight = fixVesselWeight;
                this.m_fixVesselVolume = fixVesselVolume;
            }

            /// <summary>
            /// The volume argument is ignored; the state is taken from the last SetFixPars call.
            /// </summary>
            public override void inject(double volume)
            {
                this.vesselWeight = m_fixVesselWeight;
                this.vesselVolume = m_fixVesselVolume;
            }

        }

        #region Common methods

        #region IResultsAnalyser Members

        /// <summary>
        /// Tells the host that this analyser works on calorimetry results.
        /// </summary>
        public ResultsAnalyserInput ExpectedInput
        {
            get { return ResultsAnalyserInput.Calorimetry; }
        }

        /// <summary>
        /// Accepts any results document and value; a source is chosen later in the form.
        /// </summary>
        public bool CanUseInput(ResultsDocument results, Value chosenValue)
        {
            return true;
        }

        #endregion

        /// <summary>
        /// Reads the headed value stored in Binding\Binding.lot under the internal application data
        /// folder and returns its "layout" sub-dataset, which names the RTF and graph slots
        /// ("model", "thermopars", "statistics", etc.) filled in generateReport.
        /// </summary>
        DataSet getReportLayout(BindingAnalyserForm form)
        {
            string internalDir = LabAssistantSettings.InternalApplicationDataFolder;

            HeadedValue headedValue = HeadedValue.readHeadedValue(internalDir + @"\Binding\Binding.lot", null).HeadedValue;
            DataSet data = headedValue.Value;
            DataSet reportLayout = data.getDataSet("layout");
            return reportLayout;
        }

        /// <summary>
        /// Formats value with the "###.###p" pattern and the Unit built from unitStr, then appends
        /// unitStr itself, e.g. for deltaG with "J/mol".
        /// </summary>
        private static string printPrefixedValue(double value, string unitStr)
        {
            Unit unit = Unit.Create(unitStr);
            return NumberConvert.DoubleToString(value, "###.###p", unit) + unitStr;
        }

        /// <summary>
        /// Uses the unit of the stored value when it is a ReadOnlyFloatValue with a non-null Unit;
        /// otherwise prints the bare number with up to three decimals and no unit.
        /// </summary>
        private static string printPrefixedValue(DataSet dataset, string path)
        {
            double value = dataset.getRawFloat(path);
            Value valueValue = dataset.getValue(path);
            ReadOnlyFloatValue rofValue = valueValue as ReadOnlyFloatValue;
            if (rofValue != null)
            {
                string unitStr = rofValue.Unit;
                if (unitStr != null)
                    return printPrefixedValue(value, unitStr);
            }
            return NumberConvert.DoubleToString(value, "#.###");
        }

        /// <summary>
        /// Builds "value unit ± error unit" with RTF tabs between parts. The number of zeros in the
        /// value's format grows with how many times larger the value is than its error, so a small
        /// relative error shows more digits.
        /// </summary>
        private static string printPrefixedValueAndErr(double value, double error, string unitStr)
        {
            Unit unit = Unit.Create(unitStr);
            StringBuilder str = new StringBuilder();
            if ((value != 0) && (error != 0) && (!Double.IsNaN(error)))
            {
                // Digits = whole part of log10(|value/error|) plus 2, clamped to 1..6. Example:
                // value 12.3, error 0.05 gives ratio 246, log10 2.39, so 2 + 2 = 4 zeros; value
                // 0.01, error 1 gives log10 −2, so 0, clamped to 1.
                int nDecimals = (int)(Math.Log(Math.Abs(value/error))/Math.Log(10)) +2;
                if (nDecimals > 6)
                    nDecimals = 6;
                if (nDecimals < 1)
                    nDecimals = 1;
                StringBuilder formatStr = new StringBuilder();
                for (int i = 0; i < nDecimals; i++)
                {
                    formatStr.Append('0');
                }
                formatStr.Append(".p");
                str.Append(NumberConvert.DoubleToString(value, formatStr.ToString(), unit));
                str.Append(unitStr);
                str.Append(@"\tab ±\tab ");
                str.Append(NumberConvert.DoubleToString(error, "00.p", unit));
                str.Append(unitStr);
            }
            else
            {
                // Used when value or error is 0 or the error is NaN, where the ratio's logarithm
                // cannot be taken; a fixed pattern is used instead.
                str.Append(NumberConvert.DoubleToString(value, "#.###p", unit));
                str.Append(unitStr);
                str.Append(@"\tab ±\tab ");
                str.Append(NumberConvert.DoubleToString(error, "00p", unit));
                str.Append(unitStr);
            }
            return str.ToString();
        }

        // Returns max absolute value of numbers in vector
        // Optionally not using indices where ignoreVec is true
        private static double getMaxAbs(IDoubleVector doubleVec, IBoolVector ignoreVec)
        {
            int count = doubleVec.Count;
            // Starts at 0, so an empty vector, or one with every entry ignored, returns 0;
            // ignoreVec must be at least as long as doubleVec.
            double maxVal = 0.0;
            for (int i = 0; i < count; i++)
            {
                if (ignoreVec == null || ignoreVec[i] == false)
                {
                    double val = Math.Abs(doubleVec[i]);
                    if (val > maxVal)
                        maxVal = val;
                }
            }

            return maxVal;
        }

        // Returns max absolute value of numbers in vector
        private static double getMaxAbs(IDoubleVector doubleVec)
        {
            return getMaxAbs(doubleVec, null);
        }

        #endregion

        #region Process methods

        string printScientific(double value)
        {
            return NumberConvert.DoubleToString(value, "0.000*");
        }

        /// <summary>
        /// Returns an RTF block with one line per molecule whose "show&lt;name&gt;" flag is true
        /// and whose "concentration&lt;name&gt;" entry exists, is valid and is non-zero. pattern
        /// must contain {0}, which is replaced by the molecule's RTF name; the concentration is
        /// printed in M after a tab.
        /// </summary>
        private string printInitialConcentrations(DataSet moleculeDatas, Molecule[] molecules, string pattern)
        {
            StringBuilder str = new StringBuilder();
            // Decimal tab stop at 3000 twips so the values line up on their decimal points.
            str.Append(@"\tqdec \tx3000");
            for (int i = 0; i < molecules.Length; i++)
            {
                // Print concentrations
                string molName = ReactionText.createMoleculeText(molecules[i], false);
                string showMolecule = "show" + molName;
                if (moleculeDatas.getRawBoolean(showMolecule))
                { // Ignore molecules that are not to be shown
                    string concName = "concentration" + molName;
                    if (moleculeDatas.exists(concName))
                    {
                        DoubleEx conc = moleculeDatas.GetFloat(concName);
                        if (conc.Valid)
                        {
                            double concentration = conc.Value;
                            if (concentration != 0)
                            {
                                string molNameRTF = ReactionText.createMoleculeRTF(molecules[i]);
                                string destStr = String.Format(pattern, molNameRTF);
                                str.Append(destStr);
                                str.Append(@"\tab " + printPrefixedValue(concentration, "M") + @"\par ");
                            }
                        }
                    }
                }
            }

            return str.ToString();
        }

        /// <summary>
        /// Writes degrees of freedom, χ², reduced χ² and the standard error of a point into the
        /// "statistics" RTF slot, all read from resultsData.
        /// </summary>
        private void GenerateStatistics(ReportGenerator generator, DataSet analysisData, DataSet resultsData)
        {
            StringBuilder str = new StringBuilder();
            str.Append(@"\tqdec \tx3000");
            int NDF = resultsData.getRawInteger("NDF");
            str.Append(@"Degrees of freedom\tab " + NDF + @"\par ");
            double chisq = resultsData.getRawFloat("chisq");
            str.Append(@"{\f1 x}{\super 2}\tab " + NumberConvert.DoubleToString(chisq, "0.00*") + @"\par ");
            // Reduced χ² is χ² per degree of freedom and the standard error is its square root.
            // Example: χ² 20, NDF 10 gives 2 and √2 ≈ 1.41. With NDF 0 the double division gives
            // infinity or NaN rather than throwing.
            double redchisq = chisq / NDF;
            str.Append(@"Reduced {\f1 x}{\super 2}\tab " + NumberConvert.DoubleToString(redchisq, "0.00*") +@"\par ");
            double stderr = Math.Sqrt(redchisq);
            str.Append(@"Standard error of point\tab " + NumberConvert.DoubleToString(stderr, "0.00*"));
            generator.setRTFText("statistics", str.ToString());
        }

        // Not very effective..
        private DataSet getParameterData(DataSet resultsData, string path)
        {
            // Linear search under a read lock, released in finally on every exit, including the
            // early return. Returns the first parameter entry whose "path" equals path, or null
            // when that value was not fitted.
            VectorValue parVec = resultsData.getVector("parameters");
            AcquiredLock l = parVec.Lock(LockType.READ);
            try
            {
                for (int i = 0; i < parVec.Count; i++)
                {
                    DataSet parData = (DataSet)parVec[i];
                    if (path.Equals(parData.getString("path")))
                    {
                        return parData;
                    }
                }
            }
            finally
            {
                l.Unlock();
            }
            return null;
        }

        /// <summary>
        /// Prints a fitted value as "value ± error" with the error taken from the matching
        /// parameter entry; when no entry exists, as for a parameter that was not fitted, only the
        /// value is printed with a fixed pattern.
        /// </summary>
        private string printValueAndErr(double value, string path, DataSet resultsData)
        {
            StringBuilder str = new StringBuilder();
            DataSet parData = getParameterData(resultsData, path);
            if (parData != null)
            {
                double err = parData.getRawFloat("error");
                
                int nSignificant = 3;
                if ((value != 0) && (err != 0) && (!Double.IsNaN(err)))
                {
                    // Same digit rule as the unit version but with no upper cap. Example: k 1.5e5,
                    // error 3e3 gives ratio 50, log10 1.70, so 1 + 2 = 3 significant digits.
                    nSignificant = (int)(Math.Log(Math.Abs(value/err))/Math.Log(10)) +2;
                    if (nSignificant < 1)
                        nSignificant = 1;
                }

                // Builds "0", then a point and nSignificant−1 zeros when more than one digit is
                // wanted, then '*'. Example: 3 gives "0.00*"; 1 gives "0*".
                StringBuilder formatStr = new StringBuilder();
                formatStr.Append('0');
                if (nSignificant > 1)
                {
                    formatStr.Append('.');
                    for (int i = 1; i < nSignificant; i++)
                    {
                        formatStr.Append('0');
                    }
                }
                formatStr.Append('*');
                
                str.Append(NumberConvert.DoubleToString(value, formatStr.ToString()));
                str.Append(@"\tab ±\tab ");
                str.Append(NumberConvert.DoubleToString(err, "0.0*"));
            }
            else
            {
                // No parameter entry, so no error is shown.
                str.Append(NumberConvert.DoubleToString(value, "0.00*"));
            }
            return str.ToString();
        }

        /// <summary>
        /// Looks up the error for path; with an entry the value is printed with error and unit,
        /// otherwise with unit only.
        /// </summary>
        private string printPrefixedValueAndErr(double value, string unitStr, string path, DataSet resultsData)
        {
            DataSet parData = getParameterData(resultsData, path);
            if (parData != null)
            {
                double err = parData.getRawFloat("error");
                return printPrefixedValueAndErr(value, err, unitStr);
            }
            return printPrefixedValue(value, unitStr);
        }

        /// <summary>
        /// Collects every fitted parameter except the per-reaction k, deltaH and n, which
        /// GenerateThermoPars already reports. Paths come from the results "parameters" vector,
        /// read under a read lock.
        /// </summary>
        private ArrayList GetOtherOptimizedPars(DataSet analysisData, DataSet resultsData)
        {
            VectorValue parVec = resultsData.getVector("parameters");
            ArrayList list = new ArrayList();
            AcquiredLock l = parVec.Lock(LockType.READ);
            try
            {
                for (int i = 0; i < parVec.Count; i++)
                {
                    DataSet parData = (DataSet)parVec[i];
                    string currPath = parData.getString("path");
                    // Excluded only when the path starts with "reactions" and ends with ".k",
                    // ".deltaH" or ".n". Example: "reactions[0].k" is dropped;
                    // "sources[1].contents.ampoule.molecules.concentrationL" is kept.
                    if (!(currPath.StartsWith("reactions") && 
                        (currPath.EndsWith(".k") || currPath.EndsWith(".deltaH") || currPath.EndsWith(".n"))))
                    {
                        list.Add(parData);
                    }
                }
            }
            finally
            {
                l.Unlock();
            }

            return list;
        }

        /// <summary>
        /// Emits nTabs RTF tab stops, each preceded by kind, starting at twipFirst and spaced
        /// twipSpacing apart. Example: (300, 900, 5, "\tqc") gives centred stops at 300, 1200,
        /// 2100, 3000 and 3900 twips.
        /// </summary>
        private String generateTabs(int twipFirst, int twipSpacing, int nTabs, string kind)
        {
            StringBuilder str = new StringBuilder();
            int freqTabs = twipFirst;
            for (int i = 0; i < nTabs; i++)
            {
                str.Append(kind);
                str.Append(@" \tx");
                str.Append(freqTabs);
                str.Append(@" ");

                freqTabs += twipSpacing;
            }
            return str.ToString();
        }

        /// <summary>
        /// Point-by-point difference with a measured dilution run; the result has rawHeatVec's
        /// length, so the dilution column must have at least as many rows.
        /// </summary>
        private IDoubleVector SubtractDilutionExperiment(IDoubleVector rawHeatVec, IDoubleVector dilutionHeatVec)
        {
            ArrayDoubleVector newHeatVec = new ArrayDoubleVector();
            for (int i = 0; i < rawHeatVec.Count; i++)
            {
                double correctedVal = rawHeatVec[i] - dilutionHeatVec[i];
                newHeatVec.Add(correctedVal);
            }
            return newHeatVec;
        }

        /// <summary>
        /// Subtracts one constant dilution heat from every injection. Example: raw 5e-6 J, constant
        /// 1e-7 J gives 4.9e-6 J.
        /// </summary>
        private IDoubleVector SubtractDilutionConstant(IDoubleVector rawHeatVec, double dilutionConstant)
        {
            ArrayDoubleVector newHeatVec = new ArrayDoubleVector();
            for (int i = 0; i < rawHeatVec.Count; i++)
            {
                double correctedVal = rawHeatVec[i] - dilutionConstant;
                newHeatVec.Add(correctedVal);
            }
            return newHeatVec;
        }

        /// <summary>
        /// Gets the heats shown in the report: the "heat" column of "energiesAndInjections" minus
        /// either the "dilutionHeat" column (when "useDilutionExperiment" is set) or the scalar
        /// "constantSubtract". A new vector is returned and the table is left unchanged.
        /// </summary>
        private IDoubleVector GetCorrectedEnergyVec(DataSet sourceData)
        {
            TableValue energiesTable = sourceData.getTable("energiesAndInjections");
            IDoubleVector rawHeatVec = energiesTable.getDoubleColumn("heat");
            bool useDilutionExperiment = sourceData.getRawBoolean("useDilutionExperiment");
            IDoubleVector heatVec;
            if (useDilutionExperiment)
            {
                IDoubleVector dilutionHeatVec = energiesTable.getDoubleColumn("dilutionHeat");
                heatVec = SubtractDilutionExperiment(rawHeatVec, dilutionHeatVec);
            }
            else
            {
                double dilutionConstant = sourceData.getRawFloat("constantSubtract");
                heatVec = SubtractDilutionConstant(rawHeatVec, dilutionConstant);
            }

            return heatVec;
        }

        /// <summary>
        /// Parses the first "numReactions" reaction strings and writes each as an RTF reaction
        /// line, followed by its constant and enthalpy labels numbered from 1.
        /// </summary>
        private string GenerateModel(DataSet analysisData)
        {
            StringBuilder destStr = new StringBuilder();

            VectorValue reactVec = analysisData.getVector("reactions");
            int nReacts = analysisData.getRawInteger("numReactions");
            TextReactionParser reactionParser = new TextReactionParser();

            for (int i = 0; i < nReacts; i++)
            {
                DataSet reactData = (DataSet)reactVec[i];
                string reactionStr = reactData.getString("reaction");
               
                MolecularReaction reaction = reactionParser.parse(reactionStr);

                float fontSize = 10.0f;
                // 900 and @"\tx3000 " are passed through to the RTF reaction writer; the tab stop
                // lines up the labels appended next.
                string str = ReactionText.createReactionRTF(reaction, 900, fontSize, @"\tx3000 ");
                destStr.Append(str);
                // The labels use font 1 with a subscript index, matching the numbering used in
                // GenerateThermoPars.
                destStr.Append(@"\tab {\f1 b}{\sub " + (i + 1) + @"}, {\f1 D}H{\sub " + (i + 1) + "}");
                destStr.Append(@"\par ");
            }

            return destStr.ToString();
        }

        /// <summary>
        /// For each reaction prints k and ΔH with their fit errors, n when the reaction data has
        /// one, and, when a valid temperature in °C is set, ΔG and ΔS derived from k and ΔH. Error
        /// lookups use paths of the form "reactions[i].k", the same form GetOtherOptimizedPars
        /// filters out.
        /// </summary>
        private string GenerateThermoPars(DataSet analysisData, DataSet resultsData)
        {
            VectorValue reactVec = analysisData.getVector("reactions");
            int nReacts = analysisData.getRawInteger("numReactions");

            DoubleEx temp = analysisData.GetFloat("temperature");

            StringBuilder destStr = new StringBuilder();

            // Decimal tab stops at 1750 and 3000 twips with a plain stop at 2400, so values and
            // errors each line up.
            destStr.Append(@"\tqdec \tx1750 \tx2400 \tqdec \tx3000");

            for (int i = 0; i < nReacts; i++)
            {
                DataSet reactData = (DataSet)reactVec[i];
                double k = reactData.getRawFloat("k");
                double deltaH = reactData.getRawFloat("deltaH");

                destStr.Append(@"k{\sub " + (i + 1) + @"}\tab ");
                destStr.Append(printValueAndErr(k, "reactions[" + i + "].k", resultsData));
                destStr.Append(@"\par ");
                destStr.Append(@"{\f1 D}H{\sub " + (i + 1) + @"}"   + @"\tab " + printPrefixedValueAndErr(deltaH, "J/mol", "reactions[" + i + "].deltaH", resultsData) + @"\par ");

                // n exists only for reactions with a variable molecule count, so other reactions
                // print no n line.
                if (reactData.exists("n"))
                {
                    double n = reactData.getRawFloat("n");
                    destStr.Append(@"n{\sub" + (i + 1) + @"}" + @"\tab " + printValueAndErr(n, "reactions[" + i + "].n", resultsData) + @"\par ");
                }

                if (temp.Valid)
                {
                    double tempInKelvin = temp.Value + CELSIUS_OFFSET;
                    // ln k is undefined for k ≤ 0, so ΔG and ΔS are left out for such reactions.
                    if (k > 0)
                    {
                        // ΔG = −R·T·ln k, ΔS = (ΔH − ΔG)/T. Example: 25 °C gives T 298.15 K; k 1e6
                        // gives ΔG ≈ −8.314·298.15·13.82 ≈ −34.2 kJ/mol; with ΔH −50 kJ/mol, ΔS ≈
                        // (−50000 + 34247)/298.15 ≈ −52.8 J/(K·mol).
                        double deltaG = -FundamentalConstant_R * tempInKelvin * Math.Log(k);
                        double deltaS = (deltaH - deltaG) / tempInKelvin; // T*deltaS = deltaH - deltaG

                        destStr.Append(@"{\f1 D}G{\sub " + (i + 1) + @"}" + @"\tab " + printPrefixedValue(deltaG, "J/mol") + @"\par ");
                        destStr.Append(@"{\f1 D}S{\sub " + (i + 1) + @"}" + @"\tab " + printPrefixedValue(deltaS, "J/(K*mol)") + @"\par ");
                    }
                }
            }
            
            return destStr.ToString();
        }




        /// <summary>
        /// Rebuilds the reaction model with the fitted values: each reaction's k is written through
        /// the setter returned by addReaction, and the count parameter is set from "n" when the
        /// reaction has a variable molecule count. One parser is used for all reactions so that
        /// molecules, read after the loop, covers them all.
        /// </summary>
        private ModelBuilder BuildModel(DataSet analysisData, out Molecule[] molecules)
        {
            VectorValue reactVec = analysisData.getVector("reactions");
            int nReacts = analysisData.getRawInteger("numReactions");
            TextReactionParser reactionParser = new TextReactionParser();
            ModelBuilder builder = new ModelBuilder();
            for (int i = 0; i < nReacts; i++)
            {
                DataSet reactData = (DataSet)reactVec[i];
                string reactionStr = reactData.getString("reaction");
               
                MolecularReaction reaction = reactionParser.parse(reactionStr);
                double k = reactData.getRawFloat("k");
                GaltaVan.Util.StdMath.Optimizer.ParameterSetter kSetter = builder.addReaction(reaction);
                kSetter.Set(k);

                VariableCount varCount = ReactionUIHelper.FindVariableMoleculeCount(reaction);
                if (varCount != null)
                {
                    GaltaVan.Util.StdMath.Optimizer.ParameterSetter countSetter = builder.getCountParameter(varCount);
                    double n = reactData.getRawFloat("n");
                    countSetter.Set(n);
                }
            }
            // Read only after every reaction has been parsed; the same order is used when
            // concentration dictionaries are built.
            molecules = reactionParser.getMolecules();
            return builder;
        }

        /// <summary>
        /// Returns the fitted ΔH of each reaction in reaction order; the array is passed to the
        /// heat calculator alongside the model.
        /// </summary>
        private double[] BuildDHArray(DataSet analysisData)
        {
            VectorValue reactVec = analysisData.getVector("reactions");
            int nReacts = analysisData.getRawInteger("numReactions");
            double[] dH = new double[nReacts];
            for (int i = 0; i < nReacts; i++)
            {
                DataSet reactData = (DataSet)reactVec[i];
                double reactdH = reactData.getRawFloat("deltaH");
                dH[i] = reactdH;
            }
            return dH;
        }

        /// <summary>
        /// Maps each molecule's Substance in the model to its concentration in this container's
        /// "molecules" set. Every molecule gets an entry; it is 0 when the molecule is not shown or
        /// its concentration is invalid. Hashtable.Add throws if two molecules convert to the same
        /// Substance.
        /// </summary>
        private IDictionary BuildConcentrationDictionary(DataSet container, 
            ModelBuilder modelBuilder, Molecule[] molecules)
        {
            Hashtable concs = new Hashtable();
            DataSet moleculeDatas = container.getDataSet("molecules");
            for (int i = 0; i < molecules.Length; i++)
            {
                Molecule mol = molecules[i];
                Substance subst = modelBuilder.convertMolecule(mol);
                string molName = ReactionText.createMoleculeText(mol, false);
                double concentration = 0;
                string showMolecule = "show" + molName;
                if (moleculeDatas.getRawBoolean(showMolecule))
                { // Ignore molecules that are not to be shown
                    DoubleEx concObj = moleculeDatas.GetFloat("concentration" + molName);
                    if (concObj.Valid)
                        concentration = concObj.Value;
                }
                concs.Add(subst, new CDouble(concentration));
            }
            return concs;
        }

        /// <summary>
        /// Pairs the vessel and syringe concentration dictionaries so two sources' starting
        /// contents can be compared.
        /// </summary>
        private class InitialConcs
        {
            IDictionary vesselConcs;
            IDictionary syringeConcs;

            internal InitialConcs(IDictionary vesselConcs, IDictionary syringeConcs)
            {
                this.vesselConcs = vesselConcs;
                this.syringeConcs = syringeConcs;
            }

            internal IDictionary Vessel
            {
                get { return vesselConcs; }
            }

            internal IDictionary Syringe
            {
                get { return syringeConcs; }
            }

            /// <summary>
            /// Equal only when both maps have the same count and every key of op1 maps in op2 to
            /// exactly the same double. A key missing from op2 reads as null from the Hashtable
            /// indexer and gives false.
            /// </summary>
            private static bool ConcDicEquals(IDictionary op1, IDictionary op2)
            {
                if (op1.Count != op2.Count)
                {
                    return false;
                }
                foreach (Substance s in op1.Keys)
                {
                    CDouble conc1 = (CDouble)op1[s];
                    CDouble conc2 = (CDouble)op2[s];
                    if (conc2 == null)
                    {
                        return false;
                    }
                    if (conc1.doubleValue() != conc2.doubleValue())
                    {
                        return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// Both the vessel and the syringe maps must match.
            /// </summary>
            internal static bool Equals(InitialConcs op1, InitialConcs op2)
            {
                if (!ConcDicEquals(op1.Vessel, op2.Vessel))
                    return false;
                if (!ConcDicEquals(op1.Syringe, op2.Syringe))
                    return false;

                return true;
            }
        }

        /// <summary>
        /// The vessel concentrations come from the "ampoule" sub-dataset and the syringe
        /// concentrations from "syringe".
        /// </summary>
        private InitialConcs GetConcentrations(DataSet contents, ModelBuilder modelBuilder, Molecule[] molecules)
        {
            IDictionary vesselConcs = BuildConcentrationDictionary(contents.getDataSet("ampoule"), modelBuilder, molecules);
            IDictionary syringeConcs = BuildConcentrationDictionary(contents.getDataSet("syringe"), modelBuilder, molecules);
            return new InitialConcs(vesselConcs, syringeConcs);
        }

        /// <summary>
        /// Simulates the normalized heat curve dQ/dV against mixing ratio over syringeWeightRange,
        /// using the fitted model, the ΔH values and one concentration setup. Returns null, so no
        /// calculated curve is drawn, when sources use their own settings and differ in
        /// concentrations, ampoule volume or fixVolume mode.
        /// </summary>
        private TableValue CalculateNormalizedCurve(DataSet analysisData, DataSet resultsData, Range syringeWeightRange)
        {
            Molecule[] molecules;
            ModelBuilder modelBuilder = BuildModel(analysisData, out molecules);
            Model model = modelBuilder.getModel();

            double[] heatVec = BuildDHArray(analysisData);

            bool useCommonSettings = analysisData.getRawBoolean("useCommonSettings");
            /* New: Make sure that all sources have the same concentration setup */

            DataSet contents;
            // With common settings the shared "contents" is used; otherwise the first source's
            // contents is the reference that each source is checked against.
            if (useCommonSettings)
            {
                contents = analysisData.getDataSet("contents");
            }
            else
            {
                VectorValue sources = analysisData.getVector("sources");
                contents = ((DataSet)sources[0]).getDataSet("contents");

                InitialConcs concs = GetConcentrations(contents, modelBuilder, molecules);

                double ampoleVolume = contents.getRawFloat("ampoule.volume");
                FixVolume ampoleFixVolume = (FixVolume)contents.getRawInteger("ampoule.fixVolume");

                // The loop also checks source 0 against itself; any mismatch ends the method at
                // once.
                for (int i = 0; i < sources.Count; i++)
                {
                    DataSet src = (DataSet)sources[i];
                    DataSet currContents = src.getDataSet("contents");
                    InitialConcs currConcs = GetConcentrations(currContents, modelBuilder, molecules);
                    if (!InitialConcs.Equals(concs, currConcs))
                    {
                        return null;
                    }
                    double currAmpouleVolume = currContents.getRawFloat("ampoule.volume");
                    if (ampoleVolume != currAmpouleVolume)
                    {
                        return null;
                    }
                    FixVolume currAmpouleFixVolume = (FixVolume)currContents.getRawInteger("ampoule.fixVolume");
                    if (currAmpouleFixVolume != ampoleFixVolume)
                    {
                        return null;
                    }

                }
            }

            // Concentrations are rebuilt from the chosen contents for the simulation itself.
            InitialConcs initcs = GetConcentrations(contents, modelBuilder, molecules);
            IDictionary vesselConcs = initcs.Vessel;
            IDictionary syringeConcs = initcs.Syringe;

            DataSet mainAmpouleData = contents.getDataSet("ampoule");
            Double initialVesselVolume = mainAmpouleData.getRawFloat("volume"); ;
            FixVolume fixVesselVolume = (FixVolume)mainAmpouleData.getRawInteger("fixVolume");
            // The vessel starts at the ampoule volume; SetFixPars later changes the state used on
            // each calculation.
            SimulationVesselModel vesselModel = new SimulationVesselModel(initialVesselVolume);
            // Works out heats from the vessel model, both concentration maps, the fitted model and
            // ΔH; the vessel state set before each calculateEnergies call decides the mixing
            // point.
            TitrationQCalculator currqCalc = new TitrationQCalculator(vesselModel, vesselConcs, syringeConcs, model, heatVec);
            Titration titration;

            double[] parameters = new double[1];
            titration = new Titration(parameters);
            // The loop runs i from 0 to nMeasurements, so the table gets nMeasurements rows after
            // the first one is skipped.
            int nMeasurements = 1000;
            TableValue table = new TableValue();
            using (AcquiredLock l = table.lockNonRecursive(LockType.WRITE))
            {
                IDoubleVector dQdVec = table.addDoubleColumn("dQd", "dQ/dVolume", "heat/injection", "J");
                IDoubleVector weightRatioVec = table.addDoubleColumn("concentrationRatio",
                    "Syringe injection/Vessel vol", "molar ratio (mol injected/mol in cell)", null);

                double prevQ = 0.0;
                // Holds the previous weightRatio (not weightRatio2) so each step's difference can
                // be taken.
                double prevWeightRatio2 = syringeWeightRange.Min;
                for (int i = 0; i <= nMeasurements; i++)
                {
                    // Order from minWeightRatio
                    double weightRatio = syringeWeightRange.Min + (syringeWeightRange.Length * i) / (nMeasurements - 1);
                    // Now invert since calculator works on inverted scale and then do the calculation
                    double weightRatio2 = 1 - weightRatio;
                    if (fixVesselVolume == FixVolume.Weight)
                    {
                        // In weight mode the vessel volume grows as the vessel fraction falls.
                        // Example: initial 1.4e-3, weightRatio 0.2 gives weightRatio2 0.8 and
                        // volume 1.4e-3/0.8 = 1.75e-3.
                        vesselModel.SetFixPars(weightRatio2, initialVesselVolume / weightRatio2);
                    }
                    else
                    {
                        vesselModel.SetFixPars(weightRatio2, initialVesselVolume);
                    }
                    // Only the first entry of the returned energies is used, as the accumulated
                    // heat at this mixing point.
                    double[] dc = currqCalc.calculateEnergies(titration);

                    // Skip first value since dQ is then 0, should not be plotted.
                    if (i > 0)
                    {
                        double deltaS;
                        if (fixVesselVolume == FixVolume.Weight)
                        {
                            // In weight mode the added volume at ratio w is w·V/(1−w), and the
                            // step is its change. Example: V 1.4e-3, w from 0.2 to 0.3 gives
                            // 3.5e-4 to 6.0e-4, a step of 2.5e-4.
                            deltaS = weightRatio * initialVesselVolume / (1 - weightRatio)- prevWeightRatio2 * initialVesselVolume / (1 - prevWeightRatio2);
                        }
                        else
                        {
                            deltaS = (weightRatio - prevWeightRatio2) * initialVesselVolume;
                        }
                        // Finite difference of heat over added volume gives the normalized value
                        // plotted against the current ratio.
                        double deltaQ = dc[0] - prevQ;
                        double dQ = deltaQ / deltaS;

                        weightRatioVec.Add(weightRatio);
                        dQdVec.Add(dQ);
                    }

                    prevQ = dc[0];
                    // Both values are updated for every i, including the skipped first one, so
                    // step 1 differences against the start of the range.
                    prevWeightRatio2 = weightRatio;
                }
            }
            return table;
        }

        // Add a value to a range, taking care so that we don't have invalid ranges, max > min
        // even with invalid entry.
        private static Range IncludeInRange(Range range, double val)
        {
            // Values failing DoubleUtilities.IsValid leave the range unchanged; an invalid bound
            // resets the range to this single value. Example: Range(0, 0) with 0.3 gives Range(0,
            // 0.3).
            if (!DoubleUtilities.IsValid(val))
                return range;
            double min = range.Min;
            double max = range.Max;
            if (!DoubleUtilities.IsValid(min) || !DoubleUtilities.IsValid(max))
            {
                return new Range(val, val);
            }
            if (val < min)
                min = val;
            if (val > max)
                max = val;
            return new Range(min, max);
        }

        /// <summary>
        /// Finds the plot's symbol settings at "data.plots.&lt;plotId&gt;.symbol" in the graph
        /// dataset and sets an X symbol with a light-red (255,128,128) border, so ignored points
        /// stand out from the measured ones.
        /// </summary>
        private void HackMarkIgnored(GraphInterface graphInterface, string plotId)
        {
            DataSet plotDataSet = graphInterface.GraphManipulator.getGraphData();
            DataSet plotsDataSet = plotDataSet.getDataSet("data.plots");
            DataSet thisplotDataSet = plotsDataSet.getDataSet(plotId);
            DataSet symbolDataSet = thisplotDataSet.getDataSet("symbol");
            symbolDataSet.setInteger("type", SymbolType.X);
            symbolDataSet.setInteger("borderColor", Color.FromArgb(255, 128, 128).ToArgb());
        }
        
        /// <summary>
        /// For each source, plots corrected heat per injected volume against mixing ratio, with
        /// ignored injections as a separately marked series. It collects the span of ratios over
        /// all sources, then adds the simulated curve over that span when CalculateNormalizedCurve
        /// gives one.
        /// </summary>
        private void GenerateNormalizedPlot(DataSet analysisData, DataSet resultsData, GraphInterface graphInterface)
        {
            VectorValue sources = analysisData.getVector("sources");
            VectorValue sourceResults = resultsData.getVector("sourceResults");
            // Starts as (0, 0), so the simulated span always includes 0.
            Range syringeWeightRange = new Range(0, 0);
            for (int sourceNum = 0; sourceNum < sources.Count; sourceNum++)
            {
                DataSet src = (DataSet)sources[sourceNum];
                DataSet res = (DataSet)sourceResults[sourceNum];
                TableValue tab = src.getTable("energiesAndInjections");
                IDoubleVector injVec = tab.getDoubleColumn("injection");
                IDoubleVector heatVec = GetCorrectedEnergyVec(src);
                IBoolVector ignoreVec = null;
                if (tab.hasColumn("ignored"))
                   ignoreVec = tab.getBooleanColumn("ignored");

                TableValue resTab = res.getTable("calculated");
                // The ratio comes from the fitted results' "weight" column, so sourceResults must
                // line up with sources by index.
                IDoubleVector weightVec = resTab.getDoubleColumn("weight");

                int nMeasurements = tab.getHeight();
                TableValue symTable = new TableValue();
                IDoubleVector dQdVec = symTable.addDoubleColumn("dQd", "dQ/dVolume", "heat/injection", "J");
                IDoubleVector weightRatioVec = symTable.addDoubleColumn("concentrationRatio",
                    "Syringe injection/Vessel vol", "molar ratio (mol injected/mol in cell)", null);

                TableValue symTableIgn = new TableValue();
                IDoubleVector dQdIgnVec = symTableIgn.addDoubleColumn("dQd", "dQ/dVolume", "heat/injection", "J");
                IDoubleVector weightRatioIgnVec = symTableIgn.addDoubleColumn("concentrationRatio",
                    "Syringe injection/Vessel vol", "molar ratio (mol injected/mol in cell)", null);

                using (symTable.Lock(LockType.WRITE))
                using (symTableIgn.Lock(LockType.WRITE))
                {
                    double prevWeightRatio = 0;
                    for (int i = 0; i < nMeasurements; i++)
                    {
                        // Concentration ratio, change scale so that we don't get infinite concentration (=syringe concentration).
                        double weightRatio = 1 - weightVec[i];
                        // Each point sits midway between the previous and current ratio; the first
                        // uses 0 as previous. Example: ratios 0.1 then 0.3 give x positions 0.05
                        // and 0.2.
                        double weightRatio2 = (prevWeightRatio + weightRatio) / 2;
                        double heat = heatVec[i];
                        double injVol = injVec[i];
                        // A zero injection volume gives an infinite or NaN value through double
                        // division.
                        double dQd = heat / injVol;
                        if (ignoreVec != null && ignoreVec[i])
                        {
                            weightRatioIgnVec.Add(weightRatio2);
                            dQdIgnVec.Add(dQd);
                        }
                        else
                        {
                            weightRatioVec.Add(weightRatio2);
                            dQdVec.Add(dQd);
                        }
                        prevWeightRatio = weightRatio;
                        // Ignored points also widen the range, so the curve covers every plotted
                        // ratio.
                        syringeWeightRange = IncludeInRange(syringeWeightRange, weightRatio);
                    }
                }

                // Generate plot interface objects using dataset interface
                graphInterface.addScatterTable(symTable, "concentrationRatio", "dQd", "Measured");
                if (weightRatioIgnVec.Count > 0)
                {
                    string plotId = graphInterface.addScatterTable(symTableIgn, "concentrationRatio", "dQd", "Ignored");
                    HackMarkIgnored(graphInterface, plotId);
                }
            }

            // Called after the loop so the curve spans the ratios of all sources.
            TableValue theoreticalTable = CalculateNormalizedCurve(analysisData, resultsData, syringeWeightRange);
            if (theoreticalTable != null)
            {
                graphInterface.addTable(theoreticalTable, "concentrationRatio", "dQd", "Calculated");
            }
        }

        /// <summary>
        /// Returns −1 for paths under the common "contents", the number inside the brackets for
        /// "sources[n]…" paths, and Undefined otherwise or when no "]" follows. Example:
        /// "sources[2].contents.ampoule…" gives 2.
        /// </summary>
        private IntEx GetSourceIndex(DataSet parameter)
        {
            string currPath = parameter.getString("path");
            if (currPath.StartsWith("contents"))
                return -1;
            if (currPath.StartsWith("sources["))
            {
                string rest = currPath.Substring("sources[".Length);
                int first = rest.IndexOf("]");
                if (first < 0)
                    return IntEx.Undefined;
                string indexstr = rest.Substring(0, first);
                // Int32.Parse throws FormatException if the text between the brackets is not an
                // integer.
                int index = Int32.Parse(indexstr);
                return index;
            }
            return IntEx.Undefined;
        }

        /// <summary>
        /// Takes the file name part of the path (with the flag passed as true) and escapes it as
        /// RTF text for source titles.
        /// </summary>
        private string GetShortRTFFileName(string filePath)
        {
            string fileName = FileUtilities.getFileNameFromFilePath(filePath, true);
            string rtfFileName = RichText.convertPlainTextToRTF(fileName);
            return rtfFileName;
        }

        /// <summary>
        /// Keeps the parameters whose path maps to sourceIndex; pass −1 for common-settings
        /// parameters. Paths giving Undefined never match, so they are left out of every group.
        /// </summary>
        private ArrayList GetParametersBySourceIndex(ArrayList parameters, int sourceIndex)
        {
            ArrayList ret = new ArrayList();
            for (int i = 0; i < parameters.Count; i++)
            {
                DataSet parameter = (DataSet)parameters[i];
                IntEx index = GetSourceIndex(parameter);
                if (index.Valid && index.Value == sourceIndex)
                {
                    ret.Add(parameter);
                }
            }
            return ret;
        }

        /// <summary>
        /// Prints one line per parameter whose path has the form
        /// "…contents.syringe|ampoule.molecules.concentration&lt;X&gt;", as "Concentration of [X]
        /// in syringe|vessel" with value, error and unit M. Parameters with other paths are skipped
        /// without output.
        /// </summary>
        private string GenerateOtherOptimizedParameterSet(ArrayList parameterSet, DataSet resultsData)
        {
            StringBuilder str = new StringBuilder();
            str.Append(@"\tqdec \tx3000 \tx3700 \tqdec \tx4000");

            for (int i = 0; i < parameterSet.Count; i++)
            {
                DataSet parameter = (DataSet)parameterSet[i];
                string currPath = parameter.getString("path");

                // Takes the text after the first "contents." and splits it on dots; "ampoule" is
                // shown as "vessel" in the label.
                int contentIndex = currPath.IndexOf("contents");
                int nextIndex = contentIndex + "contents".Length;
                if (nextIndex < currPath.Length && currPath[nextIndex] == '.')
                {
                    string restPath = currPath.Substring(nextIndex + 1);
                    int nextDot = restPath.IndexOf('.');
                    if (nextDot >= 0)
                    {
                        string ampouleType = restPath.Substring(0, nextDot);
                        string printVessel = null;
                        if (ampouleType == "syringe")
                        {
                            printVessel = "syringe";
                        }
                        if (ampouleType == "ampoule")
                        {
                            printVessel = "vessel";
                        }

                        if (printVessel != null)
                        {
                            string restPath2 = restPath.Substring(nextDot + 1);
                            if (restPath2.StartsWith("molecules."))
                            {
                                string restPath3 = restPath2.Substring("molecules.".Length);
                                if (restPath3.StartsWith("concentration"))
                                {
                                    string concStr = restPath3.Substring("concentration".Length);
                                    // Example:
                                    // "sources[1].contents.ampoule.molecules.concentrationL"
                                    // prints "Concentration of [L] in vessel".
                                    string printStr = String.Format("Concentration of [{0}] in {1}", concStr, printVessel);
                                    double val = parameter.getRawFloat("value");
                                    string printValStr = printPrefixedValueAndErr(val, "M", currPath, resultsData);
                                    
                                    str.Append(printStr + @"\tab " + printValStr + @"\par ");
                                }
                            }
                        }
                    }
                }
            }

            return str.ToString();
        }

        /// <summary>
        /// Reports fitted parameters other than k, ΔH and n in a group of their own:
        /// common-settings parameters first, then one group per source that has any, each titled
        /// and listing its concentration lines.
        /// </summary>
        private void GenerateOtherOptimizedParameters(DataSet analysisData, DataSet resultsData, ReportGenerator generator)
        {
            RTFSourceInterface headerRTF = generator.getRTF("otherParsHeader");
            
            RTFSourceInterface sourceTitle = generator.getRTF("otherParsName");
            RTFSourceInterface contentsRTF = generator.getRTF("otherPars");
            
            ArrayList otherPars = GetOtherOptimizedPars(analysisData, resultsData);
            // With no other parameters, no group is opened. When groups are opened, each
            // beginGroup here is matched by an endGroup, including the outer one.
            if (otherPars.Count == 0)
                return;
            
            VectorValue sources = analysisData.getVector("sources");
            VectorValue sourceResults = resultsData.getVector("sourceResults");
            
            // Outer group, closed by the endGroup at the end of this method; the inner groups
            // below each close before the next begins.
            generator.beginGroup();

            // Print Common settings:
            ArrayList commonParams = GetParametersBySourceIndex(otherPars, -1);
            // Index −1 gathers parameters under the common "contents" path.
            if (commonParams.Count > 0)
            {
                generator.beginGroup();
                if (sourceTitle != null)
                {
                    sourceTitle.print("Common");
                }
                string tab = GenerateOtherOptimizedParameterSet(commonParams, resultsData);
                contentsRTF.print(tab);
                generator.endGroup();
            }
            // Sources with no matching parameters are skipped, so no empty group is written for
            // them.
            for (int sourceNum = 0; sourceNum < sources.Count; sourceNum++)
            {
                ArrayList parset = GetParametersBySourceIndex(otherPars, sourceNum);
                if (parset.Count == 0)
                    continue;
                DataSet source = (DataSet)sources[sourceNum];
                
                generator.beginGroup();
                if (sourceTitle != null)
                {
                    string filePath = source.getString("sourceFile.filePath");
                    string rtfFileName = GetShortRTFFileName(filePath);
                    sourceTitle.print(rtfFileName);
                }
                string tab = GenerateOtherOptimizedParameterSet(parset, resultsData);

                contentsRTF.print(tab);

                generator.endGroup();
            }

            for (int i = 0; i < otherPars.Count; i++)
            {
                DataSet parameter = (DataSet)otherPars[i];
                string path = parameter.getString("path");
                System.Console.WriteLine("Path: " + path);
            }

            generator.endGroup();
        }

        /// <summary>
        /// Parses every reaction with one parser and returns the molecules read from it afterwards;
        /// the parse results themselves are not kept.
        /// </summary>
        private Molecule[] GetMolecules(DataSet analysisData)
        {
            VectorValue reactVec = analysisData.getVector("reactions");
            int nReacts = analysisData.getRawInteger("numReactions");
            TextReactionParser reactionParser = new TextReactionParser();

            for (int i = 0; i < nReacts; i++)
            {
                DataSet reactData = (DataSet)reactVec[i];
                string reactionStr = reactData.getString("reaction");

                reactionParser.parse(reactionStr);
            }
            Molecule[] molecules = reactionParser.getMolecules();
            return molecules;
        }

        /// <summary>
        /// Writes one group per source with a title, a summary of vessel volume, point count and
        /// starting concentrations, a table of injections with measured, calculated and residual
        /// heats, and a graph of accumulated heat against accumulated volume. Each section is
        /// written only if its slot exists in the layout.
        /// </summary>
        private void GenerateInputData(DataSet analysisData, DataSet resultsData, ReportGenerator generator)
        {
            generator.beginGroup();
            generator.getRTF("inputDataHeader").print();

            RTFSourceInterface sourceTitle = generator.getRTF("inputDataName");
            RTFSourceInterface contentsRTF = generator.getRTF("inputData");
            RTFSourceInterface tableRTF = generator.getRTF("inputTable");
            GraphSourceInterface graphSourceInterface = generator.getGraph("inputGraph");

            VectorValue sources = analysisData.getVector("sources");
            VectorValue sourceResults = resultsData.getVector("sourceResults");
            Molecule[] molecules = GetMolecules(analysisData);
            // When set, volumes and concentrations are taken from the shared "contents" instead of
            // the source's own.
            bool useCommonSettings = analysisData.getRawBoolean("useCommonSettings");

            for (int sourceNum = 0; sourceNum < sources.Count; sourceNum++)
            {
                DataSet source = (DataSet)sources[sourceNum];
                DataSet sourceResult = (DataSet)sourceResults[sourceNum];

                generator.beginGroup();
                if (sourceTitle != null)
                {
                    // Sources without a file path are labelled "Manual entry".
                    if (source.isDefined("sourceFile.filePath"))
                    {
                        string filePath = source.getString("sourceFile.filePath");
                        string rtfFileName = GetShortRTFFileName(filePath);
                        sourceTitle.print(rtfFileName);
                    }
                    else
                    {
                        sourceTitle.print("Manual entry");
                    }
                }

                if (contentsRTF != null)
                {
                    StringBuilder str = new StringBuilder();
                    str.Append(@"\tqdec \tx3000");
                    DataSet contents = source.getDataSet("contents");
                    DataSet contentsForCommon = contents;
                    if (useCommonSettings)
                    {
                        contentsForCommon = analysisData.getDataSet("contents");
                    }

                    DataSet vessel = contentsForCommon.getDataSet("ampoule");
                    str.Append(@"Volume in vessel" + @"\tab ");
                    str.Append(printPrefixedValue(vessel.getRawFloat("volume"), "l") + @"\par ");

                    TableValue inputTab = source.getTable("energiesAndInjections");
                    str.Append(@"Number of datapoints\tab " + inputTab.getHeight() + @"\par ");

                    string concStrVessel = printInitialConcentrations(vessel.getDataSet("molecules"), molecules, "Concentration of [{0}] in vessel");
                    str.Append(concStrVessel);
                    DataSet syringe = contentsForCommon.getDataSet("syringe");
                    string concStrSyringe = printInitialConcentrations(syringe.getDataSet("molecules"), molecules, "Concentration of [{0}] in syringe");
                    str.Append(concStrSyringe);
                    contentsRTF.print(str.ToString());
                }

                if (tableRTF != null)
                {
                    TableValue inputTab = source.getTable("energiesAndInjections");
                    IDoubleVector injVec = inputTab.getDoubleColumn("injection");
                    IDoubleVector rawheatVec = inputTab.getDoubleColumn("heat");
                    IDoubleVector heatVec = GetCorrectedEnergyVec(source);
                    IBoolVector ignoreVec = null;
                    if (inputTab.hasColumn("ignored"))
                        ignoreVec = inputTab.getBooleanColumn("ignored");

                    TableValue resTab = sourceResult.getTable("calculated");
                    IDoubleVector titrationHeatVec = resTab.getDoubleColumn("qCalculated");

                    // One prefix serves all three heat columns: it is chosen from the largest
                    // absolute raw, corrected or calculated heat, with ignored rows left out only
                    // for the calculated one. Values are then scaled by the prefix multiplier to
                    // match the header units.
                    double maxQ = Math.Max(Math.Max(getMaxAbs(rawheatVec), getMaxAbs(titrationHeatVec, ignoreVec)), getMaxAbs(heatVec));
                    Prefix qPrefix = Prefix.CalcPrefix(maxQ);
                    double qMult = Prefix.getMultiplier(qPrefix);
                    char qPostfix = Prefix.getChar(qPrefix);

                    double maxInj = getMaxAbs(injVec);
                    Prefix injPrefix = Prefix.CalcPrefix(maxInj);
                    char injPostfix = Prefix.getChar(injPrefix);
                    double injMult = Prefix.getMultiplier(injPrefix);

                    StringBuilder str = new StringBuilder();
                    // Centred stops for the header lines and decimal stops for the data lines,
                    // both at 300, 1200, 2100, 3000 and 3900 twips.
                    str.Append(generateTabs(300, 900, 5, @"\tqc"));
                    str.Append(@"\tab No" + "\t" + @"Volume\tab Q{\sub exp}\tab Q{\sub calc}\tab Residual\par ");
                    str.Append(@"\tab \tab (" + injPostfix + @"l)\tab (" + qPostfix + @"J)\tab (" + qPostfix + @"J)\tab (" + qPostfix + @"J)\par ");
                    str.Append(generateTabs(300, 900, 5, @"\tqdec"));

                    // Rows are indexed in step with the source table; the "qCalculated" column
                    // must have at least as many rows.
                    int len = inputTab.getHeight();
                    for (int i = 0; i < len; i++)
                    {
                        double inj = injVec[i];
                        double heat = heatVec[i];
                        double titHeat = titrationHeatVec[i];
                        bool ignored = false;
                        if (ignoreVec != null)
                            ignored = ignoreVec[i];
                        
                        str.Append(@"\tab ");
                        str.Append(i + 1);
                        str.Append(@"\tab ");
                        NumberConvert.DoubleToString(inj * injMult, "0.0", str);
                        str.Append(@"\tab ");
                        NumberConvert.DoubleToString(heat * qMult, "0.00", str);
                        str.Append(@"\tab ");
                        if (!ignored)
                        {
                            NumberConvert.DoubleToString(titHeat * qMult, "0.00", str);
                            str.Append(@"\tab ");
                            // Residual = corrected measured heat − calculated heat, scaled like
                            // the other heats; ignored rows show "Ignored" in place of both.
                            double residual = heat - titHeat;
                            NumberConvert.DoubleToString(residual * qMult, "0.00", str);
                            str.Append(@"\par ");
                        }
                        else
                        {
                            str.Append(@"Ignored\par ");
                        }
                    }
                    tableRTF.print(str.ToString());

                    GraphInterface plotInterface = graphSourceInterface.print("Graph " + (sourceNum + 1));

                    // Three series are filled: measured points, the calculated line with every
                    // point, and ignored points; each table is write-locked while rows are added.
                    TableValue tab = new TableValue();
                    AcquiredLock l = tab.Lock(LockType.WRITE);
                    IDoubleVector volumes = tab.addDoubleColumn("volume", "Volume", "Volume", "l");
                    IDoubleVector heats = tab.addDoubleColumn("qMeasured", "Q measured", "Accumulated heat", "J");

                    TableValue tabCalc = new TableValue();
                    AcquiredLock lCalc = tabCalc.Lock(LockType.WRITE);
                    IDoubleVector volumesCalc = tabCalc.addDoubleColumn("volume", "Volume", "Volume", "l");
                    IDoubleVector heatsCalc = tabCalc.addDoubleColumn("qCalculated", "Q calculated", "Accumulated heat", "J");


                    TableValue tabIgn = new TableValue();
                    AcquiredLock lIgn = tabIgn.lockNonRecursive(LockType.WRITE);
                    IDoubleVector volumesIgn = tabIgn.addDoubleColumn("volume", "Volume", "Volume", "l");
                    IDoubleVector heatsIgn = tabIgn.addDoubleColumn("qMeasured", "Q measured", "Accumulated heat", "J");


                    // Running sums, so the graph shows accumulated volume and heat. Example:
                    // injections 2e-6 and 3e-6 give x values 2e-6 and 5e-6.
                    double totalVolume = 0;
                    double totalHeat = 0;
                    double totalHeatCalc = 0;
                    for (int i = 0; i < len; i++)
                    {
                        double inj = injVec[i];
                        double heat = heatVec[i];
                        double totalHeat2 = titrationHeatVec[i];
                        totalVolume += inj;
                        totalHeat += heat;

                        totalHeatCalc += totalHeat2;

                        volumesCalc.Add(totalVolume);
                        heatsCalc.Add(totalHeatCalc);

                        // Ignored points are placed at the accumulated calculated heat, while kept
                        // points use the accumulated corrected measured heat.
                        if (ignoreVec != null && ignoreVec[i])
                        {
                            volumesIgn.Add(totalVolume);
                            heatsIgn.Add(totalHeatCalc);
                        }
                        else
                        {
                            volumes.Add(totalVolume);
                            heats.Add(totalHeat);
                        }
                    }
                    l.Unlock();
                    lCalc.Unlock();
                    lIgn.Unlock();

                    // Generate plot interface objects using dataset interface
                    plotInterface.addScatterTable(tab, "volume", "qMeasured", "Measured");
                    plotInterface.addTable(tabCalc, "volume", "qCalculated", "Calculated");
                    // Plot ignored
                    if (heatsIgn.Count > 0)
                    {
                        string id = plotInterface.addScatterTable(tabIgn, "volume", "qMeasured", "Ignored");
                        HackMarkIgnored(plotInterface, id);
                    }
                }

                generator.endGroup();
            }

            generator.endGroup();
        }

        /// <summary>
        /// Builds the report in a fixed order inside generator.begin()/end(): date, model,
        /// thermodynamic parameters, statistics, normalized graph, other fitted parameters, then
        /// the input data. Analysis settings and fit results come from the form.
        /// </summary>
        internal ReportDocument generateReport(BindingAnalyserForm form)
        {
            StringBuilder fullContentsStrBuilder = new StringBuilder();
            DataSet layout = getReportLayout(form);

            // The layout decides which named slots exist; getRTF returning null makes the optional
            // sections skip their output.
            ReportGenerator generator = new ReportGenerator(layout);
            generator.begin();

            RTFSourceInterface dateInterface = generator.getRTF("date");
            if (dateInterface != null)
            {
                string dateTime = TimeConvert.DoubleAbsTimeToString(AbsTime.GetDoubleAbsoluteTime(),
                    new TimeFormat(DateTimeFormat.Normal, TimeBase.Years, TimeBase.Seconds));
                dateInterface.print(dateTime);
            }

            DataSet analysisData = form.getDataSet();
            DataSet resultsData = form.getResultsData();

            string modelStr = GenerateModel(analysisData);
            generator.setRTFText("model", modelStr);

            string thermoPars = GenerateThermoPars(analysisData, resultsData);
            generator.setRTFText("thermopars", thermoPars);

            GenerateStatistics(generator, analysisData, resultsData);

            GraphInterface graphInterface = generator.getGraph("commonGraph").print("Normalized graph");
            GenerateNormalizedPlot(analysisData, resultsData, graphInterface);

            GenerateOtherOptimizedParameters(analysisData, resultsData, generator);

            GenerateInputData(analysisData, resultsData, generator);

            // end() must follow every section; no further writes are made after it.
            ReportDocument results2 = generator.end();

            // Save analysis dataset
            results2.SetAnalysisData(new BindingAnalysisData(this, analysisData, resultsData));
            return results2;
        }


        #region IResultsAnalyser Members


        /// <summary>
        /// Opens a new non-modal analysis form after it has asked for a first source; if
        /// AddNewSource returns false nothing is shown.
        /// </summary>
        public void RunAnalyser(ResultsDocument results, Value chosenValue)
        {
            BindingAnalyserForm form = new BindingAnalyserForm(this, null);
            // A null second argument starts the form with no earlier analysis data.
            if (!form.AddNewSource())
            {
                return;
            }
            form.Owner = LabAssistant.UI.BaseUIProvider.MainForm;
            form.Show();
         }

        #endregion

        #region IAnalysisResultRefiner Members

        /// <summary>
        /// Reopens the form on an earlier report's analysis data so it can be changed and the
        /// report produced again; the updated report comes from the form, not from this return
        /// value.
        /// </summary>
        public AnalysisData RefineResults(AnalysisData results)
        {
            // The cast throws InvalidCastException if results is not the BindingAnalysisData
            // attached in generateReport.
            BindingAnalyserForm form = new BindingAnalyserForm(this, (BindingAnalysisData) results);
            form.Owner = LabAssistant.UI.BaseUIProvider.MainForm;
            form.Show(); // Show non modal form
            return null; // Analyser not signalled
        }

        #endregion

        #region ResultsAnalyser Members

        /// <summary>
        /// Display name and description both come from the resource strings.
        /// </summary>
        public string Name
        {
            get { return LabAssistantResources.GetDefaultString("ligandBindingAnalyseName"); }
        }

        public string Description
        {
            get { return LabAssistantResources.GetDefaultString("ligandBindingAnalyseDescr"); }
        }

        #endregion

        #endregion
    }
}
