/*
 * Keeps a process-wide, name-keyed registry of color palettes, each holding a key, a display name
 * and an ordered color array. The static constructor registers five built-in palettes before any
 * member is used. registerPalette adds or overwrites entries, the two getters look entries up by
 * key, and getRegisteredPalettes lists the keys.
 */
using System.Drawing;
using System.Collections;

namespace GaltaVan.LabAssistant.Report.Graph
{
	public class ColorPalettes
	{
		/// <summary>
		/// Maps palette key to PaletteInfo; a palette registered by any caller is seen by every
		/// later lookup.
		/// </summary>
		static Hashtable palettes = new Hashtable();
	
		/// <summary>
		/// The runtime runs this once, before the first static member is used, so the defaults are
		/// in place for any lookup; a later registerPalette with the same key replaces them.
		/// </summary>
		static ColorPalettes()
		{
			// Register default palettes
			
			// Grayscale
			registerPalette("grayScale", "Grayscale", new Color[] { Color.FromArgb(0, 0, 0), 
				Color.FromArgb(32, 32, 32), Color.FromArgb(64, 64, 64), Color.FromArgb(96, 96, 96), 
				Color.FromArgb(128, 128, 128), Color.FromArgb(160, 160, 160) });
		
			// Incrementing RGB
			registerPalette("incrementing", "Incrementing", new Color[] { Color.Black, Color.Red, Color.Green, 
				Color.Blue, Color.Magenta, Color.Cyan, Color.LightGray, 
				Color.FromArgb(128, 0, 0), Color.FromArgb(0, 128, 0), Color.FromArgb(128, 128, 0),
				Color.FromArgb(0, 0, 128), Color.FromArgb(128, 0, 128), Color.FromArgb(0, 128, 128), 
				Color.FromArgb(128, 128, 128) });
		
			// Redscale
			registerPalette("redScale", "Redscale", new Color[] { Color.FromArgb(255, 0, 0), 
				Color.FromArgb(192, 0, 0), Color.FromArgb(160, 0, 0), Color.FromArgb(128, 0, 0), 
				Color.FromArgb(96, 0, 0), Color.FromArgb(64, 0, 0) });
		
			// Greenscale
			registerPalette("greenScale", "Greenscale", new Color[] { Color.FromArgb(0, 255, 0), 
				Color.FromArgb(0, 192, 0), Color.FromArgb(0, 160, 0), Color.FromArgb(0, 128, 0), 
				Color.FromArgb(0, 96, 0), Color.FromArgb(0, 64, 0) });
		
			// Bluescale
			registerPalette("blueScale", "Bluescale", new Color[] { Color.FromArgb(0, 0, 255), 
				Color.FromArgb(0, 0, 192), Color.FromArgb(0, 0, 160), Color.FromArgb(0, 0, 128), 
				Color.FromArgb(0, 0, 96), Color.FromArgb(0, 0, 64) });
		}

		private sealed class PaletteInfo
		{
			internal string name;
			internal string localizedName;
			internal Color[] entries;

			internal PaletteInfo(string name, string localizedName, Color[] entries)
			{
				this.name = name;
				this.localizedName = localizedName;
				this.entries = entries;
			}
		}


		public static void registerPalette(string name, string localizedName, Color[] entries)
		{
			// Indexer assignment overwrites an existing key instead of throwing. The array is
			// stored by reference, so later changes to it by the caller show through getEntries.
			palettes[name] = new PaletteInfo(name, localizedName, entries);
		}
			
		public static string getLocalizedName(string name)
		{
			// The Hashtable indexer returns null for a key it does not hold, which is what turns
			// an unknown name into a null result here.
			PaletteInfo paletteInfo = (PaletteInfo) palettes[name];
			if (paletteInfo != null) {
				return paletteInfo.localizedName;
			} else {
				return null;
			}
		}

		public static Color[] getEntries(string name)
		{
			PaletteInfo paletteInfo = (PaletteInfo) palettes[name];
			if (paletteInfo != null) {
				return paletteInfo.entries;
			} else {
				return null;
			}
		}
			
		/// <summary>
		/// Returns a list of the registered palettes.
		/// </summary>
		/// <returns></returns>
		public static string[] getRegisteredPalettes()
		{
			// The array is sized from Count and then filled in key enumeration order; Hashtable
			// order is unspecified, so the names do not come back in registration order.
			string[] registeredPalettes = new string[palettes.Count];
			int index = 0;
			foreach (string paletteName in palettes.Keys) {
				registeredPalettes[index++] = paletteName; 
			}

			return registeredPalettes;
		}
	}
}
