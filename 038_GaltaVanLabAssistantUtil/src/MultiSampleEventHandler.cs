/*
 * Delegate for handlers that receive a sender and MultiSampleEventArgs.
 */
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Util {
	public delegate void MultiSampleEventHandler(object source, MultiSampleEventArgs e);
}
