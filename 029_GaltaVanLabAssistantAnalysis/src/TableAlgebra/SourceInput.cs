/*
 * Reads and writes column-source descriptions stored in DataSets. A TableSource is a table
 * reference plus a key column, stored as "refTable" and "keyColumn" under a path. A
 * TableSourcePair stores one table with coordinate and value column names and an optional
 * "subtractBaseline" flag. Writers take the dataset's write lock and share SetRefTable, which
 * replaces the table only when the new one differs. Create methods write at the empty path of a
 * new DataSet, so the Get methods taking a Value can read the result directly.
 */
using System;
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra
{
	public class TableSource
	{
		public readonly ExternalValue Table;
		public readonly string KeyColumn;
		public TableSource(ExternalValue table, string keyColumn)
		{
			this.Table = table;
			this.KeyColumn = keyColumn;
		}
		#region Getting and setting
		/// <summary>
		/// The explicit cast throws InvalidCastException if the value is not a DataSet; both fields
		/// are read relative to it.
		/// </summary>
		public static TableSource GetSource(Value value)
		{
			DataSet dataSet = (DataSet)value;
			ExternalValue table = (ExternalValue)dataSet.getValue("refTable");
			string keyColumn = dataSet.getString("keyColumn");
			return new TableSource(table, keyColumn);
		}

		public static TableSource GetSource(DataSet dataset, string path)
		{
			Value value = dataset.getValue(path);
			return GetSource(value);
		}

		/// <summary>
		/// An existing table that Equals the new one is left in place; a different one is replaced,
		/// and a missing one is added.
		/// </summary>
		internal static void SetRefTable(DataSet dataset, string path, ExternalValue sourceTable)
		{
			string sourcePath = ValuePathDiver.AppendPath(path, "refTable");
			if (dataset.exists(sourcePath))
			{
				Value curtable = dataset.getValue(sourcePath);
				if (!(sourceTable.Equals(curtable)))
				{
					dataset.replaceValue(sourceTable, sourcePath);
				}
			}
			else
			{
				dataset.addValue(sourceTable, sourcePath);
			}
		}
		/// <summary>
		/// Both fields are written inside one write lock, which is released when the using block
		/// ends.
		/// </summary>
		public static void SetSource(DataSet dataset, string path, ExternalValue sourceTable, string keyColumn)
		{
			using (dataset.Lock(LockType.WRITE))
			{
				SetRefTable(dataset, path, sourceTable);
				string keyColumnPath = ValuePathDiver.AppendPath(path, "keyColumn");
				dataset.setString(keyColumnPath, keyColumn);
			}
		}

		public static void SetSource(DataSet dataset, string path, TableSource source)
		{
			SetSource(dataset, path, source.Table, source.KeyColumn);
		}

		public static DataSet CreateSource(ExternalValue sourceTable, string keyColumn)
		{
			DataSet ret = new DataSet();
			// The empty path puts the fields at the top level of the new DataSet.
			SetSource(ret, "", sourceTable, keyColumn);
			return ret;
		}

		public static DataSet CreateSource(TableSource source)
		{
			return CreateSource(source.Table, source.KeyColumn);
		}

		public DataSet ToDataSet()
		{
			return CreateSource(this);
		}

		#endregion
	}

	/// <summary>
	/// A TableSourcePair is a pair of two TableSources of the same table.
	/// </summary>
	public class TableSourcePair
	{
		public readonly TableSource CoordSource;
		public readonly TableSource ValueSource;
		/// <summary>
		/// Tells readers of this pair whether baseline subtraction is wanted.
		/// </summary>
		public readonly bool SubtractBaseline;
		public TableSourcePair(TableSource coordSource, TableSource valueSource, bool subtractBaseline)
		{
			this.CoordSource = coordSource;
			this.ValueSource = valueSource;
			this.SubtractBaseline = subtractBaseline;
		}

		public TableSourcePair(ExternalValue table, string keyCoordColumn, string keyValueColumn, bool subtractBaseline)
		{
			this.CoordSource = new TableSource(table, keyCoordColumn);
			this.ValueSource = new TableSource(table, keyValueColumn);
			this.SubtractBaseline = subtractBaseline;
		}

		#region Getting and setting
		public static TableSourcePair GetCoordSource(Value value)
		{
			DataSet dataSet = (DataSet)value;
			ExternalValue table = (ExternalValue)dataSet.getValue("refTable");
			string keyCoord = dataSet.getString("keyCoordColumn");
			string keyValue = dataSet.getString("keyValueColumn");
			const string subtractBaselineString = "subtractBaseline";
			TableSource coordSource = new TableSource(table, keyCoord);
			TableSource valueSource = new TableSource(table, keyValue);
			bool subtractBaseline = false;
			// An absent or undefined flag reads as false, so datasets written without it
			// round-trip correctly.
			if (dataSet.isDefined(subtractBaselineString))
			{
				subtractBaseline = dataSet.getRawBoolean(subtractBaselineString);
			}
			return new TableSourcePair(coordSource, valueSource, subtractBaseline);
		}

		public static TableSourcePair GetCoordSource(DataSet dataset, string path)
		{
			Value value = dataset.getValue(path);
			return GetCoordSource(value);
		}

		public static void SetCoordSource(DataSet dataset, string path, ExternalValue sourceTable, string keyCoordColumn, string keyValueColumn, bool subtractBaseline)
		{
			using (dataset.Lock(LockType.WRITE))
			{

				TableSource.SetRefTable(dataset, path, sourceTable);
				dataset.setString(ValuePathDiver.AppendPath(path, "keyCoordColumn"), keyCoordColumn);
				dataset.setString(ValuePathDiver.AppendPath(path, "keyValueColumn"), keyValueColumn);
				// The flag is written only if it is true or already present: false with no entry
				// leaves it absent, which reads back as false, while an existing true entry is
				// overwritten with false.
				if (dataset.exists(ValuePathDiver.AppendPath(path, "subtractBaseline")) || subtractBaseline)
				{
					dataset.setBoolean(ValuePathDiver.AppendPath(path, "subtractBaseline"), subtractBaseline);
				}
			}
		}

		public static void SetCoordSource(DataSet dataset, string path, TableSourcePair source)
		{
			// Only one refTable is stored, so pairs whose coordinate and value tables differ are
			// rejected.
			if (source.CoordSource.Table != source.ValueSource.Table)
			{
				throw new ArgumentException("Data source and coord source must be columns of the same table");
			}
			SetCoordSource(dataset, path, source.CoordSource.Table, source.CoordSource.KeyColumn, source.ValueSource.KeyColumn, source.SubtractBaseline);
		}

		public static DataSet CreateCoordSource(ExternalValue sourceTable, string keyCoordColumn, string keyValueColumn, bool subtractBaseline)
		{
			DataSet ret = new DataSet();

			// The empty path matches GetCoordSource(Value), which reads its fields from the top
			// level.
			SetCoordSource(ret, "", sourceTable, keyCoordColumn, keyValueColumn, subtractBaseline);
			return ret;
		}

		public static DataSet CreateCoordSource(TableSourcePair source)
		{
			// The same-table check is repeated here because the overload called next takes a
			// single table and cannot detect a mismatch.
			if (source.CoordSource.Table != source.ValueSource.Table)
			{
				throw new ArgumentException("Data source and coord source must be columns of the same table");
			}
			return CreateCoordSource(source.CoordSource.Table, source.CoordSource.KeyColumn,
				source.ValueSource.KeyColumn, source.SubtractBaseline);
		}

		#endregion
	}
}
