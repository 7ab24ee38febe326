/*
 * Builds and evaluates tables whose data column is a weighted sum of columns from other tables.
 * The static Initialize and Create methods turn a list of LinearTerm values into a DataSet of
 * operands, each a source reference plus a weight. They hand that DataSet to TableCalculator under
 * the key "linCombo", and Register makes this class the factory for that key. CreateEvaluator
 * later reads the same DataSet back into an evaluator. Without coordinate columns the sum is taken
 * row by row; with them, an interleaved row evaluator first merges the sources onto a common
 * coordinate axis and the sum is taken there.
 */
using System;

using GaltaVan.Diagnostics;
using GaltaVan.LabAssistant.Data;
using GaltaVan.DataSets;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra.Implementations
{
    public class LinearComboFactory : IEvaluatorFactory
    {
        /// <summary>
        /// Reads back the DataSet written by InitializeLinearCombination, so the field names
        /// "combinationType", "operands", "source" and "weight" must match the ones written there.
        /// Any combination type outside the three handled cases throws.
        /// </summary>
        public IManufacturedRowEvaluator CreateEvaluator(IColumnProvider columnProvider, DataSet dataset)
        {
            CombinationType combinationType = (CombinationType) dataset.getRawInteger("combinationType");
            VectorValue operands = dataset.getVector("operands");
            int nOperand = operands.Count;

            switch (combinationType)
            {
                case CombinationType.Index:
                    {
                        // In index mode each operand becomes its own column evaluator, and
                        // weights[i] pairs with sourceEvaluators[i] by position.
                        IColumn[] sourceEvaluators = new IColumn[nOperand];
                        Double[] weights = new Double[nOperand];
                        for (Int32 i = 0; i < nOperand; i++)
                        {
                            DataSet operand = (DataSet)operands[i];
                            TableSource source = TableSource.GetSource(operand, "source");
                            sourceEvaluators[i] = columnProvider.CreateColumnEvaluator(source);
                            weights[i] = operand.getRawFloat("weight");
                        }
                        return new LinearComboIndexEvaluator(sourceEvaluators, weights);
                    }
                case CombinationType.Relative:
                case CombinationType.Absolute:
                    {
                        // minInterval comes from the DataSet, where InitializeLinearCombination
                        // writes it as null. maxInterval is null here, so no upper bound on the
                        // coordinate step is passed on.
                        Double? minInterval = dataset.GetFloat("minInterval").ToNullable();
                        Double? maxInterval = null;

                        TableSourcePair[] sources = new TableSourcePair[nOperand];
                        Double[] weights = new Double[nOperand];
                        for (Int32 i = 0; i < nOperand; i++)
                        {
                            DataSet operand = (DataSet)operands[i];
                            sources[i] = TableSourcePair.GetCoordSource(operand, "source");
                            weights[i] = operand.getRawFloat("weight");
                        }
                        // Absolute mode asks the interleaved evaluator to subtract baselines;
                        // Relative passes false.
                        Boolean subtractBaseline = combinationType == CombinationType.Absolute;
                        IRNEvaluator sourceEvaluator = columnProvider.CreateInterleavedRowEvaluator(sources, subtractBaseline, minInterval, maxInterval);
                        return new LinearComboCoordEvaluator(sourceEvaluator, weights);
                    }
                default:
                    throw new Exception("Malformed input");
            }
        }

        public static readonly String KeyEvaluator = "linCombo";

        internal static void Register()
        {
            EvaluatorFactoryManager.Instance.RegisterFactory(KeyEvaluator, new LinearComboFactory());
        }

        /// <summary>
        /// Returns true when every term names a coordinate column, false when none does, and null
        /// when they are mixed. For an empty array both flags stay false and the result is null,
        /// which is why the caller checks the length first.
        /// </summary>
        private static Boolean? HaveCoordColumns(LinearTerm[] terms)
        {
            Boolean anyWithCoord = false;
            Boolean anyWithoutCoord = false;
            for (Int32 i = 0; i < terms.Length; i++)
            {
                LinearTerm term = terms[i];
                if (term.KeyCoordColumn != null)
                {
                    anyWithCoord = true;
                }
                else
                {
                    anyWithoutCoord = true;
                }
            }
            if (anyWithCoord == anyWithoutCoord)
            {
                return null;
            }
            return anyWithCoord;
        }

        /// <summary>
        /// Validates the terms, picks the combination type and writes the operand DataSet into
        /// table. Coordinate mode is chosen only by a non-null coordColumnInfo. The terms must
        /// agree with it: all of them or none of them set KeyCoordColumn, otherwise
        /// ArgumentException. An empty terms array skips the checks and yields an empty operand
        /// list.
        /// </summary>
        public static void InitializeLinearCombination(TableValue table, TableCalculator.ColumnInfo dataColumnInfo, TableCalculator.ColumnInfo coordColumnInfo, LinearTerm[] terms)
        {
            Boolean isCoordBased = coordColumnInfo != null;
            if (terms.Length > 0)
            {
                Boolean? haveCoordColumns = HaveCoordColumns(terms);
                if (!haveCoordColumns.HasValue)
                {
                    throw new ArgumentException("Either all or no sources must specify coordinate columns");
                }
                if (haveCoordColumns.Value != isCoordBased)
                {
                    throw new ArgumentException("Coordinate column info must be supplied when creating a coordinate based linear combination");
                }
            }

            CombinationType combinationType;
            if (isCoordBased)
            {
                // A coordinate column keyed as the default time column selects Absolute, and any
                // other key selects Relative; CreateEvaluator turns Absolute into baseline
                // subtraction.
                if (coordColumnInfo.Key == TableCalculator.DefaultKeyColumnTime)
                {
                    combinationType = CombinationType.Absolute;
                }
                else
                {
                    combinationType = CombinationType.Relative;
                }
            }
            else
            {
                combinationType = CombinationType.Index;
            }

            DataSet dataset = new DataSet();
            dataset.setInteger("combinationType", (Int32) combinationType);
            VectorValue operands = new VectorValue();
            dataset.addValue(operands, "operands");
            for (Int32 i = 0; i < terms.Length; i++)
            {
                LinearTerm term = terms[i];
                DataSet operand = new DataSet();
                Value source;
                if (combinationType == CombinationType.Index)
                {
                    // Index sources record only the table and the data column. Coordinate sources
                    // also carry the coordinate column and the term's own SubtractBaseline flag.
                    source = TableSource.CreateSource(term.RefTable, term.KeyDataColumn);
                }
                else
                {
                    source = TableSourcePair.CreateCoordSource(term.RefTable, term.KeyCoordColumn, term.KeyDataColumn, term.SubtractBaseline);
                }
                operand.addValue(source, "source");
                operand.setFloat("weight", (DoubleEx) term.Weight);
                operands.Add(operand);
            }

            switch (combinationType)
            {
                case CombinationType.Relative:
                case CombinationType.Absolute:
                    // Only the coordinate modes get a minInterval entry, stored as null, which
                    // CreateEvaluator reads back as no minimum step.
                    dataset.setFloat("minInterval", null);
                    break;
                case CombinationType.Index:
                    break;
            }
            TableCalculator.InitializeTable(table, KeyEvaluator, dataset, dataColumnInfo, coordColumnInfo);
        }

        /// <summary>
        /// Two-term convenience overload in which both terms share the same subtractBaslines flag.
        /// Passing a null coordColumnInfo while giving coordinate column keys fails the consistency
        /// check and throws.
        /// </summary>
        public static void InitializeLinearCombination(TableValue table, TableCalculator.ColumnInfo dataColumnInfo, TableCalculator.ColumnInfo coordColumnInfo,
            ExternalValue refSourceTable1, Double weight1, String keyDataColumn1, String keyCoordColumn1,
            ExternalValue refSourceTable2, Double weight2, String keyDataColumn2, String keyCoordColumn2,
            Boolean subtractBaslines)
        {
            LinearTerm term1 = new LinearTerm(refSourceTable1, weight1, keyDataColumn1, keyCoordColumn1, subtractBaslines);
            LinearTerm term2 = new LinearTerm(refSourceTable2, weight2, keyDataColumn2, keyCoordColumn2, subtractBaslines);
            InitializeLinearCombination(table, dataColumnInfo, coordColumnInfo, new LinearTerm[] { term1, term2 });
        }

        /// <summary>
        /// Two-term index overload: the terms are built without coordinate columns and
        /// coordColumnInfo is null, so the combination is always Index mode.
        /// </summary>
        public static void InitializeLinearCombination(TableValue table, TableCalculator.ColumnInfo dataColumnInfo,
            ExternalValue refSourceTable1, Double weight1, String keyDataColumn1,
            ExternalValue refSourceTable2, Double weight2, String keyDataColumn2,
            Boolean subtractBaselines)
        {
            LinearTerm term1 = new LinearTerm(refSourceTable1, weight1, keyDataColumn1, subtractBaselines);
            LinearTerm term2 = new LinearTerm(refSourceTable2, weight2, keyDataColumn2, subtractBaselines);
            InitializeLinearCombination(table, dataColumnInfo, null, new LinearTerm[] { term1, term2 });
        }

        /// <summary>
        /// Creates a fresh TableValue and initializes it in place; the overloads below differ only
        /// in how the terms are supplied.
        /// </summary>
        public static TableValue CreateLinearCombination(TableCalculator.ColumnInfo dataColumnInfo, TableCalculator.ColumnInfo coordColumnInfo, LinearTerm[] terms)
        {
            TableValue table = new TableValue();
            InitializeLinearCombination(table, dataColumnInfo, coordColumnInfo, terms);
            return table;
        }

        public static TableValue CreateLinearCombination(TableCalculator.ColumnInfo dataColumnInfo, TableCalculator.ColumnInfo coordColumnInfo,
            ExternalValue refSourceTable1, Double weight1, String keyDataColumn1, String keyCoordColumn1,
            ExternalValue refSourceTable2, Double weight2, String keyDataColumn2, String keyCoordColumn2,
            Boolean subtractBaselines)
        {
            TableValue table = new TableValue();
            InitializeLinearCombination(table, dataColumnInfo, coordColumnInfo,
                refSourceTable1, weight1, keyDataColumn1, keyCoordColumn1,
                refSourceTable2, weight2, keyDataColumn2, keyCoordColumn2,
                subtractBaselines);
            return table;
        }

        public static TableValue CreateLinearCombination(TableCalculator.ColumnInfo dataColumnInfo,
            ExternalValue refSourceTable1, Double weight1, String keyDataColumn1,
            ExternalValue refSourceTable2, Double weight2, String keyDataColumn2,
            Boolean subtractBaselines)
        {
            TableValue table = new TableValue();
            InitializeLinearCombination(table, dataColumnInfo,
                refSourceTable1, weight1, keyDataColumn1,
                refSourceTable2, weight2, keyDataColumn2,
                subtractBaselines);
            return table;
        }

        /// <summary>
        /// Row-by-row weighted sum of source columns, where row i of the result uses row i of every
        /// source.
        /// </summary>
        private class LinearComboIndexEvaluator : IManufacturedR1Evaluator
        {
            private IColumn[] m_sourceEvaluators;
            private Double[] m_weights;

            internal LinearComboIndexEvaluator(IColumn[] sourceEvaluators, Double[] weights)
            {
                m_sourceEvaluators = sourceEvaluators;
                m_weights = weights;                
            }

            public Int32 Count
            {
                get
                {
                    // With no sources the table is empty. Otherwise its length is that of the
                    // shortest source, so every row index is valid in every source.
                    if (m_sourceEvaluators.Length == 0)
                    {
                        return 0;
                    }
                    Int32 retv = m_sourceEvaluators[0].Count;
                    for (Int32 i = 1; i < m_sourceEvaluators.Length; i++)
                    {
                        retv = Math.Min(retv, m_sourceEvaluators[i].Count);
                    }

                    return retv;
                }
            }

            public R1Eval this[Int32 index]
            {
                get
                {
                    // Sums value times weight over all sources, and the row connects to the next
                    // only if every source row does. Example: weights 2 and -1 with source values
                    // 3 and 4 give 2*3 - 4 = 2.
                    Double sumValue = 0.0;
                    Boolean connectWithNext = true;
                    for (Int32 i = 0; i < m_weights.Length; i++)
                    {
                        IColumn sourceCol = m_sourceEvaluators[i];
                        R1Eval sourceValue = sourceCol[index];

                        connectWithNext &= sourceValue.ConnectWithNext;

                        sumValue += sourceValue.Value * m_weights[i];
                    }
                    return new R1Eval(sumValue, connectWithNext);
                }
            }

            public EvaluatorModificationConsequence HandleSourceModified(SourceModificationType sourceModType)
            {
                return SourceConsequenceUtil.GetLocalFnConseqeuence(sourceModType);
            }
        }

        /// <summary>
        /// Weighted sum over an interleaved evaluator whose rows hold one value per source at a
        /// shared coordinate; the row count is the interleaved row count.
        /// </summary>
        private class LinearComboCoordEvaluator : IManufacturedR2Evaluator
        {
            private IRNEvaluator m_interleavedSourceEvaluator;
            private Double[] m_weights;

            internal LinearComboCoordEvaluator(IRNEvaluator interleavedSourceEvaluator, Double[] weights)
            {
                m_interleavedSourceEvaluator = interleavedSourceEvaluator;
                m_weights = weights;                
            }

            public Int32 Count
            {
                get { return m_interleavedSourceEvaluator.Count; }
            }

            public R2Eval this[Int32 index]
            {
                get
                {
                    // The interleaved row is disposed when the sum is done, so the result keeps
                    // only plain values copied out of it.
                    using (RNEval interleaved = m_interleavedSourceEvaluator[index])
                    {
                        Double retv = 0.0;
                        for (Int32 i = 0; i < m_weights.Length; i++)
                        {
                            // interleaved[i] is source i's value at this row's coordinate and
                            // matches weights[i] by position.
                            Double sourceValue = interleaved[i];
                            retv += m_weights[i] * sourceValue;
                        }

                        return new R2Eval(retv, interleaved.Coord.Value, interleaved.ConnectWithNext);
                    }
                }
            }

            public EvaluatorModificationConsequence HandleSourceModified(SourceModificationType sourceModType)
            {
                return SourceConsequenceUtil.GetMergedLocalFnConseqeuence(sourceModType);
            }
        }
    }
}
