using System;

namespace GaltaVan.Util
{
	public delegate void LocksReleasedEventHandler(object source, LocksReleasedEventArgs e);

	/// <summary>Locks of a reader/writer lock were released; LockState is the state left.</summary>
	[Serializable]
	public class LocksReleasedEventArgs : EventArgs
	{
		private readonly ReaderWriterLockState lockState;

		public LocksReleasedEventArgs(ReaderWriterLockState lockState)
		{
			this.lockState = lockState;
		}

		public ReaderWriterLockState LockState
		{
			get { return lockState; }
		}
	}
}
