/*
 * Implements a run-sequence action that sets the total flow of the selected flow controllers,
 * together with its executor and its settings. The flow is stored in litres per second and
 * converted to millilitres per hour only for text, both in RtfDescription and in validation
 * messages. ValidateSettings checks the value against each resolved ISetTotalFlowInterface. At run
 * time SetTotalFlowActionExecutor resolves the interfaces, and its nested ActiveAction writes the
 * value to each of them at once, so the returned action is already complete.
 */
using System;

using GaltaVan;
using GaltaVan.Collections;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.Serialization;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry;

using GaltaVan.LabAssistant.Resources;

using GaltaVan.LabAssistant.Devices.RunSequences;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.FlowControllers.RunSequence
{
	[Serializable]
    public class SetTotalFlowAction : DeviceAction
	{
        internal SetTotalFlowAction(SequenceItemId idAction, DeviceInterfaceOperand[] devInterfaceEntries, SequenceItemSettings defaultSettings)
            : base(idAction, devInterfaceEntries)
        {
            Settings.Assign(defaultSettings);
        }

        private SetTotalFlowAction(SetTotalFlowAction other, bool createNewInstanceId)
            : base(other, createNewInstanceId)
		{
		}

        protected override SequenceItemSettings CreateSettings()
        {
            return new SetTotalFlowActionSettings();
        }


        public override string RtfDescription
        {
            get
            {
                SetTotalFlowActionSettings settings = (SetTotalFlowActionSettings)Settings;

                string interfacesName = GetDeviceInterfacesName();
                // Multiplying by 1000 and 3600 turns l/s into ml/h, so a stored 0.0001 is shown as
                // 360ml/h.
                if (settings.TotalFlow != null)
                    return string.Format("Set the total flow to {0}ml/h on {{\\i{1}}}", NumberConvert.DoubleToString(settings.TotalFlow.Value * 1000 * 3600), interfacesName);
                return string.Format("Set the total flow of {{\\i{0}}}", interfacesName);
            }
        }

        public override ValidationErrors ValidateSettings(ISequenceOperandsProvider operandsProvider)
        {
            SetTotalFlowActionSettings settings = (SetTotalFlowActionSettings)Settings;

            ValidationErrors errors = new ValidationErrors();

            if (settings.TotalFlow == null)
                errors.AddError("totalFlow", "Total flow not entered.");
            else
            {
                // Range checks stop at the first interface that rejects the value, giving at most
                // one range error.
                ISetTotalFlowInterface[] flowInts = ResolveDeviceInterfaces<ISetTotalFlowInterface>(operandsProvider, true);
                foreach (ISetTotalFlowInterface flowInt in flowInts)
                {
                    if (settings.TotalFlow.Value > flowInt.MaxTotalFlow)
                    {
                        errors.AddError("totalFlow", string.Format("The total flow is above the maximum allowed total flow of {0}ml/h", flowInt.MaxTotalFlow * 1000 * 3600));
                        break;
                    }
                    if (settings.TotalFlow.Value < flowInt.MinTotalFlow)
                    {
                        errors.AddError("totalFlow", string.Format("The total flow is below the minimum allowed total flow of {0}ml/h", flowInt.MinTotalFlow * 1000 * 3600));
                        break;
                    }
                }

                // The sign check runs only when no interfaces resolved; when some did, their
                // minimum already bounds the value.
                if (flowInts.Length == 0)
                {
                    if (settings.TotalFlow.Value < 0)
                        errors.AddError("totalFlow", string.Format("The total flow must be positive"));
                }
            }
            return errors;
        }

        public override IRunSequenceItem Clone(bool createNewInstanceId)
        {
            return new SetTotalFlowAction(this, createNewInstanceId);
        }
	}

	/// <summary>
	/// Executes a SetTotalFlowAction against the interfaces resolved through the operands provider
	/// given at construction.
	/// </summary>
	public class SetTotalFlowActionExecutor : DeviceActionExecutor
	{
        internal SetTotalFlowActionExecutor(SetTotalFlowAction action, ISequenceOperandsProvider operandsProvider)
            : base(action, operandsProvider)
		{
		}

        public override IActiveAction BeginPerformAction()
        {
            DeviceInterface[] resolvedInterfaces = GetDeviceInterfaces();

            SetTotalFlowActionSettings settings = (SetTotalFlowActionSettings)Settings;

			// The setting is applied before BeginPerformAction returns, so callers receive an
			// action that is already complete.
			ActiveAction action = new ActiveAction(Identifier, resolvedInterfaces);
            action.Execute(settings);
            return action;
        }

        private class ActiveAction : IActiveAction
        {
            private SequenceItemId m_actionId;
			private DeviceInterface[] m_resolvedInterfaces;

            internal ActiveAction(SequenceItemId actionId, DeviceInterface[] resolvedInterfaces)
            {
                m_actionId = actionId;
				m_resolvedInterfaces = resolvedInterfaces;
            }

            internal void Execute(SetTotalFlowActionSettings settings)
            {
                // The foreach casts each resolved DeviceInterface to ISetTotalFlowInterface, so an
                // interface without that capability raises InvalidCastException; reading
                // TotalFlow.Value throws if no flow was entered, which ValidateSettings reports
                // beforehand.
                foreach (ISetTotalFlowInterface flowInt in m_resolvedInterfaces)
                    flowInt.TotalFlow = settings.TotalFlow.Value;
            }

            /// <summary>
            /// Reports completion at once because Execute already wrote the flow synchronously; the
            /// zero time left and null status follow from the same fact.
            /// </summary>
            public bool IsCompleted
            {
                get
                {
                    return true;
                }
            }

            public TimeSpan? EstimatedTimeLeft
            {
                get
                {
                    return TimeSpan.FromSeconds(0);
                }
            }
            
            public string Status
            {
                get
                {
                    return null;
                }
            }
        }
	}

	[Serializable]
	public class SetTotalFlowActionSettings : DataSetSequenceItemSettings
	{
		public SetTotalFlowActionSettings()
		{
            // The value is declared in l/s with no default, so TotalFlow stays null until entered;
            // the info entries record l/h as the wanted unit and milli as the default prefix.
            GaltaVan.DataSets.Value totalFlow = SettingsData.setFloat("totalFlow", "Total flow", null, "l/s");
            totalFlow.setInfoString("wantedUnit", "l/h");
            totalFlow.SetInfoInt("defaultPrefix", GaltaVan.Util.Prefix.MILLI.Exponent);
		}

        private SetTotalFlowActionSettings(SetTotalFlowActionSettings other)
            : base(other)
        {
        }

        public override SequenceItemSettings Clone()
        {
            return new SetTotalFlowActionSettings(this);
        }
        
        public override bool Assign(SequenceItemSettings other)
        {
            return base.Assign(other);
        }

        /// <summary>
        /// Reads and writes the totalFlow entry declared in the constructor, in l/s; null means not
        /// entered.
        /// </summary>
        public double? TotalFlow
        {
            get
            {
                return GetFloat("totalFlow");
            }
            set
            {
                SetFloat("totalFlow", value);
            }
        }
    }
}
