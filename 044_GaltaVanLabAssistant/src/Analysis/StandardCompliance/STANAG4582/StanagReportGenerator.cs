/*
 * Builds STANAG 4582 reports from propellant calorimetry measurements: paged data sheets per
 * propellant, and one heat-flow graph per temperature. Both paths read a layout file from the
 * application data folder, fill named RTF fields or a graph through ReportGenerator, and return
 * the finished ReportDocument, or null on IOException. Per-measurement figures come from the
 * static helpers. GetInterval cuts a baseline-corrected signal to a time window and divides it by
 * sample weight, and CalculateTimeFromHeat, Integrate and FindMaxHeatFlow run trapezoid sums or a
 * maximum over that window. Temperature-dependent limits come from two exponential formulas
 * sharing the class constants.
 */
using System;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Data;
using GaltaVan.LabAssistant.Report.Generator;
using GaltaVan.LabAssistant.Report;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Core.Analysis;
using GaltaVan.LabAssistant.Analysis.StandardCompliance.STANAG4582;
using System.Collections.Generic;
using StdMath = GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Analysis.StandardCompliance.STANAG4582
{
   class StanagReportGenerator : ReportBuilder {
      /// <summary>
      /// Added to a Celsius temperature to give kelvin; both limit formulas work on that absolute
      /// temperature.
      /// </summary>
      const double ConstT_0 = 273.15;
      const double ConstR = 8.3143;
      const double ConstE = 120000;
      const double ConstC = 46.713;
      const double Constt25 = 315.576e6;
      /// <summary>
      /// ConstT_71 is 71 °C in kelvin, the reference point at which CalculateHeatFlowLimit returns
      /// exactly ConstP_71.
      /// </summary>
      const double ConstP_71 = 3.9e-5;
      const double ConstT_71 = 71+ConstT_0;
      /// <summary>
      /// Cumulative heat in J/g whose crossing time starts each evaluation window; the graph labels
      /// call it "5J/g".
      /// </summary>
      const double ConstPreHeat = 5.0;

      /// <summary>
      /// Reads STANAG.lot and returns its "layout" data set; read failures are handled only by the
      /// IOException catch in the caller.
      /// </summary>
      private DataSet GetDataSheetLayout() {
         String appDataFolder = LabAssistantSettings.InternalApplicationDataFolder;
         String STANAGLayoutPath = appDataFolder+@"\Standard compliance\STANAG4582\STANAG.lot";
         DataSet dataSetLayout = HeadedValue.readHeadedValue(STANAGLayoutPath, "Lab Assistant Report Layout").HeadedValue.Value;
         return dataSetLayout.getDataSet("layout");
      }

      private DataSet GetGraphLayout() {
         String appDataFolder = LabAssistantSettings.InternalApplicationDataFolder;
         String STANAGLayoutPath = appDataFolder+@"\Standard compliance\STANAG4582\STANAG Graph.lot";
         DataSet dataSetLayout = HeadedValue.readHeadedValue(STANAGLayoutPath, "Lab Assistant Report Layout").HeadedValue.Value;
         return dataSetLayout.getDataSet("layout");
      }

      /// <summary>
      /// A null string becomes empty so the RTF field is cleared; any other string goes through
      /// rtfWrapString before it is placed in the field.
      /// </summary>
      private String StringToString(String str) {
         if(str == null)
            return "";
         return rtfWrapString(str);
      }

      /// <summary>
      /// A missing date gives an empty field. Otherwise the value is converted to AbsTime and
      /// formatted with the ISO8601Millis format and the Milli and Day time bases.
      /// </summary>
      private String DateToString(DateTime? date) {
         if(!date.HasValue)
            return "";
         AbsTime absTime = AbsTime.FromDateTime(date.Value);
         return TimeConvert.AbsTimeToString(absTime, DateTimeFormat.ISO8601Millis, TimeBase.Milli, TimeBase.Day);
      }

      /// <summary>
      /// Multiplies before formatting, so each caller picks the display unit; for example, 0.00002
      /// with scaler 1e6 is formatted as 20. A missing value gives an empty field.
      /// </summary>
      private String FixPrefixDoubleToString(double? val, double scaler, String format) {
         if(!val.HasValue)
            return "";
         return NumberConvert.DoubleToString(val.Value*scaler, format);
      }

      private String FixPrefixDoubleToString(double? val, double scaler) {
         return FixPrefixDoubleToString(val, scaler, "####.");
      }

      /// <summary>
      /// Computes t = Constt25·exp(ConstE/(ConstR·T) − ConstC) with T in kelvin, so higher
      /// temperatures give shorter durations. For example, at 71 °C T is 344.15, the exponent is
      /// about 41.938 − 46.713 = −4.775, and t ≈ 315.576e6 × 0.00844 ≈ 2.66e6 s, about 30.8 days.
      /// </summary>
      private double? CalculateDurationOfEvaluation(double? temperature) {
         if(!temperature.HasValue)
            return null;
         double T = temperature.Value + ConstT_0;
         double t = Constt25*System.Math.Exp(ConstE/(ConstR*T)-ConstC);
         return t;
      }

      /// <summary>
      /// Scales ConstP_71 by exp((E/R)(1/T71 − 1/T)). At 71 °C the factor is 1, giving 3.9e-5,
      /// which shows as 39 on the data sheet after ×1e6. Hotter temperatures give a larger limit.
      /// </summary>
      private double? CalculateHeatFlowLimit(double? temperature) {
         if(!temperature.HasValue)
            return null;
         double T = temperature.Value + ConstT_0;
         double P = ConstP_71 * System.Math.Exp((ConstE / ConstR) * (1d / ConstT_71 - 1d / T));
         return P;
      }

      /// <summary>
      /// Creates a modified copy of the signal. Only data larger than startTime and smaller than endTime is
      /// kept. Data between startTime and endTime is kept by interpolation.
      /// The data is normalized by dividing by the sampleWeight.
      /// </summary>
      /// <param name="signal"></param>
      /// <param name="sampleWeight"></param>
      /// <param name="startTime"></param>
      /// <param name="endTime"></param>
      /// <returns></returns>
      internal static CalorimetricRawData GetInterval(AmpouleAnalysisSignal signal, double sampleWeight,
          double startTime, double? endTime) {
         CalorimetricRawData raster = signal.GetBaselineCorrectedData(false, false);
         double[] t = raster.TimeData;
         double[] Wo13 = raster.YData;
         // Multiplying by the inverse weight turns the y values into heat flow per unit sample
         // weight; every later helper works on these normalized values.
         double sampleWeightInv = 1d / sampleWeight;
         for(int i = 0; i < Wo13.Length; i++) {
            Wo13[i] *= sampleWeightInv; // Convert raw data to proper format
         }

         ArrayDoubleVector tVector = new ArrayDoubleVector(t);
         // Finds lower time index such that t[index] < time <= t[index+1].
         int indexHigh = StdMath.IncrementalVectorScanner.FindLastLower(startTime, t);
         // Triggers when no sample lies at or after startTime. The empty result then makes
         // CalculateTimeFromHeat return null, Integrate return 0 and FindMaxHeatFlow return 0.
         if(indexHigh + 1 >= t.Length) {
            // No data found in interval.
            return new CalorimetricRawData(new double[0], new double[0], null);
         }

         List<double> Wo13_final = new List<double>();
         List<double> t_final = new List<double>();

         double value0;
         double time0;
         // Example: t = [0,10,20,30] with weighted values [1,2,3,4], startTime 15 and endTime 25.
         // indexHigh is 1, so the start point is 2 + 5·1/10 = 2.5 at time 15. Sample 20 is kept,
         // then at 30 the end gives 3 + 1·5/10 = 3.5 at time 25. The result is t = [15,20,25] with
         // values [2.5,3,3.5].
         if(indexHigh >= 0) {
            // Interpolate boundary.
            double valueLow = Wo13[indexHigh];
            double timeLow = t[indexHigh];
            double valueHigh = Wo13[indexHigh + 1];
            double timeHigh = t[indexHigh + 1];

            double value = valueLow + (startTime - timeLow) * (valueHigh - valueLow) / (timeHigh - timeLow);
            value0 = value;
            time0 = startTime;
            Wo13_final.Add(value);
            t_final.Add(startTime);
         }
         else {
            value0 = Wo13[indexHigh + 1];
            time0 = t[indexHigh + 1];
         }

         for(int index = indexHigh + 1; index < t.Length; index++) {
            double value = Wo13[index];
            double time = t[index];
            // The end value is interpolated between the last kept point, which may be the
            // interpolated start, and the first sample at or past endTime. With a null endTime
            // every remaining sample is kept.
            if(endTime.HasValue && time >= endTime.Value && endTime != null) {
               // Interpolate endpoint and break.
               double endValue = value0 + (value - value0) * (endTime.Value - time0) / (time - time0);
               Wo13_final.Add(endValue);
               t_final.Add(endTime.Value);
               break;
            }
            Wo13_final.Add(value);
            t_final.Add(time);

            value0 = value;
            time0 = time;
         }

         // Values come first, then times, matching the empty result built above.
         return new CalorimetricRawData(Wo13_final.ToArray(), t_final.ToArray(), null);
      }
      /// <summary>
      /// Finds the time of the crossing of the first curve in signal 
      /// after startTime and the given heat amount.
      /// 
      /// Returns null if not found.
      /// </summary>
      /// <param name="signal"></param>
      /// <param name="sampleWeight"></param>
      /// <param name="startTime"></param>
      /// <param name="heat">heat in J/g.</param>
      /// <returns></returns>
      internal static double? CalculateTimeFromHeat(AmpouleAnalysisSignal signal, double? sampleWeight,  
          double integrationStartTime, double heat) {
         // Without a weight the signal cannot be normalized, so no crossing is reported.
         if(!sampleWeight.HasValue)
            return null;
         CalorimetricRawData raster = GetInterval(signal, sampleWeight.Value, integrationStartTime, null);

         double[] t = raster.TimeData;
         double[] Wo13 = raster.YData;
         // At least two points are needed to form a trapezoid.
         if(t.Length < 2)
            return null;
         double integral = 0;
         for(int i = 1; i < t.Length; i++) {
            double prevWo13 = Wo13[i - 1];
            double prevT = t[i - 1];
            double currentWo13 = Wo13[i];
            double currentT = t[i];
            // The trapezoid area is the heat added over this step, in J/g for W-per-gram values
            // over seconds.
            double increment = (currentWo13 + prevWo13) * 0.5 * (currentT - prevT);
            double newIntegral = integral + increment;
            // The comparison is strict, so a total that lands exactly on heat at a sample moves on
            // to the next step. The crossing is placed linearly inside the step: with integral 4,
            // a step adding 2 over 10 s and heat 5, it returns prevT + (5−4)·10/2 = prevT + 5 s.
            if(newIntegral > heat) {
               // Interpolate
               double timeIncrement = (heat - integral) * (currentT - prevT) / (newIntegral - integral);
               return prevT + timeIncrement;
            }
            else
               integral = newIntegral;
         }
         // Null when the total heat never exceeds the target. Callers then leave pre-heat and
         // maximum heat empty on the data sheet, and skip the time limit on the plot.
         return null;
      }

      /// <summary>
      /// Trapezoid sum over the window from GetInterval, whose first and last points are
      /// interpolated at startTime and endTime. An empty or single-point window gives 0.
      /// </summary>
      internal static double Integrate(AmpouleAnalysisSignal signal, double sampleWeight,
          double startTime, double endTime) {
         CalorimetricRawData raster = GetInterval(signal, sampleWeight, startTime, endTime);

         double[] t = raster.TimeData;
         double[] Wo13 = raster.YData;

         int i = 1;
         double integral = 0;
         for(; i < t.Length; i++) {
            double prevWo13 = Wo13[i - 1];
            double prevT = t[i - 1];
            double currentWo13 = Wo13[i];
            double currentT = t[i];
            integral += (currentWo13 + prevWo13) * 0.5 * (currentT - prevT);
         }
         return integral;
      }

      internal static double FindMaxHeatFlow(AmpouleAnalysisSignal signal, double sampleWeight,
          double startTime, double endTime) {
         // Convert raw data to proper format. Only keep data within time limits.
         CalorimetricRawData raster = GetInterval(signal, sampleWeight, startTime, endTime);

         double[] t = raster.TimeData;
         double[] Wo13 = raster.YData;

         // Because max starts at 0, an empty window or one with only negative values returns 0.
         double max = 0;
         for(int i = 0; i < t.Length; i++) {
            double wo13 = Wo13[i];
            max = Math.Max(max, wo13);
         }
         return max;
      }

      /// <summary>
      /// The uncorrected reaction start is used as time zero for relative times and for shifted
      /// curves.
      /// </summary>
      private static double GetReactionStart(AmpouleAnalysisSignal signal) {
         double reactionStart = signal.ReactionStart.ToDouble();
         return reactionStart;
      }

      /// <summary>
      /// Clamps the reaction start so it is no earlier than the first time in the signal's range;
      /// for example, a reaction start of −100 with a range minimum of 0 gives 0.
      /// </summary>
      private static double GetTimeSignalCorrect(AmpouleAnalysisSignal signal) {
         double reactionStart = signal.ReactionStart.ToDouble();
         return Math.Max(reactionStart, signal.Range.Min);
      }

      /// <summary>
      /// The first page holds the propellant's descriptive fields. Each further page holds up to
      /// three measurements in numbered field slots, with STANAG figures derived from temperature
      /// and signal.
      /// </summary>
      internal ReportDocument GenerateDataSheets(PropellantData propellantData) {
         try {
            DataSet layout = GetDataSheetLayout();
            ReportGenerator generator = new ReportGenerator(layout);
            generator.begin();
            PropellantInfo info = propellantData.Info;
            generator.FormatAndSetRTF("rtfTestSiteInformation", StringToString(info.Laboratory), DateToString(info.DateForm),
               DateToString(info.DateTestStart), DateToString(info.DateTestEnd), StringToString(info.PointOfContact));
            generator.FormatAndSetRTF("rtfSpecimenInformation", StringToString(info.PropellantType), StringToString(info.Identification), StringToString(info.Manufacturer),
               StringToString(info.BatchName), DateToString(info.DateManufacture));
            generator.FormatAndSetRTF("rtfTestConditions", StringToString(info.TypeOfCalorimeter), StringToString(info.SamplePreparation),
               StringToString(info.MoistureContent));
            generator.FormatAndSetRTF("rtfComposition", StringToString(info.Composition));
            generator.FormatAndSetRTF("rtfComments", StringToString(info.Comments));
            generator.FormatAndSetRTF("rtfDataSentTo", "");

            // One new GUID per report, printed on page 1 and again on every measurement page.
            Guid reportUid = Guid.NewGuid();
            generator.FormatAndSetRTF("rtfReportReferenceNumberPg1", reportUid.ToString().ToUpper());

            int measurementsPerPage = 3;
            // Example: 7 measurements give 3 measurement pages and 4 pages in total. No
            // measurements give 1 page, and the loop below is skipped.
            int pageCount = (int)Math.Ceiling((double)propellantData.Measurements.Count/measurementsPerPage);
            int totalNrOfPages = 1+pageCount;
            generator.FormatAndSetRTF("rtfPage1", 1, totalNrOfPages);

            // Save first page for copying.
            ReportGenerator.ElementGroup firstPage = generator.GetPage(1);

            // Each pass fills one measurement page between beginGroup and endGroup and ends with a
            // page break. Passes after the first paste the page saved above, so the same slot
            // fields exist to be filled.
            for(int pageIndex = 0; pageIndex < pageCount; pageIndex++) {

               // Iterate through all measurements.
               generator.beginGroup();
               if(pageIndex > 0)
                  generator.PastePage(firstPage);
               for(int pageItem = 0; pageItem < measurementsPerPage; pageItem++) {
                  // For example, pageIndex 2 with pageItem 0 selects measurement 6. index runs 1
                  // to 3 and selects field names such as rtfSampleWeight1 to rtfSampleWeight3.
                  int measurementIndex = pageIndex*measurementsPerPage+pageItem;
                  int index = (pageItem%measurementsPerPage)+1; // Index relative to this page.
                  if(measurementIndex<propellantData.Measurements.Count) {
                     // There is a propellant here.
                     PropellantMeasurement measurement = propellantData.Measurements[measurementIndex];
                     // These two figures depend only on temperature, so they are filled even when
                     // there is no signal; a null temperature leaves them empty.
                     double? durationOfEvaluation = CalculateDurationOfEvaluation(measurement.Temperature);
                     double? heatFlowLimit = CalculateHeatFlowLimit(measurement.Temperature);
                     double? totalDuration = null;
                     double? maxHeat = null;
                     double? preHeat = null;
                     if (measurement.Signal!=null) {
                        AmpouleAnalysisSignal signal = measurement.Signal;
                        double reactionStart = GetReactionStart(signal);
                        // Total duration runs from the uncorrected reaction start to the end of
                        // the signal range.
                        totalDuration = signal.Range.Max-reactionStart;
                        double? timeSignalCorrect = GetTimeSignalCorrect(signal);
                        if(timeSignalCorrect!=null) {
                           // The crossing time of ConstPreHeat, measured from the corrected start,
                           // drives both later figures. preHeat integrates up to it, and maxHeat
                           // searches from it for durationOfEvaluation, capped at the signal end.
                           // For example, a crossing at 50000 s with a duration of 2.66e6 s and a
                           // signal ending at 2e6 s searches up to 2e6.
                           double? maximumTime = CalculateTimeFromHeat(signal, measurement.SampleWeight,
                               timeSignalCorrect.Value, ConstPreHeat);
                           if(maximumTime!=null && measurement.SampleWeight.HasValue) {
                              preHeat = Integrate(signal, measurement.SampleWeight.Value, timeSignalCorrect.Value, maximumTime.Value);
                              if(durationOfEvaluation!=null) {
                                 double time = Math.Min(signal.Range.Max, maximumTime.Value+durationOfEvaluation.Value);
                                 maxHeat = FindMaxHeatFlow(signal, measurement.SampleWeight.Value, maximumTime.Value, time);
                              }
                           }
                        }
                     }
                     // Fill in the fields of this measurement
                     generator.FormatAndSetRTF("rtfVesselMaterial"+index, StringToString(measurement.VesselMaterial));
                     generator.FormatAndSetRTF("rtfVesselVolume"+index, FixPrefixDoubleToString(measurement.VesselVolume, 1000d)); // Liter to ml
                     generator.FormatAndSetRTF("rtfSampleWeight"+index, FixPrefixDoubleToString(measurement.SampleWeight, 1d)); // Gram to g
                     generator.FormatAndSetRTF("rtfCalibrationRange"+index, FixPrefixDoubleToString(measurement.CalibrationRange, 1e6)); // Watt to uW
                     generator.FormatAndSetRTF("rtfTemperature"+index, FixPrefixDoubleToString(measurement.Temperature, 1d)); // ºC is desired
                     generator.FormatAndSetRTF("rtfTotalDuration"+index, FixPrefixDoubleToString(totalDuration, 1d/(24d*3600d), "###.")); // Seconds to days
                     generator.FormatAndSetRTF("rtfPreHeat"+index, FixPrefixDoubleToString(preHeat, 1d, "##.")); // J/g
                     generator.FormatAndSetRTF("rtfEvalDuration"+index, FixPrefixDoubleToString(durationOfEvaluation, 1d/(24d*3600d), "###.")); // Seconds to days
                     generator.FormatAndSetRTF("rtfMaxHeat"+index, FixPrefixDoubleToString(maxHeat, 1e6)); // Watt to uW
                     generator.FormatAndSetRTF("rtfHeatLim"+index, FixPrefixDoubleToString(heatFlowLimit, 1e6, "###.")); // Watt to uW
                  }
                  else {
                     // There is no propellant here, erase previous propellant.
                     generator.FormatAndSetRTF("rtfVesselMaterial"+index, "");
                     generator.FormatAndSetRTF("rtfVesselVolume"+index, ""); // Liter to ml
                     generator.FormatAndSetRTF("rtfSampleWeight"+index, ""); // Gram to g
                     generator.FormatAndSetRTF("rtfCalibrationRange"+index, ""); // Watt to uW
                     generator.FormatAndSetRTF("rtfTemperature"+index, ""); // ºC is desired
                     generator.FormatAndSetRTF("rtfTotalDuration"+index, ""); // Seconds to days
                     generator.FormatAndSetRTF("rtfPreHeat"+index, ""); // J/g
                     generator.FormatAndSetRTF("rtfEvalDuration"+index, ""); // Seconds to days
                     generator.FormatAndSetRTF("rtfMaxHeat"+index, ""); // Watt to uW
                     generator.FormatAndSetRTF("rtfHeatLim"+index, ""); // Watt to uW
                  }
               }

               // Every measurement page carries the same reference number. Its page number is
               // pageIndex+2, so the first measurement page is "2 of" the total.
               generator.FormatAndSetRTF("rtfReportReferenceNumberPg2", reportUid.ToString().ToUpper());
               generator.FormatAndSetRTF("rtfPage2", pageIndex+2, totalNrOfPages);
               generator.endGroup();

               // Start a new page.
               generator.BreakPage();
            }

            ReportDocument report=  generator.end();

            return report;
         }
         catch(System.IO.IOException ex) {
            // Only IOException is handled here, reported through Unexpected.exception with null
            // returned; other exceptions pass to the caller.
            Unexpected.exception(ex);
            return null;
         }
      }

      /// <summary>
      /// Divides watt by the amount unit; for example, gram gives W/g.
      /// </summary>
      private Unit GetNormalizedHeatflowUnit(Unit amountUnit) {
         Unit normalizedUnit = Unit.DivideUnits(Unit.WATT, amountUnit);
         return normalizedUnit;
      }

      /// <summary>
      /// Adds a column to destTable with the normalized y-values of srcTable, and names it
      /// 'normalizedHeatFlow'
      /// </summary>
      /// <param name="srcTable"></param>
      /// <param name="yColumnName"></param>
      /// <param name="amount"></param>
      /// <param name="amountUnit"></param>
      /// <param name="destTable"></param>
      private void AddNormalizedColumn(TableValue srcTable, String yColumnName, double amount, Unit amountUnit, TableValue destTable) {
         // The write lock on the destination is held while the column is added and filled.
         using(destTable.Lock(LockType.WRITE)) {
            IDoubleVector srcColumn = srcTable.getDoubleColumn(yColumnName);
            Unit normalizedUnit = GetNormalizedHeatflowUnit(amountUnit);
            IDoubleVector destColumn = destTable.addDoubleColumn("normalizedHeatFlow",
                LabAssistantResources.GetDefaultString("normalizedHeatFlow"),
                LabAssistantResources.GetDefaultString("normalizedHeatFlow"), normalizedUnit.GetSymbolString(true));
            // Divides each row by amount, so the new column has the same row count as the source;
            // for example, 0.0002 with amount 2 gives 0.0001.
            for(int i = 0; i < srcColumn.Count; i++)
               destColumn.Add(srcColumn[i] / amount);
         }
      }

      /// <summary>
      /// Returns a new table with the source's time and connection columns, a single
      /// normalizedHeatFlow column and a copy of the info entries. Other data columns of the source
      /// are not carried over.
      /// </summary>
      private TableValue Normalize(TableValue table, String timeColumnName, String yColumnName, double amount, Unit amountUnit) {
         // Create new table
         TableValue normalizedCopy = new TableValue();
         using (normalizedCopy.Lock(LockType.WRITE)) {
            // Copy all time data to new table
            IDoubleVector timeSource = table.getDoubleColumn(timeColumnName);
            IBoolVector connectionSource = table.getConnectionColumn();
            IDoubleVector timeDest = normalizedCopy.addTimeColumn(timeColumnName, table.getLocalizedName(timeColumnName));
            IBoolVector connectionDest = normalizedCopy.getConnectionColumn();
            // The connection column is read at the same indexes as the time column, so both must
            // have the same length.
            for (int i=0; i<timeSource.Count; i++) {
               timeDest.Add(timeSource[i]);
               connectionDest.Add(connectionSource[i]);
            }
            AddNormalizedColumn(table, yColumnName, amount, amountUnit, normalizedCopy);
            // Copy information to new table
            DataSet oldInfo = table.getInfo();
            if (oldInfo!=null) {
               DataSet newInfo = normalizedCopy.createInfo();
               foreach(String key in oldInfo.getKeys()) {
                  String localizedName = oldInfo.getLocalizedName(key);
                  Value value = oldInfo.getValue(key);
                  newInfo.addValue(value, key, localizedName);
               }

            }
         }
         return normalizedCopy;
      }

      private void AddTableToGraph(TableValue table, String timeColumnName, String yColumnName, String localizedCurveName, 
            bool normalize, DoubleEx amount, Unit amountUnit,
            GraphInterface graphInterface) {
         // The normalized table keeps timeColumnName for its time column, while the graph call
         // names "time". The normalize path therefore relies on timeColumnName being "time", as
         // GeneratePlot passes.
         if (normalize) {
            TableValue normalizedTable = Normalize(table, timeColumnName, yColumnName, amount.Value, amountUnit);
            graphInterface.addTable(normalizedTable, "time", "normalizedHeatFlow", localizedCurveName);
         } else {
            graphInterface.addTable(table, timeColumnName, yColumnName, localizedCurveName);
         }
      }

      /// <summary>
      /// Returns a copy whose times have timeReactionTrusted subtracted, so the reaction start sits
      /// at 0. For example, with a start of 3600, a sample at 7200 becomes 3600.
      /// </summary>
      private TableValue ShiftTable(double timeReactionTrusted, TableValue table) {
         TableValue shiftedCopy = new TableValue();
         using(shiftedCopy.Lock(LockType.WRITE)) {
            // Copy time data to new table shifted.
            IDoubleVector timeSource = table.getDoubleColumn("time");
            IBoolVector connectionSource = table.getConnectionColumn();
            IDoubleVector timeDest = shiftedCopy.addTimeColumn("time", table.getLocalizedName("time"));
            IBoolVector connectionDest = shiftedCopy.getConnectionColumn();
            for(int i = 0; i < timeSource.Count; i++) {
               timeDest.Add(timeSource[i] - timeReactionTrusted);
               connectionDest.Add(connectionSource[i]);
            }
            // Copy all data columns
            foreach(String columnName in table.GetKeys(false)) {
               if(columnName=="time")
                  continue;
               IDoubleVector data = table.getDoubleColumn(columnName);
               String localizedName = table.getLocalizedName(columnName);
               String quantity = table.getColumnQuantity(columnName);
               String unit = table.getColumnUnit(columnName);
               IDoubleVector dataDest = shiftedCopy.addDoubleColumn(columnName, localizedName, quantity, unit);
               for(int i = 0; i < data.Count; i++)
                  dataDest.Add(data[i]);
            }
            // Copy information to new table
            DataSet oldInfo = table.getInfo();
            if(oldInfo!=null) {
               DataSet newInfo = shiftedCopy.createInfo();
               foreach(String key in oldInfo.getKeys()) {
                  if(key=="timeOrigin")
                     continue;
                  String localizedName = oldInfo.getLocalizedName(key);
                  Value value = oldInfo.getValue(key);
                  newInfo.addValue(value, key, localizedName);
               }
               // The old timeOrigin entry is dropped and replaced with 0, so the shifted times are
               // read as relative values; this only happens when the source had info.
               newInfo.setTime("timeOrigin", 0d);
            }
         }
         return shiftedCopy;
      }

      /// <summary>
      /// Adds two x-axis markers. The lower one is at minRelTimeTrusted. The upper one is at the
      /// temperature's evaluation duration as a relative time, not added to the lower limit. The
      /// labels change when the two passed times differ, meaning measurements reached ConstPreHeat
      /// at different times.
      /// </summary>
      private void AddTimeEvents(double temperature, double minRelTimeTrusted, double maxRelTimeTrusted, GraphInterface graphInterface) {
         VectorValue timeEvents = new VectorValue();
         DataSet minTimeTrusted = new DataSet();
         minTimeTrusted.setFloat("time", minRelTimeTrusted);
         if(minRelTimeTrusted == maxRelTimeTrusted)
            minTimeTrusted.setString("text", "Lower time limit (5J/g)");
         else
            minTimeTrusted.setString("text", "Lowermost lower time limit (5J/g)");
         timeEvents.Add(minTimeTrusted);
         double? durationOfEvaluation = CalculateDurationOfEvaluation(temperature);
         if(durationOfEvaluation.HasValue) {
            DataSet maxTimeTrusted = new DataSet();
            maxTimeTrusted.setFloat("time", durationOfEvaluation.Value);
            if(minRelTimeTrusted == maxRelTimeTrusted)
               maxTimeTrusted.setString("text", "Higher time limit");
            else
               maxTimeTrusted.setString("text", "Uppermost higher time limit");
            timeEvents.Add(maxTimeTrusted);
         }
         // The returned curve name is used to hide the markers from the legend and to set their
         // text colour through the plot data.
         String eventCurve = graphInterface.AddEventVector(timeEvents, GraphInterface.Axis.X, "time", "Time limits", "s", "Time");

         // Do not show time limits in legend/file columns.
         graphInterface.GraphManipulator.SetShowInLegend(eventCurve, false);

         DataSet timeEventsDS = graphInterface.GetPlotData(eventCurve);
         timeEventsDS.setInteger("appearance.textColor", System.Drawing.Color.Black.ToArgb());
      }

      /// <summary>
      /// Adds a horizontal y-axis marker at the heat flow limit for this temperature, labelled with
      /// the temperature in default number formatting.
      /// </summary>
      private void AddHeatFlowLimit(double temperature, GraphInterface graphInterface) {
         double? heatFlowLimit = CalculateHeatFlowLimit(temperature);
         if(!heatFlowLimit.HasValue)
            return;
         VectorValue heatFlowEvents = new VectorValue();
         DataSet maxTimeTrusted = new DataSet();
         maxTimeTrusted.setFloat("heatFlow", heatFlowLimit.Value);
         maxTimeTrusted.setString("text", String.Format(
            "STANAG 4582 Higher heat flow limit at {0}ºC", temperature));
         heatFlowEvents.Add(maxTimeTrusted);

         String eventCurve = graphInterface.AddEventVector(heatFlowEvents, GraphInterface.Axis.Y,
             "heatFlow", "Heat flow limit", "W/g", "Normalized heat flow");

         // Do not show color in legend/file column
         graphInterface.GraphManipulator.SetShowInLegend(eventCurve, false);

         DataSet heatFlowEventsDS = graphInterface.GetPlotData(eventCurve);
         heatFlowEventsDS.setInteger("appearance.verticalAlignment", 2); // Bottom
         heatFlowEventsDS.setInteger("appearance.horizontalAlignment", 1); // Middle
         heatFlowEventsDS.setInteger("appearance.textColor", System.Drawing.Color.Black.ToArgb());
      }

      /// <summary>
      /// Draws every weighed measurement of all given propellants as a normalized heat-flow curve
      /// on a shared time axis starting at reaction start. It then adds the time-limit and
      /// heat-flow-limit markers for this temperature.
      /// </summary>
      internal ReportDocument GeneratePlot(PropellantData[] propellants, double temperature) {
         try {
            double? durationOfEvaluation = CalculateDurationOfEvaluation(temperature);
            if(durationOfEvaluation == null) {
               // No STANAG limit for the given temperature.
               return null;
            }
            DataSet layout = GetGraphLayout();
            ReportGenerator generator = new ReportGenerator(layout);
            generator.begin();
            generator.FormatAndSetRTF("rtfTemperature", FixPrefixDoubleToString(temperature, 1d) + "ºC");

            GraphSourceInterface graph = generator.getGraph("graph");

            // The graph title uses the default double-to-string form of the temperature.
            GraphInterface gi = graph.print("Graph "+temperature+"ºC");


            // Starting at the infinities lets the first crossing set both values. Afterwards
            // maxRelTimeTrusted holds the earliest crossing relative to reaction start and
            // minRelTimeTrusted the latest; crossings at 2000 and 3000 s give 2000 and 3000.
            double maxRelTimeTrusted = Double.PositiveInfinity;
            double minRelTimeTrusted = Double.NegativeInfinity;

            // Start of so-called hack to find effect of preheat on intervals.
            for(int i = 0; i < propellants.Length; i++) {
               PropellantData propellantData1 = propellants[i];
               for(int j = 0; j < propellantData1.Measurements.Count; j++) {
                  PropellantMeasurement measurement = propellantData1.Measurements[j];
                  // Measurements without a weight or a signal are skipped. A curve is still added
                  // when no crossing is found.
                  if(measurement.SampleWeight.HasValue) {
                     AmpouleAnalysisSignal signal = measurement.Signal;
                     if(signal != null) {
                        double reactionStart = GetReactionStart(signal);
                        double? timeSignalCorrect = GetTimeSignalCorrect(signal);
                        if(timeSignalCorrect != null) {
                           double? time = CalculateTimeFromHeat(
                               signal, measurement.SampleWeight, timeSignalCorrect.Value, ConstPreHeat);
                           if(time != null) {
                              // The crossing is taken relative to the uncorrected reaction start,
                              // matching the shifted time axis of the curves.
                              double time2 = time.Value-reactionStart;
                              maxRelTimeTrusted = Math.Min(maxRelTimeTrusted, time2);
                              minRelTimeTrusted = Math.Max(minRelTimeTrusted, time2);
                           }

                           // Each curve is shifted so reaction start is 0 and divided by the
                           // sample weight in grams. Curves are named by propellant type, so
                           // measurements of the same propellant share a label.
                           TableValue table = signal.GetBaselineCorrectedTable(false, false);
                           TableValue shiftedTable = ShiftTable(reactionStart, table);

                           AddTableToGraph(shiftedTable, "time", "heatFlow", propellantData1.Info.PropellantType,
                              true, measurement.SampleWeight.Value, Unit.GRAM, gi);
                        }
                     }
                  }
               }
            }
            // End of so-called hack.

            if(Double.IsPositiveInfinity(maxRelTimeTrusted))
               return null;
            // The earliest crossing is passed as the second argument and the latest as the third.
            // When no measurement crossed ConstPreHeat, the check above returns null before the
            // report is built, even if curves were added.
            AddTimeEvents(temperature, maxRelTimeTrusted, minRelTimeTrusted, gi);
            AddHeatFlowLimit(temperature, gi);

            ReportDocument report = generator.end();

            return report;
         }
         catch(System.IO.IOException ex) {
            // As in GenerateDataSheets, only IOException is caught; it is reported and null is
            // returned.
            Unexpected.exception(ex);
            return null;
         }
      }
   }
}
