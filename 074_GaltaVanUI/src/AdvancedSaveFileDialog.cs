using System.IO;
using System.Windows.Forms;

namespace GaltaVan.UI
{
	/// <summary>
	/// AdvancedFileDialog that saves a file: a file that exists is refused where AllowOverwrite is
	/// off, and otherwise, with OverwritePrompt, taken only when the user agrees.
	/// </summary>
	public class AdvancedSaveFileDialog : AdvancedFileDialog
	{
		private bool overwritePrompt = true;
		private bool allowOverwrite = true;

		public bool OverwritePrompt
		{
			get { return overwritePrompt; }
			set { overwritePrompt = value; }
		}

		public bool AllowOverwrite
		{
			get { return allowOverwrite; }
			set { allowOverwrite = value; }
		}

		protected override bool acceptFiles(string[] paths)
		{
			if (!base.acceptFiles(paths))
				return false;
			foreach (string path in paths)
			{
				if (!File.Exists(path))
					continue;
				if (!allowOverwrite)
				{
					MessageBox.Show(path + " already exists.", Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return false;
				}
				if (overwritePrompt && MessageBox.Show(path + " already exists. Replace it?", Title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
					return false;
			}
			return true;
		}
	}
}
