/*
 * Defines event arguments that hold an array of device interface entries. It also defines a
 * dispatcher whose CreateCollection override returns a handler collection of the matching type,
 * bound to that dispatcher.
 */
namespace GaltaVan.LabAssistant.Experiments {
	using System;

	using GaltaVan.Util;

	
	[Serializable]
	public class ExpDeviceInterfacesEventArgs: EventArgs {
		private Experiment.DeviceInterfaceEntry[] devInterfaces;

		public ExpDeviceInterfacesEventArgs(Experiment.DeviceInterfaceEntry[] devInterfaces) {
			// The array is kept by reference, so later changes the caller makes to its elements
			// show through DeviceInterfaces.
			this.devInterfaces = devInterfaces;
		}

		public Experiment.DeviceInterfaceEntry[] DeviceInterfaces {
			get { return this.devInterfaces; }
		}
	}

	public sealed class ExpDeviceInterfacesEventDispatcher: EventDispatcher<ExpDeviceInterfacesEventArgs> {
		protected override EventHandlerCollection<ExpDeviceInterfacesEventArgs> CreateCollection() {
			return new ExpDeviceInterfacesEventHandlerCollection(this);
		}
	}

	[Serializable]
	public sealed class ExpDeviceInterfacesEventHandlerCollection: EventHandlerCollection<ExpDeviceInterfacesEventArgs> {
		internal ExpDeviceInterfacesEventHandlerCollection(EventDispatcher<ExpDeviceInterfacesEventArgs> dispatcher): base(dispatcher) {
		}
	}
}
