/*
 * Fixed Guid ids for four audit categories (program, security, experiment, other), held in a
 * sealed class whose private constructor blocks creating instances.
 */
using System;

namespace GaltaVan.LabAssistant.Security
{
    public sealed class StandardAuditCategoryIds
    {
        private StandardAuditCategoryIds()
        {
        }

        public readonly static Guid Program =
            new Guid("{2993D66C-1D9F-48e8-92A0-D3B5023351A1}");

        public readonly static Guid Security = new Guid("{54F855A1-8EAD-46a5-B0B9-7918EE3EA093}");

        public readonly static Guid Experiment =
            new Guid("{763F7152-C1F4-4BE7-AB71-8DA4E5C567EB}");

        public readonly static Guid Other =
            new Guid("{48486B6C-33FF-465f-9A2C-48B24EE30BF4}");
    }
}
