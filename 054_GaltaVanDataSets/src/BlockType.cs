namespace GaltaVan.DataSets
{
	/// <summary>
	/// The blocks of a value's stream: its attribute list (and the info comment that follows its
	/// data) and its quoted key.
	/// </summary>
	public static class BlockType
	{
		public const int EMPTY = DatasetStream.NONE;
		public const int VALUE_LIST = DatasetStream.COMMENT;
		public const int STRING = DatasetStream.QUOTE;
	}
}
