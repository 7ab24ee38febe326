/*
 * Pairs a user-manager server id and a session id with the remote lock that holds the session.
 * Release frees the lock and then raises Released, and disposing does the same, so a using block
 * releases the session. Empty has no lock, so TakeOwnership and Release do nothing for it and
 * Released never fires.
 */
using System;
using System.Threading;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Security
{
	// The reason for the class LoginSession is that SessionId will
	// be queued in async calls, so we have to wrap with a lock
	// in order to be able to release the lock.
	[Serializable()]
	public class LoginSession : IDisposable
	{
		public static readonly LoginSession Empty = new LoginSession(ServerId.Empty, SessionId.Empty, null);

		private AcquiredRemoteLock  sessionLock;
		private ServerId	userManagerId;
		private SessionId   sessionId;
		/// <summary>
		/// Not serialized, so subscribers stay with this instance and a deserialized copy starts
		/// with none.
		/// </summary>
		[NonSerialized()]
		private EventHandler	backing_Released;

		public LoginSession(ServerId userManagerId, SessionId sessionId, AcquiredRemoteLock sessionLock)
		{
			this.sessionLock = sessionLock;
			this.sessionId = sessionId;
			this.userManagerId = userManagerId;
		}

		public void TakeOwnership()
		{
			if(sessionLock != null)
				sessionLock.TakeOwnership();
		}

		public void Release()
		{
			if(sessionLock != null)
			{
				sessionLock.Release();
				// Reading the field once means a concurrent remove cannot turn the delegate null
				// between the check and the call.
				EventHandler dest = backing_Released;
				if(dest != null)
					dest(this, EventArgs.Empty);
			}
		}

		public ServerId UserManagerId
		{
			get
			{
				return userManagerId;
			}
		}

		public SessionId SessionId
		{
			get
			{
				return sessionId;
			}
		}

		public event EventHandler Released
		{
			add
			{
				EventHandler prevEvent;
				EventHandler newEvent;
				do
				{
					prevEvent = backing_Released;
					newEvent = (EventHandler)Delegate.Combine(prevEvent, value);
				}
				// If another thread changed the field after it was read, the exchange fails and
				// the combine is redone on the newer value.
				while (Interlocked.CompareExchange(ref backing_Released,
					newEvent, prevEvent) != prevEvent);
			}
			remove
			{
				EventHandler prevEvent;
				EventHandler newEvent;
				do
				{
					prevEvent = backing_Released;
					newEvent = (EventHandler)Delegate.Remove(prevEvent, value);
				}
				while (Interlocked.CompareExchange(ref backing_Released,
					newEvent, prevEvent) != prevEvent);
			}
		}

		#region IDisposable Members

		void IDisposable.Dispose()
		{
			this.Release();
		}

		#endregion
	}
}
