using GaltaVan.Util;

namespace GaltaVan.LabAssistant.UI
{
	/// <summary>
	/// An export that runs in the background: the file it writes, how far it has come and
	/// whether it has finished.
	/// </summary>
	public interface IExportOperation
	{
		string Filename { get; }

		/// <summary>
		/// Undefined while nothing is being written.
		/// </summary>
		LongEx NumBytesWritten { get; }

		bool IsDone { get; }
	}

	/// <summary>
	/// An operation that can be asked to stop.
	/// </summary>
	public interface ICancellableOperation
	{
		void Cancel();
	}
}
