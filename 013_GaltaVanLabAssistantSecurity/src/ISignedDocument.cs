namespace GaltaVan.LabAssistant.Security
{
	using GaltaVan.Documents;
	using GaltaVan.Security;

	using GaltaVan.LabAssistant.ResultsDb;

	/// <summary>
	/// None is zero, so a default value requests no signature.
	/// </summary>
	public enum RequestedSignature
	{
		None = 0,
		Optional,
		Mandatory
	}

	public interface ISignedDocument : IDocument
	{
		RequestedSignature RequestedSignature{get;}

		/// <summary>
		/// The signing details are passed with the commit.
		/// </summary>
		void Commit(SigningInfo signature);
	}
}
