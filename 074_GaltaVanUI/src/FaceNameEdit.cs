using System;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;

namespace GaltaVan.UI
{
	/// <summary>Combo box of the installed font families; the chosen (or typed) face gives a font at the edit's size.</summary>
	public class FaceNameEdit : ComboBox
	{
		public FaceNameEdit()
		{
			AutoCompleteMode = AutoCompleteMode.SuggestAppend;
			AutoCompleteSource = AutoCompleteSource.ListItems;
			using (InstalledFontCollection fonts = new InstalledFontCollection())
				foreach (FontFamily family in fonts.Families)
				{
					Items.Add(family.Name);
					family.Dispose();
				}
		}

		/// <summary>The font of the chosen face, or of the typed name where none is chosen, at the edit's own font size.</summary>
		public FontDescr getSelectedFont()
		{
			string name = SelectedItem as string;
			if (string.IsNullOrEmpty(name))
				name = Text.Trim();
			return new FontDescr(name, Font.SizeInPoints);
		}
	}
}
