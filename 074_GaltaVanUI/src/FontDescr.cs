/*
 * Keeps a font's name, size, style, unit, character set and pitch-and-family as plain fields, so
 * the description can be serialized and copied without a live Font. The copying constructors take
 * their values from a Font or from another description. GetSize converts the size through a
 * GraphicsScale, and ToPhysicalFont builds a HybridFont from the name, size, style and unit only.
 */
using System;
using System.Drawing;
using GaltaVan.Drawing;

namespace GaltaVan.UI
{
	/// <summary>
	/// Describes a font by name, size, unit and style, without holding one; ToPhysicalFont makes
	/// the font.
	/// </summary>
	[Serializable]
	public class FontDescr
	{
		private string name;
		private float size;
		private FontStyle style;
		private GraphicsUnit unit;
		private byte charSet = 1;
		private byte pitchAndFamily;

		/// <summary>
		/// The defaults are regular style, points, character set 1 and pitch-and-family 0.
		/// </summary>
		public FontDescr(string name, float size) : this(name, size, FontStyle.Regular, GraphicsUnit.Point, 1, 0)
		{
		}

		public FontDescr(string name, float size, FontStyle style, GraphicsUnit unit, byte charSet, byte pitchAndFamily)
		{
			this.name = name;
			this.size = size;
			this.style = style;
			this.unit = unit;
			this.charSet = charSet;
			this.pitchAndFamily = pitchAndFamily;
		}

		/// <summary>
		/// The character set comes from the Font's GdiCharSet. Pitch-and-family is always 0 here,
		/// since it is not read from the Font.
		/// </summary>
		public FontDescr(Font font) : this(font.Name, font.Size, font.Style, font.Unit, font.GdiCharSet, 0)
		{
		}

		public FontDescr(FontDescr other)
			: this(other.name, other.size, other.style, other.unit, other.charSet, other.pitchAndFamily)
		{
		}

		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		public float Size
		{
			get { return size; }
			set { size = value; }
		}

		public FontStyle Style
		{
			get { return style; }
			set { style = value; }
		}

		public GraphicsUnit Unit
		{
			get { return unit; }
			set { unit = value; }
		}

		public byte getCharSet()
		{
			return charSet;
		}

		public byte getPitchAndFamily()
		{
			return pitchAndFamily;
		}

		/// <summary>The size in the drawing units of <paramref name="scale"/>.</summary>
		public float GetSize(GraphicsScale scale)
		{
			return scale.Convert(size, unit);
		}

		public HybridFont ToPhysicalFont()
		{
			return new HybridFont(name, size, style, unit);
		}
	}
}
