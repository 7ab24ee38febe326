/*
 * Fits a single constant temperature correction for a thermistor. Each reference point adds the
 * difference between the measured temperature offset and the one implied by uRt / seebeck plus the
 * integrated dT, and estimateTemperature adds the fitted constant back onto the current reading.
 * Thermistor parameters come from the function set by init or setParametersFunction, evaluated at
 * the approximate temperature, and the fitter is accessed under a lock on the instance.
 */
using System;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat
{
	internal class NullRtCalibrator : RtCalibratorBase
	{
		/// <summary>
		/// One fitted unknown, a constant offset; in a least-squares fit with a single column of
		/// ones, that constant is the weighted mean of the residuals.
		/// </summary>
		private const int NUM_VARIABLES = 1;

		private RTParametersFunction rtParametersFunction = null;
		
		private bool isValid = false;

		private CalibrationData calibrationData = new CalibrationData();

		/// <summary>
		/// A scale of 1.0, so the scaled solution equals the raw one.
		/// </summary>
		private double[] scaleVec = new double[NUM_VARIABLES] { 1.0 };
		private double[] scaledVec = new double[NUM_VARIABLES];

		public NullRtCalibrator() : base(NUM_VARIABLES)
		{
			setNumRequiredInputs(1);
		}

		protected override void addPointToMatrix(double ptT, double uRt, double uRtIntegral,
			double dTIntegral, double timeIntegral, double ooSeebeckTauIntegral, double weight)
		{
			lock (this)
			{
				// Needs rtParametersFunction set first. Example: ptT 25.3 with origin 25.0 gives
				// dT 0.3; if uRt / seebeck is 0.25 and dTIntegral is 0.03, a residual of 0.02 is
				// added with the given weight.
				double dT = ptT - absTemperatureOrigin;
				tmpVec[0] = 1.0;

				RTParameters thermistorParameters = 
					rtParametersFunction.getParameters(ptT);
				double dTemperatureCalculated = uRt / thermistorParameters.seebeck + dTIntegral;
				double residualErrorT = dT - dTemperatureCalculated;

				fitter.addLine(tmpVec, residualErrorT, weight, false);
				matrixWeight += weight;
			}
		}

		internal void setParametersFunction(RTParametersFunction rtParametersFunction)
		{
			lock (this)
			{
				this.rtParametersFunction = rtParametersFunction;
			}
		}

		internal void init(RTParametersFunction rtParametersFunction)
		{
			lock (this)
			{
				this.rtParametersFunction = rtParametersFunction;

				// Resets both origins to NaN and scales the accumulated matrix by zero before
				// marking the calibrator valid.
				setAbsTemperatureOrigin(double.NaN);
				setTimeOrigin(double.NaN);
			
				scaleMatrix(0.0);

				isValid = true;
			}
		}

		internal void Invalidate()
		{
			lock (this)
			{
				isValid = false;
			}
		}

		internal bool getIsValid()
		{
			// Read without taking the lock.
			return isValid;
		}

        internal void hintTemperature(double temperature)
        {
            lock (this)
            {
                System.Console.WriteLine("Bleh");
            }
        }

		internal override void shift()
		{
			lock (this)
			{

			}
		}

        internal override double getFixRtUOffset()
        {
            // Returns 0 while no approximate temperature is known; otherwise it returns the
            // parameter set's value at that temperature.
            double appTemperature = getApproximateTemperature();
            if (double.IsNaN(appTemperature))
            {
                return 0;
            }
            else
            {
                RTParameters thermistorParameters = rtParametersFunction.getParameters(appTemperature);
                return thermistorParameters.rtUOffset;
            }
        }

		internal override double getSeebeckMulTau()
		{
            double appTemperature = getApproximateTemperature();
            if (double.IsNaN(appTemperature))
            {
                return 0;
            }
			RTParameters thermistorParameters = 
				rtParametersFunction.getParameters(appTemperature);
			return thermistorParameters.seebeck * thermistorParameters.tau;
		}

		/**
	 * Estimate the temperature from the value of the RT and the coefficients
	 * and the integral compueted over time. 
	 */

		internal override double estimateTemperature()
		{
			lock (this)
			{
				// Yields NaN until enough points have been added, when the fit has no solution, or
				// when no approximate temperature is known.
				if (!hasSufficientInput())
				{
					return double.NaN;
				}

				double[] solutionVector = fitter.solve();
				if (solutionVector == null)
				{
					return double.NaN;
				}
				else
				{
					for (int i=0; i<solutionVector.Length; i++)
					{
						scaledVec[i] = solutionVector[i] * scaleVec[i];
					}

					// Example: origin 25.0 plus a fitted 0.02, with uRt / seebeck of 0.25 and
					// dTIntegral of 0.03 from the current reading, gives 25.30.
					double correctionT = absTemperatureOrigin;
					for(int i = 0; i < NUM_VARIABLES; i++)
					{ 
						correctionT += scaledVec[i];
					}

					double appTemperature = getApproximateTemperature();
                    if (double.IsNaN(appTemperature))
                    {
                        return double.NaN;
                    }
					RTParameters thermistorParameters = 
						rtParametersFunction.getParameters(appTemperature);
					double ttissue = correctionT + uRt / thermistorParameters.seebeck + dTIntegral;

					return ttissue;
				}
			}
		}

		internal CalibrationData solve()
		{
			lock(this)
			{
				double[] solutionVector = fitter.solve();
				if (solutionVector == null)
				{
					return null;
				}
				else
				{
					for (int i=0; i<solutionVector.Length; i++)
					{
						scaledVec[i] = solutionVector[i] * scaleVec[i];
					}

					double appTemperature = getApproximateTemperature();
                    if (double.IsNaN(appTemperature))
                    {
                        return null;
                    }
					RTParameters thermistorParameters = 
						rtParametersFunction.getParameters(appTemperature);

					// Solves a second time inside estimateTemperature, which takes the same lock
					// again on this thread; time is timeOrigin plus timeIntegral.
					calibrationData.rtT = estimateTemperature();
					calibrationData.time = timeOrigin + timeIntegral;
					// The same CalibrationData instance is returned on every call, so a later
					// solve overwrites values a caller still holds.
					return calibrationData;
				}
			}
		}

		internal class CalibrationData
		{
			internal double rtT;
			internal double time;
		}
	}
}
