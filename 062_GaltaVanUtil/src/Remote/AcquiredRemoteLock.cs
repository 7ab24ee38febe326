namespace GaltaVan.Util
{
	/// <summary>One read or write lock held on a <see cref="RemoteReaderWriterLock"/>.</summary>
	public class AcquiredRemoteLock : RemoteAcquisition
	{
		private readonly RemoteReaderWriterLock owner;
		internal readonly bool IsWriter;
		internal readonly object Data;

		internal AcquiredRemoteLock(RemoteReaderWriterLock owner, bool isWriter, object data)
		{
			this.owner = owner;
			IsWriter = isWriter;
			Data = data;
		}

		protected override void OnReleased()
		{
			owner.Remove(this);
		}
	}
}
