using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace GaltaVan.UI
{
	/// <summary>
	/// Builds an image list of one image size, adding each distinct image once: adding an image
	/// that is already in gives its index again. Images of another size are drawn to the list's
	/// size on the background colour.
	/// </summary>
	public class ImageListBuilder
	{
		private readonly ImageList imageList = new ImageList();
		private readonly Dictionary<Image, int> indices = new Dictionary<Image, int>();
		private readonly Color background;

		public ImageListBuilder(Size imageSize, Color background)
		{
			this.background = background;
			imageList.ImageSize = imageSize;
			imageList.ColorDepth = ColorDepth.Depth32Bit;
			imageList.TransparentColor = Color.Transparent;
		}

		public ImageListBuilder(int width, int height, Color background)
			: this(new Size(width, height), background)
		{
		}

		/// <summary>Index of the image in the list; -1 for no image.</summary>
		public int addImage(Image image)
		{
			if (image == null)
				return -1;
			int index;
			if (indices.TryGetValue(image, out index))
				return index;
			Size size = imageList.ImageSize;
			Image item = image;
			if (image.Size != size)
			{
				Bitmap bitmap = new Bitmap(size.Width, size.Height);
				using (Graphics g = Graphics.FromImage(bitmap))
				{
					g.Clear(background);
					g.DrawImage(image, 0, 0, size.Width, size.Height);
				}
				item = bitmap;
			}
			imageList.Images.Add(item);
			index = imageList.Images.Count - 1;
			indices.Add(image, index);
			return index;
		}

		public ImageList getImageList()
		{
			return imageList;
		}
	}
}
