// Stand-in for Belikov.GenuineChannels (the remoting library): the error a server returns when a
// caller does not prove that it knows the password of the login it gives.
using System;
using System.Runtime.Serialization;

namespace Belikov.GenuineChannels.GenuineExceptions
{
	[Serializable]
	public class PasswordKnowledgeIsNotProved : OperationException
	{
		public PasswordKnowledgeIsNotProved(string login)
			: base("GenuineChannels.Exception.Security.PasswordKnowledgeIsNotProved",
				"The caller did not prove that it knows the password of '" + login + "'.")
		{
		}

		protected PasswordKnowledgeIsNotProved(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
