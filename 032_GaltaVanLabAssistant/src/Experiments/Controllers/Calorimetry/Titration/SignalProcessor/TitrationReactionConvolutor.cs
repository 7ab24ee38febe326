/*
 * Produces the input values that a linear differential dynamics simulation reads at one time
 * point, one value per stream instruction. Each instruction names a source handle (unit, time,
 * latent reaction power or heater power). It either passes that source directly or convolves it
 * with an exponential kernel of time constant Tau. The Specify methods store their inputs and
 * clear arePreCalcsValid, and CalculateStreamedInput then reruns PreCalculate to snapshot the
 * injection intervals, reaction powers and heater history before evaluating.
 * SpecifyStreamInstruction must be called before CalculateStreamedInput, because evaluation walks
 * the stored instruction array.
 */
using System;
using GaltaVan.LabAssistant.Util.Dynamics;
using GaltaVan.Util;

using GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Titration.SignalProcessor
{
	internal class TitrationReactionConvolutor
	{
		private readonly HandleLinearTerm m_hUnit;
		private readonly HandleLinearTerm m_hTime;
		private readonly HandleLinearTerm m_hP_latent;
		private readonly HandleLinearTerm m_hP_heater;

		private LinDiffDynamicsSimulator.SimulationInput[] m_streamInstructions;
		private DoubleArrayHistory m_heaterHistory;
		private IDoubleArray m_timeVec;
		private IncrementalVectorScanner m_timeScanner;
		
		private InjectionIntervalManager  injectionIntervalManager = new InjectionIntervalManager();
		private double[] modelReactionHeatflows = new double[0];
		/// <summary>
		/// Holds one evaluator for each heater convolution instruction, in the order those
		/// instructions appear, because the time-constant setup and CalculateStreamedInput both
		/// pair them by a running index.
		/// </summary>
		private ExpConvolutionEvaluator[] m_heaterExpConvEvaluators = new ExpConvolutionEvaluator[0];

		internal TitrationReactionConvolutor( HandleLinearTerm hUnit, HandleLinearTerm hTime,  HandleLinearTerm hP_latent, 
			HandleLinearTerm hP_heater )
		{
			m_hUnit = hUnit;
			m_hTime = hTime;
			m_hP_latent = hP_latent;
			m_hP_heater = hP_heater;
		}

		/// <summary>
		/// Counts only convolution instructions whose source is the heater handle, since direct
		/// heater sources need no evaluator.
		/// </summary>
		private int CountNumHeaterExpConvolutions( LinDiffDynamicsSimulator.SimulationInput[] streamInstruction )
		{
			int count = 0;
			for( int i = 0; i < streamInstruction.Length; i++ )
			{
				LinDiffDynamicsSimulator.SimulationInput si = streamInstruction[i];
				if( si is LinDiffDynamicsSimulator.ConvolutionInput )
				{
					LinDiffDynamicsSimulator.ConvolutionInput ci = (LinDiffDynamicsSimulator.ConvolutionInput)si;
					if( ci.HandleSource == m_hP_heater )
						count++;
				}
			}
			return count;
		}

		/// <summary>
		/// Walks the instructions in the same order as CalculateStreamedInput, so evaluator j gets
		/// the Tau of the j-th heater convolution.
		/// </summary>
		private void PreSetHeaterExpConvoTimeConstants()
		{
			int j = 0;
			for( int i = 0; i < m_streamInstructions.Length; i++ )
			{
				LinDiffDynamicsSimulator.SimulationInput si = m_streamInstructions[i];
				if( si is LinDiffDynamicsSimulator.ConvolutionInput )
				{
					LinDiffDynamicsSimulator.ConvolutionInput ci = (LinDiffDynamicsSimulator.ConvolutionInput)si;
					if( ci.HandleSource == m_hP_heater )
					{
						ExpConvolutionEvaluator ece = m_heaterExpConvEvaluators[j++];
						ece.TimeConstant = ci.Tau;
					}
				}
			}
		}

		internal void SpecifyStreamInstruction( LinDiffDynamicsSimulator.SimulationInput[] streamInstruction )
		{
			// Copies the array itself, so later replacement of entries in the caller's array does
			// not change the stored order.
			m_streamInstructions = (LinDiffDynamicsSimulator.SimulationInput[])streamInstruction.Clone();
			// This output buffer is reused by every CalculateStreamedInput call, so it is
			// reallocated here to keep its length equal to the instruction count.
			streamedInput = new double[streamInstruction.Length];
			arePreCalcsValid = false;
			isStateValid = false;
			int numHeaterExpConvolutions = CountNumHeaterExpConvolutions( streamInstruction );
			// Evaluators are rebuilt only when the number of heater convolutions changes;
			// otherwise the existing ones are kept and only get new time constants.
			if( m_heaterExpConvEvaluators.Length != numHeaterExpConvolutions )
			{
				m_heaterExpConvEvaluators = new ExpConvolutionEvaluator[numHeaterExpConvolutions];
				for( int i = 0; i < m_heaterExpConvEvaluators.Length; i++ )
					m_heaterExpConvEvaluators[i] = new ExpConvolutionEvaluator();
			}
			PreSetHeaterExpConvoTimeConstants();
		}

		private double timeOrigin;
		private InjectionInterval[] injectionIntervals;
		private double[] reactionPs;
		private bool arePreCalcsValid;
		private bool isStateValid;

		/// <summary>
		/// Copies the reaction powers into reactionPs, padded with zeros up to the injection count.
		/// For example, 2 heat flows and 3 injections give [P0, P1, 0].
		/// </summary>
		internal void PreCalculate()
		{
			injectionIntervals = injectionIntervalManager.InjectionIntervals;

			reactionPs = new double[Math.Max( modelReactionHeatflows.Length, injectionIntervalManager.InjectionCount )];
			for( int i = 0; i < modelReactionHeatflows.Length; i++ )
				reactionPs[i] = modelReactionHeatflows[i];

			for( int i = 0; i < m_heaterExpConvEvaluators.Length; i++ )
				m_heaterExpConvEvaluators[i].SourceHistory = m_heaterHistory;
			
			arePreCalcsValid = true;
			isStateValid = false;
		}

		public double TimeOrigin
		{
			get
			{
				return timeOrigin;
			}
			set
			{
				timeOrigin = value; 
			}
		}


		public void SpecifyReactionHeatFlows( double[] reactionHeatFlows )
		{
			this.modelReactionHeatflows = (double[])reactionHeatFlows.Clone();
			arePreCalcsValid = false;
		}

		public void SpecifyReactionHeatFlows( TitrationModelParameterSet parSet )
		{
			if( modelReactionHeatflows.Length != parSet.InjectionCount )
				modelReactionHeatflows = new double[parSet.InjectionCount];
			for( int i = 0; i < parSet.InjectionCount; i++ )
				modelReactionHeatflows[i] = parSet.GetReactionPower( i );
			arePreCalcsValid = false;
		}

		public void SpecifyInjection( int index, AbsTime timeStart, DoubleEx duration )
		{
			injectionIntervalManager.SpecifyInjection( index, timeStart.ToDouble(), duration.ToNullable() );
			arePreCalcsValid = false;
		}

		public void SpecifyInjections( InjectionInterval[] injectionIntervals )
		{
			injectionIntervalManager.SpecifyInjections( injectionIntervals );
			arePreCalcsValid = false;
		}

		public void SpecifyHeaterHistory( DoubleArrayHistory heaterHistory )
		{
			// Assigning the same history again returns early and keeps the current scanner and
			// precalculations.
			if( DoubleArrayHistory.Equals(heaterHistory, m_heaterHistory)  )
				return;
			m_heaterHistory = heaterHistory;
			m_timeVec = heaterHistory.TimeVec;
			// The scanner is bound to one time vector, so it is recreated whenever the history
			// changes.
			m_timeScanner = new IncrementalVectorScanner( m_timeVec );
			arePreCalcsValid = false;
		}

		double[] streamedInput;

		internal double[] CalculateStreamedInput( double time )
		{
			if( !arePreCalcsValid )
				PreCalculate();

			// j indexes the heater evaluators and advances only when a heater convolution is
			// actually evaluated.
			int j = 0;
			for( int i = 0; i < m_streamInstructions.Length; i++ )
			{
				LinDiffDynamicsSimulator.SimulationInput si = m_streamInstructions[i];
				double streamedInputValue = 0.0;
				if( si is LinDiffDynamicsSimulator.SourceInput )
				{
					LinDiffDynamicsSimulator.SourceInput sri = (LinDiffDynamicsSimulator.SourceInput)si;
					if( sri.HandleSource == m_hP_latent )
					{
						double heatProductionRate = 0;
						// Sums the power of every injection active at this time, meaning it has
						// started and is either open-ended or not yet over. With intervals at 0 s
						// (60 s long) and 100 s (open), this gives P0 at 50 s, 0 at 80 s and P1 at
						// 150 s.
						for( int k = 0; k < injectionIntervals.Length; k++ )
						{
							double t1 = injectionIntervals[k].TimeStart;
							if( time >= t1 )
							{
								double? duration = injectionIntervals[k].Duration;
								if( !duration.HasValue || time < t1 + duration.Value )
									heatProductionRate += reactionPs[k];
							}
						}
						streamedInputValue = heatProductionRate;
					}
					else if( sri.HandleSource == m_hTime )
						streamedInputValue = time - timeOrigin;
					else if( sri.HandleSource == m_hP_heater )
					{
						// Without a heater history, heater inputs read as zero.
						if( m_heaterHistory == null )
							streamedInputValue = 0;
						else
							streamedInputValue = m_timeScanner.interpolate( m_heaterHistory.YVec, time );
					}
					else
						throw new NotImplementedException();
				}
				else if( si is LinDiffDynamicsSimulator.ConvolutionInput )
				{
					LinDiffDynamicsSimulator.ConvolutionInput ci = (LinDiffDynamicsSimulator.ConvolutionInput)si;

					double fac = 1 / ci.Tau;

					if( ci.HandleSource == m_hP_latent )
					{
						double heatProductionRate = 0;
						for( int k = 0; k < injectionIntervals.Length; k++ )
						{
							double t1 = injectionIntervals[k].TimeStart;
							if( time >= t1 )
							{
								// Step response of the kernel. Inside the pulse it is 1 -
								// exp(-(time-t1)/Tau), and after the pulse ends it is
								// exp(-(time-t1-d)/Tau) - exp(-(time-t1)/Tau). For Tau=10, t1=0,
								// d=5 and time=10 this gives e^-0.5 - e^-1 ≈ 0.239.
								double dPdt = -Math.Exp( ( t1 - time ) * fac );
								double? duration = injectionIntervals[k].Duration;
								if( duration.HasValue && time > t1 + duration.Value )
									dPdt += Math.Exp( ( t1 + duration.Value - time ) * fac );
								else
									dPdt++;
								heatProductionRate += reactionPs[k] * dPdt;
							}
						}
						// Scaling by Tau turns the step response into the integral of the power
						// weighted by exp(-(time-s)/Tau), the same scaling the heater and unit
						// branches use.
						streamedInputValue = heatProductionRate * ci.Tau;
					}
					else if( ci.HandleSource == m_hTime )
						throw new NotImplementedException();
					else if( ci.HandleSource == m_hP_heater )
					{
						if( m_heaterHistory == null )
							streamedInputValue = 0;
						else
						{
							ExpConvolutionEvaluator ece = m_heaterExpConvEvaluators[j++];
							streamedInputValue = ci.Tau * ece.EvaluateTime( time );
						}
					}
					else if( ci.HandleSource == m_hUnit )
					{
						double t = time - timeOrigin;
						// This is a unit step at timeOrigin passed through the same kernel. With
						// t=Tau it gives Tau*(1-e^-1) ≈ 0.632*Tau, and before timeOrigin the value
						// is negative.
						streamedInputValue = ci.Tau * ( 1 - Math.Exp( -t / ci.Tau ) );
					}
					else
						throw new NotImplementedException();
				}
				else
					throw new NotImplementedException();

				streamedInput[i] = streamedInputValue;
			}

			// Returns the shared buffer, so a caller that keeps the values must copy them before
			// the next call.
			return streamedInput;
		}
	}
}
