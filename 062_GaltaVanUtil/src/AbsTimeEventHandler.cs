/*
 * Declares the handler signature for events that carry an AbsTimeEventArgs.
 */
namespace GaltaVan.Util
{
	public delegate void AbsTimeEventHandler(object sender, AbsTimeEventArgs e);
}
