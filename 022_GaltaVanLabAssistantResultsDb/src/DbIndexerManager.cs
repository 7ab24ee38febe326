using System;
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.ResultsDb {
	public sealed class DbIndexerManager {
		private DbIndexerManager() {}
	
		/// <summary>
		/// Creates the IDbIndexer used for indexing the specified IDs
		/// </summary>
		public static IDbIndexer CreateIndexer(string idIndexer) {
			// Must use switch since case matters
			switch(idIndexer) {
				case "LabAssistantResultsFile": return new LabAssistantResultsFileIndexer();
				default: throw new ArgumentException("Unknown indexer", idIndexer);
			}
		}
	}
}
