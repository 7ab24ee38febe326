using System;

namespace GaltaVan.Util
{
	/// <summary>
	/// A size in whole cells or pixels: Width columns by Height rows.
	/// </summary>
	[Serializable]
	public struct SizeI
	{
		private readonly int width;
		private readonly int height;

		public SizeI(int width, int height) {
			this.width = width;
			this.height = height;
		}

		public int Width { get { return width; } }
		public int Height { get { return height; } }

		public override string ToString() {
			return width + " x " + height;
		}
	}
}
