using System;

namespace GaltaVan.Viewers
{
	/// <summary>
	/// Listener interface for list view selection events.
	/// </summary>
	public interface IListViewListener : GaltaVan.Util.IEventListener
	{
		/// <summary>
		/// An element has been selected.
		/// </summary>
		/// <param name="element">The selected element</param>
		/// <param name="index">The index of the element</param>
		void elementSelected(Object element, int index);
	}
}
