using System;

namespace GaltaVan.LabAssistant.Devices
{
    /// <summary>
    /// This class declares the audit category guids used by the Device (common) library.
    /// They must be unique throughout the system.
    /// </summary>
    public sealed class DeviceAuditCategoryIds
    {
        private DeviceAuditCategoryIds()
        {
        }

        /// <summary>
        /// Corresponds to the audit category in the audit category database.
        /// </summary>
        public static readonly Guid ChangedSetting = new Guid("{D73E7C26-6B76-4ec5-8D72-14FC673DD1FF}");

        /// <summary>
        /// Corresponds to the audit category in the audit category database.
        /// </summary>
        public static readonly Guid ChangedAdvancedSetting = new Guid("{30B1B1A9-C71D-4b32-85A7-F97097D1D4E5}");

    }
}
