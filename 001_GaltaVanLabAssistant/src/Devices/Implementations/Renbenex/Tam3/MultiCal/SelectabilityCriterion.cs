namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal
{
	/// <summary>
	/// The flank's selectability criterion.
	/// </summary>
	/// <remarks>
	/// This enum must map on to the labIS enum FlankSelectability,
	/// therefore add elements in labAS enum if nececcary.
	/// </remarks>
	public enum SelectabilityCriterion
	{
		/// <summary>
		/// Order must match the labIS FlankSelectability enum, since values map across by position.
		/// </summary>
		Always,
		NotLocked,
		NotWriteLocked
	}
}
