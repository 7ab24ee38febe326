using System;

namespace GaltaVan.LabAssistant.UI {
	/// <summary>
	/// Asked before a control's value is edited (a checkout); true lets the edit go on.
	/// </summary>
	public delegate bool AcceptEventHandler(object source, EventArgs e);
}
