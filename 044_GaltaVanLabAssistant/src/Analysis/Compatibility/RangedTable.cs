/*
 * Builds a new table that shows a time window of an existing table, column by column, through
 * RangedDoubleColumn views keyed on the "time" column. Columns of other types are left out. Units,
 * quantities and info entries are copied from the source.
 */
using System;

using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Experiments;

namespace GaltaVan.LabAssistant.Analysis.Compatibility
{
	/// <summary>
	/// Creates a RangedTable as a view of another table.
	/// </summary>

	public class RangedTable
	{
		private const int ColumnTypeDouble = 1;
		private const int ColumnTypeTime = 2;
		private const String TimeColumnName = "time";

		/// <summary>
		/// The source is read-locked while the new table is built. All columns share the same start
		/// and end TimeValue objects, so each column registers the same range values.
		/// </summary>
		public static TableValue ApplyRange(TableValue table, double rangeStart, double rangeEnd, double timeOrigin)
		{
			using (table.lockNonRecursive(LockType.READ))
			{
				TimeValue rangeStartVal = new TimeValue(rangeStart);
				TimeValue rangeEndVal = new TimeValue(rangeEnd);

				TableValue newTable = new TableValue();

				KeyEnumerator enumer = table.enumerateKeys(false);
				while (enumer.hasMoreKeys())
				{
					String key = enumer.nextKey();

					String loc = table.getLocalizedName(key);
					int id = table.getColumnTypeId(key);

					switch (id)
					{
						case ColumnTypeDouble:
						case ColumnTypeTime:
						{
							TimeValue offset = null;
							// The origin is applied only to the time column; data columns keep
							// their values and are only sliced.
							if (key.Equals(TimeColumnName) && timeOrigin != 0.0)
							{
								offset = new TimeValue(timeOrigin);
							}

							// Take a slice of the column
							FunctionalDoubleColumn rangedColumn = new RangedDoubleColumn(table, TimeColumnName, key, rangeStartVal, rangeEndVal, offset);

							// A shifted time column holds relative seconds, so it is added as a
							// double column with a time quantity rather than as a time column.
							if (id == ColumnTypeDouble)
								newTable.addFunctionalDoubleColumn(key, loc, rangedColumn);
							else if (offset == null)
								newTable.addFunctionalTimeColumn(key, loc, rangedColumn);
							else
                                newTable.addFunctionalDoubleColumn(key, loc, rangedColumn, LabAssistantResources.GetDefaultString("time"), "s");

							string colUnit = table.getColumnUnit(key);
							if (colUnit != null)
								newTable.setColumnUnit(key, colUnit);

							string colQuantity = table.getColumnQuantity(key);
							if (colQuantity != null)
								newTable.setColumnQuantity(key, colQuantity);
						}
							break;
					}
				}

				DataSet oldInfo = table.getInfo();
				if (oldInfo != null)
				{
					DataSet newInfo = newTable.createInfo();
					foreach (String key in oldInfo.getKeys())
					{
						Value value = oldInfo.getValue(key);
						String localizedName = oldInfo.getLocalizedName(key);
						newInfo.addValue(value, key, localizedName);
					}
				}

				return newTable;
			}
		}

		// Convenience methods
		public static TableValue ApplyRange(TableValue table, Range range, AbsTime timeOrigin)
		{
			// An invalid range returns the original table itself rather than a view.
			if (!range.IsValid)
			{
				return table;
			}
			return ApplyRange(table, range.Min, range.Max, timeOrigin.ToDouble());
		}

		public static TableValue ApplyRange(TableValue table, Range range)
		{
			if (!range.IsValid)
			{
				return table;
			}
			return ApplyRange(table, range.Min, range.Max, 0.0);
		}
	}
}
