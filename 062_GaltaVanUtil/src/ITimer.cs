using System;

namespace GaltaVan.Util
{
	/// <summary>A timer that raises Tick every Interval milliseconds while it is enabled.</summary>
	public interface ITimer : IDisposable
	{
		event EventHandler Tick;

		bool Enabled { get; set; }

		int Interval { get; set; }

		void Start();

		void Stop();
	}
}
