namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// The security server's rule for signing experiments saved to the results database. The
	/// client and the server settings page name the four values differently; the aliases below
	/// join those names.
	/// </summary>
	public enum ExperimentSigning
	{
		None = 0,
		DoNotSign = None,
		NotAllowed = None,
		SigningAllowed = 1,
		DecideAtEnd = SigningAllowed,
		AllSigned = 2,
		AllInDb = 3,
		DecideAtStart = AllInDb
	}
}
