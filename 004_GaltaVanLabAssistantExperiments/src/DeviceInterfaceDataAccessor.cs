/*
 * Declares contracts for copying device history data into experiment tables. An accessor adds
 * extracted or merged histories under keys, and hands back the extractor or builder for a given
 * key. Extractors are started from a given time, stopped, and flushed to their destination.
 * Histories can be enumerated, located by path, and removed when marked removable.
 */
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.DataSets;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Experiments
{
    /// <summary>
    /// Adds lookup of the source table and source column behind each destination column, plus a
    /// Shift operation on a destination column.
    /// </summary>
    public interface IDoubleHistoryExtractor: IHistoryExtractor
    {
        TableValue GetSourceTable( string destColumnKey );
        string GetSourceColumnKey( string destColumnKey );
        void Shift( string dstColumnName, double delta, bool linger );
    }

    public interface IHistoryExtractor
    {
        void Start( AbsTime startTime );
        void Stop();
        void FlushDestination();
    }

    public interface IDeviceInterfaceDataAccessor: IExtractedHistoriesProvider
    {
        DeviceInterface getInterface();
        Value AddExtractedHistory( string destTableKey, string destTableLocalizedName, ColumnExtractionSpecifier columnExtractionSpecifier, string heritage, AbsTime startTime, bool hideWhenEmpty, bool removable, bool copyPredefinedValuePlots );
        Value AddExtractedMergedHistory( string destTableKey, string destTableLocalizedName, ColumnExtractionSpecifier[] columns, string heritage, bool hideWhenEmpty, bool removable );
        IHistoryExtractor GetHistoryExtractor( string key );
        EventHistoryExtractor GetEventHistoryExtractor( string key );
        HugeHistoryBuilder GetHugeHistoryBuilder( string key, string columnKey );
        bool IsHistoryRemovable( string key );
        void RemoveHistory( string key );
        string[] EnumerateHistories();
        string GetPathOfHistory( string key );
    }
}
