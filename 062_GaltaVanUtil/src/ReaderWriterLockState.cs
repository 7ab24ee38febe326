namespace GaltaVan.Util
{
	/// <summary>
	/// What a reader/writer lock allows others: the callers name the same three states in several
	/// ways, so the names below share values.
	/// </summary>
	public enum ReaderWriterLockState
	{
		/// <summary>Not locked: free to read and write.</summary>
		Unlocked = 0,
		UNLOCKED = Unlocked,
		NotLocked = Unlocked,
		Writeable = Unlocked,

		/// <summary>Read locked: others may read, none may write.</summary>
		ReadLocked = 1,
		READ_LOCK = ReadLocked,

		/// <summary>Write locked: held for writing, others may not even read.</summary>
		WriteLocked = 2,
		WRITE_LOCK = WriteLocked,
		Locked = WriteLocked,
	}
}
