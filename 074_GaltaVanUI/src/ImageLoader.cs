using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace GaltaVan.UI
{
	/// <summary>Loads bitmaps and cursors embedded in an assembly, found by their name beside a type.</summary>
	public static class ImageLoader
	{
		/// <summary>
		/// The bitmap embedded as "&lt;type's namespace&gt;.name" (or under a resource name ending in
		/// ".name"). A transparent bitmap takes the colour of its bottom left pixel as transparent.
		/// </summary>
		public static Bitmap loadBitmapFromResource(Type type, string name, bool transparent)
		{
			using (Stream stream = openResource(type, name))
			{
				Bitmap bitmap = new Bitmap(stream);
				if (transparent)
					bitmap.MakeTransparent(bitmap.GetPixel(0, bitmap.Height - 1));
				return bitmap;
			}
		}

		public static Bitmap loadBitmapFromResource(Type type, string name)
		{
			return loadBitmapFromResource(type, name, false);
		}

		public static Cursor loadCursorFromResource(Type type, string name)
		{
			using (Stream stream = openResource(type, name))
				return new Cursor(stream);
		}

		private static Stream openResource(Type type, string name)
		{
			Assembly assembly = type.Assembly;
			Stream stream = assembly.GetManifestResourceStream(type, name) ?? assembly.GetManifestResourceStream(name);
			if (stream == null)
			{
				foreach (string resource in assembly.GetManifestResourceNames())
				{
					if (resource.EndsWith("." + name, StringComparison.OrdinalIgnoreCase) || resource.Equals(name, StringComparison.OrdinalIgnoreCase))
					{
						stream = assembly.GetManifestResourceStream(resource);
						break;
					}
				}
			}
			if (stream == null)
				throw new ArgumentException("No resource " + name + " beside " + type.FullName + " in " + assembly.GetName().Name, "name");
			return stream;
		}
	}
}
