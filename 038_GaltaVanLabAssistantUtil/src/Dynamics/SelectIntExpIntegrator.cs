/*
 * Keeps one running integral of signal1 times an exponential average of signal2 for a single
 * selectable time constant. Nearby time constants are answered by correcting that integral with
 * the ApproxIntExpIntegrator's approximations. When subscribed, samples arrive through OnInput
 * events from the ApproxIntExpIntegrator and a SelectExpConvolutor; Update instead rebuilds
 * everything from two histories. Event-driven input is applied only once both sources have moved
 * past the last added time, which keeps the two streams in step.
 */
using System;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Util.Dynamics {
	/// <summary>
	/// Evaluates the integral of (1-e^(-time/max TC)) * (1-e^(-time/TC)) modulated by other signal
	/// (like Gerstner's eligibility trace) using an Approximated Integral that internally 
	/// uses several Approximated ExpAvgIntegrals of different time constants.
	/// </summary>
	public class SelectIntExpIntegrator : ITauEvaluator {
		private readonly ApproxIntExpIntegrator m_intExpIntegrator;
		private readonly double m_approxTimeConstant;
		private readonly SelectExpConvolutor expConvolutor;
		private double currTimeConstant;
		private double lastInput1;
		private double prevExpAverage2;
		private AbsTime timeLastAdd;
		private double integral;
		private DoubleDelta deltaTimer = new DoubleDelta();

		internal SelectIntExpIntegrator(
			ApproxIntExpIntegrator intExpIntegrator,
			double approxTimeConstant,
			bool subscribe
			) {
			this.m_intExpIntegrator = intExpIntegrator;
			this.m_approxTimeConstant = approxTimeConstant;
			if(m_approxTimeConstant <= 0)
				throw new ArgumentException("Time constant must be positive", "approximateTimeConstant");

			this.currTimeConstant = approxTimeConstant;

			expConvolutor = new SelectExpConvolutor(intExpIntegrator.Integrator, m_approxTimeConstant, subscribe);
			if(subscribe) {
				m_intExpIntegrator.OnInput += new AbsTimedTwinDataHandler(intExpIntegrator_OnInput);
				expConvolutor.OnInput += new AbsTimedSingleDataHandler(expConvolutor_OnInput);
			}
		}

		/// <summary>
		/// Adds to the exact integral the difference between the approximations at timeConstant and
		/// at currTimeConstant. For example, integral 5 with approximations 4.8 and 5.3 gives 5.5.
		/// When timeConstant equals currTimeConstant, the exact value is returned.
		/// </summary>
		public double ApproximateNeighbourExpAverage(double timeConstant) {
			if(timeConstant == currTimeConstant)
				return integral;
			double definedTcVal = m_intExpIntegrator.CalculateApproximateExpAvgIntegral(currTimeConstant);
			double neighbourTcVal = m_intExpIntegrator.CalculateApproximateExpAvgIntegral(timeConstant);
			double modIntegral = integral + (neighbourTcVal - definedTcVal);
			return modIntegral;
		}

		public double ApproximateNeighbourIntegral(double timeConstant) {
			double expAvgIntegral = ApproximateNeighbourExpAverage(timeConstant);
			return expAvgIntegral * timeConstant;
		}

		#region ITauEvaluator Members

		public double Evaluate(double tau) {
			return ApproximateNeighbourIntegral(tau);
		}

		public void Reset() {
			double x = m_intExpIntegrator.CalculateApproximateExpAvgIntegral(currTimeConstant);
			integral = x;
		}

		/// <summary>
		/// Rebuilds from scratch, walking points from index count-1 down to 0, so index 0 is
		/// handled last and becomes the latest time. The first step has dt 0. expAvg2 is the
		/// exponential average of signal2 at currTimeConstant. Empty histories leave the integral
		/// at 0 and reset deltaTimer, and histories of different lengths throw.
		/// </summary>
		public void Update(IHistory signal1History, IHistory signal2History) {
			if(signal1History.Count != signal2History.Count)
				throw new ArgumentException("Datapoints must match");
			int count = signal1History.Count;
			// Local sum that shadows the field; the field is assigned only at the end.
			double integral = 0d;
			if(count > 0) {
				bool hasFadingTau = m_intExpIntegrator.FadeTimeConstant.HasValue;
				double fadeTau = 0.0;
				if(hasFadingTau)
					fadeTau = 1 / m_intExpIntegrator.FadeTimeConstant.Value;
				double ootc = 1 / currTimeConstant;
				double expAvg2 = 0f;

				double prevTime = signal1History.GetPoint(count - 1).Time;
				for(int i = count; (--i) >= 0; ) {
					DataPoint dp = signal1History.GetPoint(i);
					DataPoint dp2 = signal2History.GetPoint(i);

					double time = dp.Time;
					double dt = time - prevTime;
					double scale = Math.Exp(-dt * ootc);
					expAvg2 = scale * expAvg2 + dp2.Y * (1d - scale);

					if(hasFadingTau) {
						integral *= Math.Exp(-dt * fadeTau);
					}
					integral += dt * (dp.Y * expAvg2);
					prevTime = time;
				}
				// Saves the latest point's signal1, the average and the time, so later
				// event-driven input continues from there.
				lastInput1 = signal1History.GetPoint(0).Y;
				prevExpAverage2 = expAvg2;
				timeLastAdd = AbsTime.FromDouble(prevTime);
				deltaTimer.delta(prevTime);
			} else {
				deltaTimer.reset();
			}
			this.integral = integral;
			expConvolutor.Update(signal2History);
		}

		private void Input(AbsTime time, double signal1, double signal2) {
			double dt = deltaTimer.delta(time.ToDouble());
			double? nullableFadeTau = m_intExpIntegrator.FadeTimeConstant;
			if(nullableFadeTau.HasValue) {
				integral *= Math.Exp(-dt / nullableFadeTau.Value);
			}
			// The average comes from the convolutor at currTimeConstant, not from the signal2
			// value passed in.
			double newExpAvg = expConvolutor.ApproximateNeighbourExpAvg(currTimeConstant);
			prevExpAverage2 = newExpAvg;
			integral += dt * signal1 * newExpAvg;
		}

		/// <summary>
		/// Waits until both sources have a valid time. It then adds a step when nothing has been
		/// added yet, or when both sources are strictly past timeLastAdd, using the earlier of the
		/// two times. For example, with timeLastAdd 2, the integrator at 3 and the convolutor still
		/// at 2, nothing happens until the convolutor reaches 3.
		/// </summary>
		private void PollForInput(AbsTime time) {
			AbsTime expTime = expConvolutor.TimeLastInput;
			AbsTime integratorTime = m_intExpIntegrator.TimeLastInput;
			if(!expTime.Valid || !integratorTime.Valid)
				return;

			if(!this.timeLastAdd.Valid || (expTime > this.timeLastAdd && integratorTime > this.timeLastAdd)) {
				AbsTime tl = expTime < integratorTime ? expTime : integratorTime;
				this.timeLastAdd = tl;
				Input(tl, lastInput1, expConvolutor.LastInput);
			}
		}

		/// <summary>
		/// signal1 is stored first, because Input reads lastInput1.
		/// </summary>
		private void intExpIntegrator_OnInput(AbsTime time, double signal1, double signal2) {
			this.lastInput1 = signal1;
			PollForInput(time);
		}

		private void expConvolutor_OnInput(AbsTime time, double signal) {
			PollForInput(time);
		}

		#endregion

		#region Properties
		public double TimeConstant {
			get { return currTimeConstant; }
			// If the grid's exact time constant closest to value is nearer to value than
			// currTimeConstant is, the integral is replaced by the approximation at value.
			// Otherwise it is shifted by the change in approximation, which keeps what was
			// accumulated. The convolutor then follows the new value.
			set {
				if(value <= 0 || Double.IsNaN(value))
					throw new ArgumentException("Time constant must be positive", "timeConstant");

				double exactTc = expConvolutor.Integrator.GetClosestExactTimeConstant(value);
				if(Math.Abs(expConvolutor.Integrator.CalculateDistance(exactTc, value))
					< Math.Abs(expConvolutor.Integrator.CalculateDistance(currTimeConstant, value))) {
					integral = m_intExpIntegrator.CalculateApproximateExpAvgIntegral(value);
				} else {
					double currInt = m_intExpIntegrator.CalculateApproximateExpAvgIntegral(currTimeConstant);
					double definedInt = m_intExpIntegrator.CalculateApproximateExpAvgIntegral(value);
					integral += definedInt - currInt;
				}

				currTimeConstant = value;
				expConvolutor.TimeConstant = value;
			}
		}

		/// <summary>
		/// Copies the time constant, the integral, the last average and the convolutor state.
		/// deltaTimer, lastInput1 and timeLastAdd keep dst's own values.
		/// </summary>
		public static void CopyState(SelectIntExpIntegrator src, SelectIntExpIntegrator dst) {
			dst.currTimeConstant = src.currTimeConstant;
			dst.integral = src.integral;
			dst.prevExpAverage2 = src.prevExpAverage2;
			SelectExpConvolutor.CopyState(src.expConvolutor, dst.expConvolutor);
		}
		#endregion

	}
}
