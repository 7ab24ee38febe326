using System;
using System.Windows.Forms;

namespace GaltaVan.UI
{
	/// <summary>Read-only multi-line text box that lines are printed to, scrolled to the last.</summary>
	public class TextOutControl : TextBox
	{
		public TextOutControl()
		{
			Multiline = true;
			ReadOnly = true;
			ScrollBars = ScrollBars.Both;
			WordWrap = false;
		}

		public void printLine(string line)
		{
			if (InvokeRequired)
			{
				BeginInvoke(new Action<string>(printLine), line);
				return;
			}
			AppendText((line ?? "") + Environment.NewLine);
		}
	}
}
