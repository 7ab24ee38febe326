/*
 * Decides whether a table depends on a given root table, either directly or through other tables.
 * DetectCycle starts a depth-first walk at the child table. RecurseTableChild fetches each table's
 * evaluator data set from TableCalculator. RecurseValue passes data sets, vectors, external
 * references and tables to the matching walker. One doneValues dictionary is shared by the whole
 * walk, so a value already seen is skipped instead of walked again.
 */
using GaltaVan.Util;
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra {
    /// <summary>
    /// A class that provides methods to detect dependency cycles among tables. 
    /// A table references another table, when it uses the other table in its expression.
    /// </summary>
    public class CycleDetector {
        private static bool RecurseDataSet(TableValue root, DataSet dataset, ReferenceDictionary<Value, bool> doneValues) {
            string[] keys = dataset.getKeys();
            for (int i = 0; i < keys.Length; i++) {
                Value value = dataset.getValue(keys[i]);
                if (RecurseValue(root, value, doneValues))
                    return true;
            }
            return false;
        }

        private static bool RecurseVector(TableValue root, VectorValue vector, ReferenceDictionary<Value, bool> doneValues) {
            for (int i = 0; i < vector.Count; i++) {
                Value elementValue = vector[i];
                if (RecurseValue(root, elementValue, doneValues))
                    return true;
            }
            return false;
        }

        private static bool RecurseValue(TableValue root, Value value, ReferenceDictionary<Value, bool> doneValues) {
            if (doneValues.ContainsKey(value)) {
                return false;
            }
            // Tables are not recorded here because RecurseTableChild records them itself.
            // Recording one first would make RecurseTableChild treat it as done and skip its
            // evaluator data.
            if (!(value is TableValue))
                doneValues.Add(value, true);

            if (value is DataSet) {
                return RecurseDataSet(root, (DataSet)value, doneValues);
            }
            if (value is VectorValue) {
                return RecurseVector(root, (VectorValue)value, doneValues);
            }
            if (value is ExternalValue) {
                ExternalValue externalValue = (ExternalValue)value;
                // An external value counts only when it resolves to a table; any other target ends
                // this branch with no cycle.
                Value referencedValue = externalValue.GetReferencedValue(false);
                if (referencedValue is TableValue) {
                    TableValue referencedTable = (TableValue)referencedValue;
                    return RecurseTableChild(root, referencedTable, doneValues);
                }
                return false;
            }
            if (value is TableValue) {
                TableValue tvChild = (TableValue)value;
                return RecurseTableChild(root, tvChild, doneValues);
            }
            return false;
        }

        private static bool RecurseTableChild(TableValue root, TableValue child, ReferenceDictionary<Value, bool> doneValues) {
            // Meeting the root again by reference means the root depends on itself, so a cycle is
            // reported.
            if (child == root)
                return true;

            if (doneValues.ContainsKey(child))
                return false;

            doneValues.Add(child, true);

            DataSet evalData = TableCalculator.GetEvaluatorData(child);
            // A table without evaluator data references nothing further, so this branch ends with
            // no cycle.
            if (evalData == null)
                return false;

            return RecurseValue(root, evalData, doneValues);
        }

        public static bool DetectCycle(TableValue root, TableValue child) {
            ReferenceDictionary<Value, bool> doneValues = new ReferenceDictionary<Value, bool>();
            return RecurseTableChild(root, child, doneValues);
        }
    }
}
