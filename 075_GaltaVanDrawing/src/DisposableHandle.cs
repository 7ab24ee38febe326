using System;

namespace GaltaVan.Drawing
{
	/// <summary>
	/// Something handed out that its taker gives back by disposing it (an anchor, a marker).
	/// The classes that hand one out implement Dispose.
	/// </summary>
	public interface DisposableHandle : IDisposable
	{
	}
}
