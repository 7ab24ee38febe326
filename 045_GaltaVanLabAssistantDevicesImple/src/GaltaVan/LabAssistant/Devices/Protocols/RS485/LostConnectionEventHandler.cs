/*
 * Delegate type for events that signal a lost RS485 connection.
 */
using System;

namespace GaltaVan.LabAssistant.Devices.Protocols.RS485 {

	public delegate void LostConnectionEventHandler(object sender, EventArgs e);
}
