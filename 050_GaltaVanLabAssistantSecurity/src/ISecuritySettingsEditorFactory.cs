/*
 * Returns the settings editor descriptions that apply to one object type id.
 */
using System;

namespace GaltaVan.LabAssistant.Security {
    public interface ISecuritySettingsEditorFactory {
        SecuritySettingsEditorData[] GetSettingsEditors( Guid objectTypeId );
    }
}
