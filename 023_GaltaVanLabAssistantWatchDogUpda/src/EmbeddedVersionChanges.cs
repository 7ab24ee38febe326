/*
 * Wraps one VersionChange per embedded program and reports whether any entry is EmbeddedNewer or
 * EmbeddedOlder.
 */
namespace GaltaVan.LabAssistant.WatchDog.Updater {
	public class EmbeddedVersionChanges {
		private VersionChange[] versionChanges;

		internal EmbeddedVersionChanges(VersionChange[] versionChanges) {
			this.versionChanges = versionChanges;
		}

		public VersionChange GetVersionChange(EmbeddedProgram program) {
			// The array is indexed by the enum's integer value, so it must follow EmbeddedProgram
			// order: WatchDog 0, LabAssistant 1, FrameWork 2.
			return versionChanges[(int)program];
		}

		public bool AnyNewer {
			get {
				for (int i = 0; i < versionChanges.Length; i++) {
					if (versionChanges[i] == VersionChange.EmbeddedNewer)
						return true;
				}
				return false;
			}
		}

		public bool AnyOlder {
			get {
				for (int i = 0; i < versionChanges.Length; i++) {
					if (versionChanges[i] == VersionChange.EmbeddedOlder)
						return true;
				}
				return false;
			}
		}
	}
}
