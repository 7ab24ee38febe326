/*
 * Indexes Lab Assistant results files. It sets the entry type and expected header, and passes a
 * key filter that accepts only experimentInfo. Before commit it adds a _relatedobjects.dat file
 * listing the results' related object ids.
 */
using System.IO;


using GaltaVan;
using GaltaVan.IO;
using GaltaVan.Data.Odbc;
using GaltaVan.DataSets;
using GaltaVan.DataSetSerialization;
using GaltaVan.DataSetSerialization.Binary;
using GaltaVan.Util;


using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.Security;



namespace GaltaVan.LabAssistant.ResultsDb
{
  public class LabAssistantResultsFileIndexer : DataSetIndexer
  {
    const string ResultsFileHeader = "Lab Assistant Results";

    public override DbEntryType EntryType
    {
      get { return DbEntryType.Results; }
    }

    protected override string DataSetFileHeader
    {
      get { return ResultsFileHeader; }
    }

    protected override KeyFilter KeyFilter
    {
      // A new filter is created on each call; it accepts only the key experimentInfo.
      get { return new ParseKeyFilter(); }
    }


    /// <summary>
    /// Allows for addition of software specific stuff (new file headers, new inserted values etc.) before the new 
    /// file set is commited.
    /// </summary>
    /// <param name="fileSet">The file set about to be commited to disk.</param>
    protected override void OnBeforeCommit(DbFileSetBuilder fileSet, DataSet baseDataSet) {
      ResultsRelatedObjects results = ResultsDocument.GetRelatedObjectsFromResultsData(baseDataSet);
      // Written only when the results have related objects and the builder does not already hold
      // the file, so an existing one is kept.
      if (results != null && !fileSet.HasInputStream("_relatedobjects.dat")) {
        using (BinaryWriter writer = new BinaryWriter(fileSet.CreateOutputStream("_relatedobjects.dat",
          DbFileSetBuilder.FileType.Additional, false))) {

          // Layout: two fixed int32 values, the start and end entry numbers, the id count, then
          // the bytes of each id in order.
          writer.Write(0x71FB12A);
          writer.Write(256);
          writer.Write(results.StartEntryNo);
          writer.Write(results.EndEntryNo);

          writer.Write(results.RelatedObjectIds.Length);
          foreach (AcoId aid in results.RelatedObjectIds) {
            writer.Write(aid.ToByteArray());
          }
        }
      }

      base.OnBeforeCommit(fileSet, baseDataSet);
    }


    private class ParseKeyFilter : KeyFilter {
      public bool accept(string key) {
        return key=="experimentInfo";
      }
    }
  }
}
