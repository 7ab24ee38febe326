/*
 * Registers and builds an evaluator that subtracts offset + amplitude * exp((origin - coord) /
 * tau) from each value of a coordinate source. Creation methods store default parameters and the
 * source in a data set and hand it to TableCalculator. Configuration methods edit that data set
 * afterwards. CreateEvaluator reads the parameters back, resolves a missing coordinate origin from
 * the column provider, and wraps the source evaluator in ExpOffsetEvaluator.
 */
using System;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra.Implementations {
    public class ExpOffsetFactory : IEvaluatorFactory {
        #region IEvaluatorFactory Members

        public static readonly string KeyEvaluator = "expOffset";

        /// <summary>
        /// An emptyOverride flag set to true bypasses every parameter and returns the shared empty
        /// evaluator. The reciprocal of tau is precomputed, so the default tau of infinity gives 0
        /// and a constant term of offset + amplitude.
        /// </summary>
        IManufacturedRowEvaluator IEvaluatorFactory.CreateEvaluator(IColumnProvider columnProvider, DataSet dataset) {
            if (dataset.isDefined("emptyOverride") && dataset.getRawBoolean("emptyOverride")) {
                return EmptyR2Evaluator.Instance;
            }

            double offset = dataset.getRawFloat("offset");
            double amplitude = dataset.getRawFloat("amplitude");
            double tau = dataset.getRawFloat("tau");
            double ooTau = 1 / tau;

            double? coordOrigin = CDouble.ToNullable(dataset.getFloat("coordOrigin"));
            TableSourcePair source = TableSourcePair.GetCoordSource(dataset, "source");
            // A stored origin takes precedence; only a null one is looked up from the source, and
            // the result can still be null.
            double? referenceOrigin = coordOrigin;
            if (referenceOrigin == null) {
                referenceOrigin = columnProvider.GetCoordOrigin(source);
            }

            IR2Evaluator sourceEvaluator = columnProvider.CreateCoordSourceEvaluator(source);

            return new ExpOffsetEvaluator(sourceEvaluator, offset, amplitude, ooTau, referenceOrigin);
        }

        #endregion

        /// <summary>
        /// Makes this factory available to EvaluatorFactoryManager under the key expOffset.
        /// </summary>
        internal static void Register() {
            EvaluatorFactoryManager.Instance.RegisterFactory(KeyEvaluator, new ExpOffsetFactory());
        }

        #region Creation methods

        /// <summary>
        /// Zero offset and amplitude with infinite tau subtract exactly 0, so the result matches
        /// the source values until it is configured. The null origin defers to the source's own
        /// origin. Column info is taken from the referenced source table, and the cast fails if
        /// that value is not a TableValue.
        /// </summary>
        public static void InitializeExpOffset(TableValue table, ExternalValue refSourceTable, string keyDataColumn, string keyCoordColumn, bool subtractBaseline) {
            DataSet evaluatorData = new DataSet();
            evaluatorData.setFloat("offset", 0);
            evaluatorData.setFloat("amplitude", 0);
            evaluatorData.setFloat("tau", double.PositiveInfinity);
            evaluatorData.setFloat("coordOrigin", null);

            TableSourcePair.SetCoordSource(evaluatorData, "source", refSourceTable, keyCoordColumn, keyDataColumn, subtractBaseline);

            TableValue sourceTable = (TableValue)refSourceTable.GetReferencedValue(false);
            TableCalculator.ColumnInfo refYInfo = TableCalculator.ColumnInfo.Extract(sourceTable, keyDataColumn);
            TableCalculator.ColumnInfo refCoordInfo = TableCalculator.ColumnInfo.Extract(sourceTable, keyCoordColumn);

            TableCalculator.InitializeTable(table, KeyEvaluator, evaluatorData, refYInfo, refCoordInfo);
        }

        /// <summary>
        /// Accepts a pair only when coordinates and values come from the same table, because a
        /// single source table is stored.
        /// </summary>
        public static void InitializeExpOffset(TableValue table, TableSourcePair source) {
            if (source.CoordSource.Table != source.ValueSource.Table) {
                throw new ArgumentException("Coordinate- and Value-table must be the same");
            }
            InitializeExpOffset(table, source.CoordSource.Table, source.ValueSource.KeyColumn, source.CoordSource.KeyColumn, source.SubtractBaseline);
        }

        public static TableValue CreateExpOffset(ExternalValue sourceTable, string keyDataColumn, string keyCoordColumn, bool subtractBaseline) {
            TableValue table = new TableValue();
            InitializeExpOffset(table, sourceTable, keyDataColumn, keyCoordColumn, subtractBaseline);
            return table;
        }

        public static TableValue CreateExpOffset(TableSourcePair source) {
            if (source.CoordSource.Table != source.ValueSource.Table) {
                throw new ArgumentException("Coordinate- and Value-table must be the same");
            }
            return CreateExpOffset(source.CoordSource.Table, source.ValueSource.KeyColumn, source.CoordSource.KeyColumn, source.SubtractBaseline);
        }
        #endregion

        #region Configuration methods
        /// <summary>
        /// The setters only edit the stored parameter data set. A built ExpOffsetEvaluator keeps
        /// its own readonly copies, so new values appear only in evaluators created afterwards.
        /// </summary>
        public static void SetOffset(DataSet evaluatorData, double offset) {
            evaluatorData.setFloat("offset", offset);
        }
        public static void SetOffset(TableValue table, double offset) {
            DataSet evaluatorData = TableCalculator.GetEvaluatorData(table);
            SetOffset(evaluatorData, offset);
        }
        public static void SetAmplitude(DataSet evaluatorData, double amplitude) {
            evaluatorData.setFloat("amplitude", amplitude);
        }
        public static void SetAmplitude(TableValue table, double amplitude) {
            DataSet evaluatorData = TableCalculator.GetEvaluatorData(table);
            SetAmplitude(evaluatorData, amplitude);
        }
        public static void SetTimeConstant(DataSet evaluatorData, double tau) {
            evaluatorData.setFloat("tau", tau);
        }
        public static void SetTimeConstant(TableValue table, double tau) {
            DataSet evaluatorData = TableCalculator.GetEvaluatorData(table);
            SetTimeConstant(evaluatorData, tau);
        }
        /// <summary>
        /// Null is stored through CDouble.FromNullable and read back with CDouble.ToNullable in
        /// CreateEvaluator.
        /// </summary>
        public static void SetCoordOrigin(DataSet evaluatorData, double? coordOrigin) {
            evaluatorData.setFloat("coordOrigin", CDouble.FromNullable(coordOrigin));
        }
        public static void SetCoordOrigin(TableValue table, double? coordOrigin) {
            DataSet evaluatorData = TableCalculator.GetEvaluatorData(table);
            SetCoordOrigin(evaluatorData, coordOrigin);
        }
        #endregion

        #region Nested type: ExpOffsetEvaluator
        /// <summary>
        /// Transforms the source row by row on access; coordinates and connection flags pass
        /// through unchanged.
        /// </summary>
        private class ExpOffsetEvaluator : IManufacturedR2Evaluator {
            private readonly double m_amplitude;
            private readonly double? m_coordOrigin;
            private readonly double m_offset;
            private readonly double m_ooTau;
            readonly IR2Evaluator m_sourceEvaluator;

            internal ExpOffsetEvaluator(IR2Evaluator sourceEvaluator, double offset, double amplitude, double ooTau, double? coordOrigin) {
                m_sourceEvaluator = sourceEvaluator;
                m_offset = offset;
                m_amplitude = amplitude;
                m_ooTau = ooTau;
                m_coordOrigin = coordOrigin;
            }

            #region IR2Evaluator Member

            public int Count {
                // Without an origin it reports zero rows, because the indexer needs the origin
                // value.
                get { return m_coordOrigin == null ? 0 : m_sourceEvaluator.Count; }
            }

            public R2Eval this[int index] {
                get {
                    R2Eval srcEval = m_sourceEvaluator[index];
                    // Example: offset 1, amplitude 2, tau 10, origin 0 and coordinate 10 give 1 +
                    // 2 * exp(-1), about 1.74, so a value of 5 becomes about 3.26.
                    double expValue = m_offset + m_amplitude * Math.Exp((m_coordOrigin.Value - srcEval.Coord) * m_ooTau);
                    return new R2Eval(srcEval.Value - expValue, srcEval.Coord, srcEval.ConnectWithNext);
                }
            }
            public EvaluatorModificationConsequence HandleSourceModified(SourceModificationType sourceModType) {
                // If the coordinate origin is not defined the evaluator should not be valid - don't do anything.
                if (m_coordOrigin == null) {
                    return EvaluatorModificationConsequence.Recreate;
                }
                // With an origin present, the consequence depends only on the kind of source
                // modification.
                return SourceConsequenceUtil.GetLocalFnConseqeuence(sourceModType);
            }

            #endregion
        }
        #endregion
    }
}
