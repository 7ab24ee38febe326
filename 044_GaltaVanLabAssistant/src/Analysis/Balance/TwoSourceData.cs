/*
 * Groups the inputs needed for a two-source balance. SingleSourceData holds one source's results
 * document, its differential and reference-side table columns, and an amount. SourceData pairs two
 * such sources with a shared unit string. All fields are readonly, so each object is fixed once it
 * is constructed.
 */
using System;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Results;

namespace GaltaVan.LabAssistant.Analysis.Balance
{
	/// <summary>
	/// Summary description for SourceData.
	/// </summary>
	internal class SingleSourceData
	{
		internal readonly ResultsDocument ResultsDocument;
		internal readonly TableColumn DifferentialTable;
		internal readonly TableColumn ReferenceSideTable;
		internal readonly double Amount;

		internal SingleSourceData(ResultsDocument resultsDoc, TableColumn diffTable, TableColumn refTable, double amount)
		{
			ResultsDocument = resultsDoc;
			DifferentialTable = diffTable;
			ReferenceSideTable = refTable;
			Amount = amount;
		}
	}

	internal class SourceData
	{
		internal readonly SingleSourceData Source1;
		internal readonly SingleSourceData Source2;
		internal readonly string Unit;

		internal SourceData(SingleSourceData source1, SingleSourceData source2, string unit)
		{
			Source1 = source1;
			Source2 = source2;
			Unit = unit;
		}

		/// <summary>
		/// Index 0 returns Source1 and index 1 returns Source2. Any other index throws an
		/// ArgumentException whose message is the literal text "index".
		/// </summary>
		internal SingleSourceData GetSingleSource(int index)
		{
			switch (index)
			{
				case 0: return Source1;
				case 1: return Source2;
				default: throw new ArgumentException("index");
			}
		}
	}
}
