using System;

namespace GaltaVan.Util
{
	/// <summary>
	/// Tells the new state of a reader/writer lock.
	/// </summary>
	[Serializable]
	public class LockStateEventArgs : EventArgs
	{
		private readonly ReaderWriterLockState lockState;

		public LockStateEventArgs(ReaderWriterLockState lockState)
		{
			this.lockState = lockState;
		}

		public ReaderWriterLockState LockState
		{
			get { return lockState; }
		}
	}
}
