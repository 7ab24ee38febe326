/*
 * Delegate type for events raised after an RS485 poll, with no extra data.
 */
using System;

namespace GaltaVan.LabAssistant.Devices.Protocols.RS485 {

	public delegate void PolledEventHandler(object sender, EventArgs e);
}
