/*
 * Event delegate carrying one data value in SingleDataEventArgs.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat {
	internal delegate void SingleDataEventHandler(object sender, GaltaVan.LabAssistant.Util.SingleDataEventArgs e);
}
