/*
 * Root record of a data block: its total length, indirection depth and head sector index.
 */
using LysisClient.HugeHistory;
using LysisClient;

namespace GaltaVan.LabAssistant.Util.HugeHistory {
    internal interface IDataBlockRoot {
        long Length { get; set; }
        int IndirectionDepth { get; set; }
        int IndexHeadSector { get; set; }
    }
}
