using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices
{
	/// <summary>
	/// Class for event args with lock state information and internal Id.
	/// </summary>
	public class InternalLockStateEventArgs : LockStateEventArgs
	{
		private string internalId;

		/// <summary>
		/// Carries the lock state together with the internal id of the part whose lock changed.
		/// </summary>
		public InternalLockStateEventArgs( ReaderWriterLockState lockState, 
			string internalId) : base( lockState)
		{
			this.internalId = internalId;
		}
		/// <summary>
		/// The device internal id whose lock state has changed.
		/// </summary>
		public string InternalId
		{
			get {return internalId;}
		}
	}
}
