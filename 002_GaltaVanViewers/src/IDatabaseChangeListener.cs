using System;

namespace GaltaVan.Viewers
{
	/// <summary>
	/// Defines an interface that classes that are interested in notification when some object
	/// associated to a viewer/etc has changed should implement.
	/// </summary>
	public interface IDatabaseChangeListener {

		/// <summary>
		/// Generated when some object associated to the viewer/etc has changed.		
		/// </summary>
		/// <param name="obj">The changed object</param>
		void dataChangedForObject(Object obj);

	}
}
