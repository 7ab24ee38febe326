/*
 * Declares the callback signature that receives pump action event arguments.
 */
using System;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.LundPump
{
	public delegate void PumpActionEventHandler(Object source, PumpActionEventArgs e);
}
