using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;

namespace GaltaVan.Viewers.Wfc
{
	/// <summary>Utilities for converting between different image types.</summary>
	public class ImageConverter
	{
		/// <summary>
		/// Returns null rather than converting when the image is not a Bitmap.
		/// </summary>
		public static Bitmap getBitmap(Image image)
		{
			if (image is Bitmap)
				return (Bitmap)image;
			else
				return null;
		}

		[System.Runtime.InteropServices.DllImport("User32")]
		private static extern bool DestroyIcon(System.IntPtr hIcon);

		/// <summary>Gets an icon for an image.</summary>
		/// <remarks>This is a very simple implementation, which simply casts the image to a Bitmap,
		/// and creates an Icon from the bitmap's handle. This means that if the Image is not a Bitmap,
		/// the method will return <code>null</code>.</remarks>
		/// <returns>An Icon derived from the Bitmap, or <code>null</code> if the image is not a Bitmap.
		/// </returns>
		public static Icon getIcon(Image image)
		{
			if (image is Bitmap)
			{
				Bitmap bitmap = (Bitmap)image;

				// -- Necessary to create a valid native icon
				IntPtr iconHandle = bitmap.GetHicon();
				Icon icon = Icon.FromHandle(iconHandle);

				// -- Clone is necessary because the destruction of the icon disposes
				// -- the object.
				Icon clone = (Icon)icon.Clone();
				icon.Dispose();

				// -- It is still necessary to destroy the icon handle.
				DestroyIcon(iconHandle);
				return clone;
			}
			else
				return null;
		}
	}
}
