/*
 * Declares the handler signature, source plus arguments, for updater status events.
 */
using System.Windows.Forms;

namespace GaltaVan.LabAssistant.WatchDog.Updater {
	public delegate void SystemUpdaterStatusEventHandler(object source, SystemUpdaterStatusEventArgs e);
}
