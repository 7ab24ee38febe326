/*
 * Defines a run-sequence step that drives one or more humidity devices to one absolute RH
 * setpoint. SetRHAction keeps the value in SetRHActionSettings, renders it as RTF and checks it
 * against each device's MinRH and MaxRH. SetRHActionExecutor resolves the devices. Its private
 * ActiveAction sends the setpoint to each device, subscribes to TargetRHReached and counts the
 * devices still pending. Callers then poll IsCompleted, which turns true once every device has
 * raised the event, and EstimatedTimeLeft, which reports the slowest device.
 */
using System;
using GaltaVan.LabAssistant.Devices.RunSequences;
using GaltaVan.LabAssistant.Util;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.FlowControllers.RunSequence
{
	[Serializable]
	public class SetRHAction : DeviceAction
	{
		internal SetRHAction(SequenceItemId idAction, DeviceInterfaceOperand[] devInterfaceEntries,
			SequenceItemSettings defaultSettings)
			: base(idAction, devInterfaceEntries)
		{
			Settings.Assign(defaultSettings);
		}

		/// <summary>
		/// Copy constructor reached through Clone; createNewInstanceId goes to the base unchanged.
		/// </summary>
		private SetRHAction(SetRHAction other, bool createNewInstanceId): 
			base(other, createNewInstanceId)
		{
		}

		/// <summary>
		/// Supplies the settings type that RtfDescription, ValidateSettings and the executor cast
		/// Settings to.
		/// </summary>
		protected override SequenceItemSettings CreateSettings()
		{
			return new SetRHActionSettings();
		}

		public override string RtfDescription
		{
			get
			{
                SetRHActionSettings settings = (SetRHActionSettings)Settings;
				string deviceNames = GetDeviceInterfacesName();

                if (settings.RH != null)
                {
                    // Doubled braces are literal in string.Format, so the device names end up
                    // inside an RTF group {\i ...} and print in italics.
                    return string.Format("Set the RH to {0}% on {{\\i{1}}}",
                        NumberConvert.DoubleToString(settings.RH.Value), deviceNames);
                }
                else
                {
                    return string.Format("Set the RH of {{\\i{0}}}", deviceNames);
                }
			}
		}

		public override ValidationErrors ValidateSettings(ISequenceOperandsProvider operandsProvider)
		{
            SetRHActionSettings settings = (SetRHActionSettings)Settings;
            ValidationErrors errors = new ValidationErrors();

            if (settings.RH == null)
                errors.AddError("rh", "RH not entered.");
            else
            {
                // Reached only when an RH is set. The first device whose MinRH..MaxRH excludes the
                // value adds one "rh" error and ends the loop. For example, a device limited to
                // 10..90 rejects 95 with the maximum-of-90 message.
                ISetTargetRHInterface[] setTargetRHInterfaces = ResolveDeviceInterfaces<ISetTargetRHInterface>(operandsProvider, true);
                foreach (ISetTargetRHInterface stti in setTargetRHInterfaces)
                {
                    if (settings.RH.Value > stti.MaxRH)
                    {
                        errors.AddError("rh",
                            string.Format("The RH is above the maximum allowed RH of {0}%", stti.MaxRH));
                        break;
                    }

                    if (settings.RH.Value < stti.MinRH)
                    {
                        errors.AddError("rh",
                            string.Format("The RH is below the minimum allowed RH of {0}%", stti.MinRH));
                        break;
                    }
                }
            }
			return errors;
		}

		public override IRunSequenceItem Clone(bool createNewInstanceId)
		{
			return new SetRHAction(this, createNewInstanceId);
		}
	}
	
	public class SetRHActionExecutor : DeviceActionExecutor
	{
		internal SetRHActionExecutor(SetRHAction action, ISequenceOperandsProvider operandsProvider)
            : base(action, operandsProvider)
		{
		}

		public override IActiveAction BeginPerformAction()
		{
			DeviceInterface[] resolvedInterfaces = GetDeviceInterfaces();
			SetRHActionSettings settings = (SetRHActionSettings)Settings;

			// Execute issues the setpoints before the object is returned, so the caller gets an
			// action that is already running and tracks it through IsCompleted.
			ActiveAction activeAction = new ActiveAction(this.Identifier, resolvedInterfaces);
			activeAction.Execute(settings);

			return activeAction;
		}
		
		
		private class ActiveAction : IActiveAction
		{
			private SequenceItemId m_actionId;
			private DeviceInterface[] m_resolvedInterfaces;
			/// <summary>
			/// Devices whose TargetRHReached has not fired yet. Zero means done, including when no
			/// devices were resolved.
			/// </summary>
			private int m_numPendingTargetRHReached;
			
			internal ActiveAction(SequenceItemId actionId, DeviceInterface[] resolvedInterfaces)
			{
				m_actionId = actionId;
				m_resolvedInterfaces = resolvedInterfaces;
			}
			
			internal void Execute(SetRHActionSettings settings)
			{
				foreach (DeviceInterface di in m_resolvedInterfaces)
				{
					ISetTargetRHInterface stti = (ISetTargetRHInterface)di;
					// The device is subscribed and counted before SetTargetRH, so it is already
					// tracked if it reports during that call. settings.RH.Value throws
					// InvalidOperationException when RH is null, which is the case
					// ValidateSettings reports.
					stti.TargetRHReached += new RHSetEventHandler(stti_TargetRHReached);
					m_numPendingTargetRHReached++;
					stti.SetTargetRH(settings.RH.Value);
				}
			}
			
			private void stti_TargetRHReached(object sender, RHSetEventArgs e)
			{
				ISetTargetRHInterface stti = (ISetTargetRHInterface)sender;
				// A new delegate for the same method and instance compares equal, so this removes
				// the subscription made in Execute. Later events from this device then no longer
				// reach the handler.
				stti.TargetRHReached -= new RHSetEventHandler(stti_TargetRHReached);
				m_numPendingTargetRHReached--;
			}

			#region IActiveAction Members

			public bool IsCompleted
			{
				get
				{
					return m_numPendingTargetRHReached == 0;
				}
			}

			public TimeSpan? EstimatedTimeLeft
			{
				get 
				{
					// Keeps the largest non-negative estimate and skips negative ones. For
					// example, 30, -1 and 120 seconds give 120 s; if every estimate is negative,
					// the result is null.
					double? maxSecondsLeft = null;
					foreach (DeviceInterface di in m_resolvedInterfaces)
					{
						ISetTargetRHInterface stti = (ISetTargetRHInterface)di;
						double secondsLeft = stti.ApproximateDurationUntilTargetRHReached();
						if (secondsLeft >= 0)
						{
							if (maxSecondsLeft == null || secondsLeft > maxSecondsLeft.Value)
							{
								maxSecondsLeft = secondsLeft;
							}
						}
					}

					if (maxSecondsLeft != null)
						return TimeSpan.FromSeconds(maxSecondsLeft.Value);
					else
						return null;
				}
			}

			public string Status
			{
				get { return null; }
			}

			#endregion
		}
	}
}
