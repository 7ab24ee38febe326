/*
 * Defines three calorimeter feedback modes: plain, regulated and controlled.
 */
using GaltaVan.LabAssistant.Flows;
using GaltaVan.LabAssistant.Units;
using GaltaVan.LabAssistant.Commands;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter {
	internal enum FeedbackMode {
		Plain,	// Uninstabilized
		Regulated,
		Controlled,
	}
}
