using System;

namespace GaltaVan.UI
{
	/// <summary>The button of a ControlToolBar that was clicked.</summary>
	public class ControlToolBarButtonClickEventArgs : EventArgs
	{
		public readonly ControlToolBarButton button;

		public ControlToolBarButtonClickEventArgs(ControlToolBarButton button)
		{
			this.button = button;
		}
	}
}
