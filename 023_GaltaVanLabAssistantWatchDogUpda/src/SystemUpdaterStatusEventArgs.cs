/*
 * Carries the status lines of a status event; SystemUpdaterStatusForm indents each non-empty line
 * one level deeper than the previous one.
 */
namespace GaltaVan.LabAssistant.WatchDog.Updater {
    public class SystemUpdaterStatusEventArgs {
        private string[] statusStrings;
        private bool canCancel;

        public string[] GetStatusStrings() {
            return statusStrings;
        }

        internal SystemUpdaterStatusEventArgs(string[] statusStrings, bool canCancel) {
            this.statusStrings = statusStrings;
            this.canCancel = canCancel;
        }
    }
}
