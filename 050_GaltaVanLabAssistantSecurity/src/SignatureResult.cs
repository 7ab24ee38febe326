namespace GaltaVan.LabAssistant.Security {
	/// <summary>
	/// The possible choices when signing; Cancelled means nothing was chosen.
	/// </summary>
	public enum SignatureResult {
		Sign,
		DontSign,
		ShowResults,
		Cancelled,
		// The client's names for a signature given (added, or changed in place of one)
		Added = Sign,
		Updated = Sign
	}
}
