namespace GaltaVan.UI
{
	/// <summary>AdvancedFileDialog that opens files: the files chosen must exist, several where Multiselect is on.</summary>
	public class AdvancedOpenFileDialog : AdvancedFileDialog
	{
		private bool multiselect;

		public AdvancedOpenFileDialog()
		{
			CheckFileExists = true;
		}

		public bool Multiselect
		{
			get { return multiselect; }
			set { multiselect = value; }
		}

		protected override bool MultiselectFiles
		{
			get { return multiselect; }
		}
	}
}
