/*
 * Declares the handler signature for events that carry an ElementSetEventArgs.
 */
namespace GaltaVan.Util
{
	public delegate void ElementSetEventHandler(object sender, ElementSetEventArgs e);
}
