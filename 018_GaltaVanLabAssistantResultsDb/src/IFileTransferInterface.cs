using System;
using System.IO;

namespace GaltaVan.LabAssistant.ResultsDb
{
        /// <summary>
	/// Implements a class to transfer a file from the client.
	/// </summary>
	public interface IFileTransferInterface
	{
		/// <summary>
		/// Creates a new Stream object for transferring a file to the server.
		/// </summary>
		/// <param name="streamName">
		/// The name of the stream to create.
		/// </param>
		/// <returns>
		/// A Stream object.
		/// </returns>
		Stream CreateFileOutputStream(string streamName);

		/// <summary>
		/// Ends the transfer session, and commit the transfer.
		/// </summary>
		/// <param name="changeDetails">
		/// String containing the reason a new version of the file was saved.
		/// </param>
		void EndTransfer(string changeDetails);

		/// <summary>
		/// Ends the transfer session, and commit the transfer.
		/// </summary>
		void EndTransfer();

		/// <summary>
		/// Tells the client that the transfer session ended abnormally.
		/// All changes made during this session should be discarded.
		/// </summary>
		void TransferFailed();
	}
}
