using System;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow
{
	/// <summary>
	///  Base class for implementation of FlowDevices
	/// </summary>
	abstract class FlowDeviceImpl : FlowDevice
	{
		FlowServerDevice serverDevice;
		IFlowUnit unit;
	
		/// <summary>
		///  Type name of the device
		/// </summary>
		public abstract override string IdDeviceType
		{
			get;
		}
	
		/// <summary>
		///  Creates a new instance
		/// </summary>
		internal FlowDeviceImpl(FlowServerDevice serverDevice) : base(serverDevice, serverDevice.FlowData)
		{
			this.serverDevice = serverDevice;
			this.unit = serverDevice.unit;
		}
	
		FlowServerDevice ServerDevice
		{
			get { return serverDevice; }
		}
	
		/// <summary>
		///  Gets an array of the devices that contain this device
		/// </summary>
		public override Device[] GetContainerDevices()
		{
			return ServerSideDevice.GetContainerDevices(ServerDevice);
		}
	
		/// <summary>
		///  Raises the NameChanged event
		/// </summary>
		internal void ReportNameChanged(string name, string shortName)
		{
			OnNameChanged(name, shortName);
		}
	
		/// <summary>
		///  Gets the calibration state of the device
		/// </summary>
		public override CalibrationState CalibrationState
		{
			get { return CalibrationState.Calibrated; }
		}
	
		/// <summary>
		///  Gets/sets the destination device
		/// </summary>
		public override Device DestinationDevice
		{
			get
			{
				DemandViewDevice();
				return serverDevice.DestinationDevice;
			}
			set
			{
				DemandChangeSettings();
				serverDevice.DestinationDevice = value;
			}
		}
	
		/// <summary>
		///  Indicates whether the device is vapor pressure aware
		/// </summary>
		public override bool IsVaporPressureAware
		{
			get { return ServerDevice.IsVaporPressureAware; }
		}
	
		/// <summary>
		///  Gets/sets the use of RH correction.
		/// </summary>
		public override bool UseRHCorrection
		{
			get
			{
				DemandViewDevice();
				// A unit that is not vapor pressure aware always reports false, whatever the
				// stored flag holds.
				if (!ServerDevice.IsVaporPressureAware)
				{
					return false;
				}
				bool b = FlowData.getRawBoolean("persistentData.publicData.useRHCorrection");
				return b;
			}
			set
			{
				DemandChangeSettings();
				// Only enabling is refused on such a unit; this exception is thrown outside the
				// try, so it reaches the caller and is not logged as an action failure.
				if (!ServerDevice.IsVaporPressureAware)
				{
					if (value)
					{
						throw new InvalidOperationException("Unit does not handle vapor pressure");
					}
				}
				try
				{
					FlowData.setBoolean("persistentData.publicData.useRHCorrection", value);
					serverDevice.TransmitVaporPressure();
					string onOff = value ? "enabled" : "disabled";
					ServerDevice.ActionSuccess(String.Format("RH correction was {0}", onOff));
				} catch (Exception e)
				{
					string enableDisable = value ? "enable" : "disable";
					ServerDevice.ActionFailure(String.Format("Failed to {0} RH correction", enableDisable), e);
				}
			}
		}
	
		/// <summary>
		///  Sets the RH level
		/// </summary>
		public override void SetRH(double rh)
		{
			DemandChangeSettings();
			try
			{
				// The range is inclusive, so 0 and 100 are both accepted; rejection is logged as
				// an action failure, not thrown.
				if (rh < 0 || rh > 100)
					throw new ArgumentException("RH must be between 0% and 100%");
				// Any running ramp is stopped first so its polling cannot overwrite the fixed RH
				// that is set next.
				serverDevice.StopRamp();
				FlowData.setFloat("persistentData.publicData.setRH", rh);
				// The unit takes RH as a fraction, so 75% is sent as 0.75.
				unit.SetRH(rh/100.0);
				AbsTime t = AbsTime.Now;
				// Target set and target reached are raised with the same timestamp, because a
				// fixed set point is reported as reached immediately.
				ReportTargetSet(t, rh);
				ReportTargetReached(t, rh);
				ServerDevice.ActionSuccess(String.Format("RH set to {0}%", rh));
			} catch(Exception e)
			{
				ServerDevice.ActionFailure(String.Format("Failed to set RH to {0}%", rh), e);
			}
		}
	
		/// <summary>
		///  Starts a RH ramp.
		/// </summary>
		/// <param name="start">
		///  The starting RH percentage.
		/// </param>
		/// <param name="end">
		///  The ending RH percentage.
		/// </param>
		/// <param name="duration">
		///  The length of the ramp, in seconds.
		/// </param>
		public override void StartLinearRHRamp(double start, double end, double duration)
		{
			DemandChangeSettings();
			// Unlike SetRH, argument checks and failure logging for ramps happen only in the
			// server device, not here.
			serverDevice.StartLinearRamp(start, end, duration);
		}
	
		/// <summary>
		///  Starts a stepwise RH ramp.
		/// </summary>
		/// <param name="start">
		///  The starting RH percentage.
		/// </param>
		/// <param name="end">
		///  The ending RH percentage.
		/// </param>
		/// <param name="duration">
		///  The length of the ramp, in seconds.
		/// </param>
		/// <param name="nSteps">
		///  The number of steps in the ramp
		/// </param>
		public override void StartStepwiseRHRamp(double start, double end, double duration, int nSteps)
		{
			DemandChangeSettings();
			serverDevice.StartStepwiseRamp(start, end, duration, nSteps);
		}
	
		/// <summary>
		///  Stops any ongoing RH ramp
		/// </summary>
		public override void StopRHRamp()
		{
			DemandChangeSettings();
			ServerDevice.StopRamp();
		}
	
		/// <summary>
		///  Raises the RampStarted event
		/// </summary>
		internal void ReportRampStarted(RampStatus rampStatus)
		{
			rampStarted.Invoke(this, new RampEventArgs(rampStatus));
		}
	
		/// <summary>
		///  Raises the RampEnded event
		/// </summary>
		internal void ReportRampEnded(RampStatus rampStatus)
		{
			rampEnded.Invoke(this, new RampEventArgs(rampStatus));
		}
	
		/// <summary>
		///  Raises the RampAborted event
		/// </summary>
		internal void ReportRampAborted()
		{
			rampAborted.Invoke(this, EventArgs.Empty);
		}
	
		/// <summary>
		/// Gets the status of any RH ramp in process
		/// </summary>
		public override RampStatus GetRampStatus()
		{
			DemandViewDevice();
			return serverDevice.GetRampStatus();
		}
	
		/// <summary>
		///  Raises the TargetSet event
		/// </summary>
		internal void ReportTargetSet(AbsTime time, double rh)
		{
			targetSet.Invoke(this, new SingleDataEventArgs(time, rh));
		}
	
		/// <summary>
		///  Raises the TargetReached event
		/// </summary>
		internal void ReportTargetReached(AbsTime time, double rh)
		{
			targetReached.Invoke(this, new SingleDataEventArgs(time, rh));
		}
	
		/// <summary>
		/// Gets/sets the total mass flow
		/// </summary>
		public override double TotalMassflow
		{
			get
			{
				DemandViewDevice();
				return FlowData.getRawFloat("persistentData.publicData.totalMassFlow");
			}
			set
			{
				DemandChangeSettings();
				try
				{
					double normMassflow = FlowData.getRawFloat("persistentData.publicData.normMassFlow");
					// The upper bound is the stored norm mass flow; 0 and the norm value itself
					// are both accepted.
					if (value < 0.0 || value > normMassflow)
						throw new ArgumentException(
							String.Format("Total mass flow must be between 0 and {0}ml/h", normMassflow*3600/1e-3));
					FlowData.setFloat("persistentData.publicData.totalMassFlow", value);
					// The new value is stored before transmitting; a transmit failure leaves it
					// stored while the action is logged as failed.
					ServerDevice.TransmitTotalMassflow();
					ServerDevice.ActionSuccess(String.Format("Set total mass flow to {0}ml/h", value*3600/1e-3));
				} catch(Exception e)
				{
					ServerDevice.ActionFailure(String.Format("Failed to set total mass flow to {0}ml/h", value*3600/1e-3), e);
				}
			}
		}
	}
}
