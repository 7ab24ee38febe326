/*
 * Declares the callback signature that receives timed pump position event arguments.
 */
using System;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.LundPump
{
	public delegate void TimedPumpPositionEventHandler(Object source, TimedPumpPositionEventArgs e);
}
