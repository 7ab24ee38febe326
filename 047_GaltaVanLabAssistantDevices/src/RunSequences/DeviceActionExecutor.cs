/*
 * Base for executors of a DeviceAction. The constructor resolves the action's device entries into
 * device interfaces once, through a resolver looked up from the provider. Subclasses then start
 * the action in BeginPerformAction, using the protected accessors.
 */
using System;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.Devices.RunSequences
{
	public abstract class DeviceActionExecutor : IActionExecutor
	{
		private DeviceAction m_action;
		private DeviceInterface[] m_deviceInterfaces;

		protected DeviceActionExecutor(DeviceAction action, ISequenceOperandsProvider resolverProvider)
		{
			if (action == null)
				throw new ArgumentNullException("action");

			if (resolverProvider == null)
				throw new ArgumentNullException("resolverProvider");

			// The resolver is looked up by interface type. A provider without one leads to the
			// RunSequenceException below, which carries a validation error.
			IDeviceInterfaceResolver deviceResolver = (IDeviceInterfaceResolver)resolverProvider.GetResolver(typeof(IDeviceInterfaceResolver));

			if (deviceResolver != null)
				m_deviceInterfaces = deviceResolver.ResolveDeviceInterfaces(action.GetDeviceEntriesEntries(), false);
			else
			{
				ValidationErrors errors = new ValidationErrors();
				errors.AddError("resolver", "Failed to retrieve device interface resolver.");
				throw new RunSequenceException(new SerializedValidationErrors(errors));
			}

			m_action = action;
		}

		protected DeviceAction Action
		{
			get { return m_action; }
		}

		protected SequenceItemId Identifier
		{
			get { return m_action.Identifier; }
		}

		protected SequenceItemSettings Settings
		{
			get { return m_action.Settings; }
		}

		protected DeviceInterface[] GetDeviceInterfaces()
		{
			// Returns a shallow copy, so callers can reorder or replace entries without changing
			// the stored array; the interface objects themselves are shared.
			return (DeviceInterface[])m_deviceInterfaces.Clone();
		}

		#region IActionExecutor Members

		public abstract IActiveAction BeginPerformAction();

		#endregion
	}
}
