/*
 * Console experiment that integrates a seven-variable reaction rate system over time. Main runs
 * test2, which couples DiffIterator, an implicit backward Euler stepper solved by Newton
 * iteration, to DanDiffEvaluator, which supplies both the rate equations and a step cap. test is
 * an explicit Euler variant that computes rates inline with an adaptive step. Both rely on
 * calculateMaxStep to keep a falling positive concentration from losing more than a tenth of its
 * value in one step.
 */
using System;

namespace GaltaVan.LabAssistant.Analysis.Lab
{
	public class KineticTest
	{
		/// <summary>
		/// Position of each species in the state and derivative arrays; DanDiffEvaluator.evaluate
		/// reads the same order by literal index.
		/// </summary>
		private const int INDEX_R_ = 0;
		private const int INDEX_RO2_ = 1;
		private const int INDEX_ROOH = 2;
		private const int INDEX_RH = 3;
		private const int INDEX_O2 = 4;
		private const int INDEX_InH = 5;
		private const int INDEX_In_ = 6;
		private const int NUM_STATE_VARIABLES = 7;

		#region DE attempt
		interface ISimpleDiffEvaluator
		{
			void evaluate( double[] state, double x, double[] diffsOut );
		}

		interface IStateCondition
		{
			/// <summary>
			/// Calculates a cap
			/// </summary>
			/// <param name="state"></param>
			/// <param name="x"></param>
			/// <param name="deltaState">Delta-state calculation used for calculating the cap.</param>
			/// <returns></returns>
			double cap( double[] state, double x, double[] deltaState );
		}

		/// <summary>
		/// Advances the state by solving stateNew = stateCurrent + f(stateNew)·dx at each step. The
		/// scratch arrays are allocated once and reused by every call, so one instance must not be
		/// stepped from two threads.
		/// </summary>
		class DiffIterator
		{
			ISimpleDiffEvaluator diffEvaluator;
			IStateCondition stateCondition;
			double[] diffStepLengths;
			int nStateVariables;

			double errThreshold;
			GaltaVan.Util.MatrixUtilities matrixUtilities = new GaltaVan.Util.MatrixUtilities( );

			// Current variables
			double xCurrent;
			double[] stateCurrent;
			// Temporary variables
			double[] tmpStateArray, tmpDiffArray1, tmpDiffArray2;
			double[] tmpSingleDiff;
			double[] tmpCurrentEval;
			double[] tmpRgtVec;
			double[][] tmpMatrix;
			double[] tmpStateGuess;
			double[] tmpDeltaState;

			public DiffIterator( ISimpleDiffEvaluator diffEvaluator, IStateCondition stateCondition, double[] diffStepLengths )
			{
				this.diffEvaluator = diffEvaluator;
				this.stateCondition = stateCondition;
				this.diffStepLengths = diffStepLengths;
				this.nStateVariables = diffStepLengths.Length;

				stateCurrent = new double[ nStateVariables ];
				tmpStateArray = new double[ nStateVariables ];
				tmpDiffArray1 = new double[ nStateVariables ];
				tmpDiffArray2 = new double[ nStateVariables ];
				tmpSingleDiff = new double[ nStateVariables ];
				tmpCurrentEval = new double[ nStateVariables ];
				tmpRgtVec = new double[ nStateVariables ];
				tmpMatrix = GaltaVan.Util.MatrixUtilities.createPrimitiveMatrix( nStateVariables, nStateVariables );
				tmpStateGuess = new double[ nStateVariables ];
				tmpDeltaState = new double[ nStateVariables ];
			}
			public double ErrorThreshold
			{
				set
				{
					errThreshold = value;
				}
			}

			/// <summary>
			/// Central-difference estimate of how every derivative changes with one state variable.
			/// That variable is moved up and down by its step length, the evaluator runs twice, and
			/// the difference is divided by twice the step, giving one column of the Jacobian.
			/// </summary>
			private void calculateDiff( double[] state, double x, int indexDiffStateVariable, double[] diffOut )
			{
				for( int i = 0; i < nStateVariables; i++ )
				{
					tmpStateArray[ i ] = ( indexDiffStateVariable == i )
						? state[ i ] + diffStepLengths[ i ]
						: state[ i ];
				}
				diffEvaluator.evaluate( tmpStateArray, x, tmpDiffArray1 );

				for( int i = 0; i < nStateVariables; i++ )
				{
					tmpStateArray[ i ] = ( indexDiffStateVariable == i )
						? state[ i ] - diffStepLengths[ i ]
						: state[ i ];
				}
				diffEvaluator.evaluate( tmpStateArray, x, tmpDiffArray2 );

				for( int i = 0; i < nStateVariables; i++ )
				{
					diffOut[ i ] = ( tmpDiffArray1[ i ] - tmpDiffArray2[ i ] ) / ( 2.0 * diffStepLengths[ i ] );
				}
			}

			/// <summary>
			/// Squared Euclidean length of the backward Euler residual at the guess. step compares
			/// it with the threshold squared, so no square root is needed.
			/// </summary>
			private double calculateError( double[] stateGuess, double dx )
			{
				// One guess : stepsize
				double newX = xCurrent + dx;
				// Diffteorem : coeffMatrix
				diffEvaluator.evaluate( stateGuess, newX, tmpCurrentEval );
				// Solve : rgtVec
				double vectorLengthSqr = 0.0;
				for( int i = 0; i < nStateVariables; i++ )
				{
					double e = stateCurrent[ i ] - ( stateGuess[ i ] - tmpCurrentEval[ i ] * dx );
					tmpRgtVec[ i ] = e;
					vectorLengthSqr += e * e;
				}
				return vectorLengthSqr;
			}
			/// <summary>
			/// One Newton update. The right side is the residual stateCurrent - (guess -
			/// f(guess)·dx), and the matrix is I - J·dx, with column i filled from calculateDiff
			/// for variable i. The solved correction is scaled by the condition's cap before it is
			/// added, which damps corrections that would drive a concentration down too fast; a
			/// singular matrix leaves the guess untouched.
			/// </summary>
			private bool iterateGuess( double[] stateGuess, double dx  )
			{
				// One guess : stepsize
				double newX = xCurrent + dx;
				// Diffteorem : coeffMatrix
				diffEvaluator.evaluate( stateGuess, newX, tmpCurrentEval );
				// Solve : rgtVec
				for( int i = 0; i < nStateVariables; i++ )
				{
					tmpRgtVec[ i ] = stateCurrent[ i ] - ( stateGuess[ i ] - tmpCurrentEval[ i ] * dx );
				}
				// Calculate derivatives
				for( int i = 0; i < nStateVariables; i++ )
				{
					calculateDiff( stateGuess, newX, i, tmpSingleDiff );
					for( int j = 0; j < nStateVariables; j++ )
					{
						tmpMatrix[ j ][ i ] = ( ( i == j ) ? 1.0 : 0.0 ) - tmpSingleDiff[ j ] * dx;
					}
				}
				// Solve
				if( !matrixUtilities.solve( tmpMatrix, tmpRgtVec, tmpDeltaState ) )
				{
					// Could not solve
					return false;
				}

				double maxDt = 1.0;
				if( stateCondition != null )
				{
					maxDt = stateCondition.cap( stateGuess, newX, tmpDeltaState );
					if( maxDt <= 0.0 )
					{
						// Outside valid state
						return false;
					}
				}

				// Add result to the tmpGuess
				for( int i = 0; i < nStateVariables; i++ )
				{
					stateGuess[ i ] += tmpDeltaState[ i ] * maxDt;
				}
				return true;
			}

			/// <summary>
			/// Resets x to 0 and copies the first nStateVariables entries of state.
			/// </summary>
			public void initialize( double[] state )
			{
				xCurrent = 0.0;
				for( int i = 0; i < nStateVariables; i++ )
				{
					stateCurrent[ i ] = state[ i ];
				}
			}

			/// <summary>
			/// Starts from an explicit Euler guess shortened by the cap, then runs at most 100
			/// Newton updates. With ErrorThreshold left at 0 there is no early exit, so all 100
			/// run. The final guess becomes the current state and x advances by dx.
			/// </summary>
			public void step( double dx )
			{
				diffEvaluator.evaluate( stateCurrent, xCurrent, tmpCurrentEval );

				// Initial guess for delta state variables
				for( int i = 0; i < nStateVariables; i++ )
				{
					tmpDeltaState[ i ] = tmpCurrentEval[ i ] * dx;
				}
				double maxDt = 1.0;
				if( stateCondition != null )
				{
					maxDt = stateCondition.cap( stateCurrent, xCurrent, tmpDeltaState );
				}

				for( int i = 0; i < nStateVariables; i++ )
				{
					tmpStateGuess[ i ] = stateCurrent[ i ] + tmpDeltaState[ i ] * maxDt;
				}
				for( int niter = 0; niter < 100; niter++ )
				{
					iterateGuess( tmpStateGuess, dx );
					if( errThreshold > 0.0 )
					{
						double error = calculateError( tmpStateGuess, dx );
						// error is square length of vector of estimated error
						if( error < errThreshold * errThreshold )
						{
							break;
						}
					}
				}
				for( int i = 0; i < nStateVariables; i++ )
				{
					stateCurrent[ i ] = tmpStateGuess[ i ];
				}
				xCurrent += dx;
			}

			/// <summary>
			/// Returns the live internal array, so its contents change on the next step.
			/// </summary>
			public double[] State
			{
				get
				{
					return stateCurrent;
				}
			}
		}
		#endregion DE attempt

		/// <summary>
		/// Supplies the seven rate equations and also acts as the step condition. It counts how
		/// many times the rates are evaluated, which test2 prints as a measure of cost.
		/// </summary>
		class DanDiffEvaluator : ISimpleDiffEvaluator, IStateCondition
		{
			double K1 = 1.0e-3;
			double K2 = 2.0e-2;
			double K3 = 1.0e7;
			double K4 = 2.0;
			double K5 = 1.0e-7;
			double K6;
			double K7;
			double K8;
			double K10;
			double K11;
			double K12;
			double K13;
			double K14;
			double K15;
			double my = 1.0e10;

			private int nEvaluations = 0;

			#region DE attempt

			#region DE attempt
			public void evaluate( double[] state, double x, double[] diffsOut )
			{
				double R = state[ 0 ];
				double RO2 = state[ 1 ];
				double ROOH = state[ 2 ];
				double RH = state[ 3 ];
				double O2 = state[ 4 ];
				double InH = state[ 5 ];
				double In_ = state[ 6 ];

				diffsOut[ 0 ] = K1 * ROOH + K2 * ROOH * ROOH - K3 * R * O2 + K4 * RO2 * RH + K5 * RH - K7 * RO2 * R - 2.0 * K8 * R * R - K11 * R * InH - K13 * R * In_ + K14 * RH * O2;
				diffsOut[ 1 ] = K2 * ROOH * ROOH + K3 * R * O2 - K4 * RO2 * RH - 2.0 * K6 * RO2 * RO2 - K7 * RO2 * R - K10 * RO2 * InH - K12 * RO2 * In_;
				diffsOut[ 2 ] = -K1 * ROOH - 2.0 * K2 * ROOH * ROOH + K4 * RO2 * RH + K10 * RO2 * InH;
				diffsOut[ 3 ] = -K4 * RO2 * RH - K5 * RH + K11 * R * InH - K14 * RH * O2;
				diffsOut[ 4 ] = -K3 * R * O2 + K6 * RO2 * RO2 - K14 * RH * O2;
				diffsOut[ 5 ] = -K10 * RO2 * InH - K11 * R * InH;
				diffsOut[ 6 ] = K10 * RO2 * InH + K11 * R * InH - K12 * RO2 * In_ - K13 * R * In_ - 2.0 * K15 * In_ * In_;

				this.nEvaluations++;
			}

			/// <summary>
			/// Treats deltaState as the change over a whole step and returns the fraction of it, at
			/// most 1, that keeps every falling concentration within calculateMaxStep's limit; for
			/// example, state 1.0 with delta -0.5 gives 0.2.
			/// </summary>
			public double cap( double[] state, double x, double[] deltaState )
			{
				double maxDt = 1.0;
				for( int i = 0; i < 7; i++ )
				{
					maxDt = calculateMaxStep( state[ i ], deltaState[ i ], maxDt );
				}
				return maxDt;
			}

			public int NumEvaluations
			{
				get
				{
					return nEvaluations;
				}
			}
			#endregion
			#endregion DE attempt
		}

		/// <summary>
		/// Largest fraction of a positive concentration that a single step may remove.
		/// </summary>
		private static double maxStepFraction = 0.1;
		/// <summary>
		/// Returns the lesser of maxDt and the time at which this species would fall by
		/// maxStepFraction of itself at its current rate; rising or non-positive concentrations
		/// leave maxDt unchanged. Example: concentration 1.0, rate -0.5 and maxDt 1.0 give a drop
		/// of 0.5, which exceeds 0.1, so the result is 0.1/0.5 = 0.2.
		/// </summary>
		private static double calculateMaxStep( double concentration, double dConcDt, double maxDt )
		{
			if( dConcDt >= 0.0 )
			{
				// No cap for positive derivatives
				return maxDt;
			}
			if( concentration <= 0.0 )
			{
				// No cap if concentration is zero (because the result will be wrong anyway and go negative)
				return maxDt;
			}
			if( -dConcDt * maxDt <= concentration * maxStepFraction )
			{
				// No cap since it will not drop to lower half the time
				return maxDt;
			}
			// Calculate new delta t such that concentration is half afterwards
			double maxDtForConc = -concentration * maxStepFraction / dConcDt;
			if( maxDt < maxDtForConc )
			{
				return maxDt;
			}
			return maxDtForConc;
		}



		#region DE attempt test

		/// <summary>
		/// Runs 1000 implicit steps of length 1 from fixed starting concentrations. Each step
		/// prints totR (the sum of R, RO2, ROOH and RH) and how far the oxygen and hydrogen totals
		/// have moved from their first values, so any drift in those sums shows up directly.
		/// </summary>
		private static void test2( )
		{
			// init
			double[] initialState = new double[ 7 ];
			initialState[ 1 ] = 0;
			initialState[ 0 ] = 0;
			initialState[ 6 ] = 0;
			initialState[ 3 ] = 1.0;
			initialState[ 2 ] = 0.01;
			initialState[ 4 ] = 1.0;
			initialState[ 5 ] = 0.0005;
			double[] stepLengths = new double[ 7 ];
			for( int i = 0; i < stepLengths.Length; i++ )
			{
				// Every variable uses the same finite-difference step of 1e-10.
				stepLengths[ i ] = 1e-10;
			}
			DanDiffEvaluator evaluator = new DanDiffEvaluator( );
			DiffIterator iterator = new DiffIterator( evaluator, evaluator, stepLengths );
			// ok with 1e-15
			iterator.ErrorThreshold = 1e-16;
			iterator.initialize( initialState );

			double dt = 1.0;
			double totOxygenInitial = 0;
			double totHydrogenInitial = 0;
			for( int niter = 0; niter < 1000; niter++ )
			{
				double[] state = iterator.State;
				double R = state[ 0 ];
				double RO2 = state[ 1 ];
				double RH = state[ 3 ];
				double ROOH = state[ 2 ];
				double YO2 = state[ 4 ];
				double YInH = state[ 5 ];

				double totR = R + RO2 + ROOH + RH;
				double totOxygen = 2.0 * RO2 + 2.0 * ROOH + 2.0 * YO2;
				double totHydrogen = ROOH + RH + YInH;

				// The first pass records the baseline totals, so the printed differences start at
				// 0.
				if( niter == 0 )
				{
					totOxygenInitial = totOxygen;
					totHydrogenInitial = totHydrogen;
				}

				int nevals = evaluator.NumEvaluations;
				Console.WriteLine( "t: " + dt * niter + " R: " + totR + " DO: " + ( totOxygenInitial - totOxygen ) + " DH: " + ( totHydrogenInitial - totHydrogen ) + " evals: " + nevals );
				iterator.step( dt );
			}
			Console.WriteLine( "Done" );
		}

		#endregion DE attempt test

		/// <summary>
		/// Explicit Euler loop up to t = 1000 in the units given below. Each step may be double the
		/// previous one, is capped at t_ = 1, and is then shortened by calculateMaxStep for each
		/// species in turn; after a step cut to 0.2, the next tries 0.4.
		/// </summary>
		private static void test( )
		{
			// Units:
			// conc:	mol/L
			// time:	ms
			double K1 = 1.0e-3;
			double K2 = 2.0e-2;
			double K3 = 1.0e7;
			double K4 = 2.0;
			double K5 = 1.0e-7;
			double K6 = 1.0e5;
			double K7 = 1.0e6;
			double K8 = 1.0e7;
			double K10 = 3.0e6;
			double K11 = 5.0e6;
			double K12 = 1.0e7;
			double K13 = 2.0e7;
			double K14 = 5.0e-6;
			double K15 = 1.0e2;

			double RH = 1.0;
			double ROOH = 0.01;
			double O2 = 1.0;
			double InH = 0.0005;
			double RO2 = 0.0;
			double R = 0.0;
			double In_ = 0.0;

			double t_ = 1.0;
			double t = 0;

			int t0 = -1;
			double dt1 = t_;
			int dt0 = 0;
			while( t < 1e3 )
			{
				double totR = R + RO2 + ROOH + RH;
				double totO2 = 2.0 * RO2 + 2.0 * ROOH + 2.0 * O2;
				double totHyd = ROOH + RH + InH;
				// Prints once each time t crosses a new whole number, with dt0 as the number of
				// steps taken so far.
				if( (int)t > t0 )
				{
					t0 = (int)t;
					Console.WriteLine( "t: " + t0 + " R: " + totR + " O: " + totO2 + " H: " + totHyd + " iter: " + dt0 );
				}

				double dR = K1 * ROOH + 2.0 * K2 * ROOH * ROOH - K3 * R * O2 + K4 * RO2 * RH + K5 * RH - K7 * RO2 * R - 2.0 * K8 * R * R - K11 * R * InH - K13 * R * In_ + K14 * RH * O2;
				double dRO2 = 2.0 * K2 * ROOH * ROOH + K3 * R * O2 - K4 * RO2 * RH - 2.0 * K6 * RO2 * RO2 - K7 * RO2 * R - K10 * RO2 * InH - K12 * RO2 * In_;
				double dROOH = -K1 * ROOH - 2.0 * K2 * ROOH * ROOH + K4 * RO2 * RH + K10 * RO2 * InH;
				double dHr = -K4 * RO2 * RH - K5 * RH + K11 * R * InH - K14 * RH * O2;
				double dO2 = -K3 * R * O2 + K6 * RO2 * RO2 - K14 * RH * O2;
				double dInH = -K10 * RO2 * InH - K11 * R * InH;
				double dInO = K10 * RO2 * InH + K11 * R * InH - K12 * RO2 * In_ - K13 * R * In_ - 2.0 * K15 * In_ * In_;

				double possibleNewDt = dt1 * 2;
				if( possibleNewDt > t_ )
				{
					possibleNewDt = t_;
				}

				possibleNewDt = calculateMaxStep( R, dR, possibleNewDt );
				possibleNewDt = calculateMaxStep( RO2, dRO2, possibleNewDt );

				possibleNewDt = calculateMaxStep( ROOH, dROOH, possibleNewDt );
				possibleNewDt = calculateMaxStep( RH, dHr, possibleNewDt );
				possibleNewDt = calculateMaxStep( O2, dO2, possibleNewDt );
				possibleNewDt = calculateMaxStep( InH, dInH, possibleNewDt );
				possibleNewDt = calculateMaxStep( In_, dInO, possibleNewDt );

				// All derivatives were computed from the old values before any variable is
				// updated, so this is a true Euler step.
				R += dR * possibleNewDt;
				RO2 += dRO2 * possibleNewDt;

				ROOH += dROOH * possibleNewDt;
				RH += dHr * possibleNewDt;
				O2 += dO2 * possibleNewDt;
				InH += dInH * possibleNewDt;
				In_ += dInO * possibleNewDt;

				t += possibleNewDt;

				dt1 = possibleNewDt;
				dt0++;
			}
			Console.WriteLine( "Done" );
		}

		public static void Main( string[] args )
		{
			test2( );
		}

	}
}
