namespace GaltaVan.LabAssistant.ResultsDb {
	/// <summary>
	/// The numeric values may be persisted, so keep them stable.
	/// </summary>
	public	enum ResultsDbBackupSchedule : int {
		/// <summary>
		/// Not currently backing up.
		/// </summary>
		None		= 0,

		/// <summary>
		/// Backup is done on a daily basis.
		/// </summary>
		Daily		= 1,

		/// <summary>
		/// Backup is done on a weekly basis.
		/// </summary>
		Weekly	= 2
    }
}
