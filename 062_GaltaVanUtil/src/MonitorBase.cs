namespace GaltaVan.Util
{
	/// <summary>
	/// A lock with wait and pulse, like System.Threading.Monitor on an object, that different
	/// implementations can stand behind. Lock() enters it and returns a MonitorLock that leaves it
	/// when disposed, for a using block.
	/// </summary>
	public abstract class MonitorBase
	{
		public abstract void Enter();

		public abstract void Exit();

		/// <summary>Leaves the lock, waits for a pulse or the timeout, and enters again; false on timeout.</summary>
		public abstract bool Wait(int millisecondsTimeout);

		public abstract void Pulse();

		public abstract void PulseAll();

		public MonitorLock Lock()
		{
			Enter();
			return new MonitorLock(this);
		}

		public bool Wait()
		{
			return Wait(System.Threading.Timeout.Infinite);
		}
	}
}
