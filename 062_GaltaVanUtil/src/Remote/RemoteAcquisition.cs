using System;
using System.Threading;

namespace GaltaVan.Util
{
	/// <summary>
	/// Something acquired on behalf of a client, possibly in another process: the client takes
	/// ownership of it once it has it, and releases it when done. An acquisition whose ownership
	/// nobody takes within the grace period (the client never got it, or died first) is released.
	/// Its lease is sponsored until it is released, however long its holder leaves it unused.
	/// </summary>
	public abstract class RemoteAcquisition : ServerSponsoredMbrObject
	{
		internal static TimeSpan GracePeriod = TimeSpan.FromSeconds(60);

		private readonly object syncRoot = new object();
		private bool isOwned;
		private bool isReleased;
		private Timer graceTimer;

		protected RemoteAcquisition()
		{
			AddSponsorTo(this);
			graceTimer = new Timer(delegate { ReleaseUnowned(); }, null, GracePeriod, TimeSpan.FromMilliseconds(-1));
		}

		/// <summary>Claims the acquisition; false when it has been released already.</summary>
		public bool TakeOwnership()
		{
			lock (syncRoot)
			{
				if (isReleased)
					return false;
				isOwned = true;
				StopGraceTimer();
				return true;
			}
		}

		/// <summary>Gives the acquisition back; a second call does nothing.</summary>
		public void Release()
		{
			lock (syncRoot)
			{
				if (isReleased)
					return;
				isReleased = true;
				StopGraceTimer();
			}
			RemoveSponsorFrom(this);
			OnReleased();
		}

		/// <summary>Gives the acquired thing back; called once.</summary>
		protected abstract void OnReleased();

		private void ReleaseUnowned()
		{
			lock (syncRoot)
				if (isOwned)
					return;
			Release();
		}

		private void StopGraceTimer()
		{
			if (graceTimer != null)
			{
				graceTimer.Dispose();
				graceTimer = null;
			}
		}
	}
}
