using System;
using System.Windows.Forms;

namespace GaltaVan.LabAssistant.Security {
    /// <summary>
    /// Contract for an extra settings tab hosted by the browser control. Implementations must be
    /// Controls with a parameterless constructor, and their Text becomes the tab caption.
    /// </summary>
    public interface ISecuritySettingsEditor {
        /// <summary>
        /// Called again, without recreating the editor, whenever the selection moves to an object
        /// with the same editor set.
        /// </summary>
        void SetSecurityObject( IRightsManager rightsManager, AcoId objectId, bool usingEmbeddedSecurityServer );

        /// <summary>
        /// Applies the changes made in this control.
        /// </summary>
        void ApplyChanges();

        /// <summary>
        /// Cancels the changes made in the control.
        /// </summary>
        void CancelChanges();

        bool HasChanges();

        /// <summary>
        /// Raise on every user edit; the host then enables Apply and Cancel.
        /// </summary>
        event EventHandler SettingsChanged;
    }
}
