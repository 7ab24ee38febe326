using System;

using GaltaVan.Util;
using GaltaVan.Mathematics.Linear;

using static GaltaVan.Mathematics.Linear.MatrixUtil;

namespace GaltaVan.LabAssistant.Util.Dynamics {
	/// <summary>
	/// Assists in performing convolution of multiple time constants simultaneously
	/// </summary>
	public class SelectExpConvolutor : IDisposable, ITauEvaluator {
		#region Fields

		private double m_approximateTimeConstant;

		private ApproximateLaplaceIntegrator integrator;
		private PastIntegralMethod method;

		private double currTimeConstant;
		private double integral;
		private AbsTime timeLastInput;
		private double lastInput = double.NaN;
		private DoubleDelta deltaTimer = new DoubleDelta();

		#endregion
		#region Events

		internal event AbsTimedSingleDataHandler OnInput;


		/// <summary>
		/// Instantiates and optionally subscribes to input of ApproxLaplaceIntegrator
		/// </summary>
		/// <param name="integrator">The active integrator</param>
		/// <param name="approximateTimeConstant">An approximate time constant</param>
		/// <param name="subscribe">Whether the expavg should subscribe to the input of the integrator</param>
		public SelectExpConvolutor(ApproximateLaplaceIntegrator integrator, double approximateTimeConstant, bool subscribe) {
			this.integrator = integrator;
			// The integrator is assigned before this check, so it is still stored when the
			// exception is thrown.
			if(approximateTimeConstant <= 0) {
				throw new ArgumentException("Time constant must be positive");
			}
			m_approximateTimeConstant = approximateTimeConstant;
			this.integrator = integrator;
			method = integrator.PastIntegralMethod;
			currTimeConstant = approximateTimeConstant;
			if(subscribe) {
				this.integrator.OnInput += integrator_OnInput;
			}
		}

		/// <summary>
		/// Create with new integrator and time constant
		/// </summary>
		/// <param name="approximateTimeConstant"></param>
		public SelectExpConvolutor(double approximateTimeConstant) : this(new ApproximateLaplaceIntegrator(approximateTimeConstant * 10), approximateTimeConstant, true) { }

		/// <summary>
		/// Only unsubscribes. An instance made with subscribe=false also runs this, which is
		/// harmless.
		/// </summary>
		public void Dispose() {
			integrator.OnInput -= integrator_OnInput;
		}

		#endregion
		#region Properties

		/// <summary>
		/// The time of the last input
		/// </summary>
		internal AbsTime TimeLastInput {
			get { return timeLastInput; }
		}
		internal double LastInput {
			get { return lastInput; }
		}
		/// <summary>
		/// The active integrator
		/// </summary>
		public ApproximateLaplaceIntegrator Integrator {
			get { return integrator; }
		}

		#endregion
		#region Evaluation
		/// <summary>
		/// When the constants differ, the integrator's shift from currTimeConstant to timeConstant
		/// is added to the tracked integral. An exact match returns it unchanged.
		/// </summary>
		public double ApproximateNeighbourExpAvg(double timeConstant) {
			if(timeConstant == currTimeConstant) {
				return this.integral;
			}
			double i1 = integrator.CalculateExpAverage(currTimeConstant);
			double i2 = integrator.CalculateExpAverage(timeConstant);
			double integral = this.integral + (i2 - i1);
			return integral;
		}

		public double ApproximateNeighbourConv(double timeConstant) {
			double expAvg = ApproximateNeighbourExpAvg(timeConstant);
			// Convolution equals exp-average times tau. For example, an average of 0.5 at tau 100
			// gives 50.
			return expAvg * timeConstant;
		}

		public double Evaluate(double timeConstant) {
			return ApproximateNeighbourConv(timeConstant);
		}
		/// <summary>
		/// Resets the integral such that it, approximately, corresponds to the approximate time constant this instance was 
		/// initialized with
		/// </summary>
		public void Reset() {
			double integral = integrator.CalculateExpAverage(currTimeConstant);
			this.integral = integral;
		}

		public void Update(IHistory history) {
			double integral = 0;
			int length = history.Count;
			// Empty history zeroes the integral and resets the timer.
			if(length > 0) {
				double decay = 1/currTimeConstant;

				DataPoint last = history.GetPoint(0);
				DataPoint first = last;
				double prevDecayExp = 1;
				double tt0 = first.Time;
				for(int i = 1; i < length; i++) {
					DataPoint curr = history.GetPoint(i);
					double avg = (curr.Y+last.Y)*0.5;

					// The exponent is positive because Time - tt0 has the sign of the history's
					// ordering. The weights are differences of successive exponentials applied to
					// trapezoid midpoints.
					double decayExp = Math.Exp((curr.Time - tt0)*decay);
					double avgFactor = prevDecayExp - decayExp;
					integral += avgFactor*avg;

					last = curr;
					prevDecayExp = decayExp;
				}
				// The timer and last input come from point 0, so later inputs are timed from it.
				deltaTimer.delta(first.Time);
				timeLastInput = AbsTime.FromDouble(first.Time);
				lastInput = first.Y;
			} else {
				deltaTimer.reset();
			}
			this.integral = integral;
		}
		#endregion

		private void integrator_OnInput(AbsTime time, double signal) {
			double dt = deltaTimer.delta(time.ToDouble());
			// On a first input with no prior time, dt depends on DoubleDelta's reset behaviour.
			double eMinus = Math.Exp(-dt/currTimeConstant);
			// Standard exponential smoothing. With dt=tau, eMinus≈0.368, so the new signal gets
			// about 63% weight.
			integral = integral*eMinus + signal*(1-eMinus);
			timeLastInput = time;
			lastInput = signal;
			OnInput?.Invoke(time, signal);
		}

		/// <summary>
		/// Gets or sets the time constant of this object
		/// </summary>
		public double TimeConstant {
			get { return currTimeConstant; }
			set {
				if((value <= 0) || double.IsNaN(value)) {
					throw new ArgumentException("Time constant must be positive");
				}
				double newExact = integrator.GetClosestExactTimeConstant(value);
				// If the nearest exact slot is closer to value than the current constant, the
				// integral is taken directly from the integrator. Otherwise the current integral
				// is shifted by the difference.
				if(Math.Abs(integrator.CalculateDistance(newExact, value)) < Math.Abs(integrator.CalculateDistance(currTimeConstant, value))) {
					integrator.CalculateExpAverage(currTimeConstant);
					double newInt;
					newInt = integrator.CalculateExpAverage(value);
					integral = newInt;
				} else {
					double oldInt = integrator.CalculateExpAverage(currTimeConstant);
					double newInt = integrator.CalculateExpAverage(value);
					integral += newInt - oldInt;
				}
				currTimeConstant = value;
			}
		}

		/// <summary>
		/// Copies the current averaging state such that it continues seamlessly.
		/// </summary>
		/// <param name="src"></param>
		/// <param name="dst"></param>
		public static void CopyState(SelectExpConvolutor src, SelectExpConvolutor dst) {
			// Copies only the time constant and the integral. The timer, last input and
			// subscriptions stay with dst.
			dst.currTimeConstant = src.currTimeConstant;
			dst.integral = src.integral;
		}
	}
}
