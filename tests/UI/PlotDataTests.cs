/*
 * Tests for plot data sources and the integral interval counter. A counting array subclass records
 * each call to its lock, unlock and active-change hooks. The tests use it to check that a range
 * read takes the source lock once under an outer lock, and that reference counting raises the
 * active change only at its edges. The line array test checks change notification, point count and
 * per-column ranges. The interval counter test traces how joined curve points, function domains
 * and explicit intervals combine.
 */
using System;
using NUnit.Framework;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;
using GaltaVan.Util.StdMath.Function;
using GaltaVan.UI.Plots;

namespace GaltaVan.Tests.UI
{
    public class PlotDataTests
    {
        /// <summary>Points from arrays; counts the source locks it takes.</summary>
        class CountingArray : PlotDataArray
        {
            /// <summary>
            /// X holds a NaN and values out of order, so its range must skip the NaN and take the
            /// extremes: from 3, -1 and 7 that is -1 to 7.
            /// </summary>
            public double[] X = { 3, -1, double.NaN, 7 };
            public double[] Y = { 1, 2, 3, 4 };
            public int SourceLocks, SourceUnlocks, ActiveChanges;

            public override int getNumData() { return X.Length; }

            /// <summary>
            /// Writes the point into entries 0 and 1, in the X, Y order getDataTypes returns, and
            /// returns false only for position 0. Since 3 lies inside -1..7, the range test passes
            /// whether or not position 0 counts.
            /// </summary>
            public override bool getDataAt(int pos, PlotData plotData)
            {
                plotData.entries[0].val = X[pos];
                plotData.entries[1].val = Y[pos];
                return pos > 0;
            }

            public override PlotDataType[] getDataTypes() { return new[] { PlotDataType.X, PlotDataType.Y }; }
            /// <summary>
            /// Each hook only counts, so a test can tell how often the base class reached the
            /// source.
            /// </summary>
            protected override void doLock() { ++SourceLocks; }
            protected override void doUnlock() { ++SourceUnlocks; }
            protected override void OnActiveChanged(EventArgs e) { ++ActiveChanges; }
        }

        [Test]
        public void LineArrayTellsListenersAndReportsItsRange()
        {
            LinePlotDataArray line = new LinePlotDataArray();
            int changes = 0;
            line.Changed += delegate { ++changes; };
            int before = line.getDataChanges();

            // The arguments read as x1, y1, x2, y2, giving points (5, 10) and (-2, 4). X then
            // spans -2..5 and Y spans 4..10 whatever the order of the points. One call raises
            // Changed once and adds one to the change count.
            line.SetLine(5, 10, -2, 4);

            Assert.AreEqual(1, changes);
            Assert.AreEqual(before + 1, line.getDataChanges());
            Assert.AreEqual(2, line.getNumData());
            Assert.AreEqual(new Range(-2, 5), line.getRange(line.IndexOf(PlotDataType.X)));
            Assert.AreEqual(new Range(4, 10), line.getRange(line.IndexOf(PlotDataType.Y)));

            line.RemoveLine();
            Assert.AreEqual(2, changes);
            Assert.AreEqual(0, line.getNumData());
            // With no points the range is not valid, rather than an empty range at zero.
            Assert.IsFalse(line.getRange(0).IsValid);
        }

        [Test]
        public void RangeSkipsNaNAndReadsUnderOneNestedLock()
        {
            CountingArray array = new CountingArray();
            // The outer Lock is the one that reaches doLock. getRange locks again inside it, and
            // that nested pair must neither lock the source again nor release it.
            array.Lock();
            Range x = array.getRange(0);
            Assert.AreEqual(0, array.SourceUnlocks, "inner unlock keeps the outer lock");
            array.Unlock();

            Assert.AreEqual(new Range(-1, 7), x);
            Assert.AreEqual(1, array.SourceLocks);
            Assert.AreEqual(1, array.SourceUnlocks);
            // A further Unlock with no Lock left must throw.
            Assert.Throws<InvalidOperationException>(array.Unlock);
        }

        [Test]
        public void ActiveWhileReferenced()
        {
            CountingArray array = new CountingArray();
            array.AddReference();
            array.AddReference();
            Assert.IsTrue(array.Active);
            array.RemoveReference();
            Assert.IsTrue(array.Active);
            array.RemoveReference();

            Assert.IsFalse(array.Active);
            // Two references and two releases give only two active changes: going from zero to one
            // and back from one to zero.
            Assert.AreEqual(2, array.ActiveChanges, "raised on the first reference and on the last release only");
            Assert.Throws<InvalidOperationException>(array.RemoveReference);
        }

        class Line : SimpleFunction.Interval
        {
            /// <summary>
            /// The line y = x over min..max.
            /// </summary>
            public Line(double min, double max) : base(min, true, max, true) { }
            public override double evaluate(double x) { return x; }
        }

        [Test]
        public void IntervalCounterKeepsWhereEveryCurveIsJoined()
        {
            IntegralIntervalCounter counter = new IntegralIntervalCounter(true);
            IDoubleVector x = new ReadOnlyDoubleVector(new double[] { 0, 1, 2, 3, 4, 5 });
            // Point 2 is not joined to point 3: a gap from 2 to 3.
            IBoolVector connectNext = new ReadOnlyBoolVector(new[] { true, true, false, true, true, false });
            SimpleFunction function = new SimpleFunction(new SimpleFunction.Interval[] { new Line(0.5, 4.5) });

            // The expectations below keep only what lies between the two beginCount values, in
            // either order: (5, -1) keeps -1 to 5, (0, 5) keeps 0 to 5, and (3.5, 0.5) keeps 0.5
            // to 3.5.
            counter.beginCount(5, -1);
            // The joined points give 0..2 and 3..5. Intersected with the function's 0.5..4.5 they
            // give 0.5..2 and 3..4.5, the two intervals asserted below.
            counter.addCurve(x, false, null, connectNext, true);
            counter.addCurve(function, true);
            counter.endCount();

            Assert.AreEqual(2, counter.getNumIntervals());
            Assert.AreEqual(0.5, counter.getIntervalStart(0));
            Assert.AreEqual(2, counter.getIntervalEnd(0));
            Assert.AreEqual(3, counter.getIntervalStart(1));
            Assert.AreEqual(4.5, counter.getIntervalEnd(1));

            counter.beginCount(0, 5);
            // An interval wholly outside 0..5 leaves nothing.
            counter.addInterval(6, 8, true);
            counter.endCount();
            Assert.AreEqual(0, counter.getNumIntervals());

            counter.beginCount(3.5, 0.5);
            // This curve is joined 0..1 and 2..4. The interval 0..3 cuts that to 0..1 and 2..3,
            // and the bounds 0.5..3.5 cut 0..1 to 0.5..1.
            counter.addCurve(new ArrayDoubleVector(new double[] { 0, 1, 2, 3, 4 }), false, null, new ArrayBoolVector(new bool[] { true, false, true, true, true }), true);
            counter.addInterval(0, 3, true);
            counter.endCount();
            Assert.AreEqual(2, counter.getNumIntervals());
            Assert.AreEqual(new double[] { 0.5, 1, 2, 3 }, new double[] {
                counter.getIntervalStart(0), counter.getIntervalEnd(0), counter.getIntervalStart(1), counter.getIntervalEnd(1) });
        }
    }
}
