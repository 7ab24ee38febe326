/*
 * Checks tables calculated from other tables. Each test builds source tables with a time column, a
 * value column and connection flags, then makes a derived table through a factory: a linear
 * combination, a coordinate shift or a differentiator. Setters on the factory then configure it.
 * The test waits for the derived table's calculator to go idle and reads back its key coordinate
 * and data columns. The algebra implementations and calculator functions are registered once,
 * before any test runs.
 */
using System;
using NUnit.Framework;
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Analysis.TableAlgebra;
using GaltaVan.LabAssistant.Analysis.TableAlgebra.Implementations;

namespace GaltaVan.Tests.Analysis
{
	[TestFixture]
	public class TableAlgebraTests
	{
		[OneTimeSetUp]
		public void Register() {
			TableAlgebraImplRegistrator.RegisterAlgebraImplementations();
			TableCalculator.RegisterFunctions();
		}

		/// <summary>
		/// Builds one row per entry of times under a write lock. Each row takes the time, the value
		/// at the same index and a true connection flag. values must be at least as long as times.
		/// For example, times { 0, 10, 20 } gives three rows.
		/// </summary>
		static TableValue Source(double[] times, double[] values) {
			TableValue table = new TableValue();
			using (table.Lock(LockType.WRITE)) {
				IDoubleVector time = table.addTimeColumn("time", "Time");
				IDoubleVector value = table.addDoubleColumn("value", "Value", "Heat flow", "W");
				for (int i = 0; i < times.Length; i++) {
					time.Add(times[i]);
					value.Add(values[i]);
					// One flag per row keeps the connection column as long as the data columns.
					table.getConnectionColumn().Add(true);
				}
			}
			return table;
		}

		/// <summary>
		/// Returns the coordinates first and the data second, both read under a read lock. This
		/// happens only after any attached calculator has finished its pending update.
		/// </summary>
		static double[][] Calculated(TableValue table) {
			TableCalculator calculator = TableCalculator.GetTableCalculator(table);
			// With no calculator attached there is nothing to wait for, and the table is read as
			// it stands.
			if (calculator != null)
				calculator.WaitForIdleUpdateDone();
			using (table.Lock(LockType.READ)) {
				return new double[][] {
					table.getDoubleColumn(TableCalculator.GetKeyCoordColumn(table)).ToArray(),
					table.getDoubleColumn(TableCalculator.GetKeyDataColumn(table)).ToArray() };
			}
		}

		[Test]
		public void LinearCombinationOfTwoTablesInterpolatedOnTheirTimes() {
			TableValue a = Source(new double[] { 0, 10, 20 }, new double[] { 1, 2, 3 });
			TableValue b = Source(new double[] { 0, 20 }, new double[] { 10, 30 });
			TableValue sum = LinearComboFactory.CreateLinearCombination(TableCalculator.DefaultColumnInfoData,
				TableCalculator.DefaultColumnInfoTime, new ExternalValue(a), 2, "value", "time",
				new ExternalValue(b), -1, "value", "time", false);
			double[][] rows = Calculated(sum);
			// 2a - b, with b = 20 interpolated at 10; the last time waits for a later point of
			// every source, as live tables grow.
			Assert.AreEqual(new double[] { 0, 10 }, rows[0]);
			// At time 0 the result is 2·1 − 10 = −8. At time 10 it is 2·2 − 20 = −16.
			Assert.AreEqual(new double[] { -8, -16 }, rows[1]);
		}

		[Test]
		public void ShiftedTableFollowsItsSource() {
			TableValue source = Source(new double[] { 100, 110, 120 }, new double[] { 1, 2, 3 });
			TableValue shifted = CoordShiftFactory.CreateShift(new ExternalValue(source), "value", "time", false);
			// The shift is subtracted from each time, so 100, 110 and 120 become 0, 10 and 20,
			// with the values unchanged.
			CoordShiftFactory.SetShift(shifted, 100);
			double[][] rows = Calculated(shifted);
			Assert.AreEqual(new double[] { 0, 10, 20 }, rows[0]);
			Assert.AreEqual(new double[] { 1, 2, 3 }, rows[1]);

			// A row appended to the source appears, shifted, in the calculated table.
			using (source.Lock(LockType.WRITE)) {
				source.getTimeColumn("time").Add(130);
				source.getDoubleColumn("value").Add(4);
				// The connection flag is added with the row so that all three columns keep the
				// same length.
				source.getConnectionColumn().Add(true);
			}
			// Waiting again lets the recalculation triggered by the appended row finish before the
			// read.
			rows = Calculated(shifted);
			Assert.AreEqual(new double[] { 0, 10, 20, 30 }, rows[0]);
			Assert.AreEqual(new double[] { 1, 2, 3, 4 }, rows[1]);
		}

		[Test]
		public void ShiftedTableFollowsEachChangeOfASourceValue() {
			TableValue source = Source(new double[] { 100, 110, 120 }, new double[] { 1, 2, 3 });
			TableValue shifted = CoordShiftFactory.CreateShift(new ExternalValue(source), "value", "time", false);
			CoordShiftFactory.SetShift(shifted, 100);
			Calculated(shifted);
			// A corrected value, twice: the second correction must not meet the first one's cache.
			for (int k = 1; k <= 2; k++) {
				using (source.Lock(LockType.WRITE)) {
					// Overwrites the middle value in place, so the source keeps its three rows.
					source.getDoubleColumn("value")[1] = 10 * k;
				}
				// The first pass expects 10 and the second expects 20.
				Assert.AreEqual(new double[] { 1, 10 * k, 3 }, Calculated(shifted)[1]);
			}
		}

		[Test]
		public void DifferentiatedTableGivesTheSlopeOfItsSource() {
			// The values rise by 2 per unit of time, so the slope is 2 everywhere.
			TableValue source = Source(new double[] { 0, 1, 2, 3, 4 }, new double[] { 1, 3, 5, 7, 9 });
			TableValue derivative = DifferentiatorFactory.CreateDifferentiator(new ExternalValue(source), "value", "time", false);
			double[] values = Calculated(derivative)[1];
			// A non-empty result keeps the loop below from passing vacuously.
			Assert.IsNotEmpty(values);
			foreach (double value in values)
				Assert.AreEqual(2, value, 1e-9);
		}

		[Test]
		public void SlidingWindowDifferentiatorWaitsForAFullWindowWhereThePartialOneDoesNot() {
			TableValue source = Source(new double[] { 0, 1, 2, 3, 4 }, new double[] { 1, 3, 5, 7, 9 });
			TableValue full = DifferentiatorFactory.CreateDifferentiator(new ExternalValue(source), "value", "time", false);
			TableValue partial = DifferentiatorFactory.CreateDifferentiator(new ExternalValue(source), "value", "time", false);
			// Only partial changes type; full keeps the type the factory gives it.
			DifferentiatorFactory.SetType(partial, DifferentiationType.SlidingWindowPartial);
			// A window of 2 is full once a point older than 2 before the newest has left it.
			DifferentiatorFactory.SetWidth(full, 2);
			DifferentiatorFactory.SetWidth(partial, 2);
			// The full window yields rows at times 3 and 4 only. The partial window starts at time
			// 1.
			Assert.AreEqual(new double[] { 3, 4 }, Calculated(full)[0]);
			Assert.AreEqual(new double[] { 1, 2, 3, 4 }, Calculated(partial)[0]);
		}

		[Test]
		public void IndexCombinationEndsWithItsShortestSource() {
			TableValue a = Source(new double[] { 0, 10, 20 }, new double[] { 1, 2, 3 });
			TableValue b = Source(new double[] { 0, 10 }, new double[] { 10, 20 });
			// This overload takes no time columns, so rows are paired by position.
			TableValue sum = LinearComboFactory.CreateLinearCombination(TableCalculator.DefaultColumnInfoData,
				new ExternalValue(a), 1, "value", new ExternalValue(b), 1, "value", false);
			// The calculator is used without a null check, so this relies on the factory attaching
			// one.
			TableCalculator.GetTableCalculator(sum).WaitForIdleUpdateDone();
			using (sum.Lock(LockType.READ)) {
				// 1 + 10 = 11 and 2 + 20 = 22. The third row of a has no partner in b and is left
				// out.
				Assert.AreEqual(new double[] { 11, 22 }, sum.getDoubleColumn(TableCalculator.GetKeyDataColumn(sum)).ToArray());
			}
		}
	}
}
