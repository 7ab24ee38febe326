/*
 * Adds the three calorimeter run-sequence actions (heater pulse, dynamic calibration and gain
 * calibration) to the sequence framework. GetAvailableActions and CanCreateAction decide the same
 * way: they ask DeviceSequenceItemFactory whether the selected operands have the matching
 * capability, so an action is offered exactly when it can be created. CreateAction builds the
 * action object from an id and the device operands. CreateActionExecutor later uses that object's
 * runtime type to pick the executor that runs it.
 */
using System;
using System.Collections.Generic;

using GaltaVan;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Devices.RunSequences;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters.RunSequence {
    public class CalorimeterActionFactory :  DeviceActionFactory, ISequenceActionFactory, IActionExecutorFactory {
		/// <summary>
		/// Static descriptions shared by all instances, each tying a display name and text to one
		/// id from CalorimeterActionIds.
		/// </summary>
		private static readonly SequenceItemDescription HeaterPulseActionDescr = new SequenceItemDescription("Heater pulse", "Applies power to the heater of selected calorimeters", CalorimeterActionIds.HeaterPulse);
		private static readonly SequenceItemDescription DynamicCalibrationActionDescr = new SequenceItemDescription("Dynamic calibration", "Calibrates the dynamic correction of selected calorimeters", CalorimeterActionIds.DynamicCalibration);
		private static readonly SequenceItemDescription GainCalibrationActionDescr = new SequenceItemDescription("Gain calibration", "Calibrates the gain of selected calorimeters", CalorimeterActionIds.GainCalibration);

		#region ISequenceActionFactory Members

		/// <summary>
		/// Each id is paired with exactly one capability; an id matching none of the three gets
		/// false, which also makes CreateAction reject it.
		/// </summary>
		public bool CanCreateAction(SequenceItemId idAction, IRunSequenceOperand[] deviceInterfaces) {
			if (idAction == CalorimeterActionIds.HeaterPulse)
				return DeviceSequenceItemFactory.HasCapability(deviceInterfaces, CalorimeterCapabilityIds.HeaterPulse);
			else if (idAction == CalorimeterActionIds.DynamicCalibration)
				return DeviceSequenceItemFactory.HasCapability(deviceInterfaces, CalorimeterCapabilityIds.DefineDynamicCorrection);
			else if (idAction == CalorimeterActionIds.GainCalibration)
				return DeviceSequenceItemFactory.HasCapability(deviceInterfaces, CalorimeterCapabilityIds.HeatFlowGainCalibration);

			return false;
		}

		/// <summary>
		/// Results come in the order pulse, dynamic, gain, and an action is left out when the
		/// operands lack its capability, so an empty array means none apply.
		/// </summary>
		public SequenceItemDescription[] GetAvailableActions(IRunSequenceOperand[] deviceInterfaces) {
			List<SequenceItemDescription> actions = new List<SequenceItemDescription>();

            if (DeviceSequenceItemFactory.HasCapability(deviceInterfaces, CalorimeterCapabilityIds.HeaterPulse))
				actions.Add(HeaterPulseActionDescr);

            if (DeviceSequenceItemFactory.HasCapability(deviceInterfaces, CalorimeterCapabilityIds.DefineDynamicCorrection))
				actions.Add(DynamicCalibrationActionDescr);

            if (DeviceSequenceItemFactory.HasCapability(deviceInterfaces, CalorimeterCapabilityIds.HeatFlowGainCalibration))
				actions.Add(GainCalibrationActionDescr);

			return actions.ToArray();
		}

		/// <summary>
		/// Because CanCreateAction is checked first, an unknown id or a missing capability raises
		/// InvalidOperationException here; the closing InternalErrorException is reached only if
		/// this id chain and the one in CanCreateAction fall out of step.
		/// </summary>
		public IAction CreateAction(SequenceItemId idAction, IRunSequenceOperand[] deviceInterfaces, SequenceItemSettings defaultSettings) {
			if (!CanCreateAction(idAction, deviceInterfaces))
				throw new InvalidOperationException("Cannot create the requested action using the supplied operands.");

			if (idAction == CalorimeterActionIds.HeaterPulse)
				return new HeaterPulseAction(idAction, DeviceSequenceItemFactory.GetDeviceOperands(deviceInterfaces), defaultSettings);
			else if (idAction == CalorimeterActionIds.DynamicCalibration)
				return new DynamicCalibrationAction(idAction, DeviceSequenceItemFactory.GetDeviceOperands(deviceInterfaces), defaultSettings);
			else if (idAction == CalorimeterActionIds.GainCalibration)
				return new GainCalibrationAction(idAction, DeviceSequenceItemFactory.GetDeviceOperands(deviceInterfaces), defaultSettings);

			throw new InternalErrorException();
		}

		#endregion

		#region IActionExecutorFactory Members

		/// <summary>
		/// Dispatch goes by the action's runtime type, not by its id; an action of any other type
		/// gives null, and the method is virtual so a derived factory can add cases.
		/// </summary>
		public virtual IActionExecutor CreateActionExecutor(IAction action, ISequenceOperandsProvider operandsProvider) {
			if (action is HeaterPulseAction)
				return new HeaterPulseActionExecutor((HeaterPulseAction)action, operandsProvider);
			else if (action is DynamicCalibrationAction)
				return new DynamicCalibrationActionExecutor((DynamicCalibrationAction)action, operandsProvider);
			else if (action is GainCalibrationAction)
				return new GainCalibrationActionExecutor((GainCalibrationAction)action, operandsProvider);

			return null;
		}

		#endregion
	}
}
