/*
 * Holds a shared Excel date-time number format string for exports.
 */
namespace GaltaVan.LabAssistant.Results {
    class ExcelExportCommon {
        public ExcelExportCommon()
        {
        }

        public static readonly string DefaultDateNumberFormat = @"[$-409]mmmm\ d\,\ yyyy h:mm:ss;@";
    }
}
