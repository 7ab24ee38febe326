/*
 * Defines a run-sequence step that drives one or more thermostats to an absolute temperature
 * setpoint in °C. SetTemperatureAction stores the value in SetTemperatureActionSettings, renders
 * it as RTF and checks it against each device's MinTemperature and MaxTemperature.
 * SetTemperatureActionExecutor's private ActiveAction sends the setpoint to each device, registers
 * a handler on its TargetTemperatureReached and counts the devices still pending. IsCompleted
 * becomes true once every device has reported. EstimatedTimeLeft gives the longest remaining
 * per-device estimate.
 */
using System;
using System.Collections.Generic;
using GaltaVan.LabAssistant.Devices.RunSequences;
using GaltaVan.LabAssistant.Util;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats.RunSequence
{
	[Serializable]
	public class SetTemperatureAction: DeviceAction
	{
		internal SetTemperatureAction(SequenceItemId idAction, DeviceInterfaceOperand[] devInterfaceEntries,
			SequenceItemSettings defaultSettings)
			: base(idAction, devInterfaceEntries)
		{
			Settings.Assign(defaultSettings);
		}

		/// <summary>
		/// Copy constructor reached through Clone; createNewInstanceId goes to the base unchanged.
		/// </summary>
		private SetTemperatureAction(SetTemperatureAction other, bool createNewInstanceId): 
			base(other, createNewInstanceId)
		{
		}

		protected override SequenceItemSettings CreateSettings()
		{
			return new SetTemperatureActionSettings();
		}

		public override string RtfDescription
		{
			get
			{
                SetTemperatureActionSettings settings = (SetTemperatureActionSettings)Settings;
				string deviceNames = GetDeviceInterfacesName();

                if (settings.Temperature != null)
                {
                    // Doubled braces are literal in string.Format, so the device names sit in an
                    // RTF {\i ...} group. When no temperature is set, the text falls back to the
                    // wording without a value.
                    return string.Format("Set the temperature to {0}°C on {{\\i{1}}}",
                        NumberConvert.DoubleToString(settings.Temperature.Value), deviceNames);
                }
                else
                {
                    return string.Format("Set the temperature of {{\\i{0}}}", deviceNames);
                }
			}
		}

		public override ValidationErrors ValidateSettings(ISequenceOperandsProvider operandsProvider)
		{
            SetTemperatureActionSettings settings = (SetTemperatureActionSettings)Settings;
            ValidationErrors errors = new ValidationErrors();

            if (settings.Temperature == null)
                errors.AddError("temperature", "Temperature not entered.");
            else
            {
                // Reached only when a temperature is set. The upper limit is tested before the
                // lower one for each device. For example, a 5..80 °C device rejects 90 with the
                // maximum-of-80 message. The first failing device adds one error and ends the
                // loop.
                ISetTargetTemperatureInterface[] setTargetTempInterfaces = ResolveDeviceInterfaces<ISetTargetTemperatureInterface>(operandsProvider, true);
                foreach (ISetTargetTemperatureInterface stti in setTargetTempInterfaces)
                {
                    if (settings.Temperature.Value > stti.MaxTemperature)
                    {
                        errors.AddError("temperature",
                            string.Format("The temperature is above the maximum allowed temperature of {0}°C", stti.MaxTemperature));
                        break;
                    }

                    if (settings.Temperature.Value < stti.MinTemperature)
                    {
                        errors.AddError("temperature",
                            string.Format("The temperature is below the minimum allowed temperature of {0}°C", stti.MinTemperature));
                        break;
                    }
                }
            }
			return errors;
		}

		public override IRunSequenceItem Clone(bool createNewInstanceId)
		{
			return new SetTemperatureAction(this, createNewInstanceId);
		}
	}
	
	public class SetTemperatureActionExecutor: DeviceActionExecutor
	{
		internal SetTemperatureActionExecutor(SetTemperatureAction action, ISequenceOperandsProvider operandsProvider)
            : base(action, operandsProvider)
		{
		}

		public override IActiveAction BeginPerformAction()
		{
			DeviceInterface[] resolvedInterfaces = GetDeviceInterfaces();
			SetTemperatureActionSettings settings = (SetTemperatureActionSettings)Settings;

			ActiveAction activeAction = new ActiveAction(this.Identifier, resolvedInterfaces);
			// Execute issues the setpoints before returning, so the caller receives an action
			// already in progress and polls IsCompleted.
			activeAction.Execute(settings);

			return activeAction;
		}
		
		
		private class ActiveAction : IActiveAction
		{
			private SequenceItemId m_actionId;
			private DeviceInterface[] m_resolvedInterfaces;
			/// <summary>
			/// Devices still waiting for TargetTemperatureReached. Zero means complete, including
			/// when there are no devices.
			/// </summary>
			private int m_numPendingTargetTemperatureReached;
			
			internal ActiveAction(SequenceItemId actionId, DeviceInterface[] resolvedInterfaces)
			{
				m_actionId = actionId;
				m_resolvedInterfaces = resolvedInterfaces;
			}
			
			internal void Execute(SetTemperatureActionSettings settings)
			{
				foreach (DeviceInterface di in m_resolvedInterfaces)
				{
					ISetTargetTemperatureInterface stti = (ISetTargetTemperatureInterface)di;
					// The handler goes through the event object's Add method. The counter rises
					// before SetTargetTemperature, so a device is tracked if it reports during
					// that call. Temperature.Value throws InvalidOperationException when
					// Temperature is null, which is the case ValidateSettings reports.
					stti.TargetTemperatureReached.Add (new EventHandler<TemperatureSetEventArgs>(stti_TargetTemperatureReached));
					m_numPendingTargetTemperatureReached++;
					stti.SetTargetTemperature(settings.Temperature.Value, false, null);
				}
			}
			
			private void stti_TargetTemperatureReached(object sender, TemperatureSetEventArgs e)
			{
				ISetTargetTemperatureInterface stti = (ISetTargetTemperatureInterface)sender;
				// Passes a new delegate for the same method and instance to Remove to undo the Add
				// from Execute, then counts this device as done.
				stti.TargetTemperatureReached.Remove(new EventHandler<TemperatureSetEventArgs>(stti_TargetTemperatureReached));
				m_numPendingTargetTemperatureReached--;
			}

			#region IActiveAction Members

			public bool IsCompleted
			{
				get
				{
					return m_numPendingTargetTemperatureReached == 0;
				}
			}

			public TimeSpan? EstimatedTimeLeft
			{
				get 
				{
					// Keeps the largest non-negative estimate and skips negative ones. For
					// example, 45, -1 and 300 seconds give 300 s; if no device gives a
					// non-negative value, the result is null.
					double? maxSecondsLeft = null;
					foreach (DeviceInterface di in m_resolvedInterfaces)
					{
						ISetTargetTemperatureInterface stti = (ISetTargetTemperatureInterface)di;
						double secondsLeft = stti.ApproximateDurationUntilTargetTempReached();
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
