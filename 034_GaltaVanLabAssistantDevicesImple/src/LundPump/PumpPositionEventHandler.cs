/*
 * Declares the callback signature that receives pump position event arguments.
 */
using System;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.LundPump
{
	public delegate void PumpPositionEventHandler(Object source, PumpPositionEventArgs e);
}
