using System ;

namespace GaltaVan.LabAssistant.Util.Dynamics {

	/// <summary> A structure that can be used to sum exponentially damped deltas of two signals of
	/// specified exponentially damping
	/// </summary>
	/// <remarks>
	/// <para> Generally, this class corrolates two current sequences that
	/// are sampled at times <c>t1,   t2, ...</c> and assumes with
	/// the discrete analytic representation
	/// <para>
	/// <code>(x1, x2) = (x1(t1 + t2, ...), x2(t1 + t2, ...))</code></para>
	/// </para>
	/// <para>The integrated value of the two exponentially
	/// averaged sequences
	/// <code>
	/// covariance(x1, x2) =
	/// 1/NORM | infinity (integral([exp(-t/tau1) * x1](t1) * [exp(-t/tau2) * x2](t2))
	/// dt
	/// </code>
	/// </para>
	/// <para>
	/// where the averaging time constant is specificied at construction and <i>NORM</i>
	/// depends on the exponential damping
	/// </para>
	/// <para>The normalization factor is
	/// <c>NORM = (tau1 + tau2) used that case that exp(-t/tau1) and  exp(-t/tau2)
	/// are both exluded.</c> - if they are both included (and both tau1 and tau2 considered to be > 0)
	/// then NORM = 1
	/// </para>
	/// <para>When the corrolator is updated, the covariance is evaluated incarnating that
	/// time constant assuming that it is constant throughout the sampling period
	/// </para>
	/// </remarks>
	internal partial class SelectTwinExpIntegrator2 : IDisposable, IExpSqSumEvaluator {

		private double m_ooApproximateTimeConstant1;
		private double m_ooApproximateTimeConstant2;

		private TwinApproxLaplaceIntegrator2 m_integrator;
		private bool m_flipSources;

		private SelectExpConvolutor2 m_expConvolutor1;
		private SelectExpConvolutor2 m_expConvolutor2;

		private double m_ooCurrTimeConstant1;
		private double m_ooCurrTimeConstant2;

		private double m_integral;

		private DoubleDelta m_deltaTimer = new DoubleDelta();

		private double m_sumDeltaTimes;

		private double m_motionSinceUpdate;

		private double? m_timeLastAdd;

		
		
		/// <summary>
		/// The two convolutors follow the integrator's sources in swapped order when flipSources is
		/// set, so index 1 here always means this instance's first time constant.
		/// </summary>
		public SelectTwinExpIntegrator2(TwinApproxLaplaceIntegrator2 integrator, 
		                                bool flipSources, double ooApproximateTimeConstant1, 
		                                double ooApproximateTimeConstant2,
		                                bool subscribe)
		{
			m_integrator = integrator;
			m_flipSources = flipSources;
			m_ooApproximateTimeConstant1 = ooApproximateTimeConstant1;
			m_ooApproximateTimeConstant2 = ooApproximateTimeConstant2;
			
			m_expConvolutor1 = new SelectExpConvolutor2(
				flipSources ? integrator.Integrator2 : integrator.Integrator1, 
				ooApproximateTimeConstant1, subscribe);
			
			m_expConvolutor2 = new SelectExpConvolutor2(
				flipSources ? integrator.Integrator1 : integrator.Integrator2, 
				ooApproximateTimeConstant2, subscribe);

			m_ooCurrTimeConstant1 = ooApproximateTimeConstant1;
			m_ooCurrTimeConstant2 = ooApproximateTimeConstant2;
			
			// Without subscription the integral changes only through Update, Reset and
			// SetReciprocalTimeConstants; incoming samples are ignored.
			if (subscribe)
			{
				m_expConvolutor1.OnInput += new TimedSingleDataHandler(expConvolutor_OnInput);
				m_expConvolutor2.OnInput += new TimedSingleDataHandler(expConvolutor_OnInput);
			}
		}
		
		/// <summary>Disposes this instance</summary>
		public void Dispose()
		{
			// Removing a freshly built delegate works because delegate equality compares target
			// and method, so this detaches the handler added in the constructor.
			m_expConvolutor1.OnInput -= new TimedSingleDataHandler(expConvolutor_OnInput);
			m_expConvolutor2.OnInput -= new TimedSingleDataHandler(expConvolutor_OnInput);
		}

		/// <summary>Gets the associated integrator</summary>
		public TwinApproxLaplaceIntegrator2 Integrator 
		{
			get 
			{
				return m_integrator ;
			}
		}

		/// <summary>Gets the piecieve motion since the last update/calculation() or since the last user call to this method.</summary>
		/// <returns>The range for the convolved motion</returns>
		/// <remarks>The method user can not be used to calcuate the "normal" convolution.  Thus, the user must continously query this value.</remarks>
		public double MotionSinceUpdate
		{
			get 
			{
				return m_motionSinceUpdate;
			}
		}
		
		/// <summary>
		/// The integrator is always asked in its own source order, so the pair is swapped back when
		/// flipSources is set.
		/// </summary>
		private double CalculateApproxExpAverage(double ooTimeConstant1, double ooTimeConstant2)
		{
			if (m_flipSources)
			{
				return m_integrator.CalculateExpAverage(ooTimeConstant2, ooTimeConstant1);
			}
			else
			{
				return m_integrator.CalculateExpAverage(ooTimeConstant1, ooTimeConstant2);
			}
		}

		/// <summary>Returns the integral for the specifiec time constants, assuming that the exp averages are constant 
		/// through the integral</summary>
		public double ApproximateNeighbourExpAvg(double ooTimeConstant1, double ooTimeConstant2)
		{
			double approximatedNeighbourSignalConv;

			approximatedNeighbourSignalConv = m_integral;

			// Pertubation of memory, addes an offset
			if (ooTimeConstant1 != m_ooCurrTimeConstant1 || ooTimeConstant2 != m_ooCurrTimeConstant2)
			{
				double currAvg = CalculateApproxExpAverage(m_ooCurrTimeConstant1, m_ooCurrTimeConstant2);
				double nextAvg = CalculateApproxExpAverage(ooTimeConstant1, ooTimeConstant2);

				approximatedNeighbourSignalConv += nextAvg - currAvg;
			}

			return approximatedNeighbourSignalConv;
		}
		
		public double CalculateExpAvgExponent(double ooTimeConstant1, double ooTimeConstant2)
		{
			double tmp1;
			double tmp2;
			
			tmp1 = m_expConvolutor1.Integrator.CalculateExpAvgExponent(ooTimeConstant1);
			tmp2 = m_expConvolutor2.Integrator.CalculateExpAvgExponent(ooTimeConstant2);

			return tmp1 + tmp2;
		}

		/// <summary>
		/// Evaluates an exponetial squared sum, given theat time constants
		/// </summary>
		public ExpSqSum Evaluate(double ooTau1, double ooTau2)
		{
			return ApproximateNeighbourConv(ooTau1, ooTau2);
		}
		
		/// <summary>Resets the state of the corrolator, as if no prior signal had been added.</summary>
		public void Reset()
		{
			// Reset replaces the accumulated integral by the directly computed average for the
			// current time constants.
			double approximatedNeighbourSignalConv = 
				CalculateApproxExpAverage(m_ooCurrTimeConstant1, m_ooCurrTimeConstant2);

			m_integral = approximatedNeighbourSignalConv;
		}
		
		
		/// <summary>Updates the corrolated based on the history of the input sequences</summary>
		public void Update(GaltaVan.LabAssistant.Util.IHistory signal1History, GaltaVan.LabAssistant.Util.IHistory signal2History)
		{
			// Both histories are walked by the same age index, so their lengths must match.
			if (signal1History.Count != signal2History.Count)
			{
				throw new ArgumentException("Datapoints must match");
			}

			int count = signal1History.Count;

			double integral = 0;
			double sumDeltaTime = 0;
			
			if (count > 0)
			{
				bool exists = m_integrator.FadeTimeConstant != null;
				double ooFadeTime = 0;

				if (exists)
				{
					ooFadeTime = (1 / Integrator.FadeTimeConstant.Value);
				}
					
				
				double myOoTimeConstant1 = m_ooCurrTimeConstant1;
				double myOoTimeConstant2 = m_ooCurrTimeConstant2;

				double expAvg1 = 0;
				double expAvg2 = 0;

				// Age count - 1 is the oldest point, so the walk starts there and moves forward in
				// time with non-negative deltaTime.
				double lastTime = signal1History.GetPoint(count - 1).Time;
				
				for (int index = count; --index >= 0; )
				{
					DataPoint dataPoint1 = signal1History.GetPoint(index);
					DataPoint dataPoint2 = signal2History.GetPoint(index);
					
					double time = dataPoint1.Time;
					double deltaTime = time - lastTime;
					
					// Expontentially discrete variation
					double evolution1 = Math.Exp(-deltaTime * myOoTimeConstant1);
					double evolution2 = Math.Exp(-deltaTime * myOoTimeConstant2);

					expAvg1 = expAvg1 * evolution1 + dataPoint1.Y * (1 - evolution1);
					expAvg2 = expAvg2 * evolution2 + dataPoint2.Y * (1 - evolution2);

					if (exists)
					{
						// The fade is applied before the new term is added, so older contributions
						// shrink by exp(-deltaTime / fade time).
						integral *= Math.Exp(-deltaTime * ooFadeTime);
					}

					sumDeltaTime += deltaTime;
					integral += deltaTime * (expAvg1 * expAvg2); 	
					
					lastTime = time;
				}
				
				// The next pushed input must be newer than this time before Input runs again.
				m_timeLastAdd = lastTime;
				m_deltaTimer.delta(m_timeLastAdd.Value);
			}
			else
			{
				// With empty histories the integral and summed time become zero and the delta
				// timer restarts.
				m_deltaTimer.reset();
			}

			m_sumDeltaTimes = sumDeltaTime;
			m_integral = integral;

			m_motionSinceUpdate= 0;

			m_expConvolutor1.Update(signal1History);
			m_expConvolutor2.Update(signal2History);
		}
		
		private void Input(double time, double signal1, double signal2)
		{
			// The delta timer returns the time since the previous call, which feeds both the fade
			// and the integration step.
			double tauOfDeltaTime = m_deltaTimer.delta(time); 

			if (m_integrator.FadeTimeConstant != null)
			{
				// Exponentially discreete fading
				double alpha = Math.Exp(-tauOfDeltaTime / m_integrator.FadeTimeConstant.Value);

				m_sumDeltaTimes *= alpha;
			}

			// Inputs are treated as constant over the step, so the step adds deltaTime times the
			// product of the two current averages.
			double approximatedNeighbourSignalConv1 = 
				m_expConvolutor1.ApproximateNeighbourExpAvg(m_ooCurrTimeConstant1);
			
			double approximatedNeighbourSignalConv2 = 
				m_expConvolutor2.ApproximateNeighbourExpAvg(m_ooCurrTimeConstant2);
			
			ApproxExpUtil2 util1 = m_expConvolutor1.Integrator.ExpUtil;

			double evolution1 = Math.Exp(
                util1.CalculateExponent(m_ooCurrTimeConstant1, m_sumDeltaTimes) - 
                util1.CalculateExponent(m_ooCurrTimeConstant1, m_sumDeltaTimes + tauOfDeltaTime));

			ApproxExpUtil2 util2 = m_expConvolutor2.Integrator.ExpUtil;

			double evolution2 = Math.Exp(
                util2.CalculateExponent (m_ooCurrTimeConstant2, m_sumDeltaTimes) - 
                util2.CalculateExponent (m_ooCurrTimeConstant2, m_sumDeltaTimes + tauOfDeltaTime));

			// Before any time has accumulated the old integral has no weight (the evolutions are
			// then 0, or NaN for an empty step).
			double carried = m_sumDeltaTimes == 0 ? 0 : m_integral * evolution1 * evolution2;
			double newIntegral = 
				carried + 
				tauOfDeltaTime * approximatedNeighbourSignalConv1 * approximatedNeighbourSignalConv2;

			m_integral = newIntegral;

			// Summed time advances only after the evolutions used the old value, since each
			// evolution is the exponent difference between the old and new summed time.
			m_sumDeltaTimes += tauOfDeltaTime;
		}
		
		private void expConvolutor_OnInput(double time, double signal)
		{
			double? exp1LastInput = m_expConvolutor1.TimeLastInput;
			double? exp2LastInput = m_expConvolutor2.TimeLastInput;

			// Input waits until both convolutors have seen at least one sample.
			if (!exp1LastInput.HasValue || !exp2LastInput.HasValue)
			{
				return;
			}

			// A step is taken only once both sources have moved past the last added time, and it
			// is stamped with the older of the two latest times so no interval is counted twice.
			if (!m_timeLastAdd.HasValue || 
			    (exp1LastInput.Value > m_timeLastAdd.Value && exp2LastInput.Value > m_timeLastAdd.Value))
			{
				double nextInput = Math.Min(exp1LastInput.Value, exp2LastInput.Value);
				m_timeLastAdd = nextInput;

				double signal1 = m_expConvolutor1.LastInput;
				double signal2 = m_expConvolutor2.LastInput;
				
				Input(nextInput, signal1, signal2);
			}
		}

		private ReciprocalTimeConstantPair CreateReciprocalTimeConstantPair(double ooTimeConstant1, double ooTimeConstant2)
		{
			if (m_flipSources)
			{
				return new ReciprocalTimeConstantPair(ooTimeConstant2, ooTimeConstant1);
			}
			else
			{
				return new ReciprocalTimeConstantPair(ooTimeConstant1, ooTimeConstant2);
			}
		}
		
		/// <summary> Changes the reciprocal time constant for this instances settings.
		/// This method also updates the covariance, to reflect the new time constant. 
		/// </summary>
		/// <param name="ooTimeConstant1">The new reciprocal time constant</param>
		/// <param name="ooTimeConstant2">The new reciprocal time constant for signal 2</param>
		/// <exception cref="ArgumentException">If either of reciprocal time constant is undefined</exception>
		public void SetReciprocalTimeConstants(double ooTimeConstant1, double ooTimeConstant2)
		{
			// NaN would make every later comparison false and corrupt the integral, so it is
			// rejected up front.
			if (double.IsNaN(ooTimeConstant1))
			{
				throw new ArgumentException("Time constant must not be undefined", "timeConstant1");
			}
			
			if (double.IsNaN(ooTimeConstant2))
			{
				throw new ArgumentException("Time constant must not be undefined", "timeConstant2");
			}
			
			ReciprocalTimeConstantPair oldReciprocalTimeConstantPair = 
				CreateReciprocalTimeConstantPair(m_ooCurrTimeConstant1, m_ooCurrTimeConstant2);
			
			ReciprocalTimeConstantPair nextReciprocalTimeConstantPair = 
				CreateReciprocalTimeConstantPair(ooTimeConstant1, ooTimeConstant2);
			
			ReciprocalTimeConstantPair closestExactPair = 
				m_integrator.GetClosestExactReciprocalTimeConstantSet(nextReciprocalTimeConstantPair);
			
			double closestExactCost =
				m_integrator.CalculateDistance(closestExactPair, nextReciprocalTimeConstantPair);
			
			double oldCost =
				m_integrator.CalculateDistance(oldReciprocalTimeConstantPair, 
				                               nextReciprocalTimeConstantPair);
			
			// Checks whether it's cheaper to evaluate the averages directly at 
			// the closes exact pair of reciprocal time constants and then integrate
			// the remining difference, compared to continueing with the exsisting
			// interval averages.
			
			if (closestExactCost < oldCost)
			{
				// Time constats are closes to the exact time constants, update directly
				m_integral = CalculateApproxExpAverage(ooTimeConstant1, ooTimeConstant2);
				
				// overhead
				m_motionSinceUpdate = closestExactCost;
			}
			else
			{
				// Time constants are closes to the current ones, delta integrate
				
				double currAvg = CalculateApproxExpAverage(m_ooCurrTimeConstant1, m_ooCurrTimeConstant2);
				double nextAvg = CalculateApproxExpAverage(ooTimeConstant1, ooTimeConstant2);

				m_integral += nextAvg - currAvg;
				
				// overhead
				m_motionSinceUpdate += oldCost;
			}
			
			// The current constants are replaced only after both averages were computed with the
			// old ones.
			m_ooCurrTimeConstant1 = ooTimeConstant1;
			m_ooCurrTimeConstant2 = ooTimeConstant2;
			
			m_expConvolutor1.ReciprocalTimeConstant = ooTimeConstant1;
			m_expConvolutor2.ReciprocalTimeConstant = ooTimeConstant2;
		}

		/// <summary>Copies the state from one instance to another</summary>
		/// <param name="src">Source</param>
		/// <param name="dst">Destination</param>
		public static void CopyState(SelectTwinExpIntegrator2 src, SelectTwinExpIntegrator2 dst)
		{
			// The integrator, flip flag and delta timer stay with the destination; only
			// accumulated state is copied.
			dst.m_ooCurrTimeConstant1 = src.m_ooCurrTimeConstant1;
			dst.m_ooCurrTimeConstant2 = src.m_ooCurrTimeConstant2;
			dst.m_integral = src.m_integral;
			dst.m_sumDeltaTimes = src.m_sumDeltaTimes;
			dst.m_motionSinceUpdate = src.m_motionSinceUpdate;

			SelectExpConvolutor2.CopyState(src.m_expConvolutor1, dst.m_expConvolutor1);
			SelectExpConvolutor2.CopyState(src.m_expConvolutor2, dst.m_expConvolutor2);
		}
	}
}
