/*
 * Declares the handler signature for control tool bar button clicks.
 */
namespace GaltaVan.UI
{
	public delegate void ControlToolBarButtonClickEventHandler(object source, ControlToolBarButtonClickEventArgs e);
}
