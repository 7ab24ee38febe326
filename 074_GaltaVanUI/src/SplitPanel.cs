using System.Windows.Forms;

namespace GaltaVan.UI
{
	/// <summary>Panel that holds docked controls and the splitters between them.</summary>
	public class SplitPanel : Panel
	{
	}
}
