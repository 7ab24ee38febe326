/*
 * Declares the handler signature for events that carry an ElementEventArgs.
 */
namespace GaltaVan.Util
{
	public delegate void ElementEventHandler(object sender, ElementEventArgs e);
}
