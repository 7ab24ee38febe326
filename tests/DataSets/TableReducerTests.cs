using System;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.Util;
using NUnit.Framework;

namespace GaltaVan.Tests.DataSets
{
	public class TableReducerTests
	{
		// An experiment's history of 7000 rows, sampled at unequal intervals (a dense half, then a
		// sparse one), is reduced to the reducer's 6000 rows by merging the closest rows first
		// (its sort of the merge penalties failed with an index out of range on such a table).
		[Test]
		public void LongHistoryIsReducedWhereItsRowsAreClosest()
		{
			PrimitiveTypes.registerTypes();
			TableValue table = new TableValue();
			IDoubleVector time = table.addTimeColumn("time", "Time");
			IDoubleVector heatFlow = table.addDoubleColumn("heatFlow", "Heat flow", "Heat flow", "W");
			Random random = new Random(1);
			double t = 0;
			for (int i = 0; i < 7000; i++)
			{
				t += i < 3500 ? 0.1 + 0.01 * random.NextDouble() : 10 + random.NextDouble();
				time.Add(t);
				heatFlow.Add(random.NextDouble());
			}
			table.checkConnectionColumn();
			double first = time[0], last = time[time.Count - 1], sparseStart = time[3500];

			new ExperimentTableReducer2().Reduce(table, "time", new ReducerState(), ReductionCause.OnClose);

			Assert.AreEqual(6000, time.Count);
			Assert.AreEqual(first, time[0]);
			Assert.AreEqual(last, time[time.Count - 1]);
			int sparse = 0;
			for (int i = 1; i < time.Count; i++)
			{
				Assert.Greater(time[i], time[i - 1]);
				if (time[i] >= sparseStart)
					sparse++;
			}
			Assert.AreEqual(3500, sparse, "the sparse rows are kept, the dense ones merged");
		}
	}
}
