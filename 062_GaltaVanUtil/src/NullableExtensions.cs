namespace GaltaVan.Util
{
	/// <summary>
	/// Conversions from nullable values, called on the value itself.
	/// </summary>
	public static class NullableExtensions
	{
		/// <summary>
		/// The DoubleEx of the value; invalid when it is null.
		/// </summary>
		public static DoubleEx FromNullable(this double? value)
		{
			return DoubleEx.FromNullable(value);
		}
	}
}
