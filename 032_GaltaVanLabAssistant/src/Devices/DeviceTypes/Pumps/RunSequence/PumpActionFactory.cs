/*
 * Creates pump run-sequence actions and their executors from action ids and the capabilities of
 * the selected operands. CanCreateAction is the gate: GetAvailableActions offers the descriptions
 * whose capabilities are present, CreateAction throws unless CanCreateAction agrees and then picks
 * SetStirrerRateAction or PumpAction, and CreateActionExecutor pairs each of those action types
 * with its executor. PumpActionIds holds the fixed ids that these comparisons use.
 */
using System;
using System.Collections;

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
using GaltaVan.LabAssistant.Devices.DeviceTypes;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Pumps.RunSequence
{
	public class PumpActionFactory : DeviceActionFactory, ISequenceActionFactory, IActionExecutorFactory
	{
		public PumpActionFactory()
		{
		}

        public bool CanCreateAction(SequenceItemId idAction, IRunSequenceOperand[] deviceInterfaces)
        {
            // Each id maps to one capability that must be present among the operands; unknown ids
            // yield false.
            if (idAction == PumpActionIds.Inject)
                return HasCapability(deviceInterfaces, PumpCapabilityIds.Inject);
            else if (idAction == PumpActionIds.Aspirate)
                return false;
            else if (idAction == PumpActionIds.SetStirrerRate)
                return HasCapability(deviceInterfaces, PumpCapabilityIds.ControlStirrer);

            return false;
        }

        private static readonly SequenceItemDescription InjectAction = new SequenceItemDescription("Start injection", "Starts an injection using selected pumps", PumpActionIds.Inject);
        private static readonly SequenceItemDescription AspirateAction = new SequenceItemDescription("Start aspiration", "Starts an aspiration using selected pumps", PumpActionIds.Aspirate);
        private static readonly SequenceItemDescription SetStirrerAction = new SequenceItemDescription("Set stirrer rate", "Sets the rate of the selected stirrers", PumpActionIds.SetStirrerRate);

        public SequenceItemDescription[] GetAvailableActions(IRunSequenceOperand[] deviceInterfaces)
        {
            ArrayList actions = new ArrayList();

            if (HasCapability(deviceInterfaces, PumpCapabilityIds.Inject))
                actions.Add(InjectAction);
            if (HasCapability(deviceInterfaces, PumpCapabilityIds.ControlStirrer))
                actions.Add(SetStirrerAction);

            // ArrayList.ToArray with the element type builds a typed SequenceItemDescription
            // array, so the as cast succeeds; with no capabilities the result is an empty array.
            return actions.ToArray(typeof(SequenceItemDescription)) as SequenceItemDescription[];
        }

        public IAction CreateAction(SequenceItemId idAction, IRunSequenceOperand[] deviceInterfaces, SequenceItemSettings defaultSettings)
        {
            if (!CanCreateAction(idAction, deviceInterfaces))
                throw new InvalidOperationException("Cannot create the requested action using the supplied operands.");

            // Only the stirrer id gets its own class; since CanCreateAction has passed, the
            // remaining case is Inject, which becomes a PumpAction.
            if (idAction == PumpActionIds.SetStirrerRate)
                return new SetStirrerRateAction(idAction, GetDeviceOperands(deviceInterfaces), defaultSettings);
            
            return new PumpAction(idAction, GetDeviceOperands(deviceInterfaces), defaultSettings);
        }

        /// <summary>
        /// Virtual so a derived factory can add executors; actions of any other type produce null
        /// rather than an exception.
        /// </summary>
        public virtual IActionExecutor CreateActionExecutor(IAction action, ISequenceOperandsProvider resolverProvider)
        {
            if (action is PumpAction)
                return new PumpActionExecutor((PumpAction)action, resolverProvider);
            else if (action is SetStirrerRateAction)
                return new SetStirrerRateActionExecutor((SetStirrerRateAction)action, resolverProvider);
            
            return null;
        }
	}

    public class PumpActionIds
    {
        public PumpActionIds()
        {
        }

        /// <summary>
        /// Shared static instances, compared with == by the factory above.
        /// </summary>
        public static readonly SequenceItemId Inject = new SequenceItemId("{9E236222-FBB9-46ec-B9EB-DB938F73CFC2}");
        public static readonly SequenceItemId Aspirate = new SequenceItemId("{1451DB2C-5BD9-409f-98CC-66C06E5040EB}");
        public static readonly SequenceItemId SetStirrerRate = new SequenceItemId("{0C45216B-87B9-497b-A36C-5723DA8A4F76}");
    }
}
