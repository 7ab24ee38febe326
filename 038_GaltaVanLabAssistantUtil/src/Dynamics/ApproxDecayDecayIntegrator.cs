/*
 * Accumulates a two-dimensional table of decay-decay integrals over a grid of time-constant pairs,
 * and raises OnInput after each Input call. Each call takes the step dt since the previous time
 * and fades the inherited table. It then advances the running total time S, fills one weight
 * vector per time-constant grid, and adds their outer product into every table cell. Cell (r, c)
 * with r, c ≥ 1 gains dt·e^(−S/τ1)·e^(−S/τ2)/(τ1·τ2). InterpolateIntegral's multiplication by
 * τ1·τ2 therefore recovers the sum of dt·e^(−S(1/τ1+1/τ2)).
 */
using System;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Core.Dynamics;

namespace GaltaVan.LabAssistant.Util.Dynamics
{
	#region Dynamic classes using ApproxDecayDecayIntegrator

	internal class ApproxDecayDecayIntegrator : TwinTauApproxIntegratorBase
	{
		private double sumDeltaTime = 0;
		private double[] tmpExps1;
		private double[] tmpExps2;
		public event AbsTimeEventHandler OnInput;

		private DoubleDelta deltaTimer = new DoubleDelta();
		private bool isFirstAdd = true;

		internal ApproxDecayDecayIntegrator(ApproxExpData expData1, ApproxExpData expData2)
			: base(expData1, expData2)
		{
			tmpExps1 = new double[ApproxExpUtil1.NumSlots];
			tmpExps2 = new double[ApproxExpUtil2.NumSlots];
		}

		public override void Clear()
		{
			base.Clear();
			isFirstAdd = true;
			sumDeltaTime = 0;
			deltaTimer = new DoubleDelta();
		}

		/// <summary>
		/// Slot 0 holds dtMul itself, and slots 1..count hold dtMul·e^(−S/τ)/τ. The time constants
		/// start at MaxTimeConstant and are divided by Interval per slot, so MaxTimeConstant 100
		/// with Interval 2 gives 100, 50, 25. Slot count+1 is 1 only on the first add, and the
		/// array must have at least count+2 slots.
		/// </summary>
		private void CalculateExps(double dtMul, ApproxExpUtil expUtil, double[] expArray)
		{
			int count = expUtil.ApproxExpData.NumActualTimeConstants;
			expArray[0] = dtMul;
			double reciprocalTc = 1 / expUtil.ApproxExpData.MaxTimeConstant;
			double interval = expUtil.ApproxExpData.Interval;
			for (int i = 0; i < count; i++)
			{
				expArray[i + 1] = dtMul * Math.Exp(-sumDeltaTime * reciprocalTc) * reciprocalTc;
				reciprocalTc *= interval;
			}

			if (isFirstAdd)
			{
				expArray[count + 1] = 1;
			}
			else
			{
				expArray[count + 1] = 0;
			}
		}

		public void Input(AbsTime time)
		{
			double dt = deltaTimer.delta(time.ToDouble());
			FadeIntegrals(dt);
			sumDeltaTime += dt;

			// Precalculates exponential values, shared for a one-dimensional tau's
			CalculateExps(dt, ApproxExpUtil1, tmpExps1);
			// The second vector uses 1 instead of dt, so dt enters each cell exactly once through
			// the row weight.
			CalculateExps(1, ApproxExpUtil2, tmpExps2);

			int rows = integrals.GetLength(0);
			int cols = integrals.GetLength(1);

			for (int row = 0; row < rows; row++)
			{
				double val1 = tmpExps1[row];
				for (int col = 0; col < cols; col++)
				{
					double val2 = tmpExps2[col];

					integrals[row, col] += (val1 * val2);
				}
			}

			isFirstAdd = false;

			AbsTimeEventHandler handler = OnInput;
			if (handler != null)
			{
				handler(this, new AbsTimeEventArgs(time));
			}
		}

		public double CalculateApproxIntegral(double tau1, double tau2)
		{
			double integral = InterpolateIntegral(tau1, tau2);

			return integral;
		}

		public static void CopyState(ApproxDecayDecayIntegrator src, ApproxDecayDecayIntegrator dst)
		{
			TwinTauApproxIntegratorBase.CopyState(src, dst);
			dst.deltaTimer.Set(src.deltaTimer);
			dst.sumDeltaTime = src.sumDeltaTime;
			dst.isFirstAdd = src.isFirstAdd;

			Array.Copy(src.tmpExps1, dst.tmpExps1, src.tmpExps1.Length);
			Array.Copy(src.tmpExps2, dst.tmpExps2, src.tmpExps2.Length);
		}
	}

	#endregion
}
