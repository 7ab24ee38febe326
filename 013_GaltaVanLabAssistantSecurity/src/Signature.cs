using System;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// A user's signature, made by the security server once the user has proved the password. It
	/// carries a code that only the server that made it can compute, so that the server's
	/// ValidateSignature can tell a signature it gave from a forged one.
	/// </summary>
	[Serializable]
	public class Signature
	{
		private UserId userId;
		private AbsTime timeStamp;
		private byte[] code;

		internal Signature(UserId userId, AbsTime timeStamp, byte[] code)
		{
			this.userId = userId;
			this.timeStamp = timeStamp;
			this.code = code;
		}

		public UserId UserId
		{
			get { return userId; }
		}

		public AbsTime TimeStamp
		{
			get { return timeStamp; }
		}

		internal byte[] Code
		{
			get { return code; }
		}
	}
}
