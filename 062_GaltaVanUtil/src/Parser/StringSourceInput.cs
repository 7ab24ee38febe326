/*
 * Reads characters from a string, advancing a position that the base class can read and reset.
 * Past the end, readChar and peekChar return '\0', and a null text reads as empty.
 */
namespace GaltaVan.Util.Parser
{
	/// <summary>A <see cref="SourceInput"/> over a string.</summary>
	public class StringSourceInput : SourceInput
	{
		private readonly string text;
		private int position;

		public StringSourceInput(string text)
		{
			this.text = text ?? "";
		}

		public override bool AtEnd
		{
			get { return position >= text.Length; }
		}

		public override char readChar()
		{
			return position < text.Length ? text[position++] : '\0';
		}

		public override char peekChar()
		{
			return position < text.Length ? text[position] : '\0';
		}

		protected override int Position
		{
			get { return position; }
			set { position = value; }
		}
	}
}
