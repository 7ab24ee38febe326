/*
 * Holds the default format strings for float, unit-float and integer values.
 */
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.DataSets
{
    public class ValueStringFormats
    {
        public const string DefaultFloatFormat = "#####e";
        public const string DefaultUnitFloatFormat = "#####.p";
        public const string DefaultIntegerFormat = "#";
    }
}
