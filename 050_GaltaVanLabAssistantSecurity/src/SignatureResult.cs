namespace GaltaVan.LabAssistant.Security {
	/// <summary>
	/// The possible choices when signing; Cancelled means nothing was chosen.
	/// </summary>
	public enum SignatureResult {
		Sign,
		DontSign,
		ShowResults,
		Cancelled
	}
}
