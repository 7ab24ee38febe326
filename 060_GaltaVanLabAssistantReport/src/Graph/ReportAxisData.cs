using GaltaVan.DataSets;


namespace GaltaVan.LabAssistant.Report.Graph
{
	/// <summary>
	/// Information sufficient for a report axis to be reconstructed from data.
	/// </summary>
	public class ReportAxisData
	{
		/// <summary>
		/// The id and data are kept as given. AxisData and getAxisData return the same instance, so
		/// changes through either are seen by both.
		/// </summary>
		private string axisId;
		private DataSet axisData;

		internal ReportAxisData(string axisId, DataSet axisData)
		{
			this.axisId = axisId;
			this.axisData = axisData;
		}

		internal string getAxisId()
		{
			return axisId;
		}

		internal DataSet getAxisData()
		{
			return axisData;
		}

		/// <summary>
		/// Gets the data associated with the axis; can be used to for instance
		/// generate a string representation of the axis for the user.
		/// </summary>
		public DataSet AxisData
		{
			get
			{
				return axisData;
			}
		}
	}
}
