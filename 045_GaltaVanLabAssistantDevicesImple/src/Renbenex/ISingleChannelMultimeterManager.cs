/*
 * Hands out SingleChannelMultimeter instances through Allocate.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex {
	internal interface ISingleChannelMultimeterManager {

		SingleChannelMultimeter Allocate();
	}
}
