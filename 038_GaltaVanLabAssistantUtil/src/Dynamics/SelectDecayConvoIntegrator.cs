/*
 * Keeps a running integral of an exponentially averaged signal, weighted by a decaying
 * exponential, for a current pair of time constants (convolution and decay). Update rebuilds the
 * integral from a whole signal history. When subscribe is true, the SelectExpConvolutor's OnInput
 * event drives Input, which adds each new sample's share. The integral for another pair is
 * estimated by adding the difference between the integrator's approximations at the requested pair
 * and at the current pair. SetTimeConstants moves the current pair the same way, or recomputes the
 * integral from the integrator.
 */
using System;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Util.Dynamics {
	internal class SelectDecayConvoIntegrator:IDisposable, ITwinTauEvaluator {
		private double m_approximateTimeConstantConvo, m_approximateTimeConstantDecay;
		private ApproxDecayConvoIntegrator integrator;
		private SelectExpConvolutor expConvolutor;
		private double currTimeConstantConvo, currTimeConstantDecay;
		private double integral;
		private DoubleDelta deltaTimer = new DoubleDelta();
		private double sumDeltaTimes;

		public SelectDecayConvoIntegrator(ApproxDecayConvoIntegrator integrator, double approximateTimeConstantConvo, double approximateTimeConstantDecay, bool subscribe) {
			this.integrator = integrator;
			if(approximateTimeConstantConvo <= 0) {
				throw new ArgumentException("Time constant must be positive","approximateTimeConstantConvo");
			}
			if(approximateTimeConstantDecay <= 0) {
				throw new ArgumentException("Time constant must be positive","approximateTimeConstantDecay");
			}
			m_approximateTimeConstantConvo = approximateTimeConstantConvo;
			m_approximateTimeConstantDecay = approximateTimeConstantDecay;
			this.integrator = integrator;
			expConvolutor = new SelectExpConvolutor(integrator.Convolutor, approximateTimeConstantConvo, subscribe);
			currTimeConstantConvo = approximateTimeConstantConvo;
			currTimeConstantDecay = approximateTimeConstantDecay;
			if(subscribe) {
				expConvolutor.OnInput += new AbsTimedSingleDataHandler(expConvolutor_OnInput);
			}
		}

		public void Dispose() {
			expConvolutor.OnInput -= new AbsTimedSingleDataHandler(expConvolutor_OnInput);
		}

		public ApproxDecayConvoIntegrator Integrator {
			get {
				return integrator;
			}
		}
		
		public double ApproximateNeighbourExpAvgIntegral(double timeConstantConvo, double timeConstantDecay) {
			double prevIntegral = integral;
			// For the current pair the running integral is returned unchanged; otherwise the
			// difference between the two approximations is added to it, so an offset that both
			// approximations share cancels out.
			if(timeConstantConvo == currTimeConstantConvo && timeConstantDecay == currTimeConstantDecay) {
				return prevIntegral;
			}
			double currExternalIntegral = integrator.CalculateApproxDecayExpAverageIntegral(currTimeConstantConvo, currTimeConstantDecay);
			double futIntegral = integrator.CalculateApproxDecayExpAverageIntegral(timeConstantConvo, timeConstantDecay);
			double exactIntegral = prevIntegral + (futIntegral-currExternalIntegral);
			return exactIntegral;
		}

		public double ApproximateNeighbourConvIntegral(double timeConstantConvo, double timeConstantDecay) {
			double expAvg = ApproximateNeighbourExpAvgIntegral(timeConstantConvo, timeConstantDecay);
			// Scales the averaged integral by both time constants; an average of 0.2 with time
			// constants 2 and 5 gives 2.0.
			return expAvg * timeConstantConvo * timeConstantDecay;
		}

		public double Evaluate(double tau1, double tau2) {
			return ApproximateNeighbourConvIntegral(tau1, tau2);
		}

		public void Reset() {
			// Discards what Update and Input have built up and restarts from the integrator's
			// approximation for the current pair.
			double exactIntegral = integrator.CalculateApproxDecayExpAverageIntegral(currTimeConstantConvo, currTimeConstantDecay);
			integral = exactIntegral;
		}

		public void Update(IHistory signalHistory) {
			int numSamples = signalHistory.Count;
			double result = 0;
			double sumDeltaT = 0;
			if(numSamples > 0) {
				double convolutorFadeTimeConstant;
				if(Integrator.FadeTimeConstant.HasValue) {
					// Holds the reciprocal of the fade time constant, with 0 meaning no fading.
					convolutorFadeTimeConstant = 1.0 / Integrator.FadeTimeConstant.Value;
				} else {
					convolutorFadeTimeConstant = 0;
				}
				double invTimeConstCurveFit = 1 / currTimeConstantConvo;
				double invTimeConstInnerConvo = 1 / currTimeConstantDecay;
				double currentConvolution = 0;
				double lastTime = signalHistory.GetPoint(numSamples - 1).Time;
				double ltConvoSig = lastTime;
				// Visits the samples from the highest index down; the first visited point has a
				// deltaT of 0 and so adds nothing.
				for(int i = numSamples; --i >= 0;) {
					DataPoint p;
					p = signalHistory.GetPoint(i);
					double convoSigX = p.Time;
					double deltaT = convoSigX - ltConvoSig;
					// Decay weight, taken from this sample's distance in time to the first visited
					// sample and divided by the decay time constant.
					double innerExp = Math.Exp((lastTime - convoSigX) * invTimeConstInnerConvo) * invTimeConstInnerConvo;
					double currInnerConvo = Math.Exp(-deltaT * invTimeConstCurveFit);
					// Exponential average of Y with the convolution time constant; when deltaT
					// equals that constant times ln 2, the new sample and the old average each get
					// weight 0.5.
					currentConvolution = currentConvolution * currInnerConvo + p.Y * (1 - currInnerConvo);
					if(convolutorFadeTimeConstant != 0) {
						result *= Math.Exp(-deltaT * convolutorFadeTimeConstant);
					}
					sumDeltaT += deltaT;
					result += deltaT * currentConvolution * innerExp;
					ltConvoSig = convoSigX;
				}
				// Gives deltaTimer the last visited time, so the next Input measures its delta
				// from there; an empty history instead resets the timer and sets the integral to
				// 0.
				deltaTimer.delta(ltConvoSig);
			} else {
				deltaTimer.reset();
			}
			sumDeltaTimes = sumDeltaT;

			integral = result;
			// The convolutor is rebuilt from the same history, because Input later reads its
			// average.
			expConvolutor.Update(signalHistory);
		}

		private void Input(AbsTime time, double signal) {
			double deltaT = deltaTimer.delta(time.ToDouble());
			if(Integrator.FadeTimeConstant.HasValue) {
				integral *= Math.Exp(-deltaT / Integrator.FadeTimeConstant.Value);
			}
			sumDeltaTimes += deltaT;
			double currentConvolution = expConvolutor.ApproximateNeighbourExpAvg(currTimeConstantConvo);
			// The decay weight uses all the time added up since Update, not just this step.
			double currInnerConvo = Math.Exp(-sumDeltaTimes / currTimeConstantDecay) / currTimeConstantDecay;
			integral += deltaT * currentConvolution * currInnerConvo;
		}

		private void expConvolutor_OnInput(AbsTime time, double signal) {
			Input(time, signal);
		}

		public void SetTimeConstants(double timeConstantConvo, double timeConstantDecay) {
			if(timeConstantConvo <= 0 || double.IsNaN(timeConstantConvo)) {
				throw new ArgumentException("Time constant must be positive","timeConstantConvo");
			}
			if(timeConstantDecay <= 0 || double.IsNaN(timeConstantDecay)) {
				throw new ArgumentException("Time constant must be positive","timeConstantDecay");
			}
			TimeConstantPair prev = new TimeConstantPair(currTimeConstantConvo, currTimeConstantDecay);
			TimeConstantPair goal = new TimeConstantPair(timeConstantConvo, timeConstantDecay);

			TimeConstantPair closestExactTimeConstant = integrator.GetClosestExactTimeConstantSet(goal);

			// Recomputes from scratch only when the closest exact time-constant set is strictly
			// nearer the goal than the current pair; otherwise the integral is shifted by the
			// difference, which needs the old pair, so the fields are overwritten only afterwards.
			bool recalcAll = integrator.CalculateDistance(closestExactTimeConstant, goal) < integrator.CalculateDistance(prev, goal);
			if(recalcAll) {
				integral = integrator.CalculateApproxDecayExpAverageIntegral(timeConstantConvo, timeConstantDecay);
			} else {
				double prevIntegral = integrator.CalculateApproxDecayExpAverageIntegral(currTimeConstantConvo, currTimeConstantDecay);
				double newIntegral = integrator.CalculateApproxDecayExpAverageIntegral(timeConstantConvo, timeConstantDecay);
				integral += newIntegral - prevIntegral;
			}
			currTimeConstantConvo = timeConstantConvo;
			currTimeConstantDecay = timeConstantDecay;
			expConvolutor.TimeConstant = timeConstantConvo;
		}

		public static void CopyState(SelectDecayConvoIntegrator src, SelectDecayConvoIntegrator dst) {
			dst.currTimeConstantConvo = src.currTimeConstantConvo;
			dst.currTimeConstantDecay = src.currTimeConstantDecay;
			dst.integral = src.integral;
			dst.sumDeltaTimes = src.sumDeltaTimes;
			// The delta timer and the integrator are not copied, so dst keeps its own.
			SelectExpConvolutor.CopyState(src.expConvolutor, dst.expConvolutor);
		}
	}
}
