using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Util.HugeHistory;

namespace GaltaVan.LabAssistant.Experiments {
	/// <summary>
	/// Specifies how a column is to be extracted.
	/// (Useful, for example, to specify that only the last col of 1 million
	/// datapoints from a certain history dataset is to be extracted.)
	/// </summary>
	[System.Serializable]
	public class ColumnExtractionSpecifier {
		/// <summary>
		/// Specifies the datapoints to be extracted.
		/// </summary>
		public readonly ColumnSpecifier Source;
		/// <summary>
		/// Specifies the dataset-key of the destination columns to which
		/// the datapoints are to be written.
		/// </summary>
		public readonly string KeyDestColumn;

		/// <summary>
		/// Creates a ColumnExtractionSpecifier with explicitly given source and
		/// destination keys.
		/// </summary>
		/// <param name="source">Specifies the datapoints to be extracted</param>
		/// <param name="keyDestColumn">
		/// Key of destination column to which datapoints are to be written.
		/// Can be <code>null</code> if destination column is not specified.
		/// (e.g. SingleResultGeneralExperimentController takes column with same
		/// key as source datapoints)
		/// </param>
		public ColumnExtractionSpecifier(ColumnSpecifier source,
		                                 string keyDestColumn) {
			// Source is expected to be non-null, since ToDataSet dereferences it.
			Source = source;
			KeyDestColumn = keyDestColumn;
		}

		/// <summary>
		/// Creates a ColumnExtractionSpecifier with explicitly given source and
		/// destination keys.
		/// </summary>
		/// <param name="keySourceHistory">
		/// Specifies the dataset-key of the history
		/// DataSet within the source experiment's DataSet</param>
		/// <param name="keySourceColumn">
		/// Specifies the dataset-key of the column
		/// within the source history DataSet. Can be <code>null</code>.</param>
		/// <param name="keyDestColumn">
		/// Key of destination column to which datapoints are to be written.
		/// Can be <code>null</code> if destination column is not specified.
		/// (e.g. SingleResultGeneralExperimentController takes column with same
		/// key as source datapoints)
		/// </param>
		public ColumnExtractionSpecifier(string keySourceHistory,
		                                 string keySourceColumn,
		                                 string keyDestColumn) :
			this(new ColumnSpecifier(keySourceHistory, keySourceColumn),
			     keyDestColumn) {}

		/// <summary>
		/// Creates a ColumnExtractionSpecifier with explicitly given source and
		/// destination keys, source column is not specified.
		/// </summary>
		/// <param name="keySourceHistory">
		/// Specifies the dataset-key of the history
		/// DataSet within the source experiment's DataSet</param>
		/// <param name="keyDestColumn">
		/// Key of destination column to which datapoints are to be written.
		/// Can be <code>null</code> if destination column is not specified.
		/// (e.g. SingleResultGeneralExperimentController takes column with same
		/// key as source datapoints)
		/// </param>
		public ColumnExtractionSpecifier(string keySourceHistory,
		                                 string keyDestColumn) :
			this(new ColumnSpecifier(keySourceHistory), keyDestColumn) {}

		/// <summary>
		/// Creates a ColumnExtractionSpecifier with explicitly given source keys,
		/// no destination columns are specified.
		/// (e.g. SingleResultGeneralExperimentController takes column with same
		/// key as source datapoints)
		/// </summary>
		/// <param name="keySourceHistory">
		/// Specifies the dataset-key of the history
		/// DataSet within the source experiment's DataSet</param>
		public ColumnExtractionSpecifier(string keySourceHistory) :
			this(new ColumnSpecifier(keySourceHistory), null) {}


		/// <summary>
		/// The source specifier is nested under "source"; KeyDestColumn is written only when
		/// non-null.
		/// </summary>
		public DataSet ToDataSet() {
			DataSet dsExtraction = new DataSet();
			DataSet dsSource = Source.ToDataSet();
			dsExtraction.addValue(dsSource, "source");
			if (KeyDestColumn != null) {
				dsExtraction.setString("keyDestColumn", KeyDestColumn);
			}
			return dsExtraction;
		}

		/// <summary>
		/// "source" must exist; a missing "keyDestColumn" yields a null destination key, as the
		/// constructor allows.
		/// </summary>
		public static ColumnExtractionSpecifier FromDataSet(DataSet dataset) {
			DataSet dsSource = dataset.getDataSet("source");
			ColumnSpecifier source = ColumnSpecifier.FromDataSet(dsSource);
			string keyDestColumn = null;
			if (dataset.exists("keyDestColumn")) {
				keyDestColumn = dataset.getString("keyDestColumn");
			}
			return new ColumnExtractionSpecifier(source, keyDestColumn);
		}
	}
}
