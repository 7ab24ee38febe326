using System;

namespace GaltaVan.Util
{
	public delegate void LockStateEventHandler(object sender, LockStateEventArgs e);

	/// <summary>The state that a reader/writer lock has come to.</summary>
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
