/*
 * Holds per-program version comparison results and carries error and status details for updater
 * events. EmbeddedVersionChanges wraps an array indexed by the integer value of EmbeddedProgram
 * and reports whether any entry is newer or older. The two event argument classes get their fields
 * only from internal constructors.
 */
using System;

namespace GaltaVan.LabAssistant.WatchDog.Updater
{
    public class EmbeddedVersionChanges
    {
        private VersionChange[] versionChanges;

        internal EmbeddedVersionChanges(VersionChange[] versionChanges)
        {
            this.versionChanges = versionChanges;
        }

        public VersionChange GetVersionChange(EmbeddedProgram program)
        {
            // The enum's integer value is used as the index, so each EmbeddedProgram value must
            // fall within 0 to Length-1; otherwise an IndexOutOfRangeException is thrown.
            return versionChanges[(int)program];
        }

        public bool AnyNewer
        {
            get
            {
                // Stops at the first EmbeddedNewer entry; an empty array gives false.
                for (int i = 0; i < versionChanges.Length; ++i)
                {
                    if (versionChanges[i] == VersionChange.EmbeddedNewer)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public bool AnyOlder
        {
            get
            {
                for (int i = 0; i < versionChanges.Length; ++i)
                {
                    if (versionChanges[i] == VersionChange.EmbeddedOlder)
                    {
                        return true;
                    }
                }

                return false;
            }
        }
    }

    public class SystemUpdaterErrorEventArgs
    {
        private Exception exception;
        private string action;

        internal SystemUpdaterErrorEventArgs(Exception exception, string action)
        {
            this.exception = exception;
            this.action = action;
        }

        public Exception Exception
        {
            get
            {
                return exception;
            }
        }

        public string Action
        {
            get
            {
                return action;
            }
        }
    }

    public class SystemUpdaterStatusEventArgs
    {
        string[] statusStrings;
        bool canCancel;

        internal SystemUpdaterStatusEventArgs(string[] statusStrings, bool canCancel)
        {
            this.statusStrings = statusStrings;
            this.canCancel = canCancel;
        }

        public string[] GetStatusStrings()
        {
            // Returns the stored array itself, not a copy, so changes a caller makes to its
            // elements show up here.
            return statusStrings;
        }
    }

}
