namespace GaltaVan.Util.StdMath.Optimizer
{
	/// <summary>
	/// Solves a LinearEquationSet in the least squares sense for its linear parameters: each
	/// parameter that has been set through its ParameterSetter keeps that value, the others are
	/// chosen so that the sum of the squared equation residuals is least. The non-linear
	/// optimizers (Guesser, RestrainedOptimizer) call it for each point they try.
	/// </summary>
	public class LinearOptimizer
	{
		private readonly LinearEquationSet equations;
		private readonly LinearParameter[] parameters;
		private double[][] rows = new double[0][];
		private double[] constants = new double[0];

		public LinearOptimizer(LinearEquationSet equations)
		{
			this.equations = equations;
			parameters = new LinearParameter[equations.getEquationWidth()];
			for (int i = 0; i < parameters.Length; i++)
				parameters[i] = new LinearParameter();
		}

		/// <summary>The setter that fixes linear parameter index to a value.</summary>
		public ParameterSetter getParameterSetter(int index)
		{
			return parameters[index];
		}

		/// <summary>The linear parameter that setter belongs to, or -1 for any other setter.</summary>
		public int getLinearIndex(ParameterSetter setter)
		{
			return System.Array.IndexOf(parameters, setter);
		}

		/// <summary>The value of linear parameter index after the last optimize.</summary>
		public double getValue(int index)
		{
			return parameters[index].value;
		}

		/// <summary>True when linear parameter index is solved for, not set.</summary>
		public bool isFree(int index)
		{
			return !parameters[index].isSet;
		}

		public int getNumParameters()
		{
			return parameters.Length;
		}

		public int getNumEquations()
		{
			return rows.Length;
		}

		/// <summary>The coefficients of equation index, as read at the last update.</summary>
		public double[] getEquation(int index)
		{
			return rows[index];
		}

		/// <summary>
		/// Recalculates the equations from the current non-linear parameters and reads them.
		/// </summary>
		public void update()
		{
			equations.Update();
			int n = equations.getNumEquations();
			int width = parameters.Length;
			rows = new double[n][];
			constants = new double[n];
			for (int i = 0; i < n; i++)
			{
				rows[i] = new double[width];
				constants[i] = equations.getEquation(i, rows[i]);
			}
		}

		/// <summary>
		/// Updates the equations and solves them for the free linear parameters; returns the least
		/// sum of squared residuals.
		/// </summary>
		public double optimize()
		{
			update();
			int width = parameters.Length;
			int[] free = new int[width];
			int nFree = 0;
			for (int j = 0; j < width; j++)
				if (!parameters[j].isSet)
					free[nFree++] = j;
			if (nFree > 0)
			{
				// Normal equations over the free parameters; set ones move to the right-hand side.
				double[][] normal = MatrixUtilities.createPrimitiveMatrix(nFree, nFree);
				double[] rgt = new double[nFree];
				for (int i = 0; i < rows.Length; i++)
				{
					double c = constants[i];
					for (int j = 0; j < width; j++)
						if (parameters[j].isSet)
							c += rows[i][j] * parameters[j].value;
					for (int a = 0; a < nFree; a++)
					{
						double ra = rows[i][free[a]];
						rgt[a] -= ra * c;
						for (int b = 0; b < nFree; b++)
							normal[a][b] += ra * rows[i][free[b]];
					}
				}
				double[] solution = new double[nFree];
				if (!MatrixUtilities.getThreadInstance().solve(normal, rgt, solution))
					throw new CalculationFailedException("The linear parameters are not determined by the equations");
				for (int a = 0; a < nFree; a++)
					parameters[free[a]].value = solution[a];
			}
			return sumOfSquares(getResiduals(null));
		}

		/// <summary>
		/// The residuals of the equations read at the last update, with the linear parameters at
		/// values (their current values where values is null).
		/// </summary>
		public double[] getResiduals(double[] values)
		{
			double[] residuals = new double[rows.Length];
			for (int i = 0; i < rows.Length; i++)
			{
				double r = constants[i];
				for (int j = 0; j < parameters.Length; j++)
					r += rows[i][j] * (values != null ? values[j] : parameters[j].value);
				residuals[i] = r;
			}
			return residuals;
		}

		public static double sumOfSquares(double[] residuals)
		{
			double sum = 0;
			foreach (double r in residuals)
				sum += r * r;
			return sum;
		}

		/// <summary>
		/// Sets the non-linear parameters among setters to values and solves for the linear
		/// ones, whose solved values are written back into values. Returns the sum of squares,
		/// or +infinity where the equations cannot be solved there.
		/// </summary>
		internal double evaluate(ParameterSetter[] setters, double[] values)
		{
			for (int i = 0; i < setters.Length; i++)
				if (getLinearIndex(setters[i]) < 0)
					setters[i].Set(values[i]);
			double chiSquare;
			try
			{
				chiSquare = optimize();
			}
			catch (CalculationFailedException)
			{
				return double.PositiveInfinity;
			}
			for (int i = 0; i < setters.Length; i++)
			{
				int index = getLinearIndex(setters[i]);
				if (index >= 0)
					values[i] = parameters[index].value;
			}
			return double.IsNaN(chiSquare) ? double.PositiveInfinity : chiSquare;
		}

		private class LinearParameter : ParameterSetter
		{
			internal bool isSet;
			internal double value;

			public void Set(double value)
			{
				this.value = value;
				isSet = true;
			}
		}
	}
}
