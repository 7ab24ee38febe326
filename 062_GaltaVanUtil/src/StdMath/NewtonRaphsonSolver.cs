using System;

namespace GaltaVan.Util.StdMath
{
	/// <summary>
	/// Finds a root of a function of one variable by Newton-Raphson steps, x -= f(x) / f'(x), from a
	/// guess, for at most a given number of iterations. A SingleParameterFunction gets its
	/// derivative from a forward difference over delta. solve takes every full step;
	/// SolveCarefully halves a step while it does not lessen |f|.
	/// </summary>
	public class NewtonRaphsonSolver
	{
		/// <summary>Halvings that SolveCarefully tries on one step.</summary>
		private const int MaxHalvings = 30;

		private int maxIterations;

		public NewtonRaphsonSolver(int maxIterations) {
			this.maxIterations = maxIterations;
		}

		/// <summary>The most Newton steps a solve takes.</summary>
		public int NumIterations {
			get { return maxIterations; }
			set { maxIterations = value; }
		}

		/// <summary>Wraps a plain function as an evaluator with a forward-difference derivative.</summary>
		private class DifferenceEvaluator : NewtonEvaluator
		{
			private readonly SingleParameterFunction fn;
			private readonly double delta;
			private readonly NewtonEvaluation evaluation = new NewtonEvaluation();

			internal DifferenceEvaluator(SingleParameterFunction fn, double delta) {
				this.fn = fn;
				this.delta = delta;
			}

			public NewtonEvaluation evaluate(double x) {
				double f = fn.evaluate(x);
				evaluation.dFndX = (fn.evaluate(x + delta) - f) / delta;
				evaluation.fn = f;
				return evaluation;
			}
		}

		/// <summary>A root of evaluator near guess: the point after the last step.</summary>
		public double solve(NewtonEvaluator evaluator, double guess) {
			return iterate(evaluator, guess, 0, false);
		}

		/// <summary>A root of fn near guess; stops once a step is smaller than delta.</summary>
		public double solve(SingleParameterFunction fn, double guess, double delta) {
			return iterate(new DifferenceEvaluator(fn, delta), guess, Math.Abs(delta), false);
		}

		/// <summary>As solve, halving any step that does not lessen |f|.</summary>
		public double SolveCarefully(NewtonEvaluator evaluator, double guess) {
			return iterate(evaluator, guess, 0, true);
		}

		/// <summary>As solve, halving any step that does not lessen |f|.</summary>
		public double SolveCarefully(SingleParameterFunction fn, double guess, double delta) {
			return iterate(new DifferenceEvaluator(fn, delta), guess, Math.Abs(delta), true);
		}

		private double iterate(NewtonEvaluator evaluator, double x, double tolerance, bool careful) {
			NewtonEvaluation e = evaluator.evaluate(x);
			double f = e.fn, df = e.dFndX;
			for (int i = 0; i < maxIterations && f != 0; i++) {
				if (df == 0 || double.IsNaN(df) || double.IsInfinity(df))
					break;
				double step = f / df;
				double next = x - step;
				e = evaluator.evaluate(next);
				for (int h = 0; careful && h < MaxHalvings && !(Math.Abs(e.fn) < Math.Abs(f)); h++) {
					step *= 0.5;
					next = x - step;
					e = evaluator.evaluate(next);
				}
				x = next;
				f = e.fn;
				df = e.dFndX;
				if (Math.Abs(step) <= tolerance || Math.Abs(step) <= 1e-15 * Math.Abs(x))
					break;
			}
			return x;
		}
	}
}
