using System;
using System.Diagnostics;
using GaltaVan.LabAssistant.Util.Filter;
using FullRtCalibrator = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat.FullRtCalibrator;
using RTParameterConstants = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat.RTParameterConstants;
using RTParametersFunction = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat.RTParametersFunction;
using RtCalibratorBase = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat.RtCalibratorBase;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
	/// <summary>
	/// Calibrates the regulator in a simple way. stepRt and stepPt should be
	/// called at regular intervals.
	/// </summary>
	internal class SimpleRtCalibrator3
	{
		private BathSupervisorServer server;
		private FullRtCalibrator rtCalibratorLoGainFull = new FullRtCalibrator();
		private OffsetRtCalibrator rtCalibratorLoGainOffset = new OffsetRtCalibrator();
		private OffsetRtCalibrator rtCalibratorHiGain = new OffsetRtCalibrator();
		private RtCalibratorBase rtCalibratorLoGain;
		private RtCalibratorBase currentRtCalibrator;
		private bool isHiGain;

		private RCFilter inhibition = new RCFilter(20);
		private const double INHIBITION_TIMECONSTANT = 20;
		private void updateInhibition()
		{
			double inhibitionRC = inhibition.Get();
			// Squaring the remaining part slows the release. Worked example: a filter value of 0.5
			// gives an inhibition of 0.75.
			double inhibitionRD = 1.0 - Math.Pow(1.0 - inhibitionRC, 2);		// even slower now...
			server.AbsoluteBathRegulator.setRegulationInhibition(inhibitionRD);
		}

		// Stores last set value of coupler tau inside class since only present in certain subclass
		// (can't directly request subclass since these classes are sort of completely separate)
		private double setCouplerTau = 0;
		/// <summary>
		/// Holds the last value set here. The setter also forwards it to the high-gain calibrator
		/// and whichever low-gain calibrator is current at that moment.
		/// </summary>
		internal double CouplerTau
		{
			get
			{
				return setCouplerTau;
			}
			set
			{
				setCouplerTau = value;	// store for completeness but not used directly?...
				rtCalibratorHiGain.CouplerTau = value;
				rtCalibratorLoGain.CouplerTau = value;
			}
		}

		internal SimpleRtCalibrator3(BathSupervisorServer server)
		{
			this.server = server;

			inhibition.Set(0);

			// Until known parameters are supplied, low gain uses the full calibrator, which solves
			// seebeck, tau and offset itself.
			rtCalibratorLoGain = rtCalibratorLoGainFull;
			currentRtCalibrator = rtCalibratorLoGain;
		}

		internal void setTrainingEnabled(bool enabled)
		{
			rtCalibratorLoGainFull.setTrainingEnabled(enabled);
			rtCalibratorLoGainOffset.setTrainingEnabled(enabled);
			rtCalibratorHiGain.setTrainingEnabled(enabled);
		}

		private void setCurrentRtCalibrator(RtCalibratorBase rtCalibrator)
		{
			currentRtCalibrator = rtCalibrator;
		}
		
		internal void setRTParametersFunction(RTParametersFunction rtParametersFunction)
		{
			lock(this)
			{
				// Only the first time a function is supplied does low gain switch to the offset
				// calibrator; later calls just update the parameters.
				bool fw = (rtKnownParametersFunction != null);
				rtKnownParametersFunction = rtParametersFunction;
				rtCalibratorHiGain.setParametersFunction(rtKnownParametersFunction);
				rtCalibratorLoGainOffset.setParametersFunction(rtKnownParametersFunction);
				if(!fw)
				{
					// First - three times this is done: Switch to "new" calibrator
					rtCalibratorLoGain = rtCalibratorLoGainOffset;
					if(!isHiGain)	// simple rt cal
					{
						rtCalibratorLoGainOffset.init(rtKnownParametersFunction);
						setCurrentRtCalibrator(rtCalibratorLoGainOffset);
					}
				}
			}
		}

		internal void clearRTParametersFunction()
		{
			lock(this)
			{
				if(rtKnownParametersFunction == null)
					return;	// otherwise may hang?...

				// The temperature is read while the known function is still set, so the parameters
				// can be taken from it before it is cleared.
				double temperature = estimateTemperature();
				RTParameters parameters = rtKnownParametersFunction.getParameters(temperature);

				rtKnownParametersFunction = null;

				// Next: Set calibrator back to how it was...

				//----- Low gain for sure (or don't know) so use full calibrator...
				rtCalibratorLoGain = rtCalibratorLoGainFull;

				if(isHiGain)	// simple rt cal
				{
					RTParameterConstants parametersCopy = new RTParameterConstants(parameters.seebeck, parameters.tau, parameters.rtUOffset);	// copy to keep since mutable?
					// These are kept for getDynamicParameters, which returns them in high gain
					// once the known function is gone.
					seebeck = parameters.seebeck;
					tau = parameters.tau;

					rtCalibratorHiGain.init(parametersCopy);
					server.goLowGain();	// should anyway have been after switch setting call...
				}
				else
				{
					rtCalibratorLoGainFull.init();
					setCurrentRtCalibrator(rtCalibratorLoGainFull);
				}
			}
		}

		internal void trigFullReset()
		{
			rtCalibratorLoGainFull.init();
		}

		internal void trigSoftReset()
		{
			rtCalibratorLoGain.trigSoftReset();
			rtCalibratorHiGain.trigSoftReset();
		}

		internal void stepRt(double uRt, double time)
		{
			// Driving the filter toward 0 on every step lets the inhibition set on a gain change
			// decay with time.
			inhibition.filterAbsolute(0, time);
			updateInhibition();

			currentRtCalibrator.stepRt(uRt, time);
		}

		// Returns true if recalibration made
		private double lastPtT = double.NaN;
		internal bool stepPt(double ptT, double time)
		{
			lastPtT = ptT;

			inhibition.filterAbsolute(0, time);
			updateInhibition();

			return currentRtCalibrator.stepPt(ptT, time);
		}

		internal void setGain(bool hiGain)
		{
			// The temperature estimate is taken before the calibrator is switched, while the
			// outgoing calibrator still holds its data.
			if(hiGain == isHiGain)
				return;	// optimization only
			estimateTemperature();
			if(hiGain)
			{
				// switch on inhibition such that thermostat is not affected while
				// heat producing baseline recording took place.
				inhibition.Set(1);
				updateInhibition();
				server.AbsoluteBathRegulator.clearURtTarget();
				if(rtKnownParametersFunction == null)
				{
					// Only update if fresh cal...?
					FullRtCalibrator.CalibrationData resultData = rtCalibratorLoGainFull.solve();
					// If the full solve gives no result, the method returns before isHiGain is
					// updated, so the gain state stays low and a later call retries the switch.
					if(resultData == null)
					{
						return;
					}

					seebeck = resultData.seebeck;
					tau = resultData.tau;

					RTParametersFunction rtHiGainPars = new RTParameterConstants(resultData.seebeck, resultData.tau, resultData.rtUOffset);

					rtCalibratorHiGain.init(rtHiGainPars);
				}
				else	// should also be mapped by setRTParametersFunction - but not if RTParameters newly calculated?...
				{
					rtCalibratorHiGain.init(rtKnownParametersFunction);
				}
				setCurrentRtCalibrator(rtCalibratorHiGain);
			}
			else
			{
				if(rtKnownParametersFunction != null)
				{
					// Mapped by setRTParametersFunction - but, can this happen as first call?...
					rtCalibratorLoGainOffset.init(rtKnownParametersFunction);
					rtCalibratorLoGain = rtCalibratorLoGainOffset;
					setCurrentRtCalibrator(rtCalibratorLoGain);
				}
				else
				{
					rtCalibratorLoGainFull.init();
					setCurrentRtCalibrator(rtCalibratorLoGainFull);
				}
			}
			isHiGain = hiGain;
		}

        internal void shift() {
            currentRtCalibrator.shift();
        }


		internal double estimateTemperature()
		{
			// Is used by driver to determine whether to perform calibration or baseline recording.
			// This is to prevent Rt calibration in the cold.
			// Also used to (re-) estimate temperature prior to changing Rt rtCal mode

			double Tapprox = currentRtCalibrator.estimateTemperature();
			if(!Double.IsNaN(Tapprox))
			{
				return Tapprox;
			}

			return double.NaN;
		}

		internal double getRtUOffset()
		{
			lock(this)
			{
				if(rtKnownParametersFunction != null || isHiGain)
				{
					// The cast holds because a known function or high gain means the current
					// calibrator is an offset calibrator.
					OffsetRtCalibrator o = (OffsetRtCalibrator) currentRtCalibrator;
					OffsetRtCalibrator.CalibrationData results = o.solve();

					return results != null ? results.rtUOffset : double.NaN;
				}
				else
				{
					FullRtCalibrator.CalibrationData results = rtCalibratorLoGainFull.solve();

					return results != null ? results.rtUOffset : double.NaN;
				}
			}
		}

		internal DynamicParameters getDynamicParameters()
		{
			lock(this)
			{
				// Returns the same shared instance on every call, so callers see it change with
				// the next call.
				if(rtKnownParametersFunction != null)
				{
					double relTemperature = estimateTemperature();
					if(Double.IsNaN(relTemperature))
						relTemperature = lastPtT;	// if estimate not available, just use last Pt sample!...
					if(double.IsNaN(relTemperature))
						return null;	// didn't help

					RTParameters RTParameters = rtKnownParametersFunction.getParameters(relTemperature);

					tmpDynamicPars.seebeck = RTParameters.seebeck;
					tmpDynamicPars.tau = RTParameters.tau;
					return tmpDynamicPars;
				}
				else if(isHiGain)
				{
					tmpDynamicPars.seebeck = seebeck;
					tmpDynamicPars.tau = tau;
					return tmpDynamicPars;
				}
				else
				{
					FullRtCalibrator.CalibrationData resultData = rtCalibratorLoGainFull.solve();
					if(resultData == null)
						return null;

					tmpDynamicPars.seebeck = resultData.seebeck;
					tmpDynamicPars.tau = resultData.tau;
					return tmpDynamicPars;
				}
			}
		}

		private double seebeck;
		private double tau;
		private DynamicParameters tmpDynamicPars = new DynamicParameters();

		private RTParametersFunction rtKnownParametersFunction;
	}
}
