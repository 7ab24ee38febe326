/*
 * Builds a compatibility report that compares each mixture's measured heat flow with a theoretical
 * curve predicted from its components. The theoretical curve is the sum of the components'
 * baseline-corrected signals, each shifted so its reaction start is time zero and scaled by the
 * mixture amount over the component's measured amount. The interaction curve is the measured
 * signal minus that sum, and its integral, average and RMS go into the report text. GenerateReport
 * stores the mixtures and components in fields that the section builders read. It then fills the
 * layout's header, graph-header and graph sources group by group: one group per mixture, the
 * optional interaction graph, the component list and the optional components graph. Each section
 * that needs the theoretical or interaction curve computes it again.
 */
using System;
using System.Text;

using GaltaVan.DataSets;
using GaltaVan.Documents.Rtf;
using GaltaVan.Export;
using GaltaVan.IO;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.UI.RichTexts;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;

using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Report;
using GaltaVan.LabAssistant.Report.Generator;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry;


namespace GaltaVan.LabAssistant.Analysis.Compatibility
{
    public class CompatibilityReportGenerator : ReportBuilder
    {   
        /// <summary>
        /// OutputFloatField uses these to find the last digit of a formatted number.
        /// </summary>
        private static readonly char[] digits = "0123456789".ToCharArray();

        /// <summary>
        /// One signal's samples. xOrigin is subtracted from x so that curves from different runs
        /// share one time axis with zero at the reaction start.
        /// </summary>
        class Curve
        {
            internal double xOrigin;
            internal IDoubleVector x;
            internal IDoubleVector y;
            internal IBoolVector connect;
        }

        /// <summary>
        /// SumColumns multiplies the curve by weight; a weight of -1 subtracts the curve.
        /// </summary>
        class WeightedCurve
        {
            internal Curve curve;
            
            internal double weight;
        }
     
        /// <summary>
        /// GenerateReport sets this and the mixtures field, and the section generators read both,
        /// so they hold meaningful data only once a report is being generated.
        /// </summary>
        private CompatibilityComponent[] components;

        private CompatibilityMixture[] mixtures;
        
        /// <summary>
        /// Linearly interpolates curve.y at the absolute position x and assumes x values ascend.
        /// indexHint is a starting guess for the segment: it is clamped to [0, n-2], moved back
        /// while its left point lies past x, and moved forward while its right point lies before x.
        /// When x is outside the curve's range, the segment found does not contain x and NaN is
        /// returned, just as for fewer than two points. Example: x = 0, 1, 2, y = 0, 10, 30, target
        /// 1.5, hint 0: x[1] = 1 &lt; 1.5 moves to segment 1, giving 10 + 20 * 0.5 = 20.
        /// </summary>
        private double Interpolate(Curve curve, double x, int indexHint)
        {
            IDoubleVector xValues = curve.x;
            int n = xValues.Count;
            
            if (n < 2)
            {
                return double.NaN;
            }
            
            if (indexHint > n - 2)
            {
                indexHint = n - 2;
            }
                        
            if (indexHint < 0)
            {
                indexHint = 0;
            }           
            else
            {                           
                while (indexHint > 0 && xValues[indexHint] > x)
                {
                    --indexHint;
                }
            }
                    
            while (indexHint < n - 2 && xValues[indexHint + 1] < x)
            {
                ++indexHint;
            }

            IDoubleVector yValues = curve.y;
            double x1 = xValues[indexHint];
            double y1 = yValues[indexHint];
            double x2 = xValues[indexHint + 1];
            double y2 = yValues[indexHint + 1];
            
            if (x < x1)
            {
                return double.NaN;
            }
            
            if (x > x2)
            {
                return double.NaN;
            }
            
            double val = y1 + (y2 - y1)*(x - x1)/(x2 - x1);
            return val;
        }  
        
        /// <summary>
        /// Merges the sample times of all curves, each relative to its own xOrigin, in ascending
        /// order. It writes one row per merged time with the weighted sum of every curve
        /// interpolated there. Each pass picks the column whose next unread time is smallest, with
        /// ties going to the lower index, and advances only that column. So the loop runs once per
        /// input sample and ends when all columns are used up.
        /// </summary>
        private TableValue SumColumns(WeightedCurve[] columns)
        {
            TableValue table = new TableValue();

            using (table.Lock(LockType.WRITE))
            {
                IDoubleVector t = table.addTimeColumn("time", LabAssistantResources.GetDefaultString("time"));
                IDoubleVector y = table.addDoubleColumn("heatFlow", LabAssistantResources.GetDefaultString("heatFlow"), LabAssistantResources.GetDefaultString("heatFlow"), "W");
                int[] indexes = new int[columns.Length];
                                
                while (true)
                {                   
                    int nextColNumber = -1;
                    double nextColTime = double.PositiveInfinity;
                    
                    for (int j = 0; j < columns.Length; j++)
                    {
                        WeightedCurve wcurve = columns[j];
                        Curve curve = wcurve.curve;
                        int i = indexes[j];

                        if (i < curve.x.Count)
                        {   
                            double tmpTime = curve.x[i] - curve.xOrigin;
                                                        
                            if (tmpTime < nextColTime)
                            {
                                nextColNumber = j;
                                nextColTime = tmpTime;
                            }
                        }
                    }     
                    
                    // Every column's samples have been consumed.
                    if (nextColNumber < 0)
                    {
                        break;
                    }
                    
                    int index = indexes[nextColNumber];
                    // The advanced index becomes this column's hint for Interpolate, which steps
                    // back to the segment that contains the time.
                    indexes[nextColNumber] = index + 1;   
                   
                    double dy = 0;
                    
                    for (int j = 0; j < columns.Length; j++)
                    {
                        WeightedCurve wcurve = columns[j];
                        Curve curve = wcurve.curve;    
                        
                        double tmp = Interpolate(curve, nextColTime + curve.xOrigin, indexes[j]);
                        
                        dy += (tmp*wcurve.weight);
                    }
                    
                    // A curve that does not cover the time returns NaN, which turns the whole sum
                    // into NaN and drops the row. So only the overlap of all curves survives.
                    // Example: relative times A = 0, 2, 4 and B = 1, 3 give rows at 1, 2 and 3
                    // only. Equal times in several curves each produce their own row.
                    if (!double.IsNaN(dy))
                    {
                        t.Add(nextColTime);
                        y.Add(dy);                       
                    }
                }    
            }
            
            return table;
        }
         
        /// <summary>
        /// Heat flow per amount, that is watt divided by the amount unit; for an amount in grams
        /// this is W/g.
        /// </summary>
        private Unit GetNormalizedHeatflowUnit(Unit amountUnit)
        {
            Unit normalizedHeatflowUnit = Unit.DivideUnits(Unit.WATT, amountUnit);
            return normalizedHeatflowUnit;
        }
        
        /// <summary>
        /// Fills a new "normalizedHeatFlow" column in destTable with each source value divided by
        /// amount, row for row with the time values that Normalize copies. An amount of zero yields
        /// infinite or NaN values.
        /// </summary>
        private void AddNormalizedColumn(TableValue srcTable, string yColumnName, double amount, Unit amountUnit, TableValue destTable)
        {
            using (destTable.Lock(LockType.WRITE))
            {
                IDoubleVector heatflow = srcTable.getDoubleColumn(yColumnName);
                Unit normalizedHeatflowUnit = GetNormalizedHeatflowUnit(amountUnit);
                IDoubleVector normalizedHeatflow = destTable.addDoubleColumn("normalizedHeatFlow", LabAssistantResources.GetDefaultString("normalizedHeatFlow"), LabAssistantResources.GetDefaultString("normalizedHeatFlow"), normalizedHeatflowUnit.GetSymbolString(true));
                
                for (int i = 0; i < heatflow.Count; i++)
                {
                    normalizedHeatflow.Add(heatflow[i]/amount);                    
                }
            }
        }
        
        /// <summary>
        /// Builds a new table with the same time and connection values, the normalized column, and
        /// a copy of every info entry, such as the timeOrigin set by the curve builders. The source
        /// table is left unchanged. The connection column must have at least as many entries as the
        /// time column.
        /// </summary>
        private TableValue Normalize(TableValue table, string timeColumnName, string yColumnName, double amount, Unit amountUnit)
        {
            TableValue newTable = new TableValue();
            
            using (newTable.Lock(LockType.WRITE))
            {
                IDoubleVector time = table.getDoubleColumn(timeColumnName);
                IBoolVector connect = table.getConnectionColumn();
                
                IDoubleVector newTime = newTable.addTimeColumn(timeColumnName, table.getLocalizedName(timeColumnName));
                IBoolVector newConnect = newTable.getConnectionColumn();
                
                for (int i = 0; i < time.Count; i++)
                {
                    newTime.Add(time[i]);
                    newConnect.Add(connect[i]);                    
                }           
                
                AddNormalizedColumn(table, yColumnName, amount, amountUnit, newTable);
                
                DataSet info = table.getInfo();
                
                if (info != null)
                {
                    DataSet newInfo = newTable.createInfo();
                    
                    foreach (string key in info.getKeys())
                    {
                        string localizedName = info.getLocalizedName(key);
                        Value val = info.getValue(key);       
                        newInfo.addValue(val, key, localizedName);
                    }
                }
            }
            
            return newTable;            
        }
        
        private void OutputFloatField(string label, double val, Unit unit)
        {
            // With a unit, the number is formatted in that unit and the unit's RTF symbol is
            // appended; without one, the other format string is used.
            String formatString = null != unit ? "#####.p" : "#####e";
            string s;
                                                
            if (null != unit)
            {
                s = NumberConvert.DoubleToString(val, formatString, unit);
                s += unit.GetRtfSymbolString(false);
            }
            else
            {
                s = NumberConvert.DoubleToString(val, formatString);
            }
            
            int pos = s.LastIndexOfAny(digits);
            int nblocIndex = pos + 1;
            
            // Inserts the control character U+001D right after the last digit, but only when a
            // non-space character, normally the unit symbol, follows it directly.
            if (pos >= 0 && nblocIndex < s.Length && s[nblocIndex] != ' ')
            {
                s = s.Substring(0, nblocIndex) + '\u001d' + s.Substring(nblocIndex, s.Length - nblocIndex);
            }
            
            OutputField(label, s);
        }
        
        private void OutputTimeField(string label, double val)
        {
            DateTimeFormat dateFormat = GaltaVan.Util.DateTimeFormat.NonZero;
            TimeBase zeroBase = TimeBase.S_1;
            TimeBase precision = TimeBase.NS_1;
            
            string timeString = TimeConvert.DoubleAbsTimeToString(val, dateFormat, zeroBase, precision);
            
            OutputField(label, timeString);
        }
        
        private void OutputTimeField(string label, AbsTime val)
        {
            OutputTimeField(label, val.ToDouble());            
        }
        
        /// <summary>
        /// Builds a display label of the form "localized path [localized column name]".
        /// </summary>
        private string Localize(DataSet dataset, string path, string columnName)
        {
            string localizedPath = dataset.getLocalizedPath(path) + " [" + dataset.getTable(path).getLocalizedName(columnName) + "]";
            return localizedPath;
        }
        
        /// <summary>
        /// Builds the same label for a signal held by reference; the referenced value must be a
        /// TableValue.
        /// </summary>
        private string Localize(ExternalValue externalValue, string columnName)
        {
            TableValue table = (TableValue)externalValue.GetReferencedValue(false);
            string localizedPath = externalValue.LocalizedPath + " [" + table.getLocalizedName(columnName) + "]";
            return localizedPath;
        }
        
        /// <summary>
        /// Loads the report layout from Compatibility\Compatibility.lot under the internal
        /// application data folder and returns its "layout" data set.
        /// </summary>
        private DataSet GetReportLayout()
        {
            string appDataFolder = LabAssistantSettings.InternalApplicationDataFolder;
            HeadedValue headedDataSet = HeadedValue.readHeadedValue(appDataFolder + "\\Compatibility\\Compatibility.lot", "Lab Assistant Report Layout").HeadedValue;
            DataSet values = headedDataSet.Value;            
            DataSet layout = values.getDataSet("layout");
            return layout;
        }

        private void GenerateHeader(RTFDestination dest)
        {
            BeginText(dest);    
            PrintHeader(LabAssistantResources.GetDefaultString("labAssistantAnalysisReport"), hfHeader2, false);
            VerticalTab();
            PrintHeader(LabAssistantResources.GetDefaultString("cr_compatibility"), hfName);
            EndText();            
        }

        /// <summary>
        /// Prints the signal column's path, then the signal's root name in bold italic. It restores
        /// the normal format afterwards so later text is unaffected, then prints the reaction
        /// start, which is the zero point of the aligned curves.
        /// </summary>
        private void OutputSource(AmpouleAnalysisSignal source)
        {
            string localizedSignalPath = Localize(source.SignalReference, source.YColumn);
            Print(LabAssistantResources.GetDefaultString("measurementSignal") + ":\t");
            Print(localizedSignalPath);  
            VerticalTab();                       
            CharFormat italicFormat = new CharFormat(cfNormal);
            italicFormat.Italic = true;
            italicFormat.Bold = true;
            rtfRange.CharFormat = italicFormat;
            Print(source.SignalReference.RootName);
            rtfRange.CharFormat = cfNormal;
            EndLine();     
        
            OutputTimeField(LabAssistantResources.GetDefaultString("reactionStart"), source.ReactionStart);
        }
        
        /// <summary>
        /// Computes statistics of the interaction curve. The integral uses the trapezoid rule, and
        /// the first pass adds nothing because dTime is 0 there. The average is the integral over
        /// the covered time span, and error is the root mean square of the samples. Example: times
        /// 0, 10, 20 with values 1, 3, 5 give integral 20 + 40 = 60, average 60 / 20 = 3 and error
        /// sqrt(35 / 3), about 3.42. A single sample gives 0 / 0, so the average is NaN.
        /// </summary>
        private void CalculateAndGenerateInteractionInfo(CompatibilityMixture mixture, bool normalize, RTFInterface rtfInterface)
        {
            BeginText(rtfInterface);    
            TableValue theoretical = CreateTheoretical(mixture);         
            TableValue interaction = CreateInteractionCurve(mixture, theoretical);         
                
            IDoubleVector intTimes = interaction.getTimeColumn("time");
            IDoubleVector intHeatflow = interaction.getDoubleColumn("heatFlow");
                
            // An empty interaction curve, which happens when measured and theoretical curves do
            // not overlap, prints no statistics.
            if (intTimes.Count > 0)
            {
                double lastTime = intTimes[0];
                double lastSignalValue = intHeatflow[0];
                double integral = 0.0;
                double sqr = 0.0;

                for (int i = 0; i < intTimes.Count; i++)
                {
                    double dTime = intTimes[i] - lastTime;                       
                    double val = (intHeatflow[i] + lastSignalValue)*0.5;
                    integral += val*dTime;
                    sqr += (intHeatflow[i]*intHeatflow[i]);
                    lastTime = intTimes[i];
                    lastSignalValue = intHeatflow[i];
                }
                
                double powAvr = sqr/(intTimes.Count);
                double error = Math.Sqrt(powAvr);
                double averageHeatFlow = integral/(intTimes[intTimes.Count - 1] - intTimes[0]);
                
                Unit normalizedHeatflowUnit = Unit.WATT;
                    
                // All three values are divided by the mixture signal's normalize amount, and the
                // heat flow unit becomes watt per amount unit.
                if (normalize)
                {
                    DoubleEx amount = mixture.Signal.NormalizeData.NormalizeValue;
                    double amountVal = amount.Value;
                    Unit amountUnit = mixture.Signal.NormalizeData.NormalizeUnit;
                    normalizedHeatflowUnit = GetNormalizedHeatflowUnit(amountUnit);
                                
                       error /= amountVal;
                    integral /= amountVal;
                    averageHeatFlow /= amountVal;  
                }
                
                       // The integral's unit is the heat flow unit times seconds, for example W*s,
                       // or W/g*s when normalized.
                       Unit integralUnit = Unit.MultiplyUnits(normalizedHeatflowUnit, Unit.SECOND);

                           OutputFloatField(LabAssistantResources.GetDefaultString("ca_Integral"), integral, integralUnit);                
                OutputFloatField(LabAssistantResources.GetDefaultString("ca_AverageHeatflow"), averageHeatFlow, normalizedHeatflowUnit);
                OutputFloatField(LabAssistantResources.GetDefaultString("ca_Error"), error, normalizedHeatflowUnit);
            }
            
            EndText();    
        }
        
        /// <summary>
        /// Prints the mixture section: the name as a header, each component's amount in this
        /// mixture, the measured signal's details and the interaction statistics. The section is
        /// then marked to be kept together.
        /// </summary>
        private void GenerateMixtureHeader(CompatibilityMixture mixture, int index, bool normalize, RTFInterface rtfInterface)
        {
            BeginText(rtfInterface);
            StringBuilder sb = new StringBuilder();
            sb.Append(mixture.Name);
        
            PrintHeader(sb.ToString(), hfHeader2);
            rtfRange.ParagraphFormat = pfNormal;
            rtfRange.CharFormat = cfNormal;
                        
            for (int i = 0; i < mixture.Components.Length; i++)
            {
                CompatibilityComponent component = mixture.Components[i];
                DoubleEx amount = mixture.ComponentAmounts[i];
                Unit unit = component.AmountUnit.Unit;
                string label = component.AmountUnit.PhysicalQuantity + ", " + component.Name;  
                OutputFloatField(label, amount.Value, unit);         
            }
                                    
            OutputSource(mixture.Signal);
            CalculateAndGenerateInteractionInfo(mixture, normalize, null);
            SetKeepTogether(true);
            EndText();          
        }           
        
        /// <summary>
        /// Curve building and graph drawing both go through this, so they use the same
        /// baseline-corrected table.
        /// </summary>
        private TableValue GetTableValue(AmpouleAnalysisSignal source)
        {
            TableValue table = source.GetBaselineCorrectedTable(false, true);
            return table;
        }
        
        /// <summary>
        /// Sets xOrigin to the reaction start so that SumColumns places every signal's reaction
        /// start at time zero.
        /// </summary>
        private Curve GetCurve(AmpouleAnalysisSignal source)
        {
            Curve curve = new Curve();
            TableValue table = GetTableValue(source);
            curve.x = table.getTimeColumn("time");
            curve.y = table.getDoubleColumn(source.YColumn);
            curve.connect = table.getConnectionColumn();
            curve.xOrigin = source.ReactionStart.ToDouble();
            
            return curve;
        }
        
        private WeightedCurve GetWeightedCurve(AmpouleAnalysisSignal source, double weight)
        {
            WeightedCurve wcurve = new WeightedCurve();
            wcurve.curve = GetCurve(source);
            wcurve.weight = weight;
            return wcurve;
        }
        
        private void AddCurve(AmpouleAnalysisSignal source, string name, GraphInterface graphInterface)
        {
            TableValue table = GetTableValue(source);
            graphInterface.addTable(table, "time", source.YColumn, name);   
        }
        
        /// <summary>
        /// Plots the baseline-corrected signal, normalized with the signal's own NormalizeData when
        /// requested.
        /// </summary>
        private void AddNormalizedCurve(AmpouleAnalysisSignal source, string name, bool normalize, GraphInterface graphInterface)
        {            
            TableValue table = GetTableValue(source);
            AddTableToGraph(table, source.TimeColumn, source.YColumn, name, normalize, source.NormalizeData, graphInterface);
        }
        
        /// <summary>
        /// Scales each component signal by the mixture amount over the amount the component was
        /// measured with. Example: a component measured at 2 and present at 0.5 gets weight 0.25. A
        /// zero reference amount throws CalculationFailedException before the division. The
        /// result's timeOrigin is 0 because its times are already relative to the reaction start.
        /// </summary>
        private TableValue CreateTheoretical(CompatibilityMixture mixture)
        {          
            WeightedCurve[] weCurves = new WeightedCurve[mixture.Components.Length];
               
            for (int i = 0; i < weCurves.Length; i++)
            {
                CompatibilityComponent comp = mixture.Components[i];
                DoubleEx amount = mixture.ComponentAmounts[i];
                double compAmount = comp.Amount.Value;
                
                if (compAmount == 0)
                {
                    throw new CalculationFailedException("Amount must not be 0");
                }
                
                double weight = amount.Value / comp.Amount.Value;
                              
                weCurves[i] = GetWeightedCurve(comp.Signal, weight);                    
            }                   
                       
            TableValue result = SumColumns(weCurves);   
            result.createInfo().setFloat("timeOrigin", 0);          
            return result;
        }       
        
        /// <summary>
        /// Measured minus theoretical. The measured curve has weight 1 and is aligned on its
        /// reaction start. The theoretical curve keeps the default xOrigin of 0 because its times
        /// are already relative, and weight -1 subtracts it. The result covers only the overlap of
        /// the two.
        /// </summary>
        private TableValue CreateInteractionCurve(CompatibilityMixture mixture, TableValue theoretical)
        {
            WeightedCurve[] weCurves = new WeightedCurve[2];
                
            weCurves[0] = GetWeightedCurve(mixture.Signal, 1);
            
            Curve curve2 = new Curve();
            curve2.x = theoretical.getTimeColumn("time");
            curve2.y = theoretical.getDoubleColumn("heatFlow");
            
            WeightedCurve wcurve2 = new WeightedCurve();
            wcurve2.curve = curve2;
            wcurve2.weight = -1;
            
            weCurves[1] = wcurve2;
            
            TableValue result = SumColumns(weCurves);  
            result.createInfo().setFloat("timeOrigin", 0);
            return result;
        }     
            
        /// <summary>
        /// When normalizing, plots the "normalizedHeatFlow" column of a normalized copy against
        /// "time"; otherwise plots the given columns unchanged.
        /// </summary>
        private void AddTableToGraph(TableValue table, string timeColumnName, string yColumnName, string localizedCurveName, bool normalize, DoubleEx amount, Unit amountUnit, GraphInterface graphInterface)
        {
            if (normalize)
            {
                TableValue normalized = Normalize(table, timeColumnName, yColumnName, amount.Value, amountUnit);
                graphInterface.addTable(normalized, "time", "normalizedHeatFlow", localizedCurveName);
            }
            else
            {
                graphInterface.addTable(table, timeColumnName, yColumnName, localizedCurveName);
            }               
        }
        
        /// <summary>
        /// A null NormalizeData passes an undefined amount and a null unit.
        /// </summary>
        private void AddTableToGraph(TableValue table, string timeColumnName, string yColumnName, string localizedCurveName, bool normalize, NormalizeData normalizeData, GraphInterface graphInterface)
        {
            AddTableToGraph(table, timeColumnName, yColumnName, localizedCurveName, normalize, (null != normalizeData) ? normalizeData.NormalizeValue : DoubleEx.Undefined, (null != normalizeData) ? normalizeData.NormalizeUnit : null, graphInterface);
        }
        
        /// <summary>
        /// Plots the measured and theoretical curves, and the interaction curve when requested. All
        /// of them are normalized with the measured signal's data, so they share one scale.
        /// </summary>
        private void GenerateMixtureGraph(CompatibilityMixture mixture, bool includeInteractionCurve, GraphInterface graphInterface, bool normalize)
        {
            AmpouleAnalysisSignal source = mixture.Signal;        
            AddNormalizedCurve(source, LabAssistantResources.GetDefaultString("measured"), normalize, graphInterface);
            TableValue theoretical = CreateTheoretical(mixture);            
            AddTableToGraph(theoretical, "time", "heatFlow", LabAssistantResources.GetDefaultString("theoretical"), normalize, source.NormalizeData, graphInterface);
                        
            if (includeInteractionCurve)
            {
                TableValue interaction = CreateInteractionCurve(mixture, theoretical);
                AddTableToGraph(interaction, "time", "heatFlow", LabAssistantResources.GetDefaultString("interaction"), normalize, source.NormalizeData, graphInterface);
            }
        }
        
        
        /// <summary>
        /// Prints the graph header through the graph-header source, then draws one graph with every
        /// mixture's interaction curve. Each curve is labelled with its mixture's name and
        /// normalized with that mixture's signal data.
        /// </summary>
        private void GenerateInteractionHeaderAndGraph(RTFSourceInterface graphHeaderSourceInterface, GraphSourceInterface graphSourceInterface, bool normalize)
        {             
            RTFInterface rtf3 = graphHeaderSourceInterface.print();
            BeginText(rtf3);
            PrintHeader(LabAssistantResources.GetDefaultString("interactionGraph"), hfHeader2);
            EndText();

            GraphInterface gi = graphSourceInterface.print("Interaction graph");  

   
            for (int i = 0; i < mixtures.Length; i++)
            {
                CompatibilityMixture mixture = mixtures[i];
                TableValue theoretical = CreateTheoretical(mixture);
                TableValue interaction = CreateInteractionCurve(mixture, theoretical);
                AddTableToGraph(interaction, "time", "heatFlow", mixture.Name, normalize, mixture.Signal.NormalizeData, gi);
            }
        }

        /// <summary>
        /// Lists each component's full name, reference amount and signal. The first header is
        /// cloned down to its paragraph format with SpaceBefore set to 0, so it starts flush while
        /// the shared hfHeader3 stays unchanged for the later headers.
        /// </summary>
        private void GenerateComponentsInfo(RTFInterface rtfInterface)
        {
            BeginText(rtfInterface);
            PrintHeader(LabAssistantResources.GetDefaultString("components"), hfHeader2);            
        
            for (int i = 0; i < components.Length; i++)
            {
                CompatibilityComponent component = components[i];
                HeaderFormat hf = hfHeader3;
                
                if (i == 0)
                {
                    hf = new HeaderFormat(hfHeader3);
                    hf.paragraphFormat = (ParagraphFormat)hf.paragraphFormat.Clone();
                    hf.paragraphFormat.SpaceBefore = 0;    
                }
            
                PrintHeader(component.FullName + ":", hf);                
                rtfRange.ParagraphFormat = pfNormal2;
                rtfRange.CharFormat = cfNormal;     
                string label = component.AmountUnit.PhysicalQuantity;      
                OutputFloatField(label, component.Amount.Value, component.AmountUnit.Unit);           
                OutputSource(component.Signal);
            }

            EndText();
        }
        
        /// <summary>
        /// Graphs every component signal, normalized with the component's own reference amount and
        /// unit rather than the signal's NormalizeData. These are the same amounts that serve as
        /// divisors in CreateTheoretical.
        /// </summary>
        private void GenerateComponentsHeaderAndGraph(RTFSourceInterface graphHeaderSourceInterface, GraphSourceInterface graphSourceInterface, bool normalize)
        {
            RTFInterface rtf3 = graphHeaderSourceInterface.print();
            BeginText(rtf3);
            
            PrintHeader(LabAssistantResources.GetDefaultString("componentsGraph"), hfHeader2);
            SetKeepTogether(true);          
            EndText();
                        
            GraphInterface gi = graphSourceInterface.print("Components graph");  
            
            for (int i = 0; i < components.Length; i++)
            {
                CompatibilityComponent comp = components[i];
                AmpouleAnalysisSignal source = comp.Signal;               
                TableValue table = GetTableValue(source);
                AddTableToGraph(table, source.TimeColumn, source.YColumn, comp.Name, normalize, comp.Amount, comp.AmountUnit.Unit, gi);
            }          
        }
        
        /// <summary>
        /// Fills the layout's sources in a fixed group order: header, one group per mixture,
        /// optional interaction graph, component list, optional components graph. generator.begin
        /// must come before any source is printed, and end returns the finished document.
        /// </summary>
        internal ReportDocument GenerateReport(CompatibilityMixture[] mixtures, CompatibilityComponent[] components, CompatibilityReportSettings settings)
        {
            this.mixtures = mixtures;
            this.components = components;
            
            try
            {
                DataSet layout = GetReportLayout();
                
                ReportGenerator generator = new ReportGenerator(layout);              
                generator.begin();             
            
                // The header source is printed again later for the component list.
                RTFSourceInterface headerSource = generator.getRTF("header");                
                BeginText(headerSource);
                GenerateHeader(null);
                
                EndText();

                // These graph-header and graph sources are also reused for the interaction and
                // components graphs.
                RTFSourceInterface mixtureGraphHeaderSource = generator.getRTF("graphHeader");                
                GraphSourceInterface mixtureGraphSource = generator.getGraph("graph");
                
                for (int i = 0; i < mixtures.Length; i++)
                {
                    CompatibilityMixture mixture = mixtures[i];
                    generator.beginGroup();                  
                    RTFInterface rtf1 = mixtureGraphHeaderSource.print();        
                    GenerateMixtureHeader(mixture, i, settings.NormalizeMixtureSignals, rtf1);
                    
                    if (settings.IncludeMixtureGraphs)
                    {
                        GraphInterface graph = mixtureGraphSource.print("Mixture graph " + (i + 1));  
                        GenerateMixtureGraph(mixture, settings.IncludeInteractionCurve, graph, settings.NormalizeMixtureSignals);
                    }
                    
                    generator.endGroup();                    
                }
            
                if (settings.IncludeInteractionGraph)
                {
                    generator.beginGroup();                  
                    GenerateInteractionHeaderAndGraph(mixtureGraphHeaderSource, mixtureGraphSource, settings.NormalizeInteractionSignals);
                    generator.endGroup();
                }
       

                    generator.beginGroup();                  
                        RTFInterface rtf2 = headerSource.print();
                        GenerateComponentsInfo(rtf2);
                    generator.endGroup();


                if (settings.IncludeComponentsGraph)
                {
                    generator.beginGroup();                  
                        GenerateComponentsHeaderAndGraph(mixtureGraphHeaderSource, mixtureGraphSource, settings.NormalizeComponentSignals);
                    generator.endGroup();
                }
    
                ReportDocument reportDocument = generator.end();                 
                return reportDocument; 
            }
            catch (DataSetException e)
            {
                Unexpected.exception(e);
                return null;
            }
            catch (System.IO.IOException e)
            {
                Unexpected.exception(e);
                return null;
            }
        } 
        /// <summary>
        /// Collects each component once, in the order it first appears across the mixtures. The
        /// Hashtable tests membership through the component's Equals and GetHashCode, and the
        /// ArrayList keeps the order.
        /// </summary>
        internal ReportDocument GenerateReport(CompatibilityMixture[] mixtures, CompatibilityReportSettings settings)
        {
            System.Collections.Hashtable set = new System.Collections.Hashtable();
            System.Collections.ArrayList list = new System.Collections.ArrayList();
            
            for (int i = 0; i < mixtures.Length; i++)
            {
                CompatibilityMixture mixture = mixtures[i];
                
                for (int j = 0; j < mixture.Components.Length; j++)
                {
                    CompatibilityComponent comp = mixture.Components[j];
                    
                    if (null == set[comp])
                    {
                        set.Add(comp, comp);
                        list.Add(comp);                       
                    }
                }
            }

            CompatibilityComponent[] uniqueComponents = (CompatibilityComponent[])list.ToArray(typeof(CompatibilityComponent));           
            return GenerateReport(mixtures, uniqueComponents, settings);
        }
    }
}
