namespace GaltaVan.LabAssistant.Util.HugeHistory
{
	/// <summary>
	/// A group of changes to a virtual file system, as ITransactionInterface.CreateTransaction
	/// hands it out (the sectored file system writes through and hands out none).
	/// </summary>
	public class Transaction
	{
	}
}
