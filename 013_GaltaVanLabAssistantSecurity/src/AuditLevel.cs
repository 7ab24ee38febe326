namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// Severity of an audit entry, in rising order (filters keep entries at or above a minimum).
	/// Warn and Warning name the same value.
	/// </summary>
	public enum AuditLevel
	{
		Debug = 0,
		Info = 1,
		Warn = 2,
		Warning = Warn,
		Error = 3,
		Fatal = 4
	}
}
