/*
 * Defines the "lineOffset" table-algebra evaluator, which subtracts the line offset + slope·(coord
 * − origin) from every point of a source coordinate/value evaluator. CreateEvaluator reads offset,
 * slope, an optional origin and the source pair from the table's evaluator DataSet. It asks the
 * column provider for an origin when none is stored. The static Create/Initialize helpers set up a
 * table with zero offset and slope and no origin. The Set helpers write single values into an
 * existing table's evaluator data. Register must have added the factory to EvaluatorFactoryManager
 * under KeyEvaluator for the key to be resolved there.
 */
using System;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Data;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra.Implementations {
  public class LineOffsetFactory : IEvaluatorFactory {
    public static readonly string KeyEvaluator = "lineOffset";
 
    #region IEvaluatorFactory Members

    IManufacturedRowEvaluator IEvaluatorFactory.CreateEvaluator(IColumnProvider columnProvider, DataSet dataset) {
      // A defined and true emptyOverride short-circuits to the shared empty evaluator, and none of
      // the other keys are read.
      if (dataset.isDefined("emptyOverride") && dataset.getRawBoolean("emptyOverride")) {
        return EmptyR2Evaluator.Instance;
      }
      
      double offset = dataset.getRawFloat("offset");
      double slope = dataset.getRawFloat("slope");

      double? coordOrigin = CDouble.ToNullable(dataset.getFloat("coordOrigin"));

      TableSourcePair tableSource = TableSourcePair.GetCoordSource(dataset, "source");

      // A stored origin takes precedence. If it is undefined, the provider supplies one, which may
      // also be null.
      double? originVal;
      if (coordOrigin.HasValue) {
        originVal = coordOrigin;
      } else {
        originVal = columnProvider.GetCoordOrigin(tableSource);
      }

      IR2Evaluator sourceEvaluator = columnProvider.CreateCoordSourceEvaluator(tableSource);

      return new LabAssistant.Analysis.TableAlgebra.Implementations.LineOffsetFactory.LineOffsetEvaluator(sourceEvaluator, offset, slope, originVal);
    }

    #endregion

    internal static void Register() {
      EvaluatorFactoryManager.Instance.RegisterFactory(LineOffsetFactory.KeyEvaluator, new LineOffsetFactory());
    }

    /// <summary>
    /// Initializes the referenced table as a line offset table with the specified source.
    /// </summary>
    /// <remarks>
    /// This method creates a linedata table with default offset and slope, and then sets the
    /// specified table as the source table.
    /// </remarks>
    public static void InitializeLineOffset(TableValue table, ExternalValue refSourceTable, string keyDataColumn, string keyCoordColumn, bool subtractBaseline) {
      // With offset and slope both 0, the subtracted line is 0, so the table reproduces the source
      // values once an origin is known.
      DataSet evaluatorData = new DataSet();

      evaluatorData.setFloat("offset", 0);
      evaluatorData.setFloat("slope", 0);
      // Storing a null origin makes CreateEvaluator fall back to the column provider's origin.
      evaluatorData.setFloat("coordOrigin", null);

      TableSourcePair.SetCoordSource(evaluatorData, "source", refSourceTable, keyCoordColumn, keyDataColumn, subtractBaseline);

      // Only the column metadata is read from the source table, to lay out the new table's data
      // and coordinate columns.
      TableValue sourceTable = (TableValue)refSourceTable.GetReferencedValue(false); // presume that getValue has no side effects

      TableCalculator.ColumnInfo dataCol = TableCalculator.ColumnInfo.Extract(sourceTable, keyDataColumn);
      TableCalculator.ColumnInfo coordCol = TableCalculator.ColumnInfo.Extract(sourceTable, keyCoordColumn);

      TableCalculator.InitializeTable(table, KeyEvaluator, evaluatorData, dataCol, coordCol);

    }

    public static void InitializeLineOffset(TableValue table, TableSourcePair source) {
      // Only one source table is stored, so both halves of the pair must refer to the same table
      // object.
      if(!object.ReferenceEquals(source.CoordSource.Table, source.ValueSource.Table)) {
        throw new System.ArgumentException("Coordinate- and Value-table must be the same");
      }
      InitializeLineOffset(table, source.CoordSource.Table, source.ValueSource.KeyColumn, source.CoordSource.KeyColumn, source.SubtractBaseline);
    }


    /// <summary>
    /// Creates a new line offset table
    /// </summary>
    public static TableValue CreateLineOffset(ExternalValue sourceTable, string keyDataColumn, string keyCoordColumn, bool subtractBaseline) {
      TableValue table = new TableValue();
      InitializeLineOffset(table, sourceTable, keyDataColumn, keyCoordColumn, subtractBaseline);

      return table;
    }

    public static TableValue CreateLineOffset(TableSourcePair source) {
      if(!object.ReferenceEquals(source.CoordSource.Table, source.ValueSource.Table)) {
        throw new System.ArgumentException("Coordinate- and Value-table must be the same");
      }
      return CreateLineOffset(source.CoordSource.Table, source.ValueSource.KeyColumn, source.CoordSource.KeyColumn, source.SubtractBaseline);
    }

    // This class handles the actual evaluation
    class LineOffsetEvaluator : IManufacturedR2Evaluator {
      readonly IR2Evaluator m_sourceEvaluator;
      readonly double m_offset;
      readonly double m_slope;
      readonly double? m_coordOrigin;

      internal LineOffsetEvaluator(IR2Evaluator sourceEvaluator, double offset, double slope, double? coordOrigin) {
        m_sourceEvaluator = sourceEvaluator;
        m_offset = offset;
        m_slope = slope;
        m_coordOrigin = coordOrigin;
      }

      #region IR2Evaluator Members

      /// <summary>
      /// Without an origin the evaluator reports no points. This keeps callers that respect Count
      /// from reaching the indexer, where casting a null origin to double throws.
      /// </summary>
      public int Count {
        get {
          if (m_coordOrigin == null) {
            return 0;
          } else {
            return m_sourceEvaluator.Count;
          }
        }
      }

      public R2Eval this[int index] {
        get {
          R2Eval oriVal = m_sourceEvaluator[index];

          // For example, offset 1, slope 2, origin 10, coordinate 12 and value 8 give a line value
          // of 1 + 2·2 = 5 and a result of 3. The coordinate and the connect flag pass through
          // unchanged.
          double fitVal = m_offset + (oriVal.Coord - (double)m_coordOrigin)*m_slope;

          return new R2Eval(oriVal.Value - fitVal, oriVal.Coord, oriVal.ConnectWithNext);

        }
      }

      #endregion
      #region IManufacturedEvaluator Members

      public EvaluatorModificationConsequence HandleSourceModified(SourceModificationType sourceModType) {
        if (m_coordOrigin == null) {
          // Asking to be recreated lets the factory run again and possibly obtain an origin from
          // the provider.
          return EvaluatorModificationConsequence.Recreate;// factory.LineOrigin value was not defined - should be recreated
        } else {
          return SourceConsequenceUtil.GetLocalFnConseqeuence(sourceModType);
        }
      }

      #endregion

    }

    #region Get/Set data values

    // Factory specific access to the values
    public static void SetOffset(DataSet evaluatorData, double offset) {
      evaluatorData.setFloat("offset", offset);
    }

    public static void SetOffset(TableValue table, double offset) {
      DataSet evaluatorData = TableCalculator.GetEvaluatorData(table);
      SetOffset(evaluatorData, offset);
    }

    public static void SetSlope(DataSet evaluatorData, double slope) {
      evaluatorData.setFloat("slope", slope);
    }

    public static void SetSlope(TableValue table, double slope) {
      DataSet evaluatorData = TableCalculator.GetEvaluatorData(table);
      SetSlope(evaluatorData, slope);
    }

    public static void SetCoordOrigin(DataSet evaluatorData, double? coordOrigin) {
      // A null origin is stored as an undefined value, which switches back to the provider's
      // origin.
      evaluatorData.setFloat("coordOrigin", CDouble.FromNullable(coordOrigin));
    }

    public static void SetCoordOrigin(TableValue table, double? coordOrigin) {
      DataSet evaluatorData = TableCalculator.GetEvaluatorData(table);
      SetCoordOrigin(evaluatorData, coordOrigin);
    }

    #endregion
  }
}
