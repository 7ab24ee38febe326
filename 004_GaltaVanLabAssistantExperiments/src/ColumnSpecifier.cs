using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Util.HugeHistory;

namespace GaltaVan.LabAssistant.Experiments {
	/// <summary>
	/// This class specifies a (datapoint) column of an history located
	/// in a dataset.
	/// </summary>
	[System.Serializable]
	public class ColumnSpecifier {
		/// <summary>
		/// The key of the history DataSet within the experiment's DataSet.
		/// </summary>
		public readonly string KeyHistory;
		/// <summary>
		/// Optional parameter specifying the column of the history.
		/// The interpretation depends on the context.
		/// If no column key is specified, interpretation is up to the context,
		/// i.e. derive it from the history or use a default.
		/// </summary>
		public readonly string KeyColumn;

		/// <summary>
		/// Creates a ColumnSpecifier
		/// </summary>
		/// <param name="keyHistory">Specifies the dataset-key of the history
		/// DataSet within the experiment's DataSet</param>
		/// <param name="keyColumn">Specifies the dataset-key of the column
		/// within the history DataSet. Can be <code>null</code>.</param>
		public ColumnSpecifier(string keyHistory, string keyColumn) {
			// KeyColumn may be null; it is then left out of the serialized DataSet.
			this.KeyHistory = keyHistory;
			this.KeyColumn = keyColumn;
		}

		/// <summary>
		/// Creates a ColumnSpecifier. KeyColumn will be <code>null</code>.
		/// </summary>
		/// <param name="keyHistory">Specifies the dataset-key of the history
		/// DataSet within the experiment's DataSet</param>
		public ColumnSpecifier(string keyHistory) {
			this.KeyHistory = keyHistory;
		}

		/// <summary>
		/// Round trips with FromDataSet: a null KeyColumn is not written, and a missing "keyColumn"
		/// entry reads back as null.
		/// </summary>
		public DataSet ToDataSet() {
			DataSet ds = new DataSet();
			ds.setString("keyHistory", KeyHistory);
			if (KeyColumn != null) {
				ds.setString("keyColumn", KeyColumn);
			}
			return ds;
		}

		/// <summary>
		/// "keyHistory" is read without an existence check, so it must be present in the dataset.
		/// </summary>
		public static ColumnSpecifier FromDataSet(DataSet dataset) {
			string keyHistory = dataset.getString("keyHistory");
			string keyColumn = null;
			if (dataset.exists("keyColumn")) {
				keyColumn = dataset.getString("keyColumn");
			}
			return new ColumnSpecifier(keyHistory, keyColumn);
		}
	}
}
