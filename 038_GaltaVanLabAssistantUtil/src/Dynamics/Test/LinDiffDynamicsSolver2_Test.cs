/*
 * NUnit tests that fit time constants of linear first-order dynamics. Each test first runs a
 * reference case through the older LinDiffDynamicsSolver, with no assertions. It then builds the
 * same model with EquationAssembler and compiles it to an ILagrangianProvider. Per-step sources
 * from that provider's source assembler are fed into LinDiffDynamicsSolver2, and the fitted
 * parameters are checked. The measured signals are generated from known time constants, so the
 * expected values can be read off the generator.
 */
using System;

using NUnit.Framework;
using GaltaVan.Util;
using GaltaVan.Mathematics;

namespace GaltaVan.LabAssistant.Util.Dynamics.Test {
	[TestFixture]
	public class LinDiffDynamicsSolver2_Test {
		#region Reference tests
		/// <summary>
		/// This function as well as the method it directly calls represent reference tests.
		/// Using old code, we test that simulation etc. work correctly.
		/// </summary>
		static void TestSingleTimeConstantRef() {
			// Single time constant test
			LinDiffDynamicsSolver lds = new LinDiffDynamicsSolver();
			// Uses the same solver options as the LinDiffDynamicsSolver2 run below, so the two
			// runs are comparable.
			lds.InvestigateLinearityEmpirically = true;
			lds.AllowApproximation = false;
			lds.RecordHistory = true;
			lds.AllowJustInTimeEvaluation = false;

			HandleLinearTerm hState = lds.AllocateState();
			HandleLinearTerm hInput = lds.AddInput("Input");
			HandleLinearTerm hMeasured = lds.AddInput("Measured");
			// Models dx/dt = (input - x)/tau with tau in parameters[0]. The second delegate
			// returns parameters[1], the value fitted alongside tau.
			lds.AddState(hState,
				delegate(double[] parameters) {
					double tau = parameters[0];
					return (1 / tau) * (hInput - hState);
				},
				delegate(double[] parameters) {
					double error = parameters[1];
					return error;
				});

			// Starting guesses are tau 3500 and 0, with step sizes 0.1 and 1e-6, and the residual
			// is measured minus state.
			lds.Begin(
				new double[] { 3500d, 0 },
				new double[] { 0.1, 1e-6 },
				delegate(double[] parameters) {
					return LinearEquation.WrapSet(hMeasured - hState);
				},
				delegate(double[] parameters) {
					return true;
				});
			lds.BeginInputSet();
			for(int i = 0; i < 1000; i++) {
				lds.BeginInput(AbsTime.FromDouble(i));
				lds.Input(hInput, 1);
				// exp(-t/3600) + 1 solves the model exactly with constant input 1 and tau 3600,
				// since its slope is -(m - 1)/3600 = (1 - m)/3600. It starts at 2.
				lds.Input(hMeasured, Math.Exp(-i/3600.0) + 1);
				lds.EndInput();
			}
			lds.EndInputSet();
			System.Console.WriteLine("khasdf");
		}

		#endregion
		[Test]
		public static void TestSingleTimeConstant() {
			// The reference case has no assertions, so only an exception thrown from it can fail
			// this test.
			TestSingleTimeConstantRef();
			EquationAssembler asm = new EquationAssembler();

			// Single time constant test
			HandleLinearTerm hState = asm.AllocateState();
			HandleLinearTerm hInput = asm.AddInput("Input");
			HandleLinearTerm hMeasured = asm.AddInput("Measured");
			// Same model as the reference but with no delegate for a second parameter. The
			// extended vector still holds more entries than pars, and the test reads the second
			// one as err.
			asm.AddState(hState,
				delegate(double[] parameters) {
					double tauState = parameters[0];
					return (1 / tauState) * (hInput - hState);
				},
				null);
			double[] pars = new double[] { 3500d };
			double[] parsStrideGuess = new double[] { 0.1 };
			ILagrangianProvider lp = asm.Compile(pars,
				delegate(double[] parameters) {
					return LinearEquation.WrapSet(hMeasured - hState);
				},
				delegate(double[] parameters) {
					return true;
				});
			double[] extPars = EquationAssembler.ExtendGuess(lp, pars);
			double[] extParStrideGuess = EquationAssembler.ExtendStepVecGuess(lp, parsStrideGuess);
			lp.GetLagrangian(extPars);
			ILinDiffSourceAssembler asmLin = lp.SourceAssembler;

			LinDiffDynamicsSolver2 lds = new LinDiffDynamicsSolver2(lp);
			lds.InvestigateLinearityEmpirically = true;
			lds.AllowApproximation = false;
			lds.RecordHistory = true;
			lds.AllowJustInTimeEvaluation = false;

			lds.Begin(extPars, extParStrideGuess);
			lds.BeginInputSet();
			for(int i = 0; i < 1000; i++) {
				// Each time step is assembled as Begin, inputs, End, and the resulting sources are
				// passed to the solver.
				asmLin.Begin(AbsTime.FromDouble(i));
				asmLin.Input(hInput, 1);
				asmLin.Input(hMeasured, Math.Exp(-i/3600.0) + 1);
				AssembledSources sources = asmLin.End();
				lds.Input(sources);
			}
			lds.EndInputSet();
			double[] pars2 = lds.CurrentParameters;
			double tau = pars2[0];
			double err = pars2[1];
			// Requires tau within 10 of the generating 3600 and the extra parameter within 0.01 of
			// 2, the measured value at time 0.
			Assert.IsTrue(Math.Abs(tau - 3600) < 10);
			Assert.IsTrue(Math.Abs(err - 2) < 0.01);
		}
		#region Reference tests
		/// <summary>
		/// Reference twin case. It is a chain where the first state follows the input with
		/// parameters[0] and the second follows the first with parameters[1]. parameters[2] and [3]
		/// are the extra per-state values.
		/// </summary>
		static void TestTwinTimeConstantRef() {
			// Twin time constant test
			LinDiffDynamicsSolver lds = new LinDiffDynamicsSolver();
			lds.InvestigateLinearityEmpirically = true;
			lds.AllowApproximation = false;
			lds.RecordHistory = true;
			lds.AllowJustInTimeEvaluation = false;

			HandleLinearTerm hState = lds.AllocateState();
			HandleLinearTerm hState2 = lds.AllocateState();
			HandleLinearTerm hInput = lds.AddInput("Input");
			HandleLinearTerm hMeasured = lds.AddInput("Measured");
			lds.AddState(hState,
				delegate(double[] parameters) {
					double tau = parameters[0];
					return (1 / tau) * (hInput - hState);
				},
				delegate(double[] parameters) {
					double error = parameters[2];
					return error;
				});
			lds.AddState(hState2,
				delegate(double[] parameters) {
					double tau = parameters[1];
					return (1 / tau) * (hState - hState2);
				},
				delegate(double[] parameters) {
					double error = parameters[3];
					return error;
				});

			lds.Begin(
				new double[] { 3500d, 470, 0, 0 },
				new double[] { 0.1, 0.1, 1e-6, 1e-6 },
				delegate(double[] parameters) {
					return LinearEquation.WrapSet(hMeasured - hState2);
				},
				delegate(double[] parameters) {
					return true;
				});
			lds.BeginInputSet();
			// Generator states start at 1 and 2. On the first pass dt is 0, so they are still 1
			// and 2 at time 0.
			double x1 = 1;
			double x2 = 2;
			double oldTime = 0;
			for(int i = 0; i < 2000; i++) {
				double currTime = i;
				double dt = currTime-oldTime;
				double value = Math.Cos(currTime/500.0) + Math.Sin(currTime/1111.0);
				// Forward Euler with step 1 for the chain with time constants 3600 and 500, which
				// the fit should recover from the 3500 and 470 guesses.
				double dx1 = (value - x1)/3600;
				double dx2 = (x1 - x2)/500;
				x1 += dt*dx1;
				x2 += dt*dx2;
				lds.BeginInput(AbsTime.FromDouble(currTime));
				lds.Input(hInput, value);
				// Only the second state is measured, matching the residual measured minus hState2.
				lds.Input(hMeasured, x2);
				lds.EndInput();
				oldTime = currTime;
			}
			lds.EndInputSet();
			double[] pars2 = lds.CurrentParameters;
			Console.WriteLine("khasdf");
		}

		#endregion
		[Test]
		public static void TestTwinTimeConstant() {
			TestTwinTimeConstantRef();
			EquationAssembler asm = new EquationAssembler();

			// Twin time constant test
			HandleLinearTerm hState = asm.AllocateState();
			HandleLinearTerm hState2 = asm.AllocateState();
			HandleLinearTerm hInput = asm.AddInput("Input");
			HandleLinearTerm hMeasured = asm.AddInput("Measured");
			asm.AddState(hState,
				delegate(double[] parameters) {
					double tau = parameters[0];
					return (1 / tau) * (hInput - hState);
				},
				null);
			asm.AddState(hState2,
				delegate(double[] parameters) {
					double tau = parameters[1];
					return (1 / tau) * (hState - hState2);
				},
				null);
			double[] pars = new double[] { 3500d, 470};
			double[] parsStrideGuess = new double[] { 0.1, 0.1 };
			ILagrangianProvider lp = asm.Compile(pars,
				delegate(double[] parameters) {
					return LinearEquation.WrapSet(hMeasured - hState2);
				},
				delegate(double[] parameters) {
					return true;
				});
			double[] extPars = EquationAssembler.ExtendGuess(lp, pars);
			double[] extParStrideGuess = EquationAssembler.ExtendStepVecGuess(lp, parsStrideGuess);
			lp.GetLagrangian(extPars);
			ILinDiffSourceAssembler asmLin = lp.SourceAssembler;

			LinDiffDynamicsSolver2 lds = new LinDiffDynamicsSolver2(lp);
			lds.InvestigateLinearityEmpirically = true;
			lds.AllowApproximation = false;
			lds.RecordHistory = true;
			lds.AllowJustInTimeEvaluation = false;

			lds.Begin(extPars, extParStrideGuess);
			lds.BeginInputSet();
			double x1 = 1;
			double x2 = 2;
			double oldTime = 0;
			for(int i = 0; i < 2000; i++) {
				double currTime = i;
				double dt = currTime - oldTime;
				double value = Math.Cos(currTime/500.0) + Math.Sin(currTime/1111.0);
				double dx1 = (value - x1)/3600;
				double dx2 = (x1 - x2)/500;
				x1 += dt*dx1;
				x2 += dt*dx2;

				asmLin.Begin(AbsTime.FromDouble(currTime));
				asmLin.Input(hInput, value);
				asmLin.Input(hMeasured, x2);
				AssembledSources sources = asmLin.End();
				lds.Input(sources);
				oldTime = currTime;
			}
			lds.EndInputSet();
			double[] pars2 = lds.CurrentParameters;
			// The time constants come from the stripped vector, while the two extra parameters are
			// read at indices 2 and 3 of the extended one.
			double[] strippedPars = EquationAssembler.StripExtendedPars(lp, pars2);
			double tau1 = strippedPars[0];
			double tau2 = strippedPars[1];
			double err1 = pars2[2];
			double err2 = pars2[3];
			// After the input set, the taus must be within 20 and 5 of 3600 and 500. The extra
			// parameters must be within 0.01 of the generator's starting states 1 and 2.
			Assert.IsTrue(Math.Abs(tau1 - 3600) < 20);
			Assert.IsTrue(Math.Abs(tau2 - 500) < 5);
			Assert.IsTrue(Math.Abs(err1 - 1) < 1e-2);
			Assert.IsTrue(Math.Abs(err2 - 2) < 1e-2);

			// Runs one more solver iteration, after which the tau tolerances tighten to 5 and 1
			// while the others stay the same.
			lds.PerformIterations(1);
			double[] pars3 = lds.CurrentParameters;
			double[] strippedPars2 = EquationAssembler.StripExtendedPars(lp, pars3);
			double tau3 = strippedPars2[0];
			double tau4 = strippedPars2[1];
			double err3 = pars3[2];
			double err4 = pars3[3];
			Assert.IsTrue(Math.Abs(tau3 - 3600) < 5);
			Assert.IsTrue(Math.Abs(tau4 - 500) < 1);
			Assert.IsTrue(Math.Abs(err3 - 1) < 1e-2);
			Assert.IsTrue(Math.Abs(err4 - 2) < 1e-2);
			Console.WriteLine("khasdf");
		}

		/// <summary>
		/// Runs both tests directly, outside an NUnit runner.
		/// </summary>
		public static void Test() {
			TestSingleTimeConstant();
			TestTwinTimeConstant();
		}
	}
}
