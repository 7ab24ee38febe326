/*
 * Dictionary enumerator over long keys and int values. Beyond plain IEnumerator, it exposes the
 * current key, the current value and the whole current entry.
 */
using System.Collections;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Util.HugeHistory;
using GaltaVan.LabAssistant.Util.FastStream;
using GaltaVan.Collections;

namespace GaltaVan.LabAssistant.Util.HugeHistory {
    public interface ILongToIntDictionaryEnumerator : IEnumerator {
        long Key { get; }
        int Value { get; }
        LongToIntDictionaryEntry Entry { get; }
    }
}
