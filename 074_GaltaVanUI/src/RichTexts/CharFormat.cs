using System;
using System.Drawing;

namespace GaltaVan.UI.RichTexts
{
	/// <summary>Vertical placement of a run of text.</summary>
	public enum CharOffset
	{
		Normal,
		Subscript,
		Superscript
	}

	/// <summary>
	/// The character format of a run of text. Each property may be unset (Has... false): a
	/// format read from a range leaves unset what differs within the range, and a format set on a
	/// range changes only what it has set.
	/// </summary>
	public class CharFormat : ICloneable
	{
		private FontFamily fontFamily;
		private float? height;
		private bool? bold;
		private bool? italic;
		private Underline? underline;
		private CharOffset? offset;
		private Color? color;

		public CharFormat()
		{
		}

		public CharFormat(Font font)
		{
			fontFamily = font.FontFamily;
			height = font.SizeInPoints;
			bold = font.Bold;
			italic = font.Italic;
			underline = font.Underline ? Underline.Single : Underline.None;
			offset = CharOffset.Normal;
		}

		public CharFormat(CharFormat other)
		{
			fontFamily = other.fontFamily;
			height = other.height;
			bold = other.bold;
			italic = other.italic;
			underline = other.underline;
			offset = other.offset;
			color = other.color;
		}

		public FontFamily FontFamily
		{
			get { return fontFamily ?? FontFamily.GenericSerif; }
			set { fontFamily = value; }
		}

		/// <summary>The font size in points.</summary>
		public float Height
		{
			get { return height ?? 12f; }
			set { height = value; }
		}

		public bool Bold
		{
			get { return bold ?? false; }
			set { bold = value; }
		}

		public bool Italic
		{
			get { return italic ?? false; }
			set { italic = value; }
		}

		public Underline Underline
		{
			get { return underline ?? Underline.None; }
			set { underline = value; }
		}

		public CharOffset Offset
		{
			get { return offset ?? CharOffset.Normal; }
			set { offset = value; }
		}

		public Color Color
		{
			get { return color ?? Color.Empty; }
			set { color = value; }
		}

		public bool HasFontFamily { get { return fontFamily != null; } }
		public bool HasHeight { get { return height.HasValue; } }
		public bool HasBold { get { return bold.HasValue; } }
		public bool HasItalic { get { return italic.HasValue; } }
		public bool HasUnderline { get { return underline.HasValue; } }
		public bool HasOffset { get { return offset.HasValue; } }
		public bool HasColor { get { return color.HasValue; } }

		/// <summary>This format with what <paramref name="over"/> has set put over it.</summary>
		public CharFormat Overlaid(CharFormat over)
		{
			CharFormat result = new CharFormat(this);
			if (over.fontFamily != null) result.fontFamily = over.fontFamily;
			if (over.height.HasValue) result.height = over.height;
			if (over.bold.HasValue) result.bold = over.bold;
			if (over.italic.HasValue) result.italic = over.italic;
			if (over.underline.HasValue) result.underline = over.underline;
			if (over.offset.HasValue) result.offset = over.offset;
			if (over.color.HasValue) result.color = over.color;
			return result;
		}

		/// <summary>Unsets what differs in <paramref name="other"/>.</summary>
		internal void KeepCommon(CharFormat other)
		{
			if (fontFamily != null && !fontFamily.Equals(other.fontFamily)) fontFamily = null;
			if (height != other.height) height = null;
			if (bold != other.bold) bold = null;
			if (italic != other.italic) italic = null;
			if (underline != other.underline) underline = null;
			if (offset != other.offset) offset = null;
			if (color != other.color) color = null;
		}

		/// <summary>Whether <paramref name="other"/> has the same properties set to the same values.</summary>
		public bool SameAs(CharFormat other)
		{
			return other != null && Equals(fontFamily, other.fontFamily) && height == other.height && bold == other.bold
				&& italic == other.italic && underline == other.underline && offset == other.offset && color == other.color;
		}

		/// <summary>The font of this format, its size in world units equal to points.</summary>
		public Font CreateFont()
		{
			FontStyle style = FontStyle.Regular;
			if (Bold) style |= FontStyle.Bold;
			if (Italic) style |= FontStyle.Italic;
			if (Underline != Underline.None) style |= FontStyle.Underline;
			float size = Offset == CharOffset.Normal ? Height : Height * 2 / 3;
			return new Font(FontFamily, size, style, GraphicsUnit.World);
		}

		public object Clone()
		{
			return new CharFormat(this);
		}
	}
}
