using System;
using System.Collections.Generic;
using GaltaVan;
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra {
  public class TablePointTable : IPointTable, IPointSampleFunction {
    private TableValue m_table;
    private string m_xColumnName, m_yColumnName;

    public TablePointTable(TableValue table, string xColumnName, string yColumnName) {
      this.m_table = table;
      m_xColumnName = xColumnName;
      m_yColumnName = yColumnName;
    }

    /// <summary>
    /// Defaults the x column to "time".
    /// </summary>
    public TablePointTable(TableValue table, string yColumnName) : this(table, "time", yColumnName) { }

    public TablePointTable(TableValue table) : this(table, "time", FindYColumn(table)) { }

    /// <summary>
    /// Interprets the given table and finds exactly one variable to create the curve from. 
    /// Throws an exception if none or multiple begin variables are found.
    /// </summary>
    private static string FindYColumn(TableValue table) {
      // Holds a read lock for the whole scan, so the column types cannot change between checks.
      using (table.lockNonRecursive(LockType.READ)) {
        string[] keys = table.GetKeys(false);
        List<string> doubleColumns = new List<string>();
        for (int i = 0; i < keys.Length; i++) {
          string key = keys[i];
          // The time column is never a y candidate.
          if (key == "time") continue;
          if (table.getColumnTypeId(key) != TableValue.ExternalVectorId) {
            //It's not an external table id--in this case we check if it's a double column. 
            //getDoubleColumn is not quite enough since it throws an exception when there are mixed number types.
            //GetColumnType won't work either since it returns vector(any) when there are mixed number types.
            try {
              GaltaVan.Util.IDoubleVector doubleColumn = table.getDoubleColumn(key);
              if (doubleColumn == null)
                continue;

              // Only columns that return a non-null double vector without throwing count as
              // candidates.
              doubleColumns.Add(key);
            }
            catch (Exception) { }
          }
        }
        // Exactly one candidate is required, so a table with two numeric data columns must name
        // its y column explicitly.
        if (doubleColumns.Count < 1)
          throw new ArgumentException("No y-column could be found");

        if (doubleColumns.Count > 1)
          throw new ArgumentException("Multiple y-columns found");

        return doubleColumns[0];
      }
    }

    #region IPointSampleFunction Members

    /// <summary>
    /// Always returns null; Count is always 0 and EvaluateIndex returns a default point, so this
    /// table exposes no points yet.
    /// </summary>
    public double ? Evaluate(double x) {
      return null;
    }
    #endregion


    #region IPointTable Members
    public int Count {
      get {
        return 0;
      }
    }

    public PointEval EvaluateIndex(int index) {
      return new PointEval();
    }
    #endregion

  }
}
