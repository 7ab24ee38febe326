using System;

using GaltaVan.UI.Plots;
using GaltaVan.Util;
using NUnit.Framework;

namespace GaltaVan.Tests.UI
{
	[TestFixture]
	public class PlotAxisTests
	{
		[Test]
		public void MajorTicksAreMultiplesOfANiceStep()
		{
			LinearAxis axis = new LinearAxis(AxisType.X);
			axis.setRange(new Range(0, 10));
			Assert.AreEqual(new double[] { 0, 2, 4, 6, 8, 10 }, axis.getMajorTickValues());

			axis.setRange(new Range(-0.013, 0.031));
			Assert.That(axis.getMajorTickValues(), Is.EqualTo(new double[] { -0.01, 0, 0.01, 0.02, 0.03 }).Within(1e-12));
		}

		[Test, Timeout(20000)]
		public void TicksOfARangeOfOneUlpFarFromZeroAreFound()
		{
			// A flat signal of large values: the tick index lies beyond 2^53.
			LinearAxis axis = new LinearAxis(AxisType.Y);
			double min = -1.797e9;
			axis.setRange(new Range(min, BitConverter.Int64BitsToDouble(BitConverter.DoubleToInt64Bits(min) - 1)));
			Assert.IsNotEmpty(axis.getMajorTickValues());
		}

		[Test]
		public void MinorTicksSubdivideTheMajorStepWithoutRepeatingIt()
		{
			LinearAxis axis = new LinearAxis(AxisType.X);
			axis.setRange(new Range(0, 10));
			// step 2 is cut in four: 0.5 apart, the majors left out
			double[] minor = axis.getMinorTickValues();
			Assert.AreEqual(15, minor.Length);
			Assert.AreEqual(0.5, minor[0], 1e-12);
			CollectionAssert.DoesNotContain(minor, 2.0);
		}

		[Test]
		public void AutoscaleToAllDataWidensToWholeTickSteps()
		{
			LinearAxis axis = new LinearAxis(AxisType.Y);
			axis.setStandardAutoscale(StandardAutoscale.MIN_MAX_ALL);
			Assert.IsTrue(axis.Autoscale(new Range(0.3, 9.2)));
			Assert.AreEqual(new Range(0, 10), axis.AxisRange);

			// data of one value gets a range around it
			axis.Autoscale(new Range(5, 5));
			Assert.That(axis.AxisRange.Min, Is.LessThan(5));
			Assert.That(axis.AxisRange.Max, Is.GreaterThan(5));
		}

		[Test]
		public void AutoscaleModesThatFollowTheLatestData()
		{
			LinearAxis axis = new LinearAxis(AxisType.X);
			axis.setRange(new Range(0, 100));

			// locked: the length stays, the range ends at the latest data
			axis.setStandardAutoscale(StandardAutoscale.LOCKED_X);
			axis.Autoscale(new Range(0, 250));
			Assert.AreEqual(new Range(150, 250), axis.AxisRange);

			// max: the start stays, the range ends at the latest data
			axis.setStandardAutoscale(StandardAutoscale.MAX_X);
			axis.Autoscale(new Range(0, 400));
			Assert.AreEqual(new Range(150, 400), axis.AxisRange);

			// manual: nothing moves
			axis.setStandardAutoscale(StandardAutoscale.NONE);
			Assert.IsFalse(axis.Autoscale(new Range(-1000, 1000)));
			Assert.AreEqual(new Range(150, 400), axis.AxisRange);
		}

		[Test]
		public void TimeAxesStepInTheUnitOfTheirTickTexts()
		{
			// a relative time of 200 s is shown in minutes: its ticks fall on half minutes
			LinearAxis axis = new LinearAxis(AxisType.X);
			axis.UnitType = AxisUnitType.RELATIVE_TIME;
			axis.setRange(new Range(0, 200));
			Assert.AreEqual(new double[] { 0, 30, 60, 90, 120, 150, 180 }, axis.getMajorTickValues());
			Assert.AreEqual("0.5m", axis.FormatTick(30));
			axis.setStandardAutoscale(StandardAutoscale.MIN_MAX_ALL);
			axis.Autoscale(new Range(0, 200));
			Assert.AreEqual(new Range(0, 210), axis.AxisRange);

			// an absolute time of ten minutes is shown as hours and minutes: its ticks on whole minutes
			axis.UnitType = AxisUnitType.ABSOLUTE_TIME;
			axis.setRange(new Range(36000, 36600));
			foreach (double v in axis.getMajorTickValues())
				Assert.AreEqual(0, v % 60, "tick " + axis.FormatTick(v));
		}

		[Test]
		public void ValuesMapToPixelsAndBack()
		{
			LinearAxis x = new LinearAxis(AxisType.X);
			x.setRange(new Range(0, 10));
			x.setScreenExtent(100, 300);
			Assert.AreEqual(200, x.AxisToScreen(5));
			Assert.AreEqual(2.5, x.ScreenToAxis(150), 1e-12);

			// y grows upwards: the range's start is at the bottom pixel
			LinearAxis y = new LinearAxis(AxisType.Y);
			y.setRange(new Range(-1, 1));
			y.setScreenExtent(400, 0);
			ScalarAxisScaler scaler = y.CreateScaler();
			Assert.AreEqual(0, scaler.PlotToScreen(1));
			Assert.AreEqual(200, scaler.PlotToScreen(0));
			Assert.AreEqual(-0.5, scaler.ScreenToPlot(300), 1e-12);

			// the scaler follows a later zoom of its axis
			y.setRange(new Range(0, 1));
			Assert.AreEqual(400, scaler.PlotToScreen(0));
		}

		[Test]
		public void LogAxisTicksAtPowersAndMapsByTheLogarithm()
		{
			LogAxis axis = new LogAxis(AxisType.Y);
			axis.setRange(new Range(1, 1000));
			Assert.That(axis.getMajorTickValues(), Is.EqualTo(new double[] { 1, 10, 100, 1000 }).Within(1e-9));
			axis.setScreenExtent(300, 0);
			Assert.AreEqual(200, axis.AxisToScreen(10));

			axis.setStandardAutoscale(StandardAutoscale.MIN_MAX_ALL);
			axis.Autoscale(new Range(0.02, 35));
			Assert.AreEqual(0.01, axis.AxisRange.From, 1e-15);
			Assert.AreEqual(100, axis.AxisRange.To, 1e-12);

			// a range reaching zero has no place on a log axis
			axis.setRange(new Range(0, 10));
			Assert.AreEqual(100, axis.AxisRange.To, 1e-12);
		}

		[Test]
		public void ReciprocalAxisSpacesByOneOverTheShiftedValue()
		{
			ReciprocalAxis axis = new ReciprocalAxis(AxisType.X);
			axis.ReciprocalOffset = 273.15;
			axis.setRange(new Range(0, 100));
			axis.setScreenExtent(0, 1000);
			double expected = (1 / 273.15 - 1 / 323.15) / (1 / 273.15 - 1 / 373.15) * 1000;
			Assert.AreEqual(expected, axis.AxisToScreenDouble(50), 1e-9);
			Assert.AreEqual(50, axis.ScreenToAxis(expected), 1e-9);
		}
	}
}
