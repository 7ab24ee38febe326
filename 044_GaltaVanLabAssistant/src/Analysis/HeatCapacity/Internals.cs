/*
 * Internal data holders for the heat-capacity analysis, with no logic of their own.
 * AnalysisResults links a processed signal to the results for its source and reference, and
 * carries the raw and filtered temperature windows plus the computed heat-capacity sets. Each
 * TemperatureFunction marks a start and count within shared time and temperature vectors. A Signal
 * names one column of a table and cannot be changed after construction.
 */
using System;

using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Analysis.HeatCapacity
{
	internal class HeatCapacityData
	{
		internal double[] times;
		internal double[] temperatures;
		internal double[] heatflow;
		internal double[] apparentHeatCapacity;

		internal double startTemperature;
		internal double endTemperature;

		internal Range timeRange;
	}

	internal class TemperatureFunction
	{
		internal IDoubleVector timeVec;
		internal IDoubleVector temperatureVec;
		internal int start;
		internal int count;

		internal TemperatureFunction(IDoubleVector timeVec, IDoubleVector temperatureVec, int start, int count)
		{
			this.timeVec = timeVec;
			this.temperatureVec = temperatureVec;
			this.start = start;
			this.count = count;
		}
	}

	internal class AnalysisResults
	{
		internal Signal processedSourceSignal;
		internal AnalysisResults sourceResults;
		internal AnalysisResults referenceResults;

		internal TemperatureFunction rawTemperatures;
		internal TemperatureFunction[] filtTemperatures;
		public HeatCapacityData[] heatCapacityDatas;
	}

	internal class Signal
	{
		internal Signal(TableValue table, String columnKey)
		{
			this.table = table;
			this.columnKey = columnKey;
		}

		internal TableValue Table
		{
			get
			{
				return table;
			}
		}

		internal String ColumnKey
		{
			get
			{
				return columnKey;
			}
		}

		private TableValue table;
		private String columnKey;
	}
}
