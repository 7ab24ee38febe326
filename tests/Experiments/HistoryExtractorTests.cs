using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.Util;
using NUnit.Framework;

namespace GaltaVan.Tests.Experiments
{
	public class HistoryExtractorTests
	{
		static TableValue History(string column, params double[] times)
		{
			PrimitiveTypes.registerTypes();
			TableValue table = new TableValue();
			using (table.Lock(LockType.WRITE))
			{
				table.addTimeColumn("time", "Time");
				table.addDoubleColumn(column, column, "Heat flow", "W");
				foreach (double t in times)
					AddRow(table, column, t, t / 10);
			}
			return table;
		}

		static void AddRow(TableValue table, string column, double time, double value)
		{
			using (table.Lock(LockType.WRITE))
			{
				table.getTimeColumn("time").Add(time);
				table.getDoubleColumn(column).Add(value);
				table.getConnectionColumn().Add(true);
			}
		}

		/// <summary>A device's signal extracted into an experiment under its own name (as an added
		/// value names its column): the rows present at start and the ones the device adds later.</summary>
		[Test]
		public void SignalExtractedUnderAnotherNameGetsOldAndNewRows()
		{
			TableValue source = History("heatflow", 0, 10, 20);
			TableValue dest = new TableValue();
			TableHistoryExtractor extractor = new TableHistoryExtractor(new SourceHistory(source, "heatflow"), dest, "heatflowA", false, null);
			extractor.Start(AbsTime.FromDouble(0));
			AddRow(source, "heatflow", 30, 3);
			extractor.Stop();

			Assert.AreEqual("heatflow", extractor.GetSourceColumnKey("heatflowA"));
			using (dest.Lock(LockType.READ))
			{
				Assert.AreEqual(new double[] { 0, 10, 20, 30 }, dest.getTimeColumn("time").ToArray());
				Assert.AreEqual(new double[] { 0, 1, 2, 3 }, dest.getDoubleColumn("heatflowA").ToArray());
			}
		}

		/// <summary>Two devices' signals merged into one table, each source naming its signal column:
		/// the rows present at start and the ones added later.</summary>
		[Test]
		public void SignalsOfTwoHistoriesAreMerged()
		{
			TableValue a = History("heatflow", 0, 10, 20);
			TableValue b = History("pressure", 0, 10, 20);
			TableValue dest = new TableValue();
			TableHistoriesExtractor extractor = new TableHistoriesExtractor(
				new SourceHistory[] { new SourceHistory(a, "heatflow"), new SourceHistory(b, "pressure") },
				dest, new string[] { "a", "b" }, false, null);
			extractor.Start(AbsTime.FromDouble(0));
			AddRow(a, "heatflow", 30, 3);
			AddRow(b, "pressure", 30, 3);
			extractor.Stop();

			using (dest.Lock(LockType.READ))
			{
				Assert.AreEqual(new double[] { 0, 10, 20, 30 }, dest.getTimeColumn("time").ToArray());
				Assert.AreEqual(new double[] { 0, 1, 2, 3 }, dest.getDoubleColumn("a").ToArray());
				Assert.AreEqual(new double[] { 0, 1, 2, 3 }, dest.getDoubleColumn("b").ToArray());
			}
		}

		/// <summary>A history with a boolean signal extracted a second time into the same table,
		/// flushing it first: every column then holds the new rows alone.</summary>
		[Test]
		public void FlushedDestinationKeepsBooleanColumnsInLine()
		{
			PrimitiveTypes.registerTypes();
			TableValue source = new TableValue();
			using (source.Lock(LockType.WRITE))
			{
				source.addTimeColumn("time", "Time");
				source.addBooleanColumn("valve", "Valve");
				for (int i = 0; i < 3; i++)
				{
					source.getTimeColumn("time").Add(10 * i);
					source.getBooleanColumn("valve").Add(i != 1);
					source.getConnectionColumn().Add(true);
				}
			}
			TableValue dest = new TableValue();
			TableHistoryExtractor first = new TableHistoryExtractor(new SourceHistory(source, null), dest, null, false, null);
			first.Start(AbsTime.FromDouble(0));
			first.Stop();
			TableHistoryExtractor again = new TableHistoryExtractor(new SourceHistory(source, null), dest, null, true, null);
			again.Start(AbsTime.FromDouble(0));
			again.Stop();

			using (dest.Lock(LockType.READ))
			{
				Assert.AreEqual(new double[] { 0, 10, 20 }, dest.getTimeColumn("time").ToArray());
				Assert.AreEqual(new bool[] { true, false, true }, dest.getBooleanColumn("valve").ToArray());
			}
		}
	}
}
