using System.Threading;

namespace GaltaVan.Util
{
	/// <summary>A <see cref="MonitorBase"/> over the runtime's own Monitor on this object.</summary>
	public class NetRuntimeObjectMonitor : MonitorBase
	{
		public override void Enter()
		{
			Monitor.Enter(this);
		}

		public override void Exit()
		{
			Monitor.Exit(this);
		}

		public override bool Wait(int millisecondsTimeout)
		{
			return Monitor.Wait(this, millisecondsTimeout);
		}

		public override void Pulse()
		{
			Monitor.Pulse(this);
		}

		public override void PulseAll()
		{
			Monitor.PulseAll(this);
		}
	}
}
