/*
 * Watches the signal of each device named by a SignalStabilityCondition while a run sequence
 * executes. The constructor resolves the device interfaces, reads each device's "signal" history
 * table, and hands them together with the condition's settings data to a SignalConditionsHelper,
 * which it starts at the given time. IsConditionMet and EstimatedTimeUntilConditionMet query that
 * helper. Status finds the signal that exceeds its limit by the largest ratio and describes it.
 * Dispose stops the helper, so it must be called when evaluation ends.
 */
using System;
using System.Text;
using System.Security.Permissions;

using GaltaVan.Util;
using GaltaVan.UI;
using GaltaVan.DataSets;
using GaltaVan.Collections;

using GaltaVan.Data;

using GaltaVan.UI.DataModel;

using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Experiments.Controllers.Common;
using GaltaVan.LabAssistant.Experiments.Controllers;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry;
using GaltaVan.LabAssistant.Experiments.Actions;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Common;
using GaltaVan.LabAssistant.Devices.DeviceTypes;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Common.RunSequence;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Common.RunSequence.UI;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Common;
using GaltaVan.LabAssistant.Devices.DeviceTypes.DifferentialCalorimeters;
using GaltaVan.LabAssistant.Devices.DeviceTypes.PowerCompensators;
using GaltaVan.LabAssistant.Devices.RunSequences;

namespace GaltaVan.LabAssistant.Devices.RunSequence {
	internal class SignalStabilityConditionEvaluator : ISequenceConditionEvaluator {
		private SignalStabilityCondition m_condition;
		private AbsTime m_startTime;
		
		private SignalConditionsHelper m_signalConditionHelper;
		private DeviceInterface[] m_devInterfaces;

		internal SignalStabilityConditionEvaluator(SignalStabilityCondition condition, ISequenceOperandsProvider operandsProvider,AbsTime startTime) {
			m_condition=condition;
			m_startTime=startTime;
			
			m_devInterfaces=condition.ResolveDeviceInterfaces(operandsProvider,true);
			

			TableValue[] signalHistories=new TableValue[m_devInterfaces.Length];
			// These elements are never filled and stay null; only the signal histories are
			// populated per device.
			FloatValue[] dummyPowerValues=new FloatValue[m_devInterfaces.Length];
			for(int i=0;i<m_devInterfaces.Length;i++) {
				DeviceInterface devInterface=m_devInterfaces[i];
				// The cast throws InvalidCastException if a device returns a non-null history that
				// is not a TableValue.
				signalHistories[i]=(TableValue)devInterface.getHistory("signal");
			}
			
			DataSet settings=condition.Settings.SettingsData;
			m_signalConditionHelper=new SignalConditionsHelper(null,m_devInterfaces,signalHistories,dummyPowerValues,settings);
			
			m_signalConditionHelper.StartTime=startTime.ToDouble();
			// The helper starts running as soon as the evaluator is constructed. Only Dispose
			// stops it.
			m_signalConditionHelper.Start();
		}
	
		#region ISequenceConditionEvaluator Members

		public bool IsConditionMet() {
			return m_signalConditionHelper.SignalConditionsMet();
		}

		public TimeSpan? EstimatedTimeUntilConditionMet {
			get {
				// The remaining time is the maximum wait minus the elapsed time, taken as seconds.
				// For example, 600 − 450 gives 150 s. After the wait has passed the result is a
				// negative TimeSpan. With no valid maximum wait there is no estimate, so the
				// property returns null.
				DoubleEx val=m_signalConditionHelper.GetMaxWaitDuration();
				double? dur=null;
				if(val.Valid)
					dur=val.Value-m_signalConditionHelper.GetElapsedTime();
				if(dur==null)
					return null;
				else
					return TimeSpan.FromSeconds(dur.Value);
				
			}
		}
		
		/// <summary>
		/// Until the initial slope condition is met, the initial limit is used if one is set;
		/// otherwise the regular limit applies. Status treats a null result as no slope limit.
		/// </summary>
		private double? GetMaxSlope(int index) {
			int[] signals=new int[] {index};
			bool[] initialConditionMet=m_signalConditionHelper.GetInitialSlopeConditionMet(signals);
			SignalConditionsSettings settings=m_signalConditionHelper.GetSignalConditions(signals);
			
			if(!initialConditionMet[0] && settings.InitialMaxSlope.Valid)
				return settings.InitialMaxSlope.ToNullable();
			else
				return settings.MaxSlope.ToNullable();			
		}
		
		public string Status {
			get {
				int? idxCauseFail=null;
				double maxRelativeFailure=0;
				bool stdDevCausedFail=false;

				int n=m_signalConditionHelper.NumSignals;
				int[] indices=new int[1];
				// Each limit that is exceeded is scored as value divided by limit, and the largest
				// score across all signals wins. For example, a slope of 3 against a limit of 2
				// scores 1.5, and a standard deviation of 4 against 2 scores 2.0, so the standard
				// deviation is named. Because the comparison is strict, a tie keeps the earlier
				// one.
				for(int i=0;i<n;i++) {
					SignalFitHelper.SignalFit fit=m_signalConditionHelper.GetSignalFit(i);
					double slope=fit.getSlope();
					double stdDev=fit.getStdDev();

					indices[0]=i;
					SignalConditionsSettings settings=m_signalConditionHelper.GetSignalConditions(indices);
					double? maxSlope=GetMaxSlope(i);
				
					if(maxSlope!=null) {
						// Slope condition not met 
						if(Math.Abs(slope)>maxSlope.Value) {
							double relativeFailure=Math.Abs(slope)/maxSlope.Value;
							if(relativeFailure>maxRelativeFailure) {
								maxRelativeFailure=relativeFailure;
								idxCauseFail=i;
								stdDevCausedFail=false;
							}
						}
					}

					if(settings.MaxStdDeviation.Valid) {
						if(stdDev>settings.MaxStdDeviation.Value) {
							double relativeFailure=stdDev/settings.MaxStdDeviation.Value;
							if(relativeFailure>maxRelativeFailure) {
								maxRelativeFailure=relativeFailure;
								idxCauseFail=i;
								stdDevCausedFail=true;
							}
						}
					}
					
				}

				// If no signal exceeds any limit, there is no status to report.
				if(idxCauseFail==null)
					return null;
				
				DeviceInterface failDev=m_devInterfaces[idxCauseFail.Value];
				SignalFitHelper.SignalFit fit2=m_signalConditionHelper.GetSignalFit(idxCauseFail.Value);

				// Build the failure string
				indices[0]=idxCauseFail.Value;
				SignalConditionsSettings settings2=m_signalConditionHelper.GetSignalConditions(indices);
				double? maxSlope2=GetMaxSlope(idxCauseFail.Value);

				string deviceShortName=failDev.ShortName;

				StringBuilder sb=new StringBuilder();

				string singleError=null;
				if(maxSlope2!=null) {
					// Multiplying by 3600 turns the per-second slope into the per-hour figure
					// shown with W/h. For example, 0.001 is shown as 3.6.
					singleError=string.Format("Slope: {0}W/h < {1}W/h",
						NumberConvert.DoubleToString(fit2.getSlope()*3600,"0.00 p"),
						NumberConvert.DoubleToString(maxSlope2.Value*3600,"0.00 p"));
				}
				string sdevError=null;
				if(settings2.MaxStdDeviation.Valid) {
					sdevError=string.Format("Standard deviation: {0}W < {1}W",
						NumberConvert.DoubleToString(fit2.getStdDev(),"0.00 p"),
						NumberConvert.DoubleToString(settings2.MaxStdDeviation.Value,"0.00 p"));
				}

				// With a maximum wait, only the message for the cause is shown, followed by the
				// wait. Without one, both the slope and standard deviation lines appear whenever
				// their limits exist, even if only one of them failed.
				string message=(stdDevCausedFail==true ? sdevError : singleError);

				DoubleEx maxWait=m_signalConditionHelper.GetMaxWaitDuration();

				if(maxWait.Valid) {
					if(message!=null) {
						sb.Append(string.Format("{0}: ",deviceShortName));
						sb.Append(message);
						sb.Append("\n");
					}
					string duration=NumberConvert.DoubleToString(maxWait.Value,"# h # m # s");
					sb.Append(string.Format("Max wait: {0}",duration));
				} 
				else {
					if(message!=null) {
						sb.Append(string.Format("{0}: ",deviceShortName));
						if(singleError!=null) {
							sb.Append(singleError);
						}
						if(sdevError!=null) {
							if(singleError!=null)
								sb.Append("\n");
							sb.Append(sdevError);
						}
					}
				}
				return sb.ToString();					
			}
		}

		public void Dispose() {
			m_signalConditionHelper.Stop();
		}
		#endregion
	}
}
