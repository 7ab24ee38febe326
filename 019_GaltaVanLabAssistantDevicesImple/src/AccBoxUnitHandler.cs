using System;
using GaltaVan.Util;
using GaltaVan.Com;
using GaltaVan.Com.Socket;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories {
	/// <summary>
	/// Delegate for an event handler for units.
	/// </summary>
	public delegate void AccBoxUnitHandler(object sender, AccBoxUnitEventArgs e);

	/// <summary>
	/// Lets callers ask whether a socket monitor currently may have, or has ever had, units without
	/// depending on its concrete type.
	/// </summary>
	internal interface IRawSocketMonitor {
        bool MayHaveConnectedUnits { get; }
        bool HasHadConnectedUnits { get; }
	}
}
