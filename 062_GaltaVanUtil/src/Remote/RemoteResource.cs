using System;
using System.Collections.Generic;

namespace GaltaVan.Util
{
	/// <summary>
	/// A resource that clients hold through <see cref="AcquiredRemoteResource"/>s, at most
	/// maxHolders at a time (any number with 0). AcquiredChanged tells when the resource becomes
	/// held or free.
	/// </summary>
	public class RemoteResource
	{
		private readonly int maxHolders;
		private readonly List<AcquiredRemoteResource> holders = new List<AcquiredRemoteResource>();

		public event EventHandler AcquiredChanged;

		public RemoteResource() : this(0)
		{
		}

		public RemoteResource(int maxHolders)
		{
			this.maxHolders = maxHolders;
		}

		public bool IsAcquired
		{
			get { lock (holders) return holders.Count > 0; }
		}

		/// <summary>A new holding, or null when maxHolders hold it already.</summary>
		public AcquiredRemoteResource Acquire()
		{
			AcquiredRemoteResource acquired;
			bool changed;
			lock (holders)
			{
				if (maxHolders > 0 && holders.Count >= maxHolders)
					return null;
				acquired = new AcquiredRemoteResource(this);
				holders.Add(acquired);
				changed = holders.Count == 1;
			}
			if (changed)
				OnAcquiredChanged();
			return acquired;
		}

		internal void Remove(AcquiredRemoteResource acquired)
		{
			bool changed;
			lock (holders)
				changed = holders.Remove(acquired) && holders.Count == 0;
			if (changed)
				OnAcquiredChanged();
		}

		private void OnAcquiredChanged()
		{
			EventHandler handler = AcquiredChanged;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}
	}
}
