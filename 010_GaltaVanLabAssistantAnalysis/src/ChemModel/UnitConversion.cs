namespace GaltaVan.LabAssistant.Analysis.ChemModel
{
	/// <summary>
	/// Conversions between device units and the twips (1/1440 inch) of rich text.
	/// </summary>
	public static class UnitConversion
	{
		/// <summary>
		/// A length in logical units (pixels) of a device with the given units per inch, in twips.
		/// </summary>
		public static double logicalUnitsToTwips(int logicalUnits, int unitsPerInch)
		{
			return (double) logicalUnits * 1440 / unitsPerInch;
		}
	}
}
