using System.Windows.Forms;

namespace GaltaVan.UI
{
	/// <summary>Page of an OutlookTabControl.</summary>
	public class OutlookTabPage : TabPage
	{
	}
}
