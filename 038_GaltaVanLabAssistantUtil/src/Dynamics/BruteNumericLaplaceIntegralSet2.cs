/*
 * Computes exponentially weighted integrals of the columns of a multi-column history by direct
 * trapezoid summation over the stored points, and serves them through ILaplaceIntegralSet2. The
 * constructor wraps one BruteExpEvaluator per column, and one BruteExpSqEvaluator per column pair
 * whose first index is not above the second, in caching evaluators. Pairs in the reverse order
 * reuse those evaluators through a TauFlipExpSqSumEvaluator. A product evaluation asks
 * CalculateTable for two convolution tables in a row, and the alternation between two convolutors
 * keeps both tables valid together. The fade time constant is shared state that the product
 * evaluator reads on each evaluation.
 */
using System;
namespace GaltaVan.LabAssistant.Util.Dynamics {
	/// <summary>
	/// Calculates Laplace integrals using hardcore brute force. Not meant for production. 
	/// </summary>
	internal class BruteNumericLaplaceIntegralSet2: ILaplaceIntegralSet2 {
		/// <summary>
		/// History information that was used to construct histories.
		/// </summary>
		private readonly MultiColumnFullHistory m_sourceHistory;
		/// <summary>
		/// Histories individually where one history is one column in a multi-column full history.
		/// </summary>
		private readonly IHistory[] m_sourceHistories;
		/// <summary>
		/// Evaluators for integrals of the actual history which is weighted with exp(-t / tau2). 
		/// </summary>
		private readonly CachedExpSumEvaluator[] m_expSums;
		/// <summary>
		/// Convolution of two exponentials weighted with corresponding immediate source value. These is the kind function:
		/// Int{exp[-t / tau1] * exp[-(t - t') / tau2] * f2(t') dt'}.
		/// </summary>
		private readonly CachedExpSqSumEvaluator[,] m_expSqSums; 
		/// <summary>
		/// Flipped variants of  <see cref="m_expSqSums"/> covering all index combinations.
		/// </summary>
		private readonly IExpSqSumEvaluator[,] m_flippedExpSqSums;
		/// <summary>
		/// Gets or sets the fade time constant all the integrals must account for.
		/// </summary>
		private double? m_fadeTimeConstant;

		internal BruteNumericLaplaceIntegralSet2(MultiColumnFullHistory sourceHistory, int numTimeConstants, double? fadeTimeConstant) {
			m_sourceHistory = sourceHistory;
			// Array.Clone copies only the array of references. Replacing entries of the source's
			// Histories array later leaves this set's columns unchanged, but the history objects
			// themselves are shared.
			m_sourceHistories = (IHistory[]) m_sourceHistory.Histories.Clone();
			m_fadeTimeConstant = fadeTimeConstant;
			int numHistories = m_sourceHistories.Length;
			m_expSums = new CachedExpSumEvaluator[numHistories];
			// Only the upper triangle (second index at or above the first) is filled below. Its
			// lower entries stay null, and every lookup goes through m_flippedExpSqSums.
			m_expSqSums = new CachedExpSqSumEvaluator[numHistories, numHistories];
			m_flippedExpSqSums = new IExpSqSumEvaluator[numHistories, numHistories];

			for (int indexHistory1 = 0; indexHistory1 < numHistories; indexHistory1++) {
				// numTimeConstants is handed to each caching wrapper unchanged, and the tau index
				// is ignored on lookup.
				m_expSums[indexHistory1] = new CachedExpSumEvaluator(numTimeConstants, new BruteExpEvaluator(this, indexHistory1));
				for (int indexHistory2 = indexHistory1; indexHistory2 < numHistories; indexHistory2++) {
					m_expSqSums[indexHistory1, indexHistory2] = new CachedExpSqSumEvaluator(numTimeConstants,
						new BruteExpSqEvaluator(this, indexHistory1, indexHistory2));
				}
				// Builds the full square matrix. For three columns, entry [2,0] wraps the owned
				// evaluator [0,2] in a TauFlipExpSqSumEvaluator, while [0,2] and [1,1] are used
				// directly.
				for (int indexHistory2 = 0; indexHistory2 < numHistories; indexHistory2++) {
					IExpSqSumEvaluator evaluatorResult;
					if (indexHistory2 < indexHistory1) {
						evaluatorResult = new TauFlipExpSqSumEvaluator(m_expSqSums[indexHistory2, indexHistory1]);
					}
					else {
						evaluatorResult = m_expSqSums[indexHistory1, indexHistory2];
					}
					m_flippedExpSqSums[indexHistory1, indexHistory2] = evaluatorResult;
				}
			}
		}

		#region Properties
		/// <summary>
		/// Gets or sets the fade time constant all the integrals must account for.
		/// </summary>
		internal double? FadeTimeConstant {
			get {
				return m_fadeTimeConstant;
			}
			set {
				m_fadeTimeConstant = value;
			}
		}

		#endregion
		private IHistory GetHistory(int indexHistory) {
			return m_sourceHistories[indexHistory];
		}

		/// <summary>
		/// Clears only the owned upper-triangle evaluators, because the lower-triangle entries of
		/// m_flippedExpSqSums wrap these same objects.
		/// </summary>
		internal void ClearCache() {
			int numHistories = m_sourceHistories.Length;
			for (int indexHistory1 = 0; indexHistory1 < numHistories; indexHistory1++) {
				m_expSums[indexHistory1].Clear();
				for (int indexHistory2 = indexHistory1; indexHistory2 < numHistories; indexHistory2++) {
					m_expSqSums[indexHistory1, indexHistory2].Clear();
				}
			}
		}

		#region ILaplaceIntegralSet2 Members
		/// <summary>
		/// Both tau indexes are ignored here and in GetExpSqSum: one evaluator per source (or
		/// source pair) takes the reciprocal time constant as an argument to Evaluate instead.
		/// </summary>
		public IExpSumEvaluator GetExpSum(int indexTau, int indexSource) {
			return m_expSums[indexSource];
		}

		public IExpSqSumEvaluator GetExpSqSum(int indexTau1, int indexTau2, int indexSource1, int indexSource2) {
			return m_flippedExpSqSums[indexSource1, indexSource2];
		}
		#endregion

		private ExpConvolutionTable CalculateTable(int indexSource, double ooTau) {
			// The convolutors are created on first use. flip toggles on every call, so two
			// consecutive calls get different convolutors. Each convolutor returns its one reused
			// table, so the two tables that BruteExpSqEvaluator holds at once do not overwrite
			// each other; a third call would overwrite the first.
			if (flippo == null) {
				flippo = new ExpConvolutor(this);
				floppo = new ExpConvolutor(this);
			}
			flip = !flip;
			ExpConvolutor convolutor = (flip) ? flippo : floppo;
			return convolutor.CalculateTable(m_sourceHistories[indexSource], ooTau);
		}

		#region INFORMATIVE AND EVALUATIVE MEMBERS

		/// <summary>
		/// Evaluates convolution of an exponential function with a history by direct integration.
		/// </summary>
		/// <param name="history">History to convolute with.</param>
		/// <param name="ooTau">Reciprocal of time constant for weighting function.</param>
		/// <param name="fadeTimeConstant">Exponential forgetting time constant; only <c>null</c> (no forgetting) is
		/// supported.</param>
		/// <returns>Evaluated convolution.
		/// </returns>
		private ExpSum CalculateExpConvolution(double[] history, double ooTau, double? fadeTimeConstant) {
			// Fading is rejected here, so a product evaluation with a fade time constant set
			// raises NotImplementedException whenever a table's initial value is nonzero.
			if (fadeTimeConstant != null) {
				throw new NotImplementedException();
			}
			double expSumResult = 0.0;
			double expPolySumResult = 0.0;
			int count = m_sourceHistory.NumDataPoints;
			if (count > 0) {
				// With ooTau zero the result is the plain trapezoid integral, reported in the
				// second component with the first set to zero.
				if (ooTau == 0.0) {
					double firstTime = m_sourceHistory.GetTime(0);
					double prevTime = firstTime;
					// The array is read from its end while times are read from the start. Value
					// history[index] is paired with time index count-1-index; with four points,
					// history[2] goes with time 1.
					double prevValue = history[count - 1];
					for (int index = count - 2;index >= 0;index--) {
						double tj = m_sourceHistory.GetTime(count - 1 - index);
						double yj = history[index];
						double ymean = (yj + prevValue) * 0.5;
						// integral of external linear interpolator
						expPolySumResult += (tj - prevTime) * ymean;
						prevValue = yj;
						prevTime = tj;
					}
					expSumResult = 0.0;
				}
				else {
					double multiplier = 1.0 / ooTau;
					// For negative ooTau each segment adds the drop in the weight exp((t -
					// firstTime)·ooTau) across the segment times the segment's mean value. The sum
					// is scaled by 1/ooTau and reported in the first component.
					if (ooTau < 0.0) {
						double firstTime = m_sourceHistory.GetTime(0);
						double prevValue = history[count - 1];
						double prev1ExpValue = 1.0;
						double integralSum = 0.0;
						for (int index = count - 2; index >= 0; index--) {
							double tj = m_sourceHistory.GetTime(count - 1 - index);
							double yj = history[index];
							double ymean = (yj + prevValue) * 0.5;
							double thisExpValue = Math.Exp((tj - firstTime) * ooTau);
							// integral of external linear interpolator
							integralSum += (prev1ExpValue - thisExpValue) * ymean;
							prevValue = yj;
							prev1ExpValue = thisExpValue;
						}
						expSumResult = integralSum * multiplier;
						expPolySumResult = 0.0;
					}
					else {
						// For positive ooTau the weights are anchored at the last time and the
						// array is walked forward. The scaled sum goes in the second component
						// instead.
						double lastTime = m_sourceHistory.GetTime(count - 1);
						double prevValue = history[0];
						double prev1ExpValue = 1.0;
						double integralSum = 0.0;
						for (int index = 1; index < count; index++) {
							double tj = m_sourceHistory.GetTime(count - index - 1);
							double yj = history[index];
							double ymean = (yj + prevValue) * 0.5;
							double thisExpValue = Math.Exp((tj - lastTime) * ooTau);
							// integral of external linear interpolator
							integralSum += (prev1ExpValue - thisExpValue) * ymean;
							prevValue = yj;
							prev1ExpValue = thisExpValue;
						}
						expPolySumResult = integralSum * multiplier;
						expSumResult = 0.0;
					}
				}
			}
			else {
				expSumResult = 0.0;
				expPolySumResult = 0.0;
			}
			return new ExpSum(expSumResult, expPolySumResult);
		}
		#endregion

		#region UTILITY CLASSES
		//utility class that calculates exp convolution
		private class ExpConvolutor {
			private readonly BruteNumericLaplaceIntegralSet2 Owner;
			/// <summary>
			/// One table per convolutor is reused on every call, so the caller owns the result only
			/// until that convolutor's next call.
			/// </summary>
			private ExpConvolutionTable m_retVal = new ExpConvolutionTable();
			internal ExpConvolutor(BruteNumericLaplaceIntegralSet2 owner) {
				Owner = owner;
			}
			internal ExpConvolutionTable CalculateTable(IHistory history, double ooTau) {
				ExpConvolutionTable retVal = m_retVal;
				if (retVal.convolutedData == null) {
					retVal.convolutedData = new double[history.Count];
				}
				else if (history.Count > retVal.convolutedData.Length) {
					// The buffer only grows, to half again the count plus five: a count of 10
					// against a capacity of 8 gives 20. Entries past count may be left over from
					// earlier calls, which is why count is stored separately.
					retVal.convolutedData = new double[history.Count * 3 / 2 + 5];
				}
				int count = history.Count;
				retVal.count = count;
				double[] data = retVal.convolutedData;
				// Zero ooTau walks from the last point toward index 0 and stores running trapezoid
				// sums. data[index] holds the integral from point index to the last point.
				if (ooTau == 0.0) {
					DataPoint point = history.GetPoint(count - 1);
					DataPoint prevPoint = point;
					double valSum = 0.0;
					for (int index = count - 2; index >= 0; index--) {
						DataPoint tjPoint = history.GetPoint(index);
						double yj = tjPoint.Y;
						double ymean = (yj + prevPoint.Y) * 0.5;
						// integral of external linear interpolator
						valSum += (tjPoint.Time - prevPoint.Time) * ymean;
						data[index] = valSum;
						prevPoint = tjPoint;
					}
					retVal.initialValue = 0.0;
				}
				else {
					double multiplier = 1.0 / ooTau;
					// Negative ooTau runs forward with the update valSum = valSum·e + ymean·(1 -
					// e), where e = exp(-Δt·ooTau), then scales by 1/ooTau. For example, ooTau =
					// -0.5, Δt = 2 and ymean = 1 give e ≈ 2.718, valSum ≈ -1.718 and a stored
					// value ≈ 3.436.
					if (ooTau < 0.0) {
						DataPoint point = history.GetPoint(0);
						DataPoint prevPoint = point;
						double valSum = 0.0;
						for (int index = 1; index < count; index++) {
							DataPoint tjPoint = history.GetPoint(index);
							double yj = tjPoint.Y;
							double ymean = (yj + prevPoint.Y) * 0.5;
							double thisExpValue = Math.Exp(-(tjPoint.Time - prevPoint.Time) * ooTau);
							// integral of external linear interpolator
							valSum = valSum * thisExpValue + ymean * (1.0 - thisExpValue);
							data[index] = valSum * multiplier;
							prevPoint = tjPoint;
						}
						// Only this branch leaves a nonzero initial value, the final scaled sum.
						// BruteExpSqEvaluator tests initialValue against zero to decide whether to
						// build its cross terms.
						retVal.initialValue = valSum * multiplier;
					}
					else {
						// Positive ooTau applies the same update but walks backward from the last
						// point, and its initial value stays zero.
						DataPoint point = history.GetPoint(count - 1);
						DataPoint prevPoint = point;
						double valSum = 0.0;
						for (int index = count - 2; index >= 0; index--) {
							DataPoint tjPoint = history.GetPoint(index);
							double yj = tjPoint.Y;
							double ymean = (yj + prevPoint.Y) * 0.5;
							double thisExpValue = Math.Exp(-(tjPoint.Time - prevPoint.Time) * ooTau);
							// integral of external linear interpolator
							valSum = valSum * thisExpValue + ymean * (1.0 - thisExpValue);
							data[index] = valSum * multiplier;
							prevPoint = tjPoint;
						}
						retVal.initialValue = 0.0;
					}
				}
				return retVal;
			}
		}
		#endregion


		private ExpConvolutor flippo;
		private ExpConvolutor floppo; 
		private bool flip;


		/// <summary>
		/// convolutedData may be longer than count; only the first count entries belong to the
		/// latest call.
		/// </summary>
		private class ExpConvolutionTable {
			internal double initialValue;
			internal double[] convolutedData;
			internal int count;
		}
		#region NUMERICALLY BRUTAL EVALUATOR CLASSES
		//Brute expsum evaluator
		private class BruteExpEvaluator: IExpSumEvaluator {
			private readonly BruteNumericLaplaceIntegralSet2 Owner;
			private readonly int Index;
			private readonly IHistory m_history;
			internal BruteExpEvaluator(BruteNumericLaplaceIntegralSet2 owner, int index) {
				Owner = owner;
				Index = index;
				m_history = owner.GetHistory(index);
			}

			/// <summary>
			/// Same trapezoid scheme as CalculateExpConvolution, but reads time and value together
			/// from the column's own points. Zero and negative ooTau walk from the last point and
			/// positive ooTau from index 0. The sign picks the output component: negative fills the
			/// first, positive the second.
			/// </summary>
			public ExpSum Evaluate(double ooTau) {
				double expSumResult = 0.0;
				double expPolySumResult = 0.0;
				int count = m_history.Count;
				if (count > 0) {
					if (ooTau == 0.0) {
						DataPoint point = m_history.GetPoint(count - 1);
						DataPoint prevPoint = point;
						for (int index = count - 2; index >= 0; index--) {
							DataPoint tjPoint = m_history.GetPoint(index);
							double yj = tjPoint.Y;
							double ymean = (yj + prevPoint.Y) * 0.5;
							// integral of external linear interpolator
							expPolySumResult += (tjPoint.Time - prevPoint.Time) * ymean;
							prevPoint = tjPoint;
						}
						expSumResult = 0.0;
					}
					else {
						double multiplier = 1.0 / ooTau;
						if (ooTau < 0.0) {
							DataPoint point = m_history.GetPoint(count - 1);
							DataPoint prevPoint = point;
							double prev1EpsilonPoint = 1.0;
							// The weight exp((t - startTime)·ooTau) is anchored at the walk's
							// starting point, so that point's weight is exactly 1 and matches the
							// initial prev1EpsilonPoint.
							double prevTimeValue = prevPoint.Time;
							double integralSum = 0.0;
							for (int index = count - 2; index >= 0; index--) {
								DataPoint tjPoint = m_history.GetPoint(index);
								double yj = tjPoint.Y;
								double ymean = (yj + prevPoint.Y) * 0.5;
								double thisEpsilonValue = Math.Exp((tjPoint.Time - prevTimeValue) * ooTau);
								// integral of external linear interpolator
								integralSum += (prev1EpsilonPoint - thisEpsilonValue) * ymean;
								prevPoint = tjPoint;
								prev1EpsilonPoint = thisEpsilonValue;
							}
							expSumResult = integralSum * multiplier;
							expPolySumResult = 0.0;
						}
						else {
							DataPoint point = m_history.GetPoint(0);
							DataPoint prevPoint = point;
							double prev1EpsilonPoint = 1.0;
							double prevTimeValue = prevPoint.Time;
							double integralSum = 0.0;
							for (int index = 1; index < count; index++) {
								DataPoint tjPoint = m_history.GetPoint(index);
								double yj = tjPoint.Y;
								double ymean = (yj + prevPoint.Y) * 0.5;
								double thisEpsilonValue = Math.Exp((tjPoint.Time - prevTimeValue) * ooTau);
								// integral of external linear interpolator
								integralSum += (prev1EpsilonPoint - thisEpsilonValue) * ymean;
								prevPoint = tjPoint;
								prev1EpsilonPoint = thisEpsilonValue;
							}
							expPolySumResult = integralSum * multiplier;
							expSumResult = 0.0;
						}
					}
				}
				else {
					expSumResult = 0.0;
					expPolySumResult = 0.0;
				}
				return new ExpSum(expSumResult, expPolySumResult);
			}
		}

		//Brute expsqsum evaluator
		private class BruteExpSqEvaluator: IExpSqSumEvaluator {
			private readonly BruteNumericLaplaceIntegralSet2 Owner;
			private readonly int Index1;
			private readonly int Index2;
			private readonly IHistory m_history1;
			private readonly IHistory m_history2;
			private readonly int IndexColumnTime;
			private readonly int IndexColumnHistory1;
			private readonly int IndexColumnHistory2;
			internal BruteExpSqEvaluator(BruteNumericLaplaceIntegralSet2 owner, int index1, int index2) {
				Owner = owner;
				Index1 = index1;
				Index2 = index2;
				m_history1 = owner.GetHistory(index1);
				m_history2 = owner.GetHistory(index2);
				IndexColumnTime = owner.m_sourceHistory.GetInternalColumnIndexTime();
				IndexColumnHistory1 = owner.m_sourceHistory.GetInternalColumnIndexHistory(Index1);
				IndexColumnHistory2 = owner.m_sourceHistory.GetInternalColumnIndexHistory(Index2);
			}
			/// <summary>
			/// Combines two convolution tables, one per column and time constant, into summed
			/// products over the points. The sums are optionally faded, and cross terms are added
			/// when a table carries an initial value. The point count is taken from the first
			/// column.
			/// </summary>
			public ExpSqSum Evaluate(double ooTimeConstant1, double ooTimeConstant2) {
				//Calculate exp1*exp2
				int count = m_history1.Count;
				if (count > 0) {
					// With a fade time constant, each step first multiplies all three running sums
					// by exp(-Δt/fade) and then adds the new term. For fade = 10 and Δt = 1, older
					// contributions shrink by about 0.905 per step.
					bool forget = Owner.m_fadeTimeConstant != null;
					double polyNorm = 0.0;
					if (forget) {
						polyNorm = 1.0 / Owner.m_fadeTimeConstant.Value;
					}
					ExpConvolutionTable ec1 = Owner.CalculateTable(Index1, ooTimeConstant1);
					ExpConvolutionTable ec2 = Owner.CalculateTable(Index2, ooTimeConstant2);
					double[] ec1s = ec1.convolutedData;
					double[] ec2s = ec2.convolutedData;
					double firstTime = Owner.m_sourceHistory.GetTime(0);
					double prevTimeDiff = firstTime;
					double valSumR1R2 = 0.0;
					double valSumR1 = 0.0;
					double valSumR2 = 0.0;
					for (int index = count - 2; index >= 0; index--) {
						double tj = Owner.m_sourceHistory.GetTime(count - 1 - index);
						double exec1 = ec1s[index];
						double exec2 = ec2s[index];
						double deltaTime = tj - prevTimeDiff;
						if (forget) {
							double polynorm = Math.Exp(-deltaTime * polyNorm);
							valSumR1R2 *= polynorm;

							valSumR1 *= polynorm;
							valSumR2 *= polynorm;
						}
						// Rectangle-rule term using the two tables' values at the same array
						// index, weighted by the time step.
						valSumR1R2 += deltaTime * exec1 * exec2;
						// A zero reciprocal time constant would give exp(0) = 1, so skipping Exp
						// gives the same sum.
						if (ooTimeConstant1 != 0.0) {
							double singleExpVal1 = Math.Exp(-(tj - firstTime) * ooTimeConstant1);
							valSumR2 += deltaTime * exec2 * singleExpVal1;
						}
						else {
							valSumR2 += deltaTime * exec2;
						}
						if (ooTimeConstant2 != 0.0) {
							double singleExpVal2 = Math.Exp(-(tj - firstTime) * ooTimeConstant2);
							valSumR1 += deltaTime * exec1 * singleExpVal2;
						}
						else {
							valSumR1 += deltaTime * exec1;
						}
						prevTimeDiff = tj;
					}
					// After the loop, prevTimeDiff holds the last time visited, so sumTime is the
					// span covered by the summation.
					double sumTime = prevTimeDiff - firstTime;
					ExpSum seSum12 = new ExpSum(0.0, 0.0);
					if (ec1.initialValue != 0.0) {
						ExpSum expConv2 = Owner.CalculateExpConvolution(ec2s, -ooTimeConstant1, Owner.m_fadeTimeConstant);
						ExpSum expTerm2 = Math.Exp(-ooTimeConstant1 * sumTime) * expConv2;
						ExpSum stuff2 = expTerm2.KillInitial(-ooTimeConstant1, sumTime);
						seSum12 = new ExpSum(0.0, ec1.initialValue * valSumR2);
					}
					ExpSum seSum21 = new ExpSum(0.0, 0.0);
					if (ec2.initialValue != 0.0) {
						ExpSum expConv1 = Owner.CalculateExpConvolution(ec1s, -ooTimeConstant2, Owner.m_fadeTimeConstant);
						ExpSum expTerm1 = Math.Exp(-ooTimeConstant2 * sumTime) * expConv1;
						ExpSum stuff1 = expTerm1.KillInitial(-ooTimeConstant2, sumTime);
						seSum21 = new ExpSum(0.0, ec2.initialValue * valSumR1);
					}
					// Returns both initial values, a fixed third argument of 1.0, the product sum
					// and the two cross terms.
					return new ExpSqSum(ec1.initialValue, ec2.initialValue, 1.0, valSumR1R2, seSum12, seSum21);
				}
				else {
					// An empty first column yields all-zero results, including zero in the third
					// argument where a non-empty history passes 1.0.
					return new ExpSqSum(0.0, 0.0, 0.0, 0.0, ExpSum.Zero, ExpSum.Zero);
				}
			}
		}
		#endregion
	}
}
