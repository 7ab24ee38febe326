namespace GaltaVan.LabAssistant.DataSets
{
	/// <summary>
	/// Keys of the entries of a table's info data set.
	/// </summary>
	public static class Info
	{
		/// <summary>
		/// The time (absolute) from which the table's relative times count.
		/// </summary>
		public const string timeOrigin = "timeOrigin";
	}
}
