/*
 * Builds and updates calculated tables whose rows are a source column's points with every
 * coordinate moved by a fixed amount. Each table's settings live in a DataSet holding an integer
 * "type", the "coordShift" and "coordOrigin" floats and a "source" column pair. CreateEvaluator
 * reads these settings back and wraps the source evaluator in CoordShiftEvaluator, which subtracts
 * the chosen amount from each coordinate. InitializeShift and CreateShift set a table up in Shift
 * mode with a zero shift. SetShift and SetOrigin store a new amount under a write lock and switch
 * the type, rebuilding the column descriptions only when the type actually changes.
 */
using System;
using GaltaVan.DataSets;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra.Implementations
{
    public class CoordShiftFactory : IEvaluatorFactory
    {
        /// <summary>
        /// Register installs the factory under this key, and InitializeShift and SetType pass it to
        /// TableCalculator.InitializeTable, which ties the table to this factory.
        /// </summary>
        public static readonly string KeyEvaluator = "shift";

        public IManufacturedRowEvaluator CreateEvaluator(IColumnProvider columnProvider, DataSet dataset)
        {
            double coordShift;
            // Both types feed one evaluator that subtracts the amount from each coordinate. In
            // Relocation the stored origin becomes coordinate zero: an origin of 5 maps a source
            // coordinate of 7 to 2. Any other stored integer throws.
            CoordShiftType positionShiftType = (CoordShiftType) dataset.getRawInteger("type");
            switch (positionShiftType)
            {
                case CoordShiftType.Shift:
                    coordShift = dataset.getRawFloat("coordShift");
                    break;
                case CoordShiftType.Relocation:
                    coordShift = dataset.getRawFloat("coordOrigin");
                    break;
                default:
                    throw new Exception("Invalid shift type");
            }

            TableSourcePair coordSourcePair = TableSourcePair.GetCoordSource(dataset, "source");
            IR2Evaluator sourceEvaluator = columnProvider.CreateCoordSourceEvaluator(coordSourcePair);
            CoordShiftEvaluator result = new CoordShiftEvaluator(sourceEvaluator, coordShift);

            return result;
        }

        internal static void Register()
        {
            EvaluatorFactoryManager.Instance.RegisterFactory(KeyEvaluator, new CoordShiftFactory());
        }

         /// <summary>
         /// Holds the value and coordinate column descriptions chosen for the destination table, so
         /// PickDestinationColumnInfo can return both together.
         /// </summary>
         private class ColumnInfoPair
        {
            internal readonly TableCalculator.ColumnInfo ValueColumnInfo;
            internal readonly TableCalculator.ColumnInfo CoordColumnInfo;

            internal ColumnInfoPair(TableCalculator.ColumnInfo valueColumnInfo, TableCalculator.ColumnInfo coordColumnInfo)
            {
                ValueColumnInfo = valueColumnInfo;
                CoordColumnInfo = coordColumnInfo;
            }
        }

        /// <summary>
        /// Starts from the source table's own column descriptions. Only a Relocation of a column
        /// keyed "time" replaces them: the coordinate becomes a default-keyed "Time" column in s,
        /// and the data column gets the default data key but keeps its name, quantity and unit.
        /// </summary>
        private static ColumnInfoPair PickDestinationColumnInfo(CoordShiftType type, 
			ExternalValue refSourceTable,
            string keyDataColumn, string keyCoordColumn)
        {
            // The cast throws if the referenced value is not a TableValue.
            var refTable = (TableValue) refSourceTable.GetReferencedValue(false);
            TableCalculator.ColumnInfo dataColumnInfo = TableCalculator.ColumnInfo.Extract(refTable, keyDataColumn);
            TableCalculator.ColumnInfo coordColumnInfo = TableCalculator.ColumnInfo.Extract(refTable, keyCoordColumn);

            if (type == CoordShiftType.Relocation && coordColumnInfo.Key == "time")
            {
                coordColumnInfo = new TableCalculator.ColumnInfo(TableCalculator.DefaultKeyColumnCoord, "Time", "Time", "s");

                dataColumnInfo = new TableCalculator.ColumnInfo(TableCalculator.DefaultKeyColumnData, dataColumnInfo.LocName, dataColumnInfo.Quantity, dataColumnInfo.Unit);
            }

            return new ColumnInfoPair(dataColumnInfo, coordColumnInfo);
        }

        public static void InitializeShift(TableValue table, ExternalValue refSourceTable,
            string keyDataColumn, string keyCoordColumn, bool subtractBaseline)
        {
            var dataset = new DataSet();
            dataset.setInteger("type", (int)CoordShiftType.Shift);
            dataset.setFloat("coordShift", (DoubleEx)0.0);
            // The origin stays null until SetOrigin stores one; CreateEvaluator reads it only in
            // Relocation mode.
            dataset.setFloat("coordOrigin", null);

            TableSourcePair.SetCoordSource(dataset, "source", refSourceTable, keyCoordColumn, keyDataColumn, subtractBaseline);

            // Shift mode is passed here, so the destination keeps the source table's column
            // descriptions unchanged.
            ColumnInfoPair colInfo = PickDestinationColumnInfo(CoordShiftType.Shift, refSourceTable, keyDataColumn, keyCoordColumn);
            
            TableCalculator.InitializeTable(table, KeyEvaluator, dataset, colInfo.ValueColumnInfo, colInfo.CoordColumnInfo);
        }

        public static TableValue CreateShift(ExternalValue sourceTable,
            string keyDataColumn, string keyCoordColumn, bool subtractBaseline)
        {
            var table = new TableValue();
        	InitializeShift(table, sourceTable, keyDataColumn, keyCoordColumn, subtractBaseline);
        	return table;
        }

		/// <summary>
		/// Returns false when the stored type already equals the requested one. This lets SetType
		/// skip rebuilding the table.
		/// </summary>
		private static bool SetTypeValue(DataSet evaluatorData, CoordShiftType type)
		{
			CoordShiftType currentType = (CoordShiftType) evaluatorData.getRawInteger("type");
			if (currentType == type)
				return false;

			evaluatorData.setInteger("type", (int) type);
			return true;
		}

		/// <summary>
		/// After a real type change, re-reads the source pair from the stored settings and
		/// reinitialises the table with the same DataSet. This is needed because a time-coordinate
		/// Relocation uses different destination columns than a Shift. SetShift and SetOrigin call
		/// it while holding the write lock.
		/// </summary>
		private static void SetType(TableValue table, CoordShiftType type)
		{
			DataSet evaluatorData = TableCalculator.GetEvaluatorData(table);
			if (!SetTypeValue(evaluatorData, type))
				return;

			TableSourcePair sourcePair = TableSourcePair.GetCoordSource(evaluatorData, "source");
			ColumnInfoPair colInfo = PickDestinationColumnInfo(type, sourcePair.CoordSource.Table,
			                                                   sourcePair.ValueSource.KeyColumn,
			                                                   sourcePair.CoordSource.KeyColumn);

			TableCalculator.InitializeTable(table, KeyEvaluator, evaluatorData,
				colInfo.ValueColumnInfo, colInfo.CoordColumnInfo);
		}

		public static void SetShift(TableValue table, double shift)
		{
			using (table.Lock(LockType.WRITE))
			{
				DataSet evaluatorData = TableCalculator.GetEvaluatorData(table);
				// The amount is stored before SetType runs, so a reinitialisation triggered by a
				// type change already sees the new value.
				evaluatorData.setFloat("coordShift", (DoubleEx) shift);

				SetType(table, CoordShiftType.Shift);
			}
		}

		public static void SetOrigin(TableValue table, double origin)
		{
			using (table.Lock(LockType.WRITE))
			{
				DataSet evaluatorData = TableCalculator.GetEvaluatorData(table);
				evaluatorData.setFloat("coordOrigin", (DoubleEx) origin);
				SetType(table, CoordShiftType.Relocation);
			}
		}

        /// <summary>
        /// Keeps each source point's value and connect flag and subtracts the offset from its
        /// coordinate; with offset 2, a point at coordinate 12 comes out at 10. The count is the
        /// source's count.
        /// </summary>
        private class CoordShiftEvaluator : IManufacturedR2Evaluator
        {
            private readonly IR2Evaluator m_sourceEvaluator;
            private readonly double m_coordOffset;

            internal CoordShiftEvaluator(IR2Evaluator sourceEvaluator, double coordOffset)
            {
                m_sourceEvaluator = sourceEvaluator;
                m_coordOffset = coordOffset;
            }

            public int Count
            {
                get { return m_sourceEvaluator.Count; }
            }

            public R2Eval this[int index]
            {
                get
                {
                    R2Eval point = m_sourceEvaluator[index];
                    return new R2Eval(point.Value, point.Coord - m_coordOffset, point.ConnectWithNext);
                }
            }
        	/// <summary>
        	/// Each output point depends only on the source point with the same index, so the
        	/// consequence of a source change is delegated to
        	/// SourceConsequenceUtil.GetLocalFnConseqeuence.
        	/// </summary>
        	public EvaluatorModificationConsequence HandleSourceModified(SourceModificationType sourceModType)
        	{
				return SourceConsequenceUtil.GetLocalFnConseqeuence(sourceModType);
        	}
        }
    }
}
