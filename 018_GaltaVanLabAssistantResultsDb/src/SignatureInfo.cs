using GaltaVan.Util;
using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.ResultsDb
{
	/// <summary>
	/// One signature stored with a document: who signed it, the meaning and details the signer
	/// wrote, when, and the revision that was signed.
	/// </summary>
	[System.Serializable()]
	public class SignatureInfo
	{
		private UserId signer;
		private string meaning;
		private string details;
		private AbsTime time;
		private System.Guid revision;

		public SignatureInfo(UserId signer, string meaning, string details, AbsTime time, System.Guid revision)
		{
			this.signer = signer;
			this.meaning = meaning;
			this.details = details;
			this.time = time;
			this.revision = revision;
		}

		public UserId Signer
		{
			get{ return this.signer;}
		}

		public string Meaning
		{
			get{ return this.meaning;}
		}

		public string Details
		{
			get{ return this.details;}
		}

		public AbsTime Time
		{
			get{ return this.time;}
		}

		public System.Guid Revision
		{
			get{ return this.revision;}
		}
	}
}
