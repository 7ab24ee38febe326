/*
 * Names the embedded programs; each value's integer position indexes EmbeddedVersionChanges.
 */
using System.Resources;
namespace GaltaVan.LabAssistant.WatchDog.Updater {
	public enum EmbeddedProgram {
		WatchDog,
		LabAssistant,
		FrameWork
	}
}
