using System;
using System.Collections.Generic;

using GaltaVan.Util;
using GaltaVan.LabAssistant.Devices.RunSequences;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats.Tasks;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats.RunSequence {
	/// <summary>
	/// Contains ids of all actions of a thermostat.
	/// </summary>
	public class ThermostatActionIds {
		/// <summary>
		/// The id of the thermostat action that sets a new target temperature.
		/// </summary>
		public static readonly SequenceItemId SetTemperature = new SequenceItemId("{CC896D4A-C3FD-442e-9C9A-E5C71FC938E5}");

		/// <summary>
		/// The id of the thermostat action that steps the target temperature by a given increment.
		/// </summary>
		public static readonly SequenceItemId StepTemperature = new SequenceItemId("{6D215EBB-3E7F-454f-8581-338D6F7C0684}");

		/// <summary>
		/// The id of the thermostat action that scans the target temperature.
		/// </summary>
		public static readonly SequenceItemId ScanTemperature = new SequenceItemId("{1A6C54D5-F61E-4db3-A11B-01A13203381C}");

		/// <summary>
		/// The id of the thermostat action that scans the target temperature relative to the
		/// temperature at the start of the action.
		/// </summary>
		public static readonly SequenceItemId ScanTemperatureRelative = new SequenceItemId("{85D8F820-B0C1-442d-89A8-3A4C94B64DDB}");
	}

	/// <summary>
	/// A factory for the actions of a thermostat interface.
	/// </summary>
	public class ThermostatActionFactory : DeviceActionFactory, ISequenceActionFactory, IActionExecutorFactory {

		/// <summary>
		/// Creates an instance of the factory.
		/// </summary>
		public ThermostatActionFactory() {
		}

		/// <summary>
		/// Indicates whether the factory can create an action with the specified id.
		/// </summary>
		/// <param name="idAction">The id of the action.</param>
		/// <returns>True, if the factory can create an action with the specified id.</returns>
		public bool CanCreateAction(SequenceItemId idAction, params IRunSequenceOperand[] deviceInterfaces) {
			// Set and step share the target-temperature capability, and both scan actions share
			// the scan capability, so this check has to stay in step with the grouping in
			// GetAvailableActions.
			if (idAction == ThermostatActionIds.SetTemperature)
				return HasCapability(deviceInterfaces, ThermostatCapabilityIds.SetTargetTemperature);
			else if (idAction == ThermostatActionIds.StepTemperature)
				return HasCapability(deviceInterfaces, ThermostatCapabilityIds.SetTargetTemperature);
			else if (idAction == ThermostatActionIds.ScanTemperature)
				return HasCapability(deviceInterfaces, ThermostatCapabilityIds.ScanTemperature);
			else if (idAction == ThermostatActionIds.ScanTemperatureRelative)
				return HasCapability(deviceInterfaces, ThermostatCapabilityIds.ScanTemperature);

			// An unknown id is reported as not creatable rather than throwing, so callers can
			// probe with any id.
			return false;
		}

		/// <summary>
		/// These descriptions are static and shared by every factory instance, so the same objects
		/// are returned on every call to GetAvailableActions.
		/// </summary>
		private static readonly SequenceItemDescription SetTemperatureAction = new SequenceItemDescription(
			"Set temperature",
			"Sets the temperature of selected thermostats",
			ThermostatActionIds.SetTemperature);

		private static readonly SequenceItemDescription StepTemperatureAction = new SequenceItemDescription(
			"Step temperature",
			"Steps the temperature of selected thermostats",
			ThermostatActionIds.StepTemperature);

		private static readonly SequenceItemDescription ScanTemperatureAction = new SequenceItemDescription(
			"Scan temperature",
			"Scans the temperature of selected thermostats",
			ThermostatActionIds.ScanTemperature);

		private static readonly SequenceItemDescription ScanTemperatureRelativeAction = new SequenceItemDescription(
			"Scan temperature relative",
			"Scans the temperature to a value relative the temperature at the start of the action",
			ThermostatActionIds.ScanTemperatureRelative);
		
		/// <summary>
		/// Gets a list of the actions that can be created by the factory with the specified sequence operands.
		/// </summary>
		/// <returns>A list of descriptions of the actions.</returns>
		public SequenceItemDescription[] GetAvailableActions(params IRunSequenceOperand[] deviceInterfaces) {
			// Actions are added in pairs per capability, so an operand set with neither capability
			// yields an empty array, not null.
			List<SequenceItemDescription> availableActions = new List<SequenceItemDescription>();

			if (HasCapability(deviceInterfaces, ThermostatCapabilityIds.SetTargetTemperature)) {
				availableActions.Add(SetTemperatureAction);
				availableActions.Add(StepTemperatureAction);
			}
			
			if (HasCapability(deviceInterfaces, ThermostatCapabilityIds.ScanTemperature)) {
				availableActions.Add(ScanTemperatureAction);
				availableActions.Add(ScanTemperatureRelativeAction);
			}
			return availableActions.ToArray();
		}

		/// <summary>
		/// Creates an action with the specified id.
		/// </summary>
		/// <param name="idAction">The id of the action.</param>
		/// <returns>The requested action.</returns>
		public IAction CreateAction(SequenceItemId idAction, IRunSequenceOperand[] deviceInterfaces, SequenceItemSettings defaultSettings) {
			// This check runs first, so an unknown id or operands lacking the capability fail here
			// with InvalidOperationException; the final throw is reached only if CanCreateAction
			// and this chain disagree.
			if (!CanCreateAction(idAction, deviceInterfaces))
				throw new InvalidOperationException("Cannot create the requested action using the supplied operands.");

			if (idAction == ThermostatActionIds.SetTemperature) {
				return new SetTemperatureAction(idAction, GetDeviceOperands(deviceInterfaces), defaultSettings);
			}
			else if (idAction == ThermostatActionIds.StepTemperature) {
				return new StepTemperatureAction(idAction, GetDeviceOperands(deviceInterfaces), defaultSettings);

			}
			else if (idAction == ThermostatActionIds.ScanTemperature) {
				return new ScanTemperatureAction(idAction, GetDeviceOperands(deviceInterfaces), defaultSettings);
			}
			else if (idAction == ThermostatActionIds.ScanTemperatureRelative) {
				return new ScanTemperatureRelativeAction(idAction, GetDeviceOperands(deviceInterfaces), defaultSettings);
			}

			// Reached only when CanCreateAction accepted an id that none of the branches above
			// handles.
			throw new InternalErrorException();
		}

		/// <summary>
		/// Creates an executor for the specified action. 
		/// </summary>
		/// <remarks>
		/// The ownership of the action is transferred to the executor object. The object cannot
		/// be used after the action executor has been created.
		/// </remarks>
		/// <param name="action">The action.</param>
		/// <returns>The action executor instance.</returns>
		public virtual IActionExecutor CreateActionExecutor(IAction action, ISequenceOperandsProvider operandsProvider) {
			// Unrecognized action types give null instead of an exception, so callers must check
			// the result.
			if (action is SetTemperatureAction)
				return new SetTemperatureActionExecutor((SetTemperatureAction)action, operandsProvider);
			else if (action is StepTemperatureAction)
				return new StepTemperatureActionExecutor((StepTemperatureAction)action, operandsProvider);
			else if (action is ScanTemperatureAction)
				return new ScanTemperatureActionExecutor((ScanTemperatureAction)action, operandsProvider);
			else if (action is ScanTemperatureRelativeAction)
				return new ScanTemperatureRelativeActionExecutor((ScanTemperatureRelativeAction)action, operandsProvider);
			else
				return null;
		}
	}
}
