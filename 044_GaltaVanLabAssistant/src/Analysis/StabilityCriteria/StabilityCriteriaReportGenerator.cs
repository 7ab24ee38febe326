/*
 * Builds the stability criteria report and debug results files from a measured table by running
 * sliding least-squares fits over it. GenerateReport loads a layout and writes a header. It then
 * plots the collected signal with slope and standard deviation curves that CalculateSlidingFit
 * produces for each of four window widths. CalculateSlidingFit stores the first sample time in the
 * shared timeOrigin field, which the evaluate callback subtracts while the linear fitter runs, so
 * fits on one instance must not overlap. The debug writers reuse the same fits and save them as
 * results files; one of them merges the fit columns back into cloned source tables by time.
 */
using System;
using System.IO;
using System.Collections;

using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;
using GaltaVan.UI;
using GaltaVan.UI.RichTexts;
using GaltaVan.LabAssistant.Report;
using GaltaVan.LabAssistant.Report.Generator;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.Documents;

namespace GaltaVan.LabAssistant.Analysis.StabilityCriteria
{
    /// <summary>
    /// Logic that produces a report for stability criteria analysis
    /// </summary>
    public class StabilityCriteriaReportGenerator : ReportBuilder
    {
        /// <summary>
        /// Column type id that FindYColumnName accepts when looking for the signal column.
        /// </summary>
        private const int DoubleColumnTypeId = 1;
        /// <summary>
        /// Lock mode passed to lockNonRecursive whenever columns or rows are added to a table.
        /// </summary>
        private const int LockWrite = 3;

        /// <summary>
        /// First sample time of the table being fitted. CalculateSlidingFit sets it and evaluate
        /// reads it, so it only holds for the fit in progress.
        /// </summary>
        private double timeOrigin;
        /// <summary>
        /// Results of one sliding-fit pass at one window width. The three tables each have their
        /// own time column, but they receive rows at the same times.
        /// </summary>
        private struct TableSet
        {
            internal TableValue slope;
            internal TableValue stdDev;
            internal TableValue constStdDev;

            internal TableSet(TableValue slope, TableValue stdDev, TableValue constStdDev)
            {
                this.slope = slope;
                this.stdDev = stdDev;
                this.constStdDev = constStdDev;
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public StabilityCriteriaReportGenerator()
        {
        }

        /// <summary>
        /// Reads the headed value stored under the given header in StabilityCriteria.lot inside the
        /// internal application data folder. It returns the nested layout data set, which
        /// GenerateReport passes to ReportGenerator.
        /// </summary>
        private DataSet GetReportLayout()
        {
            string internalDataFolder = LabAssistantSettings.InternalApplicationDataFolder;
            string stabilityCriteriaLotFile = internalDataFolder + "\\StabilityCriteria\\StabilityCriteria.lot";
            HeadedValue headed =
                HeadedValue.readHeadedValue(stabilityCriteriaLotFile, "Lab Assistant Report Layout").HeadedValue;
            DataSet layoutContainer = headed.Value;
            DataSet layout = layoutContainer.getDataSet("layout");
            return layout;
        }

        /// <summary>
        /// Writes the report title and then the analysis name, with a vertical gap between them.
        /// </summary>
        private void GenerateHeader(RTFDestination dest)
        {
            this.BeginText(dest);
            PrintHeader(LabAssistantResources.GetDefaultString("labAssistantAnalysisReport"), ReportBuilder.hfHeader2, false);
            VerticalTab();
            PrintHeader("Stability Criteria", hfName);
            EndText();
        }

        /// <summary>
        /// Prints the results file path in bold italic and restores the normal character format
        /// afterwards, so the operator field that follows is not styled the same way.
        /// </summary>
        private void GenerateInputFileData(ResultsDocument results,
            string signalKey, RTFDestination dest)
        {
            this.BeginText(dest);

            PrintHeader(LabAssistantResources.GetDefaultString("vr_inputFile"), ReportBuilder.hfHeader2);
            rtfRange.ParagraphFormat = ReportBuilder.pfNormal;
            rtfRange.CharFormat = ReportBuilder.cfNormal;
            string filename = results.File.FullName;
            Print("Results file path:\t");
            CharFormat italicBold = new CharFormat(cfNormal);
            italicBold.Italic = true;
            italicBold.Bold = true;
            rtfRange.CharFormat = italicBold;

            Print(filename);
            rtfRange.CharFormat = cfNormal;
            EndLine();

            DataSet root = results.RootData;
            string opertor = root.getString("experimentInfo.administrative.operator");
            this.OutputField("Operator", opertor);
            EndText();
        }

        /// <summary>
        /// Picks the signal as the only double-typed column that is not a function column. With
        /// zero or several such columns the choice is ambiguous, and a CalculationFailedException
        /// is thrown instead of guessing.
        /// </summary>
        private string FindYColumnName(TableValue srcTable)
        {
            string[] cols = srcTable.GetKeys(false);
            ArrayList yCandidates = new ArrayList();
            for (int k = 0; k < cols.Length; k++)
            {
                string col = cols[k];
                int typeId = srcTable.getColumnTypeId(col);
                if (typeId == DoubleColumnTypeId && !srcTable.isFunctionColumn(col))
                    yCandidates.Add(col);
            }
            if (yCandidates.Count != 1)
                throw new CalculationFailedException("Don't know which column to use");
            string yColumnName = (string)yCandidates[0];
            return yColumnName;
        }

        // Common functions for WindowFitter.EvalHandler

        private void evaluate(object context, double time, double y, double[] line, out double rgt)
        {
            // Linear model row for WindowFitter: an intercept term of 1 and the time offset from
            // timeOrigin, with the sample value as the right-hand side, so the fitted vector is
            // intercept then slope per time unit. Example: timeOrigin 100 and time 160 give the
            // row 1, 60.
            line[0] = 1;
            line[1] = time - timeOrigin;
            rgt = y;
        }

        private void evaluateConst(object context, double time, double y, double[] line, out double rgt)
        {
            // Constant model with only the intercept term. The fit is the window mean, and its
            // residual error measures scatter without removing any drift.
            line[0] = 1;
            rgt = y;
        }

        /// <summary>
        /// Walks the samples in order and feeds each one to a linear and a constant WindowFitter of
        /// the given width. Once both windows are full, it appends one row per output table at that
        /// sample's time. Samples before the windows fill give no rows, so the outputs start later
        /// than the source and are shorter. The time column must have at least one row, because its
        /// first entry is read.
        /// </summary>
        private TableSet CalculateSlidingFit(TableValue srcTable,
            string yColumnName, double windowWidth)
        {
            IDoubleVector YColumn = srcTable.getDoubleColumn(yColumnName);
            IDoubleVector timeColumn = srcTable.getDoubleColumn("time");

            // WindowFitter can't handle negative times, so we subtract the first time
            timeOrigin = timeColumn[0];
            string yUnit = srcTable.getColumnUnit(yColumnName);

            TableValue slopeTable = new TableValue();
            // Each new table stays write-locked while its columns and rows are added, and is
            // unlocked only after the loop.
            AcquiredLock slopeTableLock = slopeTable.lockNonRecursive(LockWrite);
            IDoubleVector slopeTimeColumn = slopeTable.addTimeColumn("time", "Time");
            IDoubleVector slopeValues = slopeTable.addDoubleColumn("slope", "Slope", "Slope", yUnit + "/h");

            TableValue stdDevTable = new TableValue();
            AcquiredLock stdDevTableLock = stdDevTable.lockNonRecursive(LockWrite);
            IDoubleVector stdDevTimeColumn = stdDevTable.addTimeColumn("time", "Time");
            IDoubleVector stdDevValues = stdDevTable.addDoubleColumn("stdDev", "StdDev", "StdDev", yUnit);
            TableValue constStdDevTable = new TableValue();
            AcquiredLock constStdDevTableLock = constStdDevTable.lockNonRecursive(LockWrite);
            IDoubleVector constStdDevTimeColumn = constStdDevTable.addTimeColumn("time", "Time");
            IDoubleVector constStdDevValues = constStdDevTable.addDoubleColumn("stdDev", "StdDev", "StdDev", yUnit);

            WindowFitter.EvalHandler evaluator = new WindowFitter.EvalHandler(this.evaluate);
            // Two parameters, matching the two entries that evaluate fills. The constant fitter
            // below uses one, for its single intercept entry.
            WindowFitter linearFitter = new WindowFitter(windowWidth, 2,
                evaluator, null);

            WindowFitter.EvalHandler constEvaluator = new WindowFitter.EvalHandler(this.evaluateConst);
            WindowFitter constFitter = new WindowFitter(windowWidth, 1,
                constEvaluator, null); 
            for (int i = 0; i < timeColumn.Count; i++)
            {
                double time = timeColumn[i];
                linearFitter.addAbsolute(YColumn[i], time);
                constFitter.addAbsolute(YColumn[i], time);
                WindowFitter.Fit fit = linearFitter.solveAndRate();
                WindowFitter.Fit constFit = constFitter.solveAndRate();
                // Rows are written only when both fitters report a full window, which keeps the
                // three tables row-aligned by time.
                if (fit != null && fit.isWindowFull &&
                    constFit != null && constFit.isWindowFull)
                {
                    // report with the linear fit
                    LeastSquareFitter.RatedFit ratedFit = fit.ratedFit;
                    // Residual standard deviation is the square root of the squared error per
                    // degree of freedom. For example, squareError 8 with ndf 2 gives 2 in the
                    // signal's unit.
                    double stdDev = System.Math.Sqrt(ratedFit.squareError / ratedFit.ndf);
                    double slopeValue = ratedFit.vector[1];
                    // report with the constant fit
                    LeastSquareFitter.RatedFit constRatedFit = constFit.ratedFit;
                    double constStdDev = System.Math.Sqrt(constRatedFit.squareError / constRatedFit.ndf);

                    slopeTimeColumn.Add(time);
                    slopeValues.Add(slopeValue * 60 * 60); // Unit is measurement unit/h
                    stdDevTimeColumn.Add(time);
                    stdDevValues.Add(stdDev);
                    constStdDevTimeColumn.Add(time);
                    constStdDevValues.Add(constStdDev);
                }
            }
            slopeTableLock.Unlock();
            stdDevTableLock.Unlock();
            constStdDevTableLock.Unlock();
            return new TableSet(slopeTable, stdDevTable, constStdDevTable);
        }

        /// <summary>
        /// Adds the collected curve, then one slope curve and one standard deviation curve per
        /// window width, labelled by appending the width to the name.
        /// </summary>
        private void GenerateGraph(TableValue srcTable,
            double[] windowWidths, GraphInterface graphInterface)
        {
            string yColumnName = FindYColumnName(srcTable);

            graphInterface.addTable(srcTable, "time", yColumnName, "Collected");
            for (int i = 0; i < windowWidths.Length; i++)
            {
                double width = windowWidths[i];
                TableSet tableSet = CalculateSlidingFit(srcTable, yColumnName, width);
                graphInterface.addTable(tableSet.slope, "time", "slope", "Slope" + width);
                graphInterface.addTable(tableSet.stdDev, "time", "stdDev", "StdDev" + width);
            }
        }

        /// <summary>
        /// Writes the source table plus the slope and standard deviation tables for each width into
        /// a new data set, saved as a results file. The signal column is chosen the same way as for
        /// the graph.
        /// </summary>
        internal void GenerateDebugFile(TableValue srcTable,
            double[] windowWidths, string destFilename)
        {
            string yColumnName = FindYColumnName(srcTable);
            DataSet debugData = new DataSet();
            DataSet dataSeries = debugData.addDataSet(null, "dataSeries", "Data series");
            dataSeries.addValue(srcTable, "source", "Source");
            for (int i = 0; i < windowWidths.Length; i++)
            {
                double width = windowWidths[i];
                TableSet tableSet = CalculateSlidingFit(srcTable, yColumnName, width);
                dataSeries.addValue(tableSet.slope, "slope" + width, "Slope" + width);
                dataSeries.addValue(tableSet.stdDev, "stdDev" + width, "StdDev" + width);
            }
            HeadedValue mainDataSet = new HeadedValue(debugData);
            HeadedValue.writeHeadedValue(destFilename, mainDataSet, "Lab Assistant Results", false);
        }

        /// <summary>
        /// For each table in the results' dataSeries that has a heatFlow column, builds a copy
        /// without function columns or plot descriptions. It then appends slope, stdDev and
        /// constStdDev columns for every window width, aligned to the copy's own time column.
        /// Non-table values and tables without heatFlow are left out of the output file.
        /// </summary>
        internal void GenerateMegaDebugFile(ResultsDocument resultsDocument,
            double[] windowWidths, string destFilename)
        {
            DataSet dataSeries = resultsDocument.RootData.getDataSet("dataSeries");

            DataSet debugData = new DataSet();
            DataSet dataSeriesProcessed = debugData.addDataSet(null, "dataSeries", "Data series");

            foreach (string key in dataSeries.getKeys())
            {
                Value v = dataSeries.getValue(key);
                if (v is TableValue)
                {
                    TableValue srcTable = (TableValue)v;
                    if (srcTable.hasColumn("heatFlow"))
                    {
                        // Remove function columns
                        TableValue debugTable = (TableValue)srcTable.Clone();
                        // Keys are read once before any removal, so the loop does not walk a key
                        // list that is changing.
                        string[] keys = debugTable.GetKeys(false);
                        for (int i = 0; i < keys.Length; i++)
                            if (debugTable.isFunctionColumn(keys[i]))
                                debugTable.removeColumn(keys[i]);
                        // Remove plot description
                        DataSet info = debugTable.getInfo();
                        if (info != null && info.exists("plots"))
                            info.removeValue("plots");

                        IDoubleVector time = debugTable.getTimeColumn("time");
                        using (AcquiredLock debugTableLock = debugTable.lockNonRecursive(LockWrite))
                        {
                            for (int i = 0; i < windowWidths.Length; i++)
                            {
                                double width = windowWidths[i];
                                // Column suffix is the width divided by 60 plus "m"; for example,
                                // 600 gives 10m and 1800*48 gives 1440m.
                                string widthString = width / 60 + "m";
                                // The fit runs on the unmodified source table; the clone only
                                // receives the result columns.
                                TableSet tableSet = CalculateSlidingFit(srcTable, "heatFlow", width);
                                IDoubleVector slopeTime = tableSet.slope.getTimeColumn("time");
                                IDoubleVector slopeValues = tableSet.slope.getDoubleColumn("slope");
                                IDoubleVector stdDevValues = tableSet.stdDev.getDoubleColumn("stdDev");
                                IDoubleVector constStdDevValues = tableSet.constStdDev.getDoubleColumn("stdDev");

                                string slopeUnit = tableSet.slope.getColumnUnit("slope");
                                string stdDevUnit = tableSet.stdDev.getColumnUnit("stdDev");
                                IDoubleVector slopeValuesDebug = debugTable.addDoubleColumn("slope" + widthString,
                                    "Slope" + widthString, "Slope" + widthString, slopeUnit);
                                IDoubleVector stdDevValuesDebug = debugTable.addDoubleColumn("stdDev" + widthString,
                                    "StdDev" + widthString, "StdDev", stdDevUnit);
                                IDoubleVector constStdDevValuesDebug = debugTable.addDoubleColumn("constStdDev" + widthString,
                                    "ConstStdDev" + widthString, "StdDev", stdDevUnit);
                                // Two-pointer merge: j indexes fit rows while k walks every source
                                // time. A source time earlier than the next fit time gets NaN;
                                // otherwise the fit row is copied and j advances. Each source row
                                // gets exactly one entry per new column. Example: source times 0
                                // to 9 with the first full window at time 4 give NaN for times 0
                                // to 3 and fit rows 0 to 5 for times 4 to 9.
                                int j = 0;
                                for (int k = 0; k < time.Count; k++)
                                {
                                    double t = time[k];
                                    // Infinity after the last fit row sends any remaining source
                                    // times to the NaN branch.
                                    double t2 = j < slopeTime.Count ? slopeTime[j] : Double.PositiveInfinity;
                                    if (t < t2)
                                    {
                                        // For times before the current sliding fit window
                                        slopeValuesDebug.Add(Double.NaN);
                                        stdDevValuesDebug.Add(Double.NaN);
                                        constStdDevValuesDebug.Add(Double.NaN);
                                    }
                                    else
                                    {
                                        slopeValuesDebug.Add(slopeValues[j]);
                                        stdDevValuesDebug.Add(stdDevValues[j]);
                                        constStdDevValuesDebug.Add(constStdDevValues[j]);
                                        j++;
                                    }
                                }
                            }
                        }
                        // The processed table keeps the source key and its localized name.
                        string name = dataSeries.getLocalizedName(key);
                        dataSeriesProcessed.addValue(debugTable, key, name);
                    }

                }
            }
            HeadedValue mainDataSet = new HeadedValue(debugData);
            HeadedValue.writeHeadedValue(destFilename, mainDataSet, "Lab Assistant Results", false);
        }

        /// <summary>
        /// Assembles the report through ReportGenerator in two groups, the header and then the
        /// stability graph, and returns the finished document. After a DataSetException or
        /// IOException it reports the error through Unexpected.exception and returns null instead.
        /// </summary>
        internal ReportDocument GenerateReport(ResultsDocument resultsDocument,
            TableValue table)
        {
            try
            {
                DataSet layout = GetReportLayout();
                ReportGenerator rg = new ReportGenerator(layout);
                rg.begin();
                rg.beginGroup();
                RTFSourceInterface i1 = rg.getRTF("header");
                BeginText(i1);
                GenerateHeader(null);
                EndText();
                rg.endGroup();

                RTFSourceInterface graphHeaderSource = rg.getRTF("graphHeader");
                DataSet rootData = resultsDocument.RootData;

                // Sliding window widths in the units of the time column; the last one is 1800*48 =
                // 86400.
                double[] windowsWidths = { 600, 900, 1800, 1800*48 };

                rg.beginGroup();
                GraphSourceInterface graphSource = rg.getGraph("graph");
                GraphInterface graphInterface = graphSource.print("Stability graph");
                GenerateGraph(table, windowsWidths, graphInterface);
                rg.endGroup();

                // The debug file is written to a fixed path on every report run, which repeats the
                // sliding fits for all four widths.
                try
                {
                    GenerateDebugFile(table, windowsWidths, @"c:\crit.rslt");
                }
                catch (UnauthorizedAccessException)
                {
                    // The debug file is optional; the report is still produced without it.
                }
                catch (IOException)
                {
                    // The debug file is optional; the report is still produced without it.
                }

                ReportDocument doc = rg.end();
                return doc;
            }
            catch (DataSetException ex)
            {
                Unexpected.exception(ex);
                return null;
            }
            catch (IOException ex)
            {
                Unexpected.exception(ex);
                return null;
            }
        }
    }
}
