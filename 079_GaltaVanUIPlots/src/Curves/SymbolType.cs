namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// The shapes of a DataSymbol (DataSymbol.Type, "symbol.type" in data sets).
	/// </summary>
	public static class SymbolType
	{
		public const int None = 0;
		public const int Circle = 1;
		public const int Square = 2;
		public const int Triangle = 3;
		public const int Diamond = 4;
		public const int X = 5;
		public const int Star = 6;
	}
}
