/*
 * Reads column metadata out of a TableValue into plain ColumnInfo and TableInfo records. Each key
 * the table enumerates is treated as a column name and passed to getColumnInfo. That method fills
 * the type flags, quantity and unit, and for float columns it also reads integralOf and
 * expectedNoise from the column's info set. The find and has helpers scan columns by type: the
 * singular forms return a column only when exactly one matches, and the plural forms collect every
 * match.
 */
using GaltaVan.DataSets;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.DataSets {
  public class TableInfoDistiller {
    /// <summary>
    /// A missing info set, a missing entry or null content all count as false.
    /// </summary>
    public static bool IsHistory(
    TableValue table) {
      DataSet tableinfo = table.getInfo();
      
      if(tableinfo != null && tableinfo.exists("isHistory")) {
        GaltaVan.Util.CBoolean isHistory = tableinfo.getBoolean("isHistory");

        if(isHistory != null)
          return
            isHistory.booleanValue();
      }

      return false;
    }

    /// <summary>
    /// False when the column has no type, so an unknown name is never a time column.
    /// </summary>
    public static bool isTimeColumn(TableValue table, string name) {
      DataType type = table.getColumnType(name);
    
      if(type != null && table.getColumnType(name).Type == DataType.TIME)
        return true;
      
      return false;
    }

    /// <summary>
    /// At most one of the three flags is true, each set from dataType.Type.
    /// </summary>
    public class ColumnInfo
    {
      public string name;
      public string quantity;
      public string unit;
      public DataType dataType;

      public bool isTimeColumn;
      public bool isFloatColumn;
      public bool isStringColumn;

      /// <summary>
      /// Stays 0 unless a float column's info set holds a non-null expectedNoise.
      /// </summary>
      public double expectedNoise;
      public string integralOf = null;
    }

    /// <summary>
    /// A null name yields a synthetic float column with no quantity, unit or info. An unknown
    /// column or one without a type gives null. A DataSetException also gives null, after it is
    /// passed to Unexpected.exception.
    /// </summary>
    public static ColumnInfo getColumnInfo(TableValue table, string name)
    {
      try {
        if(name == null) {
          ColumnInfo info = new ColumnInfo();
          info.name = name;
          info.isFloatColumn = true;
          info.isTimeColumn = false;
          info.isStringColumn = false;
          info.dataType = FloatValue.getStaticType();
          return info;
        }

        if(!table.hasColumn(name))
          return null;

        DataType type = table.getColumnType(name);
        
        if(type == null)
          return null;

        ColumnInfo columninfo = new ColumnInfo();
        columninfo.name = name;
        columninfo.quantity = table.getColumnQuantity(name);
        columninfo.unit = table.getColumnUnit(name);
        columninfo.isFloatColumn = (type.Type==DataType.FLOAT);
        columninfo.isStringColumn = (type.Type==DataType.STRING);
        columninfo.isTimeColumn = (type.Type==DataType.TIME);
        columninfo.dataType = type;
        DataSet columninfoinfo = table.getColumnInfo(name);

        // integralOf and expectedNoise are read only for float columns; other types ignore them.
        if(columninfoinfo != null) {
          if(columninfo.isFloatColumn) {
            if(columninfoinfo.exists("integralOf"))
              columninfo.integralOf =
                columninfoinfo.getString("integralOf");

            if(columninfoinfo.exists("expectedNoise")) {
              GaltaVan.Util.CDouble cv = columninfoinfo.getFloat("expectedNoise");

              if(cv != null)
                columninfo.expectedNoise = cv.doubleValue();
            }
          }
        }

        return columninfo;
      }
      catch(DataSetException e) {
        GaltaVan.Util.Unexpected.exception(e);
        return null;
      }
    }

    /// <summary>
    /// Keys that yield no ColumnInfo are left out, so the array can be shorter than the key count;
    /// order follows the enumeration.
    /// </summary>
    public static ColumnInfo[] getColumnInfos(TableValue table) {
      System.Collections.ArrayList colinfos = new System.Collections.ArrayList();
      KeyEnumerator ke = table.enumerateKeys();
      
      while(ke.hasMoreKeys()) {
        ColumnInfo info = TableInfoDistiller.getColumnInfo(table, ke.nextKey());
        if(info != null)
          colinfos.Add(info);
      }

      ColumnInfo[] cols = new ColumnInfo[colinfos.Count];
      colinfos.CopyTo(cols);
      
      return cols;
    }
    
    /// <summary>
    /// Each index is meaningful only when its Has flag is true, and it becomes -1 when more than
    /// one column of that type exists.
    /// </summary>
    public class TableInfo
    {
      public bool HasFloatColumn = false;
      public int IndexSingleFloatColumn;
      public bool HasTimeColumn = false;
      public int IndexSingleTimeColumn;

      public bool IsHistory;

      public ColumnInfo[] ColumnInfos;
    }

    /// <summary>
    /// Example: column types TIME, FLOAT, STRING, FLOAT give IndexSingleTimeColumn 0 and
    /// IndexSingleFloatColumn -1. With no column of a type, the Has flag stays false and the index
    /// keeps its default of 0. dataType is not null here, because untyped columns were dropped by
    /// getColumnInfos.
    /// </summary>
    public static TableInfo GetTableInfo(TableValue table) {
      TableInfo info = new TableInfo();
      info.ColumnInfos = getColumnInfos(table);
      info.IsHistory = IsHistory(table);

      for(int i = 0; i < info.ColumnInfos.Length; i++) {
        ColumnInfo colinfo = info.ColumnInfos[i];

        if(colinfo.dataType.Type == DataType.TIME) {
          if(!info.HasTimeColumn) {
            info.IndexSingleTimeColumn = i;
            info.HasTimeColumn = true;
          } else {
            // A second match marks the time column as not unique, while HasTimeColumn stays true.
            info.IndexSingleTimeColumn = -1;
          }
        }
        else if(colinfo.dataType.Type == DataType.FLOAT) {
          if(!info.HasFloatColumn) {
            info.IndexSingleFloatColumn = i;
            info.HasFloatColumn = true;
          } else {
            info.IndexSingleFloatColumn = -1;
          }
        }
      }

      return info;
    }
    
    /// <summary>
    /// Returns null both when there is no time column and when there are several, and stops at the
    /// second match. The enumerator is disposed on every exit.
    /// </summary>
    public static ColumnInfo findTimeColumn(TableValue table) {
      KeyEnumerator ke = table.enumerateKeys();
      ColumnInfo retcol = null;

      try {
        while(ke.hasMoreKeys()) {
          string name = ke.nextKey();
        
          if(TableInfoDistiller.isTimeColumn(table, name)) {
            if(retcol == null) {
              retcol = TableInfoDistiller.getColumnInfo(table, name);
            } else {
              // More than one, so can't just return one.
              return null;
            }          
          }
        }

        return retcol;
      } finally {
        ke.Dispose();
      }
    }

    /// <summary>
    /// Collects the ColumnInfo of each time column in enumeration order.
    /// </summary>
    public static ColumnInfo[] findTimeColumns(TableValue table) {
      KeyEnumerator ke = table.enumerateKeys();
      System.Collections.ArrayList colinfos = new System.Collections.ArrayList();
      
      
      while(ke.hasMoreKeys()) {
        string name = ke.nextKey();
        
        if(TableInfoDistiller.isTimeColumn(table, name)) {
          colinfos.Add(TableInfoDistiller.getColumnInfo(table, name));
        }     
      }

      ColumnInfo[] cols = new ColumnInfo[colinfos.Count];
      colinfos.CopyTo(cols);

      return cols;
    }
    
    /// <summary>
    /// True only when exactly one time column exists, since findTimeColumn returns null for
    /// several; hasTimeColumns is the at-least-one test.
    /// </summary>
    public static bool hasTimeColumn(TableValue table) {
      ColumnInfo colinfo = findTimeColumn(table);
      return colinfo != null;
    }
    /// <summary>
    /// Returns at the first time column found.
    /// </summary>
    public static bool hasTimeColumns(TableValue table) {
      KeyEnumerator ke = table.enumerateKeys();

      try {
        while(ke.hasMoreKeys()) {
          string name = ke.nextKey();
          if(TableInfoDistiller.isTimeColumn(table, name))
            return true;
        }
  
        return false;
      } finally {
        ke.Dispose();
      }
    }

    public static ColumnInfo[] findFloatColumns(TableValue table) {
      System.Collections.ArrayList colinfos = new System.Collections.ArrayList();
      KeyEnumerator ke = table.enumerateKeys();
      
      while(ke.hasMoreKeys()) {
        string name = ke.nextKey();
        ColumnInfo colinfo = TableInfoDistiller.getColumnInfo(table, name);
        
        if(colinfo!=null && colinfo.isFloatColumn) {            
          colinfos.Add(colinfo);
        }     
      }

      ColumnInfo[] cols = new ColumnInfo[colinfos.Count];
      colinfos.CopyTo(cols);

      return cols;
    }

    /// <summary>
    /// Same single-match rule as findTimeColumn, but it tests isFloatColumn on the full ColumnInfo
    /// and skips columns with no info.
    /// </summary>
    public static ColumnInfo findFloatColumn(TableValue table) {
      ColumnInfo retcol = null;
      KeyEnumerator ke = table.enumerateKeys();

      try {
        while(ke.hasMoreKeys()) {
          string name = ke.nextKey();

          ColumnInfo colinfo = TableInfoDistiller.getColumnInfo(table, name);

          if(colinfo != null && colinfo.isFloatColumn) {
            if(retcol == null) {
              retcol = colinfo;
            } else {
              // More than one, so can't just return one.
              return null;
            }
          }
        }
        return retcol;
      } finally {
        ke.Dispose();
      }
    }

    /// <summary>
    /// Single-match search over string columns, giving null for none or several.
    /// </summary>
    public static ColumnInfo findStringColumn(TableValue table) {
      ColumnInfo retcol = null;
      KeyEnumerator ke = table.enumerateKeys();

      try {
        while(ke.hasMoreKeys()) {
          string name = ke.nextKey();
          ColumnInfo colinfo = TableInfoDistiller.getColumnInfo(table, name);

          if(colinfo != null && colinfo.isStringColumn) {
            if(retcol == null) {
              retcol = colinfo;
            } else {
              // More than one, so can't just return one.
              return null;
            }
          }
        }
        return retcol;
      } finally {
        ke.Dispose();
      }
    }
    /// <summary>
    /// Collects every string column in enumeration order.
    /// </summary>
    public static ColumnInfo[] findStringColumns(TableValue table) {
      System.Collections.ArrayList colinfos = new System.Collections.ArrayList();
      KeyEnumerator ke = table.enumerateKeys();
      
      while(ke.hasMoreKeys()) {
        string name = ke.nextKey();
        ColumnInfo colinfo = TableInfoDistiller.getColumnInfo(table, name);
        
        if(colinfo!=null && colinfo.isStringColumn) {            
          colinfos.Add(colinfo);
        }     
      }

      ColumnInfo[] cols = new ColumnInfo[colinfos.Count];
      colinfos.CopyTo(cols);

      return cols;
    }
  }
}
