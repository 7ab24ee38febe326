using System;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;

namespace GaltaVan.UI
{
	/// <summary>Combo box of the installed font families; the chosen (or typed) face gives a font at the edit's size.</summary>
	public class FaceNameEdit : ComboBox
	{
		/// <summary>
		/// The installed families, read once and kept: under Mono they are the installed collection's
		/// own, and freeing one (disposed, or finalized once unreferenced) breaks the later fonts of
		/// that face.
		/// </summary>
		private static FontFamily[] installedFamilies;

		public FaceNameEdit()
		{
			AutoCompleteMode = AutoCompleteMode.SuggestAppend;
			AutoCompleteSource = AutoCompleteSource.ListItems;
			lock (typeof(FaceNameEdit))
				if (installedFamilies == null)
					using (InstalledFontCollection fonts = new InstalledFontCollection())
						installedFamilies = fonts.Families;
			foreach (FontFamily family in installedFamilies)
				Items.Add(family.Name);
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
