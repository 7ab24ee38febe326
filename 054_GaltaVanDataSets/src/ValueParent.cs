using GaltaVan.Util;

namespace GaltaVan.DataSets
{
	/// <summary>
	/// A parent that a value tells of its changes.
	/// </summary>
	public interface ValueParent : IEventListener
	{
	}
}
