using System.Drawing;

namespace GaltaVan.UI
{
	/// <summary>Finds the elements of an ImageElementSelector's picture at a point or in a rectangle.</summary>
	public interface IImageElementHitTester
	{
		/// <summary>Index of the element at the point; -1 for none.</summary>
		int elementAt(int x, int y);

		int[] elementsInRect(Rectangle rect);
	}
}
