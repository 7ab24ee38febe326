/*
 * Picks the IUIList adapter for a ListView or a ControlToolBar; any other control gives null.
 */
using System.Windows.Forms;
using GaltaVan.UI;

namespace GaltaVan.Viewers.Wfc
{
	internal class UIListWFC
	{
		internal static IUIList create(Control control) 
		{
			if( control is ListView ) 
			{
				return new ListViewUIList((ListView)control);
			}
			if( control is ControlToolBar ) 
			{
				return new ControlToolBarUIList((ControlToolBar)control);
			}

			return null;
		}
	}
}
