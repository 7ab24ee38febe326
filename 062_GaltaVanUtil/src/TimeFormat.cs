using System;

namespace GaltaVan.Util
{
	/// <summary>A time display: its <see cref="DateTimeFormat"/>, the largest unit and the precision.</summary>
	[Serializable]
	public class TimeFormat
	{
		public readonly DateTimeFormat format;
		public readonly TimeBase maxTimeBase;
		public readonly TimeBase precision;

		public TimeFormat(DateTimeFormat format, TimeBase maxTimeBase, TimeBase precision)
		{
			this.format = format;
			this.maxTimeBase = maxTimeBase;
			this.precision = precision;
		}
	}
}
