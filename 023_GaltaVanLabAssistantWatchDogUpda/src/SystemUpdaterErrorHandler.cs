/*
 * Declares the handler signature, source plus arguments, for updater error events.
 */
using System.Windows.Forms;

namespace GaltaVan.LabAssistant.WatchDog.Updater {
    public delegate void SystemUpdaterErrorEventHandler(object source, SystemUpdaterErrorEventArgs e);
}
