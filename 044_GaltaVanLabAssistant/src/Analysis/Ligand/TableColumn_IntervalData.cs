/*
 * Defines two small holders whose readonly fields are set only by their constructors: one pairs a
 * path with a column name, the other stores a value with optional start and end times.
 */
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Analysis.Ligand
{		
	internal class TableColumn
	{
		public readonly string Path;
		public readonly string ColumnName;

		public TableColumn(string path, string columnName)
		{
			Path = path;
			ColumnName = columnName;
		}
	}

	
	internal class IntervalData
	{
		internal readonly CDouble	 startTime;
		internal readonly CDouble	 endTime;
		internal readonly double	value;

		/// <summary>
		/// Leaves startTime and endTime at CDouble's default, for a value with no interval.
		/// </summary>
		internal IntervalData(double value)
		{
			this.value = value;
		}

		internal IntervalData(CDouble startTime, CDouble endTime, double value)
		{
			this.startTime = startTime;
			this.endTime = endTime;
			this.value = value;
		}

		/// <summary>
		/// Wraps the plain doubles in new CDouble objects, so callers need not build them first.
		/// </summary>
		internal IntervalData(double startTime, double endTime, double value)
		{
			this.startTime = new CDouble(startTime);
			this.endTime = new CDouble(endTime);
			this.value = value;
		}
	}
}
