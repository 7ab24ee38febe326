using System;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Titration.SignalProcessor
{
	/// <summary>
	/// Simulates the measured heat flow with explicit Euler steps of at most StepTime, through
	/// reaction, emission and ampoule lag stages, and also cuts steps at injection changes.
	/// </summary>
	public class TitrationSignalNumericalSimulator : TitrationSignalSimulatorBase
	{
		private double timeOrigin = 0;
		private double stepTime = 1.0;

		private bool hasState = false;
		private double timeState;
		private double P_latent;
		private double Q_latent;
		private double Q_ampoule;
		private double P_emit;

		public TitrationSignalNumericalSimulator()
		{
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

		public double StepTime
		{
			get
			{
				return stepTime;
			}
			set
			{
				stepTime = value;
			}
		}

		private double CalculateP_measured()
		{
			// if the time constant for the ampoule is unknown or infinite,
			// then assume no sensor time constant delay: P_measured equals P_emit
			if (OoTauAmpoule != null)
				return OoTauAmpoule.Value * Q_ampoule;

			return P_emit;
		}

		private void UpdateInjectionState()
		{
			bool[] reactionsHave = InjectionIntervalManager.GetState(timeState);
			int count = Math.Min(reactionsHave.Length, NumSpecifiedReactions);

			double P_latent = 0;
			for (int i = 0; i < count; ++i) {
				if (reactionsHave[i])
					P_latent += GetReactionP(i);	// add tlat heatflow
			}

			this.P_latent = P_latent;
		}

		private void Iterate(double tillTime)
		{
			double deltaT = tillTime - timeState;
			if (deltaT <= 0)
				return;

			// calculate derivatives
			double dQLatent_dt, dPEmit_dt, reaction;

			// dQ_latent/dt = -1/tau_r * Q_latent + P_latent

			if (OoTauReaction != null) {
				reaction = OoTauReaction.Value * Q_latent;
				dQLatent_dt = P_latent - reaction;
			} else {
				// With no reaction time constant, latent power passes straight on as reaction
				// power and no latent heat builds up.
				dQLatent_dt = 0;
				reaction = P_latent;
			}

			// dQ_l_e/dt = 1/tau_em * (-Q_l_e + Q_r) =
			//												= 1/tau_em * (-Q_l_e + tau_r / tau_r * Q_r) =
			//												= 1/tau_em * (-Q_l_e + 1/ooTau_r * Q_r) =
			//												= 1/tau_em * (-Q_l_e + 1/ooTau_r * ooTau_r * Q_l) =
			//												= 1/tau_em * (-Q_l_e + Q_l)

			// thus

			// dP_e/dt = ooTau_em * (-P_e + P_r)

			if (OoTauEmission != null) {
				dPEmit_dt = OoTauEmission.Value * (reaction - P_emit);
			} else {
				// With no emission lag, the step is sized so that P_emit reaches the reaction
				// power exactly after this step.
				dPEmit_dt = (reaction - P_emit) / deltaT;
			}

			double P_measured = CalculateP_measured();
			// The rate is computed before P_emit is advanced, so the ampoule uses the emission
			// value from the start of the step.
			double dPu_dt = P_emit - P_measured;
			
			// -advance the charge and powers for the ampoule
			Q_latent += deltaT * dQLatent_dt;
			P_emit += deltaT * dPEmit_dt;
			Q_ampoule += deltaT * dPu_dt;

			// set up new state
			timeState = tillTime;
		}

		public void Reset()
		{
			timeState = timeOrigin;
			P_latent = 0;
			Q_latent = 0;
			Q_ampoule = 0;
			P_emit = 0;
			hasState = true;
		}

		private double IterateTill(double tillTime)
		{
			double cumProd = 0;

			while (timeState < tillTime) {
				// advance to state at new time instance
				double tPrev = timeState;
				double tThis = tPrev + stepTime;
				// -clamp to interval
				if (tillTime < tThis) {
					tThis = tillTime;
				}

				// -set the reaction state anew at injection changes
				double tEvent = InjectionIntervalManager.TimeNextChange(timeState);
				bool atEvent = false;
				if (tEvent <= tThis) {
					tThis = tEvent;
					atEvent = true;
				}

				Iterate(tThis);

				// current step time interval
				// note: invariably == stepTime unless we hit events or tillTime
				double dt = tThis - tPrev;	
				double P_measured = CalculateP_measured();
				cumProd += dt * P_measured;

				// now, update the injection state if we hit a step
				if (atEvent) {
					UpdateInjectionState();
				}
			}
			// Returns the energy measured over the interval, that is the integral of P_measured
			// dt.
			return cumProd;
		}
		
		public override double EvaluateP(double fromTime, double tillTime)
		{
			// for appropriately large values, this is basically how averaging works:
			//	iterate from start until time instance == fromTime
			//	iterate from there until we get to tillTime
			//	take the average and return it


			if (!hasState || fromTime != timeState) {
				Reset();
			}

			// bring up time, if in the past
			if (fromTime < timeState) {
				fromTime = timeState;
			}

			// bring up time, if in the past
			if (tillTime < fromTime) {
				return double.NaN;
			}

			// first, bring ourselves up to speed with the injection intervals
			// (might have never denoted states for the initial point in the past)
			if (!InjectionIntervalManager.IsSameState(timeState)) {
				UpdateInjectionState();
			}

			// -forward state
			if (timeState < fromTime) {
				IterateTill(fromTime);
			}
			// -find target state
			//  we save this value at the current state, so that
			//  we dont lose track of it when asked about non-monotonic time sequences

			double deltaT = tillTime - timeState;
			double cumProd = IterateTill(tillTime);

			// deltaT is zero when the interval is empty, and the instant power is returned to
			// avoid dividing by zero.
			if (deltaT <= 0) {
				// special case: no sample time inbetween
				//	iterate to the right if necessary, and sample power once
				//	the latter is used when requesting adjacent sample points for example

				return CalculateP_measured();
			} else {
				// give weighted average of power
				double P_avg = cumProd / deltaT;
				return P_avg;
			}
		}

		/// <summary>
		/// Samples the interval in one-second pieces through EvaluateP, giving contiguous calls
		/// that keep the state, to find the mean and the extrema.
		/// </summary>
		public override RangedFunctionEvaluation EvaluateRange(double fromTime, double tillTime)
		{
			// bring up time, if in the past
			if (!hasState || fromTime < timeState) {
				Reset();
			}

			// -bring up time, if in the past
			if (fromTime < timeState) {
				fromTime = timeState;
			}

			// -bring up time, if in the past
			if (tillTime < fromTime) {
				return new RangedFunctionEvaluation(double.NaN, double.PositiveInfinity, double.NegativeInfinity);
			}

			double Pmin = double.PositiveInfinity;
			double Pmax = double.NegativeInfinity;

			// -get some sample values through the interval, so we get the extrema correct
			//		we need some number of interpoints because of the internal dynamics of the
			//		output signal
			double cumProd = 0;
			// cumDt accumulates the sampled time; it stays zero only for an empty interval.
			double cumDt = 0;

			double tPrev, tThis, dt, P;
			for (tPrev = fromTime; tPrev < tillTime; tPrev = tThis) {
				// monotonically increase time
				tThis = tPrev + 1.0;
				// set the sample time
				if (tThis > tillTime) {
					tThis = tillTime;
				}
				// calculate time interval
				dt = tThis - tPrev;

				// ok, now sample integrated output power
				P = EvaluateP(tPrev, tThis);
				cumProd += dt * P;
				cumDt += dt;

				if (P > Pmax)
					Pmax = P;
				if (P < Pmin)
					Pmin = P;
			}

			// update state to absolutely right-hand edge
			if (cumDt == 0) {
				IterateTill(tillTime);
				double P_instant = CalculateP_measured();
				return new RangedFunctionEvaluation(P_instant, P_instant, P_instant);
			} else {
				double P_avg = cumProd / cumDt;
				return new RangedFunctionEvaluation(P_avg, Pmin, Pmax);
			}
		}
	}
}
