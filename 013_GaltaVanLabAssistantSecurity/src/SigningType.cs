namespace GaltaVan.LabAssistant.Security
{
	using GaltaVan.Documents;
	using GaltaVan.Security;

	using GaltaVan.LabAssistant.ResultsDb;

	/// <summary>
	/// Creation is zero, so a default value means a creation signature.
	/// </summary>
	public enum SigningType
	{
		Creation = 0,
		Change,
		Custom,

		// The other names that the parts use for a signature of the signer's own meaning.
		Signing = Custom,
		AnySignature = Custom,
		BatchReleaseSignature = Custom
	}
}
