using System;

namespace GaltaVan.Util
{
	/// <summary>Event data that carries a time.</summary>
	[Serializable]
	public class AbsTimeEventArgs : EventArgs
	{
		private readonly AbsTime time;

		public AbsTimeEventArgs(AbsTime time)
		{
			this.time = time;
		}

		public AbsTime Time
		{
			get { return time; }
		}
	}
}
