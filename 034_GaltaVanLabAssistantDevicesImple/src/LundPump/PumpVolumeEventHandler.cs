/*
 * Declares the pump volume callback that the volume dispatcher and collection cast to and call.
 */
using System;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.LundPump
{
	public delegate void PumpVolumeEventHandler(Object source, PumpVolumeEventArgs e);
}
