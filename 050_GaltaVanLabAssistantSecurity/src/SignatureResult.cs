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
		Updated = Sign,
		// The results tracker's names: signed, downloaded without a signature, the results shown
		// to be signed there, nothing chosen
		UnSigned = Sign,
		UnSignedHideOption = DontSign,
		Signature = ShowResults,
		Suppress = Cancelled
	}
}
