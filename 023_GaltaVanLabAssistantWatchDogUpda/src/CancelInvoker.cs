/*
 * Declares a parameterless, void-returning delegate type named CancelInvoker.
 */
using System.Windows.Forms;

namespace GaltaVan.LabAssistant.WatchDog.Updater {
	public delegate void CancelInvoker();
}
