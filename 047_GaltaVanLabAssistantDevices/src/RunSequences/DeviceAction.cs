/*
 * Abstract base for sequence actions that work on device interface operands; both constructors
 * pass straight through to DeviceSequenceItem.
 */
using System;

namespace GaltaVan.LabAssistant.Devices.RunSequences
{
	[Serializable]
	public abstract class DeviceAction : DeviceSequenceItem, IAction
	{
		#region Construction and disposal

		protected DeviceAction(SequenceItemId idAction, DeviceInterfaceOperand[] devInterfaceEntries)
			: base(idAction, devInterfaceEntries)
		{
		}

		protected DeviceAction(DeviceAction other, bool createNewInstanceId)
			: base(other, createNewInstanceId)
		{
		}
		#endregion Construction and disposal

		#region Methods
		public virtual bool ContentsEquals(IAction other)
		{
			// Equal only when other has exactly the same runtime type and the base item contents
			// match; the type test runs before the cast it guards.
			return other != null && other.GetType() == GetType() && base.ContentsEquals((RunSequenceItem)(object)other);
		}

		#endregion Methods
	}
}
