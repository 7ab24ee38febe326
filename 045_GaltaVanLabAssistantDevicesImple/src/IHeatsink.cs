/*
 * Describes a heatsink: its identifier, whether it allows coaxing, its time constant now or at a
 * given time, and an optional regulator that ActivateRegulator switches on, reporting a boolean
 * result.
 */
using GaltaVan.Util;
using GaltaVan.InstrumentInterfaces.Core;

using GaltaVan.LabAssistant.Flows;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Server.MockBus;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;

namespace GaltaVan.LabAssistant.Devices.Implementations {
	public interface IHeatsink {

		HeatsinkId Id { get; }

		bool AllowsCoaxing { get; }
        double GetTau(AbsTime time);
        double Tau { get; }
        bool HasRegulator { get; }
		bool ActivateRegulator();
	}
}
