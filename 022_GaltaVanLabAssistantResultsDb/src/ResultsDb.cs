/*
 * Declares the kinds of results-database entry and the two contracts used to index them. An
 * indexer handles one entry type: it turns a file-set builder, together with the previous file
 * set, into an indexed file set, and it opens named streams by revision. An updater builds file
 * sets and writes typed values, containers and deletions against value paths.
 */
namespace GaltaVan.LabAssistant.ResultsDb
{
	using System;
	using System.IO;
	
	using GaltaVan.Util;
	
	using GaltaVan.LabAssistant.Core;
	using GaltaVan.LabAssistant.Security;
	using GaltaVan.LabAssistant.DataSets;
	using GaltaVan.LabAssistant.ResultsCommon;
	
	public enum DbEntryType
	{
		/// <summary>
		/// Zero, so an unset DbEntryType value reads as Unknown.
		/// </summary>
		Unknown=0,
		Results=1,
		Report=2,

		/// <summary>
		/// Used in some situations where the type of the entry isn't important.
		/// </summary>
		Other = 1000
	}

	public interface IDbIndexer
	{
		DbEntryType EntryType
		{
			get;
		}

		DbFileSet IndexEntry(IResultsDbUpdater dbUpdater,
								DbFileSetBuilder newFileSet, 
								DbFileSet previousFileSet);

		Stream OpenRead(DbFileSet fileSet, string streamName, Guid revisionId);
		
	}

	public interface IResultsDbUpdater
	{
		DbFileSetBuilder CreateFileSetBuilder(DbFileSet source);
		DbFileSetBuilder CreateFileSetBuilder(bool hasCreationSignature);

		DatabaseValueInfo CreateResultsFileInformation(DbFileSet fileSet);

		void WriteStringValue(DatabaseValueInfo dataInfo,string stringValue);
		void WriteFloatValue(DatabaseValueInfo dataInfo, double floatValue);
		void WriteTimeValue(DatabaseValueInfo dataInfo, double timeValue);
		void WriteBoolValue(DatabaseValueInfo dataInfo, bool boolValue);
		void WriteCollection(DatabaseValueInfo dataInfo);
		void WriteContainer(DatabaseValueInfo dataInfo);
		void DeleteValuePath(DatabaseValueInfo dataInfo);
		bool Delete(Guid id);

		void BeginUpdate();
	}
}
