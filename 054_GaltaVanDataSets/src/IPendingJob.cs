namespace GaltaVan.DataSets
{
	/// <summary>
	/// A lock or unlock that the lock marshaller queues for its thread.
	/// </summary>
	internal interface IPendingJob
	{
	}
}
