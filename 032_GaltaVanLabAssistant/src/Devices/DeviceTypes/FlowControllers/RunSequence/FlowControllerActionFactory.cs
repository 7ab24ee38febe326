/*
 * Adds the flow-controller run-sequence actions to the sequence framework: set, step, scan and
 * relative scan of RH, plus total flow. Availability and creation both depend on three
 * capabilities. SetTargetRH covers set and step, ScanRH covers both scan variants, and
 * DefineTotalFlow covers total flow. CreateAction turns an id plus operands into an action object,
 * and CreateActionExecutor maps that object's runtime type to the executor that performs it during
 * a run.
 */
using System;
using System.Collections.Generic;

using GaltaVan;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Devices.RunSequences;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.FlowControllers.RunSequence {
    public class FlowControllerActionFactory :  DeviceActionFactory, ISequenceActionFactory, IActionExecutorFactory {
		/// <summary>
		/// Static descriptions, one per id in FlowControllerActionIds, shared by all instances and
		/// returned as-is by GetAvailableActions.
		/// </summary>
		private static readonly SequenceItemDescription SetRHAction = new SequenceItemDescription("Set RH", "Sets the RH of selected flow controllers", FlowControllerActionIds.SetRH);
		private static readonly SequenceItemDescription StepRHAction = new SequenceItemDescription("Step RH", "Steps the RH of selected flow controllers", FlowControllerActionIds.StepRH);
		private static readonly SequenceItemDescription ScanRHAction = new SequenceItemDescription("Scan RH", "Scans the RH of selected flow controllers", FlowControllerActionIds.ScanRH);
		private static readonly SequenceItemDescription ScanRHRelativeAction = new SequenceItemDescription("Scan RH relative", "Scans the RH to a value relative the RH at the start of the action", FlowControllerActionIds.ScanRHRelative);
		private static readonly SequenceItemDescription SetTotalFlowAction = new SequenceItemDescription("Set total flow", "Sets the flow of selected flow controllers", FlowControllerActionIds.SetTotalFlow);

		#region ISequenceActionFactory Members

		/// <summary>
		/// Two pairs of actions share a capability, so SetRH and StepRH are always allowed
		/// together, as are ScanRH and ScanRHRelative; an unmatched id yields false.
		/// </summary>
		public bool CanCreateAction(SequenceItemId idAction, IRunSequenceOperand[] deviceInterfaces) {
            if (idAction == FlowControllerActionIds.SetRH)
                return DeviceSequenceItemFactory.HasCapability(deviceInterfaces, FlowControllerCapabilityIds.SetTargetRH);
			else if (idAction == FlowControllerActionIds.StepRH)
                return DeviceSequenceItemFactory.HasCapability(deviceInterfaces, FlowControllerCapabilityIds.SetTargetRH);
			else if (idAction == FlowControllerActionIds.ScanRH)
                return DeviceSequenceItemFactory.HasCapability(deviceInterfaces, FlowControllerCapabilityIds.ScanRH);
			else if (idAction == FlowControllerActionIds.ScanRHRelative)
                return DeviceSequenceItemFactory.HasCapability(deviceInterfaces, FlowControllerCapabilityIds.ScanRH);
			else if (idAction == FlowControllerActionIds.SetTotalFlow)
                return DeviceSequenceItemFactory.HasCapability(deviceInterfaces, FlowControllerCapabilityIds.DefineTotalFlow);
			return false;
		}

		/// <summary>
		/// Each capability is tested once for each action that needs it, and the result follows the
		/// order of the five checks; for example, operands with only ScanRH give [Scan RH, Scan RH
		/// relative].
		/// </summary>
		public SequenceItemDescription[] GetAvailableActions(IRunSequenceOperand[] deviceInterfaces) {
			List<SequenceItemDescription> actions = new List<SequenceItemDescription>();

            if (DeviceSequenceItemFactory.HasCapability(deviceInterfaces, FlowControllerCapabilityIds.SetTargetRH))
				actions.Add(SetRHAction);

            if (DeviceSequenceItemFactory.HasCapability(deviceInterfaces, FlowControllerCapabilityIds.SetTargetRH))
				actions.Add(StepRHAction);

            if (DeviceSequenceItemFactory.HasCapability(deviceInterfaces, FlowControllerCapabilityIds.ScanRH))
				actions.Add(ScanRHAction);

            if (DeviceSequenceItemFactory.HasCapability(deviceInterfaces, FlowControllerCapabilityIds.ScanRH))
				actions.Add(ScanRHRelativeAction);

			if (DeviceSequenceItemFactory.HasCapability(deviceInterfaces, FlowControllerCapabilityIds.DefineTotalFlow))
				actions.Add(SetTotalFlowAction);

			return actions.ToArray();
		}

		/// <summary>
		/// An id that fails CanCreateAction throws InvalidOperationException before any action is
		/// built; the closing InternalErrorException fires only if this chain handles fewer ids
		/// than CanCreateAction accepts.
		/// </summary>
		public IAction CreateAction(SequenceItemId idAction, IRunSequenceOperand[] deviceInterfaces, SequenceItemSettings defaultSettings) {
			if (!CanCreateAction(idAction, deviceInterfaces))
				throw new InvalidOperationException("Cannot create the requested action using the supplied operands.");

			if (idAction == FlowControllerActionIds.SetRH)
				return new SetRHAction(idAction, DeviceSequenceItemFactory.GetDeviceOperands(deviceInterfaces), defaultSettings);
			else if (idAction == FlowControllerActionIds.StepRH)
				return new StepRHAction(idAction, DeviceSequenceItemFactory.GetDeviceOperands(deviceInterfaces), defaultSettings);
			else if (idAction == FlowControllerActionIds.ScanRH)
				return new ScanRHAction(idAction, DeviceSequenceItemFactory.GetDeviceOperands(deviceInterfaces), defaultSettings);
			else if (idAction == FlowControllerActionIds.ScanRHRelative)
				return new ScanRHRelativeAction(idAction, DeviceSequenceItemFactory.GetDeviceOperands(deviceInterfaces), defaultSettings);
			else if (idAction == FlowControllerActionIds.SetTotalFlow)
				return new SetTotalFlowAction(idAction, DeviceSequenceItemFactory.GetDeviceOperands(deviceInterfaces), defaultSettings);

			throw new InternalErrorException();
		}

		#endregion

		#region IActionExecutorFactory Members

		/// <summary>
		/// Matches on the action's runtime type with is, so the first matching branch wins; any
		/// other action returns null, and because the method is virtual a derived factory can
		/// handle further types.
		/// </summary>
		public virtual IActionExecutor CreateActionExecutor(IAction action, ISequenceOperandsProvider operandsProvider) {
			if (action is SetRHAction)
				return new SetRHActionExecutor((SetRHAction)action, operandsProvider);
			else if (action is StepRHAction)
				return new StepRHActionExecutor((StepRHAction)action, operandsProvider);
			else if (action is ScanRHAction)
				return new ScanRHActionExecutor((ScanRHAction)action, operandsProvider);
			else if (action is ScanRHRelativeAction)
				return new ScanRHRelativeActionExecutor((ScanRHRelativeAction)action, operandsProvider);
			else if (action is SetTotalFlowAction)
				return new SetTotalFlowActionExecutor((SetTotalFlowAction)action, operandsProvider);

			return null;
		}

		#endregion
	}
}
