// Stand-in for Belikov.GenuineChannels (the remoting library): the error that a channel operation
// reports, with an identifier that callers test.
using System;
using System.Runtime.Serialization;

namespace Belikov.GenuineChannels
{
	/// <summary>Identifies a channel error and says what it is.</summary>
	[Serializable]
	public class OperationErrorMessage
	{
		private readonly string errorIdentifier;
		private readonly string userFriendlyMessage;

		public OperationErrorMessage(string errorIdentifier, string userFriendlyMessage)
		{
			this.errorIdentifier = errorIdentifier;
			this.userFriendlyMessage = userFriendlyMessage;
		}

		public string ErrorIdentifier { get { return this.errorIdentifier; } }
		public string UserFriendlyMessage { get { return this.userFriendlyMessage; } }
	}

	/// <summary>A channel operation failed; it crosses the wire back to the caller.</summary>
	[Serializable]
	public class OperationException : Exception
	{
		private readonly OperationErrorMessage operationErrorMessage;

		public OperationException(string errorIdentifier, string message)
			: base(message)
		{
			this.operationErrorMessage = new OperationErrorMessage(errorIdentifier, message);
		}

		protected OperationException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			this.operationErrorMessage = (OperationErrorMessage) info.GetValue("OperationErrorMessage", typeof(OperationErrorMessage));
		}

		public OperationErrorMessage OperationErrorMessage { get { return this.operationErrorMessage; } }

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("OperationErrorMessage", this.operationErrorMessage);
		}
	}
}
