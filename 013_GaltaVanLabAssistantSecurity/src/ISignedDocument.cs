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
		Mandatory,

		// The other names that the parts use for the same values.
		NONE = None,
		NoSignature = None,
		Undefined = None,
		MaySign = Optional,
		MustSign = Mandatory,
		ExperimentsSign = Mandatory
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
