/*
 * Checks BruteNumericLaplaceIntegralSet2 against independent trapezoid integrations over a
 * two-column history of 1000 samples at times 0 to 999. For single exponential sums, KillInitial
 * strips the set's initial-value term and the result is compared with BruteExpConvolute. For
 * squared sums, both convolution parts and the product of the initials are removed before
 * comparing with BruteExpSqIntegrate. Differences are divided by CalculateNormArea, or a product
 * of two, and must stay under 1e-9 for positive, zero and negative reciprocal time constants.
 */
using System;
using NUnit.Framework;
using GaltaVan.Core;

namespace GaltaVan.LabAssistant.Util.Dynamics.Test {
	[TestFixture]
    public class BruteNumericLaplaceIntegratorSet2_Test {
		#region Test definitions
        /// <summary>
        /// Integral of exp(-ooTau*t) from 0 to sumDeltaTime, used to scale the differences; an
        /// ooTau of 0 gives the duration itself. Example: ooTau 0.5 and duration 2 give 2*(1 -
        /// e^-1) = 1.26.
        /// </summary>
        private static double CalculateNormArea(double sumDeltaTime, double ooTau) {
            if (ooTau == 0) {
                return sumDeltaTime;
            } else {
                double timeConstant = 1/ooTau;
                return timeConstant*(1-Math.Exp(-ooTau*sumDeltaTime));
            }
        }

		/// <summary>
		/// Trapezoid integral of Y weighted by exp(-(tRef - t)*ooTau), where tRef is the time of
		/// the point at index age, over indices from age+1 up to Count-age-1. Each step adds the
		/// mean Y times the difference of the two weights times tau, or the mean Y times dt when
		/// ooTau is 0. Initial is returned as 0.
		/// </summary>
		private static ExpSum BruteExpConvolute(IHistory history, int age, double ooTau) {
            int age0 = history.Count - age;
            double integral = 0;
            double timeConstant = 1/ooTau;

			DataPoint current = history.GetPoint(age);
			DataPoint last = current;
            for (int i = age+1; i < age0; i++) {
                DataPoint next = history.GetPoint(i);
                double ySum = (next.Y+last.Y)/2;
                double g0 = Math.Exp(-(current.Time-last.Time)*ooTau);
                double g1 = Math.Exp(-(current.Time-next.Time)*ooTau);
                if (ooTau != 0) {
                    integral += -ySum * (g1-g0) * timeConstant;
                } else {
                    double dt = last.Time-next.Time;
                    integral += dt*ySum;
                }
                last = next;
            }
			return new ExpSum(0,integral);
		}

        /// <summary>
        /// Removes the initial-value term, Initial times exp(-ooTau*sumDeltaTime), from the
        /// integral and returns an ExpSum whose Initial is 0.
        /// </summary>
        private static ExpSum KillInitial(ExpSum expSum, double ooTau, double sumDeltaTime) {
            double newIntegral = expSum.Integral - expSum.Initial*Math.Exp(-ooTau*sumDeltaTime);
            return new ExpSum(0,newIntegral);
        }

        /// <summary>
        /// The duration is the time of the point at index age minus the time of the last point.
        /// </summary>
        private static ExpSum KillInitial(ExpSum expSum, IHistory history, int age, double ooTau) {
            double sumDeltaTime = history.GetPoint(age).Time-history.GetPoint(history.Count-1).Time;
            return KillInitial(expSum, ooTau, sumDeltaTime);
        }

		/// <summary>
		/// Walks from index age0-1 down to age. For each source it keeps a running exponential
		/// average of the trapezoid-mean Y scaled by its time constant, or a plain running integral
		/// when that source's ooTau is 0. Each step adds dt times the product of the two. Only the
		/// Integral of the returned ExpSqSum carries a result.
		/// </summary>
		private static ExpSqSum BruteExpSqIntegrate(
			IHistory history1, IHistory history2,
			int age, double ooTau1, double ooTau2) {

            // Iterate backwards in time.
            int age0 = history1.Count - age;

            double timeConstant1 = 1/ooTau1;
            double timeConstant2 = 1/ooTau2;

            DataPoint current1 = history1.GetPoint(age0-1);
            DataPoint current2 = history2.GetPoint(age0-1);
            double integral = 0;
            double acc1 = 0;
            double acc2 = 0;

            for (int i = age0-2; i >= age; i--) {
                DataPoint next1 = history1.GetPoint(i);
                double ySum1 = (next1.Y+current1.Y)/2;
                DataPoint next2 = history2.GetPoint(i);
                double ySum2 = (next2.Y+current2.Y)/2;

                double dt = next1.Time-current1.Time; // Using just one current time.

                if (ooTau1 == 0) {
                    acc1 += dt*ySum1;
                } else {
                    double g1 = Math.Exp(-dt*ooTau1);
                    acc1 = g1*acc1 + ySum1*timeConstant1*(1-g1);
                }
                if (ooTau2 == 0) {
                    acc2 += dt*ySum2;
                } else {
                    double g2 = Math.Exp(-dt*ooTau2);
                    acc2 = g2*acc2 + ySum2*timeConstant2*(1-g2);
                }

                integral += dt*acc1*acc2;

                current1 = next1;
                current2 = next2;
            }

            ExpSum emptyExp1 = new ExpSum(0,0);
            ExpSum emptyExp2 = new ExpSum(0,0);
            return new ExpSqSum(0,0,1,integral,emptyExp1,emptyExp2);
		}

		#endregion

        private static void TestExpSum(MultiColumnFullHistory sourceHistory, double ooTau) {
            IHistory history1 = sourceHistory[0];
            BruteNumericLaplaceIntegralSet2 set = new BruteNumericLaplaceIntegralSet2(sourceHistory, 5, null);
            int age = 0;
            double absDur = history1.GetPoint(age).Time-history1.GetPoint(history1.Count-1).Time;

            IExpSumEvaluator evaluator = set.GetExpSum(0,0);
            ExpSum bruteExpSum = evaluator.Evaluate(ooTau);
            ExpSum bruteTrimmed = KillInitial(bruteExpSum, history1, age, ooTau);
            ExpSum bruteStandard = BruteExpConvolute(history1, age, ooTau);

            double normArea = CalculateNormArea(absDur, ooTau);
            double brutDiff = (bruteTrimmed.Integral - bruteStandard.Integral)/normArea;

            Assert.IsTrue(Math.Abs(brutDiff) < 1e-9);
        }

        /// <summary>
        /// Trims the initial-value terms from both convolution parts, using the negated reciprocal
        /// time constants. It then removes the product of the two initials times partialIntegral,
        /// the integral of the extrapolated exponential product over the duration, and returns what
        /// remains.
        /// </summary>
        private static ExpSqSum KillInitial(ExpSqSum expSqSum, double ooTau1, double ooTau2, double sumDeltaTime) {
            ExpSum trim1 = KillInitial(expSqSum.I1G2Conv1, -ooTau1, sumDeltaTime);
            ExpSum trim2 = KillInitial(expSqSum.I2G1Conv2, -ooTau2, sumDeltaTime);

            // Calculate integral of extrapolation of curves, to form offset.
            double partialIntegral;
            double ooTauSum = ooTau1+ooTau2;
            if (ooTauSum == 0) {
                partialIntegral = sumDeltaTime;
            } else {
                partialIntegral = 1/ooTauSum*(Math.Exp(-ooTauSum*sumDeltaTime)-1);
            }
            double offset = -expSqSum.Initial1 * expSqSum.Initial2 * partialIntegral;

            double remainingInt = offset - trim1.Integral - trim2.Integral + expSqSum.Integral;
            return new ExpSqSum(0,0,1,remainingInt,ExpSum.Zero, ExpSum.Zero);
        }

        /// <summary>
        /// Pairs sources 0 and 1 with tau indices 0 and 1, and normalizes the difference by the
        /// product of both sources' norm areas.
        /// </summary>
        private static void TestExpSqSum(MultiColumnFullHistory sourceHistory, double ooTau1, double ooTau2) {
            IHistory history1 = sourceHistory[0];
            IHistory history2 = sourceHistory[1];
            BruteNumericLaplaceIntegralSet2 set = new BruteNumericLaplaceIntegralSet2(sourceHistory, 5, null);
            int age = 0;

            BruteExpConvolute(history1, age, ooTau1);
            BruteExpConvolute(history2, age, ooTau2);

            double absDur = history1.GetPoint(age).Time-history1.GetPoint(history1.Count-1).Time;

            IExpSqSumEvaluator evaluator = set.GetExpSqSum(0,1,0,1);
            ExpSqSum bruteExpSqSum = evaluator.Evaluate(ooTau1, ooTau2);
            ExpSqSum bruteTrimmed = KillInitial(bruteExpSqSum, ooTau1, ooTau2, absDur);
            ExpSqSum bruteStandard = BruteExpSqIntegrate(history1, history2, age, ooTau1, ooTau2);

            double normArea1 = CalculateNormArea(absDur, ooTau1);
            double normArea2 = CalculateNormArea(absDur, ooTau2);

            double brutDiff = (bruteTrimmed.Integral - bruteStandard.Integral)/(normArea1*normArea2);

            Assert.IsTrue(Math.Abs(brutDiff) < 1e-9);
        }

		[Test]
        public static void Test() {
            MultiColumnFullHistory sourceHistory = new MultiColumnFullHistory(2);
            double[] sample = new double[2];
            // Source 0 is a slow cosine of amplitude 32 and source 1 a faster sine of amplitude
            // 22, both sampled at unit time steps.
            for (int i = 0; i < 1000; i++) {
                double time = i;
                sample[0] = 32*Math.Cos(time/100);
                sample[1] = 22*Math.Sin(time/27+14);
                sourceHistory.Add(time, sample);
            }

            BruteNumericLaplaceIntegralSet2 set = new BruteNumericLaplaceIntegralSet2(sourceHistory, 5, null);

            // Zero and negative reciprocal time constants exercise the helper branches that treat
            // ooTau == 0 separately, as well as the growing-exponential case.
            TestExpSum(sourceHistory, 1/27.0);
            TestExpSum(sourceHistory, 0);
            TestExpSum(sourceHistory, -1/270.0);

            TestExpSqSum(sourceHistory, -1/270.0, 1/44.0);
            TestExpSqSum(sourceHistory, 1/27.0, 1/44.0);
            TestExpSqSum(sourceHistory, 0, 1/44.0);
            TestExpSqSum(sourceHistory, 1/27.0, 0);
            Console.WriteLine("kjh");
		}
	}
}
