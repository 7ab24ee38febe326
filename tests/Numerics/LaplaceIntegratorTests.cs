/*
 * A reference computed here checks the approximate Laplace integrators. Convolve steps exact
 * exponential convolutions of samples over 1 s steps for a list of inverse time constants. Each
 * integrator's result at those same values is compared with it under a relative tolerance. Further
 * tests cover the twin integrator of two signals and its recalling variant fed from a full
 * history, copying and pilfering of state, zero time constants, and a convolution evaluator whose
 * time constant changes after use.
 */
using System;
using NUnit.Framework;
using GaltaVan.LabAssistant.Util.Dynamics;

namespace GaltaVan.Tests.Numerics
{
	/// <summary>
	/// The approximate Laplace integrators keep normalised exponential averages per slot; at a
	/// slot's own time constant the convolution they give is that of the held samples.
	/// </summary>
	[TestFixture]
	public class LaplaceIntegratorTests
	{
		// Slots of 100 s, 50 s, 25 s and 12.5 s, and the plain integral.
		static readonly double[] ooTaus = { 0, 0.01, 0.02, 0.04, 0.08 };

		/// <summary>
		/// A sine plus a sawtooth of period 7 rising by 0.1 per step; Source2 is a slower cosine,
		/// so the two signals of the twin tests differ.
		/// </summary>
		static double Source1(int t) { return Math.Sin(t / 15.0) + (t % 7) * 0.1; }
		static double Source2(int t) { return Math.Cos(t / 40.0); }

		// Convolutions of samples held over each step: C' = exp(-a dt) C + x (1 - exp(-a dt)) / a.
		static void Convolve(double[] c, double x, double dt, double[] taus) {
			// Entries are inverse time constants a; a == 0 is the plain integral. Example with a =
			// 0.01, dt = 1: e ≈ 0.99005, so c becomes 0.99005 c + 0.99502 x.
			for (int k = 0; k < taus.Length; k++) {
				double a = taus[k];
				if (a == 0) {
					c[k] += x * dt;
				} else {
					double e = Math.Exp(-a * dt);
					c[k] = e * c[k] + x * (1 - e) / a;
				}
			}
		}

		/// <summary>
		/// With 4 the list grows to nine entries; a negative a gives e &gt; 1, a growing kernel,
		/// and (1 - e) / a stays positive, so the same step applies.
		/// </summary>
		[TestCase(0)]
		[TestCase(4)]
		public void ConvolutionAtExactSlotsMatchesHeldSamples(int numNegative) {
			// Negative time constants (growing kernels) have their slots past the integral's.
			double[] taus = numNegative == 0 ? ooTaus : new double[] { 0, 0.01, 0.02, 0.04, 0.08, -0.01, -0.02, -0.04, -0.08 };
			ApproximateLaplaceIntegrator2 integrator = new ApproximateLaplaceIntegrator2(new ApproxExpData2(100, 2, 4, numNegative));
			double[] c = new double[taus.Length];
			// The sample at t = 0 gets dt 0 and only starts the run; each later sample is weighted
			// over the 1 s step that ends at it.
			for (int t = 0; t <= 200; t++) {
				integrator.Input(t, Source1(t));
				Convolve(c, Source1(t), t == 0 ? 0 : 1, taus);
			}
			for (int k = 0; k < taus.Length; k++) {
				// The tolerance is relative to the reference's size, so large and small slots are
				// held to the same precision.
				Assert.AreEqual(c[k], integrator.CalculateApproxConvolution(taus[k]), 1e-9 * Math.Abs(c[k]), "1/tau " + taus[k]);
			}
		}

		[TestCase(false)]
		[TestCase(true)]
		public void TwinIntegralIsIntegralOfConvolutionProducts(bool recalling) {
			// Stepped on every input, or (recalling) brought up to date from the full history when
			// read, here once half way through as well.
			ApproxExpData2 data = new ApproxExpData2(100, 2, 4, 0);
			// Two columns, one per source, from which the recalling integrators catch up when
			// read.
			MultiColumnFullHistory history = new MultiColumnFullHistory(2);
			ApproximateLaplaceIntegrator2 integrator1 = recalling ? new RecallingApproxLaplaceIntegrator2(data, history[0]) : new ApproximateLaplaceIntegrator2(data);
			ApproximateLaplaceIntegrator2 integrator2 = recalling ? new RecallingApproxLaplaceIntegrator2(data, history[1]) : new ApproximateLaplaceIntegrator2(data);
			TwinApproxLaplaceIntegrator2 twin = new TwinApproxLaplaceIntegrator2(integrator1, integrator2);
			int n = ooTaus.Length;
			double[] c1 = new double[n], c2 = new double[n];
			// q[k, l] builds the integral of the product of the two reference convolutions by the
			// same step rule, the twin's expected value at each pair.
			double[,] q = new double[n, n];
			for (int t = 0; t <= 300; t++) {
				history.Add(t, new double[] { Source1(t), Source2(t) });
				integrator1.Input(t, Source1(t));
				integrator2.Input(t, Source2(t));
				double dt = t == 0 ? 0 : 1;
				Convolve(c1, Source1(t), dt, ooTaus);
				Convolve(c2, Source2(t), dt, ooTaus);
				for (int k = 0; k < n; k++)
					for (int l = 0; l < n; l++)
						q[k, l] += dt * c1[k] * c2[l];
				// For the recalling case this read brings both integrators up to date midway, so
				// the final reads check a catch-up that resumes from an earlier one.
				if (t == 150)
					twin.CalculateApproxConvolution(0.02, 0.04);
			}
			for (int k = 0; k < n; k++)
				for (int l = 0; l < n; l++)
					Assert.AreEqual(q[k, l], twin.CalculateApproxConvolution(ooTaus[k], ooTaus[l]), 1e-9 * Math.Abs(q[k, l]));
		}

		[Test]
		public void ExpConvolutionFollowsASmallTimeConstantChangeOnTwoSecondSamples() {
			double[] t = new double[50], y = new double[50];
			// Samples are 2 s apart while the sources are indexed by sample number.
			for (int i = 0; i < t.Length; i++) { t[i] = 2 * i; y[i] = Source1(i); }
			ExpConvolutionEvaluator shifted = new ExpConvolutionEvaluator(new GaltaVan.Util.ArrayDoubleVector(t), new GaltaVan.Util.ArrayDoubleVector(y), 10);
			// This first evaluation at 10 gives the evaluator its state at that time constant
			// before it is changed by 0.005.
			shifted.EvaluateIndex(49);
			shifted.TimeConstant = 10.005;
			ExpConvolutionEvaluator exact = new ExpConvolutionEvaluator(new GaltaVan.Util.ArrayDoubleVector(t), new GaltaVan.Util.ArrayDoubleVector(y), 10.005);
			Assert.AreEqual(exact.EvaluateIndex(49), shifted.EvaluateIndex(49), 1e-6);
		}

		[Test]
		public void CopiedTwinOfPlainIntegratorsGivesTheSameConvolution() {
			ApproxExpData2 data = new ApproxExpData2(100, 2, 4, 0);
			ApproximateLaplaceIntegrator2 integrator1 = new ApproximateLaplaceIntegrator2(data);
			ApproximateLaplaceIntegrator2 integrator2 = new ApproximateLaplaceIntegrator2(data);
			TwinApproxLaplaceIntegrator2 twin = new TwinApproxLaplaceIntegrator2(integrator1, integrator2);
			for (int t = 0; t <= 200; t++) {
				integrator1.Input(t, Source1(t));
				integrator2.Input(t, Source2(t));
			}
			// The copy's integrators never receive input, so a matching result can come only from
			// the state CopyState carries over.
			TwinApproxLaplaceIntegrator2 copy = new TwinApproxLaplaceIntegrator2(new ApproximateLaplaceIntegrator2(data), new ApproximateLaplaceIntegrator2(data));
			TwinApproxLaplaceIntegrator2.CopyState(twin, copy);
			double expected = twin.CalculateApproxConvolution(0.02, 0.04);
			Assert.AreEqual(expected, copy.CalculateApproxConvolution(0.02, 0.04), 1e-12 * Math.Abs(expected));
		}

		[Test]
		public void IntegralsOfAZeroTimeConstantAreZero() {
			ApproxDecayDecayIntegrator integrator = new ApproxDecayDecayIntegrator(ApproxExpData.FromRange(100, 1, 2), ApproxExpData.FromRange(100, 1, 2));
			for (int t = 0; t <= 50; t++)
				integrator.Input(GaltaVan.Util.AbsTime.FromDouble(t));
			// Inputs of times alone at 0 to 50; a zero first argument has to give exactly zero,
			// here and from the set's decay integrators below.
			Assert.AreEqual(0, integrator.CalculateApproxIntegral(0, 10));
			ApproximateLaplaceIntegralSet set = new ApproximateLaplaceIntegralSet(1, 2, 100, null, null);
			for (int t = 0; t <= 50; t++)
				set.Input(GaltaVan.Util.AbsTime.FromDouble(t), new double[] { Source1(t) });
			Assert.AreEqual(0, set.GetDecayIntegrator(0).CalculateApproximateConvoIntegral(0));
			Assert.AreEqual(0, set.GetDecayConvoIntegrator(0).CalculateApproxDecayConvolutionIntegral(0, 10));
		}

		[Test]
		public void PilferedSetGivesTheSourceDecayConvolutions() {
			ApproximateLaplaceIntegralSet src = new ApproximateLaplaceIntegralSet(1, 2, 100, null, null);
			for (int t = 0; t <= 50; t++)
				src.Input(GaltaVan.Util.AbsTime.FromDouble(t), new double[] { Source1(t) });
			ApproximateLaplaceIntegralSet dst = new ApproximateLaplaceIntegralSet(1, 2, 100, null, null);
			dst.Pilfer(src, new int?[] { 0 });
			double expected = src.GetDecayConvoIntegrator(0).CalculateApproxDecayConvolutionIntegral(20, 40);
			// Guards against the comparison passing as two zeros, as a zero time constant would
			// give.
			Assert.AreNotEqual(0, expected);
			// dst received no input of its own, so its result equals the source's only through
			// what Pilfer took over.
			Assert.AreEqual(expected, dst.GetDecayConvoIntegrator(0).CalculateApproxDecayConvolutionIntegral(20, 40), 1e-12 * Math.Abs(expected));
		}

		[Test]
		public void PilferedSecondSetGivesTheSourceTwinConvolutions() {
			ApproxExpData2 data = new ApproxExpData2(100, 2, 4, 0);
			ApproximateLaplaceIntegralSet2 src = new ApproximateLaplaceIntegralSet2(2, data, null, null);
			for (int t = 0; t <= 50; t++)
				src.Input(t, new double[] { Source1(t), Source2(t) });
			ApproximateLaplaceIntegralSet2 dst = new ApproximateLaplaceIntegralSet2(2, data, null, null);
			dst.Pilfer(src, new int?[] { 0, 1 });
			// The twin product of columns 0 and 1; dst again matches only through the pilfered
			// state.
			double expected = src.GetExpSqIntegrator(0, 1).CalculateApproxConvolution(0.02, 0.04);
			Assert.AreEqual(expected, dst.GetExpSqIntegrator(0, 1).CalculateApproxConvolution(0.02, 0.04), 1e-12 * Math.Abs(expected));
		}
	}
}
