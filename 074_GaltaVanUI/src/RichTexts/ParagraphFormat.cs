using System;

namespace GaltaVan.UI.RichTexts
{
	/// <summary>The format of a paragraph; lengths in points.</summary>
	public class ParagraphFormat : ICloneable
	{
		public float SpaceBefore;
		public float SpaceAfter;
		public float LeftIndent;
		public float RightIndent;
		/// <summary>The first line's indent relative to LeftIndent (negative for a hanging indent).</summary>
		public float FirstLineLeftIndent;
		public bool KeepWithNext;
		public bool KeepTogether;
		public Tabs Tabs;
		public Justification Alignment;

		public object Clone()
		{
			return MemberwiseClone();
		}
	}
}
