using System.Drawing;

namespace GaltaVan.Viewers
{
	/// <summary>
	/// Interface to an object that is used to lookup images based on objects.
	/// </summary>
	public interface IImageDatabase
	{
		/// <summary>
		/// Gets the small image for the specified object.
		/// </summary>
		/// <param name="obj">The object to get the image for</param>
		/// <returns>The image</returns>
		Image getSmallImageForObject(object obj);

		/// <summary>
		/// Gets the large image for the specified object.
		/// </summary>
		/// <param name="obj">The object to get the image for</param>
		/// <returns>The image</returns>
		Image getLargeImageForObject(object obj);
	}
}
