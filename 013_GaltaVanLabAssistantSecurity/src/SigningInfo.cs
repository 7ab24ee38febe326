namespace GaltaVan.LabAssistant.Security
{
	using System;
	using GaltaVan.Security;

	/// <summary>
	/// A signature given to a document as it is committed: the signer's signature, the kind of
	/// signing, and the meaning and details the signer wrote.
	/// </summary>
	[Serializable]
	public class SigningInfo
	{
		private readonly Signature signature;
		private readonly SigningType signingType;
		private readonly string meaning;
		private readonly string details;

		public SigningInfo(Signature signature, SigningType signingType, string meaning, string details)
		{
			this.signature = signature;
			this.signingType = signingType;
			this.meaning = meaning;
			this.details = details;
		}

		public Signature Signature
		{
			get { return signature; }
		}

		public SigningType SigningType
		{
			get { return signingType; }
		}

		public string Meaning
		{
			get { return meaning; }
		}

		public string Details
		{
			get { return details; }
		}
	}
}
