using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4
{
	/// <summary>
	/// Packs a calibration image that is too long for the instrument's flash: the text is deflated
	/// and written as base64 behind a marker. Decompress takes any image read from the flash and
	/// gives plain images back as they are.
	/// </summary>
	public static class FlashCompressor
	{
		private const string Marker = "#deflate64:";

		public static string Compress(string text)
		{
			using (MemoryStream packed = new MemoryStream())
			{
				using (DeflateStream deflate = new DeflateStream(packed, CompressionMode.Compress, true))
				{
					byte[] bytes = Encoding.UTF8.GetBytes(text);
					deflate.Write(bytes, 0, bytes.Length);
				}
				return Marker + Convert.ToBase64String(packed.ToArray());
			}
		}

		public static string Decompress(string image)
		{
			if (image == null || !image.StartsWith(Marker, StringComparison.Ordinal))
				return image;
			byte[] packed = Convert.FromBase64String(image.Substring(Marker.Length));
			using (DeflateStream deflate = new DeflateStream(new MemoryStream(packed), CompressionMode.Decompress))
			using (StreamReader reader = new StreamReader(deflate, Encoding.UTF8))
			{
				return reader.ReadToEnd();
			}
		}
	}
}
