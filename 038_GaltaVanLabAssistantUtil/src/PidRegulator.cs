/*
 * Computes a PID output as p times the error, plus i times the accumulated integral, plus d times
 * the rate of change, plus a constant offset. input and inputAbsolute update these terms from
 * measurements and return the new output. Other methods change the gains, target or output and
 * rescale the integral or constant so that the output does not jump. All mutable state is guarded
 * by m_syncRoot, and methods call each other while holding it, which works because C# locks are
 * reentrant.
 */
namespace GaltaVan.LabAssistant.Util {
	/// <summary>
	/// Class that describes a PID controller.
	/// </summary>
	public class PidRegulator {
		public PidRegulator() {
            setPidPars(0, 0, 0);
		}

		/// <summary>
		/// While this is true, the next input only records lastErr and recomputes the output from
		/// the existing terms, so no derivative is taken from a stale lastErr.
		/// </summary>
		private bool initializing = true;
		private PidParameters pidPars = new PidParameters();
		private double m_target;
		private double lastErr;
		private double errP;
		private double errI;
		private double errD;
		private double m_constant; // offset, bias in the output value
		/// <summary>
		/// outputMin and outputMax are used only by clampIntegral, and only after setOutputSpan has
		/// set hasOutputSpan.
		/// </summary>
		private double outputMax = 1;
		private bool hasOutputSpan = false;
		private double outputMin = 0;

        readonly object m_syncRoot = new object();

		public double calcOutput() {
			double temp;
            lock(m_syncRoot) {
                temp = pidPars.p * errP
                + pidPars.i * errI
                + pidPars.d * errD
                + m_constant;
            }
            return temp;
		}

        private bool integralClampingEnabled = false;

		/// <summary>
		/// Keeps i*errI, plus p*errP when clamping is enabled, within [outputMin, outputMax] by
		/// moving errI. For example, with i 2, errI 1 and max 1, integ is 2 and errI becomes 0.5.
		/// Only this part is limited; calcOutput still adds the D term and the constant without any
		/// clamp.
		/// </summary>
		private void clampIntegral() {
			if (hasOutputSpan && pidPars.i != 0) {
				double integ = errI * pidPars.i;
				if (integralClampingEnabled) {
					// this way the error diminishes, if output saturation causes the proportial term to saturate
					double prop = errP*pidPars.p;
					integ += prop;
				}
				if (integ > outputMax) {
					errI -= (integ - outputMax) / pidPars.i;
				}
				if (integ < outputMin) {
					errI += (outputMin - integ) / pidPars.i;
				}
			}
		}

		public double input(double value, double deltaTime) {
            double result;
            lock (m_syncRoot) {
                double err = m_target - value;
                double output = 0;
                // A zero deltaTime skips the update, which avoids dividing by zero. For example,
                // target 10, value 8, deltaTime 0.5 and lastErr 3 give err 2, errD -2, errI
                // increased by 1 and errP 2.
                if (deltaTime != 0
                    && !initializing) {
                    errD = (err - lastErr) / deltaTime;
                    errI += deltaTime * err;
                    errP = err;
                    clampIntegral();
                }
                output = calcOutput();
                lastErr = err;
                initializing = false;
                result = output;
            }
			return result;
		}

		private DoubleDelta deltaTimer;

		public double inputAbsolute(double value, double absTime) {
            double result;
            lock (m_syncRoot) {
                // The timer is created lazily on the first absolute-time call.
                if (deltaTimer == null) {
                    deltaTimer = new DoubleDelta();
                }
                double deltaTime = deltaTimer.delta(absTime);
                result = input(value, deltaTime);
            }
            return result;
		}

		/// <summary>
		/// Rescales errI so that the new gains give the same output. With both i values nonzero and
		/// trustOnlyI false, p 1 to 2, i 0.5 to 1, lastErr 2 and errI 4 give errI (-1*2+2)/1 = 0,
		/// and 2*2+0 equals 1*2+0.5*4.
		/// </summary>
		public void SetPIDParsQuietly(double p, double i, double d, bool trustOnlyI) {
            lock (m_syncRoot)
            {
                double oldConstant = m_constant;

                if (i != 0)
                {
                    // only if supporting whole integral is at stake
                    m_constant = 0;
                }

                if (pidPars.i == 0 || i == 0)
                {
                    if (i != 0 && pidPars.i == 0)
                    {
                        // supporting integral constant
                        errI = oldConstant / i;
                    }
                    else
                    {
                        // When the new i is zero, the integral is dropped and m_constant is kept
                        // as it is.
                        errI = 0;
                    }
                }
                else
                {
                    if (trustOnlyI)
                    {
                        // This keeps only the integral contribution: old i 2, errI 3 and new i 4
                        // give errI 1.5.
                        errI = pidPars.i * errI / i;
                    }
                    else
                    {
                        errI = ((pidPars.p - p) * lastErr + pidPars.i * errI) / i;
                    }
                }
                pidPars.p = p;
                pidPars.i = i;
                pidPars.d = d;
            }
		}

        /// <summary>
        /// Set PID-values and target and keep output 
        /// </summary>
        public void SetPIDAndTargetQuietly(double p, double i, double d, double target) {
            lock (m_syncRoot) {
                // Calculate output, output = m_constant + m_target*p + errI*i
                double output = this.m_constant + errI * pidPars.i + m_target*pidPars.p;

                // Change target
                double diffTarget = target - m_target;
                pidPars.p = p;
                pidPars.i = i;
                pidPars.d = d;
                m_target = target;
                // Shifting lastErr along with the target keeps the next derivative from seeing the
                // step.
                lastErr += diffTarget;

                // The part of the old output not carried by the new target times the new p goes
                // into the integral or the constant; errP and the D term are not counted.
                double constantOutput = output - target*pidPars.p;
                // Do we support an integral constant
                if (pidPars.i != 0) {
                    m_constant = 0;
                    // The rest should go into the integral part
                    errI = constantOutput/pidPars.i;
                }
                else {
                    m_constant = constantOutput;
                    errI = 0;
                }
            }
        }

		public void setPidPars(double p, double i, double d) {
            lock (m_syncRoot)
            {
                SetPIDParsQuietly(p, i, d, false);
                initializing = true; // prevent abrupt changes
            }
		}

        public void forceOutput(double newOutput) {
            lock (m_syncRoot) {
                // The constant is zeroed before calcOutput, so its old value ends up in delta. For
                // example, current 0.4, target output 0.7 and i 0.5 raise errI by 0.6.
                m_constant = 0;
                double currentOutput = calcOutput();
                double delta = newOutput - currentOutput;
                if (pidPars.i != 0) {
                    errI += delta / pidPars.i;
                }
                else {
                    m_constant += delta;
                }
            }
        }

        /// <summary>
        /// Nudges the output by the delta value
        /// </summary>
        public void NudgeOutput(double deltaOutput) {
            lock (m_syncRoot) {
                if (pidPars.i != 0) {
                    errI += deltaOutput / pidPars.i;
                }
                else {
                    m_constant += deltaOutput;
                }
            }
        }

        /// <summary>
        /// Sets the constant term of the output. There will be no integral term added to the value.
        /// </summary>
        public void SetITermConstant(double value) {
            lock (m_syncRoot) {
                // errI is kept, but it is weighted by zero until i is set again.
                pidPars.i = 0;
                m_constant = value;
            }
        }

		public double CalculateIntegralContribution() {
			double result;
            lock (m_syncRoot) {
                result = pidPars.i * errI;
            }
		    return result;
		}

		public double CalculateProportionalContribution() {
			double result;
			lock (m_syncRoot) {
				result = pidPars.p*errP;
			}
			return result;
		}

		public double getTarget() {
			double result;
            lock (m_syncRoot) {
                result = m_target;
            }
            return result;
		}

		public void setTarget(double target) {
            lock (m_syncRoot) {
                m_target = target;
            }
		}

        /// <summary>
        /// The next input raises errP by delta, which adds p*delta to the output, and subtracting
        /// that from the integral or constant cancels it. For example, p 2, i 0.5 and delta 1 lower
        /// errI by 4, which lowers the integral contribution by 2.
        /// </summary>
        public void slipTarget(double target) {
            lock (m_syncRoot) {
                double delta = target - this.m_target;
                this.m_target = target;
                this.lastErr += delta;
                if (pidPars.i != 0) {
                    errI -= pidPars.p / pidPars.i * delta;
                }
                else {
                    this.m_constant -= pidPars.p * delta;
                }
            }
        }

		/// <summary>
		/// Gains, target, constant and output span are kept; the next input only records lastErr.
		/// </summary>
		public void reset() {
            lock (m_syncRoot) {
                initializing = true;
                lastErr = 0;
                errP = 0;
                errI = 0;
                errD = 0;
            }
		}

		public void setOutputSpan(double min, double max) {
            lock (m_syncRoot) {
                hasOutputSpan = true;
                outputMax = max;
                outputMin = min;
            }
		}

        public bool IntegralClampingEnabled {
            get { return integralClampingEnabled; }
            set { integralClampingEnabled = value; }
		}

		public void GetPIDParameters(PidParameters dest) {
            lock (m_syncRoot) {
                dest.p = pidPars.p;
                dest.i = pidPars.i;
                dest.d = pidPars.d;
			}
		}

        /// <summary>
        /// Returns a new copy, so changing it does not affect the regulator.
        /// </summary>
        public PidParameters GetPIDParameters() {
            PidParameters result = new PidParameters();
            GetPIDParameters(result);
            return result;
        }
	}
}
