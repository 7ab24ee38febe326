/*
 * Defines a run-sequence step that shifts the RH setpoint of one or more devices by a signed
 * amount rather than setting an absolute value. StepRHAction stores the delta in
 * StepRHActionSettings and describes it as an increase or a decrease. It rejects a delta that is
 * missing, zero or wider than a device's RH span. StepRHActionExecutor's private ActiveAction
 * reads each device's current target, applies the delta, subscribes to TargetRHReached and counts
 * the pending devices. IsCompleted and EstimatedTimeLeft are polled the same way as for an
 * absolute setpoint.
 */
using System;
using GaltaVan.LabAssistant.Devices.RunSequences;
using GaltaVan.LabAssistant.Util;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.FlowControllers.RunSequence
{
	[Serializable]
	public class StepRHAction: DeviceAction
	{
		internal StepRHAction(SequenceItemId idAction, DeviceInterfaceOperand[] devInterfaceEntries,
			SequenceItemSettings defaultSettings)
			: base(idAction, devInterfaceEntries)
		{
			Settings.Assign(defaultSettings);
		}

		/// <summary>
		/// Copy constructor reached through Clone; createNewInstanceId goes to the base unchanged.
		/// </summary>
		private StepRHAction(StepRHAction other, bool createNewInstanceId): 
			base(other, createNewInstanceId)
		{
		}

		protected override SequenceItemSettings CreateSettings()
		{
			return new StepRHActionSettings();
		}

		public override string RtfDescription
		{
			get
			{
                StepRHActionSettings settings = (StepRHActionSettings)Settings;
				string deviceNames = GetDeviceInterfacesName();

                if (settings.DeltaRH != null)
                {
                    double deltaTemp = settings.DeltaRH.Value;
                    // The sign picks the verb and the magnitude is shown without it. For example,
                    // -5 prints as a decrease by the negated value 5, and zero falls on the
                    // increase branch.
                    if (deltaTemp >= 0)
                    {
                        return string.Format("Increase the RH {0}% pt on {{\\i{1}}}",
                            NumberConvert.DoubleToString(deltaTemp), deviceNames);
                    }
                    else
                    {
                        return string.Format("Decrease the RH {0}% pt on {{\\i{1}}}",
                            NumberConvert.DoubleToString(-deltaTemp), deviceNames);
                    }
                }
                else
                {
                    return string.Format("Step the RH of {{\\i{0}}}", deviceNames);
                }
			}
		}

		public override ValidationErrors ValidateSettings(ISequenceOperandsProvider operandsProvider)
		{
            StepRHActionSettings settings = (StepRHActionSettings)Settings;
            ValidationErrors errors = new ValidationErrors();

            // A zero delta is refused because it would leave every target unchanged.
            if (settings.DeltaRH == null)
                errors.AddError("deltaRH", "Delta RH not entered.");
            else if (settings.DeltaRH.Value == 0)
                errors.AddError("deltaRH", "Delta RH must not be 0.");
            else
            {
                // The magnitude is compared with each device's MaxRH - MinRH span. A 10..90 device
                // has span 80, so -85 is rejected and -80 passes. The first failing device adds
                // one error and stops the loop.
                ISetTargetRHInterface[] setTargetRHInterfaces = ResolveDeviceInterfaces<ISetTargetRHInterface>(operandsProvider, true);
                foreach (ISetTargetRHInterface stti in setTargetRHInterfaces)
                {
                    double rhRange = stti.MaxRH - stti.MinRH;
                    if (Math.Abs(settings.DeltaRH.Value) > rhRange)
                    {
                        errors.AddError("deltaRH",
                            string.Format("The delta RH is greater than the allowed range of the device"));
                        break;
                    }
                }
            }
			return errors;
		}

		public override IRunSequenceItem Clone(bool createNewInstanceId)
		{
			return new StepRHAction(this, createNewInstanceId);
		}
	}
	
	public class StepRHActionExecutor: DeviceActionExecutor
	{
		internal StepRHActionExecutor(StepRHAction action, ISequenceOperandsProvider operandsProvider)
            : base(action, operandsProvider)
		{
		}

		public override IActiveAction BeginPerformAction()
		{
			DeviceInterface[] resolvedInterfaces = GetDeviceInterfaces();
			StepRHActionSettings settings = (StepRHActionSettings)Settings;

			ActiveAction activeAction = new ActiveAction(this.Identifier, resolvedInterfaces);
			// Execute changes the targets before the action is returned, and completion is
			// reported later through IsCompleted.
			activeAction.Execute(settings);

			return activeAction;
		}
		
		
		private class ActiveAction : IActiveAction
		{
			private SequenceItemId m_actionId;
			private DeviceInterface[] m_resolvedInterfaces;
			/// <summary>
			/// Devices still waiting for TargetRHReached. Zero means complete, which is also true
			/// when no devices were resolved.
			/// </summary>
			private int m_numPendingTargetRHReached;
			
			internal ActiveAction(SequenceItemId actionId, DeviceInterface[] resolvedInterfaces)
			{
				m_actionId = actionId;
				m_resolvedInterfaces = resolvedInterfaces;
			}
			
			internal void Execute(StepRHActionSettings settings)
			{
				foreach (DeviceInterface di in m_resolvedInterfaces)
				{
					ISetTargetRHInterface stti = (ISetTargetRHInterface)di;
					// The device is counted before its target changes, so it is tracked even if it
					// reports during SetTargetRH.
					stti.TargetRHReached += new RHSetEventHandler(stti_TargetRHReached);
					m_numPendingTargetRHReached++;

                    // Each device steps from its own current target, so devices that start at
                    // different setpoints stay offset by the same delta. The sum is passed to
                    // DoubleUtilities.clamp with the device's MinRH and MaxRH as bounds; for
                    // example, target 40 plus delta 15 gives 55 before that call. DeltaRH.Value
                    // throws InvalidOperationException when DeltaRH is null.
                    double oldRH = stti.GetTargetRH();
                    double newRH = DoubleUtilities.clamp(oldRH + settings.DeltaRH.Value, stti.MinRH, stti.MaxRH);

                    stti.SetTargetRH(newRH);
				}
			}
			
			private void stti_TargetRHReached(object sender, RHSetEventArgs e)
			{
				ISetTargetRHInterface stti = (ISetTargetRHInterface)sender;
				// An equal delegate removes the subscription from Execute before the count drops.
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
					// Reports the longest non-negative device estimate; when no device gives one,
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
