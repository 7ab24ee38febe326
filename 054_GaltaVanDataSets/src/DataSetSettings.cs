namespace GaltaVan.DataSets
{
	/// <summary>
	/// Settings shared by the data sets: the standard units that their values are held in.
	/// </summary>
	public static class DataSetSettings
	{
		/// <summary>
		/// The units that values are held in; temperatures are held in Centigrade (°C).
		/// </summary>
		public enum StandardUnit
		{
			Centigrade,
		}
	}
}
