namespace GaltaVan.Util
{
	/// <summary>
	/// The system clock as a double: seconds since 1.1.1970 00:00 UTC, as <see cref="AbsTime"/> holds
	/// times, read straight from the clock whatever time retriever AbsTime has installed.
	/// </summary>
	public static class SystemTime
	{
		public static double GetSystemDoubleTime()
		{
			return AbsTime.SystemNow.ToDouble();
		}
	}
}
