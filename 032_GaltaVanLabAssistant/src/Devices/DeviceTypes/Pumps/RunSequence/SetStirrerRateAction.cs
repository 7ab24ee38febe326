/*
 * Defines a run-sequence step that sets the stirring rate of one or more stirrer devices.
 * SetStirrerRateAction keeps the rate in SetStirrerRateActionSettings, describes it in RTF and
 * validates it against each device. SetStirrerRateActionExecutor sends the rate to every resolved
 * device in one pass. It returns an ActiveAction that is complete as soon as the commands are
 * issued; there is no completion event, time estimate or status.
 */
using System;
using GaltaVan.LabAssistant.Devices.RunSequences;
using GaltaVan.LabAssistant.Util;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Pumps.RunSequence
{
	[Serializable]
	public class SetStirrerRateAction: DeviceAction
	{
		internal SetStirrerRateAction(SequenceItemId idAction, DeviceInterfaceOperand[] devInterfaceEntries,
			SequenceItemSettings defaultSettings)
			: base(idAction, devInterfaceEntries)
		{
			Settings.Assign(defaultSettings);
		}

		/// <summary>
		/// Copy constructor reached through Clone; createNewInstanceId goes to the base unchanged.
		/// </summary>
		private SetStirrerRateAction(SetStirrerRateAction other, bool createNewInstanceId): 
			base(other, createNewInstanceId)
		{
		}

		protected override SequenceItemSettings CreateSettings()
		{
			return new SetStirrerRateActionSettings();
		}

		public override string RtfDescription
		{
			get
			{
                SetStirrerRateActionSettings settings = (SetStirrerRateActionSettings)Settings;
				string deviceNames = GetDeviceInterfacesName();

                if (settings.Rate != null)
                {
                    // Doubled braces are literal, so the device names print inside an RTF italic
                    // group.
                    return string.Format("Set the rate to {0}revs/min on {{\\i{1}}}",
                        NumberConvert.DoubleToString(settings.Rate.Value), deviceNames);
                }
                else
                {
                    return string.Format("Set the rate of {{\\i{0}}}", deviceNames);
                }
			}
		}

		public override ValidationErrors ValidateSettings(ISequenceOperandsProvider operandsProvider)
		{
            SetStirrerRateActionSettings settings = (SetStirrerRateActionSettings)Settings;
            ValidationErrors errors = new ValidationErrors();

            if (settings.Rate == null)
                errors.AddError("rate", "Rate not entered.");
            else
            {
                // Reached only when a rate is entered. With a device MaxRate, only the upper bound
                // is tested; with none, only that the rate is not below 0. For example, MaxRate
                // 1200 and rate 1500 produce the maximum message. The first failing device adds
                // one error and ends the loop.
                IStirrerInterface[] setStirrerRateTargetInterfaces = ResolveDeviceInterfaces<IStirrerInterface>(operandsProvider, true);
                foreach (IStirrerInterface stti in setStirrerRateTargetInterfaces)
                {
                    double? maxRate = stti.MaxRate;
                    if (maxRate != null)
                    {
                        if (settings.Rate.Value > maxRate.Value)
                        {
                            errors.AddError("rate",
                                string.Format("The rate is above the maximum allowed rate of {0}revs/min", maxRate.Value));
                            break;
                        }
                    }
                    else
                    {
                        if (settings.Rate.Value < 0)
                        {
                            errors.AddError("rate",
                                string.Format("The rate is below 0revs/min"));
                            break;
                        }
                    }
                }
            }
			return errors;
		}

		public override IRunSequenceItem Clone(bool createNewInstanceId)
		{
			return new SetStirrerRateAction(this, createNewInstanceId);
		}
	}

	public class SetStirrerRateActionExecutor: DeviceActionExecutor
	{
		internal SetStirrerRateActionExecutor(SetStirrerRateAction action, ISequenceOperandsProvider operandsProvider)
            : base(action, operandsProvider)
		{
		}

		public override IActiveAction BeginPerformAction()
		{
			DeviceInterface[] resolvedInterfaces = GetDeviceInterfaces();
			SetStirrerRateActionSettings settings = (SetStirrerRateActionSettings)Settings;

			ActiveAction activeAction = new ActiveAction(this.Identifier, resolvedInterfaces);
			// The rate is sent inside Execute, before the action is returned.
			activeAction.Execute(settings);

			return activeAction;
		}


		private class ActiveAction : IActiveAction
		{
			private SequenceItemId m_actionId;
			private DeviceInterface[] m_resolvedInterfaces;
			/// <summary>
			/// Set once every SetStirrerRate call has returned, so IsCompleted reads true straight
			/// after Execute. The executor does not wait for the devices to reach the rate.
			/// </summary>
			private bool m_isExecuted;
			
			internal ActiveAction(SequenceItemId actionId, DeviceInterface[] resolvedInterfaces)
			{
				m_actionId = actionId;
				m_resolvedInterfaces = resolvedInterfaces;
			}
			
			internal void Execute(SetStirrerRateActionSettings settings)
			{
				foreach (DeviceInterface di in m_resolvedInterfaces)
				{
					IStirrerInterface sri = (IStirrerInterface)di;
					// Rate.Value throws InvalidOperationException when Rate is null, which is the
					// case ValidateSettings reports.
					sri.SetStirrerRate(settings.Rate.Value);
				}
				m_isExecuted = true;
			}
			
			#region IActiveAction Members

			public bool IsCompleted
			{
				get
				{
					return m_isExecuted;
				}
			}

			public TimeSpan? EstimatedTimeLeft
			{
				get 
				{
					// No estimate is offered, since completion depends only on the commands having
					// been sent.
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
