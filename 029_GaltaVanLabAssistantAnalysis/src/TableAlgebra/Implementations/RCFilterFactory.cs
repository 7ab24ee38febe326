using GaltaVan;
using GaltaVan.Util;
using GaltaVan.Rtc;
using GaltaVan.DataSets;
using GaltaVan.Util.StdMath;
using GaltaVan.Util.Physics.Units;
using GaltaVan.LabAssistant.Util.Filter;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra.Implementations
{
	/// <summary>
	/// Class that binds the RC filter to the table algebra framework.
	/// </summary>
	public class RCFilterFactory : IEvaluatorFactory
	{
		/// <summary>
		/// Zero-arg constructor.
		/// </summary>
		public RCFilterFactory() {}

		/// <summary>
		/// Called by the evaluator framework to create a new RCFilterEvaluator object.
		/// </summary>
		IManufacturedRowEvaluator IEvaluatorFactory.CreateEvaluator(IColumnProvider columnProvider, DataSet dataset)
		{
            // The time constant is read once here, so a change made through SetTimeConstant only
            // takes effect for evaluators created after it.
            double timeConstant = dataset.getRawFloat("timeConstant");

            // Set up timeSourceEvaluator:
            TableSourcePair timeSource = TableSourcePair.GetCoordSource(dataset, "source");
            IR2Evaluator timeSourceEvaluator =
                columnProvider.CreateCoordSourceEvaluator(timeSource);

			// Create Evaluator with the time sources
			return new RCFilterEvaluator(timeSourceEvaluator, timeConstant);
		}
		
		internal static void Register()
		{
			EvaluatorFactoryManager.Instance.RegisterFactory(KeyEvaluator, new RCFilterFactory());
		}

		/// <summary>
		/// Binds an RC filter evaluator to given Table value. The data column of the
		/// referenced source table is filtered along its coordinate column.
		/// </summary>
		public static void InitializeRCFilter(TableValue table, ExternalValue refSourceTable,
            string keyDataColumn, string keyCoordColumn, bool subtractBaseline)
		{
            // use a dataset to store params related to TableSourcePair class of functions
            DataSet evaluatorData = new DataSet();

			// Starts at zero; callers are expected to set the real value through SetTimeConstant.
			evaluatorData.setFloat("timeConstant", (DoubleEx)0e0);
            TableSourcePair.SetCoordSource(evaluatorData, "source", refSourceTable,
                keyCoordColumn, keyDataColumn, subtractBaseline);

            TableValue coordTable = (TableValue)refSourceTable.GetReferencedValue(false);
            TableCalculator.ColumnInfo referenceColumnInfo = TableCalculator.ColumnInfo.Extract(coordTable, keyDataColumn);
            TableCalculator.ColumnInfo coordColumnInfo = TableCalculator.ColumnInfo.Extract(coordTable, keyCoordColumn);

			// The data column info comes before the coordinate column info; the order matches the
			// InitializeTable parameters.
			TableCalculator.InitializeTable(table, KeyEvaluator, evaluatorData, referenceColumnInfo, coordColumnInfo);
		}

		/// <summary>
		/// Returns a new table bound to the filter, with the time constant still zero.
		/// </summary>
		public static TableValue CreateRCFilter(ExternalValue sourceTable,
            string keyDataColumn, string keyCoordColumn, bool subtractBaseline)
		{
			TableValue table = new TableValue();
            InitializeRCFilter(table, sourceTable, keyDataColumn, keyCoordColumn, subtractBaseline);
			return table;
		}

        public static void SetTimeConstant(DataSet evaluatorData, double timeConstant)
        {
            evaluatorData.setFloat("timeConstant", (DoubleEx)timeConstant);
        }

        /// <summary>
        /// Writes into the evaluator data already stored on the table, so the table must have been
        /// set up by InitializeRCFilter first.
        /// </summary>
        public static void SetTimeConstant(TableValue table, double timeConstant)
        {
            DataSet evaluatorData = TableCalculator.GetEvaluatorData(table);
            SetTimeConstant(evaluatorData, timeConstant);
        }
        
		private static readonly string KeyEvaluator = "rcFilter";

		/// <summary>
		/// Filters rows strictly in order, because each output depends on the filter state left by
		/// the previous row.
		/// </summary>
		private class RCFilterEvaluator : SequentialReadR2Evaluator
		{
			private readonly IR2Evaluator m_sourceEvaluator;
			private readonly double m_timeConstant;
            private RCFilter m_rcFilter;
			
			internal RCFilterEvaluator(IR2Evaluator sourceEvaluator, double timeConstant)
			{
				m_sourceEvaluator = sourceEvaluator;
				m_timeConstant = timeConstant;
				m_rcFilter = new RCFilter(m_timeConstant);
			}
			
			/// <summary>
			/// Number of entries is simply the same as the source evaluator.
			/// </summary>
			public override int Count
			{
				get
				{
					return m_sourceEvaluator.Count;
				}
			}

            /// <summary>
            /// Called before evaluating from index 0, so a restarted sequence does not carry filter
            /// state from an earlier pass.
            /// </summary>
            protected override void InitializeSequence()
			{
				m_rcFilter.resetFilter();
			}
			
			/// <summary>
			/// Uses the incremental filter update to avoid re-filtering the whole thing.
			/// </summary>
			protected override R2Eval Evaluate(int index)
			{
				// Despite the name, this is simply the source row at this index.
				R2Eval max = m_sourceEvaluator[index];
                double rcData = m_rcFilter.filterAbsolute(max.Value, max.Coord);
                // A row that does not connect to the next ends a segment, so the filter is reset
                // after it and the next segment starts fresh rather than being pulled toward
                // values across the gap.
                if (!max.ConnectWithNext)
                {
                    m_rcFilter.resetFilter();
                }
                // The coordinate and connection flag are passed through unchanged; only the value
                // is filtered.
                return new R2Eval(rcData, max.Coord, max.ConnectWithNext);
			}
		}
	}
}
