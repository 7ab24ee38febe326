using System.Windows.Forms;

namespace GaltaVan.LabAssistant.Report.Graph
{
	/// <summary>
	/// A small rich text box for a short text such as a plot name: its Text is the plain text.
	/// </summary>
	public class RichTextSlimEdit : RichTextBox
	{
		public RichTextSlimEdit()
		{
			ScrollBars = RichTextBoxScrollBars.Vertical;
			DetectUrls = false;
		}
	}
}
