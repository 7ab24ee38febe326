/*
 * Runs a heater pulse step. BeginPerformAction resolves the device interfaces, builds an
 * ActiveAction, starts a pulse on each interface, and returns the action for the caller to poll.
 * ActiveAction counts outstanding pulses. Its single CompletionListener, shared by all the
 * devices, decrements that count on each completion callback, so IsCompleted turns true once every
 * started pulse has reported back. The remaining time is estimated from the start time plus the
 * configured duration, not from device feedback.
 */
using System;

using GaltaVan.Util;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters.RunSequence;
using GaltaVan.LabAssistant.Devices.RunSequences;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;
using GaltaVan.LabAssistant.Devices;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters.RunSequence
{
	public class HeaterPulseActionExecutor : DeviceActionExecutor
	{
		internal HeaterPulseActionExecutor(HeaterPulseAction action, ISequenceOperandsProvider operandsProvider)
			: base(action, operandsProvider)
		{
		}

		public override IActiveAction BeginPerformAction()
		{
			var interfaces = GetDeviceInterfaces();

			var settings = (HeaterPulseActionSettings)Settings;
			var executingAction = new ActiveAction(Identifier, interfaces);
			executingAction.Execute(settings);
			return executingAction;
		}

		class ActiveAction : IActiveAction
		{
			private SequenceItemId m_actionId;
			private DeviceInterface[] m_resolvedInterfaces;
			
			int m_numPendingDone;
			CompletionListener m_completionListener;
			
			AbsTime m_timeStart;
			AbsTime m_timeExpectedEnd;

			internal ActiveAction(SequenceItemId actionId, DeviceInterface[] resolvedInterfaces)
			{
				this.m_actionId = actionId;
				this.m_resolvedInterfaces = resolvedInterfaces;
				this.m_completionListener = new CompletionListener(this);
			}

			internal void Execute(HeaterPulseActionSettings settings)
			{
				// Each .Value throws InvalidOperationException if that setting is null, so power,
				// duration and heater must already be set.
				double power = settings.Power.Value;
				double duration = settings.Duration.Value;
				CalibrationHeater heaterId = settings.HeaterId.Value;
				m_timeStart = AbsTime.Now;
				m_timeExpectedEnd = m_timeStart + TimeSpan.FromSeconds(duration);

				foreach (var device in m_resolvedInterfaces)
				{
					IHeaterPulseInterface heater = (IHeaterPulseInterface)device;
					// The count is raised before the pulse starts, so a completion reported from
					// inside StartHeaterPulse leaves the count balanced.
					m_numPendingDone++;
					heater.StartHeaterPulse(power, duration, heaterId, m_completionListener);
				}
			}
			
			#region Implementation of ISequenceItemAction

			public bool IsCompleted
			{
				// With no resolved interfaces the count stays zero, and the action reports
				// complete immediately.
				get { return m_numPendingDone == 0; }
			}
			public TimeSpan? EstimatedTimeLeft
			{
				get
				{
					// The result is clamped at zero: a 60 s pulse polled 75 s after start gives
					// -15 s, which is reported as 0.
					TimeSpan tLeft = m_timeExpectedEnd - AbsTime.Now;
					double seconds = tLeft.TotalSeconds;
					return TimeSpan.FromSeconds(Math.Max(seconds, 0.0));
				}
			}
			public string Status
			{
				get { return null; }
			}
 
			#endregion

			class CompletionListener : HeaterPulseCompletedListener
			{
				readonly ActiveAction m_owner;
				
				internal CompletionListener(ActiveAction owner)
				{
					m_owner = owner;
				}

				public override void HeaterPulseCompleted(object source, HeaterPulseCompletedEventArgs e)
				{
					// One callback per started pulse brings the owner's count back down to zero.
					m_owner.m_numPendingDone--;
				}
			}
		}
	}

}
