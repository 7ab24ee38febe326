/*
 * Carries the exception from a failed updater step together with a text naming the action, and
 * SystemUpdaterStatusForm shows both in its error message.
 */
using System;

namespace GaltaVan.LabAssistant.WatchDog.Updater {
    public class SystemUpdaterErrorEventArgs {
        private Exception exception;
        private string action;

        internal SystemUpdaterErrorEventArgs(Exception exception, string action) {
            this.exception = exception;
            this.action = action;
        }

        public Exception Exception {
            get { return exception; }
        }

        public string Action {
            get { return action; }
        }
    }
}
