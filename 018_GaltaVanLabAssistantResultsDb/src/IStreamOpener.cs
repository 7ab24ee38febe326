using System.IO;

namespace GaltaVan.LabAssistant.ResultsDb
{
	/// <summary>
	/// Implements an interface to open a new input stream when needed.
	/// </summary>
	public interface IStreamOpener
	{
		/// <summary>
		/// Creates a new Stream for reading.
		/// </summary>
		/// <returns>The new stream created.</returns>
		System.IO.Stream OpenStream();
	}
}
