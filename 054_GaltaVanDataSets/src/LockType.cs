namespace GaltaVan.DataSets
{
	/// <summary>
	/// Lock type bits passed to Value.Lock: every lock reads, the write bit (the one that
	/// Lockable and ValueLockSet test) makes it a write lock, and a write lock also write-blocks
	/// the values that depend on the locked one.
	/// </summary>
	public static class LockType
	{
		public const int READ = 1;
		public const int WRITE_MASK = 2;
		public const int WRITE = READ | WRITE_MASK;
		public const int INITIATE_WRITE_BLOCKMASK = WRITE_MASK;
		public const int EXCLUSIVE_WRITE = WRITE | 4;
	}
}
