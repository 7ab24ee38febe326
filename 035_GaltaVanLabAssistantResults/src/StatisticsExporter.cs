/*
 * Writes per-section statistics for one data column as rows of cells, leaving the output format to
 * subclasses through EmitColumns and QuoteToString. Settings picks which statistic columns appear,
 * in a fixed order, and how many leading cells each data row reserves. OutputHeader writes one
 * bold row of caller header names followed by localized statistic names. OutputStatistics tracks
 * the column with a ColumnInfoTracker and writes one row per tracked section. Both should use the
 * same Settings for the columns to line up.
 */
using System;
using System.Collections.Generic;

using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.UI.DataSets;

namespace GaltaVan.LabAssistant.Results
{
	abstract class StatisticsExporter
	{
		internal class Settings
		{
			/// <summary>
			/// Number of leading null cells each statistics row gets; it should equal the count of
			/// header names given to OutputHeader.
			/// </summary>
			internal int numHeaderColumns;
			internal bool includeName;
			internal bool includeNumDataPoints;
			internal bool includeStartTime;
			internal bool includeEndTime;
			internal bool includeDuration;
			internal bool includeMean;
			internal bool includeMeanStdDev;
			internal bool includeSlope;
			internal bool includeSlopeStdDev;
			internal bool includeMin;
			internal bool includeMax;
			internal bool includeIntegral;
			internal bool includePeakArea;
			internal bool omitEmptyRows;
		}

		/// <summary>
		/// True when every cell is null, and also for an empty row.
		/// </summary>
		private bool IsRowEmpty(object[] columnValues)
		{
			foreach (object value in columnValues)
				if (value != null)
					return false;
			return true;
		}

		/// <summary>
		/// Subtracted from start and end times only; with origin 100 a section starting at 130 is
		/// written as 30.
		/// </summary>
		protected readonly double TimeOrigin;

		internal StatisticsExporter(double timeOrigin)
		{
			this.TimeOrigin = timeOrigin;
		}

		protected abstract void EmitColumns(object[] columnValues, bool bold);

		/// <summary>
		/// Identity by default; used for every text cell so a subclass can escape names for its
		/// format.
		/// </summary>
		internal virtual string QuoteToString(string quote)
		{
			return quote;
		}

		protected virtual void DoEmitHeader(string header)
		{
			EmitColumns(new string[] { header }, false);
		}

		internal void EmitHeader(string header)
		{
			DoEmitHeader(header);
		}

		/// <summary>
		/// Keys follow this fixed order whatever the flags; includeMean plus includeName gives
		/// ["name", "mean"].
		/// </summary>
		private string[] GetInfoColumnsKeys(Settings settings)
		{
			List<string> keys = new List<string>();
			if (settings.includeName)
				keys.Add("name");
			if (settings.includeNumDataPoints)
				keys.Add("numData");
			if (settings.includeStartTime)
				keys.Add("startTime");
			if (settings.includeEndTime)
				keys.Add("endTime");
			if (settings.includeDuration)
				keys.Add("duration");
			if (settings.includeMean)
				keys.Add("mean");
			if (settings.includeMeanStdDev)
				keys.Add("meanStdDev");
			if (settings.includeSlope)
				keys.Add("slope");
			if (settings.includeSlopeStdDev)
				keys.Add("slopeStdDev");
			if (settings.includeMin)
				keys.Add("minimum");
			if (settings.includeMax)
				keys.Add("maximum");
			if (settings.includeIntegral)
				keys.Add("integral");
			if (settings.includePeakArea)
				keys.Add("peakArea");

			return keys.ToArray();
		}

		internal void OutputHeader(Settings settings, string headerColumn)
		{
			OutputHeader(settings, new string[] { headerColumn });
		}

		internal void OutputHeader(Settings settings, string[] headerColumns)
		{
			string[] infoColumnsKeys = GetInfoColumnsKeys(settings);

			int numHeader = 0;
			if (headerColumns != null)
				numHeader = headerColumns.Length;

			if (numHeader != headerColumns.Length)
				throw new ArgumentException("Column count mismatch");

			// An empty table with only a time column is built so the info table can supply
			// localized column names.
			TableValue headerTable = new TableValue();
			headerTable.addTimeColumn("time");

			GaltaVan.LabAssistant.UI.DataSets.ColumnInfoTracker infoTracker =
				new ColumnInfoTracker(headerTable);
			TableValue infoTable = infoTracker.getInfoTable();

			List<object> columns = new List<object>();

			for (int i = 0; i < numHeader; i++ )
			{
				string value = QuoteToString(headerColumns[i]);
				columns.Add(value);
			}

			for (int i = 0; i < infoColumnsKeys.Length; i++)
			{
				string key = infoColumnsKeys[i];
				string name = infoTable.getLocalizedName(key);
				// The "name" column gets a fixed caption instead of its localized name.
				if (key == "name")
					name = "Section name";
				string value = QuoteToString(name);
				columns.Add(value);
			}

			EmitColumns(columns.ToArray(), true);
		}

		internal void OutputStatistics(TableValue table, string columnKey, Settings settings)
		{
			ColumnInfoTracker infoTracker = new ColumnInfoTracker(table);
			infoTracker.startTrack(columnKey, 3);
			TableValue infoTable = infoTracker.getInfoTable();

			string[] infoColumnsKeys = GetInfoColumnsKeys(settings);

			// Missing cells, such as NaN values or rows beyond a column's length, become null. The
			// row keeps its column positions aligned with the header. Start and end times are
			// shifted by TimeOrigin.
			for ( int row = 0; row < infoTable.getHeight(); row++ )
			{
				List<object> columns = new List<object>();

				for (int i = 0; i < settings.numHeaderColumns; i++)
				{
					columns.Add(null);
				}

				for (int i = 0; i < infoColumnsKeys.Length; i++)
				{
					string key = infoColumnsKeys[i];

					if (key == "name")
					{
						StringVector infoTableColumn = infoTable.getStringColumn(key);
						if (row < infoTableColumn.Count)
						{
							string columnName = infoTableColumn[row];
							string sectionName = QuoteToString(columnName);
							columns.Add(sectionName);
						}
						else
							columns.Add(null);
					}
					else
					{
						IDoubleVector infoTableColumn = infoTable.getDoubleColumn(key);
						if (row < infoTableColumn.Count)
						{
							double value = infoTableColumn[row];
							if (!double.IsNaN(value))
							{
								if (key == "startTime" || key == "endTime")
								{
									double t = value - TimeOrigin;
									columns.Add(t);
								}
								else
									columns.Add(value);
							}
							else
								columns.Add(null);
						}
						else
							columns.Add(null);
					}
				}

				object[] columnValues = columns.ToArray();
				// The leading header cells are null as well, so a row is skipped only when every
				// selected statistic is missing.
				if (settings.omitEmptyRows && IsRowEmpty(columnValues))
					continue;

				EmitColumns(columnValues, false);
			}
			infoTracker.stopTrack();
		}
	}
}
