/*
 * Detects tables that carry a baseline definition and produces curve data with each section's
 * baseline function subtracted from a y column. HasBaseline and ContainsAnyBaselinedTable only
 * inspect sections and table info, and the latter walks nested data sets. GetBaselineCorrectedData
 * walks the time column once under a read lock. It tracks the current section and inserts
 * connection breaks where points are skipped. SubtractBaseline calls it for every non-time column
 * of a source table and assembles the results, with copied info, into a new table.
 */
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Analysis {
    public class BaselineSubtractor {

        /// <summary>
        /// True only when the table has a sections value and an info data set containing a
        /// baselineDefinition entry; the content of that entry is not examined.
        /// </summary>
        public static bool HasBaseline(TableValue table) {
            TableSectionsValue sectionsValue = TableSectionsValue.getSectionsFromTable(table, false);
            if (sectionsValue == null) return false;
            DataSet tableInfo = table.getInfo();
            if (tableInfo == null) return false;
            if (!tableInfo.exists("baselineDefinition")) return false;
            return true;
        }

        /// <summary>
        /// Depth-first search that recurses into nested data sets and stops at the first table for
        /// which HasBaseline holds; an empty data set yields false.
        /// </summary>
        public static bool ContainsAnyBaselinedTable(DataSet dataset) {
            foreach (string key in dataset.getKeys()) {
                Value value = dataset.getValue(key);
                if (value is DataSet && ContainsAnyBaselinedTable((DataSet) value)) {
                    return true;
                } else if (value is TableValue && HasBaseline((TableValue) value)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns parallel y, time and connection arrays for the samples inside range, with each
        /// time shifted down by timeSubtract. Without sections y is copied unchanged. With
        /// sections, each kept sample has its section's baseline function value at that time
        /// subtracted. Samples before a section's start or after the last section are dropped, and
        /// so are samples outside MAIN sections when acceptOnlyMains is set.
        /// </summary>
        public static RawCurveData GetBaselineCorrectedData(TableValue table, string yColumn, 
                string timeColumn, Range range, double timeSubtract, bool acceptOnlyMains) {
            using (table.lockNonRecursive(LockType.READ)) {
                IDoubleVector yVector = table.getDoubleColumn(yColumn);
                IDoubleVector timeVector = table.getTimeColumn(timeColumn);
                IBoolVector connections = table.getConnectionColumn();
                ArrayDoubleVector resVectorY = new ArrayDoubleVector();
                ArrayDoubleVector resVectorX = new ArrayDoubleVector();
                ArrayBoolVector resVectorConnections = new ArrayBoolVector();
                TableSectionsValue sections = TableSectionsValue.getSectionsFromTable(table, false);


                if (sections == null) {
                    for (int i = 0; i < timeVector.Count; i++) {
                        double time = timeVector[i];
                        // The negated comparisons make both bounds inclusive; an invalid range
                        // keeps every sample.
                        if (!range.IsValid || (!(time < range.Min) && !(time > range.Max))) {
                            double timeAfterSubtract = time - timeSubtract;
                            resVectorX.Add(timeAfterSubtract);
                            resVectorY.Add(yVector[i]);
                            resVectorConnections.Add(connections[i]);
                        }
                    }
                } else {
                    int numSections = sections.getNumSections();
                    int currSectionIndex = 0;
                    TableSection currSection = null;
                    double currSectionEnd = 0;
                    // Overwritten from the first section as soon as the first in-range sample is
                    // reached.
                    SectionType currSectionType = (SectionType)(-1);
                    BaselineFunction bFunc = null;
                    // Starts true, but the first break it triggers has no effect while the result
                    // is still empty. Afterwards it is set whenever samples are skipped, so the
                    // last kept point does not connect to the next one.
                    bool foundAnyResult = true;

                    for (int i = 0; i < timeVector.Count; i++) {
                        double time = timeVector[i];
                        bool connected = connections[i];
                      
                        if (!range.IsValid || (!(time < range.Min) && !(time > range.Max))) {
                            // Samples after the end of the last section are never emitted.
                            if (currSectionIndex >= numSections) break;
                            if (currSection == null) {
                                currSection = sections.Get(currSectionIndex);
                                currSectionEnd = sections.getSectionEnd(table, currSectionIndex);
                                currSectionType = currSection.getType();
                                bFunc = currSection.getBaselineFunction(table, yColumn);
                            }
                            // The scan only moves forward through sections, and a sample exactly
                            // at a section's end still belongs to that section.
                            while (time > currSectionEnd) {
                                currSectionIndex++;
                                if (currSectionIndex >= numSections) break;
                                currSection = sections.Get(currSectionIndex);
                                currSectionEnd = sections.getSectionEnd(table, currSectionIndex);
                                currSectionType = currSection.getType();
                                bFunc = currSection.getBaselineFunction(table, yColumn);
                                // Entering a non-MAIN section under acceptOnlyMains means its
                                // samples will be skipped, so a break is requested. Example: with
                                // MAIN 0..10, other 10..20 and MAIN 20..30, the point at 10 is
                                // kept and points 12 to 20 are skipped. When 22 is appended, the
                                // connection of the point at 10 is set false.
                                if (acceptOnlyMains && currSectionType != SectionType.MAIN) {
                                    foundAnyResult = true;
                                }
                            }
                            if (currSectionIndex >= numSections) break;
                            // Samples in a gap before the current section's start are dropped and
                            // also force a break.
                            if (time < currSection.getStart()) {
                                foundAnyResult = true;
                                continue;
                            }
                            if (acceptOnlyMains && currSectionType != SectionType.MAIN) {
                                continue;
                            }
                            double yOrg = yVector[i];
                            // A section without a baseline function for this column leaves y
                            // unchanged.
                            if (bFunc != null) {
                                double bVal = bFunc.evaluate(time);
                                yOrg -= bVal;
                            }

                            double timeAfterSubtract = time - timeSubtract;
                            resVectorX.Add(timeAfterSubtract);

                            resVectorY.Add(yOrg);
                            // Clears the connection flag of the previously kept point so the
                            // result does not connect across skipped samples.
                            if (foundAnyResult) {
                                if (resVectorConnections.Count > 0) {
                                    resVectorConnections[resVectorConnections.Count - 1] = false;
                                }
                                foundAnyResult = false;
                            }
                            resVectorConnections.Add(connections[i]);
                        }
                    }
                }

                return new RawCurveData(resVectorY.ToArray(), resVectorX.ToArray(), resVectorConnections.ToArray());
            }
        }

        /// <summary>
        /// Builds a new table holding the time column and a baseline-corrected copy of every other
        /// column of srcTable, using Range.Undefined and a zero time shift. The time column keeps
        /// the time type when the source column has it; otherwise it becomes a double column with
        /// the source unit and quantity.
        /// </summary>
        public static TableValue SubtractBaseline(TableValue srcTable, string timeColumnName, bool acceptOnlyMains) {
            TableValue table = new TableValue();
            using (table.lockNonRecursive(LockType.WRITE)) {

                string timeName = srcTable.getLocalizedName(timeColumnName);

                IDoubleVector timeVector;
                if (srcTable.getColumnTypeId(timeColumnName) == TableValue.TYPE_TIME) {
                    timeVector = table.addTimeColumn(timeColumnName, timeName);
                } else {
                    string timeUnit = srcTable.getColumnUnit(timeColumnName);
                    string timeQuant = srcTable.getColumnQuantity(timeColumnName);
                    timeVector = table.addDoubleColumn(timeColumnName, timeName, timeQuant, timeUnit);
                }
                IBoolVector connections = table.getConnectionColumn();

                string[] keys = srcTable.GetKeys(false);
                // firstTime stays false until the first data column has been processed, so time
                // and connection values are appended only once. Later columns reuse them, which
                // requires every column to yield the same number of kept samples.
                bool firstTime = false;
                for (int i = 0; i < keys.Length; i++) {
                    string key = keys[i];
                    if (key.Equals(timeColumnName)) continue;
                    string name = srcTable.getLocalizedName(key);
                    string unit = srcTable.getColumnUnit(key);
                    string quantity = srcTable.getColumnQuantity(key);

                    IDoubleVector yVector = table.addDoubleColumn(key, name, quantity, unit);

                    RawCurveData procData = GetBaselineCorrectedData(srcTable, key, timeColumnName,
                        Range.Undefined, 0, acceptOnlyMains);

                    bool updateTime = !firstTime;

                    for (int j = 0; j < procData.YData.Length; j++) {
                        // yValue takes the time sample and timeValue the corrected y sample, so
                        // the data column receives y values and the time column receives times.
                        double yValue = procData.TimeData[j];
                        double timeValue = procData.YData[j];
                        yVector.Add(timeValue);
                        if (updateTime) {
                            timeVector.Add(yValue);
                            connections.Add(procData.ConnectData[j]);
                        }
                    }
                    firstTime = true;
                }

                DataSet info = srcTable.getInfo();
                if (info != null) {
                    // Info is copied except for baselineDefinition, plots and sections, so the
                    // result no longer carries the baseline definition that HasBaseline looks for.
                    DataSet tableInfo = table.createInfo();

                    foreach (string key in info.getKeys()) {
                        if (key.Equals("baselineDefinition")
                                || key.Equals("plots") || key.Equals("sections")) continue;
                        Value value = info.getValue(key);
                        string localizedKey = info.getLocalizedName(key);
                        tableInfo.addValue(value, key, localizedKey);
                    }
                }
            }

            return table;
        }
    }
}
